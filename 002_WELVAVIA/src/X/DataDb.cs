/*
 * Defines the row shapes that the sqlite-net library maps to and from the local database. Each
 * class tagged with Table mirrors one table, and its attributes set the key, auto-increment,
 * indexes, uniqueness and declared text sizes. FileEntity and FolderEntity have no Table tag: they
 * are result shapes for the join queries in EntityVector.cs, filled through Query.GetList, and
 * their properties line up by name with the columns those queries select. Ids are Int64 here and
 * are cast to ulong by the entity classes in EntityVector.cs. Most dates are kept as text, while
 * Version.InsertDate is a DateTime.
 */
using System;
using System.Linq;
using SQLite;

namespace WELVAVIA.X {
	/// <summary>
	/// DataDb only groups the nested row classes and holds no state or methods of its own.
	/// </summary>
	public class DataDb {

		[Table("File")]
		public class File
		{
			public File() {}
			/// <summary>
			/// UniqueId is not AutoIncrement, so the caller supplies it; FileEntity.Save in
			/// EntityVector.cs derives new ids from MAX(UniqueId).
			/// </summary>
			[PrimaryKey]
			public Int64 UniqueId { get; set; }
			/// <summary>
			/// MaxLength sets the declared column size when sqlite-net builds the table; SQLite
			/// itself does not cut longer text to fit.
			/// </summary>
			[MaxLength(256)]
			public string Filename { get; set; }
			/// <summary>
			/// Links to Team.UniqueId; the retrieve queries inner-join on it, so a file whose team
			/// row is missing is not returned.
			/// </summary>
			public Int64 TeamUniqueId { get; set; }
			[MaxLength(25)]
			public string OwnerUser { get; set; }
			public Int64 CheckOutUserUniqueId { get; set; }
			[MaxLength(20)]
			public string ModifiedDate { get; set; }
			[MaxLength(20)]
			public string LocalModifiedDate { get; set; }
			public int Version { get; set; }
			public int LocalVersion { get; set; }
			public int SyncType { get; set; }
			/// <summary>
			/// Stored as an int and cast to FileSyncStatus when loaded in EntityVector.cs.
			/// </summary>
			public int SyncStatus { get; set; }
			public Int64 FileSize { get; set; }
			[MaxLength(40)]
			public string CheckSum { get; set; }
			[MaxLength(40)]
			public string LocalCheckSum { get; set; }
			public int SyncAttempts { get; set; }
			public bool Stored { get; set; }
			public bool Unread { get; set; }
			public bool SyncStore { get; set; }
			public Int64 SourcePeerUniqueId { get; set; }
			public Int64 CreatorPeerUniqueId { get; set; }
			[MaxLength(256)]
			public string ShortFilename { get; set; }
		}

		/// <summary>
		/// Receives the columns selected by baseFileRetrieve in EntityVector.cs; SharePath and
		/// WatchFolder come from the joined Team row, not from File.
		/// </summary>
		public class FileEntity {
			public FileEntity() { }
			public Int64 UniqueId { get; set; }
			public Int64 TeamUniqueId { get; set; }
			public string Filename { get; set; }
			public bool Unread { get; set; }
			public string OwnerUser { get; set; }
			public Int64 SourcePeerUniqueId { get; set; }
			public Int64 CheckOutUserUniqueId { get; set; }
			public string ModifiedDate { get; set; }
			public string LocalModifiedDate { get; set; }
			public string CheckSum { get; set; }
			public string LocalCheckSum { get; set; }
			public int SyncType { get; set; }
			public int SyncStatus { get; set; }
			public int Version { get; set; }
			public int LocalVersion { get; set; }
			public Int64 FileSize { get; set; }
			public int SyncAttempts { get; set; }
			public bool Stored { get; set; }
			public bool SyncStore { get; set; }
			public Int64 CreatorPeerUniqueId { get; set; }
			public string ShortFilename { get; set; }
			public string SharePath { get; set; }
			public bool WatchFolder { get; set; }
		}

		[Table("Folder")]
		public class Folder
		{
			public Folder() {}
			[PrimaryKey]
			public Int64 UniqueId { get; set; }
			[MaxLength(255)]
			public string Name { get; set; }
			public Int64 TeamUniqueId { get; set; }
			public Int64 ParentUniqueId { get; set; }
		}
	
		// Join TeamUniqueId with SharePath from Team to get full path.
		public class FolderEntity {
			public FolderEntity() { }
			public Int64 UniqueId { get; set; }
			public string Name { get; set; }
			public Int64 TeamUniqueId { get; set; }
			public String SharePath { get; set; }
		}

		[Table("Ignore")]
		public class Ignore
		{
			public Ignore() {}
			/// <summary>
			/// AutoIncrement lets the database assign the id on insert, unlike NotShared, whose
			/// UniqueId the caller must set.
			/// </summary>
			[PrimaryKey, AutoIncrement]
			public Int64 UniqueId { get; set; }
			public Int64 TeamUniqueId { get; set; }
			[MaxLength(255)]
			public string FilenamePattern { get; set; }
		}

		[Table("Invitation")]
		public class Invitation
		{
			public Invitation() {}
			/// <summary>
			/// TeamUniqueId is the key, so the table holds at most one invitation per team, and a
			/// second insert for the same team fails on the key.
			/// </summary>
			[PrimaryKey]
			public Int64 TeamUniqueId { get; set; }
			/// <summary>
			/// Indexed but not unique, so one recipient can appear on several invitations.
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
			public Int64 SizeLimit { get; set; }
			public Int64 SizeUsed { get; set; }
			public Int64 SizeWarningPercent { get; set; }
			public int SizeLimitAction { get; set; }
		}

		[Table("LongOperation")]
		public class LongOperation
		{
			public LongOperation() {}
			[PrimaryKey, AutoIncrement]
			public Int64 UniqueId { get; set; }
			public int Operation { get; set; }
			public Int64 TeamUniqueId { get; set; }
			[MaxLength(4048)]
			public string Parameter { get; set; }
			[MaxLength(20)]
			public string InsertDate { get; set; }
		}

		[Table("Message")]
		public class Message
		{
			public Message() {}
			[PrimaryKey]
			public Int64 UniqueId { get; set; }
			/// <summary>
			/// Column("Message") maps Message_ to a column named Message, because a C# member
			/// cannot share the name of its enclosing class.
			/// </summary>
			[MaxLength(8192), Column("Message")]
			public string Message_ { get; set; }
			public int SenderUniqueId { get; set; }
			public string CreateDate { get; set; }
			public string ReceivedDate { get; set; }
			public bool Stored { get; set; }
		}

		[Table("MessageRecipient")]
		public class MessageRecipient
		{
			public MessageRecipient() {}
			/// <summary>
			/// MessageUniqueId is indexed rather than the key, so a message can hold several
			/// recipient rows.
			/// </summary>
			[Indexed]
			public Int64 MessageUniqueId { get; set; }
			/// <summary>
			/// PeerUniqueId is indexed as well, so rows can be found from either the message or the
			/// peer side.
			/// </summary>
			[Indexed]
			public Int64 PeerUniqueId { get; set; }
			public string SendDate { get; set; }
			public bool SentFlag { get; set; }
		}

		[Table("NotShared")]
		public class NotShared
		{
			public NotShared() {}
			[PrimaryKey]
			public Int64 UniqueId { get; set; }
			public Int64 TeamUniqueId { get; set; }
			[MaxLength(255)]
			public string FilenamePattern { get; set; }
		}

		[Table("Options")]
		public class Options
		{
			public Options() {}
			[PrimaryKey, AutoIncrement]
			public Int64 UniqueId { get; set; }
			/// <summary>
			/// Unique allows each option Name only once; inserting a duplicate Name fails with a
			/// constraint error instead of adding a second row.
			/// </summary>
			[MaxLength(45), Indexed, Unique]
			public string Name { get; set; }
			[MaxLength(45)]
			public string Value { get; set; }
		}

		[Table("Peer")]
		public class Peer
		{
			public Peer() {}
			[PrimaryKey]
			public Int64 UniqueId { get; set; }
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
		public class PendingFile
		{
			public PendingFile() {}
			[PrimaryKey, AutoIncrement]
			public Int64 UniqueId { get; set; }
			public Int64 FileUniqueId { get; set; }
			[MaxLength(256)]
			public string Filename { get; set; }
			public int Operation { get; set; }
		}

		[Table("ProblemFile")]
		public class ProblemFile
		{
			public ProblemFile() {}
			[PrimaryKey, AutoIncrement]
			public Int64 UniqueId { get; set; }
			public Int64 FileUniqueId { get; set; }
			public Int64 TeamUniqueId { get; set; }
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
		/// Has no Table tag; its Team property has no ProblemFile column, so it can only be filled
		/// by a query that selects a value under that name.
		/// </summary>
		public class ProblemFileEntity
		{
			public ProblemFileEntity() { }
			public Int64 UniqueId { get; set; }
			public Int64 FileUniqueId { get; set; }
			public Int64 TeamUniqueId { get; set; }
			public int Problem { get; set; }
			public string Filename { get; set; }
			public string LocalFilename { get; set; }
			public string LocalFolder { get; set; }
			public string InsertDate { get; set; }
			public string Team { get; set; }
		}

		[Table("ServerData")]
		public class ServerData
		{
			public ServerData() {}
			[PrimaryKey]
			public Int64 UniqueId { get; set; }
			[MaxLength(255)]
			public string Address { get; set; }
			[MaxLength(10)]
			public string Port { get; set; }
			public int PrimaryServer { get; set; }
		}

		[Table("Team")]
		public class Team
		{
			public Team() {}
			[PrimaryKey]
			public Int64 UniqueId { get; set; }
			[MaxLength(256)]
			public string Name { get; set; }
			[MaxLength(256)]
			public string SharePath { get; set; }
			[MaxLength(65536)]
			public string CustomData { get; set; }
			public int CustomDataUpdatePending { get; set; }
			public bool WatchFolder { get; set; }
			public int Rights { get; set; }
			public Int64 SizeLimit { get; set; }
			public Int64 SizeWarning { get; set; }
			public Int64 SizeWarningPercent { get; set; }
			public int SizeLimitAction { get; set; }
		}
	
		/// <summary>
		/// Neither column is a key, so nothing stops two rows with the same team and peer pair.
		/// </summary>
		[Table("TeamPeer")]
		public class TeamPeer
		{
			public TeamPeer() {}
			/// <summary>
			/// TeamUniqueId is indexed rather than the key, so a team can hold several peer rows.
			/// </summary>
			[Indexed]
			public Int64 TeamUniqueId { get; set; }
			[Indexed]
			public Int64 PeerUniqueId { get; set; }
			public string CustomData { get; set; }
			public int Rights { get; set; }
			public Int64 DiskAvailable { get; set; }
		}
	
		[Table("Updates")]
		public class Updates
		{
			public Updates() {}
			/// <summary>
			/// This table keys on Id rather than UniqueId, so UniqueIdBase-style code does not
			/// apply to it.
			/// </summary>
			[PrimaryKey, AutoIncrement]
			public Int64 Id { get; set; }
			public string Version { get; set; }
			public string LastShown { get; set; }
		}
	
		[Table("Version")]
		public class Version
		{
			public Version() {}
			[PrimaryKey, AutoIncrement]
			public Int64 UniqueId { get; set; }
			/// <summary>
			/// Same renaming as Message_: the column is called Version, but the member cannot share
			/// the class name.
			/// </summary>
			[Column("Version")]
			public int Version_ { get; set; }
			public DateTime InsertDate { get; set; }
		}
	}
}
