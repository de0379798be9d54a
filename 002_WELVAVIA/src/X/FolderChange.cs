/*
 * Watches one local folder and turns its raw file-system events into batched server updates for a
 * team's shared space. A FolderChangeThread calls ProcessChange for each event, which queues it as
 * a ModifiedItem. ProcessNewModifiedItems drains that queue, forwards each item to the GUI and
 * sorts it into pending added, deleted and modified lists. A timer then runs ProcessChangeEvents
 * repeatedly. Each pass pairs deletes with adds into moves, prunes duplicates, and sends the
 * moves, deletes, updates and adds that have waited FileChangeDelay, checking team rights and size
 * limits first. SetFolder must precede Start, and the id given to SetTeamUniqueId scopes every
 * file lookup.
 */
using Mono.Unix.Native;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace WELVAVIA.X
{
	/// <summary>
	/// Single-threaded by design: the list fields are plain collections, and the two public entry
	/// points that touch them first re-post themselves to the event manager when
	/// PerformIocpCrossThreadCall asks for it.
	/// </summary>
	public class FolderChange : IDisposable
	{
		/// <summary>
		/// An item becomes due only once ActionTime + FileChangeDelay &lt; now, in the units of
		/// Utilities.UInt64UtcNow. For example, an item stamped T is still skipped at now = T +
		/// FileChangeDelay and is handled at T + FileChangeDelay + 1. Refreshing an item's
		/// ActionTime restarts that wait, so a burst of events on one file settles before anything
		/// is sent.
		/// </summary>
		const ulong FileChangeDelay = 20000000;

		/// <summary>
		/// Result of NotifyServerRename. It tells whether the old path of a rename maps to a folder
		/// the file manager knows, to a known file, or to neither; in the last case the rename is
		/// treated as a possible modify or add instead.
		/// </summary>
		public enum ItemType
		{
			ItemTypeNothing = 0,
			ItemTypeFile,
			ItemTypeFolder
		}

		/// <summary>
		/// Relative names whose next check should be suppressed. IsIgnored removes an entry when it
		/// matches, so each entry silences one check. ProcessNewModifiedItems also clears the whole
		/// list after each drain.
		/// </summary>
		public List<string> IgnoreList;
		/// <summary>
		/// Raw events waiting to be sorted. ProcessChange and AddModifiedItem fill it and
		/// ProcessNewModifiedItems drains it. While the event manager is disconnected it is
		/// replaced with an empty queue, which drops the waiting items.
		/// </summary>
		ConcurrentQueue<ModifiedItem> _newModifiedItems;
		FileManager _fileManager;
		EventManager _eventManager;
		/// <summary>
		/// Token returned by TimerCallback.AddCallback when ProcessChangeEvents is scheduled. It is
		/// handed back on the next scheduling call, and that call's result replaces it.
		/// </summary>
		CancellationTokenSource _timeoutIndex = null;
		/// <summary>
		/// Absolute path of the watched folder. Relative names are made by cutting _folder.Length
		/// characters off watcher paths, and full paths are rebuilt as _folder + name. It must
		/// therefore be the exact prefix of every path the watcher reports.
		/// </summary>
		string _folder;
		ulong _teamUniqueId;
		/// <summary>
		/// Pending work, each item stamped with an ActionTime. Deletes, adds and modifications come
		/// mostly from ProcessNewModifiedItems; a modification with NewName set stands for a
		/// rename. Renamed items are created only by CreateMoves from matched delete/add pairs.
		/// Each list is consumed by its Handle method once its items are due.
		/// </summary>
		DeletedItemArray _deletedItems;
		ModifiedItemArray _modifiedItems;
		RenamedItemArray _renamedItems;
		AddedItemArray _addedItems;
		/// <summary>
		/// The watcher thread calls ProcessChange. It is given _stopThread, which Stop and Dispose
		/// set.
		/// </summary>
		FolderChangeThread _thread;
		ManualResetEvent _stopThread;
		bool _disposed;

		/// <summary>
		/// Starts with no folder, team id 0 and no watcher thread; Start creates the thread and its
		/// stop event.
		/// </summary>
		public FolderChange(EventManager eventManager, FileManager fileManager)
		{
			_eventManager = eventManager;
			_fileManager = fileManager;
			_teamUniqueId = 0;
			_stopThread = null;
			_thread = null;
			_modifiedItems = new ModifiedItemArray();
			_deletedItems = new DeletedItemArray();
			_renamedItems = new RenamedItemArray();
			_addedItems = new AddedItemArray();
			_newModifiedItems = new ConcurrentQueue<ModifiedItem>();
			IgnoreList = new List<string>();
		}

		~FolderChange()
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// On explicit disposal the stop event is set and the watcher thread is waited on. Only
		/// after that wait returns is the event disposed, so it is not torn down under a running
		/// thread. A second call returns at once through _disposed, and the finalizer path
		/// (disposing false) releases nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}
			if (disposing)
			{
				if (_thread != null)
				{
					_stopThread.Set();
					_thread.Wait();
					_thread = null;
				}
				if (_stopThread != null)
				{
					_stopThread.Dispose();
					_stopThread = null;
				}
			}
			_disposed = true;
		}

		public void SetFolder(string folder)
		{
			_folder = folder;
		}

		/// <summary>
		/// Each call creates a fresh stop event and watcher thread for the current _folder.
		/// SetFolder must be called first, because the folder is captured here. Always returns
		/// true.
		/// </summary>
		public bool Start()
		{
			_stopThread = new ManualResetEvent(false);
			_thread = new FolderChangeThread(_folder, ProcessChange, _stopThread, 0, null, false);
			_thread.Start();
			Logger.DebugOutput("Started watching folder " + _folder);
			return true;
		}

		/// <summary>
		/// Only signals the stop event. It neither waits for the thread nor releases it; Dispose
		/// does both. Always returns true.
		/// </summary>
		public bool Stop()
		{
			Logger.DebugOutput("Stopped watching folder " + _folder);
			_stopThread.Set();
			return true;
		}

		/// <summary>
		/// Has no effect and always reports success.
		/// </summary>
		public bool Continue()
		{
			return true;
		}

		/// <summary>
		/// Drains the raw event queue into the pending lists, then schedules ProcessChangeEvents if
		/// any list has work. It sends nothing to the server itself; the items wait out
		/// FileChangeDelay in the lists first. It is called after every ProcessChange, and from
		/// AddModifiedItem when handleNow is true.
		/// </summary>
		public void ProcessNewModifiedItems()
		{
			// When a cross-thread call is required, this method and instance are wrapped in a
			// completion packet and handed to the event manager. Nothing is processed on the
			// current thread.
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this);
				_eventManager.AsyncCallInThread(packet);
				return;
			}
			// Offline, the queued events are discarded rather than kept for later.
			if (!_eventManager.IsConnected())
			{
				LogChangedFiles();
				_newModifiedItems = new ConcurrentQueue<ModifiedItem>();
				return;
			}
			// Each item is peeked, handled and only then dequeued at the bottom of the loop. On a
			// CError the failing item is dequeued before the error is rethrown.
			while (_newModifiedItems.Count > 0)
			{
				try
				{
					ModifiedItem item;
					// Peeking instead of dequeuing keeps the item at the head while it is handled.
					// An exception other than CError therefore leaves it queued for the next
					// drain.
					_newModifiedItems.TryPeek(out item);
					FileSystemEvent fileEvent = new FileSystemEvent();
					fileEvent.Event = EventType.FileSystem;
					// Every item, including ones filtered out below, goes to the GUI command queue
					// first. The team id is written onto the queued item itself.
					fileEvent.Item = item;
					fileEvent.Item.TeamUniqueId = _teamUniqueId;
					_eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(fileEvent);
					_eventManager.GuiWorkerComm.NotifySubscriber();
					string name = item.Name;
					switch (item.Action)
					{
						case FileNotifyAction.FILE_ACTION_ADDED:
							{
								Logger.DebugOutput("Detected item added: " + name);
								// A name passing IsExcelTemp is an application scratch file and
								// produces no pending add.
								if (IsExcelTemp(name))
								{
									break;
								}
								File newFile;
								// A known file that was flagged as locally deleted is back on
								// disk, so the flag is cleared even when no add is sent.
								if (_fileManager.GetFile(out newFile, name, _teamUniqueId, false))
								{
									newFile.LocalFileDeleted = false;
								}
								// The add only enters the pending list. HandleAdds sends it after
								// the delay, unless CreateMoves first pairs it with a delete into
								// a move.
								if (NotifyServerAdd(name))
								{
									AddedItem newItem = new AddedItem();
									newItem.ActionTime = Utilities.UInt64UtcNow();
									newItem.Name = name;
									_addedItems.Add(newItem);
								}
								break;
							}
						case FileNotifyAction.FILE_ACTION_REMOVED:
							{
								DeletedItem newItem = new DeletedItem();
								// The file lookup runs first, and the folder lookup only when no
								// file matched. Both also try the short-name form of the path,
								// which still resolves after the item has gone from disk.
								ulong fileUniqueId = GetOldFile(name);
								ulong folderUniqueId = 0;
								if (fileUniqueId == 0)
								{
									folderUniqueId = GetOldFolder(name);
								}
								if (fileUniqueId != 0)
								{
									Logger.DebugOutput("Detected shared file deleted: " + name);
									newItem.IsFile = true;
									newItem.Name = name;
									newItem.ActionTime = Utilities.UInt64UtcNow();
									newItem.UniqueId = fileUniqueId;
									_deletedItems.Add(newItem);
									File existingFile;
									_fileManager.GetLocalFile(out existingFile, name, _teamUniqueId);
									// The deleted flag is set only if the file's full path is
									// really missing, since a delete event can be followed by a
									// quick re-creation.
									if (existingFile != null && !System.IO.File.Exists(existingFile.GetFullPathName()))
									{
										existingFile.LocalFileDeleted = true;
									}
									break;
								}
								if (folderUniqueId != 0)
								{
									Logger.DebugOutput("Detected shared folder deleted: " + name);
									newItem.IsFile = false;
									newItem.UniqueId = folderUniqueId;
									newItem.Name = name;
									newItem.ActionTime = Utilities.UInt64UtcNow();
									_deletedItems.Add(newItem);
									break;
								}
								{
									string logMessage = "Detected unshared item deleted: " + name;
									Logger.DebugOutput(logMessage);
								}
								break;
							}
						case FileNotifyAction.FILE_ACTION_MODIFIED:
							{
								File file;
								// The local-name lookup is tried first and the shared-name lookup
								// second, so a file whose local name differs from its shared name
								// is still found.
								_fileManager.GetLocalFile(out file, name, _teamUniqueId);
								if (file == null)
								{
									_fileManager.GetFile(out file, name, _teamUniqueId, false);
								}
								if (file != null)
								{
									Logger.DebugOutput("Detected shared file modified: " + name);
									bool exists = false;
									// A file already pending gets its ActionTime refreshed instead
									// of a second entry. Repeated saves thus keep pushing the
									// update back until writes stop for FileChangeDelay.
									foreach(ModifiedItem modifiedItem in _modifiedItems)
									{
										if (modifiedItem.UniqueId == file.UniqueId)
										{
											modifiedItem.ActionTime = Utilities.UInt64UtcNow();
											exists = true;
											break;
										}
									}
									if (!exists)
									{
										ModifiedItem newItem = new ModifiedItem();
										// For .xls the event's own time is kept, because
										// IsJustExcelFileBeingViewed later compares it with the
										// file's write time.
										if (Path.GetExtension(name) == ".xls")
										{
											newItem.ActionTime = item.ActionTime;
										}
										else
										{
											newItem.ActionTime = Utilities.UInt64UtcNow();
										}
										newItem.Name = name;
										newItem.UniqueId = file.UniqueId;
										_modifiedItems.Add(newItem);
										// Reports an illegal change: the disk write time is within
										// two seconds of the stored ModifiedDate, the user may not
										// modify the file, it exists, and it is not read-only.
										// That combination means the read-only attribute was
										// cleared on a file the user may not change.
										DateTime dbTime = DateTime.Parse(file.ModifiedDate);
										DateTime currentTime = new FileInfo(file.GetFullPathName()).LastWriteTimeUtc;
										if (Utilities.DiffSeconds(dbTime, currentTime) <= 2 &&
											!_eventManager.WorkspaceManager.CanModify(file) &&
											!Utilities.IsReadOnly(file.GetFullPathName()) &&
											System.IO.File.Exists(file.GetFullPathName()))
										{
											_eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.UnsetReadOnlyOperation, _teamUniqueId);
										}
									}
								}
								else
								{
									Logger.DebugOutput("Detected unshared file modified: " + name);
								}
								break;
							}
						case FileNotifyAction.FILE_ACTION_RENAMED_OLD_NAME:
							{
								string oldName = item.Name;
								string newName = item.NewName;
								Logger.DebugOutput("Detected file renamed: " + name + " to " + newName);

								// Passing IsExcelRename means the application is moving the
								// workbook to its scratch name during a save, so the rename is
								// dropped.
								if (IsExcelRename(name, newName))
								{
									break;
								}

								// Instead of renaming let's just modify
								foreach (ModifiedItem modifiedItem in _modifiedItems)
								{
									// Only a plain pending modify (no NewName) is retargeted; an
									// entry that already records a rename keeps its old/new pair.
									if (modifiedItem.Name == name && string.IsNullOrEmpty(modifiedItem.NewName))
									{
										Logger.DebugOutput("Updating recently modified item in _modifiedItems from: " + name + " to " + newName);
										modifiedItem.Name = newName;
										break;
									}
								}

								// Do the same if add happened at same time as modify/rename
								foreach (AddedItem addedItem in _addedItems)
								{
									if (addedItem.Name == name)
									{
										Logger.DebugOutput("Updating recently added item in _addedItems from: " + name + " to " + newName);
										addedItem.Name = newName;
										break;
									}
								}
								ulong uniqueId;
								// NotifyServerRename decides whether the old path is a known
								// folder, a known file, or neither. For a known item the rename is
								// queued as a modify entry with NewName, which HandleUpdates
								// resolves after the delay.
								ItemType existingItem = NotifyServerRename(name, newName, out uniqueId);
								if (existingItem != ItemType.ItemTypeNothing)
								{
									if (existingItem == ItemType.ItemTypeFile)
									{
										ModifiedItem modifiedItem = new ModifiedItem();
										modifiedItem.Name = name;
										modifiedItem.NewName = newName;
										modifiedItem.ActionTime = Utilities.UInt64UtcNow();
										modifiedItem.UniqueId = uniqueId;
										Logger.DebugOutput("Adding rename item to _modifiedItems: " + newName);
										_modifiedItems.Add(modifiedItem);
									}
									else if (existingItem == ItemType.ItemTypeFolder)
									{
										ModifiedItem modifiedItem = new ModifiedItem();
										modifiedItem.Name = name;
										modifiedItem.NewName = newName;
										modifiedItem.ActionTime = Utilities.UInt64UtcNow();
										_modifiedItems.Add(modifiedItem);
									}
								}
								else
								{
									bool ignore = false;
									// If some queued ServerUpdate already carries a rename to
									// newName, that update is in charge. The file it names just
									// gets its local name pointed at newName, and neither a modify
									// nor an add is queued.
									foreach (KeyValuePair<ulong, Event> eventPair in _eventManager.Server.ServerUpdates)
									{
										ServerUpdate serverUpdate = (ServerUpdate)eventPair.Value;
										Tuple<bool, ulong> res = serverUpdate.GetRenamedItemInQueueUniqueId(_teamUniqueId, newName);
										if (res.Item2 != 0)
										{
											Logger.DebugOutput("Detected renamed, updated item on ServerUpdate queue, not adding the file: " + newName);
											File file;
											_fileManager.GetFile(out file, res.Item2, false);
											if (file != null)
											{
												file.LocalFilename = newName;
												_fileManager.UpdateFileIndex(file);
											}
											ignore = true;
											break;
										}
									}
									if (!ignore)
									{
										// An unknown rename can still be a change to a shared file
										// now at newName, and it can be a new file. Each test is
										// made separately, so both a modify and an add may be
										// queued.
										if (NotifyServerModify(newName))
										{
											Logger.DebugOutput("Instead of renaming, potentially updating item " + newName);
											ModifiedItem modifiedItem = new ModifiedItem();
											modifiedItem.Name = name;
											modifiedItem.NewName = newName;
											modifiedItem.ActionTime = Utilities.UInt64UtcNow();
											_modifiedItems.Add(modifiedItem);
										}
										if (NotifyServerAdd(newName))
										{
											AddedItem newItem = new AddedItem();
											newItem.ActionTime = Utilities.UInt64UtcNow();
											newItem.Name = newName;
											_addedItems.Add(newItem);
										}
									}
								}
								// After a folder rename every file recorded under it keeps its
								// relative tail under the new prefix. For example, oldName "a/b",
								// newName "c" and LocalFilename "a/b/x.txt" give "c/x.txt".
								if (existingItem == ItemType.ItemTypeFolder)
								{
									List<File> files;
									List<ulong> folderUniqueIds = new List<ulong>();
									folderUniqueIds.Add(uniqueId);

									_fileManager.GetFilesInFolders(out files, folderUniqueIds);
									foreach (File file in files)
									{
										Logger.DebugOutput("Renamed folder: Updated local filename for " + file.UniqueId + " to " + newName);
										file.LocalFilename = newName + file.LocalFilename.Substring(oldName.Length);
										_fileManager.UpdateFileIndex(file);
									}
								}
								else
								{
									File file;
									// The record found under the old local name is moved to
									// newName only when no record already owns newName, so two
									// records never share one local name.
									if (_fileManager.GetLocalFile(out file, name, _teamUniqueId))
									{
										File newFile;
										if (!_fileManager.GetLocalFile(out newFile, newName, _teamUniqueId))
										{
											Logger.DebugOutput("Updated 1 local filename for " + file.UniqueId + " to " + newName);
											file.LocalFilename = newName;
											_fileManager.UpdateFileIndex(file);
										}
									}
									else if (_fileManager.GetFile(out file, oldName, _teamUniqueId, false))
									{
										File existingFile;
										bool existing = _fileManager.GetFile(out existingFile, newName, _teamUniqueId, false);
										if (!existing)
										{
											Logger.DebugOutput("Updated 2 local filename for " + file.UniqueId + " to " + newName);
											file.LocalFilename = newName;
											_fileManager.UpdateFileIndex(file);
										}
									}
								}
								break;
							}
					}
				}
				catch (CError e)
				{
					// The message and location of the CError are logged, and the failing item is
					// dequeued before rethrowing. A failing event is therefore not retried forever
					// on the next drain.
					Logger.Add(e.GetMessage(), true, false);
					Logger.Add(e.GetWhere(), true, false);
					ModifiedItem failedItem;
					_newModifiedItems.TryDequeue(out failedItem);
					throw e;
				}
				ModifiedItem modifiedItemDequeue;
				_newModifiedItems.TryDequeue(out modifiedItemDequeue);
			}
			// Suppressions last only for one drain; whatever was not consumed by IsIgnored is
			// discarded here.
			IgnoreList.Clear();
			// Renamed items are not checked because they are only created inside
			// ProcessChangeEvents, which reschedules itself. 1010 is the delay handed to the
			// timer.
			if (_deletedItems.Count > 0 ||
				_modifiedItems.Count > 0 ||
				_addedItems.Count > 0)
			{
				_timeoutIndex = _eventManager.TimerCallback.AddCallback(1010, ProcessChangeEvents, _timeoutIndex);
			}
		}

		/// <summary>
		/// Sends one immediate UPDATE_FILE for a file that passes NotifyServerModify, without
		/// waiting in the pending lists. If the user may not modify the file, an illegal modify is
		/// raised instead and nothing is sent.
		/// </summary>
		public void HandleModify(string relativeName)
		{
			if (NotifyServerModify(relativeName))
			{
				File file;
				if (!_fileManager.GetLocalFile(out file, relativeName, _teamUniqueId))
				{
					_fileManager.GetFile(out file, relativeName, _teamUniqueId, false);
				}
				if (!_eventManager.WorkspaceManager.CanModify(file))
				{
					_eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.ModifyOperation, TeamUniqueId());
					return;
				}
				// Runs before the local date, version and checksum are copied into the request
				// below.
				file.HandlePreServerUpdate();
				HTTP_FILE_INFO fileInfo;
				fileInfo = new HTTP_FILE_INFO();
				fileInfo.Filename = file.Filename;
				fileInfo.ModifiedDate = file.LocalModifiedDate;
				fileInfo.UniqueId = file.UniqueId;
				// No diff size is sent; the full size is read from disk, and version and checksum
				// come from the local copy.
				fileInfo.DiffFileSize = 0;
				fileInfo.FileSize = IOFile.GetSize(file.GetFullPathName());
				fileInfo.Version = file.LocalVersion;
				fileInfo.CheckSum = file.LocalCheckSum;
				ServerUpdate serverUpdate = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.UPDATE_FILE, _teamUniqueId);
				serverUpdate.SetHTTPFileInfo(fileInfo);
				serverUpdate.Start(file);
			}
		}

		/// <summary>
		/// One timer pass over the pending lists. The order matters. CreateMoves runs first, so
		/// matching delete/add pairs become moves instead of a real delete plus upload.
		/// RemoveChildren prunes duplicates before anything is sent. Deletes run before
		/// HandleUpdates, so deletes that HandleUpdates queues wait for a later pass, while its
		/// backdated adds can reach HandleAdds in the same pass.
		/// </summary>
		public void ProcessChangeEvents()
		{
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this);
				_eventManager.AsyncCallInThread(packet);
				return;
			}
			if (!_eventManager.IsConnected())
			{
				return;
			}
			// A single now is used for every due-check in this pass.
			ulong now = Utilities.UInt64UtcNow();
			CreateMoves(now);
			RemoveChildren(now);
			HandleMoves(now);
			HandleDeletes(now);
			HandleUpdates(now);
			HandleAdds(now);
			// The pass reschedules itself while any list still holds items that were not yet due
			// or had to be retried.
			if (_deletedItems.Count > 0 ||
				_modifiedItems.Count > 0 ||
				_addedItems.Count > 0 ||
				_renamedItems.Count > 0)
			{
				_timeoutIndex = _eventManager.TimerCallback.AddCallback(1010, ProcessChangeEvents, _timeoutIndex);
			}
		}

		public void SetTeamUniqueId(ulong uniqueId)
		{
			_teamUniqueId = uniqueId;
		}

		public ulong TeamUniqueId()
		{
			return _teamUniqueId;
		}
		

		/// <summary>
		/// Treats every file under the watched folder as a new add, through the empty relative
		/// name.
		/// </summary>
		public void AddAllExisting()
		{
			HandleFolderAdd("");
		}


		/// <summary>
		/// Injects a synthetic event. Passing handleNow false lets a caller queue several and drain
		/// them with one later call.
		/// </summary>
		public void AddModifiedItem(string filename, FileNotifyAction action, bool handleNow = true)
		{
			ModifiedItem item = new ModifiedItem();
			item.Name = filename;
			item.Action = action;
			item.ActionTime = Utilities.UInt64UtcNow();
			_newModifiedItems.Enqueue(item);
			if (handleNow)
			{
				ProcessNewModifiedItems();
			}
		}


		void LogChangedFiles()
		{
		}

		/// <summary>
		/// True only when an .xlsx is renamed to a 12-character name ending in .tmp whose first
		/// eight characters all pass Utilities.IsXDigit. That is a name of eight such characters
		/// plus ".tmp".
		/// </summary>
		bool IsExcelRename(string name, string newName)
		{
			string newNameOnly = Path.GetFileName(newName);
			if (Path.GetExtension(name) == ".xlsx" && Path.GetExtension(newName) == ".tmp" && newNameOnly.Length == 12)
			{
				string first8 = newNameOnly.Substring(0, 8);
				foreach (char c in first8)
				{
					if (!Utilities.IsXDigit(c))
					{
						return false;
					}
				}
				Logger.DebugOutput("Ignoring excel temp save rename " + name);
				return true;
			}
			return false;
		}

		/// <summary>
		/// True for a name with no extension made of exactly eight characters that all pass
		/// Utilities.IsXDigit.
		/// </summary>
		bool IsExcelTemp(string name)
		{
			string nameOnly = Path.GetFileName(name);
			if (Path.GetExtension(name) == string.Empty && nameOnly.Length == 8)
			{
				foreach (char c in nameOnly)
				{
					if (!Utilities.IsXDigit(c))
					{
						return false;
					}
				}
				Logger.DebugOutput("Ignoring excel temp file " + name);
				return true;
			}
			return false;
		}

		bool IsOfficeMacTemp(string name)
		{
			string nameOnly = Path.GetFileName(name);
			if (!string.IsNullOrEmpty(nameOnly) && nameOnly.StartsWith("~$"))
			{
				Logger.DebugOutput("Ignoring Office temp file " + name);
				return true;
			}
			return false;
		}

		/// <summary>
		/// An .xls whose last write time is within 10000000 of the event's ActionTime, on the
		/// ToFileTimeUtc scale, is taken as opened rather than edited. That only works because
		/// ProcessNewModifiedItems keeps the event time for .xls files.
		/// </summary>
		bool IsJustExcelFileBeingViewed(ModifiedItem item)
		{
			if (IOFile.GetExtension(item.Name) == ".xls" && System.IO.File.Exists(_folder + item.Name))
			{
				FileInfo info = new FileInfo(_folder + item.Name);
				if (Math.Abs(info.LastWriteTimeUtc.ToFileTimeUtc() - (long)item.ActionTime) < 10000000)
				{
					Logger.DebugOutput("Ignoring excel view-only update for " + item.Name);
					return true;
				}
			}
			return false;
		}

		void HandleDelete(String relativeName)
		{
			if (NotifyServerDelete(relativeName) != 0)
			{
				File file;
				if (!_fileManager.GetFile(out file, relativeName, _teamUniqueId, false))
				{
					return;
				}
				if (!_eventManager.WorkspaceManager.CanModify(file))
				{
					_eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.DeleteOperation, TeamUniqueId());
					return;
				}
				HTTP_FILE_INFO fileInfo;
				fileInfo = new HTTP_FILE_INFO();
				fileInfo.Filename = relativeName;
				fileInfo.UniqueId = file.UniqueId;
				fileInfo.Version = file.Version;
				ServerUpdate serverUpdate = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.DELETE_FILE, _teamUniqueId);
				serverUpdate.SetHTTPFileInfo(fileInfo);
				serverUpdate.Start(file);
			}
		}

		/// <summary>
		/// Resolves a rename of a known folder or file. With renamedItem non-null (HandleMoves) it
		/// only fills the item and returns true, so the caller can batch and rights-check many
		/// renames. With null (HandleUpdates) it checks rights itself, starts a single
		/// RENAME_FOLDER or RENAME_FILE update and returns false. On success in batch mode, Name is
		/// overwritten with newName, so later code finds the old path through UniqueId.
		/// </summary>
		bool HandleRename(String relativeName, String newName, RenamedItem renamedItem, ref bool isFolder)
		{
			ulong uniqueId;

			if (NotifyServerRename(relativeName, newName, out uniqueId) != ItemType.ItemTypeNothing)
			{
				// The folder lookup is repeated on the old name here because NotifyServerRename
				// only reports the kind, not which id it found.
				ulong folderId = GetOldFolder(relativeName);
				if (folderId != 0)
				{
					if (renamedItem != null)
					{
						renamedItem.Name = newName;
						renamedItem.UniqueId = folderId;
						renamedItem.TeamUniqueId = _teamUniqueId;
						isFolder = true;
						return true;
					}
					UserRights rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
					if (rights == UserRights.ReadOnly || rights == UserRights.ModifyOwn)
					{
						// Under ReadOnly or ModifyOwn, renaming a folder the local peer does not
						// own is raised as an illegal move or rename of the old name plus an
						// illegal add of the new one. Moving to another parent counts as a move.
						if (!_eventManager.WorkspaceManager.FolderOwnedByLocalPeer(uniqueId))
						{
							string folder = IOFile.GetFolder(relativeName);
							string newFolder = IOFile.GetFolder(newName);
							if (folder != newFolder)
							{
								_eventManager.WorkspaceManager.RaiseIllegalChange(relativeName, FileOperation.MoveOperation, TeamUniqueId());
								_eventManager.WorkspaceManager.RaiseIllegalChange(newName, FileOperation.AddOperation, TeamUniqueId());
							}
							else
							{
								_eventManager.WorkspaceManager.RaiseIllegalChange(relativeName, FileOperation.RenameOperation, TeamUniqueId());
								_eventManager.WorkspaceManager.RaiseIllegalChange(newName, FileOperation.AddOperation, TeamUniqueId());
							}
							return false;
						}
					}
					HTTP_FILE_INFO fileInfo;
					fileInfo = new HTTP_FILE_INFO();
					fileInfo.Filename = newName;
					fileInfo.UniqueId = folderId;
					fileInfo.Version = 0;
					fileInfo.TeamUniqueId = _teamUniqueId;
					ServerUpdate serverUpdate = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.RENAME_FOLDER, _teamUniqueId);
					serverUpdate.SetHTTPFileInfo(fileInfo);
					serverUpdate.Start();
				}
				else
				{
					File file;
					if (!_fileManager.GetFile(out file, relativeName, _teamUniqueId, false))
					{
						// A file unknown under the old name is handled as a modify at its new
						// path.
						HandleModify(newName);
						return false;
					}
					// NotifyServerRename has already consumed one IgnoreList entry for this name,
					// so this check only fires if the name was listed twice.
					if (IsIgnored(relativeName))
					{
						return false;
					}
					if (renamedItem != null)
					{
						renamedItem.Name = newName;
						renamedItem.TeamUniqueId = file.TeamUniqueId;
						renamedItem.UniqueId = file.UniqueId;
						isFolder = false;
						return true;
					}
					UserRights rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
					if (rights == UserRights.ReadOnly || rights == UserRights.ModifyOwn)
					{
						if (!_eventManager.WorkspaceManager.CanModify(file))
						{
							string folder = IOFile.GetFolder(relativeName);
							string newFolder = IOFile.GetFolder(newName);
							if (folder != newFolder)
							{
								_eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.MoveOperation, TeamUniqueId());
								_eventManager.WorkspaceManager.RaiseIllegalChange(newName, FileOperation.AddOperation, TeamUniqueId());
							}
							else
							{
								_eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.RenameOperation, TeamUniqueId());
								_eventManager.WorkspaceManager.RaiseIllegalChange(newName, FileOperation.AddOperation, TeamUniqueId());
							}
							return false;
						}
					}
					// RENAME_FILE keeps the file's own team id in the request.
					HTTP_FILE_INFO fileInfo;
					fileInfo = new HTTP_FILE_INFO();
					fileInfo.Filename = newName;
					fileInfo.UniqueId = file.UniqueId;
					fileInfo.TeamUniqueId = file.TeamUniqueId;
					ServerUpdate serverUpdate = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.RENAME_FILE, _teamUniqueId);
					serverUpdate.SetHTTPFileInfo(fileInfo);
					serverUpdate.Start();
				}
			}
			return false;
		}

		/// <summary>
		/// Queues a single ADD_FILE batch for every file under relativeName that NotifyServerAdd
		/// accepts. Symbolic-link folders are skipped entirely.
		/// </summary>
		void HandleFolderAdd(string relativeName)
		{
			if (Utilities.IsFolderASymLink(_folder + relativeName))
			{
				return;
			}
			List<string> files = new List<string>();
			Utilities.GetFilenamesUnderFolder(ref files, _folder + relativeName, false, true);

			List<string> badFiles = new List<string>();
			foreach (string file in files)
			{
				// The listing returns full paths; NotifyServerAdd needs the relative name, while
				// the batch keeps the full path.
				string newName = file.Substring(_folder.Length);
				if (!NotifyServerAdd(newName))
				{
					badFiles.Add(file);
				}
			}
			foreach (string file in badFiles)
			{
				files.Remove(file);
			}

			UserRights rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
			// ReadOnly forbids adds altogether, so each file is reported and nothing is sent.
			// ModifyOwn may still add.
			if (rights == UserRights.ReadOnly)
			{
				foreach (string file in files)
				{
					_eventManager.WorkspaceManager.RaiseIllegalChange(file, FileOperation.AddOperation, TeamUniqueId());
				}
				files.Clear();
			}

			if (files.Count > 0)
			{
				_fileManager.StartMultipleServerUpdate(files, ServerUpdate.eInterface.ADD_FILE, _teamUniqueId);
			}
		}

		/// <summary>
		/// Decides whether a change on disk to a known shared file should be sent. Each early
		/// return below is one reason to skip. Only a file that is in sync, present, really
		/// changed, not checked out by this user, not ignored, shared and within the team's size
		/// limit yields true.
		/// </summary>
		bool NotifyServerModify(String relativeName)
		{
			File file;
			if (!_fileManager.GetLocalFile(out file, relativeName, _teamUniqueId) && !_fileManager.GetFile(out file, relativeName, _teamUniqueId, false))
			{
				return false;
			}

			// Any status other than InSync skips the update; only NoOnlinePeers and SyncError are
			// worth a log line.
			if (file.SyncStatus != FileSyncStatus.InSync)
			{
				if (file.SyncStatus == FileSyncStatus.NoOnlinePeers || file.SyncStatus == FileSyncStatus.SyncError)
				{
					Logger.Add("File " + relativeName + " is not in sync, ignoring update.", true, false);
				}
				return false;
			}

			if (!System.IO.File.Exists(_folder + relativeName))
			{
				Logger.Add("File " + relativeName + " does not exist, but asking if should notify server.", true, false);
				return false;
			}

			FileInfo info = new FileInfo(_folder + relativeName);
			DateTime time = info.LastWriteTimeUtc;
			ulong diff = Utilities.DiffSeconds(time, DateTime.Parse(file.LocalModifiedDate));
			// Same size and a write time within two seconds of LocalModifiedDate looks like no
			// change. Such a change is still sent only if it was written in the last ten seconds
			// and the file's last source was this user; otherwise it is ignored.
			if (diff <= 2 && info.Length == file.FileSize)
			{
				if (Utilities.DiffSeconds(time, DateTime.UtcNow) > 10 || file.SourcePeerUniqueId != _eventManager.Settings.UserUniqueId)
				{
					Logger.DebugOutput("Ignoring change for " + file.Filename);
					return false;
				}
			}
			// A file checked out by this user is not uploaded on each save. Its recorded local
			// date is moved to the new UTC write time and saved instead.
			if (file.CheckOutUserUniqueId == _eventManager.Settings.UserUniqueId)
			{
				file.LocalModifiedDate = time.ToString("yyyy-MM-dd HH:mm:ss");
				file.Save();
				return false;
			}

			if (IsIgnored(relativeName))
			{
				return false;
			}

			if (_eventManager.IgnoredObjects.IsIgnored(_folder + relativeName, _teamUniqueId))
			{
				return false;
			}

			if (_eventManager.IgnoredObjects.IsNotShared(_folder + relativeName, _teamUniqueId))
			{
				return false;
			}

			// Only growth is checked against the limits. For example, FileSize 1000 and 1500 bytes
			// on disk check a change of 500. An exceeded limit blocks the update unless the team's
			// action is WarnOnly, and a shrinking file is never checked.
			Team team = _eventManager.WorkspaceManager.GetTeam(TeamUniqueId());
			if (team != null)
			{
				long size = Utilities.GetSizeOfFile(_folder + relativeName);
				if (size > file.FileSize)
				{
					if (team.WillChangeExceedSizeLimit(size - file.FileSize))
					{
						team.OperationExceededSizeLimit(relativeName, FileOperation.ModifyOperation);
						if (team.SizeLimitAction != OverSizeAction.WarnOnly)
						{
							return false;
						}
					}
					else if (team.WillChangeExceedSizeWarning(size - file.FileSize))
					{
						team.OperationExceededSizeWarning(relativeName, FileOperation.ModifyOperation);
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Returns the id of the known file or folder whose delete should be sent, or 0 to skip. A
		/// file is looked up by name first and a folder by GetOldFolder second.
		/// </summary>
		UInt64 NotifyServerDelete(string relativeName)
		{
			File file;
			ulong folderUniqueId = 0;
			if (!_fileManager.GetFile(out file, relativeName, _teamUniqueId, false))
			{
				folderUniqueId = GetOldFolder(relativeName);
				if (folderUniqueId == 0)
				{
					return 0;
				}
			}

			if (IsIgnored(relativeName))
			{
				return 0;
			}

			if (folderUniqueId != 0)
			{
				// Folder paths get a trailing separator, so ignore rules written for folders match
				// them.
				if (_eventManager.IgnoredObjects.IsIgnored(_folder + relativeName + Utilities.DirectorySeparator, _teamUniqueId))
				{
					return 0;
				}
			}
			else
			{
				if (_eventManager.IgnoredObjects.IsIgnored(_folder + relativeName, _teamUniqueId))
				{
					return 0;
				}
			}

			if (file != null)
			{
				// A file added locally that no longer exists yields 0, so no delete is sent for
				// it.
				if (file.NewlyAddedFileDoesNotExist)
				{
					Logger.DebugOutput("Ignoring file delete because it was newly added: " + file.Filename);
					return 0;
				}
				return file.UniqueId;
			}
			else if (folderUniqueId != 0)
			{
				return folderUniqueId;
			}
			return 0;
		}

		/// <summary>
		/// Decides whether a new path on disk should be added to the server. A path already known
		/// as a folder or file returns true only when a queued ServerUpdate holds a rename for it;
		/// otherwise it counts as known and is not re-added.
		/// </summary>
		bool NotifyServerAdd(string relativeName)
		{
			bool isFolder = Directory.Exists(_folder + relativeName);
			if (!isFolder && !System.IO.File.Exists(_folder + relativeName))
			{
				return false;
			}
			string fullPathName;
			if (isFolder)
			{
				if (!ProblemFile.ShouldAddFolder(_folder + relativeName))
				{
					return false;
				}
				if (Utilities.IsFolderASymLink(_folder + relativeName))
				{
					Logger.DebugOutput("Ignoring add for " + _folder + relativeName + ", this is a link folder");
					return false;
				}
				Folder folder = _fileManager.GetFolder(_folder + relativeName);
				if (folder != null)
				{
					foreach (KeyValuePair<ulong, Event> pair in _eventManager.Server.ServerUpdates)
					{
						ServerUpdate serverUpdate = (ServerUpdate)pair.Value;
						if (serverUpdate.HasRenamedItemInQueue(folder.UniqueId))
						{
							return true;
						}
					}
					return false;
				}
				// The separator is appended for the ignore checks at the end, but stripped again
				// for the known-children query.
				fullPathName = _folder + relativeName + Utilities.DirectorySeparator;
				if (_fileManager.DoesFolderHaveKnownChildren(fullPathName.Substring(0, fullPathName.Length - 1)))
				{
					return false;
				}
			}
			else
			{
				if (!ProblemFile.ShouldAddFile(_folder + relativeName))
				{
					return false;
				}
				// Firefox downloads
				if (Path.GetExtension(relativeName) == ".part")
				{
					Logger.DebugOutput("Ignoring add for " + _folder + relativeName + ", this is a temporary file storing a Firefox download");
					return false;
				}
				// Firefox downloads
				if (System.IO.File.Exists(_folder + relativeName + ".part"))
				{
					Logger.DebugOutput("Ignoring add for " + _folder + relativeName + ", this is a placeholder for a Firefox download in progress");
					return false;
				}

				File file;
				if ((_fileManager.GetLocalFile(out file, relativeName, _teamUniqueId) || _fileManager.GetFile(out file, relativeName, _teamUniqueId, false)))
				{
					foreach (KeyValuePair<ulong, Event> pair in _eventManager.Server.ServerUpdates)
					{
						ServerUpdate serverUpdate = (ServerUpdate)pair.Value;
						if (serverUpdate.HasRenamedItemInQueue(file.UniqueId))
						{
							return true;
						}
					}
					return false;
				}
				// A file already waiting in a queued add for this team and folder is not added
				// twice.
				foreach (KeyValuePair<ulong, Event> pair in _eventManager.Server.ServerUpdates)
				{
					ServerUpdate serverUpdate = (ServerUpdate)pair.Value;
					if (serverUpdate.IsAddItem(_teamUniqueId, relativeName, _folder))
					{
						return false;
					}
				}
				fullPathName = _folder + relativeName;
			}
			// Folders are checked with their trailing separator and files with their plain full
			// path.
			if (_eventManager.IgnoredObjects.IsIgnored(fullPathName, _teamUniqueId))
			{
				return false;
			}
			if (_eventManager.IgnoredObjects.IsNotShared(fullPathName, _teamUniqueId))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Classifies a rename by its old path. The new path must exist on disk, and uniqueId is
		/// set only for a folder or file result.
		/// </summary>
		ItemType NotifyServerRename(string relativeName, string newName, out ulong uniqueId)
		{
			uniqueId = 0;
			bool isFolder = Directory.Exists(_folder + newName);
			if (!isFolder && !System.IO.File.Exists(_folder + newName))
			{
				return ItemType.ItemTypeNothing;
			}
			if (IsIgnored(relativeName))
			{
				// When the old name is suppressed, the new name's entry is consumed too (its
				// result is discarded), so one rename clears both.
				IsIgnored(newName);
				return ItemType.ItemTypeNothing;
			}
			if (IsIgnored(newName))
			{
				return ItemType.ItemTypeNothing;
			}

			// A known folder wins over a file of the same name.
			uniqueId = GetOldFolder(relativeName);
			if (uniqueId != 0)
			{
				return ItemType.ItemTypeFolder;
			}
			File file;
			// The file may already be recorded under either name, depending on whether its local
			// name was updated earlier.
			if (_fileManager.GetLocalFile(out file, relativeName, _teamUniqueId) || _fileManager.GetLocalFile(out file, newName, _teamUniqueId))
			{
				if (file.Filename == relativeName && file.NewlyAddedFileDoesNotExist)
				{
					return ItemType.ItemTypeNothing;
				}
				uniqueId = file.UniqueId;
				return ItemType.ItemTypeFile;
			}
			// When an add for the old name is still in flight, that update is told to rename on
			// its response. The rename itself is reported as Nothing.
			if (IsItemBeingAdded(relativeName, newName))
			{
				Logger.DebugOutput(relativeName + " is being added, will be renamed when receive response from server");
				return ItemType.ItemTypeNothing;
			}
			return ItemType.ItemTypeNothing;
		}

		/// <summary>
		/// Returns the id of the folder recorded for name, or 0. It looks first by full path, then
		/// by Utilities.GetShortFilename of the parent directory joined with the leaf name.
		/// </summary>
		ulong GetOldFolder(string name)
		{
			Folder folder;
			folder = _fileManager.GetFolder(_folder + name);
			if (folder != null)
			{
				return folder.UniqueId;
			}
			string shortName = Utilities.GetShortFilename(Path.GetDirectoryName(_folder + name)) + Utilities.DirectorySeparator + Path.GetFileName(name);
			folder = _fileManager.GetShortFolder(shortName);
			if (folder != null)
			{
				return folder.UniqueId;
			}
			return 0;
		}

		/// <summary>
		/// Same two-step lookup as GetOldFolder but for files, through the local-name index and
		/// then GetShortFile.
		/// </summary>
		UInt64 GetOldFile(string relativeFilename)
		{
			File file;
			if (_fileManager.GetLocalFile(out file, relativeFilename, _teamUniqueId))
			{
				return file.UniqueId;
			}
			string shortName = Utilities.GetShortFilename(IOFile.GetFolder(_folder + relativeFilename) + IOFile.GetNameOnly(relativeFilename));
			if (_fileManager.GetShortFile(out file, shortName))
			{
				return file.UniqueId;
			}
			return 0;
		}

		/// <summary>
		/// Has the side effect of asking the matching queued add to rename on response, so it
		/// should only be called when that is wanted.
		/// </summary>
		bool IsItemBeingAdded(string relativeName, string newName)
		{
			foreach (KeyValuePair<ulong, Event> pair in _eventManager.Server.ServerUpdates)
			{
				ServerUpdate serverUpdate = (ServerUpdate)pair.Value;
				if (serverUpdate.IsAddItem(_teamUniqueId, relativeName, _folder))
				{
					serverUpdate.RenameOnResponse(_teamUniqueId, newName);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A match is consumed: the entry is removed so the same name is checked normally next
		/// time.
		/// </summary>
		bool IsIgnored(string filename)
		{
			if (IgnoreList.Contains(filename))
			{
				IgnoreList.Remove(filename);
				Logger.DebugOutput("No longer ignored: " + filename);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Sends due deletes: folders one at a time as DELETE_FOLDER, files together in one
		/// DELETE_FILES batch. Under ReadOnly or ModifyOwn, a folder that may not be deleted falls
		/// back to per-file checks of its contents.
		/// </summary>
		void HandleDeletes(ulong now)
		{
			List<DeletedItem> handledItems = new List<DeletedItem>();
			List<UInt64> uniqueIds = new List<UInt64>();
			foreach (DeletedItem item in _deletedItems)
			{
				if (item.ActionTime + FileChangeDelay < now)
				{
					if (!item.IsFile)
					{
						UInt64 uniqueId = NotifyServerDelete(item.Name);
						// A folder delete goes out only if the directory is really gone and
						// NotifyServerDelete returned an id.
						if (!Directory.Exists(_folder + item.Name) && uniqueId > 0)
						{
							bool folderDeleted = true;
							UserRights rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
							// Under ReadOnly or ModifyOwn, deleting a folder the local peer does
							// not own is raised as illegal. Its files' ids are then collected so
							// each file is checked separately below.
							if (rights == UserRights.ReadOnly || rights == UserRights.ModifyOwn)
							{
								if (!_eventManager.WorkspaceManager.FolderOwnedByLocalPeer(uniqueId))
								{
									_eventManager.WorkspaceManager.RaiseIllegalChange(item.Name, FileOperation.DeleteOperation, TeamUniqueId());
									List<File> files;
									List<ulong> folders = new List<ulong>();
									// The item's stored id is preferred; GetOldFolder is the
									// fallback when the item was queued with id 0.
									folders.Add(item.UniqueId != 0 ? item.UniqueId : GetOldFolder(item.Name));
									_fileManager.GetFilesInFolders(out files, folders);
									foreach (File file in files)
									{
										uniqueIds.Add(file.UniqueId);
									}
									folderDeleted = false;
								}
							}
							// When the folder may not be deleted, its files are not sent directly.
							// They join uniqueIds and face the per-file CanModify check below,
							// where each one is either deleted or reported.
							if(folderDeleted)
							{							
								HTTP_FILE_INFO fileInfo;
								fileInfo = new HTTP_FILE_INFO();
								fileInfo.Filename = item.Name;
								fileInfo.UniqueId = uniqueId;
								fileInfo.TeamUniqueId = _teamUniqueId;
								ServerUpdate serverUpdate = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.DELETE_FOLDER, _teamUniqueId);
								serverUpdate.SetHTTPFileInfo(fileInfo);
								serverUpdate.Start();
							}
						}
					}
					else
					{
						File file;
						UInt64 uniqueId = NotifyServerDelete(item.Name);
						// A file counts as deleted only if it is still missing now, after the
						// delay.
						if (!System.IO.File.Exists(_folder + item.Name) && uniqueId != 0)
						{
							uniqueIds.Add(uniqueId);
						}
						else if (_fileManager.GetLocalFile(out file, item.Name, _teamUniqueId) && System.IO.File.Exists(_folder + file.Filename))
						{
							file.LocalFilename = file.Filename;
							_fileManager.UpdateFileIndex(file);
						}
					}
					// Every due item is dropped from the list, whether or not anything was sent.
					handledItems.Add(item);
				}
			}
			foreach (var handledItem in handledItems)
			{
				_deletedItems.Remove(handledItem);
			}
			// Under ReadOnly or ModifyOwn each file is checked: those the user may modify stay in
			// the batch, and the rest raise an illegal delete.
			if (uniqueIds.Count > 0)
			{
				UserRights rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
				if (rights == UserRights.ReadOnly || rights == UserRights.ModifyOwn)
				{
					List<File> files;
					int numFiles = 0;
					_fileManager.GetFiles(out files, uniqueIds);
					numFiles = uniqueIds.Count;
					uniqueIds.Clear();
					foreach (File file in files)
					{
						if (_eventManager.WorkspaceManager.CanModify(file))
						{
							uniqueIds.Add(file.UniqueId);
						}
						else
						{
							_eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.DeleteOperation, TeamUniqueId());
						}
					}
				}
				if (uniqueIds.Count > 0)
				{
					_fileManager.StartMultipleServerUpdate(uniqueIds, ServerUpdate.eInterface.DELETE_FILES, _teamUniqueId);
				}
			}
		}

		/// <summary>
		/// Handles due modifications, both plain changes and recorded renames (NewName set). Plain
		/// changes are collected into one UPDATE_FILE batch. Renames are resolved against what
		/// exists now: they may become updates, single renames, adds or deletes. Items whose files
		/// cannot be read yet stay listed for a later pass.
		/// </summary>
		void HandleUpdates(ulong now)
		{
			List<string> items = new List<string>();
			List<ModifiedItem> handledItems = new List<ModifiedItem>();
			foreach (ModifiedItem item in _modifiedItems)
			{
				// This vanish check runs before the delay test. A rename whose old and new paths
				// are both gone becomes a delete right away, with id 0 and stamped now.
				if (!string.IsNullOrEmpty(item.NewName))
				{
					bool isFolder = (GetOldFolder(item.Name) != 0);
					if (!isFolder && !System.IO.File.Exists(_folder + item.Name) && !System.IO.File.Exists(_folder + item.NewName))
					{
						Logger.DebugOutput(_folder + item.Name + " was deleted between time added to renamed list and now, deleting item, ignoring rename");
						DeletedItem deletedItem = new DeletedItem();
						deletedItem.IsFile = true;
						deletedItem.Name = item.Name;
						deletedItem.ActionTime = now;
						deletedItem.UniqueId = 0;
						_deletedItems.Add(deletedItem);
						handledItems.Add(item);
						continue;
					}
					if (isFolder && !Directory.Exists(_folder + item.Name) && !Directory.Exists(_folder + item.NewName))
					{
						Logger.DebugOutput(_folder + item.Name + " was deleted between time added to renamed list and now, deleting item, ignoring rename");
						DeletedItem deletedItem = new DeletedItem();
						deletedItem.IsFile = false;
						deletedItem.Name = item.Name;
						deletedItem.ActionTime = now;
						deletedItem.UniqueId = 0;
						_deletedItems.Add(deletedItem);
						handledItems.Add(item);
						continue;
					}
				}
				if (item.ActionTime + FileChangeDelay < now)
				{
					if (string.IsNullOrEmpty(item.NewName))
					{
						// An unreadable file is left in the list and retried on a later pass; once
						// readable the item is removed, whether or not it passed the filters.
						if (IOFile.IsFileReadable(_folder + item.Name))
						{
							if (!IsJustExcelFileBeingViewed(item) && NotifyServerModify(item.Name))
							{
								items.Add(_folder + item.Name);
							}
							handledItems.Add(item);
						}
					}
					else
					{
						// existing and newFile report what is on disk at the old and new paths;
						// old and knownNew report what the file manager knows. file ends up
						// holding the record for the new path, since that lookup runs last.
						bool existing = Utilities.DoesFileObjectExist(_folder + item.Name);
						File file;
						bool old = (_fileManager.GetFile(out file, _folder + item.Name, false) || GetOldFolder(item.Name) != 0);
						bool knownNew = _fileManager.GetFile(out file, _folder + item.NewName, false);
						bool newFile = Utilities.DoesFileObjectExist(_folder + item.NewName);
						bool dontAdd = false;
						// The old path still exists and changed, so it is updated in place and its
						// record's local name reset to it.
						if (existing && NotifyServerModify(item.Name))
						{
							if (IOFile.IsFileReadable(_folder + item.Name))
							{
								items.Add(_folder + item.Name);
								File knownOld;
								if (_fileManager.GetFile(out knownOld, _folder + item.Name, false))
								{
									knownOld.LocalFilename = item.Name;
									_fileManager.UpdateFileIndex(knownOld);
								}
							}
							else
							{
								dontAdd = true;
							}
						}
						if (newFile)
						{
							if (!existing) // else is graceful handling of mistakenly done add instead of copy/paste, i.e. create file->add on server->cut(rename from perspective of sync)->paste->add on server
							{
								// The old path is gone and known, and the new path exists: a true
								// rename, sent at once through HandleRename in single mode.
								if (old)
								{
									bool b2 = false;
									// renamed/moved some other file into existing spot, we need to not rename whatever
									// happens to be at bigger path name anymore
									Logger.DebugOutput("Renaming " + item.Name + " to " + item.NewName);
									HandleRename(item.Name, item.NewName, null, ref b2);
								}
								else if (knownNew)
								{
									if (NotifyServerModify(item.NewName))
									{
										if (IOFile.IsFileReadable(_folder + item.NewName))
										{
											items.Add(_folder + item.NewName);
											file.LocalFilename = item.NewName;
											_fileManager.UpdateFileIndex(file);
										}
										else
										{
											dontAdd = true;
										}
									}
									else
									{
										Logger.DebugOutput("NotifyServerModify returned false for: " + item.NewName);
									}
								}
								else if (!_eventManager.IgnoredObjects.IsIgnored(_folder + item.NewName, _teamUniqueId) &&
									!_eventManager.IgnoredObjects.IsNotShared(_folder + item.NewName, _teamUniqueId))
								{
									AddedItem newItem = new AddedItem();
									// Backdated so it is due at once. ActionTime + FileChangeDelay
									// = t - 200000, where t is the UInt64UtcNow result taken here.
									// HandleAdds in this same pass accepts it if t - now < 200000,
									// and a later pass otherwise.
									newItem.ActionTime = Utilities.UInt64UtcNow() - FileChangeDelay - 200000;
									newItem.Name = item.NewName;
									_addedItems.Add(newItem);
								}
							}
							else if (!knownNew)
							{
								AddedItem newItem = new AddedItem();
								newItem.ActionTime = Utilities.UInt64UtcNow() - FileChangeDelay - 200000;
								newItem.Name = item.NewName;
								_addedItems.Add(newItem);
							}
						}

						// The old path is gone and both paths are known, so the new one is updated
						// and the old record is queued for deletion with the same backdating.
						if (!existing && old && knownNew && NotifyServerModify(item.NewName))
						{
							if (IOFile.IsFileReadable(_folder + item.NewName))
							{
								items.Add(_folder + item.NewName);
							}
							else
							{
								dontAdd = true;
							}
							DeletedItem className = new DeletedItem();
							className.IsFile = true;
							className.Name = item.Name;
							className.ActionTime = Utilities.UInt64UtcNow() - FileChangeDelay - 200000;
							_deletedItems.Add(className);
						}
						// An unreadable path keeps the item for the next pass; otherwise it is
						// removed.
						if (!dontAdd)
						{
							handledItems.Add(item);
						}
					}
				}	
			}
			foreach (var handledItem in handledItems)
			{
				_modifiedItems.Remove(handledItem);
			}
			// Under ReadOnly or ModifyOwn, paths are resolved to file records, and only files the
			// user may modify stay in the batch; the rest raise an illegal modify.
			if (items.Count > 0)
			{
				UserRights rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
				if (rights == UserRights.ReadOnly || rights == UserRights.ModifyOwn)
				{
					List<File> files;
					int numFiles = 0;
					_fileManager.GetFiles(out files, items);
					numFiles = items.Count;
					items.Clear();
					foreach (File file in files)
					{
						if (_eventManager.WorkspaceManager.CanModify(file))
						{
							items.Add(file.GetFullPathName());
						}
						else
						{
							_eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.ModifyOperation, TeamUniqueId());
						}
					}
				}
				if (items.Count > 0)
				{
					_fileManager.StartMultipleServerUpdate(items, ServerUpdate.eInterface.UPDATE_FILE, _teamUniqueId);
				}
			}
		}

		/// <summary>
		/// Sends due adds. Folders go as one ADD_FOLDER batch and files as one ADD_FILES batch,
		/// after NotifyServerAdd, size-limit and ReadOnly checks. Locked files stay listed for a
		/// later pass.
		/// </summary>
		void HandleAdds(ulong now)
		{
			// A snapshot is walked because the loop appends to _addedItems.
			List<AddedItem> handledItems = _addedItems.ToList();
			foreach (AddedItem item in handledItems)
			{
				if (item.ActionTime + FileChangeDelay < now)
				{
					string fullPathFilename = _folder + item.Name;
					if (Directory.Exists(fullPathFilename))
					{
						List<string> files = new List<string>();
						Utilities.GetFilenamesUnderFolder(ref files, fullPathFilename, false, true);
						Utilities.GetFoldersUnderFolder(ref files, fullPathFilename);
						foreach (string file in files)
						{
							File fileObject;
							string relativeName = file.Substring(_folder.Length);
							if (!_fileManager.GetLocalFile(out fileObject, relativeName, _teamUniqueId))
							{
								AddedItem newItem = new AddedItem();
								newItem.Name = relativeName;
								// Contents found under a due folder are stamped now, so they wait
								// a full FileChangeDelay and are skipped by the second loop of
								// this pass.
								newItem.ActionTime = now;
								_addedItems.Add(newItem);
							}
						}
					}
				}
			}
			List<string> filesToAdd = new List<string>();
			List<string> foldersToAdd = new List<string>();
			List<AddedItem> removableItems = new List<AddedItem>();
			// The parent folder itself is decided here in the same pass, ahead of its contents.
			foreach (AddedItem item in _addedItems)
			{
				if (item.ActionTime + FileChangeDelay < now)
				{
					string fullPathFilename = _folder + item.Name;
					if (Directory.Exists(fullPathFilename))
					{
						if (NotifyServerAdd(item.Name))
						{
							foldersToAdd.Add(fullPathFilename);
						}
						removableItems.Add(item);
					}
					else if (!IOFile.IsFileLocked(fullPathFilename))
					{
						if (NotifyServerAdd(item.Name))
						{
							Team team = _eventManager.WorkspaceManager.GetTeam(TeamUniqueId());
							if (team != null)
							{
								long size = Utilities.GetSizeOfFile(fullPathFilename);
								// A new file counts its whole size against the team's limits. An
								// exceeded limit drops the add unless the action is WarnOnly.
								if (team.WillChangeExceedSizeLimit(size))
								{
									team.OperationExceededSizeLimit(item.Name, FileOperation.AddOperation);
									if (team.SizeLimitAction != OverSizeAction.WarnOnly)
									{
										removableItems.Add(item);
										continue;
									}
								}
								else if (team.WillChangeExceedSizeWarning(size))
								{
									team.OperationExceededSizeWarning(item.Name, FileOperation.AddOperation);
								}
							}
							filesToAdd.Add(fullPathFilename);
						}
						removableItems.Add(item);
					}
					else if (!System.IO.File.Exists(fullPathFilename) && !Directory.Exists(fullPathFilename) &&
						(Utilities.UInt64UtcNow() - item.ActionTime) > 15)
					{
						// Temp file from Office
						removableItems.Add(item);
					}
				}
			}
			foreach (AddedItem item in removableItems)
			{
				_addedItems.Remove(item);
			}
			if (filesToAdd.Count > 0)
			{
				UserRights rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
				// ReadOnly forbids every add. Each path is reported relative to the shared folder
				// and the batch is cleared.
				if (rights == UserRights.ReadOnly)
				{
					foreach (string file in filesToAdd)
					{
						_eventManager.WorkspaceManager.RaiseIllegalChange(file.Substring(_folder.Length), FileOperation.AddOperation, TeamUniqueId());
					}
					filesToAdd.Clear();
				}
			}
			if (foldersToAdd.Count > 0)
			{
				UserRights rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
				if (rights == UserRights.ReadOnly)
				{
					foreach (string file in foldersToAdd)
					{
						_eventManager.WorkspaceManager.RaiseIllegalChange(file.Substring(_folder.Length), FileOperation.AddOperation, TeamUniqueId());
					}
					foldersToAdd.Clear();
				}
			}
			// The folder batch is started before the file batch.
			if (foldersToAdd.Count > 0)
			{
				_fileManager.StartMultipleServerUpdate(foldersToAdd, ServerUpdate.eInterface.ADD_FOLDER, _teamUniqueId);
			}
			if (filesToAdd.Count > 0)
			{
				_fileManager.StartMultipleServerUpdate(filesToAdd, ServerUpdate.eInterface.ADD_FILES, _teamUniqueId);
			}
		}

		/// <summary>
		/// Sends due renames produced by CreateMoves. HandleRename fills each accepted item and
		/// sorts it into a folder batch or a file batch. Under ReadOnly or ModifyOwn, folders the
		/// local peer does not own and files it may not modify are reported as illegal moves or
		/// renames and left out of the batch.
		/// </summary>
		void HandleMoves(ulong now)
		{
			RenamedItemArray items = new RenamedItemArray();
			RenamedItemArray items2 = new RenamedItemArray();
			List<RenamedItem> handledItems = new List<RenamedItem>();
			foreach (RenamedItem item in _renamedItems)
			{
				if (item.ActionTime + FileChangeDelay < now)
				{
					bool isFolder = false;
					if (HandleRename(item.Name, item.NewName, item, ref isFolder))
					{
						if (isFolder)
						{
							items.Add(item);
						}
						else
						{
							items2.Add(item);
						}
					}
					// Every due item leaves the list, whether HandleRename accepted it or not.
					handledItems.Add(item);
				}
			}
			foreach (var handledItem in handledItems)
			{
				_renamedItems.Remove(handledItem);
			}
			handledItems.Clear();
			if (items.Count > 0)
			{
				UserRights rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
				if (rights == UserRights.ReadOnly || rights == UserRights.ModifyOwn)
				{
					foreach (RenamedItem item in items)
					{
						if (!_eventManager.WorkspaceManager.FolderOwnedByLocalPeer(item.UniqueId))
						{
							Folder folder = _fileManager.GetFolder(item.UniqueId);

							if (folder == null)
							{
								Logger.DebugOutput("Couldn't find Folder object with ID " + item.UniqueId + " and new name " + item.NewName + " while raising IllegalFileChange event");
								// If a folder record is missing, the whole method returns. Neither
								// batch is sent in this pass, and the due items have already been
								// removed.
								return;
							}

							// folder.Name is the stored old path, needed because HandleRename
							// replaced the item's Name with the new one. Differing parent folders
							// make this a move, matching parents a rename.
							string folderPath = IOFile.GetFolder(folder.Name);
							string newFolderPath = IOFile.GetFolder(item.NewName);
							if (folderPath != newFolderPath)
							{
								_eventManager.WorkspaceManager.RaiseIllegalChange(folder.Name, FileOperation.MoveOperation, TeamUniqueId());
								_eventManager.WorkspaceManager.RaiseIllegalChange(item.NewName, FileOperation.AddOperation, TeamUniqueId());
							}
							else
							{
								_eventManager.WorkspaceManager.RaiseIllegalChange(folder.Name, FileOperation.RenameOperation, TeamUniqueId());
								_eventManager.WorkspaceManager.RaiseIllegalChange(item.NewName, FileOperation.AddOperation, TeamUniqueId());
							}
							handledItems.Add(item);
						}
					}
					foreach (RenamedItem item in handledItems)
					{
						items.Remove(item);
					}
					handledItems.Clear();
				}
				if (items.Count > 0)
				{
					_fileManager.StartMultipleServerUpdate(items, ServerUpdate.eInterface.RENAME_FOLDER, _teamUniqueId);
				}
			}
			if (items2.Count > 0)
			{
				UserRights rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
				if (rights == UserRights.ReadOnly || rights == UserRights.ModifyOwn)
				{
					foreach (RenamedItem item in items2)
					{
						File file;
						_fileManager.GetFile(out file, item.UniqueId, false);

						if (!_eventManager.WorkspaceManager.CanModify(file))
						{
							string folder = IOFile.GetFolder(file.Filename);
							string newFolder = IOFile.GetFolder(item.NewName);
							if (folder != newFolder)
							{
								_eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.MoveOperation, TeamUniqueId());
								_eventManager.WorkspaceManager.RaiseIllegalChange(item.NewName, FileOperation.AddOperation, TeamUniqueId());
							}
							else
							{
								_eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.RenameOperation, TeamUniqueId());
								_eventManager.WorkspaceManager.RaiseIllegalChange(item.NewName, FileOperation.AddOperation, TeamUniqueId());
							}
							handledItems.Add(item);
						}
					}
					foreach (RenamedItem item in handledItems)
					{
						items2.Remove(item);
					}
					handledItems.Clear();
				}
				if (items2.Count > 0)
				{
					_fileManager.StartMultipleServerUpdate(items2, ServerUpdate.eInterface.RENAME_FILE, _teamUniqueId);
				}
			}
		}

		/// <summary>
		/// Turns a due add and a due delete with the same leaf name but different paths into a
		/// move, so a cut-and-paste is sent as a rename instead of a delete plus an upload. For
		/// example, deleting "docs/a.txt" and adding "archive/a.txt" yields a rename from
		/// "docs/a.txt" to "archive/a.txt". A delete and add on the same path simply cancel each
		/// other.
		/// </summary>
		void CreateMoves(ulong now)
		{
			bool found = false;
			List<AddedItem> copiedItems = new List<AddedItem>();
			List<DeletedItem> copiedItems2 = new List<DeletedItem>();
			// Loop through added items and check added/deleted pairs with same filename but a different path
			foreach (AddedItem addedItem in _addedItems)
			{
				if (addedItem.ActionTime + FileChangeDelay > now)
				{
					continue;
				}
				copiedItems2.Clear();
				foreach (DeletedItem deletedItem in _deletedItems)
				{
					if (deletedItem.ActionTime + FileChangeDelay > now)
					{
						continue;
					}
					// Only the first due delete with a matching leaf name is paired with each add.
					if (Path.GetFileName(addedItem.Name) == Path.GetFileName(deletedItem.Name))
					{
						if (addedItem.Name != deletedItem.Name)
						{
							Logger.DebugOutput("Found moved item: " + deletedItem.Name + " to " + addedItem.Name);
							RenamedItem newItem = new RenamedItem();
							newItem.Name = deletedItem.Name;
							newItem.NewName = addedItem.Name;
							newItem.UniqueId = 0;
							newItem.TeamUniqueId = _teamUniqueId;
							newItem.Action = FileNotifyAction.FILE_ACTION_INVALID;
							// The rename takes the add's time, which is already due, so
							// HandleMoves can send it in this same pass.
							newItem.ActionTime = addedItem.ActionTime;
							_renamedItems.Add(newItem);
							File file;
							// The local record moves to the new path right away and is no longer
							// flagged as deleted.
							if (_fileManager.GetLocalFile(out file, deletedItem.Name, _teamUniqueId))
							{
								file.LocalFileDeleted = false;
								file.LocalFilename = addedItem.Name;
								_fileManager.UpdateFileIndex(file);
							}
						}
						copiedItems2.Add(deletedItem);
						found = true;
						break;
					}
				}
				foreach (var copiedItem2 in copiedItems2)
				{
					_deletedItems.Remove(copiedItem2);
				}
				if (found)
				{
					found = false;
					copiedItems.Add(addedItem);
				}
			}
			foreach (var copiedItem in copiedItems)
			{
				_addedItems.Remove(copiedItem);
			}
		}

		/// <summary>
		/// Case-insensitive ordering used to sort renames and deletes by path.
		/// </summary>
		int FolderNameCompareLesser(string elem1, string elem2)
		{
			return string.Compare(elem1, elem2, true);
		}

		/// <summary>
		/// Drops items the item comparers, given the due boundary now - FileChangeDelay, treat as
		/// duplicates. Renames and deletes are sorted first. Where two items compare equal, the one
		/// kept is the earlier in case-insensitive name order, and a path always sorts before any
		/// path it is a prefix of.
		/// </summary>
		void RemoveChildren(ulong now)
		{
			lock (_addedItems)
			{
				if (_addedItems.Count > 0)
				{
					_addedItems.IntersectWith(_addedItems.Distinct(new AddedItemComparer(now - FileChangeDelay)).ToList());
				}
			}
			if (_renamedItems.Count > 0)
			{
				_renamedItems.Sort(delegate(RenamedItem elem1, RenamedItem elem2) { return FolderNameCompareLesser(elem1.Name, elem2.Name); });
				List<RenamedItem> keptRenames = _renamedItems.Distinct(new RenamedItemComparer(now - FileChangeDelay)).ToList();
				_renamedItems.RemoveAll(item => !keptRenames.Contains(item));
			}
			if (_deletedItems.Count > 0)
			{
				_deletedItems.Sort(delegate(DeletedItem elem1, DeletedItem elem2) { return FolderNameCompareLesser(elem1.Name, elem2.Name); });
				List<DeletedItem> keptDeletes = _deletedItems.Distinct(new DeletedItemComparer(now - FileChangeDelay)).ToList();
				_deletedItems.RemoveAll(item => !keptDeletes.Contains(item));
			}
		}

		/// <summary>
		/// Watcher callback. It builds one ModifiedItem per event with relative names, carrying
		/// both old and new names for a rename, and drains the queue at once.
		/// </summary>
		void ProcessChange(FileSystemEventArgs changeEvent, ulong actionTime, RenamedEventArgs renameEvent = null)
		{
			ModifiedItem item = new ModifiedItem();
			item.UniqueId = 0;
			item.ActionTime = actionTime;
			if (changeEvent != null)
			{
				item.Action = Convert(changeEvent.ChangeType);
				// Cuts the watched-folder prefix, e.g. _folder "/s/" and FullPath "/s/docs/a.txt"
				// give "docs/a.txt".
				item.Name = changeEvent.FullPath.Remove(0, _folder.Length);
			}
			else if (renameEvent != null)
			{
				string oldName = renameEvent.OldFullPath.Remove(0, _folder.Length);
				string name = renameEvent.FullPath.Remove(0, _folder.Length);
				item.Action = Convert(renameEvent.ChangeType);
				item.Name = oldName;
				item.NewName = name;
			}
			// Events on .syn files are dropped before queuing.
			if (Path.GetExtension(item.Name) == ".syn")
			{
				return;
			}
			_newModifiedItems.Enqueue(item);
			ProcessNewModifiedItems();
		}

		/// <summary>
		/// Maps each single watcher change type to the matching action. Any other value gives
		/// FILE_ACTION_INVALID, which ProcessNewModifiedItems only forwards to the GUI.
		/// </summary>
		FileNotifyAction Convert(WatcherChangeTypes change)
		{
			switch (change)
			{
				case WatcherChangeTypes.Changed: return FileNotifyAction.FILE_ACTION_MODIFIED;
				case WatcherChangeTypes.Created: return FileNotifyAction.FILE_ACTION_ADDED;
				case WatcherChangeTypes.Deleted: return FileNotifyAction.FILE_ACTION_REMOVED;
				case WatcherChangeTypes.Renamed: return FileNotifyAction.FILE_ACTION_RENAMED_OLD_NAME;
				default: return FileNotifyAction.FILE_ACTION_INVALID;
			}
		}
	}
}
