-- The tables of the chat's database store (ASPNETChatControl.DAL.SqlServer), for the SQLite file
-- that the SQL Server Compact stand-in opens.
CREATE TABLE IF NOT EXISTS Sessions (
    Id TEXT NOT NULL PRIMARY KEY,
    UserId TEXT,
    Username TEXT,
    ChatPhotoName TEXT,
    LastActivityTime DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS Messages (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    MessageListSessionId TEXT,
    SenderUserId TEXT,
    SenderUsername TEXT,
    RecipientUserId TEXT,
    RecipientUsername TEXT,
    MessageContents TEXT,
    IsTyping BOOLEAN NOT NULL,
    MessageTime DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS LastContactStatus (
    SessionId TEXT NOT NULL,
    UserId TEXT NOT NULL,
    Username TEXT,
    StatusId INTEGER NOT NULL,
    PRIMARY KEY (SessionId, UserId)
);
