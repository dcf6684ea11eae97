/*
 * Defines the records shared by the chat handlers: a user's chat session, a contact's presence
 * status, and the internal Js* classes that ChatController fills and serializes to JSON for
 * polling clients. A JsResponse carries messages grouped per conversation partner, each as
 * JsMessage entries copied from ChatMessage fields, plus the contact list and the highest message
 * id delivered.
 */
using System;
using System.Collections.Generic;

namespace ASPNETChat.DataObjects
{
    [Serializable]
    public class UserChatSession
    {
        public string UserId
        {
            get;
            set;
        }

        public string Username
        {
            get;
            set;
        }

        public string UserChatSessionId
        {
            get;
            set;
        }

        public string ChatPhotoName
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Values rise from Offline (0) to Online (3); ContactStatus.StatusText returns the member
    /// name, e.g. Busy gives "Busy".
    /// </summary>
    public enum enContactStatus
    {
        Offline = 0,
        Away = 1,
        Busy = 2,
        Online = 3
    }

    [Serializable]
    public class ContactStatus
    {
        public string UserId
        {
            get;
            set;
        }

        public string Username
        {
            get;
            set;
        }

        public enContactStatus Status
        {
            get;
            set;
        }

        public string StatusText
        {
            get
            {
                return Status.ToString();
            }
        }
    }

    internal class JsMessage
    {
        public long Id
        {
            get;
            set;
        }

        public string SenderId
        {
            get;
            set;
        }

        public string Sender
        {
            get;
            set;
        }

        public string Msg
        {
            get;
            set;
        }

        public bool Typing
        {
            get;
            set;
        }

        public DateTime Time
        {
            get;
            set;
        }
    }

    internal class JsMessagesByUser
    {
        public string UserId
        {
            get;
            set;
        }

        public string Username
        {
            get;
            set;
        }

        public List<JsMessage> Messages
        {
            get;
            set;
        }
    }

    internal class JsResponse
    {
        /// <summary>
        /// SessionValid starts true, so a response reports a valid session unless a caller sets it
        /// false, as ChatController and AsyncRequest do when no session is found.
        /// </summary>
        public JsResponse()
        {
            this.SessionValid = true;
        }
        
        public bool SessionValid
        {
            get;
            set;
        }

        public List<JsMessagesByUser> Messages
        {
            get;
            set;
        }

        /// <summary>
        /// Set to the highest message id included, which the client can send back as the LMI
        /// request value on its next poll.
        /// </summary>
        public long LMI
        {
            get;
            set;
        }

        public List<ContactStatus> Contacts
        {
            get;
            set;
        }

    }


}
