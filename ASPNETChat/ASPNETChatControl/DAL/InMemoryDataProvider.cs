/*
 * Keeps chat sessions, per-session message lists, activity times and last contact statuses in
 * collections owned by one shared instance. Every public method carries
 * MethodImplOptions.Synchronized, which locks on that instance, so calls from different requests
 * run one at a time. Nested calls, such as GetAllMessagesAfterMessageId into GetAllMessages,
 * re-enter the same lock. Message lists are created lazily on first access, and messages are
 * numbered per session.
 */
using ASPNETChat.DataObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ASPNETChatControl.DAL
{
    /// <summary>
    /// All data lives only in process memory and is lost when the application restarts. Each
    /// public method holds the store's lock, so concurrent requests may share it.
    /// </summary>
    public class InMemoryDataProvider : IChatDataProvider
    {
        /// <summary>
        /// Sessions are found by linear scan, and the list may hold several sessions with the same
        /// user id.
        /// </summary>
        private List<UserChatSession> _chatSessions;
        private Dictionary<string, DateTime> _activityTimes;
        private Dictionary<string, List<ChatMessage>> _chatMessages;
        private Dictionary<string, List<ContactStatus>> _lastContactsStatus;
        private static InMemoryDataProvider _instance;

        public static InMemoryDataProvider Instance
        {
            get 
            {
                return _instance;
            }
        }

        private InMemoryDataProvider()
        {

        }

        /// <summary>
        /// Runs once per AppDomain before first use, so Instance is never null.
        /// </summary>
        static InMemoryDataProvider()
        {
            _instance = CreateInstance();
        }

        private static InMemoryDataProvider CreateInstance()
        {
            return new InMemoryDataProvider
            {
                _chatSessions = new List<UserChatSession>(),
                _activityTimes = new Dictionary<string,DateTime>(),
                _chatMessages = new Dictionary<string,List<ChatMessage>>(),
                _lastContactsStatus = new Dictionary<string,List<ContactStatus>>()
            };
        }

        /// <summary>
        /// Always appends a new session with a fresh GUID id, even when one already exists for
        /// userId.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public UserChatSession CreateNewChatSession(string userId, string username, string photoName)
        {
            UserChatSession session = new UserChatSession();
            session.UserChatSessionId = Guid.NewGuid().ToString();
            session.UserId = userId;
            session.ChatPhotoName = photoName;
            session.Username = username;
            _chatSessions.Add(session);
            return session;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddMessageToList(ChatMessage message, string userChatSessionId)
        {
            List<ChatMessage> messages = GetMessageList(userChatSessionId);
            // The stored time and id overwrite whatever the caller set, and the caller's message
            // object itself goes into the list. Ids are the maximum plus one: existing ids 1, 2
            // and 5 give 6, and an empty list gives 1.
            message.MessageTime = DateTime.Now;
            message.MessageId = (messages.Count > 0 ? messages.Max(m => m.MessageId) : 0) + 1;
            messages.Add(message);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public UserChatSession GetChatSessionBySessionId(string userChatSessionId)
        {
            List<UserChatSession> sessions = GetAllSessions();
            var session = sessions.FirstOrDefault(s => s.UserChatSessionId == userChatSessionId);
            return session;
        }

        /// <summary>
        /// Not synchronized itself, yet it changes _chatMessages, so it is called only from the
        /// locked methods.
        /// </summary>
        private List<ChatMessage> GetMessageList(string userChatSessionId)
        {
            if (!_chatMessages.ContainsKey(userChatSessionId))
            {
                _chatMessages.Add(userChatSessionId, new List<ChatMessage>());
            }

            return _chatMessages[userChatSessionId];
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<ChatMessage> GetAllMessages(string userChatSessionId)
        {
            // Returns a new list, so callers can enumerate it while messages are added, though the
            // message objects are shared with the store.
            return GetMessageList(userChatSessionId).ToList();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<ChatMessage> GetAllMessagesAfterMessageId(string userChatSessionId, long messageId)
        {
            List<ChatMessage> messages = GetAllMessages(userChatSessionId);
            // The comparison is strictly greater, so passing the last id a client holds returns
            // only newer messages, and passing 0 returns all.
            return messages.Where(m => m.MessageId > messageId).ToList();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public DateTime GetActivityTime(string userChatSessionId)
        {
            if (!_activityTimes.ContainsKey(userChatSessionId))
            {
                return DateTime.MinValue;
            }

            return _activityTimes[userChatSessionId];
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<UserChatSession> GetAllSessions()
        {
            return _chatSessions.ToList();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UpdateActivityTime(string userChatSessionId, DateTime activityTime)
        {
            if (!_activityTimes.ContainsKey(userChatSessionId))
            {
                _activityTimes.Add(userChatSessionId, DateTime.MinValue);
            }

            // Either way, the entry ends up set to activityTime.
            _activityTimes[userChatSessionId] = activityTime;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public UserChatSession UpdateExistingChatSession(string existingSessionId, string userId, string username, string photoName)
        {
            // existingSessionId must name a stored session; otherwise the lookup returns null and
            // the next line throws NullReferenceException. The found object is changed in place,
            // so it stays in the list.
            UserChatSession session = GetChatSessionBySessionId(existingSessionId);
            session.UserId = userId;
            session.Username = username;
            session.ChatPhotoName = photoName;
            return session;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public UserChatSession GetChatSessionByUserId(string userId)
        {
            // Uses an exact, case-sensitive match; with duplicate user ids, the earliest added
            // session wins.
            return GetAllSessions().FirstOrDefault(s => s.UserId == userId);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void DeleteChatSession(string sessionId)
        {
            // Unknown ids are ignored, and the messages, activity time and contact status stored
            // under this id remain.
            var session = _chatSessions.FirstOrDefault(s => s.UserChatSessionId == sessionId);
            if (session != null)
            {
                _chatSessions.Remove(session);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<ContactStatus> GetLastContactStatus(string sessionId)
        {
            if (!_lastContactsStatus.ContainsKey(sessionId))
            {
                return new List<ContactStatus>();
            }

            // Returns the stored list itself, not a copy, so changes the caller makes show in
            // later calls; the fallback for an unknown id is a fresh empty list that is not
            // stored.
            return _lastContactsStatus[sessionId];
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetLastContactStatus(string sessionId, List<ContactStatus> contactsStatus)
        {
            // Replaces any earlier list for the session and keeps the caller's reference.
            _lastContactsStatus[sessionId] = contactsStatus;
        }
    }
}
