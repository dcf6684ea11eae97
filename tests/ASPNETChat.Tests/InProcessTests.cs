/*
 * Exercises the chat control, the controller, the data provider and the long-polling service
 * inside the test process instead of over HTTP. Browse makes a fake request the current
 * HttpContext, with a fresh in-process session, and each case calls it before it touches
 * ChatControl. The cases that make requests run through InOwnDomain and hand back their findings
 * as one string stored in the AppDomain's data. The store tests work directly on
 * ChatControl.DataProvider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.SessionState;
using ASPNETChat.DataObjects;
using ASPNETChat.Handlers;
using ASPNETChat.LongPolling;
using ASPNETChatControl;
using ASPNETChatControl.DAL;
using ASPNETChatControl.Extensibility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ASPNETChat.Tests
{
    /// <summary>
    /// The contact list provider, a forced new session and the in-memory store, in process. The
    /// tests that make requests run in an AppDomain of their own: a request makes Mono read the
    /// configuration as a web site's for the rest of the domain's life.
    /// </summary>
    public class InProcessTests
    {
        /// <summary>
        /// Returns the same single contact whatever user id is asked for. No session is started for
        /// that contact's id, so the test expects it to show as Offline.
        /// </summary>
        private class OnlyZoe : ContactListProvider
        {
            public override Dictionary<string, string> GetContactsByUserId(string userId)
            {
                return new Dictionary<string, string> { { "zoe-id", "zoe" } };
            }
        }

        /// <summary>
        /// Every call creates a new session id, so each call acts as a new browser. The session is
        /// new, lasts 20 minutes, uses cookies, is kept in process and is writable. The returned
        /// writer collects whatever the response writes.
        /// </summary>
        private static StringWriter Browse(string path, string query)
        {
            var output = new StringWriter();
            HttpContext.Current = new HttpContext(new HttpRequest(path, "http://localhost/" + path, query), new HttpResponse(output));
            SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, new HttpSessionStateContainer(
                Guid.NewGuid().ToString(), new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true,
                HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            return output;
        }

        /// <summary>
        /// Runs a case in a new AppDomain and returns what it left under "result".
        /// </summary>
        private static string InOwnDomain(CrossAppDomainDelegate test)
        {
            // The new domain reuses the current setup information, so it loads the same assemblies
            // and configuration. The result must be a string so that GetData can carry it back
            // across the domain boundary. The domain is unloaded even when the callback throws.
            AppDomain domain = AppDomain.CreateDomain("requests", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(test);
                return (string)domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void AReplacementContactListProviderDecidesTheContacts()
        {
            JToken contact = JObject.Parse(InOwnDomain(ContactListCase))["Contacts"].Single();
            Assert.Equal("zoe", (string)contact["Username"]);
            Assert.Equal("Offline", (string)contact["StatusText"]);
        }

        private static void ContactListCase()
        {
            StringWriter output = Browse("Poll.axd", "LMI=0");
            // The session is started before the provider is replaced. Only the Poll.axd request
            // made afterwards is answered with OnlyZoe's list.
            ChatControl.StartSession("amy-id", "amy", null);
            ChatControl.ContactListProvider = new OnlyZoe();
            new ChatController().ProcessRequest(HttpContext.Current);
            AppDomain.CurrentDomain.SetData("result", output.ToString());
        }

        [Fact]
        public void ASecondStartOfAUserKeepsItsSessionUnlessANewOneIsForced()
        {
            // Entries 0 and 1 are the two unforced starts and must match. Entry 2 is the forced
            // start and must differ from them. Entry 3 is the store's one remaining session, which
            // must be the forced one.
            string[] sessionIds = InOwnDomain(ForceNewSessionCase).Split(',');
            Assert.Equal(sessionIds[0], sessionIds[1]);
            Assert.NotEqual(sessionIds[1], sessionIds[2]);
            Assert.Equal(sessionIds[2], sessionIds[3]);
        }

        /// <summary>
        /// Starts one user three times in three browsers, the last with ForceNewSession; leaves the
        /// three session ids and the one the store keeps.
        /// </summary>
        private static void ForceNewSessionCase()
        {
            var sessionIds = new List<string>();
            foreach (bool force in new[] { false, false, true })
            {
                Browse("Default.aspx", "");
                new ChatControl().ForceNewSession = force;
                ChatControl.StartSession("kim-id", "kim", null);
                sessionIds.Add(ChatControl.CurrentChatSession.UserChatSessionId);
                ChatControl.StopSession();
            }
            // Read after all three stops; Single requires the store to hold exactly one session at
            // that point.
            sessionIds.Add(ChatControl.DataProvider.GetAllSessions().Single().UserChatSessionId);
            AppDomain.CurrentDomain.SetData("result", string.Join(",", sessionIds));
        }

        [Fact]
        public void InMemoryMessageIdsCountOnFromTheLargest()
        {
            IChatDataProvider store = ChatControl.DataProvider;
            string sessionId = Guid.NewGuid().ToString();
            foreach (string text in new[] { "one", "two", "three" })
            {
                store.AddMessageToList(new ChatMessage { MessageContents = text }, sessionId);
            }
            List<ChatMessage> all = store.GetAllMessages(sessionId);
            Assert.Equal(new long[] { 1, 2, 3 }, all.Select(m => m.MessageId));
            Assert.Equal(new[] { "two", "three" }, store.GetAllMessagesAfterMessageId(sessionId, 1).Select(m => m.MessageContents));

            // Raising the third message's id to 7 makes the test expect the next id to be the
            // largest present plus one, so 8 rather than 4.
            all[2].MessageId = 7;
            var next = new ChatMessage { MessageContents = "four" };
            store.AddMessageToList(next, sessionId);
            Assert.Equal(8, next.MessageId);

            string busySessionId = Guid.NewGuid().ToString();
            // Two thousand concurrent adds to one session must receive ids 1 to 2000, with no gaps
            // and no duplicates.
            Parallel.For(0, 2000, i => store.AddMessageToList(new ChatMessage(), busySessionId));
            Assert.Equal(Enumerable.Range(1, 2000), store.GetAllMessages(busySessionId).Select(m => (int)m.MessageId).OrderBy(id => id));
        }

        [Fact]
        public void ALongPollThatFailsLeavesTheOthersServed()
        {
            var answered = new ManualResetEventSlim();
            // This request's callback throws. The second request, added after it, must still be
            // answered within five seconds.
            LongPollingService.Singleton.AddRequest(new AsyncRequest(r => { throw new InvalidOperationException(); }, null, "unknown", 0));
            LongPollingService.Singleton.AddRequest(new AsyncRequest(r => answered.Set(), null, "unknown", 0));
            Assert.True(answered.Wait(5000));
        }

        [Fact]
        public void InMemorySessionsKeepTheirIdActivityTimeAndLastContactStatus()
        {
            IChatDataProvider store = ChatControl.DataProvider;
            UserChatSession session = store.CreateNewChatSession(Guid.NewGuid().ToString(), "lea", "");
            UserChatSession updated = store.UpdateExistingChatSession(session.UserChatSessionId, session.UserId, "leah", "leah.jpg");
            Assert.Equal(session.UserChatSessionId, updated.UserChatSessionId);
            Assert.Equal("leah", store.GetChatSessionByUserId(session.UserId).Username);

            // A session whose activity time was never updated reports DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, store.GetActivityTime(session.UserChatSessionId));
            var heartbeat = new DateTime(2026, 1, 2);
            store.UpdateActivityTime(session.UserChatSessionId, heartbeat);
            Assert.Equal(heartbeat, store.GetActivityTime(session.UserChatSessionId));

            Assert.Empty(store.GetLastContactStatus(session.UserChatSessionId));
            store.SetLastContactStatus(session.UserChatSessionId, new List<ContactStatus> { new ContactStatus { UserId = "1" } });
            // The second call replaces the saved list rather than adding to it, so only user id 2
            // remains.
            store.SetLastContactStatus(session.UserChatSessionId, new List<ContactStatus> { new ContactStatus { UserId = "2" } });
            Assert.Equal("2", store.GetLastContactStatus(session.UserChatSessionId).Single().UserId);
        }
    }
}
