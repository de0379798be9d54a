-- Schema and first rows of the account database data.db, which the build makes from this file
-- with the sqlite3 tool (Resources.targets) and embeds as Resources.AccountFiles.data.db.
-- Tables and columns follow the sqlite-net row classes in 002_WELVAVIA/src/X/DataDb.cs (rows are
-- mapped by column name) and the SQL the core writes by hand. Integer columns get DEFAULT 0 where
-- an insert leaves them out (Folder.ParentUniqueId, Ignore.TeamUniqueId with 0 for the global
-- patterns, TeamPeer.DiskAvailable).
-- SentLogs (X/EventManager.cs) and UserMessages (Linux/DatabaseIO.cs) are created by the code on
-- demand.

PRAGMA user_version = 1;

CREATE TABLE "File" (
	"UniqueId" INTEGER PRIMARY KEY NOT NULL,
	"Filename" VARCHAR(256),
	"TeamUniqueId" INTEGER NOT NULL DEFAULT 0,
	"OwnerUser" VARCHAR(25),
	"CheckOutUserUniqueId" INTEGER NOT NULL DEFAULT 0,
	"ModifiedDate" VARCHAR(20),
	"LocalModifiedDate" VARCHAR(20),
	"Version" INTEGER NOT NULL DEFAULT 0,
	"LocalVersion" INTEGER NOT NULL DEFAULT 0,
	"SyncType" INTEGER NOT NULL DEFAULT 0,
	"SyncStatus" INTEGER NOT NULL DEFAULT 0,
	"FileSize" INTEGER NOT NULL DEFAULT 0,
	"CheckSum" VARCHAR(40),
	"LocalCheckSum" VARCHAR(40),
	"SyncAttempts" INTEGER NOT NULL DEFAULT 0,
	"Stored" INTEGER NOT NULL DEFAULT 0,
	"Unread" INTEGER NOT NULL DEFAULT 0,
	"SyncStore" INTEGER NOT NULL DEFAULT 0,
	"SourcePeerUniqueId" INTEGER NOT NULL DEFAULT 0,
	"CreatorPeerUniqueId" INTEGER NOT NULL DEFAULT 0,
	"ShortFilename" VARCHAR(256)
);

CREATE TABLE "Folder" (
	"UniqueId" INTEGER PRIMARY KEY NOT NULL,
	"Name" VARCHAR(255),
	"TeamUniqueId" INTEGER NOT NULL DEFAULT 0,
	"ParentUniqueId" INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE "Ignore" (
	"UniqueId" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
	"TeamUniqueId" INTEGER NOT NULL DEFAULT 0,
	"FilenamePattern" VARCHAR(255)
);

-- One received invitation per team: a second insert for the same team fails on the key, which
-- InvitationEntity.Save reports as "not saved".
CREATE TABLE "Invitation" (
	"TeamUniqueId" INTEGER PRIMARY KEY NOT NULL,
	"RecipientEmail" VARCHAR(255),
	"TeamName" VARCHAR(255),
	"HostName" VARCHAR(255),
	"Type" INTEGER NOT NULL DEFAULT 0,
	"TeamCustomData" VARCHAR,
	"InviteId" VARCHAR(34),
	"CustomData" VARCHAR,
	"Rights" INTEGER NOT NULL DEFAULT 0,
	"SizeLimit" INTEGER NOT NULL DEFAULT 0,
	"SizeUsed" INTEGER NOT NULL DEFAULT 0,
	"SizeWarningPercent" INTEGER NOT NULL DEFAULT 0,
	"SizeLimitAction" INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX "Invitation_RecipientEmail" ON "Invitation" ("RecipientEmail");

CREATE TABLE "LongOperation" (
	"UniqueId" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
	"Operation" INTEGER NOT NULL DEFAULT 0,
	"TeamUniqueId" INTEGER NOT NULL DEFAULT 0,
	"Parameter" VARCHAR(4048),
	"InsertDate" VARCHAR(20)
);

CREATE TABLE "Message" (
	"UniqueId" INTEGER PRIMARY KEY NOT NULL,
	"Message" VARCHAR(8192),
	"SenderUniqueId" INTEGER NOT NULL DEFAULT 0,
	"CreateDate" VARCHAR,
	"ReceivedDate" VARCHAR,
	"Stored" INTEGER NOT NULL DEFAULT 0
);

-- X/Message.cs stores one row per recipient of a message and updates and deletes by the pair, so
-- the pair is the key here.
CREATE TABLE "MessageRecipient" (
	"MessageUniqueId" INTEGER NOT NULL,
	"PeerUniqueId" INTEGER NOT NULL DEFAULT 0,
	"SendDate" VARCHAR,
	"SentFlag" INTEGER NOT NULL DEFAULT 0,
	PRIMARY KEY ("MessageUniqueId", "PeerUniqueId")
);
CREATE INDEX "MessageRecipient_PeerUniqueId" ON "MessageRecipient" ("PeerUniqueId");

CREATE TABLE "NotShared" (
	"UniqueId" INTEGER PRIMARY KEY NOT NULL,
	"TeamUniqueId" INTEGER NOT NULL DEFAULT 0,
	"FilenamePattern" VARCHAR(255)
);

CREATE TABLE "Options" (
	"UniqueId" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
	"Name" VARCHAR(45),
	"Value" VARCHAR(45)
);
CREATE UNIQUE INDEX "Options_Name" ON "Options" ("Name");

CREATE TABLE "Peer" (
	"UniqueId" INTEGER PRIMARY KEY NOT NULL,
	"Email" VARCHAR(128),
	"Username" VARCHAR(256),
	"Device" VARCHAR(45),
	"IPAddress" VARCHAR(20),
	"IPAddress1" VARCHAR(20),
	"IPAddress2" VARCHAR(20),
	"IPAddress3" VARCHAR(20),
	"PublicKey" VARCHAR(1024),
	"Online" INTEGER NOT NULL DEFAULT 0,
	"CanConnectFrom" INTEGER NOT NULL DEFAULT 0,
	"CanConnectTo" INTEGER NOT NULL DEFAULT 0,
	"Version" VARCHAR(10),
	"Port" INTEGER NOT NULL DEFAULT 0,
	"SFEnabled" INTEGER NOT NULL DEFAULT 0,
	"CustomData" VARCHAR(65536),
	"LastOnline" VARCHAR(20)
);

CREATE TABLE "PendingFile" (
	"UniqueId" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
	"FileUniqueId" INTEGER NOT NULL DEFAULT 0,
	"Filename" VARCHAR(256),
	"Operation" INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE "ProblemFile" (
	"UniqueId" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
	"FileUniqueId" INTEGER NOT NULL DEFAULT 0,
	"TeamUniqueId" INTEGER NOT NULL DEFAULT 0,
	"Problem" INTEGER NOT NULL DEFAULT 0,
	"Filename" VARCHAR(256),
	"LocalFilename" VARCHAR(256),
	"LocalFolder" VARCHAR(256),
	"InsertDate" VARCHAR(20)
);

-- Left empty: without a row with PrimaryServer = 1 the engine uses the Server and ServerPort
-- options below.
CREATE TABLE "ServerData" (
	"UniqueId" INTEGER PRIMARY KEY NOT NULL,
	"Address" VARCHAR(255),
	"Port" VARCHAR(10),
	"PrimaryServer" INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE "Team" (
	"UniqueId" INTEGER PRIMARY KEY NOT NULL,
	"Name" VARCHAR(256),
	"SharePath" VARCHAR(256),
	"CustomData" VARCHAR(65536),
	"CustomDataUpdatePending" INTEGER NOT NULL DEFAULT 0,
	"WatchFolder" INTEGER NOT NULL DEFAULT 0,
	"Rights" INTEGER NOT NULL DEFAULT 0,
	"SizeLimit" INTEGER NOT NULL DEFAULT 0,
	"SizeWarning" INTEGER NOT NULL DEFAULT 0,
	"SizeWarningPercent" INTEGER NOT NULL DEFAULT 0,
	"SizeLimitAction" INTEGER NOT NULL DEFAULT 0
);

-- A team has many member peers: X/PeerEntity.cs AddToTeam inserts one row per (team, peer) after
-- checking the pair, and X/TeamPeer.cs updates by the pair, so the pair is the key here.
CREATE TABLE "TeamPeer" (
	"TeamUniqueId" INTEGER NOT NULL,
	"PeerUniqueId" INTEGER NOT NULL DEFAULT 0,
	"CustomData" VARCHAR,
	"Rights" INTEGER NOT NULL DEFAULT 0,
	"DiskAvailable" INTEGER NOT NULL DEFAULT 0,
	PRIMARY KEY ("TeamUniqueId", "PeerUniqueId")
);
CREATE INDEX "TeamPeer_PeerUniqueId" ON "TeamPeer" ("PeerUniqueId");

-- Same definition as the one Linux/DatabaseIO.cs creates when the table is missing.
CREATE TABLE "Updates" (
	"Id" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
	"Version" TEXT,
	"LastShown" TEXT
);

-- InsertDate is a DateTime that sqlite-net stores as ticks (X/Database.cs opens the connection
-- with storeDateTimeAsTicks).
CREATE TABLE "Version" (
	"UniqueId" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
	"Version" INTEGER NOT NULL DEFAULT 0,
	"InsertDate" INTEGER NOT NULL DEFAULT 0
);

-- 2024-01-01 00:00:00 in ticks.
INSERT INTO "Version" ("Version", "InsertDate") VALUES (1, 638396640000000000);

-- Options the engine and the program read (X/Settings.cs, X/EventManager.cs,
-- X/ConnectionManager.cs, X/P2P.cs, X/MessageManager.cs, X/WorkspaceManager.cs,
-- Linux/P2PProcessor.cs). The names NewFilesFound, MissingFilesNoticed and ServerAddress are not
-- rows: EventManager maps them to AutoAddFiles, AutoDeleteFiles and Server. Rows that the code
-- only updates (NextMessageUniqueId, and UserName, DeviceName, IPAddress, Email on account
-- removal) must exist.
INSERT INTO "Options" ("Name", "Value") VALUES
	-- account, set at sign-in; 0 means no account yet
	('UserUniqueId', '0'),
	('Email', ''),
	('UserName', ''),
	('DeviceName', ''),
	('IPAddress', ''),
	('AdditionalEmails', ''),
	-- sync server: the stand-in server on this machine
	('Server', '127.0.0.1'),
	('ServerPort', '55443'),
	-- peer connections
	('PeerListeningPort', '55556'),
	('TryOtherListeningPorts', '1'),
	('Connections', '5'),
	('FSConnections', '5'),
	('OLConnections', '1'),
	('MaxSendConnections', '50'),
	('MaxSendDirectConnections', '40'),
	('MaxSendProxyConnections', '10'),
	('MaxSendStuntConnections', '10'),
	('MaxSendLargeFileProxyConnections', '3'),
	('MaxSendLargeFileStuntConnections', '3'),
	('EnableStoreAndForward', '1'),
	-- proxy: none
	('ProxyServerEnabled', '0'),
	('ProxyServerAddress', ''),
	('ProxyServerPort', '0'),
	('ProxyServerType', ''),
	('ProxyServerForced', '0'),
	-- STUNT: no server; the server may send one at sign-in
	('StuntServerAddress', ''),
	('StuntServerPort', ''),
	('Stunt1Address', ''),
	('Stunt1Port', ''),
	('Stunt2Address', ''),
	('Stunt2Port', ''),
	-- timers in milliseconds (the values Settings.Load would write for 0)
	('MaxMethodWait', '360000'),
	('KeepAliveTimer', '300000'),
	-- files: share new files (1) and remove missing files (1), as P2PProcessor.SetDefaultSettings
	('AutoAddFiles', '1'),
	('AutoDeleteFiles', '1'),
	('PermanentDelete', '0'),
	('UpdateShellXmlFiles', '0'),
	('DisableShellUITeamFunctions', '0'),
	-- messages from the server
	('LastMessageId', '0'),
	('NextMessageUniqueId', '1'),
	-- logs
	('LogDebugItems', '0'),
	('SendLogEnabled', '0'),
	('DontSendLogs', '1');
