/*
 * Downloads server-stored objects over one server connection as a state machine, with subclasses
 * supplying the command name, the destination stream, and completion and error handling.
 * GetFromServer queues an object and Start opens a connection; OnConnect sends an XML request
 * naming the command, and the reply switches reading to OnReadFilter. Each queued object is then
 * requested by id and optional resume offset and answered by a one-byte status, a fixed-size
 * header and an encrypted payload appended to a temp file. Once the byte count reaches the
 * header's size, the payload is decrypted with the key slot for the local peer, decompressed and
 * handed to OnReceiveObject, and the next object is requested. Disconnects, read timeouts and
 * failed sends go through Reset, which re-queues the current object and returns to Idle before
 * Start tries again.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace WELVAVIA.X
{
    public abstract class StoredObjectReceiver<TStoredObject, TOutputStream>
        where TStoredObject : UniqueIdBase
        where TOutputStream : Stream
    {
        /// <summary>
        /// After the XML exchange, the states from SendObjectRequest to ReceiveObject repeat once
        /// per object, and the cycle ends in Idle when the queue is empty or Reset runs.
        /// </summary>
        public enum State
        {
            Idle = 0,
            WaitForConnect,
            SendDownloadObjectsXmlRequest,
            ReceiveXmlResponse,
            SendObjectRequest,
            ReceiveObjectResponse,
            ReceiveObjectHeader,
            ReceiveObject
        }

        private State _state;

        /// <summary>
        /// Parsed from the front of each object's payload; StoredObjectSize decides when the object
        /// is complete and NumPeers how many key slots precede the encrypted data.
        /// </summary>
        protected StoredObjectReceiveHeader _header;
        protected Connection _connection;
        /// <summary>
        /// Starts at the resume offset rather than zero, and completion needs it to equal
        /// _header.StoredObjectSize exactly.
        /// </summary>
        protected long _totalBytesReceived;
        /// <summary>
        /// Removed from _downloadObjects while in flight; Reset puts it back at the end unless its
        /// id is 0.
        /// </summary>
        protected TStoredObject _currentObject;

        private string _storedObjectName = null;
        /// <summary>
        /// Opened in Append mode, so bytes from a resumed request follow those already on disk.
        /// </summary>
        private FileStream _storedObjectFileStream = null;
        private long _resumePos = 0;
        private ulong _localPeerUniqueId = 0;
        private string _privateKey = null;
        /// <summary>
        /// Holds a header that arrived split across reads until enough bytes are joined.
        /// </summary>
        private byte[] _headerBuf = null;

        //these are objects requested from the server
        //they should be queued and provided in the order they are needed since they are likely to depend on eachother
        protected LinkedList<TStoredObject> _downloadObjects;

        protected ConnectionManager _connectionManager;

        public StoredObjectReceiver(ConnectionManager connectionManager, ulong localPeerUniqueId, string privateKey)
        {
            _connectionManager = connectionManager;
            _localPeerUniqueId = localPeerUniqueId;
            _privateKey = privateKey;
            _state = State.Idle;
            _totalBytesReceived = 0;
            _resumePos = 0;
            _downloadObjects = new LinkedList<TStoredObject>();
        }

        ~StoredObjectReceiver()
        {
        }

        //
        // overridables
        //
        public abstract string GetServerCommandName();
        /// <summary>
        /// Returning false makes UnpackStoredObject report a server error and discard the decoded
        /// data.
        /// </summary>
        public abstract bool GetDestinationStream(out TOutputStream stream, TStoredObject obj);
        /// <summary>
        /// May receive null, e.g. when a read times out during the XML exchange before any object
        /// is current.
        /// </summary>
        public abstract void OnServerError(TStoredObject obj);
        /// <summary>
        /// Runs inside UnpackStoredObject's try, so an exception here is caught there and reported
        /// through OnServerError.
        /// </summary>
        public abstract void OnReceiveObject(TOutputStream oSharedObject, TStoredObject obj);




        //
        // api
        //
        public void GetFromServer(TStoredObject storedObject)
        {
            // Duplicates are matched by UniqueId among queued objects only; the object being
            // downloaded is not in the list, so asking for it again queues a second download.
            bool alreadyExists = false;

            foreach (TStoredObject temp in _downloadObjects)
            {
                if (temp.UniqueId == storedObject.UniqueId)
                {
                    alreadyExists = true;
                }
            }

            if (!alreadyExists)
            {
                _downloadObjects.AddLast(storedObject);
            }

            Start();
        }

        /// <summary>
        /// Clears _currentObject before Reset so the deleted object is not re-queued, then restarts
        /// with the remaining queue.
        /// </summary>
        public void HandleObjectDeleted(TStoredObject storedObject)
        {
            _downloadObjects.Remove(storedObject);
            if (_currentObject == storedObject)
            {
                _currentObject = null;
                Reset();
                Start();
            }
        }

        public void Start()
        {
            // Does nothing unless Idle, the queue is non-empty and the manager reports online;
            // every later step runs from the callbacks registered here.
            if (_state == State.Idle && _downloadObjects.Count > 0 && _connectionManager.IsOnline())
            {
                Connection.Callback callback = new Connection.Callback();

                callback.OnConnect = new Connection.ConnectionEventHandler(OnConnect);
                callback.OnDisconnect = new Connection.ConnectionEventHandler(OnDisconnect);
                callback.OnRead = new Connection.ConnectionEventHandler(OnRead);
                callback.OnWrite = new Connection.ConnectionEventHandler(OnWrite);
                callback.OnConnectTimeout = new Connection.ConnectionEventHandler(OnConnectTimeout);
                callback.OnReadTimeout = new Connection.ConnectionEventHandler(OnReadTimeout);
                callback.OnWriteTimeout = new Connection.ConnectionEventHandler(OnWriteTimeout);
                callback.ClassName = "StoredObjectReceiver";

                // Leaving Idle here makes further Start calls return early until Reset runs.
                _state = State.WaitForConnect;

                _connectionManager.GetNewServerConnection(callback);
            }
        }

        public virtual string GetTempFileName(TStoredObject obj)
        {
            return Utilities.GetTempPathName();
        }

        public virtual bool GetResumePos(ref long resumePos, TStoredObject file)
        {
            return false;
        }

        public virtual void OnReceiveObjectProgress(TStoredObject obj, long bytesReceived, long objectSize)
        {
        }

        public virtual bool ShouldDownload(TStoredObject obj)
        {
            return true;
        }

        //
        // connection events
        //
        private void OnConnect(Connection connection)
        {
            // Sends the XML request at once instead of waiting for a write callback.
            _connection = connection;
            _state = State.SendDownloadObjectsXmlRequest;

            OnWrite(_connection);
        }

        /// <summary>
        /// Called after the XML reply and after each finished or refused object; returns true after
        /// handing the next accepted object to OnWrite, and false once the queue is empty and the
        /// receiver has reset to Idle.
        /// </summary>
        private bool GetNextObject()
        {
            // if we hit the end of the list, set state and bail out
            if (_downloadObjects.Count == 0)
            {
                _currentObject = null;
                Reset();
                return false;
            }

            // Closes any temp stream still open from the previous object before the next one opens
            // its own.
            if (_storedObjectFileStream != null)
            {
                _storedObjectFileStream.Dispose();
                _storedObjectFileStream = null;
            }

            _currentObject = _downloadObjects.First.Value;
            _downloadObjects.RemoveFirst();

            // Rejected objects are discarded, not re-queued; if all are rejected, the last one is
            // still _currentObject, so Reset appends it again unless its id is 0.
            while (!ShouldDownload(_currentObject))
            {
                if (_downloadObjects.Count == 0)
                {
                    Reset();
                    return false;
                }
                _currentObject = _downloadObjects.First.Value;
                _downloadObjects.RemoveFirst();
            }

            // Each object starts from zero; GetResumePos may raise _resumePos during
            // SendObjectRequest.
            _totalBytesReceived = 0;
            _resumePos = 0;

            _state = State.SendObjectRequest;
            OnWrite(_connection);

            return true;
        }

        private void OnWrite(Connection connection)
        {
            switch (_state)
            {
                case State.SendDownloadObjectsXmlRequest:
                    {
                        if (!SendDownloadObjectsXmlRequest())
                        {
                            // try sending again
                            _state = State.SendDownloadObjectsXmlRequest;
                        }
                        else
                        {
                            // The XML reply gets a 1000*100 read timeout, compared with 1000*60
                            // between payload reads in OnReadFilter.
                            _connection.SetReadTimeout(1000*100);

                            _state = State.ReceiveXmlResponse;

                            // we finished writing, but we may have already have gotten the data, so call onread outright
                            if (_connection.GetDataSize() > 0)
                                OnRead(_connection);

                            // OnRead may already have moved on to the object exchange; if it left
                            // the state at SendObjectRequest, the request is sent from here.
                            if (_state == State.SendObjectRequest)
                            {
                                goto case State.SendObjectRequest;
                            }
                        }
                    }
                    break;

                case State.SendObjectRequest:
                    {
                        if (!SendObjectRequest())
                        {
                            // A failed send counts as an error for this object; Reset then
                            // re-queues it unless deleted, and Start reconnects.
                            OnServerError(_currentObject);

                            // if neither then try the next one
                            Reset();
                            Start();
                        }
                        else
                        {
                            _connection.SetReadTimeout(1000*100);

                            _state = State.ReceiveObjectResponse;
                        }
                    }
                    break;

                default:
                    {
                        Logger.Add("StoredObjectReciever.OnWrite() called with invalid state " + _state, true, false);
                    }
                    break;
            }
        }

        /// <summary>
        /// Only the XML reply is handled here; after ReceiveXmlResponse installs OnReadFilter,
        /// object data is read through that filter.
        /// </summary>
        private void OnRead(Connection connection)
        {
            State state = _state;

            if (state != State.ReceiveXmlResponse)
            {
                Logger.Add("StoredObjectReciever.OnRead() called with invalid state " + _state, true, false);
            }
            else
            {
                // A Status 1 reply starts the object loop here; other replies start it inside
                // ReceiveXmlResponse, and an incomplete reply waits for more data.
                if (ReceiveXmlResponse())
                {
                    GetNextObject();
                }
            }
        }

        /// <summary>
        /// Each read is copied and walked through the states with goto, so one read can carry the
        /// response byte, the header and payload bytes; each helper trims what it consumed through
        /// its ref buffer.
        /// </summary>
        private void OnReadFilter(Connection connection, byte[] data, int dataSize)
        {
            bool error = false;
            byte[] buf = Utilities.SubArray(data, 0, dataSize);

            switch (_state)
            {
                case State.ReceiveObjectResponse:
                    {
                        // False means a new request went out after a refusal, so the next read is
                        // taken as that request's response byte.
                        if (!ReceiveObjectResponse(ref buf, ref error))
                        {
                            _state = State.ReceiveObjectResponse;
                        }
                        else
                        {
                            // Goes on to the header only for an accepted object; Idle means the
                            // queue emptied after a refusal, and error means the object was
                            // deleted and the receiver restarted.
                            if (_state != State.Idle && !error)
                            {
                                goto case State.ReceiveObjectHeader;
                            }
                        }
                    }
                    break;

                case State.ReceiveObjectHeader:
                    {
                        // The state becomes ReceiveObjectHeader only when the header is
                        // incomplete; if it fits in this read, control jumps on with the remaining
                        // bytes.
                        if (!ReceiveObjectHeader(ref buf))
                        {
                            _state = State.ReceiveObjectHeader;
                            _connection.SetReadTimeout(1000*60);
                        }
                        else
                        {
                            goto case State.ReceiveObject;
                        }
                    }
                    break;

                case State.ReceiveObject:
                    {
                        // A complete object has already been unpacked inside ReceiveObject, so the
                        // next one is requested; otherwise reading continues under a 1000*60
                        // timeout.
                        if (!ReceiveObject(ref buf))
                        {
                            _state = State.ReceiveObject;
                            _connection.SetReadTimeout(1000*60);
                        }
                        else
                        {
                            GetNextObject();
                        }
                    }
                    break;

                default:
                    {
                        Logger.Add("StoredObjectReciever.OnReadFilter() called with invalid state " + _state, true, false);
                    }
                    break;
            }
        }

        //
        // private methods
        //

        private bool SendDownloadObjectsXmlRequest()
        {
            // create request
            XmlDocument request = new XmlDocument();
            // For the command GetFile the request text is <XML><REQUEST Command="GetFile"
            // /></XML>.
            XmlElement requestElement = request.CreateElement("REQUEST");
            request.AppendChild(requestElement);

            requestElement.SetAttribute("Command", GetServerCommandName());

            // prepend XML header
            string xmlRequest = "<XML>" + request.InnerXml + "</XML>";

            // write to buf
            byte[] buf = Encoding.UTF8.GetBytes(xmlRequest);

            // send the request
            return _connection.Send(buf, null, true, false, null, true);
        }

        /// <summary>
        /// Returns false while the reply is incomplete, and also after a Status other than 1, when
        /// it has already installed the filter and called GetNextObject itself; a non-numeric
        /// Status makes long.Parse throw.
        /// </summary>
        private bool ReceiveXmlResponse()
        {
            // extract xml response
            XmlDocument response = new XmlDocument();
            XmlElement responseElement = _connection.ExtractXmlResponse(response);

            // make sure we have a complete response
            if (responseElement == null)
            {
                return false;
            }

            if (long.Parse(responseElement.GetAttribute("Status")) == 1)
            {
                // set up read filter
                Connection.Callback callback = new Connection.Callback();
                callback.OnReadFilter = new Connection.ConnectionFilterEventHandler(OnReadFilter);
                _connection.UpdateCallback(callback);

                return true;
            }
            else
            {
                // A refusal still installs the read filter, since the object requests sent next
                // are answered as raw bytes through OnReadFilter.
                Logger.Add("Cannot get storedObject from server, server response: " + responseElement.GetAttribute("Message"), true, false);

                // set up read filter
                Connection.Callback callback = new Connection.Callback();
                callback.OnReadFilter = new Connection.ConnectionFilterEventHandler(OnReadFilter);
                _connection.UpdateCallback(callback);

                // if neither then try the next one
                GetNextObject();
            }

            return false;
        }

        /// <summary>
        /// Builds a 16-byte request: the object's UniqueId in the first 8 bytes, then the resume
        /// offset when GetResumePos returns true. The whole buffer is passed to Send either way, so
        /// without an offset the last 8 bytes are zero; BitConverter uses the machine's byte order.
        /// </summary>
        private bool SendObjectRequest()
        {
            byte[] buf = new byte[16];
            int pos = 0;

            // write workspace unique id
            Buffer.BlockCopy(BitConverter.GetBytes(_currentObject.UniqueId), 0, buf, 0, 8);
            pos += 8;

            // write resume pos, if there is one
            if (GetResumePos(ref _resumePos, _currentObject))
            {
                Buffer.BlockCopy(BitConverter.GetBytes(_resumePos), 0, buf, pos, 8);
                pos += 8;
            }

            Logger.DebugOutput("Requesting item " + _currentObject.UniqueId + " from server.");

            // send the request
            return _connection.Send(buf) != 0;
        }

        /// <summary>
        /// Consumes the first byte of the reply, where 1 means the server has the object; the
        /// return tells OnReadFilter to go on (true) or keep waiting for a response byte (false).
        /// </summary>
        private bool ReceiveObjectResponse(ref byte[] buf, ref bool error)
        {
            if (_state == State.ReceiveObjectResponse)
            {
                // validate server response of whether or not they have the shared object
                byte resp = buf[0];

                // remove response bytes from array
                buf = Utilities.SubArray(buf, 1, buf.Length - 1);

                // _currentObject is cleared before GetNextObject, so a Reset there when the queue
                // is empty does not re-queue the refused object.
                if (resp != 1)
                {
                    Logger.DebugOutput("StoredObjectReceiver.ReceiveObjectResponse() - server doesn't have storedObject");
                    TStoredObject temp = _currentObject;
                    _currentObject = null;
                    OnServerError(temp);

                    // once the next request is sent, wait for its response; otherwise we are idle
                    return !GetNextObject();
                }
                else
                {
                    // do not start if item has been deleted!
                    if (_currentObject.UniqueId != 0)
                    {
                        // get the name that we should store the storedObject file at
                        _storedObjectName = GetTempFileName(_currentObject);

                        // ensure that the folder exists
                        Directory.CreateDirectory(IOFile.GetFolder(_storedObjectName));

                        // create storedObject file
                        _storedObjectFileStream = new FileStream(_storedObjectName, FileMode.Append);

                        // With 3000 bytes already on disk and a StoredObjectSize of 10000,
                        // counting starts at 3000 and the object completes after 7000 more bytes.
                        _totalBytesReceived = _resumePos;
                    }
                    else
                    {
                        Logger.DebugOutput("StoredObjectReceiver.ReceiveObjectResponse() - item has been deleted");
                        // Reset drops the deleted object (id 0) instead of re-queuing it, and
                        // error stops OnReadFilter from parsing the rest of this read.
                        Reset();
                        Start();
                        error = true;
                    }
                }
                return true;
            }
            else
            {
                Logger.DebugOutput("StoredObjectReceiver.ReceiveObjectResponse() - received read completion before write completion");
            }

            return true;
        }

        /// <summary>
        /// A short read is kept in _headerBuf and joined to the next one; for a header size of 24,
        /// reads of 10 and 30 bytes give a 40-byte buffer, the header from its first 24 bytes and
        /// 16 payload bytes passed on.
        /// </summary>
        private bool ReceiveObjectHeader(ref byte[] buf)
        {
            int headerSize = Utilities.SizeOfStruct<StoredObjectReceiveHeader>();

            if (_headerBuf != null)
            {
                byte[] joined = new byte[_headerBuf.Length + buf.Length];
                Buffer.BlockCopy(_headerBuf, 0, joined, 0, _headerBuf.Length);
                Buffer.BlockCopy(buf, 0, joined, _headerBuf.Length, buf.Length);
                buf = joined;
                _headerBuf = null;
            }

            if (buf.Length >= headerSize)
            {
                _header = Utilities.ArrayToStruct<StoredObjectReceiveHeader>(Utilities.SubArray(buf, 0, headerSize), 0);

                // remove first header bytes from array
                buf = Utilities.SubArray(buf, headerSize, buf.Length - headerSize);

                return true;
            }
            _headerBuf = buf;
            return false;
        }

        /// <summary>
        /// Every byte of the read goes to the temp file before the size check; an empty buffer
        /// returns false without writing or reporting progress.
        /// </summary>
        private bool ReceiveObject(ref byte[] buf)
        {
            if (buf.Length > 0)
            {
                _storedObjectFileStream.Write(buf, 0, buf.Length);

                _totalBytesReceived += (long) buf.Length;

                buf = null;

                OnReceiveObjectProgress(_currentObject, _totalBytesReceived, _header.StoredObjectSize);

                // see if we are finished
                if (_totalBytesReceived == _header.StoredObjectSize)
                {
                    _storedObjectFileStream.Dispose();
                    _storedObjectFileStream = null;

                    // Its result is ignored and true is returned either way, so the next object is
                    // requested even after a failed unpack, which reports through OnServerError
                    // itself.
                    UnpackStoredObject();

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the temp file as NumPeers key slots, each a 4-byte id and a 128-byte RSA block,
        /// followed by encrypted data. The decrypted output goes to a second temp file, which is
        /// then read whole, decompressed and written to the subclass's stream.
        /// </summary>
        private bool UnpackStoredObject()
        {
            FileStream unpackFileStream = null;
            FileStream decompressFileStream = null;
            try
            {
                unpackFileStream = new FileStream(_storedObjectName, FileMode.Open, FileAccess.Read);

                // get name of temp file we will output to
                string decompressName = Utilities.GetTempPathName();

                decompressFileStream = new FileStream(decompressName, FileMode.Create);

                Decrypt decrypt = new Decrypt();
                bool gotMyRSAUnpacked = false;

                // iterate through the number of rsaKeys and try to unpack with each of mine
                // we only need to unpack once, but have to iterate through all the rsaKeys anyway

                byte[] headerSize = new byte[4];
                // Every slot is read or skipped even after a match, so the file position ends at
                // the start of the encrypted data.
                for (UInt64 i = 0; i < _header.NumPeers; ++i)
                {
                    unpackFileStream.Read(headerSize, 0, headerSize.Length);

                    // The 4-byte value read into headerSize is a slot id compared with the local
                    // peer id; slots with id 5 are tried as well.
                    UInt32 uHeaderSize = BitConverter.ToUInt32(headerSize, 0);

                    // check a match
                    if (_localPeerUniqueId == uHeaderSize || 5 == uHeaderSize)
                    {
                        // unpack key

                        // build buffer for rsa decrypted data
                        byte[] rsaSymmetricKey = new byte[128];

                        // read rsaKey
                        int count = (int) 128;
                        unpackFileStream.Read(rsaSymmetricKey, 0, count);

                        // decrypt header and update decompress with symm keys from header
                        byte[] decryptedHeader = decrypt.RsaDecrypt(rsaSymmetricKey, _privateKey);

                        // The 128 bytes were already read, so skipping an undecryptable block
                        // keeps the position aligned.
                        if (decryptedHeader == null)
                        {
                            continue;
                        }

                        // if this isn't a ROOM_ENCRYPTED header, then we got our key data and can continue
                        if (5 != uHeaderSize)
                        {
                            decrypt.Reset(decryptedHeader, string.Empty, true);
                            gotMyRSAUnpacked = true;
                        }
                        else
                        {
                            RSABLOCK roomEncryptedHeader = new RSABLOCK(decryptedHeader);

                            // For an id-5 slot the decrypted block gives the owner id,
                            // RealUniqueId when UserUniqueId is also 5 and UserUniqueId otherwise,
                            // and only a match with the local peer id loads its symmetric key.
                            UInt64 test = (5 == roomEncryptedHeader.UserUniqueId) ? roomEncryptedHeader.RealUniqueId : roomEncryptedHeader.UserUniqueId;

                            if (_localPeerUniqueId == test)
                            {
                                decrypt.Reset(roomEncryptedHeader.SymmetricKey, string.Empty, true);
                                gotMyRSAUnpacked = true;
                            }
                        }
                    }
                    else
                    {
                        // Slots for other peers are skipped by moving past their 128-byte block.
                        unpackFileStream.Position += (long) 128;
                    }
                }

                // Without a usable key the object is reported as a server error, and the caller
                // still moves on to the next object.
                if (!gotMyRSAUnpacked)
                {
                    Logger.Add("UnpackStoredObject() - didn't find rsaHeader", true, false);

                    OnServerError(_currentObject);

                    return false;
                }

                // buffer for our reads
                byte[] buf = new byte[4096];

                // The final zero-length read is still pushed and popped before the break, giving
                // Decrypt a last call with no new input; each Pop returns at most 4096 bytes.
                while (true)
                {
                    // read some from the stored object
                    int bytesRead = unpackFileStream.Read(buf, 0, 4096);

                    // decrypt data
                    decrypt.Push(buf, bytesRead, false);

                    // grab decrypted data
                    int uncompSize = decrypt.Pop(ref buf, 4096);

                    // write the shared object to the compress storedObject
                    decompressFileStream.Write(buf, 0, uncompSize);

                    // see if we're finished
                    if (bytesRead == 0)
                    {
                        break;
                    }
                }

                // Both files are closed here because the decrypted file is reopened for reading
                // just below.
                decompressFileStream.Dispose();
                decompressFileStream = null;

                unpackFileStream.Dispose();
                unpackFileStream = null;

                TOutputStream storedObjectStream;
                if (!GetDestinationStream(out storedObjectStream, _currentObject))
                {
                    OnServerError(_currentObject);
                    return false;
                }

                // read to data
                FileStream decompress = new FileStream(decompressName, FileMode.Open, FileAccess.Read);
                // The whole decrypted file is loaded into one array before decompression, so
                // memory use grows with object size.
                Int64 uncompressedSize = decompress.Length;

                byte[] compressedData = new byte[uncompressedSize];
                decompress.Read(compressedData, 0, compressedData.Length);

                // decompress data
                byte[] uncompressedData;
                Utilities.DecompressData(compressedData, out uncompressedData);

                // write data
                storedObjectStream.Write(uncompressedData, 0, uncompressedData.Length);

                decompress.Dispose();
                decompress = null;

                // The stream is handed over still open, before the two temp files are deleted.
                OnReceiveObject(storedObjectStream, _currentObject);

                // delete decompress storedObject
                IOFile.Delete(decompressName, false, false);

                // delete the original storedObject
                IOFile.Delete(_storedObjectName, false, false);

                return true;
            }
            catch (Exception)
            {
                // Any exception in unpacking or in the subclass callbacks is reported as a server
                // error for the current object.
                Logger.DebugOutput("Error unpack stored object");

                OnServerError(_currentObject);

                return false;
            }
            finally
            {
                if (unpackFileStream != null)
                {
                    unpackFileStream.Dispose();
					unpackFileStream = null;
                }

                if (decompressFileStream != null)
                {
                    decompressFileStream.Dispose();
					decompressFileStream = null;
                }
            }
        }

        //
        // Connection Events
        //
        private void OnDisconnect(Connection connection)
        {
            Logger.DebugOutput("StoredObjectReceiver.OnDisconnect()");

            // Idle receivers ignore disconnects; a stale connection is only marked complete, while
            // the current one, or none stored yet, leads to a reset and a reconnect if objects
            // remain queued.
            if (_state != State.Idle)
            {
                if ((_connection != null) && (connection != _connection))
                {
                    connection.SetComplete(true);
                }
                else
                {
                    // connection has been closed, either by server or otherwise, retry everything
                    // just head back to idle and start again
                    Reset();
                    Start();
                }
            }
        }

        /// <summary>
        /// Only logs; a stalled write causes no state change here.
        /// </summary>
        private void OnWriteTimeout(Connection connection)
        {
            Logger.DebugOutput("StoredObjectReceiver.OnWriteTimeout()");
        }

        private void OnReadTimeout(Connection connection)
        {
            Logger.DebugOutput("StoredObjectReceiver.OnReadTimeout()");
            // A timeout on the current connection counts as an error for _currentObject, which may
            // be null during the XML exchange, and the receiver then resets and retries.
            if (connection != _connection)
            {
                connection.SetComplete(true);
            }
            else
            {
                OnServerError(_currentObject);

                // try another one
                Reset();
                Start();
            }
        }

        /// <summary>
        /// Only logs; the state stays WaitForConnect, and Start ignores calls in any state but
        /// Idle.
        /// </summary>
        private void OnConnectTimeout(Connection connection)
        {
            Logger.DebugOutput("StoredObjectReceiver.OnConnectTimeout()");
        }

        /// <summary>
        /// Returns to Idle and releases per-download resources; callers that want to continue call
        /// Start afterwards.
        /// </summary>
        private void Reset()
        {
            _state = State.Idle;

            if (_currentObject != null)
            {
                //	Re-download if it has not been deleted
                if (_currentObject.UniqueId != 0)
                {
                    _downloadObjects.AddLast(_currentObject);
                }
                _currentObject = null;
            }

            // Uses the ConnectionManager.Instance singleton, not the _connectionManager passed to
            // the constructor.
            ConnectionManager.Instance.OnFinishedWithConnection(_connection);
            _connection = null;

            if (_storedObjectFileStream != null)
            {
                _storedObjectFileStream.Dispose();
                _storedObjectFileStream = null;
            }

            // delete the original storedObject
            IOFile.Delete(_storedObjectName, false, false);

            _totalBytesReceived = 0;
            _resumePos = 0;
            // Dropping a partial header stops stale bytes from being joined to the next object's
            // reply.
            _headerBuf = null;
        }
    }
}
