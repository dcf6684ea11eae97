/// <summary>
/// The desktop controller: the contacts window and one chat window per contact, drawn from the
/// templates in ChatTemplates.htm.
/// </summary>
var ChatManager = (function ($) {
    var manager = {
        contacts: {},
        windows: {}
    };

    manager.init = function (chat) {
        manager.chat = chat;
        var box = $('#chat-contacts');
        box.find('.chat-toggle').click(function () {
            manager.setContactsState(box.hasClass('chat-minimized') ? 'Maximized' : 'Minimized');
            return false;
        });
        box.delegate('.chat-contact', 'click', function () {
            manager.open(manager.contacts[$(this).attr('data-user-id')]).find('.chat-input').focus();
        });
        manager.setContactsState(chat.contactsWindowState);
    };

    manager.setContactsState = function (state) {
        var box = $('#chat-contacts');
        var minimized = state === 'Minimized';
        box.toggleClass('chat-minimized', minimized);
        box.find('.chat-contact-list').toggle(!minimized);
        box.find('.chat-toggle').text(minimized ? manager.chat.literals.Maximize : manager.chat.literals.Minimize);
    };

    manager.showContacts = function (contacts) {
        var list = $('#chat-contacts .chat-contact-list').empty();
        $.each(contacts, function (i, contact) {
            manager.contacts[contact.UserId] = contact;
            list.append(manager.chat.contactRow(contact));
        });
    };

    /// <summary>
    /// Opens the chat window of a contact, making it on first use.
    /// </summary>
    manager.open = function (contact) {
        var win = manager.windows[contact.UserId];
        if (!win) {
            win = $('#chat-window-template').tmpl($.extend({}, manager.chat.literals, contact)).appendTo('body');
            win.find('.chat-close').click(function () {
                win.hide();
                manager.arrange();
                return false;
            });
            win.find('.chat-input').keydown(function (e) {
                if (e.which === 13 && !e.shiftKey) {
                    var text = $.trim($(this).val());
                    $(this).val('');
                    if (text) {
                        manager.chat.send(contact, text);
                        manager.append(win, { Sender: manager.chat.username, Msg: text });
                    }
                    return false;
                }
                manager.chat.typing(contact);
            });
            manager.windows[contact.UserId] = win;
        }
        win.show();
        manager.arrange();
        return win;
    };

    /// <summary>
    /// Lines the open chat windows up from right to left beside the contacts window.
    /// </summary>
    manager.arrange = function () {
        var right = $('#chat-contacts').outerWidth() + 20;
        $.each(manager.windows, function (userId, win) {
            if (win.is(':visible')) {
                win.css('right', right + 'px');
                right += win.outerWidth() + 10;
            }
        });
    };

    manager.append = function (win, message) {
        var messages = win.find('.chat-messages');
        messages.append($('#chat-message-template').tmpl(manager.chat.messageData(message)));
        messages.scrollTop(messages[0].scrollHeight);
    };

    manager.showMessages = function (group) {
        var contact = manager.contacts[group.UserId] || group;
        $.each(group.Messages, function (i, message) {
            var win = manager.windows[contact.UserId];
            if (message.Typing) {
                if (win) {
                    clearTimeout(win.data('typingTimer'));
                    win.find('.chat-typing').show();
                    win.data('typingTimer', setTimeout(function () { win.find('.chat-typing').hide(); }, 10000));
                }
                return;
            }
            win = manager.open(contact);
            win.find('.chat-typing').hide();
            manager.append(win, message);
        });
    };

    manager.sessionEnded = function () {
        $('#chat-contacts, .chat-conversation').remove();
    };

    return manager;
})(jQuery);
