/*
 * Creates, tracks and tears down peer-to-peer and server connections. It chooses between direct,
 * proxy and STUNT routes, either from a peer's recorded connection type or from an explicit
 * ConnectionType, and adds each new Connection to _activeConnections. Incoming sockets, proxy
 * requests and STUNT requests are accepted and end up in AcceptDirectConnection, which hands the
 * connection to its main-thread work. Inbound reads are routed by their first byte to handlers
 * registered through RegisterProtocolConsumer; StartListening registers the discovery handler. One
 * shared callback, _myCallback, routes reads to OnRead and disconnects to
 * OnFinishedWithConnection, and the _index counter numbers connections.
 */
using Org.BouncyCastle.Crypto.Engines;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Reflection;

namespace WELVAVIA.X
{
    /// <summary>
    /// Central connection registry. The constructor publishes the newest instance through Instance,
    /// so only one instance is expected to exist.
    /// </summary>
    public class
        ConnectionManager
    {
        /// <summary>
        /// Created in the constructor and passed to every Connection built here, so all of them
        /// share one bandwidth manager.
        /// </summary>
        private BandwidthManager _bandwidthManager;

        // Maximum connections allowed at the same time.
        public ulong MaxSendConnections;
        /// <summary>
        /// Loaded in Init, or set to defaults when Init fails. Of these limits, this class only
        /// reads MaxSendProxyConnections, in OnProxyRequest.
        /// </summary>
        public ulong MaxSendDirectConnections;
        public ulong MaxSendProxyConnections;
        public ulong MaxSendStuntConnections;
        public ulong MaxSendLargeFileProxyConnections;
        public ulong MaxSendLargeFileStuntConnections;

        private WorkspaceManager _workspaceManager;
        /// <summary>
        /// Holds DiscoverRespond objects whose first OnIncomingDiscoverQuery call returned false.
        /// They are released through OnFinishedWithDiscoverRespond.
        /// </summary>
        private List<DiscoverRespond> _discoverResponds;
        private List<Peer> _initialOnlinePeers;
        /// <summary>
        /// Every connection this class creates or accepts is added here. Entries leave through
        /// OnFinishedWithConnection, or through the remove-and-add in StuntCallbackConnect.
        /// </summary>
        private List<Connection> _activeConnections;
        private Connection.Callback _myCallback;
        /// <summary>
        /// Maps the first byte of an inbound message to a handler. It stays null until the first
        /// RegisterProtocolConsumer call, so OnRead relies on StartListening having run first.
        /// </summary>
        private Dictionary<byte, Connection.ConnectionEventHandler> _protocolHandlers;
        private QuickWaitThread _quickWaitThread;
        private EventManager _eventManager;
        private StuntManager _stuntManager;
        /// <summary>
        /// Counter that increases on each use and supplies Connection.Index values.
        /// GetNextConnectionIndex draws from the same counter, so indexes never repeat within one
        /// instance.
        /// </summary>
        private ulong _index;
        private static ConnectionManager _instance;

        public static ConnectionManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Builds the collections and the shared callback, and hooks OnLocalPeerCreated so STUNT
        /// credentials are refreshed as soon as a local peer exists. Limits and server settings are
        /// not loaded until Init is called.
        /// </summary>
        public ConnectionManager(EventManager eventManager, WorkspaceManager workspaceManager)
        {
            _eventManager = eventManager;
            _workspaceManager = workspaceManager;
            _bandwidthManager = new BandwidthManager(eventManager);
            _stuntManager = new StuntManager();
            _index = 0;
            ConnectionManager._instance = this;

            // Initialization
            _activeConnections = new List<Connection>();
            _discoverResponds = new List<DiscoverRespond>();
            _initialOnlinePeers = new List<Peer>();

            _myCallback = new Connection.Callback();
            _myCallback.OnRead = OnRead;
            _myCallback.OnDisconnect = OnFinishedWithConnection;

            _workspaceManager.RegisterLocalPeerCreatedEvent(new PeerEventHandler(OnLocalPeerCreated));
        }

        ~ConnectionManager()
        {
        }

        /// <summary>
        /// Reads the six connection limits from settings and, if a server row is flagged as
        /// primary, applies its settings. Any exception in this block resets all six limits to
        /// fixed defaults, including values that were already read successfully.
        /// </summary>
        public void Init()
        {
            try
            {
                MaxSendConnections = _eventManager.Settings.GetOptionULong("MaxSendConnections");
                MaxSendDirectConnections = _eventManager.Settings.GetOptionULong("MaxSendDirectConnections");
                MaxSendProxyConnections = _eventManager.Settings.GetOptionULong("MaxSendProxyConnections");
                MaxSendStuntConnections = _eventManager.Settings.GetOptionULong("MaxSendStuntConnections");
                MaxSendLargeFileProxyConnections = _eventManager.Settings.GetOptionULong("MaxSendLargeFileProxyConnections");
                MaxSendLargeFileStuntConnections = _eventManager.Settings.GetOptionULong("MaxSendLargeFileStuntConnections");
                ulong primaryServerId = 0;
                ServerDataEntity entity = new ServerDataEntity();
                // When no row matches, primaryServerId stays 0 and the server settings are left
                // unchanged.
                if (entity.RetrieveWhere("Where PrimaryServer=1"))
                {
                    primaryServerId = entity.UniqueId;
                    _eventManager.ChangeServerSettings(primaryServerId);
                }
            }
            catch
            {
                // The fallback keeps the total at 50, split as 40 direct and 10 proxy, with
                // tighter caps of 3 for large-file proxy and large-file STUNT sends.
                Logger.Add("Error during ConnectionManager.Init(). Use default settings", true, false);
                MaxSendConnections = 50;
                MaxSendDirectConnections = 40;
                MaxSendProxyConnections = 10;
                MaxSendStuntConnections = 10;
                MaxSendLargeFileProxyConnections = 3;
                MaxSendLargeFileStuntConnections = 3;
            }
        }

        /// <summary>
        /// Chooses the transport from the connection type recorded on the peer. Direct and proxy
        /// connections are added to _activeConnections and started immediately. Any other type
        /// returns false without creating a connection.
        /// </summary>
        public bool GetBestConnection(Peer peer, Connection.Callback callback)
        {
            switch (peer.CanConnectTo)
            {
                case Peer.PeerConnectionType.DC_DIRECT_CONNECT:
                    Connection directConn = new Connection(_eventManager, _bandwidthManager);
                    _activeConnections.Add(directConn);
                    return directConn.Connect(peer, callback, 0);

                case Peer.PeerConnectionType.DC_CANT_CONNECT:
                    Connection proxyConn = new Connection(_eventManager, _bandwidthManager);
                    _activeConnections.Add(proxyConn);
                    return proxyConn.ProxyConnect(peer, callback);

                case Peer.PeerConnectionType.DC_STUNT_CONNECT:
                    Connection stuntConnection = new Connection(_eventManager, _bandwidthManager);
                    _activeConnections.Add(stuntConnection);
                    Connection.Callback stuntCallback = new Connection.Callback();
                    // Both delegates capture the local variable stuntConnection rather than its
                    // current value. Because GetStuntConnection reassigns that variable through
                    // ref, the delegates act on the Connection created there.
                    stuntCallback.OnConnect = delegate(Connection conn)
                    {
                        StuntCallbackConnect(stuntConnection, callback, peer);
                    };
                    stuntCallback.OnConnectTimeout = delegate(Connection conn)
                    {
                        StuntCallbackConnectTimeout(stuntConnection, callback, peer);
                    };
                    // The placeholder connection is dropped from the list again, because
                    // GetStuntConnection creates and registers its own connection.
                    _activeConnections.Remove(stuntConnection);
                    return GetStuntConnection(peer, stuntCallback, ref stuntConnection);
            }
            return false;
        }

        /// <summary>
        /// Creates a connection of the requested kind and returns it through retConn, so callers
        /// can keep a handle even when the connect call fails. The ip argument is passed to Connect
        /// only for direct connections. ProxyResponseConnection and unknown types return false with
        /// retConn left null.
        /// </summary>
        public bool GetConnection(Peer peer, ConnectionType type, Connection.Callback callback, out Connection retConn, int ip = 0)
        {
            retConn = null;
            if (peer == null)
            {
                return false;
            }
            switch (type)
            {
                case ConnectionType.DirectConnection:
                    Connection directConn = new Connection(_eventManager,_bandwidthManager);
                    directConn.Index = _index++;
                    _activeConnections.Add(directConn);
                    retConn = directConn;

                    // This is educated guessing. But it seems something is blocking the port, and a timeout of 3 seconds is first 
                    // thought to be have a timeout, but it's actually not - a connect succeeds after several minutes.
                    directConn.SetConnectTimeout(15000);
                    return directConn.Connect(peer, callback, ip);

                case ConnectionType.StuntRequestConnection:
                    Connection.Callback stuntCallback = new Connection.Callback();
                    // The caller's callback is copied so that only OnConnect is replaced. Timeout,
                    // read and disconnect handlers still reach the caller directly.
                    stuntCallback.CopyFrom(callback);

                    // Swap out delegates for helper ones so we know the connection was successful when it comes back form the server
                    stuntCallback.OnConnect = delegate(Connection conn)
                    {
                        StuntCallbackConnect(conn , callback, peer);
                    };
                    // Here retConn is filled in by GetStuntConnection with the connection it
                    // creates.
                    return GetStuntConnection(peer, stuntCallback, ref retConn);

                case ConnectionType.ProxyRequestConnection:
                    Connection proxyConn = new Connection(_eventManager, _bandwidthManager);
                    proxyConn.Index = _index++;
                    _activeConnections.Add(proxyConn);
                    retConn = proxyConn;
                    // Proxy connects are given 45 seconds, compared with 15 for direct connects.
                    proxyConn.SetConnectTimeout(45000);
                    return proxyConn.ProxyConnect(peer, callback);

                case ConnectionType.ProxyResponseConnection:
            	    break;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Sets up a STUNT connection and returns it through retConn, even when the attempt is
        /// refused. When the peer's version is too low or STUNT is disabled,
        /// callback.OnConnectTimeout runs synchronously before false is returned, and the peer is
        /// marked as STUNT-tested in every path after the null check.
        /// </summary>
        public bool GetStuntConnection(Peer peer, Connection.Callback callback, ref Connection retConn)
        {
            if (peer == null)
            {
                return false;
            }
            UpdateStuntInfo();
            Connection newConn = new Connection(_eventManager, _bandwidthManager);
            newConn.Index = _index++;
            _activeConnections.Add(newConn);

            retConn = newConn;
            newConn.PrepareStuntConnect(callback);

            // Disable stunt if peer version below 003000000
            if (String.Compare(peer.Version, "3.0.000.000", true) < 0)
            {
                Logger.DebugOutput("Target peer does not support STUNT");
                peer.SetStuntTested(true);
                callback.OnConnectTimeout(newConn);
                return false;
            }

            if (_eventManager.Settings.DisableStunt)
            {
                Logger.DebugOutput("Stunt is disabled, not attempting connection");
                peer.SetStuntTested(true);
                callback.OnConnectTimeout(newConn);
                return false;
            }
            // Wait to see if the remote peer agrees to meet us
            newConn.SetConnectTimeout(15000);

            // When the STUNT manager completes the exchange, the resulting socket is handed to the
            // connection created above, whatever Connection the manager passes in.
            STUNT_RESPONSE stuntResp = _stuntManager.RequestConnection(new STUNTCompleteCallback(delegate(Socket socket, ulong peerId, Connection c)
            {
                // This is the stunt version of connect
                newConn.StuntComplete(socket, peerId, newConn);
            }), peer.UniqueId, true);
            
            // Only STUNT_OK counts as success. Any other response returns false without calling a
            // callback here.
            peer.SetStuntTested(true);
            return (stuntResp == STUNT_RESPONSE.STUNT_OK);
        }

        // Called by main thread only
        public bool GetNewServerConnection(ServerCommand command)
        {
            // When the caller is not on the required thread, the same method and its argument are
            // packed into a completion packet, and the call is made on the event manager's thread.
            // The result of that call is returned as a bool.
            if(_eventManager.PerformIocpCrossThreadCall())
            {
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall,
                    MethodBase.GetCurrentMethod(), this, new object[]{command});
                return (bool)_eventManager.CallInThread(packet);
            }
            else
            {
                Connection newConn = new Connection(_eventManager,_bandwidthManager);
                Connection.Callback callback = new Connection.Callback();
                command.GetCallback(ref callback);
                newConn.Index = _index++;
                // The connection goes through the proxy only when the ProxyServerForced option is
                // exactly "1".
                newConn.DoProxyConnect = _eventManager.Settings.GetOption("ProxyServerForced")=="1"?true:false; ;
                _activeConnections.Add(newConn);

                // If no server address can be created, false is returned, but the new connection
                // stays in _activeConnections.
                if (_eventManager.CreateServerAddress())
                {
                    return newConn.ServerConnect(callback);
                }
                else
                {
                    return false;
                }
            }
        }

        public bool GetNewServerConnection(Connection.Callback callback)
        {
            if(_eventManager.PerformIocpCrossThreadCall())
            {
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall,
                    MethodBase.GetCurrentMethod(), this, new object[]{callback});
                return (bool)_eventManager.CallInThread(packet);
            }
            else
            {
                Connection newConn = new Connection(_eventManager,_bandwidthManager);
                newConn.Index = _index++;
                // Unlike the ServerCommand overload, this one ignores the result of
                // CreateServerAddress and attempts the connect anyway.
                _eventManager.CreateServerAddress();
                _activeConnections.Add(newConn);
                return newConn.ServerConnect(callback);
            }
        }

        public bool IsOnline()
        {
            return _workspaceManager.IsOnline();
        }

        /// <summary>
        /// The first registration for an id stores the handler, and later ones are combined into a
        /// multicast delegate. All registered handlers for that byte then run for each read, in
        /// registration order.
        /// </summary>
        public void RegisterProtocolConsumer(byte protocolId, Connection.ConnectionEventHandler protocolConsumer)
        {
            if (_protocolHandlers == null)
            {
                _protocolHandlers = new Dictionary<byte, Connection.ConnectionEventHandler>();
            }
            if (!_protocolHandlers.ContainsKey(protocolId))
            {
                _protocolHandlers[protocolId] = protocolConsumer;
            }
            else
            {
                _protocolHandlers[protocolId] += protocolConsumer;
            }
        }

        /// <summary>
        /// Sets the listening port and starts the accept thread, then registers the peer, online
        /// and server handlers. Call it before traffic arrives, because it also creates the
        /// protocol table that OnRead uses.
        /// </summary>
        public void StartListening()
        {
            _quickWaitThread = new QuickWaitThread(this);
            int listeningPort = _eventManager.Settings.GetOptionInt("PeerListeningPort");
            int oldListeningPort = listeningPort;

            // When the TryOtherListeningPorts option is 1, ports from 0 to 1023 are replaced by
            // 27015 before selection; a configured 80, for example, starts selection at 27015.
            if (listeningPort < 1024 && listeningPort >= 0 && _eventManager.Settings.GetOptionInt("TryOtherListeningPorts") == 1)
            {
                listeningPort = 27015;
            }
            
            // Values above 65535 are not valid TCP ports; for example, 70000 is logged and
            // replaced by 27015.
            if(listeningPort > 65535)
            {
                Logger.Add("Listening port had value greater than 65535 (" + listeningPort + "), data.db may be corrupt", true, false);
                listeningPort = 27015;
            }

            // A port of -1 skips port selection entirely. After selection, the GUI is notified
            // only if the port differs from the configured value, but the chosen port is always
            // written back to settings.
            if (listeningPort != -1 && _eventManager.Settings.GetOptionInt("TryOtherListeningPorts") == 1)
            {
                listeningPort = _quickWaitThread.PortSelection(listeningPort);
                if (listeningPort != oldListeningPort)
                {
                    ListeningPortChangedEvent evt = new ListeningPortChangedEvent();
                    evt.Event = EventType.ListeningPortChanged;
                    _eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(evt);
                    _eventManager.GuiWorkerComm.NotifySubscriber();
                    Logger.DebugOutput("Leaving port selection using: " + listeningPort);
                }
                _eventManager.Settings.SetOption("PeerListeningPort", listeningPort);
            }
            _quickWaitThread.Port = listeningPort;
            _quickWaitThread.Start();

            // These handlers are registered only after the accept thread has started.
            _workspaceManager.RegisterPeerEvents(new PeerEventHandler(OnPeerChange));
            _eventManager.Server.RegisterObjectHandler("PROXY_REQUEST", new ServerConnection.ObjectEventHandler(OnProxyRequest));
            _eventManager.Server.RegisterObjectHandler("STUNT_REQUEST", new ServerConnection.ObjectEventHandler(OnStuntRequest));
            _workspaceManager.RegisterOnlineNotification(new Action(OnOnline));

            // Register protocol listener
            RegisterProtocolConsumer((byte)P2PTask.PEER_DISC_TYPE, new Connection.ConnectionEventHandler(CreateDiscoverRespond));
        }

        public void StopListening()
        {
            // Waits up to 3 seconds for the accept thread to finish after the stop request.
            _quickWaitThread.Stop();
            _quickWaitThread.Wait(3000);
        }

        /// <summary>
        /// Runs on the accepting thread. The socket is wrapped with the shared callback, and
        /// AcceptDirectConnection is then queued asynchronously on the event manager's thread.
        /// </summary>
        public void OnDirectConnection(Socket socket)
        {
            Connection newConn = new Connection(_eventManager, _bandwidthManager);
            newConn.Accept(socket, _myCallback);

            // The method is looked up by name with the default public binding, so
            // AcceptDirectConnection must stay public and keep this name.
            MethodInfo toRun = typeof(ConnectionManager).GetMethod("AcceptDirectConnection");
            CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, toRun, this, new object[] { newConn });
            _eventManager.AsyncCallInThread(packet);
        }

        /// <summary>
        /// Answers a server-relayed proxy request unless the number of proxy sends has reached
        /// MaxSendProxyConnections. When that cap is reached, no reply is sent.
        /// </summary>
        public void OnProxyRequest(XmlElement element)
        {
            ulong numSends = _eventManager.GetNumberProxySendConnections();
            if (numSends >= MaxSendProxyConnections)
            {
                Logger.Add("Got a request for a proxy . But there are currently too many file transfers via proxy. Do not answer to the request.", false, false);
                return;
            }

            Connection newConn = new Connection(_eventManager, _bandwidthManager);
            newConn.Index = _index++;
            _activeConnections.Add(newConn);
            // Both ids come from attributes of the request. ulong.Parse throws if either attribute
            // is absent or not numeric, because GetAttribute returns an empty string for a missing
            // attribute.
            newConn.RespondToProxyConnect(
                ulong.Parse(element.GetAttribute("ConnectionUniqueId")),
                ulong.Parse(element.GetAttribute("UserUniqueId")),
                _myCallback);
        }

        /// <summary>
        /// Shuts down or releases a connection of any listed type; other types are left untouched.
        /// Connected sockets get a send-side shutdown and stay in the list, while all others are
        /// removed at once.
        /// </summary>
        public void OnFinishedWithConnection(Connection conn)
        {
            if (conn == null)
            {
                return;
            }
            switch (conn.GetConnectionType())
            {
                case ConnectionType.DirectConnection:
                case ConnectionType.ProxyRequestConnection:
                case ConnectionType.ProxyResponseConnection:
                case ConnectionType.DirectServerConnection:
                case ConnectionType.StuntRequestConnection:
                case ConnectionType.StuntRespondConnection:
                    // Setting the shared callback means any later disconnect notification from
                    // this connection arrives back here through _myCallback.OnDisconnect. By then
                    // the state is no longer Connected, so the second call removes the connection.
                    conn.SetCallback(_myCallback);
                    if (conn.GetConnectionState() == ConnectionState.Connected)
                    {
                        conn.Disconnect(SocketShutdown.Send);
                    }
                    else
                    {
                        _activeConnections.Remove(conn);
                        _eventManager.Remove(conn);
                    }
                    break;
            }
        }

        public void OnFinishedWithDiscoverRespond(DiscoverRespond discoverRespond)
        {
            _discoverResponds.Remove(discoverRespond);
        }

        /// <summary>
        /// Fills a 24-byte buffer: bytes 0 to 7 hold the local unique id, followed by up to 15
        /// characters of the username and a zero terminator. The 16-byte block at offset 8 is then
        /// encrypted in place with AES.
        /// </summary>
        public void CreateStuntSignature(byte[] signature)
        {
            // Try to be as cryptographic as possible without taking too much time
            // doing clever stuff. 8 byte unique id, 15 bytes of source peer username,
            // padding to 24 bytes with AES encryption

            Array.Clear(signature, 0, signature.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(_workspaceManager.LocalPeerUniqueId()), 0, signature, 0, 8);
            string local = _workspaceManager.LocalPeerUsername();
            if (local.Length > 15)
            {
                local = local.Substring(0, 15);
            }
            // For example, username "alice" fills bytes 8 to 12 with the terminator at 13, and
            // bytes 14 to 23 stay zero until bytes 8 to 23 are encrypted as one block.
            Buffer.BlockCopy(Encoding.UTF8.GetBytes(local), 0, signature, 8, local.Length);
            signature[8 + local.Length] = 0;
            // AesEngine processes exactly one 16-byte block per ProcessBlock call, which is why
            // the layout reserves bytes 8 to 23.
            AesEngine aes = new AesEngine();
            aes.Init(true, new Org.BouncyCastle.Crypto.Parameters.KeyParameter(_eventManager.Server.SymmetricKey()));
            aes.ProcessBlock(signature, 8, signature, 8);
        }

        /// <summary>
        /// Asks every tracked connection to disconnect. DisconnectIfServer decides whether the
        /// connection is a server connection.
        /// </summary>
        public void DisconnectServerConnections()
        {
            foreach (Connection conn in _activeConnections)
            {
                conn.DisconnectIfServer();
            }
        }

        /// <summary>
        /// Flags each known peer in the list; ids with no matching peer are skipped.
        /// </summary>
        public void OnPeerStoredObjectQuotaExceeded(List<ulong> peerUniqueIds)
        {
            foreach (ulong peerUniqueId in peerUniqueIds)
            {
                Peer peer;
                if (_workspaceManager.GetPeer(out peer, peerUniqueId))
                {
                    peer.StoredFileLimitExceded = true;
                }
            }
        }

        /// <summary>
        /// Completes a STUNT connect. It records STUNT as the peer's working connection type, marks
        /// the connection Connected, restores the caller's callback and then calls the caller's
        /// OnConnect if one is set.
        /// </summary>
        public void StuntCallbackConnect(Connection connection, Connection.Callback callback, Peer peer)
        {
            Logger.DebugOutput("ConnectionManager.StuntCallbackConnect. Set Connection type of peer" + peer.UsernameAndDevice() + " to DC_STUNT_CONNECT");
            peer.SetConnectionType(Peer.PeerConnectionType.DC_STUNT_CONNECT);
            // Removing and then adding keeps a single entry for this connection, whether or not it
            // was already tracked, and moves it to the end of the list.
            _activeConnections.Remove(connection);
            _activeConnections.Add(connection);
            connection.State = ConnectionState.Connected;
            connection.SetCallback(callback);
            if (callback.OnConnect != null)
            callback.OnConnect(connection);
        }

        /// <summary>
        /// Fallback used when a STUNT attempt from GetBestConnection times out. The failed
        /// connection is released, and the same peer is retried through the proxy with the caller's
        /// original callback.
        /// </summary>
        public void StuntCallbackConnectTimeout(Connection connection, Connection.Callback callback, Peer peer)
        {
            OnFinishedWithConnection(connection);
            Connection proxyConn = new Connection(_eventManager, _bandwidthManager);
            _activeConnections.Add(proxyConn);
            proxyConn.ProxyConnect(peer, callback);
        }

        /// <summary>
        /// Handles a peer's incoming STUNT request relayed by the server. If STUNT is disabled, a
        /// rejection is sent and this method waits for it to complete. Otherwise a responding
        /// connection is registered with the STUNT manager, and a reply is sent here only if the
        /// manager refuses the request.
        /// </summary>
        public void OnStuntRequest(XmlElement xml)
        {
            Logger.DebugOutput("Another peer is attempting a STUNT connection with us");
            STUNT_RESPONSE code = STUNT_RESPONSE.STUNT_REJECTED;

            string sourcePeerId = xml.GetAttribute("SourcePeerId");
            if (sourcePeerId == null)
            {
                Logger.DebugOutput("Error receiving a STUNT connection, no SourcePeerId given");
                return;
            }
            ulong unique = ulong.Parse(sourcePeerId);
            
            // We should reject this because we are unable to do connectivity tests
            if (_eventManager.Settings.DisableStunt)
            {
                Logger.DebugOutput("Stunt is disabled -> rejecting this connection.");
                ServerCommand sendResp = new StuntConnectionResponsePersistent(_eventManager.Server, unique, (int)STUNT_RESPONSE.STUNT_REJECTED);
                P2PError error = sendResp.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
                _eventManager.SetLastError(error);
                return;
            }

            UpdateStuntInfo();

            // This connection is not added to _activeConnections here; that happens in
            // AcceptDirectConnection once ReceivedStuntConnectionSuccess runs.
            Connection newConn = new Connection(_eventManager, _bandwidthManager);
            newConn.Index = _index++;
            Connection.Callback newConnCallback = new Connection.Callback();
            newConnCallback.OnConnect = ReceivedStuntConnectionSuccess;
            newConn.SetCallback(newConnCallback);
            // Marking the connection as StuntRespondConnection keeps AcceptDirectConnection from
            // assigning it a second index.
            newConn.ConnectionType = ConnectionType.StuntRespondConnection;
            newConn.State = ConnectionState.Connecting;

            // The initiating side, GetStuntConnection, passes true for this flag; the responding
            // side passes false.
            code = _stuntManager.RequestConnection(newConn.StuntComplete, unique, false);
            if (code != STUNT_RESPONSE.STUNT_OK)
            {
                Logger.DebugOutput("STUNT connection request was rejected by the STUNTManager with response code " + code);
                ServerCommand sendResp = new StuntConnectionResponsePersistent(_eventManager.Server, unique, (int)code);
                sendResp.Execute();
            }
        }

        /// <summary>
        /// Turns a successful incoming STUNT connection into an ordinary accepted connection with
        /// the shared callback. From then on, its reads are dispatched by protocol id.
        /// </summary>
        public void ReceivedStuntConnectionSuccess(Connection connection)
        {
            connection.State = ConnectionState.Connected;
            connection.ConnectionCallback = _myCallback;
            AcceptDirectConnection(connection);
        }

        /// <summary>
        /// Reloads the STUNT server addresses from settings on each call, so changed settings take
        /// effect on the next attempt. Credentials are set only when the local peer id is non-zero.
        /// </summary>
        public void UpdateStuntInfo()
        {
            Logger.DebugOutput("Updated STUNT info");
            _stuntManager.SetServer(_eventManager.Settings.GetOption("StuntServerAddress"), _eventManager.Settings.GetOption("StuntServerPort"));
            _stuntManager.SetSTUNT1(_eventManager.Settings.GetOption("Stunt1Address"), _eventManager.Settings.GetOption("Stunt1Port"));
            _stuntManager.SetSTUNT2(_eventManager.Settings.GetOption("Stunt2Address"), _eventManager.Settings.GetOption("Stunt2Port"));
            _stuntManager.SetLoggingCallback(new STUNTLoggingCallback(StuntDummyLog));
            if (_workspaceManager.LocalPeerUniqueId() != 0)
            {
                _stuntManager.SetUniqueId(_workspaceManager.LocalPeerUniqueId());
                byte[] ourSig = new byte[24];
                CreateStuntSignature(ourSig);
                // The 24-byte signature is passed as hex text, so the authentication key is 48
                // characters long.
                _stuntManager.SetAuthenticationKey(global::WELVAVIA.X.Utilities.ToHex(ourSig));
            }
            else
            {
                Logger.DebugOutput("No peer information is available to pass to STUNT yet");
            }
        }

        private void StuntDummyLog(string info)
        {
            Logger.DebugOutput(info);
        }

        public void OnLocalPeerCreated(Peer peer)
        {
            UpdateStuntInfo();
        }

        /// <summary>
        /// Draws from the same counter as the connections created in this class, so indexes
        /// obtained here never collide with theirs.
        /// </summary>
        public ulong GetNextConnectionIndex()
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

        ///////// Event Handlers //////////////////////////

        public void AcceptDirectConnection(Connection connection)
        {
            // Reached through a queued cross-thread call from OnDirectConnection, and directly
            // from ReceivedStuntConnectionSuccess. Incoming STUNT connections keep the index
            // already assigned in OnStuntRequest.
            _activeConnections.Add(connection);
            if (connection.ConnectionType != ConnectionType.StuntRespondConnection)
            {
                connection.Index = _index++;
            }
            Logger.DebugOutput("Accepted direct connection from " + connection.GetIpAddress() + " with index " + connection.Index);
            connection.StartMainThreadWork();
        }

        /// <summary>
        /// Any peer change restarts every idle discoverer. Peers that go offline are also dropped
        /// from the initial online list.
        /// </summary>
        private void OnPeerChange(Peer peer)
        {
            DiscoverPeer.StartAll();
            if (peer.Online == 0)
            {
                _initialOnlinePeers.Remove(peer);
            }
        }

        private void OnOnline()
        {
            DiscoverPeer.StartAll();
        }

        /// <summary>
        /// Rebuilds the list of online peers that are not yet known to accept direct connections.
        /// Each peer's STUNT attempt count is reset to 0.
        /// </summary>
        private void PopulateInitialOnlinePeers()
        {
            _initialOnlinePeers.Clear();
            Dictionary<ulong, Peer> peers;
            _workspaceManager.GetAllPeers(out peers);
            foreach (KeyValuePair<ulong,Peer> peer in peers)
            {
                if (peer.Value.Online == 1 && peer.Value.CanConnectTo != Peer.PeerConnectionType.DC_DIRECT_CONNECT)
                {
                    peer.Value.NumStuntAttempts = 0; // We re-try to connect w/STUNT each time the peer is "re-discovered" as online
                    _initialOnlinePeers.Add(peer.Value);
                }
            }
        }

        // IOCP
        private void OnRead(Connection connection)
        {
            // Dispatch happens only when data is waiting and the connection is still up. Otherwise
            // the read notification is ignored.
            if ((connection.GetDataSize() > 0) && connection.IsConnected())
            {
                // Eventually sort to a prober container based on a protocol unique ID. Right now the only incoming direct connections
                // are discover peers.
                byte[] data = new byte[1];
                // The first byte is peeked rather than read, so the handler still finds the full
                // message, protocol byte included.
                connection.PeekData(ref data, 1);
                byte protocolId = data[0];
                if (_protocolHandlers.ContainsKey(protocolId))
                {
                    _protocolHandlers[protocolId](connection);
                }
                else
                {
                    Logger.Add("Received undefined protocol id " + protocolId, true, false);
                }
            }
        }

        private void CreateDiscoverRespond(Connection connection)
        {
            DiscoverRespond discoverRespond = new DiscoverRespond(_workspaceManager, this);
            // The responder is kept in _discoverResponds only when it reports false, so it stays
            // referenced until OnFinishedWithDiscoverRespond removes it.
            if (!discoverRespond.OnIncomingDiscoverQuery(connection))
            {
                _discoverResponds.Add(discoverRespond);
            }
        }
    }
}
