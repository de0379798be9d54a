/*
 * Keeps the client's session with the sync server: connect, logon, receiving and dispatching
 * server messages, keep-alives and reconnection. When PerformIocpCrossThreadCall asks for it,
 * ConnectToServer, ManualDisconnect and SendKeepAlive wrap themselves in completion packets and
 * are rerun through the event manager. OnFire drives a small state machine: in SEND_LOGON it sends
 * an XML logon request, afterwards it buffers decrypted text, cuts it into <XML>…</XML> frames and
 * hands each child element to the handlers registered for its name. Logon, server commands and
 * server updates draw ids from one counter, and RESPONSE elements are routed back by that id.
 * OnDisconnect releases waiters, resets per-connection flags and, unless the disconnect was
 * requested, fails pending requests and sets a random reconnect delay.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Reflection;
using System.Xml;
using System.Threading;

namespace WELVAVIA.X
{
    public class ServerConnection : Connection
    {
        public enum SyncOperation
        {
            SYNC_CONNECT = 0,
            SYNC_DISCONNECT = 1
        };

        /// <summary>
        /// Holds the SafBytes attribute of the last successful logon response.
        /// </summary>
        private long _bytesStoredOnServer;

        public static IPEndPoint ServerAddress;

        /// <summary>
        /// Created only on the cross-thread path of ConnectToServer and null otherwise. It is set
        /// once all events after logon have arrived, when the connection drops, or when the logon
        /// reply reports IP change, cancellation or error, which releases the waiting caller.
        /// </summary>
        private ManualResetEvent _syncEvent; //To handle blocking calls

        /// <summary>
        /// Received text after the last complete &lt;/XML&gt; frame. It is kept across OnFire
        /// calls, so a frame split between two reads is joined before parsing.
        /// </summary>
        private string _data;

        /// <summary>
        /// Stays true until the server's end-of-batch marker is seen after a connect. Together with
        /// _endBatchFound it makes OnOnline run once per connection; OnDisconnect sets it back to
        /// true.
        /// </summary>
        private bool _scanRequired;
        
        private bool _endBatchFound;

        /// <summary>
        /// Pending commands keyed by the id from RegisterServerCommand. An entry is removed when
        /// its RESPONSE arrives, or after OnServerDisconnect when the connection drops without
        /// being requested.
        /// </summary>
        public Dictionary<ulong, ServerCommand> ServerCommands;
        /// <summary>
        /// Keyed like ServerCommands, but each value is cast to ServerUpdate when answered or on
        /// disconnect, so every entry must be a ServerUpdate.
        /// </summary>
        public Dictionary<ulong, Event> ServerUpdates;
        private eState _state;

        /// <summary>
        /// Set by ManualDisconnect before closing and cleared in OnDisconnect. While it is set,
        /// OnDisconnect keeps pending commands and skips the random reconnect delay.
        /// </summary>
        bool _manualDisconnect;

        /// <summary>
        /// One counter shared by logon, command and update ids. It is pre-incremented, so the first
        /// id is 1 and 0 never names a request, which lets a ResponseId of 0 be read as a logon
        /// reply.
        /// </summary>
        private ulong _serverCommandId;
        /// <summary>
        /// Id of the latest logon request, compared with each ResponseId that matches no pending
        /// command or update.
        /// </summary>
        private ulong _logonId;

        /// <summary>
        /// Maps an XML element name to its handlers. A name may have several, and ProcessData calls
        /// them in registration order.
        /// </summary>
        private Dictionary<string, List<ServerConnection.ObjectEventHandler>> _objectHandlers;
 
        /// <summary>
        /// Created on first use; each entry is signalled and removed when the matching
        /// TEAM_META_DATA_SENT arrives.
        /// </summary>
        private Dictionary<ulong, ManualResetEvent> _teamMetaDataEvents;

        public delegate void ObjectEventHandler(XmlElement element);

        /// <summary>
        /// Sent as DoNotRedirect in every logon request. It is set to 1 after following a
        /// ReconnectToOtherServer redirect, so the logon that follows carries 1.
        /// </summary>
        private int _doNotRedirect;
        
        /// <summary>
        /// Id of the active server, set from the server list's primary entry or from a redirect
        /// target.
        /// </summary>
        ulong _serverID;

        /// <summary>
        /// Counts connect timeouts while offline. At 3, the next connect attempt resets it to 0 and
        /// switches server first.
        /// </summary>
        private int _serverConnectionTries;

        /// <summary>
        /// Registers handlers for the two messages handled here, TEAM_META_DATA_SENT and RESPONSE;
        /// further names can be added through RegisterObjectHandler.
        /// </summary>
        public ServerConnection(EventManager eventManager, BandwidthManager bandwidthManager) : 
            base(eventManager, bandwidthManager)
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

            _objectHandlers = new Dictionary<string, List<ServerConnection.ObjectEventHandler>>();
            ServerCommands = new Dictionary<ulong, ServerCommand>();
            ServerUpdates = new Dictionary<ulong, Event>();

            RegisterObjectHandler("TEAM_META_DATA_SENT", new ObjectEventHandler(ProcessTeamMetaDataSent));
            RegisterObjectHandler("RESPONSE", new ObjectEventHandler(ProcessServerUpdateResponse));
        }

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

        ~ServerConnection()
        {
        }

        /// <summary>
        /// Starts one connect attempt and returns ServerConnect's result. When already connected it
        /// sets ServerAlreadyConnected and fails; when suspended it fails with the last error left
        /// at Success. Each attempt resets the state to SEND_LOGON so the first OnFire sends a
        /// logon. It arms a 30000 connect timeout whose callback is OnConnectTimeout, and it flips
        /// DoProxyConnect, so consecutive attempts alternate its value.
        /// </summary>
        private bool ConnectToServerInternal()
        {
            _eventManager.SetLastError(P2PError.Success);

            if (GetConnectionState() == ConnectionState.Connected)
            {
                _eventManager.SetLastError(P2PError.ServerAlreadyConnected);
                return false;
            }

            if (_eventManager.IsSuspended)
            {
                Logger.DebugOutput("System is suspended. Don't try to connect to server.");
                return false;
            }

            _state = eState.SEND_LOGON;
            _manualDisconnect = false;
            SetConnectTimeout(30000);

            Logger.DebugOutput("Connecting to Server...");

            Callback cb = new Callback();
            cb.OnConnectTimeout = (ConnectionEventHandler)OnConnectTimeout;
            SetCallback(cb);

            // After timeouts 1, 2 and 3, the fourth attempt switches server and restarts the count
            // from 0.
            if (_serverConnectionTries >= 3)
            {
                _serverConnectionTries = 0;
                _eventManager.ChangeToOtherServer();
            }

            if (_eventManager.CreateServerAddress() == true)
            {
                DoProxyConnect = !DoProxyConnect;
                return ServerConnect(cb);
            }
            
            return false;
        }

        /// <summary>
        /// Only SEND_LOGON and WAIT_FOR_DATA are assigned in this class; OnFire handles
        /// RECEIVE_LOGON_RESPONSE exactly like WAIT_FOR_DATA.
        /// </summary>
        public enum eState { 
            SEND_LOGON = 0,
            RECEIVE_LOGON_RESPONSE = 1,
            WAIT_FOR_DATA = 2 
        };

        /// <summary>
        /// When a cross-thread call is required, the method reruns itself through CallInThread and
        /// then waits on _syncEvent for up to 30 × MaxMethodWait; with the default 360000 that is
        /// 10800000. The event is created before the call because the other thread may set it as
        /// soon as logon finishes. A timeout sets ServerTimeout, and the result is true only if the
        /// last error is still Success. Otherwise ConnectToServerInternal runs directly.
        /// </summary>
        public bool ConnectToServer()
        {
            if (_eventManager.PerformIocpCrossThreadCall()) 
            {
                _syncEvent = new ManualResetEvent(false);

                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall,
                                                MethodBase.GetCurrentMethod(), this, null);
                
                // A false result from the rerun call returns at once, without waiting on the
                // event.
                bool didCall = (bool)_eventManager.CallInThread(packet);
                if (!didCall) 
                {
                    return false;
                }

                if (!Utilities.LormevioWait(_syncEvent, 30 * GetSettings().MaxMethodWait, 
                                        _eventManager.GuiWorkerComm.ProcessWindowsMessagesDuringSyncOperation))
                {
                    _eventManager.SetLastError(P2PError.ServerTimeout);
                }
                if (_syncEvent != null) 
                {
                    _syncEvent.Dispose();
                    _syncEvent = null;
                }

                return _eventManager.GetLastError() == P2PError.Success;
            }

            return ConnectToServerInternal();
        }

        /// <summary>
        /// Closes the server connection on request. Off-thread callers rerun it through
        /// CallInThread with a MaxMethodWait timeout and get ServerTimeout when it expires. Run
        /// directly, it fails with ServerAlreadyDisconnected unless connected. Otherwise it marks
        /// the disconnect as requested before closing, disconnects the server connections through
        /// the connection manager and shuts down the send side of this socket.
        /// </summary>
        public bool ManualDisconnect()
        {
            
            if (_eventManager.PerformIocpCrossThreadCall()) 
            {
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall,
                                                MethodBase.GetCurrentMethod(), this);
                
                bool timedOut = false;
                _eventManager.CallInThread(packet, GetSettings().MaxMethodWait, out timedOut);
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

            if (GetConnectionState() != ConnectionState.Connected)
            {
                Logger.DebugOutput("Server connection state is " + StateAsString());
                _eventManager.SetLastError(P2PError.ServerAlreadyDisconnected);
                return false;
            }
            _manualDisconnect = true;
           
            //Important for reconnection to other servers, connectionmanager is a singleton
            ConnectionManager.Instance.DisconnectServerConnections();

            Disconnect(SocketShutdown.Send);

            return true;
        }


        /// <summary>
        /// Runs on each connection event and returns false only when the system is suspended, after
        /// disconnecting. The keep-alive timer is pushed back first, whatever the state.
        /// </summary>
        public override bool OnFire()
        {
            SetKeepAliveTimer(); //set it for all the states

            if (_eventManager.IsSuspended)
            {
                Logger.DebugOutput("Device is suspended. Disconnect from server.");
                ManualDisconnect();
                return false;
            }

            switch (_state)
            {
                case eState.SEND_LOGON:
                    Logger.DebugOutput("Logging in...");
                    XmlDocument doc = new XmlDocument();
                    XmlElement req = doc.CreateElement("REQUEST");
                    doc.AppendChild(req);

                    // The logon takes the next shared id and keeps it as _logonId, so
                    // ProcessServerUpdateResponse can tell the logon reply apart from command
                    // replies.
                    _serverCommandId++;
                    _logonId = _serverCommandId;
                    req.SetAttribute("RequestId", _logonId.ToString());
                    req.SetAttribute("Command", "Logon");
                    req.SetAttribute("UserUniqueId", GetSettings().UserUniqueId.ToString());
                    req.SetAttribute("Version", Utilities.GetSyncP2PVersion());
                    req.SetAttribute("ClientVersion", Utilities.GetSyncVersion());
                    req.SetAttribute("SFEnabled", GetSettings().GetOptionInt("EnableStoreAndForward").ToString());
                    req.SetAttribute("Port", GetSettings().GetOptionInt("PeerListeningPort").ToString());
                    req.SetAttribute("Lang", Utilities.GetGuiLanguage());
                    req.SetAttribute("Computer", Utilities.GetDeviceName());
                    req.SetAttribute("LastMessageId", GetSettings().GetOptionUInt64("LastMessageId").ToString());
                    
                    string ip = GetLocalIPAddress(1); //Use preferred IPv4 or IPv6 address
                    GetSettings().SetOption("IPAddress", ip);
                    req.SetAttribute("IP2", ip);
                    req.SetAttribute("IP3", GetLocalIPAddress(2)); //Secundairy address
                    req.SetAttribute("DoNotRedirect", _doNotRedirect.ToString());
                    
                    // Wrapped in <XML> like the frames the server sends, then UTF-8 encoded and
                    // sent encrypted with the server's public key.
                    string cmd = "<XML>" + doc.InnerXml + "</XML>";
                    byte[] data = Encoding.UTF8.GetBytes(cmd);

                    if (!Send(data, GetSettings().ServerPublicKey, true, true, null, false))
                    {
                        Logger.DebugOutput("ServerConnection: Failed sending data to server.");
                        // On failure the state stays SEND_LOGON, so the next OnFire sends the
                        // logon again.
                        _state = eState.SEND_LOGON;
                    }
                    else
                    {
                        Logger.DebugOutput("Sent login info to server.");
                        // Emptying the buffer keeps leftover text from an earlier connection out
                        // of the first frame.
                        _data = string.Empty;
                        _state = eState.WAIT_FOR_DATA;
                    }
                    break;
                case eState.RECEIVE_LOGON_RESPONSE:
                case eState.WAIT_FOR_DATA:
                    // Incoming data is read only once the decryptor reports PASSED; otherwise the
                    // call leaves the buffer untouched.
                    if (_decrypt.Authentication() == Decrypt.Auth.PASSED)
                    {
                        string s = _decrypt.GetAllDataAsString();
                        _data += s;

                        int nextPos = -1;
                        int startPos = 0;

                        bool isConnected = _eventManager.IsConnected();
                        // Cuts every complete frame off the buffer. Example: with _data =
                        // "<XML>a</XML><XML>b", IndexOf finds </XML> at 6 and nextPos becomes 12.
                        // The 12-character frame "<XML>a</XML>" is processed, the next search
                        // returns -1, and "<XML>b" stays in _data for the next call.
                        while( (nextPos = _data.IndexOf("</XML>", startPos)) != -1)
                        {
                            nextPos += "</XML>".Length;
                            string msg = _data.Substring( startPos, nextPos - startPos);
                            startPos = nextPos;
                            ProcessData(msg);
                        }

                        // Check for a end of all data flag from server
                        if (s.IndexOf("\r\n\r\n") != -1)
                        {
                            _endBatchFound = true;
                        }

                        _data = _data.Substring(startPos);

                        // OnOnline runs only for the first end-of-batch after a connect, because
                        // _scanRequired is cleared here and reset only by OnDisconnect. Setting
                        // _syncEvent then ends ConnectToServer's wait with the last error
                        // unchanged.
                        if(_endBatchFound && _scanRequired)
                        {
                            _scanRequired = false;
                            _eventManager.WorkspaceManager.OnOnline();
                            Logger.DebugOutput("Received all events from server after login - now fully online.");
                            if (_syncEvent != null) 
                            {
                                _syncEvent.Set();
                            }
                        }
                    }
                    break;
                default:
                    break;
            }            
            return true;
        }

        /// <summary>
        /// Only when ManualDisconnect did not request the disconnect are pending commands and
        /// updates told and cleared and a reconnect delay chosen. The rest always runs: the
        /// keep-alive is cancelled, flags are reset, the offline state is published, and _syncEvent
        /// is set so a waiting ConnectToServer returns.
        /// </summary>
        public override void OnDisconnect() 
        {
            Logger.DebugOutput("Lost connection to server.");

            if (!_manualDisconnect)
            {
                foreach (KeyValuePair<ulong, ServerCommand> item in ServerCommands)
                {
                    item.Value.OnServerDisconnect();
                }
                ServerCommands.Clear();

                foreach (KeyValuePair<ulong, Event> item in ServerUpdates)
                {
                    ServerUpdate unit = (ServerUpdate)item.Value;
                    unit.OnServerDisconnect();
                }
                ServerUpdates.Clear();


                Random rand = new Random();
                // Random.Next(60) yields 0 to 59, so the delay is whole seconds up to 59000; for
                // example, 17 gives 17000.
                SetConnectTimeout(1000 * rand.Next(60)); //Sleep for some time, random between 0 and 60 seconds
            }

            _eventManager.TimerCallback.CancelCallback(ref _keepAliveTimeoutToken);

            _manualDisconnect = false;

            // Need to re-scan for changed files
            _scanRequired = true;
            _endBatchFound = false;

            _eventManager.SetShellConnected(false);
            _eventManager.WorkspaceManager.OnOffline();
            if (_syncEvent != null) 
            {
                _syncEvent.Set();
            }

            _eventManager.RefreshGui(0);
        }

        /// <summary>
        /// Counts the failed attempt and tries again, but only while not connected;
        /// ConnectToServerInternal uses the count to switch server after three.
        /// </summary>
        public void OnConnectTimeout(Connection conn)
        {
            if (!_eventManager.IsConnected())
            {
                _serverConnectionTries++;
                ConnectToServer();
            }
        }

        public override string ClassName()
        {
            return "ServerConnection";
        }

        /// <summary>
        /// Ids come from the same counter as logon and updates, so they never collide; after logon
        /// id 1, for example, the next command gets 2. The RESPONSE carrying that ResponseId later
        /// runs ProcessResponse and removes the entry.
        /// </summary>
        public ulong RegisterServerCommand(ServerCommand command)
        {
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

        /// <summary>
        /// Appends without checking for duplicates, so a handler registered twice runs twice for
        /// each element.
        /// </summary>
        public void RegisterObjectHandler( string objectName
                                         , ObjectEventHandler handler)
        {
            if (!_objectHandlers.ContainsKey(objectName))
            {
                _objectHandlers.Add(objectName, new List<ObjectEventHandler>());
            }
            _objectHandlers[objectName].Add(handler);
        }
        
        /// <summary>
        /// A later call for the same team replaces the earlier event, so only the newest one is
        /// signalled.
        /// </summary>
        public void AddTeamMetaDataEventHandle(ulong teamUniqueId, ManualResetEvent evnt)
        {
            if (_teamMetaDataEvents == null)
            {
                _teamMetaDataEvents = new Dictionary<ulong, ManualResetEvent>();
            }

            _teamMetaDataEvents[teamUniqueId] = evnt;
        }
        
        /// <summary>
        /// Off-thread calls are queued asynchronously and return at once. Otherwise it sends the
        /// text KPALV encrypted with the server key and rearms the timer even if the send failed,
        /// so pings continue.
        /// </summary>
        public void SendKeepAlive()
        {
            if (_eventManager.PerformIocpCrossThreadCall()) 
            {
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall,
                                                MethodBase.GetCurrentMethod(), this);
                _eventManager.AsyncCallInThread(packet);
                return;
            }

            byte[] data = Encoding.UTF8.GetBytes("KPALV");
            if (!Send(data, GetSettings().ServerPublicKey, true, true, null, false))
            {
                Logger.DebugOutput("ServerConnection: Couldn't send ping to server.");
            }
            SetKeepAliveTimer();
        }

        /// <summary>
        /// Passes the current token back to AddCallback and keeps the one returned; OnDisconnect
        /// cancels this token. The interval is Settings.KeepAliveTimer, 300000 by default.
        /// </summary>
        public void SetKeepAliveTimer()
        {
            _keepAliveTimeoutToken = _eventManager.TimerCallback.AddCallback(_eventManager.Settings.KeepAliveTimer,
                                                              SendKeepAlive, _keepAliveTimeoutToken);
        }

        public ulong GetActiveServer()
        {
            return _serverID;
        }

        public void SetActiveServer(ulong serverID)
        {
            _serverID = serverID;
        }

        /// <summary>
        /// Parses one &lt;XML&gt;…&lt;/XML&gt; frame; a null XmlResolver stops the parser from
        /// fetching external resources. With Compressed="1", the wrapper's first child value is
        /// decoded and decompressed, then the walk starts at its first element; otherwise it starts
        /// at the wrapper's first child. Each sibling is passed to every handler registered for its
        /// name.
        /// </summary>
        private void ProcessData(string data)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(data);

            XmlElement root = (XmlElement)xmlDocument.FirstChild;
            if (root == null) 
            {
                Logger.Add("Unable to parse xml message from server: " + data, true);
                return;
            }

            if (root.Name != "FILE")
            {
                string debugStr = data.Replace("\r\n\r\n", "\r\n");
                Logger.DebugOutput(debugStr);
            }

            XmlDocument decompressed = new XmlDocument();
            decompressed.XmlResolver = null;
            if (root.GetAttribute("Compressed") == "1" )
            {
                if (root.FirstChild == null)
                {
                    return;
                }

                if (string.IsNullOrEmpty(root.FirstChild.ToString()))
                {
                    Logger.Add("Unable to parse compressed text xml message from server: " + data, true);
                    return;
                }

                string uncompressedValue = Utilities.DecodeDecompress(root.FirstChild.Value);
                if (string.IsNullOrEmpty(uncompressedValue)) 
                {
                    Logger.Add("Unable to parse compressed text xml message from server: " + data, true);
                    return;
                }

                // Decompressed text carries no wrapper, so one is added to give the parser a
                // single root element.
                decompressed.LoadXml("<XML>" + uncompressedValue + "</XML>");
                root = (XmlElement)decompressed.DocumentElement.FirstChild;

                if (root.Name != "FILE" && root.Name != "PEER")
                {
                    Logger.DebugOutput("Decompressed: " + uncompressedValue);
                }
            }
            else root = (XmlElement)root.FirstChild;

            while(root != null)
            {
                try
                {
                    string messageName = root.Name;

                    if(messageName == "FILE")
                    {
                        Logger.DebugOutput("FILE: " + root.GetAttribute("UniqueId") + ", " + root.GetAttribute("Filename") + 
                                            ", Op: " + root.GetAttribute("Operation"));
                    }
                    else if(messageName == "PEER")
                    {
                        Logger.DebugOutput("PEER: " + root.GetAttribute("UniqueId") + ", " + root.GetAttribute("Email") + 
                                            ", " + root.GetAttribute("Device") + ", Online: " + root.GetAttribute("Online") + 
                                            ", " + root.GetAttribute("Version"));
                    }
                    
                    List <ObjectEventHandler> handlers = null;
                    if (_objectHandlers.ContainsKey(messageName))
                    {
                        handlers = _objectHandlers[messageName];
                    }

                    //Let the handlers know
                    if (handlers != null)
                    {
                        foreach (ObjectEventHandler handler in handlers)
                        {
                            handler(root);
                        }
                    }
                    else
                    {
                        Logger.DebugOutput("Unknown xml message type " + messageName);
                    }

                    //Keep track of last message id
                    if (!String.IsNullOrEmpty(root.GetAttribute("MessageId")))
                    {
                        // A non-zero MessageId is stored as LastMessageId, which the next logon
                        // request sends. A MessageId of 0 is skipped, leaving the stored value as
                        // it was.
                        UInt64 messageId = UInt64.Parse(root.GetAttribute("MessageId"));
                        if(messageId != 0)
                            UpdateLastMessageId(messageId);
                    }
                }
                catch(CError e)
                {
                    // A CError carrying a Win32 code is rethrown with this frame added to its
                    // location, which ends the walk over the remaining elements. Other errors are
                    // logged and the walk moves on to the next sibling.
                    string str = "Error processing request: " + data;
                    if (e.GetWin32ExceptionCode() != 0)
                    {
                        e.AppendToWhere(str);
                        throw e;
                    }
                    else 
                    {
                        Logger.Add(str, true);
                        Logger.Add(e.GetMessage() + " " + e.GetWhere(), true);
                    }
                }
                catch(Exception e)
                {
                    string str = "Error processing request: " + data + " ERROR: " + e.Message;
                    Logger.Add(str, true);
                }

                //Process next
                root = (XmlElement)root.NextSibling;
            }
        }

        private void ScanForChangedFiles()
        {
            Dictionary<ulong, Team> teams;

            _eventManager.WorkspaceManager.GetCopyOfAllTeams(out teams);

            foreach (KeyValuePair<ulong, Team> item in teams)
            {
                if (item.Value.WatchFolder)
                {
                    item.Value.Rescan();
                }
            }
        }

        /// <summary>
        /// Goes through Settings into the Options table, so the value outlasts the connection and
        /// is sent in the next logon request.
        /// </summary>
        private void UpdateLastMessageId(ulong messageId)
        {
            GetSettings().SetOption<ulong>("LastMessageId", messageId);
        }

        // Process ServerUpdateResponse - server has finished processing our ServerUpdateRequest.
        // Remove the apporpriate ServerCommand and let it handle the response.
        private void ProcessServerUpdateResponse(XmlElement element)
        {
            // Lookup order is pending commands, then pending updates, then logon. A ResponseId
            // that matches none of these, and is neither 0 nor _logonId, is ignored.
            ulong responseId = Utilities.GetXmlAttributeULong(element, "ResponseId");
            int loginStatus = Utilities.GetXmlAttributeInt(element, "Status");
            
            // For logon - Unfortunate that we sort of need to duplicate this
            // app logic from ServerCommand subclasses -- especially if more
            // commands --> responses become necessary
            
            if (ServerCommands.ContainsKey(responseId))
            {
                ServerCommand command = ServerCommands[responseId];
                command.ProcessResponse(element);
                ServerCommands.Remove(responseId);
            }
            else if (ServerUpdates.ContainsKey(responseId))
            {
                ServerUpdate update = (ServerUpdate)ServerUpdates[responseId];
                update.ProcessResponse(element);
                ServerUpdates.Remove(responseId);
            }
            else if (_logonId == responseId || responseId == 0) 
            {
                switch (loginStatus)
                {
                    // For IP changes, there is no need to set the last error
                    // since the GUI does not display a message in this case
                    case (int)ServerCommand.Status.IP_CHANGE:
                    {
                        // IP_CHANGE, CANCELLED and ERROR all mark the shell connected, close the
                        // connection through ManualDisconnect and release a waiting
                        // ConnectToServer.
                        _eventManager.SetShellConnected(true);

                        ManualDisconnect(); //set state so we reconnect after getting IP address
                        if (_syncEvent != null) {
                            _syncEvent.Set();
                        }

                        break;
                    }

                    case (int)ServerCommand.Status.CANCELLED:
                    {
                        _eventManager.SetShellConnected(true);

                        ManualDisconnect();
                        if (_syncEvent != null) {
                            _syncEvent.Set();
                        }
                        break;
                    }

                    case (int)ServerCommand.Status.ERROR:
                    {
                        _eventManager.SetShellConnected(true);

                        ManualDisconnect();

                        //Display error message in alert popup
                        string message = element.GetAttribute("Message");
                        Logger.Add(message, true);
                        // Error holds a P2PError number. Only UnknownUser is stored as the last
                        // error, and it also queues a LocalPeerDeleted event for the GUI.
                        P2PError errorCode = (P2PError)int.Parse(element.GetAttribute("Error"));
                        if (errorCode == P2PError.UnknownUser)
                        {
                            _eventManager.SetLastError(errorCode);

                            LocalPeerDeletedEvent e = new LocalPeerDeletedEvent();
                            e.Event = EventType.LocalPeerDeleted;
                            _eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(e);
                            _eventManager.GuiWorkerComm.NotifySubscriber();
                        }

                        if (_syncEvent != null) {
                            _syncEvent.Set();
                        }
                        break;
                    }

                    case (int)ServerCommand.Status.SUCCESS:
                    {
                        Logger.DebugOutput("Logon successful");

                        _bytesStoredOnServer = long.Parse(element.GetAttribute("SafBytes"));

                        //Public IP according to server
                        string ip = element.GetAttribute("ExternalIp");
                        if (!String.IsNullOrEmpty(ip))
                            _eventManager.PublicIp = ip;

                        // The server list may change _serverID before the redirect check below
                        // runs.
                        ProcessServerList(element);

                        // A redirect is followed only if ChangeServerSettings accepts the id. The
                        // logon is then dropped and redone against the new server with
                        // DoNotRedirect set to 1, and the early return skips the common tail
                        // below.
                        string serverId = element.GetAttribute("ReconnectToOtherServer");
                        if (!String.IsNullOrEmpty(serverId)) 
                        {
                            Logger.DebugOutput("Logon reconnected to Server " + serverId);
                            ulong reconnectToId = ulong.Parse(serverId);
                            //Change server by setting serverID in settings
                            if (_eventManager.ChangeServerSettings(reconnectToId)) 
                            {
                                SetActiveServer(reconnectToId);
                                _doNotRedirect = 1;
                                ManualDisconnect();
                                ConnectToServer();
                                return; //Connecting to server, no need to send the last few stuff
                            }
                            else 
                            {
                                Logger.Add("Change to server with id " + reconnectToId + " failed!", true);
                            }
                        }
                        else 
                        {
                            //keep track of server switches
                            _eventManager.ChangeServerSettings(_serverID);

                            // The STUNT address and port are stored only when both attributes are
                            // present.
                            string ip1 = element.GetAttribute("STUNTServer");
                            string port1 = element.GetAttribute("STUNTPort");
                            if (!String.IsNullOrEmpty(ip1) && !String.IsNullOrEmpty(port1))
                            {
                                GetSettings().SetOption("StuntServerAddress", ip1);
                                GetSettings().SetOption("StuntServerPort", port1);
                            }
                        }

                        //Check if the server delivered more emails for our account
                        string additionalEmails = element.GetAttribute("AdditionalEmails");
                        if (!string.IsNullOrEmpty(additionalEmails))
                        {
                            string trimmedEmails = additionalEmails;
                            // Trim removes only leading and trailing semicolons, so ";one;two;"
                            // becomes "one;two".
                            trimmedEmails = trimmedEmails.Trim(new char[] { ';' });
                            _eventManager.SetOption("AdditionalEmails", trimmedEmails);
                        }
                        break;
                    }

                    case (int)ServerCommand.Status.NOT_ONLINE:
                    {
                        // NOT_ONLINE only logs the server's message.
                        string message = element.GetAttribute("Message");
                        Logger.Add(message, true);
                        break;
                    }
                }

                // if we get here assume a succesful logon
                if (loginStatus > 0)
                {
                    // Runs for any logon status above 0, whichever case matched, except a followed
                    // redirect, which has already returned. It turns off the connect timeout,
                    // marks the shell connected, refreshes the GUI and enables keep-alive.
                    SetConnectTimeout(0); //no timeout 
                    _eventManager.SetShellConnected(true);

                    _eventManager.RefreshGui(1);
                    SetKeepAlive();
                }
            }
        }

        // Process TeamMetaDataSent - server has finished sending team meta data. Set the
        // appropriate syn event object.
        private void ProcessTeamMetaDataSent(XmlElement element)
        {
            // An unregistered team id is ignored; a registered one is signalled once and removed,
            // so a second message for it does nothing.
            ulong teamUniqueId = ulong.Parse(element.GetAttribute("TeamUniqueId"));
            if (_teamMetaDataEvents != null && _teamMetaDataEvents.ContainsKey(teamUniqueId))
            {
                _teamMetaDataEvents[teamUniqueId].Set();
                _teamMetaDataEvents.Remove(teamUniqueId);
            }
        }

        /// <summary>
        /// Stores each SERVER child that has a non-zero Id, an Address and a Port. The saved row is
        /// updated when Retrieve finds one and created otherwise. Id and Primary are parsed before
        /// that check. A Primary of 1 makes that server active, and the last such entry wins.
        /// </summary>
        private void ProcessServerList(XmlElement element)
        {
            XmlNodeList serverList = element.SelectNodes("SERVER");
            foreach (Object obj in serverList)
            {
                XmlElement server = (XmlElement)obj;

                ulong id = ulong.Parse(server.GetAttribute("Id"));
                string address = server.GetAttribute("Address");
                string port = server.GetAttribute("Port");
                int primary = int.Parse(server.GetAttribute("Primary"));

                if (id != 0 && !String.IsNullOrEmpty(address) && !String.IsNullOrEmpty(port))
                {
                    ServerDataEntity serverEntity = new ServerDataEntity();
                    //Retrieve if it exists
                    if (!serverEntity.Retrieve(id))
                    {
                        serverEntity.UniqueId = id;
                    }

                    serverEntity.Address = address;
                    serverEntity.Port = port;
                    serverEntity.Primary = primary;
                    serverEntity.Save();

                    if (primary == 1)
                    {
                        _serverID = id;
                    }
                }
            }
        }
    }
}
