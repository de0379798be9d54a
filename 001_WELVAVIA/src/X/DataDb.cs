/*
 * Declares the classes, all nested inside DataDb, that sqlite-net attributes map onto the local
 * SQLite database. Classes marked with Table describe stored tables. FileEntity, FolderEntity and
 * ProblemFileEntity carry no Table attribute; the first two match the File-Team and Folder-Team
 * selects in FileEntity.cs and FolderEntity.cs. Those wrappers read rows through these shapes and
 * cast the signed long ids into UInt64 fields. MaxLength becomes the declared column length when
 * sqlite-net creates a table, but SQLite itself does not enforce declared lengths.
 */
using System;
using SQLite;

namespace WELVAVIA.X {
  public class DataDb {
    /// <summary>
    /// Dates here are kept as text of up to 20 characters. FileEntity.Save writes the boolean
    /// columns such as Stored and Unread as 1 or 0.
    /// </summary>
    [Table("File")]
    public class File {
      /// <summary>
      /// This is a plain primary key without AutoIncrement, so the inserter supplies it. When no id
      /// is set, FileEntity.Save takes MAX(UniqueId)+1 but never less than 9223372036000000000.
      /// </summary>
      [PrimaryKey]
      public long UniqueId { get; set; }
      [MaxLength(256)]
      public string Filename { get; set; }
      /// <summary>
      /// Points at Team.UniqueId. The file select inner-joins on it, so a file whose team row is
      /// missing is never returned.
      /// </summary>
      public long TeamUniqueId { get; set; }
      [MaxLength(25)]
      public string OwnerUser { get; set; }
      public long CheckOutUserUniqueId { get; set; }
      [MaxLength(20)]
      public string ModifiedDate { get; set; }
      [MaxLength(20)]
      public string LocalModifiedDate { get; set; }
      public int Version { get; set; }
      public int LocalVersion { get; set; }
      public int SyncType { get; set; }
      public int SyncStatus { get; set; }
      public long FileSize { get; set; }
      [MaxLength(40)]
      public string CheckSum { get; set; }
      [MaxLength(40)]
      public string LocalCheckSum { get; set; }
      public int SyncAttempts { get; set; }
      public bool Stored { get; set; }
      public bool Unread { get; set; }
      public bool SyncStore { get; set; }
      public long SourcePeerUniqueId { get; set; }
      public long CreatorPeerUniqueId { get; set; }
      [MaxLength(256)]
      public string ShortFilename { get; set; }
    }

    /// <summary>
    /// The properties line up by name with the columns of the File-Team select in FileEntity.cs:
    /// the File columns plus SharePath and WatchFolder taken from Team. Renaming one side without
    /// the other leaves that value unfilled.
    /// </summary>
    public class FileEntity {
      public long UniqueId { get; set; }
      public long TeamUniqueId { get; set; }
      public string Filename { get; set; }
      public bool Unread { get; set; }
      public string OwnerUser { get; set; }
      public long SourcePeerUniqueId { get; set; }
      public long CheckOutUserUniqueId { get; set; }
      public string ModifiedDate { get; set; }
      public string LocalModifiedDate { get; set; }
      public string CheckSum { get; set; }
      public string LocalCheckSum { get; set; }
      public int SyncType { get; set; }
      public int SyncStatus { get; set; }
      public int Version { get; set; }
      public int LocalVersion { get; set; }
      public long FileSize { get; set; }
      public int SyncAttempts { get; set; }
      public bool Stored { get; set; }
      public bool SyncStore { get; set; }
      public long CreatorPeerUniqueId { get; set; }
      public string ShortFilename { get; set; }
      public string SharePath { get; set; }
      public bool WatchFolder { get; set; }
    }

    [Table("Folder")]
    public class Folder {
      /// <summary>
      /// The key is supplied by the caller; FolderEntity.Save inserts whatever UniqueId it holds.
      /// </summary>
      [PrimaryKey]
      public long UniqueId { get; set; }
      [MaxLength(255)]
      public string Name { get; set; }
      public long TeamUniqueId { get; set; }
      public long ParentUniqueId { get; set; }
    }

    /// <summary>
    /// Shape of the Folder-Team join in FolderEntity.cs, with SharePath coming from Team.
    /// </summary>
    public class FolderEntity {
      public long UniqueId { get; set; }
      public string Name { get; set; }
      public long TeamUniqueId { get; set; }
      public string SharePath { get; set; }
    }


    [Table("Ignore")]
    public class Ignore {
      /// <summary>
      /// AutoIncrement lets SQLite assign UniqueId on insert, unlike File, Folder and NotShared,
      /// whose keys are supplied by the caller.
      /// </summary>
      [PrimaryKey, AutoIncrement]
      public long UniqueId { get; set; }
      public long TeamUniqueId { get; set; }
      [MaxLength(255)]
      public string FilenamePattern { get; set; }
    }

    [Table("Invitation")]
    public class Invitation {
      /// <summary>
      /// Keyed by team id, so the table holds at most one invitation per team, and a second one for
      /// the same team conflicts on the key.
      /// </summary>
      [PrimaryKey]
      public long TeamUniqueId { get; set; }
      /// <summary>
      /// Indexed for lookups by recipient. There is no Unique attribute, so several invitations may
      /// share one address.
      /// </summary>
      [MaxLength(255), Indexed]
      public string RecipientEmail { get; set; }
      [MaxLength(255)]
      public string TeamName { get; set; }
      [MaxLength(255)]
      public string HostName { get; set; }
      public int Type { get; set; }
      public string TeamCustomData { get; set; }
      [MaxLength(34)]
      public string InviteId { get; set; }
      public string CustomData { get; set; }
      public int Rights { get; set; }
      public long SizeLimit { get; set; }
      public long SizeUsed { get; set; }
      public long SizeWarningPercent { get; set; }
      public int SizeLimitAction { get; set; }
    }

    [Table("LongOperation")]
    public class LongOperation {
      [PrimaryKey, AutoIncrement]
      public long UniqueId { get; set; }
      public int Operation { get; set; }
      public long TeamUniqueId { get; set; }
      [MaxLength(4048)]
      public string Parameter { get; set; }
      [MaxLength(20)]
      public string InsertDate { get; set; }
    }

    [Table("FileOperationOffline")]
    public class FileOperationOffline {
      [PrimaryKey]
      public long UniqueId { get; set; }
      public int Action { get; set; }
      [MaxLength(255)]
      public string Name { get; set; }
      [MaxLength(255)]
      public string NewName { get; set; }
      public long FileUniqueId { get; set; }
      public long TeamUniqueId { get; set; }
      public long ActionTime { get; set; }
    }

    [Table("Message")]
    public class Message {
      [PrimaryKey]
      public long UniqueId { get; set; }
      /// <summary>
      /// The property cannot be called Message inside a class named Message, because C# forbids a
      /// member sharing its enclosing type's name. Column maps it back to the Message column.
      /// </summary>
      [MaxLength(8192), Column("Message")]
      public string Message_ { get; set; }
      public int SenderUniqueId { get; set; }
      public string CreateDate { get; set; }
      public string ReceivedDate { get; set; }
      public bool Stored { get; set; }
    }

    [Table("MessageRecipient")]
    public class MessageRecipient {
      /// <summary>
      /// The message id is indexed rather than the key, so a message can hold several recipient rows.
      /// </summary>
      [Indexed]
      public long MessageUniqueId { get; set; }
      /// <summary>
      /// Indexed on its own, separately from MessageUniqueId. No constraint covers the pair, so the
      /// same message-peer pair can appear twice.
      /// </summary>
      [Indexed]
      public long PeerUniqueId { get; set; }
      public string SendDate { get; set; }
      public bool SentFlag { get; set; }
    }

    [Table("NotShared")]
    public class NotShared {
      [PrimaryKey]
      public long UniqueId { get; set; }
      public long TeamUniqueId { get; set; }
      [MaxLength(255)]
      public string FilenamePattern { get; set; }
    }

    [Table("Options")]
    public class Options {
      [PrimaryKey, AutoIncrement]
      public long UniqueId { get; set; }
      /// <summary>
      /// Unique allows each option name only once, so inserting a second row with an existing Name
      /// fails with a constraint error.
      /// </summary>
      [MaxLength(45), Indexed, Unique]
      public string Name { get; set; }
      [MaxLength(45)]
      public string Value { get; set; }
    }

    [Table("Peer")]
    public class Peer {
      /// <summary>
      /// The key is supplied by the caller, as in File and Team.
      /// </summary>
      [PrimaryKey]
      public long UniqueId { get; set; }
      [MaxLength(128)]
      public string Email { get; set; }
      [MaxLength(256)]
      public string Username { get; set; }
      [MaxLength(45)]
      public string Device { get; set; }
      [MaxLength(20)]
      public string IPAddress { get; set; }
      [MaxLength(20)]
      public string IPAddress1 { get; set; }
      [MaxLength(20)]
      public string IPAddress2 { get; set; }
      [MaxLength(20)]
      public string IPAddress3 { get; set; }
      [MaxLength(1024)]
      public string PublicKey { get; set; }
      public int Online { get; set; }
      public int CanConnectFrom { get; set; }
      public int CanConnectTo { get; set; }
      [MaxLength(10)]
      public string Version { get; set; }
      public int Port { get; set; }
      public int SFEnabled { get; set; }
      [MaxLength(65536)]
      public string CustomData { get; set; }
      [MaxLength(20)]
      public string LastOnline { get; set; }
    }

    [Table("PendingFile")]
    public class PendingFile {
      [PrimaryKey, AutoIncrement]
      public long UniqueId { get; set; }
      public long FileUniqueId { get; set; }
      [MaxLength(256)]
      public string Filename { get; set; }
      public int Operation { get; set; }
    }

    [Table("ProblemFile")]
    public class ProblemFile {
      [PrimaryKey, AutoIncrement]
      public long UniqueId { get; set; }
      public long FileUniqueId { get; set; }
      public long TeamUniqueId { get; set; }
      public int Problem { get; set; }
      [MaxLength(256)]
      public string Filename { get; set; }
      [MaxLength(256)]
      public string LocalFilename { get; set; }
      [MaxLength(256)]
      public string LocalFolder { get; set; }
      [MaxLength(20)]
      public string InsertDate { get; set; }
    }

    /// <summary>
    /// Holds the ProblemFile columns plus a Team string, and like the other entity shapes here has
    /// no Table attribute.
    /// </summary>
    public class ProblemFileEntity {
      public long UniqueId { get; set; }
      public long FileUniqueId { get; set; }
      public long TeamUniqueId { get; set; }
      public int Problem { get; set; }
      public string Filename { get; set; }
      public string LocalFilename { get; set; }
      public string LocalFolder { get; set; }
      public string InsertDate { get; set; }
      public string Team { get; set; }
    }

    [Table("ServerData")]
    public class ServerData {
      [PrimaryKey]
      public long UniqueId { get; set; }
      [MaxLength(255)]
      public string Address { get; set; }
      [MaxLength(10)]
      public string Port { get; set; }
      public int PrimaryServer { get; set; }
    }

    [Table("Team")]
    public class Team {
      /// <summary>
      /// This is the id that File.TeamUniqueId and Folder.TeamUniqueId join to in FileEntity.cs and
      /// FolderEntity.cs.
      /// </summary>
      [PrimaryKey]
      public long UniqueId { get; set; }
      [MaxLength(256)]
      public string Name { get; set; }
      /// <summary>
      /// Prepended to File.Filename and Folder.Name to build full paths, so those names are stored
      /// relative to it.
      /// </summary>
      [MaxLength(256)]
      public string SharePath { get; set; }
      [MaxLength(65536)]
      public string CustomData { get; set; }
      public int CustomDataUpdatePending { get; set; }
      /// <summary>
      /// When true, FileEntity's converter computes a missing ShortFilename from the file's full
      /// path.
      /// </summary>
      public bool WatchFolder { get; set; }
      public int Rights { get; set; }
      public long SizeLimit { get; set; }
      public long SizeWarning { get; set; }
      public long SizeWarningPercent { get; set; }
      public int SizeLimitAction { get; set; }
    }

    [Table("TeamPeer")]
    public class TeamPeer {
      /// <summary>
      /// The team id is indexed rather than the key, so a team can hold several peer rows.
      /// </summary>
      [Indexed]
      public long TeamUniqueId { get; set; }
      /// <summary>
      /// Also indexed on its own, and nothing forbids the same team-peer pair appearing twice.
      /// </summary>
      [Indexed]
      public long PeerUniqueId { get; set; }
      public string CustomData { get; set; }
      public int Rights { get; set; }
      public long DiskAvailable { get; set; }
    }

    [Table("Updates")]
    public class Updates {
      [PrimaryKey, AutoIncrement]
      public long Id { get; set; }
      public string Version { get; set; }
      public string LastShown { get; set; }
    }

    [Table("Version")]
    public class Version {
      [PrimaryKey, AutoIncrement]
      public long UniqueId { get; set; }
      /// <summary>
      /// Renamed for the same reason as Message_: a member may not share its class's name. Column
      /// restores the Version column name.
      /// </summary>
      [Column("Version")]
      public int Version_ { get; set; }
      /// <summary>
      /// Unlike the string date columns elsewhere, this is a DateTime, and sqlite-net converts it
      /// on read and write.
      /// </summary>
      public DateTime InsertDate { get; set; }
    }
  }
}
