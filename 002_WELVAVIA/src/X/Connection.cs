using System;
using System.Net.Sockets;
using System.Xml;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;

namespace WELVAVIA.X
{
    /// <summary>
    ///   Connection handles all connection activity in the program
    /// </summary>
    public class Connection : Event
    {
        /// <summary>
        /// Pairs a socket with a fixed 4096-byte receive chunk and a growable byte list for data
        /// accumulated across reads.
        /// </summary>
        public class StateObject
        {
            public Socket socket = null;
            public byte[] chunk = new byte[4096];
            public List<byte> buffer = new List<byte>();
        }

        /// <summary>
        /// Set of handlers the connection invokes on its events; ClassName is only used to label
        /// log lines produced by ClassName().
        /// </summary>
        public class Callback
        {
            public string ClassName;
            public ConnectionEventHandler OnConnect = null;
            public ConnectionEventHandler OnRead = null;
            public ConnectionEventHandler OnWrite = null;
            public ConnectionEventHandler OnDisconnect = null;
            public ConnectionEventHandler OnConnectTimeout = null;
            public ConnectionEventHandler OnReadTimeout = null;
            public ConnectionEventHandler OnWriteTimeout = null;
            public ConnectionEventHandler OnDecryptError = null;
            /// <summary>
            /// When set, OnReadComplete passes the raw received bytes here and skips AddData, so no
            /// decryption happens and OnRead is not raised for that read.
            /// </summary>
            public ConnectionFilterEventHandler OnReadFilter = null;

            public Callback()
            {
                Reset();
            }

            /// <summary>
            /// Clears every handler but leaves ClassName untouched, so a reset callback still
            /// labels its log lines.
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
            /// A null source is ignored, leaving this instance unchanged; otherwise the name and
            /// all nine handlers are overwritten, including with nulls.
            /// </summary>
            public void CopyFrom(Callback callback)
            {
                if (callback == null)
                    return;

                this.ClassName = callback.ClassName;
                this.OnConnect = callback.OnConnect;
                this.OnRead = callback.OnRead;
                this.OnReadFilter = callback.OnReadFilter;
                this.OnWrite = callback.OnWrite;
                this.OnDisconnect = callback.OnDisconnect;
                this.OnConnectTimeout = callback.OnConnectTimeout;
                this.OnReadTimeout = callback.OnReadTimeout;
                this.OnWriteTimeout = callback.OnWriteTimeout;
                this.OnDecryptError = callback.OnDecryptError;
            }
        }

        public delegate void ConnectionEventHandler(Connection connection);
        public delegate void ConnectionFilterEventHandler(Connection connection, byte[] buffer, int numBytes);

        /// <summary>
        /// Decides which branch OnFire takes, which key header Send and OverlapSend build, and
        /// whether the LAN bandwidth exemption applies.
        /// </summary>
        public ConnectionType ConnectionType = ConnectionType.DirectConnection;
        /// <summary>
        /// Moves Closed -&gt; Connecting -&gt; Connected (or AwaitProxyResponse while an HTTP or
        /// SOCKS proxy is answering) -&gt; Disconnecting -&gt; Closed; FinishDisconnect is what
        /// returns it to Closed.
        /// </summary>
        public ConnectionState State = ConnectionState.Closed;

        /// <summary>
        /// Step of the server-negotiated proxy handshake: SendXmlToServer, then WaitForResponse,
        /// then Connected once the server reports Status 1.
        /// </summary>
        ProxyState _proxyState;
        private Socket _socket = null;
        /// <summary>
        /// Receive buffer for BeginReceive; starts at 4096 bytes and is replaced by a larger array
        /// when carried-over bytes plus a new read would not fit.
        /// </summary>
        private byte[] _buffer = null;
        protected Decrypt _decrypt = null;
        protected Encrypt _encrypt = null;
        private string _publicKey = "";
        private string _privateKey = "";
        /// <summary>
        /// Fragmented-send bookkeeping: the finish flag and write timeout of the current message
        /// are kept here so each later fragment reuses them.
        /// </summary>
        private bool _isFragmentedSend = false;
        private bool _fragmentFinish = false;
        private int _fragmentTimeout = 0;
        private ulong _index;
        private ServerConnectionType _serverConnectionType;
        private bool _doProxyConnect = false;
        private Peer _peer = null;
        /// <summary>
        /// Holds the whole payload of the current overlapped send; RealOverlapSend writes slices of
        /// it starting at _fragmentSent.
        /// </summary>
        private byte[] _ioBuffer = null;
        /// <summary>
        /// Set before the proxy-response XML is sent so AddData decrypts only the server's reply
        /// with the server key and then treats the following bytes as a fresh key exchange.
        /// </summary>
        private bool _decryptFirstMessageOnly = false;
        private ulong _proxyConnectionUniqueId = 0;
        /// <summary>
        /// False means the next incoming bytes start with a 128-byte RSA block and the next Send
        /// must prepend its own key block; true means both sides already share a symmetric key.
        /// </summary>
        private bool _haveSymmetricKey = false;
        protected CancellationTokenSource _readTimeoutToken;
        protected CancellationTokenSource _writeTimeoutToken;
        protected CancellationTokenSource _connectTimeoutToken;
        protected CancellationTokenSource _keepAliveTimeoutToken;
        /// <summary>
        /// Defers PrepareForNewMessage until the last write of a finished message completes, so the
        /// encryptor is not reset while its output is still being sent.
        /// </summary>
        private bool _prepareNewMessageAfterSent = false;
        /// <summary>
        /// Collects the first bytes of an RSA block until 128 have arrived; 256 bytes is enough
        /// because AddData only stores here while the total stays below 128.
        /// </summary>
        private byte[] _lastBuffer;
        private int _lastBufferSize = 0;
        /// <summary>
        /// Set by Disconnect; lets RealReceive still post a read while Disconnecting and stops
        /// Connect from shutting the socket down a second time.
        /// </summary>
        private bool _shutdownInitiated = false;
        private Callback _callback = null;
        /// <summary>
        /// Caller's callback parked while a proxy handshake runs under a temporary one; OnFire
        /// swaps it in on success, and the timeout and disconnect handlers fall back to it
        /// meanwhile.
        /// </summary>
        private Callback _tempProxyCallback = null;
        /// <summary>
        /// Callback that was active when a SOCKS handshake began; HandleSocksProxy restores it
        /// after the proxy reports success.
        /// </summary>
        private Callback _tempSocksCallback = null;
        Socks5 _socks5 = null;
        private BandwidthManager _bandwidthManager = null;
        /// <summary>
        /// Allows exactly one switch between proxy and direct in ServerConnectionFail; the second
        /// failure gives up.
        /// </summary>
        private bool _triedProxyAndDirect = false;
        /// <summary>
        /// Total length of _ioBuffer and the number of its bytes already confirmed written; their
        /// difference is what is left to send.
        /// </summary>
        private long _completeSendSize = 0;
        private long _fragmentSent = 0;
        /// <summary>
        /// Time of the last blocking Send(byte[]); OnProxyKeepAlive compares against it, and
        /// overlapped writes do not update it.
        /// </summary>
        private DateTime _proxyLastWriteTime;

        public Connection(EventManager eventManager, BandwidthManager bandwidthManager)
            : base (eventManager)
        {
            ConstructInit(eventManager, bandwidthManager);
        }

        /// <summary>
        /// Puts every piece of per-connection state back to its starting value and allocates new
        /// encryptor, decryptor and buffers, so a fresh instance starts Closed with no key and no
        /// carried bytes.
        /// </summary>
        void ConstructInit(EventManager eventManager, BandwidthManager bandwidthManager)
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
            this.ConnectionType = ConnectionType.DirectConnection;
            _proxyConnectionUniqueId = 0;
            _index = 0;
            _serverConnectionType = ServerConnectionType.ServerConnectionNone;
            _doProxyConnect = false;
            _triedProxyAndDirect = false;
            _encrypt = new Encrypt();
            _decrypt = new Decrypt();
            _buffer = new byte[4096];
            WaitObject = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        /// <summary>
        /// Releases the wait handle and any socket still held when the object is collected.
        /// </summary>
        ~Connection()
        {
            WaitObject.Dispose();

            if (_socket != null)
            {
                _socket.Dispose();
                _socket = null;
            }
        }

        /// <summary>
        /// Collapses the eight connection types into four display groups; e.g. both proxy types
        /// give "Proxy" and all four STUNT types give "STUNT".
        /// </summary>
        public static string ConnectionTypeToString(ConnectionType type)
        {
            switch (type)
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
                    return "Unknown";
            }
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
        /// Starts an asynchronous TCP connect and returns true once it has been issued; the result
        /// arrives later in ConnectCallback. The SOCKS branch is taken only for proxied server
        /// connects, since ActualServerConnect sets AwaitProxyResponse just before calling here.
        /// </summary>
        public bool Connect(IPEndPoint endPoint, bool useProxyIfEnabled = true)
        {
            // handle proxy/socks
            if ((useProxyIfEnabled) && (this.GetSettings().ProxyServerEnabled) && (this.State == ConnectionState.AwaitProxyResponse) &&
                (this.GetSettings().GetOption("ProxyServerType") == "SOCKS"))
            {
                // The current callback is set aside because the SOCKS handshake drives the socket
                // itself; HandleSocksProxy puts it back on success.
                _tempSocksCallback = _callback;
                _socks5 = new Socks5(this);
                string strServerAddress = String.Empty;
                UInt16 uiServerPort = 0;
                // The SOCKS proxy needs the real server host and port as its destination; without
                // them nothing is started and false is returned.
                if (!_eventManager.GetServerAddressAndPort(ref strServerAddress, ref uiServerPort))
                {
                    Logger.DebugOutput("Error: Do not know server address and port.");
                    return false;
                }
                _socks5.SetDestination(strServerAddress, uiServerPort);
                Socks5.Socks5EventHandler evtHandler = new Socks5.Socks5EventHandler(HandleSocksProxy);
                _eventManager.CreateServerAddress();

                // The return value reports only whether the handshake could begin; success or
                // failure arrives later through HandleSocksProxy.
                return _socks5.BeginHandshake(this.GetSettings().ProxyServerAddress, evtHandler);
            }

            // A socket already present is replaced. Its send side is shut down first unless a
            // shutdown was already started, and a pending disconnect is completed so its callbacks
            // still fire. A socket whose connect failed is not shut down (Shutdown throws there).
            if (_socket != null)
            {
                if (!_shutdownInitiated && _socket.Connected)
                {
                    _socket.Shutdown(SocketShutdown.Send);
                }
                if (_shutdownInitiated && (this.State == ConnectionState.Disconnecting))
                {
                    Logger.DebugOutput("Connection.Connect - Still waiting for disconnect.  Calling FinishDisconnect().");
                    FinishDisconnect();
                }

                _socket.Dispose();
                _socket = null;
            }

            // The address family of the endpoint picks IPv4 or IPv6 for the new socket.
            _socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            if (_socket == null)
            {
                Logger.Add("Error: Connection.Connect : invalid socket", true, false);
                return false;
            }

            // Registers the connection with the event manager before the connect starts, so
            // completion packets for it can be routed back.
            _eventManager.PushBack(this);

            this.State = ConnectionState.Connecting;
            // The socket itself is passed as the async state so ConnectCallback completes the
            // connect on that exact instance, even if _socket is replaced meanwhile.
            _socket.BeginConnect(endPoint, new AsyncCallback(ConnectCallback), _socket);

            return true;
        }

        /// <summary>
        /// Selects one of the peer's four stored addresses by index 0 to 3; any other index leaves
        /// the address empty and IPAddress.Parse throws.
        /// </summary>
        public bool Connect(Peer peer, Callback callback, int ip = 0)
        {
            _peer = peer;
            string strAddress = String.Empty;
            switch (ip)
            {
                case 0:
                    strAddress = peer.IPAddress;
                    break;
                case 1:
                    strAddress = peer.IPAddress1;
                    break;
                case 2:
                    strAddress = peer.IPAddress2;
                    break;
                case 3:
                    strAddress = peer.IPAddress3;
                    break;
            }

            // The port is masked to its low 16 bits, e.g. 70000 & 0xFFFF = 4464.
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(strAddress), (int) peer.Port & 0xFFFF);

            _callback = callback;

            // Peer connects pass false, so they never go through the SOCKS handshake even when a
            // proxy is configured.
            return Connect(endpoint, false);
        }

        /// <summary>
        /// Sets the connection up for a STUNT connection with a peer.
        /// </summary>
        public void PrepareStuntConnect(Callback callback)
        {
            Logger.DebugOutput("Beginning a StuntRequestConnection on connection " + _index);

            _callback = callback;

            this.ConnectionType = ConnectionType.StuntRequestConnection;
            this.State = ConnectionState.Connecting;
        }

        /// <summary>
        /// Opens a server connection on which a ProxySync request for the given peer will be sent;
        /// the caller's callback stays parked in _tempProxyCallback until the server answers with
        /// Status 1.
        /// </summary>
        public bool ProxyConnect(Peer peer, Callback callback)
        {
            _tempProxyCallback = callback;

            this.ConnectionType = ConnectionType.ProxyRequestConnection;
            _proxyState = ProxyState.SendXmlToServer;
            _peer = peer;
            // An option value of exactly "1" forces the proxy path in ActualServerConnect; any
            // other value, including empty, means direct.
            _doProxyConnect = _eventManager.Settings.GetOption("ProxyServerForced") == "1" ? true : false;

            // An empty callback makes HandleCompletion fall through to OnFire once the TCP connect
            // succeeds, which sends the ProxySync XML.
            return ActualServerConnect(new Callback());
        }

        /// <summary>
        /// Wraps the caller's callback in a temporary one so success restores it, while a timeout
        /// or disconnect goes through ServerConnectionFail and may retry over the other route.
        /// </summary>
        public bool ServerConnect(Callback callback)
        {
            Callback tempCallback = new Callback();
            // The handlers capture this instance and the caller's callback; the Connection passed
            // in by the event is ignored.
            tempCallback.OnConnect = delegate(Connection cb)
            {
                ServerConnectionSuccess(this, callback);
            };

            tempCallback.OnConnectTimeout = delegate(Connection cb)
            {
                ServerConnectionFail(this, callback);
            };

            tempCallback.OnDisconnect = delegate(Connection cb)
            {
                ServerConnectionFail(this, callback);
            };

            this.ConnectionType = ConnectionType.DirectServerConnection;

            return ActualServerConnect(tempCallback);
        }

        /// <summary>
        /// Runs on a socket thread; HandleCompletion is called directly here, not through a
        /// completion packet. A failed connect only logs, so the caller learns of it through the
        /// connect timeout.
        /// </summary>
        void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                Socket socket = (Socket) ar.AsyncState;
                socket.EndConnect(ar);
                HandleCompletion();
            }
            catch (Exception e)
            {
                Logger.DebugOutput(e.Message);
            }
        }

        /// <summary>
        ///  Sends string data without encryption or authentication.  Useful if the other side doesn't have a secret key.
        /// </summary>
        int Send(string data)
        {
            // Encodes the text as UTF-8 and sends it unencrypted; used for the HTTP CONNECT
            // request.
            byte[] buf = System.Text.Encoding.UTF8.GetBytes(data);
            return Send(buf);
        }

        /// <summary>
        ///  Sends binary data without encryption or authentication.  Useful if the other side doesn't have a secret key.
        /// </summary>
        public int Send(byte[] buf)
        {
            // Blocking send of the whole array; returns its length on success or 0 when the socket
            // throws, so callers test for nonzero.
            int bytesSent = buf.Length;

            try
            {
                _socket.Send(buf);
                _eventManager.SendSpeed.DataTransferred(buf.Length, true);
                // Only this method records the last write time, which the proxy keep-alive reads.
                _proxyLastWriteTime = DateTime.Now;
            }
            catch (Exception e)
            {
                Logger.Add(ClassName() + " Connection.Send(), verify consumer is disconnected. Error: " + e.Message, true, false);
                bytesSent = 0;
            }

            return bytesSent;
        }

        /// <summary>
        /// Send data to the remote peer we are connected to, return true on success.
        /// Data is encrypted and sent using a blocking call.  For unencrypted data, use Send(byte[]) instead.
        /// </summary>
        public bool Send(byte[] data, string publicKey, bool finish = false, bool encryptSignature = false, string privateKey = null, bool proxySync = false)
        {
            // A key block is built only once per key: a non-empty public key plus no shared key
            // yet. After this, later calls skip straight to the data.
            if (!String.IsNullOrEmpty(publicKey) && !_haveSymmetricKey)
            {
                _encrypt.Reset();
                // For peers, servers and STUNT links the block is a 4-byte marker of 5, the
                // 32-byte symmetric key, then the 8-byte user id, so AddData on the far side takes
                // the 64-bit id.
                if ((_peer != null) || (ConnectionType == ConnectionType.DirectServerConnection) ||
                    (ConnectionType == ConnectionType.StuntRequestConnection) || (ConnectionType == ConnectionType.StuntRespondConnection))
                {
                    UInt32 userId = 5;
                    _encrypt.PushRSA(BitConverter.GetBytes(userId), 4);
                }
                _encrypt.PushRSA(_encrypt.SymmetricKey(), 32);
                if ((_peer != null) || (ConnectionType == ConnectionType.DirectServerConnection) ||
                    (ConnectionType == ConnectionType.StuntRequestConnection) || (ConnectionType == ConnectionType.StuntRespondConnection))
                {
                    _encrypt.PushRSA(BitConverter.GetBytes(GetSettings().UserUniqueId), 8);
                }
                _encrypt.FinishRSA(publicKey);
                // The decryptor is keyed with the same symmetric key so the other side's replies,
                // encrypted with it, can be read here.
                _decrypt.Reset(_encrypt.SymmetricKey(), publicKey);
                _haveSymmetricKey = true;
            }

            if(data != null)
            {
                // Proxy sync messages skip the RSA exchange and encrypt with the key already
                // shared with the server.
                if (proxySync)
                {
                    _haveSymmetricKey = true;
                    _encrypt.Reset(_eventManager.Server.SymmetricKey());
                }
                _encrypt.PushAES(data, data.Length);
            }
            // Finishing signs the message with the given private key, or with the one from
            // settings when none is passed.
            if (finish)
            {
                if (!String.IsNullOrEmpty(privateKey))
                {
                    _encrypt.FinishAES(privateKey, encryptSignature);
                }
                else
                {
                    _encrypt.FinishAES(this.GetSettings().PrivateKey, encryptSignature);
                }
            }

            byte[] buf = null;
            int bufSize = _encrypt.Size();
            // Nothing buffered and nothing finished means there is nothing to write yet; that
            // counts as success.
            if ((bufSize == 0) && (!finish))
            {
                return true;
            }

            // Normal path sends the encryptor output as is; after a finished message the encryptor
            // is readied for the next one.
            if (!proxySync)
            {
                buf = new byte[bufSize];
                _encrypt.Pop(ref buf, buf.Length);
                if (finish)
                {
                    _encrypt.PrepareForNewMessage();
                }
            }
            else
            {
                // Proxy sync frames get a 12-byte clear prefix: the 4-byte value 5 and the 8-byte
                // user id, then the ciphertext at offset 12; e.g. 100 encrypted bytes give a
                // 112-byte frame.
                buf = new byte[bufSize + 8 + 4];
                Buffer.BlockCopy(BitConverter.GetBytes(5), 0, buf, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(GetSettings().UserUniqueId), 0, buf, 4, 8);
                byte[] buffer = new byte[_encrypt.Size()];
                _encrypt.Pop(ref buffer, _encrypt.Size());
                Buffer.BlockCopy(buffer, 0, buf, 12, buffer.Length);
                // The server's reply will be encrypted with the server key, so the decryptor is
                // switched to it before sending.
                _decrypt.Reset(_eventManager.Server.SymmetricKey(), GetSettings().ServerPublicKey);
            }

            return (Send(buf) != 0);
        }

        /// <summary>
        /// Posts the next asynchronous read and returns false only when there is no connected
        /// socket. LAN peers bypass the bandwidth manager and read at once.
        /// </summary>
        public bool Receive()
        {
            if ((_socket == null) || (!_socket.Connected))
                return false;

            // Do not limit data transfer use when connected with a trusted LAN peer
            if (IsDirectConnectionToLANPeer())
            {
                return RealReceive(true);
            }
            else
            {
                long maxReceiveSize = 4096;
                // With limits on and a download allowance below 4096, e.g. 1000, the request is
                // 1000 bytes; otherwise it is 4096 minus the bytes carried over from the last
                // read.
                if ((4096 > ConnectionManager.Instance.BandwidthManager.GetMaxDownload()) && ConnectionManager.Instance.BandwidthManager.IsEnabled())
                {
                    maxReceiveSize = (int)ConnectionManager.Instance.BandwidthManager.GetMaxDownload();
                }
                else
                {
                    maxReceiveSize = 4096 - _lastBufferSize;
                }
                // RealReceive is passed to the bandwidth manager as the method to call when the
                // download is granted.
                return ConnectionManager.Instance.BandwidthManager.RequestDownload(maxReceiveSize, this, RealReceive);
            }
        }

        /// <summary>
        /// Issues the actual BeginReceive; the flag argument is not read.
        /// </summary>
        public bool RealReceive(bool flag)
        {
            // Reads are allowed while Connected, while waiting for an HTTP proxy reply, or during
            // a shutdown so the final zero-byte read can be observed.
            if ((State != ConnectionState.Connected) && (State != ConnectionState.AwaitProxyResponse) && (!_shutdownInitiated))
            {
                Logger.DebugOutput("Connection.Receive: not connected, not waiting for disconnect to complete");
                return false;
            }

            if (_socket == null)
            {
                Logger.Add(ClassName() + ": HandleEvent called on null socket", true, false);
                return false;
            }

            if (_socket != null && !_socket.Connected)
            {
                Logger.Add(ClassName() + ": HandleEvent called on disconnected socket", true, false);
                return false;
            }

            // leave room for the bytes carried over from the previous read
            _socket.BeginReceive(_buffer, 0, _buffer.Length - _lastBufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), _socket);
            return true;
        }

        /// <summary>
        /// Runs on a socket thread and only forwards the byte count; processing happens in
        /// OnReadComplete on the event manager's thread. A zero count there means the peer closed.
        /// </summary>
        void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                Socket socket = (Socket)ar.AsyncState;
                if ((socket == null) || (!socket.Connected))
                {
                    return;
                }

                // A socket that is already null or disconnected returns before EndReceive, so no
                // completion is queued for it.
                int bytesRead = socket.EndReceive(ar);
                CompletionPacket complete = new CompletionPacket(CompletionPacketType.Read, this, bytesRead);
                // The read is handed to the event manager as a Read completion packet carrying the
                // byte count.
                _eventManager.AsyncCallInThread(complete);
            }
            catch (SocketException se)
            {
                // Errors that mean the link is gone close the connection right here on the socket
                // thread; other socket errors are only logged and no further read is posted.
                switch (se.SocketErrorCode )
                {
                    case SocketError.NetworkDown:
                    case SocketError.NetworkUnreachable:
                    case SocketError.NetworkReset:
                    case SocketError.ConnectionAborted:
                    case SocketError.ConnectionReset:
                    case SocketError.ConnectionRefused:
                    case SocketError.HostNotFound:
                        FinishDisconnect();
                        break;
                    case SocketError.Success:
                        break;
                    default:
                        Logger.Add("Connection.ReceiveCallback - Unknown receive error: " + se.Message, true, false);
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Add("ReceiveCallback error: " + e.Message, true, false);
            }
        }

        /// <summary>
        /// Answers a peer's proxy request; with the peer known locally it connects to the server,
        /// and an unknown peer id makes the call do nothing, with no callback fired.
        /// </summary>
        public void RespondToProxyConnect(ulong connectionUniqueId, ulong remoteUserUniqueId, Callback callback)
        {
            _tempProxyCallback = callback;
            this.ConnectionType = ConnectionType.ProxyResponseConnection;
            _proxyState = ProxyState.SendXmlToServer;
            _proxyConnectionUniqueId = connectionUniqueId;
            this._doProxyConnect = _eventManager.Settings.GetOption("ProxyServerForced") == "1" ? true : false;

            if (_eventManager.WorkspaceManager.GetPeer(out _peer, remoteUserUniqueId))
                ActualServerConnect(new Callback());
            else
            { }
        }

        /// <summary>
        /// Receives the socket produced by a STUNT attempt, or null when it failed.
        /// </summary>
        public void StuntComplete(Socket newSocket, ulong peerId, Connection me = null)
        {
            // Re-queues this same call on the event manager's thread; the argument array must
            // match the parameter order because the method is invoked again by reflection.
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                CompletionPacket completionPacket = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodInfo.GetCurrentMethod(), this, new object[] { newSocket, peerId, me });
                _eventManager.CallInThread(completionPacket);
                return;
            }
            Logger.DebugOutput("Stunt connection completed for connection  " + _index);
            _eventManager.TimerCallback.CancelCallback(ref _connectTimeoutToken);

            // The socket is adopted before the Complete check, so a connection already marked
            // complete still ends up holding it.
            _socket = newSocket;

            if (Complete)
                return;

            // A null socket is reported through the connect-timeout handler, the same path as a
            // connect that never finished.
            if (newSocket == null)
            {
                Logger.DebugOutput("Stunt connection failed, SOCKET is 0 for connection " + _index);
                if (_callback.OnConnectTimeout != null)
                {
                    _callback.OnConnectTimeout(this);
                }
                return;
            }

            this.State = ConnectionState.Connected;
            _serverConnectionType = ServerConnectionType.ServerConnectionDirect;
            SetIsDirectConnectionToLANPeer();

            if (_callback.OnConnect != null)
            {
                _callback.OnConnect(this);
            }

            // Only the requesting side records the peer as reachable by STUNT, saves it and starts
            // reading here; a peer id of 0 skips the peer update.
            if (this.ConnectionType == ConnectionType.StuntRequestConnection)
            {
                Peer peer;
                if (peerId != 0 && _eventManager.WorkspaceManager.GetPeer(out peer, peerId))
                {
                    Logger.DebugOutput("STUNT Connection successful. Set Connection type of peer" + peer.UsernameAndDevice() + " to DC_STUNT_CONNECT");
                    peer.SetConnectionType(Peer.PeerConnectionType.DC_STUNT_CONNECT);
                    peer.Save(false);
                }

                Receive();
            }
        }

        /// <summary>
        /// Replaces any pending connect timer; zero or a negative value only cancels it. The other
        /// three Set*Timeout methods follow the same rule.
        /// </summary>
        public void SetConnectTimeout(int milliseconds)
        {
            _eventManager.TimerCallback.CancelCallback(ref _connectTimeoutToken);
            if (milliseconds > 0)
            {
                _connectTimeoutToken = this._eventManager.TimerCallback.AddCallback(milliseconds, new TimerCallback.TimerEventHandler(OnConnectTimeout), null);
            }
        }

        public void SetReadTimeout(int milliseconds)
        {
            _eventManager.TimerCallback.CancelCallback(ref _readTimeoutToken);
            if (milliseconds > 0)
            {
                _readTimeoutToken = this._eventManager.TimerCallback.AddCallback(milliseconds, new TimerCallback.TimerEventHandler(OnReadTimeout), null);
            }
        }

        public void SetWriteTimeout(int milliseconds)
        {
            _eventManager.TimerCallback.CancelCallback(ref _writeTimeoutToken);
            if (milliseconds > 0)
            {
                _writeTimeoutToken = this._eventManager.TimerCallback.AddCallback(milliseconds, new TimerCallback.TimerEventHandler(OnWriteTimeout), null);
            }
        }

        public void SetKeepAliveTimeout(int milliseconds)
        {
            _eventManager.TimerCallback.CancelCallback(ref _keepAliveTimeoutToken);
            if (milliseconds > 0)
            {
                _keepAliveTimeoutToken = this._eventManager.TimerCallback.AddCallback(milliseconds, new TimerCallback.TimerEventHandler(OnProxyKeepAlive), null);
            }
        }

        /// <summary>
        /// Registers the connection with the event manager and signals WaitObject so the waiting
        /// side can continue with the new callback in place.
        /// </summary>
        public void SetStuntCallback(Callback callback)
        {
            _callback = callback;

            _eventManager.PushBack(this);
            WaitObject.Set();   // let it finish processing first
        }

        /// <summary>
        /// Replaces the whole callback; UpdateCallback merges instead.
        /// </summary>
        public void SetCallback(Callback callback)
        {
            _callback = callback;
        }

        public Peer GetConnectedPeer()
        {
            return _peer;
        }

        public ProxyState GetProxyState()
        {
            return _proxyState;
        }

        /// <summary>
        /// Closes the socket and queues a zero-byte read completion so FinishDisconnect, and with
        /// it the disconnect handlers, runs on the event manager's thread.
        /// </summary>
        public void Disconnect(SocketShutdown how = SocketShutdown.Send)
        {
            // Called from another thread, the request is queued as a Disconnect packet carrying
            // the shutdown mode as an int, and this call returns at once.
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.Disconnect, this, (int)how);
                _eventManager.AsyncCallInThread(packet);
                return;
            }

            // The keep-alive timer is not cancelled here; OnDisconnect cancels it later.
            _eventManager.TimerCallback.CancelCallback(ref _readTimeoutToken);
            _eventManager.TimerCallback.CancelCallback(ref _writeTimeoutToken);
            _eventManager.TimerCallback.CancelCallback(ref _connectTimeoutToken);

            if (_socket != null)
            {
                try
                {
                    // Shutdown may throw on a socket that is already closed; the error is ignored
                    // and the finally block still disposes the socket.
                    _socket.Shutdown(how);
                }
                catch
                {

                }
                finally
                {
                    _socket.Dispose();
                    _socket = null;
                }

                // Disconnecting plus _shutdownInitiated tell RealReceive and Connect that a
                // disconnect is in progress.
                this.State = ConnectionState.Disconnecting;
                _serverConnectionType = ServerConnectionType.ServerConnectionNone;
                _shutdownInitiated = true;
                // A zero-byte Read completion takes the end-of-stream path in OnReadComplete,
                // which calls FinishDisconnect.
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.Read, this, 0);
                _eventManager.AsyncCallInThread(packet);
            }
            else
            {
                Logger.Add("No socket in Connection.Disconnect - will not receive disconnected event", true, false);
            }
        }

        /// <summary>
        /// Takes over an accepted socket as a connected direct connection.
        /// </summary>
        public bool Accept(Socket socket, Callback callback)
        {
            // A null socket is logged, but the connection is still marked Connected with the
            // callback set, and true is returned.
            _socket = socket;
            if (_socket == null)
                Logger.Add("Accepted invalid socket", true, false);

            this.State = ConnectionState.Connected;
            _serverConnectionType = ServerConnectionType.ServerConnectionDirect;
            SetIsDirectConnectionToLANPeer();
            _callback = callback;

            return true;
        }

        /// <summary>
        /// State machine step run when nothing more specific handles an event. It drives the server
        /// proxy handshake for both proxy types and announces server connections. It always returns
        /// true.
        /// </summary>
        public virtual bool OnFire()
        {
            // Leaving the proxy-wait state posts a read first, then marks the connection
            // Connected.
            if (this.State == ConnectionState.AwaitProxyResponse)
            {
                Receive();
                this.State = ConnectionState.Connected;
            }

            if (this.ConnectionType == ConnectionType.ProxyRequestConnection)
            {
                // First call after the TCP connect sends the ProxySync request and allows 120
                // seconds for the server's answer.
                if(_proxyState == ProxyState.SendXmlToServer)
                {
                    SendProxyRequestToServer();
                    _proxyState = ProxyState.WaitForResponse;
                    SetReadTimeout(120000);
                }
                else if(_proxyState == ProxyState.WaitForResponse)
                {
                    // Later calls check the decrypted bytes for the answer; ReceiveProxyResponse
                    // is false until a complete closing XML tag is buffered.
                    if(ReceiveProxyResponse())
                    {
                        _callback = _tempProxyCallback;
                        _proxyState = ProxyState.Connected;
                        _tempProxyCallback = new Callback();
                        // Clears both keys so the peer traffic that follows starts with a fresh
                        // key exchange.
                        ResetEncryption();
                        if(_callback.OnConnect != null)
                        {
                            _eventManager.TimerCallback.CancelCallback(ref _connectTimeoutToken);
                            _callback.OnConnect(this);
                        }
                    }
                    else if(this.State == ConnectionState.Connected)
                    {
                        // A refused request closes the link, but only while still Connected.
                        Disconnect(SocketShutdown.Send);
                    }
                }
            }
            else if(this.ConnectionType==ConnectionType.ProxyResponseConnection)
            {
                if(_proxyState == ProxyState.SendXmlToServer)
                {
                    // The responding side confirms with ProxySyncResponse; that send also sets
                    // _decryptFirstMessageOnly, so only the server's reply is decrypted with the
                    // server key.
                    SendProxyResponseToServer();
                    _proxyState = ProxyState.WaitForResponse;
                   SetReadTimeout(120000);
                }
                else if(_proxyState == ProxyState.WaitForResponse)
                {
                    if(ReceiveProxyResponse())
                    {
                        // The responding side keeps its keys; AddData has already cleared
                        // _haveSymmetricKey, so the peer's next bytes are read as a key block.
                        _callback = _tempProxyCallback;
                        _proxyState = ProxyState.Connected;
                        // trigger OnRead
                        if(_decrypt.Size() > 0 && _callback.OnRead != null)
                        {
                            _callback.OnRead(this);
                        }
                    }
                    else
                    {
                        // Here a failed check always disconnects, whatever the state.
                        Disconnect(SocketShutdown.Send);
                    }
                }
            }
            else if (this.ConnectionType == ConnectionType.DirectServerConnection)
            {
                // For a plain server connection the connect timer is cancelled and the current
                // OnConnect, if any, is raised.
                _eventManager.TimerCallback.CancelCallback(ref _connectTimeoutToken);
                if (_callback.OnConnect != null)
                {
                    _callback.OnConnect(this);
                }
            }
            else if ((this.State == ConnectionState.Connecting) || (this.State == ConnectionState.Connected))
            {
                Logger.DebugOutput("Connection.OnFire called, state = " + StateAsString() + " " + ClassName());
            }

            return true;
        }

        /// <summary>
        /// No extra work is done on this event; it returns true.
        /// </summary>
        public override bool HandleEvent()
        {
            return true;
        }

        /// <summary>
        /// Posts the first read when the event manager starts main-thread work for this connection.
        /// </summary>
        public override void StartMainThreadWork()
        {
            Receive();
        }

        public bool IsConnected()
        {
            return State == ConnectionState.Connected;
        }

        /// <summary>
        /// Closes only connected server or proxy links; direct peer and STUNT links are left open.
        /// </summary>
        public void DisconnectIfServer()
        {
            if (this.State != ConnectionState.Connected)
                return;

            switch (this.ConnectionType)
            {
                case ConnectionType.DirectServerConnection:
                case ConnectionType.ProxyRequestConnection:
                case ConnectionType.ProxyResponseConnection:
                    Disconnect(SocketShutdown.Send);
                    break;
            }
        }

        /// <summary>
        /// Copies up to size decrypted bytes without consuming them; a request larger than what is
        /// held is clamped, e.g. asking for 100 with 40 held copies 40.
        /// </summary>
        public int PeekData(ref byte[] data, int size)
        {
            if (size > _decrypt.Size())
            {
                size = _decrypt.Size();
            }

            Buffer.BlockCopy(_decrypt.GetBuffer(size), 0, data, 0, size);
            return size;
        }

        /// <summary>
        /// All-or-nothing: asking for more than is held, or for 0 bytes, returns 0 and consumes
        /// nothing; otherwise exactly size bytes are removed and copied.
        /// </summary>
        public int GetData(ref byte[] data, int size, bool authenticatedMessageOnly = true)
        {
            if ((size > _decrypt.Size()) || (size == 0))
            {
                return 0;
            }
            return _decrypt.Pop(ref data, size);
        }

        public bool DecryptedStreamFinished()
        {
            return _decrypt.IsFinished();
        }

        /// <summary>
        /// Discards decrypted bytes: -1 or a count at least the held amount empties the buffer, 0
        /// discards nothing, and any other count removes that many.
        /// </summary>
        public void ClearData(int bytesToClear = -1)
        {
            if (_decrypt.Size() > 0)
            {
                Logger.DebugOutput("Connection.ClearData - Cleared bytes: " + _decrypt.Size());
            }

            if (bytesToClear == 0)
            {
                return;
            }

            byte[] buf = null;
            if ((bytesToClear == -1) || (bytesToClear >= _decrypt.Size()))
            {
                _decrypt.Pop(ref buf, _decrypt.Size());
            }
            else if (bytesToClear <= _decrypt.Size())
            {
                _decrypt.Pop(ref buf, bytesToClear);
            }
        }

        /// <summary>
        /// Peek into bytes, do not remove them.
        /// </summary>
        public byte[] DataBuffer(int size)
        {
            return _decrypt.GetBuffer(size); ;
        }

        /// <summary>
        /// Returns the number of bytes held so far
        /// </summary>
        public int GetDataSize()
        {
            return _decrypt.Size();
        }

        /// <summary>
        /// Encrypts data (unless encrypt is false) into _ioBuffer and starts an asynchronous write;
        /// completion arrives in OnWriteComplete, which raises OnWrite. Returns false both when
        /// there is nothing to send and when the payload is split into fragments.
        /// </summary>
        public bool OverlapSend(byte[] data, string publicKey = null, bool finish = false, bool encryptSignature = false, string privateKey = null, int timeout = 0, bool encrypt = true)
        {
            // Cancel any write timeouts
            _eventManager.TimerCallback.CancelCallback(ref _writeTimeoutToken);

            long size = 0;

            if (encrypt)
            {
                // Unlike Send, a non-empty public key starts a new key exchange on every call,
                // whether or not a key is already shared.
                if (!String.IsNullOrEmpty(publicKey))
                {
                    _encrypt.Reset();
                    // Peers and STUNT links get the 5 marker, key and 64-bit id. Other links send
                    // only the low 32 bits of the user id and no 64-bit id.
                    if ((_peer != null) || (ConnectionType == ConnectionType.StuntRequestConnection) || (ConnectionType == ConnectionType.StuntRespondConnection))
                    {
                        UInt32 userId = 5;
                        _encrypt.PushRSA(BitConverter.GetBytes(userId), 4);
                    }
                    else
                    {
                        if (GetSettings().UserUniqueId > UInt32.MaxValue)
                        {
                            Logger.DebugOutput("Cannot connect to target peer, it doesn't support our ID");
                        }

                        if (_peer != null)
                        {
                            Logger.DebugOutput(ClassName() + " OverlapSend: Target peer is using old 32-bit IDs!");
                        }

                        // Larger ids are truncated to their low 32 bits, e.g. 0x1_0000_0002 is
                        // sent as 2.
                        UInt32 userId = (UInt32)(GetSettings().UserUniqueId & UInt32.MaxValue);
                        _encrypt.PushRSA(BitConverter.GetBytes(userId), 4);
                    }
                    _encrypt.PushRSA(_encrypt.SymmetricKey(), 32);
                    if ((_peer != null) || (ConnectionType == ConnectionType.StuntRequestConnection) || (ConnectionType == ConnectionType.StuntRespondConnection))
                    {
                        _encrypt.PushRSA(BitConverter.GetBytes(GetSettings().UserUniqueId), 8);
                    }
                    _encrypt.FinishRSA(publicKey);
                    // The decryptor takes the same symmetric key so replies can be read.
                    _decrypt.Reset(_encrypt.SymmetricKey(), publicKey);
                    _haveSymmetricKey = true;
                }

                _encrypt.PushAES(data, data.Length);
                if (finish)
                {
                    if (!String.IsNullOrEmpty(privateKey))
                    {
                        _encrypt.FinishAES(privateKey, encryptSignature);
                    }
                    else
                    {
                        _encrypt.FinishAES(this.GetSettings().PrivateKey, encryptSignature);
                    }
                }

                size = _encrypt.Size();
                // The encryptor produced no output, so there is nothing to write and the method
                // returns false.
                if (size == 0)
                {
                    Logger.DebugOutput("Send data length is 0!");
                    return false;
                }

                _ioBuffer = new byte[size];
                _encrypt.Pop(ref _ioBuffer, (int)size);
            }
            else
            {
                // The unencrypted path copies the bytes as they are and forces finish off, so the
                // encryptor is not reset after this write.
                size = data.Length;
                _ioBuffer = new byte[size];
                Buffer.BlockCopy(data, 0, _ioBuffer, 0, (int)size);
                finish = false;
            }

            // Every new send starts at offset 0; this replaces any fragment state left over from
            // an earlier message.
            _completeSendSize = size;
            _fragmentSent = 0;
            // Do not limit data transfer use when connected with a trusted LAN peer
            if(!IsDirectConnectionToLANPeer() && ConnectionManager.Instance.BandwidthManager.IsEnabled() && (size > ConnectionManager.Instance.BandwidthManager.GetMaxUpload()))
            {
                // A payload larger than one upload allowance is split: e.g. 10000 bytes with a
                // 4096 allowance go as 4096, 4096 and 1808, each started from OnWriteComplete.
                _isFragmentedSend = true;
                _fragmentFinish = finish;
                _fragmentTimeout = timeout;
                SendNextFragment(finish, timeout);

                // The first fragment has been requested, yet false is returned.
                return false;
            }
            else
            {
                _isFragmentedSend = false;
                if (IsDirectConnectionToLANPeer())
                {
                    return RealOverlapSend(finish);
                }

                // The bandwidth manager is given RealOverlapSend to call when the upload is
                // granted.
                return ConnectionManager.Instance.BandwidthManager.RequestUpload(size, this, finish, RealOverlapSend);
            }
        }

        /// <summary>
        /// Starts the asynchronous write of the next slice of _ioBuffer.
        /// </summary>
        bool RealOverlapSend(bool finish)
        {
            if (finish)
            {
                // Finish only marks the reset as pending; OnWriteComplete applies it once a write
                // completes outside fragment mode.
                _prepareNewMessageAfterSent = true;
            }
            // The write starts at the offset already sent and covers the rest of _ioBuffer, or at
            // most one upload allowance while a fragmented send is under way.
            long length = _completeSendSize - _fragmentSent;
            // For example, with 10000 bytes total, 4096 already sent and a 4096 allowance, this
            // write covers offsets 4096 to 8191.
            if (_isFragmentedSend && length > ConnectionManager.Instance.BandwidthManager.GetMaxUpload())
                length = ConnectionManager.Instance.BandwidthManager.GetMaxUpload();
            _socket.BeginSend(_ioBuffer, (int)_fragmentSent, (int)length, SocketFlags.None, new AsyncCallback(WriteCallback), _socket);

            // The bytes are charged to the upload allowance when the write is started, not when it
            // completes.
            if(!IsDirectConnectionToLANPeer())
            {
                ConnectionManager.Instance.BandwidthManager.UploadUsed(length);
            }

            return true;
        }

        /// <summary>
        /// Runs on a socket thread; a positive byte count is queued as a Write completion for
        /// OnWriteComplete, while zero bytes or an exception queues nothing.
        /// </summary>
        void WriteCallback(IAsyncResult ar)
        {
            try
            {
                Socket socket = (Socket)ar.AsyncState;
                int bytesRead = socket.EndSend(ar);

                if (bytesRead > 0)
                {
                    CompletionPacket complete = new CompletionPacket(CompletionPacketType.Write, this, bytesRead);
                    _eventManager.AsyncCallInThread(complete);
                }
            }
            catch (Exception e)
            {
                Logger.Add("Connection.WriteCallback(): " + e.Message, true, false);
            }
        }

        public ConnectionState GetConnectionState()
        {
            return this.State;
        }

        public override bool IsComplete()
        {
            return Complete;
        }

        /// <summary>
        /// Returns the local IPv4 address this machine would use to reach the outside; the address
        /// argument is not read.
        /// </summary>
        public static string GetLocalIPAddress(int address = 1)
        {
            try
            {
                // Connecting a UDP socket sends no packet; the OS only picks a route, so
                // LocalEndPoint then shows the local address for it. Any failure, such as no
                // network, yields an empty string.
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                {
                    socket.Connect("10.0.2.4", 65530);
                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                    return endPoint.Address.ToString();
                }
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }


        public string GetIpAddress()
        {
            if (_socket == null)
            {
                return String.Empty;
            }

            // Returns the remote address without the port, or an empty string when there is no
            // socket.
            return ((IPEndPoint)_socket.RemoteEndPoint).Address.ToString();
        }

        /// <summary>
        /// Builds a log label from the index (left out when 0), the callback's name, a marker while
        /// the first-message-only mode is on, and the type; e.g. "Connection 3 Sync
        /// DirectConnection".
        /// </summary>
        public override string ClassName()
        {
            string className = "Connection ";
            if (_index != 0)
            {
                className += _index + " ";
            }

            className += _callback.ClassName;

            if (_decryptFirstMessageOnly)
            {
                className += " DecryptFirstMessageOnly";
            }
            className += " ";
            switch (this.ConnectionType)
            {
                case ConnectionType.DirectConnection:
                    className += "DirectConnection";
                    break;
                case ConnectionType.ProxyRequestConnection:
                    className += "ProxyRequestConnection";
                    break;
                case ConnectionType.ProxyResponseConnection:
                    className += "ProxyResponseConnection";
                    break;
                case ConnectionType.StuntSendConnection:
                    className += "StuntSendConnection";
                    break;
                case ConnectionType.StuntReceiveConnection:
                    className += "StuntReceiveConnection";
                    break;
                case ConnectionType.StuntRequestConnection:
                    className += "StuntRequestConnection";
                    break;
                case ConnectionType.StuntRespondConnection:
                    className += "StuntRespondConnection";
                    break;
                case ConnectionType.DirectServerConnection:
                    className += "DirectServerConnection";
                    break;
            }
            return className;
        }

        public string StateAsString()
        {
            switch (this.State)
            {
                case ConnectionState.Closed:
                    return "StateClosed";
                case ConnectionState.Connecting:
                    return "StateConnecting";
                case ConnectionState.Connected:
                    return "StateConnected";
                case ConnectionState.Disconnecting:
                    return "StateDisconnecting";
                case ConnectionState.ConnectingOverStunt:
                    return "StateConnectingOverStunt";
                case ConnectionState.AwaitProxyResponse:
                    return "StateAwaitProxyResponse";
                default:
                    return "UNKNOWN";
            }
        }

        /// <summary>
        /// Number shown in log lines; 0 means unnumbered and is left out of ClassName.
        /// </summary>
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

        /// <summary>
        /// Returns 0 when no peer is attached.
        /// </summary>
        public ulong PeerUniqueId()
        {
            if (_peer == null)
            {
                return 0;
            }
            return _peer.UniqueId;
        }

        public ConnectionType GetConnectionType()
        {
            return this.ConnectionType;
        }

        /// <summary>
        /// Parses one server XML answer from the front of the decrypted stream and returns its
        /// RESPONSE element, or null. It searches only the authenticated part of the buffer.
        /// </summary>
        public XmlElement ExtractXmlResponse(XmlDocument doc)
        {
            string bufStr = Encoding.UTF8.GetString(_decrypt.GetBuffer(_decrypt.AuthenticatedMessageSize()));
            string strEnd = "</XML>";
            int end = bufStr.IndexOf(strEnd);

            if (end != -1)
            {
                int size = end + strEnd.Length;
                string xmlOutputStr = bufStr.Substring(0, size);
                byte[] buf = null;
                // The bytes up to and including the closing tag are consumed before parsing, so
                // they are gone even when the XML turns out invalid or LoadXml throws.
                _decrypt.Pop(ref buf, size);

                doc.LoadXml(xmlOutputStr);
                XmlElement xml = Utilities.GetXmlFirstChild(doc.DocumentElement, "XML");
                // A missing XML or RESPONSE element is logged and yields null; no closing tag
                // yields null without consuming anything.
                if (xml == null)
                {
                    Logger.Add("Invalid XML returned from server.", true, false);
                    return null;
                }

                XmlElement response = Utilities.GetXmlFirstChild(xml, "RESPONSE");
                if (response == null)
                {
                    Logger.Add("Invalid XML returned from server.", true, false);
                    return null;
                }

                return response;
            }

            return null;
        }

        public void SetComplete(bool complete)
        {
            Complete = complete;
        }

        public void SetDecryptErrorCallback(ConnectionEventHandler handler)
        {
            _callback.OnDecryptError = handler;
        }

        /// <summary>
        /// Merges handlers: only non-null ones and a non-empty name overwrite the current callback,
        /// so this method never clears a handler.
        /// </summary>
        public void UpdateCallback(Callback callback)
        {
            if (callback.OnConnect != null)
            {
                _callback.OnConnect = callback.OnConnect;
            }
            if (callback.OnRead != null)
            {
                _callback.OnRead = callback.OnRead;
            }
            if (callback.OnReadFilter != null)
            {
                _callback.OnReadFilter = callback.OnReadFilter;
            }
            if (callback.OnWrite != null)
            {
                _callback.OnWrite = callback.OnWrite;
            }
            if (callback.OnDisconnect != null)
            {
                _callback.OnDisconnect = callback.OnDisconnect;
            }
            if (callback.OnConnectTimeout != null)
            {
                _callback.OnConnectTimeout = callback.OnConnectTimeout;
            }
            if (callback.OnReadTimeout != null)
            {
                _callback.OnReadTimeout = callback.OnReadTimeout;
            }
            if (callback.OnWriteTimeout != null)
            {
                _callback.OnWriteTimeout = callback.OnWriteTimeout;
            }
            if (callback.OnDecryptError != null)
            {
                _callback.OnDecryptError = callback.OnDecryptError;
            }

            if (!String.IsNullOrEmpty(callback.ClassName))
            {
                _callback.ClassName = callback.ClassName;
            }
        }

        /// <summary>
        /// True only for the two proxy types once the server handshake has reached Connected.
        /// </summary>
        public bool IsProxyConnection()
        {
            if (((this.ConnectionType == ConnectionType.ProxyRequestConnection) || (this.ConnectionType == ConnectionType.ProxyResponseConnection)) &&
                (_proxyState == ProxyState.Connected))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only for a connected plain direct link.
        /// </summary>
        public bool IsDirectConnection()
        {
            if (this.ConnectionType == ConnectionType.DirectConnection && this.State == ConnectionState.Connected)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only for connected STUNT request or respond links.
        /// </summary>
        public bool IsStuntConnection()
        {
            if (((this.ConnectionType == ConnectionType.StuntRequestConnection) || (this.ConnectionType == ConnectionType.StuntRespondConnection)) &&
                (this.State == ConnectionState.Connected))
            {
                return true;
            }
            return false;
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
        /// Packs three 32-bit values (the 2-minute and 15-second times in milliseconds) back to
        /// back into a 12-byte block and applies it with KeepAliveValues; _socket must already
        /// exist.
        /// </summary>
        public void SetKeepAlive()
        {
            uint KeepAliveTime = 2 * 60 * 1000;     // miliseconds (2 minutes)
            uint KeepAliveInterval = 15000;          // miliseconds (15 seconds)
            uint On = 0;            // OFF (we handle keeping alive)
            byte[] In = new byte[Marshal.SizeOf(On) * 3];
            BitConverter.GetBytes(KeepAliveTime).CopyTo(In, 0);
            BitConverter.GetBytes(KeepAliveTime).CopyTo(In, Marshal.SizeOf(On));
            BitConverter.GetBytes(KeepAliveInterval).CopyTo(In, Marshal.SizeOf(On) * 2);
            _socket.IOControl(IOControlCode.KeepAliveValues, In, null);
        }

        /// <summary>
        /// Runs after the TCP connect finishes: either starts an HTTP CONNECT through the proxy or
        /// announces the connection, and in both cases a read is posted.
        /// </summary>
        void HandleCompletion()
        {
            // Covers a connect that completes while already waiting on a proxy: a read is posted
            // and the state becomes Connected.
            if (this.State == ConnectionState.AwaitProxyResponse)
            {
                Receive();
                this.State = ConnectionState.Connected;
            }
            if (this.State == ConnectionState.Connecting)
            {
                // Connected is set before the proxy check, and the HTTP path then moves it to
                // AwaitProxyResponse.
                this.State = ConnectionState.Connected;

                // The CONNECT request is used only when a proxy is enabled, this attempt wants the
                // proxy, the type is HTTP, and an address is set; SOCKS was handled back in
                // Connect.
                if ((_eventManager.Settings.ProxyServerEnabled) && (_doProxyConnect) && 
                    (_eventManager.Settings.GetOption("ProxyServerType") == "HTTP") && (! String.IsNullOrEmpty(_eventManager.Settings.GetOption( "ProxyServerAddress"))))
                {
                    string strAddress = String.Empty;
                    UInt16 port = 0;
                    if (!_eventManager.GetServerAddressAndPort(ref strAddress, ref port))
                    {
                        Logger.DebugOutput("Error: Do not know server address and port.");
                    }
                    Logger.DebugOutput("Connection to HTTP proxy server at " + strAddress + ":" + port.ToString());
                    // Asks the proxy to open a tunnel to the real server host and port; the reply
                    // is parsed in OnReadComplete.
                    string conmand = "CONNECT " + strAddress + ":" + port.ToString() + " HTTP/1.1\r\nUser-agent: Mozilla/4.0\r\n\r\n";
                    Send(conmand);
                    // OnReadComplete sees this state and reads the proxy's status line instead of
                    // decrypting.
                    this.State = ConnectionState.AwaitProxyResponse;
                    Receive();
                    return;
                }
                else
                {
                    // Passing 0 only cancels the connect timer.
                    SetConnectTimeout(0);
                    _serverConnectionType = ServerConnectionType.ServerConnectionDirect;
                    SetIsDirectConnectionToLANPeer();
                    if (_callback.OnConnect != null)
                    {
                        // cancel the connect timeout token if we connected in 10 seconds or less
                        _eventManager.TimerCallback.CancelCallback(ref _connectTimeoutToken);
                        _callback.OnConnect(this);
                    }
                    else
                    {
                        // With no OnConnect handler, OnFire takes over, which for a proxy request
                        // sends the ProxySync XML.
                        OnFire();
                    }
                }
            }
            else if (this.State == ConnectionState.Disconnecting)
            {
                // A connect finishing during a disconnect completes the disconnect instead.
                FinishDisconnect();
            }

            // Every path that reaches here keeps one read posted; the HTTP branch posted its own
            // and returned early.
            Receive();
        }

        /// <summary>
        /// Feeds received bytes into the decryptor, or first collects and opens the 128-byte RSA
        /// block that carries the peer's id and the symmetric key. Called again on its own leftover
        /// bytes after a key change.
        /// </summary>
        void AddData(byte[] data, int size)
        {
            if (size == 0)
            {
                return;
            }

            int readBytesNeeded = 0;

            if (_haveSymmetricKey)
            {
                // In first-message-only mode the return value is taken as how many of these bytes
                // belonged to the server's reply; e.g. size 300 with 180 returned leaves 120 bytes
                // for the peer's key block.
                readBytesNeeded = _decrypt.Push(data, size, _decryptFirstMessageOnly);
                if (_decryptFirstMessageOnly)
                {
                    _decryptFirstMessageOnly = false;
                    _haveSymmetricKey = false;
                    OnFire();
                    // The flag and the key are cleared and OnFire reads the reply before the rest
                    // is fed back in, so those bytes take the RSA path.
                    if (readBytesNeeded <= size)
                    {
                        int bytesLeft = size - readBytesNeeded;
                        if (bytesLeft > 0)
                        {
                            AddData(Utilities.SubArray(data, readBytesNeeded, bytesLeft), bytesLeft);
                        }
                    }
                }
            }
            else
            {
                // Fewer than 128 bytes in total are parked in _lastBuffer; OnReadComplete puts
                // them in front of the next read and calls here again with the combined bytes.
                if ((_lastBufferSize + size) < 128)
                {
                    Buffer.BlockCopy(data, 0, _lastBuffer, _lastBufferSize, size);
                    _lastBufferSize += size;
                }
                else
                {
                    // The first 128 bytes are opened with this side's private key from settings.
                    byte[] decryptedData = _decrypt.RsaDecrypt(Utilities.SubArray(data, 0, 128), GetSettings().PrivateKey);
                    RSABLOCK rsablock = new RSABLOCK(decryptedData);

                    ulong remoteUserId;
                    // The sender writes 5 in the 4-byte slot when it also appends the 64-bit id,
                    // so that value selects RealUniqueId; any other value is itself the id.
                    if (rsablock.UserUniqueId == 5)
                    {
                        // the other guy supports 64-bit userids, because thats what we got
                        remoteUserId = rsablock.RealUniqueId;
                    }
                    else
                    {
                        // the other guy for sure doesn't support 64-bit IDs
                        Logger.DebugOutput("Peer does not support 64-bit IDs");
                        remoteUserId = rsablock.UserUniqueId;
                    }

                    // An unknown sender marks the connection complete and drops all of these
                    // bytes.
                    if (!_eventManager.WorkspaceManager.GetPeer(out _peer, remoteUserId))
                    {
                        // dont retry this connection (reconnects are automatically attempted if the other peer ID is known)
                        Logger.Add("Connection.AddData() - Unable to retrieve peer " + remoteUserId + ".  Not retrying.", true, false);
                        Complete = true;
                        return;
                    }

                    // Both directions take the received key, and the peer's public key is used to
                    // check what it sends.
                    _decrypt.Reset(rsablock.SymmetricKey, _peer.PublicKey);
                    _encrypt.Reset(rsablock.SymmetricKey);
                    _haveSymmetricKey = true;
                    // Bytes after the block are fed back in and now go to the decryptor; e.g. 150
                    // bytes leave 22.
                    if (size > 128)
                    {
                        byte[] rest = Utilities.SubArray(data, 128, size - 128);
                        AddData(rest, rest.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Keys only the encryptor; the decryptor is left as it is.
        /// </summary>
        void InitEncrypt(byte[] symmetricKey)
        {
            _encrypt.Reset(symmetricKey);
            _haveSymmetricKey = true;
        }

        /// <summary>
        /// Runs after a message has been fully written: the write timer is cancelled and OnWrite
        /// raised.
        /// </summary>
        bool OnReadyToSend()
        {
            _eventManager.TimerCallback.CancelCallback(ref _writeTimeoutToken);
            if (_callback.OnWrite != null)
            {
                _callback.OnWrite(this);
            }

            return true;
        }

        /// <summary>
        /// Cancels the keep-alive and raises the disconnect handler: the active callback first and,
        /// only if it has none, the parked proxy callback.
        /// </summary>
        public virtual void OnDisconnect()
        {
            Logger.DebugOutput(ClassName() + " " + System.Reflection.MethodInfo.GetCurrentMethod().Name);
            _eventManager.TimerCallback.CancelCallback(ref _keepAliveTimeoutToken);

            // Do this, because OnDisconnect can alter the connection callback.  Otherwise, it will end up disconnecting the connection that is has just replaced the callback with
            if ((_callback != null) && (_callback.OnDisconnect != null))
            {
                _callback.OnDisconnect(this);
                return;
            }
            else if (_tempProxyCallback != null && _tempProxyCallback.OnDisconnect != null)
            {
                _tempProxyCallback.OnDisconnect(this);
            }
        }

        /// <summary>
        /// Closing runs once; a second call on a Closed connection is only logged.
        /// </summary>
        void FinishDisconnect()
        {
            if (this.State != ConnectionState.Closed)
            {
                this.State = ConnectionState.Closed;
                _eventManager.TimerCallback.CancelCallback(ref _readTimeoutToken);
                _eventManager.TimerCallback.CancelCallback(ref _writeTimeoutToken);
                _eventManager.TimerCallback.CancelCallback(ref _connectTimeoutToken);
                _shutdownInitiated = false;
                // Handlers run before the keys are cleared, so they still see the old encryption
                // state and the Closed state.
                OnDisconnect();

                ResetEncryption();
            }
            else
            {
                Logger.DebugOutput("FinishDisconnect called for closed connection " + ClassName());
            }
        }

        /// <summary>
        /// Raises the read-timeout handler, falling back to the parked proxy callback when the
        /// active one has none.
        /// </summary>
        void OnReadTimeout()
        {
            _eventManager.TimerCallback.CancelCallback(ref _readTimeoutToken);
            if ((_callback != null) && (_callback.OnReadTimeout != null))
            {
                _callback.OnReadTimeout(this);
            }
            else if (_tempProxyCallback != null && _tempProxyCallback.OnReadTimeout != null)
            {
                _tempProxyCallback.OnReadTimeout(this);
            }
        }

        /// <summary>
        /// Raises only the active callback's write-timeout handler, with no fallback to the parked
        /// one.
        /// </summary>
        void OnWriteTimeout()
        {
            if ((_callback != null) && (_callback.OnWriteTimeout != null))
            {
                _callback.OnWriteTimeout(this);
            }
        }

        /// <summary>
        /// Same fallback order as the read timeout; for server connects the temporary callback
        /// turns this into ServerConnectionFail.
        /// </summary>
        void OnConnectTimeout()
        {
            _eventManager.TimerCallback.CancelCallback(ref _connectTimeoutToken);
            if ((_callback != null) && (_callback.OnConnectTimeout != null))
            {
                _callback.OnConnectTimeout(this);
            }
            else if (_tempProxyCallback != null && _tempProxyCallback.OnConnectTimeout != null)
            {
                _tempProxyCallback.OnConnectTimeout(this);
            }
        }

        /// <summary>
        /// Initial server connect command.
        /// Connects to the server directly or through the configured proxy.
        /// </summary>
        bool ActualServerConnect(Callback tempCallback)
        {
            // Installs the temporary callback, which receives the connect result.
            _callback = tempCallback;
            // A retry keeps a timer that is still armed, so both attempts share one 10-second
            // timer.
            if (_connectTimeoutToken == null)
            {
                SetConnectTimeout(10000);
            }

            bool useProxy = false;
            // The proxy is used only when enabled in settings and this attempt asked for it;
            // ServerConnectionFail flips _doProxyConnect for the second attempt.
            if (_eventManager.Settings.ProxyServerEnabled)
            {
                if (_doProxyConnect)
                {
                    useProxy = true;
                }
                else
                {
                    useProxy = false;
                }
            }

            // A proxy without an address falls back to direct, and _doProxyConnect is cleared so
            // HandleCompletion skips the CONNECT request.
            if ((useProxy) && (String.IsNullOrEmpty(_eventManager.Settings.GetOption("ProxyServerAddress"))))
            {
                Logger.DebugOutput("ProxyServerEnabled was true, but no proxy server was set. Will use a direct connection instead.");
                useProxy = false;
                _doProxyConnect = false;
            }

            // AwaitProxyResponse is what makes Connect start the SOCKS handshake for a SOCKS
            // proxy.
            if (useProxy)
            {
                this.State = ConnectionState.AwaitProxyResponse;
                return Connect(_eventManager.Settings.ProxyServerAddress, true);
            }
            return Connect(_eventManager.Settings.ServerAddress, true);
        }

        /// <summary>
        /// Restores the caller's callback, cancels the connect timer and raises OnConnect; without
        /// one, OnFire runs instead.
        /// </summary>
        void ServerConnectionSuccess(Connection connection, Callback callback)
        {
            _callback = callback;
            _eventManager.TimerCallback.CancelCallback(ref _connectTimeoutToken);

            if (_callback != null && _callback.OnConnect != null)
            {
                _callback.OnConnect(connection);
            }
            else
            {
                OnFire();
            }
        }

        /// <summary>
        /// With a proxy configured, the first failure retries over the other route. Example: direct
        /// fails, so _doProxyConnect turns true and ServerConnect runs again; a second failure
        /// reports OnConnectTimeout to the caller.
        /// </summary>
        void ServerConnectionFail(Connection connection, Callback callback)
        {
            if ((_triedProxyAndDirect) ||
                (!_eventManager.Settings.ProxyServerEnabled) ||
                (String.IsNullOrEmpty(_eventManager.Settings.GetOption("ProxyServerAddress"))))
            {
                // tried to connect using both proxy and direct, and failed. Give up.
                Logger.DebugOutput("Server connection attempt failed, there's nothing to fall back on");
                // An empty callback is installed so later events on this connection reach none of
                // the temporary handlers.
                _callback = new Callback();
                if (callback != null && callback.OnConnectTimeout != null)
                {
                    callback.OnConnectTimeout(connection);
                }
            }
            else
            {
                _triedProxyAndDirect = true;
                Logger.DebugOutput("Server connection attempt failed, falling back on the other type");
                // The flag is flipped and the timer cancelled so the retry can arm a fresh one.
                _doProxyConnect = !_doProxyConnect;
                _eventManager.TimerCallback.CancelCallback(ref _connectTimeoutToken);
                this.ServerConnect(callback);
            }
        }

        /// <summary>
        /// Handles one finished read on the event manager's thread. Zero bytes means the stream
        /// ended and closes the connection; otherwise the bytes are processed and the next read is
        /// posted.
        /// </summary>
        public void OnReadComplete(int bytes)
        {
            // Any received data clears the complete flag, including one set by AddData on an
            // earlier read.
            this.Complete = false;
            // Speed and download usage are counted even for the zero-byte read that ends the
            // stream.
            _eventManager.ReceiveSpeed.DataTransferred(bytes, true);
            // Do not limit data transfer use when connected with a trusted LAN peer
            if (!IsDirectConnectionToLANPeer())
            {
                ConnectionManager.Instance.BandwidthManager.DownloadUsed(bytes);
            }
            if (bytes > 0)
            {
                if (_shutdownInitiated)
                {
                    Logger.DebugOutput("Received data after shutdown initiated");
                }

                _eventManager.TimerCallback.CancelCallback(ref _readTimeoutToken);

                // Bytes parked by AddData go in front of the new data so the RSA block is read in
                // one piece.
                if (_lastBufferSize != 0)
                {
                    // When the combined length exceeds the buffer, a larger array is made and the
                    // new bytes are copied into it first.
                    if (_lastBufferSize + bytes > _buffer.Length)
                    {
                        byte[] combined = new byte[_lastBufferSize + bytes];
                        Buffer.BlockCopy(_buffer, 0, combined, 0, bytes);
                        _buffer = combined;
                    }
                    // New bytes move right by the parked count and the parked bytes fill the
                    // front; e.g. 50 parked and 100 read give 150 bytes.
                    Buffer.BlockCopy(_buffer, 0, _buffer, _lastBufferSize, bytes);
                    Buffer.BlockCopy(_lastBuffer, 0, _buffer, 0, _lastBufferSize);
                    bytes += _lastBufferSize;
                    _lastBufferSize = 0;
                }

                // The first reply after an HTTP CONNECT is the proxy's status, not encrypted data;
                // Connected is set before it is checked.
                if (this.State == ConnectionState.AwaitProxyResponse)
                {
                    this.State = ConnectionState.Connected;
                    if (_eventManager.Settings.ProxyServerEnabled)
                    {
                        string proxyBuf = Encoding.UTF8.GetString(_buffer, 0, bytes);
                        int idx = proxyBuf.IndexOf("\r\n\r\n");
                        if (idx != -1)
                        {
                            // Only the first 14 characters are checked for 200, which covers
                            // "HTTP/1.0 200" and "HTTP/1.1 200" status lines.
                            string resp = proxyBuf.Substring(0, Math.Min(14, proxyBuf.Length));
                            // I can have several HTTP/1.1 formats..
                            // flag as server connection success
                            if (resp.Contains("200"))
                            {
                                Logger.DebugOutput("HTTP Proxy responded 200");
                                // Drops the headers and their blank line and moves any tunnelled
                                // data to the front; e.g. 60 bytes with the blank line at 35 leave
                                // 21 bytes.
                                Buffer.BlockCopy(_buffer, idx + 4, _buffer, 0, bytes - idx - 4);
                                bytes = bytes - idx - 4;
                                _serverConnectionType = ServerConnectionType.ServerConnectionProxy;
                                // Server connections through a proxy get a 60-second keep-alive
                                // timer, which sends a keep-alive message after 55 seconds without
                                // a write.
                                if (this.ConnectionType == ConnectionType.DirectServerConnection)
                                {
                                    // we set another timeout if we've connected through a proxy, since proxies usually drop lines that are idle too long.
                                    this.SetKeepAliveTimeout(60 * 1000);      // keep alive every 60 seconds
                                }

                                if (_callback.OnConnect != null)
                                {
                                    _eventManager.TimerCallback.CancelCallback(ref _connectTimeoutToken);
                                    _callback.OnConnect(this);
                                }
                                else
                                {
                                    OnFire();
                                }
                            }
                            else
                            {
                                // Failure.  No valid proxy
                                Logger.DebugOutput("HTTP Proxy didn't allow the connection; response was:\n" + resp);
                                FinishDisconnect();
                                return;
                            }
                        }
                        else if (bytes > 14)
                        {
                            // More than 14 bytes without a blank line are treated as a refusal and
                            // the connection is closed.
                            Logger.DebugOutput("HTTP Proxy didn't allow the connection; response was malformed");
                            FinishDisconnect();
                            return;
                        }
                        else
                        {
                            // Wait for a bigger response
                            return;
                        }
                        // When the proxy reply held no tunnelled data, a read is posted and
                        // processing stops.
                        if (bytes == 0)
                        {
                            this.Receive();
                            return;
                        }
                    }
                }

                // A read filter gets the raw bytes and decryption is skipped; the read is still
                // reposted below.
                if (_callback.OnReadFilter != null)
                {
                    _callback.OnReadFilter(this, _buffer, bytes);
                }
                else
                {
                    // The bytes may be decrypted, parked as part of a key block, or used to set up
                    // keys.
                    AddData(_buffer, bytes);
                    // Handlers run only when decrypted bytes are waiting or the stream has
                    // finished; bytes used only for key setup raise nothing.
                    if ((_decrypt.Size() > 0) || (this.DecryptedStreamFinished()))
                    {
                        if (_callback.OnRead != null)
                        {
                            _callback.OnRead(this);
                        }
                        else
                        {
                            OnFire();
                        }
                    }
                }
                // Keeps exactly one read outstanding after each processed read.
                Receive();
                return;
            }

            // If a disconnect() was called, there will be nothing read.
            FinishDisconnect();
        }

        /// <summary>
        /// Handles a finished write on the event manager's thread: fragment mode advances to the
        /// next piece, otherwise the message is complete.
        /// </summary>
        public void OnWriteComplete(int bytes)
        {
            _eventManager.SendSpeed.DataTransferred(bytes, true);

            // The fragment path re-arms the write timeout for each piece when a timeout was given.
            if (_isFragmentedSend)
            {
                if (_fragmentTimeout > 0)
                {
                    _writeTimeoutToken = _eventManager.TimerCallback.AddCallback(_fragmentTimeout, new TimerCallback.TimerEventHandler(OnWriteTimeout), _writeTimeoutToken);
                }
                // Advances by the bytes actually written, so a short write is resent from the
                // right offset.
                _fragmentSent += bytes;
                SendNextFragment(_fragmentFinish, _fragmentTimeout);

            }
            else {
                // Runs only after the last fragment, since SendNextFragment clears
                // _isFragmentedSend before that piece is sent.
                if (_prepareNewMessageAfterSent)
                {
                    _encrypt.PrepareForNewMessage();
                    _prepareNewMessageAfterSent = false;
                }
                OnReadyToSend();
            }
        }

        /// <summary>
        /// Receives the response to a ProxySync request
        /// </summary>
        /// <returns>True when the server reports success</returns>
        bool ReceiveProxyResponse()
        {
            // Reads the server's answer to a ProxySync or ProxySyncResponse from the authenticated
            // part of the decrypted stream.
            string strResponse = Encoding.UTF8.GetString(_decrypt.GetBuffer(_decrypt.AuthenticatedMessageSize()));
            string strEnd = "</XML>";
            // No closing tag yet means false, with nothing consumed.
            int end = strResponse.IndexOf(strEnd);
            if (end != -1)
            {
                string xmlOutputStr = strResponse.Substring(0, end + strEnd.Length);
                byte[] buf = null;
                // The answer is consumed before parsing, so later bytes start at the front of the
                // decrypt buffer.
                _decrypt.Pop(ref buf, end + strEnd.Length);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlOutputStr);
                XmlElement xml = Utilities.GetXmlFirstChild(doc.DocumentElement, "XML");
                if (xml == null)
                {
                    Logger.Add("Invalid XML returned from server.", true, false);
                    return false;
                }

                XmlElement response = Utilities.GetXmlFirstChild(xml, "RESPONSE");
                if (response == null)
                {
                    Logger.Add("Invalid XML returned from server.", true, false);
                    return false;
                }

                // long.Parse throws when Status is missing or not numeric, since GetAttribute
                // returns an empty string for a missing attribute.
                long attemptStatus = long.Parse(response.GetAttribute("Status"));

                if ((this.ConnectionType == ConnectionType.ProxyRequestConnection) )
                {
                    // On the requesting side, any status other than 1 marks the known peer offline
                    // and saves that record.
                    if ((_peer != null) && (attemptStatus != 1))
                    {
                        // Update our record for the peer to show they are offline.
                        _peer.Online = 0;
                        _peer.Save(true);
                    }
                }
                return (attemptStatus == 1);
            }
            return false;
        }

        /// <summary>
        /// Tells the server this side accepts the proxied connection, with status 1, the user ids
        /// and the connection id from the request.
        /// </summary>
        bool SendProxyResponseToServer()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement request = doc.CreateElement("REQUEST");
            doc.AppendChild(request);

            request.SetAttribute("Command", "ProxySyncResponse");
            request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
            request.SetAttribute("ProxyUserUniqueId", _peer.UniqueId.ToString());
            request.SetAttribute("ConnectionUniqueId", _proxyConnectionUniqueId.ToString());
            request.SetAttribute("Status", "1"); // Success

            // Must be set before the send so that the server's reply is the only message decrypted
            // with the server key.
            _decryptFirstMessageOnly = true;

            string szxml = "<XML>" + doc.InnerXml + "</XML>";
            byte[] buf = System.Text.Encoding.UTF8.GetBytes(szxml);

            // Sent as a finished proxy sync frame: the 12-byte clear prefix, then the payload
            // encrypted with the server key.
            return Send(buf, null, true, false, null, true);
        }

        /// <summary>
        /// Asks the server to set up a proxied link to the peer; the local peer id comes from the
        /// workspace manager.
        /// </summary>
        bool SendProxyRequestToServer()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement request = doc.CreateElement("REQUEST");
            doc.AppendChild(request);

            request.SetAttribute("Command", "ProxySync");
            request.SetAttribute("UserUniqueId", _eventManager.WorkspaceManager.LocalPeerUniqueId().ToString());
            request.SetAttribute("ProxyUserUniqueId", _peer.UniqueId.ToString());

            string szxml = "<XML>" + doc.InnerXml + "</XML>";
            byte[] buf = System.Text.Encoding.UTF8.GetBytes(szxml);

            Logger.DebugOutput(szxml);

            // Same framing as the response message.
            return Send(buf, null, true, false, null, true);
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
        /// Completes a SOCKS handshake: on success the parked callback is restored and raised, or
        /// OnFire runs without one; on failure only the handshake object is dropped.
        /// </summary>
        void HandleSocksProxy(bool success)
        {
            if (success)
            {
                State = ConnectionState.Connected;
                _serverConnectionType = ServerConnectionType.ServerConnectionProxy;
                _callback = _tempSocksCallback;
                _tempSocksCallback = new Callback();
                SetIsDirectConnectionToLANPeer();

                if (_callback.OnConnect != null)
                {
                    _eventManager.TimerCallback.CancelCallback(ref _connectTimeoutToken);
                    _callback.OnConnect(this);
                }
                else
                {
                    OnFire();
                }
            }

            // The handshake object is released in both cases.
            _socks5 = null;
        }

        /// <summary>
        /// Requests the next piece of _ioBuffer from the bandwidth manager, at most one upload
        /// allowance long.
        /// </summary>
        void SendNextFragment(bool finish, int timeout)
        {
            // More bytes sent than were stored means the counters are out of step; the send stops
            // here.
            if(_fragmentSent > _completeSendSize)
            {
                Logger.Add("SendNextFragment() - More fragmented data than the original buffer stored was sent", true, false);
                return;
            }
            long size = _completeSendSize - _fragmentSent;                         
            long sendSize = 0;
            // While limits are on and more than one allowance remains, another full-size piece is
            // requested.
            if ((size > ConnectionManager.Instance.BandwidthManager.GetMaxUpload()) && ConnectionManager.Instance.BandwidthManager.IsEnabled())
            {
                sendSize = ConnectionManager.Instance.BandwidthManager.GetMaxUpload();
            }
            else
            {
                sendSize = size;
                // The final piece turns fragment mode off so its completion takes the
                // end-of-message path.
                _isFragmentedSend = false;
            }

            // The finish flag goes to every piece, but the encryptor reset waits for the final
            // completion.
            ConnectionManager.Instance.BandwidthManager.RequestUpload(sendSize, this, finish, RealOverlapSend);
        }

        /// <summary>
        /// Sends a keep-alive over proxied server links when the line has been quiet for 55 seconds
        /// or more, then re-arms itself for 60 seconds.
        /// </summary>
        void OnProxyKeepAlive()
        {
            DateTime utcTime = DateTime.Now;
            TimeSpan keepAliveDelta;

            // A last-write time in the future, e.g. after a clock change, counts as overdue and
            // forces a keep-alive.
            if (_proxyLastWriteTime > utcTime)
            {
                keepAliveDelta = TimeSpan.FromMilliseconds(55001);
            }
            else
            {
                keepAliveDelta = utcTime - _proxyLastWriteTime;
            }

            // For example, 50 seconds since the last write sends nothing, while 58 seconds sends
            // the encrypted keep-alive.
            if (keepAliveDelta.TotalMilliseconds >= 55000)
            {
                byte[] buffer = Encoding.UTF8.GetBytes("KPALV");
                Send(buffer, null, true, false, null, false);
            }

            // Re-armed on every call, so the timer keeps running until OnDisconnect cancels it.
            this.SetKeepAliveTimeout(60000);
        }

        /// <summary>
        /// A direct peer link counts as LAN when this side's public address equals the peer's
        /// IPAddress1; such links bypass bandwidth limits and accounting.
        /// </summary>
        bool IsDirectConnectionToLANPeer()
        {
            return ((this.ConnectionType == ConnectionType.DirectConnection) && (_peer != null) && (_eventManager.PublicIp == _peer.IPAddress1));
        }

        void SetIsDirectConnectionToLANPeer()
        {
        }

        /// <summary>
        /// Drops both keys and any pending encryptor reset, so the next send and the next receive
        /// both start a new key exchange.
        /// </summary>
        void ResetEncryption()
        {
            _encrypt.Reset();
            _decrypt.Reset();
            _haveSymmetricKey = false;
            _prepareNewMessageAfterSent = false;
        }
    }
}
