/*
 * Stand-in for the jQuery Templates plugin (jquery.tmpl): no served package has a copy that runs
 * in a browser. It holds only what the chat's own scripts call: $('#template').tmpl(data), which
 * fills ${name} with the HTML-escaped value and {{html name}} with the value as it is.
 */
(function ($) {
    function escape(value) {
        return $('<div/>').text(value == null ? '' : String(value)).html().replace(/"/g, '&quot;');
    }

    $.fn.tmpl = function (data) {
        var markup = $.trim(this.html()).replace(/\{\{html (\w+)\}\}|\$\{(\w+)\}/g, function (match, html, name) {
            return html ? (data[html] == null ? '' : data[html]) : escape(data[name]);
        });
        return $(markup);
    };
})(jQuery);
