/*
 * Downloads files that need syncing from online peers, one connection at a time, as a state
 * machine driven by connection callbacks. Start picks a peer and a connection type and opens a
 * connection. OnRead then dispatches on _state: it sends a request listing wanted file ids, reads
 * which of them the peer holds, and requests each one either as a checksum-based diff or as a
 * whole, possibly compressed, file. Incoming bytes go to a '.syn' file beside the target, whose
 * MD5 is checked against the stored checksum before it is renamed over the target. Reset hands
 * in-progress files back to the pending list and releases the connection, and most failure paths
 * call Reset and then Start to try again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace WELVAVIA.X
{
	public class FileSync
	{
		/// <summary>
		/// States of the per-connection state machine. OnRead dispatches on the current value, and
		/// each queued request records the state its transfer will run in (SendingChecksums,
		/// ReceiveNewFile or ReceiveCompressedFile).
		/// </summary>
		public enum State
		{
			Idle = 0,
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
		/// A file already requested from the peer but not yet finished, paired with the state its
		/// transfer runs in. RequestFileSync returns an entry with syncType Idle when the request
		/// failed and the instance was already reset and restarted.
		/// </summary>
		struct QueuedFileSync
		{
			public ulong uniqueId;
			public State syncType;
		}

		/// <summary>
		/// When false, Reset and ContinueWithNextFile still set in-progress files back to
		/// SyncRequired but do not re-add them to the pending list. Disconnect sets it, and it is
		/// restored to true after each reset.
		/// </summary>
		private bool _retryCurrentFileInReset = true;
		private SyncPeer _syncPeer;
		private Connection _connection;
		private int _index;
		/// <summary>
		/// Progress record for the file being received, passed to the file manager when the
		/// transfer starts and marked Finished when the file completes or the session resets.
		/// </summary>
		private ActiveFileTransfer _activeTransfer;
		private DateTime _lastReceivedTime;
		private bool _cleaningUp;
		/// <summary>
		/// Pending files for this instance. It is refilled from the FileSyncManager when empty, and
		/// entries leave it as they are requested, finish, or are given up on.
		/// </summary>
		private FileSyncMap _filesNeedingSync;
		/// <summary>
		/// Id of the file currently being received. Many checks treat 0 as no current file, so it
		/// is cleared whenever a file finishes or is abandoned.
		/// </summary>
		private ulong _fileUniqueId;
		private File _file;
		/// <summary>
		/// Team of the peer the current connection was opened for, set only when a connection
		/// attempt is accepted.
		/// </summary>
		private ulong TeamUniqueId;
		private long _receivingVersion;
		private ulong _numFilesReceived;
		private string _fileName;
		private ConnectionType _attemptingConnectionType;
		private bool _reconnectAfterConnect;
		/// <summary>
		/// Set once the first reply byte of a diff transfer has been parsed; later bytes are then
		/// read as diff commands.
		/// </summary>
		private bool _gotFileDiffHeader;
		private bool GotResponseHeader;
		private uint NumPeerAvailableFiles;
		private FileCheckSum _fileCheckSum;
		private State _state;
		private bool _inReset;
		/// <summary>
		/// Counters for the current transfer. _newFilePosition is the output offset reached in a
		/// diff transfer and is reported as progress; _startPos is the resume offset the peer
		/// confirmed for a full transfer.
		/// </summary>
		private ulong _numCommands;
		private long _numBytesReceived;
		private long _newFilePosition;
		private long _startPos;
		/// <summary>
		/// Ids of files that finished syncing and still need to be saved; QueueToSave and
		/// SaveQueuedFiles write them in batches inside one transaction.
		/// </summary>
		private List<ulong> _filesToSave;
		private IOFile _syncFile;
		private IOFile _origFile;
		/// <summary>
		/// Output used for compressed transfers; GetIoFile returns it in every state except
		/// ReceiveNewFile.
		/// </summary>
		private ZlibOutInflate _zlibFile;
		private DateTime _lastPercentUpdateTime;
		/// <summary>
		/// Ids sent in the last sync request. ProcessResponse compares them with the reply to learn
		/// which ones the peer lacks, and Reset makes the peer forget them if no reply came.
		/// </summary>
		private List<ulong> _askedFiles;
		private FileManager _fileManager;
		private FileSyncManager _fileSyncManager;
		private EventManager _eventManager;
		/// <summary>
		/// Requests sent to the peer in order. The head is the file being received, and
		/// FinishCurrentFile dequeues it.
		/// </summary>
		private Queue<QueuedFileSync> _requestedFiles;
		/// <summary>
		/// Number of valid bytes at the start of _fileReceiveBuffer. Bytes counted here have
		/// already been taken from the connection, so GetDataSize no longer includes them.
		/// </summary>
		private int _fileReceiveBufferLength;
		private int _failedConnectionAttempts;
		/// <summary>
		/// Peer that last turned out to hold none of our files. Start skips it on the next attempt,
		/// and Reset clears it.
		/// </summary>
		private ulong _lastPeerWithNoFiles;
		/// <summary>
		/// File whose diff transfer hit a decrypt error. DoRSync then requests the whole file once
		/// and clears this value.
		/// </summary>
		private ulong _lastFailedRSyncFile;
		private bool _gotAddFileHeader;
		/// <summary>
		/// Byte count expected for the current file, taken from the reply header.
		/// </summary>
		private long _newFileSize;
		private const int FILE_RECV_SIZE = 4096;
		private byte[] _fileReceiveBuffer = new byte[FILE_RECV_SIZE];

		/// <summary>
		/// Starts Idle with no file, peer or connection. Nothing is transferred until Start
		/// succeeds in opening a connection.
		/// </summary>
		public FileSync (EventManager eventManager, int index, FileSyncMap fileSyncList, FileSyncManager fileSyncManager, FileManager fileManager)
		{
			this._eventManager = eventManager;
			this._fileSyncManager = fileSyncManager;
			this._fileManager = fileManager;
			this._fileUniqueId = 0;
			this._state = State.Idle;
			this._gotFileDiffHeader = false;
			this.GotResponseHeader = false;
			this.TeamUniqueId = 0;
			this._gotAddFileHeader = false;
			this._newFileSize = 0;
			this._receivingVersion = 0;
			this._numBytesReceived = 0;
			this._index = index;
			this._newFilePosition = 0;
			this._lastPercentUpdateTime = DateTime.MinValue;
			this._numFilesReceived = 0;
			this._cleaningUp = false;
			this._startPos = 0;
			this._inReset = false;
			this._filesNeedingSync = fileSyncList;
			this._retryCurrentFileInReset = true;
			this._fileReceiveBufferLength = 0;
			this._failedConnectionAttempts = 0;
			this._reconnectAfterConnect = false;
			this._attemptingConnectionType = ConnectionType.DirectConnection;
			this._lastPeerWithNoFiles = 0;

			this._askedFiles = new List<ulong>();
			this._requestedFiles = new Queue<QueuedFileSync> ();
			this._fileCheckSum = new FileCheckSum ();
			this._filesToSave = new List<ulong> ();
			this._syncFile = new IOFile ();
			this._origFile = new IOFile ();
			this._zlibFile = new ZlibOutInflate ();
		}

		~FileSync() 
		{
		}

		public bool IsStateIdle()
		{
			return _state == State.Idle;
		}

		public void AddToLog( string message, bool error = true )
		{
			Logger.Add ( "FS " + _index + ": " + message, false, error );
		}

		public void DebugLog( string message )
		{
			Logger.DebugOutput( "FS " + _index + ": " + message );
		}

		/// <summary>
		/// Returns true when a transfer is already running or a connection attempt was accepted,
		/// and false otherwise. It does nothing until the event manager is connected and its server
		/// reports EndBatchFound. Routes are tried in a fixed order: the source peer of the last
		/// pending file, then direct, then stunt connections. Before proxy connections are tried,
		/// stored files that no online direct peer has are dropped. If GetOnlinePeers finds no peer
		/// for the pending files' teams, the pending list is cleared.
		/// </summary>
		public bool Start()
		{
			try
			{
				if ( _eventManager.IsConnected() == false )
					return false;

				if ( _eventManager.Server == null || !_eventManager.Server.EndBatchFound () )
					return false;

				if (_state != State.Idle)
					return true;

				// The pending list is refilled only when it is empty, so ids already queued keep
				// their order.
				if ( _filesNeedingSync.Count == 0 )
					_fileSyncManager.GetFilesNeedingSync ( ref _filesNeedingSync );

				if ( _filesNeedingSync.Count == 0 )
					return false;

				// check if there is still an online peer for any of the teams the files that need syncing are in
				
				SortedSet<ulong> teams = new SortedSet<ulong> ();

				// The set of distinct teams limits the peer search to teams that own at least one
				// pending file.
				foreach ( File file in _filesNeedingSync )
				{
					if ( !teams.Contains( file.TeamUniqueId ) )
						teams.Add( file.TeamUniqueId );
				}

				// Connection attempts are only made while some team has an online peer that is not
				// yet connected.
				if ( _fileSyncManager.IsAnyNotConnectedPeerOnline ( teams ) == true )
				{
					if ( AreMoreConnectionsNecessary () == false )
						return false;

					if ( ConnectToSourcePeer () == true )
						return true;

					if ( ConnectToPeer ( ConnectionType.DirectConnection, teams ) == true )
						return true;

					if ( ConnectToPeer ( ConnectionType.StuntRequestConnection, teams ) == true )
						return true;

					// Proxy connections come last. Stored files no direct peer can supply are
					// first marked NoOnlinePeers and removed, and no proxy connection is opened if
					// that empties the list.
					KickOffStoredFileDownloads();

					if ( _filesNeedingSync.Count == 0 )
						return false;

					if ( ConnectToPeer ( ConnectionType.ProxyRequestConnection, teams ) == true )
						return true;
				}
				else
				{
					List<ulong> onlinePeers;

					_eventManager.WorkspaceManager.GetOnlinePeers ( teams, out onlinePeers, Peer.PeerConnectionType.DC_UNKNOWN );

					if ( onlinePeers.Count == 0 ) 
						_filesNeedingSync.Clear();
				}
			}
			catch ( CError ex )
			{
				// The current file is flagged with a sync error before Reset clears _fileUniqueId;
				// reversing the order would leave nothing to flag.
				AddToLog ( ex.GetMessage(), true );
				AddToLog ( ex.GetWhere(), true );
				SetCurrentFileError();
				Reset();
				// rethrow if program needs to be terminated
				if ( ex.GetWin32ExceptionCode() != 0 )
					throw;
			}
			catch ( Exception ex )
			{
				AddToLog ( "Error in FileSync.Start(): " + ex.Message, true );
				SetCurrentFileError ();
				Reset();
			}

			return false;
		}

		/// <summary>
		/// Returns the instance to Idle. Each queued or current file still in SyncInProgress is set
		/// back to SyncRequired, saved, and re-added to the pending list unless retries were turned
		/// off by Disconnect or the file is MultiProxy. If a reply was still awaited, the peer
		/// forgets the asked ids. A live direct, stunt or connected proxy connection then gets a
		/// one-byte zero done command before it is handed back to the ConnectionManager.
		/// </summary>
		public void Reset()
		{
			DebugLog ( "FileSync.Reset()" );

			// An idle instance holds no connection, file or queued request, so there is nothing to
			// release.
			if (_state == State.Idle)
				return;

			// _inReset is set partway through, so calls that reach Reset again while it is running
			// return at once instead of releasing the same connection twice.
			if(_inReset)
				return;

			// Queued requests are drained first. Each entry is dequeued whether or not its file
			// still exists.
			while (_requestedFiles.Count > 0)
			{
				File file;
				if ( _fileManager.GetFile ( out file, _requestedFiles.Peek ().uniqueId, false ) && file.SyncStatus == FileSyncStatus.SyncInProgress)
				{
					file.SyncStatus = FileSyncStatus.SyncRequired;
					file.Save ();
					if ( _retryCurrentFileInReset && file.MultiProxy == false )
						this._filesNeedingSync.Add ( file );
				}
				_requestedFiles.Dequeue ();
			}
			
			_inReset = true;

			_fileCheckSum.Reset ();
			_fileReceiveBufferLength = 0;
			_lastPeerWithNoFiles = 0;

			// Balances the IncrementConnectionCount made when the connection to this peer was
			// accepted.
			if (_syncPeer != null)
				_syncPeer.DecrementConnectionCount();

			File currentFile;
			if ( _fileUniqueId != 0 && _fileManager.GetFile ( out currentFile, _fileUniqueId, false ) && currentFile.SyncStatus == FileSyncStatus.SyncInProgress )
			{
				currentFile.SyncStatus = FileSyncStatus.SyncRequired;
				currentFile.Save ();
				if ( _retryCurrentFileInReset && currentFile.MultiProxy == false )
					this._filesNeedingSync.Add ( currentFile );
			}

		    _retryCurrentFileInReset = true;

		    _lastReceivedTime = DateTime.Now;

			// Asked ids are outstanding only while the reply is still awaited. The peer drops them
			// so a later request can ask for them again.
			if(_state == State.ReceiveResponse && this._syncPeer != null )
			{
				if ( this._askedFiles.Count > 0 )
        		{
					String log = "We forget we asked " + this._syncPeer.GetPeer ().UsernameAndDevice () + " for " + this._askedFiles.Count + " files: ";
		        	foreach(ulong fileUniqueId in this._askedFiles)
		        	{
						log += fileUniqueId + ", ";
		        		this._syncPeer.RemoveFile ( fileUniqueId );
		        		File file = this._filesNeedingSync.Find ( x => x.UniqueId == fileUniqueId );
		        		// A changed-while-online file from this peer is moved to the end of the
		        		// list with its flag cleared. ConnectToSourcePeer only inspects the last
		        		// entry and needs the flag set, so it will not target this peer for that
		        		// file again.
		        		if(file != null && file.ChangedWhileOnline && file.Stored == false && file.SourcePeerUniqueId == this._syncPeer.GetPeer().UniqueId)
		        		{
		        			File tempFile = file;
		        			this._filesNeedingSync.Remove (file);
		        			tempFile.ChangedWhileOnline = false;
		        			this._filesNeedingSync.Add (tempFile);
		        		}
		        	}
					DebugLog ( log );
	            }
			}
			// Batched saves are flushed before per-file state is cleared.
			SaveQueuedFiles ();
			_reconnectAfterConnect = false;
			_startPos = 0;
			_numFilesReceived = 0;
			_file = null;
			_lastPercentUpdateTime = DateTime.MinValue;
			_newFilePosition = 0;
			this._syncPeer = null;
			if (_activeTransfer != null)
				_activeTransfer.Finished = true;
			TeamUniqueId = 0;
			_fileUniqueId = 0;
			_fileName = "";
			GotResponseHeader = false;
			NumPeerAvailableFiles = 0;
			_gotFileDiffHeader = false;
			_numCommands = 0;
			_numBytesReceived = 0;
			_askedFiles.Clear();
			_receivingVersion = 0;
			_gotAddFileHeader = false;
			_newFileSize = 0;
			_syncFile.Close ();
			_zlibFile.Close ();
			_origFile.Close ();
			
			if ( this._connection != null )
			{
				// The done command is a single zero byte.
				byte[] doneCommand = new byte[1];
				doneCommand[0] = 0;
				Connection connection = this._connection;

				// Only live connections get the done command. Proxy connections also need their
				// proxy state to be Connected; other connection types are released without sending
				// it.
				bool shouldSend = false;
				if ( connection.IsConnected () )
				{
					if ( connection.GetConnectionType () == ConnectionType.ProxyRequestConnection || connection.GetConnectionType () == ConnectionType.ProxyResponseConnection ) // successful proxy connections have already been reset in proxy sync code
					{
						if(connection.GetProxyState () == ProxyState.Connected)
							shouldSend = true;
					}
					else if ( connection.GetConnectionType () == ConnectionType.DirectConnection || connection.GetConnectionType () == ConnectionType.StuntRequestConnection )
						shouldSend = true;
				}

				if (shouldSend == true)
				{
					DebugLog ( "Sending 0 done command" );
					if (connection.Send (doneCommand, null, true, false, null, false) == false)
						DebugLog ( "Info: connection.Send failed in Reset()" );
				}
				if ( connection != null )
					ConnectionManager.Instance.OnFinishedWithConnection( connection );
				this._connection = null;
			}
			
			// Idle is set last, and _inReset is cleared only after that.
			this._state = State.Idle;
			_inReset = false;
		}

		/// <summary>
		/// Closes and forgets the connection without resetting. Passing retryCurrentFile false
		/// makes the next Reset leave in-progress files off the pending list.
		/// </summary>
		public void Disconnect( SocketShutdown how = 0, bool retryCurrentFile = true )
		{
			if ( this._connection != null )
			{
				this._retryCurrentFileInReset = retryCurrentFile;
				this._connection.Disconnect( how );
				this._connection = null;
			}
		}

		public string ClassName()
		{
			return "FS " + _index;
		}

		public File GetCurrentFile()
		{
			return _file;
		}

		/// <summary>
		/// Disconnects only a connection that is still in the Connected state; otherwise the field
		/// is left untouched.
		/// </summary>
		public void CleanUp()
		{
			if(this._connection != null && this._connection.GetConnectionState () == ConnectionState.Connected)
			{
				this._connection.Disconnect( SocketShutdown.Both );
				this._connection = null;
			}
		}

		public bool IsFileBeingSynced( File file )
		{
			return _fileUniqueId == file.UniqueId;
		}

		/// <summary>
		/// Stops work on a file that was removed or excluded while in use. Before the transfer
		/// starts (ReceiveResponse), only the partial output and the asked id are dropped and the
		/// session goes on. During a transfer, the session is reset and restarted, because the peer
		/// is already sending that file.
		/// </summary>
		public void HandleFileDeleted( ulong fileUniqueId )
		{
			// GetIoFile picks the output file used in the current state, so the partial file
			// deleted is the one being written.
			IOFile ioFile = GetIoFile ();
			switch (_state)
			{
			case State.ReceiveResponse:
				if ( _fileUniqueId == fileUniqueId )
				{
					if ( ioFile.IsOpen () )
					{
						ioFile.Close ();
						IOFile.Delete ( ioFile.Filename () );
					}
					DebugLog ( "File deleted or added to no-sync list while about to sync it" );

					// Clearing the id stops this file from being treated as current once the reply
					// arrives.
					_fileUniqueId = 0;
					this._askedFiles.Remove ( fileUniqueId );
				}
				break;
			case State.SendingChecksums:
			case State.ReceiveFileDiff:
			case State.ReceiveNewFile:
			case State.ReceiveCompressedFile:
			case State.RECEIVE_PROXY_SYNC_RESPONSE:
				// _fileUniqueId is cleared before Reset, so Reset does not set the deleted file
				// back to SyncRequired and requeue it.
				if ( _fileUniqueId == fileUniqueId )
				{
					if ( ioFile.IsOpen () )
					{
						ioFile.Close();
						IOFile.Delete ( ioFile.Filename () );
					}
					DebugLog ( "File deleted or modified, or added to no-sync list while syncing it" );
					_fileUniqueId = 0;
					Reset();
					Start();
				}
				break;
			default:
				break;
			}
		}

		/// <summary>
		/// When the file being received is renamed, its open partial output is moved to the new
		/// path plus '.syn', reopened and positioned at its end, so the transfer continues into it.
		/// Returns true only if that move succeeded. The new path comes from _file, so the file
		/// record must already show the new name.
		/// </summary>
		public bool HandleFileRenamed ( ulong fileUniqueId )
		{
			if ( _fileUniqueId == fileUniqueId )
			{
				IOFile ioFile = GetIoFile ();
				if(ioFile.IsOpen () == true)
				{
					ioFile.Close ();

					String newName = _file.GetFullPathName () + ".syn";
					if(IOFile.Rename ( ioFile.Filename (), newName ) == true)
					{
						// FileMode.Open keeps the bytes already received, and seeking to the end
						// appends the rest after them.
						ioFile.Create ( newName, FileAccess.Write, FileShare.Read, null, FileMode.Open, FileAttributes.Normal, null, true );
						ioFile.SetPosition ( 0,  SeekOrigin.End );
						DebugLog ( "File '" + ioFile.Filename () + "' was renamed to '" + newName + "' while syncing it.");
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
		/// If our sync peer becomes directly reachable while we hold, or are trying to open, a
		/// proxy connection to it, this sets a flag. OnConnect reads that flag and reconnects once
		/// the current attempt completes.
		/// </summary>
		public void HandlePeerDirectConnectAvailable ( ulong peerUniqueId )
		{
			if (_syncPeer == null)
				return;

			if ( _syncPeer.GetPeer ().UniqueId == peerUniqueId && _state != State.Idle )
			{
				if(_connection != null)
				{
					if ( _connection.GetConnectionType() == ConnectionType.ProxyRequestConnection )
					{
						_reconnectAfterConnect = true;
						DebugLog ( "Direct connection now available to " + this._syncPeer.GetPeer ().UsernameAndDevice () + ", but Proxy connection is in progress. Will retry once this connection completes.");
					}
				}
				else
				{
					if ( _attemptingConnectionType == ConnectionType.ProxyRequestConnection )
					{
						_reconnectAfterConnect = true;
						DebugLog ( "Direct connection now available to " + this._syncPeer.GetPeer ().UsernameAndDevice () + ", but another connection attempt is in progress. Will retry once this connection completes.");
					}
				}
			}
		}

		// Connection Callbacks

		private void OnConnect(Connection connection)
		{
			// Connect callback. If a proxy connection is already held, the session is reset and
			// the newly connected one replaces it in SendRequest. If a reconnect was flagged, the
			// whole session restarts so Start can pick the better route. Otherwise OnRead runs at
			// once, which in SendRequest sends the file request.
			if (_connection != null && _connection.IsProxyConnection () == true)
			{
				// We probably connected to a peer via proxy and while trying
				// to conect, the peer has opened a direct connection to us.
				// In this case, we want to keep the direct connection (stored in _connection)
				// and ditch the proxy connection!!!!
				AddToLog ( "OnConnect(). There is already a proxy connection. Stop this proxy connection.", false );
				Reset ();
				// Reset leaves the state Idle. It is set back to SendRequest so the OnRead below
				// sends the request over the new connection.
				_state = State.SendRequest;
			}
			this._connection = connection;
			// A successful connect clears the count that OnConnectTimeout uses to give up.
			_failedConnectionAttempts = 0;
			if ( _reconnectAfterConnect == true )
			{
				AddToLog ( "Connected successfully, but a direct connection has become available. Will reconnect.", false );
				Reset ();
				Start ();
			}
			else
			{
				OnRead ( this._connection );
			}
		}

		/// <summary>
		/// Read-timeout callback, fired when no data arrived in time (the read timeout is set to
		/// 120000 ms throughout this class). Information about partial progress is logged, the
		/// current file is marked SyncRequired and re-added unless it is MultiProxy, and the
		/// session restarts.
		/// </summary>
		private void OnReadTimeout(Connection conn)
		{
			AddToLog("Time-out in FileSync.  Starting over.", true);
			TimeSpan difference = DateTime.Now - this._lastReceivedTime;
			AddToLog("Didn't receive data for " + difference.TotalMilliseconds + " ms", true);
			// A timeout on a connection other than the current one only releases that connection;
			// the reset below still runs.
			if (conn != this._connection)
			{
				ConnectionManager.Instance.OnFinishedWithConnection(conn);
			}

			if (_numBytesReceived != 0)
			{
				AddToLog ( "Received " + _numBytesReceived + " of " + _newFileSize + " bytes before time-out", true );
				long actualSize = this.GetIoFile().GetSize();
				AddToLog ( "Filesize is " + actualSize, true );
			}

			File _file;
			if(_fileUniqueId != 0 && _fileManager.GetFile(out _file, _fileUniqueId, false))
			{
				_file.SyncStatus = FileSyncStatus.SyncRequired;
				_file.Save ();
				if ( _file.MultiProxy == false )
					this._filesNeedingSync.Add(_file);
			}
			
			Reset();
			Start();
		}
		
		/// <summary>
		/// Counts consecutive connect time-outs. On the sixth, the counter is cleared and the
		/// instance stays idle rather than retrying. Otherwise, a timed-out direct attempt to a
		/// peer marked for direct connection sets the peer to DC_CANT_CONNECT and starts
		/// rediscovery. A timed-out stunt attempt sets DC_CANT_CONNECT and saves the peer. The
		/// restart then tries another route or peer.
		/// </summary>
		private void OnConnectTimeout(Connection conn)
		{
			AddToLog("Connect time-out in FileSync. Starting over.", true);
			if ( conn != null )
				ConnectionManager.Instance.OnFinishedWithConnection( conn );

			_failedConnectionAttempts++;
			if ( _failedConnectionAttempts > 5 )
			{
				_failedConnectionAttempts = 0;
				Reset ();
				return;
			}

			if ( _syncPeer != null )
			{
				Peer peer = _syncPeer.GetPeer ();
				if( peer != null && peer.UniqueId != 0 )
				{
					if ( _attemptingConnectionType == ConnectionType.DirectConnection && peer.GetConnectionType () == ConnectionType.DirectConnection )
					{
						DebugLog ( "FileSync.OnConnectTimeout. Set Connection type of peer" + peer.UsernameAndDevice () + " to DC_CANT_CONNECT" );
						peer.SetConnectionType ( Peer.PeerConnectionType.DC_CANT_CONNECT );
						peer.NeedsDiscovering = true;
						DiscoverPeer.StartAll ();
					}
					else if (_attemptingConnectionType == ConnectionType.StuntRequestConnection && peer.CanConnectTo != Peer.PeerConnectionType.DC_CANT_CONNECT )
					{
						DebugLog ( "FileSync.OnConnectTimeout. Set Connection type of peer" + peer.UsernameAndDevice () + " to DC_CANT_CONNECT" );
						peer.SetConnectionType ( Peer.PeerConnectionType.DC_CANT_CONNECT );
						peer.Save ( false );
					}
				}
			}
			
			Reset();
			Start();
		}

		/// <summary>
		/// Hands incoming data, or a manual call, to the handler for the current state. Any
		/// exception marks the current file as failed and resets the instance, so one bad file
		/// cannot leave the state machine stuck mid-transfer.
		/// </summary>
		private void OnRead(Connection conn)
		{
			try
			{
				if (this._connection == null)
				{
					// connection was cancelled (during connect handshake dir-con vs proxy-con)
					DebugLog("FileSync.OnRead, _connection is null (likely cancelled/disconnected)");
					return;
				}
				switch (_state)
				{
				case State.Idle:
					AddToLog("OnRead called for Idle FileSync", true);
					break;
				case State.SendRequest:
					SendSyncRequest();
					break;
				case State.ReceiveResponse:
					ProcessResponse();
					break;
				// Once every checksum block has gone out, the output files are opened and the
				// state moves to ReceiveFileDiff to read the peer's diff commands.
				case State.SendingChecksums:
					if (SendNextCheckSumBlocks())
					{
						CreateFileDiffFiles();
						break;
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
			catch (CError ex)
			{
				AddToLog ( "FileSync.OnRead: Error 1 processing current file.", true );
				AddToLog ( ex.GetMessage(), true );
				AddToLog ( ex.GetWhere(), true );
				SetCurrentFileError();
				Reset();
				// rethrow if program needs to be terminated
				if ( ex.GetWin32ExceptionCode() != 0 )
					throw;
			}
			catch ( Exception ex )
			{
				AddToLog ( "FileSync.OnRead: Error 2 processing current file. " + ex.Message, true );
				SetCurrentFileError();
				Reset();
			}
		}

		/// <summary>
		/// Each completed write triggers the next batch of checksum blocks, so large files are sent
		/// in steps paced by the connection rather than in one burst.
		/// </summary>
		private void OnWrite(Connection conn)
		{
			if (_state == State.SendingChecksums)
			{
				if (SendNextCheckSumBlocks())
				{
					CreateFileDiffFiles();
				}
			}
		}

		/// <summary>
		/// Releases the dropped connection and restarts unless the instance is idle or cleaning up.
		/// Losing the peer while waiting for its reply marks a direct or stunt peer as
		/// DC_CANT_CONNECT and starts rediscovery. Losing it mid-transfer makes the peer forget the
		/// current file id so it can be asked for again.
		/// </summary>
		private void OnDisconnect(Connection conn)
		{
			if ( conn != null ) 
				ConnectionManager.Instance.OnFinishedWithConnection( conn );

			if (_cleaningUp == true)
				return;

			if ( _state != State.Idle )
			{
				// The connection count is decremented here and _syncPeer is nulled before Reset,
				// so Reset does not decrement it a second time.
				if(_state == State.ReceiveResponse)
				{
					DebugLog ( "Disconnected while waiting for response" );
					if(this._syncPeer != null)
						this._syncPeer.DecrementConnectionCount();
					_askedFiles.Clear ();
					if(this._syncPeer != null)
					{
						Peer peer = this._syncPeer.GetPeer ();
						if(peer != null)
						{
							if ( peer.GetConnectionType () == ConnectionType.DirectConnection || peer.GetConnectionType () == ConnectionType.StuntRequestConnection )
							{
								DebugLog ( "FileSync.OnDisconnect. Set Connection type of peer" + peer.UsernameAndDevice () + " to DC_CANT_CONNECT" );
								peer.SetConnectionType ( Peer.PeerConnectionType.DC_CANT_CONNECT );
								peer.NeedsDiscovering = true;
								DiscoverPeer.StartAll ();
							}
						}
					}
					this._syncPeer = null;
					Reset();
					Start ();
				}
				else
				{
					if ( this._syncPeer != null && _fileUniqueId != 0 )
					{
						String log = "In OnDisconnect, we forget we asked " + this._syncPeer.GetPeer ().UsernameAndDevice () + " for " + _fileUniqueId;
						DebugLog ( log );
						this._syncPeer.RemoveFile ( _fileUniqueId );
					}
					Reset();
					Start ();
				}
			}
		}
		
		// Internal functions

		private void CreateActiveTransferStartedEvent()
		{
			// Builds the progress record for the current file and reports it to the file manager.
			// The transfer type is Direct for direct connections, Stunted for either stunt type,
			// and Proxied for anything else. Needs _file, _syncPeer and _connection set.
			this._activeTransfer = new ActiveFileTransfer( _file.FileSize );
			this._activeTransfer.Filename = _file.GetFullPathName();
			this._activeTransfer.Direction = TransferDirection.DownloadTransfer;
			this._activeTransfer.TeamUniqueId = _file.TeamUniqueId;
			this._activeTransfer.PeerUniqueId = _syncPeer.GetPeer ().UniqueId;
			this._activeTransfer.ConnectionType = (_connection.GetConnectionType () == ConnectionType.DirectConnection) ? TransferType.Direct : ((_connection.GetConnectionType () == ConnectionType.StuntRequestConnection || _connection.GetConnectionType () == ConnectionType.StuntRespondConnection) ? TransferType.Stunted : TransferType.Proxied);

			ActiveTransferEvent activeTransferEvent = new ActiveTransferEvent();
			activeTransferEvent.Event = EventType.ActiveTransferStarted;
			activeTransferEvent.ActiveTransfer = this._activeTransfer;
			this._fileManager.ActiveTransferStarted ( activeTransferEvent );
		}

		/// <summary>
		/// Removes the first pending entry with this id; does nothing if the id is not there.
		/// </summary>
		private void RemoveFromSyncList(ulong fileUniqueId)
		{
			File file = this._filesNeedingSync.Find(x => x.UniqueId == fileUniqueId);
			if ( file != null )
				this._filesNeedingSync.Remove ( file );
		}

		/// <summary>
		/// Decides between a checksum diff and a full download. It returns false for a file whose
		/// last diff failed, an empty or missing local copy, a target more than four times the
		/// local size, or sizes outside 1000 bytes to 1 GiB. Example: a local copy of 400,000 bytes
		/// and a 1,500,000-byte target give true; a 2,000,000-byte target gives false because it
		/// exceeds 1,600,000.
		/// </summary>
		private bool DoRSync( File targetFile )
		{
			// The fallback happens only once: clearing the marker lets later requests for this
			// file use a diff again.
			if ( targetFile.UniqueId == _lastFailedRSyncFile )
			{
				AddToLog ( "File rsync failed last time. Send request for complete file.", false );
				_lastFailedRSyncFile = 0;
				return false;
			}

			long fileSize = IOFile.GetSize ( targetFile.GetFullPathName () );
			
			if ( fileSize == 0 )
				return false;

			if ( targetFile.FileSize > fileSize * 4 )
				return false;

			if ( targetFile.FileSize < ( 1000 ) || fileSize > ( 1024 * 1024 * 1024 ) || targetFile.FileSize > ( 1024 * 1024 * 1024 ) ) // 1000 bytes to 1 GByte
				return false;

			return true;
		}

		/// <summary>
		/// Marks stored files NoOnlinePeers and drops them from the pending list when no online
		/// direct peer has them. Matches are collected first and removed after the loop, so the
		/// list is not changed while it is being iterated.
		/// </summary>
		private void KickOffStoredFileDownloads()
		{
			List<File> filesToRemove = new List<File>();

			foreach ( File file in this._filesNeedingSync )
			{
				if ( file.Stored &&  this._fileSyncManager.DoAllOnlineDirectPeersNotHaveFile ( file.UniqueId ) )
				{
					file.SetSyncStatus ( FileSyncStatus.NoOnlinePeers );
					filesToRemove.Add ( file );
				}
			}
			foreach ( var file in filesToRemove )
			{
				this._filesNeedingSync.Remove ( file );
			}
		}

		/// <summary>
		/// Tries every online peer of each team for this connection type, in random order, skipping
		/// the peer that last had none of our files. A peer is used if it is not connected or has
		/// fewer than 3 connections, and ShouldConnect agrees. The state is set to SendRequest
		/// before the ConnectionManager is asked, so that OnConnect, which calls OnRead, finds it;
		/// it is restored if the request is refused.
		/// </summary>
		private bool ConnectToPeer ( ConnectionType connectType, SortedSet<ulong> teams )
		{
			if ( _filesNeedingSync.Count == 0 )
				return false;

			// Stunt connections can be turned off in settings, and then this connection type is
			// never tried.
			if ( connectType == ConnectionType.StuntRequestConnection && _eventManager.Settings.DisableStunt == true )
				return false;

			foreach ( ulong teamUniqueId in teams )
			{
				List<ulong> onlinePeers;
				_eventManager.WorkspaceManager.GetOnlinePeers ( teamUniqueId, out onlinePeers, connectType );

				// Shuffling spreads requests over the available peers instead of always trying
				// them in the same order.
				var rng = new System.Random();
				onlinePeers = onlinePeers.OrderBy ( ( ulong a ) => { return rng.Next (); } ).ToList ();

				foreach ( ulong peerUid in onlinePeers )
				{
					// Temporary fix to avoid asking the same peer all the time

					_syncPeer = _fileSyncManager.GetSyncPeer ( peerUid );

					if ( _syncPeer == null )
						continue;

					// Skipping the peer that last had nothing avoids reconnecting to it straight
					// away.
					if ( _syncPeer.GetPeer ().UniqueId == this._lastPeerWithNoFiles )
						continue;

					if ( ( _syncPeer.Connected () == false ) || _syncPeer.GetConnectionCount () < 3 )
					{
						if ( _syncPeer.ShouldConnect ( ref _filesNeedingSync ) )
						{
							Connection.Callback callback = new Connection.Callback();
							callback.OnConnect = OnConnect;
							callback.OnDisconnect = OnDisconnect;
							callback.OnRead = OnRead;
							callback.OnWrite = OnWrite;
							callback.OnConnectTimeout = OnConnectTimeout;
							callback.OnReadTimeout = OnReadTimeout;
							callback.ClassName = ClassName ();
							_attemptingConnectionType = connectType;

							AddToLog ( "Try to connect to " + this._syncPeer.GetPeer ().UsernameAndDevice () + " via " + Connection.ConnectionTypeToString(_attemptingConnectionType), false );

							State oldState = this._state;
							this._state = State.SendRequest;
							Connection connection;
							if (ConnectionManager.Instance.GetConnection(_syncPeer.GetPeer (), connectType, callback, out connection) == true)
							{
								this.TeamUniqueId = teamUniqueId;
								_syncPeer.IncrementConnectionCount();
								return true;
							}
							else
							{
								this._state = oldState;
							}
						}
					}
				}
			}
			return false;
		}

		private bool ConnectToSourcePeer()
		{
			if ( _filesNeedingSync.Count == 0 )
				return false;

			// must check if end item is changed while online
			File nextFile = _filesNeedingSync[_filesNeedingSync.Count - 1];
			// Only the last pending file is considered. If it changed while its source peer was
			// online, that peer is tried first over its best connection type.
			if ( !nextFile.ChangedWhileOnline )
				return false;

			_syncPeer = _fileSyncManager.GetSyncPeer ( nextFile.SourcePeerUniqueId );

			if ( _syncPeer == null )
				return false;

			if ( _syncPeer.GetPeer ().UniqueId == this._lastPeerWithNoFiles )
				return false;

			if ( _syncPeer.ShouldConnect ( ref _filesNeedingSync ) )
			{
				Connection.Callback callback = new Connection.Callback();
				callback.OnConnect = OnConnect;
				callback.OnDisconnect = OnDisconnect;
				callback.OnRead = OnRead;
				callback.OnWrite = OnWrite;
				callback.OnConnectTimeout = OnConnectTimeout;
				callback.OnReadTimeout = OnReadTimeout;
				callback.ClassName = ClassName ();
				_attemptingConnectionType = _syncPeer.GetPeer().GetBestConnectionType();

				AddToLog ( "Try to connect to " + _syncPeer.GetPeer ().UsernameAndDevice () + " via " + Connection.ConnectionTypeToString(_attemptingConnectionType), false );

				State oldState = this._state;
				this._state = State.SendRequest;
				Connection connection;
				if (ConnectionManager.Instance.GetConnection(_syncPeer.GetPeer (), this._attemptingConnectionType, callback, out connection) == true)
				{
					this.TeamUniqueId = nextFile.TeamUniqueId;
					_syncPeer.IncrementConnectionCount();
					return true;
				}
				else
				{
					this._state = oldState;
				}
			}
			return false;
		}
		
		/// <summary>
		/// True if any pending file did not change while online, or if the source peer of a changed
		/// file is unknown, not connected, or below 3 connections. False when nothing is pending,
		/// or when every pending file changed while online and its source peer already has 3 or
		/// more connections.
		/// </summary>
		private bool AreMoreConnectionsNecessary()
		{
			if ( _filesNeedingSync.Count == 0 )
				return false;

			if(_filesNeedingSync.Find ( x => x.ChangedWhileOnline == false ) != null)
				return true;

			foreach ( File file in _filesNeedingSync )
			{
				SyncPeer peer = _fileSyncManager.GetSyncPeer ( file.SourcePeerUniqueId );
				if ( peer == null || !peer.Connected () || peer.GetConnectionCount () < 3 )
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Packs 20-byte checksum blocks into one buffer and sends them. The loop condition allows
		/// at most 799 blocks (15,980 bytes) per batch. It returns false after a send and true only
		/// when called after the last block was sent; that true starts the diff reception.
		/// </summary>
		private bool SendNextCheckSumBlocks()
		{
			if (_fileCheckSum.EndOfFile())
			{
				DebugLog ( "Done sending check sums" );
				return true;
			}

			// A fresh 16,000-byte buffer is used for each batch; only the filled part is sent.
			byte[] data = new byte[16000];
			int pos = 0;
			while (pos + 20 < 16000 && !_fileCheckSum.EndOfFile ())
			{
				if ( _fileCheckSum.GetNextCheckSumBlock ( ref data, pos ) == false )
					break;
				
				pos += 20;
			}

			// The batch is sent trimmed to the bytes that were filled.
			if (pos != 0)
			{
				this._connection.OverlapSend (Utilities.SubArray (data, 0, pos), null, _fileCheckSum.EndOfFile (), false, null);
				return false;
			}

			return !_fileCheckSum.EndOfFile();
		}

		/// <summary>
		/// Creates a new '.syn' output and opens the local original for reading; copy commands read
		/// byte ranges from it. Decrypt errors are then routed to OnDecryptError, which switches
		/// that file to a full download next time.
		/// </summary>
		private void CreateFileDiffFiles()
		{
			_state = State.ReceiveFileDiff;
			_syncFile.Create( (_fileName + ".syn"), FileAccess.Write, FileShare.Read, null, FileMode.Create, FileAttributes.Normal, null, false ); 
			_origFile.Create( _fileName, FileAccess.Read, FileShare.ReadWrite, null, FileMode.Open, FileAttributes.Normal, null, false ); 
			_newFileSize = _file.FileSize;

			if ( _connection != null )
				_connection.SetDecryptErrorCallback ( OnDecryptError );
		}

		/// <summary>
		/// Sends the list of wanted file ids, up to 500 per request, and waits for the reply in
		/// ReceiveResponse. Files another FileSync is handling, and files the peer does not need to
		/// be asked about yet, are skipped. Entries with id 0 are dropped from the pending list.
		/// </summary>
		private bool SendSyncRequest()
		{
			if ( _filesNeedingSync.Count == 0 )
				_fileSyncManager.GetFilesNeedingSync ( ref _filesNeedingSync );

			if ( this._syncPeer == null )
			{
				Reset();
				Start();
				return false;
			}

			// This command can be bigger than 16 k because the response can be up to 16 k (4096 files).
			var request = new ulong[3 + Math.Min(this._filesNeedingSync.Count, 500)];
			
			if(request == null)
			{
				AddToLog ( "FileSync - unable to allocate memory", true );
				return false;
			}
			// Layout: word 0 holds the value 9, word 1 the number of ids, words 2 onward the ids,
			// followed by a 0 terminator. With 500 ids the terminator falls in the last slot,
			// index 502.
			request[0] = 9;

			if(this._syncPeer == null)
			{
				Reset();
				Start();
				return false;
			}

			// When detecting wich files need syncing, we can't ask a peer for a file it doesn't have.
			// Therefore, each time we download a file, we need to request more info from the server,
			// to determine which peers have which files.
			// This can take quite some time, when one user has several workspaces, so we don't want to do this every folder scan.
			// But then, if the server has a lot of files, this requests don't happen. This is why _filesNeedingSync is checked here.
			// As a result, we don't have to ask for files we have already asked before. We ask for a maximum of 500 files at a time.
			
			int maxRequestTime = Math.Max ( this._filesNeedingSync.Count / 10, 120 );

			// The limit grows with the backlog: 3,000 pending files give 300, and any count under
			// 1,200 gives the floor of 120. The same value is passed to ShouldAskForFile below and
			// in ProcessAvailableFiles.
			this._syncPeer.RemoveOldAskedForFiles ( maxRequestTime );

			ulong numOfFilesWeWantFromPeer = 0;

			int pos = 2;

			DebugLog ( "SendSyncRequest: need total of " + _filesNeedingSync.Count + " files." );
			
			List<File> filesToRemove = new List<File>();
			foreach ( File file in this._filesNeedingSync )
			{
				if ( numOfFilesWeWantFromPeer >= 500 )
					break;

				// A file another FileSync is already syncing is skipped, but not the file this
				// instance is working on itself.
				if ( _fileSyncManager.IsFileBeingSynced ( file ) && IsFileBeingSynced ( file ) == false )
					continue;

				if ( this._syncPeer.ShouldAskForFile ( file.UniqueId, file.TeamUniqueId, maxRequestTime ) )
				{
					this._askedFiles.Add ( file.UniqueId );
					request[pos] = file.UniqueId;
					this._syncPeer.FileWasAsked ( file.UniqueId );
					pos ++;
					numOfFilesWeWantFromPeer ++;
				}
				
				// Entries with id 0 can never be requested, so they are removed after the loop.
				if(file.UniqueId == 0)
				{
					filesToRemove.Add ( file );
					AddToLog ( "No longer trying to sync " + file.Filename + " because it has no UniqueId", true );
				}
			}
			foreach ( var file in filesToRemove )
			{
				this._filesNeedingSync.Remove ( file );
			}

			// Reset is called without Start, so this instance stays idle until Start is called
			// again.
			if ( numOfFilesWeWantFromPeer == 0 )
			{
				DebugLog ( "No files to ask for (all claimed by other FileSyncs), resetting" );
				Reset();
				return false;
			}

			request[1] = numOfFilesWeWantFromPeer;
			request[pos] = 0;

			_numFilesReceived = 0;

			// The ulongs are copied in machine byte order, the same order BitConverter uses when
			// reading ids from the reply.
			byte[] temp = new byte[request.Length * sizeof ( ulong )];
			System.Buffer.BlockCopy ( request, 0, temp, 0, temp.Length );
			if (this._connection.Send (temp, this._syncPeer.GetPeer ().PublicKey, true, false, null, false) == false)
			{
				AddToLog ( "Send() failed.", true );
				Logger.Add ("FileSync.SendSyncRequest Send", true);
				Reset();
				Start();
				return false;
			}

			// Two minutes are allowed for the peer's reply.
			this._connection.SetReadTimeout ( 120000 );
			this._state = State.ReceiveResponse;
			return true;
		}

		/// <summary>
		/// Reads a QUERY_FILES_RESPONSE header followed by NumFiles 8-byte ids, waiting across
		/// calls until all of them are buffered. Returned ids are recorded as held by the peer.
		/// Asked ids missing from the reply are recorded as not held; if no online peer has such a
		/// file, it leaves the pending list. If the file is unchanged locally, not stored, and its
		/// source is this client's own id, it becomes InSync if it exists on disk or is deleted on
		/// the server; otherwise it becomes NoOnlinePeers. Then the next file is requested.
		/// </summary>
		private bool ProcessResponse()
		{
			bool waitingForMore = false;
			if ( _connection == null )
			{
				AddToLog ( "FileSync.ProcessResponse, _connection is null", true );
				return false;
			}
			// The loop ends when more bytes are needed or the buffer is empty. The handlers called
			// below can reset the session and null the connection.
			while ( !waitingForMore && _connection != null && _connection.GetDataSize () > 0 )
			{
				if (!GotResponseHeader)
				{
					int size = Utilities.SizeOfStruct<QUERY_FILES_RESPONSE>();
					if(_connection.GetDataSize () >= size)
					{
						byte[] temp = new byte[size];
						_connection.GetData (ref temp, size, true);
						QUERY_FILES_RESPONSE response = Utilities.ArrayToStruct<QUERY_FILES_RESPONSE>(temp, 0);
						NumPeerAvailableFiles = response.NumFiles;
						if (NumPeerAvailableFiles == 0)
						{
							waitingForMore = false;
						}
						GotResponseHeader = true;
					}
					else
					{
						waitingForMore = true;
					}
				}
				if ( !waitingForMore )
				{
					// Counts whole ids buffered. For example, 40 bytes after the header hold 5
					// ids, so a reply announcing 6 waits for more data.
					_numFilesReceived = (ulong)(_connection.GetDataSize () / sizeof(ulong));
					if ( _numFilesReceived < NumPeerAvailableFiles )
						waitingForMore = true;
					else
					{
						ulong fileUniqueId = 0;
						byte[] temp = new byte[sizeof(ulong)];
						
						List<ulong> uidsUnsorted = new List<ulong>();
						
						for(ulong i = 0; i < NumPeerAvailableFiles; i++)
						{
							_connection.GetData (ref temp, sizeof(ulong), true);
							fileUniqueId = BitConverter.ToUInt64 (temp, 0);
							_syncPeer.PeerHasFile ( fileUniqueId );
							uidsUnsorted.Add ( fileUniqueId );
						}

						// Ids that were asked for but not returned are the ones the peer lacks.
						List<ulong> notFoundFiles = this._askedFiles.Except ( uidsUnsorted ).ToList ();
						List<ulong> filesNotFound = new List<ulong>();
						
						foreach ( ulong fileUid in notFoundFiles)
						{
							_syncPeer.PeerDoesNotHaveFile ( fileUid );
							if(this._fileSyncManager.DoAllOnlinePeersNotHaveFile ( fileUid ) == true)
							{
								File file;
								if(_fileManager.GetFile(out file, fileUid, false))
								{
									if(file.SyncStatus != FileSyncStatus.InSync)
									{
										// A file this client holds itself can get no copy from
										// anyone else, so it is settled locally instead of waiting
										// for a peer.
										if ( file.Version == file.LocalVersion && file.SourcePeerUniqueId == this._eventManager.Settings.UserUniqueId && file.Stored == false )
										{
											DebugLog ( "ProcessResponse - No Peers for file " + file.UniqueId + ". Own peer is owner of file." );
											DebugLog ( "Check if file still exists." );

											if ( IOFile.Exists ( file.GetFullPathName () ) )
											{
												DebugLog ( "File do exists -> Set file to InSync" );
												file.SetSyncStatus ( FileSyncStatus.InSync );
											}
											else
											{
												DebugLog ( "File do not exist -> Raise a DeleteFiles command to server" );
												file.DeleteOnServer ();
											}
										}
										else
										{
											filesNotFound.Add ( fileUid );
											file.SetSyncStatus ( FileSyncStatus.NoOnlinePeers );
										}
									}
								}
								RemoveFromSyncList( fileUid );
							}
						}

						// Every id set to NoOnlinePeers above is also written with one UPDATE over
						// a comma-separated list of those ids.
						string filesNotFoundCsv = Utilities.BuildSqlCsv ( filesNotFound );
						
						if ( filesNotFound.Count > 0 )
						{
							string sqlUpdateFilesToNoPeerOnline = "Update File Set SyncStatus = " + (int)FileSyncStatus.NoOnlinePeers + " Where UniqueId In " + filesNotFoundCsv;
							Query query = new Query();
							query.Execute ( sqlUpdateFilesToNoPeerOnline );
							DebugLog ( "ProcessResponse - No Peers for files " + filesNotFoundCsv );
						}
						// The asked list is cleared once the reply is handled, so a later Reset
						// does not treat these ids as outstanding.
						this._askedFiles.Clear();
						DebugLog ( "Calling ProcessAvailableFiles() from ProcessResponse()" );
						ProcessAvailableFiles();
					}
				}
			}
			return true;
		}
		
		/// <summary>
		/// Receives a diff transfer. The first byte picks the reply kind: a SYNC_RESPONSE64 header
		/// starts the diff, while a full-file or compressed-file reply switches state and passes
		/// the same bytes to ReceiveNewFile. After the header, each command byte is read: 0x00 ends
		/// the file, 0x01 to 0xF8 are followed by that many literal bytes, and larger values carry
		/// a 4-byte position and a 4-byte length to copy from the original file.
		/// </summary>
		private bool ReceiveFileDiff()
		{
			DiffCommand command = new DiffCommand();
			bool waitingForMore = false;

			byte[] temp = new byte[1];
			while (!waitingForMore && _connection != null)
			{
				if (this._connection.GetDataSize () == 0)
					break;
				command.Length = 0;
				command.Position = 0;
				command.Command = 0x00;
				// The first reply byte is only peeked, because the full-file paths need it left in
				// the buffer for ReceiveNewFile to parse.
				if(!this._gotFileDiffHeader)
				{
					if (this._connection.GetDataSize () < 1)
					{
						waitingForMore = true;
					}
					else
					{
						SYNC_RESPONSE64 response = new SYNC_RESPONSE64();

						byte[] tmp = new byte[Utilities.SizeOfStruct<SYNC_RESPONSE64>()];
						
						this._connection.PeekData ( ref temp, 1 );
						if ( temp[0] == (byte)(CommandClass.SyncResponse64) )
						if(this._connection.GetDataSize () >= Utilities.SizeOfStruct<SYNC_RESPONSE64>())
						{
							this._connection.GetData (ref tmp, tmp.Length, true);
							response = Utilities.ArrayToStruct<SYNC_RESPONSE64>(tmp, 0);
							DebugLog ( "Got SYNC_RESPONSE64, file is " + response.FileUniqueId + ", size is " + response.Size + ", task is " + response.TaskType + ", version is " + response.Version );
						}
						else
						{
							waitingForMore = true;
							break;
						}
						else
							if (temp[0] == (byte)(CommandClass.CreateFileRequest))
							{
								// A full copy does not need the original file, so it is closed.
								// The compressed path below also closes the '.syn' writer, because
								// GetIoFile returns the inflating writer in that state.
								_state = State.ReceiveNewFile;
								_origFile.Close();
								ReceiveNewFile ();
								return true;
							}
							else if (temp[0] == (byte)(CommandClass.CreateCompressedFileRequest))
							{
								_state = State.ReceiveCompressedFile;
								_origFile.Close();
								_syncFile.Close();
								ReceiveNewFile ();
								return true;
							}
							else
							{
								Reset();
							}
						
						
						_gotFileDiffHeader = true;
						this._numCommands = 0;
						this._numBytesReceived = 0;
						// Once the peer starts sending this file, it no longer counts as an
						// outstanding ask.
						if ( this._syncPeer != null )
							this._syncPeer.RemoveFile ( this._fileUniqueId );
						this._receivingVersion = response.Version;
						this._newFileSize = (long)response.Size;
						CreateActiveTransferStartedEvent ();
						this._fileName = _file.GetFullPathName ();
						if (this._connection.GetDataSize () == 0)
							waitingForMore = true;
					}
				}
				else
				{
					this._connection.PeekData ( ref temp, 1 );
					command.Command = temp[0];
					// A zero command ends the file: the outputs are closed before
					// FinishCurrentFile checksums and renames the '.syn'.
					if (command.Command == 0x00)
					{
						this._connection.GetData (ref temp, 1, true);
						command.Command = temp[0];
						this._numCommands ++;
						this._syncFile.Close ();
						this._origFile.Close ();
						FinishCurrentFile();
					}
					else if (command.Command <= 0xF8)
					{
						// A literal command needs its count byte plus that many data bytes
						// buffered. For example, 0x05 followed by 5 bytes appends those 5 bytes
						// and advances the output position by 5.
						if (this._connection.GetDataSize () < 1 + command.Command)
						{
							waitingForMore = true;
						}
						else
						{
							this._connection.GetData (ref temp, 1, true);
							command.Command = temp[0];
							byte[] dataTemp = new byte[(int)command.Command];
							this._connection.GetData (ref dataTemp, (int)command.Command, true);
							Buffer.BlockCopy ( dataTemp, 0, command.Data, 0, dataTemp.Length );
							this._newFilePosition += command.Command;
							this._numCommands ++;
							this._numBytesReceived += command.Command;
							int wrote = 0;
							this._syncFile.Write ( command.Data, command.Command, ref wrote );
						}
					}
					else if (command.Command <= 0xFF)
					{
						// A copy command occupies 9 bytes: the command byte, a 4-byte source
						// position and a 4-byte length, all read together once buffered.
						if (this._connection.GetDataSize () < 9)
						{
							waitingForMore = true;
						}
						else
						{
							this._connection.GetData (ref temp, 1, true);
							command.Command = temp[0];
							byte[] uintTemp = new byte[4];
							this._connection.GetData (ref uintTemp, uintTemp.Length, true);
							command.Position = BitConverter.ToUInt32 (uintTemp, 0);
							this._connection.GetData (ref uintTemp, uintTemp.Length, true);
							command.Length = BitConverter.ToUInt32 ( uintTemp, 0 );
							this._numCommands ++;
							this._newFilePosition += command.Length;
							this._origFile.SetPosition ( command.Position, SeekOrigin.Begin );
							int have = 0;
							int read = 0;
							ulong numBytesRead = 0;
							byte[] buffer = new byte[4096];
							// The range is copied in blocks of up to 4096 bytes. For example, a
							// 6,000-byte copy from position 1,000 moves 4,096 bytes and then
							// 1,904.
							while ( numBytesRead < command.Length )
							{
								have = Math.Min ( (int)command.Length - (int)numBytesRead, 4096 );
								this._origFile.Read ( buffer, have, ref read, 0 );
								this._syncFile.Write ( buffer, have, ref read );
								numBytesRead += (ulong) have;
							}
						}
					}
					else
					{
						waitingForMore = true;
					}
				}
				// Progress is reported as the output offset reached, which counts both literal and
				// copied bytes.
				if ( this._newFilePosition > 0 )
				{
					this._activeTransfer.TotalDataTransferred ( this._newFilePosition );
				}
			}
			// The read timeout is renewed only while partial data is still awaited.
			if ( waitingForMore )
			{
				this._connection.SetReadTimeout ( 120000 );
			}

			return true;
		}

		/// <summary>
		/// Runs once the current file's data is fully written to '&lt;path&gt;.syn'. Dequeues its
		/// request and compares the .syn MD5 with the stored checksum, ignoring case. On a match,
		/// it backs up the target if needed and renames .syn over it; if the rename fails, the file
		/// is flagged as locked. On a mismatch, the .syn is deleted, a placeholder is created if
		/// the target is missing, an IncorrectChecksum problem is recorded, and the file leaves the
		/// pending list. In both cases, while a peer is set, it moves on to the next file.
		/// </summary>
		void FinishCurrentFile()
		{
			this._activeTransfer.Finished = true;

			if ( _connection != null )
				_connection.SetDecryptErrorCallback ( null );
			
			DebugLog ( "Finished current file" );

			if ( _requestedFiles.Count == 0 )
			{
				AddToLog ( "FileSync.FinishCurrentFile - requestedFiles should not be empty when this function is called, but is", true );
			}
			else
			{
				_requestedFiles.Dequeue ();
			}

			bool isXlsFile = false;
			bool mixedChecksums = false;
			String checksum;

			// For xls files, a source peer whose version string sorts below "3.0.0.000.000", or
			// one that is not found, sets isXlsFile. That allows acceptance on size alone below.
			if ( IOFile.GetExtension ( _file.Filename ) == "xls" )
			{
				DebugLog ( "File we just synced was an xls" );
				Peer updatingPeer;
				if ( _eventManager.WorkspaceManager.GetPeer ( out updatingPeer, _file.SourcePeerUniqueId ) == true )
				{
					if ( updatingPeer.Version.CompareTo ( "3.0.0.000.000" ) < 0 )
					{
						// workaround for xls checksum bug
						DebugLog ( "Updating peer doesn't have xls checksum fix" );
						checksum = IOFile.GetMd5CheckSumOverlapped ( _file.GetFullPathName () + ".syn", false );
						isXlsFile = true;
					}
					else
					{
						DebugLog ( "Updating peer has xls checksum fix" );
						checksum = IOFile.GetMd5CheckSumOverlapped ( _file.GetFullPathName () + ".syn", true );
					}
				}
				else
				{
					DebugLog ( "Updating peer doesn't exist" );
					checksum = IOFile.GetMd5CheckSumOverlapped ( _file.GetFullPathName () + ".syn", true );
					isXlsFile = true;
				}
			}
			else
			{
				DebugLog ( "Calculating checksum of syn file" );
				checksum = IOFile.GetMd5CheckSumOverlapped ( _file.GetFullPathName () + ".syn", false );
			}

			// Accepted when the checksums match ignoring case, or when isXlsFile is set and the
			// .syn size equals the expected FileSize.
			if ( _file.CheckSum.ToLower () == checksum.ToLower ()
			    || (  ( isXlsFile && ( IOFile.GetSize ( _file.GetFullPathName () + ".syn" ) == _file.FileSize ) && IOFile.GetExtension( _file.Filename ).ToLower() == "xls" )
			      || mixedChecksums
			        && ( _file.CheckSum.ToLower () == checksum.ToLower () )
			        && ( checksum = IOFile.GetMd5CheckSumOverlapped ( _file.GetFullPathName () + ".syn" ) ) == _file.CheckSum.ToLower () ) ) //[MacOS specific] ignore incorrect Upper/lower Case error from Linux-Client
			{
				// Reached only when a file was accepted on size alone.
				if ( _file.CheckSum.ToLower () != checksum.ToLower () )
				{
					DebugLog ( "Ignoring checksum mismatch for " + _file.UniqueId + ": " + _file.Filename );
				}
				_file.MakeBackupIfNeccessary ();
				_file.ResetChecksumMismatch ();

				// If the target cannot be replaced, the file is flagged as locked and saved; the
				// finished .syn stays in place.
				if ( !IOFile.Rename ( _file.GetFullPathName () + ".syn", _file.GetFullPathName () ) )
				{
					_file.OnUpdateFileLocked ();
					_file.Save ();
				}
				else
				{
					DebugLog ( "Synced " + _file.UniqueId );
					RemoveFromSyncList ( _file.UniqueId );
					_syncPeer.RemoveFile ( _file.UniqueId );
					_file.SetSyncStatus ( FileSyncStatus.InSync );
					// The InSync state is saved in a batch rather than one write per file.
					QueueToSave ( _file.UniqueId );
					_file.NotifyGuiFileSystem ( new ModifiedItem {
						Action = FileNotifyAction.FILE_ACTION_SYNCED,
						Name = _file.Filename,
						ActionTime = Utilities.UInt64UtcNow(),
						UniqueId = _file.UniqueId,
						TeamUniqueId = _file.TeamUniqueId
					});
				}
				// After a successful finish, a peer session moves straight to the next file on the
				// same connection; only the ReceiveFileDiff_FROM_SERVER state resets and starts
				// over.
				if ( _state == State.ReceiveFileDiff_FROM_SERVER )
				{
					Reset ();
					Start ();
				}
				else if ( _syncPeer != null)
				{
					this._fileUniqueId = 0;
					_file = null;
					DebugLog ( "Calling ProcessAvailableFiles() from FinishCurrentFile()" );
					ProcessAvailableFiles();
				}
			}
			else
			{
				String log = "Error - Md5 Checksums don't match for file " + _file.GetFullPathName () +
				   ", should be '" + _file.CheckSum +
				   "', but got '" + checksum + "'";
				AddToLog ( log, true );

				DebugLog ( "Recalculating checksum normally gives " + IOFile.GetMd5CheckSumOverlapped ( _file.GetFullPathName () + ".syn", false ) );
				
				// The bad output is removed, so GetResumeTransferPos will not resume from it on a
				// later attempt.
				IOFile.Delete ( _file.GetFullPathName () + ".syn" );

				if ( !IOFile.Exists ( _file.GetFullPathName () ) )
				{
					_file.CreatePlaceholderFile ();
				}
				// Records the failure with its local path and team in the problem file list.
				ProblemFile problemFile = new ProblemFile(_eventManager, _fileManager);
				problemFile.LocalFilename = _file.GetFullPathName ();
				problemFile.FileUniqueId = _file.UniqueId;
				problemFile.TeamUniqueId = _file.TeamUniqueId;
				problemFile.InsertDate = Utilities.DateToString( DateTime.Now );
				problemFile.Filename = _file.GetFullPathName ();
				problemFile.Problem = ProblemOperation.IncorrectChecksum;
				problemFile.Save ();
				
				_file.OnSyncError ();
				_file.Save ();
				
				_file.ChecksumMismatch ( checksum );
				DebugLog ( "Removing " + _file.UniqueId + " from needingSync, checksum doesn't match" );
				RemoveFromSyncList ( _file.UniqueId );
				
				// Without a peer there is no one to report the error to or continue with, so the
				// instance waits for the next reset.
				if(_syncPeer != null)
				{
					_fileManager.OnChecksumError( _file, _syncPeer.GetPeer() );

					this._fileUniqueId = 0;
					_file = null;
					DebugLog ( "Calling ProcessAvailableFiles() from FinishCurrentFile() with checksum error" );
					ProcessAvailableFiles();
				}
			}
		}
		
		/// <summary>
		/// Chooses and requests the next file from the current peer. When both the pending list and
		/// the request queue are empty, it refills the list, and it goes idle without restarting if
		/// nothing is left. It keeps at most one request queued and begins it. If none could begin,
		/// it sends a new sync request when some pending file may still be asked of this peer.
		/// Otherwise it resets, remembers this peer as having no files, and restarts.
		/// </summary>
		private void ProcessAvailableFiles()
		{
			if(this._connection == null)
			{
				AddToLog ( "FileSync.ProcessAvailableFiles, _connection is null", true );
				Reset();
				Start();
				return;
			}

			if (_filesNeedingSync.Count == 0 && _requestedFiles.Count == 0)
			{
				DebugLog("FileSync.ProcessAvailableFiles, requesting more files");
				_fileSyncManager.GetFilesNeedingSync ( ref _filesNeedingSync );
			}
			if (_fileUniqueId == 0 && (_filesNeedingSync.Count == 0) && _requestedFiles.Count == 0)
			{
				DebugLog ( "In FileSync.ProcessAvailableFiles, resetting and NOT starting over" );
				Reset();
				// no more files to be synced, so there is nothing else to do here
				return;
			}
			// A connection that is no longer Connected cannot carry the next request, so the
			// session starts over.
			if (this._connection.GetConnectionState () != ConnectionState.Connected)
			{
				DebugLog ( "Disconnected, resetting and starting over" );
				Reset();
				Start ();
				return;
			}

			// Per-file header flags and counters are cleared before the next file, so its header
			// is parsed fresh.
			_fileUniqueId = 0;
			this._gotAddFileHeader = false;
			this._numBytesReceived = 0;
			this._numCommands = 0;
			this._newFileSize = 0;
			this._gotFileDiffHeader = false;
			this._fileCheckSum.Reset ();
			
			if (this._syncPeer == null)
			{
				AddToLog ( "Unable to retrieve peer in ProcessAvailableFiles, resetting and starting over", true );
				Reset();
				Start ();
				return;
			}

			if(_fileUniqueId != 0 && this._syncPeer.DoesPeerHaveFile ( _fileUniqueId ) == false)
			{
				File file;
				if ( _fileManager.GetFile ( out file, _fileUniqueId, false ) )
				{
					file.SyncStatus = FileSyncStatus.SyncRequired;
					file.Save ();
					if ( file.MultiProxy == false )
						this._filesNeedingSync.Add ( file );
				}

				_fileUniqueId = 0;
			}

			// With one sync at a time, the loop queues at most one request. A queued rsync also
			// stops further queuing, because its checksum exchange has to finish first.
			uint numSyncsAtOnce = 1;

			while ( _requestedFiles.Count < numSyncsAtOnce )
			{
				if ( _requestedFiles.Count > 0 )
				{
					if (_requestedFiles.Last ().syncType == State.SendingChecksums)
						break;
				}

				ulong nextFileUid = this.GetNextFileToSync ();

				if ( nextFileUid == 0 )
					break;
				
				QueuedFileSync nextSync = RequestFileSync ( nextFileUid );

				// An Idle entry means RequestFileSync already reset and restarted, so nothing in
				// this session is valid any more.
				if ( nextSync.syncType == State.Idle ) // returned after reset and start()
					return;

				_requestedFiles.Enqueue ( nextSync );
			}
			// Only the head of the queue is made current. The next one begins after
			// FinishCurrentFile dequeues it and this method runs again.
			if(_fileUniqueId == 0 && _requestedFiles.Count > 0)
				BeginQueuedFileSync ( _requestedFiles.First () );

			if(_fileUniqueId == 0)
			{
				// Uses the same limit as SendSyncRequest, to see whether any pending file may
				// still be asked of this peer.
				int maxRequestTime = Math.Max ( this._filesNeedingSync.Count / 10, 120 );

				bool needsMoreFilesFromPeer = false;
				foreach ( File file in this._filesNeedingSync )
				{
					if(this._syncPeer.ShouldAskForFile( file.UniqueId, file.TeamUniqueId, maxRequestTime ) )
					{
						needsMoreFilesFromPeer = true;
						break;
					}
				}
				if(needsMoreFilesFromPeer)
				{
					GotResponseHeader = false;
					SendSyncRequest ();
				}
				else
				{
					DebugLog ( "Peer has no file!" );

					ulong uid = 0;
					if(this._syncPeer != null)
						uid = this._syncPeer.GetPeer ().UniqueId;
					
					Reset ();

					// Stored after Reset, because Reset clears this field; Start then skips this
					// peer.
					this._lastPeerWithNoFiles = uid;
					Start ();
				}
			}

			// Sometimes when there is one file left, we receive the last 16K, but are not notified of a OnRead, since there is no more data to come.
			// I am not sure if this is an issue with asio or not, but it somehow didn't happen when we were using sockets directly, so we manually call
			// OnRead here if there is still data left in the buffer.

			if (this._connection != null)
			{
				// Bytes already moved into _fileReceiveBuffer no longer count in GetDataSize, so
				// both are checked before calling OnRead.
				if(this._connection.GetDataSize() > 0 || this._fileReceiveBufferLength > 0)
				{
					this.OnRead(this._connection);
				}

				if ( this._connection != null )
					this._connection.SetReadTimeout ( 120000 );
			}
		}

		/// <summary>
		/// A zero-length file is created or truncated directly at the target path, without a .syn
		/// file, and marked InSync. The read-only flag is cleared first so the create can succeed
		/// on a read-only target.
		/// </summary>
		private void CreateEmptyFile()
		{
			if (!this._origFile.IsOpen ())
			{
				Utilities.SetReadOnly(_fileName, false);
				this._origFile.Create(_fileName, FileAccess.Write, FileShare.Read, null, FileMode.Create, FileAttributes.Normal, null, true); 
			}

			this._origFile.SetPosition ( 0, SeekOrigin.Begin );
			this._origFile.Close();

			_file.SetSyncStatus ( FileSyncStatus.InSync );

			DebugLog ( "Removing " + _file.UniqueId + " from needingSync, it was an empty file" );
			RemoveFromSyncList(_file.UniqueId);

			_file.Save ();
			
			this._fileUniqueId = 0;
			_file = null;
			if(this._syncPeer != null)
			{
				DebugLog ( "Calling ProcessAvailableFiles() from CreateEmptyFile()" );
				ProcessAvailableFiles();
			}
		}

		void SendRSyncRequest( File targetFile )
		{
			SYNC_REQUEST64 request = new SYNC_REQUEST64();
			request.TaskType = 4;
			request.FileUniqueId = targetFile.UniqueId;
			long fileSize = IOFile.GetSize ( targetFile.GetFullPathName () );
			// One checksum per 500-byte chunk, rounded up. For example, a 1,250-byte local file
			// gives 2 full chunks plus 1 partial chunk, so 3 checksums.
			request.NumCheckSums = (ulong)(fileSize / 500);
			if(fileSize % 500 > 0) // 500 Bytes chunks
				request.NumCheckSums ++;

			byte[] temp = Utilities.StructToArray ( request );
			this._connection.OverlapSend ( temp, null, false, false, null );
		}

		/// <summary>
		/// Asks for the whole file from startPos, with the type byte chosen by RequestFileSync (1
		/// for plain, 45 for compressed). A failed send resets and restarts here before returning
		/// false.
		/// </summary>
		private bool SendAddFileRequest( File targetFile, long startPos = 0, byte type = 1 )
		{
			ADD_REQUEST64 request = new ADD_REQUEST64();
			request.TaskType = type;
			request.FileUniqueId = targetFile.UniqueId;
			request.StartPos = (ulong)startPos;
			byte[] temp = Utilities.StructToArray ( request );
			if(this._connection.Send (temp, null, true, false, null, false) == false)
			{
				AddToLog ( "Send() failed.", true );
				Logger.Add (_index + ": FileSync.SendAddFileRequest", true);
				Reset();
				Start ();
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Receives a full or compressed file. Connection data is staged in the 4096-byte
		/// _fileReceiveBuffer. The ADD_RESPONSE64 header comes first and gives the resume offset
		/// and size, or a TRY_OTHER_RESPONSE that moves on to the next file. The remaining bytes
		/// are written to the output from GetIoFile, opened on first data. The file is finished
		/// only after all bytes are in and the connection reports its decrypted stream finished.
		/// </summary>
		private void ReceiveNewFile()
		{
			bool waitingForMore = false;
			IOFile ioFile = GetIoFile ();

			if ( this._connection == null )
			{
				AddToLog ( "FileSync.ReceiveNewFile, _connection is null", true );
				Reset();
				Start ();
				return;
			}

			while ( !waitingForMore && this._connection != null )
			{
				int dataToRead = this._connection.GetDataSize ();

				// Only as much data is taken as fits in the buffer. For example, with 100 bytes
				// staged and 6,000 available, 3,996 are taken now.
				if ( dataToRead > FILE_RECV_SIZE-this._fileReceiveBufferLength )
				{
					dataToRead = FILE_RECV_SIZE-this._fileReceiveBufferLength;
				}

				if ( dataToRead > 0 )
				{
					byte[] temp = new byte[dataToRead];

					this._connection.GetData ( ref temp, dataToRead, true );

					Buffer.BlockCopy ( temp, 0, this._fileReceiveBuffer, this._fileReceiveBufferLength, dataToRead);

					this._fileReceiveBufferLength += dataToRead;
				}

				// All expected bytes arrived and nothing new came in; the file is completed only
				// after decryption of the stream has finished, otherwise the method waits for the
				// next call.
				if(dataToRead == 0 && this._numBytesReceived >= this._newFileSize && this._numBytesReceived != 0)
				{
					if(this._connection.DecryptedStreamFinished () == false )
					{
						break;
					}
					else
					{
						this.DebugLog ( "DecryptedStreamFinished is true" );
						ioFile.Close();
						FinishCurrentFile();
					
						waitingForMore = false;
						break;
					}
				}

				bool compress = _state == State.ReceiveCompressedFile;
				
				if ( !this._gotAddFileHeader )
				{
					// The header is parsed only once the whole struct is staged; a partial header
					// waits for more data.
					int size = Utilities.SizeOfStruct<ADD_RESPONSE64>();

					if (this._fileReceiveBufferLength >= size)
					{
						byte[] temp = new byte[size];

						this.ReadFileReceiveBuffer ( ref temp, size );
						this.ConsumeFileReceiveBuffer ( size );

						ADD_RESPONSE64 response = Utilities.ArrayToStruct<ADD_RESPONSE64>( temp, 0 );

						if ( response.TaskType == 48 ) // 48 = TRY_OTHER_RESPONSE
						{
							// TRY_OTHER_RESPONSE: the peer declines the file. It is forgotten as
							// asked, a changed-while-online entry from this peer is moved to the
							// end with its flag cleared, and the session moves on without dropping
							// the connection.
							string log = "Got TRY_OTHER_RESPONSE for file " + response.FileUniqueId + ". We forget we asked " + this._syncPeer.GetPeer ().UsernameAndDevice () + " for " + response.FileUniqueId;
							DebugLog ( log );
							this._syncPeer.RemoveFile ( response.FileUniqueId );
			        		File file = this._filesNeedingSync.Find ( x => x.UniqueId == response.FileUniqueId );
			        		if(file != null && file.ChangedWhileOnline && file.SourcePeerUniqueId == this._syncPeer.GetPeer().UniqueId)
			        		{
			        			this._filesNeedingSync.Remove (file);
			        			file.ChangedWhileOnline = false;
			        			this._filesNeedingSync.Add (file);
			        		}

							ContinueWithNextFile ();
							return;
						}
						else if ( compress )
						{
							bool dontCompress = false;
							// In compressed mode, a reply of 46 is the expected header; anything
							// else resets and restarts. The two branches below differ only in the
							// message logged.
							if ( response.TaskType == 46 )
							{
								// Normal ok
							}
							else
							{
								string error = "";
								if ( Utilities.StructToArray ( response ).Count ( x => x == 46 ) == 1 && !dontCompress )
								{
									error = "Had a problem with reading the header of the next file, due to encryption; resetting and starting over";
								}
								else
								{
									error = "Error: wrong command, got " + response.TaskType + " but expected " + (int)CommandClass.CreateCompressedFileRequest;									
								}
								AddToLog ( error, true );
								Reset ();
								Start ();
								return;
							}
						}
						else if ( response.TaskType != (int)CommandClass.CreateFileRequest )
						{
							string error = "Error: wrong command, got " + response.TaskType + " but expected " + (int)CommandClass.CreateFileRequest;
							AddToLog ( error, true );
							Reset ();
							Start ();
							return;
						}

						// A mismatched id is only logged, and the transfer continues with the
						// returned header.
						if ( response.FileUniqueId != this._fileUniqueId )
						{
							String error = "wrong file, got " + response.FileUniqueId + " but expected " + this._fileUniqueId;
							AddToLog ( error, true );
						}

						// The peer's reply, not the requested offset, sets where writing resumes.
						this._startPos = (long)response.StartPos;
						this._newFileSize = (long)response.FileSize;
						this._gotAddFileHeader = true;
						this._numBytesReceived = 0;

						// A zero size has no data phase, so the file is created empty and the next
						// file is requested.
						if ( this._newFileSize == 0 )
						{
							this.CreateEmptyFile ();

							return;
						}

						this.CreateActiveTransferStartedEvent ();
						// Progress starts at the resume offset, so a resumed transfer does not
						// start its count at zero.
						this._activeTransfer.SetDataTransferred ( _startPos );

						// This should only happen for a very short time, as the client side of b2b is ready to receive data immediately.
						// If it takes a longer time, we should switch to a non-corresponding connection here.
						if (this._connection != null && dataToRead == 0 && this._fileReceiveBufferLength == 0)
						{
							waitingForMore = true;
						}
					}
					else
					{
						waitingForMore = true;
					}
					continue;
				}
			
				// Drains staged and incoming bytes into the output until the expected size is
				// reached or no data is left.
				while ( this._connection != null && this._numBytesReceived < this._newFileSize )
				{
					dataToRead = this._connection.GetDataSize ();

					if ( dataToRead > (FILE_RECV_SIZE - this._fileReceiveBufferLength) )
					{
						dataToRead = FILE_RECV_SIZE - this._fileReceiveBufferLength;
					}

					if ( dataToRead > 0 )
					{
						byte[] temp = new byte[dataToRead];

						this._connection.GetData ( ref temp, temp.Length, true );

						Buffer.BlockCopy ( temp, 0, this._fileReceiveBuffer, this._fileReceiveBufferLength, temp.Length );

						this._fileReceiveBufferLength += temp.Length;
					}

					if ( this._fileReceiveBufferLength > 0 )
					{
						if ( !ioFile.IsOpen () )
						{
							string filename = _file.GetFullPathName ();
							// The directory part is everything up to and including the last
							// separator; it is created if it does not exist.
							string dir = filename.Substring ( 0, filename.LastIndexOf ( Utilities.DirectorySeparator ) + 1 );

							if ( !Directory.Exists ( dir ) && Directory.CreateDirectory ( dir ) == null )
							{
								AddToLog ( "ReceiveNewFile(), CreateDirectoryPath() failed.", true );
							}

							long startPos = this._startPos;

							String name = filename + ".syn";
							// A nonzero start offset reopens the existing .syn and seeks to that
							// offset, counting those bytes as received. For example, resuming at
							// 300,000 of 1,000,000 bytes leaves 700,000 to receive.
							ioFile.Create( name, FileAccess.Write, FileShare.Read, null, (startPos == 0) ? FileMode.Create : FileMode.Open, FileAttributes.Normal, null, false ); 

							if ( _state == State.ReceiveCompressedFile )
							{
								_zlibFile.Reset();
							}

							if ( startPos != 0 )
							{
								ioFile.SetPosition( startPos, SeekOrigin.Begin);
								_numBytesReceived = startPos;
							}
						}

						long dataToWrite = _fileReceiveBufferLength;

						// Plain writes are capped at the bytes still expected. For example, with
						// 4,096 staged and 1,000 remaining, 1,000 are written and 3,096 stay
						// staged. Compressed data is written in full.
						if(_state != State.ReceiveCompressedFile)
							dataToWrite = ( _fileReceiveBufferLength > (_newFileSize - _numBytesReceived) ) ? ( _newFileSize - _numBytesReceived ) : ( _fileReceiveBufferLength );

						int wrote = 0;
						long written = (long)(ioFile.Write ( _fileReceiveBuffer, (int)dataToWrite, ref wrote ));
						// Consuming shifts any leftover bytes to the front of the buffer for the
						// next pass.
						ConsumeFileReceiveBuffer ( (int)written );
						_lastReceivedTime = DateTime.Now;

						_numBytesReceived += wrote;
						this._activeTransfer.DataTransferred ( wrote );
					}
					else
					{
						break;
					}
				}

				// Finished only when the byte count is reached and the connection reports its
				// decrypted stream finished; if only the count is reached, the loop continues.
				if(_numBytesReceived < _newFileSize)
				{
					waitingForMore = true;
				}
				else if ( this._connection.DecryptedStreamFinished () )
				{
					DebugLog ( "Finished decryption, closing and calling FinishCurrentFile" );

					_state = State.WaitNextFile;
					ioFile.Close();
					FinishCurrentFile();
				}
				else
				{
					DebugLog ( "Finished transfer of file, waiting for decryption" );
				}
			}

			if( waitingForMore && _connection != null)
			{
				this._connection.SetReadTimeout ( 120000 );
			}
		}

		/// <summary>
		/// Saves are batched. Adding the 21st id writes the whole batch at once, and Reset and
		/// ContinueWithNextFile flush any remainder.
		/// </summary>
		private void QueueToSave ( ulong fileUniqueId )
		{
			if ( fileUniqueId != 0 )
				_filesToSave.Add ( fileUniqueId );
			if ( _filesToSave.Count > 20 ) // average of about 250 bytes per file, so 5 K of data
				SaveQueuedFiles ();
		}

		/// <summary>
		/// Saves every queued file in one transaction, unless a transaction is already open; then
		/// the saves join it and it is not committed here. On failure, only a transaction started
		/// here is rolled back. The queue is kept, because Clear is not reached, so the ids are
		/// retried on the next flush.
		/// </summary>
		private void SaveQueuedFiles ()
		{
			if ( _filesToSave.Count > 0 )
			{
				bool startedTransactionHere = false;
				try
				{
					if ( Database.Connection.IsInTransaction == false )
					{
						Database.Connection.BeginTransaction ();
						startedTransactionHere = true;
					}

					foreach ( ulong fileUniqueId in _filesToSave )
					{
						File file;
						if ( _fileManager.GetFile ( out file, fileUniqueId, false ) )
							file.Save ();
					}
					_filesToSave.Clear ();
					if ( startedTransactionHere )
						Database.Connection.Commit ();
				}
				catch ( Exception )
				{
					if ( startedTransactionHere )
						Database.Connection.Rollback ();
				}
			}
		}

		/// <summary>
		/// Returns the .syn writer only in ReceiveNewFile. Every other state, including
		/// ReceiveCompressedFile and WaitNextFile, gets the inflating writer.
		/// </summary>
		IOFile GetIoFile()
		{
			if(_state != State.ReceiveNewFile)
				return _zlibFile;
			return _syncFile;
		}

		/// <summary>
		/// Needs _file to be loaded whenever _fileUniqueId is nonzero.
		/// </summary>
		void SetCurrentFileError()
		{
			if ( this._fileUniqueId != 0 )
				_file.OnSyncError ();
		}

		/// <summary>
		/// Returns the offset to resume a full download from, or 0 to start over. The existing .syn
		/// is reused only if it was written after the file's recorded modification date and is
		/// shorter than the expected size. For example, a 300,000-byte .syn for a 1,000,000-byte
		/// file resumes at 300,000.
		/// </summary>
		long GetResumeTransferPos( File file)
		{
			string filenameSyn = file.GetFullPathName () + ".syn";

			if ( IOFile.Exists ( filenameSyn ) != true )
			{
				return 0;
			}

			var synInfo = new System.IO.FileInfo ( filenameSyn );

			DateTime synModifiedDate = synInfo.LastWriteTimeUtc;
			DateTime fileModifiedDate = DateTime.Parse ( file.ModifiedDate );

			if ( synModifiedDate < fileModifiedDate )
			{
				// file is out of date
				return 0;
			}

			// A .syn at or beyond the expected size cannot be a partial download, so the download
			// starts over.
			if ( synInfo.Length >= file.FileSize )
			{
				// corrupted file
				return 0;
			}

			return synInfo.Length;
		}

		/// <summary>
		/// Walks the pending list in order. It drops entries with id 0, InSync or SyncInProgress,
		/// and returns the first SyncRequired file the peer holds, removing it from the list.
		/// Returns 0 when none qualifies. Entries with other statuses, or ones the peer lacks,
		/// stay.
		/// </summary>
		private ulong GetNextFileToSync()
		{
			ulong fileUid = 0;
			FileSyncMap filesToRemove = new FileSyncMap ();
			foreach ( File file in this._filesNeedingSync )
			{
				if ( file.UniqueId == 0 || file.SyncStatus == FileSyncStatus.InSync || file.SyncStatus == FileSyncStatus.SyncInProgress )
				{
					if ( file.UniqueId == 0 )
						AddToLog ( "ProcessAvailableFiles: File found in _filesNeedingSync with no uniqueid", true );
					else
						AddToLog ( "ProcessAvailableFiles: File " + file.UniqueId + " found in _filesNeedingSync that is not sync_required, SyncStatus = " + file.SyncStatus, true );
					filesToRemove.Add ( file );
				}
				else if ( this._syncPeer.DoesPeerHaveFile ( file.UniqueId ) && file.SyncStatus == FileSyncStatus.SyncRequired)
				{
					fileUid = file.UniqueId;
					DebugLog ( "FileSync - found file needing sync " + file.UniqueId );
					filesToRemove.Add ( file );
					break;
				}
			}
			foreach(var file in filesToRemove)
			{
				this._filesNeedingSync.Remove (file);
			}
			return fileUid;
		}

		/// <summary>
		/// Marks the file SyncInProgress, removes it from the pending list, and sends either an
		/// rsync request (SendingChecksums) or a full request. Type 1 (ReceiveNewFile) is used when
		/// the file is not compressible by extension or the peer is reachable directly or by stunt;
		/// otherwise type 45 (ReceiveCompressedFile) is used. Both start at the resume offset. If
		/// the file is gone or the send fails, it returns an Idle entry after resetting and
		/// restarting.
		/// </summary>
		private QueuedFileSync RequestFileSync( ulong fileUid )
		{
			File targetFile;
			QueuedFileSync entry = new QueuedFileSync();
			entry.uniqueId = fileUid;
			entry.syncType = State.Idle;

			if ( !_fileManager.GetFile ( out targetFile, fileUid, false ) )
			{
				DebugLog ( "In FileSync.RequestFileSync, file was deleted, resetting, starting over" );
				Reset();
				Start ();
				return entry;
			}

			targetFile.SyncStatus = FileSyncStatus.SyncInProgress;
			DebugLog ( "Removing " + targetFile.UniqueId + " from needingSync, we are about to sync it" );
			RemoveFromSyncList(targetFile.UniqueId);

			if ( DoRSync ( targetFile ) )
			{
				DebugLog ( "Requesting rsync, " + targetFile.UniqueId + " from " + this._syncPeer.GetPeer ().UsernameAndDevice () );
				entry.syncType = State.SendingChecksums;
				SendRSyncRequest ( targetFile );
			}
			else
			{
				DebugLog ( "Requesting " + targetFile.UniqueId + " from " + this._syncPeer.GetPeer ().UsernameAndDevice () );
				long startPos = GetResumeTransferPos ( targetFile );

				if ( Utilities.ShouldCompressBasedOnExt ( targetFile.GetFullPathName () ) == false || this._syncPeer.GetPeer ().CanConnectTo == Peer.PeerConnectionType.DC_DIRECT_CONNECT || this._syncPeer.GetPeer ().CanConnectTo == Peer.PeerConnectionType.DC_STUNT_CONNECT )
				{
					if ( !SendAddFileRequest ( targetFile, startPos, 1 ) )
					{
						DebugLog ( "SendAddFileRequest() failed. Calling Reset()" );
						Reset();

						// After a failed send, the file is put back as SyncRequired only if it is
						// not already pending, so it is not added twice.
						if(this._filesNeedingSync.Count == 0 || this._filesNeedingSync.Find ( x => x.UniqueId == targetFile.UniqueId ) == null )
						{
							DebugLog ( "Add targetFile " + targetFile.UniqueId + " back to _filesNeedingSync" );
							targetFile.SyncStatus = FileSyncStatus.SyncRequired;
							this._filesNeedingSync.Add ( targetFile );
						}
						
						Start();
						return entry;
					}
					entry.syncType = State.ReceiveNewFile;
				}
				else
				{
					if ( !SendAddFileRequest ( targetFile, startPos, 45 ) )
					{
						DebugLog ( "SendAddFileRequest() failed. Calling Reset()" );
						Reset();

						if(this._filesNeedingSync.Count == 0 || this._filesNeedingSync.Find ( x => x.UniqueId == targetFile.UniqueId ) == null )
						{
							DebugLog ( "Add targetFile " + targetFile.UniqueId + " back to _filesNeedingSync" );
							targetFile.SyncStatus = FileSyncStatus.SyncRequired;
							this._filesNeedingSync.Add ( targetFile );
						}
						
						Start();
						return entry;
					}
					entry.syncType = State.ReceiveCompressedFile;
				}
			}

			return entry;
		}

		/// <summary>
		/// Makes a queued request current: sets the id and state and loads _file. For rsync, it
		/// opens the local file in the checksum generator that SendNextCheckSumBlocks reads from.
		/// </summary>
		void BeginQueuedFileSync( QueuedFileSync nextSync )
		{
			DebugLog ( "Began receiving queued file " + nextSync.uniqueId );
			this._fileUniqueId = nextSync.uniqueId;
			this._state = nextSync.syncType;

			if ( !_fileManager.GetFile ( out this._file, nextSync.uniqueId, false ) )
			{
				DebugLog ( "In FileSync.ProcessAvailableFiles, file was deleted, resetting, starting over" );
				Reset();
				Start ();
				return;
			}

			this._fileName = _file.GetFullPathName ();
			if ( this._state == State.SendingChecksums)
			{
				this._fileCheckSum.Open ( this._fileName );
			}
		}

		void AddToFileReceiveBuffer( byte[] data, int size)
		{
			Buffer.BlockCopy ( data, 0, _fileReceiveBuffer, _fileReceiveBufferLength, size );
			_fileReceiveBufferLength += size;
		}

		/// <summary>
		/// Drops the first size bytes and moves the rest to the front. For example, with 4,096
		/// staged and 56 consumed, 4,040 bytes move to offset 0.
		/// </summary>
		void ConsumeFileReceiveBuffer( int size )
		{
			this._fileReceiveBufferLength -= size;
			if(this._fileReceiveBufferLength > 0)
			{
				Buffer.BlockCopy ( _fileReceiveBuffer, size, _fileReceiveBuffer, 0, _fileReceiveBufferLength );
			}
		}

		/// <summary>
		/// Copies from the front without consuming; callers follow it with
		/// ConsumeFileReceiveBuffer.
		/// </summary>
		void ReadFileReceiveBuffer( ref byte[] data, int size )
		{
			Buffer.BlockCopy ( _fileReceiveBuffer, 0, data, 0, size );
		}

		/// <summary>
		/// Abandons the current and queued requests the way Reset does, returning in-progress files
		/// to the pending list. It keeps the connection and peer and goes straight to
		/// ProcessAvailableFiles for the next file. It is called after a TRY_OTHER_RESPONSE.
		/// </summary>
		void ContinueWithNextFile()
		{
			DebugLog ( "FileSync.ContinueWithNextFile()" );
			if ( this._state == State.Idle )
				return;

			while ( _requestedFiles.Count > 0 )
			{
				File file;
				if ( _fileManager.GetFile ( out file, _requestedFiles.First ().uniqueId, false ) && file.SyncStatus == FileSyncStatus.SyncInProgress)
				{
					file.SyncStatus = FileSyncStatus.SyncRequired;
					file.Save ();
					if ( _retryCurrentFileInReset && file.MultiProxy == false)
						this._filesNeedingSync.Add ( file );
				}
				_requestedFiles.Dequeue ();
			}

			_fileCheckSum.Reset ();
			_fileReceiveBufferLength = 0;
			File currentFile;
			if ( _fileUniqueId != 0 && _fileManager.GetFile ( out currentFile, _fileUniqueId, false ) && currentFile.SyncStatus == FileSyncStatus.SyncInProgress )
			{
				currentFile.SyncStatus = FileSyncStatus.SyncRequired;
				currentFile.Save ();
				if ( _retryCurrentFileInReset && currentFile.MultiProxy == false )
					this._filesNeedingSync.Add ( currentFile );
			}

			_retryCurrentFileInReset = true;
			
			_lastReceivedTime = DateTime.Now;
			SaveQueuedFiles ();
			_startPos = 0;
			_file = null;
			_lastPercentUpdateTime = DateTime.MinValue;
			_newFilePosition = 0;
			
			if (_activeTransfer != null)
				_activeTransfer.Finished = true;

			_fileUniqueId = 0;
			_fileName = "";
			_gotFileDiffHeader = false;
			_numCommands = 0;
			_numBytesReceived = 0;
			_receivingVersion = 0;
			_gotAddFileHeader = false;
			_newFileSize = 0;
			if(_syncFile.IsOpen())
				_syncFile.Close ();
			if(_zlibFile.IsOpen())
				_zlibFile.Close ();
			if(_origFile.IsOpen())
				_origFile.Close();

			// The connection is still open, so the next file is requested over it without
			// reconnecting.
			ProcessAvailableFiles ();
		}

		/// <summary>
		/// A decrypt error during a diff transfer on the current connection records the file in
		/// _lastFailedRSyncFile, so DoRSync requests the whole file next time, then restarts.
		/// Errors in other states or on other connections are ignored here.
		/// </summary>
		void OnDecryptError ( Connection conn )
		{
			if ( conn == _connection && _state == State.ReceiveFileDiff )
			{
				if ( _fileUniqueId != 0 )
				{
					DebugLog ( "Decryption error! Abort receiving file." );
					_lastFailedRSyncFile = _fileUniqueId;
					Reset();
					Start ();
				}
			}
		}
	}
}
