-- The table that ErrorLogger.Init(Assembly, ...) logs into for the connection server.
-- Run it on the connection server's database before the connection server logs.
CREATE TABLE PMLog (
    [Id] [int] IDENTITY (1, 1) NOT NULL,
    [Date] [datetime] NOT NULL,
    [Thread] [varchar] (255) NOT NULL,
    [LogLevel] [varchar] (50) NOT NULL,
    [Logger] [varchar] (255) NOT NULL,
    [Message] [varchar] (4000) NOT NULL,
    [line] [varchar] (50) NULL,
    [method] [varchar] (255) NULL,
    [filename] [varchar] (255) NULL,
    [username] [varchar] (255) NULL,
    [HTTPuser] [varchar] (255) NULL,
    [Exception] [varchar] (2000) NULL
)
