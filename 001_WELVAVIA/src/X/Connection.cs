/*
 * Wraps one TCP socket that reaches the server, a peer directly, a peer over STUNT, or a peer
 * relayed through the server, and drives it with asynchronous connect, receive and send calls. The
 * socket callbacks run on pool threads and do no work themselves: they post Connect, Read or Write
 * CompletionPacket objects to the event manager, and the public HandleCompletion, OnReadComplete
 * and OnWriteComplete methods carry that work on. Timeout and disconnect entry points re-post
 * themselves the same way when called off the event thread. Incoming bytes pass through AddData
 * into a Decrypt stream, where a first 128-byte RSA block supplies the symmetric key. Outgoing
 * data goes through Encrypt before Send or OverlapSend, and the bandwidth manager may throttle or
 * split it. A Callback set holds the owner's handlers, and temporary sets stand in while a proxy,
 * relay or SOCKS handshake runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Net;
using System.Reflection;
using System.Xml;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime;


namespace WELVAVIA.X
{
	/// <summary>
	/// Derives from Event, which supplies _eventManager, WaitObject and Complete;
	/// StartMainThreadWork, the entry point from that base, only starts a read.
	/// </summary>
	public class Connection : Event
	{
		public delegate void ConnectionEventHandler( Connection connection );
		/// <summary>
		/// A read filter receives the raw received bytes and their count, and AddData is then
		/// skipped for them.
		/// </summary>
		public delegate void ConnectionFilterEventHandler(Connection connection, byte[] buffer, int numBytes);

		/// <summary>
		/// Holds a socket, a 4096-byte receive chunk and a growing byte list.
		/// </summary>
		public class StateObject
		{
		    public Socket socket;
		    public byte[] chunk = new byte[4096];
		    public List<byte> buffer = new List<byte>();
		};

		/// <summary>
		/// The owner's optional handlers. Each call site checks a handler for null before invoking
		/// it, so any subset may be left unset.
		/// </summary>
		public class Callback
		{
		    /// <summary>
		    /// Label that ClassName() appends to log lines.
		    /// </summary>
		    public string ClassName;
		    public ConnectionEventHandler OnConnect;
		    public ConnectionEventHandler OnRead;
		    public ConnectionEventHandler OnWrite;
		    public ConnectionEventHandler OnDisconnect;
		    public ConnectionEventHandler OnConnectTimeout;
		    public ConnectionEventHandler OnReadTimeout;
		    public ConnectionEventHandler OnWriteTimeout;
		    public ConnectionEventHandler OnDecryptError;
		    public ConnectionFilterEventHandler OnReadFilter;

		    public Callback()
		    {
		        Reset();
		    }

		    /// <summary>
		    /// Clears every handler but leaves ClassName as it was.
		    /// </summary>
		    public void Reset()
		    {
		        OnConnect = null;
		        OnRead = null;
		        OnReadFilter = null;
		        OnWrite = null;
		        OnDisconnect = null;
		        OnConnectTimeout = null;
		        OnReadTimeout = null;
		        OnWriteTimeout = null;
		        OnDecryptError = null;
		    }

		    /// <summary>
		    /// Copies all nine handlers and ClassName, nulls included, so the result fully replaces
		    /// the current set. UpdateCallback differs: it keeps the existing handler wherever the
		    /// new one is null. A null argument is ignored.
		    /// </summary>
		    public void CopyFrom( Callback callback )
		    {
		        if ( callback == null )
		            return;

		        ClassName = callback.ClassName;
		        OnConnect = callback.OnConnect;
		        OnRead = callback.OnRead;
		        OnReadFilter = callback.OnReadFilter;
		        OnWrite = callback.OnWrite;
		        OnDisconnect = callback.OnDisconnect;
		        OnConnectTimeout = callback.OnConnectTimeout;
		        OnReadTimeout = callback.OnReadTimeout;
		        OnWriteTimeout = callback.OnWriteTimeout;
		        OnDecryptError = callback.OnDecryptError;
		    }
		};

		public ConnectionType	ConnectionType;
		public ConnectionState	State;
		private ProxyState		_proxyState;
        private Socket			_socket;
		/// <summary>
		/// Receive buffer. BeginReceive reads at most 4096 minus _lastBufferSize bytes into it,
		/// which leaves room for OnReadComplete to shift the new bytes right and put the held-back
		/// bytes in front.
		/// </summary>
		private byte[]			_buffer;
		protected Decrypt		_decrypt;
		protected Encrypt		_encrypt;
        private string			_publicKey;
        private string			_privateKey;
        /// <summary>
        /// Set while a send larger than one upload allowance goes out piece by piece. While it is
        /// set, OnWriteComplete requests the next piece instead of reporting the send as done.
        /// </summary>
        private bool			_isFragmentedSend;
        private bool			_fragmentFinish;
        private int				_fragmentTimeout;
        private ulong			_index;
        private ServerConnectionType		_serverConnectionType;	// if this is a connection to a server, then specifically how it established that connection
        private bool			_doProxyConnect;	// when making a server connection, whether it should through a proxy first or not
        private Peer			_peer;	// if this is a peer connection, the Peer object associated with it
        /// <summary>
        /// Ciphertext, or raw bytes, for the current OverlapSend. Fragments are sent as slices of
        /// it, starting at _fragmentSent.
        /// </summary>
        private byte[]			_ioBuffer;
        /// <summary>
        /// Set by SendProxyResponseToServer. AddData then decrypts just one message with the
        /// current key, drops the key, and passes the remaining bytes to the RSA handshake path.
        /// </summary>
        private bool			_decryptFirstMessageOnly;
        private ulong			_proxyConnectionUniqueId;
		/// <summary>
		/// Chooses the path in AddData. False means the next 128 bytes are an RSA block carrying
		/// the key; true means incoming data is decrypted with the symmetric key.
		/// </summary>
		private bool			_haveSymmetricKey;
		/// <summary>
		/// Timer handles returned by TimerCallback.AddCallback. Each is cancelled through its
		/// reference before it is replaced.
		/// </summary>
		protected CancellationTokenSource _readTimeoutToken;
		protected CancellationTokenSource _writeTimeoutToken;
		protected CancellationTokenSource _connectTimeoutToken;
		protected CancellationTokenSource _keepAliveTimeoutToken;
        /// <summary>
        /// Set when a finished message is handed to the socket, so that OnWriteComplete resets the
        /// encryptor only after the write has completed.
        /// </summary>
        private bool			_prepareNewMessageAfterSent;
		/// <summary>
		/// Keeps received bytes while fewer than the 128 needed for an RSA block have arrived.
		/// AddData stores bytes here only while the total stays under 128, well within the 256
		/// allocated.
		/// </summary>
		private byte[]			_lastBuffer;
		private int				_lastBufferSize;
        /// <summary>
        /// Set by Disconnect after it closes the socket. It lets RealReceive pass its state check
        /// and makes Connect finish the pending disconnect before the object is reused.
        /// </summary>
        private bool			_shutdownInitiated;
        private Callback		_callback;
        private Callback		_tempProxyCallback;
        private Callback		_tempSocksCallback;
        private Socks5			_socks5;
        private BandwidthManager _bandwidthManager;
        /// <summary>
        /// Set once ServerConnectionFail has switched between the proxy and direct routes, so a
        /// second failure reports the timeout instead of retrying again.
        /// </summary>
        private bool			_triedProxyAndDirect;
        /// <summary>
        /// Total length of _ioBuffer; _fragmentSent counts how much of it OnWriteComplete has
        /// recorded as written.
        /// </summary>
        private Int64			_completeSendSize;
        private Int64			_fragmentSent;
        /// <summary>
        /// Time of the last successful blocking Send; OnProxyKeepAlive compares against it to
        /// decide whether to send filler.
        /// </summary>
        private DateTime		_proxyLastWriteTime;

		/// <summary>
		/// Groups connection types into short labels. Both proxy kinds map to "Proxy" and all four
		/// STUNT kinds to "STUNT"; any other value gives "Unknown".
		/// </summary>
		public static string ConnectionTypeToString(ConnectionType type)
		{
		    switch(type)
		    {
				case ConnectionType.DirectConnection:
					return "Direct";
				
				case ConnectionType.ProxyRequestConnection:
				case ConnectionType.ProxyResponseConnection:
					return "Proxy";
				
				case ConnectionType.StuntSendConnection:
				case ConnectionType.StuntReceiveConnection:
				case ConnectionType.StuntRequestConnection:
				case ConnectionType.StuntRespondConnection:
					return "STUNT";
				
				case ConnectionType.DirectServerConnection:
					return "Server connection";
				
				default:
					break;
		    }

		    return "Unknown";
		}

		public string PublicKey
		{
		    get
		    {
		        return _publicKey;
		    }
		    
		    set
		    {
		        _publicKey = value;
		    }
		}

		public string PrivateKey
		{
		    get
		    {
		        return _privateKey;
		    }
		    set
		    {
		        _privateKey = value;
		    }
		}

		/// <summary>
		/// Puts the connection in its initial Closed, keyless, direct state. The Encrypt starts
		/// without a key and the Decrypt starts empty. WaitObject is a manual-reset event, so once
		/// set it stays set until it is reset.
		/// </summary>
		private void ConstructInit( EventManager eventManager, BandwidthManager bandwidthManager )
		{
			_eventManager = eventManager;
            _bandwidthManager = bandwidthManager;
            
		    State = ConnectionState.Closed;
		    _socket = null;
		    _haveSymmetricKey = false;
		    _prepareNewMessageAfterSent = false;
		    _shutdownInitiated = false;
		    _decryptFirstMessageOnly = false;
		    _lastBufferSize = 0;
		    _lastBuffer = new byte[256];
		    ConnectionType = ConnectionType.DirectConnection;
		    _proxyConnectionUniqueId = 0;
		    _index = 0;
		    _serverConnectionType = ServerConnectionType.ServerConnectionNone;
		    _doProxyConnect = false;
		    _triedProxyAndDirect = false;
		    _encrypt = new Encrypt( null, 0 );
		    _decrypt = new Decrypt( );
		    _buffer = new byte[4096];
		    WaitObject = new EventWaitHandle( false, EventResetMode.ManualReset );
		}

		public Connection( EventManager eventManager, BandwidthManager bandwidthManager )
			: base( eventManager )
		{
			ConstructInit( eventManager, bandwidthManager );
		}

		/// <summary>
		/// If the owner never disconnected, releases the wait handle and the socket here; these are
		/// the only two objects it touches.
		/// </summary>
		~Connection()
		{
			WaitObject.Dispose();
		    if ( _socket != null )
		    {
		        _socket.Dispose();
		        _socket = null;
		    }
		}

		/// <summary>
		/// Starts a connection attempt and returns true once it has started, not once it has
		/// succeeded. When proxying is on, the proxy type is SOCKS and ActualServerConnect has
		/// already set AwaitProxyResponse, it runs a SOCKS5 handshake and reports through
		/// HandleSocksProxy. Otherwise it starts a TCP connect whose outcome arrives through
		/// ConnectCallback and HandleCompletion.
		/// </summary>
		public bool Connect( IPEndPoint endPoint, bool useProxyIfEnabled = true )
		{
            if ( useProxyIfEnabled && GetSettings().ProxyServerEnabled && State == ConnectionState.AwaitProxyResponse && GetSettings().GetOption( "ProxyServerType" ) == "SOCKS" )
            {
                // SOCKS proxy
                _tempSocksCallback = _callback;

                // The current handlers wait in _tempSocksCallback until HandleSocksProxy restores
                // them. The handshake goes to the proxy address and names the server as its
                // destination; endPoint is not used on this path.
                _socks5 = new Socks5( this );

                string serverAddress = "";
                ushort port = 0;

                // server address should be read from settings, so it is modifiable
                if ( !_eventManager.GetServerAddressAndPort( ref serverAddress, ref port ) )
                {
                    Logger.DebugOutput( "Error: Do not know server address and port." );
                    return false;
                }
                _socks5.SetDestination( serverAddress, port ); // optional for v5

                Socks5.Socks5EventHandler handler = new Socks5.Socks5EventHandler( HandleSocksProxy );
                _eventManager.CreateServerAddress( );

                return _socks5.BeginHandshake( GetSettings().ProxyServerAddress, handler );
            }
            else
            {
                // direct connection

				if ( _socket != null )
				{
							// A socket left from an earlier attempt is shut down first, with
							// errors ignored because it may already be closed or half-open.
							try
							{
								if ( _socket.Connected )
									_socket.Shutdown( SocketShutdown.Both );
							}
							catch {}

					// If Disconnect ran but its completion has not been handled yet, the
					// disconnect is finished here so that OnDisconnect still fires before the
					// object is reused.
					if ( _shutdownInitiated && ( State == ConnectionState.Disconnecting ) )
                    {
                        Logger.DebugOutput( "Connection.Connect - Still waiting for disconnect. Calling FinishDisconnect()." );
                        
                        FinishDisconnect( );
                    }

					// FinishDisconnect may already have disposed and cleared the socket, hence the
					// second null check.
					if ( _socket != null )
					{
						_socket.Dispose();
						_socket = null;
					}
				}

				// The socket takes its address family from the endpoint, so IPv4 and IPv6
				// endpoints both work.
				_socket = new Socket( endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp );
				
				if ( _socket == null )
				{
			        Logger.Add( "Error: Connection.Connect : invalid socket", true );
					return ( false );
				}

				// PUSH
				_eventManager.PushBack( this );

				// State must be Connecting when the connect completes, because HandleCompletion
				// runs its post-connect step only from that state.
				State = ConnectionState.Connecting;

				// The socket itself is passed as async state, so ConnectCallback ends the connect
				// on this instance even if _socket is later replaced.
				_socket.BeginConnect( endPoint, new AsyncCallback( ConnectCallback ), _socket );

				return ( true );
            }
		}

		/// <summary>
		/// Resolves host with a blocking DNS lookup and connects to its first IPv4 address without
		/// using the proxy. Hosts with only IPv6 addresses return false, and port 0 or 70000 is
		/// rejected before any lookup. A lookup failure throws from Dns.GetHostEntry instead of
		/// returning false.
		/// </summary>
		public bool Connect( String host, int port )
		{
			IPAddress[] IPA;

			if ( String.IsNullOrEmpty( host ) || port <= 0 || port > 65535 )
            {
                Logger.Add( "Error: Connection.Connect(host, port) : invalid host or port", true );
                return false;
            }

			IPHostEntry iphe = Dns.GetHostEntry( host );

			IPA = Array.FindAll( iphe.AddressList, a => a.AddressFamily == AddressFamily.InterNetwork );
			if ( IPA.Length == 0 )
            {
                Logger.DebugOutput( "Connection.Connect(host, port): Unable to resolve host " + host );
			    return false;
            }

		    // won't use proxy, we are provided with host by proxy
			return Connect( new IPEndPoint( IPA[0], port ), false );
		}
    
		/// <summary>
		/// ip selects which of the peer's four stored addresses to dial, 0 to 3. Any other value
		/// leaves the address empty, and IPAddress.Parse then throws. The handlers are stored
		/// before the connect starts, and the proxy is bypassed.
		/// </summary>
		public bool Connect( Peer peer, Connection.Callback callback, int ip = 0 )
		{
			_peer = peer;

		    string peerAddr = "";
		    switch( ip )
		    {
				case 0: peerAddr = peer.IPAddress; break;
				case 1: peerAddr = peer.IPAddress1; break;
				case 2: peerAddr = peer.IPAddress2; break;
				case 3: peerAddr = peer.IPAddress3; break;
		    }
		    
		    IPEndPoint ep = new IPEndPoint( IPAddress.Parse( peerAddr ), (ushort)peer.Port );
		    
		    _callback = callback;

			return Connect( ep, false );
		}

		/// <summary>
		/// Only records the handlers and marks the connection as a connecting STUNT request; the
		/// socket arrives later through StuntComplete.
		/// </summary>
		public void PrepareStuntConnect( Callback callback )
		{
		    Logger.DebugOutput( "Beginning a StuntRequestConnection on connection " + _index );
		    
		    _callback = callback;
		    ConnectionType = ConnectionType.StuntRequestConnection;
		    State = ConnectionState.Connecting;
		}
    
		/// <summary>
		/// Begins a relayed connection to peer. The caller's handlers wait in _tempProxyCallback
		/// while an empty set is active, so HandleCompletion falls through to OnFire, which sends
		/// ProxySync and later reads the server's reply. ProxyServerForced set to 1 routes the
		/// server link itself through the configured proxy.
		/// </summary>
		public bool ProxyConnect( Peer peer, Callback callback )
		{
			_tempProxyCallback = callback;
			ConnectionType = ConnectionType.ProxyRequestConnection;
			_proxyState = ProxyState.SendXmlToServer;
			_peer = peer;
			_doProxyConnect = _eventManager.Settings.GetOption( "ProxyServerForced" ) == "1" ? true : false;

		    return ActualServerConnect( new Callback( ) );
		}

		/// <summary>
		/// Wraps the caller's handlers. Success installs them through ServerConnectionSuccess; a
		/// connect timeout or a disconnect during the attempt goes to ServerConnectionFail, which
		/// may retry by the other route. The caller's set becomes active only once the link is up.
		/// </summary>
		public bool ServerConnect( Callback callback )
		{
		    Callback tempCallback = new Callback( );
		    
		    tempCallback.OnConnect = delegate( Connection cb ) { ServerConnectionSuccess( this, callback ); };
		    
		    tempCallback.OnConnectTimeout = delegate( Connection cb ) { ServerConnectionFail( this, callback ); };
		    
		    tempCallback.OnDisconnect = delegate( Connection cb ) { ServerConnectionFail( this, callback ); };
		    
			ConnectionType = ConnectionType.DirectServerConnection;
		    
		    return ActualServerConnect( tempCallback );
		}



		/// <summary>
		/// Runs on a pool thread. It only completes the connect and posts a Connect packet. A
		/// failed connect is just logged and no packet is posted, so only a connect timer armed
		/// beforehand reports the failure.
		/// </summary>
		private void ConnectCallback( IAsyncResult ar )
		{
		    try
		    {
		        Socket socket = (Socket) ar.AsyncState;
				socket.EndConnect( ar );

				CompletionPacket packet = new CompletionPacket( CompletionPacketType.Connect, this );
				_eventManager.AsyncCallInThread( packet );
			}
			catch( Exception e )
			{
			    Logger.DebugOutput( e.Message );
			}
		}

		/// <summary>
		/// Sends the text as UTF-8 without encryption; HandleCompletion uses this for the HTTP
		/// CONNECT request.
		/// </summary>
		private int Send( String data )
		{
			byte[] buf = Encoding.UTF8.GetBytes( data );
			return Send( buf );
		}

		/// <summary>
		/// Blocking send of raw bytes. Returns the full length on success, or 0 when there is no
		/// socket or Socket.Send throws. Successful sends are counted in SendSpeed and update the
		/// keep-alive clock.
		/// </summary>
		public int Send( byte[] buf )
		{
			int size = 0;

			try
			{
				if ( _socket != null )
				{
					_socket.Send( buf );
					size = buf.Length;
				    _eventManager.SendSpeed.DataTransferred( buf.Length, true );
					
					_proxyLastWriteTime = DateTime.Now;
				}
			}
			catch( Exception e )
			{
			    Logger.Add( ClassName() + " Connection.Send(), verify consumer is disconnected. Error: " + e.Message, true );
				size = 0;
			}

			return ( size );
		}

		/// <summary>
		/// Encrypts and sends one chunk synchronously. Given a public key while no session key
		/// exists, it first builds the RSA header with a fresh symmetric key and points the
		/// decryptor at the same key. finish closes the message with an AES trailer signed with
		/// privateKey or the configured key. proxySync switches to the server's session key and
		/// prefixes the ciphertext with the value 5 and the user id in clear. Returns true when
		/// nothing is ready to send.
		/// </summary>
		public bool Send( byte[] data, string publicKey, bool finish = false, bool encryptSignature = false, string privateKey = null, bool proxySync = false )
		{
			if ( !String.IsNullOrEmpty( publicKey ) && !_haveSymmetricKey )
			{
				_encrypt.Reset( null, 0 );
				// Peer, server and STUNT links start the RSA block with the 32-bit marker 5, which
				// AddData on the receiving side reads as meaning a 64-bit id follows the key.
				if ( ( _peer != null ) || ( ConnectionType == ConnectionType.DirectServerConnection ) || ( ConnectionType == ConnectionType.StuntRequestConnection ) || ( ConnectionType == ConnectionType.StuntRespondConnection ) )
				{
				    UInt32 constForpeer = 5;
					_encrypt.PushRSA( BitConverter.GetBytes( constForpeer ), sizeof(UInt32) );
				}

				// The 32-byte symmetric key comes next, followed by the 64-bit user id for the
				// same connection kinds.
				_encrypt.PushRSA( _encrypt.SymmetricKey( ), 32 );
				if ( ( _peer != null ) || ( ConnectionType == ConnectionType.DirectServerConnection ) || ( ConnectionType == ConnectionType.StuntRequestConnection ) || ( ConnectionType == ConnectionType.StuntRespondConnection ) )
					_encrypt.PushRSA( BitConverter.GetBytes( GetSettings().UserUniqueId ), sizeof(UInt64) );
				
				_encrypt.FinishRSA( publicKey );

				_decrypt.Reset( _encrypt.SymmetricKey( ), publicKey, true );
				_haveSymmetricKey = true;
			}

			if ( data != null )
            {
                if ( proxySync )
                {
                    _haveSymmetricKey = true;
                    
                    _encrypt.Reset( _eventManager.Server.SymmetricKey( ), 0 );
                }

				_encrypt.PushAES( data, data.Length );
            }

			if ( finish )
			{
				if ( !String.IsNullOrEmpty( privateKey ) )
					_encrypt.FinishAES( privateKey, encryptSignature );
				else
					_encrypt.FinishAES( GetSettings().PrivateKey, encryptSignature );
			}

			byte[] newBuf = null;

			int size = _encrypt.Size( );

			// Nothing is ready and no finish was requested, so there is nothing to send yet.
			if ( ( size == 0 ) && ( !finish ) )
			    return ( true );
			
			if ( !proxySync )
			{
    			newBuf = new byte[size];
    			_encrypt.Pop( ref newBuf, newBuf.Length );

    			// The ciphertext has already been popped into newBuf, so the encryptor can be
    			// readied for the next message right away.
    			if ( finish )
    				_encrypt.PrepareForNewMessage();
			}
			else
			{
			    // lets encode BBX code "5" (this is proxy sync) and our uniqueId (8 bytes) with new temporary encryption key
			    newBuf = new byte[size + sizeof(UInt64) + sizeof(Int32)];    // +4 for 5 type and 8 for uniqueId
			    // Layout is 4 bytes holding 5, then the 8-byte user id, then the ciphertext. For
			    // example, 100 bytes of ciphertext give a 112-byte buffer with the ciphertext
			    // starting at offset 12.
			    Buffer.BlockCopy( BitConverter.GetBytes( 5 ), 0, newBuf, 0, sizeof(UInt32) );
			    Buffer.BlockCopy( BitConverter.GetBytes( GetSettings().UserUniqueId ), 0, newBuf, sizeof(UInt32), sizeof(UInt64) );

			    // copy xml + iv
			    byte[] xmlBuf = new byte[_encrypt.Size( )];
			    // The encryptor is popped into a separate array, which is then copied behind the
			    // 12-byte prefix.
			    _encrypt.Pop( ref xmlBuf, _encrypt.Size( ) );
			    Buffer.BlockCopy( xmlBuf, 0, newBuf, sizeof(UInt32) + sizeof(UInt64), xmlBuf.Length );

			    // reset our decryption instance -- on proxy server, we will encrypt with our public key before sending response
			    _decrypt.Reset( _eventManager.Server.SymmetricKey( ), GetSettings().ServerPublicKey, true );
			}

			// Success means Send reported a nonzero length.
			return ( Send( newBuf ) != 0 );
		}

		/// <summary>
		/// Starts the next read. Connections to a LAN peer read at once; all others ask the
		/// bandwidth manager, which is handed RealReceive to call when download allowance is free.
		/// The size requested is the download limit when throttling is on and that limit is under
		/// 4096, otherwise the free room in _buffer. For example, with 40 bytes held back, 4096 -
		/// 40 = 4056.
		/// </summary>
		public bool Receive()
		{
			if ( ( _socket == null ) || ( !_socket.Connected ) )
				return false;

            if ( IsDirectConnectionToLANPeer() )
                return RealReceive( true );
            else
            {
                int bufferSize = ( ( 4096 > ConnectionManager.Instance.BandwidthManager.GetMaxDownload() ) &&
                                   ConnectionManager.Instance.BandwidthManager.IsEnabled() ) ?
                                 (int)ConnectionManager.Instance.BandwidthManager.GetMaxDownload() : 
                                 4096 - _lastBufferSize;
                            
                return ConnectionManager.Instance.BandwidthManager.RequestDownload( bufferSize, this, RealReceive );
            }
		}

        /// <summary>
        /// Issues the asynchronous read. The state check lets it through while connected, while
        /// waiting for a proxy reply, or after Disconnect set _shutdownInitiated; after that it
        /// still needs a live, connected socket.
        /// </summary>
        public bool RealReceive( bool flag )
        {
		    if ( State != ConnectionState.Connected && 
                 State != ConnectionState.AwaitProxyResponse && 
                 !_shutdownInitiated )
		    {
		        Logger.DebugOutput( "Connection.Receive: not connected, not waiting for disconnect to complete" );

		        return false;
		    }

            if ( _socket == null )
            {
                Logger.Add( ClassName() + ": HandleEvent called on null socket" );
                return ( false );
            }

            if ( (_socket != null) && !_socket.Connected )
            {
                Logger.Add( ClassName() + ": HandleEvent called on disconnected socket" );
                return ( false );
            }

            // Reads at most 4096 - _lastBufferSize bytes, so OnReadComplete can put the held-back
            // bytes in front without overflowing _buffer.
            _socket.BeginReceive( _buffer, 0, _buffer.Length - _lastBufferSize, 0, new AsyncCallback( ReceiveCallback ), _socket );

            return true;
        }

		/// <summary>
		/// Pool-thread end of a read. A positive count is posted as a Read packet. Zero means the
		/// peer closed the stream, and the disconnect is finished right here.
		/// </summary>
		private void ReceiveCallback( IAsyncResult ar )
		{
			try
			{
                Socket socket = (Socket)ar.AsyncState;

                if ( socket == null )
                    return;

				int bytes = socket.EndReceive( ar );

				if ( bytes > 0 )
				{
					CompletionPacket packet = new CompletionPacket( CompletionPacketType.Read, this, bytes );
					_eventManager.AsyncCallInThread( packet );
				}
				else
				{
					FinishDisconnect( );
				}
			}
			catch ( SocketException e )
			{
				// Errors meaning the link is gone close the connection unless it is already
				// Closed; other socket errors are only logged. A disposed socket raises
				// ObjectDisposedException, which is ignored.
				switch ( e.SocketErrorCode )
				{
					case SocketError.Success:
						break;

					case SocketError.OperationAborted:
					case SocketError.Interrupted:
					case SocketError.NetworkDown:
					case SocketError.NetworkUnreachable:
					case SocketError.NetworkReset:
					case SocketError.ConnectionAborted:
					case SocketError.ConnectionReset:
					case SocketError.ConnectionRefused:
					case SocketError.HostNotFound:
						if ( State != ConnectionState.Closed )
							FinishDisconnect(); // disconnected
				    	break;

					default:
						Logger.Add("Connection.ReceiveCallback - Unknown receive error: " + e.Message);
						break;
				}
			}
			catch ( ObjectDisposedException ) {}
			catch( Exception e )
			{
			    Logger.Add( "ReceiveCallback error: " + e.Message );
			}
		}

		/// <summary>
		/// Answering side of a relayed connection. It stores the relay id from the server, looks up
		/// the requesting peer, and connects to the server only if that peer is known. Otherwise
		/// nothing happens and no handler is called.
		/// </summary>
		public void RespondToProxyConnect( UInt64 connectionUniqueId, UInt64 remoteUserUniqueId, Callback callback )
		{
		    _tempProxyCallback = callback;
			ConnectionType = ConnectionType.ProxyResponseConnection;
			_proxyState = ProxyState.SendXmlToServer;
			_proxyConnectionUniqueId = connectionUniqueId;
			_doProxyConnect = _eventManager.Settings.GetOption( "ProxyServerForced" ) == "1" ? true : false;

		    if ( _eventManager.WorkspaceManager.GetPeer( out _peer, remoteUserUniqueId ) )
		        ActualServerConnect( new Callback( ) );
		}

		/// <summary>
		/// Takes over the socket produced by a STUNT exchange; called off the event thread, it
		/// re-posts itself with its arguments. If Complete is set it stops after storing the
		/// socket. A null socket reports a connect timeout. Success marks the link Connected and
		/// calls OnConnect; on the requesting side it also records the peer as reachable over STUNT
		/// and starts reading.
		/// </summary>
		public void StuntComplete( Socket newSocket, UInt64 peerId, Connection me = null )
		{
		    if ( _eventManager.PerformIocpCrossThreadCall() )
            {
                CompletionPacket packet = new CompletionPacket( CompletionPacketType.CrossThreadCall,
                                                                MethodBase.GetCurrentMethod(),
                                                                this,
                                                                new object[] { newSocket, peerId, me } );
                _eventManager.CallInThread( packet );
                
                return;
            }

            Logger.DebugOutput( "Stunt connection completed for connection  " + _index );
            // The connect timer is cancelled first, so a late timeout cannot fire after the socket
            // has arrived.
            _eventManager.TimerCallback.CancelCallback( ref _connectTimeoutToken );
		    
		    _socket = newSocket;
		    
		    if ( Complete )
		        return;
		    
		    if ( newSocket == null )
		    {
		        Logger.DebugOutput( "Stunt connection failed, SOCKET is 0 for connection " + _index );
		        
		        if ( _callback.OnConnectTimeout != null )
		            _callback.OnConnectTimeout( this );
		            
		        return;
		    }
		    
		    State = ConnectionState.Connected;
		    
			_serverConnectionType = ServerConnectionType.ServerConnectionDirect;
			SetIsDirectConnectionToLANPeer();
            
		    if ( _callback.OnConnect != null )
		        _callback.OnConnect( this );

		    if ( ConnectionType == ConnectionType.StuntRequestConnection )
		    {
		        Peer connectedPeer = null;
		        
		        // A peerId of 0 skips the peer update.
		        if ( peerId != 0 && _eventManager.WorkspaceManager.GetPeer( out connectedPeer, peerId ) )
		        {
    				Logger.DebugOutput( "STUNT Connection successful. Set Connection type of peer" + connectedPeer.UsernameAndDevice() + " to DC_STUNT_CONNECT" );
                    connectedPeer.SetConnectionType( Peer.PeerConnectionType.DC_STUNT_CONNECT );
                    connectedPeer.Save( false );
		        }
		        
                Receive(); // we can actually receive data on this, too
		    }
		}

		/// <summary>
		/// Replaces any pending connect timer; 0 or a negative value only cancels it. The read,
		/// write and keep-alive setters below follow the same pattern.
		/// </summary>
		public void SetConnectTimeout( int milliseconds )
		{
		    _eventManager.TimerCallback.CancelCallback( ref _connectTimeoutToken );
		    
		    if ( milliseconds > 0 )
			    _connectTimeoutToken = _eventManager.TimerCallback.AddCallback( milliseconds, OnConnectTimeout, null );
		}

		public void SetReadTimeout( int milliseconds )
		{
		    _eventManager.TimerCallback.CancelCallback( ref _readTimeoutToken );

		    if ( milliseconds > 0 )
			    _readTimeoutToken = _eventManager.TimerCallback.AddCallback( milliseconds, OnReadTimeout, null );
		}

		public void SetWriteTimeout( int milliseconds )
		{
		    _eventManager.TimerCallback.CancelCallback( ref _writeTimeoutToken );

		    if ( milliseconds > 0 )
			    _writeTimeoutToken = _eventManager.TimerCallback.AddCallback( milliseconds, OnWriteTimeout, null );
		}
		
		/// <summary>
		/// The keep-alive callback re-arms itself with 60000 ms each time, so once started the
		/// timer keeps running until OnDisconnect cancels it.
		/// </summary>
		public void SetKeepAliveTimeout( int milliseconds )
		{
		    _eventManager.TimerCallback.CancelCallback( ref _keepAliveTimeoutToken );

		    if ( milliseconds > 0 )
			    _keepAliveTimeoutToken = _eventManager.TimerCallback.AddCallback( milliseconds, OnProxyKeepAlive, null );
		}

		/// <summary>
		/// Installs the handlers, queues the connection with the event manager, and sets
		/// WaitObject, which stays signalled because it is a manual-reset event.
		/// </summary>
		public void SetStuntCallback( Callback callback )
		{
		    _callback = callback;

		    _eventManager.PushBack( this );
			WaitObject.Set( );
		}

		public void SetCallback( Callback callback )
		{
		    _callback = callback;
		}
		
		public Peer GetConnectedPeer()
		{
		    return _peer;
		}

		public ProxyState GetProxyState( )
		{
			return _proxyState;
		}

		/// <summary>
		/// Closes the socket at once but reports the disconnect later. It moves to Disconnecting
		/// and posts a Read packet without a byte count; HandleCompletion in the Disconnecting
		/// state and OnReadComplete with 0 bytes both lead to FinishDisconnect. Called off the
		/// event thread, it re-posts itself as a Disconnect packet carrying how.
		/// </summary>
		public void Disconnect( SocketShutdown how = SocketShutdown.Send )
		{
		    if ( _eventManager.PerformIocpCrossThreadCall() )
            {
                CompletionPacket packet = new CompletionPacket( CompletionPacketType.Disconnect, this, (int)how );
                _eventManager.AsyncCallInThread( packet );
                return;
            }

		    // Read, write and connect timers stop here; the keep-alive timer is left for
		    // OnDisconnect.
		    _eventManager.TimerCallback.CancelCallback( ref _readTimeoutToken );
		    _eventManager.TimerCallback.CancelCallback( ref _writeTimeoutToken );
		    _eventManager.TimerCallback.CancelCallback( ref _connectTimeoutToken );

			if ( ( _socket != null ) )
			{
                try
                {
                    // Shutdown can throw on a socket that never connected; the socket is disposed
                    // and cleared either way.
                    _socket.Shutdown( how );
                }
                catch
				{
                }
                finally
                {
					_socket.Dispose();
					_socket = null;
				}

				State = ConnectionState.Disconnecting;
				_serverConnectionType = ServerConnectionType.ServerConnectionNone;

				_shutdownInitiated = true;

				// force completion port to receive this message
				CompletionPacket packet = new CompletionPacket( CompletionPacketType.Read, this );
				_eventManager.AsyncCallInThread( packet );
			}
		    else
		    {
		        // Without a socket nothing is posted, so OnDisconnect does not fire from this
		        // call.
		        Logger.Add( "No socket in Connection.Disconnect - will not receive disconnected event" );
		    }
		}

		/// <summary>
		/// Adopts an accepted socket as a connected direct link and installs the handlers. Always
		/// returns true; a null socket is only logged.
		/// </summary>
		public bool Accept( Socket socket, Callback callback )
		{
			_socket = socket;
			if ( _socket == null )
				Logger.Add( "Accepted invalid socket" );

			State = ConnectionState.Connected;

			_serverConnectionType = ServerConnectionType.ServerConnectionDirect;
		    SetIsDirectConnectionToLANPeer();
		    
		    _callback = callback;

			return ( true );
		}

		/// <summary>
		/// Default step, run when no OnConnect or OnRead handler is set. For relayed connections it
		/// works as two steps. The first call sends ProxySync or ProxySyncResponse and arms a
		/// 120000 ms read timeout. The next call parses the server's reply and, on Status 1,
		/// installs the waiting handlers. For a direct server connection it cancels the connect
		/// timer and calls OnConnect.
		/// </summary>
		public virtual bool OnFire()
		{
			// A pending HTTP proxy reply is treated as settled here, after a read has been
			// started.
			if ( State == ConnectionState.AwaitProxyResponse )
			{
				Receive();
				State = ConnectionState.Connected;
			}

	        if ( ConnectionType == ConnectionType.ProxyRequestConnection )
	        {
		        if ( _proxyState == ProxyState.SendXmlToServer )
		        {
		            SendProxyRequestToServer();
		            _proxyState = ProxyState.WaitForResponse;
					SetReadTimeout( 120000 );
		        }
		        else if ( _proxyState == ProxyState.WaitForResponse )
		        {
		            if ( ReceiveProxyResponse() )
		            {
		                // The waiting handlers become active, and the temporary set is replaced by
		                // an empty one.
		                _callback = _tempProxyCallback;
		                _proxyState = ProxyState.Connected;
		                _tempProxyCallback = new Callback( );

					    // The key used for the relay handshake is dropped, so the first message
					    // exchanged with the peer starts a new RSA block.
					    ResetEncryption();

		                if ( _callback.OnConnect != null )
		                {
		                    _eventManager.TimerCallback.CancelCallback( ref _connectTimeoutToken );
		                    _callback.OnConnect.Invoke( this );
		                }
		            }
		            else if ( State == ConnectionState.Connected ) // ReceiveProxyResponse() will call Disconnect(), which sets state to Disconnecting
		                Disconnect();
		        }
	        }
	        else if ( ConnectionType == ConnectionType.ProxyResponseConnection )
	        {
		        if ( _proxyState == ProxyState.SendXmlToServer )
		        {
		            SendProxyResponseToServer();
		            _proxyState = ProxyState.WaitForResponse;
					SetReadTimeout( 120000 );
		        }
		        else if ( _proxyState == ProxyState.WaitForResponse )
		        {
		            if ( ReceiveProxyResponse() )
		            {
		                _callback = _tempProxyCallback;
		                _proxyState = ProxyState.Connected;
		                
		                // On the responding side, decrypted bytes that arrived together with the
		                // reply are given to the new OnRead at once instead of waiting for the
		                // next read.
		                if ( ( _decrypt.Size() != 0 ) && ( _callback.OnRead != null ) )
		                    _callback.OnRead( this );
		            }
		            else
		                Disconnect();
		        }
	        }
	        else if ( ConnectionType == ConnectionType.DirectServerConnection )
	        {
				_eventManager.TimerCallback.CancelCallback( ref _connectTimeoutToken );
		        if ( _callback.OnConnect != null )
		            _callback.OnConnect( this );
	        }
	        else
	        {
		        if ( State == ConnectionState.Connecting || State == ConnectionState.Connected )
		            Logger.DebugOutput( "Connection.OnFire called, state = " + StateAsString() + " " + ClassName() );
		    }
			return true;
		}

		public override bool HandleEvent( )
		{
			return ( true );
		}

        #region Implementation of IEvent
        public override void StartMainThreadWork( )
        {
            Receive( );
        }
        #endregion

        public bool IsConnected( )
        {
            return State == ConnectionState.Connected;
        }

		/// <summary>
		/// Closes only connected server or relayed links; direct and STUNT peer links are left
		/// open.
		/// </summary>
		public void DisconnectIfServer( )
		{
			if ( State != ConnectionState.Connected )
				return;

	        if ( ConnectionType == ConnectionType.DirectServerConnection ||
                 ConnectionType == ConnectionType.ProxyRequestConnection ||
                 ConnectionType == ConnectionType.ProxyResponseConnection )
        	        Disconnect( );
		}

		/// <summary>
		/// Copies up to size decrypted bytes into data without consuming them. size is clipped to
		/// what is buffered: asking for 100 with 40 buffered copies and returns 40. data must be at
		/// least that long.
		/// </summary>
		public int PeekData( ref byte[] data, int size )
		{
			if ( size > _decrypt.Size( ) )
				size = _decrypt.Size( );

			Buffer.BlockCopy( _decrypt.GetBuffer( size, 0 ), 0, data, 0, size );

			return ( size );
		}

		/// <summary>
		/// Consumes exactly size bytes or nothing. A request of 0, or larger than what is buffered,
		/// returns 0 and leaves the stream as it is.
		/// </summary>
		public int GetData( ref byte[] data, int size, bool authenticatedMessageOnly = true )
		{
			if ( ( size > _decrypt.Size( ) ) || ( size == 0 ) )
				return ( 0 );
			
			return ( _decrypt.Pop( ref data, size ) );
		}
		
		public bool DecryptedStreamFinished( )
		{
		    return _decrypt.IsFinished( );
		}

		/// <summary>
		/// Drops decrypted bytes. -1, or any count at least the buffered size, empties the stream;
		/// 0 drops nothing; a smaller count drops that many.
		/// </summary>
		public void ClearData( int bytesToClear = -1 )
		{
			if ( _decrypt.Size() > 0 )
				Logger.DebugOutput( "Connection.ClearData - Cleared bytes: " + _decrypt.Size());

			if ( bytesToClear == 0 )
				return;
				
			byte[] data = null;

			if ( bytesToClear == -1 || bytesToClear >= _decrypt.Size() )
			{
				_decrypt.Pop( ref data, _decrypt.Size( ) );
				return;
			}

			if ( bytesToClear <= _decrypt.Size() )
			{
				_decrypt.Pop( ref data, bytesToClear );
			}
		}

		/// <summary>
		/// Returns the decryptor's buffer holding the first size bytes, without consuming them.
		/// </summary>
		public byte[] DataBuffer( int size )
		{
			return _decrypt.GetBuffer( size, 0 );
		}

		public int GetDataSize( )
		{
			return _decrypt.Size();
		}

		/// <summary>
		/// Asynchronous counterpart of Send. It encrypts data, or copies it unchanged when encrypt
		/// is false, into _ioBuffer, then sends it directly for a LAN peer or through the bandwidth
		/// manager. Unlike Send, any public key restarts the RSA exchange even when a session key
		/// exists. Sends larger than one upload allowance go out as fragments and return false at
		/// once. Completion is reported through OnWrite from OnWriteComplete.
		/// </summary>
		public bool OverlapSend( byte[] data, string publicKey = null, bool finish = false, bool encryptSignature = false, string privateKey = null, int timeout = 0, bool encrypt = true )
		{
			// The pending write timer is cancelled; timeout is only used to re-arm it between
			// fragments.
			_eventManager.TimerCallback.CancelCallback( ref _writeTimeoutToken );

		    Int64 size = 0;

			if ( encrypt )
			{
                if ( !String.IsNullOrEmpty( publicKey ) )
                {
                    _encrypt.Reset( null, 0 );
                    // Peer and STUNT links send the marker 5, so the receiver reads a 64-bit id
                    // after the key. Other links send the low 32 bits of the user id in its place:
                    // an id of 0x100000002 becomes 2, and a log line notes that it does not fit.
                    if ( ( _peer != null ) || ConnectionType == ConnectionType.StuntRequestConnection || ConnectionType == ConnectionType.StuntRespondConnection )
						{
							UInt32 constForpeer = 5;
							_encrypt.PushRSA( BitConverter.GetBytes( constForpeer ), sizeof(UInt32) );
						}
                    else
                    {
                        if ( GetSettings().UserUniqueId > 0xFFFFFFFF )
                            Logger.DebugOutput( "Cannot connect to target peer, it doesn't support our ID" );

						if ( _peer != null )
							Logger.DebugOutput( ClassName() + " OverlapSend: Target peer is using old 32-bit IDs!" );

                        UInt32 legacyPeerId = (UInt32)( GetSettings().UserUniqueId & 0xFFFFFFFF ); // for "legacy" peer - if the peer does not support it, the connection will fail
                        _encrypt.PushRSA( BitConverter.GetBytes( legacyPeerId ), sizeof(UInt32) );
                    }
                    
                    // The 32-byte symmetric key, then, for peer and STUNT links, the full 64-bit
                    // user id.
                    _encrypt.PushRSA( _encrypt.SymmetricKey( ), 32 );
                    if ( ( _peer != null ) || ConnectionType == ConnectionType.StuntRequestConnection || ConnectionType == ConnectionType.StuntRespondConnection )
                        _encrypt.PushRSA( BitConverter.GetBytes( GetSettings().UserUniqueId ), sizeof(UInt64) );

                    _encrypt.FinishRSA( publicKey );

                    _decrypt.Reset( _encrypt.SymmetricKey( ), publicKey, true );
                    _haveSymmetricKey = true;
                }

                _encrypt.PushAES( data, data.Length );

                if ( finish )
                {
                    if ( !String.IsNullOrEmpty( privateKey ) )
                        _encrypt.FinishAES( privateKey, encryptSignature );
                    else
                        _encrypt.FinishAES( GetSettings().PrivateKey, encryptSignature );
                }

                size = _encrypt.Size( );

                // An empty result counts as failure, and nothing is sent.
                if ( size == 0 )
                {
                    Logger.DebugOutput("Send data length is 0!");
                    return false;
                }

                _ioBuffer = new byte[size];

                _encrypt.Pop( ref _ioBuffer, (int)size );
			}
			else
			{
				// Unencrypted sends never finish a message, so no encryptor reset follows them.
				size = data.Length;
				_ioBuffer = new byte[size];
				Buffer.BlockCopy( data, 0, _ioBuffer, 0, (int)size );
				finish = false;
			}

            // Each call restarts the progress counters over the new _ioBuffer.
            _completeSendSize = size;
            _fragmentSent = 0;
            
            // Fragmenting applies only when throttling is on and the whole message exceeds one
            // upload allowance. For example, 10000 bytes with an allowance of 4096 go out as 4096,
            // 4096 and 1808, each write advancing _fragmentSent through OnWriteComplete.
            if ( !IsDirectConnectionToLANPeer() && ConnectionManager.Instance.BandwidthManager.IsEnabled() && size > ConnectionManager.Instance.BandwidthManager.GetMaxUpload() )
            {
                // We need to fragment the messages, since our buffer is too big.
                
                _isFragmentedSend       = true;
                _fragmentFinish         = finish;
                _fragmentTimeout        = timeout;
                
                SendNextFragment( finish, timeout );
                
                // False here means the send was split, not that it failed.
                return false;
            }

            _isFragmentedSend           = false;
            
            // Unfragmented sends also go through RequestUpload unless the peer is on the LAN, and
            // its result is returned.
            if ( IsDirectConnectionToLANPeer() )
                return RealOverlapSend( finish );
            else
                return ConnectionManager.Instance.BandwidthManager.RequestUpload( size, this, finish, RealOverlapSend );
        }
        
        /// <summary>
        /// This sends from _fragmentSent up to _completeSendSize, or at most one upload allowance
        /// while a fragmented send is under way. The size charged is the length actually sent.
        /// </summary>
        private bool RealOverlapSend( bool finish )
        {
            // The encryptor reset is deferred to OnWriteComplete.
            if ( finish )
                _prepareNewMessageAfterSent = true;
                
            Int64 fragmentSize = _completeSendSize - _fragmentSent;

            if ( _isFragmentedSend && fragmentSize > ConnectionManager.Instance.BandwidthManager.GetMaxUpload() )
                fragmentSize = ConnectionManager.Instance.BandwidthManager.GetMaxUpload();

			// The offset and length are cast to Int32, so one message must stay within that range.
			// The socket is passed as state so WriteCallback ends the send on that instance.
			_socket.BeginSend( _ioBuffer, (Int32)_fragmentSent, (Int32)(fragmentSize), 0, new AsyncCallback( WriteCallback ), _socket );

            // The allowance is charged when the send is issued, before it completes.
            if ( !IsDirectConnectionToLANPeer() )
                ConnectionManager.Instance.BandwidthManager.UploadUsed( fragmentSize );

			return true;
        }

		/// <summary>
		/// Posts a Write packet with the count written. A zero count or an exception posts nothing,
		/// so OnWriteComplete and OnWrite are not reached for that send.
		/// </summary>
		private void WriteCallback( IAsyncResult ar )
		{
			try
			{
				int bytes = ( (Socket)ar.AsyncState ).EndSend( ar );

				if ( bytes > 0 )
				{
					CompletionPacket packet = new CompletionPacket( CompletionPacketType.Write, this, bytes );
					_eventManager.AsyncCallInThread( packet );
				}
			}
			catch ( Exception e )
			{
				Logger.Add( "Connection.WriteCallback(): " + e.Message, true );
			}
		}

		public ConnectionState GetConnectionState()
		{
		    return State;
		}
		
		public override bool IsComplete()
		{
		    return Complete;
		}

		/// <summary>
		/// Finds the local IPv4 address the system would use for outbound traffic. Connecting a UDP
		/// socket sends no packet but makes the system choose a route and a local endpoint. Returns
		/// an empty string if that fails, for example with no network.
		/// </summary>
		public static string GetLocalIPAddress( int address = 1 )
		{
		    try
		    {
                using ( Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0) )
                {
                    s.Connect( "10.0.2.4", 65530 );
                	return ((IPEndPoint)s.LocalEndPoint).Address.ToString();
                }
		    }
		    catch ( Exception )
		    {
		        return String.Empty;
		    }
		}

		/// <summary>
		/// Remote address of the socket, or an empty string when there is none.
		/// </summary>
		public string GetIpAddress()
		{
			if ( _socket == null )
				return "";
			return ((IPEndPoint)_socket.RemoteEndPoint).Address.ToString();
		}

		/// <summary>
		/// Builds a log label from "Connection", the index (left out when 0), the callback label,
		/// an optional first-message flag and the type name. It reads _callback.ClassName, so
		/// _callback must be set.
		/// </summary>
		public override string ClassName( )
		{
			string name = "Connection ";
			if ( _index != 0 )
			    name += _index + " ";
			    
			name += _callback.ClassName;
			if ( _decryptFirstMessageOnly )
				name += " DecryptFirstMessageOnly";
			    
			name += " ";
			
			switch ( ConnectionType )
			{
				case ConnectionType.DirectConnection:
					name += "DirectConnection";
					break;
				
				case ConnectionType.ProxyRequestConnection:
					name += "ProxyRequestConnection";
					break;
				
				case ConnectionType.ProxyResponseConnection:
					name += "ProxyResponseConnection";
					break;
				
				case ConnectionType.StuntSendConnection:
					name += "StuntSendConnection";
					break;
				
				case ConnectionType.StuntReceiveConnection:
					name += "StuntReceiveConnection";
					break;
				
				case ConnectionType.StuntRequestConnection:
					name += "StuntRequestConnection";
					break;
				
				case ConnectionType.StuntRespondConnection:
					name += "StuntRespondConnection";
					break;
				
				case ConnectionType.DirectServerConnection:
					name += "DirectServerConnection";
					break;
			}
			
			return ( name );
		}

		public string StateAsString()
		{
		    switch ( State )
		    {
        		case ConnectionState.Closed: 
        		    return "Closed";
        		
        		case ConnectionState.Connecting:
        		    return "Connecting";
        		
        		case ConnectionState.Connected:
        		    return "Connected";
        		
        		case ConnectionState.Disconnecting:
        		    return "Disconnecting";
        		
        		case ConnectionState.ConnectingOverStunt:
        		    return "ConnectingOverStunt";
        		
        		case ConnectionState.AwaitProxyResponse:
        		    return "AwaitProxyResponse";
		    }
		    
		    return "UNKNOWN";
		}

		/// <summary>
		/// Returns 0 when no peer is attached.
		/// </summary>
		public UInt64 PeerUniqueId()
		{
		    if ( _peer == null )
		        return 0;

		    return _peer.UniqueId;
		}
		
		public ConnectionType GetConnectionType()
		{
		    return this.ConnectionType;
		}
		
		/// <summary>
		/// Looks for the first &lt;/XML&gt; in the authenticated part of the decrypted stream. If
		/// found, it consumes everything through that tag, parses it with external resolution
		/// disabled, and returns the RESPONSE element under the XML element, or null if either is
		/// missing. Without the tag nothing is consumed, null is returned, and the bytes stay
		/// buffered for a later call.
		/// </summary>
		public XmlElement ExtractXmlResponse( XmlDocument doc )
		{
			string buffer = "";

			buffer = Encoding.UTF8.GetString( _decrypt.GetBuffer( _decrypt.AuthenticatedMessageSize( ), 0 ) );

			string search = "</XML>";
			int index = buffer.IndexOf( search );
			if ( index != -1 )
			{
			    int searchLength = index + search.Length;
				buffer = buffer.Substring( 0, searchLength );
				
				byte[] newBuffer = null;
				_decrypt.Pop( ref newBuffer, searchLength );

				doc.XmlResolver = null;
				doc.LoadXml( buffer );

				XmlElement e = Utilities.GetXmlFirstChild( doc.DocumentElement, "XML" );
				
				if ( e == null )
				{
				    Logger.Add( "Invalid XML returned from server.", true );
					return ( null );
				}
					
				e = Utilities.GetXmlFirstChild( e, "RESPONSE" );
				
				if ( e == null )
				{
				    Logger.Add( "Invalid XML returned from server.", true );
					return ( null );
				}
				
				return ( e );
			}

			return ( null );
		}

		public void SetComplete( bool complete )
		{
		    Complete = complete;
		}
		
		/// <summary>
		/// Sets the handler on the current set, so _callback must not be null.
		/// </summary>
		public void SetDecryptErrorCallback( ConnectionEventHandler handler )
		{
		    _callback.OnDecryptError = handler;
		}

		/// <summary>
		/// Merges handlers: only those set in callback overwrite the current ones, and ClassName
		/// only when it is nonempty. Nothing is cleared.
		/// </summary>
		public void UpdateCallback( Callback callback )
		{
			if ( callback.OnConnect != null )
				_callback.OnConnect = callback.OnConnect;

			if ( callback.OnRead != null )
				_callback.OnRead = callback.OnRead;
				
			if ( callback.OnReadFilter != null )
				_callback.OnReadFilter = callback.OnReadFilter;

			if ( callback.OnWrite != null )
				_callback.OnWrite = callback.OnWrite;

			if ( callback.OnDisconnect != null )
				_callback.OnDisconnect = callback.OnDisconnect;

			if ( callback.OnConnectTimeout != null )
				_callback.OnConnectTimeout = callback.OnConnectTimeout;

			if ( callback.OnReadTimeout != null )
				_callback.OnReadTimeout = callback.OnReadTimeout;

			if ( callback.OnWriteTimeout != null )
				_callback.OnWriteTimeout = callback.OnWriteTimeout;

			if ( callback.OnDecryptError != null )
				_callback.OnDecryptError = callback.OnDecryptError;

			if ( !String.IsNullOrEmpty( callback.ClassName ) )
				_callback.ClassName = callback.ClassName;
		}

		/// <summary>
		/// True only for a relayed link whose handshake has reached ProxyState.Connected.
		/// </summary>
		public bool IsProxyConnection()
		{
		    if ( (ConnectionType == ConnectionType.ProxyRequestConnection || ConnectionType == ConnectionType.ProxyResponseConnection) &&
                _proxyState == ProxyState.Connected )
                return true;
                
            return false;
		}
		
		/// <summary>
		/// True only for a connected plain direct link; STUNT, proxy and server links report false.
		/// </summary>
		public bool IsDirectConnection()
		{
		    if ( ConnectionType == ConnectionType.DirectConnection && State == ConnectionState.Connected )
		        return true;
		        
		    return false;
		}

		public bool IsStuntConnection()
		{
		    if ( ConnectionType == ConnectionType.StuntRequestConnection || ConnectionType == ConnectionType.StuntRespondConnection )
            {
                if ( State == ConnectionState.Connected )
                    return true;
            }

            return false;
		}
		
		public ulong Index
		{
		    get
		    {
		        return _index;
		    }
		    
		    set
		    {
		        _index = value;
		    }
		}
        
        public ServerConnectionType ServerConnectionType
        {
            get
            {
                return _serverConnectionType;
            }
        }
        
        public bool DoProxyConnect
        {
            get
            {
                return _doProxyConnect;
            }
            
            set
            {
                _doProxyConnect = value;
            }
        }
        
        /// <summary>
        /// Turns on TCP keep-alive through the Windows tcp_keepalive structure of three 32-bit
        /// values: on/off, idle time and probe interval. The first field gets 120000, which counts
        /// as on because it is nonzero; then come 120000 ms of idle time and 15000 ms between
        /// probes. Failures, including a null socket, are only logged.
        /// </summary>
        public void SetKeepAlive()
        {
            const uint ka_idle_ms = 120000;
            const uint ka_wait_ms = 15000;
            
            try
            {
                // Convert from u_long to byte[] for struct tcp_keepalive
                uint dummy = 0;
                // A uint is 4 bytes, so the structure buffer is 12 bytes.
                int uintSize = (int)Marshal.SizeOf( dummy );
                byte[] in_ka = new byte[uintSize * 3];
                Buffer.BlockCopy( BitConverter.GetBytes( ka_idle_ms ), 0, in_ka, 0, uintSize );
                Buffer.BlockCopy( BitConverter.GetBytes( ka_idle_ms ), 0, in_ka, uintSize, uintSize );
                Buffer.BlockCopy( BitConverter.GetBytes( ka_wait_ms ), 0, in_ka, uintSize * 2, uintSize );

                _socket.IOControl( IOControlCode.KeepAliveValues, in_ka, null );
            }
            catch ( Exception e )
            {
                Logger.DebugOutput( "SetKeepAlive failed: " + e.Message );
            }
        }

		#region Implementation of ICompletion
		/// <summary>
		/// Event-thread continuation of a finished connect or disconnect. From Connecting, it
		/// either sends an HTTP CONNECT and waits in AwaitProxyResponse, or treats the link as up
		/// and calls OnConnect, falling back to OnFire. From Disconnecting it finishes the
		/// disconnect. It ends by starting another read.
		/// </summary>
		public void HandleCompletion( )
		{
            // PUSH pump
			if ( State == ConnectionState.AwaitProxyResponse )
			{
				Receive( );
				State = ConnectionState.Connected;
			}

			if ( State == ConnectionState.Connecting )
			{
				State = ConnectionState.Connected;
				
				// HTTP tunnelling applies only when proxying is enabled, this connection asked for
				// it, the type is HTTP and a proxy address is set.
				if ( _eventManager.Settings.ProxyServerEnabled &&
					 _doProxyConnect &&
					 _eventManager.Settings.GetOption( "ProxyServerType" ) == "HTTP" &&
					 !String.IsNullOrEmpty( _eventManager.Settings.GetOption( "ProxyServerAddress" ) ) )
				{
					string serverAddress = "";
					ushort port = 0;
					
					// server address should be read from settings, so it is modifiable
					if ( !_eventManager.GetServerAddressAndPort( ref serverAddress, ref port ) )
					{
						Logger.DebugOutput( "Error: Do not know server address and port." );
					}
					
					Logger.DebugOutput( "Connection to HTTP proxy server at " + serverAddress + ":" + port );
					// The request names the real server; OnReadComplete checks the proxy's status
					// line when the reply arrives.
					string connectRequest = "CONNECT " + serverAddress + ":" + port + " HTTP/1.1\r\nUser-agent: Mozilla/4.0\r\n\r\n";
					Send( connectRequest );

					// State is set before the read, so OnReadComplete treats the first reply as
					// the proxy's answer.
					State = ConnectionState.AwaitProxyResponse;
					Receive( );
					// The early return skips the trailing Receive, leaving only the read started
					// just above.
					return;
				}
				else
				{
					// A zero value only cancels the connect timer.
					SetConnectTimeout(0);
					_serverConnectionType = ServerConnectionType.ServerConnectionDirect;
					SetIsDirectConnectionToLANPeer();
					
					if (_callback.OnConnect != null)
					{
						_eventManager.TimerCallback.CancelCallback( ref _connectTimeoutToken );
						_callback.OnConnect(this);
					}
					else
						OnFire();
				}
			}
			else if ( State == ConnectionState.Disconnecting )
			{
				FinishDisconnect();
			}

			// Also runs after FinishDisconnect, where the read is refused because the socket is
			// gone.
			Receive( );
		}
		#endregion

		/// <summary>
		/// Feeds received ciphertext into decryption. Without a session key, the first 128 bytes
		/// are an RSA block: it is decrypted with the local private key, the sender id selects the
		/// peer, and both directions are keyed with the symmetric key it carries. Any remaining
		/// bytes are then fed back in recursively. Until 128 bytes have arrived, they are kept in
		/// _lastBuffer.
		/// </summary>
		private void AddData( byte[] data, int size )
		{
			if ( size == 0 )
				return;
			
			int decSize = 0;

			if ( _haveSymmetricKey )
			{
				// decSize is taken as the number of input bytes the message used, so the rest can
				// be fed back in after the key is dropped.
				decSize = _decrypt.Push( data, size, _decryptFirstMessageOnly );
				
				if ( _decryptFirstMessageOnly )
				{
					_decryptFirstMessageOnly = false;
					_haveSymmetricKey = false; // we should not use this symm. key anymore
					
					// OnFire runs while the key is dropped, so leftover bytes take the RSA path:
					// 300 bytes with decSize 172 pass 128 more bytes to AddData, which decodes
					// them as an RSA block.
					OnFire(); // call the handler from ProxyServer to verify and pair connections
					
					if ( decSize <= size )
					{ // read remaining bytes after end of proxy message packet
						int additionalBytes = size - decSize;
						
						if ( additionalBytes > 0 )
						{
							AddData( Utilities.SubArray( data, decSize, additionalBytes ), additionalBytes );
						}
					}
				}
			}
			else
			{
				// For example, 50 bytes are kept here. A later 100-byte read is put behind them by
				// OnReadComplete, giving 150, which passes this check.
				if ( ( _lastBufferSize + size ) < 128 )
				{
					Buffer.BlockCopy( data, 0, _lastBuffer, _lastBufferSize, size );
					_lastBufferSize += size;

					return;
				}

				// RsaDecrypt gets exactly the first 128 bytes; RSABLOCK exposes the id field, the
				// 64-bit id and the symmetric key from the result.
				RSABLOCK rsa = new RSABLOCK( _decrypt.RsaDecrypt( Utilities.SubArray( data, 0, 128 ), GetSettings().PrivateKey ) );

				UInt64 uniqueId = 0;

				// The value 5 is the marker that Send and OverlapSend write ahead of a 64-bit id;
				// any other value is taken as the sender's 32-bit id itself.
				if ( rsa.UserUniqueId == 5 )
				{
					uniqueId = rsa.RealUniqueId;
				}
				else
				{
				    Logger.DebugOutput( "Peer does not support 64-bit IDs" );
				    uniqueId = rsa.UserUniqueId;
				}

				// An unknown sender marks the connection Complete, and the rest of the data is
				// dropped.
				if ( !_eventManager.WorkspaceManager.GetPeer( out _peer, uniqueId) )
				{
					Logger.Add("Connection.AddData() - Unable to retrieve peer " + uniqueId + ".  Not retrying.");
				    Complete = true;

					return;
				}

				// The decryptor is also given the peer's public key; both directions then share
				// the symmetric key from the block.
				_decrypt.Reset( rsa.SymmetricKey, _peer.PublicKey, true );
				_encrypt.Reset( rsa.SymmetricKey, 0 );
				_haveSymmetricKey = true;

				// Bytes after the block are decrypted with the new key through the recursive call.
				if ( size > 128 )
				{
					byte[] adjusted = Utilities.SubArray( data, 128, size - 128 );
					AddData( adjusted, adjusted.Length );
				}
			}
		}

        /// <summary>
        /// Keys only the encryptor and marks the session key as present; the decryptor is
        /// unchanged.
        /// </summary>
        private void InitEncrypt( byte[] symmetricKey )
        {
            _encrypt.Reset( symmetricKey, 0 );
            _haveSymmetricKey = true;
        }

		/// <summary>
		/// Stops the write timer and tells the owner it may send again.
		/// </summary>
		private bool OnReadyToSend()
		{
			_eventManager.TimerCallback.CancelCallback( ref _writeTimeoutToken );

			if ( _callback.OnWrite != null )
				_callback.OnWrite( this );
			return true;
		}

		/// <summary>
		/// Stops the keep-alive timer and calls the active OnDisconnect, falling back to the
		/// waiting proxy handlers when the active set has none, as while a relay handshake is still
		/// under way.
		/// </summary>
		public virtual void OnDisconnect()
		{
		    Logger.DebugOutput( ClassName() + " Connection.OnDisconnect()" );

		    _eventManager.TimerCallback.CancelCallback( ref _keepAliveTimeoutToken );

		    if ( _callback != null && _callback.OnDisconnect != null )
		        _callback.OnDisconnect( this );
		    else if ( _tempProxyCallback != null && _tempProxyCallback.OnDisconnect != null )
		        _tempProxyCallback.OnDisconnect( this );
		}

		/// <summary>
		/// The first call moves to Closed, cancels timers, closes the socket, clears
		/// _shutdownInitiated, notifies the owner and drops all keys; later calls only log. Because
		/// State changes first, a handler that calls back in does not notify again.
		/// </summary>
		private void FinishDisconnect()
		{
			if ( State != ConnectionState.Closed )
			{
				State = ConnectionState.Closed;

				// cancel any timers
				_eventManager.TimerCallback.CancelCallback( ref _readTimeoutToken );
				_eventManager.TimerCallback.CancelCallback( ref _writeTimeoutToken );
				_eventManager.TimerCallback.CancelCallback( ref _connectTimeoutToken );

		    	if ( _socket != null )
				{
					try
					{
                    	_socket.Shutdown( SocketShutdown.Both );
                    	_socket.Dispose();
					}
					catch { }

					_socket = null;
				}

                _shutdownInitiated = false;

				OnDisconnect();
				
				// Keys are dropped only after OnDisconnect has run.
				ResetEncryption();
			}
			else
			{
			    Logger.DebugOutput( "FinishDisconnect called for closed connection " + ClassName() );
			}
		}

		/// <summary>
		/// Timer entry. Off the event thread it re-posts itself as a ReadTimeout packet; otherwise
		/// it clears the token and calls the active handler, or the waiting proxy handler if the
		/// active set has none.
		/// </summary>
		public void OnReadTimeout()
		{
		    if ( _eventManager.PerformIocpCrossThreadCall() )
            {
                CompletionPacket packet = new CompletionPacket( CompletionPacketType.ReadTimeout, this );
                _eventManager.AsyncCallInThread( packet );
                return;
            }

		    _eventManager.TimerCallback.CancelCallback( ref _readTimeoutToken );
		    
		    if ( _callback != null && _callback.OnReadTimeout != null )
				_callback.OnReadTimeout( this );
		    else if ( _tempProxyCallback != null && _tempProxyCallback.OnReadTimeout != null )
		        _tempProxyCallback.OnReadTimeout( this );
		}

		/// <summary>
		/// Only the active handler is tried here; no proxy fallback is used.
		/// </summary>
		public void OnWriteTimeout()
		{
		    if ( _eventManager.PerformIocpCrossThreadCall() )
            {
                CompletionPacket packet = new CompletionPacket( CompletionPacketType.WriteTimeout, this );
                _eventManager.AsyncCallInThread( packet );
                return;
            }

			if ( _callback != null && _callback.OnWriteTimeout != null )
				_callback.OnWriteTimeout( this );
		}

		/// <summary>
		/// Re-posts itself as a ConnectTimeout packet off the event thread, then calls the active
		/// handler or the waiting proxy handler.
		/// </summary>
		public void OnConnectTimeout()
		{

		    if (_eventManager.PerformIocpCrossThreadCall() )
            {
                CompletionPacket packet = new CompletionPacket( CompletionPacketType.ConnectTimeout, this );
                _eventManager.AsyncCallInThread( packet );
                return;
            }
		    
		    _eventManager.TimerCallback.CancelCallback( ref _connectTimeoutToken ); // just in case
		    
		    if ( _callback != null && _callback.OnConnectTimeout != null )
				_callback.OnConnectTimeout( this );
		    else if ( _tempProxyCallback != null && _tempProxyCallback.OnConnectTimeout != null )
		        _tempProxyCallback.OnConnectTimeout( this );
		}

		/// <summary>
		/// Installs tempCallback and arms a 10000 ms connect timer unless one is pending. It dials
		/// the proxy when proxying is enabled and this connection asked for it, otherwise the
		/// server. An enabled proxy with no address falls back to direct and clears
		/// _doProxyConnect. The proxy route sets AwaitProxyResponse before dialling, which the
		/// SOCKS branch of Connect checks.
		/// </summary>
		private bool ActualServerConnect( Callback tempCallback )
		{
		    _callback = tempCallback;
		    
		    if ( _connectTimeoutToken == null )
			    SetConnectTimeout( 10000 );

		    bool useProxy = false;
			if ( _eventManager.Settings.ProxyServerEnabled )
			{
				if ( _doProxyConnect )
				{
					useProxy = true;
				}
				else
				{
					useProxy = false;
				}
			}
			
			if( useProxy && String.IsNullOrEmpty( _eventManager.Settings.GetOption( "ProxyServerAddress" ) ) )
			{
			    Logger.DebugOutput( "ProxyServerEnabled was true, but no proxy server was set. Will use a direct connection instead." );
			    useProxy = false;
			    _doProxyConnect = false;
			}
			
			if ( useProxy )
			{
				State = ConnectionState.AwaitProxyResponse;
				return Connect( _eventManager.Settings.ProxyServerAddress );
			}
			else
				return Connect( _eventManager.Settings.ServerAddress );
		}

		/// <summary>
		/// Installs the caller's handlers once the server link is up and calls their OnConnect, or
		/// OnFire if there is none.
		/// </summary>
		private void ServerConnectionSuccess( Connection connection, Callback callback )
		{
		    _callback = callback;

			_eventManager.TimerCallback.CancelCallback( ref _connectTimeoutToken );
			
		    if ( _callback != null && _callback.OnConnect != null )
				_callback.OnConnect( connection );
		    else
		        OnFire();
		}

		/// <summary>
		/// Retries once by the other route. If a proxy is configured and both routes have not yet
		/// been tried, it flips _doProxyConnect and runs ServerConnect again with the same
		/// handlers. Otherwise it clears the active set and reports a connect timeout to the
		/// caller. For example, if direct fails, the proxy is tried; if that fails too,
		/// OnConnectTimeout fires.
		/// </summary>
		private void ServerConnectionFail( Connection connection, Callback callback )
		{
		    if ( _triedProxyAndDirect || !_eventManager.Settings.ProxyServerEnabled || String.IsNullOrEmpty( _eventManager.Settings.GetOption( "ProxyServerAddress" ) ) )
		    {
		        Logger.DebugOutput( "Server connection attempt failed, there's nothing to fall back on" );
		        // An empty set keeps later socket events from reaching the wrapper handlers again.
		        _callback = new Callback();

			    if ( callback != null && callback.OnConnectTimeout != null )
			        callback.OnConnectTimeout( connection );
			        
		        return;
		    }
		    else
		    {
		        Logger.DebugOutput( "Server connection attempt failed, falling back on the other type" );
		        
		        _triedProxyAndDirect = true;
		        _doProxyConnect = !_doProxyConnect;
			    // The old connect timer is cancelled before the retry starts.
			    _eventManager.TimerCallback.CancelCallback( ref _connectTimeoutToken );
		        
		        ServerConnect( callback );
		    }
		}

		/// <summary>
		/// Event-thread handling of a finished read. It updates speed and bandwidth counters, puts
		/// held-back bytes in front, checks a pending HTTP proxy reply, passes the data to
		/// OnReadFilter or to AddData and then OnRead or OnFire, and starts the next read. Zero
		/// bytes means the peer closed, and the disconnect is finished.
		/// </summary>
		public void OnReadComplete( int bytes )
		{
			// Complete is cleared on every read; AddData sets it again if the sender is unknown.
			Complete = false;
		    _eventManager.ReceiveSpeed.DataTransferred( bytes, true );
            
            if ( !IsDirectConnectionToLANPeer() )
                ConnectionManager.Instance.BandwidthManager.DownloadUsed( bytes );

			if ( bytes > 0 )
			{
				if ( _shutdownInitiated )
				    Logger.DebugOutput( "Received data after shutdown initiated" );
				    
				_eventManager.TimerCallback.CancelCallback( ref _readTimeoutToken );

				if ( _lastBufferSize != 0 )
				{
					// With 30 held bytes and 100 new ones, the new bytes move to offsets 30 to
					// 129, the held bytes fill 0 to 29, and 130 bytes go on. RealReceive left that
					// room by reading at most 4096 - 30.
					Buffer.BlockCopy( _buffer, 0, _buffer, _lastBufferSize, bytes );
					Buffer.BlockCopy( _lastBuffer, 0, _buffer, 0, _lastBufferSize );
					bytes += _lastBufferSize;
					_lastBufferSize = 0;
				}

				if ( State == ConnectionState.AwaitProxyResponse )
				{
					State = ConnectionState.Connected;

					if ( _eventManager.Settings.ProxyServerEnabled )
					{
						// The proxy reply is taken from this one read; the first 14 characters,
						// holding the status line's version and code, are searched for 200.
						string bufferStr = Encoding.UTF8.GetString( _buffer, 0, bytes );
						int headerEndIndex = bufferStr.IndexOf( "\r\n\r\n" );
						if( headerEndIndex != -1 )
						{
							string checkBuffer = bufferStr.Substring( 0, 14 );
							if ( checkBuffer.Contains( "200" ) )
							{
							    Logger.DebugOutput( "HTTP Proxy responded 200" );
							    
						   		// Bytes after the blank line already belong to the tunnelled
						   		// stream and move to the front. A 60-byte reply whose header ends
						   		// at index 38 leaves 60 - 38 - 4 = 18 bytes.
						   		Buffer.BlockCopy( _buffer, headerEndIndex + 4, _buffer, 0, bytes - headerEndIndex - 4 );

								bytes = bytes - headerEndIndex - 4;
								
								_serverConnectionType = ServerConnectionType.ServerConnectionProxy;
								
								// Server links through the proxy start the 60000 ms keep-alive
								// timer, which sends filler when the link is idle.
								if ( ConnectionType == ConnectionType.DirectServerConnection )
								    SetKeepAliveTimeout( 60000 );
						        
								if ( _callback.OnConnect != null )
								{
									_eventManager.TimerCallback.CancelCallback( ref _connectTimeoutToken );
									_callback.OnConnect( this );
	                            }
								else
									OnFire();
							}
							else
							{
						        Logger.DebugOutput( "HTTP Proxy didn't allow the connection; response was:\n" + checkBuffer );

							    FinishDisconnect(); // proxy did not allow the connection
							    return;
							}
						}
						else
						{
							// With no blank line, more than 14 bytes counts as malformed and
							// closes the connection. In either case the method returns without
							// starting another read.
							if ( bytes > 14 )
							{
						        Logger.DebugOutput( "HTTP Proxy didn't allow the connection; response was malformed" );

							    FinishDisconnect(); // proxy did not allow the connection
							}

							return;
						}

						// no response?
						if ( bytes == 0 )
						{
						    // A reply with nothing after the header needs another read before
						    // there is data to pass on.
						    Receive();
						    return;
						}
					}
				}

				// A read filter receives the raw bytes in place of AddData, so nothing is
				// decrypted for it.
				if ( _callback.OnReadFilter != null )
				{
				    _callback.OnReadFilter( this, _buffer, bytes );
				}
				else
				{
				    AddData( _buffer, bytes ); 
				    // The owner is called when decrypted bytes are waiting, or when the decrypted
				    // stream reports it has finished even with no bytes.
				    if ( _decrypt.Size() > 0 || DecryptedStreamFinished() )
				    {
			            if ( _callback.OnRead != null )
			            {
			                _callback.OnRead( this );
			            }
			            else
			                OnFire();
				    }
				}

				// continue receiving data from this Connection until we are disconnected
				Receive( );
			}
			else
			{
			    FinishDisconnect();
			}
		}

		/// <summary>
		/// Event-thread handling of a finished write. During a fragmented send it re-arms the write
		/// timer, advances _fragmentSent by the bytes actually written and requests the next piece.
		/// Otherwise it resets the encryptor if a finished message went out, then calls OnWrite.
		/// </summary>
		public void OnWriteComplete( int bytes )
		{
		    _eventManager.SendSpeed.DataTransferred( bytes, true );
		    
		    if ( _isFragmentedSend )
		    {
		        if ( _fragmentTimeout > 0 )
		            _writeTimeoutToken = _eventManager.TimerCallback.AddCallback( _fragmentTimeout, OnWriteTimeout, _writeTimeoutToken ); // restart timer

		        _fragmentSent           += bytes;
		        
		        SendNextFragment( _fragmentFinish, _fragmentTimeout );
		        
		        return;
		    }

            if ( _prepareNewMessageAfterSent )
            {
		        _encrypt.PrepareForNewMessage();
			    _prepareNewMessageAfterSent = false;
		    }

			OnReadyToSend();
		}

		/// <summary>
		/// Parses the server's reply to a relay request the same way ExtractXmlResponse does, and
		/// returns true only for Status 1. On the requesting side any other status marks the target
		/// peer offline and saves it. Without a complete &lt;/XML&gt;, nothing is consumed and
		/// false is returned.
		/// </summary>
		private bool ReceiveProxyResponse()
		{
			string buffer = "";
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;

			buffer = Encoding.UTF8.GetString( _decrypt.GetBuffer( _decrypt.AuthenticatedMessageSize( ), 0 ) );

			string search = "</XML>";
			int index = buffer.IndexOf( search );
			if ( index != -1 )
			{
				buffer = buffer.Substring( 0, index + search.Length );
				byte[] newBuf = null;
				_decrypt.Pop( ref newBuf, index + search.Length );

				xmlDoc.LoadXml( buffer );
				XmlElement child = Utilities.GetXmlFirstChild( xmlDoc.DocumentElement, "XML" );
				if ( child == null )
				{
				    Logger.Add( "Invalid XML returned from server.", true );
					return false;
				}
				child = Utilities.GetXmlFirstChild( child, "RESPONSE" );
				if ( child == null )
				{
				    Logger.Add( "Invalid XML returned from server.", true );
					return false;
				}
				Int64 status = Int64.Parse( child.GetAttribute( "Status" ) );

				if ( ConnectionType == ConnectionType.ProxyRequestConnection && _peer != null && status != 1 )
				{
					_peer.Online = 0;
					_peer.Save();
				}
				
				return ( status == 1 );
			}

			return false;
		}
		
		/// <summary>
		/// Sends ProxySyncResponse with both ids and the relay id, wrapped in XML tags, through the
		/// proxySync form of Send. It sets _decryptFirstMessageOnly first, so only the server's
		/// reply is read with the server key and the bytes after it start an RSA exchange.
		/// </summary>
		private bool SendProxyResponseToServer()
		{
			XmlDocument xmlDoc = new XmlDocument( );
			XmlElement element = xmlDoc.CreateElement( "REQUEST" );
			xmlDoc.AppendChild( element );

			element.SetAttribute( "Command", "ProxySyncResponse" );
			element.SetAttribute( "UserUniqueId", _eventManager.Settings.UserUniqueId.ToString() );
			
            element.SetAttribute( "ProxyUserUniqueId", _peer.UniqueId.ToString() );
            element.SetAttribute( "ConnectionUniqueId", _proxyConnectionUniqueId.ToString() );
			element.SetAttribute( "Status", "1" );

			_decryptFirstMessageOnly = true;

			string xml = "<XML>" + xmlDoc.InnerXml + "</XML>";
			byte[] buffer = Encoding.UTF8.GetBytes(xml);
			return Send(buffer, (string) null, true, false, null, true); // we want to use special HELLO connection packet here
		}

		/// <summary>
		/// Sends ProxySync naming the local and target ids through the proxySync form of Send,
		/// after logging the request text.
		/// </summary>
		private bool SendProxyRequestToServer( )
		{
			XmlDocument xmlDoc = new XmlDocument( );
			XmlElement element = xmlDoc.CreateElement( "REQUEST" );
			xmlDoc.AppendChild( element );

			element.SetAttribute( "Command", "ProxySync" );
			element.SetAttribute( "UserUniqueId", _eventManager.WorkspaceManager.LocalPeerUniqueId().ToString() );
			element.SetAttribute( "ProxyUserUniqueId", _peer.UniqueId.ToString() );
            
			string xml = "<XML>" + xmlDoc.InnerXml + "</XML>";
			byte[] buffer = Encoding.UTF8.GetBytes( xml );
			
			Logger.DebugOutput( xml );
			
			return Send( buffer, null, true, false, null, true );
		}
		
		public Callback ConnectionCallback
		{
		    get
		    {
		        return _callback;
		    }
		    
		    set
		    {
		        _callback = value;
		    }
		}

		/// <summary>
		/// Completion of the SOCKS5 handshake. On success it marks the link Connected through the
		/// proxy, restores the handlers set aside in Connect, and calls OnConnect or OnFire. On
		/// failure it only releases the Socks5 object, and a pending connect timer is not
		/// cancelled.
		/// </summary>
		private void HandleSocksProxy( bool success )
		{
		    if ( success )
		    {
				State = ConnectionState.Connected;
				_serverConnectionType = ServerConnectionType.ServerConnectionProxy;
				_callback = _tempSocksCallback;
				_tempSocksCallback = new Callback();
				SetIsDirectConnectionToLANPeer();
				if ( _callback.OnConnect != null )
				{
					_eventManager.TimerCallback.CancelCallback( ref _connectTimeoutToken );
					_callback.OnConnect( this );
                }
				else
					OnFire();
            }
            
            _socks5 = null;
		}
		
		/// <summary>
		/// Asks the bandwidth manager for the next piece: a full allowance while more than one
		/// remains, otherwise the rest, which also clears _isFragmentedSend so the following
		/// OnWriteComplete finishes the send. If more than the whole buffer has been counted as
		/// sent, it logs and stops without calling OnWrite.
		/// </summary>
		private void SendNextFragment( bool finish, int timeout )
		{
            //      sending more data than expected
            if ( _fragmentSent > _completeSendSize )
            {
                Logger.Add( "SendNextFragment() - More fragmented data than the original buffer stored was sent" );
                return;
            }
            
		    Int64 fragmentSize   = _completeSendSize - _fragmentSent;
		    Int64 bufferSize     = 0;

		    if( fragmentSize > ConnectionManager.Instance.BandwidthManager.GetMaxUpload() && ConnectionManager.Instance.BandwidthManager.IsEnabled() )
                bufferSize      = ConnectionManager.Instance.BandwidthManager.GetMaxUpload();
		    else
		    {
                bufferSize      = fragmentSize;
                _isFragmentedSend = false;
		    }

		    ConnectionManager.Instance.BandwidthManager.RequestUpload( bufferSize, this, finish, RealOverlapSend );
		}
		
		/// <summary>
		/// Sends the text KPALV as a finished encrypted message when nothing has been written for
		/// at least 55000 ms, then re-arms for 60000 ms. A last-write time in the future counts as
		/// 55001 ms, so the filler is still sent.
		/// </summary>
		private void OnProxyKeepAlive()
		{
		    DateTime now = DateTime.Now;
		    
		    TimeSpan diffWrite;
		    if ( _proxyLastWriteTime > now )
		        diffWrite = TimeSpan.FromMilliseconds( 55001 );
		    else
		        diffWrite = ( now - _proxyLastWriteTime );
		    
		    if ( diffWrite.TotalMilliseconds >= 55000 )
		    {
		        // we haven't send data in a time, for which our static timeout is set -- send dummy data
		        
		        byte[] buffer = Encoding.UTF8.GetBytes( "KPALV" );
		    
		        Send( buffer, null, true, false, null, false ); // mark connection as finished so encoder can be reset, otherwise there could be problems
		    }

		    SetKeepAliveTimeout( 60000 );
		}

		// this function returns true if this is a direct connection to a Peer whose IP address matches our public IP
		private bool IsDirectConnectionToLANPeer()
		{
            // Only direct links with a peer qualify, and only when the peer's second stored
            // address equals the public address the event manager holds. Such links skip bandwidth
            // throttling.
            return ConnectionType == ConnectionType.DirectConnection && _peer != null && _eventManager.PublicIp == _peer.IPAddress1;
		}

        private void SetIsDirectConnectionToLANPeer()
        {
        }
        
        /// <summary>
        /// Returns both directions to the keyless state, so the next data in either direction
        /// starts with an RSA block, and drops any pending post-send encryptor reset.
        /// </summary>
        private void ResetEncryption()
        {
		    _encrypt.Reset( null, 0 );
		    _decrypt.Reset();
		    _haveSymmetricKey = false;
		
		    _prepareNewMessageAfterSent = false;
        }

        // interface for detecting if IPv4 address is private as defined in RFC 1918
        public static bool IsPrivateIPv4( string ip )
        {
            if ( String.IsNullOrEmpty( ip ) )
                return false;

            if ( ip.StartsWith( "10." ) || ip.StartsWith( "192.168." ) )
            {
                return true;
            }
            else if ( ip.StartsWith( "172." ) && ip[6] == '.' )
            {
                int secondBlock = Int32.Parse( ip.Substring( 4, 2 ) );

                if ( secondBlock >= 16 && secondBlock <= 31 )
                    return true;
            }

            return false;
        }
        
        /// <summary>
        /// Returns the first argument, in order, that passes IsPrivateIPv4, or an empty string.
        /// </summary>
        public static string GetFirstPrivateIPv4( string ip1, string ip2, string ip3 )
        {
            if ( IsPrivateIPv4( ip1 ) )
                return ip1;
            
            if ( IsPrivateIPv4( ip2 ) )
                return ip2;
            
            if ( IsPrivateIPv4( ip3 ) )
                return ip3;
            
            return String.Empty;
        }
        
        public static bool IsInSamePrivateSubnet( string ip1, string ip2 )
        {
            if ( !IsPrivateIPv4( ip1 ) || !IsPrivateIPv4( ip2 ) )
                return false;
            
            return IsInSameSubnet( IPAddress.Parse( ip1 ), IPAddress.Parse( ip2 ), IPAddress.Parse( "255.255.255.0" ) );
        }
        
        public static List<string> GetIPv4ListOptimized( string srcIp, string ip1, string ip2, string ip3 )
        {
            List<string> list = new List<string>();
            
            if ( IsInSamePrivateSubnet( srcIp, ip1 ) )
            {
                if ( IsPrivateIPv4( ip1 ) )
                    list.Add( ip1 );
            }
            
            if ( IsInSamePrivateSubnet( srcIp, ip2 ) )
            {
                if ( IsPrivateIPv4( ip2 ) )
                    list.Add( ip2 );
            }
            
            if ( IsInSamePrivateSubnet( srcIp, ip3 ) )
            {
                if ( IsPrivateIPv4( ip3 ) )
                    list.Add( ip3 );
            }
            
            if ( !list.Contains( ip1 ) )
                list.Add( ip1 );
            if ( !list.Contains( ip2 ) )
                list.Add( ip2 );
            if ( !list.Contains( ip3 ) )
                list.Add( ip3 );
            
            return list;
        }

        public static IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipBytes = address.GetAddressBytes();
            byte[] maskBytes = subnetMask.GetAddressBytes();

            if (ipBytes.Length != maskBytes.Length)
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

            byte[] broadcastAddress = new byte[ipBytes.Length];
            for (int i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipBytes[i] & maskBytes[i]);
            }
            return new IPAddress(broadcastAddress);
        }

        /// <summary>
        /// Compares the network parts of both addresses under the same mask.
        /// </summary>
        public static bool IsInSameSubnet(IPAddress address2, IPAddress address, IPAddress subnetMask)
        {
            IPAddress network1 = GetNetworkAddress(address, subnetMask);
            IPAddress network2 = GetNetworkAddress(address2, subnetMask);

            return network1.Equals(network2);
        }
    }
}
