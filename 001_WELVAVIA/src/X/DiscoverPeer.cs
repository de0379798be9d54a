/*
 * Probes one peer at a time to learn how it can be reached, and stores the result on the peer as
 * direct, STUNT or DC_CANT_CONNECT. A worker moves IDLE → CONNECTING → SENT_HELLO: it connects
 * using the peer's address slot 1, sends a hello carrying the local peer id, then waits for a
 * matching response. Timeouts, disconnects and refused requests go through Continue, which tries
 * the remaining slots, then STUNT if enabled, and finally marks the peer DC_CANT_CONNECT. After
 * each outcome the worker resets and Start picks the next peer needing discovery. Workers sit in
 * the static DiscoverPeers pool and are started together by StartAll.
 */
using System;
using System.Xml;

namespace WELVAVIA.X
{
	public class DiscoverPeer
	{
		public enum State
		{
			IDLE,
			CONNECTING,
			SENT_HELLO
		}
		EventManager _eventManager;
		ConnectionManager _connectionManager;
		Connection _connection;
		UInt64 _peerUniqueId;
		State _state;
		/// <summary>
		/// Address slot (1-3) being tried for the current peer; above 3 means all slots are used
		/// up.
		/// </summary>
		int _ip;
		/// <summary>
		/// True while the current peer is probed over STUNT; Continue and ReceiveResponse use it to
		/// decide the next step and the recorded type.
		/// </summary>
		bool _attemptingStunt;
		/// <summary>
		/// When false, running out of direct addresses leads straight to DC_CANT_CONNECT without a
		/// STUNT attempt.
		/// </summary>
		bool _testStunt;

		public static int NumberDiscoverPeers = 0;
		/// <summary>
		/// Fixed 32-slot pool; StartAll walks the first NumberDiscoverPeers entries, so that count
		/// must not exceed 32 and those slots must be filled.
		/// </summary>
		public static DiscoverPeer[] DiscoverPeers = new DiscoverPeer[32];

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
		/// Releases the current connection through the manager's two-step finish and returns to
		/// IDLE so Start can take another peer.
		/// </summary>
		public void Reset()
		{
			if(_connection != null)
			{
				_connectionManager.OnFinishedWithConnection(_connection);
				_connection = null;
			}
			_state = State.IDLE;
		}
		/// <summary>
		/// Returns true when already busy or when a probe began. Nothing starts until the server
		/// connection exists and reports EndBatchFound. Each new peer begins with a direct attempt
		/// at slot 1.
		/// </summary>
		public bool Start()
		{
			if(_state != State.IDLE) {
				return true;
			}

			if(_eventManager.Server != null)
			{
				if(_eventManager.Server.EndBatchFound() == false)
				{
					return false;
				}
			} else {
				return false;
			}

			_ip = 1;
			Peer peer;
			if(_eventManager.WorkspaceManager.GetPeerThatNeedsDiscovering(out peer))
			{
				_peerUniqueId = peer.UniqueId;
				_attemptingStunt = false;
				ConnectToPeer(peer);
				return true;
			}
			return false;
		}
		/// <summary>
		/// Serves both the connect notification and incoming data, chosen by the current state.
		/// </summary>
		public void OnRead(Connection conn)
		{
			switch(_state) {
				case State.CONNECTING: {
					UInt64 helloPeerId = _peerUniqueId;
					SendHello();
					// SendHello resets and moves on to another peer when this peer has gone.
					if(_state != State.CONNECTING || _peerUniqueId != helloPeerId) {
						break;
					}
					_state = State.SENT_HELLO;
					// After the hello, the response may take up to 180000 ms (3 minutes) before
					// OnReadTimeout fires.
					_connection.SetReadTimeout(180000);
					break;
				}
				case State.SENT_HELLO: {
					ReceiveResponse();
					break;
				}
				default: {
					Logger.Add("DiscoverPeer.OnRead, invalid state", true);
					break;
				}
			}
		}
		/// <summary>
		/// Shared failure path for connect timeouts, disconnects and read timeouts. If the peer has
		/// vanished it moves on to the next peer. Otherwise the failed connection is marked
		/// complete and released, _connection is cleared only if it is that same object, and
		/// Continue tries the next slot.
		/// </summary>
		public void OnReadTimeout(Connection conn)
		{
			Peer peer;
			if(!_eventManager.WorkspaceManager.GetPeer(out peer, _peerUniqueId)) {
				Logger.Add("DiscoverPeer.OnReadTimeout - no peer!", true);
				_state = State.IDLE;
				Start();
				return;
			}

			if(conn != null && conn.GetConnectionType() == ConnectionType.StuntRequestConnection) {
				Logger.DebugOutput("Unable to get a STUNT connection to " + peer.UsernameAndDevice());
			} else {
				Logger.DebugOutput("Unable to connect to " + peer.UsernameAndDevice() + " at " + GetIp(peer, _ip) + " on port " + peer.Port.ToString());
			}

			if(conn != null) {
				conn.SetComplete(true);
				_connectionManager.OnFinishedWithConnection(conn);
				if(conn == _connection) {
					_connection = null;
				}
			}

			Continue(peer);
		}
		/// <summary>
		/// Logs the peer, stores conn as the current link and runs OnRead on it, which in
		/// CONNECTING state sends the hello.
		/// </summary>
		public void OnConnect(Connection conn)
		{
			Peer peer;
			if(_eventManager.WorkspaceManager.GetPeer(out peer, _peerUniqueId))
			{
				Logger.DebugOutput("Made direct connection to IP that is hopefully " + peer.UsernameAndDevice() + ", sending hello");
			}
			else
			{
				Logger.Add("DiscoverPeer.OnConnect - no peer!!", true);
			}
			_connection = conn;
			OnRead(_connection);
		}
		public static void StartAll()
		{
			for(int i=0;i<NumberDiscoverPeers;i++)
			{
				DiscoverPeers[i].Start();
			}
		}
		public String ClassName()
		{
			return "DiscoverPeer";
		}
		/// <summary>
		/// Every callback slot points at OnRead or OnReadTimeout, so every event re-enters the
		/// state machine. The state becomes CONNECTING before the request and goes back to its old
		/// value if the request is refused. It always returns true.
		/// </summary>
		private bool ConnectToPeer(Peer peer)
		{

			Connection.Callback callback = new Connection.Callback();
			callback.OnConnect = OnRead;
			callback.OnRead = OnRead;
			callback.OnConnectTimeout = OnReadTimeout;
			callback.OnDisconnect = OnReadTimeout;
			callback.OnReadTimeout = OnReadTimeout;
			callback.ClassName = ClassName();

			State originalState = _state;
			_state = State.CONNECTING;

			if(!_eventManager.Settings.DisableStunt && _attemptingStunt) {
				Logger.DebugOutput("Testing STUNT connection availability to " + peer.UsernameAndDevice());

				if(_connectionManager.GetStuntConnection(peer, callback, ref _connection)) {
					// STUNT links get a 60 second connect timeout.
					_connection.SetConnectTimeout(60000);
				} else {
					_state = originalState;
				}
			} else {
				Logger.DebugOutput("Testing connection availability to " + peer.UsernameAndDevice() + " at " + GetIp(peer, _ip) + " on port " + peer.Port.ToString());

				if(!_connectionManager.GetConnection(peer, ConnectionType.DirectConnection, callback, out _connection, _ip)) {
					_state = originalState;
					// Connection most likely completed synchronosly.
					OnReadTimeout(_connection);
				}
			}

			return true;
		}

		/// <summary>
		/// STUNT-only variant of ConnectToPeer, also with a 60 second timeout. A refused request
		/// goes straight to the failure path.
		/// </summary>
		private bool StuntConnectToPeer(Peer peer)
		{
			Connection.Callback callback = new Connection.Callback();
			callback.OnConnect = OnRead;
			callback.OnRead = OnRead;
			callback.OnConnectTimeout = OnReadTimeout;
			callback.OnDisconnect = OnReadTimeout;
			callback.OnReadTimeout = OnReadTimeout;
			callback.ClassName = ClassName();

			if(_connectionManager.GetStuntConnection(peer, callback, ref _connection)) {
				Logger.DebugOutput("Testing STUNT connection availability to " + peer.UsernameAndDevice() + " using connection " + _connection.Index);
				_connection.SetConnectTimeout(60000);
				_state = State.CONNECTING;
			} else {
				OnReadTimeout(_connection);
			}

			return true;
		}
		/// <summary>
		/// Advances to the next usable address slot; when none is left, it moves to STUNT or
		/// records DC_CANT_CONNECT.
		/// </summary>
		private void Continue(Peer peer)
		{
			// Here we need to check if the ip we atemped was in the specified
			// range and if not try the next

			_ip++;

			while(_ip <= 3 && (GetIp(peer, _ip) == GetIp(peer, _ip-1) || String.IsNullOrEmpty(GetIp(peer, _ip))))
			{
				_ip++;
			}

			if(_ip > 3 || String.IsNullOrEmpty(GetIp(peer, _ip))) {
				// Failed over direct connection.
				// If STUNT is enabled try again with STUNT connections.
				// If STUNT is disbaled, OR we are already attemping stunt, mark this peer as unavailable for DC_DIRECT_CONNECT connections
				// so that we proxy the connection instead.
				if(!_attemptingStunt && _testStunt) {
					Logger.DebugOutput("Trying again with STUNT connections");
					_attemptingStunt = true;
					Reset();

					// Stunt connect
					StuntConnectToPeer(peer);
					return;
				}

				// We are attempting STUNT and/or STUNT is disabled, update the peer to use proxy connections
				Logger.DebugOutput("We can't get a connection to " + peer.UniqueId.ToString());
				// Saved, so later GetBestConnection calls use a proxy for this peer.
				peer.SetConnectionType(Peer.PeerConnectionType.DC_CANT_CONNECT);
				peer.Save(true);
				Logger.DebugOutput("Saving peer to update connection type to DC_CANT_CONNECT");

				_state = State.IDLE;
				Start();
			} else {
				Reset();
				ConnectToPeer(peer);
			}
		}

		/// <summary>
		/// Sends a PEER_DISCOVER64 holding the local peer id, passed to Send with the peer's public
		/// key. If the peer no longer exists, the worker resets and starts on another peer, which
		/// OnRead detects by comparing state and peer id.
		/// </summary>
		private void SendHello()
		{
			Peer peer;

			if(!_eventManager.WorkspaceManager.GetPeer(out peer, _peerUniqueId))
			{
				Reset();
				Start();
				return;
			}

			PEER_DISCOVER64 discover = new PEER_DISCOVER64();
			discover.TaskType = (UInt32)P2PEventType.P2PEvent_PeerDiscover;
			discover.PeerUniqueId = _eventManager.WorkspaceManager.LocalPeerUniqueId();
			byte [] buffer = Utilities.StructToArray<PEER_DISCOVER64>(discover);
			Logger.DebugOutput("Sending hello to " + peer.UsernameAndDevice() + " using connection " + _connection.Index);

			_connection.Send(buffer, peer.PublicKey);
		}
		/// <summary>
		/// Acts only once a whole PEER_DISCOVER_RESPONSE64 is buffered; with fewer bytes it
		/// returns, and the next read calls it again. A response of the right type whose id matches
		/// saves the peer with the tried slot's address and the direct or STUNT type. A mismatched
		/// id is ignored. A wrong task type counts as a failed slot and hands over to Continue. In
		/// every other case the worker resets and starts the next peer.
		/// </summary>
		private void ReceiveResponse()
		{
			Peer peer;

			if(_eventManager.WorkspaceManager.GetPeer(out peer, _peerUniqueId)) {
				Logger.DebugOutput("DiscoverPeer.ReceiveResponse - " + peer.UsernameAndDevice());
			} else {
				Logger.Add("DiscoverPeer.ReceiveResponse - no peer!!", true);
			}
			
			int expectedsize = Utilities.SizeOfStruct<PEER_DISCOVER_RESPONSE64>();

			if(_connection.GetDataSize() >= expectedsize) {
				byte[] buffer = new byte[expectedsize];

				_connection.GetData(ref buffer, expectedsize);
				PEER_DISCOVER_RESPONSE64 response = Utilities.ArrayToStruct<PEER_DISCOVER_RESPONSE64>(buffer, 0);

				if(response.TaskType ==  (UInt32)P2PEventType.P2PEvent_PeerDiscoverRespond) {
					if (_peerUniqueId == response.PeerUniqueId && _eventManager.WorkspaceManager.GetPeer(out peer, _peerUniqueId)) {
						if(_attemptingStunt) {
							peer.IPAddress = GetIp(peer, _ip);
							peer.SetConnectionType(Peer.PeerConnectionType.DC_STUNT_CONNECT);
							Logger.DebugOutput("STUNT connection with " + peer.UsernameAndDevice() + " available");
							Logger.DebugOutput("Saving peer to update connection type to DC_STUNT_CONNECT");
						} else {
							peer.IPAddress = GetIp(peer, _ip);
							peer.SetConnectionType(Peer.PeerConnectionType.DC_DIRECT_CONNECT);
							Logger.DebugOutput("Direct connection with " + peer.UsernameAndDevice() + " available at " + peer.IPAddress);
							Logger.DebugOutput("Saving peer to update connection type to DC_DIRECT_CONNECT");
						}
						peer.Save(true);
					}
				}
				else {
					Peer onePeer;
					if(_eventManager.WorkspaceManager.GetPeer(out onePeer, _peerUniqueId))
					{
						Logger.Add("DiscoverPeer - received invalid response from " + onePeer.UsernameAndDevice(), true);
						Continue(onePeer);
						return;
					}
				}

				Reset();
				Start();
			}
		}
		/// <summary>
		/// Maps slots 1-3 to the peer's address fields; any other number yields an empty string,
		/// which Continue treats as no address.
		/// </summary>
		private String GetIp(Peer peer, int i)
		{
			String ip = "";

			switch(i) {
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
