namespace ASPNETChatControl.DAL.SqlServer
{
    using System;
    using System.Data.Linq.Mapping;

    /// <summary>
    /// A user's chat session, keyed on its string id.
    /// </summary>
    [Table(Name = "Sessions")]
    public class Session
    {
        [Column(IsPrimaryKey = true)]
        public string Id { get; set; }

        [Column]
        public string UserId { get; set; }

        [Column]
        public string Username { get; set; }

        [Column]
        public string ChatPhotoName { get; set; }

        [Column]
        public DateTime LastActivityTime { get; set; }
    }

    /// <summary>
    /// A message stored in the message list of one session; the database generates its id.
    /// </summary>
    [Table(Name = "Messages")]
    public class Message
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public long Id { get; set; }

        [Column]
        public string MessageListSessionId { get; set; }

        [Column]
        public string SenderUserId { get; set; }

        [Column]
        public string SenderUsername { get; set; }

        [Column]
        public string RecipientUserId { get; set; }

        [Column]
        public string RecipientUsername { get; set; }

        [Column]
        public string MessageContents { get; set; }

        [Column]
        public bool IsTyping { get; set; }

        [Column]
        public DateTime MessageTime { get; set; }
    }

    /// <summary>
    /// The status of one contact as a session last saw it, keyed on the session and the contact.
    /// </summary>
    [Table(Name = "LastContactStatus")]
    public class LastContactStatus
    {
        [Column(IsPrimaryKey = true)]
        public string SessionId { get; set; }

        [Column(IsPrimaryKey = true)]
        public string UserId { get; set; }

        [Column]
        public string Username { get; set; }

        [Column]
        public int StatusId { get; set; }
    }
}
