using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ASPNETChat.Tests
{
    /// <summary>
    /// One browser on the example site: its own cookies, the Default.aspx form, and the handlers.
    /// </summary>
    public class ChatUser
    {
        private readonly HttpClient _http;
        private readonly string _baseUrl;

        public string SessionId { get; private set; }

        public ChatUser(SiteFixture site, string userAgent = null)
        {
            _baseUrl = site.BaseUrl;
            _http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
            if (userAgent != null)
            {
                _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
            }
        }

        public HttpResponseMessage Get(string path)
        {
            return _http.GetAsync(_baseUrl + path).Result;
        }

        public string GetText(string path)
        {
            return Get(path).Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Posts the Default.aspx form through one of its buttons and returns the answer; a page
        /// holding the chat sets SessionId.
        /// </summary>
        public HttpResponseMessage Post(string button, string name = "")
        {
            string form = GetText("Default.aspx");
            var fields = Regex.Matches(form, "<input type=\"hidden\" name=\"(__[A-Z]+)\" id=\"__[A-Z]+\" value=\"([^\"]*)\"")
                .Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            fields["txtName"] = name;
            fields[button] = button;
            var answer = _http.PostAsync(_baseUrl + "Default.aspx", new FormUrlEncodedContent(fields)).Result;
            Match sid = Regex.Match(answer.Content.ReadAsStringAsync().Result, "sessionId: '([^']+)'");
            SessionId = sid.Success ? sid.Groups[1].Value : SessionId;
            return answer;
        }

        public string Start(string name = "")
        {
            return Post("btnStart", name).Content.ReadAsStringAsync().Result;
        }

        public void Stop()
        {
            Post("btnStop");
        }

        public JObject Poll(long lastMessageId)
        {
            return JObject.Parse(GetText("Poll.axd?LMI=" + lastMessageId));
        }

        public JObject Bind(long lastMessageId)
        {
            return JObject.Parse(GetText("Bind.axd?SID=" + SessionId + "&LMI=" + lastMessageId));
        }

        /// <summary>
        /// Long-polls until an answer is done (at most three times: an answer may come first for
        /// another change).
        /// </summary>
        public JObject BindUntil(long lastMessageId, Func<JObject, bool> done)
        {
            JObject answer = Bind(lastMessageId);
            for (int i = 1; i < 3 && !done(answer); i++)
            {
                answer = Bind(lastMessageId);
            }
            return answer;
        }

        public void Send(string toName, string toId, string message, bool typing = false)
        {
            Get("Poll.axd?Send=1&SID=" + SessionId + "&to=" + WebUtility.UrlEncode(toName) + "&toId=" + WebUtility.UrlEncode(toId)
                + "&msg=" + WebUtility.UrlEncode(message) + "&typing=" + (typing ? "1" : "0"));
        }

        /// <summary>
        /// The user id of a contact, read from this user's contact list.
        /// </summary>
        public string ContactId(string username)
        {
            return (string)Poll(0)["Contacts"].First(c => (string)c["Username"] == username)["UserId"];
        }
    }
}
