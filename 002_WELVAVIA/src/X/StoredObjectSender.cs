/*
 * Queues stored objects, each a file or message with its list of peers, and uploads them one at a
 * time to the server over a connection obtained from ConnectionManager. A State field drives the
 * exchange from the connection's write and read callbacks. The sequence is an XML request naming
 * the server command and a status reply, then for each object a header, an OK byte with a count of
 * peers lacking space and their ids, the body in 4096-byte chunks, and a one-byte confirmation.
 * Each object is compressed and encrypted into a temporary file before its header goes out.
 * Failures and disconnects call Reset then Start, which drops the current object and reconnects
 * for the rest of the queue.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace WELVAVIA.X
{
    /// <summary>
    /// Base for queued items. Peers lists the recipients the object is encrypted for, and it is
    /// pruned when the server reports a peer over quota.
    /// </summary>
    public class StoredObjectBase
    {
        public List<Peer> Peers;
        
        public StoredObjectBase()
        {
        }
    }

    public class StoredFile : StoredObjectBase
    {
        public File File;

        public StoredFile()
        {
        }
    }

    public class StoredMessage : StoredObjectBase
    {
        public MessageEntity Message;

        public StoredMessage()
        {
        }
    }

    public abstract partial class StoredObjectSender<TStoredObject, THeader, TInputStream>
        where TStoredObject : StoredObjectBase
        where THeader : struct
        where TInputStream : Stream
    {
        /// <summary>
        /// Steps of the server exchange. Idle means no connection is in use, and Start acts only
        /// from Idle.
        /// </summary>
        public enum State
        {
            Idle,
            WaitForConnect,
            SendStoredObjectXmlRequest,
            ReceiveXmlResponse,
            SendStoredObjectHeader,
            /// <summary>
            /// Waits for the OK byte plus the 4-byte error peer count.
            /// </summary>
            ReceiveOkSendObject,
            /// <summary>
            /// Waits for the error peer ids, 8 bytes each.
            /// </summary>
            ReceiveErrorPeers,
            SendStoredObject,
            /// <summary>
            /// Waits for the single byte confirming the whole object arrived.
            /// </summary>
            ReceiveObjectReceivedSignal
        }

        private State                               _state;
        /// <summary>
        /// Count read from the OK reply. Zero skips reading ids.
        /// </summary>
        private uint                                _numErrorPeers;
        private List<ulong>                         _errorPeerUniqueIds;
        /// <summary>
        /// Temporary path of the built encrypted object. Reset deletes the file at this path
        /// whenever the name is set.
        /// </summary>
        private string                              _storedObjectName;

        /// <summary>
        /// Current server connection, null until OnConnect and after Reset. Callbacks for any other
        /// connection are treated as stale.
        /// </summary>
        private Connection                          _connection;
        protected TStoredObject                     _storedObject;          // the stored object (file, message) currently being sent
        protected FileStream                        _storedObjectStream;    // currently open stream (encrypted file, message) of the stored object
        protected LinkedList<TStoredObject>         _storedObjects;         // list of stored objects yet to be sent
        protected THeader                           _header;                // header of the stored object currently being sent
        private ulong                               _localPeerUniqueId;
        private ConnectionManager                   _connectionManager;     // where to get/set TCP connection to the server

        /// <summary>
        /// Thrown after a step has already called Reset and Start, to unwind out of OnWrite or
        /// OnRead. Both catch it and do nothing more.
        /// </summary>
        public class AbortIOCallbackException : Exception
        {
            public AbortIOCallbackException()
            {
            }
        }
        
        // called by the stored object sender implementations to get the remote command name
        public abstract string GetServerCommandName();
        
        // called by the stored object sender implementations to get the input stream of the stored object
        public abstract void GetSourceStream(out TInputStream stream, TStoredObject obj);

        // called by the stored object sender implementations to populate the stored object specific fields of the header
        // sent to the server
        public abstract void PopulateHeader(ref THeader header, TStoredObject obj);

        // constructor
        public StoredObjectSender(ConnectionManager connectionManager, ulong localPeerUniqueId)
        {
            _connectionManager = connectionManager;
            _localPeerUniqueId = localPeerUniqueId;
            _state = State.Idle;
            _numErrorPeers = 0;

            _storedObjects = new LinkedList<TStoredObject>();
            _errorPeerUniqueIds = new List<ulong>();
            _storedObjectName = string.Empty;
            _header = new THeader();
        }
        
        // destructor
        ~StoredObjectSender()
        {
        }

        // called by the client, transfers the stored object on the server
        public void StoreOnServer(TStoredObject obj)
        {
            // Added at the back, so objects are sent in the order queued.
            _storedObjects.AddLast(obj);
            Start();
        }

        public void Remove(ref List<TStoredObject> files)
        {
        }

        public void Start()
        {
            // Does nothing while an exchange is running, when the queue is empty or when
            // ConnectionManager reports offline. Queued objects then wait for a later Start.
            if (_state == State.Idle && _storedObjects.Count > 0 && _connectionManager.IsOnline())
            {
                Connection.Callback callback = new Connection.Callback();
                callback.OnConnect      = OnConnect;
                callback.OnDisconnect   = OnDisconnect;
                callback.OnRead         = OnRead;
                callback.OnWrite        = OnWrite;
                callback.OnConnectTimeout = OnConnectTimeout;
                callback.OnReadTimeout  = OnReadTimeout;
                callback.OnWriteTimeout = OnWriteTimeout;
                callback.ClassName      = "StoredObjectSender";

                // The state leaves Idle before the connection is requested, so further Start
                // calls, such as from StoreOnServer, do not request a second connection.
                _state = State.WaitForConnect;
                _connectionManager.GetNewServerConnection(callback);
            }
        }

        public void Reset()
        {
            // Leaves _storedObjects untouched. The object in flight was already taken off the
            // queue, so clearing it here drops that object for good.
            _state = State.Idle;
            
            if (_storedObject != null)
            {
                _storedObject = null;
            }
            
            // Releases the connection through the ConnectionManager singleton rather than the
            // _connectionManager field.
            ConnectionManager.Instance.OnFinishedWithConnection(_connection);
            _connection = null;

            if (_storedObjectStream != null)
            {
                _storedObjectStream.Dispose();
            }
            _storedObjectStream = null;

            if (!string.IsNullOrEmpty(_storedObjectName))
            {
                // Removes the built encrypted object if a name was set. The name itself is kept.
                System.IO.File.Delete(_storedObjectName);
            }
        }

        /// <summary>
        /// The default adds nothing after the fixed header. An override returns true with bytes to
        /// append, as StoredMessageSender does with recipient ids.
        /// </summary>
        protected virtual bool GetVariableHeaderData(out byte[] data, TStoredObject obj)
        {
            data = null;
            return false;
        }

        protected virtual void OnItemStored(TStoredObject obj)
        {
        }
                
        // called by the connection when we've successfully opened the connection to the server
        private void OnConnect(Connection connection)
        {
            // Kept so that later callbacks can be matched against it. The XML request is sent at
            // once rather than waiting for a write callback.
            _connection = connection;
            _state = State.SendStoredObjectXmlRequest;
            OnWrite(_connection);
        }

        private void SendNextObject()
        {
            // An empty queue ends the session: Reset returns to Idle and releases the connection.
            if (_storedObjects.Count == 0)
            {
                Reset();
                return;
            }
            
            // Disposes any stream left open, for example by an object whose peers were all
            // rejected in ReceiveErrorPeers.
            if (_storedObjectStream != null)
            {
                _storedObjectStream.Dispose();
                _storedObjectStream = null;
            }
            
            // Takes the front object off the queue; from here on it is held only in _storedObject.
            _storedObject = _storedObjects.First.Value;
            _storedObjects.RemoveFirst();

            _state = State.SendStoredObjectHeader;
            OnWrite(_connection);
        }

        private void OnWrite(Connection connection)
        {
            try
            {
                // Each send case works the same way. If the send fails, the state stays put so the
                // next write callback retries. If it succeeds, the state moves to the matching
                // receive step, and reply bytes already buffered are handled at once. If that read
                // reaches the next send step, goto continues without waiting for another callback.
                switch (_state)
                {
                    case State.SendStoredObjectXmlRequest:
                        if (!SendStoredObjectXmlRequest())
                        {
                            _state = State.SendStoredObjectXmlRequest;
                            break;
                        }
                        // 100000 is passed as the read timeout while the reply is awaited; the
                        // same value follows each send step.
                        _connection.SetReadTimeout(100000);
                        _state = State.ReceiveXmlResponse;
                        if (_connection.GetDataSize() != 0)
                        {
                            OnRead(_connection);
                        }
                        if (_state != State.SendStoredObjectHeader)
                        {
                            break;
                        }
                        goto case State.SendStoredObjectHeader;
                    
                    case State.SendStoredObjectHeader:
                        if (!SendStoredObjectHeader())
                        {
                            _state = State.SendStoredObjectHeader;
                            break;
                        }
                        _connection.SetReadTimeout(100000);
                        _state = State.ReceiveOkSendObject;
                        if (_connection.GetDataSize() != 0)
                        {
                            OnRead(_connection);
                        }
                        if (_state != State.SendStoredObject)
                        {
                            break;
                        }
                        goto case State.SendStoredObject;
                    
                    // SendStoredObject returns false after every chunk, so the state stays here
                    // and each later write callback sends the next 4096 bytes until the stream
                    // ends.
                    case State.SendStoredObject:
                        if (!SendStoredObject())
                        {
                            _state = State.SendStoredObject;
                            break;
                        }
                        _connection.SetReadTimeout(100000);
                        _state = State.ReceiveObjectReceivedSignal;
                        if (_connection.GetDataSize() != 0)
                        {
                            OnRead(_connection);
                        }
                        break;
                    
                    case State.ReceiveObjectReceivedSignal:
                        break;
                    
                    default:
                        Logger.Add("StoredObjectSender.OnWrite() called with invalid state " + _state, true, false);
                        break;
                }
            }
            catch (AbortIOCallbackException)
            {
            }
        }

        private void OnRead(Connection connection)
        {
            try
            {
                // A receive method that returns false without changing the state leaves it in
                // place, so the next read callback tries again once more bytes have arrived.
                switch (_state)
                {
                    case State.ReceiveXmlResponse:
                        if (ReceiveXmlResponse())
                        {
                            // Status 1 starts the first queued object: SendNextObject sets the
                            // header state and calls OnWrite itself.
                            SendNextObject();
                        }
                        break;

                    case State.ReceiveOkSendObject:
                        if (ReceiveOkSendObject())
                        {
                            _state = State.ReceiveErrorPeers;
                        }
                        else
                        {
                            break;
                        }
                        // Falls through so that error peer ids arriving with the OK reply are
                        // handled in the same callback.
                        goto case State.ReceiveErrorPeers;
                    
                    case State.ReceiveErrorPeers:
                        if (ReceiveErrorPeers())
                        {
                            _state = State.SendStoredObject;
                            // Starts the body by calling OnWrite directly instead of waiting for a
                            // write callback.
                            OnWrite(connection);
                        }
                        break;
                    
                    case State.ReceiveObjectReceivedSignal:
                        if (ReceiveObjectReceivedSignal())
                        {
                            _storedObject = null;
                            SendNextObject();
                        }
                        break;
                    
                    default:
                        Logger.Add("StoredObjectSender.OnRead() called with invalid state " + _state, true, false);
                        break;
                }
            }
            catch (AbortIOCallbackException)
            {
            }
        }

        private bool SendStoredObjectXmlRequest()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement request = doc.CreateElement("REQUEST");
            doc.AppendChild(request);
            request.SetAttribute("Command", GetServerCommandName());

            // For the command StoreFile the bytes sent are <XML><REQUEST Command="StoreFile"
            // /></XML> in UTF-8.
            string xml = "<XML>" + doc.InnerXml + "</XML>";
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            byte[] data = encoding.GetBytes(xml);
            
            return _connection.Send(data, null, true, false, null, true);
        }

        private bool ReceiveXmlResponse()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement reply = _connection.ExtractXmlResponse(doc);
            
            // A null reply returns false with no reset, leaving the state at ReceiveXmlResponse
            // for a later read.
            if (reply != null)
            {
                int status = Utilities.GetXmlAttributeInt(reply, "Status");

                // Only status 1 is accepted.
                if (status == 1)
                {
                    return true;
                }
                
                Logger.Add("Cannot store object on server, server response: " + reply.GetAttribute("Message"), true, false);
                // On refusal the connection is released and the queued items wait for a later
                // Start.
                Reset();
            }

            return false;
        }

        /// <summary>
        /// Packs the current item into its stored object on the first call, then sends the
        /// marshalled header with the object's size, followed by any variable header data (the
        /// recipient ids of a message). Like the object itself, the header goes out unencrypted.
        /// </summary>
        private bool SendStoredObjectHeader()
        {
            // A retried send reuses the object already built.
            if (_storedObjectStream == null)
            {
                // Each object starts from a zeroed header, so no field carries over from the
                // previous object.
                _header = new THeader();
                PopulateHeader(ref _header, _storedObject);
                // The stored object is built in a fresh temporary file whose path is kept so that
                // Reset and SendStoredObject can delete it.
                _storedObjectName = Utilities.GetTempPathName();
                try
                {
                    CreateStoredObject(_storedObjectName);
                }
                catch (Exception e)
                {
                    // The source may be locked or gone; the item is dropped as on a read failure.
                    Logger.Add("SendStoredObjectHeader - cannot create the stored object: " + e.Message, true, false);
                    Reset();
                    Start();
                    throw new AbortIOCallbackException();
                }
                // The length of this finished file is the size written into the header.
                _storedObjectStream = new FileStream(_storedObjectName, FileMode.Open, FileAccess.Read);

                // THeader is generic, so the size is set on a boxed copy.
                object header = _header;
                // THeader needs a public instance field named StoredObjectSize that accepts an
                // Int64, or this throws.
                typeof(THeader).GetField("StoredObjectSize").SetValue(header, _storedObjectStream.Length);
                _header = (THeader) header;
            }

            // The fixed header bytes come first, and any variable data is appended in the same
            // buffer. For example, a 40-byte header plus two 8-byte recipient ids gives 56 bytes.
            byte[] data = Utilities.StructToArray(_header);
            byte[] variableData;
            if (GetVariableHeaderData(out variableData, _storedObject))
            {
                byte[] headerData = new byte[data.Length + variableData.Length];
                Buffer.BlockCopy(data, 0, headerData, 0, data.Length);
                Buffer.BlockCopy(variableData, 0, headerData, data.Length, variableData.Length);
                data = headerData;
            }

            // Only a zero result from Send counts as failure, which leaves the state for a retry
            // on the next write callback.
            return _connection.Send(data) != 0;
        }

        private bool ReceiveOkSendObject()
        {
            if (_state == State.ReceiveOkSendObject)
            {
                // Nothing is consumed until 5 bytes are buffered. With 3 bytes available the
                // method returns false, and the next read callback checks again.
                if (_connection.GetDataSize() >= 1 + 4)
                {
                    byte[] ok = new byte[1];
                    _connection.GetData(ref ok, ok.Length, true);
                    
                    // Any status byte other than STORED_OBJECT_OK drops this object, restarts with
                    // the rest of the queue and returns false.
                    if (ok[0] != (byte) TaskType.STORED_OBJECT_OK)
                    {
                        Logger.DebugOutput("StoredObjectSender.ReceiveOkSendObject() - server rejected store file request");
                        _storedObject = null;
                        Reset();
                        Start();
                        return false;
                    }

                    // BitConverter reads the count in the machine's byte order.
                    byte[] data = new byte[4];
                    _connection.GetData(ref data, data.Length, true);

                    // could be 0 meaning that there are no error peers
                    _numErrorPeers = BitConverter.ToUInt32(data, 0);

                    return true;
                }
            }
            else
            {
                Logger.DebugOutput("StoredObjectSender.ReceiveOkSendObject() - received read completion before write completion");
            }

            return false;
        }

        private bool ReceiveErrorPeers()
        {
            if (_numErrorPeers == 0)
            {
                return true;
            }
            
            // Waits until all ids are buffered; 3 error peers need 24 bytes.
            if (_connection.GetDataSize() >= _numErrorPeers * sizeof(UInt64))
            {
                byte[] data = new byte[_numErrorPeers * sizeof(UInt64)];
                _connection.GetData(ref data, data.Length, true);

                // unpack the array containing all of the peers that the server didn't have space on to store the object
                _errorPeerUniqueIds.Clear();
                // Each id is an 8-byte value at offset i * 8, read in the machine's byte order.
                for (int i = 0; i < _numErrorPeers; i++)
                {
                    UInt64 id = BitConverter.ToUInt64(data, i * sizeof(UInt64));
                    _errorPeerUniqueIds.Add(id);
                }

                // ConnectionManager is told about the over-quota peers before the queue is pruned.
                _connectionManager.OnPeerStoredObjectQuotaExceeded(_errorPeerUniqueIds);

                // remove this peer ID from all of the stored objects
                // if no peers are left in the stored object then remove the stored object completely
                List<TStoredObject> objectsToRemove = new List<TStoredObject>();
                List<Peer> peersToRemove = new List<Peer>();
                // Queued objects left with no peers are removed, so they are never built or sent.
                foreach (TStoredObject obj in _storedObjects)
                {
                    foreach (Peer peer in obj.Peers)
                    {
                        if (_errorPeerUniqueIds.Contains(peer.UniqueId))
                        {
                            peersToRemove.Add(peer);
                        }
                    }
                    foreach (Peer peer in peersToRemove)
                    {
                        obj.Peers.Remove(peer);
                    }

                    if (obj.Peers.Count == 0)
                    {
                        objectsToRemove.Add(obj);
                    }
                }
                foreach (TStoredObject obj in objectsToRemove)
                {
                    _storedObjects.Remove(obj);
                }

                // finally cull from the stored object if there were any error peers and skip to the next stored object
                // if no peers are left to send this to
                peersToRemove.Clear();
                foreach (Peer peer in _storedObject.Peers)
                {
                    if (_errorPeerUniqueIds.Contains(peer.UniqueId))
                    {
                        peersToRemove.Add(peer);
                    }
                }
                foreach (Peer peer in peersToRemove)
                {
                    _storedObject.Peers.Remove(peer);
                }

                // If every peer of the current object was rejected, its body is not sent.
                // SendNextObject moves on, and the false return keeps OnRead from switching to
                // SendStoredObject.
                if (_storedObject.Peers.Count == 0)
                {
                    SendNextObject();
                    return false;
                }
                
                return true;
            }

            return false;
        }

        private bool SendStoredObject()
        {
            // At the end of the stream the temporary file is deleted, and true moves the state to
            // awaiting confirmation.
            if (_storedObjectStream.Position == _storedObjectStream.Length)
            {
                _storedObjectStream.Dispose();
                _storedObjectStream = null;

                IOFile.Delete(_storedObjectName, false, false);
                return true;
            }

            byte[] buffer = new byte[4096];
            int numBytesRead = 0;
            
            try
            {
                // A read failure drops this object like any other reset, reconnects for the rest
                // of the queue and aborts the callback.
                numBytesRead = _storedObjectStream.Read(buffer, 0, buffer.Length);
            }
            catch
            {
                Logger.Add("SendStoredObject - _storedObjectStream.Read failed", true, false);
                Reset();
                Start();
                throw new AbortIOCallbackException();
            }

            byte[] chunkBuffer = Utilities.SubArray(buffer, 0, numBytesRead);

            // 90000 is passed to OverlapSend with each chunk. The chunk holds only the bytes read,
            // at most 4096.
            _connection.OverlapSend(chunkBuffer, null, false, false, null, 90000, false);
                
            // added to the number of bytes transferred, but it has not yet reached the peer
            Int64 bytesSent = 0;
            // The unboxing cast needs StoredObjectSize to be declared as Int64.
            Int64 objectSize = (Int64) typeof(THeader).GetField("StoredObjectSize").GetValue(_header);

            // Progress is the stream position after the read, or the full size for an empty read.
            // A 10000-byte object reports 4096, 8192 and 10000 over three chunks.
            if (numBytesRead == 0)
            {
                bytesSent = objectSize;
            }
            else
            {
                bytesSent = _storedObjectStream.Position;
            }
            
            OnSendObjectProgress(_storedObject, bytesSent, objectSize);
            
            return false;
        }

        private bool CreateStoredObject(string storedObjectObjectName)
        {
            string tempPath = Utilities.GetTempPathName();
            // Holds the compressed data and is deleted once the stored object is written.
            FileStream compFile = new FileStream(tempPath, FileMode.Create, FileAccess.Write);

            TInputStream sourceStream;
            GetSourceStream(out sourceStream, _storedObject);

            // The whole source is loaded into one buffer, so its size is bounded by memory and by
            // the maximum array length.
            byte[] srcBuf = new byte[sourceStream.Length];
            sourceStream.Read(srcBuf, 0, srcBuf.Length);
            
            // so that we dispose it before recreating it if we lose connection while transferring a file
            sourceStream.Dispose();
            sourceStream = null;

            byte[] compBuf;
            // The full buffer is compressed before any encryption.
            Utilities.CompressData(srcBuf, out compBuf);

            compFile.Write(compBuf, 0, compBuf.Length);
            
            compFile.Dispose();
            compFile = null;

            // open the compressed file
            compFile = new FileStream(tempPath, FileMode.Open, FileAccess.Read);

            // create the stored object
            FileStream storedObjectFile = new FileStream(storedObjectObjectName, FileMode.Create, FileAccess.Write);

            Encrypt encryptedObject = new Encrypt(null, 0);

            // For each peer, a 4-byte prefix holding the constant 5 is written. It is followed by
            // an RSA block made with that peer's public key over those same 4 bytes, 32 bytes from
            // SymmetricKey and the peer's 8-byte id. All peer blocks come before any AES data.
            foreach (Peer peer in _storedObject.Peers)
            {
                uint numPeers = 5;
                byte[] _numPeers = BitConverter.GetBytes(numPeers);
                encryptedObject.PushRSA(_numPeers, _numPeers.Length);
                encryptedObject.PushRSA(encryptedObject.SymmetricKey(), 32);
                byte[] uniqueId = BitConverter.GetBytes(peer.UniqueId);
                encryptedObject.PushRSA(uniqueId, uniqueId.Length);
                encryptedObject.FinishRSA(peer.PublicKey);
                storedObjectFile.Write(BitConverter.GetBytes(numPeers), 0, sizeof(UInt32));
                storedObjectFile.Write(encryptedObject.GetBuffer(0), 0, encryptedObject.Size());
                // Reset is given the current symmetric key before the next peer's block is built.
                encryptedObject.Reset(encryptedObject.SymmetricKey(), 0);
            }

            byte[] fileBuf = new byte[4096];

            bool goOn = true;
            while (goOn)
            {
                // Encrypts the compressed file in 4096-byte reads. The final read of 0 bytes calls
                // FinishAES, and its output is drained before the loop stops.
                int bytesRead = compFile.Read(fileBuf, 0, 4096);
                encryptedObject.PushAES(fileBuf, bytesRead);

                if (bytesRead == 0)
                {
                    encryptedObject.FinishAES(null, false);
                }

                int encryptedFileBytes = encryptedObject.Size();
                int bytesWritten = 0;
                // Drains the encrypted output in pops of up to 4096 bytes, so all output of this
                // push is written before the next read reuses fileBuf.
                while (bytesWritten < encryptedFileBytes)
                {
                    int bytesPopped = encryptedObject.Pop(ref fileBuf, 4096);
                    storedObjectFile.Write(fileBuf, 0, bytesPopped);
                    bytesWritten += bytesPopped;
                }

                if (bytesRead == 0)
                {
                    goOn = false;
                }
            }

            compFile.Dispose();
            compFile = null;

            storedObjectFile.Dispose();
            storedObjectFile = null;

            // get rid of the temp file
            IOFile.Delete(tempPath, false, false);

            return true;
        }

        /// <summary>
        /// Hook called after each chunk is queued. The default does nothing, while StoredFileSender
        /// reports it as transfer progress.
        /// </summary>
        public virtual void OnSendObjectProgress(TStoredObject file, Int64 bytesSent, Int64 objectSize)
        {
        }

        private bool ReceiveObjectReceivedSignal()
        {
            if (_state == State.ReceiveObjectReceivedSignal)
            {
                byte[] storedObjectReceived = new byte[1];
                _connection.GetData(ref storedObjectReceived, storedObjectReceived.Length, true);

                // Any byte other than the confirmation cuts the send side. The method then
                // returns false, so the caller does not move on.
                if (storedObjectReceived[0] != (byte) TaskType.STORED_OBJECT_RECEIVED)
                {
                    Logger.DebugOutput("ReceiveObjectReceivedSignal() - unexpected, received data other than STORED_OBJECT_RECEIVED");
                    _connection.Disconnect(SocketShutdown.Send);
                }
                else
                {
                    OnItemStored(_storedObject);
                    return true;
                }
            }
            else
            {
                Logger.DebugOutput("ReceiveObjectReceivedSignal() - received read completion before write completion");
            }

            return false;
        }

        // called when the connection is disconnected for any reason
        private void OnDisconnect(Connection connection)
        {
            // A disconnect from any connection other than the current one is only marked complete.
            if (connection != _connection)
            {
                connection.SetComplete(true);
                return;
            }
            
            // The object in flight is dropped, and a new connection is requested for the rest of
            // the queue if any remains and the manager is online.
            Reset();
            Start();
        }

        // called when the connection times out trying to connect to the server
        private void OnConnectTimeout(Connection connection)
        {
            Logger.DebugOutput("StoredObjectSender.OnConnectTimeout()");

            // Retries only while no connection has been accepted. After OnConnect has run, this
            // timeout is just logged.
            if (_connection == null)
            {
                Reset();
                Start();
            }
        }

        // called when the connection times out in the middle of writing data
        // because you want to keep retrying a write until it's finished, the timeout callback is only called
        // after a retry timeout expires (usually in a couple of seconds) or if we are totally disconnected
        private void OnWriteTimeout(Connection connection)
        {
            // Only logged; the exchange is left as it is.
            Logger.DebugOutput("StoredObjectSender.OnWriteTimeout()");
        }

        // called when the connection times out waiting for data
        private void OnReadTimeout(Connection connection)
        {
            Logger.DebugOutput("StoredObjectSender.OnReadTimeout()");

            if (connection != _connection)
            {
                connection.SetComplete(true);
                return;
            }

            // A read timeout on the current connection is handled like a disconnect.
            Reset();
            Start();
        }
    }
}
