/*
 * Serves chat polling and message sending over HTTP. A request with a Send value becomes a
 * ChatMessage from the sender found by SID and is passed to ChatBLL. Any other request gets a JSON
 * JsResponse for the session user, with messages newer than the LMI value grouped per conversation
 * partner, plus contact statuses. AsyncRequest also calls GetResponseObject, and GetMessages
 * raises the last message id by reference so the response tells the client where to resume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using ASPNETChat.BLL;
using Newtonsoft.Json;
using System.Web.Services;
using ASPNETChat.DataObjects;
using ASPNETChat.Helpers;
using System.Web.SessionState;

namespace ASPNETChat.Handlers
{
    /// <summary>
    /// Summary description for ChatController
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class ChatController : IHttpHandler, IRequiresSessionState
    {

        static HttpContext Context { get { return HttpContext.Current; } }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/json";

            // Are we sending a message?
            if (!String.IsNullOrEmpty(context.Request["Send"]))
            {
                // Send requests end here with no JSON body written.
                SendMessage();
                return;
            }

            // Retreiving new messages and other session status information,
            // i.e. player typing status, contact status changes, etc.
            JsResponse jsonResp = null;
            // Without a session the client gets only SessionValid false; otherwise a missing LMI
            // converts to 0 and a non-numeric one throws.
            if (SessionHelper.ChatSession == null)
            {
                jsonResp = new JsResponse();
                jsonResp.SessionValid = false;
            }
            else
            {
                // Get the response object with new messages and other info
                jsonResp = GetResponseObject(false, SessionHelper.ChatSession.UserId, Convert.ToInt64(context.Request["LMI"]));
            }

            // Write the JSON response
            context.Response.Write(JsonConvert.SerializeObject(jsonResp));
        }





        private void SendMessage()
        {
            string to = Context.Request["to"];
            string toId = Context.Request["toId"];
            string msg = Context.Request["msg"];
            string typing = Context.Request["typing"];
            // The sender identity comes from the chat session looked up by SID, not from any
            // sender field in the request.
            string sessionId = Context.Request["SID"];

            // Get the user's chat session
            UserChatSession senderSession = ASPNETChatControl.ChatControl.DataProvider.GetChatSessionBySessionId(sessionId);
            // An unknown SID drops the message and writes nothing to the response.
            if (senderSession == null)
            {
                return;                
            }

            // Set up the chat message
            ChatMessage chatMsg = new ChatMessage();
            chatMsg.SenderUserId = senderSession.UserId;
            chatMsg.SenderUsername = senderSession.Username;
            chatMsg.RecipientUsername = to;
            chatMsg.RecipientUserId = toId;
            chatMsg.MessageContents = msg;
            // Only the exact string "1" marks a typing notice; any other value, including null,
            // means a normal message.
            chatMsg.IsTyping = typing == "1";

            // Save The Message in the session
            ChatBLL.SendMessage(chatMsg);
        }

        internal static JsResponse GetResponseObject(bool includeOwnMessages, string userId, long lastMessageId)
        {
            JsResponse jsonResp = new JsResponse();
            jsonResp.SessionValid = true;
            // lastMessageId is passed by ref so GetMessages can raise it to the highest id it
            // returns before it is copied into LMI.
            jsonResp.Messages = GetMessages(ref lastMessageId, includeOwnMessages, userId);
            jsonResp.LMI = lastMessageId;
            jsonResp.Contacts = ChatBLL.GetContactsStatus(userId);            

            return jsonResp;
        }

        /// <summary>
        /// With includeOwnMessages false the user's own messages are removed but typing notices
        /// stay; with true every typing notice is removed instead.
        /// </summary>
        static List<JsMessagesByUser> GetMessages(ref long lastMessageId, bool includeOwnMessages, string userId)
        {
            List<JsMessagesByUser> ret = new List<JsMessagesByUser>();
            // Get all of the messages since the one passed in
            List<ChatMessage> msgs = ChatBLL.GetMessagesAfterMessageId(userId, lastMessageId);

            // Skip this user's messages?
            if (!includeOwnMessages)
            {
                msgs = msgs.Where(m => m.SenderUserId != userId).ToList();
            }
            else
            {
                msgs = msgs.Where(m => !m.IsTyping).ToList();
            }

            // Reset the Last Message ID to the Max
            lastMessageId = msgs.Count > 0 ? msgs.Max(m => m.MessageId) : lastMessageId;
            // Get the messages, grouped by contact
            if (msgs.Count > 0)
            {
                // The partner is the recipient when the user sent the message and the sender
                // otherwise; groups key on partner id and name together, so one id seen with two
                // names forms two groups. A typing notice is kept only when it is its group's sole
                // message, because the count is taken before filtering; e.g. text 5 plus typing 6
                // from one partner yields only 5.
                ret = msgs.Select(m => new { m = m, otherUserId = m.SenderUserId == userId ? m.RecipientUserId : m.SenderUserId }).
                        Select(b => new { m = b, otherUsername = b.m.SenderUserId == userId ? b.m.RecipientUsername : b.m.SenderUsername }). 
                        GroupBy(b => new { otherUserId = b.m.otherUserId, otherUsername = b.otherUsername} ,  b=> b.m.m).
                        Select(mbu => new JsMessagesByUser()
                        {
                            UserId = mbu.Key.otherUserId,
                            Username = mbu.Key.otherUsername,
                            // Don't include typing messages unless it's the only message from that sender
                            Messages = mbu.Where(m => mbu.Count() == 1 || !m.IsTyping)
                                // Set up the jSON objects
                                .Select(m => new JsMessage()
                                {
                                    Id = m.MessageId,
                                    SenderId = m.SenderUserId,
                                    Sender = m.SenderUsername,
                                    Msg = m.MessageContents,
                                    Typing = m.IsTyping,
                                    Time = m.MessageTime
                                }).ToList()
                        }).ToList();
            }

            return ret;
        }

        /// <summary>
        /// Reuse across requests is allowed because request data is read through
        /// HttpContext.Current, not kept in instance fields.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }
    }
}
