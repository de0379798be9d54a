/*
 * Answers one incoming discover query on a connection. OnIncomingDiscoverQuery registers read and
 * timeout callbacks and reads at once. Once a whole PEER_DISCOVER64 struct has arrived, OnRead
 * marks the sending peer, if known, as in progress, and SendResponse replies with the local peer
 * id. After the reply, or after a read timeout, the connection is handed back to the
 * ConnectionManager, and _complete tells the caller whether the reply was sent.
 */
using System.Linq;

namespace WELVAVIA.X
{
/*
 * Handler for incoming discover queries
 */
public class DiscoverRespond {
    private Connection _connection;
    private bool _complete;
    private WorkspaceManager _workspaceManager;
    private ConnectionManager _connectionManager;

    public DiscoverRespond( WorkspaceManager workspaceManager, ConnectionManager connectionManager ) {
        _workspaceManager = workspaceManager;
        _connectionManager = connectionManager;
        _complete = false;
    }
    ~DiscoverRespond() {
    }

    public bool OnIncomingDiscoverQuery( Connection conn ) {
        _connection = conn;
        Connection.Callback callback = new Connection.Callback();
        callback.OnRead = OnRead;
        callback.OnReadTimeout = OnReadTimeout;
        callback.ClassName = "DiscoverRespond";
        conn.SetCallback( callback );
        // Reads immediately in case the query bytes are already buffered; otherwise the registered
        // OnRead callback handles them later and false is returned here.
        OnRead( conn );

        return _complete;
    }
    public bool IsComplete(
    ) {
        return _complete;
    }

    private void OnRead( Connection conn ) {
        if( _connection == null ) {
            Logger.Add( "DiscoverRespond.OnRead(), _connection is gone", true );
            _complete = true;
            return;
        }
        int sizeOfHello = Utilities.SizeOfStruct<PEER_DISCOVER64>();
        // Waits for the whole struct: with fewer bytes nothing is read, and a later OnRead call
        // tries again.
        if( _connection.GetDataSize() >= sizeOfHello ) {
            byte[] data = new byte[sizeOfHello];
            _connection.GetData( ref data, sizeOfHello, true );
            PEER_DISCOVER64 query = Utilities.ArrayToStruct<PEER_DISCOVER64>( data );
            Peer peer;
            if( _workspaceManager.GetPeer( out peer, query.PeerUniqueId ) ) {
                peer.CanConnectFrom = Peer.PeerConnectionType.DC_IN_PROGRESS;
                peer.Save( true );
            }
            Logger.DebugOutput( "Received hello from " + ( peer != null ? peer.Username : "unknown peer" ) );
            SendResponse();
        } else {
            Logger.DebugOutput( "Not enough data, have " + _connection.GetDataSize() );
        }
    }
    /// <summary>
    /// A timeout releases the connection without replying and leaves _complete false.
    /// </summary>
    private void OnReadTimeout( Connection conn ) {
        conn.SetComplete( true );
        _connectionManager.OnFinishedWithConnection( conn );
    }

    private void SendResponse() {
        PEER_DISCOVER_RESPONSE64 response = new PEER_DISCOVER_RESPONSE64();
        response.PeerUniqueId = _workspaceManager.LocalPeerUniqueId();
        response.TaskType = 14;
        byte[] data = Utilities.StructToArray( response );
        _connection.Send( data, null, true );
        _complete = true;
        _connection.SetComplete( true );
        _connectionManager.OnFinishedWithConnection( _connection );
        _connectionManager.OnFinishedWithDiscoverRespond( this );
    }

}//class
}//namespace
