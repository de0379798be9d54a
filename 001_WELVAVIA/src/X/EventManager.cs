/*
 * Coordinates the sync engine's two worker threads and handles its startup, shutdown and server
 * settings. Init opens and locks the account database, upgrades its schema and loads settings.
 * Start then launches a completion thread that runs InitSyncing, and a second thread that waits on
 * up to 64 event handles; Start returns once both are running. The completion thread drains a
 * queue of connection callbacks and reflected method calls, so public methods called from other
 * threads re-post themselves there through CallInThread or AsyncCallInThread. The event list and
 * its handle array stay index-aligned through PushBack, PushFront and Remove, and Stop ends both
 * loops.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using SyncuraCore;
using System.Collections.Generic;
using System.Reflection;

namespace WELVAVIA.X
{
	public class EventManager
	{
        //Constructor
        public EventManager(IpcGuiWorkerComm guiWorkerComm)
        {
            _settings = new Settings();
            WaitObjectCount = 0;
            // This unnamed event is replaced by a named one in CreateIPCServerConnectedEvent
            // during InitSyncing, so SetShellConnected calls made before then act on an object
            // that is later discarded.
            _ipcServerConnected = new ManualResetEvent(false);
            GuiWorkerComm = guiWorkerComm;
            _lastError = P2PError.Success;
            _init = false;
            _isSuspended = false;
            // The static field points at the most recently constructed instance; a second
            // EventManager overwrites it.
            StuntEventManager = this;
            SendSpeed = new TransferStats(0);
            ReceiveSpeed = new TransferStats(0);
            _events = new List<Event>();
            TimerCallback = new TimerCallback(this);
            IgnoredObjects = new IgnoreManager();
            _folderChanges = new List<FolderChange>();
            ChecksumThread = new ChecksumThread();
            // This runs before Init has loaded settings, so the ServerConnection exists before any
            // server address is known; later CreateServerConnection calls do nothing while Server
            // is non-null.
            CreateServerConnection();
        }

        //Destructor
        ~EventManager()
        {

        }

        //Public methods
        public bool PushBack(Event pEvent)
        {
            // A complete event is still queued; it is only logged, and the next HandleEvent sweep
            // through RemoveAllComplete will drop it.
            if (pEvent.IsComplete())
            {
                Logger.Add("Added complete event.", true, false);
            }
            if (pEvent.GetWaitObject() != null)
            {
                // The cap of 64 matches the limit WaitHandle.WaitAny places on one wait array.
                // WaitObjectArray is only allocated in Init, so this method needs Init to have run
                // first.
                if (64 > WaitObjectCount)
                {
                    // Appending to both collections at the same position keeps _events[i] paired
                    // with WaitObjectArray[i], which RunApcLoop relies on when it maps a signalled
                    // index back to its event.
                    _events.Add(pEvent);
                    WaitObjectArray[WaitObjectCount] = pEvent.GetWaitObject();
                    WaitObjectCount++;
                }
                else
                {
                    // The event is dropped here but the method still returns true, so the result
                    // does not tell the caller whether the event was queued.
                    Logger.Add("Critical: more than 64 events", true, false);
                }
            }
            else
            {
                Logger.Add("Tried to add an event with no wait object set.", true, false);
            }
            return true;
        }

        public bool PushFront(Event pEvent)
        {
            if (pEvent.IsComplete())
            {
                Logger.Add("Added complete event.", true, false);
            }
            if (pEvent.GetWaitObject() != null)
            {
                if (64 > WaitObjectCount)
                {
                    // Shifts every handle up one slot, starting from the end so nothing is
                    // overwritten. For example, with a count of 3, [a,b,c] becomes [a,a,b,c], and
                    // slot 0 is then replaced by the new handle.
                    for (int num = WaitObjectCount; num > 0; num--)
                    {
                        WaitObjectArray[num] = WaitObjectArray[num - 1];
                    }
                    // The event is inserted at index 0 of _events, matching its handle, so
                    // _events[i] and WaitObjectArray[i] keep referring to the same event.
                    _events.Insert(0, pEvent);
                    WaitObjectArray[0] = pEvent.GetWaitObject();
                    WaitObjectCount++;
                }
                else
                {
                    Logger.Add("Critical: more than 64 events, push front", true, false);
                }
            }
            else
            {
                Logger.Add("Tried to add an event with no wait object set.", true, false);
            }
            return true;
        }

        /// <summary>
        /// index must be below WaitObjectCount; the event at that index and its handle are removed
        /// together so the two collections stay aligned.
        /// </summary>
        public bool Remove(int index)
        {
            Event item = _events[index];
            _events.Remove(item);
            // Shifts later handles down over the removed slot.
            for (int i = index; i < WaitObjectCount - 1; i++)
            {
                WaitObjectArray[i] = WaitObjectArray[i + 1];
            }
            WaitObjectCount--;
            // Clearing the freed last slot leaves no stale handle beyond the count, which matters
            // because loops copy only the first WaitObjectCount entries.
            WaitObjectArray[WaitObjectCount] = null;
            return true;
        }
        public bool Remove(Event evnt)
        {
            // The cast to object forces a reference comparison, so only this exact instance
            // matches even if Event overloads equality. The first match is removed and the result
            // is false when none is found.
            int num = _events.FindIndex((Event e) => (object) e == evnt);
            if (0 <= num)
            {
                Remove(num);
                return true;
            }
            return false;
        }
        public bool IsInitialized()
        {
            return _init;
        }
        /// <summary>
        /// Exceptions from the event are logged and swallowed, so the waiting loop keeps running
        /// after a failing handler.
        /// </summary>
        public bool HandleEvent(Event pEvent, bool removeIfComplete = true)
        {
            try
            {
                pEvent.HandleEvent();
            }
            catch (CError ex)
            {
                Logger.Add(ex.GetMessage(), true, false);
                Logger.Add(ex.GetWhere(), true, false);
                // A CError carrying a Win32 code is escalated to LogFatalError only when no GUI
                // subscriber window is registered; with a GUI attached it is just logged.
                if (ex.GetWin32ExceptionCode() != 0 && GuiWorkerComm.SubscriberWindow == IntPtr.Zero)
                {
                    ex.LogFatalError();
                }
            }
            catch (Exception ex2)
            {
                Logger.Add(ex2.Message, true, false);
            }
            // With removeIfComplete false, no events are removed at all, not even unrelated
            // complete ones.
            if (removeIfComplete)
            {
                if (pEvent.IsComplete())
                {
                    Remove(pEvent);
                }
                // This sweep also removes any other event that became complete as a side effect of
                // handling this one.
                RemoveAllComplete();
            }
            return true;
        }

        /// <summary>
        /// Inserts the pattern only when no Ignore row already holds it, so calling this on every
        /// start leaves one row per pattern.
        /// </summary>
        private void AddIgnorePattern(string pattern)
        {
            // The pattern passes through Utilities.SqlFix before being placed inside the quoted
            // SQL literal, both here and in the insert below.
            string sql = "Select Count(*) From Ignore Where FilenamePattern = '" + Utilities.SqlFix(pattern) + "'";
            Query query = new Query();
            if (query.ExecuteScalar<int>(sql) == 0)
            {
                sql = "Insert Into Ignore (FilenamePattern) Values ('" + Utilities.SqlFix(pattern) + "')";
                query.Execute(sql);
            }
        }

        public void InitSyncing()
        {
            // Recording the current thread here makes this thread the target of every later
            // cross-thread call; before this point _threadId is 0 and PerformIocpCrossThreadCall
            // returns false everywhere.
            _threadId = Thread.CurrentThread.ManagedThreadId;
            CreateNamedMutex();
            InitDatabase();
            Logger.DebugOutput("SyncP2P version: " + Utilities.GetSyncP2PVersion());
            if (Utilities.IsUserAnAdmin())
            {
                Logger.DebugOutput("Current user is an administrator");
            }
            else
            {
                Logger.DebugOutput("Current user is not an administrator");
            }
            // The backup-name row is deleted before the fixed patterns are added, so only that
            // computed pattern is affected.
            DeleteBackupNameIgnoreRecord();
            AddIgnorePattern("*\\Thumbs.db");
            AddIgnorePattern("*\\Desktop.ini");
            AddIgnorePattern("*\\Picasa.ini");
            // Three patterns use a backslash separator and this one uses a forward slash, so
            // matching depends on the separator style in the stored paths.
            AddIgnorePattern("*/.DS_Store");
            // Table clean-up runs before DoPendingOperations, so pending operations see file rows
            // that already have orphans removed and statuses reset.
            CleanFileTable();
            DoPendingOperations();
            CreateDiscoverPeers();
            CreateFolderChangeNotifications();
            CreateIPCServerConnectedEvent();
            IgnoredObjects.LoadIgnoredObjects();
            IgnoredObjects.LoadNotSharedObjects();
            Team.UpdateGuiForAllTeams(this);
            WorkspaceManager.RefreshGuiAllPeers();
            ProblemFile.RefreshGuiAllProblemFiles(this, _fileManager);
            RefreshGui(0);
            Team.UpdateRegistry();
            if (_settings.GetOptionULong("UpdateShellXmlFiles") == 1)
            {
                ShellSettings.UpdateDatabaseLocation(Database.DataFile);
            }
            // The stop event is queued last, after all startup work, and its handle is kept in
            // _stopEvent so RunApcLoop can recognise it and Stop can signal it.
            StopEvent stopEvent = new StopEvent(this);
            stopEvent.Start();
            _stopEvent = stopEvent.GetWaitObject();
            PushBack(stopEvent);
            // _init only turns true after the stop event is queued, so IsInitialized stays false
            // for the whole startup sequence, including when a step throws.
            _init = true;
            // Firing both log callbacks with the current file records it through OnLogStore, but
            // only when Init subscribed the handlers.
            Logger.OnLogStoreCallback(Logger.CurrentFilename);
            Logger.OnNewLogCallback(Logger.CurrentFilename);
            ConnectionManager.Instance.StartListening();
        }

        /// <summary>
        /// Must run before Start: it allocates the handle array, sets the database path and stores
        /// the managers that InitSyncing uses. It returns false with the last error set when the
        /// instance lock, the database file or the settings fail.
        /// </summary>
        public bool Init(string accountFolder, string logFileLocation, WorkspaceManager workspaceManager, FileManager fileManager)
        {
            AccountFolder = Utilities.RemoveLastSlash(accountFolder);
            Logger.Folder = Path.GetDirectoryName(logFileLocation);
            Logger.BaseName = "p2p";
            string text = Path.Combine(accountFolder, "data.db");
            try
            {
                // The lock on the database path is kept in _instanceLock until CleanUp disposes
                // it; any failure to acquire it is reported as another instance already running.
                _instanceLock = NuGet.Common.ConcurrencyUtilities.AcquireFileLock(text);
            }
            catch (Exception)
            {
                SetLastError(P2PError.InstanceAlreadyRunning, "Only one instance of SyncP2P per local database connection is allowed.");
                Logger.Add(GetLastErrorDescription(), true, false);
                return false;
            }
            if (!File.Exists(text))
            {
                SetLastError(P2PError.InvalidParameterError, "Missing " + text);
                Logger.Add(GetLastErrorDescription(), true, false);
                return false;
            }
            Database.DataFile = text;
            Query query = new Query();
            // A null list from this probe query is treated as a missing File table, and Init stops
            // before the schema is touched.
            if (query.GetListID("select UniqueId as Value from File limit 1") == null)
            {
                Logger.Add("data.db has no File table", true, false);
                return false;
            }
            UpdateDatabaseSchema(text);
            Logger.LogLevel = LogLevel.DebugLogging;
            // 5242880 bytes is 5 × 1024 × 1024, a 5 MiB limit per log file.
            Logger.MaxLogFileSize = 5242880L;
            string lastCustomErrorMessage = "";
            P2PError pError = _settings.Load(AccountFolder, ref lastCustomErrorMessage);
            if (pError != 0)
            {
                SetLastError(pError, lastCustomErrorMessage);
                Logger.Add(GetLastErrorDescription(), true, false);
                return false;
            }
            // The handle array is sized to the same 64-slot cap that PushBack and PushFront check.
            WaitObjectArray = new EventWaitHandle[64];
            // Resetting to 0 keeps every call on the caller's thread until InitSyncing records the
            // completion thread.
            _threadId = 0;
            CreateServerAddress();
            // Log upload callbacks are hooked when the option is on or the account email contains
            // the fixed domain string, unless DontSendLogs is set.
            if (_settings.GetOptionInt("SendLogEnabled") == 1 || _settings.Email.Contains("@welvavia"))
            {
                if (_settings.GetOptionInt("DontSendLogs") == 0)
                {
                    Logger.NewLogCallback += OnNewLog;
                    Logger.LogStoreCallback += OnLogStore;
                }
            }
            Server.DoProxyConnect = _settings.GetOptionInt("ProxyServerForced") == 1;
            bool autoUpdateOverlay = _settings.GetOptionInt("UpdateShellXmlFiles") == 1;
            WorkspaceManager = workspaceManager;
            // Init passes the overlay flag and file manager to WorkspaceManager before storing
            // _fileManager, which later methods such as DoPendingOperations and
            // GetNumberProxySendConnections use.
            WorkspaceManager.Init(autoUpdateOverlay, fileManager);
            _fileManager = fileManager;
            return true;
        }
        /// <summary>
        /// Applies upgrades keyed by the highest stored version. For example, a database at version
        /// 60000000 runs all three blocks, one at 62000000 runs only the option update and the
        /// insert, and once 65003881 is inserted, later runs do nothing.
        /// </summary>
        private void UpdateDatabaseSchema(string dbLocation)
        {
            Query query = new Query();
            int num = query.ExecuteScalar<int>("Select Max(Version) From Version");
            if (num < 60000001)
            {
                // Dropping and recreating the table discards any queued offline operations held in
                // it.
                query.Execute("DROP TABLE IF EXISTS FileOperationOffline");
                query.Execute("CREATE TABLE FileOperationOffline(UniqueId INTEGER PRIMARY KEY NOT NULL, Action INT NOT NULL, \r\n                                Name NVARCHAR(256) NOT NULL, NewName NVARCHAR(256), FileUniqueId INT, TeamUniqueId INT, ActionTime INT);");
            }
            if (num < 65003881)
            {
                query.Execute("Update Options Set Value = '203.0.113.10' Where Name = 'StuntServerAddress'");
                query.Execute("Update Options Set Value = '203.0.113.11' Where Name = 'Stunt1Address'");
                query.Execute("Update Options Set Value = '203.0.113.10' Where Name = 'Stunt2Address'");
            }
            if (num < 65003881)
            {
                // The version row is written after the upgrades, so a failure in an earlier
                // statement leaves the old version and the upgrade is retried on the next start.
                query.Execute("Insert Into Version (Version, InsertDate) Values (65003881, datetime('now'))");
            }
        }
        /// <summary>
        /// Releases listening, peer discovery, the instance lock and the database in that order;
        /// any exception is swallowed, and every step after the failing one is skipped.
        /// </summary>
        public void CleanUp()
        {
            try
            {
                ConnectionManager.Instance.StopListening();
                for (int i = 0; i < DiscoverPeer.NumberDiscoverPeers; i++)
                {
                    DiscoverPeer.DiscoverPeers[i] = null;
                }
                // Disposing the lock stream is what allows another process to pass the instance
                // check in Init.
                _instanceLock?.Dispose();
                Database.Cleanup();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lets each queued event clean up, then drains the queue. It runs up to 50 rounds, each
        /// waiting 750 ms for any handle, so in the worst case it waits about 37.5 seconds plus
        /// handling time.
        /// </summary>
        public void CleanUpEvents()
        {
            try
            {
                for (int i = 0; i < WaitObjectCount; i++)
                {
                    if (_events[i] != null)
                    {
                        _events[i].CleanUp();
                    }
                }
                RemoveAllComplete();
                int num = 50;
                for (int j = 0; j < num; j++)
                {
                    if (WaitObjectCount == 0)
                    {
                        break;
                    }
                    // WaitAny is given a copy sized to the live count, because the full 64-slot
                    // array contains null entries past the count.
                    EventWaitHandle[] array = new EventWaitHandle[WaitObjectCount];
                    Array.Copy(WaitObjectArray, array, WaitObjectCount);
                    int num2 = WaitHandle.WaitAny(array, 750);
                    RemoveAllComplete();
                    // 258 is the value of WaitHandle.WaitTimeout, so the drain stops once a whole
                    // 750 ms passes with no handle signalled.
                    if (WaitObjectCount == 0 || num2 == 258)
                    {
                        break;
                    }
                    for (int k = 0; k < WaitObjectCount; k++)
                    {
                        // WaitOne(0) polls without blocking, and every currently signalled event
                        // is handled in one round rather than only the one WaitAny returned.
                        if (WaitObjectArray[k].WaitOne(0))
                        {
                            HandleEvent(_events[k]);
                        }
                    }
                }
            }
            catch
            {

            }
        }
        public FolderChange GetFolderChange(ulong teamUniqueId)
        {
            // Returns the first watcher for the team, or null; AddFolderChange relies on this to
            // keep at most one watcher per team.
            return _folderChanges.Find((FolderChange x) => x.TeamUniqueId() == teamUniqueId);
        }

        /// <summary>
        /// The event is manual-reset, so it stays signalled for every waiter until the shell
        /// reports a disconnect.
        /// </summary>
        public void SetShellConnected(bool connected)
        {
            if (connected)
            {
                _ipcServerConnected.Set();
            }
            else
            {
                _ipcServerConnected.Reset();
            }
        }

        public bool IsConnected()
        {
            if (Server != null && Server.IsConnected())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A watcher is created only when the team exists, has WatchFolder enabled and has no
        /// watcher yet; repeated calls for the same team therefore do nothing.
        /// </summary>
        public void AddFolderChange(ulong teamUniqueId, string sharePath)
        {
            Team teamCopy = WorkspaceManager.GetTeamCopy(teamUniqueId);
            if (teamCopy != null && teamCopy.WatchFolder && GetFolderChange(teamUniqueId) == null)
            {
                FolderChange folderChange = new FolderChange(this, teamCopy.GetFileManager());
                folderChange.SetFolder(sharePath);
                folderChange.SetTeamUniqueId(teamUniqueId);
                folderChange.Start();
                _folderChanges.Add(folderChange);
            }
        }
        /// <summary>
        /// The watcher is stopped, given a short delay, then disposed and removed; the result is
        /// false when the team had no watcher.
        /// </summary>
        public bool RemoveFolderChange(ulong teamUniqueId)
        {
            FolderChange folderChange = _folderChanges.Find((FolderChange x) => x.TeamUniqueId() == teamUniqueId);
            if (folderChange != null)
            {
                folderChange.Stop();
                Utilities.Delay(50);
                folderChange.Dispose();
                _folderChanges.Remove(folderChange);
                return true;
            }
            return false;
        }
        /// <summary>
        /// A new connection is built only when none exists. The bandwidth manager is passed when
        /// ConnectionManager.Instance exists and null otherwise, as it is during construction if no
        /// instance has been created.
        /// </summary>
        public bool CreateServerConnection()
        {
            if (!IsConnected() && Server == null)
            {
                Server = new ServerConnection(this, (ConnectionManager.Instance != null) ? ConnectionManager.Instance.BandwidthManager : null);
                return true;
            }
            return false;
        }
        public bool CreateProxyServerAddress()
        {
            return _settings.CreateProxyServerAddress();
        }

        /// <summary>
        /// Prefers the address of the active server record and falls back to the Server and
        /// ServerPort options. The ref arguments are written only when an address is found;
        /// otherwise they are left untouched and false is returned.
        /// </summary>
        public bool GetServerAddressAndPort(ref string server, ref ushort port)
        {
            ulong activeServer = 0uL;
            string text = "";
            ushort port2 = 0;
            activeServer = Server.GetActiveServer();
            if (activeServer != 0)
            {
                ServerDataEntity serverDataEntity = new ServerDataEntity();
                if (!serverDataEntity.Retrieve(activeServer))
                {
                    Logger.DebugOutput("Error: Server with id " + activeServer + " not found.");
                }
                else
                {
                    text = serverDataEntity.Address;
                    // ushort.Parse throws on a stored port that is not a number from 0 to 65535.
                    port2 = ushort.Parse(serverDataEntity.Port);
                }
            }
            if (text == "")
            {
                text = _settings.GetOption("Server");
                // The option value is cast to ushort, so only its low 16 bits are kept.
                port2 = (ushort)_settings.GetOptionInt("ServerPort");
            }
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            server = text;
            port = port2;
            return true;
        }
        /// <summary>
        /// Rotates the active server. With no active server it picks the primary, else the lowest
        /// secondary id. From the primary it moves to the lowest secondary, and from a secondary it
        /// moves to a secondary with a larger id, wrapping back to the primary. For example, with
        /// primary 1 and secondaries 4 and 7: 0→1, 1→4, then 7→1.
        /// </summary>
        public bool ChangeToOtherServer()
        {
            Logger.DebugOutput("ChangeToOtherServer() called");
            ulong activeServer = 0uL;
            ulong num = 0uL;
            ulong num2 = 0uL;
            if (Server == null)
            {
                return false;
            }
            activeServer = Server.GetActiveServer();
            ServerDataEntity serverDataEntity = new ServerDataEntity();
            if (serverDataEntity.RetrieveWhere("Where PrimaryServer=1"))
            {
                num = serverDataEntity.UniqueId;
            }
            EntityVector<ServerDataEntity> entityVector = new EntityVector<ServerDataEntity>();
            entityVector.RetrieveRecordsWhere("Where PrimaryServer=0");
            // Finds the smallest secondary id; num2 stays 0 when there are no secondaries, which
            // every later check treats as absent.
            foreach (ServerDataEntity item in entityVector)
            {
                if (num2 == 0 || item.UniqueId < num2)
                {
                    num2 = item.UniqueId;
                }
            }
            if (activeServer == 0)
            {
                if (num != 0)
                {
                    Server.SetActiveServer(num);
                    Logger.DebugOutput("Change to primary Server with id " + num);
                    return true;
                }
                if (num2 != 0)
                {
                    Server.SetActiveServer(num2);
                    Logger.DebugOutput("Change to secondary Server with id " + num2);
                    return true;
                }
                Logger.DebugOutput("No Server data found.");
                return false;
            }
            if (activeServer == num)
            {
                if (num2 == 0)
                {
                    Logger.DebugOutput("No secondary server found.");
                    return false;
                }
                Server.SetActiveServer(num2);
                Logger.DebugOutput("Change to secondary Server with id " + num2);
                return true;
            }
            serverDataEntity = new ServerDataEntity();
            // The query only requires a larger id, so which larger secondary is chosen depends on
            // the record the lookup returns first.
            if (serverDataEntity.RetrieveWhere("Where UniqueId > " + activeServer + " and PrimaryServer=0"))
            {
                Server.SetActiveServer(serverDataEntity.UniqueId);
                Logger.DebugOutput("Change to secondary Server with id " + serverDataEntity.UniqueId);
                return true;
            }
            if (num != 0)
            {
                Server.SetActiveServer(num);
                Logger.DebugOutput("Change to primary Server with id " + num);
                return true;
            }
            if (num2 != 0)
            {
                Server.SetActiveServer(num2);
                Logger.DebugOutput("Change to secondary Server with id " + num2);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Runs on the completion thread until a Shutdown packet arrives, dispatching each packet
        /// by type to its Connection or, for CrossThreadCall, invoking the reflected method.
        /// CleanUp runs after the loop ends.
        /// </summary>
        public void RunIocpLoop()
        {
            bool flag = false;
            while (!flag)
            {
                // Packets are processed one at a time in queue order, so every reflected call and
                // connection callback runs on this single thread.
                CompletionPacket completionPacket = _completionQueue.Take();
                try
                {
                    switch (completionPacket.Operation)
                    {
                        case CompletionPacketType.Read:
                            if (completionPacket.Object != null)
                            {
                                ((Connection)completionPacket.Object).OnReadComplete(completionPacket.Data);
                            }
                            break;
                        case CompletionPacketType.ReadTimeout:
                            if (completionPacket.Object != null)
                            {
                                ((Connection)completionPacket.Object).OnReadTimeout();
                            }
                            break;
                        case CompletionPacketType.Write:
                            if (completionPacket.Object != null)
                            {
                                ((Connection)completionPacket.Object).OnWriteComplete(completionPacket.Data);
                            }
                            break;
                        case CompletionPacketType.WriteTimeout:
                            if (completionPacket.Object != null)
                            {
                                ((Connection)completionPacket.Object).OnWriteTimeout();
                            }
                            break;
                        case CompletionPacketType.Connect:
                            if (completionPacket.Object != null)
                            {
                                ((Connection)completionPacket.Object).HandleCompletion();
                            }
                            break;
                        case CompletionPacketType.ConnectTimeout:
                            if (completionPacket.Object != null)
                            {
                                ((Connection)completionPacket.Object).OnConnectTimeout();
                            }
                            break;
                        case CompletionPacketType.Disconnect:
                            if (completionPacket.Object != null)
                            {
                                ((Connection)completionPacket.Object).Disconnect((SocketShutdown)completionPacket.Data);
                            }
                            break;
                        case CompletionPacketType.CrossThreadCall:
                            if (completionPacket.MethodBase != null)
                            {
                                // CompleteEvent is set even when the invoked method throws, so a
                                // caller blocked in the untimed CallInThread is released.
                                try
                                {
                                    // The reflected method runs here on the completion thread,
                                    // where PerformIocpCrossThreadCall returns false, so the
                                    // method executes its body instead of re-posting itself.
                                    completionPacket.RetValue = completionPacket.MethodBase.Invoke(completionPacket.Object, completionPacket.Parameters);
                                }
                                finally
                                {
                                    if (completionPacket.CompleteEvent != null)
                                    {
                                        ((EventWaitHandle)completionPacket.CompleteEvent).Set();
                                    }
                                }
                            }
                            break;
                        case CompletionPacketType.Shutdown:
                            // The loop ends only after the current iteration, so packets already
                            // queued behind Shutdown are never processed.
                            flag = true;
                            break;
                        default:
                            Logger.Add("Invalid completion operation posted: " + completionPacket.Operation, true, false);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // An exception from one packet is logged and the loop keeps running.
                    // Exceptions from reflected calls arrive wrapped by MethodBase.Invoke, which
                    // is why the inner stack trace is logged too.
                    Logger.Add("Processing completion packet: " + ex.Message, true, false);
                    Logger.Add("----- STACK TRACE ----", false, false);
                    Logger.Add(ex.StackTrace, true, false);
                    if (ex.InnerException != null)
                    {
                        Logger.Add("----- STACK TRACE (INNER) ----", false, false);
                        Logger.Add(ex.InnerException.StackTrace, true, false);
                    }
                    if (completionPacket.Operation != CompletionPacketType.CrossThreadCall)
                    {
                        // Only CrossThreadCall failures get the extra call details below; other
                        // packet types stop after the stack traces.
                        continue;
                    }
                    Logger.Add("CrossThreadCall: ", false, false);
                    Logger.Add("  MethodBase = " + completionPacket.MethodBase, false, false);
                    Logger.Add("  Object = " + (completionPacket.Object?.ToString()), false, false);
                    Logger.Add("  Parameters = " + completionPacket.Parameters, false, false);
                }
            }
            CleanUp();
        }
        /// <summary>
        /// Runs on the second thread, blocking until any queued event handle is signalled and
        /// handling the matching event. It leaves only when the stop event's slot is the one
        /// WaitAny returns, then drains the remaining events.
        /// </summary>
        public void RunApcLoop()
        {
            bool flag = true;
            while (flag)
            {
                try
                {
                    // The copy is rebuilt every pass because handling an event can add or remove
                    // entries and change the count.
                    EventWaitHandle[] array = new EventWaitHandle[WaitObjectCount];
                    Array.Copy(WaitObjectArray, array, WaitObjectCount);
                    // WaitAny returns the lowest signalled index, so a lower-indexed event that is
                    // already signalled is handled before the stop event is noticed.
                    int num = WaitHandle.WaitAny(array);
                    if (WaitObjectArray[num] == _stopEvent)
                    {
                        break;
                    }
                    HandleEvent(_events[num]);
                }
                catch (CError ex)
                {
                    // The location is appended before logging so the logged message shows this
                    // loop; like HandleEvent, a CError carrying a Win32 code is passed to
                    // LogFatalError.
                    ex.AppendToWhere("EventManager.RunApcLoop()");
                    if (ex.GetWin32ExceptionCode() != 0)
                    {
                        ex.LogFatalError();
                    }
                    Logger.Add(ex.GetMessage() + "\r\n" + ex.GetWhere(), true, false);
                }
                catch (Exception value)
                {
                    Logger.Add("Unknown error in EventManager.Run: " + value.Message, true, false);
                }
            }
            CleanUpEvents();
        }
        /// <summary>
        /// Blocks until the completion thread runs the packet. It must not be called from the
        /// completion thread itself, because that thread would wait on work only it can process.
        /// </summary>
        public object CallInThread(CompletionPacket cp)
        {
            ManualResetEvent completeEvent = new ManualResetEvent(initialState: false);
            cp.CompleteEvent = completeEvent;
            _completionQueue.Add(cp);
            ((EventWaitHandle)cp.CompleteEvent).WaitOne();
            return cp.RetValue;
        }
        /// <summary>
        /// On timeout it returns null with timedOut set, but the packet stays queued and will still
        /// run later, so its side effects can happen after the caller has given up.
        /// </summary>
        public object CallInThread(CompletionPacket cp, int timeout, out bool timedOut)
        {
            ManualResetEvent completeEvent = new ManualResetEvent(initialState: false);
            cp.CompleteEvent = completeEvent;
            _completionQueue.Add(cp);
            timedOut = false;
            if (((EventWaitHandle)cp.CompleteEvent).WaitOne(timeout))
            {
                return cp.RetValue;
            }
            timedOut = true;
            return null;
        }
        /// <summary>
        /// The packet is queued with no completion event, so the caller neither waits nor receives
        /// a return value.
        /// </summary>
        public void AsyncCallInThread(CompletionPacket cp)
        {
            _completionQueue.Add(cp);
        }
        /// <summary>
        /// Refuses to start while any team's share folder is missing and reports that path.
        /// Otherwise it returns only after InitSyncing has finished on the new thread and the event
        /// thread has begun.
        /// </summary>
        public bool Start()
        {
            Query query = new Query();
            List<ItemString> list = query.GetList<ItemString>("Select SharePath as Value From Team");
            foreach (ItemString item in list)
            {
                if (!Directory.Exists(item.Value))
                {
                    SetLastError(P2PError.MissingSharedFolder, item.Value);
                    return false;
                }
            }
            _startedEvent = new ManualResetEvent(initialState: false);
            _stoppedEvent = new ManualResetEvent(initialState: false);
            _iocpThread = new Thread(StartIocp);
            _iocpThread.Start();
            // Both this wait and the one in StartIocp are released by the single Set in StartApc,
            // which works because _startedEvent is manual-reset.
            _startedEvent.WaitOne();
            return true;
        }
        /// <summary>
        /// The order matters: InitSyncing runs first and records this thread's id, then the event
        /// thread starts, and only after it signals does the completion loop begin. _stoppedEvent
        /// is set once that loop ends.
        /// </summary>
        public void StartIocp()
        {
            InitSyncing();
            _apcThread = new Thread(StartApc);
            _apcThread.Start();
            _startedEvent.WaitOne();
            RunIocpLoop();
            _stoppedEvent.Set();
        }
        public void StartApc()
        {
            _startedEvent.Set();
            RunApcLoop();
        }
        /// <summary>
        /// Shutdown is posted for the completion loop and the stop event ends the event loop. The
        /// wait only covers the completion thread and is bounded by MaxMethodWait, so Stop can
        /// return while the threads are still finishing.
        /// </summary>
        public bool Stop()
        {
            CompletionPacket cp = new CompletionPacket(CompletionPacketType.Shutdown, null, 0);
            AsyncCallInThread(cp);
            // _stopEvent is set in InitSyncing, so Stop relies on Start having completed first.
            _stopEvent.Set();
            _stoppedEvent.WaitOne(_settings.MaxMethodWait);
            return true;
        }
        /// <summary>
        /// Returns false with an error code when no connection object exists or a connection is
        /// already up or in progress. Otherwise it ensures each team folder exists and starts the
        /// server connection.
        /// </summary>
        public bool Login()
        {
            if (Server == null)
            {
                return false;
            }
            if (Server.GetConnectionState() == ConnectionState.Connected || Server.GetConnectionState() == ConnectionState.Connecting)
            {
                Logger.DebugOutput("Server connection state is " + Server.StateAsString());
                if (Server.GetConnectionState() == ConnectionState.Connected)
                {
                    SetLastError(P2PError.ServerAlreadyConnected);
                }
                else
                {
                    SetLastError(P2PError.LoginAlreadyInProgress);
                }
                return false;
            }
            WorkspaceManager.GetCopyOfAllTeams(out var teams);
            foreach (KeyValuePair<ulong, Team> item in teams)
            {
                if (!Directory.Exists(item.Value.SharePath))
                {
                    Directory.CreateDirectory(item.Value.SharePath);
                    // A folder that still doesn't exist only records an error; login still
                    // proceeds, and the result is whatever ConnectToServer returns.
                    if (!Directory.Exists(item.Value.SharePath))
                    {
                        SetLastError(P2PError.InvalidParameterError, "The folder " + item.Value.SharePath + " for team " + item.Value.Name + " does not exist.");
                    }
                }
            }
            return Server.ConnectToServer();
        }

        public bool Logoff()
        {
            return Server.ManualDisconnect();
        }
        /// <summary>
        /// Maps the two choice options to numeric settings, rebuilds the server endpoint after
        /// server or port changes, and stores anything else as-is. From another thread the call is
        /// replayed on the completion thread and the caller blocks for its result.
        /// </summary>
        public bool SetOption(string name, string value)
        {
            if (PerformIocpCrossThreadCall())
            {
                // GetCurrentMethod yields this two-string SetOption overload, which the completion
                // loop invokes with the same arguments.
                CompletionPacket cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[2]
                {
                    name,
                    value
                });
                return (bool)CallInThread(cp);
            }
            // The error is reset first so GetLastError reflects only this call; the invalid-value
            // branches set it again before returning false.
            SetLastError(P2PError.Success);
            if (name == "NewFilesFound")
            {
                int num;
                if (value == "ShareNewFiles")
                {
                    num = 1;
                }
                else
                {
                    if (!(value == "IgnoreNewFiles"))
                    {
                        SetLastError(P2PError.InvalidParameterError, "Valid parameters are \"ShareNewFiles\" or \"IgnoreNewFiles\"");
                        return false;
                    }
                    // Only values 1 and 2 can be written here; the 0 value that GetOption reports
                    // as PromptNewFiles cannot be set through this option.
                    num = 2;
                }
                _settings.SetOption("AutoAddFiles", num);
                return true;
            }
            if (name == "MissingFilesNoticed")
            {
                ulong val;
                if (value == "RemoveMissingFiles")
                {
                    val = 1uL;
                }
                else
                {
                    if (!(value == "DownloadMissingFiles"))
                    {
                        SetLastError(P2PError.InvalidParameterError, "Valid parameters are \"RemoveMissingFiles\" or \"DownloadMissingFiles\"");
                        return false;
                    }
                    val = 2uL;
                }
                _settings.SetOption("AutoDeleteFiles", val);
                return true;
            }
            if (name == "Server")
            {
                _settings.SetOption("Server", value);
                // Changing the server rebuilds the endpoint, which may block for a DNS lookup and
                // an internet check of up to 30 seconds.
                CreateServerAddress();
            }
            else
            {
                if (name == "ServerPort")
                {
                    // uint.Parse throws on a non-numeric value; zero is rejected with
                    // InvalidParameterError.
                    uint num2 = uint.Parse(value);
                    if (num2 == 0)
                    {
                        SetLastError(P2PError.InvalidParameterError);
                        return false;
                    }
                    _settings.SetOption("ServerPort", num2);
                    CreateServerAddress();
                    return true;
                }
                if (name == "LogDebugItems")
                {
                    _settings.SetOption("LogDebugItems", value);
                }
                else if (name == "PermanentDelete")
                {
                    _settings.SetOption("PermanentDelete", value);
                }
                else
                {
                    _settings.SetOption(name, value);
                    if (name == "ProxyServerAddress" || name == "ProxyServerPort")
                    {
                        _settings.CreateProxyServerAddress();
                    }
                    if (name == "ProxyServerEnabled")
                    {
                        _settings.ProxyServerEnabled = value == "1";
                    }
                    if (name == "ProxyServerForced")
                    {
                        // This dereferences Server, so the ProxyServerForced option needs the
                        // connection object that the constructor creates.
                        Server.DoProxyConnect = value == "1";
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Translates the numeric choice options back to their names, with 0 meaning prompt; an
        /// unknown stored number sets InvalidParameterError and returns an empty string. Marshalled
        /// to the completion thread like SetOption.
        /// </summary>
        public string GetOption(string name)
        {
            if (PerformIocpCrossThreadCall())
            {
                CompletionPacket cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[1]
                {
                    name
                });
                return (string)CallInThread(cp);
            }
            SetLastError(P2PError.Success);
            if (name == "NewFilesFound")
            {
                ulong num = _settings.GetOptionULong("AutoAddFiles");
                switch (num)
                {
                    case 0uL:
                        return "PromptNewFiles";
                    case 1uL:
                        return "ShareNewFiles";
                    case 2uL:
                        return "IgnoreNewFiles";
                }
                SetLastError(P2PError.InvalidParameterError);
                return "";
            }
            if (name == "MissingFilesNoticed")
            {
                ulong num2 = _settings.GetOptionULong("AutoDeleteFiles");
                switch (num2)
                {
                    case 0uL:
                        return "PromptMissingFiles";
                    case 1uL:
                        return "RemoveMissingFiles";
                    case 2uL:
                        return "DownloadMissingFiles";
                }
                SetLastError(P2PError.InvalidParameterError);
                return "";
            }
            // ServerAddress is an alias read from the Server option; asking for Server directly
            // reaches the same value through the final fallback.
            if (name == "ServerAddress")
            {
                return _settings.GetOption("Server");
            }
            if (name == "ServerPort")
            {
                return _settings.GetOption("ServerPort");
            }
            if (name == "LogDebugItems")
            {
                return _settings.GetOption("LogDebugItems");
            }
            if (name == "PermanentDelete")
            {
                return _settings.GetOption("PermanentDelete");
            }
            return _settings.GetOption(name);
        }

        /// <summary>
        /// Deletes the ignore row built from the user and device names; with user U and device D
        /// the pattern is "* - U (D)'s backup*". Nothing happens when no user name is set.
        /// </summary>
        public void DeleteBackupNameIgnoreRecord()
        {
            if (!string.IsNullOrEmpty(_settings.UserName))
            {
                string pattern = "* - " + _settings.UserName + " (" + _settings.DeviceName + ")'s backup*";
                pattern = Utilities.SqlFix(pattern);
                Query query = new Query();
                query.Execute("Delete From Ignore Where FilenamePattern = '" + pattern + "'");
            }
        }

        /// <summary>
        /// Reads the code without taking _lastErrorLock, unlike the setters and
        /// GetLastErrorDescription.
        /// </summary>
        public P2PError GetLastError()
        {
            return _lastError;
        }
        /// <summary>
        /// The code and message are replaced together under the lock so GetLastErrorDescription
        /// never pairs a new code with an old message. Calling it under the same lock is allowed
        /// because C# locks are re-entrant.
        /// </summary>
        public void SetLastError(P2PError lastError, string customMessage)
        {
            lock (_lastErrorLock)
            {
                _lastError = lastError;
                _lastCustomErrorMessage = customMessage;
                if (lastError != 0)
                {
                    Logger.DebugOutput("SyncP2P Last Error set: " + GetLastErrorDescription());
                }
            }
        }
        /// <summary>
        /// Clears any earlier custom message, so the description then comes only from the error
        /// code.
        /// </summary>
        public void SetLastError(P2PError lastError)
        {
            lock (_lastErrorLock)
            {
                _lastError = lastError;
                _lastCustomErrorMessage = "";
                if (lastError != 0)
                {
                    Logger.DebugOutput("SyncP2P Last Error set: " + GetLastErrorDescription());
                }
            }
        }
        /// <summary>
        /// Joins the standard message for the code and the custom message with one space. If either
        /// part is empty, only the other is returned.
        /// </summary>
        public string GetLastErrorDescription()
        {
            lock (_lastErrorLock)
            {
                if (string.IsNullOrEmpty(_lastCustomErrorMessage))
                {
                    return SyncuraErrors.GetSyncuraMessage(_lastError);
                }
                string text = SyncuraErrors.GetSyncuraMessage(_lastError);
                if (!string.IsNullOrEmpty(text))
                {
                    text += " ";
                }
                return text + _lastCustomErrorMessage;
            }
        }
        /// <summary>
        /// Takes the connected state as a byte where any non-zero value means connected. The GUI is
        /// notified and the local peer's Online flag updated; a connect refreshes every peer, while
        /// a disconnect refreshes only the local peer.
        /// </summary>
        public void RefreshGui(byte connected)
        {
            ConnectedStateEvent connectedStateEvent = new ConnectedStateEvent();
            connectedStateEvent.Event = (connected != 0) ? EventType.Connected : EventType.Disconnected;
            connectedStateEvent.Connected = connected != 0;
            GuiWorkerComm.LockPushNotify(connectedStateEvent);
            WorkspaceManager.GetPeer(out var peer, WorkspaceManager.LocalPeerUniqueId());
            if (peer != null)
            {
                peer.Online = connected;
            }
            if (connected != 0)
            {
                WorkspaceManager.RefreshGuiAllPeers();
            }
            else
            {
                peer?.UpdateGUI(EventType.PeerChanged);
            }
        }

        /// <summary>
        /// Retries a DNS lookup of a fixed public host about once a second until one succeeds or
        /// the timeout in seconds has passed. Ticks divided by 10,000,000 gives whole seconds. A
        /// timeout of 0 makes a single attempt, and a timeout of 30 allows roughly 30 attempts,
        /// fewer if lookups are slow.
        /// </summary>
        public static bool CheckForInternetConnection(int timeout = 10)
        {
            long num = DateTime.Now.Ticks / 10000000;
            long num2;
            do
            {
                try
                {
                    Dns.GetHostEntry("www.google.com");
                    return true;
                }
                catch
                {
                    if (0 == timeout)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
                num2 = DateTime.Now.Ticks / 10000000;
            }
            while (num2 - num < timeout);
            return false;
        }
        public bool CreateServerAddress()
        {
            if (_settings.ProxyServerEnabled)
            {
                CreateProxyServerAddress();
            }
            string server = "";
            ushort port = 0;
            if (!GetServerAddressAndPort(ref server, ref port))
            {
                Logger.DebugOutput("Error: Unknown server address and port.");
                return false;
            }
            IPAddress iPAddress = null;
            if (server == "127.0.0.1" || server == "localhost")
            {
                iPAddress = IPAddress.Loopback;
            }
            else
            {
                try
                {
                    // The connectivity result is only logged, but the check can delay this method
                    // by up to 30 seconds before the lookup.
                    bool flag = CheckForInternetConnection(30);
                    Logger.DebugOutput("Device is connected to the Internet: " + flag);
                    IPAddress[] hostAddresses = Dns.GetHostAddresses(server);
                    IPAddress[] array = Array.FindAll(hostAddresses, (IPAddress a) => a.AddressFamily == AddressFamily.InterNetworkV6);
                    if (array.Length != 0)
                    {
                        iPAddress = array[0];
                    }
                    else
                    {
                        IPAddress[] array2 = Array.FindAll(hostAddresses, (IPAddress a) => a.AddressFamily == AddressFamily.InterNetwork);
                        if (array2.Length == 0)
                        {
                            // Throwing with no IPv4 or IPv6 address found sends this case into the
                            // same fallback as a failed DNS lookup.
                            throw new Exception();
                        }
                        iPAddress = array2[0].MapToIPv6();
                    }
                }
                catch (Exception)
                {
                    iPAddress = IPAddress.Parse("203.0.113.12");
                    Logger.DebugOutput("Unable to resolve hostname " + server + ", using static address 203.0.113.12");
                }
            }
            _settings.ServerAddress = new IPEndPoint(iPAddress, port);
            return true;
        }
        /// <summary>
        /// True only after InitSyncing has recorded the completion thread and the caller is on any
        /// other thread; the methods that check it then re-post themselves through the completion
        /// queue.
        /// </summary>
        public bool PerformIocpCrossThreadCall()
        {
            if (_threadId != 0 && Thread.CurrentThread.ManagedThreadId != _threadId)
            {
                return true;
            }
            return false;
        }
        public void OnNewLog(string logname)
        {
        }
        /// <summary>
        /// Adds the log name to SentLogs with Sent set to 0 unless a row already exists, creating
        /// the table on first use. From another thread it is queued without waiting, and it does
        /// nothing before Init sets the database path.
        /// </summary>
        public void OnLogStore(string logname)
        {
            if (PerformIocpCrossThreadCall())
            {
                CompletionPacket cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[1]
                {
                    logname
                });
                AsyncCallInThread(cp);
                return;
            }
            if (!string.IsNullOrEmpty(Database.DataFile))
            {
                Query query = new Query();
                query.Execute("CREATE TABLE IF NOT EXISTS SentLogs (Name VARCHAR(256) NOT NULL, Sent INT NOT NULL);");
                if (string.IsNullOrEmpty(query.ExecuteScalar<string>("SELECT Sent FROM SentLogs WHERE Name = '" + Utilities.SqlFix(logname) + "'")))
                {
                    query.Execute("INSERT INTO SentLogs (Name, Sent) VALUES ('" + Utilities.SqlFix(logname) + "', 0);");
                }
            }
        }
        /// <summary>
        /// Hands the pending log name to OnNewLog and clears it, so each name is passed once.
        /// </summary>
        public void OnOnline()
        {
            if (!string.IsNullOrEmpty(LastLog))
            {
                OnNewLog(LastLog);
                LastLog = "";
            }
        }
        /// <summary>
        /// Drops an existing server connection; when not connected it does nothing.
        /// </summary>
        public void ResumeStandby()
        {
            if (IsConnected())
            {
                Server.ManualDisconnect();
            }
        }
        /// <summary>
        /// Queued to the completion thread without waiting when called elsewhere, so the new limits
        /// may take effect slightly after this returns.
        /// </summary>
        public void SetBandwidthLimit(long upSpeed, long downSpeed)
        {
            if (PerformIocpCrossThreadCall())
            {
                CompletionPacket cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[2]
                {
                    upSpeed,
                    downSpeed
                });
                AsyncCallInThread(cp);
            }
            else
            {
                ConnectionManager.Instance.BandwidthManager.SetBandwidth(upSpeed, downSpeed);
            }
        }
        public void DisableBandwidthThrottling()
        {
            if (PerformIocpCrossThreadCall())
            {
                // An empty argument array matches this parameterless method when the completion
                // loop invokes it.
                CompletionPacket cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[0]);
                AsyncCallInThread(cp);
            }
            else
            {
                Logger.DebugOutput("Disabled bandwidth throttling");
                ConnectionManager.Instance.BandwidthManager.Disable();
            }
        }
        public ServerConnectionType GetServerConnectionType()
        {
            if (Server == null)
            {
                return ServerConnectionType.ServerConnectionNone;
            }
            return Server.ServerConnectionType;
        }
        /// <summary>
        /// Depends on _fileManager, which is only set once Init succeeds.
        /// </summary>
        public ulong GetNumberProxySendConnections()
        {
            return _fileManager.GetNumberProxySendConnections();
        }
        /// <summary>
        /// Copies the record's address and port into the options only; the resolved endpoint in
        /// _settings.ServerAddress stays as it was until CreateServerAddress runs. Id 0 and unknown
        /// ids return false.
        /// </summary>
        public bool ChangeServerSettings(ulong serverId)
        {
            if (serverId == 0)
            {
                return false;
            }
            ServerDataEntity serverDataEntity = new ServerDataEntity();
            if (!serverDataEntity.Retrieve(serverId))
            {
                Logger.DebugOutput("Error: Server with id " + serverId + " not found.");
                return false;
            }
            _settings.SetOption("Server", serverDataEntity.Address);
            _settings.SetOption("ServerPort", serverDataEntity.Port);
            return true;
        }

        //Public members
        public Settings Settings => _settings;

        public bool IsSuspended => _isSuspended;

        public string AccountFolder;

        public string LastLog;

        public string PublicIp;
        public static EventManager StuntEventManager;
        public ServerConnection Server;
        public IpcGuiWorkerComm GuiWorkerComm;
        /// <summary>
        /// Consumed only by RunIocpLoop; every Add from other threads funnels work onto the single
        /// completion thread.
        /// </summary>
        private CompletionQueue _completionQueue = new CompletionQueue();
        public IgnoreManager IgnoredObjects;
        public WorkspaceManager WorkspaceManager;
        public TimerCallback TimerCallback;
        public TransferStats SendSpeed;
        public TransferStats ReceiveSpeed;
        public ChecksumThread ChecksumThread;

        //Private members
        private Settings _settings;
        private Thread _iocpThread;
        private Thread _apcThread;
        /// <summary>
        /// Manual-reset so the single Set in StartApc releases both Start and StartIocp.
        /// </summary>
        private ManualResetEvent _startedEvent;
        private ManualResetEvent _stoppedEvent;
        /// <summary>
        /// Zero until InitSyncing runs on the completion thread; PerformIocpCrossThreadCall
        /// compares callers against it.
        /// </summary>
        private int _threadId;
        private bool _isSuspended;
        private List<Event> _events;
        /// <summary>
        /// Index-aligned with _events for the first WaitObjectCount entries, with null beyond them;
        /// at most 64 slots are used.
        /// </summary>
        private EventWaitHandle[] WaitObjectArray;
        private int WaitObjectCount;
        private bool _init;
        private P2PError _lastError;
        private string _lastCustomErrorMessage;
        private EventWaitHandle _stopEvent;
        private EventWaitHandle _ipcServerConnected;
        private List<FolderChange> _folderChanges;
        private FileManager _fileManager;
        /// <summary>
        /// Holds the per-database instance lock from Init until CleanUp.
        /// </summary>
        private FileStream _instanceLock;

        //Private methods
        private bool CreateFolderChangeNotifications()
        {
            // Works on a copy of the teams and relies on AddFolderChange to skip teams that have
            // folder watching off or already have a watcher.
            WorkspaceManager.GetCopyOfAllTeams(out var teams);
            foreach (KeyValuePair<ulong, Team> item in teams)
            {
                AddFolderChange(item.Value.UniqueId, item.Value.SharePath);
            }
            return true;
        }
        private void InitDatabase()
        {
            Query query = new Query();
            // Full synchronous mode makes SQLite wait for writes to reach the disk before
            // continuing.
            query.Execute("PRAGMA synchronous = FULL");
            string text = query.ExecuteScalar<string>("PRAGMA integrity_check");
            // SQLite's integrity check returns "ok" for a healthy file. Any other text is only
            // logged, and startup continues.
            if (text.ToUpper() != "OK")
            {
                Logger.Add("Corrupt Db: " + text, true, false);
            }
        }
        private void CreateDiscoverPeers()
        {
            // Creates 10 discoverers, updating the count after each so it never covers an empty
            // slot; it ends at 10.
            for (int i = 0; i < 10; i++)
            {
                DiscoverPeer obj = new DiscoverPeer(this, ConnectionManager.Instance);
                DiscoverPeer.DiscoverPeers[i] = obj;
                DiscoverPeer.NumberDiscoverPeers = i + 1;
            }
        }
        private void CleanFileTable()
        {
            // Removes file rows whose ids are at or above the fixed threshold, then rows of files
            // and folders whose team no longer exists.
            string sql = "Delete From File Where UniqueId >= " + 9223372036000000000L;
            Query query = new Query();
            query.Execute(sql);
            sql = "Delete From File Where TeamUniqueId Not In (Select UniqueId From Team)";
            query.Execute(sql);
            sql = "Delete From Folder Where TeamUniqueId Not In (Select UniqueId From Team)";
            query.Execute(sql);
            // Every status except 2, 3, 7, 8 and 9 is reset to 0, and retry counts are zeroed, so
            // interrupted syncs start fresh on each launch.
            sql = "Update File Set SyncStatus = " + 0 + " Where SyncStatus Not In (" + 2 + ", " + 3 + ", " + 7 + ", " + 8 + ", " + 9 + ")";
            query.Execute(sql);
            sql = "Update File Set SyncAttempts = 0 Where SyncAttempts != 0";
            query.Execute(sql);
        }
        /// <summary>
        /// Replays every stored long operation through the file manager, deleting each record only
        /// after its operation returns; Init must have set _fileManager first.
        /// </summary>
        private void DoPendingOperations()
        {
            EntityVector<LongOperation> entityVector = new EntityVector<LongOperation>();
            entityVector.RetrieveRecordsWhere("");
            foreach (LongOperation item in entityVector)
            {
                Logger.DebugOutput("Do pending operation " + item.LogString());
                item.DoOperation(_fileManager);
                item.Delete();
            }
        }
        private void CreateIPCServerConnectedEvent()
        {
            // A named event lets other processes open the same shell-connected signal, which
            // SetShellConnected sets and resets from here on.
            _ipcServerConnected = new EventWaitHandle(false, EventResetMode.ManualReset, "Global" + Utilities.DirectorySeparator + "syncuraIPCServerConnected");
        }
        private void CreateNamedMutex()
        {
        }
        private void ScanForNewFiles()
        {
            // Asks every active watcher to queue the files already present in its folder.
            foreach (FolderChange folderChange in _folderChanges)
            {
                folderChange.AddAllExisting();
            }
        }

        private void RemoveAllComplete()
        {
            // Walks backwards, so removing at i shifts down only events that were already checked
            // and adjacent complete events are all cleared in one pass.
            for (int i = WaitObjectCount - 1; i >= 0; i--)
            {
                if (_events[i].Complete)
                {
                    Remove(i);
                }
            }
        }
        private static readonly object _lastErrorLock = new object();
    }
}
