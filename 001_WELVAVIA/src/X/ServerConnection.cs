/*
 * Keeps the client's session with a central server: it connects with retries and server rotation,
 * sends an encrypted XML logon, then reads a stream of XML messages and passes each child element
 * to the handlers registered for its name. ConnectToServer, ManualDisconnect and SendKeepAlive
 * forward themselves to the event manager's worker thread when needed, and then run their direct
 * logic there. OnFire is a small state machine: SEND_LOGON sends the request, and WAIT_FOR_DATA
 * buffers decrypted text, splits it into complete messages and processes them in one database
 * transaction. Commands, updates and the logon draw their ids from one counter, and RESPONSE
 * elements are routed back by that id. OnDisconnect fails pending requests and schedules a
 * randomized reconnect unless the disconnect was requested.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Threading;
using System.Xml;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace WELVAVIA.X
{
	public class ServerConnection : Connection
	{
		/// <summary>
		/// SEND_LOGON until the logon request has been sent, then WAIT_FOR_DATA; OnFire treats
		/// RECEIVE_LOGON_RESPONSE the same as WAIT_FOR_DATA.
		/// </summary>
		public enum eState
		{
			SEND_LOGON = 0,
			RECEIVE_LOGON_RESPONSE,
			WAIT_FOR_DATA
		};

		public enum SyncOperation
		{
			SYNC_CONNECT = 0,
			SYNC_DISCONNECT
		};

		public delegate void ObjectEventHandler(XmlElement element);

		private long							_bytesStoredOnServer = 0;

		public static IPEndPoint				ServerAddress;
		/// <summary>
		/// Pending commands keyed by the id sent with them; an entry is removed when its RESPONSE
		/// arrives, and the whole map is cleared on an unrequested disconnect.
		/// </summary>
		public Dictionary<ulong, ServerCommand>	ServerCommands;
		/// <summary>
		/// Values are cast to ServerUpdate when a response or disconnect arrives, so only
		/// ServerUpdate instances can be stored here.
		/// </summary>
		public Dictionary<ulong, Event>			ServerUpdates;
		/// <summary>
		/// Non-null only while a cross-thread ConnectToServer is waiting; it is set at end of
		/// batch, on logon failure or on disconnect to release that waiter.
		/// </summary>
		private ManualResetEvent				_syncEvent;
		/// <summary>
		/// Decrypted text that does not yet form a complete &lt;/XML&gt;-terminated message, kept
		/// between OnFire calls.
		/// </summary>
		private string							_data;
		/// <summary>
		/// Together with _endBatchFound, makes going online happen once per connection, after the
		/// server's first batch is complete.
		/// </summary>
		private bool							_scanRequired;
		private bool							_endBatchFound;
		private eState							_state;
		/// <summary>
		/// Set for a requested disconnect so OnDisconnect skips failing requests and scheduling a
		/// reconnect; OnDisconnect clears it again.
		/// </summary>
		private bool							_manualDisconnect;
		/// <summary>
		/// A single counter serves the logon, commands and updates, so their ids never collide; it
		/// is incremented before use, so the first id is 1 and 0 stays free for server-originated
		/// responses.
		/// </summary>
		private ulong							_serverCommandId;
		private ulong							_logonId;
		private Dictionary<string, List<ObjectEventHandler>> _objectHandlers;
		private Dictionary<ulong, ManualResetEvent> _teamMetaDataEvents;
		/// <summary>
		/// Sent with the logon; it becomes 1 after a server redirect has been followed and is not
		/// reset anywhere here.
		/// </summary>
		private int _doNotRedirect;

		private ulong							_serverID;
		/// <summary>
		/// Counts connect timeouts; once it reaches 3, the next connect attempt switches server and
		/// resets it to 0.
		/// </summary>
		private int _serverConnectionTries;

		public long BytesStoredOnServer
		{
			get
			{
				return _bytesStoredOnServer;
			}

			set
			{
				_bytesStoredOnServer = value;
			}
		}

		public ServerConnection(EventManager eventManager, BandwidthManager bandwidthManager) : base(eventManager, bandwidthManager)
		{
			_state = eState.SEND_LOGON;
			_manualDisconnect = false;
			_serverCommandId = 0;
			_logonId = 0;
			_syncEvent = null;
			_scanRequired = true;
			_endBatchFound = false;
			_serverID = 0;
			_doNotRedirect = 0;
			_serverConnectionTries = 0;
			_bytesStoredOnServer = 0;

			_objectHandlers = new Dictionary<string, List<ObjectEventHandler>>();
			ServerCommands = new Dictionary<ulong, ServerCommand>();
			ServerUpdates = new Dictionary<ulong, Event>();

			RegisterObjectHandler("TEAM_META_DATA_SENT", ProcessTeamMetaDataSent);
			RegisterObjectHandler("RESPONSE", ProcessServerUpdateResponse);
		}

		~ServerConnection()
		{
		}

		private bool ConnectToServerInternal()
		{
			// Resets the error first so GetLastError reflects only this attempt.
			_eventManager.SetLastError(P2PError.Success);

			if (GetConnectionState() == ConnectionState.Connected)
			{
				_eventManager.SetLastError(P2PError.ServerAlreadyConnected);
				return false;
			}

			if(_eventManager.IsSuspended)
			{
				Logger.DebugOutput("System is suspended. Don't try to connect to server.");
				return false;
			}

			_state = eState.SEND_LOGON;
			_manualDisconnect = false;

			// If the connect does not finish in time, OnConnectTimeout increments the try count
			// and calls ConnectToServer again.
			SetConnectTimeout(30000);

			Logger.DebugOutput("Connecting to Server...");

			Callback callback = new Callback();
			callback.OnConnectTimeout = OnConnectTimeout;
			SetCallback(callback);

			// Example: after three timeouts the count is 3, so this attempt resets it to 0 and
			// rotates to another server before building the address.
			if(_serverConnectionTries >= 3)
			{
				_serverConnectionTries = 0;
				_eventManager.ChangeToOtherServer();
			}

			if (_eventManager.CreateServerAddress())
			{
				// switch socks proxy on/off after each try, so if you have dual stack server and IPv6 or IPv4 fails, then next time try othe preference
				DoProxyConnect = !DoProxyConnect;

				return ServerConnect(callback);
			}
			return false;
		}

		public bool ConnectToServer()
		{
			// The packet carries this method and instance, so the worker thread runs
			// ConnectToServer again and takes the direct path at the bottom.
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				// Created before the hand-off so handlers on the worker thread can signal
				// completion of the asynchronous connect.
				_syncEvent = new ManualResetEvent(false);
				var completionPacket = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this);
				var status = (bool)_eventManager.CallInThread(completionPacket);
				if (status == false)
				{
					// cross thread call failed
					return false;
				}

				// Wait for async connect to complete
				if (!Utilities.LormevioWait(_syncEvent, 30 * GetSettings().MaxMethodWait, _eventManager.GuiWorkerComm.ProcessWindowsMessagesDuringSyncOperation))
				{
					// Reached when the wait of up to 30 times MaxMethodWait ends without the sync
					// event being set.
					_eventManager.SetLastError(P2PError.ServerTimeout);
				}
				if (_syncEvent != null)
				{
					_syncEvent.Dispose();
					_syncEvent = null;
				}

				// Handlers such as the logon-failure branches set the last error, so success means
				// no one reported a problem during the wait.
				return _eventManager.GetLastError() == P2PError.Success;
			}
			return ConnectToServerInternal();
		}

		public bool ManualDisconnect()
		{
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				var completionPacket = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, new object[] {} );
				bool timedOut;
				// Waits at most MaxMethodWait; on a timeout the method reports ServerTimeout and
				// returns false.
				var status = _eventManager.CallInThread(completionPacket, GetSettings().MaxMethodWait, out timedOut);

				if (timedOut)
				{
					_eventManager.SetLastError(P2PError.ServerTimeout);
					return false;
				}

				if (_syncEvent != null)
				{
					_syncEvent.Dispose();
					_syncEvent = null;
				}

				return _eventManager.GetLastError() == P2PError.Success;
			}
			_eventManager.SetLastError(P2PError.Success);

			// A connection that is still being set up is shut down without asking the connection
			// manager to drop server connections.
			if (GetConnectionState() == ConnectionState.Connecting)
			{
				Logger.DebugOutput("Server connection state is " + StateAsString());
				Logger.DebugOutput("Force disconnect");
				_manualDisconnect = true;
				Disconnect(SocketShutdown.Send);
				return true;
			}

			if (GetConnectionState() != ConnectionState.Connected)
			{
				Logger.DebugOutput("Server connection state is " + StateAsString());

				_eventManager.SetLastError(P2PError.ServerAlreadyDisconnected);
				return false;
			}

			_manualDisconnect = true;

			// Asks the connection manager to drop its server connections before this socket's send
			// side is shut down.
			ConnectionManager.Instance.DisconnectServerConnections();

			Disconnect(SocketShutdown.Send);
			return true;
		}

		public override bool OnFire()
		{
			// Re-registers the keep-alive callback with the current token on every firing.
			SetKeepAliveTimer();

			if(_eventManager.IsSuspended)
			{
				Logger.DebugOutput("Device is suspended. Disconnect from server.");
				ManualDisconnect();
				return false;
			}

			switch (_state)
			{
			case eState.SEND_LOGON:
			{
				Logger.DebugOutput("Logging in...");

				XmlDocument doc = new XmlDocument();

				XmlElement element = doc.CreateElement("REQUEST");
				doc.AppendChild(element);

				_serverCommandId++;
				// The logon id is remembered so the RESPONSE that carries it, or id 0, is treated
				// as the logon result.
				_logonId = _serverCommandId;
				element.SetAttribute("RequestId", _logonId.ToString());

				element.SetAttribute("Command", "Logon");
				element.SetAttribute("UserUniqueId", GetSettings().UserUniqueId.ToString());
				element.SetAttribute("Version", Utilities.GetSyncP2PVersion());
				element.SetAttribute("ClientVersion", Utilities.GetSyncVersion());
				element.SetAttribute("SFEnabled", GetSettings().GetOptionInt("EnableStoreAndForward").ToString());
				element.SetAttribute("Port", GetSettings().GetOptionInt("PeerListeningPort").ToString());

				element.SetAttribute("Lang", Utilities.GetGuiLanguage());
				element.SetAttribute("Computer", Utilities.GetDeviceName());
				element.SetAttribute("LastMessageId", GetSettings().GetOptionUInt64("LastMessageId").ToString());

				// get our local IP address for internal LAN connections
				string ipv4s = GetLocalIPAddress(IPVersion.IPv4);
				// The IPv4 address is also stored in settings, in addition to being sent as IP2.
				GetSettings().SetOption("IPAddress", ipv4s);
				element.SetAttribute("IP2", ipv4s);
				element.SetAttribute("IP3", GetLocalIPAddress(IPVersion.IPv6));

				element.SetAttribute("DoNotRedirect", _doNotRedirect.ToString());

				// use a root element so server doesn't reject, only load first node
				var xmlString = "<XML>" + doc.InnerXml + "</XML>";

				var data = Encoding.UTF8.GetBytes(xmlString);

				// Encrypted with the server's public key; on failure the state stays SEND_LOGON,
				// so the next firing retries the logon.
				if(!Send(data, GetSettings().ServerPublicKey, true, true))
				{
					// if we can't send, then move back to start of logon process
					Logger.DebugOutput("ServerConnection: Failed sending data to server.");
					_state = eState.SEND_LOGON;
					break;
				}

				Logger.DebugOutput("Sent login info to server.");

				// Clears leftovers from an earlier connection so old partial text cannot join the
				// new stream.
				_data = "";
				_state = eState.WAIT_FOR_DATA;
				break;
			}
			case eState.RECEIVE_LOGON_RESPONSE:
			case eState.WAIT_FOR_DATA:
			{
				// Buffered data is consumed only after the decryptor reports that authentication
				// passed.
				if (_decrypt.Authentication() ==  Decrypt.Auth.PASSED)
				{
					var newData = _decrypt.GetAllDataAsString();
					_data += newData;

					int offset = -1;
					int lastOffset = 0;
					_eventManager.IsConnected();
					bool newTrans = false;

					// lock database
					try
					{
						// One transaction covers every complete message in this chunk. A message
						// whose processing throws is logged and skipped, and the rest are
						// committed. Only if the transaction itself fails is the chunk rolled back.
						if (!Database.Connection.IsInTransaction)
						{
							// Only the caller that opened the transaction commits or rolls it
							// back; if one is already open, this chunk joins it.
							Database.Connection.BeginTransaction();
							newTrans = true;
						}

						// Example: with _data "<XML>a</XML><XML>b", the end tag is found at 6,
						// offset becomes 12, "<XML>a</XML>" is processed, and "<XML>b" is kept for
						// the next chunk.
						while ((offset = _data.IndexOf("</XML>", lastOffset)) != -1)
						{
							offset += "</XML>".Length;
							var str = _data.Substring(lastOffset, offset - lastOffset);
							lastOffset = offset;
							try
							{
								ProcessData(str);
							}
							catch (Exception pe)
							{
								Logger.Add("Unable to process message from server: " + str + " ERROR: " + pe.Message, true);
							}
						}

						if (newTrans) Database.Connection.Commit();
					}
					catch (Exception e)
					{
						Logger.Add("Error processing data from server: " + e.Message, true);
						if (newTrans) Database.Connection.Rollback();
					}

					// A blank line (CRLF CRLF) in the newly received text marks the end of the
					// server's post-logon batch.
					if (newData.IndexOf("\r\n\r\n") != -1)
						_endBatchFound = true;

					_data = _data.Substring(lastOffset);

					// Runs once per connection, because _scanRequired is cleared here and set
					// again only by OnDisconnect.
					if (_endBatchFound && _scanRequired)
					{
						_scanRequired = false;
						_eventManager.WorkspaceManager.OnOnline();
						Logger.DebugOutput("Received all events from server after login - now fully online.");
						if (_syncEvent != null)
							_syncEvent.Set();
					}
				}
				break;
			}
			default:
				break;
			}

			return true;
		}

		public override void OnDisconnect()
		{
			Logger.DebugOutput("Lost connection to server.");

			if (!_manualDisconnect)
			{
				// tell everything that was processing server requests that the server is no longer available.
				foreach (var kvp in ServerCommands)
				{
					// Each pending request is told the server is gone, then the maps are emptied
					// so late responses find no entry.
					kvp.Value.OnServerDisconnect();
				}
				ServerCommands.Clear();

				foreach (var kvp in ServerUpdates)
				{
					((ServerUpdate)kvp.Value).OnServerDisconnect();
				}
				ServerUpdates.Clear();


				// wait some short interval to tryreopening the connection
				var random = new Random();
				// Random.Next(60) gives 0 to 59, so the retry timeout is between 0 and 59000,
				// varying from one disconnect to the next.
				SetConnectTimeout(1000 * random.Next(60));
			}

			_eventManager.TimerCallback.CancelCallback(ref _keepAliveTimeoutToken);
			_manualDisconnect = false;
			// Resets the state so the next connection again waits for its end-of-batch marker
			// before going online.
			_scanRequired = true;
			_endBatchFound = false;

			// No real commands can get processed anymore
			_eventManager.SetShellConnected(false);

			_eventManager.WorkspaceManager.OnOffline();

			_eventManager.Remove(this);
			if (_syncEvent != null)
				_syncEvent.Set();

			_eventManager.RefreshGui(0);
		}

		public void OnConnectTimeout(Connection conn)
		{
			if(!_eventManager.IsConnected())
			{
				// Each timeout that happens while still disconnected counts toward the
				// server-switch threshold checked in ConnectToServerInternal.
				_serverConnectionTries++;

				ConnectToServer();
			}
		}

		public override string ClassName()
		{
			return "ServerConnection";
		}

		public ulong RegisterServerCommand(ServerCommand command)
		{
			// The returned id must come back as ResponseId for ProcessServerUpdateResponse to
			// route the reply to this command.
			_serverCommandId++;
			ServerCommands[_serverCommandId] = command;
			return _serverCommandId;
		}

		public ulong RegisterServerUpdate(Event update)
		{
			_serverCommandId++;
			ServerUpdates[_serverCommandId] = update;
			return _serverCommandId;
		}

		public byte[] SymmetricKey()
		{
			return _decrypt.SymmetricKey();
		}

		public bool EndBatchFound()
		{
			return _endBatchFound;
		}

		public void RegisterObjectHandler(string objectName, ObjectEventHandler handler)
		{
			// Several handlers can share one element name; ProcessData calls them in the order
			// they were registered.
			if (!_objectHandlers.ContainsKey(objectName))
				_objectHandlers.Add(objectName, new List<ObjectEventHandler>());

			_objectHandlers[objectName].Add(handler);
		}

		public void AddTeamMetaDataEventHandle(ulong teamUniqueId, ManualResetEvent evnt)
		{
			if (_teamMetaDataEvents == null)
				_teamMetaDataEvents = new Dictionary<ulong, ManualResetEvent>();
			// Keeps one event per team; registering the same team again replaces the earlier
			// event.
			_teamMetaDataEvents[teamUniqueId] = evnt;
		}

		public void SendKeepAlive()
		{
			// if we are in worker thread, and we want to send a keepalive we must do it in the correct thread
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				// The hand-off is asynchronous so the caller does not wait; the worker thread runs
				// this method again and sends the ping there.
				var completionPacket = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, new object[] {} );
				_eventManager.AsyncCallInThread(completionPacket);
				return;
			}

			var data = Encoding.UTF8.GetBytes("KPALV");
			if (!Send(data, GetSettings().ServerPublicKey, true, true))
			{
				Logger.DebugOutput("ServerConnection: Couldn't send ping to server.");
			}

			// Schedules the next ping whether or not this send succeeded.
			SetKeepAliveTimer();
		}

		public void SetKeepAliveTimer()
		{
			_keepAliveTimeoutToken = _eventManager.TimerCallback.AddCallback(_eventManager.Settings.KeepAliveTimer, SendKeepAlive, _keepAliveTimeoutToken);
		}

		public ulong GetActiveServer()
		{
			return _serverID;
		}

		public void SetActiveServer(ulong serverID)
		{
			_serverID = serverID;
		}

		private void ProcessData(string data)
		{
			var doc = new XmlDocument();
			doc.LoadXml(data);

			// The outer element may carry Compressed="1"; the actual messages are its children, or
			// the content of its compressed payload.
			var element = (XmlElement)doc.FirstChild;

			if(element == null)
			{
				Logger.Add("Unable to parse xml message from server: " + data, true);
				return;
			}

			if(element.Name != "FILE")
			{
				 // file echo messages can really slow myself down with console io, so don't show them
				Logger.DebugOutput(data.Replace("\r\n\r\n", "\r\n"));
			}

			// load compressed blocks
			var childDoc = new XmlDocument();
			if (element.GetAttribute("Compressed") == "1")
			{
				if (element.FirstChild == null)
					return;
				if(string.IsNullOrEmpty(element.FirstChild.ToString()))
				{
					Logger.Add("Unable to parse compressed text xml message from server: " + data, true);
					return;
				}
				var xmlContents = Utilities.DecodeDecompress(element.FirstChild.Value);
				if (string.IsNullOrEmpty(xmlContents))
				{
					Logger.Add("Unable to parse compressed text xml message from server: " + data, true);
					return;
				}

				// use a root element so xml doesn't reject, please don't reference this element
				childDoc.LoadXml("<XML>" + xmlContents + "</XML>");
				var node = (XmlElement)childDoc.DocumentElement;

				element = (XmlElement)node.FirstChild;
				if (element.Name != "FILE" && element.Name != "PEER")
					Logger.DebugOutput("Decompressed: " + xmlContents);
			}
			else
			{
				element = (XmlElement)element.FirstChild;
			}

			// Each sibling is handled on its own: a failure is logged and the loop moves on,
			// except a CError with a Win32 code, which is rethrown and ends this message.
			while (element != null)
			{
				try
				{
					string type = element.Name;

					if(type == "FILE")
					{
						Logger.DebugOutput("FILE: " + element.GetAttribute("UniqueId") + ", " + element.GetAttribute("Filename") + ", Op: " + element.GetAttribute("Operation"));
					}
					if (type == "PEER")
					{
						Logger.DebugOutput("PEER: " + element.GetAttribute("UniqueId") + ", " + element.GetAttribute("Email") + ", " + element.GetAttribute("Device") + ", Online: " + element.GetAttribute("Online") + ", " + element.GetAttribute("Version"));
					}

					List<ObjectEventHandler> handlerList = null;
					// An element name with no registered handler is only logged.
					if (_objectHandlers.ContainsKey(type))
						handlerList = _objectHandlers[type];

					if (handlerList != null)
					{
						foreach (ObjectEventHandler handler in handlerList)
						{
							handler(element);
						}
					}
					else
					{
						Logger.DebugOutput("Unknown xml message type " + type);
					}

					// After the handlers run, a nonzero MessageId is stored as LastMessageId,
					// which the next logon sends to the server.
					string messageId = element.GetAttribute("MessageId");
					if (!string.IsNullOrEmpty(messageId))
					{
						ulong messageIdValue;
						messageIdValue = ulong.Parse(messageId);
						if (messageIdValue != 0)
						{
							UpdateLastMessageId(messageIdValue);
						}
					}
				}
				catch (CError e)
				{
					var errorMessage = "Error processing request: " + data;
					// The request text is added to the error's location before it is rethrown to
					// OnFire's per-message catch.
					if (e.GetWin32ExceptionCode() != 0)
					{
						e.AppendToWhere(errorMessage);
						throw;
					}

					Logger.Add(errorMessage, true);
					Logger.Add(e.GetMessage() + " " + e.GetWhere(), true);
				}
				catch(Exception e)
				{
					Logger.Add("Error processing request: " + data + " ERROR: " + e.Message, true);
				}

				element = (XmlElement) element.NextSibling;
			}
		}

		private void ScanForChangedFiles()
		{
			Dictionary<ulong, Team> teamMap;

			_eventManager.WorkspaceManager.GetCopyOfAllTeams(out teamMap);

			foreach (var kvp in teamMap)
			{
				// Only teams with WatchFolder set are rescanned.
				if (kvp.Value.WatchFolder)
				{
					kvp.Value.Rescan();
				}
			}
		}

		private void UpdateLastMessageId(ulong messageId)
		{
			GetSettings().SetOption("LastMessageId", messageId);
		}

		private void ProcessServerUpdateResponse(XmlElement element)
		{
			var id = Utilities.GetXmlAttributeULong(element, "ResponseId");
			int status = Utilities.GetXmlAttributeInt(element, "Status");

			// Routing order is a pending command, then a pending update, then the logon id or 0; a
			// response that matches none of these is dropped without logging.
			if (ServerCommands.ContainsKey(id))
			{
				ServerCommands[id].ProcessResponse(element);
				ServerCommands.Remove(id);
			}
			else if (ServerUpdates.ContainsKey(id))
			{
				((ServerUpdate)ServerUpdates[id]).ProcessResponse(element);
				ServerUpdates.Remove(id);
			}
			else if(_logonId == id || id == 0) // if id is 0 is could be a command from the server
			{
				// it's a logon result
				switch(status)
				{
				// Statuses -2, -1 and 0 all disconnect by request, so no automatic reconnect is
				// scheduled; each releases a waiting ConnectToServer.
				case -2:
					_eventManager.SetShellConnected(true);
					ManualDisconnect();
					if (_syncEvent != null)
						_syncEvent.Set();
					break;
				case -1:
					// protocol error
					_eventManager.SetShellConnected(true);
					ManualDisconnect();
					if (_syncEvent != null)
						_syncEvent.Set();
					break;
				case 0:
					_eventManager.SetShellConnected(true);
					ManualDisconnect();
					Logger.Add(element.GetAttribute("Message"), true);
					// For UnknownUser the error is recorded and a LocalPeerDeleted event is queued
					// for the GUI; other error codes are only logged.
					var err = (P2PError)int.Parse(element.GetAttribute("Error"));
					if (err == P2PError.UnknownUser) // if user got deleted locally, tell the GUI we need to logout
					{
						_eventManager.SetLastError(err);
						var localPeerDeletedEvent = new LocalPeerDeletedEvent();
						localPeerDeletedEvent.Event = EventType.LocalPeerDeleted;
						_eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(localPeerDeletedEvent);
						_eventManager.GuiWorkerComm.NotifySubscriber();
					}
					if (_syncEvent != null)
						_syncEvent.Set();
					break;
				case 1:
					{
						Logger.DebugOutput("Logon successful");
						_bytesStoredOnServer = long.Parse(element.GetAttribute("SafBytes"));
						var externalIp = element.GetAttribute("ExternalIp");
						if(!string.IsNullOrEmpty(externalIp))
						{
							_eventManager.PublicIp = externalIp;
						}

						// first update our server list
						ProcessServerList(element);

						// change server if it is requested
						var reconnectToServer = element.GetAttribute("ReconnectToOtherServer");
						if(!string.IsNullOrEmpty(reconnectToServer))
						{
							Logger.DebugOutput("Logon reconnected to Server " + reconnectToServer);
							ulong serverIDToSwitchTo = ulong.Parse(reconnectToServer);
							// On a successful switch, _doNotRedirect asks the next logon not to be
							// redirected, the connection is dropped and reopened, and the return
							// skips the status handling below.
							if (_eventManager.ChangeServerSettings(serverIDToSwitchTo))
							{
								SetActiveServer(serverIDToSwitchTo);
								_doNotRedirect = 1;

								// disconnect
								ManualDisconnect();
								// now reconnect
								ConnectToServer();
								return;
							}
							else
							{
								Logger.Add("Change to server with id " + serverIDToSwitchTo.ToString() + " failed!", true);
							}
						}
						else
						{
							// this is our new primary server, grab the stunt server and settings
							_eventManager.ChangeServerSettings(_serverID);
							// now update the current stunt server
							var stuntServer = element.GetAttribute("STUNTServer");
							var stuntServerPort = element.GetAttribute("STUNTPort");
							// STUNT settings change only when both the address and the port are
							// present.
							if (!string.IsNullOrEmpty(stuntServer) && !string.IsNullOrEmpty(stuntServerPort))
							{
								GetSettings().SetOption("StuntServerAddress", stuntServer);
								GetSettings().SetOption("StuntServerPort", stuntServerPort);
							}
						}

						// check if additional emails were added to invite this peer (offline pending invites)
						string additionalEmails = element.GetAttribute("AdditionalEmails");
						if(!string.IsNullOrEmpty(additionalEmails))
						{
							string emails = additionalEmails;
							// Strips only leading and trailing semicolons, so ";a;b;" becomes
							// "a;b".
							emails = emails.Trim(new char[] { ';' });
							_eventManager.SetOption("AdditionalEmails", emails);
						}

						break;
					}
				case 2:
					// need to upgrade
					Logger.Add(element.GetAttribute("Message"), true);
					break;

				default:
					break;
				}

				// if login was successful, notify subscriber of change to status
				if (status > 0)
				{
					// Any positive status, including 2 (upgrade needed), counts as connected: the
					// connect timeout is cleared, the GUI is refreshed and keep-alive is enabled.
					SetConnectTimeout(0);
					_eventManager.SetShellConnected(true);

					// calling ScanForNewFiles prematurely before teams/peers are in place breaks everything!

					_eventManager.RefreshGui(1);
					SetKeepAlive();
				}
			}
		}

		private void ProcessTeamMetaDataSent(XmlElement element)
		{
			// Signals and removes the waiter for that team; a notification for a team with no
			// waiter is ignored.
			ulong teamUniqueId = ulong.Parse(element.GetAttribute("TeamUniqueId"));
			if (_teamMetaDataEvents != null)
			{
				if (_teamMetaDataEvents.ContainsKey(teamUniqueId))
				{
					_teamMetaDataEvents[teamUniqueId].Set();
					_teamMetaDataEvents.Remove(teamUniqueId);
				}
			}
		}

		private void ProcessServerList(XmlElement element)
		{
			// Each SERVER child updates the record with that Id, or creates one with it; entries
			// with Id 0 or a missing address or port are skipped.
			var serverNodeList = element.SelectNodes("SERVER");
			foreach (XmlElement serverNode in serverNodeList)
			{
				// id, primary, address, port
				var id = ulong.Parse(serverNode.GetAttribute("Id"));
				string address = serverNode.GetAttribute("Address");
				string port = serverNode.GetAttribute("Port");
				int primary = int.Parse(serverNode.GetAttribute("Primary"));
				
				if (id != 0 && !string.IsNullOrEmpty(address) && !string.IsNullOrEmpty(port))
				{
					var serverEntity = new ServerDataEntity();
					if(!serverEntity.Retrieve(id))
						serverEntity.UniqueId = id;

					serverEntity.Address = address;
					serverEntity.Port = port;
					serverEntity.Primary = primary;
					serverEntity.Save();
					// A server marked primary becomes the active server id; if several are marked,
					// the last one in the list wins.
					if (primary == 1)
						_serverID = id;
				}
			}
		}
	}
}
