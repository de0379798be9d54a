/*
 * Wraps one File row, joined with its team's share path and watch-folder flag, as an in-memory
 * record that can be looked up, saved, renumbered and deleted through hand-built SQL run by Query.
 * Lookups build a Where clause, RetrieveRecordsWhere runs it against the File-Team select, and
 * Convert turns each DataDb.FileEntity row into a FileEntity. RetrieveWhere then copies the first
 * row into this instance. The _new flag is set by Reset and cleared by Copy, Convert and a
 * successful Save, and it decides whether Save inserts or updates. Each statement's result is
 * judged by the Query's last SQLite code, with OK, Row and Done accepted.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA.X {
  /// <summary>
  /// Holds the id as unsigned, while the database column is a signed long cast on read.
  /// </summary>
  public class UniqueIdBase {
    public UInt64 UniqueId;
  }

  /// <summary>
  /// Fields stored in the File table, plus TeamSharePath and TeamWatchFolder, which come from the
  /// Team join and are never written by Save.
  /// </summary>
  public class FileAttributes : UniqueIdBase {
    public string Filename;
    public UInt64 TeamUniqueId;
    public bool Unread;
    public string OwnerUser;
    public UInt64 SourcePeerUniqueId;
    public Int64 SyncType;
    public UInt64 CheckOutUserUniqueId;
    public string ModifiedDate;
    public string LocalModifiedDate;
    public FileSyncStatus SyncStatus;
    public Int32 Version;
    public Int32 LocalVersion;
    public Int64 FileSize;
    public string CheckSum;
    public string LocalCheckSum;
    public Int32 SyncAttempts;
    public string TeamSharePath;
    public bool TeamWatchFolder;
    public bool Stored;
    public bool SyncStore;
    public UInt64 CreatorPeerUniqueId;
    public string ShortFilename;
  }

  /// <summary>
  /// Adds state kept only in memory. Save writes none of these fields, so a fresh read starts them
  /// over.
  /// </summary>
  public class FileEntity : FileAttributes {
    public bool ChangedWhileOnline;
    public string LocalFilename;
    public bool LocalFileDeleted;
    public bool UpdateInProgress;
    public bool AddInProgress;
    public bool MultiProxy;
    public UInt64 DownloadPriority;
    public bool ReadOnlyCopy;
    public string OrigFilename;
    public bool OrigUnread;
    /// <summary>
    /// True until the record is known to exist in the table. Save inserts while it is set and
    /// updates otherwise.
    /// </summary>
    protected bool _new;

    /// <summary>
    /// The inner join on Team skips files whose team row is gone. The trailing space lets callers
    /// append a clause that starts with Where.
    /// </summary>
    private const string baseFileRetrieve = "Select F.UniqueId, F.TeamUniqueId, F.Filename, F.Unread, F.OwnerUser" +
      ", F.SourcePeerUniqueId, F.CheckOutUserUniqueId, F.ModifiedDate, F.LocalModifiedDate, F.CheckSum" +
      ", F.LocalCheckSum, F.SyncType, F.SyncStatus, F.Version, F.LocalVersion, F.FileSize, F.SyncAttempts" +
      ", F.Stored, F.SyncStore, F.CreatorPeerUniqueId, F.ShortFilename, T.SharePath, T.WatchFolder " +
      "From File F " +
      "Join Team T On T.UniqueId = F.TeamUniqueId ";

    /// <summary>
    /// Reset leaves a fresh entity marked new and read-only, so its first Save inserts.
    /// </summary>
    public FileEntity() {
      Reset();
    }

    ~FileEntity() {
    }

    /// <summary>
    /// The relative name is whatever follows the team's share path. With SharePath "C:\Share\" and
    /// "C:\Share\docs\a.txt", the lookup uses "docs\a.txt". Returns false when RetrieveIfInPath
    /// finds no team for the path.
    /// </summary>
    public bool Retrieve(string fullPathName) {
      TeamEntity teamEnt = new TeamEntity();
      if (teamEnt.RetrieveIfInPath(fullPathName))
        return Retrieve(fullPathName.Substring(teamEnt.SharePath.Length), teamEnt.UniqueId);
      return false;
    }

    /// <summary>
    /// Upper on both sides makes names that differ only in letter case match the same row.
    /// </summary>
    public bool Retrieve(string relativeName, UInt64 teamUniqueId) {
      return RetrieveWhere("Where Upper(F.Filename) = Upper('" + Utilities.SqlFix(relativeName) + "') And F.TeamUniqueId = " + teamUniqueId.ToString());
    }

    public bool Retrieve(UInt64 uniqueId) {
      return RetrieveWhere("Where F.UniqueId = " + uniqueId.ToString());
    }

    /// <summary>
    /// Takes the first matching row; the select has no Order By, so the order among several matches
    /// is up to SQLite. The copy is then marked writable, overriding the read-only flag that Copy
    /// sets.
    /// </summary>
    bool RetrieveWhere(string whereClause) {
      var list = new List<FileEntity>();
      if (RetrieveRecordsWhere(whereClause, list) && list.Count > 0) {
        Copy(list[0]);
        ReadOnlyCopy = false;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Static so that EntityVector&lt;T&gt; can call it by reflection with itself as the list. Rows
    /// are appended without clearing the list first, and this happens before the status check.
    /// </summary>
    public static bool RetrieveRecordsWhere(string whereClause, List<FileEntity> list) {
      Query q = new Query();
      var files = q.GetList<DataDb.FileEntity>(baseFileRetrieve + whereClause);
      foreach (var src in files) {
        list.Add(Convert(src));
      }
      if (q.GetErrno() != SQLite.SQLite3.Result.OK && q.GetErrno() != SQLite.SQLite3.Result.Row && q.GetErrno() != SQLite.SQLite3.Result.Done) {
        Logger.Add("Unable to retrieve files.");
          return false;
        }
      return true;
    }

    /// <summary>
    /// Builds a writable, already-stored entity from a joined row. The in-memory flags start
    /// cleared, and LocalFilename and the Orig fields equal the loaded values.
    /// </summary>
    static FileEntity Convert(DataDb.FileEntity src) {
      var fileEnt = new FileEntity();
      fileEnt.UniqueId = (UInt64)src.UniqueId;
      fileEnt.TeamUniqueId = (UInt64)src.TeamUniqueId;
      fileEnt.Filename = src.Filename;
      fileEnt.Unread = src.Unread;
      fileEnt.OwnerUser = src.OwnerUser;
      fileEnt.SourcePeerUniqueId = (UInt64)src.SourcePeerUniqueId;
      fileEnt.CheckOutUserUniqueId = (UInt64)src.CheckOutUserUniqueId;
      fileEnt.ModifiedDate = src.ModifiedDate;
      fileEnt.LocalModifiedDate = src.LocalModifiedDate;
      fileEnt.CheckSum = src.CheckSum;
      fileEnt.LocalCheckSum = src.LocalCheckSum;
      fileEnt.SyncType = src.SyncType;
      fileEnt.SyncStatus = (FileSyncStatus)src.SyncStatus;
      fileEnt.Version = src.Version;
      fileEnt.LocalVersion = src.LocalVersion;
      fileEnt.FileSize = src.FileSize;
      fileEnt.SyncAttempts = src.SyncAttempts;
      fileEnt.Stored = src.Stored;
      fileEnt.SyncStore = src.SyncStore;
      fileEnt.CreatorPeerUniqueId = (UInt64)src.CreatorPeerUniqueId;
      fileEnt.ShortFilename = src.ShortFilename;
      fileEnt.TeamSharePath = src.SharePath;
      fileEnt.TeamWatchFolder = src.WatchFolder;
      // For watch-folder teams, an empty stored ShortFilename is recomputed from the full path; a
      // null one is left as it is.
      if (fileEnt.TeamWatchFolder && fileEnt.ShortFilename == "")
        fileEnt.ShortFilename = Utilities.GetShortFilename(fileEnt.TeamSharePath + fileEnt.Filename);
      fileEnt.OrigFilename = fileEnt.Filename;
      fileEnt.OrigUnread = fileEnt.Unread;
      fileEnt.LocalFilename = fileEnt.Filename;
      fileEnt.LocalFileDeleted = false;
      fileEnt.UpdateInProgress = false;
      fileEnt.AddInProgress = false;
      fileEnt.MultiProxy = false;
      fileEnt.DownloadPriority = 0;
      fileEnt._new = false;
      fileEnt.ReadOnlyCopy = false;
      return fileEnt;
    }

    /// <summary>
    /// A nonzero newUniqueId renumbers the row, and the Update then moves it to the new id. When
    /// both newUniqueId and UniqueId are zero, a fresh id is drawn.
    /// </summary>
    public bool Save(UInt64 newUniqueId = 0) {
      string str;
      UInt64 origUniqueId = UniqueId;             // Use the original UniqueId to do an Update. Else doing Save after Copy will cause the Update to fail.
      if (newUniqueId != 0) {
        origUniqueId = UniqueId;
        UniqueId = newUniqueId;
      }
      else {
        if (UniqueId == 0) {
          Query idQuery = new Query();
          // Worked example: a MAX of 5 gives 6, which is raised to 9223372036000000000, while a
          // MAX of 9223372036000000010 gives 9223372036000000011. Locally drawn ids therefore sit
          // at or above that floor, still below Int64.MaxValue, so they fit the signed column.
          UInt64 max = 1 + idQuery.ExecuteScalar<UInt64>("SELECT MAX(UniqueId) FROM File;");
          UniqueId = Math.Max(max, 9223372036000000000);
        }
      }
      // Booleans are written as 1 or 0 and SyncStatus as its integer value. Text fields pass
      // through Utilities.SqlFix before they are quoted.
      if (_new) {
        str = "Insert Into File (UniqueId, Filename, TeamUniqueId, Unread, OwnerUser, SourcePeerUniqueId, CheckOutUserUniqueId, ModifiedDate" +
        ", LocalModifiedDate, Version, LocalVersion, SyncType, SyncStatus, FileSize, CheckSum, LocalCheckSum, SyncAttempts, Stored, SyncStore, CreatorPeerUniqueId" +
        ", ShortFilename) " +
        "Values (" + UniqueId.ToString() + ", '" + Utilities.SqlFix(Filename) + "', " + TeamUniqueId.ToString() + ", " + (Unread ? "1" : "0") + ", " +
        "'" + Utilities.SqlFix(OwnerUser) + "', " + SourcePeerUniqueId.ToString() + ", " + CheckOutUserUniqueId.ToString() + ", " + "'" + Utilities.SqlFix(ModifiedDate) + "', " +
        "'" + Utilities.SqlFix(LocalModifiedDate) + "', " + Version.ToString() + ", " + LocalVersion.ToString() + ", " + SyncType.ToString() + ", " + ((int)SyncStatus).ToString() + ", " +
        FileSize.ToString() + ", '" + Utilities.SqlFix(CheckSum) + "', '" + Utilities.SqlFix(LocalCheckSum) + "', " + SyncAttempts.ToString() + ", " + (Stored ? "1" : "0") + ", " +
        (SyncStore ? "1" : "0") + ", " + CreatorPeerUniqueId.ToString() + ", '" + Utilities.SqlFix(ShortFilename) + "')";
      }
      else {
        str = "Update File Set UniqueId = " + UniqueId.ToString() + ", TeamUniqueId = " + TeamUniqueId.ToString() + ", Filename = '" + Utilities.SqlFix(Filename) + "'" +
        ", Unread = " + (Unread ? "1" : "0") + ", OwnerUser = '" + Utilities.SqlFix(OwnerUser) + "', SourcePeerUniqueId = " + SourcePeerUniqueId.ToString() + "" +
        ", CheckOutUserUniqueId = " + CheckOutUserUniqueId.ToString() + ", ModifiedDate = '" + Utilities.SqlFix(ModifiedDate) + "'" +
        ", LocalModifiedDate = '" + Utilities.SqlFix(LocalModifiedDate) + "', SyncType = " + SyncType.ToString() + ", SyncStatus = " + ((int)SyncStatus).ToString() + "" +
        ", Version = " + Version.ToString() + ", LocalVersion = " + LocalVersion.ToString() + ", FileSize = " + FileSize.ToString() +
        ", CheckSum = '" + Utilities.SqlFix(CheckSum) + "', LocalCheckSum = '" + Utilities.SqlFix(LocalCheckSum) + "', SyncAttempts = " + SyncAttempts.ToString() +
        ", Stored = " + (Stored ? "1" : "0") + ", SyncStore = " + (SyncStore ? "1" : "0") + ", CreatorPeerUniqueId = " + CreatorPeerUniqueId.ToString() +
        ", ShortFilename = '" + Utilities.SqlFix(ShortFilename) + "'" +
        " Where UniqueId = " + origUniqueId.ToString();
      }
      Query q = new Query();
      q.Execute(str);
      // UniqueId has already been changed by this point, so a failed statement leaves the new id
      // on the object and _new as it was.
      if (q.GetErrno() != SQLite.SQLite3.Result.OK && q.GetErrno() != SQLite.SQLite3.Result.Row && q.GetErrno() != SQLite.SQLite3.Result.Done) {
        Logger.Add("Unable to save file.");
        return false;
      }
      // Cleared only after success, so the next Save becomes an Update.
      _new = false;
      return true;
    }

    /// <summary>
    /// Success does not depend on a row being removed: an id with no row still returns true and
    /// resets the object.
    /// </summary>
    public bool Delete() {
      string str = "Delete From File Where UniqueId = " + UniqueId.ToString();
      Query q = new Query();
      q.Execute(str);
      if (q.GetErrno() != SQLite.SQLite3.Result.OK && q.GetErrno() != SQLite.SQLite3.Result.Row && q.GetErrno() != SQLite.SQLite3.Result.Done) {
        Logger.Add("Unable to delete file.");
        return false;
      }
      // Returns the object to an unsaved record, so a later Save inserts rather than updates.
      Reset();
      return true;
    }

    /// <summary>
    /// Defaults for an unsaved record are unread, SyncRequired and read-only. A UniqueId of 0 makes
    /// Save draw a fresh id.
    /// </summary>
    public void Reset() {
      UniqueId = 0;
      Filename = "";
      TeamUniqueId = 0;
      Unread = true;                  // By default, files are unread.
      OwnerUser = "";
      SourcePeerUniqueId = 0;
      CheckOutUserUniqueId = 0;
      ModifiedDate = "";
      LocalModifiedDate = "";
      CheckSum = "";
      LocalCheckSum = "";
      SyncType = 0;
      SyncStatus = FileSyncStatus.SyncRequired;
      Version = 0;
      LocalVersion = 0;
      FileSize = 0;
      SyncAttempts = 0;
      Stored = false;
      SyncStore = false;
      CreatorPeerUniqueId = 0;
      ShortFilename = "";
      TeamSharePath = "";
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
    /// Copies every field, including the in-memory flags. The Orig fields take src's current
    /// Filename and Unread, and ReadOnlyCopy is always set true. Clearing _new makes a later Save
    /// update the row at src's id.
    /// </summary>
    public void Copy(FileEntity src) {
      UniqueId = src.UniqueId;
      Filename = src.Filename;
      OrigFilename = Filename;
      Unread = src.Unread;
      OrigUnread = Unread;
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
    /// Filename is relative to the team share, so "C:\Share\" plus "docs\a.txt" gives
    /// "C:\Share\docs\a.txt".
    /// </summary>
    public string GetFullPathName() {
      return TeamSharePath + Filename;
    }

    /// <summary>
    /// Uses the same base path with LocalFilename, which equals Filename right after a read.
    /// </summary>
    public string GetLocalFullPathName() {
      return TeamSharePath + LocalFilename;
    }

    /// <summary>
    /// Dropping TeamSharePath's length from the front yields Filename itself.
    /// </summary>
    public string GetRelativePathName() {
      return GetFullPathName().Remove(0, TeamSharePath.Length);
    }
  }
}
