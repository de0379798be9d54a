using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace WELVAVIA.X {
  /// <summary>
  /// Wraps one FileStream at a time; a new Create closes any stream already open, and the finalizer
  /// disposes one left open.
  /// </summary>
  public class IOFile {
    //only used to track filename for exception handling
    private string _fileName;
    private FileStream _file;
    private byte[] _checkSum = new byte[16];

    public IOFile() {
      _file = null;
    }

    ~IOFile() {
      //make sure we close in case user forgets to do so
      if(IsOpen())
        _file.Dispose();
    }

    //return false if already exists
    public virtual bool Create(string fileName, System.IO.FileAccess desiredAccess, System.IO.FileShare shareMode, object securityAttributes,
                       System.IO.FileMode creationDisposition, System.IO.FileAttributes fileAttributes, IOFile templateFile = null, bool throwError = true) {
      try {
        if(IsOpen()) {
          _file.Dispose();
          _file = null;
        }
        // Only FileMode.Create makes the parent folder; other modes need the folder to exist
        // already.
        if (creationDisposition == FileMode.Create) {
          //make sure the folder exists if this is a create
          var fldr = Path.GetDirectoryName(fileName);
          if (!string.IsNullOrEmpty(fldr) && !Directory.Exists(fldr)) {
            Directory.CreateDirectory(fldr);
          }
        }
        _file = new System.IO.FileStream(fileName, creationDisposition, desiredAccess, shareMode);
        _fileName = fileName;

        // Attributes are set only when writing, because a read-only open may not be allowed to
        // change them.
        if(desiredAccess != FileAccess.Read)
          System.IO.File.SetAttributes(fileName, fileAttributes);
      }
      catch(System.Exception e) {
        Logger.Add("Error creating or opening file '" + fileName + "'. " + e.Message);
        _file = null;
        if(throwError)
          throw new CError("IOFile.Create() " + fileName + ". " + e.Message, -1);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Returns false with bytesRead 0 when nothing is open or the read throws; true with 0 bytes
    /// means end of file.
    /// </summary>
    public virtual bool Read(byte[] buffer, int bytesToRead, ref int bytesRead, int offset = 0) {
      try {
        if(_file == null) {
          bytesRead = 0;
          return false;
        }
        bytesRead = _file.Read(buffer, offset, bytesToRead);
        return true;
      } 
      catch {
        bytesRead = 0;
        return false;
      }
    }

    /// <summary>
    /// Any write error is swallowed and reported only as 0 bytes written; a full write returns
    /// bytesToWrite.
    /// </summary>
    public virtual long Write(byte[] buffer, int bytesToWrite, ref int bytesWritten) {
      try {
        _file.Write(buffer, 0, bytesToWrite);
        bytesWritten = bytesToWrite;
      }
      catch {
        bytesWritten = 0;
      }
      return bytesWritten;
    }

    public long SetPosition(long distance, System.IO.SeekOrigin seekOrigin) {
      return _file.Seek(distance, seekOrigin);
    }

    public long GetPosition() {
      return _file.Position;
    }

    public void Close() {
      if(IsOpen()) {
        _file.Dispose();
        _file = null;
      }
    }

    public long GetSize() {
      return _file.Length;
    }

    public bool IsOpen() {
      return _file != null;
    }
    public string Filename() {
      return _fileName;
    }

    /// <summary>
    /// The parsed time is used as UTC as it stands, so a string without a zone is taken to be UTC
    /// already.
    /// </summary>
    public void SetTime(string time) {
      DateTime t = DateTime.Parse(time);
      System.IO.File.SetLastWriteTimeUtc(_file.Name, t);
    }

    /* static */
    public static void SetReadOnly(string fileName, bool readOnlyState) {
      Utilities.SetReadOnly(fileName, readOnlyState);
    }

    public static long GetSize(string fileName) {
      return Utilities.GetSizeOfFile(fileName);
    }

    /// <summary>
    /// Read-only flags are cleared on both names first so the delete and move below do not fail;
    /// only the source's flag is put back on the new name.
    /// </summary>
    public static bool Rename(string currentName, string newName, int flags = 0, bool throwError = false) {
      //if target file is readonly, unreadonly it
      bool wasReadOnly = false;
      if (System.IO.File.Exists(currentName)) {
        wasReadOnly = Utilities.IsReadOnly(currentName);
      }
      if (wasReadOnly) {
        Utilities.SetReadOnly(currentName, false);
      }
      //work surrounding the hack with /7e folders
      var newnameStd = Utilities.RemoveLastSlash(newName);
      var newNameWasReadOnly = false;
      if (System.IO.File.Exists(newnameStd)) {
        newNameWasReadOnly = Utilities.IsReadOnly(newnameStd);
      }
      if (newNameWasReadOnly) {
        Utilities.SetReadOnly(newnameStd, false);
      }
      //create dirs to newname
      var dir = Path.GetDirectoryName(newnameStd);
      if (!Directory.Exists(dir)) {
        Directory.CreateDirectory(dir);
      }
      //if new name exists, delete it
      if (Exists(newnameStd)) {
        System.IO.File.Delete(newnameStd);
      }
      System.IO.File.Move(currentName, newnameStd);
      Utilities.SHChangeNotify(WinAPI.HChangeNotifyEventID.SHCNE_RENAMEITEM, WinAPI.HChangeNotifyFlags.SHCNF_PATHW, currentName, newnameStd);
      //if it was readonly, reset to readonly
      if (wasReadOnly) {
        Utilities.SetReadOnly(newnameStd, true);
      }
      return true;
    }

    /// <summary>
    /// Returns true only when the folder is absent, or it holds no more files than sharedFiles and
    /// every empty folder under it could be removed. Only .syn files and files listed in
    /// sharedFiles are deleted, and they go to the recycle bin.
    /// </summary>
    public static bool DeleteFolder(string path, List<string> sharedFiles) {
      if (!Directory.Exists(path)) {
        return true;
      }

      //we have a folder, get the contained files
      string folderPath = path;
      folderPath = Utilities.RemoveLastSlash(folderPath);
      folderPath += Utilities.DirectorySeparator;
      var files = new List<string>();
      Utilities.GetFilenamesUnderFolder(ref files, folderPath, true, true);

      //and subfolders too
      var folders = new List<string>();
      Utilities.GetFoldersUnderFolder(ref folders, folderPath);
      folders.Add(folderPath);

      var otherFilesRemain = false;
      var folderNotDeleted = false;

      //check if we need to delete this folder... we don't need to if all we have is .syn stuff, or otherfiles shared among computers
      if (files.Count > sharedFiles.Count) {
        otherFilesRemain = true;
      }

      //find out what our '.syn' files are and delete them
      var synFiles = new List<string>();
      foreach(var file in files) {
        if (file.EndsWith(".syn")) {
          synFiles.Add(file);
        }
      }
      // Intersect matches paths exactly, so sharedFiles must use the same full path form that
      // GetFilenamesUnderFolder returns.
      var intersect = files.Intersect(sharedFiles);
      synFiles.AddRange(intersect);

      foreach (var fn in synFiles) {
        Delete(fn, false);
      }

      //then all the directories that were empty
      //sort strings by length descending, we have to delete the inner most directory first
      folders.Sort((string elem1, string elem2) =>
      {
        return elem1.Length >= elem2.Length ? elem1.Length == elem2.Length ? 0 : -1 : 1;
      });

      foreach (var fldr in folders) {
        if (Directory.Exists(fldr) && Utilities.IsFolderEmpty(fldr)) {
          if (!Delete(fldr, false, true)) {
            //only say failed if it actually exists
            folderNotDeleted = true;
          }
        }
      }

      return (!folderNotDeleted && !otherFilesRemain);
    }

    /// <summary>
    /// Clears attributes on the whole tree, including files, so Directory.Delete is not blocked by
    /// read-only entries.
    /// </summary>
    static void SetAttributesNormal(DirectoryInfo dir) {
      if (dir == null || !Directory.Exists(dir.FullName)) {
        return;
      }

      dir.Attributes = System.IO.FileAttributes.Normal;
      foreach (var d in dir.GetDirectories()) {
        SetAttributesNormal(d);
      }
      foreach (var f in dir.GetFiles()) {
        f.Attributes = System.IO.FileAttributes.Normal;
      }
    }

	  // File deletion - returns false on failure both file and folders
	  public static bool Delete(string path, bool permanently = false, bool isFolder = false) {
	    try {
        if (isFolder && Directory.Exists(path)) {
          //we have a folder, get the contained files
          string folderPath = path;
          folderPath = Utilities.RemoveLastSlash(folderPath);
          folderPath += Utilities.DirectorySeparator;
          var files = new List<string>();
          Utilities.GetFilenamesUnderFolder(ref files, folderPath, true, true);

          //and subfolders too
          var folders = new List<string>();
          Utilities.GetFoldersUnderFolder(ref folders, folderPath);
          folders.Add(folderPath);

          //delete all files
          var noDelete = false;
          // Every file is attempted even after one fails; a failure leaves its folder non-empty,
          // and that folder is then skipped below.
          foreach (var file in files) {
            if (!Delete(file, permanently, false)) {
              noDelete = true;
            }
          }

          //then all the directories that were empty
          //sort strings by length descending, we have to delete the inner most directory first
          folders.Sort((string elem1, string elem2) =>
          {
            return elem1.Length >= elem2.Length ? elem1.Length == elem2.Length ? 0 : -1 : 1;
          });

          foreach (var folder in folders) {
            if (Directory.Exists(folder)) {
              if (Utilities.IsFolderEmpty(folder)) {
                if (!permanently) {
                  if (!Utilities.MoveToRecycleBin(folder)) {
                    noDelete = true;
                  }
                }
                else {
                  try {
                    SetAttributesNormal(new DirectoryInfo(folder));
                    Directory.Delete(folder);
                  }
                  catch (System.Exception e) {
                    Logger.Add("Unable to delete folder " + folder + " : " + e.Message);
                    noDelete = true;
                  }
                }
              }
              else {
                Logger.DebugOutput("Unable to delete, folder not empty: " + folder);
              }
            }
          }

          return !noDelete;
        }
        else if (System.IO.File.Exists(path)){
          if (!permanently) {
            if (!Utilities.MoveToRecycleBin(path)) {
              return false;
            }
          }
          else {
            // The read-only flag is cleared through Utilities before File.SetAttributes, because
            // on the Mac the attribute change alone did not make the file deletable.
            if (Utilities.IsReadOnly(path)) {
              Utilities.SetReadOnly(path, false); //hack for a mac permission issue
            }
            try {
              System.IO.File.SetAttributes(path, System.IO.FileAttributes.Normal);
              System.IO.File.Delete(path);
            }
            catch {
              return false;
            }
          } 
        }
        return true;
      }
      catch(System.Exception e) {
        Logger.Add("Error deleting file or folder. " + e.Message);
        return false;
      }
    }

    //can copy files or folders, caller is responsible for correctness
    public static bool Copy(string source, string dest, bool move, bool showUI = false, bool isFolder = false) {
      try {
        if (!isFolder) {
          if (move) {
            System.IO.File.Move(source, dest);
          }
          else {
            System.IO.File.Copy(source, dest);
          }
        }
        else {
          if (move) {
            Directory.Move(source, dest);
          }
          else {
            CopyDir.Copy(source, dest);
          }
        }

      }
      catch(System.Exception e) {
        Logger.Add("Error copying(moving file/folder: " + e.Message);
        return false;
      }
      return true;
    }

    // Returns true/false if the file exists
    public static bool Exists(string path) {
      return System.IO.File.Exists(path);
    }

    /// <summary>
    /// Only the file branch creates the destination's parent folder; a folder move needs the parent
    /// to exist already.
    /// </summary>
    public static bool Move(string source, string dest, bool isFolder = false) {
      try {
        if (!isFolder) {
          var dest_dir = Path.GetDirectoryName(dest);
          if (!Directory.Exists(dest_dir)) {
            Directory.CreateDirectory(dest_dir);
          }
          System.IO.File.Move(source, dest);
          //change notify on windows
          Utilities.SHChangeNotify(WinAPI.HChangeNotifyEventID.SHCNE_RENAMEITEM, WinAPI.HChangeNotifyFlags.SHCNF_PATHW, source, dest);
        } 
        else {
          Directory.Move(source, dest);
          //change notify on windows
          Utilities.SHChangeNotify(WinAPI.HChangeNotifyEventID.SHCNE_RENAMEFOLDER, WinAPI.HChangeNotifyFlags.SHCNF_PATHW, source, dest);
        }
      }
      catch {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Files are moved one at a time instead of moving the folder. failedFiles gets (source,
    /// target) for each conflict or failed copy, and (source, "") for each file copied but not
    /// moved, or too large to copy. Returns true only when that list is empty.
    /// </summary>
    public static bool MoveFolder(string oldName, string newName, out List<Tuple<string, string>> failedFiles) {
      failedFiles = new List<Tuple<string, string>>();
      //need to move each file in this dir over one at a time so we don't cram everything into the '/7e/7e' etc path. which crashes windows!
      var old_name_dir = Utilities.RemoveLastSlash(oldName) + Utilities.DirectorySeparator;
      var new_name_dir = Utilities.RemoveLastSlash(newName) + Utilities.DirectorySeparator;
      //get files in folder into a list

      if (old_name_dir.ToLower() == new_name_dir.ToLower()) {
        Logger.Add("IOFile.MoveFolder - tried to move folder to itself, not moving: '" + old_name_dir + "' to '" + new_name_dir + "'");
        return true;
      }
      var filesInFolder = new List<string>();
      Utilities.GetFilenamesUnderFolder(ref filesInFolder, old_name_dir, true, true);
      var foldersInFolder = new List<string>();
      Utilities.GetFoldersUnderFolder(ref foldersInFolder, old_name_dir);
      foldersInFolder.Add(old_name_dir);
      foreach (string name in filesInFolder) {
        // Keeps the relative path. For example, old "/a/", new "/b/" and file "/a/x/y.txt" give
        // "/b/x/y.txt".
        var newname = new_name_dir + name.Substring(old_name_dir.Length);
        //if target file exists, skip to next file
        if (Exists(newname)) {
          //check meta data, if it matches local, pretend we did move it
          if (Utilities.GetModifiedDate(newname) != Utilities.GetModifiedDate(name)) {
            //metadata doesn't match, so it's failed
            failedFiles.Add(new Tuple<string, string>(name, newname));
            continue;
          }
          if (Utilities.GetSizeOfFile(newname) != Utilities.GetSizeOfFile(name)) {
            //metadata doesn't match, so it's failed
            failedFiles.Add(new Tuple<string, string>(name, newname));
            continue;
          }
          continue;
        }

        //actually do the move
        if (!Directory.Exists(new_name_dir)) {
          Directory.CreateDirectory(new_name_dir);
        }

        if (!Move(name, newname)) {
          //try copy, destination may be mapped drive to linux!
          var size = Utilities.GetSizeOfFile(name);
          var needToCopy = false;
          // The copy fallback is limited to files under 5 MB, that is 5,242,880 bytes. A
          // successful copy still leaves the source behind, so it is recorded with an empty
          // target.
          if (size < 5 * 1024 * 1024/*we wont do the copy at anymore than 5MB*/) { //Sometimes the move reports failure but the file still has to go over
            if (!Copy(name, newname, false)) {
              failedFiles.Add(new Tuple<string, string>(name, newname));
            }
            else {
              //change notify on windows
              Utilities.SHChangeNotify(WinAPI.HChangeNotifyEventID.SHCNE_CREATE, WinAPI.HChangeNotifyFlags.SHCNF_PATHW, newname, null);
              needToCopy = true;
            }
          }
          else {
            needToCopy = true;
          }
          if (needToCopy) {
            failedFiles.Add(new Tuple<string, string>(name, ""));
          }
        }
        else {
          //change notify on windows
          Utilities.SHChangeNotify(WinAPI.HChangeNotifyEventID.SHCNE_RENAMEITEM, WinAPI.HChangeNotifyFlags.SHCNF_PATHW, name, newname);
        }
      }

      //delete all the folders too
      //file delete doesn't delete empty directories like the one we renamed in, so do it now!
      foreach (var folder in foldersInFolder) {
        var doDelete = true;
        foreach (var sf in failedFiles) {
          if (sf.Item1.StartsWith(folder, StringComparison.Ordinal)) {
            doDelete = false;
            break;
          }
        }
        if (doDelete) {
          Delete(folder, true, true);
        }
      }
      return failedFiles.Count == 0;
    }

	  /// <summary>
	  /// Returns the MD5 object after hashing; the hash is read from its Hash property. A missing
	  /// or unreadable file throws instead of returning false.
	  /// </summary>
	  public static bool GetMd5CheckSum(string fileName, out MD5 checkSum) {
      checkSum = System.Security.Cryptography.MD5.Create();
      using(FileStream fstream = System.IO.File.OpenRead(fileName)) {
        checkSum.ComputeHash(fstream);
        return true;
      }
    }

    public static string GetMd5CheckSumOverlapped(string fileName, bool ignoreExcelLog = true) {
      return Utilities.GetMd5CheckSum(fileName);
    }

    //Returns true if the file is locked for read access
    public static bool IsFileLocked(string filename) {
      try {
        if (!Exists(filename)) {
          return false;
        }
        using (new System.IO.FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
        }
      }
      catch(System.UnauthorizedAccessException) {
        return true;
      }
      catch(System.Security.SecurityException) {
        return true;
      }
      catch {
        //for all exceptions
        return true;
      }
      return false;
    }

    //Returns true if the file is locked for read and write access, stronger lock than read
    public static bool IsFileLockedForReadAndWrite(string filename) {
      try {
        if (!Exists(filename)) {
          return false;
        }
        using (new System.IO.FileStream(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete)) {
        }
      }
      catch(System.UnauthorizedAccessException) {
        return true;
      }
      catch (System.Security.SecurityException)
      {
        return true;
      }
      catch
      {
        //for all exceptions
        return true;
      }
      return false;
    }

    public static bool IsFileReadable(string filename) {
      try {
        if(!System.IO.File.Exists(filename)) {
          return false;
        }

        // Sharing ReadWrite and Delete lets the open succeed while another process writes to the
        // file, so only a lock that blocks reading makes this false.
        using(new System.IO.FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete /*if someone else has a write lock, that's ok*/)) {
          return true;
        }
      }
      catch {
      }
      return false;
    }

    public static string GetExtension(string path) {
      return Path.GetExtension(path);
    }

    public static string GetFolder(string path) {
      // Always adds a separator, so a path with no folder part still ends in one.
      return Path.GetDirectoryName(path) + Utilities.DirectorySeparator;
    }

    public static string GetNameOnly(string path) {
      return Path.GetFileName(path);
    }
  };
}
