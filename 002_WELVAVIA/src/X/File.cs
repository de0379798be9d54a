using System;
using System.IO;
using System.Linq;
using System.Xml; // Needed for ProcessServerData()
using System.Collections.Generic;

namespace WELVAVIA.X
{
	// An encapsulation of both local and shared files
	public class File : FileEntity, IComparable
	{
		EventManager _eventManager;
		FileManager _fileManager;
		WorkspaceManager _workspaceManager;
		public Team Team;
		private FileSignals _fileSignals;

		int _checksumMismatchCount;
		string _lastChecksum;
		bool _renameLocked;

		public bool NewlyAddedFileDoesNotExist; // Used to differentiate a new file that doesn't exist from a file that has changed locally and doesn't exist
		public bool RenameDestinationDontDelete; // A flag by which a peer learns that a file delete should be ignored due to a local rename

		public File (EventManager eventManager, FileManager fileManager, WorkspaceManager workspaceManager, FileSignals fileSignals)
		{
			_eventManager = eventManager;
			_fileManager = fileManager;
			_workspaceManager = workspaceManager;
			_fileSignals = fileSignals;
			NewlyAddedFileDoesNotExist = false;
			RenameDestinationDontDelete = false;
			_checksumMismatchCount = 0;
		}
		
		~File ()
		{
		}
		
		// A file is latest if it exists, its modification time stamp is within 2 seconds of the database one
		// (unless skipped) and its size matches.
		public bool IsLatest (bool skipDateCheck = false)
		{
			string filename = TeamSharePath + LocalFilename;
			if (!System.IO.File.Exists (filename))
			{
				return false;
			}
			FileInfo fi = new FileInfo (filename);
			DateTime modTime = fi.LastWriteTimeUtc;
			// ModifiedDate must parse as a date, otherwise this throws.
			DateTime compareModTime = DateTime.Parse (ModifiedDate);
			// The 2 second tolerance allows for file systems that store times coarsely, for
			// example a 1 second difference still counts as latest.
			if (!skipDateCheck && Utilities.DiffSeconds (modTime, compareModTime) > 2)
			{
				return false;
			}
			if (fi.Length != FileSize)
			{
				return false;
			}
			return true;
		}
		
		public void OnLormevioStart ()
		{
			// On startup every status except InSync becomes SyncRequired; a missing file also
			// resets LocalVersion so it is downloaded again.
			if (SyncStatus != FileSyncStatus.InSync)
			{
				SyncStatus = FileSyncStatus.SyncRequired;
			}
			
			if (!IOFile.Exists(GetFullPathName()))
			{
				SyncStatus = FileSyncStatus.SyncRequired;
				LocalVersion = 0;
			}
		}
		
		public void SetSyncStatus (FileSyncStatus status, bool setUnreadIfInSync = true)
		{
			// Paths longer than 252 characters are forced into SyncError whatever status was
			// requested; this also means an InSync request on such a path never runs
			// OnSyncComplete.
			if (GetFullPathName().Length > 252)
			{
				status = FileSyncStatus.SyncError;
			}
			
			FileSyncStatus oldSyncStatus = SyncStatus;
			// Capture the previous status before assigning, so the change signal fires only on a
			// real transition and not on a repeated set of the same status.
			SyncStatus = status;
			
			// OnSyncComplete runs on every InSync request, even when the status was already
			// InSync, so its disk side effects (timestamp, read only flag) are reapplied each
			// time.
			if (status == FileSyncStatus.InSync)
			{
				OnSyncComplete(setUnreadIfInSync);
			}
			
			if (oldSyncStatus != status)
			{
				_fileSignals.FileSyncStatusChanged.Invoke (this);
			}
		}
		
		// See what kind of filesync operation is required.
		public FileSyncStatus DetermineSyncStatus ()
		{
			// Ignored is checked first so ignored files are never reported as needing sync.
			if (_eventManager.IgnoredObjects.IsIgnored (GetFullPathName(), TeamUniqueId))
			{
				return FileSyncStatus.Ignored;
			}
			
			// Is the local file in sync?
			if (IsLocalFileLatest ())
			{
				return FileSyncStatus.InSync;
			}
			
			// Is peer available to download from
			if (_eventManager.WorkspaceManager.NumOnlinePeers(TeamUniqueId) == 0)
			{
				return FileSyncStatus.NoOnlinePeers;
			}
			
			// If we reach this point, the file is out of synch and peers are online..
			return FileSyncStatus.SyncRequired;
		}
		
		/// <summary>
		/// Only version and id are sent on check out; check in also sends date, checksum and size
		/// so the server records the new content.
		/// </summary>
		public bool CheckOut ()
		{
			ServerUpdate su = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.CHECK_OUT_IN, TeamUniqueId);
			HTTP_FILE_INFO fileInfo = new HTTP_FILE_INFO();

			fileInfo.Version = Version;
			fileInfo.UniqueId = UniqueId;

			fileInfo.CheckOut = true;
			su.SetHTTPFileInfo(fileInfo);
			bool bRet = su.PerformSyncOperation(true);
			return bRet;
		}

		public bool CheckIn ()
		{
			ServerUpdate su = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.CHECK_OUT_IN, TeamUniqueId);
			HTTP_FILE_INFO fileInfo = new HTTP_FILE_INFO();

			fileInfo.Version = Version;
			fileInfo.UniqueId = UniqueId;

			fileInfo.CheckOut = false;
			fileInfo.ModifiedDate = this.ModifiedDate;
			fileInfo.CheckSum = this.CheckSum;
			fileInfo.FileSize = this.FileSize;
			su.SetHTTPFileInfo(fileInfo);
			bool bRet = su.PerformSyncOperation(true);
			return bRet;
		}

		public bool IsSetToSynced ()
		{
			if (SyncStatus != FileSyncStatus.InSync)
			{
				return false;
			}
			if (LocalModifiedDate != ModifiedDate)
			{
				return false;
			}
			if (LocalVersion != Version)
			{
				return false;
			}
			if (LocalCheckSum != CheckSum)
			{
				return false;
			}
			return true;
		}
		
		public void ProcessServerData (XmlElement element)
		{
			ServerUpdate.eInterface i = (ServerUpdate.eInterface)Int32.Parse(element.GetAttribute("Operation"));
			switch(i)
			{
				case ServerUpdate.eInterface.DELETE_FILE:
					ProcessFileDelete (element);
					break;

				case ServerUpdate.eInterface.ADD_FILE:
				case ServerUpdate.eInterface.UPDATE_FILE:
					// Names containing a ".." segment are rejected so that a server message cannot
					// place a file outside the team share path.
					if (!IsWithinShare (element.GetAttribute("Filename")))
					{
						Logger.Add ("Ignoring server file update with invalid filename " + element.GetAttribute("Filename"));
						break;
					}
					ProcessFileUpdate (element);
					break;

				case ServerUpdate.eInterface.DELETE_FOLDER:
					Folder folder = _fileManager.GetFolder(UInt64.Parse(element.GetAttribute("UniqueId")));
					// The server can send a folder delete for a folder unknown here; in that case
					// nothing happens and no notice is sent.
					if (folder != null)
					{
						// Save to database, in case we crash before we finish deleting the folder.
						LongOperation lop = new LongOperation(LongOperationType.FolderDelete, folder.TeamUniqueId);
						List<string>  lopParams = new List<string>();

						lopParams.Add(folder.UniqueId.ToString());
						lopParams.Add(folder.FullPath());
						lop.SetParameters(lopParams);
						lop.Save();

						Logger.DebugOutput("Deleting folder: " + folder.FullPath() + " saved as long operation");

						// Remember the parameters, before we delete it for notification
						string folderName  = folder.Name;
						ulong folderId = folder.UniqueId;
						ulong teamUId = folder.TeamUniqueId;
							
						// Delete the folder itself, along with all the files and subfolders.
						folder.Delete();
	
						// Delete the longop, everything is done now
						lop.Delete();
						Logger.DebugOutput("Long operation for Deleting folder: " + folder.FullPath() + " removed");

						NotifyGuiFileSystem (new ModifiedItem() {Action = FileNotifyAction.FILE_ACTION_REMOVED, Name = folderName, ActionTime = Utilities.UInt64UtcNow(), UniqueId = folderId, TeamUniqueId = teamUId});
					}
					break;
					
				case ServerUpdate.eInterface.ADD_FOLDER:
					// Folder names get the same ".." check as file names before any folder is
					// created or renamed.
					if (!IsWithinShare (element.GetAttribute("Filename")))
					{
						Logger.Add ("Ignoring server folder update with invalid name " + element.GetAttribute("Filename"));
						break;
					}
					ProcessFolderAddOrRename (element);
					break;
			}
		}
		
		// Is the real state of the file in disk out of sync with the database record state (_LocalModifiedDate, _LocalVersion, _LocalCheckSum)?
		public bool IsSyncRequired ()
		{
			// Pending files keep counting as needing sync only for the first three or four
			// attempts, so repeated failures stop being retried by this rule.
			if (SyncStatus == FileSyncStatus.SyncRequired && SyncAttempts <=3)
			{
				return true;
			}
			if (LocalModifiedDate != ModifiedDate)
			{
				return true;
			}
			if (LocalCheckSum != CheckSum)
			{
				return true;
			}
			if (LocalVersion != Version)
			{
				return true;
			}
			return false;
		}

		public void SetSynced ()
		{
			LocalModifiedDate = ModifiedDate;
			LocalVersion = Version;
			LocalCheckSum = CheckSum;
		}

		public void ActiveTransferStarted (ActiveTransferEvent transfer)
		{
			_fileManager.ActiveTransferStarted (transfer);
		}

		public void ShareNewFile (string filename)
		{
			Team = _eventManager.WorkspaceManager.GetTeamFromPath (filename);
			if(Team != null)
			{
				TeamUniqueId = Team.UniqueId;
				TeamSharePath = Team.SharePath;
				TeamWatchFolder = Team.WatchFolder;
				// The share path must be a prefix of filename; the relative name is everything
				// after it.
				Filename = filename.Substring (TeamSharePath.Length);
				if(TeamWatchFolder)
				{
					// Trigger read of file, ensures OS does not creat 8.3 filenames for files matching long filenames
					ShortFilename = Utilities.GetShortFilename(GetFullPathName());
				}
				OrigFilename = Filename;
				LocalFilename = Filename;
				ModifiedDate = GetModifiedDateFromDisk ();
				LocalModifiedDate = ModifiedDate;
				// A new local file starts as version 1 with an empty checksum; HandleFileAdd fills
				// in the checksum afterwards.
				LocalVersion = 1;
				Version = 1;
				OwnerUser = GetSettings().Email;
				SourcePeerUniqueId = GetSettings().UserUniqueId;
				SyncType = (long)SyncType_enum.Master;
				SyncStatus = FileSyncStatus.InSync;
				CreatorPeerUniqueId = _workspaceManager.LocalPeerUniqueId ();
				CheckSum = "";
				Unread = false;
				OrigUnread = false;
			}
			else
			{
				Logger.Add("Error retrieving team for filename " + filename);
			}
		}

		public string GetCheckSumName ()
		{
			// The id is padded to 10 digits, for example 42 becomes 0000000042.snc, so names sort
			// in id order.
			string fileFragment = String.Format ("\\{0:D10}.snc", UniqueId);
			return GetSettings().CheckSumFilePath + fileFragment;
		}

		public string GetDiffFileName ()
		{
			string fileFragment = String.Format ("\\{0:D10}.dif", UniqueId);
			return GetSettings().CheckSumFilePath + fileFragment;
		}
		
		// Used as a key in the modifiedItemsHash - converts to lower case - used to coalesce 
		// multiple notifications for same file (which have different letter cases).
		public string GetFullPathNameLowerCase ()
		{
			return GetFullPathName().ToLower();
		}
		
		// Used as a key in the modifiedItemsHash - converts to lower case - used to coalesce 
		// multiple notifications for same file (which have different letter cases).
		public string GetLocalFilenameAndTeamLowerCase ()
		{
			// The team id and name are joined with '?', a character not allowed in Windows
			// filenames, so the key cannot run together.
			return (TeamUniqueId + "?" + LocalFilename).ToLower();
		}
		
		// Used as a key in the modifiedItemsHash - converts to lower case - used to coalesce 
		// multiple notifications for same file (which have different letter cases).
		public string GetFilenameAndTeamLowerCase ()
		{
			return (TeamUniqueId + "?" + Filename).ToLower();
		}
		
		// Used as a key in the modifiedItemsHash - converts to lower case - used to coalesce 
		// multiple notifications for same file (which have different letter cases).
		public string GetFullShortFilenameLowerCase ()
		{
			return ShortFilename.ToLower();
		}
		
		public ulong GetUniqueId ()
		{
			return UniqueId;
		}
		
		public ulong GetTeamUniqueId ()
		{
			return TeamUniqueId;
		}
		
		public string GetModifiedDateFromDisk ()
		{
			return GetModifiedDate(GetFullPathName());
		}
		
		public string GetLocalModifiedDateFromDisk ()
		{
			return GetModifiedDate(TeamSharePath + LocalFilename);
		}

		private string GetModifiedDate (string filename)
		{
			return Utilities.GetModifiedDate(filename);
		}

		// Finalizes a successful sync: restores the modification time, read only state and unread flag.
		public void OnSyncComplete (bool setUnread = true)
		{
			NewlyAddedFileDoesNotExist = false;
			ProblemFile.HandleFileSynced (UniqueId);
			ProblemFile.HandleFileAdded (GetFullPathName());
			// A file that was read only is made writable for the time update and set read only
			// again after.
			bool queueBackupIfReadOnly = false;
			if(System.IO.File.Exists(GetFullPathName()))
			{
				queueBackupIfReadOnly = Utilities.IsReadOnly (GetFullPathName());
			}
			
			// clear writeable -we need to it write to it.
			if (queueBackupIfReadOnly)
			{
				Utilities.SetReadOnly (GetFullPathName(), false);
			}
			
			// Update local modified date only if local data is out of sync with the datebase
			if (GetLocalModifiedDateFromDisk() != ModifiedDate)
			{
				System.IO.File.SetLastWriteTimeUtc (GetFullPathName(), DateTime.Parse(ModifiedDate));
			}
			LocalModifiedDate = ModifiedDate;

			// set the read only flag back to original state
			if(queueBackupIfReadOnly || (Team != null && (Team.Rights == UserRights.ReadOnly || ((Team.Rights == UserRights.ModifyOwn) && !_workspaceManager.CanModify(this)))))
			{
				Utilities.SetReadOnly (GetFullPathName(), true);
			}
			
			SetSynced ();
			SyncAttempts = 0;
			// The unread signal fires even when the team is missing; only the team counter needs
			// the team.
			if (setUnread && Unread)
			{
				// if we're requeued due to log in order issues, the team may not exist yet, so we need to check.
				if(Team != null)
				{
					Team.FileIsUnread (UniqueId);
				}
				_fileSignals.FileUnreadChanged.Invoke (this);
			}
		}
		
		public void OnSyncError ()
		{
			// Clearing LocalVersion means the file counts as out of sync until a successful sync
			// sets it again.
			LocalVersion = 0;
			SyncStatus = FileSyncStatus.SyncError;
			SyncAttempts++;
		}

		/// <summary>
		/// A team id of 0 means this file's own team; with no folder change tracker for the team
		/// nothing is ignored.
		/// </summary>
		public void IgnoreNextChange (string filename = null, ulong teamUniqueId = 0)
		{
			if (teamUniqueId == 0)
			{
				teamUniqueId = TeamUniqueId;
			}
			FolderChange fc = _eventManager.GetFolderChange (teamUniqueId);
			if (fc == null)
			{
				return;
			}
			
			if (!String.IsNullOrEmpty (filename))
			{
				fc.IgnoreList.Add (filename);
			}
			else
			{
				fc.IgnoreList.Add (Filename);
			}
		}

		public bool IsLocked ()
		{
			return IsLocked (GetFullPathName());
		}

		public bool IsLockedForReadAndWrite ()
		{
			return IOFile.IsFileLockedForReadAndWrite (GetFullPathName());
		}

		// Iff file on disk is changed, then isUpdateRequired() is true		
		public bool IsUpdateRequired ()
		{
			string filename = TeamSharePath + Filename;
			
			if (!System.IO.File.Exists(filename))
			{
				return false;
			}
			
			DateTime modifiedDate = DateTime.MinValue;
			DateTime.TryParse (ModifiedDate, out modifiedDate);
			DateTime localModifiedDate = DateTime.MinValue;
			DateTime.TryParse (LocalModifiedDate, out localModifiedDate);
			
			FileInfo fileInfo = new FileInfo (filename);
			
			ulong diffSeconds = Utilities.DiffSeconds (fileInfo.LastWriteTimeUtc, modifiedDate);
			// A local date more than 2 seconds past the server date means the file changed after
			// its last sync.
			if (localModifiedDate > modifiedDate)
			{
				if (Utilities.DiffSeconds (localModifiedDate, modifiedDate) > 2) // can happen if we download a file to it's effective create date
				{
					return true;
				}
			}
			if (fileInfo.LastWriteTimeUtc > localModifiedDate)
			{
				// Files checked out by another user, or never synced locally, are never reported
				// as changed.
				if ((CheckOutUserUniqueId != GetSettings().UserUniqueId) && !String.IsNullOrEmpty(LocalModifiedDate))
				{
					if (IsSetToSynced () && (CheckOutUserUniqueId == 0))
					{
						if (diffSeconds > 2)
						{
							return true;
						}
						else if(diffSeconds > 0 && (SourcePeerUniqueId == GetSettings().UserUniqueId))
						{
							return true;
						}
					}
				}
			}
			
			return false;
		}
		
		public void SetReadOnlyAttribute (ulong oldCheckOutUniqueId, ulong newCheckOutUniqueId)
		{
			// A check out by someone else locks the file; a release unlocks it only if the
			// previous holder was not this user.
			if (newCheckOutUniqueId != 0 && newCheckOutUniqueId != GetSettings().UserUniqueId)
			{
				Utilities.SetReadOnly (GetFullPathName(), true);
			}
			else if (newCheckOutUniqueId == 0 && oldCheckOutUniqueId != GetSettings().UserUniqueId)
			{
				Utilities.SetReadOnly (GetFullPathName(), false);
			}
		}

		public static bool IsLocked (string filename)
		{
			return IOFile.IsFileLocked (filename);
		}
		
		public static bool IsFolderShared (string folder)
		{
			string shareFolder = folder + Utilities.DirectorySeparator;
			
			// Matches any folder whose full path begins with the given folder followed by a
			// separator, so a parent folder of a shared folder also counts.
			string querystring = "Select F.UniqueId as Value From Folder F Join Team T On T.UniqueId = F.TeamUniqueId Where Substr(T.SharePath || F.Name || '"
				+ Utilities.DirectorySeparator + "', 1, " + shareFolder.Length + ") = '" 
				+ Utilities.SqlFix (shareFolder) + "' Limit 1";

			Query query = new Query();
			IEnumerable<ItemID> IDs = query.GetListID (querystring);
			return IDs.ToList().Count > 0;
		}

		public void Delete (bool fromDb = true)
		{
			// remove protection to ensure the file can be deleted.
			Team team = _workspaceManager.GetTeam (TeamUniqueId);
			if (team != null)
			{
				// Files of restricted teams may be read only on disk, so protection is removed
				// before deletion.
				if (team.Rights == UserRights.ReadOnly || team.Rights == UserRights.ModifyOwn)
				{
					Utilities.SetReadOnly (GetFullPathName(), false);
				}
			}

			// Delete the synch file if it exists
			IOFile.Delete (GetFullPathName() + ".syn", true);
			IOFile.Delete (GetFullPathName() + ".stf.syn", true);
			
			// Delete any problems associated with this file
			ProblemFile.HandleFileDeleted (UniqueId);

			if (Team != null)
			{
				Team.FileIsRead (UniqueId);
			}
			_fileSignals.FileDeleted.Invoke (this);
			
			// if delete comes from the database path, the database path handles the updating of network size
			if(fromDb)
			{
				if (Team != null)
				{
					Team.UpdateNetworkSize (-FileSize);
				}
				base.Delete ();
			}
		}
		
		// This overrides the save method in FileEntity so the file manager can do it's magic
		public void Save (ulong newUniqueId = 0)
		{
		    // Ignored status is refreshed on every save, so an entry removed from or added to the
		    // ignore list is applied here.
		    if (SyncStatus == FileSyncStatus.Ignored)
			{
				SetSyncStatus (DetermineSyncStatus(), true);
			}
			else if (_eventManager.IgnoredObjects.IsIgnored (GetFullPathName(), TeamUniqueId))
			{
				SetSyncStatus (FileSyncStatus.Ignored, true);
			}
			
			if (Filename != OrigFilename)
			{
				if (Unread == OrigUnread)
				{
					_fileSignals.FileUnreadChanged.Invoke (this);
				}
				if (!_new)
				{
					_fileSignals.FileRenamed.Invoke (this);
				}
				// A file stuck in SyncError only because of a long name goes back to SyncRequired
				// once renamed, if its old path was within 260 characters.
				if (SyncStatus == FileSyncStatus.SyncError && (TeamSharePath + Filename).Length > 252 && (TeamSharePath + OrigFilename).Length <= P2PConst.MAX_PATH && !IsLatest(false))
				{
					SetSyncStatus (FileSyncStatus.SyncRequired, true);
				}
				_fileManager.UpdateFileIndex (this);
				// OrigFilename and OrigUnread track the last saved values; they are updated only
				// after their change signals fire.
				OrigFilename = Filename;
			}
			if (Unread != OrigUnread)
			{
				_fileSignals.FileUnreadChanged.Invoke (this);
				if (CheckOutUserUniqueId != 0)
				{
					_fileSignals.FileCheckOutChanged.Invoke (this);
				}
				OrigUnread = Unread;
				if(Unread)
				{
					if(IsSetToSynced() && Team != null)
					{
						Team.FileIsUnread (UniqueId);
					}
				}
				else
				{
					if (Team != null)
					{
						Team.FileIsRead (UniqueId);
					}
				}
			}
			// With stored files turned off, Stored is always saved as false.
			if (!GetSettings().SaFEnabled)
			{
				Stored = false;
			}
			// The add signal and notice go out before base.Save, while _new still marks the record
			// as new.
			if (_new)
			{
				_fileSignals.FileAdded.Invoke (this);
				NotifyGuiFileSystem (new ModifiedItem() {Action = FileNotifyAction.FILE_ACTION_ADDED, Name = Filename, ActionTime = Utilities.UInt64UtcNow(), UniqueId = UniqueId, TeamUniqueId = TeamUniqueId});
			}
			base.Save (newUniqueId);
		}

		// Expose settings in lower layers via file
		public Settings GetSettings ()
		{
			return  _eventManager.Settings;
		}

		public static string GetNameOnly (string name)
		{
			string NameInfo = name;
			int lastsep = NameInfo.LastIndexOf(Utilities.DirectorySeparator);
			// One trailing separator is removed first so "a\b\" gives "b"; a name with no
			// separator is returned whole.
			if( lastsep == NameInfo.Length - 1 )
			{
				// Remove the l.s & Repeat again!.
				NameInfo = NameInfo.Substring(0, NameInfo.Length -1 );
			}
			lastsep = NameInfo.LastIndexOf(Utilities.DirectorySeparator);
			if( lastsep != -1 )
			{
				NameInfo = NameInfo.Substring(lastsep + 1); // do not include slash
			}
			return NameInfo;
		}
		
		// Add a string at the end of the filename, append (n) if necessary.
		// suffix - text to append before extension, eg. ((backup)|(revision 20)) or (backup) (RevisionJan-07-2012).
		// renameSyncFile - if the associated sync file should be renamed too.
		// returns - fully qualified backup filename 
		public string AddSuffixToFilename (string suffix, bool renameSyncFile)
		{
			string fn = Filename;
			string ext = Path.GetExtension (fn);
			int extPos = fn.Length - ext.Length;
			// For example "doc.txt" with suffix "x" gives "doc - x.txt", then "doc - x 1.txt",
			// "doc - x 2.txt" while those names exist.
			string sfn = fn.Substring (0, extPos) + " - " + suffix + ext;
			int n = 0;
			string teamPath = TeamSharePath;
			string modDate = GetModifiedDateFromDisk();
			while (System.IO.File.Exists (teamPath + sfn))
			{
				// An existing copy with the same disk time as this file is treated as the same
				// backup and reused without copying again.
				if (modDate == Utilities.GetModifiedDate (teamPath + sfn))
				{
					
					// backup already exists - return it's filename
					return teamPath + sfn;
				}
				++n;
				sfn = fn.Substring (0, extPos) + " - " + suffix + " " + n + ext;
			}
			sfn = teamPath + sfn;
			string from = teamPath + fn;
			if (renameSyncFile)
			{
				from += ".syn";
			}
			Logger.DebugOutput ("Backing up file to " + sfn);
			IOFile.Copy (from, sfn, renameSyncFile);
			
			// restore last write time
			if (!String.IsNullOrEmpty (LocalModifiedDate))
			{
				IOFile file = new IOFile();
				if (file.Create (GetFullPathName(), FileAccess.Write, FileShare.Read, null, FileMode.Open, System.IO.FileAttributes.Normal))
				{
					file.SetTime (LocalModifiedDate);
				}
			}			
			
			return sfn;
		}

		public bool IsLocalFileLatest (bool calcMd5 = false)
		{
			string fn = TeamSharePath + LocalFilename;
			
			if (!System.IO.File.Exists(fn))
			{
				return false;
			}
			
			FileInfo fi = new FileInfo (fn);
			if (fi.Length != FileSize)
			{
				return false;
			}
			
			// Without calcMd5 a timestamp within 2 seconds is enough; otherwise, or if the times
			// differ, the MD5 checksum decides.
			if (!calcMd5)
			{
				ulong diffSeconds = Utilities.DiffSeconds(fi.LastWriteTimeUtc, DateTime.Parse (ModifiedDate));
				if (diffSeconds <= 2)
				{
					return true;
				}
			}

			if (Utilities.GetMd5CheckSum (GetFullPathName()) == CheckSum.ToLower())
			{
				return true;
			}

			return false;
		}

		public bool IsSynFileLatest ()
		{
			string fn = GetFullPathName() + ".syn";
			if (!IOFile.Exists(fn))
			{
				return false;
			}
			
			FileInfo fi = new FileInfo (fn);
			if (fi.Length != FileSize)
			{
				return false;
			}
			
			// Ignore time difference (up to 2 seconds)  when comparing file stamps. 
			// This is to account for file system time stamp precision.
			// The could be ignored as the checksum will normally be checked, but check added 
			// to prevent md5 checksum calculations when not required.
			// If stamps are different do checksum, as timestamps can be alter in normal processing.
			if (Math.Abs((fi.LastWriteTimeUtc - DateTime.Parse(ModifiedDate)).TotalSeconds) <= 2 )
			{
				return true;
			}
			
			if (IOFile.GetMd5CheckSumOverlapped (fn, true) == CheckSum)
			{
				return true;
			}

			return false;
		}

		public bool HandleFileAdd (string filename, bool dontTakeChecksum = false)
		{
			if (!System.IO.File.Exists(filename))
			{
				return false;
			}

			// Multiple file system events can be raised for the same file; don't start the add process twice.
			if (AddInProgress)
			{
				return false;
			}
			
			// Update the filesize
			long newFileSize = IOFile.GetSize(filename);
			FileSize = newFileSize;
			ShareNewFile (filename);
			
			// the file size is required to be updated in the network size, and file size must be correct
			if (Team != null)
			{
				// Network size is updated before the ignore checks, so ignored and unshared files
				// are counted too.
				Team.UpdateNetworkSize(FileSize);
			}
			
			if (_eventManager.IgnoredObjects.IsIgnored (filename, TeamUniqueId))
			{
				return false;
			}
			
			if (_eventManager.IgnoredObjects.IsNotShared (filename, TeamUniqueId))
			{
				return false;
			}
			
			// Update the checksum
			if (!dontTakeChecksum)
			{
				CheckSum = IOFile.GetMd5CheckSumOverlapped (GetFullPathName(), true).ToLower();
			}
			// If we're locked, the md5 checksum comes back as the empty string
			if (string.IsNullOrEmpty(CheckSum) && !dontTakeChecksum)
			{
				// We're locked, do not set _addInProgress to true, we did not start an add, we'll have to pick up the file later
				ProblemFile pf = new ProblemFile(_eventManager, _fileManager);
				pf.LocalFilename = GetFullPathName();
				pf.FileUniqueId = 0;
				pf.TeamUniqueId = TeamUniqueId;
				pf.InsertDate = Utilities.DateToString (DateTime.Now);
				pf.Filename = GetFullPathName();
				pf.Problem = ProblemOperation.AddFileLocked;
				pf.Save();

				return false;
			}
			SetTempUniqueId ();
			
			// Signal to other threads we've started the add process
			// this is to ensure that we don't start the process twice if 
			// FileWatcher throws the filename twice or more
			AddInProgress = true;
			return true;
		}
		
		// This function is used to select which synchronization icon appears as a status light on the FileExplorer grid.
		public int IconStatus ()
		{
			int iconStatus = -1;
			
			// Icon codes: 1 checked out by this user, 3 not in sync, 2 checked out by someone
			// else, 0 in sync; a check out by this user wins over any status.
			if (CheckOutUserUniqueId == GetSettings().UserUniqueId)
			{
				iconStatus = P2PConst.ICON_CHECKOUT_ME;
			}
			else if (SyncStatus != FileSyncStatus.InSync)
			{
				iconStatus = P2PConst.ICON_SYNC_ERROR;
			}
			else if (CheckOutUserUniqueId != 0)
			{
				iconStatus = P2PConst.ICON_CHECKOUT_OTHER;
			}
			else
			{
				iconStatus = P2PConst.ICON_SHARED;
			}

			return iconStatus;
		}
		
		// A file is uploaded to the server, and the server responds with the new version
		// If the file has changed since the file was uploaded, we've got to update the file in the FLE
		// and everywhere else so it won't show up in the FLE as needing to be updated.
		public bool HandlePostServerUpdate (int version)
		{
			// If the disk has not changed since the upload, the server version is taken as current
			// and the file is marked InSync.
			if (LocalModifiedDate == GetModifiedDateFromDisk())
			{
				Version = version;
				LocalVersion = Version;
				ModifiedDate	= LocalModifiedDate;
				CheckSum 	= LocalCheckSum;
				SyncStatus 	= FileSyncStatus.InSync;
				FileSize 		= Utilities.GetSizeOfFile(GetFullPathName());

				_fileSignals.FileUpdated.Invoke(this);
				Save();
				return true;
			}
			
			// The disk changed during the upload, so only LocalVersion moves up and the file stays
			// out of sync for another upload.
			LocalVersion = version;
			Save();
			return false;
		}
		
		public void BackupDueToConflict ()
		{
			// Don't make backups for read only files
			if (Team.Rights != UserRights.ReadOnly)
			{
				string backupFile = AddSuffixToFilename (GetSettings().UserName + " (" + GetSettings().DeviceName + ")'s backup", false);
			}
		}
		
		public void CreateFilenameTooLongWarning ()
		{
			ProblemFile pf = new ProblemFile(_eventManager, _fileManager);
			pf.LocalFilename = GetFullPathName();
			pf.FileUniqueId = UniqueId;
			pf.TeamUniqueId = TeamUniqueId;
			pf.InsertDate = DateTime.Now.ToString ("yyyy-MM-dd HH:mm:ss");
			pf.Filename = GetFullPathName();
			pf.Problem = ProblemOperation.FilenameTooLong;
			pf.Save();
			
			SetSyncStatus (FileSyncStatus.SyncError);
		}
		
		public bool HandlePreServerUpdate ()
		{
			// Files checked out by another user are never uploaded from here.
			if (CheckOutUserUniqueId != 0 && CheckOutUserUniqueId != GetSettings().UserUniqueId)
			{
				Logger.Add ("Not updating server for file " + Filename + ", file is checked out.");
				return false;
			}

			if (UpdateInProgress)
			{
				// This file is being updated, skip this step, we'll do it later
				Logger.Add ("Not updating server for file " + Filename + ", file update already in progress.");
				return false;
			}
	
			if (!IOFile.Exists(GetFullPathName()))
			{
				// File attributes are not available, it's locked by another program
				Logger.Add ("Not updating server for file " + Filename + ", file attributes not available.");
				return false;
			}
			
			System.IO.FileInfo fi = new FileInfo (GetFullPathName());
			
			LocalModifiedDate = Utilities.DateToString(fi.LastWriteTimeUtc);
			long localFileSize = fi.Length;
			LocalCheckSum = IOFile.GetMd5CheckSumOverlapped (GetFullPathName(), true).ToLower();
			
			// get time since modified in seconds
			long secondsDiff = (long)(DateTime.Parse (LocalModifiedDate) - DateTime.Parse(ModifiedDate)).TotalSeconds;

			if (FileSize == localFileSize && LocalCheckSum == CheckSum && secondsDiff <= 2)
			{
				Logger.Add("Not updating server for file " + Filename + ", file hasn't changed, checksum = " + LocalCheckSum, false);
				return false;
			}
			
			// shouldn't happen as we handle renames before updates, but if it happens somehow, don't upload the data
			if(Filename != LocalFilename)
			{
				// we'll leave it, in case any peers try to sync from us before the rename is handled.
				Logger.Add ("In File.HandlePreServerUpdate, Filename != _localFilename: " + Filename + " != " + LocalFilename);
				Logger.DebugOutput ("Setting _localFilename to Filename so if any peers try to sync from me we'll let them.");
				LocalFilename = Filename;
			}
			
			// For eml files with unchanged content only the time is reset and no upload is made.
			if (IOFile.GetExtension (Filename) == "eml" && LocalCheckSum == CheckSum)
			{
				IOFile file = new IOFile();
				if (file.Create (GetFullPathName(), FileAccess.Write, FileShare.Read, null, FileMode.Open, System.IO.FileAttributes.Normal, null, true))
				{
					file.SetTime (LocalModifiedDate);
					Logger.DebugOutput ("Ignoring update for " + Filename + ", was probably changed by Search Protocol Host");
				}
				return false;
			}
			
			// the file needs to be updated on the server, do that
			// the file size is required to be updated in the network size, and file size must be correct
			if (Team != null)
			{
				// The network size changes by the size difference before FileSize is updated.
				Team.UpdateNetworkSize(localFileSize - FileSize);
			}
			Save();
			UpdateInProgress = true;			
			return true;
		}
		
		public static bool Sort (File elem1, File elem2)
		{
			return ( string.Compare (elem1.Filename, elem2.Filename, StringComparison.OrdinalIgnoreCase) < 0);
		}
		
		// For various reasons, we're out of sync.
		// If the date on disk up to two seconds later than the LocalModifiedDate, the user modified it
		// and the we've not noticed!  If the local checksum is different from the checksum stored in the database, the local is unknown
		// and we should back it up.
		public void MakeBackupIfNeccessary ()
		{
			string diskModifiedDate = GetModifiedDateFromDisk();
			DateTime ddt = DateTime.Parse (diskModifiedDate);
			// No backup is made for locked or missing files, or for a file never synced locally.
			if (!IsLockedForReadAndWrite() && IOFile.Exists(GetFullPathName()) && !String.IsNullOrEmpty(LocalModifiedDate))
			{
				if ((ddt - DateTime.Parse (LocalModifiedDate)).TotalSeconds > 2 && diskModifiedDate!= ModifiedDate)
				{
					// Backup files as necessary
					Logger.DebugOutput ("Attempting to backup " + Filename + ", difference between date on disk and LocalModifiedDate is > 2 seconds.");
					string md5CheckSum = IOFile.GetMd5CheckSumOverlapped (GetFullPathName(), true);
					Logger.DebugOutput ("Checksum on disk is " + md5CheckSum + ", checksum in data.db is " + LocalCheckSum);
					// A disk checksum equal to LocalCheckSum means the content is the same and
					// only the time changed, so no backup is needed.
					if (md5CheckSum != LocalCheckSum)
					{
						BackupDueToConflict();
					}
					else	// we haven't modified the md5 checksum in the database, and, the date seems 1 to 2 seconds off.  Then do *nothing*
					{
						Logger.DebugOutput ("Backup will not be made, checksums are the same");
					}
				}
			}	
		}
		
		public void OnUpdateFileLocked ()
		{
			ProblemFile pf = new ProblemFile(_eventManager, _fileManager);
			pf.LocalFilename = GetFullPathName();
			pf.FileUniqueId = UniqueId;
			pf.TeamUniqueId = TeamUniqueId;
			pf.InsertDate = Utilities.DateToString (DateTime.Now);
			pf.Filename = GetFullPathName();
			pf.Problem = ProblemOperation.UpdateFileLocked;
			pf.Save();

			OnSyncError ();
		}
		
		public void OnIncorrectChecksum ()
		{
			ProblemFile pf = new ProblemFile(_eventManager, _fileManager);
			pf.LocalFilename = GetFullPathName();
			pf.FileUniqueId = UniqueId;
			pf.TeamUniqueId = TeamUniqueId;
			pf.InsertDate = Utilities.DateToString (DateTime.Now);
			pf.Filename = GetFullPathName();
			pf.Problem = ProblemOperation.IncorrectChecksum;
			pf.Save();

			OnSyncError ();
		}

		// Called when data is received from an incoming file transfer
		public void UpdateProgress (ulong bytesReceived)
		{
			// This function is not currently used.
		}
		
		public bool GetChangedWhileOnline ()
		{
			return ChangedWhileOnline;
		}
		
		public ulong GetSourcePeerUniqueId ()
		{
			return SourcePeerUniqueId;
		}
		
		public bool GetMultiProxy ()
		{
			return MultiProxy;
		}
		
		public ulong GetDownloadPriority ()
		{
			return DownloadPriority;
		}
		
		public int GetChecksumMismatchCount ()
		{
			// Always returns 0.
			// This guard is to prevent an endless loop of downloads, and at least prevents excessive bandwidth usage.
			return 0;
		}
		
		public void ResetChecksumMismatch ()
		{
			_checksumMismatchCount = 0;
			_lastChecksum = String.Empty;
		}
		
		public void ChecksumMismatch (string receivedChecksum)
		{
			// The count rises only when the same wrong checksum arrives again; a different one
			// restarts the count.
			if (String.Compare(_lastChecksum, receivedChecksum, StringComparison.OrdinalIgnoreCase) == 0)
			{
				_checksumMismatchCount++;
			}
			else
			{
				ResetChecksumMismatch ();
			}
			_lastChecksum = receivedChecksum;
		}
		
		public bool IsUpdateInProgress ()
		{
			return UpdateInProgress;
		}
		
		public Team GetTeam ()
		{
			return Team;
		}
		
		// In the special case of a downloading a file failing, and the file being new, the client including in the
		// synced folder will have a working tree that is different from the server.  To correct this, we create a skeleton
		// file.  This will move the filesystem working tree back into sync with the original.  This has the additional benefit
		// of generating a 'file change' notification - the file will not be represented in the tree because the download
		// will have not completed normally.
		public void CreatePlaceholderFile ()
		{
			if (Team != null && Team.WatchFolder)
			{
				string filename = GetFullPathName() + ".syn";
				// A placeholder is made only when neither the file nor its .syn file exists, so
				// existing data is never replaced.
				if (!IOFile.Exists(filename) && !IOFile.Exists(GetFullPathName()))
				{
					Directory.CreateDirectory (IOFile.GetFolder(filename));
					IOFile file = new IOFile();
					if (!file.Create (filename, FileAccess.Write, FileShare.None, null, FileMode.Create, System.IO.FileAttributes.Normal))
					{
						Logger.Add("Unable to create placeholder file " + filename);
					}
					file.Close ();
				}
			}
		}
		// Called after local file has been synced with cloud server copy.  Send an update to the cloud.
		public void UpdateOnServer ()
		{
			// make sure the file is latest before sending file it out for an rename update
			if (IsLatest (false))
			{
				List<string> fileNames = new List<string>();
				fileNames.Add (GetFullPathName());
				_fileManager.StartMultipleServerUpdate(fileNames, ServerUpdate.eInterface.UPDATE_FILE, TeamUniqueId);
			}
		}
		// Called after file is renamed
		public void DeleteOnServer ()
		{
			List<ulong> fileIds = new List<ulong>();
			
			fileIds.Add (UniqueId);
			_fileManager.StartMultipleServerUpdate (fileIds, ServerUpdate.eInterface.DELETE_FILES, TeamUniqueId);
		}
		
		// Retrieves a fresh copy of the file from the server, overwriting the local file on disk.
		public void Resync ()
		{
			_fileManager.ResyncFile (GetUniqueId ());
		}
		
		public void PostResync ()
		{
			if (_eventManager.PerformIocpCrossThreadCall ())
			{
				// Resync is run on the event thread through a completion packet instead of being
				// called directly here.
				System.Reflection.MethodBase method = typeof(File).GetMethod("Resync");

				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, method, this);
				_eventManager.AsyncCallInThread (packet);
			}
		}
		
		private void SetTempUniqueId ()
		{
			UniqueId = _fileManager.GetTempFileUniqueId ();
		}
		
		// A name relative to the team share path must not step out of it through parent folder segments.
		private static bool IsWithinShare (string relativeName)
		{
			if (String.IsNullOrEmpty (relativeName))
			{
				return true;
			}
			foreach (string segment in relativeName.Split (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
			{
				if (segment == "..")
				{
					return false;
				}
			}
			return true;
		}
		
		private bool Retrieve (string fullPathName)
		{
			return base.Retrieve (fullPathName);
		}
		
		private bool Retrieve (string relativeName, ulong teamUniqueId)
		{
		    return base.Retrieve (relativeName, teamUniqueId);
		}
		
		private bool Retrieve (ulong uniqueId)
		{
			return base.Retrieve (uniqueId);
		}
		
		private void ProcessFolderAddOrRename (XmlElement element)
		{
			ulong serverFolderId = UInt64.Parse(element.GetAttribute("UniqueId"));
			string origFilename = element.GetAttribute("Filename");
			Folder folder = _fileManager.GetFolder(serverFolderId);
			if (folder != null)	// folder exists
			{
				// Process rename
				if (folder.Name != origFilename)
				{
					string previousFolderName = folder.Name;
					// Both the old and the new name are put on the ignore list so the watcher
					// events caused by this rename are not sent back to the server as local
					// changes.
					IgnoreNextChange (folder.Name, folder.TeamUniqueId); // ignore spurious filewatcher notifications = protected
					IgnoreNextChange (origFilename, folder.TeamUniqueId); // ignore spurious filewatcher notifications = protected
					folder.Rename (origFilename);
					ProblemFile.HandleFolderAdded (folder.FullPath(), folder.TeamUniqueId);
					
					NotifyGuiFileSystem (new ModifiedItem() {Action = FileNotifyAction.FILE_ACTION_RENAMED_OLD_NAME, Name = previousFolderName, NewName = origFilename, ActionTime = Utilities.UInt64UtcNow(), UniqueId = folder.UniqueId, TeamUniqueId = folder.TeamUniqueId});
				}
			}
			else // folder doesn't exist
			{
				folder = new Folder(_eventManager, _fileManager);
				folder.UniqueId = serverFolderId;
				folder.Name = origFilename;
				folder.TeamUniqueId = UInt64.Parse(element.GetAttribute("TeamUniqueId"));

				Team team = _workspaceManager.GetTeam(folder.TeamUniqueId);
				// Without a known team the folder has no share path to live under, so it is
				// neither saved nor announced.
				if(team != null)
				{
					folder.SharePath = team.SharePath;
					
					folder.ShortPath = Utilities.GetShortFilename(folder.FullPath());
					_fileManager.UpdateFolderIndex (folder);
					folder.Save();
					ProblemFile.HandleFolderAdded (folder.FullPath(), folder.TeamUniqueId);
					NotifyGuiFileSystem (new ModifiedItem() {Action = FileNotifyAction.FILE_ACTION_ADDED, Name = origFilename, ActionTime = Utilities.UInt64UtcNow(), UniqueId = folder.UniqueId, TeamUniqueId = folder.TeamUniqueId});
				}
				else
				{
					Logger.Add("File.ProcessFolderAddOrRename - no team uniqueId " + UInt64.Parse(element.GetAttribute("TeamUniqueId")));
				}
			}
		}


		private bool ProcessUpdate (XmlElement element, bool checkIfExists = true)
		{
			// Load in the shared data
			// Filename
			Filename = element.GetAttribute("Filename");
			// 252 characters is the limit used throughout this class; longer paths skip every disk
			// step below and are handled only as errors.
			bool filenameTooLong = GetFullPathName().Length > 252;
			if(filenameTooLong)
			{
				Logger.Add ("Filename for " + UniqueId + " is too long: '" + GetFullPathName());
			}
			// If the database record has changed, then we're going to have to update the file on disk
			if(checkIfExists && !IOFile.Exists(TeamSharePath + LocalFilename) && !filenameTooLong)
			{
				SetSyncStatus (FileSyncStatus.SyncRequired);
			}
			// Update the 8.3 filename in case it's changed
			if(TeamWatchFolder)
			{
				ShortFilename = Utilities.GetShortFilename (GetFullPathName());
			}
			
			// OwnerUser
			OwnerUser = element.GetAttribute("OwnerUser");
			SourcePeerUniqueId = Utilities.GetXmlAttributeULong (element, "SourcePeerUniqueId");

			ulong newCheckoutUserId = Utilities.GetXmlAttributeULong(element, "CheckOutUserUniqueId");
			CreatorPeerUniqueId = Utilities.GetXmlAttributeULong (element, "CreatorPeerUniqueId");
			// The check-out signal is raised before the new id is stored so listeners still see
			// the old value while comparing.
			if (CheckOutUserUniqueId != newCheckoutUserId)
			{
				_fileSignals.FileCheckOutChanged.Invoke (this);
			}
			CheckOutUserUniqueId = newCheckoutUserId;
			bool storedFlagChanged = false;
			if (GetSettings().SaFEnabled)
			{
				bool origStored = Stored;
				Stored		= (Utilities.GetXmlAttributeLong (element,"Stored") != 0);
				storedFlagChanged = (origStored != Stored);
			}
			else
			{
				Stored = false;
			}
			// MultiProxy is taken from the message only when the source peer cannot be reached
			// directly; otherwise it is always false.
			bool origMultiProxy = MultiProxy;
			MultiProxy	= false;
			Peer peer;
			if (_eventManager.WorkspaceManager.GetPeer (out peer, SourcePeerUniqueId))
			{
				if (peer.CanConnectTo == Peer.PeerConnectionType.DC_CANT_CONNECT)
				{
					MultiProxy = (Utilities.GetXmlAttributeInt (element,"MultiProxy") != 0);
				}
			}
			// Checksum
			string newCheckSum = element.GetAttribute("CheckSum");
			// A new server checksum that differs from the local one means the disk copy is
			// outdated and must be downloaded again.
			if(LocalCheckSum != newCheckSum && !filenameTooLong)
			{
				string tmpFilename = GetFullPathName() + ".syn";
				// If the file is an empty .syn file, it's probably the incorrect .syn file from a failed download
				long filesize = IOFile.GetSize (tmpFilename);
				if (filesize > 0)
				{
					CreatePlaceholderFile();
				}
				// delete stf.syn file if it exists
				IOFile.Delete (GetFullPathName() + ".stf.syn", true);
				SetSyncStatus (FileSyncStatus.SyncRequired);
			}
			// Version
			Version	= int.Parse(element.GetAttribute("Version"));
			// The old CheckSum is compared before it is overwritten, so FileUpdated fires only
			// when the server content really changed.
			if (CheckSum != newCheckSum)
			{
				_fileSignals.FileUpdated.Invoke (this);
				ResetChecksumMismatch ();
			}
			else if (!Stored && origMultiProxy && !MultiProxy && !IsLatest(false))
			{
				// file needs to be downloaded
				_fileSignals.FileUpdated.Invoke (this);
			}
			CheckSum = newCheckSum;
			// File size - remove the older filesize from networksize
			long newFileSize = Utilities.GetXmlAttributeLong (element, "FileSize");
			if (Team != null)
			{
				// Network size is changed by the difference between the new and old size, and only
				// for files from other peers, since local adds already counted their own size.
				if(SourcePeerUniqueId != _workspaceManager.LocalPeerUniqueId())
				{
					Team.UpdateNetworkSize (newFileSize-FileSize);	// current database size minus original size is deduction
				}
			}
			FileSize = newFileSize;

			// file is 0 bytes, there is no FileUpdated event, remove 0 bytes file here so we can set Insync status and clear and .syn file
			if(FileSize == 0 && !filenameTooLong)
			{
				if (!IOFile.Exists (TeamSharePath + LocalFilename))
				{
					// File doesn't exist, create it locally
					IOFile file = new IOFile();
					if (file.Create (GetFullPathName(), FileAccess.Write, FileShare.Read, null, FileMode.Create, System.IO.FileAttributes.Normal, null, true))
					{
						file.Close();
						SetSyncStatus (FileSyncStatus.InSync);
					}
				}
				IOFile.Delete (GetFullPathName() + ".syn", true);
			}
			// Modification date
			ModifiedDate = element.GetAttribute("ModifiedDate");
			
			// If we changed the database record, but local record and on disk file are insync
			// ensure that the local on disk tracking data is set to the database data
			if (LocalCheckSum == newCheckSum && !filenameTooLong && IsLatest(true)) // skip the file modification date with the 'true' flag as the modified date may differ from the database. There should be other error checking, such as checksum to prevent other issues.
			{
				SetSyncStatus (FileSyncStatus.InSync, false);
				
			}

			// Both arguments are the new check-out id read again from the same element, so the old
			// and new values passed here are always equal.
			SetReadOnlyAttribute (Utilities.GetXmlAttributeULong (element, "CheckOutUserUniqueId"), CheckOutUserUniqueId);
			if (MultiProxy && Stored)
			{
				_fileSignals.FileStored.Invoke (this);
			}

			Save ();
			// Saved before the read only flag is set; read only and modify own rights lock the
			// file again after any write above.
			if(Team.Rights == UserRights.ReadOnly)
			{
				Utilities.SetReadOnly (GetFullPathName(), true);
			}
			if((Team.Rights == UserRights.ModifyOwn) && !_workspaceManager.CanModify(this))
			{
				Utilities.SetReadOnly (GetFullPathName(), true);
			}

			NotifyGuiFileSystem (new ModifiedItem() {Action = FileNotifyAction.FILE_ACTION_MODIFIED, Name = Filename, ActionTime = Utilities.UInt64UtcNow(), UniqueId = UniqueId, TeamUniqueId = TeamUniqueId});
			return true;
		}

		private void HandleRename (XmlElement element, bool checkIfExists)
		{
			// Handle a file rename
			string teamPath = TeamSharePath;
			// to is new name
			string from = teamPath + Filename;
			string to = teamPath + element.GetAttribute("Filename");
			// The disk rename only happens when the database name and the local name agree
			// ignoring case; otherwise the local copy is not where this record expects it.
			if(string.Equals(Filename, LocalFilename, StringComparison.OrdinalIgnoreCase))
			{
				// database is up to date, rename the local copy
				Filename = element.GetAttribute("Filename");
				LocalFilename = Filename;

				if(TeamWatchFolder)
				{
					ShortFilename = Utilities.GetShortFilename(GetFullPathName());
				}

				// base.Save is used so the override's signals and unread handling do not run for
				// this intermediate state; the index is then updated by hand.
				base.Save(); // normally we do not want old file updates
				_fileManager.UpdateFileIndex (this);

				// this is a rename to a new name, which just might be the same, but differently cased name...
				if(string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
				{
					// we're performing a case rename - need to delete .syn file, because file was modified locally, not as a result of a server operation
					System.IO.File.Delete (from + ".syn");
					
					if (IOFile.Exists (to) ||  Directory.Exists (to))
					{
						if (!IsLocalFileLatest())
						{
							BackupDueToConflict();
						}
					}
					
				}
				// A new path over 252 characters is not renamed on disk; a warning is recorded
				// only when the old path was within 260 characters.
				if(GetFullPathName().Length > 252)
				{
					if((teamPath + OrigFilename).Length <= P2PConst.MAX_PATH)
					{
						CreateFilenameTooLongWarning ();
						Save();
					}
				}
				else if (IOFile.Exists (from) && !IOFile.Exists (to))
				{
					IgnoreNextChange (from);
					IgnoreNextChange (to);
					if (!IOFile.Rename (from, to, 0, false))
					{
						// following code processes outstanding file events after a rename failure
						// this is here to ensure that folder or file delete events do not cause the FLE folder view to remove
						// the file/folder whilst the file/folder is still locked
						FolderChange fc = _eventManager.GetFolderChange (TeamUniqueId);
						if (fc != null)
						{
							fc.ProcessNewModifiedItems ();
						}
						ProblemFile pf = new ProblemFile(_eventManager, _fileManager);
						pf.LocalFilename = from;
						pf.FileUniqueId = UniqueId;
						pf.TeamUniqueId = TeamUniqueId;
						pf.InsertDate = Utilities.DateToString (DateTime.Now);
						pf.Filename = to;
						// If the plain names match only the folder changed, so the problem is
						// recorded as a move rather than a rename.
						if (GetNameOnly (from).ToLower() == GetNameOnly (to).ToLower())
						{
							//Move
							pf.Problem = ProblemOperation.MoveFileLocked;
						}
						else
						{
							//Rename
							pf.Problem = ProblemOperation.RenameFileLocked;
						}
						
						pf.Save ();
						
						SyncStatus = FileSyncStatus.SyncError;
						Save();
						checkIfExists = false;
						_renameLocked = true;
					}
				}
				else
				{
					CreatePlaceholderFile();
				}
			}
			NotifyGuiFileSystem (new ModifiedItem() {Action = FileNotifyAction.FILE_ACTION_RENAMED_OLD_NAME, Name = from.Remove (0, teamPath.Length), NewName = to.Remove (0, teamPath.Length), ActionTime = Utilities.UInt64UtcNow(), UniqueId = UniqueId, TeamUniqueId = TeamUniqueId});
		}

		// Small wrapper to catch reasons where we process a FileDelete without having processed a FileAdd or FileUpdate
		// This happens when the user starts sync, shares the folder (starting a fileupdate sync operation), and then
		// deletes the file.
		private bool CreateNewSharedFile (XmlElement baseCopy)
		{
			Team team;
			// if a peer isn't connected to the server, we process any updates in order as their database id's arrive, so this situation shouldn't occur
			if (baseCopy != null)
			{
				UniqueId = UInt64.Parse(baseCopy.GetAttribute("UniqueId"));
				Filename = baseCopy.GetAttribute("Filename");
				LocalFilename = Filename;
				TeamUniqueId = UInt64.Parse(baseCopy.GetAttribute("TeamUniqueId"));
				SourcePeerUniqueId = Utilities.GetXmlAttributeULong (baseCopy, "SourcePeerUniqueId");
				OwnerUser = baseCopy.GetAttribute("OwnerUser");
				CheckOutUserUniqueId = Utilities.GetXmlAttributeULong (baseCopy, "CheckOutUserUniqueId");
				ModifiedDate = baseCopy.GetAttribute("ModifiedDate");
				LocalModifiedDate = baseCopy.GetAttribute("LocalModifiedDate");
				Version = int.Parse(baseCopy.GetAttribute("Version"));
				LocalVersion = Utilities.GetXmlAttributeInt (baseCopy, "LocalVersion");
				SyncType = Utilities.GetXmlAttributeLong (baseCopy, "SyncType");
				SyncStatus = (FileSyncStatus)(int)Utilities.GetXmlAttributeLong (baseCopy, "SyncStatus");
				CreatorPeerUniqueId = Utilities.GetXmlAttributeULong (baseCopy, "CreatorPeerUniqueId");
				CheckSum = baseCopy.GetAttribute("CheckSum");
				long newFilesize = long.Parse(baseCopy.GetAttribute("FileSize"));
				team = _workspaceManager.GetTeam (TeamUniqueId);
				if (team != null)
				{
					// As in ProcessUpdate, only files from other peers change the team network
					// size.
					if(SourcePeerUniqueId != _workspaceManager.LocalPeerUniqueId())
					{
						team.UpdateNetworkSize (newFilesize-FileSize);	// current database size minus original size is deduction
					}
				}
				FileSize = newFilesize;
				MultiProxy = false;
				Peer peer;
				if (_workspaceManager.GetPeer (out peer, SourcePeerUniqueId))
				{
					if (peer.CanConnectTo == Peer.PeerConnectionType.DC_CANT_CONNECT)
					{
						MultiProxy = (Utilities.GetXmlAttributeLong (baseCopy,"MultiProxy") != 0);
					}
				}

				if (GetSettings().SaFEnabled)
				{
					Stored		= (Utilities.GetXmlAttributeLong (baseCopy,"Stored") != 0);
				}
				else
				{
					Stored = false;
				}
			}
			team = _workspaceManager.GetTeam(TeamUniqueId);
			if (team != null)
			{
				TeamSharePath 		= team.SharePath;
				TeamWatchFolder 	= team.WatchFolder;
			}
			else
			{
				return false;
			}
	
			if (TeamWatchFolder)
			{
				// Trigger read of file, ensures OS does not creat 8.3 filenames for files matching long filenames
				ShortFilename = Utilities.GetShortFilename(GetFullPathName());
			}
			
			ProblemFile.HandleFileAdded (GetFullPathName());
			
			// New functionality: A shared file posted by us should not notify on the GUI as unread
			Peer p;
			if (_workspaceManager.GetPeer (out p, SourcePeerUniqueId))
			{
				// Files shared from this user's own account, on any device, are never shown as
				// unread. The emails are compared without regard to case.
				if (p.Email.ToUpper() == GetSettings().Email.ToUpper())
				{
					Unread = false;
				}
			}
			// Over long paths get a warning and SyncError in place of a placeholder, since no file
			// can be created at that path.
			if (GetFullPathName().Length > 252)
			{
				CreateFilenameTooLongWarning ();
			}
			else
			{
				CreatePlaceholderFile ();
			}
			
			// The file will temporarily be left in SyncRequired
			
			Save(); // saves with existing uniqueId

			return true;
		}
		
		// a server side add is a client side add
		private void ProcessFileUpdate (XmlElement element)
		{
			ChangedWhileOnline = _workspaceManager.IsOnline ();
			
			// Frequently, there won't be an associated File record.  This will result in an add call back on the clients end, which will notify the other client of the file add
			if (UniqueId == 0)
			{
				// CreateNewSharedFile fills the record from the same element and returns false
				// only when the team is not found, in which case nothing further is processed.
				if (!CreateNewSharedFile (element))
				{
					return; // team is not there
				}
				// we need to see if the file is actually there - it may be a double add, so if the file exists and matches we save the db without flagging sync required
				if (IsLocalFileLatest ())
				{
					SetSyncStatus (FileSyncStatus.InSync, false);
					Save();
				}
				else if (!IOFile.Exists (GetFullPathName()))
				{
					NewlyAddedFileDoesNotExist = true;
				}
			}
			
			// checkIfExists is cleared after a failed rename, so ProcessUpdate keeps the
			// SyncError set by HandleRename.
			bool checkIfExists = true;
			_renameLocked = false;
			// The rename runs before ProcessUpdate because ProcessUpdate overwrites Filename from
			// the element; after that the two names would already match and the rename would be
			// lost.
			if (Filename != element.GetAttribute("Filename"))
			{
				// HandleRename only moves the file on disk when Filename and LocalFilename agree
				// ignoring case; otherwise it only sends the GUI rename notice.
				HandleRename (element, checkIfExists);
				checkIfExists = !_renameLocked;
			}
			ProcessUpdate (element, checkIfExists);
		}
		
		// Small wrapper for File.ProcessServerData()
		private void ProcessFileDelete (XmlElement element)
		{
			if (!_eventManager.IgnoredObjects.IsNotShared(GetFullPathName(), TeamUniqueId))
			{
				// delete in db, whether it exists locally or not...
				_fileManager.HandleFileDeletedAll (UniqueId);
				// A file already deleted locally, or one that is the target of a local rename,
				// must not be deleted again on disk.
				if (!LocalFileDeleted && !RenameDestinationDontDelete)
				{
					bool rollToRecycleBin = false;
					if(Team != null)
					{
						if(!Team.WatchFolder)
						{
							// For a team without a watch folder the deleted file goes to the
							// recycle bin rather than being removed for good.
							rollToRecycleBin = true;
						}
					}
					// A failed delete, usually because the file is locked, is recorded as a
					// problem file so it can be retried later.
					if (!IOFile.Delete (GetFullPathName(), !rollToRecycleBin))
					{
						ProblemFile pf = new ProblemFile(_eventManager, _fileManager);
						pf.LocalFilename = GetFullPathName();
						pf.FileUniqueId = UniqueId;
						pf.InsertDate = Utilities.DateToString (DateTime.Now);
						pf.Filename = GetFullPathName();
						pf.Problem = ProblemOperation.DeleteFileLocked;
						pf.TeamUniqueId = TeamUniqueId;
						pf.Save ();
					}
					else
					{
						Utilities.SHChangeNotify (WinAPI.HChangeNotifyEventID.SHCNE_DELETE, WinAPI.HChangeNotifyFlags.SHCNF_PATHW, GetFullPathName(), null);
					}
				}
				// The rename flag only protects against one delete, so it is cleared once a delete
				// message has been handled.
				RenameDestinationDontDelete = false;
			}
			// The GUI notice is queued before Delete so it still uses the relative name and ids of
			// the record being removed.
			NotifyGuiFileSystem (new ModifiedItem() {Action = FileNotifyAction.FILE_ACTION_REMOVED, Name = GetRelativePathName(), ActionTime = Utilities.UInt64UtcNow(), UniqueId = UniqueId, TeamUniqueId = TeamUniqueId});
			Delete (true);
		}
		
		public void NotifyGuiFileSystem (ModifiedItem modItem)
		{
			FileSystemEvent fileEvent = new FileSystemEvent();

			fileEvent.Event = EventType.FileSystem;
			fileEvent.Item = modItem;
			
			fileEvent.Item.TeamUniqueId = modItem.TeamUniqueId;
			_eventManager.GuiWorkerComm.ToGuiCommands.Enqueue (fileEvent);
			_eventManager.GuiWorkerComm.NotifySubscriber();
		}

		public int CompareTo (object obj)
		{
		    if (obj == null) return 1;
		    File otherFile = (File) obj;
		    // Orders by UniqueId only; files with equal ids compare equal whatever their names.
		    if (UniqueId < otherFile.UniqueId) return -1;
		    if (UniqueId > otherFile.UniqueId) return 1;
		    return 0;
		}

	}
}
