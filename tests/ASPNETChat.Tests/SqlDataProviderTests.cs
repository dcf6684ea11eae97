/*
 * Tests the SQL-backed chat data provider against a database file rebuilt from schema.sql before
 * every test. xUnit makes a new instance of the class for each test, so the constructor's
 * wipe-and-create step isolates the tests from one another. The tests drive the provider directly
 * through sessions, messages, activity times and contact statuses, and check that what the chat
 * reads back is what it last stored. The last test routes a long-poll request through the provider
 * by swapping the static ChatControl.DataProvider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ASPNETChat.DataObjects;
using ASPNETChat.LongPolling;
using ASPNETChatControl;
using ASPNETChatControl.DAL;
using ASPNETChatControl.DAL.SqlServer;
using Mono.Data.Sqlite;
using Xunit;

namespace ASPNETChat.Tests
{
    /// <summary>
    /// SqlDataProvider in process, on a fresh database file made from schema.sql through the
    /// SQL Server Compact stand-in (the DSN and the provider come from app.config).
    /// </summary>
    public class SqlDataProviderTests
    {
        /// <summary>
        /// A fresh provider comes with each test instance; its connection details come from
        /// configuration, not from this class.
        /// </summary>
        private readonly SqlDataProvider _provider = new SqlDataProvider();

        public SqlDataProviderTests()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "chat-tests.sdf");
            // Removes the previous run's database so each test starts empty; File.Delete does not
            // throw when the file is missing.
            File.Delete(file);
            using (var connection = new SqliteConnection("Data Source=" + file))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                // The whole schema script runs as one command, so schema.sql must be valid as a
                // single batch for this connection.
                command.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
                command.ExecuteNonQuery();
            }
        }

        private static ChatMessage Message(string text)
        {
            // Sender and recipient are fixed; only the text varies, which lets assertions tell
            // messages apart by contents alone.
            return new ChatMessage { SenderUserId = "1", SenderUsername = "ann", RecipientUserId = "2", RecipientUsername = "ben", MessageContents = text };
        }

        private static ContactStatus Status(string userId, enContactStatus status)
        {
            // The username is derived from the id, so "2" becomes "user 2".
            return new ContactStatus { UserId = userId, Username = "user " + userId, Status = status };
        }

        [Fact]
        public void StoresSessionsMessagesAndContactStatusAsTheChatUsesThem()
        {
            UserChatSession ann = _provider.CreateNewChatSession("1", "ann", "");
            UserChatSession ben = _provider.CreateNewChatSession("2", "ben", "ben.jpg");
            Assert.Equal("ben.jpg", _provider.GetChatSessionByUserId("2").ChatPhotoName);
            Assert.Equal("ann", _provider.GetChatSessionBySessionId(ann.UserChatSessionId).Username);
            Assert.Equal(2, _provider.GetAllSessions().Count);

            _provider.AddMessageToList(Message("first"), ben.UserChatSessionId);
            _provider.AddMessageToList(Message("second"), ben.UserChatSessionId);
            List<ChatMessage> all = _provider.GetAllMessages(ben.UserChatSessionId);
            Assert.Equal(new[] { "first", "second" }, all.Select(m => m.MessageContents));
            // Passing the first message's id must return only the later one, which means message
            // ids grow in insertion order.
            Assert.Equal("second", _provider.GetAllMessagesAfterMessageId(ben.UserChatSessionId, all[0].MessageId).Single().MessageContents);
            Assert.Empty(_provider.GetAllMessages(ann.UserChatSessionId));

            _provider.SetLastContactStatus(ann.UserChatSessionId, new List<ContactStatus> { Status("2", enContactStatus.Online) });
            // After two writes the read-back must hold user 2 as Offline and user 3 as Online, one
            // entry per user with the later value.
            _provider.SetLastContactStatus(ann.UserChatSessionId, new List<ContactStatus> { Status("2", enContactStatus.Offline), Status("3", enContactStatus.Online) });
            List<ContactStatus> statuses = _provider.GetLastContactStatus(ann.UserChatSessionId);
            // Sorting by UserId keeps this check independent of the order in which the provider
            // returns rows.
            Assert.Equal(new[] { "2:Offline", "3:Online" }, statuses.OrderBy(s => s.UserId).Select(s => s.UserId + ":" + s.Status));

            // Updating issues a new session id; the old id must stop resolving, while lookup by
            // user id finds the renamed session.
            UserChatSession renewed = _provider.UpdateExistingChatSession(ben.UserChatSessionId, "2", "benny", "");
            Assert.NotEqual(ben.UserChatSessionId, renewed.UserChatSessionId);
            Assert.Null(_provider.GetChatSessionBySessionId(ben.UserChatSessionId));
            Assert.Equal("benny", _provider.GetChatSessionByUserId("2").Username);

            _provider.DeleteChatSession(renewed.UserChatSessionId);
            Assert.Null(_provider.GetChatSessionByUserId("2"));
        }

        [Fact]
        public void ActivityTimeIsTheOneLastStored()
        {
            UserChatSession ann = _provider.CreateNewChatSession("1", "ann", "");
            DateTime heartbeat = new DateTime(2026, 1, 2, 3, 4, 5);
            _provider.UpdateActivityTime(ann.UserChatSessionId, heartbeat);
            Assert.Equal(heartbeat, _provider.GetActivityTime(ann.UserChatSessionId));
            _provider.UpdateActivityTime(ann.UserChatSessionId, DateTime.MinValue);
            Assert.Equal(DateTime.MinValue, _provider.GetActivityTime(ann.UserChatSessionId));
        }

        [Fact]
        public void LastContactStatusMatchesTheSessionIdInAnyCase()
        {
            // The two session ids differ only in letter case, so the second write lands on the
            // same record and a third casing reads back only user 3.
            _provider.SetLastContactStatus("ABC-def", new List<ContactStatus> { Status("2", enContactStatus.Online) });
            _provider.SetLastContactStatus("abc-DEF", new List<ContactStatus> { Status("3", enContactStatus.Online) });
            Assert.Equal("3", _provider.GetLastContactStatus("Abc-Def").Single().UserId);
        }

        [Fact]
        public void ALongPollSeesNoChangeInTheSameStatusesReadBackInAnyOrder()
        {
            // ChatControl.DataProvider is static and shared, so the original is kept and restored
            // in finally to avoid leaking this provider into other tests.
            IChatDataProvider inMemory = ChatControl.DataProvider;
            ChatControl.DataProvider = _provider;
            try
            {
                _provider.SetLastContactStatus("s", new List<ContactStatus> { Status("3", enContactStatus.Online), Status("2", enContactStatus.Offline) });
                var sameInOrder = new List<ContactStatus> { Status("3", enContactStatus.Online), Status("2", enContactStatus.Offline) };
                var sameReordered = new List<ContactStatus> { Status("2", enContactStatus.Offline), Status("3", enContactStatus.Online) };
                var changed = new List<ContactStatus> { Status("2", enContactStatus.Online), Status("3", enContactStatus.Online) };
                // Same statuses in the same order count as unchanged.
                Assert.False(new AsyncRequest(null, null, "s", 0).LastContactStatusDiffersFrom(sameInOrder));
                // Order alone does not count as a change.
                Assert.False(new AsyncRequest(null, null, "s", 0).LastContactStatusDiffersFrom(sameReordered));
                Assert.True(new AsyncRequest(null, null, "s", 0).LastContactStatusDiffersFrom(changed));
                // Repeating the changed list is expected to report no difference, so the check at
                // the previous line must have stored that list as the new last status.
                Assert.False(new AsyncRequest(null, null, "s", 0).LastContactStatusDiffersFrom(changed));
            }
            finally
            {
                ChatControl.DataProvider = inMemory;
            }
        }
    }
}
