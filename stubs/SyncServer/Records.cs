// Part of the stand-in for the sync server: the rows it keeps in its SQLite file (accounts and
// their devices, sync folders = teams, members, invitations, file records, pushes waiting for
// offline devices, stored objects of store-and-forward).
using SQLite;

namespace SyncServer
{
	/// <summary>
	/// One device (peer) of an account; the account is the e-mail shared by its devices.
	/// </summary>
	public class Device
	{
		[PrimaryKey, AutoIncrement]
		public long Id { get; set; }
		[Indexed]
		public string Email { get; set; }
		public string Password { get; set; }
		public string Name { get; set; }
		public string DeviceName { get; set; }
		public string MacAddress { get; set; }
		public string PublicKey { get; set; }
		public string Version { get; set; }
		public string CustomData { get; set; }
		public string LicenseKey { get; set; }
		public string DateExpires { get; set; }
		public string Ip1 { get; set; }
		public string Ip2 { get; set; }
		public string Ip3 { get; set; }
		public long Port { get; set; }
		public int SFEnabled { get; set; }
		public string LastOnline { get; set; }
	}

	public class Team
	{
		[PrimaryKey, AutoIncrement]
		public long Id { get; set; }
		public string Name { get; set; }
		public string CustomData { get; set; }
		public long SizeLimit { get; set; }
		public long SizeWarning { get; set; }
		public long SizeWarningPercent { get; set; }
		public long SizeLimitAction { get; set; }
		public long NetworkType { get; set; }
	}

	public class Member
	{
		[PrimaryKey, AutoIncrement]
		public long Id { get; set; }
		[Indexed]
		public long TeamId { get; set; }
		[Indexed]
		public long DeviceId { get; set; }
		public long Rights { get; set; }
		public string CustomData { get; set; }
	}

	public class Invite
	{
		[PrimaryKey, AutoIncrement]
		public long Id { get; set; }
		public long TeamId { get; set; }
		public string Email { get; set; }
		public long InviterId { get; set; }
		public long Rights { get; set; }
		public string CustomData { get; set; }
		public long SizeLimit { get; set; }
		public long SizeUsed { get; set; }
		public long SizeWarningPercent { get; set; }
		public long SizeLimitAction { get; set; }
	}

	/// <summary>
	/// A file or folder record of a team; paths are kept with '/' separators.
	/// </summary>
	public class Item
	{
		[PrimaryKey, AutoIncrement]
		public long Id { get; set; }
		[Indexed]
		public long TeamId { get; set; }
		public string Filename { get; set; }
		public bool IsFolder { get; set; }
		public bool Deleted { get; set; }
		public long Version { get; set; }
		public long FileSize { get; set; }
		public string CheckSum { get; set; }
		public string ModifiedDate { get; set; }
		public long CreatorId { get; set; }
		public long SourceId { get; set; }
	}

	/// <summary>
	/// A push kept for a device until it reports a LastMessageId at least this Id.
	/// </summary>
	public class Pending
	{
		[PrimaryKey, AutoIncrement]
		public long Id { get; set; }
		[Indexed]
		public long DeviceId { get; set; }
		public string Xml { get; set; }
	}

	/// <summary>
	/// An opaque stored object (a file version or a message), named "f&lt;file id&gt;" or "m&lt;message id&gt;".
	/// </summary>
	public class Stored
	{
		[PrimaryKey]
		public string Name { get; set; }
		public long UploaderId { get; set; }
		public long Version { get; set; }
		public long NumPeers { get; set; }
		public long Size { get; set; }
	}

	public class StoredFor
	{
		[PrimaryKey, AutoIncrement]
		public long Id { get; set; }
		[Indexed]
		public string Name { get; set; }
		public long DeviceId { get; set; }
	}

	public class Stat
	{
		[PrimaryKey, AutoIncrement]
		public long Id { get; set; }
		public long DeviceId { get; set; }
		public string Method { get; set; }
		public string StatKey { get; set; }
		public string Description { get; set; }
	}

	public class Unread
	{
		[PrimaryKey, AutoIncrement]
		public long Id { get; set; }
		public string Email { get; set; }
		public long ItemId { get; set; }
	}
}
