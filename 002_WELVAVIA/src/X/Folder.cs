/*
 * Maintains a shared folder on disk and in the database. Rename moves the directory, records files
 * it could not move as problem rows, and rewrites the stored names of contained files and child
 * folders from the old prefix to the new one. Delete removes nested folders deepest first, and
 * Save keeps the directory present after persisting.
 */
using System;
using System.Collections.Generic;
namespace WELVAVIA.X {
  public class Folder : FolderEntity {
    #region Constructors

    public Folder(EventManager eventManager, FileManager fileManager) {
      _eventManager = eventManager;
      _fileManager = fileManager;
    }

    ~Folder() {}

    #endregion

    #region Public Operations

    public UInt64 GetUniqueId() {
      return UniqueId;
    }

    public string GetFullPathNameLowerCase() {
      return FullPath().ToLower();
    }

    public string GetFullShortPathNameLowerCase() {
      if(ShortPath == null) {
        return GetFullPathNameLowerCase();
      }

      return ShortPath.ToLower();
    }

    public void Rename(string newName) {
      // The comparison ignores case, so a rename that only changes letter case does nothing.
      if(String.Compare(Name, newName, true) == 0) {
        return;
      }

      if(System.IO.Directory.Exists(FullPath())) {
        string newFullPath = Utilities.RemoveLastSlash(newName);
        List<Tuple<string, string>> problemFiles;
        // On a failed move, each problem tuple holds the local file and its target name; a problem
        // row is saved only when the target fits MAX_PATH, and a known file with a target gets a
        // sync error.
        if(!IOFile.MoveFolder(FullPath(), SharePath + newName, out problemFiles)) {
          foreach(Tuple<string, string> problemFile in problemFiles) {
            File file;
            UInt64 fileUniqueId = 0;
            if(_fileManager.GetFile(out file, problemFile.Item1, false)) {
              fileUniqueId = file.UniqueId;
            }

            if(problemFile.Item2.Length <= P2PConst.MAX_PATH) {
              ProblemFile rowToAdd = new ProblemFile(_eventManager, _fileManager);
              rowToAdd.LocalFilename = problemFile.Item1;
              rowToAdd.LocalFolder = FullPath();
              rowToAdd.FileUniqueId = fileUniqueId;
              rowToAdd.TeamUniqueId = TeamUniqueId;
              rowToAdd.InsertDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
              rowToAdd.Filename = problemFile.Item2;
              rowToAdd.Problem = ProblemOperation.MoveFileLocked;
              rowToAdd.Save();
            }

            if(file != null && !String.IsNullOrEmpty(problemFile.Item2)) {
              file.OnSyncError();
              file.Save();
            }
          }
        }
      }

      // Selects this team's files whose stored Filename begins with the folder name plus
      // separator.
      string sqlString = "Select UniqueId as Value From File Where Substr(Filename, 1, " + (Name.Length + 1) + ") = '" + Utilities.SqlFix(Name) + Utilities.DirectorySeparator + "'" + " And TeamUniqueId = " + TeamUniqueId;
      Query fileQuery = new Query(null);
      IEnumerable<ItemID> foundIDs = fileQuery.GetListID(sqlString);

      List<UInt64> fileUniqueIds = new List<UInt64>();
      foreach(ItemID item in foundIDs) {
        fileUniqueIds.Add((UInt64) item.Value);
      }

      List<File> files;
      _fileManager.GetFiles(out files, fileUniqueIds);

      foreach(File file in files) {
        // Example: Name "Docs", newName "Archive", Filename "Docs" + separator + "a.txt";
        // Substring(4) keeps separator + "a.txt", giving "Archive" + separator + "a.txt".
        string newFilename = Utilities.RemoveLastSlash(newName) + file.Filename.Substring(Name.Length);
        file.Filename = newFilename;
        file.ShortFilename = Utilities.GetShortFilename(file.GetFullPathName());
        file.LocalFilename = newFilename;
        // Paths longer than 252 characters still save but get a warning.
        if(file.GetFullPathName().Length > 252) {
          file.CreateFilenameTooLongWarning();
        }
        file.Save();
      }

      string oldName = Name;

      // Runs before Name changes, because RenameChildren cuts the old prefix using Name.Length.
      RenameChildren(newName);

      Name = newName;
      // Recomputed after Name changes since it derives from FullPath.
      ShortPath = Utilities.GetShortFilename(FullPath());

      _fileManager.UpdateFolderIndex(this);
      Save();
    }

    /// <summary>
    /// Folders found on disk but absent from the FileManager index are skipped. FileManager is
    /// notified before the base record is deleted, and the result is true whatever RealDelete did.
    /// </summary>
    public override bool Delete() {
      List<string> folders = new List<string>();
      folders.Add(FullPath());
      Utilities.GetFoldersUnderFolder(ref folders, FullPath());
      Logger.DebugOutput("Deleting " + folders.Count + " folder(s)");
      folders.Reverse(); // delete deepest folders first
      foreach(string folder in folders) {
        Folder folderToDelete = _fileManager.GetFolder(folder);
        if(folderToDelete != null) {
          Logger.DebugOutput("Deleting folder: " + folder);
          folderToDelete.RealDelete();
        }
      }

      _fileManager.OnFolderDeleted(this, true);

      base.Delete();
      return true;
    }

    public override bool Save() {
      bool retVal = base.Save();
      // Runs after the base save and does not affect the returned result.
      System.IO.Directory.CreateDirectory(FullPath() + Utilities.DirectorySeparator);
      return retVal;
    }
    #endregion

    #region Operations

    void GetSharedFiles(out List<string> sharedFiles) {
      sharedFiles = new List<string>();
      string folderName = Name + Utilities.DirectorySeparator;
      int folderNameLength = folderName.Length;
      // Returns full paths of this team's files under the folder, built from the team's share path
      // plus the stored filename.
      string sqlString = "Select T.SharePath || Filename as Value From File F Join Team T On T.UniqueId = F.TeamUniqueId " + "Where F.TeamUniqueId = " + TeamUniqueId + " And Substr(F.Filename, 1, " + folderNameLength + ") = '" + Utilities.SqlFix(folderName) + "'";
      Query fileQuery = new Query(null);
      IEnumerable<ItemString> foundFiles = fileQuery.GetList<ItemString>(sqlString);
      foreach(ItemString item in foundFiles) {
        sharedFiles.Add(item.Value);
      }
    }

    void RenameChildren(string newName) {
      List<Folder> folders;
      _fileManager.GetChildFolders(out folders, this);
      Logger.DebugOutput("Renaming " + folders.Count + " folders");
      foreach(Folder aFolder in folders) {
        // Replaces the old name prefix of each child; Name still holds the old name here.
        aFolder.Name = Utilities.RemoveLastSlash(newName) + aFolder.Name.Substring(Name.Length);
        aFolder.ShortPath = Utilities.GetShortFilename(aFolder.FullPath());
        _fileManager.UpdateFolderIndex(aFolder);
        aFolder.Save();
      }
    }

    private bool RealDelete() {
      List<string> sharedFiles;
      GetSharedFiles(out sharedFiles);
      // A folder that cannot be removed is recorded as a locked-folder problem row.
      if(!IOFile.DeleteFolder(FullPath(), sharedFiles)) {
        // We couldn't delete the folder
        ProblemFile rowToAdd = new ProblemFile(_eventManager, _fileManager);
        rowToAdd.InsertDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        rowToAdd.Problem = ProblemOperation.DeleteFolderLocked;
        rowToAdd.LocalFolder = FullPath();
        rowToAdd.TeamUniqueId = TeamUniqueId;
        rowToAdd.Save();
      }

      return true;
    }
    #endregion

    private FileManager _fileManager;
    private EventManager _eventManager;
  } // Folder
} // WELVAVIA.X
