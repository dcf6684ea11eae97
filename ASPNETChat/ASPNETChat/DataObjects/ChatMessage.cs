/*
 * Holds one chat message between two users, naming sender and recipient by both id and name. When
 * IsTyping is true the record is a typing notice rather than text, and ChatController filters such
 * records when grouping.
 */
using System;

namespace ASPNETChat.DataObjects
{
    [Serializable]
    public class ChatMessage
    {
        public long MessageId
        {
            get;
            set;
        }

        public string SenderUserId
        {
            get;
            set;
        }

        public string SenderUsername 
        {
            get;
            set;
        }

        public string RecipientUsername
        {
            get;
            set;
        }

        public string RecipientUserId
        {
            get;
            set;
        }

        public string MessageContents
        {
            get;
            set;
        }

        public bool IsTyping
        {
            get;
            set;
        }

        public DateTime MessageTime
        {
            get;
            set;
        }
    }
}
