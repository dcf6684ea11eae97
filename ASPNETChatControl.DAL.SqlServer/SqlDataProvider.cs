using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Linq;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;

using ASPNETChat.DataObjects;

namespace ASPNETChatControl.DAL.SqlServer
{
    /// <summary>
    /// Stores and reads chat data through LINQ to SQL. Every public method opens its own data
    /// context and disposes it before returning, so no tracked entity outlives the call.
    /// </summary>
    public class SqlDataProvider : IChatDataProvider
    {
        /// <summary>
        /// Read on every access rather than cached. A missing or empty setting raises
        /// ConfigurationErrorsException at the first database call.
        /// </summary>
        public static String DSN
        {
            get
            {
                String sResult = ConfigurationManager.AppSettings["ASPNETChatControl.DAL.SqlServer.DSN"];

                if (String.IsNullOrEmpty(sResult))
                {
                    throw new ConfigurationErrorsException("Connection string was not found");
                }

                return sResult;
            }
        }
        
        #region Private methods for LINQ
        /// <summary>
        /// Copies a database row into a detached ChatMessage. This keeps callers from holding
        /// entities whose context has already been disposed.
        /// </summary>
        private ChatMessage CreateChatMessage(Message dbChatMessage)
        {
            return new ChatMessage()
            {
                IsTyping = dbChatMessage.IsTyping,
                MessageContents = dbChatMessage.MessageContents,
                MessageTime = dbChatMessage.MessageTime,
                RecipientUserId = dbChatMessage.RecipientUserId,
                RecipientUsername = dbChatMessage.RecipientUsername,
                SenderUserId = dbChatMessage.SenderUserId,
                SenderUsername = dbChatMessage.SenderUsername,
                MessageId = dbChatMessage.Id
            };
        }

        #endregion

        #region IChatDataProvider Members
        
        /// <summary>
        /// Adds a ChatMessage to the database
        /// </summary>
        /// <param name="message">ChatMessage to add to database</param>
        /// <param name="userChatSessionId">User's ChatSession ID</param>
        public void AddMessageToList(ChatMessage message, String userChatSessionId)
        {
            using (ASPNETChatDataContext dataContext = new ASPNETChatDataContext(DSN))
            {
                Message dbChatMessage = new Message();
                dbChatMessage.IsTyping = message.IsTyping;
                dbChatMessage.MessageContents = message.MessageContents;
                dbChatMessage.MessageListSessionId = userChatSessionId;
                // The server clock sets the time, and any MessageTime on the incoming message is
                // ignored.
                dbChatMessage.MessageTime = DateTime.Now;
                dbChatMessage.RecipientUserId = message.RecipientUserId;
                dbChatMessage.SenderUserId = message.SenderUserId;
                dbChatMessage.SenderUsername = message.SenderUsername;
                dbChatMessage.RecipientUsername = message.RecipientUsername;

                // Id is not set here. It becomes the Id that GetAllMessagesAfterMessageId compares
                // against.
                dataContext.Messages.InsertOnSubmit(dbChatMessage);
                dataContext.SubmitChanges();
            }
        }

        private UserChatSession CreateUserChatSession(Session dbChatSession)
        {
            return new UserChatSession()
            {
                UserId = dbChatSession.UserId,
                Username = dbChatSession.Username,
                ChatPhotoName = dbChatSession.ChatPhotoName,
                UserChatSessionId = dbChatSession.Id
            };
        }

        /// <summary>
        /// Creates a new ChatSession and adds it to database
        /// </summary>
        /// <param name="userId">ID of user's ChatSession</param>
        /// <param name="username">Username of user's ChatSession</param>
        /// <returns>A UserChatSession object</returns>
        public UserChatSession CreateNewChatSession(String userId, String username, String photoName)
        {
            Session dbChatSession;
            UserChatSession userChatSession;
            
            using (ASPNETChatDataContext dataContext = new ASPNETChatDataContext(DSN))
            {
                dbChatSession = new Session();

                dbChatSession.ChatPhotoName = photoName;
                dbChatSession.LastActivityTime = DateTime.Now;
                dbChatSession.UserId = userId;
                dbChatSession.Username = username;
                // The session key is a new GUID in string form. Two sessions for the same user
                // therefore never share an Id.
                dbChatSession.Id = Guid.NewGuid().ToString();
                dataContext.Sessions.InsertOnSubmit(dbChatSession);
                dataContext.SubmitChanges();

                userChatSession = CreateUserChatSession(dbChatSession);
            }

            return userChatSession;
        }

        /// <summary>
        /// Gets last activity time for a UserSession
        /// </summary>
        /// <param name="userChatSessionId">User's ChatSession ID</param>
        /// <returns>Last activity time for the user</returns>
        /// <remarks>Used to check whether message is Typing message or not</remarks>
        public DateTime GetActivityTime(String userChatSessionId)
        {
            // An unknown ID reports DateTime.MinValue, as the in-memory store does.
            Session dbChatSession = GetDBChatSessionById(userChatSessionId);
            return dbChatSession != null ? dbChatSession.LastActivityTime : DateTime.MinValue;
        }

        /// <summary>
        /// Gets all messages that has been sent in conversation
        /// </summary>
        /// <param name="userChatSessionId">User's ChatSession ID</param>
        /// <returns>A List of ChatMessages sent for conversation</returns>
        public List<ChatMessage> GetAllMessages(String userChatSessionId)
        {
            using (ASPNETChatDataContext dataContext = new ASPNETChatDataContext(DSN))
            {
                // CreateChatMessage cannot be turned into SQL. LINQ to SQL runs it on the client
                // as the last projection, after the filter has been sent to the server.
                List<ChatMessage> dbChatMessages = (from m in dataContext.Messages
                        where m.MessageListSessionId == userChatSessionId
                        select CreateChatMessage(m)).ToList();

                return dbChatMessages;
            }
        }

        /// <summary>
        /// Get messages that has been sent to user after the specified message ID was used
        /// </summary>
        /// <param name="userChatSessionId">User's ChatSession ID</param>
        /// <param name="messageId">ID of last message received</param>
        /// <returns>A List of new ChatMessages sent for conversation</returns>
        public List<ChatMessage> GetAllMessagesAfterMessageId(String userChatSessionId, Int64 messageId)
        {
            using (ASPNETChatDataContext dataContext = new ASPNETChatDataContext(DSN))
            {
                List<ChatMessage> dbChatMessages = (from m in dataContext.Messages
                        where m.MessageListSessionId == userChatSessionId && m.Id > messageId
                        select CreateChatMessage(m)).ToList();

                return dbChatMessages;
            }
        }

        /// <summary>
        /// Gets a List of all ChatSession objects in database
        /// </summary>
        public List<UserChatSession> GetAllSessions()
        {
            using (ASPNETChatDataContext dataContext = new ASPNETChatDataContext(DSN))
            {
                // The first ToList loads every session row before projecting. This keeps the
                // private mapping method out of the query translation.
                List<UserChatSession> ChatSessions = dataContext.Sessions.ToList().
                    Select(s => CreateUserChatSession(s)).ToList();

                return ChatSessions;
            }
        }

        /// <summary>
        /// Gets the database Session with the given ID
        /// </summary>
        private Session GetDBChatSessionById(String userChatSessionId)
        {
            using (ASPNETChatDataContext dataContext = new ASPNETChatDataContext(DSN))
            {
                // The entity comes back after its context is disposed. Callers may read its scalar
                // fields but must not submit changes through it.
                Session dbChatSession = dataContext.Sessions.FirstOrDefault(
                    s => s.Id == userChatSessionId);

                return dbChatSession;
            }
        }

        /// <summary>
        /// Gets a User's ChatSession
        /// </summary>
        /// <param name="userChatSessionId">User's ChatSession ID</param>
        /// <returns>The requested UserChatSession object</returns>
        public UserChatSession GetChatSessionBySessionId(String userChatSessionId)
        {
            Session dbChatSession = GetDBChatSessionById(userChatSessionId);

            // An unknown ID yields null rather than an exception.
            if (dbChatSession == null)
            {
                return null;
            }

            return CreateUserChatSession(dbChatSession);
        }

        /// <summary>
        /// Gets a User's ChatSession given the user ID
        /// </summary>
        /// <param name="userId">User's ID</param>
        /// <returns>The requested UserChatSession object</returns>
        public UserChatSession GetChatSessionByUserId(String userId)
        {
            using (ASPNETChatDataContext dataContext = new ASPNETChatDataContext(DSN))
            {
                // If several sessions share a UserId, which one FirstOrDefault returns is not
                // defined, because no ordering is given.
                Session dbChatSession = dataContext.Sessions.FirstOrDefault(
                    s => s.UserId == userId);

                return dbChatSession != null ? CreateUserChatSession(dbChatSession) : null;
            }
        }

        /// <summary>
        /// Updates the last activity time
        /// </summary>
        /// <param name="userChatSessionId">ID of User's ChatSession object</param>
        public void UpdateActivityTime(String userChatSessionId, DateTime activityTime)
        {
            using (ASPNETChatDataContext dataContext = new ASPNETChatDataContext(DSN))
            {
                Session dbChatSession = dataContext.Sessions.FirstOrDefault(
                    s => s.Id == userChatSessionId);

                if (dbChatSession != null)
                {
                    dbChatSession.LastActivityTime = activityTime;

                    try
                    {
                        // ContinueOnConflict tries every change and gathers conflicts instead of
                        // stopping at the first one.
                        dataContext.SubmitChanges(System.Data.Linq.ConflictMode.ContinueOnConflict);
                    }
                    catch (System.Data.Linq.ChangeConflictException)
                    {
                        // Resolving keeps the in-memory values, but nothing is submitted again
                        // afterwards. The update may therefore be lost, and no error is raised.
                        dataContext.ChangeConflicts.ResolveAll(System.Data.Linq.RefreshMode.KeepCurrentValues);
                    }
                }
            }
        }

        /// <summary>
        /// Updates the ID of an existing ChatSession for a user
        /// </summary>
        /// <param name="existingSessionId">Current ID of ChatSession</param>
        /// <param name="userId">ID of the ChatSession object owner</param>
        /// <param name="username">Username of User</param>
        /// <returns>UserChatSession object with updated UserChatSessionId</returns>
        public UserChatSession UpdateExistingChatSession
            (string existingSessionId, string userId, string username, String photoName)
        {
            using (ASPNETChatDataContext dataContext = new ASPNETChatDataContext(DSN))
            {
                Session dbChatSession = dataContext.Sessions.FirstOrDefault(
                    s => s.Id == existingSessionId);

                // A missing session is not an error. A new session is created in either case.
                if (dbChatSession != null)
                    dataContext.Sessions.DeleteOnSubmit(dbChatSession);

                // The session is replaced instead of edited because Id is the key, and a new GUID
                // is issued. The delete and the insert go in one SubmitChanges.
                dbChatSession = new Session();

                dbChatSession.ChatPhotoName = photoName;
                dbChatSession.Id = Guid.NewGuid().ToString();
                dbChatSession.LastActivityTime = DateTime.Now;
                dbChatSession.UserId = userId;
                dbChatSession.Username = username;
                dataContext.Sessions.InsertOnSubmit(dbChatSession);

                dataContext.SubmitChanges();

                return CreateUserChatSession(dbChatSession);
            }
        }

        /// <summary>
        /// Deletes a ChatSession from the database
        /// </summary>
        /// <param name="sessionId">Session to delete</param>
        public void DeleteChatSession(String sessionId)
        {
            using (ASPNETChatDataContext dataContext = new ASPNETChatDataContext(DSN))
            {
                Session dbChatSession = dataContext.Sessions.FirstOrDefault(
                    s => s.Id == sessionId);

                // Deleting an ID that does not exist does nothing.
                if (dbChatSession != null)
                {
                    dataContext.Sessions.DeleteOnSubmit(dbChatSession);
                    dataContext.SubmitChanges();
                }
            }
        }

        /// <summary>
        /// Gets last contact status for all the users which are on your list
        /// </summary>
        /// <param name="sessionId">Session ID</param>
        /// <returns>List of ContactStatus objects. Each represents a status for one particular user</returns>
        public List<ContactStatus> GetLastContactStatus(String sessionId)
        {
            List<ContactStatus> result = new List<ContactStatus>();

            using (ASPNETChatDataContext dataContext = new ASPNETChatDataContext(DSN))
            {
                result = (from s in dataContext.LastContactStatus
                          where s.SessionId.ToLower() == sessionId.ToLower()
                          select new ContactStatus()
                          {
                              // StatusId is cast to the enum with no range check. An unknown
                              // number still produces an enum value.
                              Status = (enContactStatus)s.StatusId,
                              UserId = s.UserId,
                              Username = s.Username
                          }).ToList();
            }

            return result;
        }

        /// <summary>
        /// Sets last contact status for all the users which are on your list
        /// </summary>
        /// <param name="sessionId">Session ID</param>
        /// <param name="contactsStatus">List of users' status</param>
        public void SetLastContactStatus(String sessionId,
            List<ContactStatus> contactsStatus)
        {
            using (ASPNETChatDataContext dataContext = new ASPNETChatDataContext(DSN)) 
            {
                // The old rows are loaded so they can be deleted. This match ignores case, just as
                // in GetLastContactStatus.
                var removeOldRecords = from s in dataContext.LastContactStatus
                                       where s.SessionId.ToLower() == sessionId.ToLower()
                                       select s;

                dataContext.LastContactStatus.DeleteAllOnSubmit(removeOldRecords);

                // The new rows store sessionId exactly as it was passed, not in lowercase. A null
                // contactsStatus throws here before anything is deleted.
                List<LastContactStatus> addNewRecords = contactsStatus.Select
                    (s => new LastContactStatus()
                    {
                        SessionId = sessionId,
                        StatusId = (Int32)s.Status,
                        UserId = s.UserId,
                        Username = s.Username
                    }).ToList();

                dataContext.LastContactStatus.InsertAllOnSubmit(addNewRecords);

                // Deletes and inserts are sent together, so the stored list is replaced in one
                // submit. An empty list leaves the session with no rows.
                dataContext.SubmitChanges();
            }
        }

        #endregion
    }
}
