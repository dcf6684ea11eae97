/// <summary>
/// The core that both chat clients share. It starts from the values the control renders into the
/// page, long-polls Bind.axd for news and sends through Poll.axd; the page's controller
/// (ChatManager or iPhoneChatController) draws the contacts and the messages.
/// </summary>
var ASPNETChat = (function ($) {
    var chat = {
        lastMessageId: 0,
        lastTypingNotice: 0
    };

    /// <summary>
    /// Starts the chat with the session id, user name, initial response, literals, offline
    /// display, contacts window state and controller given by the markup.
    /// </summary>
    chat.start = function (options) {
        $.extend(chat, options);
        chat.controller.init(chat);
        if (chat.receive(options.response)) {
            chat.bind();
        }
    };

    /// <summary>
    /// Hands an answer of the server to the controller; returns false when the session is gone.
    /// </summary>
    chat.receive = function (response) {
        if (!response.SessionValid) {
            chat.controller.sessionEnded();
            return false;
        }
        chat.lastMessageId = response.LMI;
        if (response.Contacts) {
            chat.controller.showContacts(response.Contacts);
        }
        $.each(response.Messages || [], function (i, group) {
            chat.controller.showMessages(group);
        });
        return true;
    };

    /// <summary>
    /// Long poll: each answer is handled and the next request sent at once.
    /// </summary>
    chat.bind = function () {
        $.ajax({
            url: 'Bind.axd',
            data: { SID: chat.sessionId, LMI: chat.lastMessageId },
            dataType: 'json',
            cache: false,
            success: function (response) {
                if (chat.receive(response)) {
                    chat.bind();
                }
            },
            error: function () {
                setTimeout(chat.bind, 5000);
            }
        });
    };

    chat.post = function (contact, text, typing) {
        $.ajax({
            url: 'Poll.axd',
            data: { Send: 1, SID: chat.sessionId, to: contact.Username, toId: contact.UserId, msg: text, typing: typing ? 1 : 0 },
            cache: false
        });
    };

    chat.send = function (contact, text) {
        chat.lastTypingNotice = 0;
        chat.post(contact, text, false);
    };

    /// <summary>
    /// Tells the contact that the user is typing, not more than once in three seconds.
    /// </summary>
    chat.typing = function (contact) {
        var now = new Date().getTime();
        if (now - chat.lastTypingNotice > 3000) {
            chat.lastTypingNotice = now;
            chat.post(contact, '', true);
        }
    };

    chat.time = function (value) {
        return (value ? new Date(value) : new Date()).toString('HH:mm');
    };

    chat.photoUrl = function (userId) {
        return 'ChatPhoto.axd?userId=' + encodeURIComponent(userId) + '&s=2&SID=' + encodeURIComponent(chat.sessionId);
    };

    /// <summary>
    /// A contact's row from the page's contact template, with any values the controller adds;
    /// offline rows take the offline display.
    /// </summary>
    chat.contactRow = function (contact, extra) {
        var row = $('#chat-contact-template').tmpl($.extend({ Photo: chat.photoUrl(contact.UserId), StatusLiteral: chat.literals[contact.StatusText] || contact.StatusText }, extra, contact));
        if (contact.StatusText === 'Offline') {
            row.css('display', chat.offlineDisplay);
        }
        return row;
    };

    /// <summary>
    /// The values a message template shows; the text is HTML-escaped and its emoticons made images.
    /// </summary>
    chat.messageData = function (message) {
        return { Time: chat.time(message.Time), Sender: message.Sender, Html: emoticons.format(message.Msg) };
    };

    return chat;
})(jQuery);
