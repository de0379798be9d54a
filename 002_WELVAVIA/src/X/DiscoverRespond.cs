using System.Data;

namespace WELVAVIA.X
{
	/// <summary>
	/// 
	/// Direct connection discover respond
	/// 
	/// When another peer has sent a discover message to us, we arrive here.  This
	/// contains the Peer UniqueID of the remote peer.  In turn, we will send back
	/// our peer unique ID.  This should be enough for the peers to decide if 
	/// they want to sync with each other via direct connection
	/// 
	/// </summary>
	public class DiscoverRespond
	{
		private Connection _connection = null;
		private bool _complete = false;
		private WorkspaceManager _workspaceManager;
		private ConnectionManager _connectionManager;
		
		public DiscoverRespond(WorkspaceManager workspaceManager, ConnectionManager connectionManager)
		{
			_workspaceManager = workspaceManager;
			_connectionManager = connectionManager;
			_complete = false;
		}
		
		~DiscoverRespond()
		{
			
		}
		
		/// <summary>
		/// The callback is installed before the first read so that, if the discover packet has not
		/// fully arrived, the rest is handled by later OnRead calls. Returns true only when the
		/// whole packet was already buffered and the response went out during this call.
		/// </summary>
		public bool OnIncomingDiscoverQuery(Connection conn)
		{
			_connection = conn;
			
			Connection.Callback c = new Connection.Callback();
			c.OnRead = OnRead;
			c.OnReadTimeout = OnReadTimeout;
			c.ClassName = "DiscoverRespond";
			
			conn.SetCallback(c);
			
			OnRead(conn);
			 
			return _complete;			
		}
		
		public bool IsComplete()
		{
			return _complete;
		}

		private void OnRead(Connection conn)
		{
			if (_connection == null)
			{
				Logger.Add("DiscoverRespond.OnRead(), _connection is gone", true);
				_complete = true;
				return;
			}
			
			int packetSize = Utilities.SizeOfStruct<PEER_DISCOVER64>();
			
			// Nothing is consumed until a whole PEER_DISCOVER64 is buffered; a partial packet
			// stays in the connection for the next read.
			if (_connection.GetDataSize() >= packetSize)
			{
				byte[] arr = new byte[packetSize];
				
				_connection.GetData(ref arr, packetSize, true);
				
				PEER_DISCOVER64 val = Utilities.ArrayToStruct<PEER_DISCOVER64>(arr, 0);
				
				Peer peer;
				
				bool isPeer = _workspaceManager.GetPeer(out peer, val.PeerUniqueId);
				
				// Unknown peers still get a response; only known peers are marked and saved.
				if (isPeer)
				{
					peer.CanConnectFrom = Peer.PeerConnectionType.DC_IN_PROGRESS;
					peer.Save(true);
				}
				
				Logger.DebugOutput("Received hello from " + (isPeer && peer != null ? peer.Username : "unknown peer"));
				SendResponse();
			}
			else 
			{
				Logger.DebugOutput("Not enough data, have " + _connection.GetDataSize());
			}
		}
		
		/// <summary>
		/// On timeout no response is sent and _complete stays false.
		/// </summary>
		private void OnReadTimeout(Connection conn)
		{
			conn.SetComplete(true);
			_connectionManager.OnFinishedWithConnection(conn);
		}
		
		// WE have received a discover on socket, send a discover response
		private void SendResponse()
		{
			PEER_DISCOVER_RESPONSE64 resp = new PEER_DISCOVER_RESPONSE64();
			resp.PeerUniqueId = _workspaceManager.LocalPeerUniqueId();
			resp.TaskType = P2PTask.PEER_DISC_RESPONSE;
			
			byte[] arr = Utilities.StructToArray<PEER_DISCOVER_RESPONSE64>(resp);
			_connection.Send(arr, null);
			
			_complete = true;
			
			// after we respond to discover query close the socket
			_connection.SetComplete(true);
			_connectionManager.OnFinishedWithConnection(_connection);
			_connectionManager.OnFinishedWithDiscoverRespond(this);

		}
	}
}
