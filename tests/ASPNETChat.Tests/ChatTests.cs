/*
 * Runs one exchange between two users of the shared site. One user long-polls Bind.axd on a
 * background task while the other sends through Poll.axd, then the reply goes back and is read
 * with a plain poll. Both sessions are stopped in the finally block even when an assertion fails,
 * since the site allows only a limited number at a time.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ASPNETChat.Tests
{
    [Collection("site")]
    public class ChatTests
    {
        private readonly SiteFixture _site;

        public ChatTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void TwoUsersStartedOnThePageChatThroughPollAndBind()
        {
            var ann = new ChatUser(_site);
            var ben = new ChatUser(_site);
            ann.Start("ann");
            ben.Start("ben");
            try
            {
                var bind = Task.Run(() => ben.BindUntil(0, answer => answer["Messages"].Any()));
                // Gives the long poll time to reach the site before the message exists, so the
                // answer comes from the waiting request rather than from messages already stored.
                Thread.Sleep(1000);
                ann.Send("ben", ann.ContactId("ben"), "hello ben");
                JObject received = bind.Result;
                Assert.Equal("ann", (string)received["Messages"][0]["Username"]);
                Assert.Equal("hello ben", (string)received["Messages"][0]["Messages"][0]["Msg"]);

                ben.Send("ann", ben.ContactId("ann"), "hi ann");
                // Polling from id 0 returns every message the recipient has, and Single asserts
                // the reply is the only one.
                JObject news = ann.Poll(0);
                Assert.Equal("hi ann", (string)news["Messages"].Single()["Messages"].Single()["Msg"]);
            }
            finally
            {
                ann.Stop();
                ben.Stop();
            }
        }
    }
}
