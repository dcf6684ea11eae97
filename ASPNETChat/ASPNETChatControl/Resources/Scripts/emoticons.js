/// <summary>
/// The emoticons the chat knows, each an image that ChatPhoto.axd serves from Images.emotes, and the
/// formatting of message text: HTML-escaped, with the emoticons shown as images.
/// </summary>
var emoticons = {
    images: {
        ':)': 'smile.gif',
        ':(': 'sad.gif',
        ';)': 'wink.gif',
        ':D': 'grin.gif',
        ':P': 'tongue.gif'
    },

    format: function (text) {
        var html = jQuery('<div/>').text(text || '').html();
        var codes = jQuery.map(emoticons.images, function (image, code) {
            return code.replace(/[()]/g, '\\$&');
        });
        return html.replace(new RegExp(codes.join('|'), 'g'), function (code) {
            return '<img class="chat-emoticon" src="ChatPhoto.axd?i=' + emoticons.images[code] + '&amp;e=1" alt="' + code + '" />';
        });
    }
};
