/*
 * Extends the stored peer entity with three things: an in-memory list of the teams the peer
 * belongs to, connection-type choices with timed stunt retries, and queuing of peer events for the
 * GUI worker. Server XML arrives at ProcessServerData. For a new peer it fills the fields through
 * ProcessAdd and CreateNewPeer; otherwise it overwrites only non-empty attributes. It then saves,
 * adds the peer to the element's team, and raises peer-change notices. Save persists the entity
 * and restarts peer discovery every time. The _teams list mirrors TeamPeer rows: LoadTeams fills
 * it from the database, and AddToTeam and RemoveFromTeam update it before calling the base entity.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;

namespace WELVAVIA.X
{
    public class Peer : PeerEntity
    {
        /// <summary>
        /// The numeric values matter: CreateNewPeer parses CanConnectFrom from a number into this
        /// enum, and AddToGuiCommands casts CanConnectTo to a byte for the GUI event.
        /// </summary>
        public enum PeerConnectionType : int
        {
            DC_UNKNOWN = 0,
            DC_IN_PROGRESS = 1,
            DC_CANT_CONNECT = 2,
            DC_DIRECT_CONNECT = 3,
            DC_STUNT_CONNECT = 4,
        }

        /// <summary>
        /// Team unique ids for this peer. IsOnTeam, GetCopyOfTeams and GetTeamUniqueId read it, and
        /// removing the last id from a remote peer deletes the peer.
        /// </summary>
        private List<ulong> _teams;
        public List<ulong> Teams { get { return _teams; } }
        private EventManager _eventManager;
        private WorkspaceManager _workspaceManager;

        // stunt stuff
        private bool _stuntTested;
        /// <summary>
        /// Starts at DateTime.MinValue and changes only when SetStuntTested(true) is called.
        /// </summary>
        private DateTime _lastStuntTest;
        /// <summary>
        /// The number of seconds, 20 * 60 = 1200, that GetBestConnectionType waits after a stunt
        /// test before offering stunt again.
        /// </summary>
        private int _timeTryStuntAgain = 20 * 60;
        public int NumStuntAttempts;

        /// <summary>
        /// Starts true; ProcessServerData sets it again when the peer comes online or its private
        /// addresses or port change.
        /// </summary>
        public bool NeedsDiscovering;

        //*** Constructors ***\\
        public Peer(EventManager eventManager, WorkspaceManager workspaceManager)
        {
            // A new peer starts with no teams, no stunt test recorded, no stunt attempts and
            // discovery pending.
            this._eventManager = eventManager;
            this._workspaceManager = workspaceManager;
            this._teams = new List<ulong>();
            this.NeedsDiscovering = true;
            this.NumStuntAttempts = 0;
            this._stuntTested = false;
            this._lastStuntTest = DateTime.MinValue;
        }

        public override bool AddToTeam(ulong teamUniqueId, string teamPeerCustomData = "")
        {
            // The id goes into the local list before the base call, so it stays there even when
            // the base call returns false.
            if (!_teams.Contains(teamUniqueId))
            {
                this._teams.Add(teamUniqueId);
            }

            if (base.AddToTeam(teamUniqueId, teamPeerCustomData))
            {
                // Only a successful base add raises PeerAdded. A remote peer also makes the
                // workspace manager hear which team gained it; the local peer gets the GUI event
                // but no workspace notice.
                UpdateGUI(EventType.PeerAdded, teamUniqueId);
                if (!IsLocalPeer())
                {
                    Team team = this._eventManager.WorkspaceManager.GetTeam(teamUniqueId);
                    this._eventManager.WorkspaceManager.OnPeerAddedToTeam(this, team);
                }
                return true;
            }
            return false;
        }

        public override bool RemoveFromTeam(ulong teamUniqueId)
        {
            // Team id 0, or a team this peer is not on, returns false at once without touching the
            // base entity.
            if (teamUniqueId == 0 || !IsOnTeam(teamUniqueId))
            {
                return false;
            }

            // The id leaves the local list before the base call, so a failed base removal still
            // leaves the list without it.
            this._teams.Remove(teamUniqueId);

            if (base.RemoveFromTeam(teamUniqueId))
            {
                Team team = this._workspaceManager.GetTeam(teamUniqueId);
                // If the team cannot be found, the call logs and returns false even though
                // membership is already removed. It then skips the GUI event and the deletions
                // below.
                if (team == null)
                {
                    Logger.Add("Peer.RemoveFromTeam - no team " + teamUniqueId.ToString(), true, false);
                    return false;
                }

                this._workspaceManager.OnPeerRemovedFromTeam(this, team);

                // The PeerDeleted event carries this copy rather than the peer itself, which may
                // be deleted a few lines below.
                PeerEntity teamOfPeer = new PeerEntity();
                teamOfPeer.Copy(this);
                UpdateGUI(EventType.PeerDeleted, teamUniqueId, teamOfPeer);

                // if we removed the local peer from the team, delete the Team
                if (this.IsLocalPeer())
                {
                    Logger.DebugOutput("Removing self from team " + teamUniqueId.ToString());
                    // The team's folder-change entry is removed from the event manager before the
                    // team itself is deleted.
                    this._eventManager.RemoveFolderChange(teamUniqueId);

                    Team teamDelete = _workspaceManager.GetTeam(teamUniqueId);
                    if (teamDelete != null)
                    {
                        Logger.DebugOutput("Deleting team " + teamDelete.Name);
                        teamDelete.Delete();
                    }
                    else
                    {
                        Logger.Add("Unable to retrieve team " + teamUniqueId.ToString() + " to delete it.", true, false);
                    }
                }
                else
                {
                    Logger.DebugOutput("Removed remote peer " + this.UniqueId.ToString() + " from team " + teamUniqueId.ToString());
                    // A remote peer left on no teams is deleted entirely, and Delete also notifies
                    // the workspace manager.
                    if (this._teams.Count == 0)
                    {
                        Logger.DebugOutput("Deleting remote peer " + this.UniqueId.ToString());
                        this.Delete();
                    }
                }
                return true;
            }
            return false;
        }

        public void Save(bool updateGui = true)
        {
            base.Save();

            if (updateGui)
            {
                UpdateGUI();
            }

            // Runs on every save, including the Save(false) calls from ProcessAdd and
            // ProcessServerData.
            DiscoverPeer.StartAll();
        }

        public void UpdateGUI(EventType eventType = EventType.PeerChanged, ulong teamUniqueId = 0, PeerEntity peerCopy = null)
        {
            // The event is queued before the subscriber is notified, so the subscriber finds it
            // already in ToGuiCommands.
            AddToGuiCommands(eventType, teamUniqueId, peerCopy);
            this._eventManager.GuiWorkerComm.NotifySubscriber();
        }

        public void AddToGuiCommands(EventType eventType = EventType.PeerChanged, ulong teamUniqueId = 0, PeerEntity peerCopy = null)
        {
            // An event is queued directly when a team id is given or when the peer is the local
            // one. Otherwise the else branch fans out one event for each team listed for this peer
            // in TeamPeer.
            if (teamUniqueId != 0 || UniqueId == _workspaceManager.LocalPeerUniqueId())              
            {
                PeerEvent peerEvent = new PeerEvent();
                peerEvent.Event = eventType;
                peerEvent.PeerUniqueId = UniqueId;
                peerEvent.CanConnectTo = (byte)CanConnectTo;

                // Online 1 maps to status 2 and other values pass through, so 0 stays 0. A
                // PeerDeleted event always reports -2.
                sbyte status = (sbyte)Online;
                if (status == 1)
                {
                    status = 2;
                }
                peerEvent.Status = status;
                if (eventType == EventType.PeerDeleted)
                {
                    peerEvent.Status = -2;
                }

                // The local user is shown online whenever the event manager is connected, whatever
                // the stored Online value.
                if (Online == 1 || (this._eventManager.IsConnected() && this._eventManager.Settings.UserUniqueId == peerEvent.PeerUniqueId))
                {
                    peerEvent.Online = 1;
                }
                else
                {
                    peerEvent.Online = 0;
                }
                peerEvent.PublicIp = IPAddress;
                peerEvent.PrivateIp1 = IPAddress1;
                peerEvent.PrivateIp2 = IPAddress2;
                peerEvent.PrivateIp3 = IPAddress3;
                peerEvent.Email = Email;
                peerEvent.Name = Username;
                peerEvent.Device = Device;
                peerEvent.TeamUniqueId = teamUniqueId;
                peerEvent.TeamEntity = new TeamEntity();
                peerEvent.TeamEntity.Retrieve(teamUniqueId);
                // With no copy supplied, the event refers to this live peer object, so later
                // changes to the peer show through the event.
                if (peerCopy == null)
                {
                    peerEvent.PeerEntity = new PeerEntity();
                    peerEvent.PeerEntity = this;
                }
                else
                {
                    peerEvent.PeerEntity = peerCopy;
                }
                peerEvent.PeerUniqueId = this.UniqueId;
                this._eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(peerEvent);
            }
            else
            {
                // find all teams this peer is on, and then call that team Unique id based to run
                Query query = new Query();
                // Teams come from the TeamPeer table, not from _teams, so the fan-out follows the
                // database.
                IEnumerable<ItemID> teamUniqueIDs = query.GetListID("Select TeamUniqueId as Value From TeamPeer Where PeerUniqueId = " + UniqueId.ToString());
                // On a query error the message is logged and no event is queued.
                if (query.GetErrno() != SQLite.SQLite3.Result.OK)
                {
                    Logger.Add("Peer.UpdateGUI - " + query.GetError(), true, false);
                    return;
                }

                foreach (ItemID item in teamUniqueIDs)
                {
                    // Zero ids are skipped. Every other id recurses with a non-zero team id, which
                    // takes the first branch, so the recursion goes only one level deep.
                    if (item.Value != 0)
                    {
                        AddToGuiCommands(eventType, (ulong)item.Value);
                    }
                }
            }
        }

        public ConnectionType GetConnectionType()
        {
            // Reflects only the current state: unknown and in-progress fall to the default and
            // give a proxy request.
            switch (this.CanConnectTo)
            {
                case PeerConnectionType.DC_DIRECT_CONNECT:
                    return ConnectionType.DirectConnection;
                case PeerConnectionType.DC_STUNT_CONNECT:
                    return ConnectionType.StuntRequestConnection;
                case PeerConnectionType.DC_CANT_CONNECT:
                    return ConnectionType.ProxyRequestConnection;
                default:
                    return ConnectionType.ProxyRequestConnection;
            }
        }

        public ConnectionType GetBestConnectionType()
        {
            // Unlike GetConnectionType, an unknown state is tried with stunt. For a peer that
            // cannot connect, stunt is offered while it is enabled in settings and either untested
            // or last tested more than 1200 seconds ago. For example, a test 1500 seconds ago
            // clears the tested flag and returns stunt. Otherwise a proxy request is used, as for
            // in-progress.
            switch (this.CanConnectTo)
            {
                case PeerConnectionType.DC_DIRECT_CONNECT:
                    return ConnectionType.DirectConnection;
                case PeerConnectionType.DC_UNKNOWN:
                case PeerConnectionType.DC_STUNT_CONNECT:
                    return ConnectionType.StuntRequestConnection;
                case PeerConnectionType.DC_CANT_CONNECT:
                    if (!this._eventManager.Settings.DisableStunt)
                    {
                        if (!this._stuntTested)
                        {
                            return ConnectionType.StuntRequestConnection;
                        }
                        if ((DateTime.Now - this._lastStuntTest).TotalSeconds > this._timeTryStuntAgain)
                        {
                            SetStuntTested(false);
                            return ConnectionType.StuntRequestConnection;
                        }
                    }
                    return ConnectionType.ProxyRequestConnection;
                default:
                    return ConnectionType.ProxyRequestConnection;
            }
        }

        public void SetConnectionType(PeerConnectionType type)
        {
            // Only a real change updates the field and raises OnPeerChange, so setting the same
            // value again sends no notice.
            if (type != this.CanConnectTo)
            {
                this.CanConnectTo = type;
                this._eventManager.WorkspaceManager.OnPeerChange(this);
            }
        }        

        public override void Reset()
        {
            base.Reset();
        }

        public void LoadTeams()
        {
            Query query = new Query();
            IEnumerable<ItemID> teamUniqueIDs = query.GetListID("Select TeamUniqueId as Value From TeamPeer Where PeerUniqueId = " + UniqueId.ToString());
            // On a query error the existing list is left as it was; otherwise it is replaced by
            // the ids the query returns.
            if (query.GetErrno() != SQLite.SQLite3.Result.OK)
            {
                return;
            }

            _teams.Clear();

            foreach (ItemID item in teamUniqueIDs)
            {
                _teams.Add((ulong)item.Value);
            }
        }

        public void ProcessAdd(XmlElement element)
        {
            CreateNewPeer(element);

            // Saves without a GUI update; ProcessServerData raises the GUI events itself
            // afterwards.
            this.Save(false);
        }

        public ulong GetTeamUniqueId(int index)
        {
            // An index past the end returns 0, the same id RemoveFromTeam rejects as no team.
            if (index < this._teams.Count)
            {
                return this._teams[index];
            }
            return 0;
        }

        public static PeerConnectionType ConvertToPeerConnectionType(ConnectionType connectType)
        {
            // Maps a concrete connection kind back to the stored state. Both proxy directions
            // become cannot-connect, all four stunt kinds become stunt, and any other kind also
            // becomes cannot-connect.
            switch (connectType)
            {
                case ConnectionType.DirectConnection:
                    return PeerConnectionType.DC_DIRECT_CONNECT;
                case ConnectionType.ProxyRequestConnection:
                case ConnectionType.ProxyResponseConnection:
                    return PeerConnectionType.DC_CANT_CONNECT;
                case ConnectionType.StuntSendConnection:
                case ConnectionType.StuntReceiveConnection:
                case ConnectionType.StuntRequestConnection:
                case ConnectionType.StuntRespondConnection:
                    return PeerConnectionType.DC_STUNT_CONNECT;
                default:
                    return PeerConnectionType.DC_CANT_CONNECT;
            }
        }

        //*** Access Methods ***\\
        public bool IsOnTeam(ulong teamUniqueId)
        {
            // Checks only the in-memory list, so the answer follows LoadTeams, AddToTeam and
            // RemoveFromTeam rather than a fresh query.
            return _teams.Contains(teamUniqueId);
        }

        public bool IsOnTeam(TeamTypeFunction teamType)
        {
            // Ids whose team the workspace manager cannot return are skipped. The first team that
            // passes the predicate ends the loop with true.
            foreach (ulong teamUniqueId in _teams)
            {
                Team team = _workspaceManager.GetTeam(teamUniqueId);
                if (team != null && teamType(team))
                {
                    return true;
                }
            }
            return false;
        }

        public void GetCopyOfTeams(out Dictionary<ulong, Team> teams)
        {
            // Always builds a new dictionary keyed by team id, holding the workspace manager's
            // copies. Missing teams are left out, so it can hold fewer entries than _teams.
            teams = new Dictionary<ulong, Team>();
            foreach (ulong teamUniqueId in _teams)
            {
                Team team = _workspaceManager.GetTeamCopy(teamUniqueId);
                if (team != null)
                {
                    teams[teamUniqueId] = team;
                }
            }
        }

        public bool UpdateCustomData(ulong teamUniqueId, string customData)
        {
            TeamPeer teamPeer = new TeamPeer();
            teamPeer.PeerUniqueId = UniqueId;
            teamPeer.TeamUniqueId = teamUniqueId;
            teamPeer.CustomData = customData;

            // Sends the change to the server and blocks for up to MaxMethodWait. The result is
            // stored as the last error, and only Success returns true. No local TeamPeer row is
            // written here.
            UpdateTeamPeer command = new UpdateTeamPeer(teamPeer, _eventManager.Server, _eventManager.WorkspaceManager.LocalPeerUniqueId());

            P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            _eventManager.SetLastError(error);
            return error == P2PError.Success;
        }

        // this gets called from the event thread, possibly an intensive lookup
        public string GetCustomData(ulong teamUniqueId)
        {
            // When a cross-thread call is needed, the lookup is handed to CallInThread with
            // teamUniqueId as its argument, and the result is cast back to string.
            if (this._eventManager.PerformIocpCrossThreadCall())
            {
                CompletionPacket completionPacket = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[] { teamUniqueId });
                return (string)this._eventManager.CallInThread(completionPacket);
            }
            Query query = new Query();
            string selectStatement = "Select CustomData From TeamPeer Where TeamUniqueId = " + teamUniqueId.ToString() + " And PeerUniqueId = " + UniqueId.ToString();
            return query.ExecuteScalar<string>(selectStatement);
        }

        public UserRights GetRights(ulong teamUniqueId)
        {
            Query query = new Query();
            string selectStatement;

            if (UniqueId == _workspaceManager.LocalPeerUniqueId())
            {
                // This is us, get rights on the team record
                selectStatement = "Select Rights From Team Where UniqueId = " + teamUniqueId.ToString();
            }
            else
            {
                // this is someone else, get rights on the teamPeer record
                selectStatement = "Select Rights From TeamPeer Where TeamUniqueId = " + teamUniqueId.ToString() +
                                  " And PeerUniqueId = " + UniqueId.ToString();
            }

            // Either query yields one integer, which is cast straight to UserRights.
            return (UserRights)query.ExecuteScalar<int>(selectStatement);
        }

        public bool IsLocalPeer()
        {
            return UniqueId == _workspaceManager.LocalPeerUniqueId();
        }

        public bool IsOnLAN()
        {
            // True only when the event manager's public IP string equals this peer's first private
            // address exactly.
            if (this._eventManager.PublicIp == IPAddress1)
            {
                return true;
            }
            return false;
        }

        public void SetStuntTested(bool tested)
        {
            // Marking the peer tested records the current time. Clearing the flag keeps the old
            // time, which GetBestConnectionType does not read again until the next test.
            if (tested)
            {
                this._lastStuntTest = DateTime.Now;
            }
            this._stuntTested = tested;
        }

        public override void Delete()
        {
            // The workspace manager is told before the base entity is deleted.
            _workspaceManager.OnPeerDeleted(this);
            base.Delete();
        }

        public void ProcessServerData(XmlElement element)
        {
            bool needsDiscover = false;
            long oldOnline = 0;

            // For a new peer, Online is read before ProcessAdd loads the element, so the check at
            // the end compares against the value from before the element was applied.
            if (New)
            {
                // this is the first time for a new peer
                oldOnline = Online;
                ProcessAdd(element);
            }
            else
            {
                oldOnline = Online;
                string oldIP = IPAddress;
                // Any difference in the three private addresses or the port marks the peer for
                // rediscovery. The comparison uses the incoming attributes as they are, even when
                // empty.
                if (string.Compare(IPAddress1, element.GetAttribute("IP1")) != 0 ||
                    string.Compare(IPAddress2, element.GetAttribute("IP2")) != 0 ||
                    string.Compare(IPAddress3, element.GetAttribute("IP3")) != 0 ||
                    Port != uint.Parse(element.GetAttribute("Port")))
                {
                    needsDiscover = true;
                }

                // A move from offline (0) to online (1) also marks the peer for rediscovery.
                if (Online == 0 && int.Parse(element.GetAttribute("Online")) == 1)
                {
                    NeedsDiscovering = true;
                }

                // now only update the ones that changed

                if (!String.IsNullOrEmpty(element.GetAttribute("Name")))
                {
                    // An empty or missing attribute leaves the current value in place, so a
                    // partial update from the server keeps the earlier data.
                    Username = element.GetAttribute("Name");
                }
                if (!String.IsNullOrEmpty(element.GetAttribute("Device")))
                {
                    Device = element.GetAttribute("Device");
                }
                if (!String.IsNullOrEmpty(element.GetAttribute("IP1")))
                {
                    IPAddress1 = element.GetAttribute("IP1");
                }
                if (!String.IsNullOrEmpty(element.GetAttribute("IP2")))
                {
                    IPAddress2 = element.GetAttribute("IP2");
                }
                if (!String.IsNullOrEmpty(element.GetAttribute("IP3")))
                {
                    IPAddress3 = element.GetAttribute("IP3");
                }
                if (!String.IsNullOrEmpty(element.GetAttribute("Port")))
                {
                    Port = uint.Parse(element.GetAttribute("Port"));
                }
                if (!String.IsNullOrEmpty(element.GetAttribute("PublicKey")))
                {
                    PublicKey = element.GetAttribute("PublicKey");
                }
                if (!String.IsNullOrEmpty(element.GetAttribute("Online")))
                {
                    Online = int.Parse(element.GetAttribute("Online"));
                }
                if (!String.IsNullOrEmpty(element.GetAttribute("Version")))
                {
                    Version = element.GetAttribute("Version");
                }
                if (!String.IsNullOrEmpty(element.GetAttribute("CustomData")))
                {
                    CustomData = element.GetAttribute("CustomData");
                }
                if (!String.IsNullOrEmpty(element.GetAttribute("SFEnabled")))
                {
                    SFEnabled = int.Parse(element.GetAttribute("SFEnabled"));
                }
                if (!String.IsNullOrEmpty(element.GetAttribute("LastOnline")))
                {
                    LastOnline = element.GetAttribute("LastOnline");
                }
                if (UniqueId == _workspaceManager.LocalPeerUniqueId())
                {
                    // hack to make the local peer always appear online
                    Online = 1;
                }
                // IPAddress ends with the value it had when this branch started.
                this.IPAddress = oldIP;
            }
            if (needsDiscover)
            {
                NeedsDiscovering = true;
            }
            // Saves without GUI events; AddToTeam, or the UpdateGUI call below, raises them
            // instead.
            Save(false);

            // ulong.Parse throws if the TeamUniqueId attribute is empty or missing, so every
            // element passed here must carry it.
            ulong teamUniqueId = ulong.Parse(element.GetAttribute("TeamUniqueId"));
            if (!AddToTeam(teamUniqueId, element.GetAttribute("TeamPeerCustomData")))
            {
                // if we were on team, we want want to call update gui within the add to team func. if we were not on team, we need to call it.
                UpdateGUI();
            }

            // check if we need to send a peer change
            if (oldOnline != Online && UniqueId != this._workspaceManager.LocalPeerUniqueId())
            {
                // A remote peer whose online state changed raises a peer change. A peer marked
                // direct or stunt raises one on every update, whatever changed. A local peer's
                // online change alone raises none.
                this._eventManager.WorkspaceManager.OnPeerChange(this);
            }
            else if (CanConnectTo == PeerConnectionType.DC_DIRECT_CONNECT)
            {
                this._eventManager.WorkspaceManager.OnPeerChange(this);
            }
            else if (CanConnectTo == PeerConnectionType.DC_STUNT_CONNECT)
            {
                this._eventManager.WorkspaceManager.OnPeerChange(this);
            }
        }

        protected void CreateNewPeer(XmlElement baseCopy)
        {
            // A null element leaves every field as it is, but the connection state is still reset
            // below.
            if (baseCopy != null)
            {
                if (!String.IsNullOrEmpty(baseCopy.GetAttribute("UniqueId")))
                {
                    UniqueId = ulong.Parse(baseCopy.GetAttribute("UniqueId"));
                }
                if (!String.IsNullOrEmpty(baseCopy.GetAttribute("Email")))
                {
                    Email = baseCopy.GetAttribute("Email");
                }
                if (!String.IsNullOrEmpty(baseCopy.GetAttribute("Name")))
                {
                    Username = baseCopy.GetAttribute("Name");
                }
                if (!String.IsNullOrEmpty(baseCopy.GetAttribute("Device")))
                {
                    Device = baseCopy.GetAttribute("Device");
                }
                if (!String.IsNullOrEmpty(baseCopy.GetAttribute("IP1")))
                {
                    IPAddress1 = baseCopy.GetAttribute("IP1");
                }
                if (!String.IsNullOrEmpty(baseCopy.GetAttribute("IP2")))
                {
                    IPAddress2 = baseCopy.GetAttribute("IP2");
                }
                if (!String.IsNullOrEmpty(baseCopy.GetAttribute("IP3")))
                {
                    IPAddress3 = baseCopy.GetAttribute("IP3");
                }
                if (!String.IsNullOrEmpty(baseCopy.GetAttribute("Port")))
                {
                    Port = uint.Parse(baseCopy.GetAttribute("Port"));
                }
                if (!String.IsNullOrEmpty(baseCopy.GetAttribute("PublicKey")))
                {
                    PublicKey = baseCopy.GetAttribute("PublicKey");
                }
                if (!String.IsNullOrEmpty(baseCopy.GetAttribute("Online")))
                {
                    Online = int.Parse(baseCopy.GetAttribute("Online"));
                }
                // CanConnectFrom arrives as a number and is cast to the enum without a range
                // check.
                if (!String.IsNullOrEmpty(baseCopy.GetAttribute("CanConnectFrom")))
                {
                    CanConnectFrom = (PeerConnectionType)long.Parse(baseCopy.GetAttribute("CanConnectFrom"));
                }
                if (!String.IsNullOrEmpty(baseCopy.GetAttribute("Version")))
                {
                    Version = baseCopy.GetAttribute("Version");
                }
                if (!String.IsNullOrEmpty(baseCopy.GetAttribute("LastOnline")))
                {
                    LastOnline = baseCopy.GetAttribute("LastOnline");
                }
            }
            // Every new peer starts as unable to connect, whatever the element holds, so
            // GetBestConnectionType first offers it stunt unless stunt is disabled in settings.
            CanConnectTo = PeerConnectionType.DC_CANT_CONNECT;
        }
    }
}
