/*
 * Serves files to one connected peer as a state machine driven by the connection's read and write
 * callbacks. A session starts when the peer sends a list of file ids, terminated by a zero id. The
 * reply names the ids whose local copy is the latest, and the reply can be held back on a retry
 * timer while server updates are pending. The peer then sends sync or add requests. They are
 * queued, and the head of the queue is served either as an rsync-style block diff against
 * checksums the peer supplies, or as the whole file, plain or compressed. When one file finishes,
 * ResetForNextFile removes the head of the queue and starts the next request, or returns to
 * waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace WELVAVIA.X
{
	public class FileSender
	{
		/// <summary>
		/// OnRead and OnWrite choose their work from this value. StateSentFileList is the idle
		/// state between requests, and ResetForNextFile always returns the sender to it.
		/// </summary>
		public enum FileSendState
		{
			StateReceivingFileList,
			StateSentFileList,
			StateReceivingCheckSums,
			StateSendingFileDiffs,
			StateSentEntireFile,
			StateSendingEntireFile,
			StateSendingCompressedFile,
			StateSendingSync
		}

		/// <summary>
		/// Used only to tag log lines and ClassName with a number.
		/// </summary>
		public ulong Index;
		Connection _connection;
		Peer _peer;
		File _file;
		ActiveFileTransfer _activeTransfer;
		string _fileName;
		/// <summary>
		/// Sliding-window reader for the diff path. GetData is treated as the current block window,
		/// and IncrementPosition moves the window and returns how many bytes it holds.
		/// </summary>
		ReadAhead _syncFile;
		IOFile _ioFile;
		ZlibInDeflate _zlibFile;
		/// <summary>
		/// Rolling weak checksum of the current window in the diff path. It is primed in
		/// StartSendFileDiff and updated for each literal byte or matched block.
		/// </summary>
		UInt32 _checkSum;
		/// <summary>
		/// Count of file bytes the diff encoder has consumed, whether matched or sent as literals.
		/// Once diffing stops, any bytes past this point go out as trailing literals.
		/// </summary>
		long _syncFilePos;
		/// <summary>
		/// Shared output buffer for the whole-file chunks and for each diff batch. A diff batch
		/// uses at most about 4096 bytes of it.
		/// </summary>
		byte[] _buffer= new byte[BufferSize];
		/// <summary>
		/// Set when the last data of the current file has been queued for sending. OnWrite then
		/// finishes the file instead of sending more.
		/// </summary>
		bool _shutdown;
		int _bytesRead;
		List<UInt64> _receivedFileList;
		bool _gotFileListHeader;
		UInt64 _fileListSize;
		UInt64 _fileUIDsReceived;
		List<UInt64> _sendFileList;
		CheckSumHashTable _checkSumHashTable;
		/// <summary>
		/// Number of 20-byte checksum records the peer announced in its sync request.
		/// CreateHashTable compares this with _blocksReceived to know when all have arrived.
		/// </summary>
		long _totalBlocks;
		Int32 _blocksReceived;
		Int32 _blockSize;
		/// <summary>
		/// Number of WaitForServerResponse retries in this session. From the tenth retry on, the
		/// list reply is sent without waiting any longer.
		/// </summary>
		ulong _numWaits;
		/// <summary>
		/// Timer handle passed by reference to AddTimerCallback, shared by every deferred list
		/// reply.
		/// </summary>
		CancellationTokenSource _waitForServerResponseTimerConnection;
		FileManager _fileManager;
		WorkspaceManager _workspaceManager;
		/// <summary>
		/// Pending requests in arrival order. The head is the request being served, and only
		/// ResetForNextFile removes it once that request is over.
		/// </summary>
		Queue<SYNC_REQUEST64> _requestedFiles;
		FileSendState _state;
		const int BufferSize = 40960;


		public FileSender(FileManager fileManager, WorkspaceManager workspaceManager)
		{
			_fileManager = fileManager;
			_workspaceManager = workspaceManager;
			_totalBlocks = 0;
			_blocksReceived = 0;
			_blockSize = FileCheckSum.BLOCK_SIZE;
			_gotFileListHeader = false;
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
			_syncFile = new ReadAhead();
			_ioFile = new IOFile();
			_zlibFile = new ZlibInDeflate();
			_receivedFileList = new List<UInt64>();
			_sendFileList = new List<UInt64>();
			_requestedFiles = new Queue<SYNC_REQUEST64>();
		}

		/// <summary>
		/// Closes any file handles still open when the object is finalized.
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
			return "FileSender " + Index;
		}

		/// <summary>
		/// Swaps in an empty callback set, so that later connection events no longer reach this
		/// object, then drops the connection if it is still connected.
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
		/// Attaches this sender to a freshly accepted connection by routing every connection event
		/// to the handlers below. It then calls OnRead straight away, so data that arrived before
		/// the callbacks were set is processed.
		/// </summary>
		public void OnIncomingFileRequest(Connection connection)
		{
			Connection.Callback cb = new Connection.Callback();

			cb.OnDisconnect = new Connection.ConnectionEventHandler(this.OnDisconnect);
			cb.OnRead = new Connection.ConnectionEventHandler(this.OnRead);
			cb.OnWrite = new Connection.ConnectionEventHandler(this.OnWrite);
			cb.OnConnectTimeout = new Connection.ConnectionEventHandler(this.OnConnectTimeout);
			cb.OnReadTimeout = new Connection.ConnectionEventHandler(this.OnReadTimeout);
			cb.OnWriteTimeout = new Connection.ConnectionEventHandler(this.OnWriteTimeout);
			cb.ClassName = ClassName();

			_connection = connection;
			_connection.SetCallback(cb);

			_peer = _connection.GetConnectedPeer();

			OnRead(connection);
		}

		/// <summary>
		/// Acts only when the deleted id is the file being sent right now. It closes every reader
		/// and drops the connection so that no more of the file goes out.
		/// </summary>
		public void HandleFileDeleted(UInt64 uniqueId)
		{
			if (_file != null && _file.UniqueId == uniqueId)
			{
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
				
				DebugLog("Received file delete event for " + uniqueId + " while sending it.  Disconnecting.");
				Disconnect(System.Net.Sockets.SocketShutdown.Both);
			}
		}

		public FileSendState GetState()
		{
			return _state;
		}

		/// <summary>
		/// Needs a current file: _file is null after ResetForNextFile, and until BeginRsyncRequest
		/// or BeginAddRequest loads one.
		/// </summary>
		public UInt64 GetFileUniqueId()
		{
			return _file.GetUniqueId();
		}
		
		public long GetFileSize()
		{
			return _file.FileSize;
		}

		public bool IsProxyConnection()
		{
			if (_connection != null)
				return _connection.IsProxyConnection();
			
			return false;
		}

		public bool IsDirectConnection()
		{
			if (_connection != null)
				return _connection.IsDirectConnection();
			
			return false;
		}

		public bool IsStuntConnection()
		{
			if (_connection != null)
				return _connection.IsStuntConnection();
			
			return false;
		}

		/// <summary>
		/// Tells the peer to fetch this file elsewhere, using an add response whose task type is
		/// TRY_OTHER_RESPONSE and whose start position is 0.
		/// </summary>
		public void SendTryOtherResponse()
		{
			ADD_RESPONSE64 response = new ADD_RESPONSE64();
			
			response.TaskType = (Byte)TaskType.TRY_OTHER_RESPONSE;
			response.FileUniqueId = _file.UniqueId;
			response.FileSize = (UInt64)_file.FileSize;
			response.StartPos = 0;

			byte[] responseState = Utilities.StructToArray(response);

			if (!_connection.Send(responseState, null))
			{
				AddToLog("Send TRY_OTHER Response failed. " + ClassName() + ".  SendTryOtherResponse()", true);
				return;
			}
		}

		public bool IsStillActive()
		{
			if (_connection != null)
				return !_connection.IsComplete();
			
			return false;
		}

		/// <summary>
		/// Announces an upload to the file manager, with the size, path, team, peer and route,
		/// before any file data is sent.
		/// </summary>
		void CreateActiveTransferStartedEvent()
		{
			_activeTransfer = new ActiveFileTransfer(_file.FileSize);
			
			_activeTransfer.Filename = _file.GetFullPathName();
			_activeTransfer.Direction = TransferDirection.UploadTransfer;
			_activeTransfer.TeamUniqueId = _file.TeamUniqueId;
			_activeTransfer.PeerUniqueId = _peer.UniqueId;
			// Direct connections map to a direct transfer and both stunt connection types to a
			// stunt transfer. Every other connection type is reported as a proxy transfer.
			_activeTransfer.ConnectionType = ((_connection.GetConnectionType() == ConnectionType.DirectConnection) ? TransferType.DirectTransfer : 
				((_connection.GetConnectionType() == ConnectionType.StuntRequestConnection ||	_connection.GetConnectionType() == ConnectionType.StuntRespondConnection )? TransferType.StuntTransfer : TransferType.ProxyTransfer ));
			
			ActiveTransferEvent args = new ActiveTransferEvent();
			
			args.Event = EventType.ActiveTransferStarted;
			args.ActiveTransfer = _activeTransfer;
			
			_fileManager.ActiveTransferStarted(args);
		}

		/// <summary>
		/// Picks the plain reader only in StateSendingEntireFile. In every other state,
		/// StateSendingCompressedFile included, the compressing reader is used, so _state must be
		/// set before SendEntireFile or SendNextBuffer runs.
		/// </summary>
		IOFile GetIoFile()
		{
			return (_state == FileSendState.StateSendingEntireFile) ? _ioFile : (IOFile)_zlibFile;
		}

		/// <summary>
		/// Sends one chunk of up to BufferSize bytes of the whole file. The first call comes from
		/// SendEntireFile, and OnWrite makes the later calls after each write completes.
		/// </summary>
		void SendNextBuffer()
		{
			IOFile file = GetIoFile();
			if (_shutdown)
			{
				ResetForNextFile();
			}
			else
			{
				// A read failure ends the whole connection, not just this file.
				if (!file.Read(_buffer, BufferSize, ref _bytesRead, 0))
				{
					Logger.Add("Error reading file " + _fileName, false, true);
					Disconnect(System.Net.Sockets.SocketShutdown.Both);
					return;
				}

				// A short read marks end of file. For example, a 100000-byte file goes out as
				// 40960, 40960 and 18080 bytes, and the third chunk is the last. A file whose size
				// is an exact multiple of 40960 ends with an empty chunk.
				if (_bytesRead < BufferSize)
				{
					_activeTransfer.TotalDataTransferred(file.GetPosition());
					_activeTransfer.Finished = true;
					file.Close();
					_shutdown = true;
					DebugLog("Done sending " + _file.UniqueId);
				}
				// The final argument carries _shutdown, so the last chunk is passed to the
				// connection flagged as the end of the file.
				_connection.OverlapSend(Utilities.SubArray(_buffer, 0, _bytesRead), null, _shutdown);
			}

			// Progress is reported after each chunk that is not the last. The last chunk was
			// already reported in full before the file was closed.
			if (!_shutdown && file.IsOpen())
			{
				_activeTransfer.TotalDataTransferred(file.GetPosition());
			}
		}

		void AddToLog(string message, bool error)
		{
			Logger.Add("FileSender " + (Index + ": " + message), false, error);
		}
		
		void DebugLog(string message)
		{
			Logger.DebugOutput("FileSender " + (Index + ": " + message));
		}

		/// <summary>
		/// Parses the peer's file list. The list starts with a 16-byte header, an 8-byte task type
		/// (read but not used) and an 8-byte count, followed by 8-byte ids ending with a zero id. A
		/// partial list stays buffered in the fields between calls, so each OnRead continues where
		/// the last one stopped.
		/// </summary>
		void ReceiveFileList()
		{
			int size = 8;
			byte[] dataBuffer = new byte[size];

			// The header is read only after all 16 bytes are present, so a half-arrived header
			// waits for the next read.
			if (!_gotFileListHeader && _connection.GetDataSize() >= (2 * size))
			{
				_connection.GetData(ref dataBuffer, size);
				UInt64 taskType = BitConverter.ToUInt64(dataBuffer, 0);
				_connection.GetData(ref dataBuffer, size);
				_fileListSize = BitConverter.ToUInt64(dataBuffer, 0);
				_gotFileListHeader = true;
				DebugLog("Got file list header, waiting for " + _fileListSize + " files.");
			}
			
			if (!_gotFileListHeader)
			{
				return;
			}

			UInt64 uid = 0;
			bool gotEndOfList = false;
			// Example: a count of 2 followed by ids A, B and 0 leaves [A, B] in the list and 2
			// received, which matches the count and triggers the reply.
			while (_connection.GetDataSize() >= size && _fileUIDsReceived <= _fileListSize && !gotEndOfList)
			{
				_connection.GetData(ref dataBuffer, size);
				uid = BitConverter.ToUInt64(dataBuffer, 0);
				if (uid == 0)
				{
					gotEndOfList = true;
					break;
				}
				_receivedFileList.Add(uid);
				_fileUIDsReceived++;
			}

			// Without the zero terminator the list is not complete yet, so the sender waits for
			// more data.
			if (!gotEndOfList)
			{
				_state = FileSendState.StateReceivingFileList;
				return;
			}

			// The terminator arrived but fewer ids than announced came with it, so the sender
			// keeps waiting.
			if (_fileUIDsReceived < _fileListSize)
			{
				_state = FileSendState.StateReceivingFileList;
				DebugLog("Waiting for more requests, received " + _fileUIDsReceived + " / " + _fileListSize);
			}
			else if (_fileUIDsReceived ==  _fileListSize)
			{
				SendFileListResponse();
				_state = FileSendState.StateSentFileList;
			}
		}

		/// <summary>
		/// Replies with the requested ids whose local file is found and is the latest version. If
		/// some ids cannot be served and the check is enabled, the reply may be deferred: it waits
		/// for a server update in progress, for a local change less than 10 seconds old, or for
		/// pending new files. Each deferral arms a 2000 timer that calls WaitForServerResponse,
		/// which calls back into this method.
		/// </summary>
		void SendFileListResponse(bool checkIfWaitingForServerUpdateResponse = true)
		{
			_sendFileList.Clear();
			if (_receivedFileList.Count > 0)
			{
				List<File> foundFiles;
				bool foundAllFiles = _fileManager.GetFiles(out foundFiles, _receivedFileList);
				if (!foundAllFiles)
				{
					DebugLog("Unable to find all requested file UniqueIds");
				}

				// Ids the manager could not find are simply absent from foundFiles, so they drop
				// out of the reply.
				foreach (File file in foundFiles)
				{
					if (file.IsLatest(false))
					{
						_sendFileList.Add(file.UniqueId);
					}
				}
			}
			
			
			//if we have files in _receivedFileList that are not in _sendFileList see if we are waiting for server response for those files
			//before sending response
			if (checkIfWaitingForServerUpdateResponse && _receivedFileList.Count > _sendFileList.Count)
			{
				// These are the ids the peer asked for that will not be offered. The first one
				// with a reason to wait defers the entire reply.
				List<UInt64> missingFiles = _receivedFileList.Except(_sendFileList).ToList();
				foreach (UInt64 fileUid in missingFiles)
				{
					File tmpfile;
					DateTime modifiedDate;
					if (_fileManager.GetFile(out tmpfile, fileUid, false))
					{
						if (tmpfile.IsUpdateInProgress())
						{
							string logString = "Peer asked for file " + tmpfile.UniqueId + ", but haven't received update response from server yet, starting timer to wait for server response";
							DebugLog (logString);
							_fileManager.AddTimerCallback(2000, ref _waitForServerResponseTimerConnection, new TimerCallback.TimerEventHandler(this.WaitForServerResponse));
							return;
						}
						else if (DateTime.TryParse (tmpfile.LocalModifiedDate, out modifiedDate)) 
						{
							// DateTime.TryParse reads the local modified date and the age is
							// measured against UtcNow. An unparseable date skips this check, so
							// that file does not delay the reply.
							if ((DateTime.UtcNow - modifiedDate).TotalSeconds < 10)
							{
								string logString = "Peer asked for file " + tmpfile.UniqueId + ", but file was recently modified, starting timer to try again in 2 seconds";
								DebugLog (logString);
								_fileManager.AddTimerCallback(2000, ref _waitForServerResponseTimerConnection, new TimerCallback.TimerEventHandler(this.WaitForServerResponse));
								return;
							}
						}
					}
					else if (_fileManager.AreNewFilesPending())
					{
						string logString = "Peer asked for file " + fileUid + ", but don't have it, but waiting for responses for adding new file from server, so starting timer to wait for server response before replying to peer.";
						DebugLog (logString);
						_fileManager.AddTimerCallback(2000, ref _waitForServerResponseTimerConnection, new TimerCallback.TimerEventHandler(this.WaitForServerResponse));
						return;
					}
				}
			}
			
			
			// The reply header carries only the count. When the count is not zero, the ids follow
			// as a separate raw block.
			byte[] response = Utilities.StructToArray(new QUERY_FILES_RESPONSE
			{
				TaskType = (Byte)TaskType.QUERY_FILES_RESPONSE,
				NumFiles = (uint)_sendFileList.Count
			});
			
			if (_sendFileList.Count > 0)
			{
				if (!_connection.Send(response, null))
				{
					AddToLog("Send failed. " + ClassName(), true);
					return;
				}

				UInt64[] fileList = new ulong[_sendFileList.Count];
				for (int i = 0; i < _sendFileList.Count; i++)
				{
					fileList[i] = _sendFileList[i];
				}
				
				// Each id takes 8 bytes in the machine's byte order, because BlockCopy copies the
				// ulong array memory as it is.
				response = new byte[fileList.Length * 8];
				System.Buffer.BlockCopy(fileList, 0, response, 0, response.Length);

				if (!_connection.Send(response, null, true))
				{
					AddToLog("Send failed. " + ClassName(), true);
					return;
				}
				
				// Once the list has been answered, the peer has this read timeout to send its
				// first file request.
				_connection.SetReadTimeout(90000);
			}
			else
			{
				if (!_connection.Send(response, null, true))
				{
					AddToLog("Send failed. " + ClassName(), true);
					return;
				}
				
				_connection.SetReadTimeout(90000);
			}
		}

		/// <summary>
		/// Handles one message while idle or while a whole-file send is running. It peeks the task
		/// type byte, waits until a full SYNC_REQUEST64 worth of bytes is buffered, and queues sync
		/// and add requests. If bytes are left over, it goes back through OnRead so the next
		/// message is parsed under the state that may have changed.
		/// </summary>
		void ProcessRequest()
		{
			if (_connection.GetDataSize() == 0)
			{
				DebugLog("ProcessRequest returned because there is no data");
				return;
			}

			byte[] b = new byte[1];
			// Peeking does not consume the byte. ReceiveFileList therefore reads this same type
			// byte as part of its 8-byte header field.
			_connection.PeekData(ref b, 1);

			byte taskType = b[0];

			// Completion is reported without consuming the byte.
			if (taskType == (Byte)TaskType.FILE_SYNC_COMPLETE)
			{
				DebugLog("Finished sending files");
				_fileManager.OnFinishedSendingFiles(this, _connection);
				return;
			}

			// This minimum applies to every message type except FILE_SYNC_COMPLETE, the list
			// request included.
			if (_connection.GetDataSize() < Utilities.SizeOfStruct<SYNC_REQUEST64>()) return;

			switch (taskType)
			{
				case (Byte)TaskType.SYNC_REQUEST64:
				{
					byte[] syncBuffer = new byte[Utilities.SizeOfStruct<SYNC_REQUEST64>()];
					_connection.GetData(ref syncBuffer, syncBuffer.Length);
					
					SYNC_REQUEST64 syncRequest = Utilities.ArrayToStruct<SYNC_REQUEST64>(syncBuffer, 0);
					
					QueueSyncRequest(syncRequest);
					break;
				}
				case (Byte)TaskType.ADD_REQUEST64_COMPRESS_CONF:
				case (Byte)TaskType.ADD_REQUEST64:
				{
					byte[] addBuffer = new byte[Utilities.SizeOfStruct<ADD_REQUEST64>()];
					_connection.GetData(ref addBuffer, addBuffer.Length);
					
					ADD_REQUEST64 request = Utilities.ArrayToStruct<ADD_REQUEST64>(addBuffer, 0);

					QueueSyncRequest(SYNC_REQUEST64.Convert(request));
					break;
				}
				case (Byte)TaskType.QUERY_FILES_REQUEST:
				{
					// A new list starts a fresh session, which drops any queued requests from the
					// previous list.
					ResetSession();
					ReceiveFileList();
					break;
				}
				default:
				{
					DebugLog("ProcessRequest() has unknown command");
					Disconnect();
					return;
				}
			}
			
			DebugLog("Done responding to receive request");
			// Leftover data is handled at once, except when the connection is disconnecting while
			// idle, so that no new request starts on a sender that is being released.
			if (_connection.GetDataSize() != 0)
			{
				// if we have disconnected, don't start new requests, because this filesender will be reused by other connections 
				if (_connection.GetConnectionState() == ConnectionState.Disconnecting && _state == FileSendState.StateSentFileList)
				{
					return;
				}
				
				OnRead(_connection);
			}
		}

		/// <summary>
		/// Called on each read while checksums arrive. Only when all announced records are in does
		/// it choose between a block diff and a compressed whole-file send.
		/// </summary>
		void ReceiveChecksums()
		{
			if (CreateHashTable())
			{
				DebugLog("Received all checksums.");

				if (DoRSync())
				{
					StartSendFileDiff();
				}
				else
				{
					DebugLog("Remote peer requested send file diff, but sending compressed file instead, because for this instance it is more efficient.");
					if (_file.FileSize > 52428800L)
					{
						string logString = "Large file: check how many large files are currently send.";
						DebugLog (logString);
						if (!_fileManager.AllowLargeFileTransfer(this))
						{
							DebugLog("There are currently too many large file transfers via Proxy, do not send file " + _fileName);
							if (_peer != null)
							{
								if (Utilities.CompareVersions(_peer.Version, "3.3.000.000") < 0)
								{
									ResetForNextFile();
								}
								else
								{
									DebugLog ("Send TRY_OTHER_RESPONSE");
									SendTryOtherResponse();
									ResetForNextFile();
								}
								return;
							}
						}
					}
					_state = FileSendState.StateSendingCompressedFile;
					SendEntireFile(0);
				}
			}
		}

		/// <summary>
		/// Clears all per-list state and the request queue. Files that are open are left for
		/// ResetForNextFile to close.
		/// </summary>
		void ResetSession()
		{
			_state = FileSendState.StateReceivingFileList;
			_numWaits = 0;
			if (_activeTransfer != null)
				_activeTransfer.Finished = true;
			// if for some reason there is a request pending from a previous list, then this is a new list, so
			// forget about those pending requests.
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
		/// Opens the file for diffing, announces its size to the peer with SYNC_RESPONSE64, and
		/// primes the rolling checksum over the first block. It then starts the first diff batch. A
		/// file that cannot be opened shuts down the send side of the connection.
		/// </summary>
		void StartSendFileDiff()
		{
			if (!_syncFile.Create(_fileName, FileAccess.Read, FileShare.ReadWrite, null, FileMode.Open, System.IO.FileAttributes.Normal, null, false))
			{
				Disconnect(System.Net.Sockets.SocketShutdown.Send);
				return;
			}
			
			byte[] syncResponse = Utilities.StructToArray(new SYNC_RESPONSE64
			{
				TaskType = (Byte)TaskType.SYNC_RESPONSE64,
				FileUniqueId = _file.UniqueId,
				Version = (uint)_file.LocalVersion,
				Size = (UInt64)_syncFile.GetSize()
			});

			if (!_connection.Send(syncResponse, null))
			{
				AddToLog("Send failed. " + ClassName() + ". StartSendFileDiff()" , true);
				return;
			}

			_shutdown = false;

			// IncrementPosition(0, ...) does not move the window; it only reports how many bytes
			// the first window holds. An empty file sets _shutdown, so the first batch goes
			// straight to the terminator.
			long numRead = _syncFile.IncrementPosition(0, _blockSize);
			numRead = Math.Min(_blockSize, numRead);
			_checkSum = FileCheckSum.GetWeakCheckSum(_syncFile.GetData(), (int)numRead);

			if (numRead == 0)
				_shutdown = true;

			_state = FileSendState.StateSendingSync;
			// The read timeout is set to 0 for the length of the send. ResetForNextFile sets 90000
			// again once the queue is empty.
			_connection.SetReadTimeout(0);
			SendNextFileDiffBuffer();
		}

		/// <summary>
		/// Encodes the file against the peer's block checksums, in batches of at most about 4096
		/// bytes. A batch holds Match records (a position and size in the peer's copy) and literal
		/// runs (a count byte followed by up to 248 raw bytes). Batches keep being built while
		/// OverlapSend returns true; otherwise the method returns and OnWrite calls it again. At
		/// the end it sends the unmatched tail and a lone 0 byte.
		/// </summary>
		void SendNextFileDiffBuffer()
		{
			byte[] toSend = null;
			do
			{
				// The window is fetched again at the start of each batch, because the previous
				// batch may have ended part way through the file.
				long sizeToRead = _syncFile.IncrementPosition(0, _blockSize);
				sizeToRead = Math.Min(_blockSize, sizeToRead);
				long i = 0;
				Match tmpMatch= new Match();
				long NonMatchLen = 0;
				int MatchStructSize = Utilities.SizeOfStruct<Match>();
				// At least 256 bytes of room stay free in the 4096-byte batch, enough for the next
				// Match record or literal byte and count byte.
				while (i + 256 < 4096)
				{
					if (_syncFilePos == _file.FileSize)
					{
						_shutdown = true;
						break;
					}
					
					if (_shutdown)
					{
						break;
					}

					CheckSum matchCheckSum;
					// FindCheckSum is given the weak checksum together with the window bytes, and
					// on a match it returns the peer block's file position.
					if (_checkSumHashTable.FindCheckSum(_checkSum, _syncFile.GetData(), (int)sizeToRead, out matchCheckSum))
					{
						// it's a match, so record how many non match chars we've had and the match
						NonMatchLen = 0;

						// A Command of 0 means no Match record has been written in this batch yet.
						// tmpMatch is created fresh for each batch, so a batch never extends a
						// record from the previous one.
						if(tmpMatch.Command == 0)
						{
							tmpMatch = Utilities.ArrayToStruct<Match>(_buffer, (int)i);
							tmpMatch.Command = (Byte)DiffType.MATCH;
							tmpMatch.FilePosition =(Int32)matchCheckSum.FilePosition;
							tmpMatch.Size = (Int32)sizeToRead;
							Buffer.BlockCopy(Utilities.StructToArray(tmpMatch), 0, _buffer, (int)i, MatchStructSize);
							i += MatchStructSize;
						}
						else
						{
							// Contiguous matches are merged. For example, with block size B,
							// matches at 0 and then at B become one record at position 0 with size
							// 2B, rewritten in place just behind i.
							if(tmpMatch.FilePosition + tmpMatch.Size == matchCheckSum.FilePosition)
							{
								tmpMatch.Size += (Int32)sizeToRead;
								Buffer.BlockCopy(Utilities.StructToArray(tmpMatch), 0, _buffer, (int)(i-MatchStructSize), MatchStructSize);
							}
							else
							{
								tmpMatch = Utilities.ArrayToStruct<Match>(_buffer, (int)i);
								tmpMatch.Command = (Byte)DiffType.MATCH;
								tmpMatch.FilePosition =(Int32)matchCheckSum.FilePosition;
								tmpMatch.Size = (Int32)sizeToRead;
								Buffer.BlockCopy(Utilities.StructToArray(tmpMatch), 0, _buffer, (int)i, MatchStructSize);
								i += MatchStructSize;
							}
						}
						_syncFilePos += sizeToRead;
						sizeToRead = (int)_syncFile.IncrementPosition(sizeToRead, _blockSize);
						sizeToRead = Math.Min(sizeToRead, _blockSize);
						
						if (sizeToRead == 0)
						{
							_shutdown = true;
							break;
						}

						_checkSum = FileCheckSum.GetWeakCheckSum(_syncFile.GetData(), (int)sizeToRead);

						if (i + 256 > 4096)
						{
							break;
						}
					}
					else
					{
						// Setting UNKNOWN stops the next match from being merged with a record
						// written before these literals.
						tmpMatch.Command = (Byte)DiffType.UNKNOWN;
						// no match, so put in another char
						byte val = _syncFile.GetByte(0);
						if (NonMatchLen == 0)
						{
							NonMatchLen= i;
							_buffer[NonMatchLen] = 0;
							i++;
						}
						
						// A run holds at most 248 bytes. The next count byte sits 249 bytes after
						// the current one, that is, after its own count byte plus 248 data bytes,
						// which is exactly where i points.
						if(_buffer[NonMatchLen] == 248)
						{
							NonMatchLen = NonMatchLen + 249;
							_buffer[NonMatchLen] = 0;
							i++;
						}
						_buffer[NonMatchLen]++;

						_buffer[i] = val;
						i++;
						_syncFilePos++;

						sizeToRead = (int)_syncFile.IncrementPosition(1, sizeToRead);
						sizeToRead = Math.Min(sizeToRead, _blockSize);
						
						if (sizeToRead == 0)
						{
							_shutdown = true;
							break;
						}

						// Rolls the rsync-style weak checksum by one byte: a and b are its low and
						// high 16 bits. Removing the outgoing byte takes val+31 from a and
						// length×(val+31) from b. The incoming byte is added only while the window
						// still holds a full block; near the end of the file the window shrinks
						// and is only reduced.
						uint a = 0;
						uint b = 0;

						a = _checkSum & 0xffff;
						b = (_checkSum >> 16);
						a -= (uint)(val + CHAR_OFFSET);
						b -= ((uint)sizeToRead * ((uint)(val + CHAR_OFFSET)));

						if (sizeToRead >= _blockSize)
						{
							a += (uint)(_syncFile.GetByte(_blockSize - 1) + CHAR_OFFSET);
							b += a;
						}

						_checkSum = (uint)((uint)(a & 0xffff) | (uint)(b << 16));

						if (i + 256 > 4096)
						{
							break;
						}
					}
				}

				// An empty batch is not sent, and the loop stops.
				if (i == 0)
				{
					break;
				}

				if (_activeTransfer != null)
				{
					_activeTransfer.TotalDataTransferred(_syncFile.GetPosition());
				}

				// The batch is copied out so that _buffer can be reused for the next batch while
				// this one is in flight.
				toSend = new byte[i];
				Buffer.BlockCopy(_buffer, 0, toSend, 0, toSend.Length);
			}
			while (_connection.OverlapSend(toSend, null));


			// Once diffing has stopped, any bytes after _syncFilePos (the last part that never
			// matched) go out as literal runs of up to 248 bytes, each after its count byte.
			if (_shutdown)
			{
				Utilities.Delay(1);
				if (_syncFilePos < _syncFile.GetSize())
				{
					_syncFile.SetPosition(_syncFilePos, SeekOrigin.Begin);
					int bytesRead = 0;
					while (true)
					{
						// The bytes are read into _buffer at offset 1, leaving index 0 free for
						// the count byte.
						_syncFile.Read(_buffer, 248, ref bytesRead, 1);
						if (bytesRead == 0)
						{
							break;
						}
						_buffer[0] = (byte)(bytesRead);
						toSend = new byte[1 + bytesRead];
						Buffer.BlockCopy(_buffer, 0, toSend, 0, toSend.Length);
						if (!_connection.Send(toSend, null, true))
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
				
				// The lone 0 byte is sent after all records and literals. The diff stream is then
				// complete and the file is closed.
				byte[] tmp = new byte[1];
				tmp[0] = 0;
				
				if (!_connection.Send(tmp, null, true))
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
		/// Added to every byte when the weak checksum rolls, both in SendNextFileDiffBuffer and in
		/// DoRSync.
		/// </summary>
		private const uint CHAR_OFFSET=31;
		/// <summary>
		/// Loads the peer's 20-byte checksum records: a 4-byte weak checksum and a 16-byte MD5,
		/// each keyed by its block position (record index × _blockSize). It reads only whole
		/// records and never more than are still expected. It returns true only if everything
		/// remaining was already buffered when the call began.
		/// </summary>
		bool CreateHashTable()
		{
			bool toReturn = false;

			if (_checkSumHashTable == null)
			{
				_checkSumHashTable = new CheckSumHashTable();
			}

			// The decision is made before reading. Example: 10 records expected, 4 received and
			// 100 bytes buffered gives 6×20=120 > 100, so 5 records are read and false is
			// returned; a later call with the last 20 bytes returns true.
			if ((_totalBlocks - _blocksReceived) * 20 > _connection.GetDataSize())
			{
				toReturn = true;
			}

			int bytesToRead = _connection.GetDataSize();
			
			// A partial record is rounded away and stays buffered until the rest of it arrives.
			bytesToRead = (bytesToRead / 20) * 20;

			long remainingBlocks = _totalBlocks - _blocksReceived;
			if (remainingBlocks < 0)
			{
				remainingBlocks = 0;
			}
			// Bytes beyond the announced count are left unread for ProcessRequest.
			if (remainingBlocks < bytesToRead / 20)
			{
				bytesToRead = (int)remainingBlocks * 20;
			}
			
			byte[] data = new byte[bytesToRead];
			
			_connection.GetData(ref data, bytesToRead);
			
			for (int i = 0; i + 20 <= bytesToRead; i += 20)
			{
				CheckSum tmp = new CheckSum();
				uint checksum1 = BitConverter.ToUInt32(data, i);
				Buffer.BlockCopy(data, i + 4, tmp.Md5, 0, 16);
				tmp.FilePosition = (Int32)(_blocksReceived * _blockSize);
				_checkSumHashTable.Insert(checksum1, tmp);
				_blocksReceived++;
			}

			data = null;
			return !toReturn;
		}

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
			if (Utilities.CompareVersions(_peer.Version, "1.0.0.6") < 0)
			{
				return false;
			}
			
			IOFile tmp = new IOFile();
			if (!tmp.Create(_fileName, FileAccess.Read, FileShare.ReadWrite, null, FileMode.Open, System.IO.FileAttributes.Normal, null, false))
			{
				return false; // file doesn't exist.
			}
			
			int MIN_SAMPLE_ENTIRE_FILE_SIZE = 250000;
			int MIN_SAMPLE_TEST_SIZE = 500500;
			int MAX_DIFF_PERCENT = 40;
			long fileSize = tmp.GetSize();
			
			if (fileSize < _blockSize)
			{
				tmp.Close();
				return false;
			}
			
			// Files from one block up to 500500 bytes use the diff without sampling.
			if (fileSize < MIN_SAMPLE_TEST_SIZE)
			{
				tmp.Close();
				return true;
			}
			
			// One sample per 250000 bytes. For example, a 1000000-byte file is sampled at 0,
			// 250000, 500000 and 750000.
			long numSamples = fileSize / MIN_SAMPLE_ENTIRE_FILE_SIZE;
			int numMatches = 0;
			
			byte[] dataBuffer = new byte[_blockSize * 2];
			int numBytes = 0;

			bool matchFailed = false;

			for (long i = 0; i < numSamples; i++)
			{
				tmp.SetPosition(i * MIN_SAMPLE_ENTIRE_FILE_SIZE, SeekOrigin.Begin);
				tmp.Read(dataBuffer, 2 * _blockSize, ref numBytes, 0);
				
				uint weakCheckSum = FileCheckSum.GetWeakCheckSum(dataBuffer, _blockSize);
				
				// Each sample slides a window of one block through up to _blockSize start
				// positions within the 2×_blockSize bytes that were read. The sample counts as a
				// match as soon as any position's weak checksum is in the peer's table.
				for (uint j = 1; j <= _blockSize; j++)
				{
					if (_checkSumHashTable.FindWeakCheckSum(weakCheckSum))
					{
						numMatches++;
						break;
					}

					uint a = 0;
					uint b = 0;
					
					a = weakCheckSum & 0xffff;
					b = (weakCheckSum >> 16);
					byte val = dataBuffer[j - 1];
					a -= (uint)(val + CHAR_OFFSET);
					b -= ((uint)_blockSize * ((uint)(val + CHAR_OFFSET)));
					a += (uint)(dataBuffer[j - 1 + _blockSize] + CHAR_OFFSET);
					b += a;
					weakCheckSum = (uint)((uint)(a & 0xffff) | (uint)(b << 16));
				}

				// Stops once more than 40% of all samples have matched. For example, 2 matches out
				// of 4 samples gives 50, so the diff is chosen. Despite its name, matchFailed
				// being true means the diff path.
				if ((numMatches * 100) / numSamples > MAX_DIFF_PERCENT)
				{
					matchFailed = true;
					break;
				}

				// Stops early once even the samples not yet taken could not reach 40%. The current
				// sample is still counted among those remaining.
				if ((((numSamples - i) + numMatches) * 100) / numSamples < MAX_DIFF_PERCENT)
				{
					matchFailed = false;
					break;
				}
			}
			dataBuffer = null;
			tmp.Close();
			
			if (!matchFailed)
			{
				AddToLog("RSync requested for " + _fileName + ", but sending whole file instead because files are too different.", false);
			}
			return matchFailed;
		}

		/// <summary>
		/// Sends an add response with the file's full size and the start position, then opens the
		/// reader that the current state selects and sends the first chunk. OnWrite drives the
		/// rest. For a resumed request, startPos sets where reading begins.
		/// </summary>
		void SendEntireFile(long startPos)
		{
			ADD_RESPONSE64 addResponse = new ADD_RESPONSE64();
			
			// The response type tells the peer whether the bytes that follow are plain or
			// compressed.
			if (_state == FileSendState.StateSendingEntireFile)
			{
				addResponse.TaskType = (Byte)TaskType.ADD_RESPONSE64;
			}
			else
			{
				addResponse.TaskType = (Byte)TaskType.ADD_RESPONSE64_COMPRESS_CONF;
			}

			addResponse.FileUniqueId = _file.UniqueId;
			addResponse.FileSize = (UInt64)_file.FileSize;
			addResponse.StartPos = (UInt64)startPos;

			byte[] transitionState = Utilities.StructToArray(addResponse);
			
			if (!_connection.Send(transitionState, null))
			{
				AddToLog("Send failed. " + ClassName() + ". SendEntireFile()" , true);
				return;
			}

			IOFile file = GetIoFile();
			if (!file.Create(	_fileName,
			                 FileAccess.Read,
			                 FileShare.Read | FileShare.Write | FileShare.Delete,
			                 null,
			                 FileMode.Open,
			                 System.IO.FileAttributes.Normal,
			                 null,
			                 true))
			{
				Logger.Add("Unable to open file " + _fileName, false, true);
				Disconnect(System.Net.Sockets.SocketShutdown.Send);
				return;
			}
			
			// The compressor is reset whichever reader is used, so a compressed send never carries
			// state from a previous file.
			_zlibFile.Reset();
			
			if (startPos != 0)
			{
				file.SetPosition(startPos, SeekOrigin.Begin);
			}

			_shutdown = false;
			_connection.SetReadTimeout(0);

			DebugLog("Sending file to " + _peer.Username +  ": " + _file.UniqueId + ", " + _fileName);
			SendNextBuffer();
		}

		/// <summary>
		/// Ends the current file, whether it finished, was refused, or was cut off by a disconnect
		/// or timeout. It closes every reader, returns to idle, removes the queue head and starts
		/// the next queued request. With nothing queued, it re-arms the 90000 read timeout for the
		/// listed connection types.
		/// </summary>
		void ResetForNextFile()
		{
			// The header flag is marked as already read, so an OnRead in the idle state goes to
			// ProcessRequest and not back into list parsing. ResetSession clears it when a new
			// list begins.
			_gotFileListHeader = true;
			_state = FileSendState.StateSentFileList;
			_totalBlocks = 0;
			_blocksReceived = 0;
			_file = null;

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
			
			_fileName = String.Empty;
			_syncFilePos = 0;

			// remove the last request from the queue
			if (_requestedFiles.Count > 0)
			{
				// Removing the head here is what moves the queue forward. A request that was
				// rejected before it started still comes through here, so it is dropped as well.
				_requestedFiles.Dequeue();
			}
			else
			{
				DebugLog("ResetForNextFile() attempted to pop an empty requestedFiles list");
			}

			// check if there are other files requested, start next transfer if there are.
			if (_requestedFiles.Count > 0)
			{
				// BeginNextRequest returns false only for an empty queue or an unknown task type.
				// In that case the manager is told this sender has finished.
				if (!BeginNextRequest())
				{
					DebugLog("ResetForNextFile() cannot start next transfer");
					_fileManager.OnFinishedSendingFiles(this, _connection);
				}
			}
			else
			{
				switch (_connection.GetConnectionType())
				{
					case ConnectionType.DirectConnection:
					case ConnectionType.ProxyRequestConnection:
					case ConnectionType.ProxyResponseConnection:
					case ConnectionType.StuntRequestConnection:
					case ConnectionType.StuntRespondConnection:
						_connection.SetReadTimeout (90000);
						break;
				}
			}
		}

		/// <summary>
		/// Dispatches incoming data by state. In StateSendingSync, and any state not listed, data
		/// is left buffered. During whole-file sends ProcessRequest still runs, so new requests can
		/// be queued behind the current one.
		/// </summary>
		void OnRead(Connection connection)
		{
			switch (_state)
			{
				default:
					return;
				case FileSendState.StateReceivingFileList:
					ReceiveFileList();
					break;
				case FileSendState.StateSentFileList:
					ProcessRequest();
					break;
				case FileSendState.StateReceivingCheckSums:
					ReceiveChecksums();
					break;
				case FileSendState.StateSentEntireFile:
				case FileSendState.StateSendingEntireFile:
				case FileSendState.StateSendingCompressedFile:
					ProcessRequest();
					break;
			}
		}
		
		/// <summary>
		/// Each completed write drives the next chunk or diff batch. Once _shutdown is set, the
		/// file is finished and the queue moves on.
		/// </summary>
		void OnWrite(Connection connection)
		{
			if (_state == FileSendState.StateSendingEntireFile || _state == FileSendState.StateSendingCompressedFile)
			{
				if (!_shutdown)
				{
					SendNextBuffer();
					return;
				}
				
				ResetForNextFile();
			}
			else if (_state == FileSendState.StateSendingSync)
			{
				if (!_shutdown)
				{
					SendNextFileDiffBuffer();
					return;
				}
				
				ResetForNextFile();
			}
		}

		/// <summary>
		/// Events from a connection other than the current one only mark that connection complete.
		/// For the current connection the file in progress is abandoned and the manager is
		/// notified; the three timeout handlers below do the same.
		/// </summary>
		void OnDisconnect(Connection connection)
		{
			if (connection != _connection)
			{
				connection.SetComplete(true);
				return;
			}
			
			ResetForNextFile();
			_fileManager.OnFinishedSendingFiles(this, connection);
		}

		void OnWriteTimeout(Connection connection)
		{
			if (connection != _connection)
			{
				connection.SetComplete(true);
				return;
			}
			
			ResetForNextFile();
			_fileManager.OnFinishedSendingFiles(this, connection);
		}

		void OnReadTimeout(Connection connection)
		{
			if (connection != _connection)
			{
				connection.SetComplete(true);
				return;
			}
			
			ResetForNextFile();
			_fileManager.OnFinishedSendingFiles(this, connection);
		}

		void OnConnectTimeout(Connection connection)
		{
			if (connection != _connection)
			{
				connection.SetComplete(true);
				return;
			}
			
			ResetForNextFile();
			_fileManager.OnFinishedSendingFiles(this, connection);
		}

		void OnReadComplete(Connection connection)
		{
			DebugLog("Received data");
		}

		/// <summary>
		/// Timer callback for a deferred list reply. _numWaits is incremented before the test, so
		/// retries 1 to 9 may defer again and the tenth always sends the reply.
		/// </summary>
		void WaitForServerResponse()
		{
			_numWaits = _numWaits + 1;
			bool checkIfWaitingForServer = (_numWaits < 10);
			SendFileListResponse(checkIfWaitingForServer);
		}


		/// <summary>
		/// Requests are only queued here. They start immediately only when the sender is idle;
		/// otherwise ResetForNextFile starts them after the current file.
		/// </summary>
		void QueueSyncRequest(SYNC_REQUEST64 request)
		{
			_requestedFiles.Enqueue(request);
			DebugLog("Queueing request for " + request.FileUniqueId);

			if (_state == FileSendState.StateSentFileList)
			{
				// already finished other requests, can starting processing directly!
				BeginNextRequest();
			}
		}

		/// <summary>
		/// Starts a diff request for a known file whose local copy is the latest; otherwise the
		/// send side is shut down. It records how many checksums to expect, switches to checksum
		/// reception and consumes any records already buffered.
		/// </summary>
		void BeginRsyncRequest(SYNC_REQUEST64 syncRequest)
		{
			_totalBlocks = (long)syncRequest.NumCheckSums;
			
			if (!_fileManager.GetFile(out _file, syncRequest.FileUniqueId, false))
			{
				Disconnect(System.Net.Sockets.SocketShutdown.Send);
				return;
			}
			_fileName = _file.GetLocalFullPathName();

			string logString;
			if (!_file.IsLatest(false))
			{
				logString = "Received file-diff sync request but don't have latest, from " + _peer.Username + ": " + syncRequest.FileUniqueId + ", " + _fileName;
				DebugLog(logString);
				Disconnect(System.Net.Sockets.SocketShutdown.Send);
				return;
			}


			logString = "Received file-diff sync request from " + _peer.Username + ": " + syncRequest.FileUniqueId;
			DebugLog(logString);
			CreateActiveTransferStartedEvent();
			_state = FileSendState.StateReceivingCheckSums;
			ReceiveChecksums();
		}

		/// <summary>
		/// Starts a whole-file request after the same file checks and the large-file gate used by
		/// ReceiveChecksums. Only ADD_REQUEST64 is sent plain; the compressed variant selects
		/// StateSendingCompressedFile. StartPos lets the peer resume part way through the file.
		/// </summary>
		void BeginAddRequest(ADD_REQUEST64 addRequest)
		{
			TaskType tType = (TaskType)addRequest.TaskType;

			
			if (!_fileManager.GetFile(out _file, addRequest.FileUniqueId, false))
			{
				Disconnect(System.Net.Sockets.SocketShutdown.Send);
				return;
			}
			_fileName = _file.GetLocalFullPathName();

			string logString;
			if (!_file.IsLatest(false))
			{
				logString = "Received sync request but don't have latest, from " + _peer.Username + ": " + addRequest.FileUniqueId + ", " + _fileName;
				DebugLog(logString);
				Disconnect(System.Net.Sockets.SocketShutdown.Send);
				return;
			}
			
			if (_file.FileSize > 52428800L)
			{
				logString = "Large file: check how many large files are currently send.";
				DebugLog(logString);
				if (!_fileManager.AllowLargeFileTransfer(this))
				{
					DebugLog("There are currently too many large file transfers via Proxy, do not send file " + _fileName);
					if (_peer != null)
					{
						if (Utilities.CompareVersions(_peer.Version, "3.3.000.000") < 0)
						{
							ResetForNextFile();
						}
						else
						{
							DebugLog ("Send TRY_OTHER_RESPONSE");
							SendTryOtherResponse();
							ResetForNextFile();
						}
						return;
					}
				}
			}

			if (tType == TaskType.ADD_REQUEST64)
			{
				logString = "Received add request from " + _peer.Username + ": " + addRequest.FileUniqueId + ", " + _fileName;
				DebugLog(logString);
				_state = FileSendState.StateSendingEntireFile;
			}
			else
			{
				logString = "Handling add compress request from " + _peer.Username + ": " + addRequest.FileUniqueId + ", " + _fileName;
				DebugLog(logString);
				_state = FileSendState.StateSendingCompressedFile;
			}

			CreateActiveTransferStartedEvent();
			SendEntireFile((long)addRequest.StartPos);
		}

		/// <summary>
		/// Starts the request at the head of the queue without removing it. The head stays there
		/// until ResetForNextFile. Add requests are converted back to their own struct before they
		/// are dispatched.
		/// </summary>
		bool BeginNextRequest()
		{
			
			if (_requestedFiles.Count == 0)
			{
				DebugLog ("BeginNextRequest() - called while requestedFiles list was empty");
				return false;
			}

			SYNC_REQUEST64 request = _requestedFiles.Peek();
			switch((TaskType)request.TaskType)
			{
				case TaskType.SYNC_REQUEST64:
					BeginRsyncRequest(request);
					break;
				case TaskType.ADD_REQUEST64:
				case TaskType.ADD_REQUEST64_COMPRESS_CONF:
					BeginAddRequest(ADD_REQUEST64.Convert(request));
					break;
				// An entry with an unknown type is left at the head of the queue, and false is
				// returned.
				default:
					DebugLog ("BeginNextRequest() - requestedFiles contained an entry with an unknown TaskType");
					return false;
			}

			return true;
		}
	}
}
