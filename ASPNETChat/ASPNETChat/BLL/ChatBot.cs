using ASPNETChat.DAL;
using ASPNETChat.DataObjects;
using System.Web;

namespace ASPNETChat.BLL
{
    /// <summary>
    /// Simple bot that echoes back the received message
    /// </summary>
    internal static class ChatBot
    {
        /// <summary>
        /// Always answers, with the received text appended after a fixed prefix.
        /// </summary>
        public static string GetResponse(string message)
        {
            return "I am an echo bot. You said " + message;
        }
    }
}
