/*
 * Tests the running example site over HTTP through ChatUser: pages, WebResource.axd assets,
 * Poll.axd and Bind.axd answers, photos, images and the echo bot. Assets checks how many scripts
 * and stylesheets a page links and fetches each of them. Contact picks one named entry out of a
 * poll answer.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ASPNETChat.Tests
{
    /// <summary>
    /// The server-side jobs over HTTP against the example site. Each test stops the sessions it
    /// starts: the site allows 10 at a time.
    /// </summary>
    [Collection("site")]
    public class SiteTests
    {
        /// <summary>
        /// A user agent for which the site is expected to choose its iPhone markup.
        /// </summary>
        private const string IPhone = "Mozilla/5.0 (iPhone; CPU iPhone OS 16_0 like Mac OS X) AppleWebKit/605.1.15 Mobile/15E148";

        private readonly SiteFixture _site;

        public SiteTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// Fetches every WebResource.axd URL of a page, asserting each answers with content, and
        /// returns the contents.
        /// </summary>
        private static List<string> Assets(ChatUser user, string page, int scripts, int stylesheets)
        {
            // Group 1 is the attribute, counted as scripts for src and stylesheets for href. Group
            // 2 is the URL, which is HTML-decoded because attribute values may encode ampersands.
            // Its leading slash is trimmed because BaseUrl already ends in one.
            var urls = Regex.Matches(page, "(src|href)=[\"'](/WebResource\\.axd[^\"']+)[\"']").Cast<Match>().ToList();
            Assert.Equal(scripts, urls.Count(m => m.Groups[1].Value == "src"));
            Assert.Equal(stylesheets, urls.Count(m => m.Groups[1].Value == "href"));
            return urls.Select(m =>
            {
                var answer = user.Get(WebUtility.HtmlDecode(m.Groups[2].Value).TrimStart('/'));
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                string content = answer.Content.ReadAsStringAsync().Result;
                Assert.NotEqual(string.Empty, content);
                return content;
            }).ToList();
        }

        private static JToken Contact(JObject response, string username)
        {
            // Single fails the test when the name appears zero times or more than once.
            return response["Contacts"].Single(c => (string)c["Username"] == username);
        }

        [Fact]
        public void StartGivesAGuestNameRefusesASecondStartAndStopShowsTheUserOffline()
        {
            var guest = new ChatUser(_site);
            var amy = new ChatUser(_site);
            // A start with an empty name gets a name of the form Guest- followed by digits. A
            // second start from the same browser must answer with status 500.
            string guestName = Regex.Match(guest.Start(), "username: '(Guest-\\d+)'").Groups[1].Value;
            Assert.NotEqual(string.Empty, guestName);
            Assert.Equal(HttpStatusCode.InternalServerError, guest.Post("btnStart", "again").StatusCode);

            amy.Start("amy");
            Assert.Equal("Online", (string)Contact(amy.Poll(0), guestName)["StatusText"]);
            guest.Stop();
            Assert.Equal("Offline", (string)Contact(amy.Poll(0), guestName)["StatusText"]);
            amy.Stop();
        }

        [Fact]
        public void ThePageHoldsTheChatAndItsAssetsOnlyForAUserWithASession()
        {
            var dora = new ChatUser(_site);
            Assert.DoesNotContain("ASPNETChat.start", dora.GetText("Default.aspx"));

            string page = dora.Start("Dora O'Brien");
            Assert.Matches("sessionId: '[0-9a-f-]{36}'", page);
            Assert.Contains("username: 'Dora O\\u0027Brien'", page);
            // The page embeds the first poll answer, with no messages, LMI 0 and a contact list,
            // so the chat can draw itself without an extra request.
            Assert.Matches("response: \\{\"SessionValid\":true,\"Messages\":\\[\\],\"LMI\":0,\"Contacts\":\\[\\{", page);
            Assert.Contains("\"Minimize\": \"Minimize\"", page);
            Assert.Contains("<span class=\"chat-title\">Contacts</span>", page);
            Assert.Contains("id=\"chat-window-template\"", page);
            // The desktop page links 12 scripts and 2 stylesheets; the iPhone page links 8 and 3;
            // Options.aspx links 10 and 1 once the libraries are left out.
            List<string> assets = Assets(dora, page, 12, 2);
            Assert.Contains(assets, a => a.Contains("var ChatManager"));
            Assert.Contains(assets, a => a.Contains("jQuery v1.12.4"));
            dora.Stop();
        }

        [Fact]
        public void AnIPhoneGetsTheIPhoneMarkupAndAssets()
        {
            var phil = new ChatUser(_site, IPhone);
            string page = phil.Start("phil");
            Assert.Contains("controller: iPhoneChatController", page);
            Assert.Contains("<meta name=\"viewport\"", page);
            Assert.Contains("id=\"chat-conversation-template\"", page);
            List<string> assets = Assets(phil, page, 8, 3);
            Assert.Contains(assets, a => a.Contains("var iPhoneChatController"));
            phil.Stop();
        }

        [Fact]
        public void ControlOptionsLeaveOutLibrariesReplaceLiteralsAndSetTheWindows()
        {
            var olga = new ChatUser(_site);
            olga.Start("olga");
            string page = olga.GetText("Options.aspx");
            List<string> assets = Assets(olga, page, 10, 1);
            Assert.DoesNotContain(assets, a => a.Contains("jQuery v1.12.4") || a.Contains("jQuery UI"));
            Assert.Contains("<span class=\"chat-title\">Kontakte</span>", page);
            Assert.Contains("literals: {\"Contacts\":\"Kontakte\",\"Maximize\":\"Maximize\"", page);
            Assert.Contains("offlineDisplay: 'none'", page);
            Assert.Contains("contactsWindowState: 'Minimized'", page);
            olga.Stop();
        }

        [Fact]
        public void MessagesReachTheRecipientGroupedBySenderWithTypingNoticesOnlyWhenAlone()
        {
            var mia = new ChatUser(_site);
            var max = new ChatUser(_site);
            mia.Start("mia");
            max.Start("max");
            string maxId = mia.ContactId("max");

            // An empty message sent with typing set must reach the recipient as a typing notice.
            mia.Send("max", maxId, "", typing: true);
            JToken typing = max.Poll(0)["Messages"].Single();
            Assert.Equal("mia", (string)typing["Username"]);
            Assert.True((bool)typing["Messages"].Single()["Typing"]);

            mia.Send("max", maxId, "if x<y then <b>bold</b>");
            // A send with an unknown SID must not be delivered; the Single below allows only the
            // real message.
            max.Get("Poll.axd?Send=1&SID=unknown&to=max&toId=" + maxId + "&msg=forged");
            JObject news = max.Poll(0);
            JToken message = news["Messages"].Single()["Messages"].Single();
            Assert.Equal("if x<y then <b>bold</b>", (string)message["Msg"]);
            Assert.Equal(max.ContactId("mia"), (string)message["SenderId"]);
            // Polling from the returned LMI yields nothing new, and the sender's own poll holds
            // nothing either.
            Assert.Empty(max.Poll((long)news["LMI"])["Messages"]);
            Assert.Empty(mia.Poll(0)["Messages"]);
            Assert.Contains("if x\\u003cy then \\u003cb\\u003ebold", max.GetText("Default.aspx"));

            mia.Stop();
            max.Stop();
            Assert.False((bool)mia.Poll(0)["SessionValid"]);
        }

        [Fact]
        public void BindAnswersAtOnceWhenAContactComesOnlineAndRefusesAnUnknownSession()
        {
            var bea = new ChatUser(_site);
            // Bind for a browser with no session must answer at once with SessionValid false.
            Assert.False((bool)bea.Bind(0)["SessionValid"]);

            bea.Start("bea");
            var bo = new ChatUser(_site);
            // An answer may carry null Contacts, so that case is checked before searching for the
            // new contact.
            var bind = Task.Run(() => bea.BindUntil(0, answer => answer["Contacts"].Type != JTokenType.Null && answer["Contacts"].Any(c => (string)c["Username"] == "bo")));
            Thread.Sleep(1000);
            bo.Start("bo");
            Assert.True(bind.Wait(10000));
            Assert.Equal("Online", (string)Contact(bind.Result, "bo")["StatusText"]);
            bea.Stop();
            bo.Stop();
        }

        [Fact]
        public void PhotosAndImagesAreServed()
        {
            var pia = new ChatUser(_site);
            pia.Start("pia");
            var pat = new ChatUser(_site);
            pat.Start("pat");
            // Size s=1 must give a photo 30 pixels wide, and size s=2 for an unknown user 22
            // pixels wide.
            using (var photo = Image.FromStream(new MemoryStream(pia.Get("ChatPhoto.axd?userId=" + pia.ContactId("pat") + "&s=1").Content.ReadAsByteArrayAsync().Result)))
            {
                Assert.Equal(30, photo.Width);
            }
            using (var photo = Image.FromStream(new MemoryStream(pia.Get("ChatPhoto.axd?userId=nobody&s=2").Content.ReadAsByteArrayAsync().Result)))
            {
                Assert.Equal(22, photo.Width);
            }
            byte[] nophoto = pia.Get("ChatPhoto.axd?i=nophoto.jpg").Content.ReadAsByteArrayAsync().Result;
            // FF D8 is the JPEG start marker, and GIF8 below is the start of the GIF signature.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, nophoto.Take(2));
            string emoticonsScript = Assets(pia, pia.GetText("Default.aspx"), 12, 2).Single(a => a.Contains("var emoticons"));
            string emoticon = Regex.Match(emoticonsScript, "'([a-z]+\\.gif)'").Groups[1].Value;
            Assert.Equal("GIF8", new string(pia.Get("ChatPhoto.axd?e=1&i=" + emoticon).Content.ReadAsByteArrayAsync().Result.Take(4).Select(b => (char)b).ToArray()));
            pia.Stop();
            pat.Stop();
        }

        [Fact]
        public void TheEchoBotIsOnlineAndAnswers()
        {
            var eve = new ChatUser(_site);
            eve.Start("eve");
            // The bot is found by its UserId prefix rather than by its username.
            JToken bot = eve.Poll(0)["Contacts"].Single(c => ((string)c["UserId"]).StartsWith("EchoBot-"));
            Assert.Equal("Online", (string)bot["StatusText"]);
            eve.Send((string)bot["Username"], (string)bot["UserId"], "ping");
            JToken answer = eve.Poll(0)["Messages"].Single();
            Assert.Equal((string)bot["UserId"], (string)answer["UserId"]);
            Assert.Equal("I'm an EchoBot. You said ping", (string)answer["Messages"].Single()["Msg"]);
            eve.Stop();
        }
    }
}
