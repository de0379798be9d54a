/*
 * Schedules STUNT connection requests on a single worker thread. RequestConnection validates a
 * request, queues a StuntConnection and calls Run, which from any other thread only spawns the
 * worker. On the worker, Run connects and logs in to the server, works out the NAT mapping once by
 * probing two STUNT servers, then drives queued connections one at a time. A linked list holds the
 * queue and a sorted set mirrors its target ids, both guarded by _listLock; StuntConnection reads
 * the mapping type and offset when answering port requests. When the queue drains, the server
 * socket is closed and the worker ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace WELVAVIA.X
{
	public class StuntManager
	{
		public string ServerAddress;
		public string ServerPort;
		public string StuntAddress1;
		public string StuntPort1;
		public string StuntAddress2;
		public string StuntPort2;
		private object _serverLock = new object();
		private object _stunt1Lock = new object();
		private object _stunt2Lock = new object();
		private object _mappingInfoLock = new object();
		private object _listLock = new object();

		private STUNTLoggingCallback OnLog;

		private ulong _id;
		private string _key;
		private StuntConnection _currentConnection;
		private SocketWrapper _serverSocket;
		private Thread _stuntThread;
		private STUNT_MAPPING_TYPE _mappingType;
		private int _mappingOffset;
		private bool _hasMappingInfo;
		/// <summary>
		/// Target ids of queued connections, kept in step with _connectionList by the push and pop
		/// helpers.
		/// </summary>
		private SortedSet<ulong> _outgoingConnections;
		private LinkedList<StuntConnection> _connectionList;

		public StuntManager()
		{
			_id = 0;
			ResetMappingInfo();
			_serverSocket = new SocketWrapper();
			_outgoingConnections = new SortedSet<ulong>();
			_connectionList = new LinkedList<StuntConnection>();
		}

		public STUNT_RESPONSE RequestConnection(STUNTCompleteCallback complete, ulong peerId, bool initiating = false)
		{
			try
			{
				// Requests are refused when a completed mapping probe left NB_UNKNOWN, when no
				// unique id has been set, or when the peer id is this peer's own.
				if (HasMappingInfo() && _mappingType == STUNT_MAPPING_TYPE.NB_UNKNOWN)
				{
					Log("Rejected due to bad mapping; type = " + _mappingType);
					return STUNT_RESPONSE.STUNT_REJECTED;
				}
				if (_id == 0)
				{
					Log("Rejected because no ID is associated with this peer");
					return STUNT_RESPONSE.STUNT_REJECTED;
				}
				if (peerId == _id)
				{
					Log("Rejected because this peer is attempting to connect to itself");
					return STUNT_RESPONSE.STUNT_REJECTED;
				}
				// A non-initiating request that arrives while connections are queued but none is
				// active gets TRYAGAIN if its peer is not queued yet, and REJECTED if that peer
				// already has a queued connection.
				if (!initiating && !IsListEmpty() && _currentConnection == null)
				{
					lock (_listLock)
					{
						if (!_outgoingConnections.Contains(peerId))
						{
							Log("Busy with other STUNTConnection. Return STUNT_TRYAGAIN");
							return STUNT_RESPONSE.STUNT_TRYAGAIN;
						}
						Log("Peer already in list. Return STUNT_REJECTED");
						return STUNT_RESPONSE.STUNT_REJECTED;
					}
				}
				StuntConnection connection = new StuntConnection(this, peerId, complete, initiating);
				PushBackConnection(connection);
				Run();
				return STUNT_RESPONSE.STUNT_OK;
			}
			catch
			{
				Log("Exception caught in RequestConnection");
				return STUNT_RESPONSE.STUNT_REJECTED;
			}
		}

		public void ResetMappingInfo()
		{
			_mappingType = STUNT_MAPPING_TYPE.NB_UNKNOWN;
			_mappingOffset = 0;
			SetHasMappingInfo(false);
		}

		public void SetUniqueId(ulong newId)
		{
			_id = newId;
		}

		public void SetAuthenticationKey(string newKey)
		{
			_key = newKey;
		}

		public void SetServer(string address, string port)
		{
			lock(_serverLock)
			{
				ServerAddress = address;
				ServerPort = port;
			}
		}

		public void SetSTUNT1(string address, string port)
		{
			lock (_stunt1Lock)
			{
				StuntAddress1 = address;
				StuntPort1 = port;
			}
		}

		public void SetSTUNT2(string address, string port)
		{
			lock (_stunt2Lock)
			{
				StuntAddress2 = address;
				StuntPort2 = port;
			}
		}

		public void SetLoggingCallback(STUNTLoggingCallback callback)
		{
			OnLog = callback;
		}

		public void Log(string info)
		{
			if (OnLog != null)
				OnLog("STUNTManager: " + info);
		}

		private void Run()
		{
			// Any thread other than the current worker only spawns it; the loop below runs only on
			// the worker.
			if (_stuntThread == null || Thread.CurrentThread.ManagedThreadId != _stuntThread.ManagedThreadId)
			{
				SpawnThread();
				return;
			}
			try
			{
				// Each pass reconnects and logs in if the server socket is closed, probes the
				// mapping if it is not known, then runs one queued connection; a setup failure
				// fails every queued connection and stops the loop.
				while (!IsListEmpty())
				{
					bool result;
					if (!_serverSocket.IsOpen())
					{
						result = Connect();
						if (!result)
						{
							Log("Couldn't get connection");
							FailAllConnections();
							break;
						}
						result = Login();
						if (!result)
						{
							Log("Couldn't login");
							FailAllConnections();
							break;
						}
					}
					if (!HasMappingInfo())
					{
						result = GetNATMapping();
						if (!result)
						{
							Log("Couldn't get NAT mapping info");
							FailAllConnections();
							break;
						}
					}
					if (_mappingType == STUNT_MAPPING_TYPE.NB_UNKNOWN)
					{
						FailAllConnections();
						break;
					}
					Log("Start with STUNT protocol.");
					BeginConnectionAttempt();
				}
			}
			catch
			{
				Log("Exception caught in Run()");
				if (_currentConnection != null)
					_currentConnection.Fail();
				FailAllConnections();
			}
			// After the loop or an exception, the socket is closed; the queue is rechecked under
			// _listLock because a request may have been queued after the loop saw it empty, and in
			// that case a new worker is spawned.
			_currentConnection = null;
			if (_serverSocket.IsOpen())
			{
				_serverSocket.Close();
				Log("Run, server socket closed");
			}
			lock (_listLock)
			{
				_stuntThread = null;
				if (_connectionList.Count == 0)
					return;
			}
			SpawnThread();
		}

		private bool Connect(int attempts = 0)
		{
			// ServerPort must parse as an integer; otherwise int.Parse throws and Run's catch
			// fails all connections.
			bool result = _serverSocket.ConnectBlocking(ServerAddress, int.Parse(ServerPort));
			if (!result)
			{
				Log("STUNTServer connection to " + ServerAddress + ":" + ServerPort + " failed");
				_serverSocket.Close();
				++attempts;
				// attempts starts at 0 and becomes 1 here, so the first failure returns false
				// without sleeping or retrying.
				if (attempts < 1)
				{
					System.Threading.Thread.Sleep(500);
					return Connect(attempts);
				}
				return false;
			}
			else
			{
				Log("Connection to STUNTServer " + ServerAddress + ":" + ServerPort + " succeeded");
				return true;
			}
		}

		private bool Login()
		{
			if (!_serverSocket.IsOpen())
			{
				Log("Login() failed: Connection to STUNTServer not open.");
				return false;
			}
			string login = "<STUNT_LOGIN UniqueId=\"" + _id + "\" " + (string.IsNullOrEmpty(_key) ? string.Empty : ("Key=\"" + _key + "\" ")) + "/>";
			_serverSocket.Write(login);
			var buf = new byte[128];
			bool complete = false;
			var message = new System.Text.StringBuilder();
			while (!complete)
			{
				int len = _serverSocket.Read(buf, buf.Length);
				if (len == 0)
				{
					Log("Login() failed: Got no response from STUNTServer");
					return false;
				}
				message.Append(System.Text.Encoding.UTF8.GetString(buf, 0, len));
				// Reading stops once a '>' has arrived, so the reply is taken to be a single
				// self-closing element.
				if (message.ToString().IndexOf(">") != -1)
				{
					complete = true;
				}
			}

			var doc = new System.Xml.XmlDocument();
			doc.LoadXml(message.ToString());

			if (doc.FirstChild == null)
			{
				Log("Login() failed: No XML element was found");
				return false;
			}
			System.Xml.XmlElement element = (System.Xml.XmlElement)(doc.FirstChild);
			string name = element.Name;
			if (string.IsNullOrEmpty(name))
			{
				Log("Login() failed: Bad XML received");
				return false;
			}
			if (name != "STUNT_LOGIN_RESPONSE")
			{
				Log("Login() failed: XML was not STUNT_LOGIN_RESPONSE");
				return false;
			}

			name = element.GetAttribute("Response");
			if (string.IsNullOrEmpty(name))
			{
				Log("Login() failed: XML does not have Response attribute");
				return false;
			}
			// Login succeeds only for a STUNT_LOGIN_RESPONSE element whose Response attribute is
			// exactly OK.
			if (name != "OK")
			{
				Log("Login() failed: Response was not OK");
				return false;
			}
			Log("Login to STUNTServer succeeded");
			return true;
		}

		private void BeginConnectionAttempt()
		{
			_currentConnection = PopFrontConnection();
			// Connect blocks on the server socket until the negotiation ends. DELAYED requeues at
			// the back, pausing 3 seconds when it is the only queued connection; RETRY requeues at
			// the front so it runs next; SUCCEEDED and FAILED drop the connection, since their
			// callbacks have already run.
			STUNT_CONNECTION_STATUS status = _currentConnection.Connect();
			switch(status)
			{
				case STUNT_CONNECTION_STATUS.CONNECTION_DELAYED:
					PushBackConnection(_currentConnection);
					if (GetListSize() == 1)
					{
						Utilities.Delay(3000);
					}
					break;
				case STUNT_CONNECTION_STATUS.CONNECTION_RETRY:
					PushFrontConnection(_currentConnection);
					break;
			}
		}

		private void FailAllConnections()
		{
			while (!IsListEmpty())
				PopFrontConnection().Fail();		
		}

		public SocketWrapper ServerSocket
		{
			get { return _serverSocket; }
		}

		private void SpawnThread()
		{
			lock (_listLock)
			{
			// No new worker starts if this is the worker itself or one is still alive; otherwise
			// any open server socket is closed so the new worker connects and logs in afresh.
			if (_stuntThread != null && (Thread.CurrentThread.ManagedThreadId == _stuntThread.ManagedThreadId || _stuntThread.IsAlive))
				return;

			if (_serverSocket.IsOpen())
			{
				_serverSocket.Close();
				Log("SpawnThread(), server socket closed.");
			}
			
			_stuntThread = new Thread(Run);
			_stuntThread.Start();
			}
		}

		private bool GetNATMapping(int attempts = 0)
		{
			Log("GetNATMapping()");
			// Ten samples are taken, five from the first STUNT server and then five from the
			// second. A sample of 0, meaning a failed probe or a reply parsed as 0, settles on
			// NB_CONNECTION with offset 1 at once.
			var tmp = new int[10];
			lock (_stunt1Lock)
			{
				for (int i = 0; i < 5; ++i)
				{
					tmp[i] = TestConnection(StuntAddress1, StuntPort1);
					if (tmp[i] == 0)
					{
						Log("mappingType is NB_CONNECTION");
						_mappingType = STUNT_MAPPING_TYPE.NB_CONNECTION;
						_mappingOffset = 1;
						SetHasMappingInfo(true);
						return true;
					}
				}
			}

			lock (_stunt2Lock)
			{
				for (int i = 0; i < 5; ++i)
				{
					tmp[5 + i] = TestConnection(StuntAddress2, StuntPort2);
					if (tmp[5 + i] == 0)
					{
						Log("mappingType is NB_CONNECTION");
						_mappingType = STUNT_MAPPING_TYPE.NB_CONNECTION;
						_mappingOffset = 1;
						SetHasMappingInfo(true);
						return true;
					}
				}
			}

			var sampledOutput = string.Empty;
			var frequencyMap = new Dictionary<int, int>();
			foreach (int val in tmp)
			{
				sampledOutput += val + " ";
				if (val > 0)
				{
					if (!frequencyMap.ContainsKey(val))
						frequencyMap[val] = 0;
					++frequencyMap[val];
				}
			}
			Log("SampleOutput: " + sampledOutput);
			
			int maxFrequency = 0;
			if (frequencyMap.Count > 0)
			{
				maxFrequency = frequencyMap.Values.Max();
			}
			// Here every sample is positive; if one port appears in at least 8 of the 10, the
			// mapping reuses the same external port and is classed NB_INDEPENDENT.
			if (maxFrequency >= 8)
			{
				Log("mappingType is NB_INDEPENDENT");
				_mappingType = STUNT_MAPPING_TYPE.NB_INDEPENDENT;
				SetHasMappingInfo(true);
				return true;
			}
			
			var deltaFrequencyMap = new Dictionary<int, int>();
			var previousPort = 0;
			// Differences between consecutive positive samples are counted; for example 5000,
			// 5001, up to 5009 gives nine deltas of 1.
			foreach (var val in tmp)
			{
				if (val > 0)
				{
					if (previousPort != 0)
					{
						if (!deltaFrequencyMap.ContainsKey(val - previousPort))
							deltaFrequencyMap[val - previousPort] = 0;
						++deltaFrequencyMap[val - previousPort];
					}
					previousPort = val;
				}
			}
			int commonDelta = 0;
			if (deltaFrequencyMap.Count > 0)
			{
				// commonDelta is the highest count of any delta, not a delta itself; when at least
				// 7 of the 9 deltas are equal, that delta becomes the offset. In the example above
				// the count is 9 and the offset is 1.
				commonDelta = deltaFrequencyMap.Values.Max();
			}
			if (commonDelta >= 7)
			{
				Log("mappingType is NB_CONNECTION");
				_mappingType = STUNT_MAPPING_TYPE.NB_CONNECTION;
				_mappingOffset = deltaFrequencyMap.Where(x => x.Value == commonDelta).FirstOrDefault().Key;
				SetHasMappingInfo(true);
				return true;
			}
			
			Log("mappingType is NB_UNKNOWN");
			_mappingType = STUNT_MAPPING_TYPE.NB_UNKNOWN;
			// Up to three more full probe rounds run 500 ms apart; after that NB_CONNECTION with
			// offset 1 is assumed, so every path returns true.
			if (attempts < 3)
			{
				System.Threading.Thread.Sleep(500);
				return GetNATMapping(attempts = attempts + 1);
			}
			Log("Max attempts to get NATMapping info reached!");
			Log("mappingType is NB_CONNECTION");
			_mappingType = STUNT_MAPPING_TYPE.NB_CONNECTION;
			_mappingOffset = 1;
			SetHasMappingInfo(true);
			return true;
		}

		/// <summary>
		/// Connects to a STUNT server, logs in and parses the reply bytes as a decimal number; a
		/// failed connect or any exception during the exchange yields 0, and if the server closes
		/// early the first byte is zeroed before parsing.
		/// </summary>
		public int TestConnection(string address, string port)
		{
			int result = 0;
			var socket = new SocketWrapper();
			bool connected = false;
			connected = socket.ConnectBlocking(address, int.Parse(port));
			if (connected)
			{
				try
				{
					string login = "<STUNT_LOGIN UniqueId=\"" + _id + "\" " + (string.IsNullOrEmpty(_key) ? string.Empty : ("Key=\"" + _key + "\" ")) + "/>";
					socket.Write(login);
					var buf = new byte[7];
					var string_response = new byte[7];
					int len = 0;
					while (len < 5)
					{
						int segment = socket.Read(string_response, string_response.Length);
						System.Buffer.BlockCopy(string_response, 0, buf, len, segment);
						if (segment == 0)
						{
							buf[0] = 0;
							break;
						}
						len += segment;
					}
					// Byte 5 is cleared, so only the first five bytes can carry digits.
					buf[5] = 0;
					string test = System.Text.Encoding.UTF8.GetString(buf);
					result = int.Parse(test);
					socket.Close();
				}
				catch (System.Exception e)
				{
					Log("Exception caught in Test. Error: " + e.Message);
					result = 0;
				}
			}
			else
			{
				Log("Unable to make a connection to " + address + ":" + port);
			}
			return result;
		}

		public STUNT_MAPPING_TYPE MappingType
		{
			get { return _mappingType; }
		}

		public int MappingOffset
		{
			get { return _mappingOffset; }
		}

		/// <summary>
		/// The flag is locked because RequestConnection reads it on caller threads while the worker
		/// sets it.
		/// </summary>
		private void SetHasMappingInfo(bool flag)
		{
			lock (_mappingInfoLock)
			{
				_hasMappingInfo = flag;
			}
		}

		private bool HasMappingInfo()
		{
			lock (_mappingInfoLock)
			{
				return _hasMappingInfo;
			}
		}

		private bool IsListEmpty()
		{
			lock (_listLock)
			{
				return _connectionList.Count == 0;
			}
		}

		private int GetListSize()
		{
			lock (_listLock)
			{
				return _connectionList.Count;
			}
		}

		private void PushBackConnection(StuntConnection connection)
		{
			lock (_listLock)
			{
				_connectionList.AddLast(connection);
				_outgoingConnections.Add(connection.TargetId);
			}
		}

		private void PushFrontConnection(StuntConnection connection)
		{
			lock (_listLock)
			{
				_connectionList.AddFirst(connection);
				_outgoingConnections.Add(connection.TargetId);
			}
		}

		/// <summary>
		/// Callers check that the queue is non-empty first; on an empty list First is null and this
		/// throws.
		/// </summary>
		private StuntConnection PopFrontConnection()
		{
			lock (_listLock)
			{
				var result = _connectionList.First;
				_outgoingConnections.Remove(result.Value.TargetId);
				_connectionList.RemoveFirst();
				return result.Value;
			}
		}
	}
}
