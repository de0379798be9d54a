/*
 * Keeps one shared file record in step with its server copy and with the file on disk. It compares
 * size, last-write time (within 2 seconds) and MD5 checksum to decide whether the local copy is
 * current. Server XML goes through ProcessServerData to the folder handlers or to
 * ProcessFileUpdate and ProcessFileDelete. ProcessFileUpdate may build a new record with
 * CreateNewSharedFile, then runs HandleRename and ProcessUpdate. Local changes go the other way:
 * HandleFileAdd, then HandlePreServerUpdate before an upload and HandlePostServerUpdate after it.
 * Save compares OrigFilename and OrigUnread with the current values to detect renames and unread
 * changes, raises FileSignals and queues GUI events through NotifyGuiFileSystem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using WELVAVIA.Models;

namespace WELVAVIA.X
{
    /// <summary>
    /// Two orderings exist: CompareTo orders by UniqueId, while the static Sort compares filenames
    /// ignoring case.
    /// </summary>
    public class File : FileEntity, IComparable
    {
        private EventManager _eventManager;
        private FileManager _fileManager;
        private WorkspaceManager _workspaceManager;
        /// <summary>
        /// ShareNewFile sets this field, but CreateNewSharedFile only fills TeamSharePath and
        /// TeamWatchFolder, so it can be null on server-created records. Many methods test it for
        /// null, and ProcessUpdate falls back to a team lookup by TeamUniqueId.
        /// </summary>
        public Team Team;
        /// <summary>
        /// Invoked without null checks for every status, unread, checkout, rename, add, update,
        /// store and delete notification, so the constructor must receive a non-null instance.
        /// </summary>
        private FileSignals _fileSignals;
        /// <summary>
        /// Together with _lastChecksum, counts how many times in a row ChecksumMismatch received
        /// the same checksum value.
        /// </summary>
        private int _checksumMismatchCount;
        private string _lastChecksum;
        /// <summary>
        /// Set by ProcessFileUpdate when a newly created record has no file on disk; cleared by
        /// OnSyncComplete.
        /// </summary>
        public bool NewlyAddedFileDoesNotExist;
        /// <summary>
        /// When true, ProcessFileDelete leaves the file on disk alone for one delete and then
        /// resets the flag.
        /// </summary>
        public bool RenameDestinationDontDelete;
        /// <summary>
        /// Only the collaborators are stored here; the inherited record fields are filled later by
        /// ShareNewFile, CreateNewSharedFile or the base class lookups.
        /// </summary>
        public File(EventManager eventManager, FileManager fileManager, WorkspaceManager workspaceManager, FileSignals fileSignals)
        {
            _eventManager = eventManager;
            _fileManager = fileManager;
            _workspaceManager = workspaceManager;
            _fileSignals = fileSignals;

            NewlyAddedFileDoesNotExist = false;
            RenameDestinationDontDelete = false;

            _checksumMismatchCount = 0;
        }

        ~File()
        {
        }

        public FileManager FileManager
        {
            get { return _fileManager; }
        }

        /// <summary>
        /// Checks the file at TeamSharePath plus LocalFilename against the server record. It
        /// returns false when the file is missing, when its last write time differs from
        /// ModifiedDate by more than 2 seconds (unless skipDateCheck), or when its length differs
        /// from FileSize. Example: disk 10:00:03 against server 10:00:00 is 3 seconds, so false
        /// even with equal sizes. No checksum is computed, unlike IsLocalFileLatest.
        /// </summary>
        public bool IsLatest(bool skipDateCheck = false)
        {
            string localTeamFullPathName = TeamSharePath + LocalFilename;
            if (!System.IO.File.Exists(localTeamFullPathName))
                return false;

            FileInfo localFileInfo = new FileInfo(localTeamFullPathName);

            DateTime timeOnDisk = localFileInfo.LastWriteTimeUtc;
            // ModifiedDate is parsed even when skipDateCheck is true, so an empty or malformed
            // server date makes DateTime.Parse throw before the size check.
            DateTime timeOnServer = DateTime.Parse(ModifiedDate);
            if (skipDateCheck == false && Utilities.DiffSeconds(timeOnDisk, timeOnServer) > 2)
                return false;

            if (localFileInfo.Length != FileSize)
                return false;

            return true;
        }

        /// <summary>
        /// Resets status at start: OnDemand and Paused files are left untouched, and any status
        /// other than InSync becomes SyncRequired. Even an InSync file is moved to SyncRequired
        /// when nothing exists at its full path.
        /// </summary>
        public void OnSyncuraStart()
        {
            if (SyncStatus == FileSyncStatus.OnDemand)
                return;

            if (SyncStatus == FileSyncStatus.Paused)
                return;

            if (SyncStatus != FileSyncStatus.InSync)
            {
                SyncStatus = FileSyncStatus.SyncRequired;
            }

            if (!IOFile.Exists(GetFullPathName()))
            {
                SyncStatus = FileSyncStatus.SyncRequired;
                // A zero LocalVersion differs from any nonzero Version, so IsSyncRequired returns
                // true and IsSetToSynced returns false for this file.
                LocalVersion = 0;
            }

            return;
        }

        /// <summary>
        /// A full path longer than 252 characters forces SyncError whatever was requested, so an
        /// InSync request for such a file never reaches OnSyncComplete. OnSyncComplete runs on
        /// every InSync request, even if the file was already InSync. FileSyncStatusChanged fires
        /// only when the stored value actually changes.
        /// </summary>
        public void SetSyncStatus(FileSyncStatus status, bool setUnreadIfInSync = true)
        {
            if (GetFullPathName().Length > 252)
                status = FileSyncStatus.SyncError;

            FileSyncStatus oldStatus = SyncStatus;
            SyncStatus = status;
            if (status == FileSyncStatus.InSync)
                OnSyncComplete(setUnreadIfInSync);

            if (oldStatus != status)
                _fileSignals.FileSyncStatusChanged.Invoke(this);
        }

        /// <summary>
        /// The order decides the result. Ignore rules win first. A local copy that matches by size
        /// and time (no MD5) gives InSync. Only then are online peers counted, so a missing file
        /// with zero peers reports NoOnlinePeers rather than SyncRequired.
        /// </summary>
        public FileSyncStatus DetermineSyncStatus()
        {
            if (_eventManager.IgnoredObjects.IsIgnored(GetFullPathName(), TeamUniqueId))
                return FileSyncStatus.Ignored;

            if (IsLocalFileLatest(false))
                return FileSyncStatus.InSync;

            if (_eventManager.WorkspaceManager.NumOnlinePeers(TeamUniqueId) == 0)
                return FileSyncStatus.NoOnlinePeers;

            return FileSyncStatus.SyncRequired;
        }

        /// <summary>
        /// Sends a CHECK_OUT_IN request that carries only the version and id with CheckOut true,
        /// and returns PerformSyncOperation's result.
        /// </summary>
        public Boolean CheckOut()
        {
            ServerUpdate checkOutIn = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.CHECK_OUT_IN, TeamUniqueId);
            checkOutIn.SetHTTPFileInfo(new HTTP_FILE_INFO { Version = Version, UniqueId = UniqueId, CheckOut = true });
            return checkOutIn.PerformSyncOperation();
        }

        /// <summary>
        /// The check-in request also carries the current ModifiedDate, CheckSum and FileSize, so
        /// whatever these fields hold at call time is what the server receives.
        /// </summary>
        public Boolean CheckIn()
        {
            ServerUpdate checkOutIn = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.CHECK_OUT_IN, TeamUniqueId);
            checkOutIn.SetHTTPFileInfo(new HTTP_FILE_INFO{ Version = Version, UniqueId = UniqueId, CheckOut = false, ModifiedDate = ModifiedDate, CheckSum = CheckSum, FileSize = FileSize });
            return checkOutIn.PerformSyncOperation();
        }

        /// <summary>
        /// True only in the state SetSynced produces while the status is InSync: local date,
        /// version and checksum each equal the server value. The string comparisons are exact, so
        /// checksums that differ only in letter case count as different.
        /// </summary>
        public Boolean IsSetToSynced()
        {           
            if (SyncStatus != FileSyncStatus.InSync)
                return false;

            if (LocalModifiedDate != ModifiedDate)
                return false;

            if (LocalVersion != Version)
                return false;

            if (LocalCheckSum != CheckSum)
                return false;

            return true;
        }

        /// <summary>
        /// Dispatches on the numeric Operation attribute; Int32.Parse throws when it is missing or
        /// not a number. Operations without a case are ignored.
        /// </summary>
        public void ProcessServerData(XmlElement element)
        {
            ServerUpdate.eInterface operation = (ServerUpdate.eInterface)Int32.Parse(element.GetAttribute("Operation"));
            switch (operation)
            {
                case ServerUpdate.eInterface.DELETE_FILE:
                    ProcessFileDelete(element);
                    break;
                case ServerUpdate.eInterface.ADD_FILE:
                case ServerUpdate.eInterface.UPDATE_FILE:
                    ProcessFileUpdate(element);
                    break;
                case ServerUpdate.eInterface.DELETE_FOLDER:
                    // The folder delete is saved as a long operation before folder.Delete runs and
                    // removed right after it, so a stop between the two leaves the pending delete
                    // recorded with the folder id and path.
                    Folder folder = _fileManager.GetFolder(UInt64.Parse(element.GetAttribute("UniqueId")));
                    if (folder != null)
                    {
                        LongOperation longOp = new LongOperation(LongOperationType.FolderDelete, folder.TeamUniqueId);
                        var parameters = new List<String>();
                        parameters.Add(folder.UniqueId.ToString());
                        parameters.Add(folder.FullPath());
                        longOp.SetParameters(parameters);
                        longOp.Save();

                        Logger.DebugOutput("Deleting folder: " + folder.FullPath() + " saved as long operation");
                        String folderName = folder.Name;
                        UInt64 folderUniqueId = folder.UniqueId;
                        UInt64 teamUniqueId = folder.TeamUniqueId;

                        folder.Delete();
                        longOp.Delete();

                        Logger.DebugOutput("Long operation for Deleting folder: " + folder.FullPath() + " removed");

                        ModifiedItem modItem = new ModifiedItem{
                            Action = FileNotifyAction.FILE_ACTION_REMOVED,
                            Name = folderName,
                            ActionTime = Utilities.UInt64UtcNow(),
                            UniqueId = folderUniqueId,
                            TeamUniqueId = teamUniqueId
                        };

                        // The GUI event is built from values captured before Delete ran.
                        NotifyGuiFileSystem(modItem);
                    }
                    break;
                case ServerUpdate.eInterface.ADD_FOLDER:
                    ProcessFolderAddOrRename(element);
                    break;
            }
        }

        /// <summary>
        /// OnDemand and Paused never need sync. A SyncError file is retried while SyncAttempts is
        /// at most 3, so attempts 0 to 3. After that it needs sync only if a local mirror differs
        /// from the server value. Example: SyncAttempts 4 with matching date, checksum and version
        /// returns false.
        /// </summary>
        public Boolean IsSyncRequired()
        {
            if (SyncStatus == FileSyncStatus.OnDemand)
                return false;

            if (SyncStatus == FileSyncStatus.Paused)
                return false;

            if ((SyncStatus == FileSyncStatus.SyncError) && (SyncAttempts <= 3))
                return true;

            if (LocalModifiedDate != ModifiedDate)
                return true;

            if (LocalCheckSum != CheckSum)
                return true;

            if (LocalVersion != Version)
                return true;

            return false;
        }

        /// <summary>
        /// Copies the server date, version and checksum into the local mirrors without touching
        /// SyncStatus or saving; callers handle both.
        /// </summary>
        public void SetSynced()
        {
            LocalModifiedDate = ModifiedDate;
            LocalVersion = Version;
            LocalCheckSum = CheckSum;
        }

        public void ActiveTransferStarted(ActiveTransferEvent transfer)
        {
            _fileManager.ActiveTransferStarted(transfer);
        }

        /// <summary>
        /// Fills a record for a file first seen locally. The team is found from the path, and
        /// Filename becomes the part after the team's share path. Example: share path C:\Share\ and
        /// C:\Share\a\b.txt give a\b.txt. The file starts InSync at version 1, owned by the local
        /// user, with an empty checksum that HandleFileAdd fills later. When no team matches, only
        /// an error is logged and the fields stay unset.
        /// </summary>
        public void ShareNewFile(String filename)
        {
            Team = _eventManager.WorkspaceManager.GetTeamFromPath(filename);
            if (Team != null)
            {
                TeamUniqueId = Team.UniqueId;
                TeamSharePath = Team.SharePath;
                TeamWatchFolder = Team.WatchFolder;
                Filename = filename.Substring(TeamSharePath.Length);
                
                if(TeamWatchFolder)
                    ShortFilename = Utilities.GetShortFilename(GetFullPathName());

                OrigFilename = Filename;

                LocalFilename = Filename;
                ModifiedDate = GetModifiedDateFromDisk();
                LocalModifiedDate = ModifiedDate;

                LocalVersion = 1;
                Version = 1;

                OwnerUser = GetSettings().Email;

                SourcePeerUniqueId = GetSettings().UserUniqueId;

                SyncType = 1;

                SyncStatus = FileSyncStatus.InSync;

                CreatorPeerUniqueId = _workspaceManager.LocalPeerUniqueId();

                CheckSum = "";

                Unread = false;

                OrigUnread = false;
            }
            else
            {
                Logger.Add("Error retrieving team for filename " + filename, true);
            }
        }

        /// <summary>
        /// The name comes from UniqueId padded to at least 10 digits. Example: id 42 gives
        /// \0000000042.snc in the checksum folder. Ids longer than 10 digits print in full.
        /// </summary>
        public String GetCheckSumName()
        {
            String checkSumName = String.Format("\\{0:D10}.snc", UniqueId);
            return GetSettings().CheckSumFilePath + checkSumName;
        }

        /// <summary>
        /// Same naming as GetCheckSumName in the same folder, with the .dif extension.
        /// </summary>
        public String GetDiffFileName()
        {
            String extension = String.Format("\\{0:D10}.dif", UniqueId);
            return GetSettings().CheckSumFilePath + extension;
        }

        public String GetFullPathNameLowerCase()
        {
            return GetFullPathName().ToLower();
        }

        /// <summary>
        /// Builds a key from the team id and the lowercased LocalFilename with '?' between them.
        /// Example: team 7 and Docs\A.txt give 7?docs\a.txt. The method below builds the same key
        /// from Filename.
        /// </summary>
        public String GetLocalFilenameAndTeamLowerCase()
        {
            return TeamUniqueId.ToString() + "?" + LocalFilename.ToLower();
        }

        public String GetFilenameAndTeamLowerCase()
        {
            return TeamUniqueId.ToString() + "?" + Filename.ToLower();
        }

        public String GetFullShortFilenameLowerCase()
        {
            return ShortFilename.ToLower();
        }

        public UInt64 GetUniqueId()
        {
            return UniqueId;
        }

        public UInt64 GetTeamUniqueId()
        {
            return TeamUniqueId;
        }

        /// <summary>
        /// GetFullPathName gives the path here, while GetLocalModifiedDateFromDisk reads
        /// TeamSharePath plus LocalFilename.
        /// </summary>
        public String GetModifiedDateFromDisk()
        {
            return GetModifiedDate(GetFullPathName());
        }

        public String GetLocalModifiedDateFromDisk()
        {
            return GetModifiedDate(TeamSharePath + LocalFilename);
        }

        private String GetModifiedDate(String filename)
        {
            return Utilities.GetModifiedDate(filename);
        }

        /// <summary>
        /// Finishes a successful sync. It clears problem entries and sets the file's last write
        /// time to ModifiedDate. It puts read-only protection back where needed, copies the server
        /// values into the local mirrors and resets the retry counter.
        /// </summary>
        public void OnSyncComplete(bool setUnread = true)
        {
            NewlyAddedFileDoesNotExist = false;

            ProblemFile.HandleFileSynced(UniqueId);
            ProblemFile.HandleFileAdded(GetFullPathName());

            // The current read-only attribute is remembered and cleared before the timestamp is
            // changed, so it can be set back below.
            bool readOnly = false;

            if (System.IO.File.Exists(GetFullPathName()))
                readOnly = Utilities.IsReadOnly(GetFullPathName());

            if (readOnly)
            {
                Utilities.SetReadOnly(GetFullPathName(), false);
            }

            String filenameDateInfo = GetLocalModifiedDateFromDisk();
            // The write time is changed only when the disk date string differs from ModifiedDate,
            // which lets IsLatest and IsLocalFileLatest see matching times afterwards.
            if (filenameDateInfo != ModifiedDate)
            {
                System.IO.File.SetLastWriteTimeUtc(GetFullPathName(), DateTime.Parse(ModifiedDate));
            }

            LocalModifiedDate = ModifiedDate;

            // Read-only is applied if it was set before, if the team is ReadOnly, or if the team
            // is ModifyOwn and the workspace manager says this file cannot be modified.
            if ((readOnly == true) || (Team != null && (Team.Rights == UserRights.ReadOnly || ((Team.Rights == UserRights.ModifyOwn) && (_workspaceManager.CanModify(this) == false)))))
            {
                Utilities.SetReadOnly(GetFullPathName(), true);
            }

            SetSynced();
            SyncAttempts = 0;

            // Unread is reported to the team and to FileUnreadChanged only when setUnread is true.
            // ProcessUpdate and ProcessFileUpdate pass false through SetSyncStatus, so their
            // InSync changes skip this.
            if (setUnread && Unread)
            {
                if (Team != null)
                    Team.FileIsUnread(UniqueId);
                _fileSignals.FileUnreadChanged.Invoke(this);
            }
        }

        /// <summary>
        /// Zeroing LocalVersion and counting the attempt feed the retry limit in IsSyncRequired.
        /// The status is set directly, so no FileSyncStatusChanged signal fires here.
        /// </summary>
        public void OnSyncError()
        {
            LocalVersion = 0;
            SyncStatus = FileSyncStatus.SyncError;
            SyncAttempts++;
        }

        /// <summary>
        /// Adds a name to the team's FolderChange IgnoreList before this code itself changes that
        /// name on disk. Without a filename, the relative Filename is used; a team id of zero means
        /// this file's team. Callers pass both relative names and full paths. If the team has no
        /// FolderChange, nothing is recorded.
        /// </summary>
        public void IgnoreNextChange(String filename = null, UInt64 teamUniqueId = 0)
        {
            if (teamUniqueId == 0)
                teamUniqueId = TeamUniqueId;

            FolderChange folderChange = _eventManager.GetFolderChange(teamUniqueId);
            if (folderChange == null)
                return;

            if (!String.IsNullOrEmpty(filename))
                folderChange.IgnoreList.Add(filename);
            else
                folderChange.IgnoreList.Add(Filename);
        }

        /// <summary>
        /// Instance forms of the static IsLocked and of the read-and-write lock test, both applied
        /// to the full path.
        /// </summary>
        public Boolean IsLocked()
        {
            return File.IsLocked(GetFullPathName());
        }

        public Boolean IsLockedForReadAndWrite()
        {
            return IOFile.IsFileLockedForReadAndWrite(GetFullPathName());
        }

        /// <summary>
        /// Decides whether the local file holds changes to push, and returns false when nothing
        /// exists at TeamSharePath plus Filename. Dates that fail to parse stay DateTime.MinValue.
        /// The first rule fires when the stored local date is more than 2 seconds after the server
        /// date. The second needs all of these: disk time after the local date, no checkout by
        /// anyone, a non-empty local date and IsSetToSynced.
        /// </summary>
        public Boolean IsUpdateRequired()
        {
            String filename = TeamSharePath + Filename;

            if (System.IO.File.Exists(filename) == false)
                return false;

            DateTime serverModDateAsUTCDateTime = DateTime.MinValue;
            DateTime.TryParse(ModifiedDate, out serverModDateAsUTCDateTime);

            DateTime localModDateAsUTCDateTime = DateTime.MinValue;
            DateTime.TryParse(LocalModifiedDate, out localModDateAsUTCDateTime);

            FileInfo fileInfo = new FileInfo(filename);
            ulong diffSecs = Utilities.DiffSeconds(fileInfo.LastWriteTimeUtc, serverModDateAsUTCDateTime);

            if ((localModDateAsUTCDateTime > serverModDateAsUTCDateTime) && (Utilities.DiffSeconds(localModDateAsUTCDateTime, serverModDateAsUTCDateTime) > 2))
                return true;

            if (fileInfo.LastWriteTimeUtc > localModDateAsUTCDateTime
                && CheckOutUserUniqueId != _eventManager.Settings.UserUniqueId
                && !String.IsNullOrEmpty(LocalModifiedDate)
                && this.IsSetToSynced()
                && CheckOutUserUniqueId == 0
                )
            {
                // Example: disk 10:00:05 against server 10:00:00 gives diffSecs 5, which is enough
                // on its own.
                if (diffSecs > 2)
                {
                    return true;
                }
                // A gap of 1 or 2 seconds counts only when the last source peer is the local user.
                if (diffSecs > 0 && SourcePeerUniqueId == _eventManager.Settings.UserUniqueId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A checkout by someone else makes the file read-only. A release (new id 0) clears
        /// read-only when the previous holder was not this user. Other transitions leave the
        /// attribute unchanged, including this user checking out or releasing their own checkout.
        /// </summary>
        public void SetReadOnlyAttribute(UInt64 oldCheckOutUniqueId, UInt64 newCheckOutUniqueId)
        {
            if (newCheckOutUniqueId != 0 && newCheckOutUniqueId != GetSettings().UserUniqueId)
            {
                Utilities.SetReadOnly(GetFullPathName(), true);
            }
            else if (newCheckOutUniqueId == 0 && oldCheckOutUniqueId != GetSettings().UserUniqueId)
            {
                Utilities.SetReadOnly(GetFullPathName(), false);
            }

            return;
        }

        public static Boolean IsLocked(String filename)
        {
            return IOFile.IsFileLocked(filename);
        }

        /// <summary>
        /// Asks the database whether any stored folder's full path, meaning share path plus folder
        /// name plus separator, starts with the given folder plus separator. Only a prefix of that
        /// length is compared. Example: with '\' as the separator, C:\S\A becomes C:\S\A\ (7
        /// characters) and matches a stored C:\S\A\B\. Limit 1 stops at the first match.
        /// </summary>
        public static Boolean IsFolderShared(String folder)
        {
            String folder2 = folder + Utilities.DirectorySeparator;
            String query = "Select F.UniqueId as Value From Folder F Join Team T On T.UniqueId = F.TeamUniqueId Where Substr(T.SharePath || F.Name ||'"
                            + Utilities.DirectorySeparator + "', 1, " + folder2.Length.ToString() +") = '"
                            + Utilities.SqlFix(folder2) + "' Limit 1";
            Query q = new Query();
            return q.GetListID(query).ToList().Count > 0;
        }

        /// <summary>
        /// Deletes the file's .syn and .stf.syn placeholders, clears problem and unread records and
        /// raises FileDeleted. Read-only is lifted first for ReadOnly and ModifyOwn teams, found by
        /// TeamUniqueId. The team network size shrinks and the database row is removed only when
        /// fromDb is true.
        /// </summary>
        public void Delete(Boolean fromDb = true)
        {
            Team team = _workspaceManager.GetTeam(TeamUniqueId);
            if (team != null)
            {
                if (team.Rights == UserRights.ReadOnly || team.Rights == UserRights.ModifyOwn)
                    Utilities.SetReadOnly(GetFullPathName(), false);
            }

            IOFile.Delete(GetFullPathName() + ".syn", true, false);
            IOFile.Delete(GetFullPathName() + ".stf.syn", true, false);
            ProblemFile.HandleFileDeleted(UniqueId);

            if (Team != null)
                Team.FileIsRead(UniqueId);

            _fileSignals.FileDeleted.Invoke(this);

            if (fromDb)
            {
                if (Team != null)
                    Team.UpdateNetworkSize(-FileSize);

                base.Delete();
            }
        }

        /// <summary>
        /// An Ignored file is re-evaluated first, and any other file that matches the ignore rules
        /// becomes Ignored. Then a rename against OrigFilename and an unread change against
        /// OrigUnread are handled, and new records are announced. The row is written last.
        /// </summary>
        public void Save(UInt64 newUniqueId = 0)
        {
            if (SyncStatus == FileSyncStatus.Ignored)
            {
                SetSyncStatus(DetermineSyncStatus());
            }
            else if (_eventManager.IgnoredObjects.IsIgnored(GetFullPathName(), TeamUniqueId))
            {
                SetSyncStatus(FileSyncStatus.Ignored);
            }

            if (Filename != OrigFilename)
            {
                // Raised here only when Unread is unchanged; if Unread also changed, the block
                // below raises it, so a rename raises FileUnreadChanged exactly once.
                if (Unread == OrigUnread)
                    _fileSignals.FileUnreadChanged.Invoke(this);

                if (!_new)
                    _fileSignals.FileRenamed.Invoke(this);

                // A SyncError file is passed to SetSyncStatus with SyncRequired when the new
                // share-relative path is over 252 characters, the old one at most 260, and the
                // local copy is not latest.
                if (SyncStatus == FileSyncStatus.SyncError && (TeamSharePath + Filename).Length > 252 && (TeamSharePath + OrigFilename).Length <= 260 && IsLatest() == false)
                    SetSyncStatus(FileSyncStatus.SyncRequired, true);

                _fileManager.UpdateFileIndex(this);
                // Committing the name after UpdateFileIndex means the next Save sees no rename.
                OrigFilename = Filename;
            }

            if (Unread != OrigUnread)
            {
                _fileSignals.FileUnreadChanged.Invoke(this);
                if (CheckOutUserUniqueId != 0)
                    _fileSignals.FileCheckOutChanged.Invoke(this);
                OrigUnread = Unread;
                if (Unread)
                {
                    // A newly unread file counts as unread for the team only once it is fully
                    // synced; otherwise OnSyncComplete counts it later.
                    if (IsSetToSynced() && Team != null)
                        Team.FileIsUnread(UniqueId);
                }
                else
                {
                    if (Team != null)
                        Team.FileIsRead(UniqueId);
                }
            }

            // Stored is always false while SaFEnabled is off, as in ProcessUpdate and
            // CreateNewSharedFile.
            if (!GetSettings().SaFEnabled)
                Stored = false;

            if (_new)
            {
                _fileSignals.FileAdded.Invoke(this);
                ModifiedItem modItem = new ModifiedItem{
                    Action = FileNotifyAction.FILE_ACTION_ADDED,
                    Name = Filename,
                    ActionTime = Utilities.UInt64UtcNow(),
                    UniqueId = UniqueId,
                    TeamUniqueId = TeamUniqueId
                };

                NotifyGuiFileSystem(modItem);
            }
           
            base.Save(newUniqueId);
        }

        public Settings GetSettings()
        {
            return _eventManager.Settings;
        }

        /// <summary>
        /// Returns the last path component and ignores a single trailing separator. Example, with
        /// '\' as the separator: a\b\c\ becomes a\b\c, which returns c. A name without any
        /// separator comes back unchanged.
        /// </summary>
        public static String GetNameOnly(String name)
        {
            String retval = name;
            int index = retval.LastIndexOf(Utilities.DirectorySeparator);
            if (index == retval.Length - 1)
                retval = retval.Substring(0, retval.Length - 1);

            index = retval.LastIndexOf(Utilities.DirectorySeparator);
            if (index != -1)
                retval = retval.Substring(index + 1);

            return retval;
        }

        /// <summary>
        /// Copies the file to a sibling named '&lt;name&gt; - &lt;suffix&gt;&lt;ext&gt;' and adds '
        /// 1', ' 2' and so on until the name is free. Example: r.txt with suffix X tries 'r -
        /// X.txt', then 'r - X 1.txt'. If a candidate already has the same disk date as this file,
        /// its path is returned without copying. With renameSyncFile the .syn placeholder is the
        /// source.
        /// </summary>
        public string AddSuffixToFilename(String suffix, Boolean renameSyncFile)
        {
            string fileinDir = Filename;
            string fileExt = Path.GetExtension(fileinDir);
            // Path.GetExtension returns an empty string for a name without an extension, so
            // dotIndex becomes the full length and the suffix goes at the end.
            int dotIndex = fileinDir.Length - fileExt.Length;
            string fileNew = fileinDir.Substring(0, dotIndex) + " - " + suffix + fileExt;
            int counter = 0;
            string dir = TeamSharePath;
            string localModifiedDateFromDisk = GetModifiedDateFromDisk();

            while (System.IO.File.Exists(dir + fileNew))
            {
                // someone is syncing a file into a backup, all we need to do is not sync
                if (localModifiedDateFromDisk == Utilities.GetModifiedDate(dir + fileNew))
                {
                    return dir + fileNew;
                }

                counter++;
                fileNew = fileinDir.Substring(0, dotIndex) + " - " + suffix + " " + counter.ToString() + fileExt;
            }

            fileNew = dir + fileNew; // entire path for destination file
            string sFromFullPath = dir + fileinDir; // source file
            if (renameSyncFile)
                sFromFullPath += ".syn";

            Logger.DebugOutput("Backing up file to " + fileNew);
            IOFile.Copy(sFromFullPath, fileNew, renameSyncFile, false, false);

            // After the copy, the local file's time is set back to LocalModifiedDate when one is
            // recorded; if the file cannot be opened this is skipped.
            if (!String.IsNullOrEmpty(LocalModifiedDate))
            {
                IOFile localFile = new IOFile();
                if (localFile.Create(GetFullPathName(), FileAccess.ReadWrite, FileShare.Read, null, FileMode.Open, FileAttributes.Normal, null, false))
                {
                    localFile.SetTime(LocalModifiedDate);
                    localFile.Close();
                }
            }

            return fileNew;
        }

        /// <summary>
        /// The size must match FileSize first. Without calcMd5, a write time within 2 seconds of
        /// ModifiedDate is enough. Otherwise, or when the times differ, the file's MD5 is compared
        /// with the lowercased CheckSum. Example: same size, 5 seconds apart and a matching MD5
        /// still returns true.
        /// </summary>
        public Boolean IsLocalFileLatest(Boolean calcMd5 = false)
        {
            String localFilename = TeamSharePath + LocalFilename;
            if (System.IO.File.Exists(localFilename) == false)
                return false;

            FileInfo fileInfo = new FileInfo(localFilename);
            if (fileInfo.Length != FileSize)
                return false;

            DateTime localModDateAsUTCDateTime = DateTime.Parse(ModifiedDate);
            if (!calcMd5 && Utilities.DiffSeconds(fileInfo.LastWriteTimeUtc, localModDateAsUTCDateTime) <= 2)
                return true;

            if (Utilities.GetMd5CheckSum(GetFullPathName()) == CheckSum.ToLower())
                return true;

            return false;
        }

        /// <summary>
        /// The same test as IsLocalFileLatest, applied to the .syn placeholder: size, then time
        /// within 2 seconds, then an exact-case MD5 comparison.
        /// </summary>
        public Boolean IsSynFileLatest()
        {
            String synFile = GetFullPathName() + ".syn";
            if (IOFile.Exists(synFile) == false)
                return false;

            FileInfo fileInfo = new FileInfo(synFile);
            if (fileInfo.Length != FileSize)
                return false;
            
            DateTime uploadedModDateAsUTCDateTime = DateTime.Parse(ModifiedDate);
            if (Utilities.DiffSeconds(fileInfo.LastWriteTimeUtc, uploadedModDateAsUTCDateTime) <= 2)
                return true;

            if (IOFile.GetMd5CheckSumOverlapped(synFile, true) == CheckSum)
                return true;

            return false;
        }

        /// <summary>
        /// Prepares a record for a locally created file and does not save it. It returns false if
        /// the file is missing, an add is already running, the path is ignored or not shared, or no
        /// checksum could be taken. The last case saves an AddFileLocked problem with FileUniqueId
        /// 0. On success it takes a temporary id and sets AddInProgress, so a second call returns
        /// false.
        /// </summary>
        public Boolean HandleFileAdd(String filename, Boolean dontTakeChecksum = false)
        {
            if (System.IO.File.Exists(filename) == false)
                return false;

            if (AddInProgress)
                return false;

            long size = IOFile.GetSize(filename);
            FileSize = size;

            ShareNewFile(filename);

            if (Team != null)
                Team.UpdateNetworkSize(FileSize);

            if (_eventManager.IgnoredObjects.IsIgnored(filename, TeamUniqueId))
                return false;

            if (_eventManager.IgnoredObjects.IsNotShared(filename, TeamUniqueId))
            {
                return false;
            }

            // With dontTakeChecksum, CheckSum keeps the empty value ShareNewFile set, and the
            // empty-checksum problem check below is skipped.
            if (!dontTakeChecksum)
                CheckSum = IOFile.GetMd5CheckSumOverlapped(GetFullPathName(), true).ToLower();

            if (String.IsNullOrEmpty(CheckSum) && !dontTakeChecksum)
            {
                ProblemFile problemFile = new ProblemFile(_eventManager, _fileManager);
                problemFile.LocalFilename = GetFullPathName();
                problemFile.FileUniqueId = 0;
                problemFile.TeamUniqueId = TeamUniqueId;
                problemFile.InsertDate = Utilities.DateToString(DateTime.Now);
                problemFile.Filename = GetFullPathName();
                problemFile.Problem = ProblemOperation.AddFileLocked;
                problemFile.Save();

                return false;
            }

            //if we fail add a wrong file to the server, the unique id we have now won't be the right one
            SetTempUniqueId();

            //don't save to DB here, want all entries to be submitted if this add fails

            AddInProgress = true;
            return true;
        }

        /// <summary>
        /// Precedence matters. A checkout by this user gives 1. Otherwise any status but InSync
        /// gives 3, a checkout by another user gives 2, and the rest gives 0. Example: a
        /// SyncRequired file checked out by someone else returns 3, not 2.
        /// </summary>
        public int IconStatus()
        {
            int status = -1;
            if (CheckOutUserUniqueId == GetSettings().UserUniqueId)
            {
                status = 1;
            }
            else if (SyncStatus != FileSyncStatus.InSync)
            {
                status = 3;
            }
            else if (CheckOutUserUniqueId != 0)
            {
                status = 2;
            }
            else
            {
                status = 0;
            }

            return status;
        }

        /// <summary>
        /// Runs after an upload with the server's new version. If the disk date still equals the
        /// LocalModifiedDate taken in HandlePreServerUpdate, the local date and checksum become the
        /// server values, the size is re-read, and the record is saved as InSync, returning true.
        /// If the file changed again, only LocalVersion moves, the record stays out of step and
        /// false is returned.
        /// </summary>
        public Boolean HandlePostServerUpdate(int version)
        {
            if (LocalModifiedDate == GetModifiedDateFromDisk())
            {
                Version = version;
                LocalVersion = Version;
                ModifiedDate = LocalModifiedDate;
                CheckSum = LocalCheckSum;
                // The status is assigned directly, so no FileSyncStatusChanged fires and
                // OnSyncComplete does not run.
                SyncStatus = FileSyncStatus.InSync;
                FileSize = Utilities.GetSizeOfFile(GetFullPathName());

                _fileSignals.FileUpdated.Invoke(this);

                Save();

                return true;
            }
            else
            {
                LocalVersion = version;
                Save();
                return false;
            }
        }

        /// <summary>
        /// In any team whose rights are not ReadOnly, copies the file to a sibling with the suffix
        /// '&lt;user&gt; (&lt;device&gt;)'s backup'.
        /// </summary>
        public void BackupDueToConflict()
        {
            if (Team.Rights != UserRights.ReadOnly)
                AddSuffixToFilename(GetSettings().UserName + " (" + GetSettings().DeviceName + ")'s backup", false);
        }

        /// <summary>
        /// Saves a FilenameTooLong problem and sets SyncError. The insert date is local time in
        /// yyyy-MM-dd HH:mm:ss, while other problem entries use Utilities.DateToString.
        /// </summary>
        public void CreateFilenameTooLongWarning()
        {
            ProblemFile problemFile = new ProblemFile(_eventManager, _fileManager);
            problemFile.LocalFilename = GetFullPathName();
            problemFile.FileUniqueId = UniqueId;
            problemFile.TeamUniqueId = TeamUniqueId;
            problemFile.InsertDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            problemFile.Filename = GetFullPathName();
            problemFile.Problem = ProblemOperation.FilenameTooLong;
            problemFile.Save();

            SetSyncStatus(FileSyncStatus.SyncError);
        }
        /// <summary>
        /// Runs before an upload. It refuses if someone else has the file checked out, an update is
        /// already running, or the file is missing. Next it stores the disk write time and
        /// lowercased MD5 in the local mirrors. It refuses when size and checksum match and the
        /// disk time is at most 2 seconds after ModifiedDate. On success it adjusts the team size,
        /// saves and sets UpdateInProgress, which blocks further calls.
        /// </summary>
        public bool HandlePreServerUpdate()
        {
            if (CheckOutUserUniqueId != 0 && CheckOutUserUniqueId != GetSettings().UserUniqueId)
            {
                Logger.Add("Not updating server for file " + Filename + ", file is checked out.", true);
                return false;
            }

            if (UpdateInProgress)
            {
                Logger.Add("Not updating server for file " + Filename + ", file update already in progress.", true);
                return false;
            }

            if (!IOFile.Exists(GetFullPathName()))
            {
                Logger.Add("Not updating server for file " + Filename + ", file attributes not available.", true);
                return false;
            }

            FileInfo fileInfo = new FileInfo(GetFullPathName());
            LocalModifiedDate = Utilities.DateToString(fileInfo.LastWriteTimeUtc);
            long localSize = fileInfo.Length;
            LocalCheckSum = IOFile.GetMd5CheckSumOverlapped(GetFullPathName(), true).ToLower();

            // The difference is signed, so a disk time earlier than ModifiedDate gives a negative
            // value that also passes the 2-second test. Example: local 10:00:05 against server
            // 10:00:00 gives 5, so even with equal size and checksum the upload goes ahead.
            long dateDifferenceSeconds = (long)(DateTime.Parse(LocalModifiedDate) - DateTime.Parse(ModifiedDate)).TotalSeconds;

            if (FileSize == localSize && LocalCheckSum == CheckSum && dateDifferenceSeconds <= 2)
            {
                Logger.Add("Not updating server for file " + Filename + ", file hasn't changed, checksum = " + LocalCheckSum, false);
                return false;
            }

            if (Filename != LocalFilename)
            {
                Logger.Add("In File.HandlePreServerUpdate, Filename != _localFilename: " + Filename + " != " + LocalFilename, true);
                Logger.DebugOutput("Setting _localFilename to Filename so if any peers try to sync from me we'll let them.");
                LocalFilename = Filename;
            }

            //Attempts to figure out when SPH (Search Protocol Host) has changed the eml
            if (IOFile.GetExtension(Filename) == "eml" && LocalCheckSum == CheckSum)
            {
                IOFile localFile = new IOFile();
                if (localFile.Create(GetFullPathName(), FileAccess.ReadWrite, FileShare.Read, null, FileMode.Open, FileAttributes.Normal, null, true))
                {
                    localFile.SetTime(LocalModifiedDate);
                    localFile.Close();
                    Logger.DebugOutput("Ignoring update for " + Filename + ", was probably changed by Search Protocol Host");
                }

                // An eml file with an unchanged checksum is never uploaded from here, whether or
                // not the file could be opened to reset its time.
                return false;
            }

            // The team grows or shrinks by the size change, for example 1,000 to 1,500 bytes adds
            // 500. FileSize itself stays unchanged until HandlePostServerUpdate re-reads it.
            if (Team != null)
                Team.UpdateNetworkSize(localSize - FileSize);
            Save();
            UpdateInProgress = true;

            return true;
        }

        /// <summary>
        /// A less-than predicate, not a three-way comparer: true only when elem1's name sorts
        /// before elem2's ignoring case, and false for equal names.
        /// </summary>
        public static Boolean Sort(File elem1, File elem2)
        {
            return String.Compare(elem1.Filename, elem2.Filename, StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Acts only when the file is present, not locked and has a recorded local date. A disk
        /// date more than 2 seconds after LocalModifiedDate that also differs from ModifiedDate
        /// triggers an MD5 check, and a checksum different from LocalCheckSum triggers the backup
        /// copy. Example: disk 10:00:10, recorded 10:00:00, server 09:59:00 and a new checksum make
        /// a backup.
        /// </summary>
        public void MakeBackupIfNeccessary()
        {
            String ld = GetModifiedDateFromDisk();
            DateTime d = DateTime.Parse(ld);

            if (!IsLockedForReadAndWrite() && // local file is ok
                (IOFile.Exists(GetFullPathName())) && // local file is there
                !String.IsNullOrEmpty(LocalModifiedDate)) // data.db record
            {
                if ((d - DateTime.Parse(LocalModifiedDate)).TotalSeconds > 2 && ld != ModifiedDate) // mod. date does not match data.db
                {
                    Logger.DebugOutput("Attempting to backup " + Filename + ", difference between date on disk and LocalModifiedDate is > 2 seconds.");
                    String lcs = IOFile.GetMd5CheckSumOverlapped(GetFullPathName(), true);
                    Logger.DebugOutput("Checksum on disk is " + lcs + ", checksum in data.db is " + LocalCheckSum);
                    if (lcs != LocalCheckSum)
                        BackupDueToConflict();
                    else
                        Logger.DebugOutput("Backup will not be made, checksums are the same");
                }
            }
        }

        /// <summary>
        /// Both this and OnIncorrectChecksum save a problem entry of their own kind and then call
        /// OnSyncError, so each counts toward the retry limit in IsSyncRequired.
        /// </summary>
        public void OnUpdateFileLocked()
        {
            ProblemFile problemFile = new ProblemFile(_eventManager, _fileManager);
            problemFile.LocalFilename = GetFullPathName();
            problemFile.FileUniqueId = UniqueId;
            problemFile.TeamUniqueId = TeamUniqueId;
            problemFile.InsertDate = Utilities.DateToString(DateTime.Now);
            problemFile.Filename = GetFullPathName();
            problemFile.Problem = ProblemOperation.UpdateFileLocked;
            problemFile.Save();
            OnSyncError();
        }

        public void OnIncorrectChecksum()
        {
            ProblemFile problemFile = new ProblemFile(_eventManager, _fileManager);
            problemFile.LocalFilename = GetFullPathName();
            problemFile.FileUniqueId = UniqueId;
            problemFile.TeamUniqueId = TeamUniqueId;
            problemFile.InsertDate = Utilities.DateToString(DateTime.Now);
            problemFile.Filename = GetFullPathName();
            problemFile.Problem = ProblemOperation.IncorrectChecksum;
            problemFile.Save();
            OnSyncError();
        }

        public void UpdateProgress(ulong bytesReceived)
        {
            //subclass will be interested
        }

        public Boolean GetChangedWhileOnline()
        {
            return ChangedWhileOnline;
        }

        public UInt64 GetSourcePeerUniqueId()
        {
            return SourcePeerUniqueId;
        }

        public Boolean GetMultiProxy()
        {
            return MultiProxy;
        }

        public UInt64 GetDownloadPriority()
        {
            return DownloadPriority;
        }

        public int GetChecksumMismatchCount()
        {
            return 0;
        }

        public void ResetChecksumMismatch()
        {
            _checksumMismatchCount = 0;
            _lastChecksum = "";
        }
        /// <summary>
        /// Counts repeats of the same received checksum. A new value resets the count to 0 and is
        /// remembered; each later report of that value, compared ignoring case, adds one. Example:
        /// A, A, A gives counts 0, 1, 2, and a following B resets to 0.
        /// </summary>
        public void ChecksumMismatch(string receivedChecksum)
        {
            if (String.Compare(_lastChecksum, receivedChecksum, StringComparison.OrdinalIgnoreCase) == 0)
            {
                _checksumMismatchCount++;
            }
            else
            {
                ResetChecksumMismatch();
            }

            _lastChecksum = receivedChecksum;
        }

        public Boolean IsUpdateInProgress()
        {
            return UpdateInProgress;
        }

        public Team GetTeam()
        {
            return Team;
        }

        /// <summary>
        /// Works only in teams with WatchFolder set. When neither the real file nor its .syn
        /// exists, it creates the parent folder and an empty .syn with FileMode.Create. A failed
        /// create is logged, and Close is still called.
        /// </summary>
        public void CreatePlaceholderFile()
        {
            if (Team == null || !Team.WatchFolder)
                return;

            String filename = GetFullPathName();

            if (!IOFile.Exists(filename + ".syn") && !IOFile.Exists(filename))
            {
                // Directory.CreateDirectory makes no change when the folder already exists.
                System.IO.Directory.CreateDirectory(IOFile.GetFolder(filename + ".syn"));

                IOFile syn = new IOFile();
                if (!syn.Create(filename + ".syn",
                    FileAccess.ReadWrite,
                    FileShare.None,
                    null,
                    FileMode.Create,
                    FileAttributes.Normal,
                    null,
                    false))
                {
                    Logger.Add("Unable to create placeholder file " + filename + ".syn", true);
                }
                syn.Close();
            }
        }

        /// <summary>
        /// Queues a one-item UPDATE_FILE batch through the file manager, and only when IsLatest
        /// holds for the local copy.
        /// </summary>
        public void UpdateOnServer()
        {
            if (this.IsLatest())
            {
                var updateOnServer = new List<String>();
                updateOnServer.Add(this.GetFullPathName());
                _fileManager.StartMultipleServerUpdate(updateOnServer, ServerUpdate.eInterface.UPDATE_FILE, this.TeamUniqueId);
            }
        }
        /// <summary>
        /// Queues a DELETE_FILES batch with this id without checking anything locally.
        /// </summary>
        public void DeleteOnServer()
        {
            var deleteOnServer = new List<UInt64>();
            deleteOnServer.Add(this.UniqueId);
            _fileManager.StartMultipleServerUpdate(deleteOnServer, ServerUpdate.eInterface.DELETE_FILES, this.TeamUniqueId);
        }
        //When we have changed File data we often want to reload the file in the Filemanager
        public void Resync()
        {
            _fileManager.ResyncFile(GetUniqueId());
        }
        //When we have changed certain File.properties we want to reload the file in the Filemanager
        //doing this is a cross-thread call because otherwise we'd call it from download/upload funcs.
        public void PostResync()
        {
            // Only when the event manager allows a cross-thread call is Resync posted as a
            // completion packet targeting this file; otherwise nothing happens.
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                // GetMethod looks the method up by name, so this string must stay equal to the
                // Resync method's name.
                System.Reflection.MethodBase methodInfo = typeof(File).GetMethod("Resync");
                CompletionPacket completionPacket = new CompletionPacket(CompletionPacketType.CrossThreadCall, methodInfo, this);
                _eventManager.AsyncCallInThread(completionPacket);
            }
        }

        private void SetTempUniqueId()
        {
            UniqueId = _fileManager.GetTempFileUniqueId();
        }

        /// <summary>
        /// Private wrappers around the base lookups by full path, by relative name plus team, and
        /// by id.
        /// </summary>
        private Boolean Retrieve(String fullPathName)
        {
            return base.Retrieve(fullPathName);
        }

        private Boolean Retrieve(String relativeName, UInt64 teamUniqueId)
        {
            return base.Retrieve(relativeName, teamUniqueId);
        }

        private Boolean Retrieve(UInt64 uniqueId)
        {
            return base.Retrieve(uniqueId);
        }

        /// <summary>
        /// Handles ADD_FOLDER both for new folders and for renames. A known id with a different
        /// name is renamed and announced as a rename. An unknown id gets a new record under the
        /// element's team, which is indexed, saved and announced; if that team is missing it is
        /// only logged. A known folder with the same name is left as is.
        /// </summary>
        private void ProcessFolderAddOrRename(XmlElement element)
        {
            UInt64 uniqueId = UInt64.Parse(element.GetAttribute("UniqueId"));
            String filename = element.GetAttribute("Filename");
            Folder folder = _fileManager.GetFolder(uniqueId);
            if (folder != null)
            {
                if (folder.Name != filename)
                {
                    String oldName = folder.Name;

                    // Both names are queued on the team's ignore list before the rename changes
                    // the disk.
                    IgnoreNextChange(folder.Name, folder.TeamUniqueId);
                    IgnoreNextChange(filename, folder.TeamUniqueId);

                    folder.Rename(filename);

                    ProblemFile.HandleFolderAdded(folder.FullPath(), folder.TeamUniqueId);

                    ModifiedItem modItem = new ModifiedItem {
                        Action = FileNotifyAction.FILE_ACTION_RENAMED_OLD_NAME,
                        Name = oldName,
                        NewName = filename,
                        ActionTime = Utilities.UInt64UtcNow(),
                        UniqueId = folder.UniqueId,
                        TeamUniqueId = folder.TeamUniqueId
                    };

                    NotifyGuiFileSystem(modItem);
                }
            }
            else
            {
                folder = new Folder(_eventManager, _fileManager);
                folder.UniqueId = uniqueId;
                folder.Name = filename;
                folder.TeamUniqueId = UInt64.Parse(element.GetAttribute("TeamUniqueId"));
                Team team = _workspaceManager.GetTeam(folder.TeamUniqueId);
                if (team != null)
                {
                    folder.SharePath = team.SharePath;
                    folder.ShortPath = Utilities.GetShortFilename(folder.FullPath());

                    _fileManager.UpdateFolderIndex(folder);
                    folder.Save();

                    ProblemFile.HandleFolderAdded(folder.FullPath(), folder.TeamUniqueId);

                    ModifiedItem modItem = new ModifiedItem {
                        Action = FileNotifyAction.FILE_ACTION_ADDED,
                        Name = filename,
                        ActionTime = Utilities.UInt64UtcNow(),
                        UniqueId = folder.UniqueId,
                        TeamUniqueId = folder.TeamUniqueId
                    };

                    NotifyGuiFileSystem(modItem);
                }
                else
                {
                    Logger.Add("File.ProcessFolderAddOrRename - no team uniqueId " + UInt64.Parse(element.GetAttribute("TeamUniqueId")).ToString(), true);
                }
            }
        }

        /// <summary>
        /// Applies one server file record to this object and to the disk, saves it and posts a GUI
        /// modify event; it always returns true. Filename is taken from the element before any path
        /// is built. A full path over 252 characters skips the disk steps: marking SyncRequired,
        /// placeholder handling, creating an empty file and the InSync check.
        /// </summary>
        private Boolean ProcessUpdate(XmlElement element, Boolean checkIfExists = true)
        {
            Filename = element.GetAttribute("Filename");

            Boolean recFilenameTooLong = GetFullPathName().Length > 252;
            if (recFilenameTooLong)
            {
                Logger.Add("Filename for " + UniqueId.ToString() + " is too long: '" + GetFullPathName(), true);
            }

            // A missing local file means SyncRequired, except for OnDemand files, too-long names
            // or when checkIfExists is false.
            if (checkIfExists && IOFile.Exists(TeamSharePath + LocalFilename) == false && !recFilenameTooLong && SyncStatus != FileSyncStatus.OnDemand)
                SetSyncStatus(FileSyncStatus.SyncRequired);

            if(TeamWatchFolder)
                ShortFilename = Utilities.GetShortFilename(GetFullPathName());

            OwnerUser = element.GetAttribute("OwnerUser");
            SourcePeerUniqueId = Utilities.GetXmlAttributeULong(element, "SourcePeerUniqueId");

            UInt64 checkOutUserUniqueId = Utilities.GetXmlAttributeULong(element, "CheckOutUserUniqueId");
            CreatorPeerUniqueId = Utilities.GetXmlAttributeULong(element, "CreatorPeerUniqueId");

            if (CheckOutUserUniqueId != checkOutUserUniqueId)
                _fileSignals.FileCheckOutChanged.Invoke(this);

            CheckOutUserUniqueId = checkOutUserUniqueId;

            if (GetSettings().SaFEnabled)
            {
                Stored = Utilities.GetXmlAttributeLong(element, "Stored") != 0;
            }
            else
            {
                Stored = false;
            }

            // MultiProxy resets to false and is read from the element only when the source peer is
            // known and its CanConnectTo is DC_CANT_CONNECT. prevMultiProxy lets the code below
            // see it switch off.
            Boolean prevMultiProxy = MultiProxy;
            MultiProxy = false;
            Peer peer;
            if (_eventManager.WorkspaceManager.GetPeer(out peer, SourcePeerUniqueId) && peer.CanConnectTo == Peer.PeerConnectionType.DC_CANT_CONNECT)
            {
                MultiProxy = Utilities.GetXmlAttributeInt(element, "MultiProxy") != 0;
            }

            String checkSum = element.GetAttribute("CheckSum");
            // A server checksum that differs from the local mirror removes the .stf.syn file and
            // marks SyncRequired unless the file is OnDemand.
            if (LocalCheckSum != checkSum && !recFilenameTooLong)
            {
                if (IOFile.GetSize(GetFullPathName() + ".syn") > 0)
                    CreatePlaceholderFile();

                IOFile.Delete(GetFullPathName() + ".stf.syn", true, false);

                if (SyncStatus != FileSyncStatus.OnDemand)
                    SetSyncStatus(FileSyncStatus.SyncRequired);
            }

            Version = Int32.Parse(element.GetAttribute("Version"));
            // FileUpdated fires when the server checksum changed, which also resets the mismatch
            // counter. It also fires when MultiProxy just switched off for a file that is not
            // Stored and not latest.
            if (CheckSum != checkSum)
            {
                _fileSignals.FileUpdated.Invoke(this);
                ResetChecksumMismatch();
            }
            else if (Stored == false && prevMultiProxy == true && MultiProxy == false && IsLatest() == false)
            {
                _fileSignals.FileUpdated.Invoke(this);
            }

            CheckSum = checkSum;

            //file attribute - we don't want to need decrypted file to get teamfilesize (ui)
            Int64 fileSize = Utilities.GetXmlAttributeLong(element, "FileSize");
            // Only files from other peers move the team size here, for example 2,000 to 3,000
            // bytes adds 1,000. Uploads from this peer were already counted in
            // HandlePreServerUpdate.
            if (Team != null && SourcePeerUniqueId != _workspaceManager.LocalPeerUniqueId())
                Team.UpdateNetworkSize(fileSize - FileSize);
            FileSize = fileSize;

            // A zero-byte file has nothing to transfer. When no local file exists, an empty one is
            // created and marked InSync, and any .syn placeholder is deleted either way.
            if (FileSize == 0 && !recFilenameTooLong)
            {
                Boolean createFile = false;
                if (IOFile.Exists(TeamSharePath + LocalFilename) == false)
                {
                    var localFile = new IOFile();
                    createFile = localFile.Create(GetFullPathName(), FileAccess.ReadWrite, FileShare.Read, null, FileMode.Create, FileAttributes.Normal, null, true);
                    if(createFile)
                    {
                        localFile.Close();
                        SetSyncStatus(FileSyncStatus.InSync);
                    }
                }
                IOFile.Delete(GetFullPathName() + ".syn", true, false);
            }

            // ModifiedDate changes only now. IsLatest(true) below skips the date comparison but
            // still parses this value, so it must be a valid date.
            ModifiedDate = element.GetAttribute("ModifiedDate");

            // A matching checksum and size give InSync without raising unread.
            if (LocalCheckSum == checkSum && !recFilenameTooLong && IsLatest(true))
            {
                SetSyncStatus(FileSyncStatus.InSync, false);
            }

            //we need to change readOnly attribute on disk if current owner changes
            SetReadOnlyAttribute(Utilities.GetXmlAttributeULong(element, "CheckOutUserUniqueId"), CheckOutUserUniqueId);

            // FileStored fires only when both MultiProxy and Stored are set.
            if (MultiProxy && Stored)
                _fileSignals.FileStored.Invoke(this);

            // Save runs before the read-only step. Team can be null on records built by
            // CreateNewSharedFile, so the team is looked up by TeamUniqueId as a fallback.
            Save();
            Team team = Team ?? _workspaceManager.GetTeam(TeamUniqueId);
            if (team != null && team.Rights == UserRights.ReadOnly)
                Utilities.SetReadOnly(GetFullPathName(), true);
            else if (team != null && team.Rights == UserRights.ModifyOwn && !_workspaceManager.CanModify(this))
                Utilities.SetReadOnly(GetFullPathName(), true);

            ModifiedItem modItem = new ModifiedItem{
                Action = FileNotifyAction.FILE_ACTION_MODIFIED,
                Name = Filename,
                ActionTime = Utilities.UInt64UtcNow(),
                UniqueId = UniqueId,
                TeamUniqueId = TeamUniqueId
            };

            NotifyGuiFileSystem(modItem);

            return true;
        }

        /// <summary>
        /// Applies a server rename. The paths of the file and its two placeholders, under the old
        /// and the new name, are built before Filename changes. The record and disk are changed
        /// only when Filename and LocalFilename agree ignoring case. The GUI rename event is sent
        /// either way.
        /// </summary>
        private void HandleRename(XmlElement element, Boolean checkIfExists)
        {
            String teamPath = TeamSharePath;
            String origPath = teamPath + Filename;
            String newPath = teamPath + element.GetAttribute("Filename");
            String origSynPath = origPath + ".syn";
            String newSynPath = newPath + ".syn";
            String origStfSynPath = origPath + ".stf.syn";
            String newStfSynPath = newPath + ".stf.syn";

            //if LocalFilename != _filename, then we're already rename a file to some other file
            if (string.Equals(Filename, LocalFilename, StringComparison.OrdinalIgnoreCase))
            {
                Filename = element.GetAttribute("Filename");
                LocalFilename = Filename;
                
                if(TeamWatchFolder)
                    ShortFilename = Utilities.GetShortFilename(GetFullPathName());
                
                // base.Save skips this class's Save logic and leaves OrigFilename at the old name,
                // so the next File.Save still sees a rename, raises FileRenamed and updates the
                // index again.
                base.Save();
                _fileManager.UpdateFileIndex(this);

                // A rename that changes only letter case removes the old .syn. If a file or folder
                // exists under the name and the local copy is not latest, a conflict backup is
                // made.
                if (string.Equals(origPath, newPath, StringComparison.OrdinalIgnoreCase))
                {
                    System.IO.File.Delete(origPath + ".syn");

                    if (IOFile.Exists(newPath) || Directory.Exists(newPath))
                    {
                        if (!IsLocalFileLatest(false))
                        {
                            BackupDueToConflict();
                        }
                    }
                }

                // A too-long new name records the warning and SyncError, and the file on disk is
                // not renamed.
                if (GetFullPathName().Length > 252)
                {
                    // we don't want to update orig to error, we don't want to overwrite that info
                    if ((TeamSharePath + OrigFilename).Length <= 260)
                    {
                        CreateFilenameTooLongWarning();
                        Save();
                    }
                }
                //if the file exists on disk with the original path, the rename
                else if(IOFile.Exists(origPath) && !IOFile.Exists(newPath))
                {
                    // Both full paths are ignored before the disk rename. If the rename fails,
                    // pending watcher items are processed, a problem is saved and the status
                    // becomes SyncError.
                    IgnoreNextChange(origPath);
                    IgnoreNextChange(newPath);

                    if (!IOFile.Rename(origPath, newPath, 0, false))
                    {
                        FolderChange folderChange = _eventManager.GetFolderChange(TeamUniqueId);
                        if (folderChange != null)
                            folderChange.ProcessNewModifiedItems();
                        ProblemFile problemFile = new ProblemFile(_eventManager, _fileManager);
                        problemFile.LocalFilename = origPath;
                        problemFile.FileUniqueId = UniqueId;
                        problemFile.TeamUniqueId = TeamUniqueId;
                        problemFile.InsertDate = Utilities.DateToString(DateTime.Now);
                        problemFile.Filename = newPath;
                        // Same last component means only the folder changed: a\x.txt to b\x.txt is
                        // a MoveFileLocked, while a\x.txt to a\y.txt is a RenameFileLocked.
                        if (GetNameOnly(origPath).ToLower() == GetNameOnly(newPath).ToLower())
                        {
                            problemFile.Problem = ProblemOperation.MoveFileLocked;
                        }
                        else
                        {
                            problemFile.Problem = ProblemOperation.RenameFileLocked;
                        }
                        problemFile.Save();
                        SyncStatus = FileSyncStatus.SyncError;
                        Save();
                        checkIfExists = false;//if the file was locked, then don't try to create it, since we know it exists
                    }
                }else if((IOFile.Exists(origSynPath) || IOFile.Exists(origStfSynPath))){
                    IgnoreNextChange(origSynPath);
                    IgnoreNextChange(newSynPath);
                    IgnoreNextChange(origStfSynPath);
                    IgnoreNextChange(newStfSynPath);
                    //either delete the original placeholder (if there's a newer one) or rename it
                    if (IOFile.Exists(origSynPath))
                    {
                        if (IOFile.Exists(newSynPath))
                        {
                            IOFile.Delete(origSynPath, true, false);
                        }
                        else if (!IOFile.Rename(origSynPath, newSynPath, 0, false))
                        {
                            Logger.Add("Unable to rename placeholder file from '" + origSynPath + "' to '" + newSynPath + "'", true);
                        }
                    }

                    if (IOFile.Exists(origStfSynPath))
                    {
                        if (IOFile.Exists(newStfSynPath))
                        {
                            IOFile.Delete(origStfSynPath, true, false);
                        }
                        else if (!IOFile.Rename(origStfSynPath, newStfSynPath, 0, false))
                        {
                            Logger.Add("Unable to rename SAF placeholder file from '" + origStfSynPath + "' to '" + newStfSynPath + "'", true);
                        }
                    }
                }
                else
                {
                    // With no old file or placeholder, a fresh placeholder is made at the new
                    // name.
                    CreatePlaceholderFile();
                }
            }

            ModifiedItem modItem = new ModifiedItem{
                Action = FileNotifyAction.FILE_ACTION_RENAMED_OLD_NAME,
                Name = origPath.Remove(0, teamPath.Length),
                NewName = newPath.Remove(0, teamPath.Length),
                ActionTime = Utilities.UInt64UtcNow(),
                UniqueId = UniqueId,
                TeamUniqueId = TeamUniqueId
            };

            NotifyGuiFileSystem(modItem);
        }

        /// <summary>
        /// Builds a record from the server element for a file unknown locally; with a null element
        /// it only refreshes the team settings from TeamUniqueId. It returns false, before saving,
        /// when the team is not found. Version and FileSize go through Parse, which throws when the
        /// attribute is missing. Names over 252 characters get the too-long warning instead of a
        /// placeholder.
        /// </summary>
        private Boolean CreateNewSharedFile(XmlElement baseCopy)
        {
            if (baseCopy != null)
            {
                UniqueId = UInt64.Parse(baseCopy.GetAttribute("UniqueId"));
                Filename = baseCopy.GetAttribute("Filename");
                LocalFilename = Filename;
                TeamUniqueId = UInt64.Parse(baseCopy.GetAttribute("TeamUniqueId"));
                SourcePeerUniqueId = Utilities.GetXmlAttributeULong(baseCopy, "SourcePeerUniqueId");
                OwnerUser = baseCopy.GetAttribute("OwnerUser");
                CheckOutUserUniqueId = Utilities.GetXmlAttributeULong(baseCopy, "CheckOutUserUniqueId");
                ModifiedDate = baseCopy.GetAttribute("ModifiedDate");
                LocalModifiedDate = baseCopy.GetAttribute("LocalModifiedDate");
                Version = Int32.Parse(baseCopy.GetAttribute("Version"));
                LocalVersion = Utilities.GetXmlAttributeInt(baseCopy, "LocalVersion");
                SyncType = Utilities.GetXmlAttributeLong(baseCopy, "SyncType");
                SyncStatus = (FileSyncStatus)Utilities.GetXmlAttributeLong(baseCopy, "SyncStatus");
                CreatorPeerUniqueId = Utilities.GetXmlAttributeULong(baseCopy, "CreatorPeerUniqueId");
                CheckSum = baseCopy.GetAttribute("CheckSum");

                Int64 fileSize = Int64.Parse(baseCopy.GetAttribute("FileSize"));

                Team team = _workspaceManager.GetTeam(TeamUniqueId);
                // Only files from other peers change the team size, by the difference from the
                // current FileSize.
                if (team != null && SourcePeerUniqueId != _workspaceManager.LocalPeerUniqueId())
                {
                    team.UpdateNetworkSize(fileSize - FileSize);
                }

                FileSize = fileSize;

                MultiProxy = false;
                Peer peer;
                if (_workspaceManager.GetPeer(out peer, SourcePeerUniqueId) && peer.CanConnectTo == Peer.PeerConnectionType.DC_CANT_CONNECT)
                {
                    MultiProxy = Utilities.GetXmlAttributeLong(baseCopy, "MultiProxy") != 0;
                }

                if (GetSettings().SaFEnabled)
                {
                    Stored = Utilities.GetXmlAttributeLong(baseCopy, "Stored") != 0;
                }
                else
                {
                    Stored = false;
                }
            }
            Team team2 = _workspaceManager.GetTeam(TeamUniqueId);
            if (team2 != null)
            {
                TeamSharePath = team2.SharePath;
                TeamWatchFolder = team2.WatchFolder;
            }
            else
                return false;

            if (TeamWatchFolder)
                ShortFilename = Utilities.GetShortFilename(GetFullPathName());

            ProblemFile.HandleFileAdded(GetFullPathName());
            Peer peer2;
            // A file whose source peer has the local user's email, compared ignoring case, starts
            // as read.
            if (_workspaceManager.GetPeer(out peer2, SourcePeerUniqueId) && peer2.Email.ToUpper() == GetSettings().Email.ToUpper())
            {
                Unread = false;
            }

            // ProblemFile (filename too long) *before* CreatePlaceholderFile (adds ".syn")
            if (GetFullPathName().Length > 252)
            {
                CreateFilenameTooLongWarning();
            }
            else
            {
            CreatePlaceholderFile();
            }

            Save();

            return true;
        }

        /// <summary>
        /// Entry for ADD_FILE and UPDATE_FILE. ChangedWhileOnline records whether the workspace is
        /// online now. A zero UniqueId means there is no local record, so one is created, and
        /// nothing else runs if that fails. A new record whose local copy already matches is saved
        /// as InSync; one with no file at all sets NewlyAddedFileDoesNotExist. A differing name
        /// goes through HandleRename before ProcessUpdate.
        /// </summary>
        private void ProcessFileUpdate(XmlElement element)
        {
            ChangedWhileOnline = _workspaceManager.IsOnline();

            //if we don't have this file, create it, and mark the orig filename unread
            if (UniqueId == 0)
            {
                if (!CreateNewSharedFile(element))
                    return;

                if (IsLocalFileLatest(false))
                {
                    SetSyncStatus(FileSyncStatus.InSync, false);
                    Save();
                }
                else if (!IOFile.Exists(GetFullPathName()))
                {
                    NewlyAddedFileDoesNotExist = true;
                }
            }

            Boolean checkIfExists = true;

            if (Filename != element.GetAttribute("Filename"))
            {
                HandleRename(element, checkIfExists);
            }

            //we still need to do the remaining logic in the function when renaming
            checkIfExists = true;

            //always do this, even when renaming, in case someone modified and renamed file, and our client didn't pickup the changes
            ProcessUpdate(element, checkIfExists);
        }

        /// <summary>
        /// Handles DELETE_FILE. For shared paths, it calls the file manager's HandleFileDeletedAll
        /// for this id, then deletes the disk file unless it was already deleted locally or is
        /// flagged as a rename destination. A failed delete saves a DeleteFileLocked problem; a
        /// successful one notifies the shell. The GUI removal and Delete, which also removes the
        /// database row, run even for unshared paths.
        /// </summary>
        private void ProcessFileDelete(XmlElement element)
        {
            if (!_eventManager.IgnoredObjects.IsNotShared(GetFullPathName(), TeamUniqueId))//just to make sure
            {
                _fileManager.HandleFileDeletedAll(this.UniqueId);

                if (!LocalFileDeleted && !RenameDestinationDontDelete)
                {
                    Boolean useRecycleBin = false;
                    // The recycle bin is used only when the team is known and WatchFolder is off.
                    if (Team != null && Team.WatchFolder == false)
                    {
                        useRecycleBin = true;
                    }
                    if (!IOFile.Delete(GetFullPathName(), useRecycleBin, false))
                    {
                        ProblemFile problemFile = new ProblemFile(_eventManager, _fileManager);
                        problemFile.LocalFilename = GetFullPathName();
                        problemFile.FileUniqueId = UniqueId;
                        problemFile.InsertDate = Utilities.DateToString(DateTime.Now);
                        problemFile.Filename = GetFullPathName();
                        problemFile.Problem = ProblemOperation.DeleteFileLocked;
                        problemFile.TeamUniqueId = TeamUniqueId;
                        problemFile.Save();
                    }
                    else
                    {
                        Utilities.SHChangeNotify(WinAPI.HChangeNotifyEventID.SHCNE_DELETE, WinAPI.HChangeNotifyFlags.SHCNF_PATHW,
                            GetFullPathName(), null);
                    }
                }
                RenameDestinationDontDelete = false;
            }

            ModifiedItem modItem = new ModifiedItem {
                Action = FileNotifyAction.FILE_ACTION_REMOVED,
                Name = GetRelativePathName(),
                ActionTime = Utilities.UInt64UtcNow(),
                UniqueId = UniqueId,
                TeamUniqueId = TeamUniqueId
            };

            NotifyGuiFileSystem(modItem);
            Delete();
        }

        /// <summary>
        /// Wraps the item in a FileSystem event, appends it to the GUI command queue and wakes the
        /// subscriber. Events from one thread arrive in call order.
        /// </summary>
        public void NotifyGuiFileSystem(ModifiedItem modItem)
        {
            FileSystemEvent fileSystemEvent = new FileSystemEvent
            {
                Event = EventType.FileSystem,
                Item = modItem
            };

            fileSystemEvent.Item.TeamUniqueId = modItem.TeamUniqueId;

            _eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(fileSystemEvent);
            _eventManager.GuiWorkerComm.NotifySubscriber();
        }

        /// <summary>
        /// Orders files by UniqueId, with null sorting before any file. A non-null argument that is
        /// not a File makes the cast throw InvalidCastException.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj == null)
                return 1;

            if (UniqueId < ((File)obj).UniqueId)
                return -1;

            if (UniqueId > ((File)obj).UniqueId)
                return 1;

            return 0;
        }
    }
}
