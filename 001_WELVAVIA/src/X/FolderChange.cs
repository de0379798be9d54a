/*
 * Watches one synchronized folder and turns raw file system notifications into server updates for
 * one team. A FolderChangeThread calls ProcessChange, which turns each notification into a
 * ModifiedItem on a concurrent queue. ProcessNewModifiedItems drains that queue on the event
 * manager's thread, tells the GUI, and sorts each item into pending added, deleted and modified
 * lists. ProcessChangeEvents, rearmed through the event manager's timer while anything is pending,
 * acts only on items older than FileChangeDelay: it pairs deletes and adds into moves, prunes
 * duplicates, then sends renames, deletes, modifications and adds, raising illegal-change events
 * when the team's rights forbid a change. SetFolder must come before Start, since every relative
 * name is cut from a full path by the length of _folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using Microsoft.Win32;
using System.Threading;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Collections.Concurrent;
using System.Reflection;

namespace WELVAVIA.X
{
    /// <summary>
    /// Must be disposed to stop the watcher thread started by Start and to release its stop event.
    /// </summary>
    public class FolderChange : IDisposable
    {
        /// <summary>
        /// Names whose next check should be disregarded; IsIgnored removes an entry when it
        /// matches, so each entry suppresses one check, and ProcessNewModifiedItems clears the
        /// whole list after each batch.
        /// </summary>
        public List<string> IgnoreList;

        /// <summary>
        /// Age an item must reach before ProcessChangeEvents acts on it, in the same ticks as
        /// ActionTime. IsJustExcelFileBeingViewed compares ActionTime with DateTime.ToFileTimeUtc,
        /// whose ticks are 100 ns, which makes this two seconds.
        /// </summary>
        private const ulong FileChangeDelay = 20000000;
        /// <summary>
        /// Result of NotifyServerRename: what the renamed old path was found to be in the index, or
        /// nothing when the rename should not be sent as one.
        /// </summary>
        public enum ItemType
        {
            ItemTypeNothing = 0,
            ItemTypeFile = 1,
            ItemTypeFolder = 2
        };
        /// <summary>
        /// Raw notifications waiting to be classified; filled from the watcher thread by
        /// ProcessChange and drained by ProcessNewModifiedItems, which is why a concurrent queue is
        /// used.
        /// </summary>
        private ConcurrentQueue<ModifiedItem> _newModifiedItems;
        private FileManager _fileManager;
        private EventManager _eventManager;
        /// <summary>
        /// Handle of the pending timer callback for ProcessChangeEvents; each AddCallback call is
        /// given the previous handle, and its result replaces it.
        /// </summary>
        private CancellationTokenSource _timeoutIndex;
        private string _folder;
        /// <summary>
        /// Team whose files this folder holds; every index lookup, rights check and server update
        /// here is scoped by it.
        /// </summary>
        private ulong _teamUniqueId;
        /// <summary>
        /// Pending work, each item stamped with ActionTime: deletes, modifications (renames carry
        /// NewName), renames built by CreateMoves, and adds. ProcessNewModifiedItems and
        /// ProcessChangeEvents re-post themselves to the event manager's thread before touching
        /// these lists.
        /// </summary>
        private DeletedItemArray _deletedItems;
        private ModifiedItemArray _modifiedItems;
        private RenamedItemArray _renamedItems;
        private AddedItemArray _addedItems;
        private FolderChangeThread _thread;
        /// <summary>
        /// Stop signal for the watcher thread; created in Start, set by Stop and Dispose, and
        /// disposed only in Dispose.
        /// </summary>
        private ManualResetEvent _stopThread;
        private bool _disposed;

        /// <summary>
        /// Sets up empty pending lists and an empty queue; no watching happens until SetFolder and
        /// Start are called.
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
        /// Dispose pattern; the finalizer does nothing, so owned objects are released only on the
        /// disposing path, and _disposed makes repeat calls return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                // Dispose all owned disposable objects.
                if (_thread != null)
                {
                    // Signals the event handed to the thread in Start, waits for the thread, and
                    // only then disposes the event, so the event is not disposed while the thread
                    // can still see it.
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
        public void SetFolder(String folder)
        {
            _folder = folder;
        }
        /// <summary>
        /// Creates a fresh stop event and watcher thread for _folder; notifications reach this
        /// object through the ProcessChange callback passed here.
        /// </summary>
        public bool Start()
        {
            _stopThread = new ManualResetEvent(false);
            
            _thread = new FolderChangeThread(_folder, ProcessChange, _stopThread);
            _thread.Start();
            Logger.DebugOutput("Started watching folder " + _folder);
            return true;
        }
        /// <summary>
        /// Only signals the stop event; the thread object stays in place and Dispose waits on it
        /// later.
        /// </summary>
        public bool Stop()
        {
            Logger.DebugOutput("Stopped watching folder " + _folder);
            _stopThread.Set();
            return true;
        }
        public bool Continue()
        {
            return true;
        }
        /// <summary>
        /// Classifies every queued raw notification into the pending lists and then arms the timer
        /// that runs ProcessChangeEvents; no server update is started in this method, sending waits
        /// for ProcessChangeEvents.
        /// </summary>
        public void ProcessNewModifiedItems()
        {
            // When called off the event manager's thread, posts itself as a cross-thread
            // completion packet and returns, so the pending lists are changed on that thread
            // alone.
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                var packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this);
                _eventManager.AsyncCallInThread(packet);
                return;
            }

            // While disconnected, the queued notifications are dropped by replacing the queue
            // rather than kept for later.
            if (!_eventManager.IsConnected())
            {
                LogChangedFiles();
                _newModifiedItems = new ConcurrentQueue<ModifiedItem>();
                return;
            }

            // Opens a database transaction only if none is open and remembers that, so only a
            // transaction begun here is committed here.
            bool beganTransaction = false;
            if (!Database.Connection.IsInTransaction)
            {
                Database.Connection.BeginTransaction();
                beganTransaction = true;
            }

            // Each item is peeked, handled, and only then dequeued, so an item whose handling
            // throws is still at the head of the queue.
            while (_newModifiedItems.Count > 0)
            {
                try
                {
                    ModifiedItem newModifiedItem;

                    _newModifiedItems.TryPeek(out newModifiedItem);

                    ///
                    /// Inform GUI of modified item
                    ///
                    FileSystemEvent newEvent = new FileSystemEvent();
                    newEvent.Event = EventType.FileSystem;
                    newEvent.Item = newModifiedItem;
                    // The team id is set on the same item object that is sent to the GUI and
                    // handled below.
                    newEvent.Item.TeamUniqueId = _teamUniqueId;
                    _eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(newEvent);
                    _eventManager.GuiWorkerComm.NotifySubscriber();

                    // process the event

                    string filename = newModifiedItem.Name;

                    // Each action only updates the pending lists and the file index; rename,
                    // delete, modify and add decisions are made again when ProcessChangeEvents
                    // takes the items.
                    switch (newModifiedItem.Action)
                    {
                        case FileNotifyAction.FILE_ACTION_ADDED:
                            {
                                Logger.DebugOutput("Detected item added: " + filename);

                                // Names starting with ~$ are skipped entirely, so they never
                                // become pending adds.
                                if (!IsOfficeMacTemp(filename))
                                {
                                    // if we already have the file in our DB, assume we added/set it
                                    File file;
                                    // A file already known to the index is marked present again;
                                    // NotifyServerAdd then rejects it unless a queued server
                                    // update is renaming it.
                                    if (_fileManager.GetFile(out file, filename, _teamUniqueId, false))
                                    {
                                        file.LocalFileDeleted = false;
                                    }

                                    // Only adds that NotifyServerAdd accepts are queued; a
                                    // rejected add is dropped here.
                                    if (NotifyServerAdd(filename))
                                    {
                                        var newItem = new AddedItem();
                                        newItem.ActionTime = Utilities.UInt64UtcNow();
                                        newItem.Name = filename;
                                        _addedItems.Add(newItem);
                                    }
                                }


                                break;
                            }
                        case FileNotifyAction.FILE_ACTION_REMOVED:
                            {
                                var newItem = new DeletedItem();
                                // A delete is resolved first as a known file, then as a known
                                // folder; a path known as neither is only logged.
                                ulong uniqueId = GetOldFile(filename);

                                ulong folderUniqueId = 0;
                                if (uniqueId == 0)
                                {
                                    folderUniqueId = GetOldFolder(filename);
                                }

                                if (uniqueId != 0)
                                {
                                    Logger.DebugOutput("Detected shared file deleted: " + filename);
                                    newItem.IsFile = true;
                                    newItem.Name = filename;
                                    newItem.ActionTime = Utilities.UInt64UtcNow();
                                    newItem.UniqueId = uniqueId;
                                    _deletedItems.Add(newItem);

                                    File file;
                                    // LocalFileDeleted is set only when nothing exists at the
                                    // file's recorded full path.
                                    _fileManager.GetLocalFile(out file, filename, _teamUniqueId);
                                    if ((file != null) && !System.IO.File.Exists(file.GetFullPathName()))
                                    {
                                        file.LocalFileDeleted = true;
                                    }
                                }
                                else if (folderUniqueId != 0)
                                {
                                    Logger.DebugOutput("Detected shared folder deleted: " + filename);
                                    newItem.IsFile = false;
                                    newItem.UniqueId = folderUniqueId;
                                    newItem.Name = filename;
                                    newItem.ActionTime = Utilities.UInt64UtcNow();
                                    _deletedItems.Add(newItem);
                                }
                                else
                                {
                                    Logger.DebugOutput("Detected unshared item deleted: " + filename);
                                }

                                break;
                            }
                        case FileNotifyAction.FILE_ACTION_MODIFIED:
                            {
                                File file;
                                this._fileManager.GetLocalFile(out file, filename, _teamUniqueId);
                                // if the file isn't in the local database, look for it in the peer databases
                                if (file == null)
                                {
                                    this._fileManager.GetFile(out file, filename, _teamUniqueId, false);
                                }
                                if (file != null)
                                {
                                    Logger.DebugOutput("Detected shared file modified: " + filename);

                                    var newItemExists = false;

                                    // A file already pending modification only has its ActionTime
                                    // moved forward, so a burst of writes restarts the
                                    // FileChangeDelay wait and yields one upload.
                                    foreach (var item in _modifiedItems)
                                    {
                                        if (item.UniqueId == file.UniqueId)
                                        {
                                            item.ActionTime = Utilities.UInt64UtcNow();
                                            newItemExists = true;
                                            break;
                                        }
                                    }
                                    if (!newItemExists)
                                    {
                                        var newItem = new ModifiedItem();
                                        // For .xls files the notification's own time is kept
                                        // instead of now, so IsJustExcelFileBeingViewed can
                                        // compare it with the file's last write time.
                                        if (Path.GetExtension(filename) == ".xls")
                                        {
                                            newItem.ActionTime = newModifiedItem.ActionTime;
                                        }
                                        else
                                        {
                                            newItem.ActionTime = Utilities.UInt64UtcNow();
                                        }
                                        newItem.Name = filename;
                                        newItem.UniqueId = file.UniqueId;
                                        _modifiedItems.Add(newItem);

                                        // perform check on file to see if it was recently downloaded from a remote location and changed permissions
                                        DateTime recordedFileDate = DateTime.Parse(file.ModifiedDate);
                                        DateTime actualFileDate = new FileInfo(file.GetFullPathName()).LastWriteTimeUtc;

                                        // A disk timestamp within 2 seconds of the recorded one
                                        // means the content is taken as unchanged; if the user may
                                        // not modify the file yet it is no longer read-only, the
                                        // cleared read-only flag is reported as an illegal change.
                                        if (Utilities.DiffSeconds(recordedFileDate, actualFileDate) <= 2)
                                        {
                                            if (!_eventManager.WorkspaceManager.CanModify(file) && !Utilities.IsReadOnly(file.GetFullPathName()))
                                            {
                                                if (System.IO.File.Exists(file.GetFullPathName()))
                                                     _eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.UnsetReadOnlyOperation, _teamUniqueId);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    Logger.DebugOutput("Detected unshared file modified: " + filename);
                                }

                                break;
                            }
                        case FileNotifyAction.FILE_ACTION_RENAMED_OLD_NAME:
                            {
                                // Modify duplicates for newly added objects should be ignored.
                                // Adding for modified object (for modified item) should be ignored.
                                var oldName = newModifiedItem.Name;

                                // Rename notifications carry the old path in Name and the new path
                                // in NewName, as ProcessChange builds them.
                                var newName = newModifiedItem.NewName;

                                Logger.DebugOutput("Detected file renamed: " + filename + " to " + newName);

                                ///
                                /// Excel save
                                /// Example (This is not actual depiction of change events):
                                /// Sheet.xls was renamed to 5768E23F.tmp - ignore
                                /// 5768E22F.tmp was renamed to Sheet.xls - ignore
                                /// 5768E22F.tmp was modified - modifying the latest temp file
                                /// 
                                if (!IsExcelRename(filename, newName))
                                {
                                    // update our modified items incase they were rapidly moved and renamed
                                    foreach (var item in _modifiedItems)
                                    {
                                        // Only a plain pending modification, one without NewName,
                                        // is retargeted to the new path, and only the first match.
                                        if (item.Name == oldName && string.IsNullOrEmpty(item.NewName))
                                        {
                                            Logger.DebugOutput("Updating recently modified item in _modifiedItems from: " + oldName + " to " + newName);
                                            item.Name = newName;
                                            break;
                                        }
                                    }
                                    foreach (var item in _addedItems)
                                    {
                                        if (item.Name == oldName)
                                        {
                                            Logger.DebugOutput("Updating recently added item in _addedItems from: " + oldName + " to " + newName);
                                            item.Name = newName;
                                            break;
                                        }
                                    }

                                    ulong uniqueId;

                                    // NotifyServerRename decides whether the old path is a known
                                    // folder or file; its uniqueId output is also used below to
                                    // find a folder's children.
                                    var itemType = NotifyServerRename(oldName, newName, out uniqueId);

                                    if (itemType != FolderChange.ItemType.ItemTypeNothing)
                                    {
                                        // Known renames are not sent now but queued as modified
                                        // items with NewName, which HandleUpdates acts on after
                                        // the delay; the folder entry carries no UniqueId.
                                        if (itemType == FolderChange.ItemType.ItemTypeFile)
                                        {
                                            var newItem = new ModifiedItem();
                                            newItem.Name = oldName;
                                            newItem.NewName = newName;
                                            newItem.ActionTime = Utilities.UInt64UtcNow();
                                            newItem.UniqueId = uniqueId;

                                            Logger.DebugOutput("Adding rename item to _modifiedItems: " + newName);
                                            _modifiedItems.Add(newItem);
                                        }
                                        else if (itemType == FolderChange.ItemType.ItemTypeFolder)
                                        {
                                            var newItem = new ModifiedItem();
                                            newItem.Name = oldName;
                                            newItem.NewName = newName;
                                            newItem.ActionTime = Utilities.UInt64UtcNow();
                                            _modifiedItems.Add(newItem);
                                        }
                                    }
                                    else
                                    {
                                        var canRename = false;
                                        // An unknown source may be the target of a rename already
                                        // queued in a server update; if one is found for newName,
                                        // the index entry it names only gets the new local
                                        // filename.
                                        foreach (var item in _eventManager.Server.ServerUpdates)
                                        {
                                            var found = ((ServerUpdate)item.Value).GetRenamedItemInQueueUniqueId(_teamUniqueId, newName);
                                            if (found.Item2 != 0)
                                            {
                                                Logger.DebugOutput("Detected renamed, updated item on ServerUpdate queue, not adding the file: " + newName);
                                                File file;
                                                _fileManager.GetFile(out file, found.Item2, false);
                                                if (file != null)
                                                {
                                                    file.LocalFilename = newName;
                                                    _fileManager.UpdateFileIndex(file);
                                                }

                                                canRename = true;
                                                break;
                                            }
                                        }
                                        // Otherwise the new path is treated as content: a
                                        // modification if NotifyServerModify accepts it, and an
                                        // add if NotifyServerAdd accepts it; both can be queued.
                                        if (!canRename)
                                        {
                                            if (NotifyServerModify(newName))
                                            {
                                                Logger.DebugOutput("Instead of renaming, potentially updating item " + newName);
                                                var newItem = new ModifiedItem();
                                                newItem.Name = oldName;
                                                newItem.NewName = newName;
                                                newItem.ActionTime = Utilities.UInt64UtcNow();
                                                _modifiedItems.Add(newItem);
                                            }
                                            if (NotifyServerAdd(newName))
                                            {
                                                var newItem = new AddedItem();
                                                newItem.ActionTime = Utilities.UInt64UtcNow();
                                                newItem.Name = newName;
                                                _addedItems.Add(newItem);
                                            }
                                        }
                                    }
                                    if (itemType == FolderChange.ItemType.ItemTypeFolder)
                                    {
                                        // rename any children under folders
                                        List<File> files;
                                        List<ulong> uniqueIds = new List<ulong>();
                                        uniqueIds.Add(uniqueId);
                                        _fileManager.GetFilesInFolders(out files, uniqueIds);
                                        // for each one, change the local filename
                                        foreach (File f in files)
                                        {
                                            Logger.DebugOutput("Renamed folder: Updated local filename for " + f.UniqueId + " to " + newName);
                                            // Replaces the old folder prefix in each child's local
                                            // name: the first oldName.Length characters are cut
                                            // and newName is put in front, so renaming Docs to
                                            // Papers turns Docs\a.txt into Papers\a.txt.
                                            f.LocalFilename = newName + f.LocalFilename.Substring(oldName.Length);
                                            _fileManager.UpdateFileIndex(f);
                                        }
                                    }
                                    else
                                    {
                                        File file;

                                        // For a file, the entry moves to the new name only if no
                                        // entry already holds the new name, checked in the local
                                        // index first and otherwise among peer entries.
                                        if (_fileManager.GetLocalFile(out file, oldName, _teamUniqueId))
                                        {
                                            File tmpFile;
                                            if (!_fileManager.GetLocalFile(out tmpFile, newName, _teamUniqueId))
                                            {
                                                Logger.DebugOutput("Updated 1 local filename for " + file.UniqueId + " to " + newName);
                                                file.LocalFilename = newName;
                                                _fileManager.UpdateFileIndex(file);
                                            }
                                        }
                                        else if (_fileManager.GetFile(out file, oldName, _teamUniqueId, false))
                                        {
                                            File tmpFile;
                                            // check if we've already updated it because it's renamed
                                            if (!_fileManager.GetFile(out tmpFile, newName, _teamUniqueId, false))
                                            {
                                                Logger.DebugOutput("Updated 2 local filename for " + file.UniqueId + " to " + newName);
                                                file.LocalFilename = newName;
                                                _fileManager.UpdateFileIndex(file);
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                    }
                }
                catch (CError error)
                {
                    // On a CError the transaction begun here is committed before rethrowing, so
                    // earlier items of this batch keep their database changes.
                    Logger.Add(error.GetMessage(), true, false);
                    Logger.Add(error.GetWhere(), true, false);

                    if (beganTransaction)
                    {
                        Database.Connection.Commit();
                    }

                    throw;
                }

                ModifiedItem item2;
                _newModifiedItems.TryDequeue(out item2);
            }
            if (beganTransaction)
            {
                Database.Connection.Commit();
            }

            // Cleared after each batch, so an entry left unmatched does not hide a later,
            // unrelated change.
            IgnoreList.Clear();

            if (_deletedItems.Count > 0 ||
                _modifiedItems.Count > 0 ||
                _addedItems.Count > 0)
            {
                // The timer is armed only when something is pending; ProcessChangeEvents rearms
                // itself until the lists are empty.
                _timeoutIndex = _eventManager.TimerCallback.AddCallback(1010, ProcessChangeEvents, _timeoutIndex);
            }
        }
        /// <summary>
        /// Starts one immediate UPDATE_FILE for a path that passes NotifyServerModify, or raises an
        /// illegal modify when the user may not change it; HandleRename calls it when a renamed old
        /// path has no index entry.
        /// </summary>
        public void HandleModify(String relativeName)
        {
            var result = NotifyServerModify(relativeName);
            if (result)
            {
                File file;
                if (!_fileManager.GetLocalFile(out file, relativeName, _teamUniqueId))
                {
                    // Same lookup order as elsewhere: the local index first, then peer entries.
                    _fileManager.GetFile(out file, relativeName, _teamUniqueId, false);
                }

                if (!_eventManager.WorkspaceManager.CanModify(file))
                {
                    _eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.ModifyOperation, TeamUniqueId());
                }
                else
                {
                    // update the team and peer properties to our peer if we're modifying a file to which another team and peer owned
                    file.HandlePreServerUpdate();

                    // The upload describes the local copy: its local date, version and checksum,
                    // the current size on disk, and a DiffFileSize of zero.
                    HTTP_FILE_INFO info = new HTTP_FILE_INFO();
                    info.Filename = file.Filename;
                    info.ModifiedDate = file.LocalModifiedDate;
                    info.UniqueId = file.UniqueId;
                    info.DiffFileSize = 0;
                    info.FileSize = IOFile.GetSize(file.GetFullPathName());
                    info.Version = file.LocalVersion;
                    info.CheckSum = file.LocalCheckSum;
                    var serverUpdate = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.UPDATE_FILE, _teamUniqueId);
                    serverUpdate.SetHTTPFileInfo(info);
                    serverUpdate.Start(file, null);
                }
                return;
            }
        }
        /// <summary>
        /// Runs the pending lists through the stages below; every stage measures age against the
        /// single now taken here, so all of them agree on which items are old enough.
        /// </summary>
        public void ProcessChangeEvents()
        {
            ///
            /// We need to marshall this back to the main thread to avoid concurrency problems
            ///
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                var packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this);
                _eventManager.AsyncCallInThread(packet);
                return;
            }

            // While disconnected nothing is sent and the timer is not rearmed; the items wait
            // until the next call.
            if (!_eventManager.IsConnected())
            {
                return;
            }

            var now = Utilities.UInt64UtcNow();

            // Order matters: moves are paired before duplicates are pruned, renames go before
            // deletes, and updates run before adds, since HandleUpdates can queue deletes and
            // backdated adds that the later stages then pick up.
            CreateMoves(now);

            RemoveChildren(now);

            HandleMoves(now);

            HandleDeletes(now);

            HandleUpdates(now);

            HandleAdds(now);

            // Renamed items count here as well, so any rename still waiting keeps the timer
            // running.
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
        /// Queues the whole tree for adding, since HandleFolderAdd with an empty relative name
        /// scans from _folder itself, inside one transaction opened here unless one is already
        /// open.
        /// </summary>
        public void AddAllExisting()
        {
            bool beginTransaction = false;
            if (!Database.Connection.IsInTransaction)
            {
                Database.Connection.BeginTransaction();
                beginTransaction = true;
            }

            HandleFolderAdd("");

            if (beginTransaction)
            {
                Database.Connection.Commit();
            }
        }

        /// <summary>
        /// Lets other code inject a change; with handleNow false the item only waits in the queue
        /// until the next ProcessNewModifiedItems call.
        /// </summary>
        public void AddModifiedItem(string filename, FileNotifyAction action, bool handleNow = true)
        {
            var item = new ModifiedItem();
            item.Name = filename;
            item.Action = action;
            item.ActionTime = Utilities.UInt64UtcNow();
            _newModifiedItems.Enqueue(item);

            if (handleNow)
            {
                ProcessNewModifiedItems();
            }
        }
        private void LogChangedFiles()
        {
            return;

        }

        /// <summary>
        /// Detects the rename half of a spreadsheet save: a .xlsx renamed to a 12-character name
        /// ending in .tmp whose first eight characters are hex digits. For example, Book.xlsx to
        /// 0A1B2C3D.tmp returns true, while Book.xlsx to GHIJ1234.tmp returns false at G.
        /// </summary>
        private bool IsExcelRename(string name, string newName)
        {
            var file2 = Path.GetFileName(newName);
            if (Path.GetExtension(name) == ".xlsx" &&
                Path.GetExtension(newName) == ".tmp" &&
                file2.Length == 12)
            {
                var file = file2.Substring(0, 8);
                for (int idx = 0; idx < file.Length; idx++)
                {
                    if (!Utilities.IsXDigit(file[idx]))   // If we get a non-hex digit, it's not a valid xx.tmp!
                    {
                        return false;
                    }
                }

                Logger.DebugOutput("Ignoring excel temp save rename " + name);
                return true;
            }

            return false;
        }

        private bool IsExcelTemp(string name)
        {
            var file = Path.GetFileName(name);
            if (Path.GetExtension(name) == "" &&
                file.Length == 8)
            {
                for (int idx = 0; idx < file.Length; idx++)
                {
                    if (!Utilities.IsXDigit(file[idx]))   // If we get a non-hex digit, it's not a valid xx.tmp!
                    {
                        return false;
                    }
                }

                Logger.DebugOutput("Ignoring excel temp file " + name);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Office lock files begin with ~$; Path.GetFileName gives null only for a null input,
        /// which the null check covers.
        /// </summary>
        private bool IsOfficeMacTemp(string name)
        {
            var file = Path.GetFileName(name);

            if (file != null && file.StartsWith("~$"))
            {
                Logger.DebugOutput("Ignoring Office temp file " + name);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Treats a .xls whose last write is within 10000000 ticks, one second in file time, of the
        /// item's ActionTime as opened but not edited, so HandleUpdates skips the upload. For .xls
        /// files ActionTime is the original notification time, as ProcessNewModifiedItems keeps it.
        /// </summary>
        private bool IsJustExcelFileBeingViewed(ModifiedItem item)
        {
            var name = item.Name;

            if (IOFile.GetExtension(name) == ".xls" &&
                System.IO.File.Exists(_folder + name))
            {
                var fi = new FileInfo(_folder + name);
                if (Math.Abs(fi.LastWriteTimeUtc.ToFileTimeUtc() - (long)item.ActionTime) < 10000000L)   // heurstics
                {
                    Logger.DebugOutput("Ignoring excel view-only update for " + item.Name);
                    return true;
                }
            }

            return false;
        }

        private void HandleDelete(string relativeName)
        {
            var result = NotifyServerDelete(relativeName);
            if (result != 0)
            {
                File file;
                if (!_fileManager.GetFile(out file, relativeName, _teamUniqueId, false))
                {
                    return;
                }
                
                if (!_eventManager.WorkspaceManager.CanModify(file))
                {
                    _eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.DeleteOperation, TeamUniqueId());
                }
                else
                {
                    HTTP_FILE_INFO info = new HTTP_FILE_INFO();
                    info.Filename = relativeName;
                    info.UniqueId = file.UniqueId;
                    info.Version = file.Version;
                    var serverUpdate = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.DELETE_FILE, _teamUniqueId);
                    serverUpdate.SetHTTPFileInfo(info);
                    serverUpdate.Start(file, null);
                }
            }
        }

        /// <summary>
        /// Works in two modes: with a renamedItem it only fills that item with the new name, ids
        /// and isFolder and returns true, leaving the sending to HandleMoves' batches; with null it
        /// checks rights and starts a single RENAME_FOLDER or RENAME_FILE update at once and
        /// returns false. A rename NotifyServerRename rejects returns false with nothing done.
        /// </summary>
        private bool HandleRename(string relativeName, string newName, RenamedItem renamedItem, ref bool isFolder)
        {
            ulong uniqueId;
            var result = NotifyServerRename(relativeName, newName, out uniqueId);
            if (result != ItemType.ItemTypeNothing)
            {
                // determine if it's a folder or a file
                var folderUniqueId = GetOldFolder(relativeName);
                // Whether the old path is a folder is taken from GetOldFolder here, not from
                // NotifyServerRename's result.
                if (folderUniqueId != 0)
                {
                    if (renamedItem != null)
                    {
                        renamedItem.Name = newName;
                        renamedItem.UniqueId = folderUniqueId;
                        renamedItem.TeamUniqueId = _teamUniqueId;
                        isFolder = true;
                        return true;
                    }
                    else
                    {
                        var rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;

                        // Users with no rights or only ModifyOwn may rename a folder only if the
                        // local peer owns it; otherwise the change is reported as an illegal move
                        // or rename of the old path plus an illegal add of the new one.
                        if (rights == UserRights.None || rights == UserRights.ModifyOwn)
                        {
                            if (!_eventManager.WorkspaceManager.FolderOwnedByLocalPeer(uniqueId))
                            {
                                string oldParent = IOFile.GetFolder(relativeName);
                                string newParent = IOFile.GetFolder(newName);
                                // Differing parent folders mark a move: a\x to b\x is a move, a\x
                                // to a\y is a rename.
                                if (oldParent != newParent)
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

                        HTTP_FILE_INFO info = new HTTP_FILE_INFO();
                        info.Filename = newName;
                        info.UniqueId = folderUniqueId;
                        info.Version = 0;
                        info.TeamUniqueId = _teamUniqueId;
                        var serverUpdate = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.RENAME_FOLDER, _teamUniqueId);
                        serverUpdate.SetHTTPFileInfo(info);
                        serverUpdate.Start(null, null);
                        return false;
                    }
                }
                File file;
                // fix for renames where the a new empty file was seen rather than a rename event
                if (!_fileManager.GetFile(out file, relativeName, _teamUniqueId, false))
                {
                    // Hands the new path to HandleModify, which uploads it only if
                    // NotifyServerModify accepts it.
                    HandleModify(newName);
                    return false;
                }

                // if we're trying to modify an ignored file, ignore it (will be considered a new file by other peers)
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
                else
                {
                    var rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
                    // Same rights rule as for folders, but for a file the permission is judged by
                    // CanModify instead of folder ownership.
                    if (rights == UserRights.None || rights == UserRights.ModifyOwn)
                    {
                        if (!_eventManager.WorkspaceManager.CanModify(file))
                        {
                            string oldParent = IOFile.GetFolder(relativeName);
                            string newParent = IOFile.GetFolder(newName);
                            if (oldParent != newParent)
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

                    HTTP_FILE_INFO info = new HTTP_FILE_INFO();
                    info.Filename = newName;
                    info.UniqueId = file.UniqueId;
                    info.TeamUniqueId = file.TeamUniqueId;
                    var serverUpdate = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.RENAME_FILE, _teamUniqueId);
                    serverUpdate.SetHTTPFileInfo(info);
                    serverUpdate.Start(null, null);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds every file under a folder in one batch; a symbolic-link folder is skipped here, as
        /// NotifyServerAdd skips one too.
        /// </summary>
        private void HandleFolderAdd(string relativeName)
        {
            if (Utilities.IsFolderASymLink(_folder + relativeName)) {
                return;
            }

            var filenames = new List<string>();
            Utilities.GetFilenamesUnderFolder(ref filenames, _folder + relativeName, false, true);

            var badAdds = new List<string>();
            foreach(var filename in filenames)
            {
                // Each full path is cut to a relative name by the length of _folder, so the listed
                // paths must start with _folder.
                var relName = filename.Substring(_folder.Length);
                // Paths NotifyServerAdd rejects are collected and removed after the loop, leaving
                // only files to upload.
                if (!NotifyServerAdd(relName)) {
                    badAdds.Add(filename);
                }
            }

            foreach (var item in badAdds)
            {
                filenames.Remove(item);
            }

            // With no rights at all, each accepted file is reported as an illegal add and nothing
            // is sent; ModifyOwn users may still add.
            if (_eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights == UserRights.None)
            {
                foreach (var filename in filenames)
                {
                    _eventManager.WorkspaceManager.RaiseIllegalChange(filename, FileOperation.AddOperation, TeamUniqueId());
                }
                filenames.Clear();
            }

            if (filenames.Count > 0)
            {
                _fileManager.StartMultipleServerUpdate(filenames, ServerUpdate.eInterface.ADD_FILE, _teamUniqueId, 0, 0);
            }
        }

        /// <summary>
        /// Returns true only when the file is indexed, in sync, on disk, really changed, not
        /// checked out by this user, not ignored or unshared, and, if it grew, within the team's
        /// size limit. Callers queue or start the upload themselves.
        /// </summary>
        private bool NotifyServerModify(string relativeName)
        {
            // check if file is synched
            File file;
            if (!_fileManager.GetLocalFile(out file, relativeName, _teamUniqueId) && 
                !_fileManager.GetFile(out file, relativeName, _teamUniqueId, false))
            {
                return false;
            }

            // Any status other than InSync blocks the update; only NoOnlinePeers and SyncError are
            // logged.
            if (file.SyncStatus != FileSyncStatus.InSync)
            {
                if (file.SyncStatus == FileSyncStatus.NoOnlinePeers ||
                    file.SyncStatus == FileSyncStatus.SyncError)
                {
                    Logger.Add("File " + relativeName + " is not in sync, ignoring update.");
                }

                return false;
            }

            if (!System.IO.File.Exists(_folder + relativeName))
            {
                Logger.Add("File " + relativeName + " does not exist, but asking if should notify server.");
                return false;
            }

            // test to see if what we have recorded is actually what's in the file system

            FileInfo fileInfo = new FileInfo(_folder + relativeName);
            DateTime lastTimeWrote = fileInfo.LastWriteTimeUtc;

            // A write time within 2 seconds of the recorded date and an unchanged size mean the
            // disk already matches the index.
            if (Utilities.DiffSeconds(lastTimeWrote, DateTime.Parse(file.LocalModifiedDate)) <= 2 &&
                fileInfo.Length == file.FileSize) // ignore subsequent Operating System events
            {
                // There is a chance that we will not see a further modification event on
                // files that are downloaded close to the end of a second.  Kind of like
                // the modification-Added recursion problem, but resulting in a stuck file
                if (Utilities.DiffSeconds(lastTimeWrote, DateTime.UtcNow) > 10 ||
                    file.SourcePeerUniqueId != _eventManager.Settings.UserUniqueId)
                {
                    Logger.DebugOutput("Ignoring change for " + file.Filename);
                    return false;
                }
            }

            // A file checked out by this user is not uploaded from here; the date is stored in a
            // form DateTime.Parse reads back at the check above, so the next event for the
            // unchanged file meets the 2-second match.
            if (file.CheckOutUserUniqueId == _eventManager.Settings.UserUniqueId)
            {
                // ignore our own changes of the file, but allow us to update the modified date
                file.LocalModifiedDate = lastTimeWrote.ToString("yyyy-MM-dd HH:mm:ss");
                file.Save();
                return false;
            }

            // The one-shot IgnoreList is checked before the IgnoredObjects rules, which are
            // path-based and keyed by team.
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

            // Check if file will exceed storage limit
            var theTeam = _eventManager.WorkspaceManager.GetTeam(TeamUniqueId());
            if (theTeam != null)
            {
                long size = Utilities.GetSizeOfFile(_folder + relativeName);
                // Only growth counts against the limit: a file recorded at 1000 bytes that is now
                // 1500 checks 500, while a shrinking file skips the check. An exceeded limit
                // blocks the update unless the team's action is IgnoreWarning; a passed warning
                // threshold is only reported.
                if (size > file.FileSize)
                {
                    if (theTeam.WillChangeExceedSizeLimit(size - file.FileSize))
                    {
                        theTeam.OperationExceededSizeLimit(relativeName, FileOperation.ModifyOperation);
                        if (theTeam.SizeLimitAction != SizeLimitActionType.IgnoreWarning)
                        {
                            return false;
                        }
                    }
                    else if (theTeam.WillChangeExceedSizeWarning(size - file.FileSize))
                    {
                        theTeam.OperationExceededSizeWarning(relativeName, FileOperation.ModifyOperation);
                    }
                }
            }

            return true;

        }

        /// <summary>
        /// Returns the unique id to delete, a file's or a folder's, or 0 when the delete should not
        /// be sent. The file index is tried first; GetOldFolder is used only when no file matches.
        /// </summary>
        private ulong NotifyServerDelete(string relativeName)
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
                // Folders are matched against the ignore rules with a trailing separator, files
                // without one.
                if (_eventManager.IgnoredObjects.IsIgnored(_folder + relativeName + Utilities.DirectorySeparator, _teamUniqueId))
                {
                    return 0;
                }
            }
            else if (_eventManager.IgnoredObjects.IsIgnored(_folder + relativeName, _teamUniqueId))
            {
                return 0;
            }

            if (file != null)
            {
                // if we're ignoring this delete if the file was just added, we won't get
                // further updates about it being deleted. for example, a program like
                // Microsoft Word will create a temp file by just opening it, then detect
                // it doesn't exist and delete it. then it saves the real file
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
        /// Decides whether a file or folder should be sent as new. Known paths are rejected unless
        /// a queued server update is renaming them, in which case true lets the add through;
        /// unknown paths must also pass the problem-file rules and the ignore and sharing rules.
        /// </summary>
        private bool NotifyServerAdd(string relativeName)
        {
            var isFolder = true;
            // A path that is neither a folder nor a file is rejected.
            if (!Directory.Exists(_folder + relativeName))
                isFolder = false;

            if (!isFolder && !System.IO.File.Exists(_folder + relativeName))
            {
                //The file may have been deleted (by replication). To handle the folders page refresh
                return false;
            }
            string absolutePath;
            if (isFolder)
            {
                if (!ProblemFile.ShouldAddFolder(_folder + relativeName))
                {
                    return false;
                }
                if (Utilities.IsFolderASymLink(_folder + relativeName)) {
                    Logger.DebugOutput("Ignoring add for " + _folder + relativeName + ", this is a link folder");
                    return false;
                }

                Folder folder = this._fileManager.GetFolder(_folder + relativeName);
                if (folder != null)
                {
                    foreach (var item in _eventManager.Server.ServerUpdates)
                    {
                        if (((ServerUpdate)item.Value).HasRenamedItemInQueue(folder.UniqueId))
                        {
                            return true;
                        }
                    }

                    ///
                    /// This folder exists in our database.  It's possible it doesn't exist on our remote peers,
                    /// but is marked as deleted somewhere.  Or this is a duplicate modify for a real add as FileSystemWatcher is event prone
                    /// 
                    return false;
                }

                // The trailing separator is added for the ignore checks below and stripped again
                // for the known-children test.
                absolutePath = _folder + relativeName + Utilities.DirectorySeparator;

                // Some programs (atleast git) can create a temporary directory in their workspace, then move that temporary directory to its final location
                if (_fileManager.DoesFolderHaveKnownChildren(absolutePath.Substring(0, absolutePath.Length - 1))) {
                    return false;
                }
            }
            else
            {
                if (!ProblemFile.ShouldAddFile(_folder + relativeName))
                {
                    return false;
                }

                // A .part file, or a file with a .part sibling, is a download still in progress
                // and is not added.
                if (Path.GetExtension(relativeName) == ".part")
                {
                    Logger.DebugOutput("Ignoring add for " + _folder + relativeName + ", this is a temporary file storing a Firefox download");
                    return false;
                }

                if (System.IO.File.Exists(_folder + relativeName + ".part"))
                {
                    Logger.DebugOutput("Ignoring add for " + _folder + relativeName + ", this is a placeholder for a Firefox download in progress");
                    return false;
                }

                File file;
                if (_fileManager.GetLocalFile(out file, relativeName, _teamUniqueId) ||
                    _fileManager.GetFile(out file, relativeName, _teamUniqueId, false))
                {

                    foreach (var item in _eventManager.Server.ServerUpdates)
                    {
                        if (((ServerUpdate)item.Value).HasRenamedItemInQueue(file.UniqueId))
                        {
                            return true;
                        }
                    }

                    return false;
                }

                // check if an AddFile server update for the same item is in progress
                foreach (var item in _eventManager.Server.ServerUpdates)
                {
                    if (((ServerUpdate)item.Value).IsAddItem(_teamUniqueId, relativeName, _folder))
                    {
                        return false;
                    }
                }

                absolutePath = _folder + relativeName;
            }

            // absolutePath was built in the branch above, with a trailing separator for folders.
            if (_eventManager.IgnoredObjects.IsIgnored(absolutePath, _teamUniqueId))
            {
                return false;
            }

            if (_eventManager.IgnoredObjects.IsNotShared(absolutePath, _teamUniqueId))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Classifies a rename for ProcessNewModifiedItems and HandleRename. The new path must
        /// exist and neither name may match IgnoreList; the old path is then tried as a known
        /// folder, whose id goes to uniqueId, and as a file in the local index by old or new name.
        /// Anything else yields ItemTypeNothing with uniqueId 0.
        /// </summary>
        private FolderChange.ItemType NotifyServerRename(string relativeName, string newName, out ulong uniqueId)
        {
            uniqueId = 0;
            // check if file is part of shared folder first
            var isFolder = true;
            if (!Directory.Exists(_folder + newName))
                isFolder = false;

            if (!isFolder && !System.IO.File.Exists(_folder + newName))
            {
                return ItemType.ItemTypeNothing;
            }
            if (IsIgnored(relativeName))
            {
                IsIgnored(newName);
                return ItemType.ItemTypeNothing;
            }

            if (IsIgnored(newName))
            {
                return ItemType.ItemTypeNothing;
            }

            uniqueId = GetOldFolder(relativeName);
            if (uniqueId != 0)
            {
                // folder
                return ItemType.ItemTypeFolder;
            }

            // check if the file is the file we are referring to is in our file index
            File file;
            if (_fileManager.GetLocalFile(out file, relativeName, _teamUniqueId) || 
                _fileManager.GetLocalFile(out file, newName, _teamUniqueId))
            {
                // A file found under its old name that is flagged NewlyAddedFileDoesNotExist gives
                // Nothing, so no rename is sent for it.
                if (file.Filename == relativeName && file.NewlyAddedFileDoesNotExist)
                {
                    // its possible that intermediate events are editor specific, ignore it...
                    return ItemType.ItemTypeNothing;
                }

                // file
                uniqueId = file.UniqueId;
                return ItemType.ItemTypeFile;
            }
            // An unknown path that a queued add is uploading gets the new name attached to that
            // add instead; the result is ItemTypeNothing either way.
            if (IsItemBeingAdded(relativeName, newName)) 
            {
                Logger.DebugOutput(relativeName + " is being added, will be renamed when receive response from server");
                return ItemType.ItemTypeNothing;
            }
            return ItemType.ItemTypeNothing;
        }

        /// <summary>
        /// Finds a known folder for a relative path by full path, then by the name from
        /// Utilities.GetShortFilename for the parent joined with the leaf name; 0 means unknown.
        /// </summary>
        private ulong GetOldFolder(string name)
        {
            Folder folder = _fileManager.GetFolder(_folder + name);
            if (folder != null)
            {
                return folder.UniqueId;
            }
            
            string shortFolderName = Utilities.GetShortFilename(Path.GetDirectoryName(_folder + name)) + Utilities.DirectorySeparator + Path.GetFileName(name);
            
            folder = _fileManager.GetShortFolder(shortFolderName);
            if (folder != null)
            {
                return folder.UniqueId;
            }
            return 0;
        }

        /// <summary>
        /// Same two-step lookup for a file: the local index by relative name, then by the
        /// short-name form; 0 means unknown.
        /// </summary>
        private ulong GetOldFile(String relativeFilename)
        {
            // we're not currently checking against older filenames....
            File file;
            if (_fileManager.GetLocalFile(out file, relativeFilename, _teamUniqueId))
            {
                return file.UniqueId;
            }

            string shortFilename = Utilities.GetShortFilename(IOFile.GetFolder(_folder + relativeFilename) + IOFile.GetNameOnly(relativeFilename));

            if (_fileManager.GetShortFile(out file, shortFilename))
            {
                return file.UniqueId;
            }

            return 0;
        }
        /// <summary>
        /// Only the first matching server update gets RenameOnResponse.
        /// </summary>
        private bool IsItemBeingAdded(string relativeName, string newName)
        {
            foreach (var tester in _eventManager.Server.ServerUpdates)
            { 
                var serverUpdate = (ServerUpdate)tester.Value;
                if (serverUpdate.IsAddItem(_teamUniqueId, relativeName, _folder))
                {
                    serverUpdate.RenameOnResponse(_teamUniqueId, newName);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// IgnoreList entries are one-shot: a match removes the entry and returns true, so the next
        /// check of the same name is not suppressed.
        /// </summary>
        private bool IsIgnored(string filename)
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
        /// Sends deletes for pending items older than FileChangeDelay. Folders get one update each,
        /// files are collected into one DELETE_FILES batch, and every old-enough item leaves the
        /// list whether or not anything was sent.
        /// </summary>
        private void HandleDeletes(ulong now)
        {
            var valuesToDelete = new List<DeletedItem>();
            var deletedUniqueIds = new List<ulong>();
            foreach (var deletedItem in _deletedItems)
            {
                if (deletedItem.ActionTime + FileChangeDelay < now)
                {
                    if (!deletedItem.IsFile)
                    {
                        var uniqueId = NotifyServerDelete(deletedItem.Name);

                        // Punch hole get delete event again after modify refreshed
                        if (!System.IO.Directory.Exists(_folder + deletedItem.Name) && uniqueId > 0)
                        {
                            // allowDelete turns false when a restricted user does not own the
                            // folder; its indexed files then go into deletedUniqueIds, so each is
                            // checked and reported on its own below.
                            bool allowDelete = true;

                            var rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
                            if (rights == UserRights.None || rights == UserRights.ModifyOwn)
                            {
                                if (!_eventManager.WorkspaceManager.FolderOwnedByLocalPeer(uniqueId))
                                {
                                    _eventManager.WorkspaceManager.RaiseIllegalChange(deletedItem.Name, FileOperation.DeleteOperation, TeamUniqueId());
                                    List<File> filesInFolder;
                                    List<ulong> folderUniqueIds = new List<ulong>();
                                    // Uses the item's stored id when set, otherwise looks the
                                    // folder up again by name.
                                    folderUniqueIds.Add(deletedItem.UniqueId == 0 ? GetOldFolder(deletedItem.Name) : deletedItem.UniqueId);
                                    _fileManager.GetFilesInFolders(out filesInFolder, folderUniqueIds);
                                    foreach (File file in filesInFolder)
                                    {
                                        deletedUniqueIds.Add(file.UniqueId);
                                    }
                                    allowDelete = false;
                                }
                            }

                            if (allowDelete)
                            {
                                HTTP_FILE_INFO info = new HTTP_FILE_INFO();
                                info.Filename = deletedItem.Name;
                                info.UniqueId = uniqueId;
                                info.TeamUniqueId = _teamUniqueId;
                                var serverUpdate = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.DELETE_FOLDER, _teamUniqueId);
                                serverUpdate.SetHTTPFileInfo(info);
                                serverUpdate.Start(null, null);
                            }
                        }
                    }
                    else
                    {
                        File file;
                        var uniqueId = NotifyServerDelete(deletedItem.Name);

                        // Punch hole get delete event again after modify refreshed
                        if (!System.IO.File.Exists(_folder + deletedItem.Name) && uniqueId != 0)
                        {
                            deletedUniqueIds.Add(uniqueId);
                        }
                        else if (_fileManager.GetLocalFile(out file, deletedItem.Name, _teamUniqueId) &&
                            System.IO.File.Exists(_folder + file.Filename))
                        {
                            file.LocalFilename = file.Filename;
                            _fileManager.UpdateFileIndex(file);
                        }
                    }
                    valuesToDelete.Add(deletedItem);
                }
            }

            foreach (var val in valuesToDelete)
            {
                _deletedItems.Remove(val);
            }

            if (deletedUniqueIds.Count > 0)
            {
                var rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
                // Restricted users keep only the files CanModify allows; the rest are reported as
                // illegal deletes.
                if (rights == UserRights.None || rights == UserRights.ModifyOwn)
                {
                    List<File> files;
                    _fileManager.GetFiles(out files, deletedUniqueIds);

                    deletedUniqueIds.Clear();
                    foreach (var file in files)
                    {
                        if (!_eventManager.WorkspaceManager.CanModify(file))
                        {
                            _eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.DeleteOperation, TeamUniqueId());                            
                        }
                        else
                        {
                            deletedUniqueIds.Add(file.UniqueId);
                        }
                    }
                }

                if (deletedUniqueIds.Count > 0)
                {
                    _fileManager.StartMultipleServerUpdate(deletedUniqueIds, ServerUpdate.eInterface.DELETE_FILES, _teamUniqueId, 0, 0);
                }
            }
        }
        /// <summary>
        /// Turns pending modifications and renames older than FileChangeDelay into uploads,
        /// renames, deletes and adds. Plain modifications go out in one UPDATE_FILE batch; rename
        /// entries are resolved by which of the two paths exist on disk and which the index knows.
        /// </summary>
        private void HandleUpdates(ulong now)
        {
            var filesModified = new List<string>();
            var valuesToDelete = new List<ModifiedItem>();
            foreach (var modifiedItem in _modifiedItems)
            {
                if (!String.IsNullOrEmpty(modifiedItem.NewName))
                {
                    // make sure the rename item actually exists on disk.  sometimes a create is immediately followed by a delete (despite the event not having
                    // any odd sequences) and we don't process the delete while the rename has to copy the old object to the new name
                    bool isFolder = ((GetOldFolder(modifiedItem.Name) != 0));
                    // If neither path exists the rename becomes a delete of the old path, stamped
                    // now with UniqueId 0, and this is decided before the age check.
                    if (!isFolder && !System.IO.File.Exists(_folder + modifiedItem.Name) && !System.IO.File.Exists(_folder + modifiedItem.NewName))
                    {
                        Logger.DebugOutput(_folder + modifiedItem.Name + " was deleted between time added to renamed list and now, deleting item, ignoring rename");

                        var newItem = new DeletedItem();
                        newItem.IsFile = true;
                        newItem.Name = modifiedItem.Name;
                        newItem.ActionTime = now;
                        newItem.UniqueId = 0;
                        _deletedItems.Add(newItem);

                        valuesToDelete.Add(modifiedItem);
                        continue;
                    }
                    else if (isFolder && !Directory.Exists(_folder + modifiedItem.Name) && !Directory.Exists(_folder + modifiedItem.NewName))
                    {
                        Logger.DebugOutput(_folder + modifiedItem.Name + " was deleted between time added to renamed list and now, deleting item, ignoring rename");

                        var newItem = new DeletedItem();
                        newItem.IsFile = false;
                        newItem.Name = modifiedItem.Name;
                        newItem.ActionTime = now;
                        newItem.UniqueId = 0;
                        _deletedItems.Add(newItem);
                        valuesToDelete.Add(modifiedItem);
                        continue;
                    }
                }

                if (modifiedItem.ActionTime + FileChangeDelay < now)
                {
                    if (String.IsNullOrEmpty(modifiedItem.NewName))
                    {
                        // An unreadable file keeps its entry, since nothing queues it for removal,
                        // so the check repeats on a later pass.
                        if (IOFile.IsFileReadable(_folder + modifiedItem.Name))
                        {
                            if (!IsJustExcelFileBeingViewed(modifiedItem) &&
                                NotifyServerModify(modifiedItem.Name))
                            {
                                filesModified.Add(_folder + modifiedItem.Name);
                            }
                            valuesToDelete.Add(modifiedItem);
                            continue;
                        }
                    } 
                    else
                    {
                        // oldExist and newExist describe the disk; existInLocalDataset says the
                        // index knows the old path as a file or folder, and findNewName that it
                        // knows the new path, leaving tmpFile set to that entry.
                        var oldExist = Utilities.DoesFileObjectExist(_folder + modifiedItem.Name);
                        File tmpFile;
                        var existInLocalDataset = _fileManager.GetFile(out tmpFile, _folder + modifiedItem.Name, false) || GetOldFolder(modifiedItem.Name) != 0;

                        var findNewName = _fileManager.GetFile(out tmpFile, _folder + modifiedItem.NewName, false);

                        var newExist = Utilities.DoesFileObjectExist(_folder + modifiedItem.NewName);

                        // Only items with canRemove false are queued for removal, so setting it
                        // keeps the entry for a later pass when the file cannot be read yet.
                        var canRemove = false;
                        if (oldExist && NotifyServerModify(modifiedItem.Name))
                        {

                            if (IOFile.IsFileReadable(_folder + modifiedItem.Name))
                            {
                                // folders get renamed and aren't actually modified yet.  really not sure if this is possible
                                filesModified.Add(_folder + modifiedItem.Name);

                                // update filename in local db
                                File tmpFile1;
                                if (_fileManager.GetFile(out tmpFile1, _folder + modifiedItem.Name, false))
                                {
                                    tmpFile1.LocalFilename = modifiedItem.Name;
                                    _fileManager.UpdateFileIndex(tmpFile1);
                                }
                            }
                            else
                            {
                                canRemove = true;
                            }
                        }
                        if (newExist)
                        {
                            if (!oldExist)
                            {
                                // Old path gone, new present: a known old path is renamed on the
                                // server at once through HandleRename; otherwise a known new path
                                // is uploaded and reindexed; otherwise the new path is queued as
                                // an add.
                                if (existInLocalDataset)
                                {
                                    var isFolder = false;
                                    Logger.DebugOutput("Renaming " + modifiedItem.Name + " to " + modifiedItem.NewName);
                                    HandleRename(modifiedItem.Name, modifiedItem.NewName, null, ref isFolder);
                                }
                                else if (findNewName)
                                {
                                    if (NotifyServerModify(modifiedItem.NewName))
                                    {
                                        if (IOFile.IsFileReadable(_folder + modifiedItem.NewName))
                                        {
                                            filesModified.Add(_folder + modifiedItem.NewName);

                                            tmpFile.LocalFilename = modifiedItem.NewName;
                                            _fileManager.UpdateFileIndex(tmpFile);
                                        }
                                        else
                                        {
                                            canRemove = true;
                                        }
                                    }
                                    else
                                    {
                                        Logger.DebugOutput("NotifyServerModify returned false for: " + modifiedItem.NewName);
                                    }
                                }
                                else
                                {
                                    if (!_eventManager.IgnoredObjects.IsIgnored(_folder + modifiedItem.NewName, _teamUniqueId) &&
                                        !_eventManager.IgnoredObjects.IsNotShared(_folder + modifiedItem.NewName, _teamUniqueId))
                                    {
                                        var newItem = new AddedItem();
                                        // Backdating by FileChangeDelay plus 200000 ticks makes
                                        // the add count as old enough as soon as it is queued.
                                        newItem.ActionTime = Utilities.UInt64UtcNow() - FileChangeDelay - 200000; //make sure delete happens first;
                                        newItem.Name = modifiedItem.NewName;
                                        _addedItems.Add(newItem);
                                    }
                                }
                            }
                            else if (!findNewName)
                            {
                                // Both paths exist and the new one is unknown: the new path is
                                // queued as an add, backdated the same way.
                                var newItem = new AddedItem();
                                newItem.ActionTime = Utilities.UInt64UtcNow() - FileChangeDelay - 200000; //make sure delete happens first;
                                newItem.Name = modifiedItem.NewName;
                                _addedItems.Add(newItem);
                            }
                        }

                        // When the index knows both names and only the new path exists, the new
                        // file is uploaded and a backdated delete of the old name is queued.
                        if (!oldExist && existInLocalDataset && findNewName && NotifyServerModify(modifiedItem.NewName))
                        {
                            if (IOFile.IsFileReadable(_folder + modifiedItem.NewName))
                            {
                                filesModified.Add(_folder + modifiedItem.NewName);
                            }
                            else
                            {
                                canRemove = true;
                            }
                            DeletedItem newItem1 = new DeletedItem();
                            newItem1.IsFile = true;
                            newItem1.Name = modifiedItem.Name;
                            newItem1.ActionTime = Utilities.UInt64UtcNow() - FileChangeDelay - 200000;
                            _deletedItems.Add(newItem1);
                        }
                        if (!canRemove)
                        {
                            valuesToDelete.Add(modifiedItem);
                        }
                    }
                }
            }

            foreach (var val in valuesToDelete)
            {
                _modifiedItems.Remove(val);
            }

            // update the files server side
            if (filesModified.Count > 0)
            {
                // Same rights filter as HandleDeletes: restricted users upload only what CanModify
                // allows; GetFiles is given full paths here.
                var rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
                if (rights == UserRights.None || rights == UserRights.ModifyOwn)
                {

                    List<File> files;
                    _fileManager.GetFiles(out files, filesModified);

                    filesModified.Clear();
                    foreach (var file in files)
                    {
                        if (_eventManager.WorkspaceManager.CanModify(file))
                        {
                            filesModified.Add(file.GetFullPathName());
                        }
                        else
                        {
                            _eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.ModifyOperation, TeamUniqueId());
                        }
                    }
                }

                if (filesModified.Count > 0)
                {
                    _fileManager.StartMultipleServerUpdate(filesModified,
                        ServerUpdate.eInterface.UPDATE_FILE, _teamUniqueId, 0, 0);
                }
            }
        }

        /// <summary>
        /// Sends adds older than FileChangeDelay. A first pass expands each such folder into its
        /// unindexed children, stamped now so they wait for a later pass; the second pass sends the
        /// folders and files NotifyServerAdd accepts.
        /// </summary>
        private void HandleAdds(ulong now)
        {
            // Iterates over a copy because the loop appends children to _addedItems.
            foreach (var addedItem in _addedItems.Select(item => item).ToList())
            {
                // If a folder, then handle the folder's children
                if (addedItem.ActionTime + FileChangeDelay < now)
                {
                    var fullPathName = _folder + addedItem.Name;
                    if (Directory.Exists(fullPathName))
                    {
                        var childItems = new List<string>();
                        Utilities.GetFilenamesUnderFolder(ref childItems, fullPathName, false, true);
                        Utilities.GetFoldersUnderFolder(ref childItems, fullPathName);
                        foreach (var file in childItems)
                        {
                            File tmpFile;

                            var relativeFilename = file.Substring(_folder.Length);
                            if (!_fileManager.GetLocalFile(out tmpFile, relativeFilename, _teamUniqueId))
                            {
                                var newItem = new AddedItem();
                                newItem.Name = relativeFilename;
                                newItem.ActionTime = now;
                                _addedItems.Add(newItem);
                            }
                        }
                    }
                }
            }

            var filenames = new List<string>();
            var foldernames = new List<string>();
            var valuesToDelete = new List<AddedItem>();
            foreach (var addedItem in _addedItems)
            {
                if (addedItem.ActionTime + FileChangeDelay < now)
                {
                    var fullPathName = _folder + addedItem.Name;

                    if (Directory.Exists(fullPathName))
                    {
                        if (NotifyServerAdd(addedItem.Name))
                        {
                            foldernames.Add(fullPathName);
                        }
                        valuesToDelete.Add(addedItem);
                    }
                    else
                    {
                        // May be reaching here before the file is completely copied
                        // Check if we can lock the file
                        if (!IOFile.IsFileLocked(fullPathName))
                        {
                            if (NotifyServerAdd(addedItem.Name))
                            {
                                // check if it exceeds personal quota
                                var theTeam = _eventManager.WorkspaceManager.GetTeam(TeamUniqueId());
                                if (theTeam != null)
                                {
                                    long size = Utilities.GetSizeOfFile(fullPathName);
                                    // A new file's whole size counts; over the limit it is
                                    // reported and sent only when the team's action is
                                    // IgnoreWarning, and its entry is dropped either way.
                                    if (theTeam.WillChangeExceedSizeLimit(size))
                                    {
                                        theTeam.OperationExceededSizeLimit(addedItem.Name, FileOperation.AddOperation);
                                        if (theTeam.SizeLimitAction == SizeLimitActionType.IgnoreWarning)
                                        {
                                            filenames.Add(fullPathName);
                                        }
                                        valuesToDelete.Add(addedItem);
                                        continue;
                                    }
                                    else if (theTeam.WillChangeExceedSizeWarning(size))
                                    {
                                        theTeam.OperationExceededSizeWarning(addedItem.Name, FileOperation.AddOperation);
                                    }
                                }
                                filenames.Add(fullPathName);
                            }
                            valuesToDelete.Add(addedItem);
                        }
                        else if (!System.IO.File.Exists(fullPathName) && !Directory.Exists(fullPathName) && Utilities.UInt64UtcNow() - addedItem.ActionTime > 15)
                        {
                            valuesToDelete.Add(addedItem);
                        }
                    }
                }
            }

            foreach (var val in valuesToDelete)
            {
                _addedItems.Remove(val);
            }

            if (filenames.Count > 0)
            {
                var rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
                // Only users with no rights are barred from adding; ModifyOwn users may add.
                if (rights == UserRights.None)
                {
                    foreach (var filename in filenames)
                    {
                        _eventManager.WorkspaceManager.RaiseIllegalChange(filename.Substring(_folder.Length), FileOperation.AddOperation, TeamUniqueId());
                    }
                    filenames.Clear();
                }
            }

            if (foldernames.Count > 0)
            {
                var rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
                if (rights == UserRights.None)
                {
                    foreach (var foldername in foldernames)
                    {
                        _eventManager.WorkspaceManager.RaiseIllegalChange(foldername.Substring(_folder.Length), FileOperation.AddOperation, TeamUniqueId());
                    }
                    foldernames.Clear();
                }
            }

            // Folders are sent before files, as separate ADD_FOLDER and ADD_FILES batches.
            if (foldernames.Count > 0)
            {
                _fileManager.StartMultipleServerUpdate(foldernames,
                   ServerUpdate.eInterface.ADD_FOLDER, _teamUniqueId, 0, 0);
            }

            if (filenames.Count > 0)
            {
                _fileManager.StartMultipleServerUpdate(filenames,
                    ServerUpdate.eInterface.ADD_FILES, _teamUniqueId, 0, 0);
            }
        }

        /// <summary>
        /// Sends renames built by CreateMoves once older than FileChangeDelay. HandleRename fills
        /// each accepted item and splits them into folder and file renames; every such item leaves
        /// _renamedItems, and accepted ones go out as RENAME_FOLDER and RENAME_FILE batches after
        /// the rights filter.
        /// </summary>
        private void HandleMoves(ulong now)
        {
            // store off handled operations so we don't have to look for them again when notifying clients of illegal operations
            RenamedItemArray permittedRenames = new RenamedItemArray();
            RenamedItemArray filteredFileRenames = new RenamedItemArray();
            var valuesToDelete = new List<RenamedItem>();

            // first treat as rename and see if filename actually exists
            foreach (var renamedItem in _renamedItems)
            {
                if (renamedItem.ActionTime + FileChangeDelay < now)
                {
                    bool isFolder = false;
                    if (HandleRename(renamedItem.Name, renamedItem.NewName, renamedItem, ref isFolder))
                    {
                        if (isFolder)
                        {
                            permittedRenames.Add(renamedItem);
                        }
                        else
                        {
                            filteredFileRenames.Add(renamedItem);
                        }
                    }
                    valuesToDelete.Add(renamedItem);
                }
            }

            foreach (var val in valuesToDelete)
            {
                _renamedItems.Remove(val);
            }

            valuesToDelete.Clear();

            if (permittedRenames.Count > 0)
            {
                var rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
                if (rights == UserRights.None || rights == UserRights.ModifyOwn)
                {
                    foreach (var item in permittedRenames)
                    {
                        // For restricted users, a folder they do not own is refused and reported
                        // against its indexed name, as a move when the parent changes and a rename
                        // otherwise, plus an add of the new name.
                        if (!_eventManager.WorkspaceManager.FolderOwnedByLocalPeer(item.UniqueId))
                        {
                            Folder folder = this._fileManager.GetFolder(item.UniqueId);
                            if (folder == null)
                            {
                                Logger.DebugOutput("Couldn't find Folder object with ID " + item.UniqueId + " and new name " + item.NewName + " while raising IllegalFileChange event");
                                return;
                            }
                            string oldParent = IOFile.GetFolder(folder.Name);
                            string newParent = IOFile.GetFolder(item.NewName);
                            if (oldParent != newParent)
                            {
                                _eventManager.WorkspaceManager.RaiseIllegalChange(folder.Name, FileOperation.MoveOperation, TeamUniqueId());
                                _eventManager.WorkspaceManager.RaiseIllegalChange(item.NewName, FileOperation.AddOperation, TeamUniqueId());
                            }
                            else
                            {
                                _eventManager.WorkspaceManager.RaiseIllegalChange(folder.Name, FileOperation.RenameOperation, TeamUniqueId());
                                _eventManager.WorkspaceManager.RaiseIllegalChange(item.NewName, FileOperation.AddOperation, TeamUniqueId());
                            }

                            valuesToDelete.Add(item);
                        }
                    }

                    foreach (var val in valuesToDelete)
                    {
                        permittedRenames.Remove(val);
                    }

                    valuesToDelete.Clear();
                }

                if (permittedRenames.Count > 0)
                {
                    _fileManager.StartMultipleServerUpdate(permittedRenames, ServerUpdate.eInterface.RENAME_FOLDER, _teamUniqueId, 0);
                }
            }

            if (filteredFileRenames.Count > 0)
            {
                var rights = _eventManager.WorkspaceManager.GetTeam(_teamUniqueId).Rights;
                if (rights == UserRights.None || rights == UserRights.ModifyOwn)
                {
                    foreach (var item in filteredFileRenames)
                    {
                        File file;
                        _fileManager.GetFile(out file, item.UniqueId, false);
                        // Files use CanModify instead of folder ownership, with the same move or
                        // rename reporting.
                        if (!_eventManager.WorkspaceManager.CanModify(file))
                        {
                            string oldParent = IOFile.GetFolder(file.Filename);
                            string newParent = IOFile.GetFolder(item.NewName);
                            if (oldParent != newParent)
                            {
                                _eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.MoveOperation, TeamUniqueId());
                                _eventManager.WorkspaceManager.RaiseIllegalChange(item.NewName, FileOperation.AddOperation, TeamUniqueId());
                            }
                            else
                            {
                                _eventManager.WorkspaceManager.RaiseIllegalChange(file.Filename, FileOperation.RenameOperation, TeamUniqueId());
                                _eventManager.WorkspaceManager.RaiseIllegalChange(item.NewName, FileOperation.AddOperation, TeamUniqueId());
                            }

                            valuesToDelete.Add(item);
                        }
                    }

                    foreach (var val in valuesToDelete)
                    {
                        filteredFileRenames.Remove(val);
                    }

                    valuesToDelete.Clear();
                }

                if (filteredFileRenames.Count > 0)
                {
                    _fileManager.StartMultipleServerUpdate(filteredFileRenames, ServerUpdate.eInterface.RENAME_FILE, _teamUniqueId, 0);
                }
            }
        }
        
        /// <summary>
        /// Pairs an old-enough add with an old-enough delete of the same leaf name. Different paths
        /// become a RenamedItem timed as the add, with the index entry moved to the new path; the
        /// same path means delete and re-create, and both items are dropped. For example, deleting
        /// a\r.doc and adding b\r.doc gives a rename from a\r.doc to b\r.doc.
        /// </summary>
        private void CreateMoves(ulong now)
        {
            var moved = false;
            var valuesToDelete = new List<AddedItem>();
            var valuesToDelete1 = new List<DeletedItem>();
            foreach (var addedItem in _addedItems)
            {
                // Uses <= where the other stages use <, so an item exactly FileChangeDelay old
                // pairs here.
                if (addedItem.ActionTime + FileChangeDelay <= now)
                {
                    valuesToDelete1.Clear();

                    foreach (var deletedItem in _deletedItems)
                    {
                        // If a modify event was not seen when an actual modify
                        // event occured, this might get called when processing the modify
                        // event, resulting in a create move
                        if (deletedItem.ActionTime + FileChangeDelay <= now)
                        {
                            if (Path.GetFileName(addedItem.Name) == Path.GetFileName(deletedItem.Name))
                            {
                                if (addedItem.Name != deletedItem.Name)
                                {
                                    Logger.DebugOutput("Found moved item: " + deletedItem.Name + " to " + addedItem.Name);

                                    var newItem = new RenamedItem();
                                    newItem.Name = deletedItem.Name;
                                    newItem.NewName = addedItem.Name;
                                    newItem.UniqueId = 0;
                                    newItem.TeamUniqueId = _teamUniqueId;
                                    newItem.Action = 0;
                                    newItem.ActionTime = addedItem.ActionTime;
                                    _renamedItems.Add(newItem);

                                    File file;
                                    if (_fileManager.GetLocalFile(out file, deletedItem.Name, _teamUniqueId))
                                    {
                                        // The index entry is updated at once so later lookups by
                                        // the new path find it.
                                        file.LocalFileDeleted = false;
                                        file.LocalFilename = addedItem.Name;
                                        _fileManager.UpdateFileIndex(file);
                                    }
                                }

                                // Only the first matching delete is paired with each add; the flag
                                // then marks the add for removal.
                                valuesToDelete1.Add(deletedItem);

                                moved = true;
                                break;
                            }
                        }
                    }

                    foreach (var val in valuesToDelete1)
                    {
                        _deletedItems.Remove(val);
                    }

                    if (moved)
                    {
                        moved = false;
                        valuesToDelete.Add(addedItem);
                    }
                }
            }

            foreach (var val in valuesToDelete)
            {
                _addedItems.Remove(val);
            }
        }

        /// <summary>
        /// Case-insensitive comparison used to sort pending paths by name.
        /// </summary>
        private int FolderNameCompareLesser(string elem1, string elem2)
        {
            return String.Compare(elem1, elem2, true);
        }

        /// <summary>
        /// Prunes duplicates from the pending lists with comparers given the cutoff now minus
        /// FileChangeDelay.
        /// </summary>
        private void RemoveChildren(ulong now)
        {
            // _addedItems is locked while IntersectWith keeps only the items that Distinct with
            // AddedItemComparer lets through.
            lock(_addedItems) {
                if (_addedItems.Count > 0)
                {
                    _addedItems.IntersectWith(_addedItems.Distinct(new AddedItemComparer(now - FileChangeDelay)).ToList());
                }
            }

            // sort the lists so we remove child renames, then batch any remaining
            if (_renamedItems.Count > 0)
            {
                // Distinct keeps the first item of each group the comparer treats as equal, so the
                // sort decides which survives; a folder path sorts before the longer paths inside
                // it.
                _renamedItems.Sort((elem1, elem2) => FolderNameCompareLesser(elem1.Name, elem2.Name));
                List<RenamedItem> keptRenames = _renamedItems.Distinct(new RenamedItemComparer(now - FileChangeDelay)).ToList();
                _renamedItems.RemoveAll(item => !keptRenames.Contains(item));
            }

            if (_deletedItems.Count > 0)
            {
                _deletedItems.Sort((elem1, elem2) => FolderNameCompareLesser(elem1.Name, elem2.Name));
                List<DeletedItem> keptDeletes = _deletedItems.Distinct(new DeletedItemComparer(now - FileChangeDelay)).ToList();
                _deletedItems.RemoveAll(item => !keptDeletes.Contains(item));
            }
        }

        /// <summary>
        /// Callback from the watcher thread. Builds a ModifiedItem from a change or rename event,
        /// cutting _folder's length off each full path, queues it, and processes the queue at once.
        /// </summary>
        private void ProcessChange(FileSystemEventArgs changeEvent, ulong actionTime, RenamedEventArgs renameEvent = null)
        {
            var item = new ModifiedItem();
            item.UniqueId = 0;
            item.ActionTime = actionTime;
            if (changeEvent != null)
            {
                item.Action = Convert(changeEvent.ChangeType);
                item.Name = changeEvent.FullPath.Remove(0, _folder.Length);
            }
            else if (renameEvent != null)
            {
                // A rename that keeps the leaf name but changes the path, such as a\f.txt to
                // b\f.txt, is split into a remove of the old path and an add of the new one with
                // the same time; a\f.txt to a\g.txt stays one item with NewName.
                var oldName = renameEvent.OldFullPath.Remove(0, _folder.Length);
                var newName = renameEvent.FullPath.Remove(0, _folder.Length);

                // move event - treat as one delete and one add
                if (Path.GetFileName(newName) == Path.GetFileName(oldName) &&
                    newName != oldName &&
                    Path.GetExtension(oldName) != ".syn")
                {
                    item.Action = FileNotifyAction.FILE_ACTION_REMOVED;
                    item.Name = oldName;
                    _newModifiedItems.Enqueue(item);

                    item = new ModifiedItem();
                    item.UniqueId = 0;
                    item.ActionTime = actionTime;
                    item.Action = FileNotifyAction.FILE_ACTION_ADDED;
                    item.Name = newName;
                }
                else
                {
                    item.Action = Convert(renameEvent.ChangeType);
                    item.Name = oldName;
                    item.NewName = newName;
                }

            }

            // we can always safely ignore .syn items
            if (Path.GetExtension(item.Name) == ".syn")
            {
                // For a rename kept as one item, the test above looks at the old path held in
                // Name.
                return;
            }

            _newModifiedItems.Enqueue(item);

            ProcessNewModifiedItems();
        }

        /// <summary>
        /// Maps watcher change kinds to the actions ProcessNewModifiedItems handles; anything else
        /// becomes FILE_ACTION_INVALID, which matches no case there and only reaches the GUI.
        /// </summary>
        private FileNotifyAction Convert(WatcherChangeTypes change)
        {
            switch (change)
            {
                case WatcherChangeTypes.Changed:
                    return FileNotifyAction.FILE_ACTION_MODIFIED;
                case WatcherChangeTypes.Created:
                    return FileNotifyAction.FILE_ACTION_ADDED;
                case WatcherChangeTypes.Deleted:
                    return FileNotifyAction.FILE_ACTION_REMOVED;
                case WatcherChangeTypes.Renamed:
                    return FileNotifyAction.FILE_ACTION_RENAMED_OLD_NAME;
                default:
                    return FileNotifyAction.FILE_ACTION_INVALID;
            }
        }
    }
}
