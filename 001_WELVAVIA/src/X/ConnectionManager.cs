/*
 * Creates, tracks and tears down this node's peer and server connections, choosing between direct,
 * proxy and STUNT connections for each peer. Outgoing links come from GetBestConnection,
 * GetConnection, GetStuntConnection and GetNewServerConnection. Incoming ones arrive from the
 * listening thread (OnDirectConnection) and from server messages (OnProxyRequest, OnStuntRequest),
 * and AcceptDirectConnection registers and starts them. Links are kept in _activeConnections under
 * _connectionsLock, numbered from the shared _index counter, and released through the two-step
 * OnFinishedWithConnection. Data on links that use _myCallback is routed by its first byte to
 * handlers added with RegisterProtocolConsumer, so StartListening must run before incoming traffic
 * is handled.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using System.Xml;
using System.Text;

namespace WELVAVIA.X
{
	public class ConnectionManager
	{
		#region Private Members
		/// <summary>
		/// Guards _activeConnections; AddConnection, RemoveConnection and the
		/// DisconnectServerConnections sweep all take it.
		/// </summary>
		private readonly object _connectionsLock = new object();
		private BandwidthManager _bandwidthManager;
		WorkspaceManager _workspaceManager;
		private List<DiscoverRespond> _discoverResponds;
		private List<Peer> _initialOnlinePeers;
		private List<Connection> _activeConnections;
		private Connection.Callback _myCallback;
		/// <summary>
		/// Maps the first byte of an incoming message to its consumer delegate;
		/// RegisterProtocolConsumer creates it on first use, so it stays null until something
		/// registers.
		/// </summary>
		private Dictionary<byte, Connection.ConnectionEventHandler> _protocolHandlers;
		private QuickWaitThread _quickWaitThread;
		private EventManager _eventManager;
		private StuntManager _stuntManager;
		/// <summary>
		/// Running counter for Connection.Index; every use is a post-increment, so the first
		/// connection numbered gets 0.
		/// </summary>
		private UInt64 _index;
		#endregion

		#region Public Members
		/// <summary>
		/// Send limits loaded by Init; in this class only MaxSendProxyConnections is checked, in
		/// OnProxyRequest.
		/// </summary>
		public UInt64 MaxSendConnections;
		public UInt64 MaxSendDirectConnections;
		public UInt64 MaxSendProxyConnections;
		public UInt64 MaxSendStuntConnections;
		public UInt64 MaxSendLargeFileProxyConnections;
		public UInt64 MaxSendLargeFileStuntConnections;
		#endregion

		#region Constructor
		/// <summary>
		/// Also publishes itself as the static Instance and subscribes to local-peer creation so
		/// the STUNT identity can be filled once the local peer exists. _myCallback is the shared
		/// callback for accepted and finishing links: reads go to protocol routing and disconnects
		/// come back to OnFinishedWithConnection.
		/// </summary>
		public ConnectionManager(EventManager eventManager, WorkspaceManager workspaceManager)
		{
			_eventManager = eventManager;
			_workspaceManager = workspaceManager;
			_bandwidthManager = new BandwidthManager(eventManager);
			_stuntManager = new StuntManager();
			_index = 0;
			_instance = this;

			_activeConnections = new List<Connection>();

			_discoverResponds = new List<DiscoverRespond>();

			_initialOnlinePeers = new List<Peer>();
		
			_myCallback = new Connection.Callback();
			_myCallback.OnRead = OnRead;
			_myCallback.OnDisconnect = OnFinishedWithConnection;

			_workspaceManager.RegisterLocalPeerCreatedEvent(OnLocalPeerCreated);
		}
		#endregion

		#region Destructor
		~ConnectionManager()
		{
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Reads the six limits from settings and, when a stored server row is flagged primary,
		/// switches the event manager to that server. An exception in any of these steps resets all
		/// six limits to 50, 40, 10, 10, 3 and 3, including the ones already read.
		/// </summary>
		public void	Init()
		{
			try {
				MaxSendConnections = _eventManager.Settings.GetOptionULong("MaxSendConnections");
				MaxSendDirectConnections = _eventManager.Settings.GetOptionULong("MaxSendDirectConnections");
				MaxSendProxyConnections = _eventManager.Settings.GetOptionULong("MaxSendProxyConnections");
				MaxSendStuntConnections = _eventManager.Settings.GetOptionULong("MaxSendStuntConnections");
				MaxSendLargeFileProxyConnections = _eventManager.Settings.GetOptionULong("MaxSendLargeFileProxyConnections");
				MaxSendLargeFileStuntConnections = _eventManager.Settings.GetOptionULong("MaxSendLargeFileStuntConnections");

				UInt64 primaryServerUniqueId = 0;

				ServerDataEntity serverDataEntity = new ServerDataEntity();
				if(serverDataEntity.RetrieveWhere("Where PrimaryServer=1") == true) {
					primaryServerUniqueId = serverDataEntity.UniqueId;
					_eventManager.ChangeServerSettings(primaryServerUniqueId);
				}
			}
			catch(Exception) {
				Logger.Add("Error during ConnectionManager.Init(). Use default settings", true);
				MaxSendConnections = 50;
				MaxSendDirectConnections = 40;
				MaxSendProxyConnections = 10;
				MaxSendStuntConnections = 10;
				MaxSendLargeFileProxyConnections = 3;
				MaxSendLargeFileStuntConnections = 3;
			}
		}

		/// <summary>
		/// Picks the connection kind that discovery recorded in peer.CanConnectTo: proxy for
		/// DC_CANT_CONNECT, direct for DC_DIRECT_CONNECT and STUNT for DC_STUNT_CONNECT. Any other
		/// value returns false without creating a connection.
		/// </summary>
		public bool GetBestConnection(Peer peer, Connection.Callback callback)
		{
			switch(peer.CanConnectTo)
			{
				case Peer.PeerConnectionType.DC_CANT_CONNECT:
				{
					Connection conn = new Connection(_eventManager, _bandwidthManager);
					AddConnection(conn);
					return conn.ProxyConnect(peer, callback);
				}
				case Peer.PeerConnectionType.DC_DIRECT_CONNECT:
				{
					Connection conn = new Connection(_eventManager, _bandwidthManager);
					AddConnection(conn);
					return conn.Connect(peer, callback);
				}
				case Peer.PeerConnectionType.DC_STUNT_CONNECT:
				{
					Connection conn = new Connection(_eventManager, _bandwidthManager);
					AddConnection(conn);
	
					// The lambdas capture the variable conn, not its current value.
					// GetStuntConnection overwrites conn through ref with the connection it
					// creates, so both callbacks act on that new one. The placeholder added above
					// is removed first, and on timeout the caller's callback is reused for a proxy
					// fallback.
					Connection.Callback clb = new Connection.Callback ();
					clb.OnConnect = (con) => StuntCallbackConnect(conn, callback, peer);
					clb.OnConnectTimeout = (con) => StuntCallbackConnectTimeout(conn, callback, peer);
					RemoveConnection(conn);
					return GetStuntConnection(peer, clb, ref conn);
				}
			}
			return false;
		}

		/// <summary>
		/// Hands the new connection back in retConn even when the connect call fails, so the caller
		/// can release it. retConn stays null for a null peer or an unhandled type. ip is passed on
		/// only for direct connections.
		/// </summary>
		public bool GetConnection(Peer peer, ConnectionType type, Connection.Callback callback, out Connection retConn, int ip = 0)
		{
			retConn = null;
			if(peer == null)
			{
				return false;
			}
			switch(type)
			{
				case ConnectionType.ProxyRequestConnection:
				{
					Connection conn = new Connection(_eventManager, _bandwidthManager);
					conn.Index = _index++;
					AddConnection(conn);
					retConn = conn;
					// Proxy requests get a fixed 45 second connect timeout instead of the
					// configured one.
					conn.SetConnectTimeout(45000);
					return conn.ProxyConnect(peer, callback);
				}
				case ConnectionType.StuntRequestConnection:
				{
					// The caller's callback is copied and only OnConnect is wrapped, so
					// StuntCallbackConnect can mark the peer as STUNT-capable and re-register the
					// link before the caller's OnConnect runs.
					Connection.Callback clb = new Connection.Callback ();
					clb.CopyFrom (callback);
					clb.OnConnect = (con) => StuntCallbackConnect(con, callback, peer);
					return GetStuntConnection(peer, clb, ref retConn);
				}
				case ConnectionType.DirectConnection:
				{
					Connection conn = new Connection(_eventManager, _bandwidthManager);
					conn.Index = _index++;
					AddConnection(conn);
					retConn = conn;
					conn.SetConnectTimeout(_eventManager.Settings.ConnectTimeout);
					return conn.Connect(peer, callback, ip);
				}
			}
			return false;
		}
			
		public bool GetStuntConnection(Peer peer, Connection.Callback callback, ref Connection retConn)
		{
			if(peer == null) {
				return false;
			}

			UpdateStuntInfo();

			Connection conn = new Connection(_eventManager, _bandwidthManager);
			conn.Index = _index++;
			AddConnection(conn);
			retConn = conn;

			conn.PrepareStuntConnect(callback);

			if (String.Compare(peer.Version, "3.0.000.000", true) < 0) {
				Logger.DebugOutput("Target peer does not support STUNT");
				peer.SetStuntTested();
				callback.OnConnectTimeout(conn);
				return false;
			}

			if(_eventManager.Settings.DisableStunt) {
				Logger.DebugOutput("Stunt is disabled, not attempting connection");
				peer.SetStuntTested();
				callback.OnConnectTimeout(conn);
				return false;
			}

			conn.SetConnectTimeout(_eventManager.Settings.ConnectTimeout);
			STUNT_RESPONSE response;


			// The STUNT manager reports the finished socket through this delegate; it always
			// completes conn and ignores the Connection argument. The method returns true when the
			// request is accepted (STUNT_OK), before the link is up.
			STUNTCompleteCallback stuntCompleteCallback = (Socket socket, UInt64 peerId, Connection c) => conn.StuntComplete(socket, peerId, conn);

			response = _stuntManager.RequestConnection(stuntCompleteCallback, peer.UniqueId, true);

			peer.SetStuntTested();
			return response == STUNT_RESPONSE.STUNT_OK;
		}

		/// <summary>
		/// Off the IOCP thread, the call is packed with its own MethodBase and arguments and re-run
		/// there through CallInThread, and its boxed result is returned, so the code below only
		/// runs on that thread. The command supplies the callback, and the ProxyServerForced option
		/// set to "1" turns on DoProxyConnect.
		/// </summary>
		public bool GetNewServerConnection(ServerCommand command)
		{
			if(_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, new object[] { command } );
				return (bool)(_eventManager.CallInThread(packet));
			}
			Connection conn = new Connection(_eventManager, _bandwidthManager);
			Connection.Callback thecallback = new Connection.Callback();
			command.GetCallback(ref thecallback);

			conn.Index = _index++;
			conn.DoProxyConnect = _eventManager.Settings.GetOption("ProxyServerForced") == "1" ? true : false;
			AddConnection(conn);

			if(!_eventManager.CreateServerAddress())
			{
				return false;
			}

			return conn.ServerConnect(thecallback);
		}
		/// <summary>
		/// Same thread marshalling as the other overload, but the caller supplies the callback, the
		/// result of CreateServerAddress is not checked and DoProxyConnect is not set here.
		/// </summary>
		public bool GetNewServerConnection(Connection.Callback callback)
		{
			if(_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, new object[] { callback } );
				return (bool)(_eventManager.CallInThread(packet));
			}
			Connection conn = new Connection(_eventManager, _bandwidthManager);

			conn.Index = _index++;

			_eventManager.CreateServerAddress();

			AddConnection(conn);
			return conn.ServerConnect(callback);
		}

		public bool IsOnline()
		{
			return _workspaceManager.IsOnline();
		}

		/// <summary>
		/// Several consumers for one id are combined into a multicast delegate, so OnRead invokes
		/// all of them, in registration order, on the same connection.
		/// </summary>
		public void RegisterProtocolConsumer(byte protocolId, Connection.ConnectionEventHandler protocolConsumer)
		{
			if(_protocolHandlers == null)
			{
				_protocolHandlers = new Dictionary<byte, Connection.ConnectionEventHandler>();
			}
			if(!_protocolHandlers.ContainsKey(protocolId))
			{
				_protocolHandlers[protocolId] = protocolConsumer;
			}
			else
			{
				_protocolHandlers[protocolId] += protocolConsumer;
			}
		}
		/// <summary>
		/// Creates the listening thread, settles the port, then registers the event and
		/// server-message handlers. Example: a stored port of 80 with TryOtherListeningPorts = 1
		/// becomes 27015, PortSelection may pick another, and because the result differs from 80
		/// the GUI is sent a ListeningPortChanged event and the setting is saved. A port of -1
		/// skips selection and goes to the thread unchanged.
		/// </summary>
		public void StartListening()
		{
			_quickWaitThread = new QuickWaitThread(this);

			int portCandidate = _eventManager.Settings.GetOptionInt("PeerListeningPort");
			int initialPort = portCandidate;

			if(portCandidate >= 0 && portCandidate < 1024 && _eventManager.Settings.GetOptionInt("TryOtherListeningPorts") == 1) 
			{
				portCandidate = 27015;
			}
			if(portCandidate > 65535) 
			{
				Logger.Add("Listening port had value greater than 65535 (" + portCandidate.ToString() + "), data.db may be corrupt", true);

				// Use "default" port.
				portCandidate = 27015;
			}
			if(portCandidate != -1 && _eventManager.Settings.GetOptionInt("TryOtherListeningPorts") == 1) 
			{
				portCandidate = _quickWaitThread.PortSelection(portCandidate);

				if(portCandidate != initialPort) 
				{	

					ListeningPortChangedEvent eventt = new ListeningPortChangedEvent();
					eventt.Event = EventType.ListeningPortChanged;

					_eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(eventt);

					_eventManager.GuiWorkerComm.NotifySubscriber();

					Logger.DebugOutput("Leaving port selection using: " + portCandidate.ToString());
				}
					
				// Saved even when unchanged, so the next start begins from the chosen port.
				_eventManager.Settings.SetOption("PeerListeningPort", portCandidate);
			}

			_quickWaitThread.Port = portCandidate;
			_quickWaitThread.Start();
			_workspaceManager.RegisterPeerEvents(OnPeerChange);
			_eventManager.Server.RegisterObjectHandler("PROXY_REQUEST", OnProxyRequest);
			_eventManager.Server.RegisterObjectHandler("STUNT_REQUEST", OnStuntRequest);
			_workspaceManager.RegisterOnlineNotification(OnOnline);
			// Messages whose first byte is 13 go to CreateDiscoverRespond.
			RegisterProtocolConsumer(13, CreateDiscoverRespond);
		}
		public void StopListening()
		{
			_quickWaitThread.Stop();
			// Waits at most 3 seconds for the listening thread to end.
			_quickWaitThread.Wait(3000);
		}
		/// <summary>
		/// Takes a freshly accepted socket and attaches _myCallback at once, but posts registration
		/// and start to the event thread asynchronously. AcceptDirectConnection is looked up by
		/// name through reflection, so renaming it breaks this path.
		/// </summary>
		public void OnDirectConnection(Socket socket)
		{
			Connection conn = new Connection(_eventManager, _bandwidthManager);
			conn.Accept(socket, _myCallback);
			var method = typeof(ConnectionManager).GetMethod("AcceptDirectConnection");
			CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, method, this, new object[] { conn });
			_eventManager.AsyncCallInThread(packet);
		}
		/// <summary>
		/// Server message asking this node to open a proxy connection. It is dropped without an
		/// answer while the proxy send count is at or above MaxSendProxyConnections, and both
		/// attributes are parsed with UInt64.Parse, which throws on non-numeric text.
		/// </summary>
		public void OnProxyRequest(XmlElement element)
		{
			if(_eventManager.GetNumberProxySendConnections() >= MaxSendProxyConnections) {
				Logger.Add("Got a request for a proxy . But there are currently too many file transfers via proxy. Do not answer to the request.", false, false);
				return;
			}


			Connection conn = new Connection(_eventManager, _bandwidthManager);
			conn.Index = _index++;
			AddConnection(conn);

			// Do the actual connect
			conn.RespondToProxyConnect(UInt64.Parse(element.GetAttribute("ConnectionUniqueId")),
				UInt64.Parse(element.GetAttribute("UserUniqueId")), _myCallback);
		}

		/// <summary>
		/// Two-step release used by every owner of a connection. A connected link is switched to
		/// _myCallback and only its send side is shut down. When the disconnect comes back through
		/// _myCallback.OnDisconnect this method runs again, the link is no longer connected, and it
		/// is removed from the list and from the event manager. Types outside the six listed are
		/// left untouched.
		/// </summary>
		public void OnFinishedWithConnection(Connection conn)
		{
			if(conn == null)
			{
				return;
			}
			switch(conn.GetConnectionType())
			{
				case ConnectionType.DirectConnection:
				case ConnectionType.ProxyRequestConnection:
				case ConnectionType.StuntRequestConnection:
				case ConnectionType.ProxyServerConnection:
				case ConnectionType.StuntReceiveConnection:
				case ConnectionType.StuntRespondConnection:
				{
					conn.SetCallback(_myCallback);
					if(conn.GetConnectionState() == ConnectionState.Connected)
					{
						// Initiate the dis-connect
						conn.Disconnect(SocketShutdown.Send);
					}
					else
					{
						// Disconnect is complete. Remove connection.
						RemoveConnection(conn);
						_eventManager.Remove(conn);
					}
					break;
				}
				default:
				{
					break;
				}
			}
		}
		/// <summary>
		/// Called by a DiscoverRespond when it ends, so _discoverResponds no longer holds it.
		/// </summary>
		public void OnFinishedWithDiscoverRespond(DiscoverRespond discoverRespond)
		{
			_discoverResponds.Remove(discoverRespond);
		}

		/// <summary>
		/// Fills the buffer used as the STUNT authentication key. Bytes 0-7 hold the local peer id,
		/// and from byte 8 come the username (cut to 15 characters) and a zero terminator; the 16
		/// bytes from offset 8 are then encrypted in place as one AES block under the server's
		/// symmetric key. Example: "alice" fills bytes 8-12, byte 13 is 0 and bytes 14-23 stay 0
		/// from the clear. The buffer must be at least 24 bytes.
		/// </summary>
		public void CreateStuntSignature(byte[] signature)
		{
			Array.Clear(signature, 0, signature.Length);

			Buffer.BlockCopy(BitConverter.GetBytes(_workspaceManager.LocalPeerUniqueId()), 0, signature, 0, 8);
			String username = _workspaceManager.LocalPeerUsername();
			if(username.Length > 15)
			{
				username = username.Substring(0, 15);
			}
			Buffer.BlockCopy(UTF8Encoding.UTF8.GetBytes(username), 0, signature, 8, username.Length);
			signature[8 + username.Length] = 0;
			AesEngine engine = new AesEngine();
			engine.Init(true, new KeyParameter(_eventManager.Server.SymmetricKey()));
			engine.ProcessBlock(signature, 8, signature, 8);
		}

		public void DisconnectServerConnections()
		{
			lock(_connectionsLock)
			{
				// The list stays locked for the whole sweep, and each connection decides for
				// itself whether it is a server link.
				foreach (var conn in _activeConnections)
				{
					conn.DisconnectIfServer();
				}
			}
		}

		public void OnPeerStoredObjectQuotaExceeded(List<UInt64> peerUniqueIds)
		{
			foreach(var peerUniqueId in peerUniqueIds)
			{
				Peer peer;
				// Ids with no local peer are skipped.
				if(_workspaceManager.GetPeer(out peer, peerUniqueId))
				{
					peer.StoredFileLimitExceded = true;
				}
			}
		}
		#endregion

		#region Internal methods
		/// <summary>
		/// Runs once a STUNT link is up. It records that the peer is reachable by STUNT, marks the
		/// link connected and gives it the caller's callback before forwarding OnConnect.
		/// </summary>
		public void StuntCallbackConnect(Connection connection, Connection.Callback callback, Peer peer)
		{
			Logger.DebugOutput("ConnectionManager.StuntCallbackConnect. Set Connection type of peer"+ peer.UsernameAndDevice() + " to DC_STUNT_CONNECT");
			peer.SetConnectionType(Peer.PeerConnectionType.DC_STUNT_CONNECT);
			// The link may already be in the list from GetStuntConnection, so any existing entry is
			// dropped before adding it.
			RemoveConnection(connection);
			AddConnection(connection);
			connection.State = ConnectionState.Connected;
			connection.SetCallback(callback);
			if(callback.OnConnect != null) {
				callback.OnConnect(connection);
			}
		}

		/// <summary>
		/// STUNT failed: the STUNT link is released and a new proxy connection is tried with the
		/// caller's original callback; the proxy result is not checked here.
		/// </summary>
		public void StuntCallbackConnectTimeout(Connection connection, Connection.Callback callback, Peer peer) {
			OnFinishedWithConnection(connection);
			Connection conn = new Connection(_eventManager, _bandwidthManager);
			AddConnection(conn);
			conn.ProxyConnect(peer, callback);
		}

		/// <summary>
		/// Server message from a peer that wants a STUNT link to this node. With STUNT disabled, it
		/// sends a rejection, waits up to 3 seconds for it and stores the error. Otherwise it
		/// prepares a StuntRespondConnection that is not yet in _activeConnections. The STUNT
		/// manager completes it through StuntComplete, and ReceivedStuntConnectionSuccess then
		/// registers it. On STUNT_OK no response is sent from here.
		/// </summary>
		public void OnStuntRequest(XmlElement xml)
		{

			Logger.DebugOutput("Another peer is attempting a STUNT connection with us");
			STUNT_RESPONSE response = STUNT_RESPONSE.STUNT_REJECTED;

			// Respond to request
			string sourcePeerId = xml.GetAttribute("SourcePeerId");
			if(sourcePeerId == null) {
				Logger.DebugOutput("Error receiving a STUNT connection, no SourcePeerId given");
				return;
			}

			UInt64 sourcePeerIdValue = UInt64.Parse(sourcePeerId);

			if(_eventManager.Settings.DisableStunt) {
				Logger.DebugOutput("Stunt is disabled -> rejecting this connection.");

				P2PError error = new StuntConnectionResponsePersistent(_eventManager.Server, sourcePeerIdValue, (int)STUNT_RESPONSE.STUNT_REJECTED).SynchronousExecute(_eventManager, 3000);
				_eventManager.SetLastError(error);
				return;
			}

			UpdateStuntInfo();
			Connection connection = new Connection(_eventManager, _bandwidthManager);
			connection.Index = _index++;
			Connection.Callback callback = new Connection.Callback();
			// This callback only gets called if we connect, callback.read is required to read the data,
			// and since that is not present, protocol data will go undetected.
			callback.OnConnect = ReceivedStuntConnectionSuccess;
			connection.SetCallback(callback);
			connection.ConnectionType = ConnectionType.StuntRespondConnection;
			connection.State = ConnectionState.Connecting;

			// false marks this side as the responder; GetStuntConnection passes true when it
			// starts the exchange.
			response = _stuntManager.RequestConnection(connection.StuntComplete, sourcePeerIdValue, false);
			if(response != STUNT_RESPONSE.STUNT_OK)
			{
				Logger.DebugOutput("STUNT connection request was rejected by the STUNTManager with response code " + response);

				// Event though we are rejecting this connection, we still need to send a response.
				new StuntConnectionResponsePersistent(_eventManager.Server, sourcePeerIdValue, (int)response).Execute();
				return;
			}

		}

		/// <summary>
		/// Switches the responding link to _myCallback so its bytes reach protocol routing, then
		/// registers and starts it like an accepted socket.
		/// </summary>
		public void ReceivedStuntConnectionSuccess(Connection connection)
		{
			connection.State = ConnectionState.Connected;
			connection.ConnectionCallback = _myCallback;
			AcceptDirectConnection(connection);
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Pushes the STUNT server addresses from settings on every call. The unique id and the
		/// authentication key (the 24-byte signature as hex) are set only once the local peer id is
		/// non-zero, which is why OnLocalPeerCreated calls this again.
		/// </summary>
		public void UpdateStuntInfo()
		{
			Logger.DebugOutput("Updated STUNT info");

			_stuntManager.SetServer(_eventManager.Settings.GetOption("StuntServerAddress"), _eventManager.Settings.GetOption("StuntServerPort"));
			_stuntManager.SetSTUNT1(_eventManager.Settings.GetOption("Stunt1Address"), _eventManager.Settings.GetOption("Stunt1Port"));
			_stuntManager.SetSTUNT2(_eventManager.Settings.GetOption("Stunt2Address"), _eventManager.Settings.GetOption("Stunt2Port"));
			_stuntManager.SetLoggingCallback(StuntDummyLog);

			if(_workspaceManager.LocalPeerUniqueId() == 0)
			{
				Logger.DebugOutput("No peer information is available to pass to STUNT yet");
				return;
			}

			_stuntManager.SetUniqueId(_workspaceManager.LocalPeerUniqueId());

			byte[] signature = new byte[24];
			CreateStuntSignature(signature);
			_stuntManager.SetAuthenticationKey(Utilities.ToHex(signature));
		}

		void StuntDummyLog(string info)
		{
			Logger.DebugOutput(info);
		}
		#endregion

		#region Event Handler

		public void OnLocalPeerCreated(Peer peer)
		{
			UpdateStuntInfo();
		}
			
		#endregion Event Handler

		#region Class Properties
		/// <summary>
		/// Hands out the current index and advances the counter shared with the connections
		/// numbered here.
		/// </summary>
		public UInt64 GetNextConnectionIndex()
		{
			return _index++;
		}

		public ServerConnection ServerConnection()
		{
			return _eventManager.Server;
		}

		public BandwidthManager BandwidthManager
		{
			get
			{
				return _bandwidthManager;
			}
		}

		public WorkspaceManager WorkspaceManager
		{
			get
			{
				return _workspaceManager;
			}
		}
		/// <summary>
		/// STUNT responder links keep the index they got in OnStuntRequest; all others get a new
		/// one here. The log line is wrapped so that an exception while reading the remote address
		/// never stops the connection from starting.
		/// </summary>
		public void AcceptDirectConnection(Connection connection)
		{
			AddConnection(connection);
			if(connection.ConnectionType != ConnectionType.StuntRespondConnection)
			{
				connection.Index = _index++;
			}

			try {
				Logger.DebugOutput(String.Format("Accepted direct connection from {0} with index {1}", connection.GetIpAddress(), connection.Index));
			} catch(Exception) {

			}

			connection.StartMainThreadWork();
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Any peer going online or offline restarts every idle discovery worker; peers going
		/// offline also leave _initialOnlinePeers.
		/// </summary>
		void OnPeerChange(Peer peer)
		{
			// Peer has come online or gone offline
			DiscoverPeer.StartAll();
			if(peer.Online == 0)
			{
				_initialOnlinePeers.Remove(peer);
			}
		}

		void OnOnline()
		{
			DiscoverPeer.StartAll();
		}

		/// <summary>
		/// Rebuilds _initialOnlinePeers from the online peers not already known to be directly
		/// reachable, and resets their STUNT attempt count.
		/// </summary>
		void PopulateInitialOnlinePeers()
		{
			_initialOnlinePeers.Clear();

			Dictionary<UInt64, Peer> peers;
			_workspaceManager.GetAllPeers(out peers);
			foreach(var peer in peers)
			{
				if(peer.Value.Online == 1 && peer.Value.CanConnectTo != Peer.PeerConnectionType.DC_DIRECT_CONNECT)
				{
					peer.Value.NumStuntAttempts = 0;
					_initialOnlinePeers.Add(peer.Value);
				}
			}
		}

		void AddConnection(Connection connection)
		{
			lock(_connectionsLock)
			{
				_activeConnections.Add(connection);
			}
		}
		void RemoveConnection(Connection connection)
		{
			lock(_connectionsLock)
			{
				_activeConnections.Remove(connection);
			}
		}
		/// <summary>
		/// Dispatches on the first byte, which is peeked so it stays in the buffer for the handler
		/// to read with the rest of the message. An empty buffer or a disconnected link does
		/// nothing. Unknown ids are only logged.
		/// </summary>
		private void OnRead(Connection connection)
		{
			if(connection.GetDataSize() > 0 && connection.IsConnected() == true)
			{
				byte[] protocolId = new byte[1];
				connection.PeekData(ref protocolId, 1);
				byte id = protocolId[0];
				if(_protocolHandlers.ContainsKey(id))
				{
					_protocolHandlers[id](connection);
				}
				else
				{
					Logger.Add("Received undefined protocol id " + id.ToString(), true);
				}
			}
		}

		private void CreateDiscoverRespond(Connection connection)
		{
			// Unfinished responders are held in _discoverResponds until they call
			// OnFinishedWithDiscoverRespond.
			DiscoverRespond discoverRespond = new DiscoverRespond(_workspaceManager, this);
			// check if dr has finished after first OnIncomingDiscoverQuery
			if(!(discoverRespond.OnIncomingDiscoverQuery(connection)))
			{
				_discoverResponds.Add(discoverRespond);
			}
		}

		/// <summary>
		/// Set in the constructor, so it refers to the most recently built manager.
		/// </summary>
		private static ConnectionManager _instance;
		public static ConnectionManager Instance
		{
			get
			{
				return _instance;
			}
		}
		#endregion
	}
}
