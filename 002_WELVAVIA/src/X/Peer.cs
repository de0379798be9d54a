/*
 * Keeps the local view of one peer: which teams it is on, how it can be reached and its stored
 * record, and forwards changes to the GUI queue and the workspace manager. Server XML arrives
 * through ProcessServerData, which either fills a new record through CreateNewPeer or merges only
 * the non-empty attributes into an existing one. It then saves the record, attaches the peer to
 * the team named in the element, and calls OnPeerChange when the online status changed or the peer
 * is reachable direct or by stunt. The _teams list mirrors the TeamPeer rows read by LoadTeams and
 * is kept in step by AddToTeam and RemoveFromTeam; a remote peer left with no teams is deleted.
 * GetBestConnectionType picks direct, stunt or proxy, and retries stunt after a back-off once it
 * has failed.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using Mono.Unix;

namespace WELVAVIA.X
{
    public class Peer : PeerEntity
    {
        /// <summary>
        /// The values of PeerEntity.Online.
        /// </summary>
        public enum PeerOnlineStatus
        {
            Offline = 0,
            Online = 1
        }

        /// <summary>
        /// DC_UNKNOWN is 0 and the rest follow in order. Values are cast to byte for
        /// PeerEvent.CanConnectTo and parsed from numbers in CreateNewPeer, so reordering changes
        /// what stored or received numbers mean.
        /// </summary>
        public enum PeerConnectionType
        {
            DC_UNKNOWN = 0,
            DC_IN_PROGRESS, 
            DC_CANT_CONNECT,
            DC_DIRECT_CONNECT,
            DC_STUNT_CONNECT
        }

        /// <summary>
        /// Team ids this peer belongs to. AddToTeam keeps them free of duplicates, and a remote
        /// peer is deleted when the list becomes empty.
        /// </summary>
        protected List<ulong> _teams;
        EventManager _eventManager;
        WorkspaceManager _workspaceManager;
        /// <summary>
        /// Together with _lastStuntTest, this flag gates stunt retries in GetBestConnectionType; it
        /// is only set through SetStuntTested.
        /// </summary>
        private bool _stuntTested;
        private DateTime _lastStuntTest;
        /// <summary>
        /// Compared against elapsed TotalSeconds in GetBestConnectionType.
        /// </summary>
        private int _timeTryStuntAgain = 1200; // 20 minutes
        public int NumStuntAttempts;
        /// <summary>
        /// Starts true, and ProcessServerData sets it again when the private addresses or port
        /// change or the peer comes back online.
        /// </summary>
        public bool NeedsDiscovering;

        public Peer(EventManager eventManager, WorkspaceManager workspaceManager)
            : base()
        {
            _eventManager = eventManager;
            _workspaceManager = workspaceManager;
            _teams = new List<ulong>();
            NeedsDiscovering = true;
            NumStuntAttempts = 0;
            _stuntTested = false;
            // MinValue makes the elapsed time enormous, so the back-off cannot block a retry until
            // SetStuntTested(true) records a real time.
            _lastStuntTest = DateTime.MinValue;
        }

        public List<ulong> Teams
        {
            get { return _teams; }
        }

        /// <summary>
        /// The id joins _teams before the base call, so local membership is recorded even if the
        /// base call returns false. Only a true result raises PeerAdded and, for remote peers,
        /// informs the workspace manager.
        /// </summary>
        public override bool AddToTeam(ulong teamUniqueId, string teamPeerCustomData = "")
        {
            if (!_teams.Contains(teamUniqueId))
                _teams.Add(teamUniqueId);

            // if this peer is added to a team, we must let the team know
            if (base.AddToTeam(teamUniqueId, teamPeerCustomData))
            {
                // tell gui
                UpdateGUI(EventType.PeerAdded, teamUniqueId);
                if (!IsLocalPeer())
                {
                    Team team = _eventManager.WorkspaceManager.GetTeam(teamUniqueId);
                    _eventManager.WorkspaceManager.OnPeerAddedToTeam(this, team);
                }
                
                return true;
            }

            return false;
        }

        public override bool RemoveFromTeam(ulong teamUniqueId)
        {
            // Team id 0 means no team, and a team missing from _teams is rejected before the
            // stored record is touched.
            if (teamUniqueId == 0 || !IsOnTeam(teamUniqueId))
                return false;

            // The id leaves _teams before the base removal, so it stays out even when the base
            // call fails.
            _teams.Remove(teamUniqueId);
            if (base.RemoveFromTeam(teamUniqueId))
            {
                Team team = _workspaceManager.GetTeam(teamUniqueId);
                if (team == null)
                {
                    Logger.Add("Peer.RemoveFromTeam - no team " + teamUniqueId);
                    return false;
                }

                _workspaceManager.OnPeerRemovedFromTeam(this, team);
                    // must keep this record still since we are sending it in UpdateGUI
                PeerEntity peerCopy = new PeerEntity();
                // The copy is taken after OnPeerRemovedFromTeam and before any Delete below, so
                // the GUI event carries the peer's state from just before it was deleted.
                peerCopy.Copy(this);
                UpdateGUI(EventType.PeerDeleted, teamUniqueId, peerCopy);

                // When the local peer is removed, this installation has left the team, so the
                // folder watch is dropped and the team is deleted locally. A remote peer is
                // deleted only once it belongs to no team.
                if (IsLocalPeer())
                {
                    Logger.DebugOutput("Removing self from team " + teamUniqueId);
                    _eventManager.RemoveFolderChange(teamUniqueId);

                    // no longer on this team, so remove team
                    Team deleteTeam = _workspaceManager.GetTeam(teamUniqueId);
                    if (deleteTeam != null)
                    {
                        Logger.DebugOutput("Deleting team " + deleteTeam.Name);
                        deleteTeam.Delete();
                    }
                    else
                        Logger.Add("Unable to retrieve team " + teamUniqueId + " to delete it.");
                }
                else
                {
                    Logger.DebugOutput("Removed remote peer " + UniqueId + " from team " + teamUniqueId);

                    // delete the given remote peer if this removal has left it orphaned
                    if (_teams.Count == 0)
                    {
                        Logger.DebugOutput("Deleting remote peer " + UniqueId);
                        Delete();
                    }
                }

                return true;
            }

            return false;
        }

        /// <SUMMARY>
        /// Saves the peer and optionally updates the gui.
        /// </SUMMARY>
        public void Save(bool updateGui = true)
        {
            // DiscoverPeer.StartAll runs after every save, whether or not updateGui asked for a
            // GUI event.
            base.Save();

            if (updateGui)
            {
                // let the gui know about this peer change.
                UpdateGUI();
            }

            DiscoverPeer.StartAll();
        }

        public void UpdateGUI(EventType eventType = EventType.PeerChanged, ulong teamUniqueId = 0, PeerEntity peerCopy = null)
        {
            // The event is queued before the subscriber is notified, so it is already there when
            // the GUI side wakes.
            AddToGuiCommands(eventType, teamUniqueId, peerCopy);

            // workers talk to command thread using worker comms
            _eventManager.GuiWorkerComm.NotifySubscriber();
        }

        public void AddToGuiCommands(EventType eventType = EventType.PeerChanged, ulong teamUniqueId = 0, PeerEntity peerCopy = null)
        {
            // Events are tied to a team. With a team id, or for the local peer, one event is built
            // directly; otherwise one event is queued for each team the TeamPeer table lists for
            // this peer, by recursing with each id.
            if (teamUniqueId != 0 || UniqueId == _workspaceManager.LocalPeerUniqueId())
            {
                PeerEvent e = new PeerEvent();
                e.Event = eventType;
                e.PeerUniqueId = UniqueId;
                e.CanConnectTo = (byte)CanConnectTo;
                sbyte tmpStatus = (sbyte)Online;
                // Online 1 becomes status 2 and other Online values pass through unchanged; a
                // PeerDeleted event then overrides the status with -2.
                if (tmpStatus == 1)
                    tmpStatus = 2; // OK
                e.Status = tmpStatus;
                if (eventType == EventType.PeerDeleted)
                {
                    e.Status = -2;
                }
                // The user's own peer is shown online whenever the event manager is connected,
                // even if its stored Online is 0.
                if (Online == 1 || (_eventManager.IsConnected() && _eventManager.Settings.UserUniqueId == e.PeerUniqueId))
                    e.Online = 1;
                else
                    e.Online = 0;
                e.PublicIp = IPAddress;
                e.PrivateIp1 = IPAddress1;
                e.PrivateIp2 = IPAddress2;
                e.PrivateIp3 = IPAddress3;
                e.Email = Email;
                e.Name = Username;
                e.Device = Device;
                e.TeamUniqueId = teamUniqueId;
                e.TeamEntity = new TeamEntity();
                // The team record is loaded from storage for this id so that it travels with the
                // event.
                e.TeamEntity.Retrieve(teamUniqueId);                
                if (null == peerCopy)
                {
                    // Without a supplied copy, the event refers to this live Peer, so later
                    // changes to the peer are visible through it.
                    e.PeerEntity = new PeerEntity();
                    e.PeerEntity = this;
                }
                else
                    e.PeerEntity = peerCopy;

                e.PeerUniqueId = UniqueId;
                _eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(e);
            }
            else
            {
                Query query = new Query(null);
                IEnumerable<ItemID> teamIds = query.GetListID("Select TeamUniqueId as Value From TeamPeer Where PeerUniqueId = " + UniqueId);
                if (query.GetErrno() != SQLite.SQLite3.Result.OK)
                {
                    Logger.Add("Peer.UpdateGUI - " + query.GetError());
                    // On a query error the failure is logged and no event is queued for any team.
                    return;
                }
                foreach (ItemID inc in teamIds)
                {
                    // Rows with team id 0 are skipped, which also keeps the recursion from
                    // re-entering this branch for a remote peer.
                    if (inc.Value != 0)
                        AddToGuiCommands(eventType, (ulong)inc.Value);
                }
            }
        }

        /// <summary>
        /// Unlike GetBestConnectionType, DC_UNKNOWN and DC_IN_PROGRESS fall through to proxy here,
        /// and no stunt retry is considered.
        /// </summary>
        public ConnectionType GetConnectionType()
        {
            switch (CanConnectTo)
            {
                case PeerConnectionType.DC_DIRECT_CONNECT:
                    return ConnectionType.DirectConnection;
                case PeerConnectionType.DC_STUNT_CONNECT:
                    return ConnectionType.StuntRequestConnection;
                case PeerConnectionType.DC_CANT_CONNECT:
                    return ConnectionType.ProxyRequestConnection;
            }
            return ConnectionType.ProxyRequestConnection;
        }

        /// <SUMMARY>
        /// Depending on the type of connection you need to make, you should change behavior.
        /// Peers used to be more or less a shared object, but that really doesn't work anymore 
        /// since there's no syncing data in the Peer record, AND different "connections" need
        /// different data out of the peer.
        /// </SUMMARY>
        public ConnectionType GetBestConnectionType()
        {
            switch (CanConnectTo)
            {
                case PeerConnectionType.DC_DIRECT_CONNECT:
                    return ConnectionType.DirectConnection;
                case PeerConnectionType.DC_UNKNOWN:
                case PeerConnectionType.DC_STUNT_CONNECT:
                    return ConnectionType.StuntRequestConnection;
                case PeerConnectionType.DC_CANT_CONNECT:
                    // A peer that cannot connect but has no recorded stunt test still gets a stunt
                    // attempt first.
                    if (!_stuntTested)
                        return ConnectionType.StuntRequestConnection;

                    // if we couldn't stunt, we need to try now and again because maybe our environment changed (stunt on vpn, etc.)
                    // but we have to give a bit of a back-off because we don't want to spam connections
                    DateTime newTime = DateTime.Now;
                    // Example: with the 1200-second back-off, a stunt test stamped 1300 seconds
                    // ago passes and stunt is tried again, while one stamped 600 seconds ago
                    // breaks out to proxy. DC_IN_PROGRESS also reaches proxy.
                    if ((newTime - _lastStuntTest).TotalSeconds > _timeTryStuntAgain)
                    {
                        // Clearing the flag makes later calls return stunt as well, until
                        // SetStuntTested(true) stamps a new time.
                        SetStuntTested(false);
                        return ConnectionType.StuntRequestConnection;
                    }
                    break;
            }
            return ConnectionType.ProxyRequestConnection;
        }

        /// <SUMMARY>
        /// We should avoid calling this from UI threads, because then the UI thread could add the
        /// peer and try to use it while this thread is writing it (although SQLite should protect 
        /// against that)
        /// </SUMMARY>
        public void SetConnectionType(PeerConnectionType type)
        {
            // CanConnectTo is now a persistent field, so even though we have the pointer, it won't really work.
            // instead of wasting 6 hours trying it, we just have to make sure the peer is retrieved every time 
            // we need it.
            if (type != CanConnectTo)
            {
                // Only a real change is stored and announced, so setting the same type twice
                // raises no OnPeerChange.
                CanConnectTo = type;
                _eventManager.WorkspaceManager.OnPeerChange(this);
            }           
        }

        public override void Reset()
        {
            base.Reset();
        }

        public void LoadTeams()
        {
            Query query = new Query(null);
            IEnumerable<ItemID> teamIds = query.GetListID("Select TeamUniqueId as Value From TeamPeer Where PeerUniqueId = " + UniqueId);
            if (query.GetErrno() != SQLite.SQLite3.Result.OK)
            {
                return;
            }
            // The list is cleared only after a successful query, so on error the earlier
            // memberships are kept.
            _teams.Clear();
            foreach (ItemID inc in teamIds)
            {
                _teams.Add((ulong)inc.Value);
            }
        }

        public void ProcessAdd(XmlElement element)
        {
            CreateNewPeer(element);
            // A new peer is saved without a GUI event; callers raise events themselves.
            Save(false);
        }

        public ulong GetTeamUniqueId(int index)
        {
            // An index at or past the end returns 0, the value treated as no team elsewhere. A
            // negative index passes this check and makes the list indexer throw.
            if (index < _teams.Count)
                return _teams[index];
            return 0;
        }

        public static Peer.PeerConnectionType ConvertToPeerConnectionType(ConnectionType connectType)
        {            
            // Proxy request and response map to DC_CANT_CONNECT, every stunt variant maps to
            // DC_STUNT_CONNECT, and any other type defaults to DC_CANT_CONNECT.
            switch (connectType)
            {
                case ConnectionType.DirectConnection:
                    return Peer.PeerConnectionType.DC_DIRECT_CONNECT;
                case ConnectionType.ProxyRequestConnection:
                case ConnectionType.ProxyResponseConnection:
                    return Peer.PeerConnectionType.DC_CANT_CONNECT;
                case ConnectionType.StuntSendConnection:
                case ConnectionType.StuntReceiveConnection:
                case ConnectionType.StuntRequestConnection:
                case ConnectionType.StuntRespondConnection:
                    return Peer.PeerConnectionType.DC_STUNT_CONNECT;
            }
            return Peer.PeerConnectionType.DC_CANT_CONNECT;
        }

        public bool IsOnTeam(ulong teamUniqueId)
        {
            return _teams.Contains(teamUniqueId);
        }

        public bool IsOnTeam(TeamTypeFunction teamType)
        {
            foreach (ulong tid in _teams)
            {
                // Teams that GetTeam no longer finds are skipped instead of failing the test.
                Team team = _workspaceManager.GetTeam(tid);
                if (team != null && teamType(team))
                    return true;
            }
            return false;
        }

        public void GetCopyOfTeams(out Dictionary<ulong, Team> teams)
        {
            // The result holds copies from GetTeamCopy, keyed by team id, and leaves out ids with
            // no team.
            teams = new Dictionary< ulong, Team>();
            foreach (ulong tid in _teams)
            {
                Team team = _workspaceManager.GetTeamCopy(tid);
                if (team != null)
                    teams[tid] = team;
            }
        }

        public bool UpdateCustomData(ulong teamUniqueId, string customData)
        {
            TeamPeer teamPeer = new TeamPeer();
            teamPeer.PeerUniqueId = this.UniqueId;
            teamPeer.TeamUniqueId = teamUniqueId;
            teamPeer.CustomData = customData;
            // Sends the team-specific custom data to the server and blocks for up to
            // MaxMethodWait. The outcome is also stored as the last error, and nothing is written
            // locally here.
            UpdateTeamPeer updateTeamPeer = new UpdateTeamPeer(teamPeer, _eventManager.Server, _eventManager.WorkspaceManager.LocalPeerUniqueId());
            P2PError result = updateTeamPeer.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            _eventManager.SetLastError(result);
            return (result == P2PError.Success);
        }

        public string GetCustomData(ulong teamUniqueId)
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                // Same cross-thread pattern as the Invitation methods: the team id is forwarded,
                // and the string result comes back boxed.
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, teamUniqueId);
                return (string)_eventManager.CallInThread(packet);
            }

            Query query = new Query(null);
            string sqlCmd = "Select CustomData From TeamPeer Where TeamUniqueId = " + teamUniqueId + " And PeerUniqueId = " + UniqueId;
            string customData = query.ExecuteScalar<string>(sqlCmd);
            return customData;
        }

        public UserRights GetRights(ulong teamUniqueId)
        {
            Query query = new Query(null);
            string sqlCmd;
            // Rights for the local peer come from the Team row and rights for others from the
            // TeamPeer row for this team and peer; the integer read is cast to UserRights.
            if (UniqueId == _workspaceManager.LocalPeerUniqueId())
                sqlCmd = "Select Rights From Team Where UniqueId = " + teamUniqueId;
            else
                sqlCmd = "Select Rights From TeamPeer Where TeamUniqueId = " + teamUniqueId + " And PeerUniqueId = " + UniqueId;
            UserRights rights = (UserRights) query.ExecuteScalar<int>(sqlCmd);
            return rights;
        }

        public bool IsLocalPeer()
        {
            return UniqueId == _workspaceManager.LocalPeerUniqueId();
        }

        /// <SUMMARY>
        /// If you are attempting to make a connection from a public address to a
        /// peer with the same public IP, you should be using it's private address
        /// instead (unless the public address is the internet gateway of the private 
        /// network, in which case you are screwed anyway)
        /// </SUMMARY>
        public bool IsOnLAN()
        {
            // Compares the event manager's public IP with this peer's first private address,
            // IPAddress1, not with its public IPAddress.
            if (_eventManager.PublicIp == IPAddress1)
                return true;

            return false;
        }

        public void SetStuntTested(bool tested)
        {
            // Only a successful test stamps the time. Clearing the flag keeps the old time, which
            // GetBestConnectionType ignores while the flag is false.
            if (tested)
                _lastStuntTest = DateTime.Now;
            _stuntTested = tested;
        }

        public override void Delete()
        {
            // The workspace manager is told before the base record is deleted.
            _workspaceManager.OnPeerDeleted(this);
            base.Delete();     
        }

        public void ProcessServerData(XmlElement element)
        {
            bool discover = false;
            long oldOnline = 0;
            // oldOnline is captured before any update so a status change can be detected at the
            // end. For a new peer it is the default record's value.
            if (New)
            {
                oldOnline = this.Online;
                ProcessAdd(element);
            }
            else
            {
                oldOnline = this.Online;
                string oldIPAddress = this.IPAddress;
                // A difference in any of the three private addresses, or a non-empty Port that
                // differs, marks the peer for rediscovery. A missing attribute comes back from
                // GetAttribute as an empty string and is compared as such.
                if (string.Compare(this.IPAddress1, element.GetAttribute("IP1")) != 0 ||
                    string.Compare(this.IPAddress2, element.GetAttribute("IP2")) != 0 ||
                    string.Compare(this.IPAddress3, element.GetAttribute("IP3")) != 0 ||
                    (!string.IsNullOrEmpty(element.GetAttribute("Port")) && this.Port != uint.Parse(element.GetAttribute("Port"))))
                {
                    discover = true;
                }
                // A change from offline to online also forces rediscovery.
                if (this.Online == 0 && !string.IsNullOrEmpty(element.GetAttribute("Online")) && Int32.Parse(element.GetAttribute("Online")) == 1)
                    NeedsDiscovering = true;

                // Empty or missing attributes never overwrite stored values, so partial updates
                // keep earlier data. Email and CanConnectFrom are not updated in this branch.
                if (!string.IsNullOrEmpty(element.GetAttribute("Name")))
                    Username = element.GetAttribute("Name");
                if (!string.IsNullOrEmpty(element.GetAttribute("Device")))
                    Device = element.GetAttribute("Device");
                if (!string.IsNullOrEmpty(element.GetAttribute("IP1")))
                    IPAddress1 = element.GetAttribute("IP1");
                if (!string.IsNullOrEmpty(element.GetAttribute("IP2")))
                    IPAddress2 = element.GetAttribute("IP2");
                if (!string.IsNullOrEmpty(element.GetAttribute("IP3")))
                    IPAddress3 = element.GetAttribute("IP3");
                // uint.Parse and Int32.Parse throw on non-numeric text, which stops the update
                // before Save.
                if (!string.IsNullOrEmpty(element.GetAttribute("Port")))
                    Port = uint.Parse(element.GetAttribute("Port"));
                if (!string.IsNullOrEmpty(element.GetAttribute("PublicKey")))
                    PublicKey = element.GetAttribute("PublicKey");
                if (!string.IsNullOrEmpty(element.GetAttribute("Online")))
                    Online = Int32.Parse(element.GetAttribute("Online"));
                if (!string.IsNullOrEmpty(element.GetAttribute("Version")))
                    Version = element.GetAttribute("Version");
                if(!string.IsNullOrEmpty(element.GetAttribute("CustomData")))
                    CustomData = element.GetAttribute("CustomData");
                if (!string.IsNullOrEmpty(element.GetAttribute("SFEnabled")))
                    SFEnabled = Int32.Parse(element.GetAttribute("SFEnabled"));
                if (!string.IsNullOrEmpty(element.GetAttribute("LastOnline")))
                    LastOnline = element.GetAttribute("LastOnline");

                // the local peer is always online from its own point of view
                if (UniqueId == _workspaceManager.LocalPeerUniqueId())
                    Online = 1;

                // keep the public ip we already had for this peer
                IPAddress = oldIPAddress;

                if (discover)
                    NeedsDiscovering = true;                
            }
            // New and existing peers alike are saved without a GUI event; the event comes from
            // AddToTeam or from the fallback UpdateGUI below.
            Save(false);

            // need to send a gui "peer changed" notification event
            ulong teamUid = ulong.Parse(element.GetAttribute("TeamUniqueId"));
            // When the base record rejects the membership, a plain PeerChanged event goes out
            // instead. It uses team 0, so every team the peer is on gets one.
            if (!AddToTeam(teamUid, element.GetAttribute("TeamPeerCustomData")))
                UpdateGUI();

            // An online change of a remote peer, or any update of a peer marked direct or stunt,
            // goes to OnPeerChange. A proxy, unknown or in-progress peer whose status did not
            // change does not.
            if (oldOnline != this.Online && UniqueId != _workspaceManager.LocalPeerUniqueId())
            {
                // if online, then a peer update event means the peer is back online, can be reintroduced, 
                // if offline then a peer update event means the peer is no longer able to serve, can be replaced
                _eventManager.WorkspaceManager.OnPeerChange(this);
            }
            else if (CanConnectTo == Peer.PeerConnectionType.DC_DIRECT_CONNECT)
            {
                _eventManager.WorkspaceManager.OnPeerChange(this);
            }
            else if (CanConnectTo == Peer.PeerConnectionType.DC_STUNT_CONNECT)
            {
                _eventManager.WorkspaceManager.OnPeerChange(this);
            }
        }

        protected void CreateNewPeer(XmlElement baseCopy)
        {
            // set all default values that are not for this installation.
            if (null != baseCopy)
            {
                // Only non-empty attributes are copied. A null element leaves every field
                // untouched except CanConnectTo.
                if (!string.IsNullOrEmpty(baseCopy.GetAttribute("UniqueId")))
                    UniqueId = ulong.Parse(baseCopy.GetAttribute("UniqueId"));
                if (!string.IsNullOrEmpty(baseCopy.GetAttribute("Email")))
                    Email = baseCopy.GetAttribute("Email");
                if (!string.IsNullOrEmpty(baseCopy.GetAttribute("Name")))
                    Username = baseCopy.GetAttribute("Name");
                if (!string.IsNullOrEmpty(baseCopy.GetAttribute("Device")))
                    Device = baseCopy.GetAttribute("Device");
                if (!string.IsNullOrEmpty(baseCopy.GetAttribute("IP1")))
                    IPAddress1 = (baseCopy.GetAttribute("IP1"));
                if (!string.IsNullOrEmpty(baseCopy.GetAttribute("IP2")))
                    IPAddress2 = (baseCopy.GetAttribute("IP2"));
                if (!string.IsNullOrEmpty(baseCopy.GetAttribute("IP3")))
                    IPAddress3 = (baseCopy.GetAttribute("IP3"));
                if (!string.IsNullOrEmpty(baseCopy.GetAttribute("Port")))
                    Port = uint.Parse(baseCopy.GetAttribute("Port"));
                if (!string.IsNullOrEmpty(baseCopy.GetAttribute("PublicKey")))
                    PublicKey = baseCopy.GetAttribute("PublicKey");
                if (!string.IsNullOrEmpty(baseCopy.GetAttribute("Online")))
                    Online = Int32.Parse(baseCopy.GetAttribute("Online"));
                if (!string.IsNullOrEmpty(baseCopy.GetAttribute("CanConnectFrom")))
                    CanConnectFrom = (PeerConnectionType)(int)long.Parse(baseCopy.GetAttribute("CanConnectFrom"));
                if (!string.IsNullOrEmpty(baseCopy.GetAttribute("Version")))
                    Version = baseCopy.GetAttribute("Version");
                if (!string.IsNullOrEmpty(baseCopy.GetAttribute("LastOnline")))
                    LastOnline = baseCopy.GetAttribute("LastOnline");
            }
            // New records always start as DC_CANT_CONNECT, which GetBestConnectionType answers
            // with a stunt attempt while no stunt test is recorded.
            CanConnectTo = PeerConnectionType.DC_CANT_CONNECT;
        }
    }
}
