/*
 * Runs the core of a peer-to-peer sync engine: it opens the account database, holds settings and
 * the server connection, and drives two worker threads. Start launches a completion thread that
 * runs InitSyncing and then RunIocpLoop, which drains a CompletionQueue of socket completions and
 * marshaled method calls. That thread starts a second thread whose RunApcLoop waits on the wait
 * handles of registered Event objects and dispatches whichever one is signaled. Public methods
 * such as SetOption and GetOption check PerformIocpCrossThreadCall and rerun themselves on the
 * completion thread through CallInThread. Init must run before Start, and Stop ends both loops.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using WELVAVIA.X;

namespace WELVAVIA.X
{
	public class EventManager
	{
        private Settings              _settings;

		public  ServerConnection      Server;
		public  IpcGuiWorkerComm      GuiWorkerComm;

		/// <summary>
		/// Receives packets from CallInThread, AsyncCallInThread and Stop; in this class only
		/// RunIocpLoop takes packets from it.
		/// </summary>
		private CompletionQueue       _completionQueue = new CompletionQueue();

		public  IgnoreManager         IgnoredObjects;
        /// <summary>
        /// Static handle set by the constructor, so it points at the most recently constructed
        /// instance.
        /// </summary>
        public  static EventManager   StuntEventManager;
        public  WorkspaceManager      WorkspaceManager;
		public  TimerCallback         TimerCallback;
	    public	TransferStats         SendSpeed;
	    public	TransferStats         ReceiveSpeed;
        public	string                AccountFolder;
        public  string                LastLog;
        public  string                PublicIp;
		public	ChecksumThread        ChecksumThread;

		private Thread                _iocpThread;
		private Thread                _apcThread;

		/// <summary>
		/// Manual-reset, set by the APC thread once it is running; both Start and StartIocp wait on
		/// it, and a manual-reset event releases both.
		/// </summary>
		private ManualResetEvent      _startedEvent;
		/// <summary>
		/// Set after RunIocpLoop returns; Stop waits on it for a limited time.
		/// </summary>
		private ManualResetEvent      _stoppedEvent;
		/// <summary>
		/// Managed id of the completion thread, recorded by InitSyncing. While it is 0,
		/// PerformIocpCrossThreadCall returns false and calls run directly on the caller.
		/// </summary>
		private int                   _threadId;
		private bool                  _isSuspended;

		/// <summary>
		/// Kept parallel to WaitObjectArray: entry i here owns the handle in slot i, and every add
		/// or remove shifts both together.
		/// </summary>
		private List<Event>           _events;

		/// <summary>
		/// Allocated with 64 slots in Init, matching the 64-handle limit of WaitHandle.WaitAny.
		/// Only the first WaitObjectCount slots are in use and the rest stay null.
		/// </summary>
		private EventWaitHandle[]     WaitObjectArray;
		private int                   WaitObjectCount;
		private bool                  _init;

		/// <summary>
		/// Static, so every instance shares this one lock for the error fields.
		/// </summary>
		private static readonly object _lastErrorLock = new object();
		private P2PError              _lastError;
		private string                _lastCustomErrorMessage;

		/// <summary>
		/// Handle of the StopEvent registered in InitSyncing; RunApcLoop leaves its loop when this
		/// is the signaled handle.
		/// </summary>
		private EventWaitHandle       _stopEvent;

		/// <summary>
		/// Replaced by a named handle in CreateIPCServerConnectedEvent; before InitSyncing,
		/// SetShellConnected acts on the unnamed event made by the constructor.
		/// </summary>
		private EventWaitHandle       _ipcServerConnected;

		private List<FolderChange>    _folderChanges;

		private FileManager           _fileManager;

		private Mutex                 _runningMutex;

        /// <summary>
        /// Taken in Init and held until CleanUp, so a second instance on the same database fails to
        /// initialize.
        /// </summary>
        private Mutex                 _instanceMutex;

		
		/// <summary>
		/// Builds only state that needs no database: settings object, transfer counters, ignore
		/// manager, checksum thread and a ServerConnection. WaitObjectArray is not allocated until
		/// Init, so no event can be pushed before Init.
		/// </summary>
		public EventManager(IpcGuiWorkerComm guiWorkerComm)
		{
            _runningMutex = null;
		    _settings = new Settings(); 
            WaitObjectCount = 0;
            _ipcServerConnected = new ManualResetEvent(false);
			GuiWorkerComm = guiWorkerComm;
			_lastError = P2PError.Success;
			_init = false;
			_isSuspended = false;
			EventManager.StuntEventManager = this;
			SendSpeed = new TransferStats(0);
			ReceiveSpeed = new TransferStats(0);
            _events = new List<Event>();
			TimerCallback = new TimerCallback();
			IgnoredObjects = new IgnoreManager();
			_folderChanges = new List<FolderChange>();
			ChecksumThread = new ChecksumThread();
            CreateServerConnection();
		}

        public Settings Settings
        {
            get { return _settings; }
        }

        ~EventManager()
		{
		}

		/// <summary>
		/// Appends the event and its handle at the end. An event with no wait object, or one beyond
		/// 64 registered events, is only logged and not added. The result is true on every path, so
		/// it does not tell callers whether the event was taken. A complete event is logged but
		/// still added.
		/// </summary>
		public bool PushBack(Event pEvent)
		{
			if (pEvent.IsComplete()) {
				Logger.Add("Added complete event.", true);
			}
			if (pEvent.GetWaitObject() != null) {
				if (WaitObjectCount < 64) {
					_events.Add(pEvent);
					WaitObjectArray[WaitObjectCount] = pEvent.GetWaitObject();
					WaitObjectCount++;
				}
				else {
					Logger.Add("Critical: more than 64 events", true);
				}
			}
			else {
				Logger.Add("Tried to add an event with no wait object set.", true);
			}
			return true;
		}

		/// <summary>
		/// Follows the same rules as PushBack, but puts the event at index 0. WaitAny reports the
		/// lowest signaled index, so this event wins ties. The shift runs from the top so no handle
		/// is overwritten: with handles A, B, C it copies slot 2 to 3, 1 to 2 and 0 to 1, then
		/// writes the new handle to slot 0.
		/// </summary>
		public bool PushFront(Event pEvent)
		{
			if (pEvent.IsComplete()) {
				Logger.Add("Added complete event.", true);
			}
			if (pEvent.GetWaitObject() != null) {
				if (WaitObjectCount < 64) {
					for (int i = WaitObjectCount; i > 0; i--) {
						WaitObjectArray[i] = WaitObjectArray[i - 1];
					}
					_events.Insert(0, pEvent);
					WaitObjectArray[0] = pEvent.GetWaitObject();
					WaitObjectCount++;
				}
				else {
					Logger.Add("Critical: more than 64 events, push front", true);
				}
			}
			else {
				Logger.Add("Tried to add an event with no wait object set.", true);
			}
			return true;
		}

		/// <summary>
		/// Removes entry index from both arrays and closes the gap. The freed top slot is nulled,
		/// so the array keeps its used-then-null shape. index must be below WaitObjectCount.
		/// </summary>
		public bool Remove(int index)
		{
            _events.Remove(_events[index]);
			for (int i = index; i < WaitObjectCount - 1; i++) {
				WaitObjectArray[i] = WaitObjectArray[i + 1];
			}
			WaitObjectCount--;
			WaitObjectArray[WaitObjectCount] = null;
			return true;
		}

		/// <summary>
		/// Linear search by reference; returns false when the event is not registered.
		/// </summary>
		public bool Remove(Event evnt)
		{
			for (int i = 0; i < WaitObjectCount; i++) {
				if (evnt == _events[i]) {
					Remove(i);
					return true;
				}
			}
			return false;
		}

		public bool IsInitialized()
		{
			return _init;
		}

		/// <summary>
		/// Runs the event's handler and logs every exception instead of letting it escape. A CError
		/// carrying a Win32 code is logged as fatal only when no GUI subscriber window is attached.
		/// With removeIfComplete (the default), the event, if complete, and then every other
		/// complete event are unregistered, which shifts the indexes of later entries.
		/// </summary>
		public bool HandleEvent(Event pEvent, bool removeIfComplete = true)
		{
			try {
				pEvent.HandleEvent();
			}
			catch (CError e) {
				Logger.Add(e.GetMessage());
				Logger.Add(e.GetWhere());
				if (e.GetWin32ExceptionCode() != 0 && GuiWorkerComm.SubscriberWindow == IntPtr.Zero) {
					e.LogFatalError();
				}
			}
			catch (Exception e) {
				Logger.Add(e.Message);
			}
			if (removeIfComplete) {
				if (pEvent.IsComplete()) {
					Remove(pEvent);
				}
				RemoveAllComplete();
			}
			return true;
		}

		/// <summary>
		/// Inserts the pattern only when no Ignore row already has it, so repeated starts add no
		/// duplicates.
		/// </summary>
		private void AddIgnorePattern(string pattern)
		{
			string cmd = "Select Count(*) From Ignore Where FilenamePattern = '" + Utilities.SqlFix(pattern) + "'";
            Query query = new Query();
			int inDb = query.ExecuteScalar<int>(cmd);
			if (inDb == 0) {
                cmd = "Insert Into Ignore (FilenamePattern) Values ('" + Utilities.SqlFix(pattern) + "')";
				query.Execute(cmd);
			}
		}

		/// <summary>
		/// Runs on the completion thread before its packet loop; recording _threadId here is what
		/// turns on marshaling for callers on other threads. Database checks and table cleanup come
		/// before pending operations, folder watchers and the GUI refresh. The StopEvent is pushed
		/// before the APC thread is created, so RunApcLoop never waits on an empty array, which
		/// WaitAny rejects.
		/// </summary>
		public void InitSyncing()
		{
			_threadId = Thread.CurrentThread.ManagedThreadId;

			CreateNamedMutex();

			InitDatabase();

			Logger.DebugOutput("SyncP2P version: " + Utilities.GetSyncP2PVersion());
			if (Utilities.IsUserAnAdmin()) {
				Logger.DebugOutput("Current user is an administrator");
			}
			else {
                Logger.DebugOutput("Current user is not an administrator");
			}

			DeleteBackupNameIgnoreRecord();
			AddIgnorePattern("*\\Thumbs.db");
			AddIgnorePattern("*\\Desktop.ini");
			AddIgnorePattern("*\\Picasa.ini");

            CleanFileTable();

            DoPendingOperations();

			CreateDiscoverPeers();
			CreateFolderChangeNotifications();
            CreateIPCServerConnectedEvent();
            IgnoredObjects.LoadIgnoredObjects();
            IgnoredObjects.LoadNotSharedObjects();

            Team.UpdateGuiForAllTeams(this, false);
            WorkspaceManager.RefreshGuiAllPeers();
			ProblemFile.RefreshGuiAllProblemFiles(this, _fileManager);
            RefreshGui(0);
            
			Team.UpdateRegistry();

			if (_settings.GetOptionULong("UpdateShellXmlFiles") == 1) {
				ShellSettings.UpdateDatabaseLocation(Database.DataFile);
			}

			// The StopEvent is started and its handle saved before it is pushed, so Stop can
			// signal it and RunApcLoop can recognize it.
			StopEvent se = new StopEvent(this);
			se.Start();
			_stopEvent = se.GetWaitObject();
			PushBack(se);

			// Set only after the stop handle is registered, so IsInitialized reports true once
			// setup has finished.
			_init = true;

			// Make sure the NewLog and LogStore callbacks get called for this new log.
			Logger.OnLogStoreCallback(Logger.CurrentFilename);
			Logger.OnNewLogCallback(Logger.CurrentFilename);

            ConnectionManager.Instance.StartListening();
        }

        /// <summary>
        /// Validates and opens the account: takes a per-database named mutex, checks the database
        /// file and its File table, loads settings, allocates the wait array and resolves the
        /// server endpoint. Each failure sets the last error or logs, then returns false. Once
        /// taken, the instance mutex stays held until CleanUp, including after a later failure.
        /// </summary>
        public bool Init(string accountFolder, string logFileLocation, WorkspaceManager workspaceManager, FileManager fileManager)
		{
		    AccountFolder = Utilities.RemoveLastSlash(accountFolder);

            Logger.Folder = Path.GetDirectoryName(logFileLocation);
			Logger.BaseName = "p2p";

            string dbPath = Path.Combine(accountFolder, "data.db");

            // Builds the mutex name from "Global", the separator, and the database path with each
            // separator replaced by "-". For example, with separator "\" the path
            // "D:\acct\data.db" becomes "Global\D:-acct-data.db".
            string relativeDbPathNoSlashes = "Global" + Utilities.DirectorySeparator + dbPath.Replace(Utilities.DirectorySeparator, "-");
            bool createdNew;
            _instanceMutex = new Mutex(true, relativeDbPathNoSlashes, out createdNew);

            // createdNew is false when a mutex of this name already existed.
            if (!createdNew)
            {
                SetLastError(P2PError.InvalidParameterError, 
                    "Only one instance of SyncP2P per local database connection is allowed.");
                Logger.Add(GetLastErrorDescription());
                return false;
            }

            if (!System.IO.File.Exists(dbPath))
			{
				SetLastError(P2PError.InvalidParameterError, "Missing " + dbPath);
				Logger.Add(GetLastErrorDescription());
				return false;
			}

            Database.DataFile = dbPath;

			// quick test
            Query query = new Query();
            // A null result is taken to mean the File table is missing.
            IEnumerable<ItemID> res = query.GetListID("select UniqueId as Value from File limit 1");
			if (res == null)
			{
				Logger.Add("data.db has no File table");
				return false;
			}

		    UpdateDatabaseSchema(dbPath);
			
			Logger.LogLevel = LogLevel.DebugLogging;
			Logger.MaxLogFileSize = 5 * 1024 * 1024;
			string errorMessage = string.Empty;

			var error = Settings.Load(this.AccountFolder, ref errorMessage);
			if (error != P2PError.Success)
			{
				SetLastError(error, errorMessage);
				Logger.Add(this.GetLastErrorDescription());
				return false;
			}

			// Allocated here, so Init must run before any PushBack or PushFront.
			WaitObjectArray = new EventWaitHandle[64];
			// Reset so marshaling stays off until InitSyncing records the completion thread.
			_threadId = 0;
            this.CreateServerAddress();

		    // Hooks the log callbacks when log sending is enabled by option or the account email
		    // contains a particular domain, unless DontSendLogs is set.
		    if (Settings.GetOptionInt("SendLogEnabled") == 1 
                || Settings.Email.Contains("@vendor.example"))
		    {
		        if (Settings.GetOptionInt("DontSendLogs") == 0)
		        {
		            Logger.NewLogCallback += new LoggerHandler(OnNewLog);
		            Logger.LogStoreCallback += new LoggerHandler(OnLogStore);
		        }
		    }

            Server.DoProxyConnect = this.Settings.GetOptionInt("ProxyServerForced") == 1 ? true : false;

            var updateXml = (Settings.GetOptionInt("UpdateShellXmlFiles") == 1);
            WorkspaceManager = workspaceManager;
            WorkspaceManager.Init(updateXml, fileManager);
            _fileManager = fileManager;
            return true;
		}

        private void UpdateDatabaseSchema(string dbLocation)
        {
            Query query = new Query();
            var version = query.ExecuteScalar<int>("Select Max(Version) From Version");
        }

        /// <summary>
        /// Called at the end of RunIocpLoop. Stops listening, clears the peer discovery slots,
        /// releases both mutexes and closes the database. Any exception is swallowed so shutdown
        /// continues.
        /// </summary>
        public void CleanUp()
		{
			try {
			    ConnectionManager.Instance.StopListening();
				for (int i = 0; i < DiscoverPeer.NumberDiscoverPeers; i++) {
					DiscoverPeer.DiscoverPeers[i] = null;
				}

				if (_runningMutex != null) {
					_runningMutex.Dispose();
				}

				if (_instanceMutex != null) {
					_instanceMutex.Dispose();
				}

				Database.Cleanup();
			}
			catch {
			}
		}

		/// <summary>
		/// Asks every registered event to clean up, then drains the events. Each round waits up to
		/// 750 ms for any handle, removes complete events and handles the signaled ones. It stops
		/// when none remain, when a wait times out, or after 50 rounds; since a timeout ends the
		/// loop, total waiting is at most 50 × 750 ms = 37.5 s.
		/// </summary>
		public void CleanUpEvents()
		{
			try {
				for (int i = 0; i < WaitObjectCount; i++) {
					if (_events[i] != null) {
						_events[i].CleanUp();
					}
				}
				RemoveAllComplete();
				for (int i = 0; i < 50; i++)
				{
					if (WaitObjectCount == 0) {
						break;
					}
					// WaitAny needs an array holding exactly the live handles, so only the used
					// prefix is copied and the null slots are left out.
					EventWaitHandle[] waitables = new EventWaitHandle[WaitObjectCount];
					Array.Copy(WaitObjectArray, waitables, WaitObjectCount);
					int index = WaitHandle.WaitAny(waitables, 750);
					RemoveAllComplete();
					if (WaitObjectCount == 0) {
						break;
					}
					if (index != WaitHandle.WaitTimeout)
					{
		
						for (int j = 0; j < WaitObjectCount; j++)
						{
							// WaitOne(0) tests a handle without blocking, so every handle already
							// signaled in this round is handled, not only the one WaitAny
							// reported.
							if (WaitObjectArray[j].WaitOne(0)) {
								HandleEvent(_events[j]);
							}
						}
					}
					else
					{
						break;
					}
				}
			}
			catch {
			}
		}

		/// <summary>
		/// Returns null when no watcher exists for the team.
		/// </summary>
		public FolderChange GetFolderChange(ulong teamUniqueId)
		{
			return _folderChanges.Find(x =>
				x.TeamUniqueId() == teamUniqueId
			);
		}

		/// <summary>
		/// The event is manual-reset, so the signal stays set until this is called with false.
		/// </summary>
		public void SetShellConnected(bool connected)
		{
			if (connected) {
				_ipcServerConnected.Set();
			}
			else {
				_ipcServerConnected.Reset();
			}
		}

		public bool IsConnected()
		{
		    return Server != null && Server.IsConnected();
		}

		/// <summary>
		/// Starts a watcher only if the team exists, has WatchFolder on, and has no watcher yet, so
		/// two calls for one team create one watcher.
		/// </summary>
		public void AddFolderChange(ulong teamUniqueId, string sharePath)
		{
			Team team = WorkspaceManager.GetTeamCopy(teamUniqueId);
			if (team != null && team.WatchFolder && GetFolderChange(teamUniqueId) == null) {
				FolderChange fc = new FolderChange(this, team.GetFileManager());
				fc.SetFolder(sharePath);
				fc.SetTeamUniqueId(teamUniqueId);
				fc.Start();
				_folderChanges.Add(fc);
			}
		}

		/// <summary>
		/// Stops the watcher, waits 50 ms, then disposes and drops it; returns false when the team
		/// has no watcher.
		/// </summary>
		public bool RemoveFolderChange(ulong teamUniqueId)
		{
			FolderChange folderChange = _folderChanges.Find(x =>
				x.TeamUniqueId() == teamUniqueId
			);
			if (folderChange != null) {
				folderChange.Stop();
				Utilities.Delay(50);
				folderChange.Dispose();
				_folderChanges.Remove(folderChange);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Creates the connection at most once; later calls return false while Server is set. The
		/// bandwidth manager is passed as null when ConnectionManager.Instance is null.
		/// </summary>
		public bool CreateServerConnection()
		{
			if (!IsConnected() && Server == null) {
					Server = new ServerConnection(this, ConnectionManager.Instance != null ? ConnectionManager.Instance.BandwidthManager : null);
					return true;
			}
			return false;
		}

		public bool CreateProxyServerAddress()
		{
			return Settings.CreateProxyServerAddress();
		}

		/// <summary>
		/// Prefers the active server's stored row. If the active id is 0 or the row is missing, it
		/// falls back to the Server and ServerPort options. Returns false, leaving the ref
		/// arguments unchanged, when neither source gives an address. Requires Server to be
		/// non-null. The row's port goes through ushort.Parse, which throws on text outside
		/// 0–65535.
		/// </summary>
		public bool GetServerAddressAndPort(ref string server, ref ushort port)
		{
			ulong activeServer = 0;
			string serverAddress = string.Empty;
			ushort serverPort = 0;

			activeServer = Server.GetActiveServer();
			if (activeServer != 0)
			{
				var serverData = new ServerDataEntity();
				if (!serverData.Retrieve(activeServer))
				{
					Logger.DebugOutput("Error: Server with id " + activeServer + " not found.");
				}
				else
				{
					serverAddress = serverData.Address;
					serverPort = ushort.Parse(serverData.Port);
				}
			}

			if (serverAddress == string.Empty)
			{
				serverAddress = Settings.GetOption("Server");
				serverPort = (ushort)Settings.GetOptionInt("ServerPort");
			}

            if (string.IsNullOrEmpty(serverAddress))
			{
				return false;
			}
			server = serverAddress;
			port = serverPort;
			return true;
		}

		/// <summary>
		/// Rotates through the stored servers. From no active server it picks the primary, else the
		/// lowest secondary. From the primary it picks the lowest secondary. From a secondary it
		/// picks a secondary with a higher id, else the primary, else the lowest secondary. Example
		/// with primary 5 and secondaries 7 and 9: 0 → 5, 5 → 7, 7 → 9, 9 → 5.
		/// </summary>
		public bool ChangeToOtherServer()
		{
			Logger.DebugOutput("ChangeToOtherServer() called");

			ulong activeServer = 0;
			ulong primaryServerId = 0;
			ulong secondaryServerId = 0;

			if (Server == null) {
				return false;
			}
			activeServer = Server.GetActiveServer();

			var serverData = new ServerDataEntity();
			if (serverData.RetrieveWhere("Where PrimaryServer=1")) {
				primaryServerId = serverData.UniqueId;
			}

			var vec = new EntityVector<ServerDataEntity>();
			vec.RetrieveRecordsWhere("Where PrimaryServer=0");
			// Keeps the smallest UniqueId among non-primary rows; it stays 0 when there are none.
			foreach (ServerDataEntity sd in vec) {
				if (secondaryServerId == 0 || sd.UniqueId < secondaryServerId) {
					secondaryServerId = sd.UniqueId;
				}
			}

			if (activeServer == 0)
			{
				if (primaryServerId != 0)
				{
					Server.SetActiveServer(primaryServerId);
					Logger.DebugOutput("Change to primary Server with id " + primaryServerId);
					return true;
				}
				if (secondaryServerId != 0)
				{
					Server.SetActiveServer(secondaryServerId);
					Logger.DebugOutput("Change to secondary Server with id " + secondaryServerId);
					return true;
				}
				Logger.DebugOutput("No Server data found.");
				return false;
			}

			if (activeServer == primaryServerId)
			{
				if (secondaryServerId == 0)
				{
					Logger.DebugOutput("No secondary server found.");
					return false;
				}
				Server.SetActiveServer(secondaryServerId);
				Logger.DebugOutput("Change to secondary Server with id " + secondaryServerId);
				return true;
			}

			var td = new ServerDataEntity();
			if (td.RetrieveWhere("Where UniqueId > " + activeServer + " and PrimaryServer=0"))
			{
				Server.SetActiveServer(td.UniqueId);
				Logger.DebugOutput("Change to secondary Server with id " + td.UniqueId);
				return true;
			}

			if (primaryServerId != 0)
			{
				Server.SetActiveServer(primaryServerId);
				Logger.DebugOutput("Change to primary Server with id " + primaryServerId);
				return true;
			}
			if (secondaryServerId != 0)
			{
				Server.SetActiveServer(secondaryServerId);
				Logger.DebugOutput("Change to secondary Server with id " + secondaryServerId);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Handles one packet at a time until a Shutdown packet arrives, then calls CleanUp. An
		/// exception from a packet is logged with its stack traces and the loop goes on. For a
		/// CrossThreadCall, Invoke wraps the target's exception, so the inner trace shows where it
		/// was thrown.
		/// </summary>
		public void RunIocpLoop()
		{
			bool exiting = false;
			while (!exiting)
			{
				CompletionPacket cp = _completionQueue.Take();
				try {
					switch (cp.Operation) {
						case CompletionPacketType.Read: {
                            // Read, Write and Disconnect packets carry a Connection in Object.
                            // Data holds the completion payload, or the SocketShutdown value for
                            // Disconnect.
                            if (cp.Object != null) 
                                (cp.Object as Connection).OnReadComplete(cp.Data);
						}
						break;

						case CompletionPacketType.Write: {
                            if (cp.Object != null)
                                (cp.Object as Connection).OnWriteComplete(cp.Data);
						}
						break;

						case CompletionPacketType.Disconnect: {
							if (cp.Object != null)
								(cp.Object as Connection).Disconnect((SocketShutdown)cp.Data);
						}
						break;

                        case CompletionPacketType.CrossThreadCall:
                            {
                                if (cp.MethodBase != null)
                                {
                                    // The return value is stored before CompleteEvent is set, so
                                    // CallInThread reads a finished RetValue; a method that throws
                                    // still sets it.
                                    try
                                    {
                                        cp.RetValue = cp.MethodBase.Invoke(cp.Object, cp.Parameters);
                                    }
                                    finally
                                    {
                                        if (cp.CompleteEvent != null)
                                        {
                                            cp.CompleteEvent.Set();
                                        }
                                    }
                                }
                        }
						break;

						case CompletionPacketType.Shutdown: {
							exiting = true;
						}
						break;

						default:
							Logger.Add("Invalid completion operation posted: " + cp.Operation);
						break;
					}
				}
				catch (Exception ex) {
					Logger.Add("Processing completion packet: " + ex.Message);
					Logger.Add("----- STACK TRACE ----", false);
					Logger.Add(ex.StackTrace);
					if (ex.InnerException != null)
					{
						Logger.Add("----- STACK TRACE (INNER) ----", false);
						Logger.Add(ex.InnerException.StackTrace);
					}
					if (cp.Operation == CompletionPacketType.CrossThreadCall) {
						Logger.Add("CrossThreadCall: ", false);
						Logger.Add("  MethodBase = " + cp.MethodBase, false);
						Logger.Add("  Object = " + cp.Object, false);
						Logger.Add("  Parameters = " + cp.Parameters, false);
					}
				}
			}

			this.CleanUp();
		}

		/// <summary>
		/// Waits with no timeout on the live handles and runs the signaled event. The copy is the
		/// prefix of WaitObjectArray, so the returned index is also valid for WaitObjectArray and
		/// _events. The loop ends when the stop handle fires, and CleanUpEvents then drains what
		/// remains. Errors from the wait itself are logged and the loop continues.
		/// </summary>
		public void RunApcLoop()
		{
			bool ret = true;
			while (ret)
			{
				try
				{
					EventWaitHandle[] waitables = new EventWaitHandle[WaitObjectCount];
					Array.Copy(WaitObjectArray, waitables, WaitObjectCount);
					var index = WaitHandle.WaitAny(waitables);

					if (WaitObjectArray[index] == _stopEvent)
					{
						break;
					}

					HandleEvent(_events[index]);
				}
				catch (CError error)
				{
					error.AppendToWhere("EventManager.RunApcLoop()");
					if (error.GetWin32ExceptionCode() != 0)
					{
						error.LogFatalError();
					}
					string msg = error.GetMessage() + "\r\n" + error.GetWhere();
					Logger.Add(msg);
				}
				catch (Exception ex)
				{
					Logger.Add("Unknown error in EventManager.Run: " + ex.Message);
				}
			}

		    CleanUpEvents();
		}

		/// <summary>
		/// Posts the packet and blocks until the completion thread has run it, then returns its
		/// result. Calling this on the completion thread itself would block forever, since only
		/// that thread sets the event; callers guard with PerformIocpCrossThreadCall.
		/// </summary>
		public object CallInThread(CompletionPacket cp)
		{
			var evnt = new ManualResetEvent(false);
			cp.CompleteEvent = evnt;
			_completionQueue.Add(cp);
			// Waits with no timeout. CompleteEvent is set once the invoked method has returned or
			// thrown, so this blocks until the IOCP loop has taken and run the packet.
			cp.CompleteEvent.WaitOne();
			return cp.RetValue;
		}

		/// <summary>
		/// Like CallInThread, but gives up after timeout milliseconds and returns null with
		/// timedOut true. The packet stays queued and may still run after the caller has given up.
		/// </summary>
		public object CallInThread(CompletionPacket cp, int timeout, out bool timedOut)
		{
			var evnt = new ManualResetEvent(false);
			cp.CompleteEvent = evnt;
			_completionQueue.Add(cp);
			timedOut = false;
			if (cp.CompleteEvent.WaitOne(timeout))
			{
				return cp.RetValue;
			}
			timedOut = true;
			return null;
		}

		/// <summary>
		/// Fire-and-forget: no completion event is attached, so the caller gets no result and no
		/// notice of when the packet ran.
		/// </summary>
		public void AsyncCallInThread(CompletionPacket cp)
		{
			_completionQueue.Add(cp);
		}

	    /// <summary>
	    /// Refuses to start when any team's share folder is missing, setting MissingSharedFolder
	    /// with that path. Otherwise it starts the completion thread and returns once the APC
	    /// thread signals _startedEvent. By then InitSyncing has finished, because the APC thread
	    /// is created only after it.
	    /// </summary>
	    public bool Start()
	    {
	        Query q = new Query();
	        IEnumerable<ItemString> pathList = q.GetList<ItemString>("Select SharePath as Value From Team");
	        foreach (ItemString p in pathList)
	        {
	            if (Directory.Exists(p.Value) == false)
	            {
	                SetLastError(P2PError.MissingSharedFolder, p.Value);
	                return false;
	            }
	        }

            _startedEvent = new ManualResetEvent(false);
	        _stoppedEvent = new ManualResetEvent(false);
            _iocpThread = new Thread(StartIocp);
            _iocpThread.Start();
            _startedEvent.WaitOne();

		    return true;
		}

		/// <summary>
		/// Body of the completion thread: InitSyncing, start the APC thread, wait until it runs,
		/// then the packet loop. _stoppedEvent is set when the loop ends.
		/// </summary>
		public void StartIocp()
		{
			this.InitSyncing();
		    _apcThread = new Thread(StartApc);
			_apcThread.Start();
			_startedEvent.WaitOne();
			this.RunIocpLoop();
			_stoppedEvent.Set();
		}

		public void StartApc()
		{
			_startedEvent.Set();
			this.RunApcLoop();
		}

		/// <summary>
		/// Posts a Shutdown packet to end RunIocpLoop and sets the stop handle to end RunApcLoop.
		/// It then waits at most Settings.MaxMethodWait for the completion thread and returns true
		/// either way. Requires InitSyncing to have set _stopEvent.
		/// </summary>
		public bool Stop()
		{
			var cp = new CompletionPacket(CompletionPacketType.Shutdown, null, 0);
			AsyncCallInThread(cp);
			_stopEvent.Set();
			_stoppedEvent.WaitOne(Settings.MaxMethodWait);
			return true;
		}

		/// <summary>
		/// Fails with ServerAlreadyConnected or LoginAlreadyInProgress when a connection is up or
		/// underway. It fails with InvalidParameterError naming the first team whose share folder
		/// is missing. Otherwise it returns the result of ConnectToServer.
		/// </summary>
		public bool Login()
		{
			if (Server == null) {
				return false;
			}
			if (Server.GetConnectionState() == ConnectionState.Connected ||
				Server.GetConnectionState() == ConnectionState.Connecting)
			{
				Logger.DebugOutput("Server connection state is " + Server.StateAsString());
				if (Server.GetConnectionState() == ConnectionState.Connected) {
					SetLastError(P2PError.ServerAlreadyConnected);
				}
				else {
					SetLastError(P2PError.LoginAlreadyInProgress);
				}
				return false;
			}

		    Dictionary<ulong, Team> teams;
		    WorkspaceManager.GetCopyOfAllTeams(out teams);
		    foreach (var kvp in teams)
		    {
		        var team = kvp.Value;
		        if (!Directory.Exists(team.SharePath))
		        {
				    SetLastError(P2PError.InvalidParameterError, "The folder " + team.SharePath + " for team " + team.Name + " does not exist.");
				    return false;
		        }
		    }
			return this.Server.ConnectToServer();
		}

		public bool Logoff()
		{
			return this.Server.ManualDisconnect();
		}

		/// <summary>
		/// From another thread after start, reruns itself on the completion thread with the same
		/// arguments, where the check is false. The descriptive values map to stored numbers:
		/// ShareNewFiles → AutoAddFiles 1, IgnoreNewFiles → 2, RemoveMissingFiles → AutoDeleteFiles
		/// 1, DownloadMissingFiles → 2. Changing Server or ServerPort rebuilds the endpoint.
		/// </summary>
		public bool SetOption(string name, string value)
		{
			if (PerformIocpCrossThreadCall()) {
				var cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodInfo.GetCurrentMethod(), this, new object[] {name, value});
				return (bool)CallInThread(cp);
			}

			SetLastError(P2PError.Success);
			if (name == "NewFilesFound")
			{
				int nValue;
				if (value == "ShareNewFiles") {
					nValue = 1;
					_settings.SetOption("AutoAddFiles", nValue);
				}
				else if (value == "IgnoreNewFiles") {
					nValue = 2;
					_settings.SetOption("AutoAddFiles", nValue);
				}
				else {
					SetLastError(P2PError.InvalidParameterError, "Valid parameters are \"ShareNewFiles\" or \"IgnoreNewFiles\"");
					return false;
				}
			}
			else if (name == "MissingFilesNoticed")
			{
				ulong ulValue;
				if (value == "RemoveMissingFiles") {
					ulValue = 1;
					_settings.SetOption("AutoDeleteFiles", ulValue);
				}
				else if (value == "DownloadMissingFiles") {
					ulValue = 2;
					_settings.SetOption("AutoDeleteFiles", ulValue);
				}
				else {
					SetLastError(P2PError.InvalidParameterError, "Valid parameters are \"RemoveMissingFiles\" or \"DownloadMissingFiles\"");
					return false;
				}
			}
			else if (name == "Server")
			{
				_settings.SetOption("Server", value);
				CreateServerAddress();
			}
			else if (name == "ServerPort")
			{
				// uint.Parse throws on text that is not a non-negative whole number; zero is
				// rejected as invalid.
				var un = uint.Parse(value);
				if (un == 0) {
					SetLastError(P2PError.InvalidParameterError);
					return false;
				}
				_settings.SetOption("ServerPort", un);
				CreateServerAddress();
			}
			else if (name == "LogDebugItems")
			{
				_settings.SetOption("LogDebugItems", value);
			}
			else if (name == "PermanentDelete")
			{
				_settings.SetOption("PermanentDelete", value);
			}
			else
			{
				// Any other name is stored as given; the proxy names also update proxy state or
				// the connection's proxy flag.
				_settings.SetOption(name, value);
                if ((name == "ProxyServerAddress") || (name == "ProxyServerPort"))
				{
					_settings.CreateProxyServerAddress();
				}
				if (name == "ProxyServerEnabled")
				{
					_settings.ProxyServerEnabled = (value == "1");
				}
                if (name == "ProxyServerForced")
                {
                  Server.DoProxyConnect = (value == "1") ? true : false;
                }
			}
			return true;
		}

		/// <summary>
		/// Reverses SetOption's mapping: stored 0, 1 and 2 become the Prompt, Share/Remove and
		/// Ignore/Download names. Any other stored value sets InvalidParameterError and returns an
		/// empty string. The name ServerAddress reads the option stored under Server.
		/// </summary>
		public string GetOption(string name)
		{
			if (PerformIocpCrossThreadCall())
			{
				var cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodInfo.GetCurrentMethod(), this, new object[] {name});
				return (string)CallInThread(cp);
			}

			SetLastError(P2PError.Success);
			if (name == "NewFilesFound")
			{
				ulong ul = _settings.GetOptionULong("AutoAddFiles");
				if (ul >= 0 && ul <= 2) {
					switch ((int)ul)
					{
						case 0:
							return "PromptNewFiles";
						case 1:
							return "ShareNewFiles";
						case 2:
							return "IgnoreNewFiles";
					}
				}
				SetLastError(P2PError.InvalidParameterError);
				return string.Empty;
			}
			else if (name == "MissingFilesNoticed")
			{
				ulong ul = _settings.GetOptionULong("AutoDeleteFiles");
				if (ul >= 0 && ul <= 2)
				{
					switch ((int)ul)
					{
						case 0:
							return "PromptMissingFiles";
						case 1:
							return "RemoveMissingFiles";
						case 2:
							return "DownloadMissingFiles";
					}
				}
				SetLastError(P2PError.InvalidParameterError);
				return string.Empty;
			}
			else if (name == "ServerAddress")
			{
				return _settings.GetOption("Server");
			}
			else if (name == "ServerPort")
			{
				return _settings.GetOption("ServerPort");
			}
			else if (name == "LogDebugItems")
			{
				return _settings.GetOption("LogDebugItems");
			}
			else if (name == "PermanentDelete")
			{
				return _settings.GetOption("PermanentDelete");
			}
			return _settings.GetOption(name);
		}

		/// <summary>
		/// Builds the pattern from user and device name; for example, user U on device D gives "* -
		/// U (D)'s backup*". Nothing is deleted when the user name is empty.
		/// </summary>
		public void DeleteBackupNameIgnoreRecord()
		{
			if (!string.IsNullOrEmpty(_settings.UserName))
			{
				string item = "* - " + _settings.UserName + " (" + _settings.DeviceName + ")'s backup*";
				item = Utilities.SqlFix(item);
                Query query = new Query();
                query.Execute("Delete From Ignore Where FilenamePattern = '"+item+"'");
			}
		}

		public P2PError GetLastError()
		{
			return _lastError;
		}

		/// <summary>
		/// Stores the code and message under the lock and logs non-success codes with the composed
		/// description. Monitor locks are reentrant, so the nested GetLastErrorDescription call
		/// does not block.
		/// </summary>
		public void SetLastError(P2PError lastError, string customMessage)
		{
			lock (_lastErrorLock) {
				_lastError = lastError;
				_lastCustomErrorMessage = customMessage;
			    if (lastError != P2PError.Success)
			    {
			        string error = "SyncP2P Last Error set: " + this.GetLastErrorDescription();
			        Logger.DebugOutput(error);
			    }
			}
		}

		public void SetLastError(P2PError lastError)
		{
			lock (_lastErrorLock) {
				_lastError = lastError;
				_lastCustomErrorMessage = String.Empty;
			    if (lastError != P2PError.Success)
			    {
					string error = "SyncP2P Last Error set: " + this.GetLastErrorDescription();
					Logger.DebugOutput(error);
			    }
			}
		}

		/// <summary>
		/// Joins the standard message and the custom message with a space, so M and C give "M C".
		/// When either part is empty, the other is returned alone.
		/// </summary>
		public string GetLastErrorDescription()
		{
			lock (_lastErrorLock) {
				if (string.IsNullOrEmpty(_lastCustomErrorMessage)) {
					return LormevioErrors.GetLormevioMessage(_lastError);
				}
				string s = LormevioErrors.GetLormevioMessage(_lastError);
				if (!string.IsNullOrEmpty(s)) {
					s += " ";
				}
				s += _lastCustomErrorMessage;
				return s;
			}
		}

		/// <summary>
		/// Posts the connected state to the GUI and copies it into the local peer's Online value.
		/// It then refreshes every peer when connected, or only the local peer when not.
		/// </summary>
		public void RefreshGui(byte connected)
		{
			var cs = new ConnectedStateEvent();
			cs.Event = (connected != 0) ? EventType.ServerConnected : EventType.ServerDisconnected;
			cs.Connected = connected != 0;
			GuiWorkerComm.LockPushNotify(cs);

			Peer me;
			WorkspaceManager.GetPeer(out me, WorkspaceManager.LocalPeerUniqueId());
			if (me != null)
			{
				me.Online = connected;
			}

			if (connected != 0)
			{
				WorkspaceManager.RefreshGuiAllPeers();
			}
			else if (me != null)
			{
				me.UpdateGUI(EventType.PeerChanged, 0);
			}
		}

	    /// <summary>
	    /// Builds Settings.ServerAddress. Loopback names map directly; other names are resolved
	    /// through DNS and the first IPv4 address is used. A failed lookup, or one with no IPv4
	    /// address, falls back to a fixed address and is logged. Returns false, leaving the
	    /// endpoint unchanged, when no address is configured.
	    /// </summary>
	    public bool CreateServerAddress()
	    {
            if (Settings.ProxyServerEnabled)
            {
                CreateProxyServerAddress();
            }
			ushort port = 0;
			string address = string.Empty;
			if (!GetServerAddressAndPort(ref address, ref port))
			{
				Logger.DebugOutput("Error: Unknown server address and port.");
				return false;
			}

			IPAddress ip = null;
			if (address == "127.0.0.1" || address == "localhost")
			{
				ip = IPAddress.Loopback;
			}
			else
			{
			    try
			    {
			        IPAddress[] ips = Array.FindAll(Dns.GetHostEntry(address).AddressList, a => a.AddressFamily == AddressFamily.InterNetwork);
			        if (ips.Length == 0)
			        {
			            // Throwing here sends the no-IPv4 case into the same fallback as a failed
			            // lookup.
			            throw new Exception();
			        }
			        ip = ips[0];
			    }
			    catch (Exception)
			    {
			        // This probably should never happen
			        ip = IPAddress.Parse("203.0.113.10");
			        Logger.DebugOutput("Unable to resolve hostname " + address + ", using static address 203.0.113.10");
			    }
			}
			Settings.ServerAddress = new IPEndPoint(ip, port);
	        return true;
	    }

		/// <summary>
		/// True only after InitSyncing has recorded the completion thread and the caller is on a
		/// different thread.
		/// </summary>
		public bool PerformIocpCrossThreadCall()
		{
		    return _threadId != 0 && Thread.CurrentThread.ManagedThreadId != _threadId;
		}

		public void OnNewLog(string logname)
		{
		}

		/// <summary>
		/// Marshaled asynchronously when called off the completion thread. Records each new log
		/// name in SentLogs with Sent = 0, creating the table if needed, and leaves an existing
		/// name alone. Skipped until a database path is set.
		/// </summary>
		public void OnLogStore(string logname)
		{
			if (PerformIocpCrossThreadCall()) {
				var cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodInfo.GetCurrentMethod(), this, new object[] {logname});
				AsyncCallInThread(cp);
				return;
			}

		    if (string.IsNullOrEmpty(Database.DataFile))
		        return;

		    Query query = new Query();
			query.Execute("CREATE TABLE IF NOT EXISTS SentLogs (Name VARCHAR(256) NOT NULL, Sent INT NOT NULL);");

			string safeName = Utilities.SqlFix(logname);
			var sent = query.ExecuteScalar<string>("SELECT Sent FROM SentLogs WHERE Name = '"+safeName+"'");
			if (string.IsNullOrEmpty(sent))
			{
				query.Execute("INSERT INTO SentLogs (Name, Sent) VALUES ('" + safeName + "', 0);");
			}
		}

		/// <summary>
		/// Passes the pending log name on once, then clears it.
		/// </summary>
		public void OnOnline()
		{
			if (!string.IsNullOrEmpty(LastLog))
			{
				OnNewLog(LastLog);
				LastLog = string.Empty;
			}
		}

		/// <summary>
		/// Drops an open server connection with ManualDisconnect; does nothing when offline.
		/// </summary>
		public void ResumeStandby()
		{
		    if (IsConnected())
		    {
		        this.Server.ManualDisconnect();
		    }
		}

        /// <summary>
        /// Marshaled asynchronously off the completion thread, so the new limits apply once the
        /// queue reaches the packet.
        /// </summary>
        public void SetBandwidthLimit(long upSpeed, long downSpeed)
        {
			if (PerformIocpCrossThreadCall())			
				{
					var cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodInfo.GetCurrentMethod(), this, new object[] {upSpeed, downSpeed});
				    AsyncCallInThread(cp);
				    return;
				}

            ConnectionManager.Instance.BandwidthManager.SetBandwidth(upSpeed, downSpeed);

        }

        public void DisableBandwidthThrottling()
        {
			if (PerformIocpCrossThreadCall())			
			{
				var cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodInfo.GetCurrentMethod(), this, new object[] { });
			    AsyncCallInThread(cp);
			    return;
			}
	        Logger.DebugOutput("Disabled bandwidth throttling");
	        ConnectionManager.Instance.BandwidthManager.Disable();
        }

		public ServerConnectionType GetServerConnectionType()
		{
			if (this.Server == null) {
				return ServerConnectionType.ServerConnectionNone;
			}
			return this.Server.ServerConnectionType;
		}

		public ulong GetNumberProxySendConnections()
		{
			return this._fileManager.GetNumberProxySendConnections();
		}

		/// <summary>
		/// Copies the chosen server row's address and port into the options. Returns false for id 0
		/// or an unknown id. Settings.ServerAddress is not rebuilt here.
		/// </summary>
		public bool ChangeServerSettings(ulong serverId)
		{
			if (serverId == 0)
			{
				return false;
			}
            var servData = new ServerDataEntity();
			if (!servData.Retrieve(serverId))
			{
				Logger.DebugOutput("Error: Server with id " + serverId + " not found.");
				return false;
			}
		    Settings.SetOption("Server", servData.Address);
			Settings.SetOption("ServerPort", servData.Port);
			return true;
		}

		public bool IsSuspended
		{
			get { return _isSuspended; }
		}

		/// <summary>
		/// Requests a watcher for each team; AddFolderChange skips teams without WatchFolder.
		/// </summary>
		private bool CreateFolderChangeNotifications()
		{
			Dictionary<ulong, Team> teamList;
			WorkspaceManager.GetCopyOfAllTeams(out teamList);
			foreach (var kvp in teamList)
			{
				AddFolderChange(kvp.Value.UniqueId, kvp.Value.SharePath);
			}
			return true;
		}

		/// <summary>
		/// Turns on SQLite's full synchronous mode, then runs integrity_check, which returns "ok"
		/// for a healthy database. Any other result is logged and startup continues.
		/// </summary>
		private void InitDatabase()
		{
			Query query = new Query();

			query.Execute("PRAGMA synchronous = FULL");
            var result = query.ExecuteScalar<string>("PRAGMA integrity_check");
            if (result.ToUpper() != "OK")
            {
                Logger.Add("Corrupt Db: " + result);
            }
		}

		/// <summary>
		/// Fills ten DiscoverPeer slots and raises NumberDiscoverPeers after each one, so the count
		/// never exceeds the filled slots; CleanUp walks that count.
		/// </summary>
		private void CreateDiscoverPeers()
		{
			for (int i = 0; i < 10; i++) {
				var dp = new DiscoverPeer(this, ConnectionManager.Instance);
				DiscoverPeer.DiscoverPeers[i] = dp;
				DiscoverPeer.NumberDiscoverPeers = i + 1;
			}
		}

		/// <summary>
		/// Removes File rows at or above a fixed id, then File and Folder rows whose team no longer
		/// exists. It marks every file not in SyncError, InSync or Ignored as SyncRequired and
		/// resets attempt counters to 0.
		/// </summary>
		private void CleanFileTable()
		{
			string cmd;
            Query query = new Query();

            // Fix for updates...
            cmd = "Delete From File Where UniqueId >= 9223372036000000000";
            query.Execute(cmd);

            cmd = "Delete From File Where TeamUniqueId Not In (Select UniqueId From Team)";
            query.Execute(cmd);

            cmd = "Delete From Folder Where TeamUniqueId Not In (Select UniqueId From Team)";
            query.Execute(cmd);

			cmd = "Update File Set SyncStatus = "+(int)FileSyncStatus.SyncRequired+" " +
				"Where SyncStatus Not In ("+(int)FileSyncStatus.SyncError +", "+(int)FileSyncStatus.InSync+", "+(int)FileSyncStatus.Ignored+")";
			query.Execute(cmd);

			cmd = "Update File Set SyncAttempts = 0 Where SyncAttempts != 0";
			query.Execute(cmd);
		}

		/// <summary>
		/// Replays every stored LongOperation and deletes each one after it runs. It uses
		/// _fileManager, so Init must have set it.
		/// </summary>
		private void DoPendingOperations()
		{
			var longOps = new EntityVector<LongOperation>();
			longOps.RetrieveRecordsWhere(string.Empty);
			foreach (var longOp in longOps)
			{
				Logger.DebugOutput("Do pending operation " + longOp.LogString());
				longOp.DoOperation(_fileManager);
				longOp.Delete();
			}
		}

		/// <summary>
		/// The "Global" prefix puts the named event in the machine-wide namespace, so other
		/// processes can open it by name.
		/// </summary>
		private void CreateIPCServerConnectedEvent()
		{
			_ipcServerConnected = new EventWaitHandle(false, EventResetMode.ManualReset, "Global" + Utilities.DirectorySeparator + "lormevioIPCServerConnected");
		}

		/// <summary>
		/// Machine-wide named mutex, created without taking ownership.
		/// </summary>
		private void CreateNamedMutex()
		{
			_runningMutex = new Mutex(false, "Global" + Utilities.DirectorySeparator + "LormevioRunningMutex");
		}

		/// <summary>
		/// Asks each watcher to queue the files already on disk.
		/// </summary>
		private void ScanForNewFiles()
		{
			foreach (var fc in _folderChanges)
			{
				fc.AddAllExisting();
			}
            
		}

		/// <summary>
		/// Walks from the top down so the shift in Remove never skips an entry. For example, with
		/// complete entries at 1 and 2, removing 2 first leaves entry 1 at its index.
		/// </summary>
		private void RemoveAllComplete()
		{
			for (int i = WaitObjectCount - 1; i >= 0; i--) {
				if (_events[i].Complete) {
					Remove(i);
				}
			}
		}
	}
}
