/*
 * Loads, saves and deletes file and folder records in the local SQLite database, turning DataDb
 * row shapes into working objects with ulong ids and in-memory sync flags. Each read builds a
 * SELECT that joins Team to pick up the share path, appends a caller-supplied Where clause, runs
 * it through Query.GetList and converts every row. Success is judged by checking the Query's
 * result code against OK, Done or Row. Single-record Retrieve calls copy the first matching row
 * into the current object, while EntityVector<T> fills a whole list by calling T's static
 * RetrieveRecordsWhere through reflection. A _new flag decides whether Save emits Insert or
 * Update: it is set when an object is created (and by FileEntity.Reset) and cleared by Copy or a
 * successful Save.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA.X {

	/// <summary>
	/// A List&lt;T&gt; that fills itself through the static loader of its element type, so callers
	/// get every matching row instead of only the first.
	/// </summary>
	internal class EntityVector<T> : List<T> {
		public EntityVector() {}

		// Assumes the enitity has a static function RetrieveRecordsWhere
		// with two parameters that match the types of here
		public bool RetrieveRecordsWhere(string whereClause)
		{
			// GetMethod finds the public method by name alone, and Invoke passes null as the
			// target because the method is static. The vector itself goes in as the list, so rows
			// are appended after any it already holds, and the boxed result is unboxed to bool. If
			// T has no such public method, GetMethod returns null and the call throws; if T has
			// two overloads of that name, GetMethod throws AmbiguousMatchException.
			return (bool)typeof(T).GetMethod("RetrieveRecordsWhere").Invoke(null, new object[] { whereClause, this } );
		}
	};

	// For entities that have UniqueId as primary key
	public class UniqueIdBase {
		/// <summary>
		/// Held as ulong while the column is Int64; Convert casts between them, so a negative
		/// stored value reads back as a very large number.
		/// </summary>
		public ulong UniqueId;
	}

	/// <summary>
	/// TeamSharePath and TeamWatchFolder come from the joined Team row and are never written back
	/// by Save.
	/// </summary>
	public class FileAttributes : UniqueIdBase {
		public string Filename;
		public ulong TeamUniqueId;
		public bool Unread;
		public string OwnerUser;
		public ulong SourcePeerUniqueId;
		public long SyncType;
		public ulong CheckOutUserUniqueId;
		public string ModifiedDate;
		public string LocalModifiedDate;
		public FileSyncStatus SyncStatus;
		public int Version;
		public int LocalVersion;
		public Int64 FileSize;
		public string CheckSum;
		public string LocalCheckSum;
		public int SyncAttempts;
		public string TeamSharePath;
		public bool TeamWatchFolder;
		public bool Stored;
		public bool SyncStore;
		public ulong CreatorPeerUniqueId;
		public string ShortFilename;
	}

	public class FileEntity : FileAttributes {
		public bool ChangedWhileOnline;
		public string LocalFilename;
		public bool LocalFileDeleted;
		public bool UpdateInProgress;
		public bool AddInProgress;
		public bool MultiProxy;
		public ulong DownloadPriority;
		/// <summary>
		/// Reset and Copy set this true, while Convert and RetrieveWhere set it false, so objects
		/// loaded from the database start at false and fresh objects or copies at true.
		/// </summary>
		public bool ReadOnlyCopy;
		/// <summary>
		/// OrigFilename and OrigUnread snapshot Filename and Unread at the last Convert, Copy or
		/// Reset; Save never updates them.
		/// </summary>
		public string OrigFilename;
		public bool OrigUnread;
		/// <summary>
		/// Picks Insert over Update in Save; it is true after construction, Reset or Delete, and
		/// false after Copy, Convert or a successful Save.
		/// </summary>
		protected bool _new;
		/// <summary>
		/// The selected names match the DataDb.FileEntity properties that GetList fills. The inner
		/// Join drops files whose team row is missing, and the trailing space lets a Where clause
		/// be appended directly.
		/// </summary>
		private const string baseFileRetrieve =
			"Select F.UniqueId, F.TeamUniqueId, F.Filename, F.Unread, F.OwnerUser, F.SourcePeerUniqueId, F.CheckOutUserUniqueId, "
			+ "F.ModifiedDate, F.LocalModifiedDate, F.CheckSum, F.LocalCheckSum, F.SyncType, F.SyncStatus, F.Version, F.LocalVersion, "
			+ "F.FileSize, F.SyncAttempts, F.Stored, F.SyncStore, F.CreatorPeerUniqueId, F.ShortFilename, "
			+ "T.SharePath, T.WatchFolder "
			+ "From File F "
			+ "Join Team T On T.UniqueId = F.TeamUniqueId ";

		~FileEntity() {}

		/// <summary>
		/// Reset gives a new object the defaults an insert needs: _new true, UniqueId 0 and
		/// SyncStatus SyncRequired.
		/// </summary>
		public FileEntity() {
			Reset();
		}

		/// <summary>
		/// Finds the team whose share contains the path, then looks the file up by the remainder:
		/// with SharePath "C:\Share\" and path "C:\Share\docs\a.txt", the name searched is
		/// "docs\a.txt". Returns false when no team matches.
		/// </summary>
		public bool Retrieve(string fullPathName) {
			TeamEntity team = new TeamEntity();
			if (team.RetrieveIfInPath(fullPathName)) {
				return Retrieve(fullPathName.Substring(team.SharePath.Length), team.UniqueId);
			}
			return false;
		}

		public bool Retrieve(string relativeName, ulong teamUniqueId) {
			// Applying Upper to both sides makes the name match case-insensitive; if several rows
			// match, RetrieveWhere keeps only the first.
			return RetrieveWhere("Where Upper(F.Filename) = Upper('" + Utilities.SqlFix(relativeName) + "') And F.TeamUniqueId = " + teamUniqueId);
		}

		public bool Retrieve(ulong uniqueId) {
			return RetrieveWhere("Where F.UniqueId = " + uniqueId);
		}

		/// <summary>
		/// Loads through Copy, which clears _new so a later Save updates the row, then sets
		/// ReadOnlyCopy back to false because Copy forces it true. With no row or an error, the
		/// object is left unchanged and false is returned.
		/// </summary>
		private bool RetrieveWhere(string whereClause) {
			List<FileEntity> list = new List<FileEntity>();
			if (RetrieveRecordsWhere(whereClause, list) && list.Count > 0) {
				Copy(list[0]);
				ReadOnlyCopy = false;
				return true;
			}
			return false;
		}

		/// <summary>
		/// The clause is appended as given, so it must begin with Where. Rows are added without
		/// clearing the list, and rows read before an error stay in it even when false is returned.
		/// </summary>
		public static bool RetrieveRecordsWhere(string whereClause, List<FileEntity> list) {
			Query q = new Query();
			IEnumerable<DataDb.FileEntity> data = q.GetList<DataDb.FileEntity>(baseFileRetrieve + whereClause);
			foreach (DataDb.FileEntity row in data) {
				list.Add(Convert(row));
			}
			// OK, Done and Row all count as success; any other code is logged and reported as
			// false.
			if (q.GetErrno() != SQLite.SQLite3.Result.OK
				&& q.GetErrno() != SQLite.SQLite3.Result.Done
				&& q.GetErrno() != SQLite.SQLite3.Result.Row) {
					Logger.Add("Unable to retrieve files.");
					return false;
			}
			return true;
		}

		/// <summary>
		/// Int64 columns are cast to ulong and SyncStatus to FileSyncStatus. The local-only flags
		/// start cleared, and LocalFilename, OrigFilename and OrigUnread start equal to the stored
		/// values.
		/// </summary>
		private static FileEntity Convert(DataDb.FileEntity src) {
			FileEntity entity = new FileEntity();
			entity.UniqueId = (ulong)src.UniqueId;
			entity.TeamUniqueId = (ulong)src.TeamUniqueId;
			entity.Filename = src.Filename;
			entity.Unread = src.Unread;
			entity.OwnerUser = src.OwnerUser;
			entity.SourcePeerUniqueId = (ulong)src.SourcePeerUniqueId;
			entity.CheckOutUserUniqueId = (ulong)src.CheckOutUserUniqueId;
			entity.ModifiedDate = src.ModifiedDate;
			entity.LocalModifiedDate = src.LocalModifiedDate;
			entity.CheckSum = src.CheckSum;
			entity.LocalCheckSum = src.LocalCheckSum;
			entity.SyncType = src.SyncType;
			entity.SyncStatus = (FileSyncStatus)src.SyncStatus;
			entity.Version = src.Version;
			entity.LocalVersion = src.LocalVersion;
			entity.FileSize = src.FileSize;
			entity.SyncAttempts = src.SyncAttempts;
			entity.Stored = src.Stored;
			entity.SyncStore = src.SyncStore;
			entity.CreatorPeerUniqueId = (ulong)src.CreatorPeerUniqueId;
			entity.ShortFilename = src.ShortFilename;
			entity.TeamSharePath = src.SharePath;
			entity.TeamWatchFolder = src.WatchFolder;
			// We need the short filename, so if they change watch folder to true after adding file, get it now
			if (entity.TeamWatchFolder && entity.ShortFilename == string.Empty) {
				entity.ShortFilename = Utilities.GetShortFilename(entity.TeamSharePath + entity.Filename);
			}
			entity.OrigFilename = entity.Filename;
			entity.OrigUnread = entity.Unread;
			entity.LocalFilename = entity.Filename;
			entity.LocalFileDeleted = false;
			entity.UpdateInProgress = false;
			entity.AddInProgress = false;
			entity.MultiProxy = false;
			entity.DownloadPriority = 0;
			entity._new = false;
			entity.ReadOnlyCopy = false;
			return entity;
		}

		/// <summary>
		/// A nonzero newUniqueId moves the row to a new key: origUniqueId keeps the old id for the
		/// Where, while Set UniqueId writes the new one. Otherwise a zero UniqueId gets a fresh id
		/// before the statement is built.
		/// </summary>
		public bool Save(ulong newUniqueId = 0) {
			string sql;
			ulong origUniqueId = UniqueId;
			if (newUniqueId != 0) {
				// Only used when syncing an existing file where fileid changes (rejected as a new add)
				origUniqueId = UniqueId;
				UniqueId = newUniqueId;
			}
			else if (UniqueId == 0) {
				// New file ids are kept at or above 9223372036000000000
				Query q = new Query();
				ulong nextID = 1 + q.ExecuteScalar<ulong>("SELECT MAX(UniqueId) FROM File;");
				// MAX plus one, raised to at least the floor: with MAX 500 the id becomes
				// 9223372036000000000, and with MAX 9223372036000000005 it becomes
				// 9223372036000000006.
				UniqueId = Math.Max(nextID, 9223372036000000000ul);
			}
			if (_new) {
				// Writes every stored column; booleans go in as 1 or 0, and text passes through
				// SqlFix inside single quotes.
				sql = "Insert Into File (UniqueId, Filename, TeamUniqueId, Unread, OwnerUser, SourcePeerUniqueId, CheckOutUserUniqueId, ModifiedDate, LocalModifiedDate, Version, LocalVersion, SyncType, SyncStatus, FileSize, CheckSum, LocalCheckSum, SyncAttempts, Stored, SyncStore, CreatorPeerUniqueId, ShortFilename) Values ("
					+ UniqueId + ", '" + Utilities.SqlFix(Filename) + "', " + TeamUniqueId + ", " + (Unread ? 1 : 0) + ", '" + Utilities.SqlFix(OwnerUser) + "', " + SourcePeerUniqueId + ", " + CheckOutUserUniqueId + ", '" + Utilities.SqlFix(ModifiedDate) + "', '" + Utilities.SqlFix(LocalModifiedDate) + "', " + Version + ", " + LocalVersion + ", "
					+ SyncType + ", " + (int)SyncStatus + ", " + FileSize + ", '" + Utilities.SqlFix(CheckSum) + "', '" + Utilities.SqlFix(LocalCheckSum) + "', " + SyncAttempts + ", " + (Stored ? 1 : 0) + ", " + (SyncStore ? 1 : 0) + ", " + CreatorPeerUniqueId + ", '" + Utilities.SqlFix(ShortFilename) + "')";
			} else {
				// Rewrites every column, including UniqueId, and matches on origUniqueId, which
				// equals UniqueId unless a new id was passed in.
				sql = "Update File Set UniqueId = " + UniqueId + ", TeamUniqueId = " + TeamUniqueId + ", Filename = '" + Utilities.SqlFix(Filename) + "', Unread = " + (Unread ? 1 : 0) + ", OwnerUser = '" + Utilities.SqlFix(OwnerUser) + "', SourcePeerUniqueId = " + SourcePeerUniqueId + ", CheckOutUserUniqueId = " + CheckOutUserUniqueId + ", "
					+ "ModifiedDate = '" + Utilities.SqlFix(ModifiedDate) + "', LocalModifiedDate = '" + Utilities.SqlFix(LocalModifiedDate) + "', SyncType = " + SyncType + ", SyncStatus = " + (int)SyncStatus + ", Version = " + Version + ", LocalVersion = " + LocalVersion + ", FileSize = " + FileSize + ", CheckSum = '" + Utilities.SqlFix(CheckSum) + "', LocalCheckSum = '" + Utilities.SqlFix(LocalCheckSum) + "', SyncAttempts = " + SyncAttempts + ", Stored = " + (Stored ? 1 : 0) + ", SyncStore = " + (SyncStore ? 1 : 0) + ", CreatorPeerUniqueId = " + CreatorPeerUniqueId + ", ShortFilename = '" + Utilities.SqlFix(ShortFilename) + "' "
					+ "Where UniqueId = " + origUniqueId;
			}
			Query q2 = new Query();
			bool sqlResult = q2.Execute(sql);
			// On failure _new keeps its value, so retrying Save on a new file inserts again,
			// reusing the id already assigned above.
			if (q2.GetErrno() != SQLite.SQLite3.Result.OK
				&& q2.GetErrno() != SQLite.SQLite3.Result.Done
				&& q2.GetErrno() != SQLite.SQLite3.Result.Row) {
					Logger.Add("Unable to save file.");
					return false;
			}
			_new = false;
			return true;
		}

		public bool Delete() {
			string sql = "Delete From File Where UniqueId = " + UniqueId;
			Query q = new Query();
			q.Execute(sql);
			if (q.GetErrno() != SQLite.SQLite3.Result.OK
				&& q.GetErrno() != SQLite.SQLite3.Result.Done
				&& q.GetErrno() != SQLite.SQLite3.Result.Row) {
					Logger.Add("Unable to delete file.");
					return false;
			}
			// After a successful delete, Reset turns the object into a new, empty file, so a later
			// Save would insert rather than update.
			Reset();
			return true;
		}

		/// <summary>
		/// The Orig fields and LocalFilename are assigned after the fields they copy, so they take
		/// the cleared values.
		/// </summary>
		public void Reset() {
			UniqueId = 0;
			Filename = string.Empty;
			TeamUniqueId = 0;
			Unread = true;
			OwnerUser = string.Empty;
			SourcePeerUniqueId = 0;
			CheckOutUserUniqueId = 0;
			ModifiedDate = string.Empty;
			LocalModifiedDate = string.Empty;
			CheckSum = string.Empty;
			LocalCheckSum = string.Empty;
			SyncType = 0;
			SyncStatus = FileSyncStatus.SyncRequired;
			Version = 0;
			LocalVersion = 0;
			FileSize = 0;
			SyncAttempts = 0;
			Stored = false;
			SyncStore = false;
			CreatorPeerUniqueId = 0;
			ShortFilename = string.Empty;
			TeamSharePath = string.Empty;
			TeamWatchFolder = false;
			ChangedWhileOnline = false;
			OrigFilename = Filename;
			LocalFilename = Filename;
			OrigUnread = Unread;
			ReadOnlyCopy = true;
			LocalFileDeleted = false;
			UpdateInProgress = false;
			AddInProgress = false;
			MultiProxy = false;
			DownloadPriority = 0;
			_new = true;
		}

		/// <summary>
		/// Takes src's current Filename and Unread as the new originals instead of src's own Orig
		/// values. It also copies the in-memory flags and always marks the result as a ReadOnlyCopy
		/// that is not new.
		/// </summary>
		public void Copy(FileEntity src) {
			UniqueId = src.UniqueId;
			Filename = src.Filename;
			OrigFilename = Filename; // Always track the orig
			Unread = src.Unread;
			OrigUnread = Unread; // Always track the orig
			TeamUniqueId = src.TeamUniqueId;
			OwnerUser = src.OwnerUser;
			SourcePeerUniqueId = src.SourcePeerUniqueId;
			CheckOutUserUniqueId = src.CheckOutUserUniqueId;
			ModifiedDate = src.ModifiedDate;
			LocalModifiedDate = src.LocalModifiedDate;
			CheckSum = src.CheckSum;
			LocalCheckSum = src.LocalCheckSum;
			SyncType = src.SyncType;
			SyncStatus = src.SyncStatus;
			Version = src.Version;
			LocalVersion = src.LocalVersion;
			FileSize = src.FileSize;
			SyncAttempts = src.SyncAttempts;
			Stored = src.Stored;
			SyncStore = src.SyncStore;
			CreatorPeerUniqueId = src.CreatorPeerUniqueId;
			ShortFilename = src.ShortFilename;
			TeamSharePath = src.TeamSharePath;
			TeamWatchFolder = src.TeamWatchFolder;
			ReadOnlyCopy = true;
			LocalFilename = src.LocalFilename;
			ChangedWhileOnline = src.ChangedWhileOnline;
			LocalFileDeleted = src.LocalFileDeleted;
			UpdateInProgress = src.UpdateInProgress;
			AddInProgress = src.AddInProgress;
			MultiProxy = src.MultiProxy;
			DownloadPriority = src.DownloadPriority;
			_new = false;
		}
		/// <summary>
		/// Filename is relative to TeamSharePath, so the full path is their plain concatenation.
		/// </summary>
		public string GetFullPathName() {
			return TeamSharePath + Filename;
		}
		public string GetLocalFullPathName() {
			return TeamSharePath + LocalFilename;
		}
		/// <summary>
		/// Removes TeamSharePath's length from the front of the full path, which leaves Filename:
		/// "C:\S\" plus "a.txt" gives back "a.txt".
		/// </summary>
		public string GetRelativePathName() {
			return GetFullPathName().Remove(0, TeamSharePath.Length);
		}
	};

	/// <summary>
	/// Follows the same load and save pattern as FileEntity, but ids come from the caller, names
	/// are compared with plain = instead of Upper, and failures are not logged.
	/// </summary>
	public class FolderEntity {
		public ulong UniqueId;
		public string Name;
		public ulong TeamUniqueId;
		public string ShortPath;
		public string SharePath;
		public bool ReadOnlyCopy;
		private bool _new;
		private const string baseFolderRetrieve =
			"Select Fo.UniqueId, Fo.Name, Fo.TeamUniqueId, T.SharePath "
			+ "From Folder Fo "
			+ "Join Team T On T.UniqueId = Fo.TeamUniqueId ";

		/// <summary>
		/// Name, ShortPath and SharePath stay null here; only Reset sets them to empty strings.
		/// </summary>
		public FolderEntity() {
			UniqueId = 0;
			TeamUniqueId = 0;
			ReadOnlyCopy = true;
			_new = true;
		}
		~FolderEntity() {}

		/// <summary>
		/// Unlike FileEntity.Copy, this keeps src's ReadOnlyCopy value.
		/// </summary>
		public void Copy(FolderEntity src) {
			UniqueId = src.UniqueId;
			Name = src.Name;
			TeamUniqueId = src.TeamUniqueId;
			SharePath = src.SharePath;
			ReadOnlyCopy = src.ReadOnlyCopy;
			ShortPath = src.ShortPath;
			_new = false;
		}

		public bool Retrieve(ulong uniqueId) {
			return RetrieveWhere("Where Fo.UniqueId = " + uniqueId);
		}

		/// <summary>
		/// The name goes through RemoveLastSlash, the same step Save applies before writing, so the
		/// lookup and the stored name are in the same form.
		/// </summary>
		public bool Retrieve(string folder, ulong teamUniqueId) {
			return RetrieveWhere("Where Fo.Name = '" + Utilities.SqlFix(Utilities.RemoveLastSlash(folder)) + "' And Fo.TeamUniqueId = " + teamUniqueId);
		}

		/// <summary>
		/// Runs the same lookup as the overload above on the part of fullPath beyond the matching
		/// team's SharePath; returns false when no team contains the path.
		/// </summary>
		public bool Retrieve(string fullPath) {
			TeamEntity team = new TeamEntity();
			if (team.RetrieveIfInPath(fullPath)) {
				string folder = fullPath.Substring(team.SharePath.Length);
				return RetrieveWhere("Where Fo.Name = '" + Utilities.SqlFix(Utilities.RemoveLastSlash(folder))
					+ "' And Fo.TeamUniqueId = " + team.UniqueId);
			}
			return false;
		}

		/// <summary>
		/// Copy clears _new, and then ReadOnlyCopy is set true, the opposite of
		/// FileEntity.RetrieveWhere.
		/// </summary>
		public bool RetrieveWhere(string whereClause) {
			List<FolderEntity> list = new List<FolderEntity>();
			if (RetrieveRecordsWhere(whereClause, list) && list.Count > 0) {
				Copy(list[0]);
				ReadOnlyCopy = true;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Works like FileEntity.RetrieveRecordsWhere and appends to the list; this is the method
		/// EntityVector&lt;FolderEntity&gt; reaches by reflection.
		/// </summary>
		public static bool RetrieveRecordsWhere(string whereClause, List<FolderEntity> list) {
			Query q = new Query();
			IEnumerable<DataDb.FolderEntity> data = q.GetList<DataDb.FolderEntity>(baseFolderRetrieve + whereClause);
			foreach (DataDb.FolderEntity row in data) {
				list.Add(Convert(row));
			}
			if (q.GetErrno() != SQLite.SQLite3.Result.OK
				&& q.GetErrno() != SQLite.SQLite3.Result.Done
				&& q.GetErrno() != SQLite.SQLite3.Result.Row) {
					Logger.Add("Unable to retrieve folders.");
					return false;
			}
			return true;
		}

		/// <summary>
		/// ShortPath is not selected and keeps its constructor value, and _new stays true until
		/// Copy is applied.
		/// </summary>
		private static FolderEntity Convert(DataDb.FolderEntity src) {
			FolderEntity e = new FolderEntity();
			e.UniqueId = (ulong)src.UniqueId;
			e.Name = src.Name;
			e.TeamUniqueId = (ulong)src.TeamUniqueId;
			e.SharePath = src.SharePath;
			return e;
		}

		/// <summary>
		/// UniqueId is written as the caller set it, with no id generated here. After success, an
		/// empty SharePath is filled from the team row so that FullPath has a prefix.
		/// </summary>
		public virtual bool Save() {
			Name = Utilities.RemoveLastSlash(Name);
			string sql;
			if (_new) {
				sql = "Insert Into Folder (UniqueId, Name, TeamUniqueId) Values ("
					+ UniqueId + ", '" + Utilities.SqlFix(Name) + "', " + TeamUniqueId + ")";
			} else {
				sql = "Update Folder Set Name = '" + Utilities.SqlFix(Name) + "', TeamUniqueId = " + TeamUniqueId + " Where UniqueId = " + UniqueId;
			}
			Query q = new Query();
			q.Execute(sql);
			if (q.GetErrno() != SQLite.SQLite3.Result.OK
				&& q.GetErrno() != SQLite.SQLite3.Result.Done
				&& q.GetErrno() != SQLite.SQLite3.Result.Row) {
					return false;
			}
			// If SharePath is not set, set it now
			if (String.IsNullOrEmpty(SharePath)) {
				TeamEntity te = new TeamEntity();
				te.Retrieve(TeamUniqueId);
				SharePath = te.SharePath;
			}
			_new = false;
			return true;
		}

		/// <summary>
		/// Returns false when the statement fails or when no row had this UniqueId; unlike
		/// FileEntity.Delete, the object is not reset.
		/// </summary>
		public virtual bool Delete() {
			string sql = "Delete From Folder Where UniqueId = " + UniqueId;
			Query q = new Query();
			q.Execute(sql);
			if (q.GetErrno() != SQLite.SQLite3.Result.OK
				&& q.GetErrno() != SQLite.SQLite3.Result.Done
				&& q.GetErrno() != SQLite.SQLite3.Result.Row) {
					return false;
			}
			if (q.RowsAffected == 0) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Leaves _new and ReadOnlyCopy untouched, so a reset object that was loaded still saves as
		/// an Update.
		/// </summary>
		public virtual void Reset() {
			UniqueId = 0;
			Name = string.Empty;
			ShortPath = string.Empty;
			TeamUniqueId = 0;
			SharePath = string.Empty;
		}

		public bool IsNew() {
			return _new;
		}

		/// <summary>
		/// Name is stored relative to SharePath, so the full path is their concatenation.
		/// </summary>
		public string FullPath() {
			return SharePath + Name;
		}

	};
}
