using System;
using System.Collections.Generic;
using System.IO;

namespace WELVAVIA.X
{
	/// <summary>
	/// A stored sync warning. Each Try method attempts a fix and deletes the warning once it is
	/// gone. A static in-memory copy of all warnings answers the path checks.
	/// </summary>
	public class ProblemFile : ProblemFileEntity
	{
		private string _errorDescription;
		private FileManager _fileManager;
		private EventManager _eventManager;

		public ProblemFile(EventManager eventManager, FileManager fileManager)
		{
			_eventManager = eventManager;
			_fileManager = fileManager;
		}	// CTOR
		
		~ProblemFile()
		{
		}	// DTOR

		public ProblemFileResult TryResolve(int option = 0)
		{
			// When called off the owning thread, the call is marshalled to that thread with the
			// same option and its result returned. The rest of the method runs only there.
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, new object[] { option });
				return (ProblemFileResult)_eventManager.CallInThread(packet);
			}	// IF

			// reset error description
			_errorDescription = String.Empty;

			ProblemFileResult result;
			switch (Problem)
			{
				case ProblemOperation.NoProblem:
					result = ProblemFileResult.AlreadySolved;
					break;
				case ProblemOperation.RenameFileLocked:
					result = TryRenameFile();
					break;	
				case ProblemOperation.MoveFileLocked:
					result = TryRenameFile(true);
					break;	
				case ProblemOperation.DeleteFileLocked:
					result = TryDeleteFile(option);
					break;	
				case ProblemOperation.UpdateFileLocked:
					result = TryUpdateFile();
					break;	
				case ProblemOperation.IncorrectChecksum:
					result = TryUpdateFile(true, (option == 1));
					break;	
				case ProblemOperation.ConflictRename:
					switch (option)
					{
						case 0:	// delete resolution
							result = DeleteConflictBackup();
							break;
						// Option 1 is kept only to reject it, and falls through to
						// InvalidOperation.
						case 1:	// "make the latest version the master" resolution is no longer supported
							Logger.DebugOutput("The option to make a file backup the latest version has been removed.");
							result = ProblemFileResult.InvalidOperation;
							break;
						case 2:	// delete everything collectively
							// Removes only the warning and touches no file on disk.
							Delete();
							result = ProblemFileResult.Success;
							break;
						default:
							result = ProblemFileResult.InvalidOperation;
							break;
					}	// SWITCH
					break;
				case ProblemOperation.DeleteFolderLocked:
					result = TryDeleteFolder();
					break;	
				case ProblemOperation.AddFileLocked:
					result = TryAddFile();
					break;
				case ProblemOperation.FilenameTooLong:
					result = TrySyncTooLongFilename();
					break;
				default:
					result = ProblemFileResult.InvalidOperation;
					break;
			}	// SWITCH
			
			// log error
			if (!String.IsNullOrEmpty(_errorDescription))
			{
				Logger.DebugOutput("Sync warning resolve for " + UniqueId + ":\r\n" + _errorDescription);
			}	// IF
			
			return result;
		}	// TryResolve
		
		/// <summary>
		/// Handles a rename or move that could not be applied locally. The move flag changes only
		/// the wording of the failure message.
		/// </summary>
		public ProblemFileResult TryRenameFile(bool move = false)
		{
			File file;
			if (!_fileManager.GetFile(out file, FileUniqueId))
			{
				return ProblemFileResult.NotShared;
			}
			
			File file2;
			// If the old path is itself a shared file, it is tracked again and the warning no
			// longer applies.
			if (_fileManager.GetFile(out file2, LocalFilename))
			{
				this.Delete();
				return ProblemFileResult.AlreadySolved;
			}

			// The comparison ignores case, so a target that differs only in case counts as already
			// done.
			if (LocalFilename.ToUpper() == file.GetFullPathName().ToUpper())
			{
				this.Delete();
				return ProblemFileResult.AlreadySolved;
			}

			// does the file match the server disk?
			if (file.IsLocalFileLatest())
			{
				file.SetSyncStatus(FileSyncStatus.InSync);
				file.Save();

				if ((!IOFile.Exists(LocalFilename)) && (!Directory.Exists(LocalFolder)))
				{
					// nothing exists at the local filename, so delete the warning
					this.Delete();
				}
				else
				{
					bool doesFileExist = false;
					if (IOFile.Exists(LocalFilename))
					{
						FileInfo info = new FileInfo(LocalFilename);
						doesFileExist = true;
						DateTime lastWriteTime = info.LastWriteTimeUtc;
						// The file counts as a leftover only if its length matches and its time is
						// within 2 seconds. For example, 10:00:00 against 10:00:01.5 passes and
						// 10:00:00 against 10:00:03 does not.
						if ((info.Length == file.FileSize) && (Utilities.DiffSeconds(lastWriteTime, DateTime.Parse(file.ModifiedDate)) < 2))
						{
							// time for both is within 2 seconds, they are the same file, delete it
							if (IOFile.Delete(LocalFilename, false))
							{
								Logger.DebugOutput("ProblemFile.Resolve: Deleted leftover file from disk " + LocalFilename);
								doesFileExist = false;
							}	// IF
						}
						else
						{
							// the time is different, so add it

							// reset base path in case the user just changed the team share path
							string relativeFilename = LocalFilename.Substring(file.TeamSharePath.Length);
							// The warning is deleted before the file is queued as a new item, so
							// the add is not blocked by its own warning in ShouldAddFile.
							this.Delete();
							FolderChange folderChange = _eventManager.GetFolderChange(file.TeamUniqueId);
							if (folderChange != null)
							{
								folderChange.AddModifiedItem(relativeFilename, FileNotifyAction.FILE_ACTION_ADDED, true);
							}	// IF
						}	// ELSE
					}	// IF
					
					// if on-disk file is not found, or it was not a file, check directory
					bool doesFolderExist = false;
					if (!doesFileExist && !String.IsNullOrEmpty(LocalFolder) && Directory.Exists(LocalFolder))
					{
						doesFolderExist = true;
						Folder folder = new Folder(_eventManager, _fileManager);
						// Only an empty folder that is not a tracked shared folder is removed.
						if ((Utilities.IsFolderEmpty(LocalFolder)) && (!folder.Retrieve(LocalFolder)))
						{
							if (IOFile.Delete(LocalFolder, true, true))
							{
								Logger.DebugOutput("ProblemFile.Resolve: Deleted leftover folder from disk " + LocalFolder);
							}	// IF
						}	// IF
					}

					if (!doesFolderExist && !doesFileExist)
					{
						// nothing left at the offending path, so successfully solved
						this.Delete();
						return ProblemFileResult.Success;
					}
					else
					{
						return ProblemFileResult.AlreadySolved;
					}
				}	// ELSE
				
				// Every branch above returns except the one where nothing remained on disk.
				return ProblemFileResult.AlreadySolved;
			}	// IF
			
			// Check if the local file exists
			if (!IOFile.Exists(LocalFilename))
			{
				_errorDescription = "File '" + LocalFilename + "' does not exist.  It may have been deleted or " +
				                    "added to the list of unshared items.";
				file.SyncStatus = FileSyncStatus.SyncRequired;
				file.Save();
				this.Delete();
				return ProblemFileResult.FileDoesNotExist;
			}	// IF
			
			// try locked rename
			if (!IOFile.Rename(LocalFilename, file.GetFullPathName()))
			{
				// The warning is kept so the user can retry after closing the file.
				string operation = ((move == true) ? "move" : "rename");
				_errorDescription = "WELVAVIA was not able to " + operation + " '" + LocalFilename + "' to '" + file.GetFullPathName() + "'.\r\n" +
				                    "\r\nIf you have one or more of these files open, close the file(s), and try again.";
				return ProblemFileResult.Fail;
			}	// IF
			
			FileSyncStatus currentSyncStatus = file.DetermineSyncStatus();
			file.SetSyncStatus(currentSyncStatus, true);
			file.Save();
			
			// does the file now match the server disk?
			if ((!IOFile.Exists(LocalFilename)) && (!Directory.Exists(LocalFolder)))
			{
				// nothing exists at the local filename, so delete the warning
				this.Delete();
			}
			else
			{
				string description = string.Empty;
				_errorDescription = String.Empty;
				
				if (IOFile.Exists(LocalFilename))
				{
					description = "File '" + File.GetNameOnly(file.Filename) + "' has already been synchronized to " +
						"location '" + IOFile.GetFolder(file.GetFullPathName()) + "'" +
						"\r\n\r\nHowever, the original file still exists at '" + LocalFilename + "'.  " +
						"It is recommended this file be deleted to keep your workspace in sync.  ";
				}	// IF
				
				// If both the file and the folder still exist, the folder message replaces the
				// file message.
				if (Directory.Exists(LocalFolder))
				{
					description = "File '" + File.GetNameOnly(file.Filename) + "' has already been synchronized to " +
						"location '" + IOFile.GetFolder(file.GetFullPathName()) + "'" +
						"\r\n\r\nHowever, the original folder still exists at '" + LocalFolder + "' and should be " +
						"removed to keep your workspace in sync.";
				}	// IF
				
				_errorDescription = description;
			}	// ELSE
			
			// Success is returned even when the original still exists. In that case
			// _errorDescription carries the advice to delete it.
			return ProblemFileResult.Success;
		}	// TryRenameFile
		
		public ProblemFileResult TryDeleteFile(int option)
		{
			// Check if the local file exists
			if (!IOFile.Exists(LocalFilename))
			{
				this.Delete();
				_errorDescription = "File '" + LocalFilename + "' does not exist.  It may have already been deleted.";
				return ProblemFileResult.FileDoesNotExist;
			}	// IF
			
			// if permanent delete, delete
			switch (option)
			{
				case 0:
					// Option 0 deletes the file, option 1 re-adds it as a shared file, and any
					// other value just drops the warning.
					if (!IOFile.Delete(LocalFilename, _eventManager.Settings.PermanentDelete))
					{
						_errorDescription = "WELVAVIA was not able to delete '" + LocalFilename + "'.\r\n" +
						                    "\r\nIf you have the file open, close the file, and try again.";
						return ProblemFileResult.Fail;
					}	// IF
					break;
				case 1:
					UndeleteFile();
					break;
				default:
					break;
			}	// SWITCH
			
			this.Delete();
			return ProblemFileResult.Success;
		}	// TryDeleteFile
		
		public ProblemFileResult TryDeleteFolder()
		{
			if (!Directory.Exists(LocalFolder))
			{
				_errorDescription = "Folder '" + LocalFolder + "' does not exist.  It has been moved or deleted.";
				this.Delete();
				return ProblemFileResult.FileDoesNotExist;
			}	// IF
			
			if (File.IsFolderShared(LocalFolder))
			{
				_errorDescription = "Folder '" + LocalFolder + "' cannot be deleted because it is now a shared folder.";
				this.Delete();
				return ProblemFileResult.AlreadySolved;
			}	// IF
			
			if (!IOFile.Delete(LocalFolder, _eventManager.Settings.PermanentDelete, true))
			{
				_errorDescription = "WELVAVIA was not able to delete folder '" + LocalFolder + "'.\r\n" +
				                    "If you have a file in this folder open, close the file, and try again.";
				return ProblemFileResult.Fail;
			}	// IF
			
			this.Delete();
			return ProblemFileResult.Success;
		}	// TryDeleteFolder
		
		/// <summary>
		/// Brings the local copy up to date from the downloaded ".syn" file. After a checksum error
		/// the download is discarded first, so the status is determined again from scratch.
		/// </summary>
		public ProblemFileResult TryUpdateFile(bool afterChecksumMismatch = false, bool deleteFile = false)
		{
			File file;
			if (!_fileManager.GetFile(out file, FileUniqueId))
			{
				this.Delete();
				return ProblemFileResult.NotShared;
			}	// IF

			// after a checksum mismatch, discard the downloaded copy
			if (afterChecksumMismatch)
			{
				IOFile.Delete(file.GetFullPathName() + ".syn", true);
			}	// IF

			// if file is latest (again), set sync status and remove warning
			if (file.IsLocalFileLatest(afterChecksumMismatch))
			{
				file.SetSyncStatus(FileSyncStatus.InSync, true);
				file.Save();
				Delete();
				return ProblemFileResult.AlreadySolved;
			}	// IF

			// if asked to, delete file
			if (deleteFile)
			{
				// The next change event for this file is suppressed before deleting it, so the
				// deletion is not reported as a local change.
				file.IgnoreNextChange(null, 0);
				IOFile.Delete(file.GetFullPathName(), true);
			}	// IF

			// try locked update if file is in fact Synfile latest
			if (file.IsSynFileLatest())
			{
				// The backup is made before the rename overwrites the current local copy.
				file.MakeBackupIfNeccessary();
				if (!IOFile.Rename(file.GetFullPathName() + ".syn", file.GetFullPathName()))
				{
					_errorDescription = "WELVAVIA is unable to synchronize file '" + file.GetFullPathName() + "' because it is locked by another application.\r\n" +
					                    "\r\nTo get the latest version, close the file, and try again.";
					file.OnSyncError();
					file.Save();
					return ProblemFileResult.Fail;
				}	// IF
				
				file.SetSyncStatus(FileSyncStatus.InSync, true);
				file.Save();
				Delete();
				return ProblemFileResult.Success;
			}	// IF
			
			// The retry count is reset so the file is tried again from zero.
			file.SyncAttempts = 0;
			file.SetSyncStatus(file.DetermineSyncStatus(), true);
			
			// For the first hour after the warning was stored, a missing file after a checksum
			// error is kept as SyncError rather than Missing. That branch below keeps the warning.
			if (afterChecksumMismatch && (file.SyncStatus == FileSyncStatus.SyncRequired) && (Utilities.DiffSeconds(DateTime.Now, DateTime.Parse(InsertDate)) <= 3600))
			{
				file.SyncStatus = FileSyncStatus.SyncError;
			}	// IF
			file.Save();

			switch (file.SyncStatus)
			{
				case FileSyncStatus.SyncRequired:
					_errorDescription = "File '" + File.GetNameOnly(file.Filename) + "' has been added to the list of out-of-date files that need to be synchronized.\r\n\r\n" +
					                    "WELVAVIA is now attempting to sync out-of-date files.";
					this.Delete();
					return ProblemFileResult.QueuedToSync;
				case FileSyncStatus.Ignored:
					_errorDescription = "The selected file is on the ignored list.  Files that match a pattern on the ignored list " +
					                    "are not kept in sync.\r\n\r\nTo sync this file, remove the corresponding pattern from the ignored list and try again.";
					this.Delete();
					return ProblemFileResult.FileIgnored;
				case FileSyncStatus.InSync:
					this.Delete();
					return ProblemFileResult.Success;
				case FileSyncStatus.NoOnlinePeers:
					this.Delete();
					_errorDescription = "WELVAVIA cannot get the latest version of this file because there are no " +
					                    "other online computers in this workspace.\r\n\r\n" +
					                    "SYNCING will automatically retry when a peer in this workspace comes back online.";
					return ProblemFileResult.NoPeers;
				case FileSyncStatus.SyncError:
					_errorDescription = "Checksum Error: File '" + File.GetNameOnly(file.Filename) + "' will not be synced now, try later.";
					// The warning is not deleted, so the checksum error stays visible.
					return ProblemFileResult.Fail;
			}	// SWITCH

			// hmm, file isn't latest, queued to be synced.  Setting to requires sync again.
			file.SetSyncStatus(FileSyncStatus.SyncRequired, true);
			file.Save();
			Delete();
			return ProblemFileResult.QueuedToSync;
		}	// TryUpdateFile
		
		public ProblemFileResult DeleteConflictBackup()
		{
			_errorDescription = String.Empty;
			
			// Check if the local file exists
			if (!IOFile.Exists(LocalFilename))
			{
				_errorDescription = "File '" + LocalFilename + "' does not exist.  It may have already been deleted.";
				Delete();
				return ProblemFileResult.Success;
			}	// IF
			
			// delete the local file
			if (!IOFile.Delete(LocalFilename, _eventManager.Settings.PermanentDelete))
			{
				_errorDescription = "WELVAVIA was not able to delete '" + LocalFilename + "'.  If you have the file open, close " +
				                    "the file, and try again.";
				return ProblemFileResult.Fail;
			}	// IF
			
			// conflict has been resolved
			Delete();
			return ProblemFileResult.Success;
		}	// DeleteConflictBackup
		
		public ProblemFileResult TryAddFile()
		{
			ProblemFileResult result = CheckAddFile();
			if (result == ProblemFileResult.Success)
			{
				List<string> filenames = new List<string>();
				filenames.Add(LocalFilename);
				// The single file is added through the same batch interface TryResolveAll uses.
				_fileManager.StartMultipleServerUpdate(filenames, ServerUpdate.eInterface.ADD_FILES, TeamUniqueId, 0, 0);
				Delete();
			}	
			
			return result;
		}	// TryAddFile
		
		public ProblemFileResult TrySyncTooLongFilename()
		{
			File file;
			if (!_fileManager.GetFile(out file, FileUniqueId))
			{
				return ProblemFileResult.NotShared;
			}	// IF
			
			// if the path and filename are too long, return Fail
			if (file.GetFullPathName().Length > 252)	// for some reason 252 is the case where more than 252 doesn't work
			{
				return ProblemFileResult.Fail;
			}	// IF
			
			// Well at this point the file must already be latest.
			if (file.IsLatest())
			{
				return ProblemFileResult.AlreadySolved;
			}	// IF
			
			file.SetSyncStatus(file.DetermineSyncStatus(), true);
			this.Delete();
			return ProblemFileResult.Success;
		}	// TrySyncTooLongFilename
		
		/// <summary>
		/// Exists is read before base.Save, because after saving it would always be true. The value
		/// decides between the added and changed GUI events and between adding to and updating the
		/// memory store.
		/// </summary>
		public override bool Save()
		{
			bool exists = Exists();
			bool result = base.Save();
			
			UpdateGui(exists == true ? EventType.ProblemFileChanged : EventType.ProblemFileAdded);
			
			// update the memory store
			lock(_problemFilesLock)
			{
				if (exists == false)
				{
					var problemFile = new ProblemFile(_eventManager, _fileManager);
					problemFile.Copy(this);
					// The store holds a copy, so later changes to this instance reach it only
					// through another Save.
					_problemFiles.Add(problemFile);
				}
				else
				{
					foreach (ProblemFile problemFile in _problemFiles)
					{
						if (problemFile.UniqueId == UniqueId)
						{
							problemFile.Copy(this);
							break;
						}	// IF
					}	// FOREACH
				}	// ELSE
			}	// LOCK
			
			return result;
		}	// Save
		
		/// <summary>
		/// Always returns true and removes matching store entries even if the database delete
		/// failed. The GUI is told only when the delete succeeded.
		/// </summary>
		public override bool Delete()
		{
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, new object[] {});
				return (bool)_eventManager.CallInThread(packet);
			}	// IF
			
			bool result = base.Delete();
			if (result == true)
			{
				// notify the user of the modfication
				Logger.DebugOutput("Deleting sync warning " + this.UniqueId);
				UpdateGui(EventType.ProblemFileDeleted);
			}	// IF
			
			// update the memory store
			lock (_problemFilesLock)
			{
				// Matching is by UniqueId, so any copy of this warning is removed, not only this
				// instance.
				_problemFiles.RemoveAll(x => x.UniqueId == UniqueId);
			}	// LOCK
			
			return true;
		}	// Delete
		
		/// <summary>
		/// A copy goes to the GUI queue, so later changes here do not reach the GUI. Only queued
		/// here; UpdateGui also wakes the GUI thread.
		/// </summary>
		public void AddToGuiCommands(EventType eventType = EventType.ProblemFileChanged)
		{
			ProblemFileEvent pfEvent = new ProblemFileEvent();
			pfEvent.ProblemEntity = new ProblemFileEntity();
			pfEvent.Event = eventType;
			pfEvent.ProblemEntity.Copy(this);
			
			if (eventType == EventType.ProblemFileAdded)
			{
				string msg = "New sync warning " + pfEvent.ProblemEntity.UniqueId + ": ";
				switch (pfEvent.ProblemEntity.Problem)
				{
					case ProblemOperation.RenameFileLocked: msg += "ProblemOperationRenameFileLocked"; break;
					case ProblemOperation.MoveFileLocked: msg += "ProblemOperationMoveFileLocked"; break;
					case ProblemOperation.DeleteFileLocked: msg += "ProblemOperationDeleteFileLocked"; break;
					case ProblemOperation.UpdateFileLocked: msg += "ProblemOperationUpdateFileLocked"; break;
					case ProblemOperation.IncorrectChecksum: msg += "ProblemOperationIncorrectChecksum"; break;
					case ProblemOperation.ConflictRename: msg += "ProblemOperationConflictRename"; break;
					case ProblemOperation.DeleteFolderLocked: msg += "ProblemOperationDeleteFolderLocked"; break;
					case ProblemOperation.AddFileLocked: msg += "ProblemOperationAddFileLocked"; break;
					case ProblemOperation.FilenameTooLong: msg += "ProblemOperationFilenameTooLong"; break;
					default: msg += "ProblemFileResultInvalidOperation"; break;
				}	// SWITCH
				
				msg += " for file " + pfEvent.ProblemEntity.Filename;
				Logger.DebugOutput(msg);
			}	// IF
			
			_eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(pfEvent);
		}	// AddToGuiCommands

		public void UpdateGui(EventType eventType)
		{
			AddToGuiCommands(eventType);
			_eventManager.GuiWorkerComm.NotifySubscriber();
		}	// UpdateGui
		
		public string ErrorDescription()
		{
			return _errorDescription;
		}	// ErrorDescription
		
		/// <summary>
		/// The shared file the warning is about; 0 for a folder warning, which has no file.
		/// </summary>
		public ulong ObjectID
		{
			get { return FileUniqueId; }
		}	// ObjectID
		
		public ProblemOperation ProblemType
		{
			get { return Problem; }
			set { Problem = value; }
		}	// ProblemType
		
		/// <summary>
		/// The local path the warning is about: the folder of a folder warning, else the local
		/// file.
		/// </summary>
		public string Path
		{
			get { return (Problem == ProblemOperation.DeleteFolderLocked) ? LocalFolder : LocalFilename; }
			set
			{
				if (Problem == ProblemOperation.DeleteFolderLocked) LocalFolder = value;
				else LocalFilename = value;
			}
		}	// Path
		
		/// <summary>
		/// Adds every stored warning to the memory store without clearing it. Calling this twice
		/// duplicates entries.
		/// </summary>
		public static void RefreshGuiAllProblemFiles(EventManager eventManager, FileManager fileManager)
		{
			List<ProblemFileEntity> files;
			RetrieveRecordsWhere(out files, String.Empty, eventManager);
			lock(_problemFilesLock)
			{
				foreach (ProblemFileEntity file in files)
				{
					var problemFile = new ProblemFile(eventManager, fileManager);
					problemFile.Copy(file);
					problemFile.AddToGuiCommands();
					_problemFiles.Add(problemFile);
				}	// FOREACH
				
				// tell the gui thread to handle the event
				eventManager.GuiWorkerComm.NotifySubscriber();
			}	// LOCK
		}	// RefreshGuiAllProblemFiles
		
		/// <summary>
		/// Returns false on a database error other than OK, Done or Row, leaving the list empty.
		/// whereClause is appended directly to the base SQL.
		/// </summary>
		public static new bool RetrieveRecordsWhere(out List<ProblemFileEntity> files, string whereClause, EventManager eventMgr)
		{
			files = new List<ProblemFileEntity>();
			var query = new Query(null);
			IEnumerable<DataDb.ProblemFileEntity> conflicts = query.GetList<DataDb.ProblemFileEntity>(BaseSqlRetrieve() + whereClause);
			if ((query.GetErrno() != SQLite.SQLite3.Result.OK) && (query.GetErrno() != SQLite.SQLite3.Result.Done) && (query.GetErrno() != SQLite.SQLite3.Result.Row))
			{
				return false;
			}	// IF
			
			foreach (DataDb.ProblemFileEntity conflict in conflicts)
			{
				files.Add(Convert(conflict));
			}	// FOREACH
			
			return true;
		}	// RetrieveRecordsWhere
		
		private static ProblemFileEntity Convert(DataDb.ProblemFileEntity src)
		{
			return new ProblemFileEntity()
			{
				UniqueId = (ulong)src.UniqueId,
				FileUniqueId = (ulong)src.FileUniqueId,
				Problem = (ProblemOperation)src.Problem,
				Filename = src.Filename,
				LocalFilename = src.LocalFilename,
				LocalFolder = src.LocalFolder,
				InsertDate = src.InsertDate,
				TeamUniqueId = (ulong)src.TeamUniqueId,
				Team = src.Team,
				New = false
			};
		}	// Convert

		/// <summary>
		/// Removes the warnings that a successful sync of the file makes obsolete. Deleting happens
		/// after the scan, because Delete removes entries from the list being scanned.
		/// </summary>
		public static void HandleFileSynced(ulong fileUniqueId)
		{
			// update the memory store
			lock (_problemFilesLock)
			{
				List<ProblemFile> removeThese = new List<ProblemFile>();
	
				// update any problems associated with the file.  This is independent of the file operation -
				// what matters is the end result.
				foreach (ProblemFile problemFile in _problemFiles)
				{
					if (problemFile.FileUniqueId == fileUniqueId)
					{
						switch (problemFile.Problem)
						{
							case ProblemOperation.IncorrectChecksum:
							case ProblemOperation.UpdateFileLocked:
							case ProblemOperation.FilenameTooLong:
								removeThese.Add(problemFile);
								break;
						}	// SWITCH
					}	// IF
				}	// FOREACH
				
				// remove the files that should be removed
				foreach (ProblemFile problemFile in removeThese)
				{
					// Delete takes the same lock again. This works because C# locks are re-entrant
					// on the same thread.
					problemFile.Delete();
				}	// FOREACH
			}	// LOCK
		}	// HandleFileSynced

		public static void HandleFileAdded(string filename)
		{
			// update the memory store
			lock (_problemFilesLock)
			{
			
				List<ProblemFile> removeThese = new List<ProblemFile>();
	
				// update any problems associated with the file.  This is independent of the file operation -
				// what matters is the end result.
				foreach (ProblemFile problemFile in _problemFiles)
				{
					if (problemFile.LocalFilename == filename)
					{
						switch (problemFile.Problem)
						{
							case ProblemOperation.DeleteFileLocked:
							case ProblemOperation.AddFileLocked:
								removeThese.Add(problemFile);
								break;
						}	// SWITCH
					}
				}	// FOREACH
				
				// remove the files that should be removed
				foreach (ProblemFile problemFile in removeThese)
				{
					problemFile.Delete();
				}	// FOREACH
			}	// LOCK
		}	// HandleFileAdded

		/// <summary>
		/// Deleting a file clears all its warnings except delete-locked and conflict warnings,
		/// which refer to a local copy that may still exist.
		/// </summary>
		public static void HandleFileDeleted(ulong fileUniqueId)
		{
			// update the memory store
			lock (_problemFilesLock)
			{
				
				List<ProblemFile> removeThese = new List<ProblemFile>();
	
				// update any problems associated with the file.  This is independent of the file operation -
				// what matters is the end result.
				foreach (ProblemFile problemFile in _problemFiles)
				{
					if (problemFile.FileUniqueId == fileUniqueId)
					{
						switch (problemFile.Problem)
						{
							case ProblemOperation.DeleteFileLocked:
							case ProblemOperation.ConflictRename:
								break;
							default:
								removeThese.Add(problemFile);
								break;
						}	// SWITCH
					}	// IF
				}	// FOREACH
				
				// remove the files that should be removed
				foreach (ProblemFile problemFile in removeThese)
				{
					problemFile.Delete();
				}	// FOREACH
			}	// LOCK
		}	// HandleFileDeleted

		public static void HandleFolderAdded(string name, ulong teamUniqueId)
		{
			// update the memory store
			lock (_problemFilesLock)
			{
			
				List<ProblemFile> removeThese = new List<ProblemFile>();
	
				// update any problems associated with the file.  This is independent of the file operation -
				// what matters is the end result.
				foreach (ProblemFile problemFile in _problemFiles)
				{
					if (problemFile.TeamUniqueId == teamUniqueId)
					{
						switch (problemFile.Problem)
						{
							case ProblemOperation.DeleteFolderLocked:
								// there is a deletefolderlocked problem where the name is a subfolder of the folder being deleted
								// ie: deletefolderlocked /LanveLio/test
								//     folder added with /LanveLio/test/abc
								string folder1 = problemFile.LocalFolder + Utilities.DirectorySeparator;
								// The trailing separator makes the prefix test match whole folder
								// names, so a folder named like "/a/testx" does not match
								// "/a/test".
								string folder2 = name + Utilities.DirectorySeparator;
								
								if (folder2.Length > folder1.Length)
								{
									if (folder1 == folder2.Substring(0, folder1.Length))
									{
										removeThese.Add(problemFile);
									}	// IF
								}	// IF
								break;
						}	// SWITCH
					}	// IF
				}	// FOREACH
				
				// remove the files that should be removed
				foreach (ProblemFile problemFile in removeThese)
				{
					problemFile.Delete();
				}	// FOREACH
			}	// LOCK
		}	// HandleFolderAdded

		
		/// <summary>
		/// Files at or under a path with an open warning are not added. The folder test has no
		/// trailing separator, so "/a/b" also matches "/a/bc/file".
		/// </summary>
		public static bool ShouldAddFile(string fullPathname)
		{
			lock (_problemFilesLock)
			{
				foreach (ProblemFile problemFile in _problemFiles)
				{
					if (problemFile.LocalFilename == fullPathname)
					{
						return false;
					}	// IF
					
					if ((!String.IsNullOrEmpty(problemFile.LocalFolder)) && 
					    (fullPathname.Length > problemFile.LocalFolder.Length) &&
					    (problemFile.LocalFolder == fullPathname.Substring(0, problemFile.LocalFolder.Length)))
					{
						return false;
					}	// IF
				}	// FOREACH
			}	// LOCK

			return true;
		}	// ShouldAddFile

		public static bool ShouldAddFolder(string fullPathname)
		{
			lock (_problemFilesLock)
			{
				foreach (ProblemFile problemFile in _problemFiles)
				{
					if (problemFile.LocalFolder == fullPathname)
					{
						return false;
					}	// IF
				}	// FOREACH
			}	// LOCK

			return true;
		}	// ShouldAddFolder
		
		public bool UndeleteFile()
		{
			bool addedFile = false;
			if (IOFile.Exists(LocalFilename))
			{
				List<string> filenames = new List<string>();
				filenames.Add(LocalFilename);
				_fileManager.StartMultipleServerUpdate(filenames, ServerUpdate.eInterface.ADD_FILES, TeamUniqueId, 0, 0);
				addedFile = true;
			}	// IF
			
			Delete();
			return addedFile;
		}	// UndeleteFile
		
		public bool TryResolveAll(int option)
		{
			// Resolves every stored warning of the same problem type as this one.
			string whereClause = "Where Problem = " + (int)Problem;
			EntityVector<ProblemFileEntity> problemFiles = new EntityVector<ProblemFileEntity>();
			problemFiles.RetrieveRecordsWhere(whereClause);

			// determine whether or not it makes sense to try to resolve all
			switch (Problem)
			{
				case ProblemOperation.AddFileLocked:
					break;	// handled collectively below
				case ProblemOperation.UpdateFileLocked:
					// For locked updates, options 1 and 2 do nothing and report true.
					if ((option == 1) || (option == 2))
					{
						return true;
					}	// IF
					break;
			}	// SWITCH
			
			_errorDescription = String.Empty;
			// Locked adds are checked one by one, then uploaded in a single batch call.
			if (Problem == ProblemOperation.AddFileLocked)
			{
				List<string> filenames = new List<string>();
				foreach (ProblemFileEntity problem in problemFiles)
				{
					var problemFile = new ProblemFile(_eventManager, _fileManager);
					problemFile.Copy(problem);
					
					ProblemFileResult result = problemFile.CheckAddFile();
					switch (result)
					{
						case ProblemFileResult.Success:
							filenames.Add(problemFile.LocalFilename);
							problemFile.Delete();
							break;
						default:
							// not all were successful: make a concatenation of the error descriptions
							string err = problemFile.ErrorDescription();
							err = err.Replace("\r\n\r\n", "\r\n");
							_errorDescription += (err + "\r\n\r\n");
							break;
					}	// SWITCH
				}	// FOREACH
				
				// add the files to the server
				if (filenames.Count > 0)
				{
					_fileManager.StartMultipleServerUpdate(filenames, ServerUpdate.eInterface.ADD_FILES, TeamUniqueId, 0, 0);
				}	// IF
			}
			else
			{
				foreach (ProblemFileEntity problem in problemFiles)
				{
					var problemFile = new ProblemFile(_eventManager, _fileManager);
					problemFile.Copy(problem);
					problemFile.TryResolve(option);
					
					// Not all were successful: make a concatenation of the error descriptions.  Some error
					// messages will be generic due to the possible repetitiveness of this operation.
					if (!String.IsNullOrEmpty(problemFile.ErrorDescription()))
					{
						string err = problemFile.ErrorDescription();
						err = err.Replace("\r\n\r\n", "\r\n");
						_errorDescription += (err + "\r\n\r\n");
					}	// IF
				}	// FOREACH
			}	// ELSE
			
			// Removes the final "\r\n\r\n" separator, which is 4 characters.
			if (!String.IsNullOrEmpty(_errorDescription) && (_errorDescription.Length >= 4))
			{
				_errorDescription = _errorDescription.Substring(0, _errorDescription.Length - 4);
			}	// IF
			
			return true;
		}	// TryResolveAll
		
		/// <summary>
		/// Success only if the file is still untracked, exists and is not locked. The first two
		/// failures also delete the warning.
		/// </summary>
		private ProblemFileResult CheckAddFile()
		{
			File file;
			if (_fileManager.GetFile(out file, LocalFilename))
			{
				_errorDescription = "This file has since been shared.";
				Delete();
				return ProblemFileResult.AlreadySolved;
			}	
			
			// Check if the local file exists
			if (!IOFile.Exists(LocalFilename))
			{
				_errorDescription = "File '" + LocalFilename + "' no longer exists.";
				Delete();
				return ProblemFileResult.FileDoesNotExist;
			}	// IF
			
			if (IOFile.IsFileLocked(LocalFilename))
			{
				_errorDescription = "WELVAVIA is still unable to read file '" + LocalFilename + "'.  Verify that " +
				                    "it is not open by another application and retry.";
				return ProblemFileResult.Fail;
			}	// IF
			
			return ProblemFileResult.Success;
		}	// CheckAddFile
		
		/// <summary>
		/// Static store shared by every instance. It is guarded only by _problemFilesLock.
		/// </summary>
		private static List<string> _unsharedItems = new List<string>();
		private static List<ProblemFile> _problemFiles = new List<ProblemFile>();
		private static object _problemFilesLock = new Object();
	}	// ProblemFile
}
