using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;

namespace WELVAVIA
{
	namespace X
	{
		#region Problem
		/// <summary>
		/// A sync warning with the actions that resolve it. Each instance saved or deleted also
		/// updates the static _problemFiles cache and queues a GUI event, so the database, the
		/// cache and the GUI stay in step.
		/// </summary>
		public class ProblemFile : ProblemFileEntity
		{
			public ProblemFile(EventManager eventManager, FileManager fileManager)
			{
				_eventManager = eventManager;
				_fileManager = fileManager;
			}

			~ProblemFile()
			{

			}

			/// <summary>
			/// Selects a course of action to resolve this sync warning
			/// </summary>
			/// <param name="option">ignored for all problems except DeleteFileLocked (0 = delete the file, 1 = undelete), IncorrectChecksum (1 = delete the file to be updated), and ConflictRename (0 = default behavior, 1 = no longer supported, 2 = delete the warning)</param>
			/// <returns>AlreadySolved</returns>
			public ProblemFileResult TryResolve(int option = 0)
			{
				ProblemFileResult result;

				// Resolution must run on the event manager's thread. Off that thread the call is
				// packed with this instance and the option and replayed there, and the boxed
				// result is returned.
				if (_eventManager.PerformIocpCrossThreadCall())
				{
					CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, option);
					return (ProblemFileResult)_eventManager.CallInThread(packet);
				}

				// Cleared first so that only text set by this resolve attempt is logged and shown
				// to the user.
				_errorDescription = "";

				switch (Problem)
				{
				case ProblemOperation.NoProblem:
					return ProblemFileResult.AlreadySolved;
				case ProblemOperation.RenameFileLocked:
					result = TryRenameFile(false);
					break;
				case ProblemOperation.MoveFileLocked:
					result = TryRenameFile(true);
					break;
				case ProblemOperation.DeleteFileLocked:
					result = TryDeleteFile(option);
					break;
				case ProblemOperation.UpdateFileLocked:
					result = TryUpdateFile(false, false);
					break;
				case ProblemOperation.IncorrectChecksum:
					result = TryUpdateFile(true, option == 1);
					break;
				case ProblemOperation.ConflictRename:
					switch (option)
					{
					case 0:
						result = DeleteConflictBackup();
						break;
					case 1:
						Logger.DebugOutput("The option to make a file backup the latest version has been removed.");
						result = ProblemFileResult.InvalidOperation;
						break;
					case 2:
						Delete();
						result = ProblemFileResult.Success;
						break;
					default:
						result = ProblemFileResult.InvalidOperation;
						break;
					}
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
				}

				if (!string.IsNullOrEmpty(_errorDescription))
				{
					Logger.DebugOutput("Sync warning resolve for " + UniqueId.ToString() + ":\r\n" + _errorDescription);
				}

				return result;
			}

			/// <summary>
			/// Renames or moves the local file to the name it is synced under
			/// </summary>
			/// <param name="move">if true, use appropriate operation if this is a move problem file</param>
			/// <returns>NotShared, FileDoesNotExist, Fail, Success, AlreadySolved</returns>
			public ProblemFileResult TryRenameFile(bool move=false)
			{
				File file;

				if (!_fileManager.GetFile(out file, FileUniqueId, false))
				{
					return ProblemFileResult.NotShared;
				}

				// OK the user wants to rename the file or folder back to the original name which happens
				// usually if the file or folder is open or locked
				File dfile;
	
				// If a shared file already sits at the local name, the rename has happened in
				// effect and the warning is dropped.
				if (_fileManager.GetFile(out dfile, LocalFilename, false))
				{
					Delete();
					return ProblemFileResult.AlreadySolved;
				}

				// use our own full path name in case we are on Windows
				if (LocalFilename.ToUpper() == file.GetFullPathName().ToUpper())
				{
					Delete();
					return ProblemFileResult.AlreadySolved;
				}

				// we're in luck.  our local copy is latest.  we don't even
				// need to rename the file.  just set the datafile to latest
				if (file.IsLocalFileLatest())
				{
					file.SetSyncStatus(FileSyncStatus.InSync);
					file.Save();

					// anything left to do?  check the filesystem
					if (IOFile.Exists(LocalFilename) || 
						Directory.Exists(LocalFolder))
					{
						// the file or a folder is still there
						bool fileLeftInPlace = false;

						if (IOFile.Exists(LocalFilename))
						{
							FileInfo fi = new FileInfo(LocalFilename);

							fileLeftInPlace = true;

							// if the file is really old (2+ sec.), maybe the user replaced it
							DateTime lastWriteTime = fi.LastWriteTimeUtc;
							// The leftover is deleted only if its size matches the record and its
							// write time is within 2 seconds of the record's modified date.
							// Otherwise it is treated as a new file: the warning is dropped and
							// the path is queued as an added item relative to the share root.
							if (fi.Length == file.FileSize && Utilities.DiffSeconds(lastWriteTime, DateTime.Parse(file.ModifiedDate)) < 2)
							{
								// file is in sync.  delete the file from the filesystem
								if (IOFile.Delete(LocalFilename, false, false))
								{
									Logger.DebugOutput("ProblemFile.Resolve: Deleted leftover file from disk " + LocalFilename);
									fileLeftInPlace = false;
								}
							}
							else
							{
								// the file has been changed
								string fn = LocalFilename.Substring(file.TeamSharePath.Length);
								Delete();		// current datafile is essentially invalid; blow it away

								FolderChange folderChange = _eventManager.GetFolderChange(file.TeamUniqueId);
								if (folderChange != null)
								{
									folderChange.AddModifiedItem(fn, FileNotifyAction.FILE_ACTION_ADDED, true);
								}
							}
								
						}

						// if we still have a folder to delete, delete it
						bool folderLeftInPlace = false;
						// A folder is removed only once the file inside it is gone, the folder is
						// empty and it is not shared again.
						if (!fileLeftInPlace && !string.IsNullOrEmpty(LocalFolder) && Directory.Exists(LocalFolder))
						{
							folderLeftInPlace = true;

							Folder folder = new Folder(_eventManager, _fileManager);


							// don't delete if not empty or if shared again
							if (Utilities.IsFolderEmpty(LocalFolder) && 
								!folder.Retrieve(LocalFolder))
							{
								if (IOFile.Delete(LocalFolder, true, true))
								{
									Logger.DebugOutput("ProblemFile.Resolve: Deleted leftover folder from disk " + LocalFolder);
								}
							}
						}

						// Success is returned only when both leftovers are gone. Otherwise the
						// warning stays and AlreadySolved is returned.
						if (!folderLeftInPlace && !fileLeftInPlace)
						{
							// they're both gone
							Delete();
							return ProblemFileResult.Success;
						}
					}
					else
					{
						// nothing left to do.  file and folder not left in place
						Delete();
					}

					return ProblemFileResult.AlreadySolved;
				}
				else
				{
					// the datafile knows another path is latest
					// that means there was some other file or even a folder (!) in its place

					if (!IOFile.Exists(LocalFilename))
					{
						_errorDescription = "File '" + LocalFilename + "' does not exist.  It may have been deleted or added to the list of unshared items.";
						// The file is marked SyncRequired so the missing local copy gets fetched
						// again.
						file.SyncStatus = FileSyncStatus.SyncRequired;
						file.Save();
						Delete();			// remove this warning since we have no further use of it
						return ProblemFileResult.FileDoesNotExist;
					}
					else
					{
						// Renames onto the synced path. On failure the warning is kept so the user
						// can retry after closing the file.
						if (!IOFile.Rename(LocalFilename, file.GetFullPathName(), 0, false))
						{
							string action = move ? "move" : "rename";

							_errorDescription = "WELVAVIA was not able to " + action + " '" + LocalFilename + "' to '" + file.GetFullPathName() + "'.\r\n\r\nIf you have one or more of these files open, close the file(s), and try again.";
							return ProblemFileResult.Fail;
						}

						FileSyncStatus fssStatus = file.DetermineSyncStatus();
						file.SetSyncStatus(fssStatus, true);
						file.Save();

						// anything left to do?  check the filesystem
						if (IOFile.Exists(LocalFilename) || 
							Directory.Exists(LocalFolder))
						{
							// the file or a folder is still there
							bool fileLeftInPlace = false;

							if (IOFile.Exists(LocalFilename))
							{
								fileLeftInPlace = true;
							}

							// or the folder is still there
							bool folderLeftInPlace = Directory.Exists(LocalFolder);
							string errorString = "";

							_errorDescription = "";
							
							// When both the file and the folder remain, the folder message
							// overwrites the file message, so only one is shown. The warning is
							// kept while either remains.
							if (fileLeftInPlace)
							{
								// the original file is still there: advise the user to delete it
								errorString = "File '" + File.GetNameOnly(file.Filename) + "' has already been synchronized to location '" + IOFile.GetFolder(file.GetFullPathName()) + "'\r\n\r\n" +
									"However, the original file still exists at '" + LocalFilename + "'.  It is recommended this file be deleted to keep your workspace in sync.  ";
							}

							if (folderLeftInPlace)
							{
								// the original folder is still there: advise the user to remove it
								errorString = "File '" + File.GetNameOnly(file.Filename) + "' has already been synchronized to location '" + IOFile.GetFolder(file.GetFullPathName()) + "'\r\n\r\n" +
									"However, the original folder still exists at '" + LocalFolder + "' and should be removed to keep your workspace in sync.";
							}

							_errorDescription = errorString;
						}
						else
						{
							// nothing left to do.  file and folder not left in place
							Delete();
						}
					}
				}

				return ProblemFileResult.Success;
			}

			/// <summary>
			/// Deletes a file that was supposed to be deleted, but was locked at the time
			/// </summary>
			/// <param name="option">0=delete while collaborating, 1=undelete</param>
			/// <returns>Fail, FileDoesNotExist, Success</returns>
			public ProblemFileResult TryDeleteFile(int option)
			{
				// A missing file means nothing is left to delete. The warning is dropped and
				// FileDoesNotExist is reported, not Success.
				if (!IOFile.Exists(LocalFilename))
				{
					Delete();
					_errorDescription = "File '" + LocalFilename + "' does not exist.  It may have already been deleted.";
					return ProblemFileResult.FileDoesNotExist;
				}

				if (option == 0)
				{
					if (!IOFile.Delete(LocalFilename, _eventManager.Settings.PermanentDelete))
					{
						_errorDescription = "WELVAVIA was not able to delete '" + LocalFilename + "'.\r\n\r\nIf you have the file open, close the file, and try again.";
						return ProblemFileResult.Fail;
					}
				}
				else if (option == 1)
				{
					// Option 1 re-adds the file instead of deleting it. Any other option value
					// falls through and only removes the warning.
					UndeleteFile();
				}

				Delete();

				return ProblemFileResult.Success;
			}

			public ProblemFileResult TryDeleteFolder()
			{
				if (!Directory.Exists(LocalFolder))
				{
					_errorDescription = "Folder '" + LocalFolder + "' does not exist.  It has been moved or deleted.";
					Delete();
					return ProblemFileResult.FileDoesNotExist;
				}

				// A folder that became shared since the warning was raised must not be deleted, so
				// the warning is dropped instead.
				if (File.IsFolderShared(LocalFolder))
				{
					_errorDescription = "Folder '" + LocalFolder + "' cannot be deleted because it is now a shared folder.";
					Delete();
					return ProblemFileResult.AlreadySolved;
				}

				if (!IOFile.Delete(LocalFolder, _eventManager.Settings.PermanentDelete, true))
				{
					_errorDescription = "WELVAVIA was not able to delete folder '" + LocalFolder + "'.\r\nIf you have a file in this folder open, close the file, and try again.";
					return ProblemFileResult.Fail;
				}

				Delete();

				return ProblemFileResult.Success;
			}

			/// <summary>
			/// The file we tried to update is locked by another application
			/// </summary>
			/// <param name="afterChecksumMismatch">the DataFile for this file has a computer checksum that differs from disk.  
			/// Assume and update the sum from file on disk and try again</param>
			/// <param name="deleteFile">delete the local file before the latest version is synced</param>
			/// <returns></returns>
			public ProblemFileResult TryUpdateFile(bool afterChecksumMismatch=false, bool deleteFile=false)
			{
				File file;

				// we need a file datafile to sync; verify that this file was once shared
				if (!_fileManager.GetFile(out file, FileUniqueId, false))
				{
					Delete();		// remove this warning since we have no further use of it
					return ProblemFileResult.NotShared;
				}

				// a checksum mismatch makes any downloaded .syn file suspect
				if (afterChecksumMismatch)
				{
					// The cached .syn download is discarded after a mismatch so it cannot be
					// renamed into place below.
					IOFile.Delete(file.GetFullPathName() + ".syn", true, false);
				}

				// case 1: local copy is latest - set the database record as in sync
				if (file.IsLocalFileLatest(afterChecksumMismatch))
				{
					file.SetSyncStatus(FileSyncStatus.InSync, true);
					file.Save();
					Delete();			// remove this warning since we have no further use of it
					return ProblemFileResult.AlreadySolved;
				}

				// if we made it here, the file needs to be updated

				// delete the local copy so the latest version can be synced
				if (deleteFile)
				{
					// Set before the local delete so the watcher does not sync that delete as a
					// user change.
					file.IgnoreNextChange();
					IOFile.Delete(file.GetFullPathName(), true);
				}

				// case 3: .syn file is latest - rename it as usual
				if (file.IsSynFileLatest() == true)
				{
					file.MakeBackupIfNeccessary();

					if (!IOFile.Rename(file.GetFullPathName() + ".syn", file.GetFullPathName()))
					{
						// file is open, locked, or some other error
						_errorDescription = "WELVAVIA is unable to synchronize file '" + file.GetFullPathName() + "' because it is locked by another application.\r\n\r\nTo get the latest version, close the file, and try again.";
						file.OnSyncError();
						file.Save();
						return ProblemFileResult.Fail;
					}

					file.SetSyncStatus(FileSyncStatus.InSync, true);
					file.Save();

					Delete();			// remove this warning since we have no further use of it
					return ProblemFileResult.Success;
				}

				// if we made it here, the file can still be updated, just update a file need to be sync'd.
				file.SyncAttempts = 0;		// reset the number of attempts; give the file a 'fair' shake at re-download
				FileSyncStatus status = file.DetermineSyncStatus();
				file.SetSyncStatus(status, true);

				// special case
				if (afterChecksumMismatch && file.SyncStatus == FileSyncStatus.Pending && Utilities.DiffSeconds(DateTime.Now, DateTime.Parse(InsertDate)) <= 3600)
				{
					file.SyncStatus = FileSyncStatus.SyncError;
				}

				file.Save();

				switch(file.SyncStatus)
				{
				case FileSyncStatus.SyncRequired:
					_errorDescription = "File '" + File.GetNameOnly(file.Filename) + "' has been added to the list of out-of-date files that need to be synchronized.\r\n\r\nWELVAVIA is now attempting to sync out-of-date files.";
					Delete();			// remove this warning since we have no further use of it
					return ProblemFileResult.QueuedToSync;
				case FileSyncStatus.Ignored:
					_errorDescription = "The selected file is on the ignored list.  Files that match a pattern on the ignored list are not kept in sync.\r\n\r\nTo sync this file, remove the corresponding pattern from the ignored list and try again.";
					Delete();			// remove this warning since we have no further use of it
					return ProblemFileResult.FileIgnored;
				case FileSyncStatus.InSync:
					Delete();
					return ProblemFileResult.Success;
				case FileSyncStatus.NoOnlinePeers:
					Delete();
					_errorDescription = "WELVAVIA cannot get the latest version of this file because there are no other online computers in this workspace.\r\n\r\nSYNCING will automatically retry when a peer in this workspace comes back online.";
					return ProblemFileResult.NoPeers;
				case FileSyncStatus.SyncError:
					_errorDescription = "Checksum Error: File '" + File.GetNameOnly(file.Filename) + "' will not be synced now, try later.";
					// SyncError is the only branch that keeps the warning, so it can be retried
					// later.
					return ProblemFileResult.Fail;
				default:	// pending, whatever
					file.SetSyncStatus(FileSyncStatus.SyncRequired, true);
					file.Save();
					Delete();			// remove this warning since we have no further use of it
					return ProblemFileResult.QueuedToSync;
				}
			}

			public ProblemFileResult DeleteConflictBackup()
			{
				_errorDescription = "";

				// the conflict copy now becomes the 'latest'
				if (!IOFile.Exists(LocalFilename))
				{
					_errorDescription = "File '" + LocalFilename + "' does not exist.  It may have already been deleted.";
					Delete();
					return ProblemFileResult.Success;
				}

				// first just try to delete the desired file
				if (!IOFile.Delete(LocalFilename, _eventManager.Settings.PermanentDelete))
				{
					_errorDescription = "WELVAVIA was not able to delete '" + LocalFilename + "'.  If you have the file open, close the file, and try again.";
					return ProblemFileResult.Fail;
				}

				Delete();

				return ProblemFileResult.Success;
			}

			/// <summary>
			/// Attempt to try to add this file to SYNCING again
			/// </summary>
			/// <returns>Success, Fail, AlreadySolved, FileDoesNotExist</returns>
			public ProblemFileResult TryAddFile()
			{
				ProblemFileResult result = CheckAddFile();

				if (result == ProblemFileResult.Success)
				{
					List<string> files = new List<string>();

					files.Add(LocalFilename);
					_fileManager.StartMultipleServerUpdate(files, ServerUpdate.eInterface.ADD_FILES, TeamUniqueId);

					Delete();
				}

				return result;
			}

			/// <summary>
			/// Syncing this file can result in an absolute filename that is too long
			/// </summary>
			/// <returns></returns>
			public ProblemFileResult TrySyncTooLongFilename()
			{
				File file;

				// we need a file datafile to sync; verify that this file was once shared
				if (!_fileManager.GetFile(out file, FileUniqueId, false))
				{
					return ProblemFileResult.NotShared;
				}

				// Paths longer than 252 characters are still too long, so the warning stays.
				if (file.GetFullPathName().Length > 252)
				{
					return ProblemFileResult.Fail;
				}

				// Already latest leaves the warning in place, since Delete is not called on this
				// path.
				if (file.IsLatest(false))
				{
					return ProblemFileResult.AlreadySolved;
				}

				file.SetSyncStatus(file.DetermineSyncStatus(), true);
				Delete();
				return ProblemFileResult.Success;
			}

			#region overrides

			public override bool Save()
			{
				// Checked before base.Save() because after the save the record exists, and an
				// insert could no longer be told apart from an update.
				bool firstSave = !Exists();

				bool retVal = base.Save();

				// notify gui to save this problem file
				UpdateGui(firstSave ? EventType.ProblemFileAdded : EventType.ProblemFileChanged);

				lock(_problemFilesLock)
				{
					// save or update the problem file in the static lookups
					if (firstSave)
					{
						// The cache holds its own copy rather than this instance, so later edits
						// to the caller's object are not seen until it is saved again.
						ProblemFile pfAdd = new ProblemFile(_eventManager, _fileManager);
						pfAdd.Copy(this);
						_problemFiles.Add(pfAdd);
					}
					else
					{
						foreach(ProblemFile pf in _problemFiles)
						{
							if (pf.UniqueId == UniqueId)
							{
								pf.Copy(this);
								break;
							}
						}
					}
				}

				return retVal;
			}

			public override bool Delete()
			{
				// Marshalled for the same reason as TryResolve. Handle* methods call Delete while
				// holding _problemFilesLock, so the target thread must not need that lock or the
				// call can deadlock.
				if (_eventManager.PerformIocpCrossThreadCall())
				{
					CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this);
					return (bool)_eventManager.CallInThread(packet);
				}

				bool retVal = base.Delete();

				if (retVal == true)
				{
					// notify gui to delete this problem file
					Logger.DebugOutput("Deleting sync warning " + UniqueId);
					UpdateGui(EventType.ProblemFileDeleted);
				}

				// The cache entry is removed even when the database delete failed, and true is
				// returned either way, so callers always treat the warning as gone.
				lock(_problemFilesLock)
				{
					_problemFiles.RemoveAll(x => x.UniqueId == UniqueId);
				}

				return true;
			}

			#endregion

			#region methods

			public void AddToGuiCommands(EventType eventType = EventType.ProblemFileChanged)
			{
				ProblemFileEvent pfe = new ProblemFileEvent();
				
				pfe.ProblemEntity = new ProblemFileEntity();
				pfe.Event = eventType;
				pfe.ProblemEntity.Copy(this);

				if (eventType == EventType.ProblemFileAdded)
				{
					string loggerOut = "New sync warning " + pfe.ProblemEntity.UniqueId + ": ";

					switch (pfe.ProblemEntity.Problem)
					{
					case ProblemOperation.RenameFileLocked:
						loggerOut += "ProblemOperationRenameFileLocked";
						break;
					case ProblemOperation.MoveFileLocked:
						loggerOut += "ProblemOperationMoveFileLocked";
						break;
					case ProblemOperation.DeleteFileLocked:
						loggerOut += "ProblemOperationDeleteFileLocked";
						break;
					case ProblemOperation.UpdateFileLocked:
						loggerOut += "ProblemOperationUpdateFileLocked";
						break;
					case ProblemOperation.IncorrectChecksum:
						loggerOut += "ProblemOperationIncorrectChecksum";
						break;
					case ProblemOperation.ConflictRename:
						loggerOut += "ProblemOperationConflictRename";
						break;
					case ProblemOperation.DeleteFolderLocked:
						loggerOut += "ProblemOperationDeleteFolderLocked";
						break;
					case ProblemOperation.AddFileLocked:
						loggerOut += "ProblemOperationAddFileLocked";
						break;
					case ProblemOperation.FilenameTooLong:
						loggerOut += "ProblemOperationFilenameTooLong";
						break;
					default:
						loggerOut += "ProblemFileResultInvalidOperation";
						break;
					}
					loggerOut += " for file " + pfe.ProblemEntity.Filename;
					Logger.DebugOutput(loggerOut);
				}

				_eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(pfe);
			}

			/// <summary>
			/// add these changes to the queue for the GUI and notify the GUI
			/// </summary>
			public void UpdateGui(EventType eventType)
			{
				AddToGuiCommands(eventType);
				_eventManager.GuiWorkerComm.NotifySubscriber();
			}

			public string ErrorDescription()
			{
				return _errorDescription;
			}

			public static void RefreshGuiAllProblemFiles(EventManager eventManager, FileManager fileManager)
			{
				List<ProblemFileEntity> files;

				RetrieveRecordsWhere(out files, "", eventManager);

				lock(_problemFilesLock)
				{
					foreach (ProblemFileEntity pfe in files)
					{
						ProblemFile pf = new ProblemFile(eventManager, fileManager);

						pf.Copy(pfe);
						// just to be safe, don't notify GUI; just update events
						pf.AddToGuiCommands(EventType.ProblemFileChanged);

						_problemFiles.Add(pf);
					}

					eventManager.GuiWorkerComm.NotifySubscriber();
				}
			}

			public static bool RetrieveRecordsWhere(out List<ProblemFileEntity> files, string whereClause, EventManager eventMgr)
			{
				files = new List<ProblemFileEntity>();

				Query q = new Query();
				IEnumerable<DataDb.ProblemFileEntity> result = q.GetList<DataDb.ProblemFileEntity>(ProblemFileEntity.BaseSqlRetrieve() + whereClause);

				// Done, Row and OK all count as success. Any other SQLite code makes the method
				// return false with an empty list.
				if (q.GetErrno() != SQLite.SQLite3.Result.Done && q.GetErrno() != SQLite.SQLite3.Result.Row && q.GetErrno() != SQLite.SQLite3.Result.OK)
				{
					return false;
				}

				foreach (DataDb.ProblemFileEntity e in result)
				{
					files.Add(Convert(e));
				}

				return true;
			}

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
			}

			public static void HandleFileSynced(ulong fileUniqueId)
			{
				lock(_problemFilesLock)
				{
					List<ProblemFile> problemFilesToRemove = new List<ProblemFile>();

					foreach (ProblemFile pf in _problemFiles)
					{
						if (pf.FileUniqueId == fileUniqueId)
						{
							switch (pf.Problem)
							{
							case ProblemOperation.UpdateFileLocked:
							case ProblemOperation.IncorrectChecksum:
							case ProblemOperation.FilenameTooLong:
								problemFilesToRemove.Add(pf);
								break;
							default:
								// no action
								break;
							}
						}
					}

					// Removals are collected first because Delete edits _problemFiles, and
					// changing it during the foreach would throw.
					foreach (ProblemFile pf in problemFilesToRemove)
					{
						pf.Delete();
					}
				}
			}

			public static void HandleFileAdded(string filename)
			{
				lock(_problemFilesLock)
				{
					List<ProblemFile> problemFilesToRemove = new List<ProblemFile>();

					foreach (ProblemFile pf in _problemFiles)
					{
						if (pf.LocalFilename == filename)
						{
							switch (pf.Problem)
							{
							case ProblemOperation.DeleteFileLocked:
							case ProblemOperation.AddFileLocked:
								problemFilesToRemove.Add(pf);
								break;
							default:
								// no action
								break;
							}
						}
					}

					foreach (ProblemFile pf in problemFilesToRemove)
					{
						pf.Delete();
					}
				}
			}

			public static void HandleFileDeleted(ulong fileUniqueId)
			{
				lock(_problemFilesLock)
				{
					List<ProblemFile> problemFilesToRemove = new List<ProblemFile>();

					foreach (ProblemFile pf in _problemFiles)
					{
						// DeleteFileLocked, ConflictRename: problem occurs when DataFile is deleted
						if (pf.FileUniqueId == fileUniqueId)
						{
							switch (pf.Problem)
							{
							case ProblemOperation.DeleteFileLocked:
							case ProblemOperation.ConflictRename:
								break;
							default:
								problemFilesToRemove.Add(pf);
								break;
							}
						}
					}

					foreach (ProblemFile pf in problemFilesToRemove)
					{
						pf.Delete();
					}
				}
			}

			public static void HandleFolderAdded(string name, ulong teamUniqueId)
			{
				lock(_problemFilesLock)
				{
					List<ProblemFile> problemFilesToRemove = new List<ProblemFile>();

					foreach (ProblemFile pf in _problemFiles)
					{
						if (pf.TeamUniqueId == teamUniqueId && pf.Problem == ProblemOperation.DeleteFolderLocked)
						{
							// check for either being a folder change, or just the name being inside it (already had representation in db)
							string a = pf.LocalFolder + Utilities.DirectorySeparator;
							string b = name + Utilities.DirectorySeparator;
							if (b.Length > a.Length && a == b.Substring(0, a.Length))
							{
								problemFilesToRemove.Add(pf);
							}
						}
					}

					foreach (ProblemFile pf in problemFilesToRemove)
					{
						pf.Delete();
					}
				}
			}

			public static bool ShouldAddFile(string fullPathname)
			{
				lock(_problemFilesLock)
				{
					foreach (ProblemFile pf in _problemFiles)
					{
						if (pf.LocalFilename == fullPathname)
						{
							return false;
						}

						// Any path under a folder with a pending warning is also refused. The
						// prefix test has no separator check, so a sibling folder whose name
						// starts with the same text also matches.
						if (!string.IsNullOrEmpty(pf.LocalFolder) && 
							fullPathname.Length > pf.LocalFolder.Length &&
							pf.LocalFolder == fullPathname.Substring(0, pf.LocalFolder.Length))
						{
							return false;
						}
					}
				}

				return true;
			}

			public static bool ShouldAddFolder(string fullPathname)
			{
				lock(_problemFilesLock)
				{
					foreach (ProblemFile pf in _problemFiles)
					{
						if (pf.LocalFolder == fullPathname)
						{
							return false;
						}
					}
				}

				return true;
			}

			public bool UndeleteFile()
			{
				bool result = false;

				// the newly created file may not yet exist, try to re-add the filename to the filesync
				if (IOFile.Exists(LocalFilename))
				{
					List<string> files = new List<string>();

					files.Add(LocalFilename);
					_fileManager.StartMultipleServerUpdate(files, ServerUpdate.eInterface.ADD_FILES, TeamUniqueId);
					result = true;
				}

				Delete();
				return result;
			}

			public bool TryResolveAll(int option)
			{
				// get all warnings with the same problem
				string whereClause = "Where Problem = " + (int)Problem;
				EntityVector<ProblemFileEntity> pfs = new EntityVector<ProblemFileEntity>();

				pfs.RetrieveRecordsWhere(whereClause);

				switch (Problem)
				{
				case ProblemOperation.UpdateFileLocked:
					// For UpdateFileLocked, options 1 and 2 do nothing and report success.
					if (option == 1 || option == 2)
					{
						// there is no valid option for update file locked called in parallel
						return true;
					}
					break;
				case ProblemOperation.AddFileLocked:
					// no action
					break;
				}

				_errorDescription = "";

				// Added files are checked one by one but sent in a single server update, so a file
				// is not given several key sets.
				if (Problem == ProblemOperation.AddFileLocked)
				{
					List<string> files = new List<string>();

					foreach (ProblemFileEntity pfe in pfs)
					{
						ProblemFile pf = new ProblemFile(_eventManager, _fileManager);

						// add the files one at a time because we sometimes get in a situation where the file no longer exists on the filesystem
						pf.Copy(pfe);

						if (pf.CheckAddFile() == ProblemFileResult.Success)
						{
							files.Add(pf.LocalFilename);
							pf.Delete();
						}
						else
						{
							// append this error to a new line for the emergency dialog box
							string errorString = pf.ErrorDescription();

							// Each error's double line breaks are shortened to one, and errors are
							// joined by a blank line. The trailing 4 characters are trimmed after
							// the loop.
							errorString = errorString.Replace("\r\n\r\n", "\r\n");
							_errorDescription += errorString + "\r\n\r\n";
						}
					}

					if (files.Count > 0)
					{
						// batch the changes this way instead of on individual TryResolveAdd calls to avoid multiple key sets for a file that will be added
						_fileManager.StartMultipleServerUpdate(files, ServerUpdate.eInterface.ADD_FILES, TeamUniqueId);
					}
				}
				else
				{
					// resolve as normal
					foreach (ProblemFileEntity pfe in pfs)
					{
						ProblemFile pf = new ProblemFile(_eventManager, _fileManager);
						pf.Copy(pfe);
						pf.TryResolve(option);
							
						// append this error to a new line for the emergency dialog box
						if (!string.IsNullOrEmpty(pf.ErrorDescription()))
						{
							string errorString = pf.ErrorDescription();

							errorString = errorString.Replace("\r\n\r\n", "\r\n");
							_errorDescription += errorString + "\r\n\r\n";
						}
					}
				}

				// shave off the (\r\n\r\n)
				if (!string.IsNullOrEmpty(_errorDescription) && _errorDescription.Length >= 4)
				{
					_errorDescription = _errorDescription.Substring(0, _errorDescription.Length - 4);
				}

				return true;
			}

			#endregion

			#region private methods

			/// <summary>
			/// Check to see if we can add
			/// </summary>
			/// <returns>Success, Fail, AlreadySolved, FileDoesNotExist</returns>
			private ProblemFileResult CheckAddFile()
			{
				File file;

				if (_fileManager.GetFile(out file, LocalFilename, false))
				{
					_errorDescription = "This file has since been shared.";
					Delete();
					return ProblemFileResult.AlreadySolved;
				}

				if (!IOFile.Exists(LocalFilename))
				{
					_errorDescription = "File '" + LocalFilename + "' no longer exists.";
					Delete();
					return ProblemFileResult.FileDoesNotExist;
				}

				if (IOFile.IsFileLocked(LocalFilename))
				{
				    _errorDescription = "WELVAVIA is still unable to read file '" + LocalFilename + "'.  Verify that it is not open by another application and retry.";
					return ProblemFileResult.Fail;
				}

				return ProblemFileResult.Success;
			}

			private static List<string> _unsharedItems = new List<string>();

			private static List<ProblemFile> _problemFiles = new List<ProblemFile>(); 
			private static object _problemFilesLock = new object();
			#endregion

			private string _errorDescription;		// anything we want to report to the user
			FileManager _fileManager;
			EventManager _eventManager;
		}

		internal class ReportChecksumError
		{
			public ReportChecksumError(ConnectionManager connectionManager)
			{
				_connectionManager = connectionManager;
				_fileUniqueId = 0;
			}

			~ReportChecksumError()
			{

			}

			/// <summary>
			/// Reports a checksum error for a file to a peer
			/// </summary>
			public void Report(Peer peer, ulong fileUniqueId)
			{
				_peer = peer;
				_fileUniqueId = fileUniqueId;

				Connection.Callback cb = new Connection.Callback();

				cb.OnConnect = new Connection.ConnectionEventHandler(OnConnect);
				_connectionManager.GetBestConnection(_peer, cb);
			}

			private void OnConnect(Connection connection)
			{
				// Payload is 9 bytes: one command byte, then the file id in the machine's byte
				// order from BitConverter.
				byte[] payload = new byte[1 + sizeof(ulong)];

				// set the command
				payload[0] = 47;

				// set the passed unique id
				Buffer.BlockCopy(BitConverter.GetBytes(_fileUniqueId), 0, payload, 1, sizeof(ulong));

				// send to a peer
				connection.Send(payload, _peer.PublicKey, true);
				// The connection is handed back right after Send. This class keeps no state past
				// the callback except the last peer and id.
				_connectionManager.OnFinishedWithConnection(connection);
			}

			ConnectionManager _connectionManager;
			ulong _fileUniqueId;
			Peer _peer;
		}
		#endregion
	}
}
