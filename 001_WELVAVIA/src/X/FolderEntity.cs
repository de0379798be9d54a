/*
 * Wraps one Folder row, joined with its team's share path, for lookup, save and delete through
 * hand-built SQL. Each Retrieve overload builds a Where clause, RetrieveRecordsWhere converts the
 * Folder-Team rows, and RetrieveWhere copies the first one into this instance. _new is set by the
 * constructor and cleared by Copy and a successful Save, and it picks Insert or Update. Names pass
 * through RemoveLastSlash both when saved and when searched, so stored and looked-up forms agree.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA.X {
  public class FolderEntity {
    public UInt64 UniqueId;
    public string Name;
    public UInt64 TeamUniqueId;
    /// <summary>
    /// Never read from the table; Convert leaves it null.
    /// </summary>
    public string ShortPath;
    public string SharePath;
    public bool ReadOnlyCopy;
    private bool _new;

    private const string baseFolderRetrieve = "Select Fo.UniqueId, Fo.Name, Fo.TeamUniqueId" +
      ", T.SharePath From Folder Fo " +
      "Join Team T On T.UniqueId = Fo.TeamUniqueId ";

    public FolderEntity() {
      UniqueId = 0;
      TeamUniqueId = 0;
      ReadOnlyCopy = true;
      _new = true;
    }

    ~FolderEntity() {
    }

    /// <summary>
    /// Unlike FileEntity.Copy, ReadOnlyCopy here follows src.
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

    public bool Retrieve(UInt64 uniqueId) {
      return RetrieveWhere("Where Fo.UniqueId = " + uniqueId.ToString());
    }

    /// <summary>
    /// The name match uses plain =, which SQLite compares case-sensitively by default, unlike the
    /// Upper comparison in FileEntity.
    /// </summary>
    public bool Retrieve(string folder, UInt64 teamUniqueId) {
      return RetrieveWhere("Where Fo.Name = '" + Utilities.SqlFix(Utilities.RemoveLastSlash(folder)) + "' And Fo.TeamUniqueId = " + teamUniqueId.ToString());
    }

    /// <summary>
    /// Splits the path at the team's share path, the same way FileEntity.Retrieve does.
    /// </summary>
    public bool Retrieve(string fullPath) {
      TeamEntity teamEnt = new TeamEntity();
      if (teamEnt.RetrieveIfInPath(fullPath)) {
        string relativePathName = fullPath.Substring(teamEnt.SharePath.Length);
        return RetrieveWhere("Where Fo.Name = '" + Utilities.SqlFix(Utilities.RemoveLastSlash(relativePathName)) + "' And Fo.TeamUniqueId = " + teamEnt.UniqueId.ToString());
      }
      return false;
    }

    public bool RetrieveWhere(string whereClause) {
      var list = new List<FolderEntity>();
      if (RetrieveRecordsWhere(whereClause, list) && list.Count > 0) {
        Copy(list[0]);
        // Retrieved folders stay read-only, unlike retrieved files.
        ReadOnlyCopy = true;
        return true;
      }
      return false;
    }

    public static bool RetrieveRecordsWhere(string whereClause, List<FolderEntity> list) {
      Query q = new Query();
      var folders = q.GetList<DataDb.FolderEntity>(baseFolderRetrieve + whereClause);
      foreach (var src in folders)
        list.Add(Convert(src));
      if (q.GetErrno() != SQLite.SQLite3.Result.OK && q.GetErrno() != SQLite.SQLite3.Result.Row && q.GetErrno() != SQLite.SQLite3.Result.Done) {
        Logger.Add("Unable to retrieve folders.");
          return false;
        }
      return true;
    }

    /// <summary>
    /// Goes through the constructor, so converted items keep _new true, and calling Save on one of
    /// them directly runs an Insert.
    /// </summary>
    static FolderEntity Convert(DataDb.FolderEntity src) {
      return new FolderEntity { UniqueId = (UInt64)src.UniqueId, Name = src.Name, TeamUniqueId = (UInt64)src.TeamUniqueId, SharePath = src.SharePath };
    }

    /// <summary>
    /// No id is allocated here: UniqueId is inserted as set, so the caller must assign it. A
    /// failure returns false without logging.
    /// </summary>
    public virtual bool Save() {
      Name = Utilities.RemoveLastSlash(Name);
      string str;
      if (_new)
        str = "Insert Into Folder (UniqueId, Name, TeamUniqueId) Values (" + UniqueId.ToString() + ", '" + Utilities.SqlFix(Name)
          + "', " + TeamUniqueId.ToString() + ")";
      else
        str = "Update Folder Set Name = '" + Utilities.SqlFix(Name) + "', TeamUniqueId = " + TeamUniqueId.ToString() + " Where UniqueId = " + UniqueId.ToString();
      Query q = new Query();
      q.Execute(str);
      if (q.GetErrno() != SQLite.SQLite3.Result.OK && q.GetErrno() != SQLite.SQLite3.Result.Row && q.GetErrno() != SQLite.SQLite3.Result.Done)
        return false;
      // Fills SharePath from the team after saving, so FullPath works for new folders.
      if (string.IsNullOrEmpty(SharePath)) {
        TeamEntity teamEnt = new TeamEntity();
        teamEnt.Retrieve(TeamUniqueId);
        SharePath = teamEnt.SharePath;
      }
      _new = false;
      return true;
    }

    public virtual bool Delete() {
      string str = "Delete From Folder Where UniqueId = " + UniqueId.ToString();
      Query q = new Query();
      q.Execute(str);
      if (q.GetErrno() != SQLite.SQLite3.Result.OK && q.GetErrno() != SQLite.SQLite3.Result.Row && q.GetErrno() != SQLite.SQLite3.Result.Done)
        return false;
      // Reports false when no row had that id.
      if (q.RowsAffected == 0)
        return false;
      return true;
    }

    /// <summary>
    /// Leaves _new and ReadOnlyCopy untouched.
    /// </summary>
    public virtual void Reset() {
      UniqueId = 0;
      Name = "";
      ShortPath = "";
      TeamUniqueId = 0;
      SharePath = "";
    }

    public bool IsNew() {
      return _new;
    }

    public string FullPath() {
      return SharePath + Name;
    }
  }
}
