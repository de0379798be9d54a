/*
 * Serves file requests on one peer connection as a state machine driven by the connection's read
 * and write callbacks. OnIncomingFileRequest wires the handlers. OnRead first collects the peer's
 * list of file ids and replies with the ids held locally at their latest version, possibly after
 * timed waits for pending server updates. It then parses requests into a queue, and each request
 * sends either a whole file (plain or through the zlib reader) or an rsync-style diff built from
 * block checksums the peer sends. The head of _requestedFiles is the request in progress:
 * ResetForNextFile closes the open reader, drops that head and starts the next request, while
 * OnWrite pushes further buffers until _shutdown is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace WELVAVIA.X
{
    /// <summary>
    /// Handles sending of a file sync to remote peers
    /// </summary>
    public class FileSender
    {
        /// <summary>
        /// OnRead acts on StateReceivingFileList, StateSentFileList, StateReceivingCheckSums and
        /// the three entire-file states. OnWrite drives only StateSendingEntireFile,
        /// StateSendingCompressedFile and StateSendingSync.
        /// </summary>
        public enum FileSendState
        {
            StateReceivingFileList,   // waiting to receive file Id
            StateSentFileList,        // send file list, waiting to receive requests
            StateReceivingCheckSums,  // waiting for checksums before sending diff
            StateSendingFileDiffs,    // sending file diff
            StateSentEntireFile,      // sent entire file in response to sync request
            StateSendingEntireFile,   // sending entire uncompressed file in response to add request
            StateSendingCompressedFile,// sending entire compressed file in response to add request
            StateSendingSync,         // sending a diff file
        };

        // The read buffer size.
        private const int BufferSize = 40960;
        // The read timeout in milliseconds.  Reset to 30 seconds when we go back to waiting for next receive request.
        private const int ReadTimeout = 30000;

        /// <summary>
        /// Scratch buffer shared by whole-file reads, which use up to BufferSize bytes per send,
        /// and by the diff encoder, which fills only its first few thousand bytes per chunk.
        /// </summary>
        private byte[] _buffer = new byte[BufferSize];
        /// <summary>
        /// Number shown in ClassName and in log prefixes to tell instances apart.
        /// </summary>
        public ulong Index;

        /// <summary>
        /// Count of WaitForServerResponse retries, reset by ResetSession and ResetForNextFile; once
        /// it reaches 10 the file list reply is sent without further waiting.
        /// </summary>
        ulong _numWaits;
        Connection _connection;
        Peer _peer;
        File _file;
        /// <summary>
        /// Team id of the last file handled, kept by ResetForNextFile so GetTeamUniqueId can still
        /// answer after _file is cleared.
        /// </summary>
        ulong _lastFileTeamUniqueId;
        ActiveFileTransfer _activeTransfer;
        /// <summary>
        /// Local full path of _file, set by BeginRsyncRequest or BeginAddRequest and emptied on
        /// reset.
        /// </summary>
        string _fileName;
        /// <summary>
        /// Read-ahead window over the file while a diff is built; GetData and GetByte read relative
        /// to its current position.
        /// </summary>
        ReadAhead _syncFile;
        /// <summary>
        /// _ioFile serves uncompressed whole-file sends and _zlibFile compressed ones; GetIoFile
        /// picks between them by _state.
        /// </summary>
        IOFile _ioFile;
        ZlibInDeflate _zlibFile;
        /// <summary>
        /// Weak rolling checksum of the current _syncFile window, carried between
        /// SendNextFileDiffBuffer calls.
        /// </summary>
        uint _checkSum;
        /// <summary>
        /// Number of local bytes already encoded into the diff as matches or literals; once it
        /// equals the file size the diff ends.
        /// </summary>
        long _syncFilePos = 0;
        /// <summary>
        /// Set when the last piece of the current file has been produced; OnWrite then calls
        /// ResetForNextFile instead of sending more.
        /// </summary>
        bool _shutdown;
        /// <summary>
        /// Byte count of the last read in SendNextBuffer; a value below BufferSize marks end of
        /// file.
        /// </summary>
        int _bytesRead = 0;

        /// <summary>
        /// Ids from the peer's file list. _fileListSize is the count announced in the list header
        /// and _fileUIDsReceived the ids read so far, while _gotFileListHeader keeps the 16-byte
        /// header from being parsed twice.
        /// </summary>
        List<ulong> _receivedFileList;
        bool _gotFileListHeader;
        ulong _fileListSize;
        ulong _fileUIDsReceived;
        /// <summary>
        /// Subset of _receivedFileList found locally at its latest version; this is the list
        /// returned to the peer.
        /// </summary>
        List<ulong> _sendFileList;

        /// <summary>
        /// The peer's block checksums for the file being diffed, keyed by weak checksum;
        /// ResetForNextFile drops the table.
        /// </summary>
        CheckSumHashTable _checkSumHashTable;
        /// <summary>
        /// _totalBlocks is the checksum count announced in the sync request and _blocksReceived the
        /// number parsed so far. Each block covers _blockSize bytes of the peer's copy, so block n
        /// starts at n × 500.
        /// </summary>
        long _totalBlocks = 0;
        int _blocksReceived = 0;
        int _blockSize = 500;

        /// <summary>
        /// Handle passed by ref to FileManager.AddTimerCallback for the retry timer that calls
        /// WaitForServerResponse.
        /// </summary>
        System.Threading.CancellationTokenSource _waitForServerResponseTimerConnection;
        FileManager _fileManager;
        WorkspaceManager _workspaceManager;

        /// <summary>
        /// Pending requests in arrival order. The head is the request being served:
        /// BeginNextRequest only peeks at it, and ResetForNextFile dequeues it when that transfer
        /// ends.
        /// </summary>
        Queue<SYNC_REQUEST64> _requestedFiles = new Queue<SYNC_REQUEST64>();
        /// <summary>
        /// Current step of the state machine; OnRead and OnWrite dispatch on it.
        /// </summary>
        FileSendState _state;


        /// <summary>
        /// Sets every counter and flag to its starting value and allocates the three readers and
        /// both id lists once, so one instance can serve several sessions. No connection is
        /// attached yet, so OnIncomingFileRequest must run before any method that touches
        /// _connection or _peer.
        /// </summary>
        public FileSender(FileManager fileManager, WorkspaceManager workspaceManager)
        {
            _fileManager = fileManager;
            this._workspaceManager = workspaceManager;

            _totalBlocks = 0;
            _blocksReceived = 0;
            _blockSize = 500;

            _gotFileListHeader = false;
            _lastFileTeamUniqueId = 0;
            _fileUIDsReceived = 0;
            _fileListSize = 0;
            _state = FileSendState.StateReceivingFileList;

            _checkSumHashTable = null;

            _shutdown = false;
            _bytesRead = 0;
            _syncFilePos = 0;

            _checkSum = 0;
            Index = 0;

            _numWaits = 0;

            // we'll be recycled, so make a new one that we'll reuse.
            _syncFile = new ReadAhead();
            _ioFile = new IOFile();
            _zlibFile = new ZlibInDeflate();

            _receivedFileList = new List<ulong>();
            _sendFileList = new List<ulong>();
        }

        /// <summary>
        /// Closes whichever of the three readers is still open; the checksum table reference is
        /// simply dropped.
        /// </summary>
        ~FileSender()
        {
            if (_checkSumHashTable != null)
            {
                _checkSumHashTable = null;
            }
            if (_ioFile.IsOpen())
            {
                _ioFile.Close();
            }
            if (_zlibFile.IsOpen())
            {
                _zlibFile.Close();
            }
            if (_syncFile.IsOpen())
            {
                _syncFile.Close();
            }
        }

        public string ClassName()
        {
            return "FileSender " + Index.ToString();
        }

        /// <summary>
        /// Installs an empty Connection.Callback so this object's handlers are detached, then shuts
        /// down both directions if the connection is still connected. OnIncomingFileRequest must
        /// have run first, because this needs _connection.
        /// </summary>
        public void CleanUp()
        {
            _connection.SetCallback(new Connection.Callback());
            if (_connection.GetConnectionState() == ConnectionState.Connected)
            {
                _connection.Disconnect(System.Net.Sockets.SocketShutdown.Both);
            }
        }

        /// <summary>
        /// Entry point for a new peer connection. It registers each handler of this object, records
        /// the connection and its peer, and calls OnRead at once so data already buffered is
        /// processed in the current state (StateReceivingFileList after construction or
        /// ResetSession).
        /// </summary>
        public void OnIncomingFileRequest(Connection connection)
        {
            Connection.Callback callback = new Connection.Callback();
            callback.OnDisconnect = OnDisconnect;
            callback.OnRead = OnRead;
            callback.OnWrite = OnWrite;
            callback.OnConnectTimeout = OnConnectTimeout;
            callback.OnReadTimeout = OnReadTimeout;
            callback.OnWriteTimeout = OnWriteTimeout;
            callback.ClassName = ClassName();
            _connection = connection;
            _connection.SetCallback(callback);
            _peer = _connection.GetConnectedPeer();
            OnRead(connection);
        }

        public void HandleFileDeleted(ulong uniqueId)
        {
            // if we're actively sending the file when it gets deleted, we are unable to recover
            // and must kill the connection
            if (_file != null && _file.UniqueId == uniqueId)
            {
                // All three readers are closed because, depending on the request, any of them may
                // hold this file open.
                if (_ioFile.IsOpen())
                {
                    _ioFile.Close();
                }
                if (_zlibFile.IsOpen())
                {
                    _zlibFile.Close();
                }
                if (_syncFile.IsOpen())
                {
                    _syncFile.Close();
                }

                DebugLog("Received file delete event for " + uniqueId.ToString() + " while sending it.  Disconnecting.");
                Disconnect(System.Net.Sockets.SocketShutdown.Both);
            }
        }

        // Accessors
        public FileSendState GetState()
        {
            return _state;
        }
        /// <summary>
        /// Requires a current file; _file is null between transfers.
        /// </summary>
        public ulong GetFileUniqueId()
        {
            return _file.GetUniqueId();
        }
        public long GetFileSize() { return _file.FileSize; }
        public bool IsProxyConnection()
        {
            return (_connection != null && _connection.IsProxyConnection());
        }
        /// <summary>
        /// Falls back to the team of the previous file, so callers still get a team while no file
        /// is in progress.
        /// </summary>
        public ulong GetTeamUniqueId()
        {
            if (_file != null)
            {
                return _file.TeamUniqueId;
            }
            return _lastFileTeamUniqueId;
        }

        public bool IsDirectConnection() { return _connection != null && _connection.IsDirectConnection(); }
        public bool IsStuntConnection() { return _connection != null && _connection.IsStuntConnection(); }

        /// <summary>
        /// Sends an ADD_RESPONSE64 with command 48 for the current file and StartPos 0. Callers
        /// follow it with ResetForNextFile, which drops the request. _file must be set.
        /// </summary>
        public void SendTryOtherResponse()
        {
            ADD_RESPONSE64 response = new ADD_RESPONSE64
            {
                TaskType = 48,
                FileUniqueId = _file.UniqueId,
                FileSize = (ulong)_file.FileSize,
                StartPos = 0
            };

            byte[] toSend = Utilities.StructToArray(response);
            if (!_connection.Send(toSend, null, false, false, null, false))
            {
                AddToLog("Send TRY_OTHER Response failed. " + ClassName() + ".  SendTryOtherResponse()", true);
                return;
            }
        }

        /// <summary>
        /// Used in determining how many outgoing connections we currently have open.
        /// </summary>
        public bool IsStillActive() { return _connection != null && !_connection.IsComplete(); }

        /// <summary>
        /// Publishes a started upload to FileManager. DirectedSendConnection maps to a direct
        /// transfer, the two stunt connection types to a stunt transfer, and every other type to a
        /// proxy transfer. The object is kept in _activeTransfer so progress and Finished can be
        /// updated as data goes out.
        /// </summary>
        void CreateActiveTransferStartedEvent()
        {
            _activeTransfer = new ActiveFileTransfer(_file.FileSize);
            _activeTransfer.Filename = _file.GetFullPathName();
            _activeTransfer.Direction = TransferDirection.UploadTransfer;
            _activeTransfer.TeamUniqueId = _file.TeamUniqueId;
            _activeTransfer.PeerUniqueId = _peer.UniqueId;
            _activeTransfer.ConnectionType = (_connection.GetConnectionType() == ConnectionType.DirectedSendConnection) ? TransferType.DirectTransfer :
                ((_connection.GetConnectionType() == ConnectionType.StuntRequestConnection || _connection.GetConnectionType() == ConnectionType.StuntRespondConnection) ? TransferType.StuntTransfer : TransferType.ProxyTransfer);

            ActiveTransferEvent e = new ActiveTransferEvent();
            e.Event = EventType.ActiveTransferStarted;
            e.ActiveTransfer = _activeTransfer;
            _fileManager.ActiveTransferStarted(e);
        }

        /// <summary>
        /// Returns the plain reader only in StateSendingEntireFile; every other state,
        /// StateSendingCompressedFile included, gets the zlib reader. SendEntireFile and
        /// SendNextBuffer must run under the same state so they open and read the same object.
        /// </summary>
        IOFile GetIoFile()
        {
            if (_state != FileSendState.StateSendingEntireFile)
            {
                return _zlibFile;
            }
            return _ioFile;
        }

        /// <summary>
        /// Sends one buffer of a whole-file transfer, and OnWrite calls it again until _shutdown is
        /// set. A read shorter than BufferSize marks the last piece: a 100000-byte file reads
        /// 40960, 40960 and 18080 bytes, and the third read sets _shutdown, which is also passed to
        /// OverlapSend. When the size is an exact multiple of BufferSize, the final read returns 0
        /// bytes and an empty last piece is sent.
        /// </summary>
        void SendNextBuffer()
        {
            IOFile file = GetIoFile();

            // Reached when a previous call already ended the file, so only the move to the next
            // request is left.
            if (_shutdown)
            {
                ResetForNextFile();
            }
            else
            {
                if (!file.Read(_buffer, BufferSize, ref _bytesRead, 0))
                {
                    Logger.Add("Error reading file " + _fileName, false, true);
                    Disconnect(System.Net.Sockets.SocketShutdown.Both);
                    return;
                }

                // Progress is recorded from the reader's position before the reader is closed.
                if (_bytesRead < BufferSize)
                {
                    _activeTransfer.TotalDataTransferred(file.GetPosition());
                    _activeTransfer.Finished = true;
                    file.Close();
                    _shutdown = true;
                    DebugLog("Done sending " + _file.UniqueId.ToString());
                }
                _connection.OverlapSend(Utilities.SubArray(_buffer, 0, _bytesRead), null, _shutdown, false, null, 0, true);
            }
            // Progress update for buffers that are not the last; the last one was recorded above
            // before Close.
            if (!_shutdown && file.IsOpen())
            {
                _activeTransfer.TotalDataTransferred(file.GetPosition());
            }
        }

        void AddToLog(string message, bool error)
        {
            Logger.Add("FileSender " + Index.ToString() + ": " + message, false, error);
        }

        void DebugLog(string message)
        {
            Logger.DebugOutput("FileSender " + Index.ToString() + ": " + message);
        }

        //
        // Finite state machine methods
        //
        void ReceiveFileList()
        {
            // files list can be split among several 
            // calls to this method. Need to store how
            // many available on first call and use 
            // that for comparison on latter calls.

            int fileIdLength = 8;
            // Wire layout: a 16-byte header holding two 8-byte values, the second being the
            // announced count, then 8-byte ids ended by a 0 id. An id is read only when 8 bytes
            // are buffered, so a partial id stays on the connection for the next OnRead.
            byte[] buffer = new byte[fileIdLength];
            ulong fileId;

            // check to see how many data available to avoid getting blocked
            if (!_gotFileListHeader && _connection.GetDataSize() >= (2 * fileIdLength))
            {
                // Both header values are consumed together only once all 16 bytes are present, so
                // the header is never half-read.
                _connection.GetData(ref buffer, fileIdLength, true);
                fileId = BitConverter.ToUInt64(buffer, 0);

                _connection.GetData(ref buffer, fileIdLength, true);
                _fileListSize = BitConverter.ToUInt64(buffer, 0);
                _gotFileListHeader = true;

                DebugLog("Got file list header, waiting for " + _fileListSize.ToString() + " files.");
            }

            // return if still not received the header
            if (!_gotFileListHeader)
            {
                return;
            }

            ulong fileUniqueId = 0;
            bool gotAllFiles = false;
            // read available file UIDs and add to our list
            while (_connection.GetDataSize() >= fileIdLength && _fileUIDsReceived <= _fileListSize && !gotAllFiles)
            {
                // Reading stops at the 0 terminator, which is consumed but not stored.
                _connection.GetData(ref buffer, fileIdLength, true);
                fileUniqueId = BitConverter.ToUInt64(buffer, 0);
                if (fileUniqueId == 0)
                {
                    gotAllFiles = true;
                    break;
                }
                _receivedFileList.Add(fileUniqueId);
                _fileUIDsReceived++;
            }

            // still have files to come
            if (!gotAllFiles)
            {
                // No terminator yet: stay in this state, and the next OnRead continues from the
                // counters kept in fields.
                _state = FileSendState.StateReceivingFileList;
                return;
            }

            // received fewer file ids than expected
            if (_fileUIDsReceived < _fileListSize)
            {
                // The terminator came before the announced count, so stay here and keep waiting.
                _state = FileSendState.StateReceivingFileList;
                DebugLog("Waiting for more requests, received " + _fileUIDsReceived.ToString() + " / " + _fileListSize.ToString());
                return;
            }

            if (_fileUIDsReceived == _fileListSize)
            {
                // send file list response
                SendFileListResponse();
                // The state moves to StateSentFileList even when SendFileListResponse has deferred
                // its reply to a timer, so requests that arrive meanwhile are parsed by
                // ProcessRequest.
                _state = FileSendState.StateSentFileList;
            }
        }

        /// <summary>
        /// Builds the reply from the requested ids that are found locally and pass IsLatest(false).
        /// When the flag is true and a requested id is missing, it may return without replying and
        /// arm a 2000 ms timer; that timer calls WaitForServerResponse, which calls this again. The
        /// reply is a QUERY_FILES_RESPONSE with command 10 and NumFiles. The ids follow as 8-byte
        /// values only when NumFiles is nonzero, so an empty list goes out as the header alone.
        /// </summary>
        void SendFileListResponse(bool checkIfWaitingForServerUpdateResponse = true)
        {
            // set up sendFileList.  For files we still have, make sure we still have everything after last pending
            // update, if any.
            _sendFileList.Clear();

            if (_receivedFileList.Count > 0)
            {
                List<File> files;
                // A false result is only logged; whatever files were found are still used.
                if (!_fileManager.GetFiles(out files, _receivedFileList))
                {
                    DebugLog("Unable to find all requested file UniqueIds");
                }
                foreach (File file in files)
                {
                    if (file.IsLatest(false))
                    {
                        _sendFileList.Add(file.UniqueId);
                    }
                }
            }

            // if the client requested a file that we don't have, wait a few seconds to see if we get it.
            // this can occur if the server sends us an add or delete message for the file, and we haven't
            // finished recording in the database.  This can also occur for renamed files, which will
            // happen if someone renames a file while a transfer is occurring.
            // we only want the check the files if the file count doesn't match the count in the
            // request.  Multiple calls to this function can happen, so only the first one should use
            // the server pending checks.

            if (checkIfWaitingForServerUpdateResponse && _receivedFileList.Count > _sendFileList.Count)
            {
                // find the file that we don't have
                foreach (ulong id in _receivedFileList.Except(_sendFileList).ToList())
                {
                    // get the file, if we have it
                    File file;
                    // Three cases defer the reply: the file exists but its update is still in
                    // progress; it exists and LocalModifiedDate parses to under 10 seconds before
                    // UtcNow; or it is unknown while FileManager reports new files pending. A file
                    // that exists but fits neither of the first two cases is passed over, as is
                    // one whose date does not parse.
                    if (_fileManager.GetFile(out file, id, false))
                    {
                        // haven't received the completed update response event
                        if (file.IsUpdateInProgress())
                        {
                            string message = "Peer asked for file " + file.UniqueId.ToString() + ", but haven't received update response from server yet, starting timer to wait for server response";
                            DebugLog(message);
                            // Each deferral returns at once, so only the first missing id that
                            // needs a wait arms the timer.
                            _fileManager.AddTimerCallback(2000, ref _waitForServerResponseTimerConnection, WaitForServerResponse);
                            return;
                        }
                        // finished the update response event, but haven't finished updating the file yet
                        DateTime prevAddFinishedDate;
                        if (!DateTime.TryParse(file.LocalModifiedDate, out prevAddFinishedDate))
                        {
                            continue;
                        }
                        // Example: a file modified 4 seconds ago gives 4 < 10, so the reply waits;
                        // one modified 15 seconds ago is passed over.
                        if ((DateTime.UtcNow - prevAddFinishedDate).TotalSeconds < 10)
                        {
                            string message = "Peer asked for file " + file.UniqueId.ToString() + ", but file was recently modified, starting timer to try again in 2 seconds";
                            DebugLog(message);
                            _fileManager.AddTimerCallback(2000, ref _waitForServerResponseTimerConnection, WaitForServerResponse);
                            return;
                        }
                        continue;
                    }

                    // if we have pending items to add, but don't have the file, we may be in the process of adding, so wait for the
                    // server queue to finish before telling peer we don't have it.
                    if (_fileManager.AreNewFilesPending())
                    {
                        string message = "Peer asked for file " + id.ToString() + ", but don't have it, but waiting for responses for adding new file from server, so starting timer to wait for server response before replying to peer.";
                        DebugLog(message);
                        _fileManager.AddTimerCallback(2000, ref _waitForServerResponseTimerConnection, WaitForServerResponse);
                        return;
                    }
                }
            }

            byte[] toSend = Utilities.StructToArray(new QUERY_FILES_RESPONSE() { TaskType = 10, NumFiles = (uint)_sendFileList.Count });
            if (_sendFileList.Count > 0)
            {
                if (!_connection.Send(toSend, null, false, false, null, false))
                {
                    AddToLog("Send failed. " + ClassName(), true);
                    return;
                }

                // send the file list
                ulong[] sendFileArray = new ulong[_sendFileList.Count];
                for (int i = 0; i < _sendFileList.Count; i++)
                {
                    sendFileArray[i] = _sendFileList[i];
                }
                // Ids go out as raw 8-byte values in _sendFileList order, so three ids make 24
                // bytes.
                toSend = new byte[sendFileArray.Length * sizeof(ulong)];
                Buffer.BlockCopy(sendFileArray, 0, toSend, 0, toSend.Length);
                if (!_connection.Send(toSend, null, true, false, null, false))
                {
                    AddToLog("Send failed. " + ClassName(), true);
                    return;
                }
                // The 30-second read timeout is restored after the reply, since the connection now
                // waits for requests.
                _connection.SetReadTimeout(ReadTimeout);
            }
            else
            {
                if (!_connection.Send(toSend, null, true, false, null, false))
                {
                    AddToLog("Send failed. " + ClassName(), true);
                    return;
                }
                _connection.SetReadTimeout(ReadTimeout);
            }
        }

        /// <summary>
        /// Parses one request from the buffered data, then calls OnRead again while data remains,
        /// so several requests arriving in one read are handled in turn. The first byte is peeked,
        /// not consumed, so an incomplete request stays in the buffer. A 0 byte ends the session
        /// through FileManager and is left unconsumed.
        /// </summary>
        void ProcessRequest()
        {
            if (_connection.GetDataSize() == 0)
            {
                DebugLog("ProcessRequest returned because there is no data");
                return;
            }

            byte[] nextCmdBuffer = new byte[1];
            _connection.PeekData(ref nextCmdBuffer, 1);
            byte nextCmd = nextCmdBuffer[0];

            // case where received end of transaction command
            if (nextCmd == 0)
            {
                DebugLog("Finished sending files");
                _fileManager.OnFinishedSendingFiles(this, _connection);
                return;
            }
            // no match process until have enough to recognize
            if (_connection.GetDataSize() < Utilities.SizeOfStruct<SYNC_REQUEST64>())
            {
                // Every nonzero command waits here until at least a SYNC_REQUEST64's worth of
                // bytes is buffered.
                return;
            }

            switch (nextCmd)
            {
                case 4:
                {
                    byte[] buffer = new byte[Utilities.SizeOfStruct<SYNC_REQUEST64>()];
                    _connection.GetData(ref buffer, buffer.Length, true);
                    SYNC_REQUEST64 syncRequest = Utilities.ArrayToStruct<SYNC_REQUEST64>(buffer, 0);

                    // Requests are only queued here; QueueSyncRequest starts one when none is
                    // running.
                    QueueSyncRequest(syncRequest);
                    break;
                }
                case 1:
                case 45:
                {
                    byte[] buffer = new byte[Utilities.SizeOfStruct<ADD_REQUEST64>()];
                    _connection.GetData(ref buffer, buffer.Length, true);
                    ADD_REQUEST64 addRequest = Utilities.ArrayToStruct<ADD_REQUEST64>(buffer, 0);

                    // Add requests are stored in SYNC_REQUEST64 form so one queue holds both
                    // kinds; BeginNextRequest converts them back.
                    QueueSyncRequest(SYNC_REQUEST64.Convert(addRequest));
                    break;
                }
                case 9:
                    // Command 9 starts a new file list, so queued requests and the list counters
                    // are cleared before it is parsed.
                    ResetSession();
                    ReceiveFileList();
                    break;

                default:
                case 0:
                    // there's been some kind of error.
                    DebugLog("ProcessRequest() has unknown command");
                    // On an unknown command, only the send direction is shut down.
                    Disconnect(System.Net.Sockets.SocketShutdown.Send);
                    return;
            }

            DebugLog("Done responding to receive request");

            // more data to process ?
            if (_connection.GetDataSize() != 0)
            {
                // While the connection is disconnecting and no transfer is running, leftover bytes
                // are left unread.
                if (_connection.GetConnectionState() == ConnectionState.Disconnecting &&
                   _state == FileSendState.StateSentFileList)
                {
                    return;
                }
                // Recursive call: each pass consumes one request, so the call depth grows with the
                // number of requests buffered.
                OnRead(_connection);
            }
        }

        void ReceiveChecksums()
        {
            // are there any checksums?
            if (CreateHashTable())
            {
                DebugLog("Received all checksums.");

                // do the rsync
                if (DoRSync())
                {
                    StartSendFileDiff();
                }
                else
                {
                    DebugLog("Remote peer requested send file diff, but sending compressed file instead, because for this instance it is more efficient.");
                    if (_file.FileSize > 52428800)
                    {

                        //large file, check transferQueue status:
                        String message = "Large file: check how many large files are currently send.";
                        DebugLog(message);
                        if (!_fileManager.AllowLargeFileTransfer(this))
                        {
                            DebugLog("There are currently too many large file transfers via Proxy, do not send file " + _fileName);
                            if (_peer != null)
                            {
                                if (_peer.Version.CompareTo("3.3.000.000") < 0)
                                {
                                    ResetForNextFile();
                                    return;
                                }
                                DebugLog("Send TRY_OTHER_RESPONSE");
                                SendTryOtherResponse();
                                ResetForNextFile();
                                return;
                            }
                        }
                    }

                    // The state must be set before SendEntireFile, so GetIoFile picks the zlib
                    // reader and the response carries command 46.
                    _state = FileSendState.StateSendingCompressedFile;
                    SendEntireFile(0);
                }
            }
        }

        // resets the object to a state that can be recycled.
        void ResetSession()
        {
            // Clears session state before a new file list: the request queue, the list counters
            // and both id lists. It does not close readers or clear _file; any active transfer is
            // only marked finished.
            _state = FileSendState.StateReceivingFileList;

            _numWaits = 0;

            // calling reset for next file may interfere with the receiving
            // of the new queue
            if (_activeTransfer != null)
            {
                _activeTransfer.Finished = true;
            }
            while (_requestedFiles.Count > 0)
            {
                _requestedFiles.Dequeue();
            }
            _gotFileListHeader = false;
            _fileUIDsReceived = 0;
            _receivedFileList.Clear();
            _fileListSize = 0;
            _sendFileList.Clear();
        }

        /// <summary>
        /// Opens the file through the read-ahead reader and sends a SYNC_RESPONSE64 (command 5)
        /// carrying the local version and size. It then computes the weak checksum of the first
        /// window, at most _blockSize bytes. An empty file sets _shutdown at once, so only the end
        /// marker follows. The read timeout is set to 0 while sending, and OnWrite continues the
        /// diff in StateSendingSync.
        /// </summary>
        void StartSendFileDiff()
        {
            // open the file
            if (!_syncFile.Create(_fileName, FileAccess.Read, FileShare.ReadWrite, null, FileMode.Open, FileAttributes.Normal, null, false))
            {
                // If the file cannot be opened, the send side is shut down and the request stays
                // at the head of the queue.
                Disconnect(System.Net.Sockets.SocketShutdown.Send);
                return;
            }

            SYNC_RESPONSE64 syncResp = new SYNC_RESPONSE64()
            {
                TaskType = 5,
                FileUniqueId = _file.UniqueId,
                Version = (uint)(_file.LocalVersion),
                Size = (ulong)(_syncFile.GetSize())
            };

            byte[] toSend = Utilities.StructToArray(syncResp);
            if (!(_connection.Send(toSend, null, false, false, null, false)))
            {
                AddToLog("Send failed. " + ClassName() + ". StartSendFileDiff()", true);
                return;
            }

            _shutdown = false;
            long bytesToRead = _syncFile.IncrementPosition(0, _blockSize);
            bytesToRead = (_blockSize < bytesToRead) ? _blockSize : bytesToRead;
            _checkSum = FileCheckSum.GetWeakCheckSum(_syncFile.GetData(), (int)bytesToRead);
            if (bytesToRead == 0)
            {
                _shutdown = true;
            }
            _state = FileSendState.StateSendingSync;
            _connection.SetReadTimeout(0);
            SendNextFileDiffBuffer();
        }

        /// <summary>
        /// Encodes the local file against the peer's checksums and sends it in chunks, looping
        /// while OverlapSend returns true; OnWrite calls it again while _shutdown is false. A chunk
        /// holds two kinds of entry. One is a Match struct with Command 254, a FilePosition in the
        /// peer's copy and a Size. The other is a literal run: a length byte followed by that many
        /// raw bytes.
        /// </summary>
        void SendNextFileDiffBuffer()
        {

            byte[] toSend = null;
            do
            {
                long bytesToRead = _syncFile.IncrementPosition(0, _blockSize);
                bytesToRead = (_blockSize < bytesToRead) ? _blockSize : bytesToRead;

                long count = 0;
                Match prevMatch = new Match();
                prevMatch.Command = 0; // not command
                long prevPos = 0;
                var matchSize = Utilities.SizeOfStruct<Match>();
                // Filling stops once count reaches 3840, so each chunk stays near 4096 bytes, well
                // within _buffer.
                while (count + 256 < 4096)
                {
                    // Every local byte has been encoded, so the diff ends.
                    if (_syncFilePos == _file.FileSize)
                    {
                        _shutdown = true;
                        break;
                    }

                    if (_shutdown)
                    {
                        break;
                    }

                    CheckSum cs;
                    // FindCheckSum is given the weak checksum and the window's bytes; on success
                    // cs.FilePosition is where that block sits in the peer's copy.
                    if (_checkSumHashTable.FindCheckSum(_checkSum, _syncFile.GetData(), (int)bytesToRead, out cs))
                    {
                        // A match closes any open literal run.
                        prevPos = 0;
                        // A new Match record is appended when the previous entry was a literal or
                        // there was none.
                        if (prevMatch.Command == 0)
                        {
                            prevMatch = Utilities.ArrayToStruct<Match>(_buffer, (int)count);
                            prevMatch.Command = 254;
                            prevMatch.FilePosition = (int)(cs.FilePosition);
                            prevMatch.Size = (int)(bytesToRead);
                            Buffer.BlockCopy(Utilities.StructToArray(prevMatch), 0, _buffer, (int)(count), matchSize);
                            count += matchSize;
                        }
                        else if (prevMatch.FilePosition + prevMatch.Size == cs.FilePosition)
                        {
                            // A contiguous match grows, in place, the record already at count -
                            // matchSize. Example: {FilePosition 0, Size 500} followed by a match
                            // at 500 becomes {0, 1000} with no new record.
                            prevMatch.Size += (int)(bytesToRead);
                            Buffer.BlockCopy(Utilities.StructToArray(prevMatch), 0, _buffer, (int)(count - matchSize), matchSize);
                        }
                        else
                        {
                            // A match that does not continue the previous one starts a new record
                            // at count.
                            prevMatch = Utilities.ArrayToStruct<Match>(_buffer, (int)(count));
                            prevMatch.Command = 254;
                            prevMatch.FilePosition = (int)(cs.FilePosition);
                            prevMatch.Size = (int)(bytesToRead);
                            Buffer.BlockCopy(Utilities.StructToArray(prevMatch), 0, _buffer, (int)(count), matchSize);
                            count += matchSize;
                        }

                        // After a match the window jumps a whole block, and the weak checksum is
                        // recomputed from scratch rather than rolled.
                        _syncFilePos += bytesToRead;
                        bytesToRead = (int)_syncFile.IncrementPosition(bytesToRead, _blockSize);
                        bytesToRead = (_blockSize < bytesToRead) ? _blockSize : bytesToRead;
                        if (bytesToRead == 0)
                        {
                            _shutdown = true;
                            break;
                        }
                        _checkSum = FileCheckSum.GetWeakCheckSum(_syncFile.GetData(), (int)bytesToRead);
                        if (count + 256 > 4096) // bytes to read
                        {
                            break;
                        }
                    }
                    else
                    {
                        // no match, add to literal
                        prevMatch.Command = 0;
                        // No match: the first byte of the window becomes a literal and the window
                        // slides by one byte.
                        byte currentByte = _syncFile.GetByte(0);
                        // With prevPos 0, a new length byte is reserved at count and starts from
                        // 0.
                        if (prevPos == 0)
                        {
                            prevPos = count;
                            _buffer[prevPos] = 0; // length of literal run, initialized to 0
                            ++count;
                        }

                        // handle rollover so first byte read doesn't get overwritten
                        if (_buffer[prevPos] == 248)
                        {
                            // A run is capped at 248 bytes, and the next length byte goes right
                            // after them. Example: a run whose length byte is at 10 fills bytes 11
                            // to 258, so the new length byte lands at 10 + 249 = 259, which equals
                            // count at that moment.
                            prevPos += 249;
                            _buffer[prevPos] = 0;
                            ++count;
                        }

                        ++_buffer[prevPos];
                        _buffer[count] = currentByte;
                        ++count;
                        ++_syncFilePos;

                        // modify checksum
                        bytesToRead = (int)_syncFile.IncrementPosition(1, bytesToRead);
                        bytesToRead = (_blockSize < bytesToRead) ? _blockSize : bytesToRead;
                        if (bytesToRead == 0)
                        {
                            _shutdown = true;
                            break;
                        }

                        // Rolling update: the low 16 bits (q) sum byte+31 over the window, and the
                        // high 16 bits (s) sum the running q values. Dropping the outgoing byte b
                        // subtracts b+31 from q and window length × (b+31) from s.
                        uint q = 0, s = 0; // intermediate checksum values
                        q = _checkSum & 0xFFFF;
                        s = _checkSum >> 16;
                        q -= currentByte + 31u;
                        s -= (uint)(bytesToRead * (currentByte + 31));
                        // The incoming byte at offset 499 is added only while a full 500-byte
                        // window is available; near end of file the window just shrinks.
                        if (bytesToRead >= 500)
                        {
                            q += _syncFile.GetByte(499) + 31u;
                            s += q;
                        }

                        // Both halves are masked to 16 bits and packed with s in the high half and
                        // q in the low half.
                        _checkSum = (q & 0xFFFF) | ((s << 16) & 0xFFFF0000);
                        if (count + 256 > 4096)
                        {
                            break;
                        }
                    }
                }
                // An empty chunk means nothing was encoded, so the send loop ends.
                if (count == 0)
                {
                    break;
                }

                if (_activeTransfer != null)
                {
                    // Progress follows the read-ahead position.
                    _activeTransfer.TotalDataTransferred(_syncFile.GetPosition());
                }

                // copy into buffer
                toSend = new byte[count];
                Buffer.BlockCopy(_buffer, 0, toSend, 0, toSend.Length);

            } while (_connection.OverlapSend(toSend, null, false, false, null, 0, true));

            // On shutdown, the bytes from _syncFilePos to the end are sent as literal runs. Each
            // read fills up to 248 bytes at offset 1 and the count goes in byte 0, so 600
            // remaining bytes go out as runs of 248, 248 and 104. A lone 0 byte then ends the
            // diff, the reader is closed and the next request starts.
            if (_shutdown)
            {
                // send the rest
                Utilities.Delay(1);
                if (_syncFilePos < _syncFile.GetSize())
                {
                    _syncFile.SetPosition(_syncFilePos, SeekOrigin.Begin);
                    int bytesRemaining = 0;
                    while (true)
                    {
                        _syncFile.Read(_buffer, 248, ref bytesRemaining, 1);
                        if (bytesRemaining == 0)
                        {
                            break;
                        }
                        _buffer[0] = (byte)bytesRemaining;
                        toSend = new byte[1 + bytesRemaining];
                        Buffer.BlockCopy(_buffer, 0, toSend, 0, toSend.Length);
                        if (!_connection.Send(toSend, null, true, false, null, false))
                        {
                            AddToLog("Send failed. " + ClassName() + ". SendNextFileDiffBuffer()", true);
                            return;
                        }

                        if (_activeTransfer != null)
                        {
                            _activeTransfer.TotalDataTransferred(_syncFile.GetPosition());
                        }
                    }
                }
                // signal end
                toSend = new byte[1];
                toSend[0] = 0;

                if (!_connection.Send(toSend, null, true, false, null, false))
                {
                    AddToLog("Send failed. " + ClassName() + ". SendNextFileDiffBuffer()", true);
                    return;
                }
                _syncFile.Close();
                if (_activeTransfer != null)
                {
                    _activeTransfer.Finished = true;
                }

                ResetForNextFile();
            }
        }

        /// <summary>
        /// Parses as many whole 20-byte checksum records as are buffered, each a 4-byte weak key
        /// followed by a 16-byte MD5, and gives record n FilePosition n × _blockSize. Returns true
        /// only once all _totalBlocks records are in. Example: with 10 blocks expected, none read
        /// and 130 bytes buffered, min(130, 200) = 130 rounds down to 120, so six records at
        /// positions 0 to 2500 are read and false is returned. With _totalBlocks 0 it returns true
        /// at once with an empty table.
        /// </summary>
        bool CreateHashTable()
        {
            bool needMore = false;
            if (_checkSumHashTable == null)
            {
                _checkSumHashTable = new CheckSumHashTable();
            }
            if ((_totalBlocks - _blocksReceived) * 20 > _connection.GetDataSize())
            {
                needMore = true;
            }
            // get the max amount of full values
            int bytesToRead = (int)Math.Min(_connection.GetDataSize(), (_totalBlocks - _blocksReceived) * 20);
            bytesToRead = bytesToRead / 20 * 20;
            byte[] buffer = new byte[bytesToRead];
            _connection.GetData(ref buffer, bytesToRead, true);
            // The loop step of 16 plus the i += 4 inside moves each iteration forward 20 bytes.
            for (int i = 0; i < bytesToRead; i += 16)
            {
                CheckSum cs = new CheckSum();
                uint key = (uint)BitConverter.ToInt32(buffer, i);
                i += 4;
                Buffer.BlockCopy(buffer, i, cs.Md5, 0, 16);
                cs.FilePosition = _blocksReceived * _blockSize;
                _checkSumHashTable.Insert(key, cs);
                ++_blocksReceived;
            }
            buffer = null;
            return !needMore;
        }

        /// <summary>
        /// Marks any active transfer finished, then shuts down the given direction, which defaults
        /// to the send side.
        /// </summary>
        void Disconnect(System.Net.Sockets.SocketShutdown how = System.Net.Sockets.SocketShutdown.Send)
        {
            if (_activeTransfer != null)
            {
                _activeTransfer.Finished = true;
            }
            DebugLog("Disconnect()");
            _connection.Disconnect(how);
        }

        bool DoRSync()
        {
            // must be at least 1.6 to support rsync
            if (_peer.Version.CompareTo("1.0.0.6") < 0)
            {
                return false;
            }
            IOFile ioFile = new IOFile();
            if (!ioFile.Create(_fileName, FileAccess.Read, FileShare.ReadWrite, null, FileMode.Open, FileAttributes.Normal, null, false))
            {
                return false;
            }

            const long chunkSizeToParse = 250000;
            const int minFileSize = 500500; // min file size to bother doing this speed test
            const int maxPctDiffToUseRSync = 40;
            long fileSize = ioFile.GetSize();

            if (fileSize < _blockSize)
            {
                ioFile.Close();
                return false;
            }

            if (fileSize < minFileSize)
            {
                ioFile.Close();
                return true;
            }

            // Integer division: a 1,000,000-byte file gives 4 samples, at 0, 250000, 500000 and
            // 750000.
            long readsRequired = fileSize / chunkSizeToParse;
            int hashCount = 0;
            byte[] buffer = new byte[_blockSize * 2];
            int bytes = 0;
            bool skip = false;
            for (long i = 0; i < readsRequired; i++)
            {
                // read the chunk
                ioFile.SetPosition(i * chunkSizeToParse, SeekOrigin.Begin);
                ioFile.Read(buffer, _blockSize * 2, ref bytes, 0);// read 2x blocksize to fill up. eg 1k file, read 1k for hash (buffer[0] to buffer[blocksize-1]) and 1k to roll (buffer[blocksize] to buffer[end])
                // calc initial weak
                uint weakChecksum = FileCheckSum.GetWeakCheckSum(buffer, (int)_blockSize);
                // try to find all the hashes in file
                for (uint j = 1; j <= _blockSize; j++)
                {
                    if (_checkSumHashTable.FindWeakCheckSum(weakChecksum))
                    {
                        hashCount++;
                        break;
                    }
                    // read next byte and recalc rolling
                    uint p = 0, s = 0; // intermediate w hash values
                    // Same rolling update as in SendNextFileDiffBuffer, dropping buffer[j-1] and
                    // adding buffer[j-1+_blockSize].
                    p = weakChecksum & 0xFFFF;
                    s = weakChecksum >> 16;
                    byte thisByte = buffer[j - 1];
                    p -= thisByte + 31u;
                    s -= (uint)_blockSize * (thisByte + 31u);
                    p += (uint)(buffer[((j - 1) + _blockSize)] + 31);
                    s += p;
                    weakChecksum = (p & 0xFFFF) | ((s << 16) & 0xFFFF0000);
                }


                // Early exits: more than 40% of all samples matching decides for a diff, and too
                // few samples left for the rate to reach 40% decides against. With 4 samples, a
                // second hit gives 200/4 = 50 > 40, so true; at i = 3 with no hits, (1 + 0) × 100
                // / 4 = 25 < 40, so false. If neither exit fires, skip stays false.
                if (((hashCount * 100) / readsRequired) > maxPctDiffToUseRSync)
                {
                    skip = true;
                    break;
                }
                if ((((readsRequired - i) + hashCount) * 100) / readsRequired < maxPctDiffToUseRSync)
                {
                    skip = false;
                    break;
                }
            }
            buffer = null;
            ioFile.Close();
            if (!skip)
            {
                AddToLog("RSync requested for " + _fileName + ", but sending whole file instead because files are too different.", false);
            }

            return skip;
        }

        /// <summary>
        /// Sends an ADD_RESPONSE64 header (command 2 when uncompressed, 46 otherwise) with the size
        /// and starting offset. It then opens the reader chosen by GetIoFile, seeks to startPos if
        /// nonzero and sends the first buffer; OnWrite sends the rest. The caller must set _state
        /// first. The read timeout is set to 0 while sending.
        /// </summary>
        void SendEntireFile(long startPos)
        {
            ADD_RESPONSE64 addResponse = new ADD_RESPONSE64();
            if (_state == FileSendState.StateSendingEntireFile)
            {
                addResponse.TaskType = 2;
            }
            else
            {
                addResponse.TaskType = 46;
            }
            addResponse.FileUniqueId = _file.UniqueId;
            addResponse.FileSize = (ulong)_file.FileSize;
            addResponse.StartPos = (ulong)startPos;

            byte[] toSend = Utilities.StructToArray(addResponse);
            if (!_connection.Send(toSend, null, false, false, null, false))
            {
                AddToLog("Send failed. " + ClassName() + ". SendEntireFile()", true);
                return;
            }
            IOFile file = GetIoFile();
            if (!file.Create(_fileName, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, null, FileMode.Open, FileAttributes.Normal, null, true))
            {
                Logger.Add("Unable to open file " + _fileName, false, true);
                Disconnect(System.Net.Sockets.SocketShutdown.Send);
                return;
            }
            // The zlib reader is reset after every open, uncompressed sends included.
            _zlibFile.Reset();

            if (startPos != 0)
            {
                file.SetPosition(startPos, SeekOrigin.Begin);
            }
            _shutdown = false;
            _connection.SetReadTimeout(0);

            DebugLog("Sending file to " + _peer.Username + ": " + _file.UniqueId.ToString() + ", " + _fileName);
            SendNextBuffer();
        }

        /// <summary>
        /// Ends the current request: closes the readers, marks the transfer finished, drops the
        /// checksums and the current file, and dequeues the head of _requestedFiles. If more
        /// requests wait, the next one begins at once, and FileManager is told the session finished
        /// if it cannot be handled. With none left, send-type connections get the 30-second read
        /// timeout back.
        /// </summary>
        void ResetForNextFile()
        {
            _gotFileListHeader = true;
            _state = FileSendState.StateSentFileList;

            _totalBlocks = 0;
            _blocksReceived = 0;

            _numWaits = 0;
            if (_ioFile.IsOpen())
            {
                _ioFile.Close();
            }
            if (_zlibFile.IsOpen())
            {
                _zlibFile.Close();
            }
            if (_syncFile.IsOpen())
            {
                _syncFile.Close();
            }
            if (_activeTransfer != null)
            {
                _activeTransfer.Finished = true;
            }
            _bytesRead = 0;

            if (_checkSumHashTable != null)
            {
                _checkSumHashTable = null;
            }
            if (_file != null)
            {
                _lastFileTeamUniqueId = _file.TeamUniqueId;
            }
            _file = null;
            _fileName = "";
            _syncFilePos = 0;

            // This removes the request that just finished, since BeginNextRequest only peeked at
            // it.
            if (_requestedFiles.Count > 0)
            {
                _requestedFiles.Dequeue();
            }
            else
            {
                DebugLog("ResetForNextFile() attempted to pop an empty requestedFiles list");
            }

            if (_requestedFiles.Count > 0)
            {
                if (!BeginNextRequest())
                {
                    DebugLog("ResetForNextFile() cannot start next transfer");
                    _fileManager.OnFinishedSendingFiles(this, this._connection);
                }
            }
            else if (_connection.GetConnectionType() == ConnectionType.DirectedSendConnection ||
                   _connection.GetConnectionType() == ConnectionType.IncomingDirectedSendConnection ||
                   _connection.GetConnectionType() == ConnectionType.ProxiedSendConnection ||
                   _connection.GetConnectionType() == ConnectionType.StuntSendRequestConnection ||
                   _connection.GetConnectionType() == ConnectionType.StuntSendRespondConnection)
            {
                _connection.SetReadTimeout(ReadTimeout);
            }
        }

        // handlers
        void OnRead(Connection connection)
        {
            // Incoming data is parsed as a file list, a request or checksums, depending on state.
            // StateSendingSync has no case here, so data that arrives while a diff is sent waits
            // in the buffer.
            switch (_state)
            {
                case FileSendState.StateReceivingFileList:
                    ReceiveFileList();
                    break;

                case FileSendState.StateSentFileList:
                    ProcessRequest();
                    break;

                case FileSendState.StateReceivingCheckSums:
                    ReceiveChecksums();
                    break;

                // while sending can still receive.
                case FileSendState.StateSentEntireFile:
                case FileSendState.StateSendingEntireFile:
                case FileSendState.StateSendingCompressedFile:
                    ProcessRequest();
                    break;
            }
        }

        void OnWrite(Connection connection)
        {
            // Each completed write pulls the next buffer of the current transfer, or finishes the
            // request once _shutdown is set.
            if (_state == FileSendState.StateSendingEntireFile || _state == FileSendState.StateSendingCompressedFile)
            {
                if (!_shutdown)
                {
                    SendNextBuffer();
                }
                else
                {
                    ResetForNextFile();
                }
            }
            else if (_state == FileSendState.StateSendingSync)
            {
                if (!_shutdown)
                {
                    SendNextFileDiffBuffer();
                }
                else
                {
                    ResetForNextFile();
                }
            }
        }

        private void OnDisconnect(Connection connection)
        {
            // Events for a connection other than the current one only mark that connection
            // complete. For the current one, the request is ended and FileManager notified; the
            // three timeout handlers below do the same.
            if (connection != _connection)
            {
                connection.SetComplete(true);
                return;
            }
            ResetForNextFile();
            _fileManager.OnFinishedSendingFiles(this, connection);
        }

        private void OnWriteTimeout(Connection connection)
        {
            if (connection != _connection)
            {
                connection.SetComplete(true);
                return;
            }
            ResetForNextFile();
            _fileManager.OnFinishedSendingFiles(this, connection);
        }

        private void OnReadTimeout(Connection connection)
        {
            if (connection != _connection)
            {
                connection.SetComplete(true);
                return;
            }
            ResetForNextFile();
            _fileManager.OnFinishedSendingFiles(this, connection);
        }

        private void OnConnectTimeout(Connection connection)
        {
            if (connection != _connection)
            {
                connection.SetComplete(true);
                return;
            }
            ResetForNextFile();
            _fileManager.OnFinishedSendingFiles(this, connection);
        }

        private void OnReadComplete(Connection connection)
        {
            // receive picked up something
            DebugLog("Received data");
        }

        // sometimes the server will respond to a peer that we don't actually have, or missing files
        // because the server is in the middle of updating a file we don't have.  In this case, we
        // wait for the update response event (which will take a little while), and then check to see
        // whether we have the file after that.  Give up after 10 attempts.
        void WaitForServerResponse()
        {
            // Called by the 2000 ms timer. The 10th call passes false, so the reply goes out with
            // whatever files are held after at most ten timer intervals.
            _numWaits++;
            SendFileListResponse(_numWaits < 10);
        }

        // SYNC REQUEST FUNCTIONS

        // if a request is already being handled, queue it.  Otherwise start handling it.
        void QueueSyncRequest(SYNC_REQUEST64 request)
        {
            // The request is queued even while another runs. It begins at once only if the sender
            // is idle in StateSentFileList; otherwise ResetForNextFile picks it up later.
            _requestedFiles.Enqueue(request);
            DebugLog("Queueing request for " + request.FileUniqueId.ToString());

            if (_state == FileSendState.StateSentFileList)
            {
                BeginNextRequest();
            }
        }

        /// <summary>
        /// Loads the requested file and refuses it, shutting the send side, if it is unknown or not
        /// the latest version. Otherwise it announces the transfer, switches to
        /// StateReceivingCheckSums and parses any checksums already buffered; the rest arrive
        /// through OnRead.
        /// </summary>
        void BeginRsyncRequest(SYNC_REQUEST64 syncRequest)
        {
            _totalBlocks = (long)syncRequest.NumCheckSums;

            // A failed lookup leaves the request at the head of the queue.
            if (!_fileManager.GetFile(out _file, syncRequest.FileUniqueId, false))
            {
                Disconnect(System.Net.Sockets.SocketShutdown.Send);
                return;
            }
            _fileName = _file.GetLocalFullPathName();
            String message;
            if (!_file.IsLatest(false))
            {
                message = "Received file-diff sync request but don't have latest, from " + _peer.Username + ": " + syncRequest.FileUniqueId.ToString() + ", " + _fileName;
                DebugLog(message);
                Disconnect(System.Net.Sockets.SocketShutdown.Send);
                return;
            }

            message = "Received file-diff sync request from " + _peer.Username + ": " + syncRequest.FileUniqueId.ToString();
            DebugLog(message);

            CreateActiveTransferStartedEvent();

            _state = FileSendState.StateReceivingCheckSums;
            ReceiveChecksums();
        }

        /// <summary>
        /// Makes the same checks as BeginRsyncRequest, plus the large-file gate also used in
        /// ReceiveChecksums. Command 1 sends the file uncompressed and 45 sends it through zlib.
        /// StartPos from the request lets the send begin mid-file.
        /// </summary>
        void BeginAddRequest(ADD_REQUEST64 addRequest)
        {
            byte taskType = addRequest.TaskType;

            if (!_fileManager.GetFile(out _file, addRequest.FileUniqueId, false))
            {
                Disconnect(System.Net.Sockets.SocketShutdown.Send);
                return;
            }
            _fileName = _file.GetLocalFullPathName();

            if (!_file.IsLatest(false))
            {
                String message = "Received sync request but don't have latest, from " + _peer.Username + ": " + addRequest.FileUniqueId.ToString() + ", " + _fileName;
                DebugLog(message);
                Disconnect(System.Net.Sockets.SocketShutdown.Send);
                return;
            }

            if (_file.FileSize > 52428800)
            {

                //large file, check transferQueue status:
                String message = "Large file: check how many large files are currently send.";
                DebugLog(message);
                if (!_fileManager.AllowLargeFileTransfer(this))
                {
                    DebugLog("There are currently too many large file transfers via Proxy, do not send file " + _fileName);
                    if (_peer != null)
                    {
                        if (_peer.Version.CompareTo("3.3.000.000") < 0)
                        {
                            ResetForNextFile();
                            return;
                        }
                        DebugLog("Send TRY_OTHER_RESPONSE");
                        SendTryOtherResponse();
                        ResetForNextFile();
                        return;
                    }
                }
            }

            // since we support both add/compressed add add64/compressedadd64, we have to check the id here instead of in fileListenConnection
            if (taskType == 1)
            {
                String message = "Received add request from " + _peer.Username + ": " + addRequest.FileUniqueId.ToString() + ", " + _fileName;
                DebugLog(message);

                _state = FileSendState.StateSendingEntireFile;
            }
            else
            {
                String message = "Handling add compress request from " + _peer.Username + ": " + addRequest.FileUniqueId.ToString() + ", " + _fileName;
                DebugLog(message);

                _state = FileSendState.StateSendingCompressedFile;
            }

            CreateActiveTransferStartedEvent();

            SendEntireFile((long)(addRequest.StartPos));
        }

        // return false if the request wasn't handled
        bool BeginNextRequest()
        {
            // Returns false if the queue is empty or the head has an unrecognised type; the head
            // is never removed here.
            if (_requestedFiles.Count == 0)
            {
                DebugLog("BeginNextRequest() - called while requestedFiles list was empty");
                return false;
            }

            SYNC_REQUEST64 nextRequest = _requestedFiles.Peek();
            switch (nextRequest.TaskType)
            {
                case 4:
                {
                    BeginRsyncRequest(nextRequest);
                    break;
                }
                case 1:
                case 45:
                {
                    BeginAddRequest(ADD_REQUEST64.Convert(nextRequest));
                    break;
                }
                default:
                    DebugLog("BeginNextRequest() - requestedFiles contained an entry with an unknown TaskType");
                    return false;
            }
            return true;
        }
    };
}
