namespace WELVAVIA.Linux
{
	/// <summary>
	/// A change a user made in a sync folder without the right to. Filename is relative to the
	/// team folder Folder, FullFilename is the path on disk. For a rename or move, FullFilename is
	/// the old place and NewFullFilename the new one.
	/// </summary>
	public class UnpermittedFileOperation
	{
		public UnpermittedFileOperation(SyncFileOperation type, string folder, string filename, string fullFilename, ulong teamID)
		{
			Type = type;
			Folder = folder;
			Filename = filename;
			FullFilename = fullFilename;
			NewFullFilename = string.Empty;
			TeamID = teamID;
		}

		public SyncFileOperation Type { get; private set; }
		public string Folder { get; private set; }
		public string Filename { get; private set; }
		public string FullFilename { get; private set; }
		public string NewFullFilename { get; set; }
		public ulong TeamID { get; private set; }
	}
}
