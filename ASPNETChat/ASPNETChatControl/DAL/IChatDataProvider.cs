using System;
using System.Collections.Generic;
using ASPNETChat.DataObjects;

namespace ASPNETChatControl.DAL
{
    /// <summary>
    /// Provides the actual data persisting implementation for the <seealso cref="ChatControl"/>
    /// chat control.
    /// </summary>
    public interface IChatDataProvider
    {
        #region Messages
        /// <summary>
        /// Adds a conversation pair to the list of messages exchanged btwn two users.
        /// </summary>
        /// <param name="message">Conversation pair/message object</param>
        /// <param name="userChatSessionId">ChatSessionId of the sending user</param>
        void AddMessageToList(ChatMessage message, string userChatSessionId);

        /// <summary>
        /// Gets all of the messages that have been sent in this session
        /// </summary>
        /// <param name="userChatSessionId">Active AJAX session id</param>
        /// <returns>Returns all of the <seealso cref="ChatMessage"/> objects</returns>
        List<ChatMessage> GetAllMessages(string userChatSessionId);

        /// <summary>
        /// Gets all of the messages exchanged since the message ID
        /// given.
        /// </summary>
        /// <param name="userChatSessionId">Chat session ID</param>
        /// <param name="messageId">Most recent message ID to be ignored</param>
        /// <returns>List of chat messages</returns>
        List<ChatMessage> GetAllMessagesAfterMessageId(string userChatSessionId, long messageId);
        #endregion

        #region Activity Times And Heartbeats
        /// <summary>
        /// Gets the messaging heartbeat for a specific user
        /// </summary>
        /// <param name="userChatSessionId">Chat session id of the user</param>
        /// <returns>Date time of the last heartbeat</returns>
        DateTime GetActivityTime(string userChatSessionId);

        /// <summary>
        /// Updates the messaging heart beat for a particular user, indicating the
        /// time of the last expected activity.
        /// </summary>
        /// <param name="userChatSessionId">User's chat session id</param>
        /// <param name="activityTime">Time of expected activity</param>
        void UpdateActivityTime(string userChatSessionId, DateTime activityTime);
        #endregion

        #region User Chat Sessions
        /// <summary>
        /// Gets all of the chat sessions that are active
        /// </summary>
        /// <returns>Chat sessions</returns>
        List<UserChatSession> GetAllSessions();

        /// <summary>
        /// Gets a chat session based on the session id
        /// </summary>
        /// <param name="userChatSessionId">User's chat session id</param>
        /// <returns>Chat session</returns>
        UserChatSession GetChatSessionBySessionId(string userChatSessionId);

        /// <summary>
        /// Gets a chat session based on a user's user ID
        /// </summary>
        /// <param name="userId">User's user ID</param>
        /// <returns>Chat Session</returns>
        UserChatSession GetChatSessionByUserId(string userId);

        /// <summary>
        /// Creates a new chat session (i.e. logs a user in to chat)
        /// </summary>
        /// <param name="userId">User's ID</param>
        /// <param name="username">User's name</param>
        /// <param name="photoName">User's photo</param>
        /// <returns>New user session</returns>
        UserChatSession CreateNewChatSession(string userId, string username, string photoName);

        /// <summary>
        /// Removes a chat session (logs a user out)
        /// </summary>
        /// <param name="sessionId">Session ID of the user to remove</param>
        void DeleteChatSession(string sessionId);

        /// <summary>
        /// Updates an existing chat session
        /// </summary>
        /// <param name="existingSessionId">Previous session ID</param>
        /// <param name="userId">User's ID</param>
        /// <param name="username">User's name</param>
        /// <param name="photoName">User's photo</param>
        /// <returns>Updated user session</returns>
        UserChatSession UpdateExistingChatSession(string existingSessionId, string userId, string username, string photoName);

        #endregion

        List<ContactStatus> GetLastContactStatus(string sessionId);

        void SetLastContactStatus(string sessionId, List<ContactStatus> contactsStatus);
    }
}
