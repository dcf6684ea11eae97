/*
 * Default contact source: every session the data provider holds becomes a contact, keyed by user
 * id with its username, except the asking user. A site can override GetContactsByUserId to supply
 * its own list.
 */
using System.Collections.Generic;
using System.Web;
using System.Linq;
using ASPNETChat.DataObjects;
using ASPNETChatControl.DAL;

namespace ASPNETChatControl.Extensibility
{
    public class ContactListProvider
    {
        protected List<UserChatSession> GetAllSessions()
        {
            return ASPNETChatControl.ChatControl.DataProvider.GetAllSessions();
        }

        //Dictionary<user_id,username>
        public virtual Dictionary<string, string> GetContactsByUserId(string userId)
        {
            List<UserChatSession> sessions = GetAllSessions();
            // ToDictionary throws ArgumentException if two sessions share a user id.
            Dictionary<string, string> contacts =
                (from s in sessions
                 select new { UserId = s.UserId, Username = s.Username }).
                ToDictionary(s => s.UserId, s => s.Username);
            if (contacts.Keys.Contains(userId))
                contacts.Remove(userId);
            return contacts;
        }
    }
}
