/*
 * Coordinates chat work between the control's data provider, its registered bots and the
 * contact-list provider. Each user id is first turned into a session by GetChatSessionByUserId,
 * which checks bots before the data provider, so a bot gets a session built from its own ids.
 * SendMessage stores a message in the sender's and recipient's session lists and passes non-typing
 * messages on to bot recipients. GetContactsStatus and IsUserOnline judge presence from the
 * activity times that RegisterHeartbeat keeps current.
 */
using System.Collections.Generic;
using ASPNETChat.DataObjects;
using System.Linq;
using ASPNETChatControl;
using ASPNETChatControl.DAL;
using System;

namespace ASPNETChat.BLL
{
    internal static class ChatBLL
    {
        /// <summary>
        /// Milliseconds since the last heartbeat after which a user is reported offline; with
        /// 30000, a session last active 31 seconds ago counts as offline.
        /// </summary>
        public const int MaxActivityInterval = 30000;
        /// <summary>
        /// Shared counter behind GetDummyUserId; it is incremented atomically, so the first call
        /// returns 1, the next 2, and so on for the life of the process.
        /// </summary>
        public static int UserCount;

        internal static List<ChatMessage> GetMessagesAfterMessageId(string userId, long messageId)
        {
            //Need to convert UserIds to UserChatSessions because the components handle UserIds.
            UserChatSession session = GetChatSessionByUserId(userId);
            // An unknown user gets an empty list instead of null, so callers can enumerate the
            // result directly.
            if (session == null)
                return new List<ChatMessage>();
            return ChatControl.DataProvider.GetAllMessagesAfterMessageId(session.UserChatSessionId, messageId);
        }

        /// <summary>
        /// Builds a new session object for a bot on each call instead of asking the data provider,
        /// so bot sessions never need storing; returns null when neither a bot nor a stored session
        /// matches the id.
        /// </summary>
        private static UserChatSession GetChatSessionByUserId(string userId)
        {
            // check if it's a bot
            var bot = ChatControl.GetBotByUserId(userId);
            if (bot != null)
            {
                return new UserChatSession
                           {
                               UserChatSessionId = bot.SessionId,
                               UserId = bot.UserId,
                               Username = bot.Username
                           };
            }

            return ChatControl.DataProvider.GetChatSessionByUserId(userId);
        }

        internal static void SendMessage(ChatMessage message)
        {
            string senderSessionId = null;
            string recipientSessionId = null;
            // Both sides are resolved before anything is stored, so a sender without a session
            // still lets the message reach an existing recipient.
            var senderSession = GetChatSessionByUserId(message.SenderUserId);
            var recipientSession = GetChatSessionByUserId(message.RecipientUserId);
            if (senderSession != null)
            {
                senderSessionId = senderSession.UserChatSessionId;
                //Only add message if it's not a typing message or to a bot
                if (!message.IsTyping && !ChatControl.IsBot(senderSessionId))
                    ChatControl.DataProvider.AddMessageToList(message, senderSession.UserChatSessionId);
            }
            //Recipient can be null if it's an unavailable dummy user id (i.e.: when sending a
            //message to yourself from another browser)
            if (recipientSession != null)
            {
                //Only add the message to the recipient's session if it's not a bot:
                if (!ChatControl.IsBot(recipientSession.UserChatSessionId)) 
                    ChatControl.DataProvider.AddMessageToList(message, recipientSession.UserChatSessionId);
                else
                {
                    //Only send the message to the bot if it's not from another bot 
                    if (!ChatControl.IsBot(senderSessionId) && !message.IsTyping)
                    {
                        var bot = ChatControl.GetBotBySessionId(recipientSession.UserChatSessionId);

                        string response = bot.OnMessageReceived(message);

                        // The bot's reply is sent back through the bot, together with the original
                        // message, only when it is non-empty; a null or empty reply sends nothing.
                        if (!string.IsNullOrEmpty(response))
                            bot.SendMessage(message, response);
                    }
                }
            }
        }

        /// <summary>
        /// Online means a session exists and its last activity lies within MaxActivityInterval of
        /// now; for example, activity 10 seconds ago gives 10000 ms, which is not above 30000, so
        /// the user is online.
        /// </summary>
        private static bool IsUserOnline(string userId)
        {
            IChatDataProvider manager = ChatControl.DataProvider;
            var session = GetChatSessionByUserId(userId);
            if (session == null)
                return false; 

            DateTime cacheDt = manager.GetActivityTime(session.UserChatSessionId);

            // StopSession stores DateTime.MinValue as the activity time, which makes this
            // difference huge and marks the user offline at once.
            if (DateTime.Now.Subtract(cacheDt).TotalMilliseconds > ChatBLL.MaxActivityInterval)
                return false; 
            return true;
        }

        internal static List<ContactStatus> GetContactsStatus(string userId)
        {
            List<ContactStatus> status = new List<ContactStatus>();

            // Keys are user ids and values are usernames, as the default ContactListProvider
            // builds them.
            Dictionary<string,string> contacts = ChatControl.ContactListProvider.GetContactsByUserId(userId);

            foreach (string contactUserId in contacts.Keys)
            {
                if (IsUserOnline(contactUserId))
                    status.Add(new ContactStatus { 
                        UserId = contactUserId, 
                        Username = contacts[contactUserId],
                        Status = enContactStatus.Online });
                else
                    status.Add(new ContactStatus { 
                        UserId = contactUserId, 
                        Username = contacts[contactUserId],
                        Status = enContactStatus.Offline });
            }

            // Bots report their own IsOnline flag instead of going through the heartbeat check.
            if (ChatControl._BotsEnabled)
            {
                var bots = ChatControl.GetAllBots();

                foreach (var bot in bots)
                {
                    status.Add(new ContactStatus
                                       {
                                           UserId = bot.UserId,
                                           Username = bot.Username,
                                           Status = bot.IsOnline ? enContactStatus.Online : enContactStatus.Offline
                                       });
                }
            }

            // OrderBy is a stable sort, so online contacts come first while each group keeps the
            // order it was added in, with bots after human contacts of the same status.
            return status.OrderBy(u => u.Status == enContactStatus.Online ? 0 : 1).ToList();
        }
        
        internal static void RegisterHeartbeat(string userChatSessionId)
        {
            IChatDataProvider manager = ChatControl.DataProvider;
            manager.UpdateActivityTime(userChatSessionId, DateTime.Now);
        }

        internal static string GetUserPhotoName(string userId)
        {
            return GetChatSessionByUserId(userId)?.ChatPhotoName;
        }

        internal static int GetDummyUserId()
        {
            return System.Threading.Interlocked.Increment(ref UserCount);
        }

        /// <summary>
        /// Reuses an existing session for the user id by updating its name and photo, unless
        /// deleteExisting is set; in that case the old session is deleted and a new one is created.
        /// Either way, the returned id is what the caller keeps.
        /// </summary>
        internal static string CreateUserChatSessionId(string username, string userId, string chatPhotoName, bool deleteExisting)
        {
            IChatDataProvider manager = ChatControl.DataProvider;
            var session = GetChatSessionByUserId(userId);

            if (session != null)
            {
                if (deleteExisting)
                {
                    manager.DeleteChatSession(session.UserChatSessionId);
                    session = null;
                }
            }


            if (session == null)
            {
                session = manager.CreateNewChatSession(userId, username, chatPhotoName);
            }
            else
            {
                session = manager.UpdateExistingChatSession(session.UserChatSessionId, userId, username, chatPhotoName);
            }
            return session.UserChatSessionId;
        }
    }
}
