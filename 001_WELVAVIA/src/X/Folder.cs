/*
 * Keeps a team share's folder in step across disk, database records and the file manager's index.
 * Rename moves the real directory, records unmovable files as ProblemFiles, then renames the
 * matching File and child Folder records within one database transaction, opened only if none is
 * open. Delete removes this folder and those under it from disk, recording a ProblemFile for each
 * failure; Save stores the record and creates the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WELVAVIA.X
{
    public class Folder : FolderEntity
    {
        private FileManager _fileManager;
        private EventManager _eventManager;

        public Folder(EventManager eventManager, FileManager fileManager)
        {
            _eventManager = eventManager;
            _fileManager = fileManager;
        }

        ~Folder()
        {
        }

        public ulong GetUniqueId()
        {
            return UniqueId;
        }

        public string GetFullPathNameLowerCase()
        {
            return FullPath().ToLower();
        }

        public string GetFullShortPathNameLowerCase()
        {
            // Falls back to the lower-cased full path when no short path has been computed.
            if (ShortPath == null)
            {
                return GetFullPathNameLowerCase();
            }
            return ShortPath.ToLower();
        }

        public void Rename(string newName)
        {
            // Names that differ only in case count as the same, so renaming "Docs" to "docs"
            // changes nothing on disk or in the database.
            if (String.Compare(Name, newName, true) == 0)
            {
                return;
            }

            // When the directory is not on disk, only the database records and the index are
            // renamed below.
            if (Directory.Exists(FullPath()))
            {
                // Rename the real folder
                newName = Utilities.RemoveLastSlash(newName);

                List<Tuple<string, string>> failedFiles;
                // The target is SharePath plus newName. For each failed pair, Item1 is looked up
                // as the file's local name and Item2 becomes the problem record's Filename.
                if (IOFile.MoveFolder(FullPath(), SharePath + newName, out failedFiles) == false)
                {
                    // MoveFolder will fail if there are any locked files, only move them later
                    foreach (Tuple<string, string> failedFile in failedFiles)
                    {
                        File failedMovedFile;

                        ulong fileUniqueId = 0;
                        if (_fileManager.GetFile(out failedMovedFile, failedFile.Item1, false) == true)
                        {
                            fileUniqueId = failedMovedFile.UniqueId;
                        }
                        // A problem record is written only when the target path is at most 260
                        // characters, the classic Windows path limit.
                        if (failedFile.Item2.Length <= 260)
                        {
                            ProblemFile pf = new ProblemFile(_eventManager, _fileManager);
                            pf.LocalFilename = failedFile.Item1;
                            pf.LocalFolder = FullPath();
                            pf.FileUniqueId = fileUniqueId;
                            pf.TeamUniqueId = TeamUniqueId;
                            pf.InsertDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            pf.Filename = failedFile.Item2;
                            pf.Problem = ProblemOperation.MoveFileLocked;
                            pf.Save();
                        }

                        // A tracked file with a known target is flagged with a sync error and
                        // saved before the transaction below begins.
                        if (String.IsNullOrEmpty(failedFile.Item2) == false && failedMovedFile != null)
                        {
                            failedMovedFile.OnSyncError();
                            failedMovedFile.Save(0);    //Not transactional
                        }
                    }
                }
            }

            // Select all File based on this folder
            string sql = "Select UniqueId as Value From File Where Substr(Filename, 1, " + (Name.Length + 1).ToString() + ") = '" + Utilities.SqlFix(Name + Utilities.DirectorySeparator) + "' And TeamUniqueId = " + TeamUniqueId.ToString();
            Query query = new Query(null);
            IEnumerable<ItemID> nameList = query.GetListID(sql);
            List<File> files;
            List<ulong> listFileUUIDs = new List<ulong>();
            foreach (ItemID itemId in nameList)
            {
                listFileUUIDs.Add((ulong)itemId.Value);
            }
            _fileManager.GetFiles(out files, listFileUUIDs);

            bool inTransaction = false;
            try
            {
                // A transaction is started only when none is open, so an outer transaction is
                // joined and left for its owner to commit or roll back.
                if (Database.Connection.IsInTransaction == false)
                {
                    Database.Connection.BeginTransaction();
                    inTransaction = true;
                }

                // Rename the Files
                foreach (File nextFile in files)
                {
                    // Swaps the old Name prefix for the new name: with Name "a" and newName "b",
                    // Filename "a" + sep + "x.txt" becomes "b" + sep + "x.txt".
                    String newFilename = Utilities.RemoveLastSlash(newName) + nextFile.Filename.Substring(Name.Length);
                    nextFile.Filename = newFilename;
                    nextFile.ShortFilename = Utilities.GetShortFilename(nextFile.GetFullPathName());
                    nextFile.LocalFilename = newFilename;
                    // Paths longer than 260 - 8 = 252 characters get a too-long warning, yet the
                    // file is still saved.
                    if (nextFile.GetFullPathName().Length > 260 - 8)
                    {
                        nextFile.CreateFilenameTooLongWarning();
                    }

                    nextFile.Save(0);   //Not transactional
                }

                // Rename the Folders
                RenameChildren(newName);
                // Name changes only after the children are renamed, because RenameChildren cuts
                // each child's old prefix using the current Name's length.
                Name = newName;

                ShortPath = Utilities.GetShortFilename(FullPath());
                _fileManager.UpdateFolderIndex(this);

                // Save also creates the directory under the new path if it is missing on disk.
                Save();

                if (inTransaction == true)
                {
                    Database.Connection.Commit();
                }
            }
            catch (Exception)
            {
                // Rolls back only a transaction opened here, then rethrows; the directory move and
                // the non-transactional saves made before stay in place.
                if (inTransaction == true)
                {
                    Database.Connection.Rollback();
                }
                throw;
            }
        }
        
        /// <summary>
        /// This folder is added first and the list is then reversed, so it is deleted after the
        /// folders found under it.
        /// </summary>
        public override bool Delete()
        {
            List<String> folders = new List<String>();
            folders.Add(FullPath());
            Utilities.GetFoldersUnderFolder(ref folders, FullPath());
            Logger.DebugOutput("Deleting " + folders.Count.ToString() + " folder(s)");
            folders.Reverse();

            foreach (String folderPath in folders)
            {
                Folder folder = _fileManager.GetFolder(folderPath);
                if (folder != null)
                {
                    Logger.DebugOutput("Deleting folder: " + folderPath);
                    folder.RealDelete();
                }
            }

            // After the disk work, the file manager and the base class drop this folder; the
            // result is true even when some removals failed.
            _fileManager.OnFolderDeleted(this, true);
            base.Delete();
            
            return true;
        }

        public override bool Save()
        {
            // CreateDirectory does nothing for a directory that already exists, so saving an
            // existing folder leaves the disk as it is.
            bool isNewObject = base.Save();

            //Need to create it as there might be an empty folder on PC.
            System.IO.Directory.CreateDirectory(FullPath() + Utilities.DirectorySeparator);

            return isNewObject;
        }

        /// <summary>
        /// Joins the team's SharePath to each Filename whose prefix is Name plus the separator,
        /// giving full paths of the files in this folder and below.
        /// </summary>
        private void GetSharedFiles(out List<String> sharedFiles)
        {
            sharedFiles = new List<String>();

            String folderPath = Name + Utilities.DirectorySeparator;
            int start = folderPath.Length;

            String filePathsQuery = "Select T.SharePath || Filename as Value From File F Join Team T On T.UniqueId = F.TeamUniqueId Where F.TeamUniqueId = " + TeamUniqueId.ToString() + " And Substr(F.Filename, 1, " + start.ToString() + ") = '" + Utilities.SqlFix(folderPath) + "'";

            Query query = new Query(null);
            IEnumerable<ItemString> itemArray = query.GetList<ItemString>(filePathsQuery);
            foreach (ItemString item in itemArray)
            {
	            sharedFiles.Add(item.Value);
            }
        }

        private void RenameChildren(String newName)
        {
            List<Folder> folders;
            _fileManager.GetChildFolders(out folders, this);

            Logger.DebugOutput("Renaming " + folders.Count.ToString() + " folders");

            foreach (Folder folder in folders)
            {
                folder.Name = Utilities.RemoveLastSlash(newName) + folder.Name.Substring(Name.Length);
                folder.ShortPath = Utilities.GetShortFilename(folder.FullPath());

                _fileManager.UpdateFolderIndex(folder);
                folder.Save();
            }
        }

        /// <summary>
        /// Deletes the folder from disk, passing its tracked files; on failure a DeleteFolderLocked
        /// problem record names the folder. It returns true in every case.
        /// </summary>
        private bool RealDelete()
        {
            List<string> sharedFiles;
            GetSharedFiles(out sharedFiles);
            if (IOFile.DeleteFolder(FullPath(), sharedFiles) == false)
            {
                ProblemFile pf = new ProblemFile(_eventManager, _fileManager);
                pf.InsertDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                pf.Problem = ProblemOperation.DeleteFolderLocked;
                pf.LocalFolder = FullPath();
                pf.TeamUniqueId = TeamUniqueId;
                pf.Save();
            }
            return true;
        }
    }
}
