/*
 * Base for chat bots: each instance gets its own generated session id and a user id built from a
 * prefix, and replies go out through ChatBLL.SendMessage as ordinary messages from the bot.
 */
using ASPNETChat.BLL;
using ASPNETChat.DataObjects;
using System;
using System.Linq;

namespace ASPNETChatControl.Bots
{
    public abstract class BaseBot : IBot
    {
        public BaseBot()
        {
            SessionId = Guid.NewGuid().ToString();
            // GetPrefix is virtual and is called here, so an override runs before the derived
            // constructor body and must not rely on state that body sets.
            UserId = string.Concat(this.GetPrefix(), "-", ChatBLL.GetDummyUserId().ToString());
            Username = UserId;
            IsOnline = true;
        }

        public virtual string GetPrefix()
        {
            return this.GetType().Name;
        }

        public string SessionId { get; set; }
        public string UserId { get; set; }
        public string Username { get; set; }

        public abstract string OnMessageReceived(ChatMessage message);
        
        public void SendMessage(ChatMessage originalMessage, string response)
        {
            // Replies to the sender of the original message by putting that sender into the
            // recipient fields.
            SendMessage(originalMessage.SenderUsername, originalMessage.SenderUserId, response);
        }

        public void SendMessage(string recipientUsername, string recipientUserId, string messageText)
        {
            ChatBLL.SendMessage(new ChatMessage
            {
                RecipientUserId = recipientUserId,
                RecipientUsername = recipientUsername,
                MessageContents = messageText,
                SenderUserId = this.UserId,
                SenderUsername = this.Username,
                IsTyping = false
            });
        }

        public bool IsOnline { get; set; }
    }
}
