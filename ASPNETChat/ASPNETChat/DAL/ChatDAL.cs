using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.Caching;
using System.Web.Security;
using System.Xml.Linq;
using ASPNETChat.DataObjects;
using System.Threading;

namespace ASPNETChat.DAL
{
    /// <summary>
    /// Data access implementation for Chat
    /// </summary>
    /// <remarks>
    /// Data access is file-based - all sessions and messages are stored in xml files withing App_Data directory
    /// For caching ASP.NET Caching mechanism is used with dependencies on those files
    /// Thread-safety and synchronization is achieved by applying Reader-Write locks on relevant files
    /// </remarks>
    internal static class ChatDAL
    {
        private const string SessionsXmlRoot = "Sessions";
        private const string MessagesXmlRoot = "Messages";
        private const string ContactListsXmlRoot = "ContactLists";

        // messages of different users are in different XML files, named by user session ID
        private const string SessionsXmlPath = @"~/Data/ChatSessions.xml";
        private const string MessagesXmlPath = @"~/Data/{0}.xml";
        private const string ContactListsXmlPath = @"~/Data/ContactLists.xml";

        private const string MessageElementName = @"Message";
        private const string SessionElementName = @"Session";

        private const int LockTimeout = 5000;
        private static bool _inMemory = false;

        private static XDocument _sessionList;
        private static ConcurrentDictionary<string, XDocument> _messageLists;
        private static ConcurrentDictionary<string, long> _userActivityTimes;
        private static ReaderWriterLock _sessionListLock;
        private static ConcurrentDictionary<string, ReaderWriterLock> _messageListLocks;

        // static constructor (executed once per AppDomain)
        static ChatDAL()
        {
            _sessionListLock = new ReaderWriterLock();
            _messageListLocks = new ConcurrentDictionary<string, ReaderWriterLock>();
            _userActivityTimes = new ConcurrentDictionary<string, long>();
            // A missing or empty InMemory setting means in-memory mode; only an explicit "false"
            // turns on XML files. Any other text makes Convert.ToBoolean throw.
            _inMemory = string.IsNullOrEmpty(ConfigurationManager.AppSettings["InMemory"]) || Convert.ToBoolean(ConfigurationManager.AppSettings["InMemory"]);
            _messageLists = new ConcurrentDictionary<string, XDocument>();

            if (_inMemory)
            {
                return;
            }

            // Files are cleared only when the type is first touched inside a request, because
            // MapFilePath needs the hosting environment.
            if (HttpContext.Current != null)
            {
                // clear old XML files - asp.net cache is lost after app restart, so the files contain redundant information
                string sessionListFile = MapFilePath(SessionsXmlPath);
                // Every .xml file in the data directory is deleted, not only chat files, so
                // nothing else should be stored there.
                string[] filesToClear = Directory.GetFiles(Path.GetDirectoryName(sessionListFile), "*.xml");
                foreach (string file in filesToClear)
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Creates blank XML document
        /// </summary>
        /// <returns></returns>
        private static XDocument CreateXmlDoc(string rootName)
        {
            XDocument doc = new XDocument();
            doc.Add(new XElement(rootName));
            return doc;
        }

        /// <summary>
        /// Creates XML file for session list if it doesn't exist
        /// </summary>
        private static void EnsureSessionsXmlCreated()
        {
            string sessionListFile = MapFilePath(SessionsXmlPath);
            if (!_inMemory && !File.Exists(sessionListFile))
            {
                SaveSessionList(CreateXmlDoc(SessionsXmlRoot));
            }
            else if (_inMemory && _sessionList == null)
            {
                _sessionList = CreateXmlDoc(SessionsXmlRoot);
            }
        }

        /// <summary>
        /// Creates XML file for session's message list if it doesn't exist
        /// </summary>
        private static void EnsureMessagesXmlCreated(string userChatSessionId)
        {
            // The session id is used as the file name, so "abc" maps to ~/Data/abc.xml.
            string messagesFile = MapFilePath(string.Format(MessagesXmlPath, userChatSessionId));
            if (!_inMemory && !File.Exists(messagesFile))
            {
                SaveMessageList(CreateXmlDoc(MessagesXmlRoot), userChatSessionId);
            }
            else if (_inMemory && !_messageLists.ContainsKey(userChatSessionId))
            {
                _messageLists.TryAdd(userChatSessionId, CreateXmlDoc(MessagesXmlRoot));
            }
        }

        /// <summary>
        /// Returns the ASP.NET caching mechanism for current http context
        /// </summary>
        /// <value></value>
        /// <returns></returns>
        private static Cache WebCache
        {
            get
            {
                if (HttpContext.Current != null)
                {
                    return HttpContext.Current.Cache;
                }
                return null;
            }
        }

        /// <summary>
        /// Converts relative path to physical windows path
        /// </summary>
        /// <param name="relativePath">Path, relative to the application root</param>
        /// <returns>Windows-style absolute path</returns>
        private static string MapFilePath(string relativePath)
        {
            return HostingEnvironment.MapPath(relativePath);
        }

        /// <summary>
        /// Retrieves reader-writer lock object for the specified user message list
        /// </summary>
        /// <param name="userChatSessionId">Id of the session which message list to get lock for</param>
        /// <returns>Reader-writer lock object instance</returns>
        private static ReaderWriterLock GetMessageListLock(string userChatSessionId)
        {
            // The unlocked check is only a shortcut; the second check inside the lock stops two
            // threads adding the same key.
            if (!_messageListLocks.ContainsKey(userChatSessionId))
            {
                lock (_messageListLocks)
                {
                    if (!_messageListLocks.ContainsKey(userChatSessionId))
                    {
                        _messageListLocks.TryAdd(userChatSessionId, new ReaderWriterLock());
                    }
                }
            }

            // Locks are never removed, so the dictionary grows by one entry per session id ever
            // seen.
            return _messageListLocks[userChatSessionId];
        }

        /// <summary>
        /// Gets session list for current application - from cache or by reading XML file
        /// </summary>
        /// <returns>XDocument containing session list</returns>
        private static XDocument GetSessionList()
        {
            try
            {
                // A writer lock is taken even for reads because a cache miss may create the file
                // and insert into the cache.
                _sessionListLock.AcquireWriterLock(LockTimeout);
                // Without an HTTP context there is no cache, so every call reads the file again.
                if (WebCache == null || WebCache[SessionsXmlRoot] == null)
                {
                    string sessionListFile = MapFilePath(SessionsXmlPath);

                    EnsureSessionsXmlCreated();
                    XDocument doc = null;
                    if (!_inMemory)
                    {
                        doc = XDocument.Load(sessionListFile);
                        if (WebCache != null)
                        {
                            // The file dependency drops the cached document whenever the file
                            // changes, so the next call reloads it.
                            WebCache.Insert(SessionsXmlRoot, doc, new CacheDependency(sessionListFile));
                        }
                    }
                    else
                    {
                        // In memory mode nothing is cached; the static document itself is
                        // returned.
                        doc = _sessionList;
                    }

                    return doc;
                }
                return WebCache[SessionsXmlRoot] as XDocument;
            }
            finally
            {
                _sessionListLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Gets message list for current application - from cache or by reading XML file
        /// </summary>
        /// <returns>XDocument containing message list</returns>
        private static XDocument GetMessagesList(string userChatSessionId)
        {
            ReaderWriterLock messageListLock = GetMessageListLock(userChatSessionId);

            try
            {
                // A writer lock is used for the same reason as in GetSessionList: a miss may
                // create and cache the document.
                messageListLock.AcquireWriterLock(LockTimeout);
                if (WebCache == null || WebCache[userChatSessionId] == null)
                {
                    string messagesFile = MapFilePath(string.Format(MessagesXmlPath, userChatSessionId));
                    XDocument messageList = null;

                    EnsureMessagesXmlCreated(userChatSessionId);
                    if (!_inMemory)
                    {
                        // caching a document with file dependency - session data is dynamic so session cache expirations are only triggered by changes in the file
                        messageList = XDocument.Load(messagesFile);
                        if (WebCache != null)
                        {
                            WebCache.Insert(userChatSessionId, messageList, new CacheDependency(messagesFile));
                        }
                    }
                    else
                    {
                        messageList = _messageLists[userChatSessionId];
                    }

                    return messageList;
                }
                return WebCache[userChatSessionId] as XDocument;
            }
            finally
            {
                messageListLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Saves sessions list to XML file
        /// </summary>
        /// <param name="sessionList">XDocument containing session list to save</param>
        private static void SaveSessionList(XDocument sessionList)
        {
            if (!_inMemory)
            {
                string sessionListFile = MapFilePath(SessionsXmlPath);
                sessionList.Save(sessionListFile);
            }
            else
            {
                _sessionList = sessionList;
            }
        }

        /// <summary>
        /// Saves messages list to XML file
        /// </summary>
        /// <param name="messageList">XDocument containing message list to save</param>
        private static void SaveMessageList(XDocument messageList, string userChatSessionId)
        {        
            if (!_inMemory)
            {
                string messagesFile = MapFilePath(string.Format(MessagesXmlPath, userChatSessionId));
                messageList.Save(messagesFile);
            }
            else
            {
                _messageLists[userChatSessionId] = messageList;
            }
        }

        /// <summary>
        /// Creates a new chat session id for the user, adding the user to the session list if needed
        /// </summary>
        /// <returns>Newly generated session id</returns>
        internal static string CreateUserChatSessionId(string username, string userId, string photoName)
        {
            try
            {
                // ReaderWriterLock is reentrant for the owning thread, so GetSessionList can take
                // the same writer lock again here.
                _sessionListLock.AcquireWriterLock(LockTimeout);
                string newSessionId = Guid.NewGuid().ToString();
                XDocument sessionList = GetSessionList();
                XElement sessionElement = sessionList.Descendants(SessionElementName)
                    .FirstOrDefault(s => s.Attribute("UserId").Value.ToLower() == userId.ToLower());

                if (sessionElement == null)
                {
                    sessionElement = new XElement(SessionElementName,
                        new XAttribute("SessionId", newSessionId),
                        new XAttribute("UserId", userId),
                        new XAttribute("Username", username),
                        new XAttribute("PhotoName", photoName));
                    sessionList.Root.Add(sessionElement);
                }
                else
                {
                    // For a known user only the session id changes; the username and photo name
                    // keep their first values.
                    sessionElement.Attribute("SessionId").Value = newSessionId;
                }

                SaveSessionList(sessionList);
                return newSessionId;
            }
            finally
            {
                _sessionListLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Gets the chat photo name of the specified user
        /// </summary>
        internal static string GetChatPhotoName(string userId)
        {
            try
            {
                XDocument sessionList = GetSessionList();
                // The document is fetched before the reader lock is taken, because GetSessionList
                // takes the writer lock itself.
                _sessionListLock.AcquireReaderLock(LockTimeout);
                XElement sessionElement = sessionList.Descendants(SessionElementName)
                    .FirstOrDefault(s => s.Attribute("UserId").Value.ToLower() == userId.ToLower());

                if (sessionElement == null)
                {
                    return null;
                }

                return sessionElement.Attribute("PhotoName").Value;
            }
            finally
            {
                _sessionListLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Gets the chat session id of the specified user
        /// </summary>
        internal static string GetChatSessionIdByUserId(string userId)
        {
            try
            {
                XDocument sessionList = GetSessionList();
                _sessionListLock.AcquireReaderLock(LockTimeout);
                XElement sessionElement = sessionList.Descendants(SessionElementName)
                    .FirstOrDefault(s => s.Attribute("UserId").Value.ToLower() == userId.ToLower());

                if (sessionElement == null)
                {
                    return null;
                }

                return sessionElement.Attribute("SessionId").Value;
            }
            finally
            {
                _sessionListLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Appends a message to the message list of the specified session
        /// </summary>
        internal static void AddMessageToList(ChatMessage message, string userChatSessionId)
        {
            ReaderWriterLock messageListLock = GetMessageListLock(userChatSessionId);

            try
            {
                XDocument messageList = GetMessagesList(userChatSessionId);
                // Taken after GetMessagesList returns, because that call takes and releases this
                // same lock as writer.
                messageListLock.AcquireWriterLock(LockTimeout);

                // The next id is count plus one; with 3 messages the new one gets id 4. Ids depend
                // on messages never being removed.
                int nextMessageId = messageList.Descendants(MessageElementName).Count() + 1;
                XElement messageElement = new XElement(MessageElementName,
                    new XAttribute("MessageId", nextMessageId),
                    new XAttribute("SenderUserId", message.SenderUserId),
                    new XAttribute("SenderUsername", message.SenderUsername),
                    new XAttribute("RecipientUserId", message.RecipientUserId),
                    new XAttribute("RecipientUsername", message.RecipientUsername),
                    new XElement("MessageContents", message.MessageContents),
                    new XAttribute("MessageTime", DateTime.Now.Ticks.ToString()),
                    new XAttribute("IsTyping", message.IsTyping.ToString()));

                messageList.Root.Add(messageElement);
                SaveMessageList(messageList, userChatSessionId);
            }
            finally
            {
                messageListLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Gets all messages of the specified session
        /// </summary>
        internal static List<ChatMessage> GetAllMessages(string userChatSessionId)
        {
            ReaderWriterLock messageListLock = GetMessageListLock(userChatSessionId);

            try
            {
                XDocument messageList = GetMessagesList(userChatSessionId);
                messageListLock.AcquireReaderLock(LockTimeout);

                return messageList.Descendants(MessageElementName).Select(m => new ChatMessage
                {
                    MessageContents = m.Descendants("MessageContents").FirstOrDefault().Value,
                    SenderUserId = m.Attribute("SenderUserId").Value,
                    SenderUsername = m.Attribute("SenderUsername").Value,
                    RecipientUserId = m.Attribute("RecipientUserId").Value,
                    RecipientUsername = m.Attribute("RecipientUsername").Value,
                    MessageId = Convert.ToInt64(m.Attribute("MessageId").Value),
                    MessageTime = new DateTime(Convert.ToInt64(m.Attribute("MessageTime").Value)),
                    IsTyping = Convert.ToBoolean(m.Attribute("IsTyping").Value)
                }).ToList();
            }
            finally
            {
                messageListLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Stores the last activity time of the specified session
        /// </summary>
        internal static void UpdateActivityTime(string userChatSessionId, DateTime activityTime)
        {
            // The first call for a session always stores the time, even DateTime.MinValue.
            if (!_userActivityTimes.ContainsKey(userChatSessionId))
            {
                _userActivityTimes.TryAdd(userChatSessionId, activityTime.Ticks);
                return;
            }

            // Once a session holds DateTime.MinValue it is never updated again, so MinValue acts
            // as a permanent marker.
            if (_userActivityTimes[userChatSessionId] != DateTime.MinValue.Ticks)
            {
                _userActivityTimes[userChatSessionId] = activityTime.Ticks;
            }
        }

        /// <summary>
        /// Gets the last activity time of the specified session
        /// </summary>
        internal static DateTime GetActivityTime(string userChatSessionId)
        {
            if (!_userActivityTimes.ContainsKey(userChatSessionId))
            {
                // An unknown session reports DateTime.MinValue, the same value as the marker
                // above.
                return DateTime.MinValue;
            }

            return new DateTime(_userActivityTimes[userChatSessionId]);
        }

        /// <summary>
        /// Gets all chat sessions
        /// </summary>
        internal static List<UserChatSession> GetAllSessions()
        {
            try
            {
                XDocument sessionList = GetSessionList();
                _sessionListLock.AcquireReaderLock(LockTimeout);

                // PhotoName is not copied here, so sessions from this list have no photo name.
                return sessionList.Descendants(SessionElementName).Select(s => new UserChatSession
                {
                    UserChatSessionId = s.Attribute("SessionId").Value,
                    UserId = s.Attribute("UserId").Value,
                    Username = s.Attribute("Username").Value
                }).ToList();
            }
            finally
            {
                _sessionListLock.ReleaseReaderLock();
            }
        }
    }
}
