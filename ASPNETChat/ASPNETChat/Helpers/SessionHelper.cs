/*
 * Gives request code typed access to the chat session object kept in ASP.NET session state under
 * the key "ChatSession"; both properties read HttpContext.Current, so they work only while a
 * request is being handled.
 */
using System.Web.SessionState;
using System.Web;
using ASPNETChat.DataObjects;

namespace ASPNETChat.Helpers
{
    /// <summary>
    /// Exposes HttpContext helper property for retrieving HttpSessionState
    /// </summary>
    internal static class SessionHelper
    {
        /// <summary>
        /// Gets current HttpSessionState from current HttpContext
        /// </summary>
        public static HttpSessionState Session
        {
            get { return HttpContext.Current.Session; }
        }

        public static UserChatSession ChatSession
        {
            get
            {
                if (SessionHelper.Session["ChatSession"] == null)
                {
                    return null;
                }

                // The as cast also yields null when the slot holds an object of some other type.
                return SessionHelper.Session["ChatSession"] as UserChatSession;
            }

            set
            {
                SessionHelper.Session["ChatSession"] = value;
            }
        }
    }
}
