/*
 * Runs the client side of a SOCKS5 handshake over a Connection. BeginHandshake installs callbacks
 * and connects to the proxy, and the connect event sends a greeting offering no authentication and
 * username/password. _state then picks which handler reads each reply: the method choice, an
 * optional credential exchange, then a CONNECT request by domain name. Finish detaches the
 * callbacks, drops the connection reference and reports the outcome. SetUsername, SetPassword and
 * SetDestination must be called first, because BeginHandshake reads their lengths.
 */
using System;
using System.Net;
using System.Text;

namespace WELVAVIA.X
{
	public class Socks5
	{
		public delegate void Socks5EventHandler(Boolean success);

		public enum State
		{
			Idle,
			Connecting,
			SentGreeting,
			SentAuthentication,
			SentConnectionRequest,
			WaitingForConnectionDestination
		}

		private State _state;

		private string _username;
		private string _password;
		private string _domain;
		private UInt16 _port;

		private Int32 _addressResponeType;
		/// <summary>
		/// Length in bytes of the bound address plus port at the end of the proxy's reply to the
		/// CONNECT request.
		/// </summary>
		private Int32 _destinationResponseSize;

		private Connection _connection;
		private Socks5EventHandler _handler;

		/// <summary>
		/// Scratch buffer for outgoing messages; the 125-character limits keep each message within
		/// its 255 bytes.
		/// </summary>
		byte[] _buffer;

		public Socks5(Connection conn)
		{
			_connection = conn;
			_state = State.Idle;
			_buffer = new byte[255];
		}

		~Socks5()
		{
		}

		public Boolean BeginHandshake(IPEndPoint address, Socks5EventHandler handler)
		{
			// These limits count characters; SendAuthentication checks the UTF-8 byte counts again
			// before encoding.
			if (_username.Length > 125 || _password.Length > 125) {
				Logger.DebugOutput("SOCKS5 username or password must not exceed 125 characters.");
				return false;
			}

			if (_domain.Length > 125) {
				Logger.DebugOutput("SOCKS5 destination domain name must not exceed 125 characters.");
				return false;
			}

			if (string.IsNullOrEmpty(_domain)) {
				Logger.DebugOutput("SOCKS5 destination domain name is empty.");
				return false;
			}

			_handler = handler;

			Connection.Callback cb = new Connection.Callback ();
			cb.ClassName = "Socks5";
			cb.OnDisconnect = this.OnDisconnect;
			// The connect event enters OnRead with no data; in the Connecting state that sends the
			// greeting.
			cb.OnConnect = delegate(Connection conn) { this.OnRead(conn, null, 0); };
			cb.OnReadFilter = this.OnRead;
			cb.OnWrite = this.OnWrite;
			cb.OnConnectTimeout = this.OnConnectTimeout;
			cb.OnReadTimeout = this.OnReadTimeout;
			cb.OnWriteTimeout = this.OnWriteTimeout;

			_connection.SetCallback (cb);
			_connection.Connect (address, false);

			_state = State.Connecting;

			return true;
		}

		public void SetUsername(string username)
		{
			_username = username;
		}

		public void SetPassword(string password)
		{
			_password = password;
		}

		public void SetDestination(string domain, UInt16 port)
		{
			_domain = domain;
			_port = port;
		}

		private void OnRead(Connection connection, byte[] buf, Int32 size)
		{
			// Reads arriving in Idle or WaitingForConnectionDestination are ignored.
			switch (_state) {
				case State.Connecting:
					SendGreeting ();
					break;
				case State.SentGreeting:
					HandleGreeting (buf, size);
					break;
				case State.SentAuthentication:
					HandleAuthenticationResponse (buf, size);
					break;
				case State.SentConnectionRequest:
					HandleConnectionResponse (buf, size);
					break;
				default:
					break;
			}
		}

		private void OnWrite(Connection connection)
		{
			// nothing needed
		}

		private void OnDisconnect(Connection connection)
		{
			Logger.DebugOutput ("Socks5.OnDisconnect()");
			Finish (false);
		}

		private void OnWriteTimeout(Connection connection)
		{
			Logger.DebugOutput ("Socks5.OnWriteTimeout()");
			Finish (false);
		}

		private void OnReadTimeout(Connection connection)
		{
			Logger.DebugOutput ("Socks5.OnReadTimeout()");
			Finish (false);
		}

		private void OnConnectTimeout(Connection connection)
		{
			Logger.DebugOutput ("Socks5.OnConnectTimeout()");
			Finish (false);
		}

		private void SendConnectionRequest()
		{
			// Builds VER, CMD, RSV, ATYP, a length-prefixed name and a two-byte port; an
			// 11-character name gives 4 + 1 + 11 + 2 = 18 bytes.
			Int32 pos = 0;

			// VERSION
			_buffer [pos++] = 0x05;

			// CMD
			_buffer [pos++] = 0x01;		// connect

			// RSV
			_buffer [pos++] = 0x00;

			// ATYP
			_buffer [pos++] = 0x03;		// Domain name

			// LEN
			_buffer [pos++] = (byte)_domain.Length;

			// DST.ADDR
			Buffer.BlockCopy (Encoding.UTF8.GetBytes (_domain), 0, _buffer, pos, _domain.Length);
			// After the name the port is written high byte first, so 1080 (0x0438) is sent as
			// 0x04, 0x38.
			pos += _domain.Length;

			// PORT
			_buffer [pos++] = (byte)(_port >> 8);
			_buffer [pos++] = (byte)(_port & 0xFF);

			// State changes before sending so that the proxy's reply is read as a connection
			// response.
			_state = State.SentConnectionRequest;
			_connection.OverlapSend (Utilities.SubArray(_buffer, 0, pos));
		}

		private void SendGreeting()
		{
			// Offers two methods, so the proxy answers with VER and the method it chose.
			_buffer [0] = 0x05;		// VERSION
			_buffer [1] = 0x02;		// methods
			_buffer [2] = 0x00;		// method 1: no auth
			_buffer [3] = 0x02;		// method 2: user/pass

			_state = State.SentGreeting;
			_connection.OverlapSend (Utilities.SubArray(_buffer, 0, 4));
		}

		private void SendAuthentication()
		{
			if (Encoding.UTF8.GetByteCount (_username) > 125 || Encoding.UTF8.GetByteCount (_password) > 125) {
				Logger.DebugOutput("SOCKS5 username or password must not exceed 125 characters.");
				Finish (false);
				return;
			}

			// The message is version 1, then a length-prefixed username and password; a 5-byte
			// username and an 8-byte password give 1 + 1 + 5 + 1 + 8 = 16 bytes.
			Int32 pos = 0;

			// VERSION
			_buffer [pos++] = 0x01;

			// USERNAME
			byte[] username = Encoding.UTF8.GetBytes (_username);
			_buffer [pos++] = (byte)username.Length;
			Buffer.BlockCopy (username, 0, _buffer, pos, username.Length);
			pos += (byte)username.Length;

			// PASSWORD
			byte[] password = Encoding.UTF8.GetBytes (_password);
			_buffer [pos++] = (byte)password.Length;
			Buffer.BlockCopy (password, 0, _buffer, pos, password.Length);
			pos += (byte)password.Length;

			_state = State.SentAuthentication;
			_connection.OverlapSend (Utilities.SubArray (_buffer, 0, pos));
		}

		private void HandleGreeting(byte[] data, Int32 size)
		{
			// A short read returns with the state unchanged, so the next read is again treated as
			// the greeting reply.
			if (size < 2) {
				return;
			}

			if (data [0] != 0x05) {
				Logger.DebugOutput("SOCKS proxy server reported unsupported version. SyncP2P supports version 5, server reported version " + data[0].ToString());
				Finish(false);
				return;
			}

			// 0x00 skips authentication and goes straight to the connect request, 0x02 sends
			// credentials first, and 0xFF means neither offered method is acceptable.
			switch (data [1]) {
				case 0x00:
					SendConnectionRequest();
					break;
				case 0x02:
					SendAuthentication();
					break;
				case 0xFF:
					Logger.DebugOutput("SOCKS proxy server does not support reqeusted authentication protocols. SyncP2P supports only 2: no auth, and user/pass.");
					Finish (false);
					break;
				default:
					Logger.DebugOutput("SOCKS proxy server returned an invalid response");
					Finish(false);
					break;
			}
		}

		private void HandleAuthenticationResponse(byte[] data, Int32 size)
		{
			if (size < 2) {
				return;
			}

			// The reply is the subnegotiation version, which must be 1, then a status where 0
			// means success.
			if (data [0] != 0x01) {
				Logger.DebugOutput("SOCKS5 proxy server returned invalid authentication protocol response: " + data[0].ToString());
				Finish (false);
				return;
			}

			if (data [1] != 0x00) {
				Logger.DebugOutput("SOCKS5 proxy server returned authentication failure error: " + data[1].ToString());
				Finish (false);
				return;
			}

			SendConnectionRequest ();
		}

		private void HandleConnectionResponse(byte[] data, Int32 size)
		{
			// Five bytes cover VER, REP, RSV, ATYP and the first address byte, which for a domain
			// is its length.
			if (size < 5) {
				return;
			}

			if (data [0] != 0x05) {
				Logger.DebugOutput("SOCKS5 proxy server returned invalid version: " + data[0].ToString());
				Finish (false);
				return;
			}

			if (data [1] != 0x00) {
				Logger.DebugOutput("SOCKS5 proxy rejected connection, error: " + data[1].ToString());
				Finish (false);
				return;
			}

			if (data [2] != 0x00) {
				Logger.DebugOutput("SOCKS5 proxy protocol error.");
				Finish (false);
				return;
			}

			_addressResponeType = data [3];

			// For IPv4 this is 4 address bytes plus 2 port bytes. For a domain it is the length
			// byte, plus its value, plus 2, so a 9-byte name gives 12.
			if (_addressResponeType == 0x01) {
				_destinationResponseSize = 6;	// 4 for ipv4 address, 2 for port
			} else if (_addressResponeType == 0x03) {
				_destinationResponseSize = 1 + data [4] + 2;	// first byte is length, +2 for port number
			} else if (_addressResponeType == 0x04) {
				_destinationResponseSize = 18;	// 16 for ipv6 address, 2 for port
			}

			// An address type other than 1, 3 or 4 leaves _destinationResponseSize as it was,
			// which is 0 on a first handshake.
			_state = State.WaitingForConnectionDestination;

			HandleConnectionDestination (data, size);
		}

		private void HandleConnectionDestination(byte[] data, Int32 size)
		{
			// The read's size, header included, is compared with the address-and-port length; when
			// enough is present, that many bytes are pulled from the connection and discarded, and
			// success is reported either way.
			if (size >= _destinationResponseSize) {
				byte[] destination = new byte[255];
				_connection.GetData (ref destination, _destinationResponseSize, true);
			}

			Finish (true);
		}

		private void Finish(Boolean success)
		{
			// An empty callback set stops this object from receiving further events before the
			// handler runs.
			_connection.SetCallback (new Connection.Callback());
			_connection = null;
			_handler (success);
		}
	}
}
