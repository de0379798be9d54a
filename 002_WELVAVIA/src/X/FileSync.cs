/*
 * Downloads files that need syncing from peers over one connection at a time, as a state machine
 * kept in _state. Start finds the teams of the pending files and tries the files' source peer
 * first, then direct, then stunt, then proxy connections. The connection callbacks (OnConnect,
 * OnRead, OnWrite, the time-outs and OnDisconnect) move the machine forward. SendSyncRequest asks
 * the peer which pending files it holds, ProcessResponse records the answer, and
 * ProcessAvailableFiles requests one file at a time, either as an rsync diff or as a whole,
 * possibly compressed, file written to a ".syn" file. FinishCurrentFile checks the MD5 of that
 * file, moves it over the local copy and loops back for the next file. Reset puts unfinished files
 * back in the pending list, tells the peer it is done and releases the connection.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Linq;

namespace WELVAVIA.X
{
    public class FileSync
    {
        /// <summary>
        /// OnRead only does work in Idle, SendRequest, ReceiveResponse, SendingChecksums,
        /// ReceiveFileDiff, ReceiveNewFile and ReceiveCompressedFile; a read in any other state
        /// falls through the switch and consumes nothing.
        /// </summary>
        public enum State {
            Idle,
            SendRequest,
            ReceiveResponse,
            SendingChecksums,
            ReceiveFileDiff,
            ReceiveNewFile,
            ReceiveFileDiff_FROM_SERVER,
            ReceiveCompressedFile,
            WaitNextFile,

            SEND_PROXY_SYNC_REQUEST,
			RECEIVE_PROXY_SYNC_RESPONSE
        };

        /// <summary>
        /// One outstanding file request: the file's id and the state to enter when its transfer
        /// begins. A syncType of Idle marks a request that could not be sent.
        /// </summary>
        private struct QueuedFileSync
        {
            public ulong uniqueId;
            public FileSync.State syncType;
        };

        /// <summary>
        /// Every counter starts at zero and the slot starts Idle. _retryCurrentFileInReset starts
        /// true, so the first Reset puts an interrupted file back in the pending list. index only
        /// labels this slot in log lines and connection callbacks.
        /// </summary>
        public FileSync(EventManager eventManager, int index, FileSyncMap fileSyncList,
        				FileSyncManager fileSyncManager, FileManager fileManager)
        {
            _eventManager = eventManager;
            _fileSyncManager = fileSyncManager;
            _fileManager = fileManager;
            _fileUniqueId = 0;
            _state = State.Idle;
            _gotFileDiffHeader = false;
            GotResponseHeader = false;
            TeamUniqueId = 0;
            _gotAddFileHeader = false;
            _newFileSize = 0;
            _receivingVersion = 0;
            _numBytesReceived = 0;
            _index = index;
            _newFilePosition = 0;
            _lastPercentUpdateTime = DateTime.MinValue;
            _numFilesReceived = 0;
            _cleaningUp = false;
            _startPos = 0;
            _inReset = false;
            _filesNeedingSync = fileSyncList;
            _retryCurrentFileInReset = true;
            _fileReceiveBufferLength = 0;
            _failedConnectionAttempts = 0;
            _reconnectAfterConnect = false;
            _attemptingConnectionType = ConnectionType.DirectConnection;
            _lastPeerWithNoFiles = 0;
            _askedFiles = new List<ulong>();
            _requestedFiles = new Queue<QueuedFileSync>();
            _fileCheckSum = new FileCheckSum();
            _filesToSave = new List<ulong>();
            _syncFile = new IOFile();
            _origFile = new IOFile();
			_zlibFile = new ZlibOutInflate();
        }
		
		~FileSync()
        {
        }        

        public bool IsStateIdle()
        {
            return _state == State.Idle;
        }

        /// <summary>
        /// Each log line gets the "FS &lt;index&gt;: " prefix so lines from different sync slots
        /// can be told apart. error defaults to true, so informational calls pass false.
        /// </summary>
        public void AddToLog(String message, bool error = true)
        {
            Logger.Add("FS " + _index + ": " + message, false, error);
        }
        
        public void DebugLog(String message)
        {
            Logger.DebugOutput("FS " + _index + ": " + message);
        }

        /// <summary>
        /// Returns true when this slot is already busy or a connection attempt has been started.
        /// Returns false when the server is not connected, its end batch has not been found,
        /// nothing needs syncing, or no peer could be tried. Exceptions are logged, the current
        /// file is flagged with an error and the slot is reset.
        /// </summary>
        public bool Start()
        {
            try
            {
                if (!_eventManager.IsConnected())
                {
                    return false;
                }

                // Syncing waits until the server has delivered its end batch; until then Start
                // reports nothing started.
                if (_eventManager.Server != null)
                {
                    if (!_eventManager.Server.EndBatchFound())
                    {
                        return false;
                    }
                }
                else
                {
                    return false; // should never happen as IsConnected() returned true
                }

                // A busy slot counts as started, so calling Start repeatedly never opens a second
                // connection.
                if (_state != State.Idle)
                {
                    return true;
                }

                // The list is refilled from the manager only when it is empty, so the remaining
                // entries keep their order between calls.
                if (_filesNeedingSync.Count == 0)
                {
                    _fileSyncManager.GetFilesNeedingSync(ref _filesNeedingSync);
                }

                if (_filesNeedingSync.Count == 0)
                {
                    return false;
                }

				// The distinct team ids of the pending files, in ascending order; ConnectToPeer
				// visits the teams in that order.
				SortedSet<ulong> teams = new SortedSet<ulong>();
				foreach (File f in _filesNeedingSync) {
                    if(!teams.Contains(f.TeamUniqueId)) {
                        teams.Add(f.TeamUniqueId);
                    }
                }
				
                // Try to find a connected peer first
				if(_fileSyncManager.IsAnyNotConnectedPeerOnline(teams, Peer.PeerConnectionType.DC_UNKNOWN))
				{
					// Even with unconnected peers online, no new connection is made when every
					// pending file changed while online and its source peer is already connected.
					if(!AreMoreConnectionsNecessary())
					{
						return false;
					}
					
                    // Connect to specific source peers first
                    if(ConnectToSourcePeer())
					{
						return true;
					}
					
	                // Connection types are tried from cheapest to most costly. The first attempt
	                // that starts ends Start with true.
	                if (ConnectToPeer(ConnectionType.DirectConnection, teams))
	                {
	                    return true;
	                }

	                if (ConnectToPeer(ConnectionType.StuntRequestConnection, teams))
	                {
	                    return true;
	                }

					// Before proxy is tried, stored files that no online direct peer has are
					// dropped and marked NoOnlinePeers, so the proxy route is only used for the
					// files that remain.
					KickOffStoredFileDownloads();
					if(_filesNeedingSync.Count == 0)
					{
						return false;
					}

	                if (ConnectToPeer(ConnectionType.ProxyRequestConnection, teams))
	                {
	                    return true;
	                }
	                return false;
				}
				else
				{
					// No unconnected peer is online. If no peer of these teams is online at all,
					// the list is emptied so the next Start fetches it from the manager again.
					List<ulong> onlinePeers;
					_eventManager.WorkspaceManager.GetOnlinePeers(teams, out onlinePeers, Peer.PeerConnectionType.DC_UNKNOWN);
					if(onlinePeers.Count == 0)
					{
						_filesNeedingSync.Clear();
					}
				}
            }
            catch (CError e)
            {
                AddToLog(e.GetMessage());
                AddToLog(e.GetWhere());
                SetCurrentFileError();
                Reset();
                if (e.GetWin32ExceptionCode() != 0)
                    throw e;
            }
            catch (Exception e)
            {
                AddToLog("Error in FileSync.Start(): " + e.Message);
                SetCurrentFileError();
                Reset();
            }
            return false;
        }

        /// <summary>
        /// Puts the slot back to Idle. Every queued request and the current file that is still
        /// SyncInProgress is set back to SyncRequired and saved. It is re-added to the pending list
        /// unless the last Disconnect turned retry off or the file is MultiProxy. Then all per-file
        /// counters are cleared, open files are closed and the connection is handed back. The Idle
        /// and _inReset checks make nested calls, for example from a callback fired during the
        /// reset, return at once.
        /// </summary>
        public void Reset()
        {
			DebugLog("FileSync.Reset()");
			
			if(_state == State.Idle) {
				return;
			}
            if (_inReset)
            {
                return;
            }

			// Queued requests are drained before the current file is handled. The head of the
			// queue is often the current file too, so it usually comes back as SyncRequired here
			// already, and the second check then finds it no longer SyncInProgress and does not
			// add it twice.
			while (_requestedFiles.Count > 0)
			{
				File file;
				if (_fileManager.GetFile(out file, _requestedFiles.Peek().uniqueId))
				{
					if (file.SyncStatus == FileSyncStatus.SyncInProgress)
					{
						file.SyncStatus = FileSyncStatus.SyncRequired;
                        file.Save(0);
						if (_retryCurrentFileInReset && !file.MultiProxy)
                        {
                            _filesNeedingSync.Add(file);
                        }
					}
				}
				_requestedFiles.Dequeue();
			}

            _inReset = true;
            _fileCheckSum.Reset();
            _fileReceiveBufferLength = 0;
            _lastPeerWithNoFiles = 0;

            if (_syncPeer != null)
            {
                _syncPeer.SetConnected(false);
            }
            if (_fileUniqueId != 0)
            {
                File file;
                if (_fileManager.GetFile(out file, _fileUniqueId))
                {
                    if (file.SyncStatus == FileSyncStatus.SyncInProgress)
                    {
                        file.SyncStatus = FileSyncStatus.SyncRequired;
                        file.Save(0);
                        if (_retryCurrentFileInReset && !file.MultiProxy)
                        {
                            _filesNeedingSync.Add(file);
                        }
                    }
                }
            }
            // The retry flag set by Disconnect applies to this one reset only and is restored to
            // true afterwards.
            _retryCurrentFileInReset = true;
            _lastReceivedTime = DateTime.Now;
            // Only while the query answer is still pending: every id in that query is dropped from
            // the peer's record. A pending file that changed while online, with this peer as its
            // source, is moved to the end of the list with ChangedWhileOnline cleared.
            // ConnectToSourcePeer looks only at the last entry, so it stops aiming at this peer
            // for that file.
            if (_state == State.ReceiveResponse && _syncPeer != null && _askedFiles.Count > 0)
            {
                string message = "We forget we asked " +
                        _syncPeer.GetPeer().UsernameAndDevice() + " for " + _askedFiles.Count + " files: ";
                foreach (ulong fileUniqueId in _askedFiles)
                {
                    message += fileUniqueId + ", ";
                    // We forget we asked for this file
                    _syncPeer.RemoveFile(fileUniqueId);

                    File file = _filesNeedingSync.Find(x => x.UniqueId == fileUniqueId);
                    if (file != null && file.ChangedWhileOnline && !file.Stored &&
                        file.SourcePeerUniqueId == _syncPeer.GetPeer().UniqueId)
                    {
                        File modifiedFile = file;
                        _filesNeedingSync.Remove(file);
                        modifiedFile.ChangedWhileOnline = false;
                        _filesNeedingSync.Add(modifiedFile);
                    }
                }
                DebugLog(message);
            }
			
			// Deferred saves are flushed before the current file reference is cleared.
			SaveQueuedFiles();
            _reconnectAfterConnect = false;
            _startPos = 0;
            _numFilesReceived = 0;
			_file = null;			
            _lastPercentUpdateTime = DateTime.MinValue;
            _newFilePosition = 0;
            _syncPeer = null;
            if (_activeTransfer != null)
            {
                _activeTransfer.Finished = true;
            }

            TeamUniqueId = 0;
            _fileUniqueId = 0;
            _fileName = String.Empty;
            GotResponseHeader = false;
            NumPeerAvailableFiles = 0;
            _gotFileDiffHeader = false;
            _numCommands = 0;
            _numBytesReceived = 0;
            _askedFiles.Clear();
            _receivingVersion = 0;
            _gotAddFileHeader = false;
            _newFileSize = 0;
            _syncFile.Close();
            _zlibFile.Close();
            _origFile.Close();

            // The one-byte FILE_SYNC_COMPLETE message is sent only over a usable link. Proxy
            // connections also need ProxyState.Connected; direct and stunt connections only need
            // IsConnected; other types get no message. The connection is then always returned to
            // the ConnectionManager and forgotten.
            if (_connection != null)
            {
                byte[] buffer = new byte[] {(byte)TaskType.FILE_SYNC_COMPLETE};
	            Connection connection = _connection;
                bool finally_sendZeroCommand = false;
	            // Send a zero command to let the other side know we are done
	            if (connection.IsConnected())
	            {
	                if (connection.GetConnectionType() == ConnectionType.ProxyRequestConnection ||
	                    connection.GetConnectionType() == ConnectionType.ProxyResponseConnection)
	                {
	                    if (connection.GetProxyState() == ProxyState.Connected)
	                    {
	                       	finally_sendZeroCommand = true;
	                    }
	                }
	                // Direct connection
                    else if (connection.GetConnectionType() == ConnectionType.DirectConnection ||
                        connection.GetConnectionType() == ConnectionType.StuntRequestConnection)
	                {
	                    finally_sendZeroCommand = true;
	                }
	            }

	            if(finally_sendZeroCommand) {
	                DebugLog("Sending 0 done command");
	                if (!connection.Send(buffer, null, true))
	                    DebugLog("Info: connection.Send failed in Reset()");
	            }

	            if (connection != null)
	            {
	                ConnectionManager.Instance.OnFinishedWithConnection(connection);
	            }
	            _connection = null;
            }
			
			_state = State.Idle;
			_inReset = false;
        }

        /// <summary>
        /// Shuts the given side of the socket (receive by default) and forgets the connection.
        /// retryCurrentFile is stored for the next Reset, which then decides whether the
        /// interrupted file goes back to the pending list. With no connection, nothing changes, not
        /// even the flag.
        /// </summary>
        public void Disconnect(SocketShutdown how = SocketShutdown.Receive, bool retryCurrentFile = true)
        {
            if (_connection != null)
            {
            	_retryCurrentFileInReset = retryCurrentFile;
            	_connection.Disconnect(how);
				_connection = null;
            }
        }

        public String ClassName()
        {
            return "FS " + _index;
        }

        public File GetCurrentFile()
        {
            return _file;
        }

        /// <summary>
        /// Disconnects only a connection in the Connected state. In any other state the reference
        /// is kept, so a later Reset still hands it back.
        /// </summary>
        public void CleanUp()
        {
            if (_connection != null)
            {
                if (_connection.GetConnectionState() == ConnectionState.Connected)
                {
                    _connection.Disconnect(SocketShutdown.Both);
                    _connection = null;
                }
            }
        }

        public bool IsFileBeingSynced(File file)
        {
            return _fileUniqueId == file.UniqueId;
        }

        /// <summary>
        /// Reacts to a file being deleted or excluded while this slot may be working on it.
        /// GetIoFile picks the file being written: _syncFile in ReceiveNewFile and the inflater
        /// otherwise. While the query answer is pending, only the id and its asked entry are
        /// dropped and the exchange goes on. During a transfer the partial file is deleted and the
        /// slot restarts. Other states ignore the call.
        /// </summary>
        public void HandleFileDeleted(ulong fileUniqueId)
        {
            IOFile ioFile = GetIoFile();
            switch (_state)
            {
                case State.Idle:
                    break;
                case State.ReceiveResponse:
                    {
                        if (_fileUniqueId == fileUniqueId)
                        {
                            if (ioFile.IsOpen())
                            {
                                ioFile.Close(); 
                                IOFile.Delete(ioFile.Filename(), true, false);
                            }
                            DebugLog("File deleted or added to no-sync list while about to sync it");
                            // With the id cleared, the file is no longer treated as current, and
                            // ProcessResponse will not list it among the files the peer lacks.
                            _fileUniqueId = 0;

                            // We forget we asked for this file
                            _askedFiles.Remove(fileUniqueId);
                        }
                        break;
                    }
                case State.SendingChecksums:
                case State.ReceiveFileDiff:
                case State.ReceiveNewFile:
                case State.ReceiveCompressedFile:
                case State.RECEIVE_PROXY_SYNC_RESPONSE:
                    {
                        if (_fileUniqueId == fileUniqueId)
                        {
                            if (ioFile.IsOpen())
                            {
                                ioFile.Close();
                                IOFile.Delete(ioFile.Filename(), true, false);
                            }
                            DebugLog("File deleted or modified, or added to no-sync list while syncing it");
                            // Clearing the id before Reset keeps Reset from putting the deleted
                            // file back in the pending list.
                            _fileUniqueId = 0;
                            Reset();
                            Start();
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// If the renamed file is being received into an open partial file, that file is closed,
        /// moved to "&lt;new full path&gt;.syn", reopened in Open mode and positioned at its end so
        /// further writes append. For example, after 3000 bytes of a.txt, a.txt.syn becomes
        /// b.txt.syn and writing goes on at 3000. Returns true only when the move succeeded; the
        /// slot is not reset either way.
        /// </summary>
        public bool HandleFileRenamed(ulong fileUniqueId)
        {
            if (_fileUniqueId == fileUniqueId)
            {
                IOFile ioFile = GetIoFile();
                if (ioFile.IsOpen())
                {
                    ioFile.Close();
                    string newFilename = _file.GetFullPathName() + ".syn";
                    if (IOFile.Rename(ioFile.Filename(), newFilename, 0, false))
                    {
                        ioFile.Create(newFilename, 
                        	System.IO.FileAccess.Write, 
                        	System.IO.FileShare.Read, 
                        	null, 
                        	System.IO.FileMode.Open,
                        	System.IO.FileAttributes.Normal,
                        	null,
                        	true);
                        ioFile.SetPosition(0, System.IO.SeekOrigin.End);
                        DebugLog("File '" + ioFile.Filename() + "' was renamed to '" + newFilename + "' while syncing it.");
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// When a direct route opens to the peer being used while a proxy connection is in use or
        /// being attempted, _reconnectAfterConnect is set. The next OnConnect then drops the new
        /// connection and restarts, so Start can pick the direct route. Direct or stunt sessions
        /// are left alone.
        /// </summary>
        public void HandlePeerDirectConnectAvailable(ulong peerUniqueId)
        {
            if (_syncPeer == null)
            {
                return;
            }
            if (_syncPeer.GetPeer().UniqueId == peerUniqueId &&
                _state != State.Idle)
            {
                if (_connection != null)
                {
                    if (_connection.GetConnectionType() == ConnectionType.ProxyRequestConnection)
                    {
                        _reconnectAfterConnect = true;
                        DebugLog("Direct connection now available to " + _syncPeer.GetPeer().UsernameAndDevice() +
                                 ", but Proxy connection is in progress. Will retry once this connection completes.");
                    }
                }
                else
                {
                    if (_attemptingConnectionType == ConnectionType.ProxyRequestConnection)
                    {
                        _reconnectAfterConnect = true;
                        DebugLog("Direct connection now available to " + _syncPeer.GetPeer().UsernameAndDevice() +
                                 ", but another connection attempt is in progress. Will retry once this connection completes.");
                    }
                }
            }
        }

		/// <summary>
		/// Called once a connection attempt succeeds. ConnectToPeer has already set SendRequest, so
		/// the final OnRead sends the file query at once. A successful connect clears the count of
		/// failed attempts.
		/// </summary>
		private void OnConnect(Connection connection)
		{
            // If a proxy connection is already held, the slot is reset and forced back to
            // SendRequest before it takes the new connection. Reset leaves it Idle, and OnRead
            // would otherwise do nothing.
            if (_connection != null && _connection.IsProxyConnection())
            {
                // Already using another connection, that's bad!
                AddToLog("OnConnect(). There is already a proxy connection. Stop this proxy connection.", false);

                Reset();
                _state = State.SendRequest;
            }
			_connection = connection;
            _failedConnectionAttempts = 0;
            // The new connection is dropped right away by the reset; Start then chooses the route
            // again now that a direct connection is known to be possible.
            if (_reconnectAfterConnect)
            {
                AddToLog("Connected successfully, but a direct connection has become available. Will reconnect.", false);
                Reset();
                Start();
                return;
            }
			OnRead(_connection);
		}
		
		/// <summary>
		/// The read time-out, armed at 120000 after each request, restarts the whole sync. A
		/// connection other than the current one is released here, because Reset only releases
		/// _connection.
		/// </summary>
		private void OnReadTimeout(Connection conn)
		{
            AddToLog("Time-out in FileSync.  Starting over.");
            TimeSpan difference = DateTime.Now - _lastReceivedTime;
            AddToLog("Didn't receive data for " + difference.TotalMilliseconds + " ms");

            if (conn != _connection)
            {
	            ConnectionManager.Instance.OnFinishedWithConnection(conn);
            }
            if(_numBytesReceived != 0)
            {
                AddToLog("Received " + _numBytesReceived + " of " + _newFileSize + " bytes before time-out");
                long size = GetIoFile().GetSize();
                AddToLog("Filesize is " + size); 
            }
            
            // The current file is set to SyncRequired before Reset runs, so Reset's SyncInProgress
            // check skips it and it is re-added to the pending list just once, here.
            File file;
            if (_fileUniqueId != 0 && _fileManager.GetFile(out file, _fileUniqueId))
            {   // If we are syncing this file, mark it as required to sync again
                file.SyncStatus = FileSyncStatus.SyncRequired;
                file.Save(0);
                if (!file.MultiProxy)
                {
                    _filesNeedingSync.Add(file);
                }
            }
            Reset();
            Start();
		}
		
		/// <summary>
		/// Counts consecutive failed connects. The sixth one in a row (the count goes from 5 to 6,
		/// which is more than 5) zeroes the count and resets without Start, so syncing resumes only
		/// on a later Start call. Otherwise the peer's reachability is updated, and Reset plus
		/// Start try again.
		/// </summary>
		private void OnConnectTimeout(Connection conn)
		{
			AddToLog("Connect time-out in FileSync. Starting over.");
            if (conn != null)
            {
	            ConnectionManager.Instance.OnFinishedWithConnection(conn);
            }
            _failedConnectionAttempts++;
            if (_failedConnectionAttempts > 5)
            {
                _failedConnectionAttempts = 0;
                Reset();
                return;
            }
            if (_syncPeer != null)
            {
                Peer peer = _syncPeer.GetPeer();
                if (peer != null && peer.UniqueId != 0)
                {
                    // A failed direct attempt to a peer recorded as directly connectable marks it
                    // DC_CANT_CONNECT and starts discovery again for all peers.
                    if (_attemptingConnectionType == ConnectionType.DirectConnection && peer.GetConnectionType() == ConnectionType.DirectConnection)
                    {
                        DebugLog("FileSync.OnConnectTimeout. Set Connection type of peer" + peer.UsernameAndDevice() + " to DC_CANT_CONNECT");
                        peer.SetConnectionType(Peer.PeerConnectionType.DC_CANT_CONNECT);
                        peer.NeedsDiscovering = true;
                        DiscoverPeer.StartAll();
                    }
                    // If we are currently stunting, mark the peer as disconnectable, unless discovery has
                    // found it directly reachable meanwhile
                    else if (_attemptingConnectionType == ConnectionType.StuntRequestConnection &&
                             peer.CanConnectTo != Peer.PeerConnectionType.DC_CANT_CONNECT &&
                             peer.CanConnectTo != Peer.PeerConnectionType.DC_DIRECT_CONNECT)
                    {
                        DebugLog("FileSync.OnConnectTimeout. Set Connection type of peer" + peer.UsernameAndDevice() + " to DC_CANT_CONNECT");
                        peer.SetConnectionType(Peer.PeerConnectionType.DC_CANT_CONNECT);
                        peer.Save(false);
                    }
                }
            }
			Reset();
			Start();
		}
		
		/// <summary>
		/// Dispatches incoming data, or a first step, by state. It runs from the connection's read
		/// callback and is also called directly by OnConnect and ProcessAvailableFiles. It has the
		/// same error handling as Start: the current file is flagged, the slot is reset, and only a
		/// CError carrying a Win32 code is rethrown.
		/// </summary>
		private void OnRead(Connection conn)
        {
            try
            {
                if (_connection == null)
                {
                    AddToLog("FileSync.OnRead, _connection is null");
                    return;
                }
                switch (_state)
                {
                    case State.Idle:
                        AddToLog("OnRead called for Idle FileSync");
                        break;
                    case State.SendRequest:
                        SendSyncRequest();
                        break;
                    case State.ReceiveResponse:
                        ProcessResponse();
                        break;
                    case State.SendingChecksums:
                        // Checksums can also be pushed from here. Once all have been sent, the
                        // diff files are opened and the slot waits for the diff.
                        if (SendNextCheckSumBlocks())
                        {
                            CreateFileDiffFiles();
                        }
                        break;
                    case State.ReceiveFileDiff:
                        ReceiveFileDiff();
                        break;
                    case State.ReceiveNewFile:
                    case State.ReceiveCompressedFile:
                        ReceiveNewFile();
                        break;
                }
            }
            catch (CError e)
            {
                AddToLog("FileSync.OnRead: Error 1 processing current file.");
                AddToLog(e.GetMessage());
                AddToLog(e.GetWhere());
                SetCurrentFileError();
                Reset();
                if (e.GetWin32ExceptionCode() != 0)
                    throw e;
            }
            catch (Exception e)
            {
                AddToLog("FileSync.OnRead: Error 2 processing current file. " + e.Message);
                SetCurrentFileError();
                Reset();
            }
        }

        /// <summary>
        /// Each completed write while checksums are being sent triggers the next batch, so the
        /// checksum stream is paced by the connection's write completions.
        /// </summary>
        private void OnWrite(Connection conn)
        {
			switch(_state)
			{
			case State.SendingChecksums:
			{
	            if (SendNextCheckSumBlocks())
	            {
	                CreateFileDiffFiles();
	            }
	            break;
			}
			default:
				break;
			}
        }
		
        /// <summary>
        /// The connection is released before any state check, so it is handed back even when Idle
        /// or cleaning up.
        /// </summary>
        private void OnDisconnect(Connection conn)
        {   // This no longer mean error, as a socket can gracefully close
            if (conn != null)
            {
                ConnectionManager.Instance.OnFinishedWithConnection(conn);
            }
            if (_cleaningUp)
            {
                return;
            }

            if (_state == State.Idle)
            {
                return;
            }

            // A disconnect while the query answer is pending is taken as the peer not being
            // reachable directly. The peer is set to DC_CANT_CONNECT and rediscovered, the asked
            // list is dropped, and Reset therefore skips its per-id cleanup.
            if (_state == State.ReceiveResponse)
            {
                DebugLog("Disconnected while waiting for response");
                if (_syncPeer != null)
                {
                    _syncPeer.SetConnected(false);
                }
                _askedFiles.Clear();
                // Mark the peer as not directly connectable
                if (_syncPeer != null)
                {
                    Peer peer = _syncPeer.GetPeer();
                    if (peer != null)
                    {
                        if (peer.GetConnectionType() == ConnectionType.DirectConnection || peer.GetConnectionType() == ConnectionType.StuntRequestConnection)
                        {
                            DebugLog("FileSync.OnDisconnect. Set Connection type of peer" + peer.UsernameAndDevice() + " to DC_CANT_CONNECT");
                            peer.SetConnectionType(Peer.PeerConnectionType.DC_CANT_CONNECT);
                            peer.NeedsDiscovering = true;
                            DiscoverPeer.StartAll();
                        }
                    }
                }
                Reset();
                Start();
                return;
            }
            
            // In any other active state, the current file is removed from the peer's record so
            // that it can be asked for again after the restart.
            if (_syncPeer != null && _fileUniqueId != 0)
            {
                String message = "In OnDisconnect, we forget we asked " +
                    _syncPeer.GetPeer().UsernameAndDevice() + " for " + _fileUniqueId;
                // We forget we asked for this file
                DebugLog(message);
                _syncPeer.RemoveFile(_fileUniqueId);
            }
            Reset();
            Start();
        }

        /// <summary>
        /// Announces a download to the file manager. The total size comes from the file record, not
        /// from the response header. The transfer type follows the connection: Direct gives
        /// DirectTransfer, StuntRequest or StuntRespond give StuntTransfer, and every other type
        /// gives ProxyTransfer. _file, _syncPeer and _connection must all be set.
        /// </summary>
        private void CreateActiveTransferStartedEvent()
        {
            _activeTransfer = new ActiveFileTransfer(_file.FileSize);
            _activeTransfer.Filename = _file.GetFullPathName();
            _activeTransfer.Direction = TransferDirection.DownloadTransfer;
            _activeTransfer.TeamUniqueId = _file.TeamUniqueId;
            _activeTransfer.PeerUniqueId = _syncPeer.GetPeer().UniqueId;
            _activeTransfer.ConnectionType = this._connection.GetConnectionType() == ConnectionType.DirectConnection ?
                                             TransferType.DirectTransfer :
                                             (this._connection.GetConnectionType() == ConnectionType.StuntRequestConnection || this._connection.GetConnectionType() == ConnectionType.StuntRespondConnection ?
                                             TransferType.StuntTransfer : TransferType.ProxyTransfer);

            ActiveTransferEvent activeTransferEvent = new ActiveTransferEvent();
            activeTransferEvent.Event = EventType.ActiveTransferStarted;
            activeTransferEvent.ActiveTransfer = _activeTransfer;
            _fileManager.ActiveTransferStarted(activeTransferEvent);
        }

        /// <summary>
        /// Removes only the first entry with this id; an id listed twice keeps its other entry.
        /// </summary>
        private void RemoveFromSyncList(ulong fileUniqueId)
        {
            File file = _filesNeedingSync.Find(x => x.UniqueId == fileUniqueId);
            
            if (file != null)
            {
                _filesNeedingSync.Remove(file);
            }
        }

        /// <summary>
        /// Chooses between an rsync diff (true) and a full download (false). After a decryption
        /// error the same file is refused once, and the marker is then cleared so a later attempt
        /// may rsync again. Otherwise the local copy must be non-empty, the target must be at least
        /// 1000 bytes and no more than 4 times the local size, and neither may exceed P2PConst.GB.
        /// For example, local 300000 and target 1000000 gives rsync (limit 1200000); a target of
        /// 1300000 gives a full download.
        /// </summary>
        private bool DoRSync(File targetFile)
        {
            // If the last attempted rsync file had problems
            if (targetFile.UniqueId == _lastFailedRSyncFile)
            {
                AddToLog("File rsync failed last time. Send request for complete file.", false);
                _lastFailedRSyncFile = 0;
                return false;
            }

            long localFileSize = IOFile.GetSize(targetFile.GetFullPathName());

            if (localFileSize == 0)
            {
                return false;
            }

            // Only useful for large files
            if (targetFile.FileSize > (localFileSize * 4))
            {
                return false;
            }

            if (targetFile.FileSize < 1000 || localFileSize > P2PConst.GB || targetFile.FileSize > P2PConst.GB)
            {
                return false;
            }
            
            return true;
        }
		
		/// <summary>
		/// Stored files that every online direct peer lacks are marked NoOnlinePeers and dropped.
		/// They are first collected in a separate list because removing items inside the foreach
		/// would break the enumeration.
		/// </summary>
		private void KickOffStoredFileDownloads()
		{
			// Download stored files from servers
			List<File> filesToRemove = new List<File>();
			foreach (File file in _filesNeedingSync)
			{
				if (file.Stored && _fileSyncManager.DoAllOnlineDirectPeersNotHaveFile(file.UniqueId))
				{
                    file.SetSyncStatus(FileSyncStatus.NoOnlinePeers);
					filesToRemove.Add(file);
				}
			}

			foreach (File file in filesToRemove)
			{
				_filesNeedingSync.Remove(file);
			}
		}

		/// <summary>
		/// For each team in ascending order, that team's online peers for the given connection type
		/// are shuffled. The first peer that is not the last peer found empty, and whose SyncPeer
		/// agrees to connect, gets a connection attempt. If every attempt fails, _syncPeer is left
		/// on the last peer looked up and the method returns false.
		/// </summary>
		private bool ConnectToPeer(ConnectionType connectType, SortedSet<ulong> teams)
        {
			if(_filesNeedingSync.Count == 0)
			{
				return false;
			}

            foreach(ulong teamUniqueId in teams)
            {
                List<ulong> onlinePeers;
                _eventManager.WorkspaceManager.GetOnlinePeers(teamUniqueId, out onlinePeers, connectType);
                // A fresh Random per team shuffles the order, so repeated Starts spread the load
                // over peers instead of always trying the same one first.
                Random rng = new Random();
                onlinePeers = onlinePeers.OrderBy(a => rng.Next()).ToList();
                foreach(ulong onlinePeer in onlinePeers)
                {
					_syncPeer = _fileSyncManager.GetSyncPeer(onlinePeer);

					if (_syncPeer != null)
					{
						if (_syncPeer.GetPeer().UniqueId == _lastPeerWithNoFiles)
						{   // Don't re-connect to the peer
							continue;
						}
						if (_syncPeer.ShouldConnect(ref _filesNeedingSync))
						{
							Connection.Callback callback = new Connection.Callback();
							callback.OnConnect = OnConnect;
							callback.OnDisconnect = OnDisconnect;
							callback.OnRead = OnRead;
							callback.OnWrite = OnWrite;
							callback.OnConnectTimeout = OnConnectTimeout;
							callback.OnReadTimeout = OnReadTimeout;
							callback.ClassName = ClassName();

							_attemptingConnectionType = connectType;
							
							AddToLog("Try to connect to " + _syncPeer.GetPeer().UsernameAndDevice() + " via " + Connection.ConnectionTypeToString(_attemptingConnectionType), false);
							// SendRequest is set before GetConnection, because OnConnect
							// dispatches through OnRead on the current state and would otherwise
							// have nothing to send. A failed attempt restores the earlier state
							// before the next peer is tried.
							State currentState = _state;
							_state = State.SendRequest;
							Connection connection;
							if(ConnectionManager.Instance.GetConnection(_syncPeer.GetPeer(), connectType, callback, out connection))
							{
                                TeamUniqueId = teamUniqueId;
								_syncPeer.SetConnected(true);
								return true;
							}
							if (_state == State.SendRequest && _attemptingConnectionType != connectType)
							{   // GetConnection failed through OnConnectTimeout, whose Start already connected another way
								return true;
							}
							_state = currentState;
						}
					}
                }
            }
            return false;
        }

        /// <summary>
        /// Looks only at the last pending file. If it changed while online, the peer it came from
        /// is tried first, using that peer's best connection type, and the team is taken from the
        /// file rather than from the team loop.
        /// </summary>
        private bool ConnectToSourcePeer()
        {
            if(_filesNeedingSync.Count == 0)
            {
                return false;
            }
            File checkFile = _filesNeedingSync[_filesNeedingSync.Count - 1];
            if(!checkFile.ChangedWhileOnline)
            {
                return false;
            }
            
            _syncPeer = _fileSyncManager.GetSyncPeer(checkFile.SourcePeerUniqueId);

            if (_syncPeer != null)
            {
                if (_syncPeer.GetPeer().UniqueId == _lastPeerWithNoFiles)
                {  // Don't re-connect to the peer
                    return false;
                }
                if (_syncPeer.ShouldConnect(ref _filesNeedingSync))
                {
                    Connection.Callback callback = new Connection.Callback();
                    callback.OnConnect = OnConnect;
                    callback.OnDisconnect = OnDisconnect;
                    callback.OnRead = OnRead;
                    callback.OnWrite = OnWrite;
                    callback.OnConnectTimeout = OnConnectTimeout;
                    callback.OnReadTimeout = OnReadTimeout;
                    callback.ClassName = ClassName();

                    ConnectionType connectType = _attemptingConnectionType = _syncPeer.GetPeer().GetBestConnectionType();

                    AddToLog("Try to connect to " + _syncPeer.GetPeer().UsernameAndDevice() + " via " + Connection.ConnectionTypeToString(_attemptingConnectionType), false);
                    State currentState = _state;
                    _state = State.SendRequest;
                    Connection connection;
                    if (ConnectionManager.Instance.GetConnection(_syncPeer.GetPeer(), _attemptingConnectionType, callback, out connection))
                    {
                        TeamUniqueId = checkFile.TeamUniqueId;
                        _syncPeer.SetConnected(true);
                        return true;
                    }
                    if (_state == State.SendRequest && _attemptingConnectionType != connectType)
                    {   // GetConnection failed through OnConnectTimeout, whose Start already connected another way
                        return true;
                    }
                    _state = currentState;
                }
            }
            return false;
        }
		
		/// <summary>
		/// Returns true if any pending file can come from any peer (it did not change while
		/// online), or if some file's source peer is unknown or not connected. For example, two
		/// files that both changed on peer P while P is already connected give false, and Start
		/// returns false.
		/// </summary>
		private bool AreMoreConnectionsNecessary()
		{
			if(_filesNeedingSync.Count == 0)
			{
				return false;
			}
			
			File checkForSpecificSourceFile = _filesNeedingSync.Find(x => !x.ChangedWhileOnline);
			
			if(checkForSpecificSourceFile != null)
			{
				return true;
			}
			
            foreach (File fileNeedingSync in _filesNeedingSync)
			{
				SyncPeer checkSyncPeer = _fileSyncManager.GetSyncPeer(fileNeedingSync.SourcePeerUniqueId);

				if (checkSyncPeer == null || !checkSyncPeer.Connected())
				{
					return true;
				}
			}
			return false;
		}

        // Returns true if finished
        private bool SendNextCheckSumBlocks()
        {
            if (_fileCheckSum.EndOfFile())
            {
                DebugLog("Done sending check sums");
				return true;
            }
            byte[] buffer = new byte[16000];
	        int i = 0;
	        for (; i + 20 < buffer.Length && !_fileCheckSum.EndOfFile(); i += 20)
	        {
	            if (!_fileCheckSum.GetNextCheckSumBlock(ref buffer, i))
	                break;
	        }
	        if (i != 0)
	        {
                _connection.OverlapSend(Utilities.SubArray(buffer, 0, i), null, _fileCheckSum.EndOfFile());
				return false;
	        }
			return !_fileCheckSum.EndOfFile();
        }

        /// <summary>
        /// Switches to diff reception. A fresh "&lt;name&gt;.syn" is created for writing, and the
        /// original is opened for reading as the source of copy commands. The decryption error
        /// callback lets a broken diff stream steer the next attempt of this file to a full
        /// download.
        /// </summary>
        private void CreateFileDiffFiles()
        {
            _state = State.ReceiveFileDiff;
            _syncFile.Create(_fileName + ".syn",
            				System.IO.FileAccess.Write,
                        	System.IO.FileShare.Read,
                        	null,
                        	System.IO.FileMode.Create,
                        	System.IO.FileAttributes.Normal,
                        	null);
            _origFile.Create(_fileName,
            				System.IO.FileAccess.Read,
                        	System.IO.FileShare.ReadWrite,
                        	null,
                        	System.IO.FileMode.Open,
                        	System.IO.FileAttributes.Normal,
                        	null);
            _newFileSize = _file.FileSize;
            if (_connection != null)
            {
                _connection.SetDecryptErrorCallback(OnDecryptError);
            }
        }

        // Returns false on failed to send
        private bool SendSyncRequest()
        {
            if (_filesNeedingSync.Count == 0)
            {
                _fileSyncManager.GetFilesNeedingSync(ref _filesNeedingSync);
            }
            if (_syncPeer == null)
            {
                Reset();
                Start();
                return false;
            }
            // The list is also changed on the event thread while this runs on the connection's:
            // the request is sized and filled from one copy of it.
            File[] filesNeedingSync = _filesNeedingSync.ToArray();
            int maxFilesInRequest = 3 + Math.Min(filesNeedingSync.Length, 500);
            ulong[] data = new ulong[maxFilesInRequest];
            if (data == null)
            {
                AddToLog("FileSync - unable to allocate memory");
                return false;
            }

            data[0] = (ulong)TaskType.QUERY_FILES_REQUEST;

            if (_syncPeer == null)
            {
                Reset();
                Start();
                return false;
            }
            
            // Change the time to remove asked for files to the number of files we need divided by average transfer rate
            int timeBeforeRemoveAskedForFiles = Math.Max(_filesNeedingSync.Count / 10, 120);
            
            // The asked-for expiry is max(pending / 10, 120): 2000 pending files give 200, and
            // anything up to 1209 gives 120. Old entries are purged with it before each file is
            // checked.
            int numNeedingSync = _filesNeedingSync.Count;
            _syncPeer.RemoveOldAskedForFiles(timeBeforeRemoveAskedForFiles);
            ulong numFilesRequested = 0;
            ulong dataIndex = 2;
            DebugLog("SendSyncRequest: need total of " + _filesNeedingSync.Count + " files.");

            List<File> finallyRemoveFromNeedingSync = new List<File>();

            foreach (File fileNeedingSync in filesNeedingSync)
            {
                if (numFilesRequested >= 500)
                {
                    break;
                }
                if (_syncPeer.ShouldAskForFile(fileNeedingSync.UniqueId, fileNeedingSync.TeamUniqueId, timeBeforeRemoveAskedForFiles))
                {
                    _askedFiles.Add(fileNeedingSync.UniqueId);
                    data[dataIndex] = fileNeedingSync.UniqueId;
                    _syncPeer.FileWasAsked(fileNeedingSync.UniqueId);
                    dataIndex++;
                    numFilesRequested++;
                }
                // A file with id 0 cannot be asked for meaningfully, so it is dropped from the
                // pending list after the loop rather than during the enumeration.
                if (fileNeedingSync.UniqueId == 0)
                {
                    finallyRemoveFromNeedingSync.Add(fileNeedingSync);
                    AddToLog("No longer trying to sync " + fileNeedingSync.Filename + " because it has no UniqueId");
                }
            }

            foreach (File file in finallyRemoveFromNeedingSync)
            {
                _filesNeedingSync.Remove(file);
            }

            data[1] = numFilesRequested;
            data[dataIndex] = 0;
            _numFilesReceived = 0;

            byte[] sendData = new byte[data.Length * 8];
            Buffer.BlockCopy(data, 0, sendData, 0, sendData.Length);

            if (!_connection.Send(sendData, _syncPeer.GetPeer().PublicKey, true))
            {
                AddToLog("Send() failed.");
                Logger.Add("FileSync.SendSyncRequest Send", true);
                Reset();
                Start();
                return false;
            }

            _connection.SetReadTimeout(120000);
            _state = State.ReceiveResponse;
            return true;
        }

		// This function will (for now) never return false, so the return value doesn't matter
        private bool ProcessResponse()
        {
            bool done = false;
            if (_connection == null)
            {
                AddToLog("FileSync.ProcessResponse, _connection is null");
                return false;
            }
            while (!done && _connection != null)
            {
                int size = _connection.GetDataSize();
                if (size == 0)
                {
                    break;
                }
                if (!GotResponseHeader)
                {
					int sizeOfStruct = Utilities.SizeOfStruct<QUERY_FILES_RESPONSE>();
                    if (size >= sizeOfStruct)
                    {
                        byte[] headerBuffer = new byte[sizeOfStruct];
                        _connection.GetData(ref headerBuffer, sizeOfStruct);
                        QUERY_FILES_RESPONSE query = Utilities.ArrayToStruct<QUERY_FILES_RESPONSE>(headerBuffer, 0);
                        NumPeerAvailableFiles = query.NumFiles;
                        if (NumPeerAvailableFiles == 0)
                        {
                            done = false;
                        }
                        GotResponseHeader = true;
                    }
                    else
                    {
                        done = true;
                    }
                }
                if (!done)
                {
                    // _numFilesReceived here is the number of whole 8-byte ids currently buffered,
                    // not a running total.
                    _numFilesReceived = (ulong)(_connection.GetDataSize() / 8);
                    if (_numFilesReceived < NumPeerAvailableFiles)
                    {
                        done = true;
                    }
                    else
                    {
                        // Received the file uids that the peer has resulting from our query
                        ulong uniqueFileIdFromPeer = 0;
                        byte[] fileDataBuffer = new byte[8];
                        List<ulong> filesPeerHas = new List<ulong>();
                        for (ulong j = 0; j < NumPeerAvailableFiles; j++)
                        {
                            _connection.GetData(ref fileDataBuffer, 8);
                            uniqueFileIdFromPeer = BitConverter.ToUInt64(fileDataBuffer, 0);
                            _syncPeer.PeerHasFile(uniqueFileIdFromPeer);

                            filesPeerHas.Add(uniqueFileIdFromPeer);
                        }

						// Filter files that the peer that we ask didn't reply with
						List<ulong> filesPeerDoesNotHave = _askedFiles.Except(filesPeerHas).ToList<ulong>();
						List<ulong> filesWithNoPeers = new List<ulong>();
						foreach(ulong fileUniqueId in filesPeerDoesNotHave)
						{
							_syncPeer.PeerDoesNotHaveFile(fileUniqueId);
                            if (_fileSyncManager.DoAllOnlinePeersNotHaveFile(fileUniqueId))
                            {
                                File noPeerFile;
                                if(_fileManager.GetFile(out noPeerFile, fileUniqueId) && noPeerFile.SyncStatus != FileSyncStatus.InSync)
                                {
                                    // A file this user owns at its current local version, not
                                    // stored, with no other holder: if it exists locally it is
                                    // simply in sync; if it is gone, a delete is raised on the
                                    // server.
                                    if (noPeerFile.Version == noPeerFile.LocalVersion &&
                                        noPeerFile.SourcePeerUniqueId == _eventManager.Settings.UserUniqueId &&
                                        !noPeerFile.Stored)
                                    {
                                        DebugLog("ProcessResponse - No Peers for file " + noPeerFile.UniqueId +
                                                 ". Own peer is owner of file.");
                                        DebugLog("Check if file still exists.");
                                        if (IOFile.Exists(noPeerFile.GetFullPathName()))
                                        {
                                            DebugLog("File do exists -> Set file to InSync");
                                            // In sync with peers
                                            noPeerFile.SetSyncStatus(FileSyncStatus.InSync);
                                        }
                                        else
                                        {
                                            DebugLog("File do not exist -> Raise a DeleteFiles command to server");
                                            noPeerFile.DeleteOnServer();
                                        }
                                    }
                                    else
                                    {
                                        filesWithNoPeers.Add(fileUniqueId);
                                        noPeerFile.SetSyncStatus(FileSyncStatus.NoOnlinePeers);
                                    }
                                }
                                RemoveFromSyncList(fileUniqueId);
                            }
						}
						// Files with no holders get their status set on the objects above and also
						// in one database update, with the ids joined by BuildSqlCsv; the query's
						// result is not checked.
						string noPeersSqlString = Utilities.BuildSqlCsv(filesWithNoPeers);
						if(filesWithNoPeers.Count > 0)
						{
                            string updateSyncStatus = "Update File Set SyncStatus = " + ((Int32)FileSyncStatus.NoOnlinePeers) +
                                                      " Where UniqueId In " + noPeersSqlString;
							Query fileQuery = new Query(null);
							bool updateSyncStatusRetValue = fileQuery.Execute(updateSyncStatus);
                            DebugLog("ProcessResponse - No Peers for files " + noPeersSqlString);
						}
						_askedFiles.Clear();
						
						DebugLog("Calling ProcessAvailableFiles() from ProcessResponse()");
						ProcessAvailableFiles();
                    }
                }
            }
            return true;
        }

		// This function will (for now) never return false, so the return value doesn't matter
        private bool ReceiveFileDiff()
        {
            DiffCommand command = new DiffCommand();
            bool finalizeCurrentReceive = false;
            byte[] buffer = new byte[1];

            while (!finalizeCurrentReceive && _connection != null)
            {
                if (_connection.GetDataSize() == 0)
                {   // Not enough data
                    break;
                }

                command.Length = 0;
                command.Position = 0;
                command.Command = 0;

                if (!_gotFileDiffHeader)
                {
					// Check whether the response is rsync (SYNC_RESPONSE64) or direct sync (ADD_RESPONSE64) or compressed sync (ADD_RESPONSE64_COMPRESS_CONF)
					SYNC_RESPONSE64 sync_response64 = new SYNC_RESPONSE64();
					
					int sync_response64_size = Utilities.SizeOfStruct<SYNC_RESPONSE64>();
					byte[] syncResponseBuffer = new byte[sync_response64_size];
					
					_connection.PeekData(ref buffer, 1);
					
					// If SYNC_RESPONSE64
					if(buffer[0] == (int)TaskType.SYNC_RESPONSE64)
					{
						// The header is taken only when fully buffered; otherwise the peeked byte
						// stays unread for the next call.
						if (_connection.GetDataSize() >= Utilities.SizeOfStruct<SYNC_RESPONSE64>())
						{
							_connection.GetData(ref syncResponseBuffer, syncResponseBuffer.Length);
							sync_response64 = Utilities.ArrayToStruct<SYNC_RESPONSE64>(syncResponseBuffer, 0);
							DebugLog("Got SYNC_RESPONSE64, file is " + sync_response64.FileUniqueId + ", size is " + sync_response64.Size + ", task is " + sync_response64.TaskType + ", version is " + sync_response64.Version);
						}
						else
						{
							finalizeCurrentReceive = true;
							break;
						}
					}
					// If ADD_RESPONSE64 (PeerSync)
					else if(buffer[0] == (int)TaskType.ADD_RESPONSE64)
					{
						// Switch to Receive New File state
	                    _state = State.ReceiveNewFile;
	                    _origFile.Close();
	                    ReceiveNewFile();
	                    return true;
					}
                    // If ADD_RESPONSE64_COMPRESS_CONF 
                    else if (buffer[0] == (int)TaskType.ADD_RESPONSE64_COMPRESS_CONF)
                    {
                        // Switch to Receive New File state
                        _state = State.ReceiveCompressedFile;
                        _origFile.Close();
                        _syncFile.Close();
                        ReceiveNewFile();
                        return true;
                    }
					else
					{
						// Unknown response, restart
						Reset();
						return true;
					}
	                _gotFileDiffHeader = true;
	                _numCommands = 0;
	                _numBytesReceived = 0;
					
					if(_syncPeer != null)
					{
						_syncPeer.RemoveFile(_fileUniqueId);
					}
					_receivingVersion = sync_response64.Version;
					_newFileSize = (long) sync_response64.Size;
					
	                CreateActiveTransferStartedEvent();
	                _fileName = _file.GetFullPathName();
					if(_connection.GetDataSize() == 0)
					{
						// Not enough data
						finalizeCurrentReceive = true;
					}
                }
                else
                {
                    _connection.PeekData(ref buffer, 1);
                    command.Command = buffer[0];
                    // A 0 command ends the diff: both files are closed and the result is checked
                    // by FinishCurrentFile.
                    if (command.Command == 0)
                    {
                        _connection.GetData(ref buffer, 1);
                        command.Command = buffer[0];
                        _numCommands++;
                        _syncFile.Close();
                        _origFile.Close();
                        FinishCurrentFile();
                    }
                    else if (command.Command <= (int)DiffType.DIFF_ADD)
                    {
                        if (_connection.GetDataSize() < (command.Command + 1))
                        {
                            // Not enough data
                            finalizeCurrentReceive = true;
                        }
                        else
                        {
                            _connection.GetData(ref buffer, 1);
                            command.Command = buffer[0];
                            byte[] data = new byte[(int)command.Command];
                            _connection.GetData(ref data, command.Command);
                            Buffer.BlockCopy(data, 0, command.Data, 0, data.Length);

                            _newFilePosition += command.Command;
							_numCommands++;
                            _numBytesReceived += command.Command;
                            int n = 0;
                            _syncFile.Write(command.Data, command.Command, ref n);
                        }
                    }
                    else if (command.Command <= (int)DiffType.DIFF_COPY)
                    {
                        if (_connection.GetDataSize() < 9)
                        {
                            // Not enough data
                            finalizeCurrentReceive = true;
                        }
                        else
                        {
                            _connection.GetData(ref buffer, 1);
                            command.Command = buffer[0];

                            byte[] buffer4Byte = new byte[4];
                            _connection.GetData(ref buffer4Byte, buffer4Byte.Length);

                            command.Position = BitConverter.ToUInt32(buffer4Byte, 0); ;
                            _connection.GetData(ref buffer4Byte, buffer4Byte.Length);
                            command.Length = BitConverter.ToUInt32(buffer4Byte, 0);
							_numCommands++;
                            _newFilePosition += command.Length;
                            _origFile.SetPosition(command.Position, System.IO.SeekOrigin.Begin);
                            int wroteLength = 0;
                            int read = 0;
                            int copiedLength = 0;
                            byte[] copyBuffersReadWrite = new byte[4096];
                            while (copiedLength < (long) command.Length)
                            {
                                wroteLength = Math.Min((int) command.Length - copiedLength, copyBuffersReadWrite.Length);
                                _origFile.Read(copyBuffersReadWrite, wroteLength, ref read);
                                _syncFile.Write(copyBuffersReadWrite, wroteLength, ref read);
                                
                                copiedLength += wroteLength;
                            }
                        }
                    }
                    else
                    {
                        // Input Error
                        finalizeCurrentReceive = true;
                    }
                }
                
                // Progress is reported as the total length of new file produced so far.
                if (_newFilePosition > 0)
                {
                    _activeTransfer.TotalDataTransferred(_newFilePosition);
                }
            }
            // The 120000 read time-out is re-armed only when the loop stopped to wait for more
            // data.
            if (finalizeCurrentReceive)
            {
                _connection.SetReadTimeout(120000);
            }
            return true;
        }

        /// <summary>
        /// Completes one file. The head of the request queue is dequeued as the file just received.
        /// The .syn file's MD5 is compared with the record, case-insensitively. On a match, or when
        /// a mismatch is tolerated, the .syn file replaces the local file and the next file is
        /// processed. On a real mismatch the partial file is deleted, a problem record is saved and
        /// the peer is reported.
        /// </summary>
        private void FinishCurrentFile()
        {
            _activeTransfer.Finished = true;
            if (_connection != null)
            {
                _connection.SetDecryptErrorCallback(null);
            }
            DebugLog("Finished current file");
            if (_requestedFiles.Count == 0)
            {
                AddToLog("FileSync.FinishCurrentFile - requestedFiles should not be empty when this function is called, but is");
            }
            else
            {
                _requestedFiles.Dequeue();
            }

            bool useWindowsChecksum = false;
            bool checksumIteGError = false;
            String recalculatedFileCheckSum;
            // For this extension the checksum method depends on the source peer's version. Peers
            // older than "3.0.0.000.000" get the plain MD5 and the size-only fallback below. Newer
            // peers get the variant computed with the extra true argument. Unknown peers get the
            // variant plus the size-only fallback.
            if (IOFile.GetExtension(_file.Filename) == "xls")
            {
                DebugLog("File we just synced was an xls");
                Peer peer;
                if (_eventManager.WorkspaceManager.GetPeer(out peer, _file.SourcePeerUniqueId))
                {
                    if (Utilities.CompareVersions(peer.Version, "3.0.0.000.000") < 0)
                    {
                        DebugLog("Updating peer doesn't have xls checksum fix");
                        recalculatedFileCheckSum = IOFile.GetMd5CheckSumOverlapped(_file.GetFullPathName() + ".syn");
                        useWindowsChecksum = true;
                    }
                    else
                    {
                        DebugLog("Updating peer has xls checksum fix");
                        recalculatedFileCheckSum = IOFile.GetMd5CheckSumOverlapped(_file.GetFullPathName() + ".syn", true);
                    }
                }
                else
                {
                    DebugLog("Updating peer doesn't exist");
                    recalculatedFileCheckSum = IOFile.GetMd5CheckSumOverlapped(_file.GetFullPathName() + ".syn", true);
                    useWindowsChecksum = true;
                }
            }
            else
            {                
                DebugLog("Calculating checksum of syn file");
                recalculatedFileCheckSum = IOFile.GetMd5CheckSumOverlapped(_file.GetFullPathName() + ".syn");
            }
            // A mismatch is still accepted for a flagged file of this extension whose .syn size
            // equals the recorded size, and for any file that has already mismatched 3 or more
            // times.
            if (_file.CheckSum.ToLower() == recalculatedFileCheckSum.ToLower() ||
                (useWindowsChecksum &&
                 IOFile.GetSize(_file.GetFullPathName() + ".syn") == _file.FileSize &&
                 IOFile.GetExtension(_file.Filename).ToLower() == "xls")
                || (checksumIteGError &&
                    _file.CheckSum.ToLower() == recalculatedFileCheckSum.ToLower() &&
                    (recalculatedFileCheckSum = IOFile.GetMd5CheckSumOverlapped(_file.GetFullPathName() + ".syn")) ==
                    _file.CheckSum.ToLower())
                || _file.GetChecksumMismatchCount() >= 3
            )
            {
                // Ignore checksum mismatch in case of the possibility of an IteG3 file or Windows rename error
                if (_file.CheckSum.ToLower() != recalculatedFileCheckSum.ToLower())
                {
                    DebugLog("Ignoring checksum mismatch for " + _file.UniqueId + ": " + _file.Filename);
                }
                _file.MakeBackupIfNeccessary();
                _file.ResetChecksumMismatch();
                // If the move fails, the file is marked as locked and saved, and it stays out of
                // the pending list; only a successful move marks it InSync and notifies the GUI of
                // a modified file.
                if (!IOFile.Rename(_file.GetFullPathName() + ".syn",
                                   _file.GetFullPathName(),
                                   0, false))
                {
                    _file.OnUpdateFileLocked();
                    _file.Save(0);
				}
                else
                {
                    DebugLog("Synced " + _file.UniqueId);
                    RemoveFromSyncList(_file.UniqueId);

					_syncPeer.RemoveFile(_file.UniqueId);
                    _file.SetSyncStatus(FileSyncStatus.InSync);
					// The InSync record is saved later in a batch through QueueToSave instead of
					// immediately.
					QueueToSave(_file.UniqueId);
                    _file.NotifyGuiFileSystem(new ModifiedItem
                                              {
                                                 Action = FileNotifyAction.FILE_ACTION_MODIFIED,
                                                 Name = _file.Filename,
                                                 ActionTime = Utilities.UInt64UtcNow(),
                                                 UniqueId = _file.UniqueId,
                                                 TeamUniqueId = _file.TeamUniqueId
                                              }
                                              );
				}
				
				// Outside the server-diff case, the current file is cleared so that
				// ProcessAvailableFiles requests the next file on the same connection.
				if(_state == State.ReceiveFileDiff_FROM_SERVER)
				{
					Reset();
					Start();
				}
				else if (_syncPeer != null)
				{
					_fileUniqueId = 0;
					_file = null;
					DebugLog("Calling ProcessAvailableFiles() from FinishCurrentFile()");
					ProcessAvailableFiles();
				}
            }
            else
            {
                string message = "Error - Md5 Checksums don't match for file " + _file.GetFullPathName() +
                                 ", should be '" + _file.CheckSum +
                                 "', but got '" + recalculatedFileCheckSum + "'";
                AddToLog(message);
                DebugLog("Recalculating checksum normally gives " +
                         IOFile.GetMd5CheckSumOverlapped(_file.GetFullPathName() + ".syn"));
                IOFile.Delete(_file.GetFullPathName() + ".syn", true, false);
                // When no local copy exists, a placeholder is created so the file still appears
                // locally after the failed download.
                if (!IOFile.Exists(_file.GetFullPathName()))
                {
                    _file.CreatePlaceholderFile();
                }
                ProblemFile problemFile = new ProblemFile(_eventManager, _fileManager);
                problemFile.LocalFilename = _file.GetFullPathName();
                problemFile.FileUniqueId = _file.UniqueId;
                problemFile.TeamUniqueId = _file.TeamUniqueId;
                problemFile.InsertDate = Utilities.DateToString(DateTime.Now);
                problemFile.Filename = _file.GetFullPathName();
                problemFile.Problem = ProblemOperation.IncorrectChecksum;
                problemFile.Save();
                _file.OnSyncError();
                _file.Save(0);
                _file.ChecksumMismatch(recalculatedFileCheckSum);
                DebugLog("Removing " + _file.UniqueId + " from needingSync, checksum doesn't match");
                RemoveFromSyncList(_file.UniqueId);
                if (_syncPeer != null)
                {
                    _fileManager.OnChecksumError(_file, _syncPeer.GetPeer());
                    _fileUniqueId = 0;
                    _file = null;
                    DebugLog("Calling ProcessAvailableFiles() from FinishCurrentFile() with checksum error");
                    ProcessAvailableFiles();
                }
            }
        }

        /// <summary>
        /// The step between files on an open connection. It refills the pending list when nothing
        /// is pending or queued, clears the per-file counters, queues at most one request
        /// (maxRequestedFiles), starts the head of the queue and, if nothing can be requested, asks
        /// the peer again or moves on to another peer. The head is not dequeued here;
        /// FinishCurrentFile does that.
        /// </summary>
        private void ProcessAvailableFiles()
        {
            State state = _state;
            if (_connection == null)
            {
                AddToLog("FileSync.ProcessAvailableFiles, _connection is null");
                Reset();
                Start();
                return;
            }
            if (_filesNeedingSync.Count == 0 && _requestedFiles.Count == 0)
            {
                DebugLog("FileSync.ProcessAvailableFiles, requesting more files");
                _fileSyncManager.GetFilesNeedingSync(ref _filesNeedingSync);
            }
            if (_fileUniqueId != 0 || _filesNeedingSync.Count > 0 || _requestedFiles.Count > 0)
            {
				// Check if the connection is still active
				if(_connection.GetConnectionState() != ConnectionState.Connected)
				{
					DebugLog("Disconnected, resetting and starting over");
					Reset();
					Start();
					return;
				}

                _fileUniqueId = 0;
                _gotAddFileHeader = false;
                _numBytesReceived = 0;
                _numCommands = 0;
                _newFileSize = 0;
                _gotFileDiffHeader = false;

                _fileCheckSum.Reset();
                if (_syncPeer == null)
                {
                    AddToLog("Unable to retrieve peer in ProcessAvailableFiles, resetting and starting over");
                    Reset();
                    Start();
                    return;
                }
                // Check to see if the peer still has the file
                if (_fileUniqueId != 0 && !_syncPeer.DoesPeerHaveFile(_fileUniqueId))
                {
                    File file;
                    if (_fileManager.GetFile(out file, _fileUniqueId))
                    {
                        file.SyncStatus = FileSyncStatus.SyncRequired;
                        file.Save(0);
                        if (!file.MultiProxy)
                        {
                            _filesNeedingSync.Add(file);
                        }
                    }
                    _fileUniqueId = 0;
                }

				
				// Add the next files we are going to request
				int maxRequestedFiles = 1;
				while(_requestedFiles.Count < maxRequestedFiles)
				{
					// A pending rsync request blocks further requests until its checksum exchange
					// has started, because the peer's answer to it has to come first.
					if(_requestedFiles.Count > 0)
					{
						if(_requestedFiles.Last().syncType == State.SendingChecksums)
						{
							// wait for checksum response
							break;
						}
					}

					ulong nextFileToSync = GetNextFileToSync();
					if(nextFileToSync == 0)
					{
						break;
					}

					QueuedFileSync queuedFileSync = RequestFileSync(nextFileToSync);
					// An Idle request means the request failed and RequestFileSync has already
					// reset and restarted the slot, so nothing on this path is still valid.
					if(queuedFileSync.syncType == State.Idle)
					{
						// Error
						return;
					}
					
					_requestedFiles.Enqueue(queuedFileSync);
				}
				
				if(_fileUniqueId == 0 && _requestedFiles.Count > 0)
				{
					BeginQueuedFileSync(_requestedFiles.First());
				}

				// No file could be requested. If some pending file may still be asked of this
				// peer, a new query is sent; otherwise this peer is left for another one.
				if(_fileUniqueId == 0)
				{
                    // Check to see if we have files to ask for
                    int timeBeforeRemoveAskedForFiles = Math.Max(_filesNeedingSync.Count / 10, 120);
                    bool foundFilesToAsk = false;
                    foreach (File fileNeedingSync in _filesNeedingSync)
                    {
                        if (_syncPeer.ShouldAskForFile(fileNeedingSync.UniqueId, fileNeedingSync.TeamUniqueId, timeBeforeRemoveAskedForFiles))
                        {
                            foundFilesToAsk = true;
                            break;
                        }
                    }

                    if (foundFilesToAsk)
					{
						GotResponseHeader = false;
						SendSyncRequest();
					}
					else
					{
                        DebugLog("Peer has no file!");
                        ulong noFilesPeerDiscoverableUniqueId = 0;
                        if (_syncPeer != null)
                        {
                            noFilesPeerDiscoverableUniqueId = _syncPeer.GetPeer().UniqueId;
                        }

                        Reset();
						// Reset clears _lastPeerWithNoFiles, so the empty peer is recorded after
						// it. The following Start then skips this peer in both connect routines.
						_lastPeerWithNoFiles = noFilesPeerDiscoverableUniqueId;
						Start();
					}
				}
            }
            else
            {
                if (_requestedFiles.Count > 0)
                {
                    BeginQueuedFileSync(_requestedFiles.First());
                }
                else
                {
                    DebugLog("In FileSync.ProcessAvailableFiles, resetting and NOT starting over");
                    Reset();
                }
            }
            // Bytes already buffered, in the connection or in the local receive buffer, are
            // processed at once for the new state rather than waiting for the next read callback.
            // The read time-out is then re-armed.
            if (_connection != null)
            {
                if (_connection.GetDataSize() > 0  || _fileReceiveBufferLength > 0)
                {
                    OnRead(_connection);
                }
                if (_connection != null)
                {
                    _connection.SetReadTimeout(120000);
                }
            }
        }

        /// <summary>
        /// A zero-length file needs no .syn stage. The target itself is created (or truncated)
        /// after its read-only flag is cleared, marked InSync and saved at once, and the next file
        /// is processed. If _origFile is already open, it is just rewound and closed.
        /// </summary>
        private void CreateEmptyFile()
        {
            if (!_origFile.IsOpen())
            {
                Utilities.SetReadOnly(_fileName, false);
                _origFile.Create(_fileName,
                	System.IO.FileAccess.Write,
                	System.IO.FileShare.Read,
                	null,
                	System.IO.FileMode.Create,
                	System.IO.FileAttributes.Normal,
                	null,
                	true);
            }
            _origFile.SetPosition(0, System.IO.SeekOrigin.Begin);
            _origFile.Close();
            _file.SetSyncStatus(FileSyncStatus.InSync);
            DebugLog("Removing " + _file.UniqueId + " from needingSync, it was an empty file");
            RemoveFromSyncList(_file.UniqueId);
            _file.Save(0);
            _fileUniqueId = 0;
            _file = null;
            if (_syncPeer != null)
            {
                DebugLog("Calling ProcessAvailableFiles() from CreateEmptyFile()");
                ProcessAvailableFiles();
            }
        }

        /// <summary>
        /// Asks the peer for a diff against the local copy. The number of checksums is the local
        /// size divided by FileCheckSum.BLOCK_SIZE, rounded up; for example, a size of 2 *
        /// BLOCK_SIZE + 1 gives 3. The request goes out with OverlapSend without a result check,
        /// and the checksums then follow through OnWrite.
        /// </summary>
        private void SendRSyncRequest(File targetFile)
        {
            SYNC_REQUEST64 sync_request = new SYNC_REQUEST64();

            sync_request.TaskType         = (int)TaskType.SYNC_REQUEST64;
            sync_request.FileUniqueId     = targetFile.UniqueId;
            long fileSize = IOFile.GetSize(targetFile.GetFullPathName());
            
            sync_request.NumCheckSums = (ulong)(fileSize / FileCheckSum.BLOCK_SIZE);
            if ((fileSize % FileCheckSum.BLOCK_SIZE) > 0)
            {
                sync_request.NumCheckSums++;
            }
            byte[] data = Utilities.StructToArray<SYNC_REQUEST64>(sync_request);

            _connection.OverlapSend(data);
        }

		/// <summary>
		/// Requests a whole file from startPos onward; type selects the plain or the compressed
		/// request. When sending fails, the slot is reset and restarted before false is returned,
		/// so the caller must not keep using the old state.
		/// </summary>
		private bool SendAddFileRequest(File targetFile, long startPos = 0, byte type = (int)TaskType.ADD_REQUEST64)
		{
			ADD_REQUEST64 sData = new ADD_REQUEST64();
			
			sData.TaskType = type;
            sData.FileUniqueId = targetFile.UniqueId;
			sData.StartPos = (ulong) startPos;
			byte[] data = Utilities.StructToArray<ADD_REQUEST64>(sData);
			
            if (!_connection.Send(data, null, true))
            {
				AddToLog("Send() failed.");
				Logger.Add(_index + ": FileSync.SendAddFileRequest", true);
				Reset();
				Start();
				return false;
			}
			return true;
		}

        /// <summary>
        /// Receives a whole file, plain or compressed. Connection bytes go into the 4096-byte
        /// _fileReceiveBuffer, limited to its free space. The ADD_RESPONSE64 header is parsed from
        /// that buffer first; the body is then written to the .syn file, or through the inflater in
        /// the compressed state. The file is finished only once all bytes are written and the
        /// connection reports the decrypted stream finished; until then it waits for further reads.
        /// </summary>
        private void ReceiveNewFile()
        {
            bool finalizeCurrentReceive = false;
            IOFile file = GetIoFile();

            if (_connection == null)
            {
                AddToLog("FileSync.ReceiveNewFile, _connection is null");
                Reset();
                Start();
                return;
            }
            while (!finalizeCurrentReceive && _connection != null)
            {
                // First read in the data if available
                int size = _connection.GetDataSize();
                if (size > _fileReceiveBuffer.Length - _fileReceiveBufferLength)
                {
                    // Buffer can't hold all the data
                    size = _fileReceiveBuffer.Length - _fileReceiveBufferLength;
                }
                if (size > 0)
                {
                    byte[] data = new byte[size];
                    _connection.GetData(ref data, size);
                    Buffer.BlockCopy(data, 0, _fileReceiveBuffer, _fileReceiveBufferLength, size);
                    _fileReceiveBufferLength += size;
                }
                // With no new bytes and the expected size reached, the file is finished only after
                // decryption has flushed; otherwise the loop exits and a later read completes it.
                if (size == 0 && _numBytesReceived >= _newFileSize && _numBytesReceived != 0)
                {
                    if (_connection.DecryptedStreamFinished())
                    {
                        DebugLog("DecryptedStreamFinished is true");

                        file.Close();
                        FinishCurrentFile();
                        finalizeCurrentReceive = false;
                    }
                    break;
                }

                bool compressFile = _state == FileSync.State.ReceiveCompressedFile;

                if (!_gotAddFileHeader)
                {
                    int sizeOfResponse = Utilities.SizeOfStruct<ADD_RESPONSE64>();
                    if (_fileReceiveBufferLength >= sizeOfResponse)
                    {
						byte[] headerBuffer = new byte[sizeOfResponse];
						ReadFileReceiveBuffer(ref headerBuffer, sizeOfResponse);
						ADD_RESPONSE64 response = Utilities.ArrayToStruct<ADD_RESPONSE64>(headerBuffer, 0);
                        ConsumeFileReceiveBuffer(sizeOfResponse);
                        // TRY_OTHER_RESPONSE means the peer declines this file. It is forgotten
                        // for this peer and moved out of the source-peer position, and the slot
                        // goes on to the next file on the same connection.
                        if (response.TaskType == (int)TaskType.TRY_OTHER_RESPONSE)
                        {
                            string message = "Got TRY_OTHER_RESPONSE for file " + response.FileUniqueId + ". We forget we asked " +
                                             _syncPeer.GetPeer().UsernameAndDevice() + " for " + response.FileUniqueId;
                            DebugLog(message);
                            // We forget we asked for this file
                            _syncPeer.RemoveFile(response.FileUniqueId);
                            File triedFile = _filesNeedingSync.Find(x => x.UniqueId == response.FileUniqueId);
                            if (triedFile != null && triedFile.ChangedWhileOnline &&
                                triedFile.SourcePeerUniqueId == _syncPeer.GetPeer().UniqueId)
                            {
                                _filesNeedingSync.Remove(triedFile);
                                triedFile.ChangedWhileOnline = false;
                                _filesNeedingSync.Add(triedFile);
                            }
                            ContinueWithNextFile();
                            return;
                        }
                        if (compressFile && response.TaskType != (int)TaskType.ADD_RESPONSE64_COMPRESS_CONF)
                        {
                            string error = String.Empty;
                            // If the expected compressed-answer value occurs exactly once within
                            // the header bytes, the header is taken to be misaligned rather than a
                            // wrong command; only the log message differs, and both cases restart.
                            if (Utilities.StructToArray<ADD_RESPONSE64>(response).Count(x => x == (int)TaskType.ADD_RESPONSE64_COMPRESS_CONF) == 1)
                            {
                                error = "Had a problem with reading the header of the next file, due to encryption; resetting and starting over";
                            }
                            else
                            {
                                error = "Error: wrong command, got " + response.TaskType + " but expected " + (int)TaskType.ADD_RESPONSE64_COMPRESS_CONF;
                            }
                            AddToLog(error);
                            Reset();
                            Start();
                            return;
                        }
                        else if (!compressFile && response.TaskType != (int)TaskType.ADD_RESPONSE64)
                        {
                            string error = "Error: wrong command, got " + response.TaskType + " but expected " + (int)TaskType.ADD_RESPONSE64;
                            AddToLog(error);
                            Reset();
                            Start();
                            return;
                        }
                        // A different file id is only logged; the data is still written to the
                        // current file's .syn.
                        if (response.FileUniqueId != _fileUniqueId)
                        {
                            string error = "wrong file, got " + response.FileUniqueId + " but expected " + _fileUniqueId;
                            AddToLog(error);
                        }
                        // StartPos echoes the resume offset from the request; progress starts from
                        // it, so a resumed download does not count those bytes again.
                        _startPos = (long)response.StartPos;
                        _newFileSize = (long)response.FileSize;
                        _gotAddFileHeader = true;
                        _numBytesReceived = 0;
                        if (_newFileSize == 0)
                        {
                            CreateEmptyFile();
                            return;
                        }
                        CreateActiveTransferStartedEvent();
                        _activeTransfer.SetDataTransferred(_startPos);
                        if (_connection != null && size == 0 && _fileReceiveBufferLength == 0)
                        {
                            finalizeCurrentReceive = true;
                        }
                    }
                    else
                    {
                        finalizeCurrentReceive = true;
                    }
                }
                else
                {
                    while (_connection != null && _numBytesReceived < _newFileSize)
                    {
                        size = _connection.GetDataSize();

                        if (size > _fileReceiveBuffer.Length - _fileReceiveBufferLength)
                        {
                            // Buffer can't hold all the data
                            size = _fileReceiveBuffer.Length - _fileReceiveBufferLength;
                        }
                        if (size > 0)
                        {
                            byte[] data = new byte[size];
                            _connection.GetData(ref data, data.Length);
                            Buffer.BlockCopy(data, 0, _fileReceiveBuffer, _fileReceiveBufferLength, data.Length);
                            _fileReceiveBufferLength += data.Length;
                        }
						
						if(_fileReceiveBufferLength == 0)
						{
							break;
						}
						
                        // The .syn file is opened on the first body bytes. Its folder is created
                        // if missing, and the file is created from scratch when starting at 0, or
                        // opened and positioned at _startPos when resuming. For example, resuming
                        // at 5000 of 12000 sets the received count to 5000, so 7000 more bytes are
                        // expected.
                        if (!file.IsOpen())
                        {
                        	string filename = _file.GetFullPathName();
                        	string dirname = filename.Substring(0, filename.LastIndexOf(Utilities.DirectorySeparator) + 1);
                        	if(!System.IO.Directory.Exists(dirname))
                        	{
                        		if(System.IO.Directory.CreateDirectory(dirname) == null)
                        		{
                        			AddToLog("ReceiveNewFile(), CreateDirectoryPath() failed.");
                        		}
                        	}

                            string fullSynFilename = filename + ".syn";
                            file.Create(fullSynFilename,
                            			System.IO.FileAccess.Write,
                            			System.IO.FileShare.Read,
                            			null,
                            			_startPos == 0 ? System.IO.FileMode.Create : System.IO.FileMode.Open,
                            			System.IO.FileAttributes.Normal,
                            			null);
                            if (_state == State.ReceiveCompressedFile)
                            {   // Reset zlib stream
                                _zlibFile.Reset();
                            }
							if(_startPos != 0)
							{
                                file.SetPosition(_startPos, System.IO.SeekOrigin.Begin);
								_numBytesReceived = _startPos;
							}
                        }
                        long wroteSize = _fileReceiveBufferLength;
						// Plain data is capped at the bytes still missing, so a following header
						// stays in the buffer. For example, with 100 bytes missing and 4096
						// buffered, 100 are written and 3996 remain. Compressed input is written
						// in full because its size does not match the file size.
						if(_state != State.ReceiveCompressedFile) {
	                        wroteSize = _fileReceiveBufferLength > (_newFileSize - _numBytesReceived) ? (_newFileSize - _numBytesReceived) : _fileReceiveBufferLength;
						}
						int wroteBytes = 0;
						// The buffer advances by Write's return value and the received count by
						// the count Write reports in wroteBytes; the two are tracked separately.
						int read = (int)file.Write(_fileReceiveBuffer, (int)wroteSize, ref wroteBytes);
                        ConsumeFileReceiveBuffer(read);
                        _lastReceivedTime = DateTime.Now;
						
						_numBytesReceived += wroteBytes;
						
                        _activeTransfer.DataTransferred(wroteBytes);
                    }
                    if (_numBytesReceived < _newFileSize)
                    {
                        // Not enough data
                        finalizeCurrentReceive = true;
                    }
                    else
                    {
						// Wait for decryption buffer to be flushed
						if(_connection.DecryptedStreamFinished())
						{
                            DebugLog("Finished decryption, closing and calling FinishCurrentFile");
							_state = State.WaitNextFile;
							file.Close();
                            FinishCurrentFile();
						}
						else
						{
                            DebugLog("Finished transfer of file, waiting for decryption");
						}
                    }
                }
            }
            if (finalizeCurrentReceive && _connection != null)
            {
                _connection.SetReadTimeout(120000);
            }
        }
        
		/// <summary>
		/// Batches InSync saves: an id of 0 is not queued, and adding the 21st id flushes all 21.
		/// </summary>
		private void QueueToSave(ulong fileUniqueId)
		{
			if(fileUniqueId != 0)
			{
				_filesToSave.Add(fileUniqueId);
			}
			if(_filesToSave.Count > 20)
			{
				SaveQueuedFiles();
			}
		}
		
		/// <summary>
		/// Saves each queued file that the manager still knows; ids whose file is gone are skipped.
		/// The list is emptied either way.
		/// </summary>
		private void SaveQueuedFiles()
		{
			if(_filesToSave.Count > 0)
			{
				foreach(ulong savedFile in _filesToSave)
				{
					File file;
					if(_fileManager.GetFile(out file, savedFile))
					{
						file.Save(0);
					}
				}
				_filesToSave.Clear();
			}
		}

        /// <summary>
        /// Only ReceiveNewFile writes straight to _syncFile; every other state, including
        /// ReceiveCompressedFile, writes through the inflater.
        /// </summary>
        private IOFile GetIoFile()
        {
            if (_state == State.ReceiveNewFile)
            {
                return _syncFile;
            }
            return _zlibFile;
        }

		/// <summary>
		/// Relies on _file being loaded whenever a current file id is set.
		/// </summary>
		private void SetCurrentFileError()
		{
			if (_fileUniqueId != 0)
            {
				_file.OnSyncError();
            }
		}

        /// <summary>
        /// Resumes a download from an existing ".syn" file only if it was written no earlier than
        /// the file's modified date and is shorter than the full size; otherwise the transfer
        /// starts at 0. For example, a 5000-byte partial file of a 12000-byte file written after
        /// the change resumes at 5000.
        /// </summary>
        private long GetResumeTransferPos(File file)
        {
            String partialFilename = file.GetFullPathName() + ".syn";

            if (!IOFile.Exists(partialFilename))
            {
                return 0;
            }

            System.IO.FileInfo fileInfo = new System.IO.FileInfo(partialFilename);

            DateTime partialTime = fileInfo.LastWriteTimeUtc;
            DateTime fileTime = DateTime.Parse(file.ModifiedDate);
            if (partialTime < fileTime)
            {
                return 0;
            }
            if (fileInfo.Length >= file.FileSize)
            {
                return 0;
            }

            return fileInfo.Length;
        }

        /// <summary>
        /// Scans the pending list in order. Entries with id 0, or already InSync or SyncInProgress,
        /// are logged and dropped. The first SyncRequired file this peer has is picked, dropped
        /// from the list too, and returned; 0 means none. Files the peer lacks stay in the list,
        /// and entries after the picked one are not examined.
        /// </summary>
        private ulong GetNextFileToSync()
        {
            ulong foundFileIndex = 0;
            FileSyncMap filesToRemove = new FileSyncMap(); // Make a list of what to remove after iterating the list
            foreach (File file in _filesNeedingSync)
            {
                if (file.UniqueId == 0 || file.SyncStatus == FileSyncStatus.InSync || file.SyncStatus == FileSyncStatus.SyncInProgress)
                {
                    if (file.UniqueId == 0)
                    {
                        AddToLog("ProcessAvailableFiles: File found in _filesNeedingSync with no uniqueid");
                    }
                    else
                    {
                        AddToLog("ProcessAvailableFiles: File " + file.UniqueId + " found in _filesNeedingSync that is not sync_required, SyncStatus = " + file.SyncStatus);
                    }
                    filesToRemove.Add(file);
                    continue;
                }
                if (_syncPeer.DoesPeerHaveFile(file.UniqueId) && file.SyncStatus == FileSyncStatus.SyncRequired)
                {
                    foundFileIndex = file.UniqueId;
                    DebugLog("FileSync - found file needing sync " + foundFileIndex);
                    filesToRemove.Add(file);
                    break;
                }
            }
            foreach (File file in filesToRemove)
            {
                _filesNeedingSync.Remove(file);
            }
			
			return foundFileIndex;
        }

		/// <summary>
		/// Sends the request for one file and returns what to expect from the peer. The file
		/// becomes SyncInProgress and leaves the pending list. rsync is used when DoRSync agrees;
		/// otherwise a whole-file request is sent from the resume offset. A returned Idle means the
		/// file was gone or sending failed; the slot has then been reset and restarted.
		/// </summary>
		private QueuedFileSync RequestFileSync(ulong fileUid)
		{
			File targetFile;
			
			QueuedFileSync requestedFile = new QueuedFileSync();
            requestedFile.uniqueId = fileUid;
            requestedFile.syncType = State.Idle;

			if (!_fileManager.GetFile(out targetFile, fileUid))
			{
			    DebugLog("In FileSync.RequestFileSync, file was deleted, resetting, starting over");
			    Reset();
			    Start();
			    return requestedFile;
			}

            targetFile.SyncStatus = FileSyncStatus.SyncInProgress;
            DebugLog("Removing " + targetFile.UniqueId + " from needingSync, we are about to sync it");
            RemoveFromSyncList(targetFile.UniqueId);
			
			// See if we already have a partial file that we can synchronise with if we dont have the full file
			if (DoRSync(targetFile))
			{
				DebugLog("Requesting rsync, " + targetFile.UniqueId + " from " + _syncPeer.GetPeer().UsernameAndDevice());
                requestedFile.syncType = State.SendingChecksums;
				SendRSyncRequest(targetFile);
			}
			else
			{
				DebugLog("Requesting " + targetFile.UniqueId + " from " + _syncPeer.GetPeer().UsernameAndDevice());
				long resumeTransferPos = GetResumeTransferPos(targetFile);
				
				// Whole files are compressed only when their extension warrants it and the peer is
				// not reachable by a direct or stunt route.
				if(!Utilities.ShouldCompressBasedOnExt(targetFile.GetFullPathName()) ||
					_syncPeer.GetPeer().CanConnectTo == Peer.PeerConnectionType.DC_DIRECT_CONNECT || _syncPeer.GetPeer().CanConnectTo == Peer.PeerConnectionType.DC_STUNT_CONNECT)
				{
					// Don't compress because filetype already does it or
					// we are making a quick direct local connection
					if (!SendAddFileRequest(targetFile, resumeTransferPos))
					{
						DebugLog("SendAddFileRequest() failed. Calling Reset()");
						Reset();
						
						// The file may not have been entered into the needingSync array, if so, do it now because the peer may have the file and we didn't enter it properly
						bool found = false;
						if (_filesNeedingSync.Count > 0)
						{
                            if (_filesNeedingSync.Find(x => x.UniqueId == targetFile.UniqueId) != null)
                            {
                                found = true;
                            }
						}
						if (!found)
						{
                            DebugLog("Add targetFile " + targetFile.UniqueId + " back to _filesNeedingSync");
							targetFile.SyncStatus = FileSyncStatus.SyncRequired;
							_filesNeedingSync.Add(targetFile);
						}
						Start();
						return requestedFile;
					}
                    requestedFile.syncType = State.ReceiveNewFile;
				}
				else
				{
					// We need to compress because we are not connected directly
					if (!SendAddFileRequest(targetFile, resumeTransferPos, (int)TaskType.ADD_REQUEST64_COMPRESS_CONF))
					{
						DebugLog("SendAddFileRequest() failed. Calling Reset()");
						Reset();
						
						// The file may not have been entered into the needingSync array, if so, do it now because the peer may have the file and we didn't enter it properly
						bool found = false;
						if (_filesNeedingSync.Count > 0)
						{
							if (_filesNeedingSync.Find(x => x.UniqueId == targetFile.UniqueId) != null)
							{
								found = true;
							}
						}
						if (!found)
						{
                            DebugLog("Add targetFile " + targetFile.UniqueId + " back to _filesNeedingSync");
							targetFile.SyncStatus = FileSyncStatus.SyncRequired;
							_filesNeedingSync.Add(targetFile);
						}
						Start();
						return requestedFile;
					}
                    requestedFile.syncType = State.ReceiveCompressedFile;
				}
			}
			
			return requestedFile;
		}

		/// <summary>
		/// Makes a queued request current without dequeuing it: the id, the state and the file
		/// record are taken from it. For rsync, the checksum reader is opened on the local file so
		/// SendNextCheckSumBlocks can stream it. If the record is gone, the slot restarts.
		/// </summary>
		private void BeginQueuedFileSync(QueuedFileSync nextSync)
		{
            DebugLog("Began receiving queued file " + nextSync.uniqueId);
			_fileUniqueId = nextSync.uniqueId;
			_state = nextSync.syncType;
			if(!_fileManager.GetFile(out _file, nextSync.uniqueId))
			{
				DebugLog("In FileSync.ProcessAvailableFiles, file was deleted, resetting, starting over");
				Reset();
				Start();
				return;
			}
			_fileName = _file.GetFullPathName();
			
			if(_state == State.SendingChecksums)
			{
				_fileCheckSum.Open(_fileName);
			}
		}

        /// <summary>
        /// Appends to the receive buffer; the caller must keep the total within its 4096 bytes.
        /// </summary>
        private void AddToFileReceiveBuffer(byte[] data, int size)
        {
            Buffer.BlockCopy(data, 0, _fileReceiveBuffer, _fileReceiveBufferLength, size);
            _fileReceiveBufferLength += size;
        }
        
        /// <summary>
        /// Drops size bytes from the front by moving the rest down to index 0. For example, 4096
        /// buffered minus 100 consumed leaves 3996 bytes starting at 0.
        /// </summary>
        private void ConsumeFileReceiveBuffer(int size)
        {
            _fileReceiveBufferLength -= size;
            if (_fileReceiveBufferLength > 0)
            {
                Buffer.BlockCopy(_fileReceiveBuffer, size, _fileReceiveBuffer, 0, _fileReceiveBufferLength);
            }
        }
        
        /// <summary>
        /// Copies from the front without consuming; it is paired with ConsumeFileReceiveBuffer.
        /// </summary>
        private void ReadFileReceiveBuffer(ref byte[] data, int size)
        {
            Buffer.BlockCopy(_fileReceiveBuffer, 0, data, 0, size);
        }

        /// <summary>
        /// Abandons the current file but keeps the connection, the peer and the asked list. Like
        /// Reset, queued and current files go back to SyncRequired and the per-file state is
        /// cleared; then ProcessAvailableFiles continues on the same connection. It does nothing
        /// when Idle.
        /// </summary>
        private void ContinueWithNextFile()
        {
			DebugLog("FileSync.ContinueWithNextFile()");
			if(_state == State.Idle) {
				return;
			}
            while (_requestedFiles.Count > 0)
            {
                File file;
                if (_fileManager.GetFile(out file, _requestedFiles.First().uniqueId))
                {
                    if (file.SyncStatus == FileSyncStatus.SyncInProgress)
                    {
                        file.SyncStatus = FileSyncStatus.SyncRequired;
                        file.Save(0);
                        if (_retryCurrentFileInReset && !file.MultiProxy)
                        {
                            _filesNeedingSync.Add(file);
                        }
                    }
                }
                _requestedFiles.Dequeue();
            }
            _fileCheckSum.Reset();
            _fileReceiveBufferLength = 0;
            if (_fileUniqueId != 0)
            {
                File file;
                if (_fileManager.GetFile(out file, _fileUniqueId))
                {
                    if (file.SyncStatus == FileSyncStatus.SyncInProgress)
                    {
                        file.SyncStatus = FileSyncStatus.SyncRequired;
                        file.Save(0);
                        if (_retryCurrentFileInReset && !file.MultiProxy)
                        {
                            _filesNeedingSync.Add(file);
                        }
                    }
                }
            }
            _retryCurrentFileInReset = true;
            _lastReceivedTime = DateTime.Now;
            SaveQueuedFiles();
            _startPos = 0;
            _file = null;
            _lastPercentUpdateTime = DateTime.MinValue;
            _newFilePosition = 0;
            if (_activeTransfer != null)
            {
                _activeTransfer.Finished = true;
            }
            _fileUniqueId = 0;
            _fileName = String.Empty;
            _gotFileDiffHeader = false;
            _numCommands = 0;
            _numBytesReceived = 0;
            _receivingVersion = 0;
            _gotAddFileHeader = false;
            _newFileSize = 0;
            if (_syncFile.IsOpen())
            {
                _syncFile.Close();
            }
            if (_zlibFile.IsOpen())
            {
	            _zlibFile.Close();
            }
            if (_origFile.IsOpen())
            {
                _origFile.Close();
            }
            ProcessAvailableFiles();
        }
		
        /// <summary>
        /// Reacts only to the current connection during a diff of a known file. The file is
        /// remembered so DoRSync refuses rsync for it once, and the restart fetches it whole.
        /// </summary>
        private void OnDecryptError(Connection conn)
        {
            if (conn == _connection && _state == State.ReceiveFileDiff && _fileUniqueId != 0)
            {
                DebugLog("Decryption error! Abort receiving file.");
                _lastFailedRSyncFile = _fileUniqueId;
                Reset();
                Start();
            }
        }

        /// <summary>
        /// Set to false by Disconnect for a single Reset, so that reset does not re-add the
        /// interrupted file to the pending list.
        /// </summary>
        private bool _retryCurrentFileInReset;
        private SyncPeer _syncPeer;
        private Connection _connection;
        private int _index;
        private ActiveFileTransfer _activeTransfer;
        private DateTime _lastReceivedTime;
        private bool _cleaningUp;
        private FileSyncMap _filesNeedingSync;
        /// <summary>
        /// Id of the file being received; 0 means no current file.
        /// </summary>
        private ulong _fileUniqueId;
        private File _file;
        private ulong TeamUniqueId;
        private long _receivingVersion;
        private ulong _numFilesReceived;
        private string _fileName;
        private ConnectionType _attemptingConnectionType;
        private bool _reconnectAfterConnect;
        private bool _gotFileDiffHeader;
        private bool GotResponseHeader;
        private uint NumPeerAvailableFiles;
        private FileCheckSum _fileCheckSum;
        private State _state;
        /// <summary>
        /// Set while Reset runs so nested Reset calls return at once.
        /// </summary>
        private bool _inReset;
        private ulong _numCommands;
        private long _numBytesReceived;
        private long _newFilePosition;
        private long _startPos;
        private List<ulong> _filesToSave;
        private IOFile _syncFile;
        private IOFile _origFile;
        private ZlibOutInflate _zlibFile;
        private DateTime _lastPercentUpdateTime;
        /// <summary>
        /// Ids sent in the last query; ProcessResponse compares the peer's answer against them.
        /// </summary>
        private List<ulong> _askedFiles;
        private FileManager _fileManager;
        private FileSyncManager _fileSyncManager;
        private EventManager _eventManager;
        /// <summary>
        /// Outstanding file requests in send order; the head is the file being received.
        /// </summary>
        private Queue<QueuedFileSync> _requestedFiles;
        private int _fileReceiveBufferLength;
        private int _failedConnectionAttempts;
        /// <summary>
        /// Peer that held none of the pending files at the end of its session; both connect
        /// routines skip it until the next Reset.
        /// </summary>
        private ulong _lastPeerWithNoFiles;
        /// <summary>
        /// Current-file id at a decryption error during a diff; DoRSync refuses rsync for that id
        /// once and then clears it.
        /// </summary>
        private ulong _lastFailedRSyncFile;
        private bool _gotAddFileHeader;
        private long _newFileSize;

		/// <summary>
		/// Staging area for whole-file reception; _fileReceiveBufferLength counts the valid bytes
		/// at its front.
		/// </summary>
		private byte[] _fileReceiveBuffer = new byte[4096];
    }
}
