/*
 * Works out how each peer can be reached by running a small connect-and-handshake state machine
 * for one peer at a time. Start takes a peer that needs discovering and connects directly to its
 * first address. On connect a hello is sent, and the reply decides whether the peer is recorded as
 * direct-connect or STUNT-connect and saved. Failures and timeouts move on through the peer's up
 * to three addresses, then optionally to STUNT, and finally mark the peer as unreachable, after
 * which the next peer is started. Instances live in a static array of 32 slots, which StartAll
 * starts together.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace WELVAVIA.X
{
    public class DiscoverPeer
    {
        /// <summary>
        /// IDLE means free to take a new peer, CONNECTING means waiting to connect, and SENT_HELLO
        /// means waiting for the discovery reply.
        /// </summary>
        public enum State { IDLE, CONNECTING, SENT_HELLO }
        /// <summary>
        /// Number of filled slots at the front of DiscoverPeers. StartAll visits only indexes below
        /// this count.
        /// </summary>
        public static int NumberDiscoverPeers = 0;
        public static DiscoverPeer[] DiscoverPeers = new DiscoverPeer[32];

        private EventManager _eventManager;
        private ConnectionManager _connectionManager;
        private Connection _connection;
        /// <summary>
        /// Set while the current attempt uses STUNT instead of a direct address. Start clears it
        /// for each new peer.
        /// </summary>
        private bool _attemptingStunt;
        /// <summary>
        /// Continue switches to STUNT after direct addresses are exhausted only when this is true.
        /// </summary>
        private bool _testStunt;
        private int _ip; // Which of the three IP's we are trying to connect to
        private State _state;
        private ulong _peerUniqueId;

        public DiscoverPeer(EventManager eventManager, ConnectionManager connectionManager)
        {
            _eventManager = eventManager;
            _connectionManager = connectionManager;
            _state = State.IDLE;
            _peerUniqueId = 0;
            _ip = 1;
            _attemptingStunt = false;
            _testStunt = false;
        }

        ~DiscoverPeer()
        {
        }

        /// <summary>
        /// Hands the current connection back to the ConnectionManager for shutdown and returns to
        /// IDLE. The peer id and _ip are kept.
        /// </summary>
        public void Reset()
        {
            if (_connection != null)
            {
                _connectionManager.OnFinishedWithConnection(_connection);
                _connection = null;
            }
            _state = State.IDLE;
        }

        /// <summary>
        /// A discoverer that is already busy reports true without doing anything, so StartAll is
        /// safe to repeat. It returns false when there is no server, when EndBatchFound is false,
        /// or when no peer needs discovering.
        /// </summary>
        public bool Start()
        {
            if (_state != State.IDLE)
            {
                return true;
            }
            // Hack to avoid the sqlite transaction confilct bug
            if (_eventManager.Server != null)
            {
                if (!_eventManager.Server.EndBatchFound())
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            

            _ip = 1;
            Peer peer;
            if (_eventManager.WorkspaceManager.GetPeerThatNeedsDiscovering(out peer))
            {
                _peerUniqueId = peer.UniqueId;
                _attemptingStunt = false;
                ConnectToPeer(peer);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both OnConnect and OnRead callbacks arrive here, and _state decides which step runs.
        /// </summary>
        public void OnRead(Connection conn) // conn may or may not be null, the state tells us what we need to know
        {
            switch (_state)
            {
                case State.CONNECTING:
                    // SendHello may reset and start a different peer when the current one has
                    // vanished. The id is captured first so that case is detected, and SENT_HELLO
                    // is not applied to the new attempt.
                    ulong helloPeerUniqueId = _peerUniqueId;
                    SendHello();
                    if (_state != State.CONNECTING || _peerUniqueId != helloPeerUniqueId)
                    {
                        break;
                    }
                    _state = State.SENT_HELLO;
                    _connection.SetReadTimeout(180000); // 3 minutes
                    break;
                case State.SENT_HELLO:
                    ReceiveResponse();
                    break;
                default:
                    Logger.Add("DiscoverPeer.OnRead, invalid state", true, false);
                    break;
            }
        }

        /// <summary>
        /// Shared failure path for connect timeouts, read timeouts and disconnects. If the peer no
        /// longer exists, the discoverer goes idle and starts another peer. Otherwise the failed
        /// connection is released and Continue tries the next route.
        /// </summary>
        public void OnReadTimeout(Connection conn)
        {
            Peer peer;
            if (! _eventManager.WorkspaceManager.GetPeer(out peer, _peerUniqueId))
            {
                Logger.Add("DiscoverPeer.OnReadTimeout - no peer!", true, false);
                _state = State.IDLE;
                Start();
                return;
            }
            if (conn != null && conn.GetConnectionType() == ConnectionType.StuntRequestConnection)
            {
                Logger.DebugOutput("Unable to get a STUNT connection to " + peer.UsernameAndDevice() );
            }
            else
            {
                Logger.DebugOutput("Unable to connect to " + peer.UsernameAndDevice() + " at " + GetIp(peer, _ip) + " on port " + peer.Port);
            }
            if (conn != null)
            {
                conn.SetComplete(true);
                _connectionManager.OnFinishedWithConnection(conn);
                // The reference is cleared only when it points to the failed connection, so a
                // newer attempt's connection is not lost.
                if (conn == _connection)
                {
                    _connection = null;
                }
            }
            Continue(peer);
        }

        public void OnConnect(Connection conn)
        {
            Peer peer;
            if (_eventManager.WorkspaceManager.GetPeer(out peer, _peerUniqueId))
            {
                Logger.DebugOutput("Made direct connection to IP that is hopefully " + peer.UsernameAndDevice() + ", sending hello");
            }
            else
            {
                Logger.Add("DiscoverPeer.OnConnect - no peer!!", true, false);
            }
            // The connection passed in becomes the current one before OnRead sends the hello on
            // it.
            _connection = conn;
            OnRead(_connection);
        }

        public static void StartAll()
        {
            for (int i = 0; i < NumberDiscoverPeers; i++)
            {
                DiscoverPeers[i].Start();
            }
        }

        public string ClassName()
        {
            return "DiscoverPeer";
        }

        /// <summary>
        /// Begins one attempt on the current route. _state is set to CONNECTING before the call,
        /// because callbacks may fire during it. On a direct failure, OnReadTimeout advances to the
        /// next address. A refused STUNT attempt has already called OnReadTimeout from inside
        /// GetStuntConnection. Always returns true.
        /// </summary>
        private bool ConnectToPeer(Peer peer)
        {
            Connection.Callback myCallback = new Connection.Callback();
            myCallback.OnConnect = OnRead;
            myCallback.OnRead = OnRead;
            myCallback.OnConnectTimeout = OnReadTimeout;
            myCallback.OnDisconnect = OnReadTimeout;
            myCallback.OnReadTimeout = OnReadTimeout;
            myCallback.ClassName = "DiscoverPeer";

            State oldState = _state;
            _state = State.CONNECTING;
            
            if (_attemptingStunt)
            {
                Logger.DebugOutput("Testing STUNT connection availability to " + peer.UsernameAndDevice());
                if(_connectionManager.GetStuntConnection(peer, myCallback, ref _connection))
                {
                    // STUNT attempts get 60 seconds, against 15 for direct attempts.
                    _connection.SetConnectTimeout(60000);
                }
                else
                {
                    // Restores the state from before this attempt, undoing the CONNECTING set
                    // above.
                    _state = oldState;
                }
            }
            else
            {
                Logger.DebugOutput("Testing connection availability to " + peer.UsernameAndDevice() + " at " + 
                    GetIp(peer, _ip) + " on port " + peer.Port);
            
                if (_connectionManager.GetConnection(peer, ConnectionType.DirectConnection, myCallback, out _connection, _ip))
                {
                    // We want to make sure we are connected to the port it is supposed to be in
                    // a connect to ANY port ISN'T good enough!
                    _connection.SetConnectTimeout(15000);
                }
                else
                {
                    _state = oldState;
                    OnReadTimeout(_connection);
                }
            }
            return true;
        }

        /// <summary>
        /// Used by Continue when switching to STUNT. Here _state becomes CONNECTING only after the
        /// request has been accepted.
        /// </summary>
        private bool StuntConnectToPeer(Peer peer)
        {
            Connection.Callback myCallback = new Connection.Callback();
            myCallback.OnConnect = OnRead;
            myCallback.OnRead = OnRead;
            myCallback.OnConnectTimeout = OnReadTimeout;
            myCallback.OnDisconnect = OnReadTimeout;
            myCallback.OnReadTimeout = OnReadTimeout;
            myCallback.ClassName = "DiscoverPeer";

            if (_connectionManager.GetStuntConnection(peer, myCallback, ref _connection))
            {
                Logger.DebugOutput("Testing STUNT connection availability to " + peer.UsernameAndDevice() + " using connection " + _connection.Index);
                _connection.SetConnectTimeout(60000);
                _state = State.CONNECTING;
            }
            else
            {
                OnReadTimeout(_connection);
            }

            return true;
        }

        /// <summary>
        /// Advances _ip past addresses that are empty or equal to the one just tried. With
        /// addresses A, A, B, a failure on address 1 skips address 2 and tries B at 3. With
        /// addresses A, A and an empty third, _ip reaches 4, so the direct routes are exhausted.
        /// </summary>
        private void Continue(Peer peer)
        {
            _ip++;
            while (_ip <= 3 && (GetIp(peer, _ip) == GetIp(peer, _ip - 1) || string.IsNullOrEmpty(GetIp(peer, _ip))))
            {
                _ip++;
            }
            
            if (_ip > 3 || String.IsNullOrEmpty(GetIp(peer, _ip)))
            {
                // After direct routes run out, STUNT is tried once if enabled. Otherwise the peer
                // is saved as DC_CANT_CONNECT and the discoverer moves on.
                if (!_attemptingStunt && _testStunt)
                {
                    Logger.DebugOutput("Trying again with STUNT connections");
                    _attemptingStunt = true;
                    Reset();
                    StuntConnectToPeer(peer);
                }
                else
                {
                    Logger.DebugOutput("We can't get a connection to " + peer.UniqueId);
                    peer.SetConnectionType(Peer.PeerConnectionType.DC_CANT_CONNECT);
                    peer.Save(true);
                    Logger.DebugOutput("Saving peer to update connection type to DC_CANT_CONNECT");
                    _state = State.IDLE;
                    Start();
                }
            }
            else
            {
                Reset();
                ConnectToPeer(peer);
            }
        }

        /// <summary>
        /// If the peer is gone, the discoverer resets and starts the next one. Otherwise it sends a
        /// PEER_DISC_TYPE message carrying the local id, encrypted with the peer's public key.
        /// PEER_DISC_TYPE is the protocol id that ConnectionManager.StartListening maps to
        /// CreateDiscoverRespond.
        /// </summary>
        private void SendHello()
        {
            Peer peer;
            if (!_eventManager.WorkspaceManager.GetPeer(out peer, _peerUniqueId))
            {
                Reset();
                Start();
                return;
            }
            byte[] bytes = Utilities.StructToArray<PEER_DISCOVER64>(new PEER_DISCOVER64() {
                TaskType = P2PTask.PEER_DISC_TYPE,
                PeerUniqueId = _eventManager.WorkspaceManager.LocalPeerUniqueId() });
            
            Logger.DebugOutput("Sending hello to " + peer.UsernameAndDevice() + " using connection " + _connection.Index);
            bool result = _connection.Send(bytes, peer.PublicKey, true, false, null, false);
            
        }
    
        /// <summary>
        /// Does nothing until a whole response struct has arrived, so partial data leaves the
        /// discoverer in SENT_HELLO for later reads. A valid reply records the working address and
        /// connection type and saves the peer; a wrong task type moves on to the next route.
        /// </summary>
        private void ReceiveResponse()
        {
            Peer peer;
            if (_eventManager.WorkspaceManager.GetPeer(out peer, _peerUniqueId))
            {
                Logger.DebugOutput("DiscoverPeer.ReceiveResponse - " + peer.UsernameAndDevice());
            }
            else
            {
                Logger.Add("DiscoverPeer.ReceiveResponse - no peer!!", true, false);
            }
            int size = Utilities.SizeOfStruct<PEER_DISCOVER_RESPONSE64>();
            if (_connection.GetDataSize() >= size)
            {
                byte[] bytes = new byte[size];
                _connection.GetData(ref bytes, size, true);
                PEER_DISCOVER_RESPONSE64 response = Utilities.ArrayToStruct<PEER_DISCOVER_RESPONSE64>(bytes, 0);
                if (response.TaskType == P2PTask.PEER_DISC_RESPONSE)
                {
                    Peer targetPeer;
                    // A reply carrying another peer's id is ignored without saving anything, and
                    // the discoverer still resets and starts the next peer.
                    if (_peerUniqueId == response.PeerUniqueId && _eventManager.WorkspaceManager.GetPeer(out targetPeer, _peerUniqueId))
                    {
                        if (_attemptingStunt)
                        {
                            // _ip still points at the address this attempt used, so it becomes the
                            // peer's recorded address.
                            targetPeer.IPAddress = GetIp(targetPeer, _ip);
                            targetPeer.SetConnectionType(Peer.PeerConnectionType.DC_STUNT_CONNECT);
                            Logger.DebugOutput("STUNT connection with " + targetPeer.UsernameAndDevice() + " available");
                            Logger.DebugOutput("Saving peer to update connection type to DC_STUNT_CONNECT");
                        }
                        else
                        {

                            targetPeer.IPAddress = GetIp(targetPeer, _ip);
                            targetPeer.SetConnectionType(Peer.PeerConnectionType.DC_DIRECT_CONNECT);
                            Logger.DebugOutput("Direct connection with " + targetPeer.UsernameAndDevice() + " available at " + targetPeer.IPAddress);
                            Logger.DebugOutput("Saving peer to update connection type to DC_DIRECT_CONNECT");
                        }
                        targetPeer.Save(true);
                    }
                }
                else
                {
                    Peer peer2;
                    if (_eventManager.WorkspaceManager.GetPeer(out peer2, _peerUniqueId))
                    {
                        Logger.Add("DiscoverPeer - received invalid response from " + peer2.UsernameAndDevice(), true, false);
                        Continue(peer2);
                        return;
                    }
                }
                // Once a full response has been handled, the connection is released and the next
                // peer is started.
                Reset();
                Start();
            }
        }

        /// <summary>
        /// Maps an index from 1 to 3 to the peer's address fields. Any other index, such as 4,
        /// yields String.Empty, which Continue treats as the end of the list.
        /// </summary>
        private string GetIp(Peer peer, int i)
        {
            string ip = String.Empty;
            switch (i)
            {
                case 1:
                    ip = peer.IPAddress1;
                    break;
                case 2:
                    ip = peer.IPAddress2;
                    break;
                case 3:
                    ip = peer.IPAddress3;
                    break;
            }
            return ip;
        }
    }
}
