/// <summary>
/// The iPhone controller: one screen at a time, the contacts list or one conversation with a way
/// back, drawn from the templates in iPhone/Templates/ChatTemplates.htm.
/// </summary>
var iPhoneChatController = (function ($) {
    var controller = {
        contacts: {},
        conversations: {},
        unread: {},
        current: null
    };

    controller.init = function (chat) {
        controller.chat = chat;
        $('#chat-contacts').delegate('.chat-contact', 'click', function () {
            controller.open(controller.contacts[$(this).attr('data-user-id')]);
        });
    };

    controller.showContacts = function (contacts) {
        var list = $('#chat-contacts .chat-contact-list').empty();
        $.each(contacts, function (i, contact) {
            controller.contacts[contact.UserId] = contact;
            list.append(controller.chat.contactRow(contact, { Unread: controller.unread[contact.UserId] || '' }));
        });
    };

    controller.conversation = function (userId) {
        controller.conversations[userId] = controller.conversations[userId] || [];
        return controller.conversations[userId];
    };

    /// <summary>
    /// Shows the conversation with a contact in place of the contacts list.
    /// </summary>
    controller.open = function (contact) {
        controller.current = contact;
        controller.unread[contact.UserId] = 0;
        $('#chat-contacts .chat-contact[data-user-id="' + contact.UserId + '"] .chat-unread').text('');
        var screen = $('#chat-conversation').empty().append($('#chat-conversation-template').tmpl($.extend({}, controller.chat.literals, contact)));
        $.each(controller.conversation(contact.UserId), function (i, message) {
            controller.append(message);
        });
        screen.find('.chat-back').click(function () {
            controller.current = null;
            screen.hide();
            $('#chat-contacts').show();
            return false;
        });
        var input = screen.find('.chat-input');
        var send = function () {
            var text = $.trim(input.val());
            input.val('');
            if (text) {
                controller.chat.send(contact, text);
                var message = { Sender: controller.chat.username, Msg: text };
                controller.conversation(contact.UserId).push(message);
                controller.append(message);
            }
            return false;
        };
        screen.find('.chat-send').click(send);
        input.keydown(function (e) {
            if (e.which === 13) {
                return send();
            }
            controller.chat.typing(contact);
        });
        $('#chat-contacts').hide();
        screen.show();
    };

    controller.append = function (message) {
        var messages = $('#chat-conversation .chat-messages');
        messages.append($('#chat-message-template').tmpl(controller.chat.messageData(message)));
        window.scrollTo(0, document.body.scrollHeight);
    };

    controller.showMessages = function (group) {
        var showing = controller.current && controller.current.UserId === group.UserId;
        $.each(group.Messages, function (i, message) {
            if (message.Typing) {
                if (showing) {
                    $('#chat-conversation .chat-typing').show();
                }
                return;
            }
            controller.conversation(group.UserId).push(message);
            if (showing) {
                $('#chat-conversation .chat-typing').hide();
                controller.append(message);
            } else {
                controller.unread[group.UserId] = (controller.unread[group.UserId] || 0) + 1;
                $('#chat-contacts .chat-contact[data-user-id="' + group.UserId + '"] .chat-unread').text(controller.unread[group.UserId]);
            }
        });
    };

    controller.sessionEnded = function () {
        $('#chat-iphone').remove();
    };

    return controller;
})(jQuery);
