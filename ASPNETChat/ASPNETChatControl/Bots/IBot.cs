using System.Linq;
using ASPNETChat.DataObjects;

namespace ASPNETChatControl.Bots
{
    public interface IBot
    {
        string SessionId { get; set; }
        string UserId { get; set; }
        string Username { get; set; }        

        /// <summary>
        /// Generic method to receive messages from the chat clients.
        /// </summary>
        /// <param name="message">Message</param>
        /// <returns>Optional response</returns>
        string OnMessageReceived(ChatMessage message);

        /// <summary>
        /// Sends a generic message to a target user.
        /// </summary>
        /// <param name="originalMessage">Original message (reply object)</param>
        /// <param name="response">Bot response text</param>
        void SendMessage(ChatMessage originalMessage, string response);

        /// <summary>
        /// Manually assembles a message to utilize the server's messaging system to pass to a chat client
        /// </summary>
        /// <param name="recipientUsername">Message target username</param>
        /// <param name="recipientUserId">User ID of the target of the message</param>
        /// <param name="messageText">Message text</param>
        void SendMessage(string recipientUsername, string recipientUserId, string messageText);

        bool IsOnline {get;set;}
    }
}
