/*
 * Runs a SOCKS5 client handshake over a Connection. BeginHandshake validates the stored
 * credentials and destination, installs callbacks and connects to the proxy. Each read then drives
 * a state machine through the greeting, optional username/password authentication, the connect
 * request and the proxy's reply. The username, password and destination must be set before
 * BeginHandshake. Every outcome, disconnects and timeouts included, goes through Finish, which
 * detaches the callbacks and reports success or failure to the handler.
 */
using System;
using System.Net;

namespace WELVAVIA.X
{
	public class Socks5
	{
		public delegate void Socks5EventHandler( bool success );

		public enum State { Idle, Connecting, SentGreeting, SentAuthentication, SentConnectionRequest, WaitingForConnectionDestination };

		private State				_state;
		private string				_username;
		private string				_password;
		private string				_domain;
		private ushort				_port;
		private int					_addressResponeType;
		private int					_destinationResponseSize;
		private Connection			_connection;
		private Socks5EventHandler	_handler;
		private byte[]				_buffer;

		public Socks5( Connection conn )
		{
			_connection = conn;
			_state = State.Idle;
			_buffer = new byte[ 255 ];
		}

		~Socks5()
		{
		}

		/// <summary>
		/// Returns false without connecting when the username or password exceeds 125 characters,
		/// or the domain is empty or longer than 125. These limits keep each message inside the
		/// 255-byte _buffer.
		/// </summary>
		public bool BeginHandshake( IPEndPoint address, Socks5EventHandler handler )
		{
			if ( _username.Length > 125 || _password.Length > 125 )
			{
				Logger.DebugOutput( "SOCKS5 username or password must not exceed 125 characters." );
				return false;
			}

			if ( _domain.Length > 125 )
			{
				Logger.DebugOutput( "SOCKS5 destination domain name must not exceed 125 characters." );
				return false;
			}

			if ( string.IsNullOrEmpty( _domain ) )
			{
				Logger.DebugOutput( "SOCKS5 destination domain name is empty." );
				return false;
			}

			_handler = handler;

			Connection.Callback cb = new Connection.Callback();
			cb.ClassName = "Socks5";
			cb.OnDisconnect = OnDisconnect;
			// A successful connect enters OnRead with no data; since the state is Connecting by
			// then, this sends the greeting.
			cb.OnConnect = ( conn ) => { OnRead( conn, null, 0 ); };
			cb.OnReadFilter = OnRead;
			cb.OnWrite = OnWrite;
			cb.OnConnectTimeout = OnConnectTimeout;
			cb.OnReadTimeout = OnReadTimeout;
			cb.OnWriteTimeout = OnWriteTimeout;
			_connection.SetCallback( cb );

			_connection.Connect( address, false );

			_state = State.Connecting;

			return true;
		}

		public void SetUsername( string username )
		{
			_username = username;
		}

		public void SetPassword( string password )
		{
			_password = password;
		}

		public void SetDestination( string domain, ushort port )
		{
			_domain = domain;
			_port = port;
		}

		/// <summary>
		/// Dispatches each read by state, and each handler sees only the bytes of this read.
		/// Greeting and auth replies shorter than two bytes, or a connect reply shorter than five,
		/// are dropped without advancing the state.
		/// </summary>
		private void OnRead( Connection connection, byte [] buf, int size )
		{
			// Data arriving in Idle is ignored.
			switch ( _state )
			{
			case State.Connecting:				SendGreeting(); break;
			case State.SentGreeting:			HandleGreeting( buf, size ); break;
			case State.SentAuthentication:		HandleAuthenticationResponse( buf, size ); break;
			case State.SentConnectionRequest:	HandleConnectionResponse( buf, size ); break;
			case State.WaitingForConnectionDestination:	HandleConnectionDestination( buf, size ); break;
			}
		}

		private void OnWrite( Connection connection )
		{
		}

		private void OnDisconnect( Connection connection )
		{
			Logger.DebugOutput( "Socks5.OnDisconnect()" );
			Finish( false );
		}

		private void OnWriteTimeout( Connection connection )
		{
			Logger.DebugOutput( "Socks5.OnWriteTimeout()" );
			Finish( false );
		}

		private void OnReadTimeout( Connection connection )
		{
			Logger.DebugOutput( "Socks5.OnReadTimeout()" );
			Finish( false );
		}

		private void OnConnectTimeout( Connection connection )
		{
			Logger.DebugOutput( "Socks5.OnConnectTimeout()" );
			Finish( false );
		}

		private void SendConnectionRequest()
		{
			// With a 125-character ASCII name, the request is 5 + 125 + 2 = 132 bytes, well within
			// _buffer.
			int bytesWritten = 0;
			_buffer[bytesWritten++] = 5;	// protocol version
			_buffer[bytesWritten++] = 1;	// TCP connection ( 1 )
			_buffer[bytesWritten++] = 0;	// must be zero
			_buffer[bytesWritten++] = 3;	// address type ( 3 is domain name with single octet specifying sizeof(name) )
			_buffer[bytesWritten++] = (byte)_domain.Length;
			Buffer.BlockCopy( System.Text.Encoding.UTF8.GetBytes( _domain ), 0, _buffer, bytesWritten, _domain.Length );
			bytesWritten += _domain.Length;
			// The port goes out in network byte order; port 8080 (0x1F90)
			// goes out as 1F 90.
			_buffer[bytesWritten++] = (byte)( _port >> 8 );
			_buffer[bytesWritten++] = (byte)( _port & 0xFF );

			_state = State.SentConnectionRequest;
			_connection.OverlapSend( Utilities.SubArray( _buffer, 0, bytesWritten ), null, false, false, null, 60000, false );
		}

		private void SendGreeting()
		{
			_buffer[0] = 5;	//protocol version
			_buffer[1] = 2;	// number of supported authentication methods ( 2 : no auth + user/pass )
			_buffer[2] = 0;	// authentication method no authentication
			_buffer[3] = 2;	// authentication method user/password

			// The state moves before the send so that the reply is routed to HandleGreeting.
			_state = State.SentGreeting;
			_connection.OverlapSend( Utilities.SubArray( _buffer, 0, 4 ), null, false, false, null, 60000, false );
		}

		private void SendAuthentication()
		{
			// this check als gets done in Socks5.BeginHandshake() but we do it here again just to be safe
			byte[] username = System.Text.Encoding.UTF8.GetBytes( _username );
			byte[] password = System.Text.Encoding.UTF8.GetBytes( _password );
			// Checked again on the UTF-8 byte counts, which can exceed the character counts
			// checked earlier. At the limit the message is 3 + 125 + 125 = 253 bytes, inside the
			// 255-byte buffer.
			if ( username.Length > 125 || password.Length > 125 )
			{
				Logger.DebugOutput( "SOCKS5 username or password must not exceed 125 characters." );
				Finish( false );
				return;
			}

			int bytesWritten = 0;
			// Username/password subnegotiation: version 1, then the length-prefixed username and
			// password.
			_buffer[bytesWritten++] = 1;				//	authentication protocol version
			_buffer[bytesWritten++] = (byte)username.Length;
			Buffer.BlockCopy( username, 0, _buffer, bytesWritten, username.Length );
			bytesWritten += (byte)username.Length;
			_buffer[bytesWritten++] = (byte)password.Length;
			Buffer.BlockCopy( password, 0, _buffer, bytesWritten, password.Length );
			bytesWritten += (byte)password.Length;

			_state = State.SentAuthentication;
			_connection.OverlapSend( Utilities.SubArray( _buffer, 0, bytesWritten ), null, false, false, null, 60000, false );
		}

		private void HandleGreeting( byte [] data, int size )
		{
			if ( size >= 2 )
			{
				if ( data[0] != 5 )
				{
					Logger.DebugOutput( "SOCKS proxy server reported unsupported version. SyncP2P supports version 5, server reported version " + data[0] );
					Finish( false );
					return;
				}

				// The proxy's chosen method: 0 goes straight to the connect request, 2 requires
				// credentials first, and 255 means none of the offered methods was accepted.
				switch( data[ 1 ] )
				{
				case 0:		SendConnectionRequest(); break;
				case 2:		SendAuthentication(); break;
				case 255:	Logger.DebugOutput( "SOCKS proxy server does not support reqeusted authentication protocols. SyncP2P supports only 2: no auth, and user/pass." ); Finish( false ); break;
				default:	Logger.DebugOutput( "SOCKS proxy server returned an invalid response" ); Finish( false ); break;
				}
			}
		}

		private void HandleAuthenticationResponse( byte [] data, int size )
		{
			if ( size >= 2 )
			{
				// The reply is version 1 plus status 0 for success; any other status ends the
				// handshake as failed.
				if ( data[0] != 1 )
				{
					Logger.DebugOutput( "SOCKS5 proxy server returned invalid authentication protocol response: " + data[0] );
					Finish( false );
					return;
				}

				if ( data[1] != 0 )
				{
					Logger.DebugOutput( "SOCKS5 proxy server returned authentication failure error: " + data[ 1 ] );
					Finish( false );
					return;
				}
				SendConnectionRequest();
			}
		}

		private void HandleConnectionResponse( byte [] data, int size )
		{
			if ( size >= 5 )
			{
				if ( data[0] != 5 )
				{
					Logger.DebugOutput( "SOCKS5 proxy server returned invalid version: " + data[0] );
					Finish( false );
					return;
				}

				if ( data[1] != 0 )
				{
					Logger.DebugOutput( "SOCKS5 proxy rejected connection, error: " + data[ 1 ] );
					Finish( false );
					return;
				}

				// Byte 2 is the reserved field and must be zero; byte 3 gives the type of the
				// bound address.
				if ( data[2] != 0 )
				{
					Logger.DebugOutput( "SOCKS5 proxy protocol error." );
					Finish( false );
					return;
				}

				// For example, an IPv4 reply totals 10 bytes, and a domain reply with a 9-byte
				// name totals 5 + 9 + 2 = 16.
				_addressResponeType = data[3];

				if ( _addressResponeType == 1 )
				{
					// Type 1 is IPv4: four header bytes, four address bytes and two port bytes.
					_destinationResponseSize = 4 + 4 + 2;
				}
				else if ( _addressResponeType == 3 )
				{
					// Type 3 is a domain: four header bytes, the length byte, the name bytes plus two port bytes.
					_destinationResponseSize = 5 + data[4] + 2;
				}
				else if ( _addressResponeType == 4 )
				{
					// Type 4 is IPv6: four header bytes, sixteen address bytes and two port bytes.
					_destinationResponseSize = 4 + 16 + 2;
				}

				_state = State.WaitingForConnectionDestination;
				// The bytes of this read, header included, are counted here, so a reply that
				// arrives whole finishes at once.
				HandleConnectionDestination(  data, size );
			}
		}

		private void HandleConnectionDestination( byte [] data, int size )
		{
			// The reply reaches only this read filter, never the decrypted stream: its bytes are
			// counted across reads until the whole reply (header, bound address, port) is in.
			_destinationResponseSize -= size;
			// For example, a 10-byte IPv4 reply split into reads of 5 and 5 leaves 5, then 0, so
			// only the second read finishes.
			if ( _destinationResponseSize > 0 )
				return;
			Finish( true );
		}

		private void Finish( bool success )
		{
			// Installing an empty callback set stops later events from reaching this object. The
			// handler runs last, after the connection reference is dropped.
			_connection.SetCallback( new Connection.Callback() );	// clear callback
			_connection = null;
			_handler( success );
		}
	}
}
