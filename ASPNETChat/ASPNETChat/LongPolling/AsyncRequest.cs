/*
 * Represents one long-poll request for chat updates as an IAsyncResult. ProcessRequest can be
 * called repeatedly: it resolves the chat session from the session id once, asks
 * ChatController.GetResponseObject for news after the last message id, and completes when there
 * are messages, contact status changes, a disconnected client or a 15-second timeout. Completion
 * stores Response, signals any wait handle and invokes the callback. The contact statuses last
 * sent are kept through ChatControl.DataProvider per session id, so changes are detected across
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using ASPNETChat.DataObjects;
using ASPNETChat.BLL;
using ASPNETChatControl;
using ASPNETChat.Handlers;

namespace ASPNETChat.LongPolling
{
    /// <summary>
    /// This class represents an asynchronous request for new data updates to the chat window.
    /// </summary>
    class AsyncRequest : IAsyncResult
    {
        /// <summary>
        /// Age in seconds at which TimedOut becomes true and the next ProcessRequest completes with
        /// whatever it found.
        /// </summary>
        public const int TimeoutSeconds = 15;

        private AsyncCallback _asyncCallback;

        private HttpContext _httpContext;

        private DateTime _createdTime;

        private UserChatSession _userChatSession;

        private long _lastMessageId;

        private string _sessionId;

        private List<ContactStatus> _lastContactStatus;

        public AsyncRequest(AsyncCallback callback, HttpContext context, string sessionId, long lastMessageId)
        {
            this._asyncCallback = callback;
            this._httpContext = context;
            this._createdTime = DateTime.Now;
            this._sessionId = sessionId;
            this._lastMessageId = lastMessageId;
        }

        public bool TimedOut
        {
            get
            {
                return (DateTime.Now - this._createdTime).TotalSeconds >= AsyncRequest.TimeoutSeconds;
            }
        }

        public UserChatSession UserSession
        {
            get
            {
                return this._userChatSession;
            }
        }

        public long LastMessageId
        {
            get
            {
                return this._lastMessageId;
            }
        }

        public JsResponse Response
        {
            get;
            set;
        }

        /// <summary>
        /// Loaded lazily from the data provider on first read; each assignment also stores the list
        /// there, so the next request for the same session compares against it.
        /// </summary>
        public List<ContactStatus> LastContactStatus
        {
            get
            {
                if (_lastContactStatus == null)
                {
                    _lastContactStatus = ChatControl.DataProvider.GetLastContactStatus(_sessionId);
                }
                return _lastContactStatus;
            }
            set
            {
                _lastContactStatus = value;
                ChatControl.DataProvider.SetLastContactStatus(_sessionId, value);
            }
        }

        /// <summary>
        /// Processes the request. Returns whether or not it is complete.
        /// </summary>
        /// <returns></returns>
        public bool ProcessRequest()
        {
            // The session lookup and heartbeat run until a session is found; later calls reuse the
            // cached session.
            if (this._userChatSession == null)
            {
                this._userChatSession = ChatControl.DataProvider.GetChatSessionBySessionId(this._sessionId);

                // Record the heartbeat (if this is the chatter's first call)
                if (this.UserSession != null)
                {
                    ChatBLL.RegisterHeartbeat(this.UserSession.UserChatSessionId);
                }
            }

            if (this._userChatSession != null)
            {
                // Check for any new messages since the last message received or any new unread conversations
                // new contacts, etc...
                JsResponse resp = ChatController.GetResponseObject(false, this.UserSession.UserId, this.LastMessageId);

                // Called before the completion test because it also saves the new statuses when
                // they differ.
                bool contactStatusWasChanged = LastContactStatusDiffersFrom(resp.Contacts);

                // Set the response
                if (this.TimedOut || resp.Messages.Count > 0 || !this.HttpContext.Response.IsClientConnected || contactStatusWasChanged)
                {
                    this.Response = resp;

                    // Clear the status list if nothing has been changed
                    if (!contactStatusWasChanged)
                    {
                        // Unchanged contacts are sent as null, leaving only messages in the
                        // response.
                        this.Response.Contacts = null;
                    }

                    this.IsCompleted = true;                    
                }
            }
            else
            {
                // An unknown session id completes at once with SessionValid false.
                this.Response = new JsResponse();
                Response.SessionValid = false;
                this.IsCompleted = true;
            }

            return this.IsCompleted;
        }

        /// <summary>
        /// Returns true when there was no previous list and the new one is not null, when counts
        /// differ, or when any new entry lacks a previous entry with the same UserId and Status; a
        /// null new list returns false. E.g. previous u1 Online and new u1 Away gives true and
        /// saves the new list.
        /// </summary>
        public bool LastContactStatusDiffersFrom(List<ContactStatus> newContactStatus)
        {
            bool ret = false;

            if (LastContactStatus == null && newContactStatus != null)
            {
                ret = true;
            }
            else if (LastContactStatus != null && newContactStatus != null && 
                     LastContactStatus.Count != newContactStatus.Count)
            {
                ret = true;
            }
            else if (LastContactStatus != null && newContactStatus != null)
            {
                for (int i = 0; i < newContactStatus.Count; i++)
                {
                    if (!LastContactStatus.Any(s => s.UserId == newContactStatus[i].UserId && s.Status == newContactStatus[i].Status))
                    {
                        ret = true;
                    }
                }
            }

            if (ret)
            {
                LastContactStatus = newContactStatus;
            }

            return ret;

        }

        #region IAsyncResult Members
        public HttpContext HttpContext
        {
            get { return this._httpContext; }
        }

        public object AsyncState
        {
            get;
            set;
        }

        private System.Threading.ManualResetEvent _waitHandle;

        System.Threading.WaitHandle System.IAsyncResult.AsyncWaitHandle
        {
            get
            {
                if (_waitHandle == null)
                {
                    // Created with the current completion flag, so a handle first requested after
                    // completion is already signaled.
                    _waitHandle = new System.Threading.ManualResetEvent(isCompleted);
                }
                return _waitHandle;
            }
        }

        bool System.IAsyncResult.CompletedSynchronously
        {
            get { return false; }
        }

        private bool isCompleted;

        /// <summary>
        /// Sets up the request as complete.
        /// Triggers a premature ASP.net Web Service response.
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                return isCompleted;
            }
            // Assigning false does nothing; true marks the request complete, signals the wait
            // handle if one exists and invokes the callback given to the constructor.
            set
            {
                if (!value)
                {
                    return;
                }
                isCompleted = true;
                if (_waitHandle != null)
                {
                    _waitHandle.Set();
                }
                this._asyncCallback.Invoke(this);
            }
        }
        #endregion
    }
}
