/*
 * Keeps the in-memory cache of teams and peers for the local account. Init loads the cache from
 * the database, and server push messages such as PEER, TEAM, TEAM_USER and INVITE keep it current
 * by reaching the private handlers that Init registers. Callers read the cache either as live
 * objects or as fresh copies, under _peerLock or _teamLock. Invitations, team ids and statistics
 * go to the database or the server through command objects that mostly run synchronously and
 * record their outcome with SetLastError. Several public methods first check
 * PerformIocpCrossThreadCall and, when it is true, re-dispatch themselves so their body runs on
 * the event manager's thread. Changes are announced through the public delegate fields and through
 * GUI events queued on GuiWorkerComm, and Init must run before anything that touches the peer or
 * team dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using System.Linq;

namespace WELVAVIA.X
{
    public class WorkspaceManager
    {
        /// <summary>
        /// True between OnOnline and OnOffline. SaveStats and GetStoredFileSize branch on it
        /// through IsOnline, while most other server calls check _eventManager.IsConnected instead.
        /// </summary>
        private bool _online;
        /// <summary>
        /// Set by Init. When false, UpdateSharedFolderXmlStatus returns without writing the overlay
        /// file.
        /// </summary>
        private bool _updateSharedFolderXmlFile;
        /// <summary>
        /// Cached peers keyed by UniqueId, including the local peer once CreateLocalPeer or Init
        /// has added it. Most readers and writers take _peerLock first.
        /// </summary>
        private Dictionary<ulong, Peer> _peers;
        /// <summary>
        /// Monitor locks are reentrant, so a method that already holds _peerLock can still call
        /// GetPeer, which takes the lock again.
        /// </summary>
        private object _peerLock;
        /// <summary>
        /// Cached teams keyed by UniqueId. Both dictionaries stay null until Init builds them.
        /// </summary>
        private Dictionary<ulong, Team> _teams;
        /// <summary>
        /// Guards _teams. OnTeamCreated holds it while calling UpdateSharedFolderXmlStatus, which
        /// takes it again through GetCopyOfAllTeams on the same thread.
        /// </summary>
        private object _teamLock;
        /// <summary>
        /// Taken before _peerLock in GetPeerThatNeedsDiscovering, so concurrent callers choose
        /// peers one at a time and cannot both be handed the same flagged peer.
        /// </summary>
        private object _discoverPeerLock;
        /// <summary>
        /// Pending statistics as (operation, key, description) tuples, where operation is Insert,
        /// InsertReplace or Update. InsertStat and UpdateStat fill the list, and SaveStats sends
        /// and empties it.
        /// </summary>
        private List<Tuple<string, string, string>> _unsentStats;
        /// <summary>
        /// Null until Init supplies it. Every Team constructed by this class receives it.
        /// </summary>
        private FileManager _fileManager;
        private EventManager _eventManager;

        // Notifications
        public PeerEventHandler PeerChangeHandlers;
        /// <summary>
        /// Delegate fields hold multicast subscribers added by the Subscribe and Register methods
        /// below. They are invoked synchronously on whatever thread raises the event.
        /// </summary>
        public PeerEventHandler PeerDeletedHandlers;
        public PeerTeamEventHandler TeamPeerAddedHandlers;
        public PeerTeamEventHandler TeamPeerDeletedHandlers;
        public TeamEventHandler TeamTypeChangedHandlers;
        public PeerEventHandler LocalPeerCreatedEventHandlers;
        /// <summary>
        /// Invoked by OnOnline and OnOffline respectively. Init sets OnlineEventHandlers back to
        /// null.
        /// </summary>
        public Action OnlineEventHandlers;
        public Action OfflineEventHandlers;

        /// <summary>
        /// Read once in Init and returned by ConfigFolder. UpdateSharedFolderXmlStatus asks
        /// Utilities again instead of using it.
        /// </summary>
        private string _configFolder;

        /// <summary>
        /// Unset read-only events held back for the delayed recheck in IllegalReadOnlyTimer.
        /// </summary>
        private Queue<IllegalFileChangeEvent> _unsetReadOnlyQueue;

        /// <summary>
        /// Token of the pending recheck callback. SetUnsetReadOnlyTimer cancels it before
        /// scheduling another one.
        /// </summary>
        private CancellationTokenSource _unsetReadOnlyTimerCancellationToken;

        /// <summary>
        /// Only stores the event manager and allocates locks and queues. _peers, _teams and
        /// _fileManager remain null until Init runs.
        /// </summary>
        public WorkspaceManager(EventManager eventManager)
        {
            _eventManager = eventManager;
            _online = false;
            _updateSharedFolderXmlFile = false;
            _fileManager = null;
            _peerLock = new object();
            _teamLock = new object();
            _discoverPeerLock = new object();
            _unsentStats = new List<Tuple<string, string, string>>();
            _unsetReadOnlyQueue = new Queue<IllegalFileChangeEvent>();
        }

        ~WorkspaceManager()
        {
        }

        /*********************************
         **** Standard Setup Functions ****
         *********************************/
        public void Init(bool updateSharedFolderXmlFile, FileManager fileManager)
        {
            // Builds both caches from the database, registers the server message handlers and then
            // optionally rewrites the overlay file. No lookup can succeed before this, because the
            // dictionaries are created here.
            _configFolder = Utilities.GetConfigFolder();
            _updateSharedFolderXmlFile = updateSharedFolderXmlFile;
            _fileManager = fileManager;

            // Get all teams
            _teams = new Dictionary<ulong, Team>();
            // An empty where-clause retrieves every team row. Each team is marked writable, and
            // the root of its share path goes into a sorted set so each drive is logged once. For
            // example, teams under C:\A and C:\B yield the single entry C:\.
            var teamEntities = new EntityVector<TeamEntity>();
            teamEntities.RetrieveRecordsWhere("");
            var drives = new SortedSet<string>();
            foreach (TeamEntity teamEntity in teamEntities)
            {
                var team = new Team(_eventManager, _fileManager);
                team.Copy(teamEntity);
                team.ReadOnlyCopy = false;
                _teams[team.UniqueId] = team;
                string drive = Path.GetPathRoot(team.SharePath);
                if (!String.IsNullOrEmpty(drive))
                {
                    drives.Add(drive);
                }
            }

            // Get all other peers
            _peers = new Dictionary<ulong, Peer>();
            // Peers load after teams, and each peer reads its own team membership through
            // LoadTeams before entering the cache.
            var peerEntities = new EntityVector<PeerEntity>();
            peerEntities.RetrieveRecordsWhere("");
            foreach (PeerEntity peerEntity in peerEntities)
            {
                var peer = new Peer(_eventManager, this);
                peer.Copy(peerEntity);
                peer.LoadTeams();
                peer.ReadOnlyCopy = false;
                _peers[peer.UniqueId] = peer;
            }

            // Register peer message handlers
            _eventManager.Server.RegisterObjectHandler("PEER", ProcessPeerServerData);
            // Each handler is bound to a server message name. An incoming element with that name
            // is passed to the matching method below as an XmlElement.
            _eventManager.Server.RegisterObjectHandler("USER_REMOVED", ProcessUserRemoved);
            _eventManager.Server.RegisterObjectHandler("INVITE", ProcessInvitation);
            _eventManager.Server.RegisterObjectHandler("TEAM", ProcessTeamServerData);
            _eventManager.Server.RegisterObjectHandler("TEAM_USER", OnTeamUserChange);
            _eventManager.Server.RegisterObjectHandler("EMAIL_CONFIRMED", OnEmailConfirmed);
            _eventManager.Server.RegisterObjectHandler("INVITE_REJECTED", OnInvitationRejected);
            _eventManager.Server.RegisterObjectHandler("INVITE_DELETED", OnInvitationDeleted);
            _eventManager.Server.RegisterObjectHandler("ADDITIONAL_EMAILS", OnAdditionalEmails);

            // Register for notifications
            OnlineEventHandlers = null;
            // Clearing these two delegates discards any online or peer-change subscribers added
            // before Init, so those subscribers must register afterwards.
            PeerChangeHandlers = null;

            foreach (string drive in drives)
            {
                // TotalFreeSpace is only written to the debug log; nothing else reads it.
                Logger.DebugOutput(drive + ": TotalFreeSpace = " + (new DriveInfo(drive)).TotalFreeSpace);
            }

            // perform GUI job
            var XmlStatusFile = Path.Combine(_configFolder, "SharedFolderOverlays.xml");
            // At startup the overlay file is rewritten only if it already exists. Later calls to
            // UpdateSharedFolderXmlStatus create it when missing.
            if (_updateSharedFolderXmlFile && System.IO.File.Exists(XmlStatusFile))
            {
                // Write shared folder list out to a file XML so Finder can show status
                UpdateSharedFolderXmlStatus();
            }
        }
        /// <summary>
        /// Returns the cached Peer itself, not a copy, so edits by the caller change shared state.
        /// For an unknown id it returns false and leaves peer null.
        /// </summary>
        public bool GetPeer(out Peer peer, ulong peerUniqueId)
        {
            peer = null;
            lock (_peerLock)
            {
                if (_peers.ContainsKey(peerUniqueId))
                {
                    peer = _peers[peerUniqueId];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the cached peers for the ids that exist and skips unknown ones. It returns true
        /// when at least one was found: ids {1, 9} with only 1 cached give a one-item list and
        /// true.
        /// </summary>
        public bool GetPeers(out List<Peer> peers, List<ulong> peerUniqueIds)
        {
            peers = new List<Peer>();
            lock (_peerLock)
            {
                foreach (ulong peerUniqueId in peerUniqueIds)
                {
                    if (_peers.ContainsKey(peerUniqueId))
                    {
                        peers.Add(_peers[peerUniqueId]);
                    }
                }
            }
            return peers.Count > 0;
        }

        /// <summary>
        /// Wraps a database entity in a new Peer that is not added to the cache. It always returns
        /// true.
        /// </summary>
        public bool GetPeerCopy(out Peer peer, PeerEntity copy)
        {
            peer = new Peer(_eventManager, this);
            peer.Copy(copy);
            return true;
        }

        /// <summary>
        /// Builds a new Peer filled by Copy from the cached entry while holding _peerLock. It
        /// returns false with a null peer when the id is not cached.
        /// </summary>
        public bool GetPeerCopy(out Peer peer, ulong peerUniqueId)
        {
            peer = null;
            lock (_peerLock)
            {
                if (_peers.ContainsKey(peerUniqueId))
                {
                    peer = new Peer(_eventManager, this);
                    peer.Copy(_peers[peerUniqueId]);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Linear scan by exact string comparison of Email, returning a copy of the first match in
        /// dictionary enumeration order.
        /// </summary>
        public bool GetPeerCopy(out Peer peer, string email)
        {
            peer = null;
            lock (_peerLock)
            {
                foreach (KeyValuePair<ulong, Peer> kvp in _peers)
                {
                    if (kvp.Value.Email == email)
                    {
                        peer = new Peer(_eventManager, this);
                        peer.Copy(kvp.Value);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns a new Team filled from the cached one, or null for an unknown id. Edits to the
        /// result do not reach the cache unless they are saved elsewhere.
        /// </summary>
        public Team GetTeamCopy(ulong teamUniqueId)
        {
            lock (_teamLock)
            {
                if (_teams.ContainsKey(teamUniqueId))
                {
                    Team team = new Team(_eventManager, _fileManager);
                    team.Copy(_teams[teamUniqueId]);
                    return team;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the live cached Team, or null. Callers such as OnTeamUserChange and
        /// ProcessTeamServerData change it in place.
        /// </summary>
        public Team GetTeam(ulong teamUniqueId)
        {
            lock (_teamLock)
            {
                if (_teams.ContainsKey(teamUniqueId))
                {
                    return _teams[teamUniqueId];
                }
            }
            return null;
        }

        /// <summary>
        /// Wraps a database entity in a new Team without consulting the cache.
        /// </summary>
        public void GetTeamCopy(out Team team, TeamEntity teamEntity)
        {
            team = new Team(_eventManager, _fileManager);
            team.Copy(teamEntity);
        }

        /// <summary>
        /// When PerformIocpCrossThreadCall is true, the call is packed with its own MethodBase and
        /// an args array that mirrors the parameter list, out slot first. CallInThread then runs it
        /// on the event manager's thread, and reflection writes the out value back into args[0],
        /// which is read here. Otherwise the team is read from the database by name, not from
        /// _teams.
        /// </summary>
        public bool GetTeamCopy(out Team team, string teamName)
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                object[] args = { null, teamName };
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, args);
                bool found = (bool)_eventManager.CallInThread(packet);
                team = (Team)args[0];
                return found;
            }
            team = new Team(_eventManager, _fileManager);
            return team.Retrieve(teamName);
        }

        /// <summary>
        /// Always returns true after copying the entity. The invitation list builders rely on this,
        /// so every row they load is kept.
        /// </summary>
        public bool GetInvitationCopy(out Invitation invitation, InvitationEntity copy)
        {
            invitation = new Invitation(_eventManager);
            invitation.Copy(copy);
            return true;
        }

        /// <summary>
        /// Uses the same re-dispatch as the by-name GetTeamCopy, with args laid out as the out
        /// slot, teamUniqueId, then recipientName. The lookup runs against the database by team and
        /// recipient.
        /// </summary>
        public bool GetInvitationCopy(out Invitation invitation, ulong teamUniqueId, string recipientName)
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                object[] args = { null, teamUniqueId, recipientName };
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, args);
                bool found = (bool)_eventManager.CallInThread(packet);
                invitation = (Invitation)args[0];
                return found;
            }
            invitation = new Invitation(_eventManager);
            return invitation.Retrieve(teamUniqueId, recipientName);
        }

        /// <summary>
        /// Hands out one online, non-local peer flagged NeedsDiscovering and clears its flag before
        /// returning. Repeated calls therefore walk through the flagged peers one by one until none
        /// remain. OnOffline flags every peer again.
        /// </summary>
        public bool GetPeerThatNeedsDiscovering(out Peer peer)
        {
            peer = null;
            lock (_discoverPeerLock)
            lock (_peerLock)
            {
                foreach (KeyValuePair<ulong, Peer> kvp in _peers)
                {
                    if (kvp.Value.NeedsDiscovering && kvp.Key != _eventManager.Settings.UserUniqueId && kvp.Value.Online == (uint)PeerOffline.PeerOnline)
                    {
                        // GetPeer takes _peerLock again, which the current thread already holds.
                        GetPeer(out peer, kvp.Key);
                        kvp.Value.NeedsDiscovering = false;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gives the caller the cache dictionary itself rather than a copy, so changes through it
        /// alter the manager's peers. Enumerating it outside _peerLock also sees later inserts and
        /// removals.
        /// </summary>
        public void GetAllPeers(out Dictionary<ulong, Peer> peers)
        {
            lock (_peerLock)
            {
                peers = new Dictionary<ulong, Peer>();
                peers = _peers;
            }
        }

        /// <summary>
        /// Returns the live peers for which IsOnTeam is true for the given team.
        /// </summary>
        public void GetPeers(out List<Peer> peers, ulong teamUniqueId)
        {
            lock (_peerLock)
            {
                peers = new List<Peer>();
                foreach (KeyValuePair<ulong, Peer> kvp in _peers)
                {
                    if (kvp.Value.IsOnTeam(teamUniqueId))
                    {
                        peers.Add(kvp.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a separate dictionary of new Peer objects filled by Copy, keyed by each copy's
        /// UniqueId.
        /// </summary>
        public void GetCopyOfAllPeers(out Dictionary<ulong, Peer> peers)
        {
            lock (_peerLock)
            {
                peers = new Dictionary<ulong, Peer>();
                foreach (KeyValuePair<ulong, Peer> kvp in _peers)
                {
                    Peer peer = new Peer(_eventManager, this);
                    peer.Copy(kvp.Value);
                    peers[peer.UniqueId] = peer;
                }
            }
        }

        /// <summary>
        /// Same as above, restricted to members of one team.
        /// </summary>
        public void GetCopyOfAllPeers(out Dictionary<ulong, Peer> peers, ulong teamUniqueId)
        {
            lock (_peerLock)
            {
                peers = new Dictionary<ulong, Peer>();
                foreach (KeyValuePair<ulong, Peer> kvp in _peers)
                {
                    if (kvp.Value.IsOnTeam(teamUniqueId))
                    {
                        Peer peer = new Peer(_eventManager, this);
                        peer.Copy(kvp.Value);
                        peers[peer.UniqueId] = peer;
                    }
                }
            }
        }

        /// <summary>
        /// A separate dictionary of Team copies. UpdateSharedFolderXmlStatus iterates this instead
        /// of the cache.
        /// </summary>
        public void GetCopyOfAllTeams(out Dictionary<ulong, Team> teams)
        {
            lock (_teamLock)
            {
                teams = new Dictionary<ulong, Team>();
                foreach (KeyValuePair<ulong, Team> kvp in _teams)
                {
                    Team team = new Team(_eventManager, _fileManager);
                    team.Copy(kvp.Value);
                    teams[kvp.Key] = team;
                }
            }
        }

        /// <summary>
        /// Returns the cache dictionary itself, like GetAllPeers. The lock covers only the
        /// assignment, not the caller's later use.
        /// </summary>
        public void GetAllTeams(out Dictionary<ulong, Team> teams)
        {
            lock (_teamLock)
            {
                teams = _teams;
            }
        }

        /// <summary>
        /// Reads team ids straight from the Team table rather than from _teams. The cross-thread
        /// branch passes the list back through args[0].
        /// </summary>
        public void GetTeamUniqueIds(out List<ulong> teamUniqueIds)
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                object[] args = new object[1];
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, args);
                _eventManager.CallInThread(packet);
                teamUniqueIds = (List<ulong>)args[0];
                return;
            }
            teamUniqueIds = new List<ulong>();

            var query = new Query(null);
            List<ItemID> itemIds = query.GetListID("Select UniqueId as Value From Team");
            foreach (ItemID itemId in itemIds)
            {
                // The query aliases UniqueId as Value, and each value is cast to ulong.
                teamUniqueIds.Add((ulong)itemId.Value);
            }
        }

        /// <summary>
        /// Loads every invitation row whose type is Received and wraps each in a new Invitation.
        /// The cross-thread branch returns the list through args[0], as above.
        /// </summary>
        public void GetCopyOfAllReceivedInvitations(out List<Invitation> invitations)
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                object[] args = new object[1];
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, args);
                _eventManager.CallInThread(packet);
                invitations = (List<Invitation>)args[0];
                return;
            }
            invitations = new List<Invitation>();
            var entities = new EntityVector<InvitationEntity>();
            entities.RetrieveRecordsWhere("Where I.Type = " + (int)InvitationType.Received);
            foreach (InvitationEntity entity in entities)
            {
                Invitation invitation;
                if (GetInvitationCopy(out invitation, entity))
                {
                    invitations.Add(invitation);
                }
            }
            return;
        }

        /// <summary>
        /// Same as the received list, filtered on InvitationType.Sent.
        /// </summary>
        public void GetCopyOfAllSentInvitations(out List<Invitation> invitations)
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                object[] args = new object[1];
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, args);
                _eventManager.CallInThread(packet);
                invitations = (List<Invitation>)args[0];
                return;
            }
            invitations = new List<Invitation>();
            var entities = new EntityVector<InvitationEntity>();
            entities.RetrieveRecordsWhere("Where I.Type = " + (int)InvitationType.Sent);
            foreach (InvitationEntity entity in entities)
            {
                Invitation invitation;
                if (GetInvitationCopy(out invitation, entity))
                {
                    invitations.Add(invitation);
                }
            }
            return;
        }

        /// <summary>
        /// Queues an Insert statistic. When re-dispatch is needed, the call is posted with
        /// AsyncCallInThread and returns at once without a result. InsertStat, UpdateStat and
        /// SaveStats share this pattern, so they touch _unsentStats from the same thread.
        /// </summary>
        public void InsertStat(string key, string description)
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                // This executes on an "uninteresting" worker thread. We don't care about the result so just fire and forget
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[] {key, description});
                _eventManager.AsyncCallInThread(packet);
                return;
            }
            _unsentStats.Add(new Tuple<string, string, string>("Insert", key, description));
        }

        public void UpdateStat(string key, string description, bool insertIfChanged)
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                // This executes on an "uninteresting" worker thread. We don't care about the result so just fire and forget
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[] { key, description, insertIfChanged });
                _eventManager.AsyncCallInThread(packet);
                return;
            }
            // insertIfChanged chooses InsertReplace over Update. The server-side command decides
            // what each operation name means.
            if (insertIfChanged)
            {
                _unsentStats.Add(new Tuple<string, string, string>("InsertReplace", key, description));
            }
            else
            { 
                _unsentStats.Add(new Tuple<string, string, string>("Update", key, description));
            }
        }

        /// <summary>
        /// Sends every queued statistic and then empties the queue. When offline, SaveStatisticNew
        /// is built with the server public key and handed to a new connection from
        /// ConnectionManager. When online, SaveStatisticPersistent runs on the existing server
        /// connection. The list is cleared as soon as the command has been issued, without waiting
        /// for a reply.
        /// </summary>
        public void SaveStats()
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                // This executes on an "uninteresting" worker thread. We don't care about the result so just fire and forget
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[] { });
                _eventManager.AsyncCallInThread(packet);
                return;
            }
            ServerCommand saveCommand;
            if (!IsOnline())
            {
                saveCommand = new SaveStatisticNew(_eventManager.Settings.ServerPublicKey, LocalPeerUniqueId(), _unsentStats);
                ConnectionManager.Instance.GetNewServerConnection(saveCommand);
            }
            else
            {
                saveCommand = new SaveStatisticPersistent(_eventManager.Server, LocalPeerUniqueId(), _unsentStats);
                saveCommand.Execute();
            }
            _unsentStats.Clear();
        }

        /// <summary>
        /// Reads an invitation file, asks the server to associate its InviteId with the local peer,
        /// and stores the resulting invitation locally. A server connection is required; without
        /// one, ServerNotConnected is recorded and false returned.
        /// </summary>
        public bool ProcessInvitation(string filename, out Invitation invitation)
        {
            invitation = null;
            if (!_eventManager.IsConnected())
            {
                _eventManager.SetLastError(P2PError.ServerNotConnected);
                return false;
            }
            try
            {
                using (FileStream fileStr = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    var xmlReadDocument = new XmlDocument();
                    // A null XmlResolver stops Load from fetching external DTDs or entities
                    // referenced by the file.
                    xmlReadDocument.XmlResolver = null;
                    xmlReadDocument.Load(fileStr);

                    // When no invitation tag exists, the node list is empty, indexing it at 0
                    // yields null, and the check below reports it.
                    XmlElement element = (XmlElement)xmlReadDocument.GetElementsByTagName("invitation")[0];
                    if (element == null)
                    {
                        Logger.Add("No 'invitation' element in xml file " + filename, true);
                        return false;
                    }

                    // send inviteCode with email to server
                    invitation = new Invitation(_eventManager);
                    invitation.InviteId = element.GetAttribute("InviteId");

                    // The command fills invitation fields from the server reply, including
                    // TeamUniqueId. If that field is still zero after the wait, nothing is saved
                    // and false is returned.
                    AssociateEmailInvitation command = new AssociateEmailInvitation(invitation, _eventManager.Server, LocalPeerUniqueId());
                    P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
                    _eventManager.SetLastError(error);

                    if (invitation.TeamUniqueId == 0)
                    {
                        Logger.Add("Invitation TeamUniqueId not received from server.", true);
                        return false;
                    }

                    // The invitation is stored with the local email as recipient whenever a team
                    // id came back, even if error is not Success. The return value still reports
                    // the command's error.
                    invitation.RecipientEmail = _eventManager.Settings.Email;
                    invitation.Save();
                    return error == P2PError.Success;
                }
            }
            catch (XmlException ex)
            {
                // XmlException covers malformed content. Other failures, such as a missing file
                // when the FileStream opens, fall through to the general catch below.
                Logger.Add("Unable to parse xml file " + filename + ". Error: " + ex.Message, true);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Add("Error parsing xml file " + filename + ". Error: " + ex.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Saves the local peer and puts it in the cache, then reloads ignored objects and raises
        /// LocalPeerCreatedEventHandlers with the live peer object.
        /// </summary>
        public void CreateLocalPeer(PeerEntity localPeer)
        {
            Peer peer = new Peer(_eventManager, this);
            peer.Copy(localPeer);
            peer.ReadOnlyCopy = false;
            peer.Save(true);
            _peers[peer.UniqueId] = peer;
            // Now we know our localpeer uniqueid, reload our ignored objects
            _eventManager.IgnoredObjects.LoadIgnoredObjects();
            if (LocalPeerCreatedEventHandlers != null)
            {
                LocalPeerCreatedEventHandlers(peer);
            }
        }

        /// <summary>
        /// Grants full access before CreateOnServer, since the creator owns the team. It returns
        /// null if the server creation fails. This method does not add the team to _teams.
        /// </summary>
        public Team CreateTeam(TeamEntity teamEntity, string teamPeerCustomData)
        {
            Team team = new Team(_eventManager, _fileManager);
            team.Copy(teamEntity);
            team.ReadOnlyCopy = false;
            team.TeamPeerCustomData = teamPeerCustomData;
            team.New = true;
            team.Rights = UserRights.FullAccess;
            if (!team.CreateOnServer())
            {
                team = null;
            }
            return team;
        }

        /// <summary>
        /// Finds the team whose share folder contains path. Path must be longer than SharePath and
        /// begin with SharePath plus the separator. With SharePath C:\Docs and a backslash
        /// separator, C:\Docs\a.txt matches, C:\Docs itself does not, and C:\Docs2\x does not.
        /// </summary>
        public Team GetTeamFromPath(string path)
        {
            lock (_teamLock)
            {
                foreach (KeyValuePair<ulong, Team> kvp in _teams)
                {
                    if (path.Length > kvp.Value.SharePath.Length
                    &&  kvp.Value.SharePath + Utilities.DirectorySeparator == path.Substring(0, kvp.Value.SharePath.Length + 1))
                    {
                        return kvp.Value;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the team only when AcceptInvitation succeeded and response was true. A
        /// successful rejection and any failure both return null.
        /// </summary>
        public Team AcceptInvitation(TeamEntity teamEntity, string teamPeerCustomData, bool response)
        {
            Team team = new Team(_eventManager, _fileManager);
            team.Copy(teamEntity);
            team.ReadOnlyCopy = false;
            team.TeamPeerCustomData = teamPeerCustomData;
            team.New = true;

            if (team.AcceptInvitation(response))
            {
                if (!response)
                {
                    team = null;
                }
            }
            else
            {
                team = null;
            }

            return team;
        }

        /// <summary>
        /// Wraps a single team id in a set and delegates to the set-based overload.
        /// </summary>
        public void GetOnlinePeers(ulong teamUniqueId, out List<ulong> peers, Peer.PeerConnectionType connect)
        {
            var teams = new SortedSet<ulong>();
            teams.Add(teamUniqueId);
            GetOnlinePeers(teams, out peers, connect);
        }

        /// <summary>
        /// Converts a ConnectionType to a PeerConnectionType and delegates.
        /// </summary>
        public void GetOnlinePeers(ulong teamUniqueId, out List<ulong> peers, ConnectionType connect)
        {
            GetOnlinePeers(teamUniqueId, out peers, Peer.ConvertToPeerConnectionType(connect));
        }

        /// <summary>
        /// Lists the ids of online, non-local peers on any of the given teams that pass the
        /// connection filter.
        /// </summary>
        public void GetOnlinePeers(SortedSet<ulong> teams, out List<ulong> peers, Peer.PeerConnectionType connect)
        {
            lock (_peerLock)
            {
                peers = new List<ulong>();
                foreach (ulong teamUniqueId in teams)
                {
                    foreach (KeyValuePair<ulong, Peer> kvp in _peers)
                    {
                        if (kvp.Value.Teams.Contains(teamUniqueId)
                        &&  kvp.Value.Online == (uint)PeerOffline.PeerOnline
                        &&  !kvp.Value.IsLocalPeer())
                        {
                            // DC_NO_FILTER accepts every such peer, and otherwise CanConnectTo
                            // must equal connect. A DC_STUNT_CONNECT request also accepts peers
                            // whose best connection type is StuntRequestConnection.
                            if (connect == Peer.PeerConnectionType.DC_NO_FILTER 
                                || kvp.Value.CanConnectTo == connect
                                || (connect == Peer.PeerConnectionType.DC_STUNT_CONNECT && kvp.Value.GetBestConnectionType() == ConnectionType.StuntRequestConnection))
                            {
                                peers.Add(kvp.Key);
                            }
                        }
                    }
                }
                // A peer on two of the requested teams is added once per team, so duplicates are
                // removed. Teams {5, 7} with peer 42 on both give [42, 42], which becomes [42].
                peers = peers.Distinct().ToList();
            }
        }

        /// <summary>
        /// Returns the live offline peers of a team, excluding the local peer.
        /// </summary>
        public void GetOfflinePeers(ulong teamUniqueId, out List<Peer> peers)
        {
            lock (_peerLock)
            {
                peers = new List<Peer>();
                foreach (KeyValuePair<ulong, Peer> kvp in _peers)
                {
                    if (kvp.Value.Teams.Contains(teamUniqueId)
                    &&  kvp.Value.Online == (uint)PeerOffline.PeerOffline 
                    &&  kvp.Value.UniqueId != LocalPeerUniqueId())
                    {
                        peers.Add(kvp.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Counts online members of a team other than the local peer. For example, three online
        /// members including the local peer give 2.
        /// </summary>
        public ulong NumOnlinePeers(ulong teamUniqueId)
        {
            lock (_peerLock)
            {
                ulong count = 0;
                foreach (KeyValuePair<ulong, Peer> kvp in _peers)
                {
                    if (kvp.Value.Online == (uint)PeerOffline.PeerOnline
                    &&  kvp.Value.Teams.Contains(teamUniqueId)
                    &&  kvp.Value.UniqueId != LocalPeerUniqueId())
                    {
                        ++count;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Same count for members whose Online value is PeerOffline.
        /// </summary>
        public ulong NumOfflinePeers(ulong teamUniqueId)
        {
            lock (_peerLock)
            {
                ulong count = 0;
                foreach (KeyValuePair<ulong, Peer> kvp in _peers)
                {
                    if (kvp.Value.Online == (uint)PeerOffline.PeerOffline
                    &&  kvp.Value.Teams.Contains(teamUniqueId)
                    &&  kvp.Value.UniqueId != LocalPeerUniqueId())
                    {
                        ++count;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Read from settings on every call, so it follows whatever the settings currently hold.
        /// </summary>
        public ulong LocalPeerUniqueId()
        {
            return _eventManager.Settings.UserUniqueId;
        }

        /// <summary>
        /// Returns 0 with ServerNotConnected when offline. Otherwise the error is set to Success,
        /// then replaced by the command's result, and the command's size value is returned even
        /// when the command failed.
        /// </summary>
        public ulong GetStoredFileSize()
        {
            if (!IsOnline())
            {
                _eventManager.SetLastError(P2PError.ServerNotConnected);
                return 0;
            }

            GetStoredFileSize command = new GetStoredFileSize(_eventManager.Server, _eventManager.Settings.UserUniqueId);
            _eventManager.SetLastError(P2PError.Success);
            P2PError errorCode = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            _eventManager.SetLastError(errorCode);
            return command.StoredFileSizeResponse;
        }

        /// <summary>
        /// These accessors read settings directly; nothing is cached in this class.
        /// </summary>
        public string LocalPeerUsername()
        {
            return _eventManager.Settings.UserName;
        }

        public string LocalPeerEmail()
        {
            return _eventManager.Settings.Email;
        }

        public string PrivateKey()
        {
            return _eventManager.Settings.PrivateKey;
        }

        /// <summary>
        /// Each subscription helper adds to a public delegate field. Init clears
        /// OnlineEventHandlers and PeerChangeHandlers, so subscribers to those should register
        /// after Init.
        /// </summary>
        public void RegisterPeerEvents(PeerEventHandler handler)
        {
            PeerChangeHandlers += handler;
        }

        public void SubscribeToPeerDeleted(PeerEventHandler handler)
        {
            PeerDeletedHandlers += handler;
        }
 
        public void SubscribeToPeerAddedToTeam(PeerTeamEventHandler handler)
        {
            TeamPeerAddedHandlers += handler;
        }

        public void SubscribeToPeerRemovedFromTeam(PeerTeamEventHandler handler)
        {
            TeamPeerDeletedHandlers += handler;
        }

        public void SubscribeToTeamTypeChanged(TeamEventHandler handler)
        {
            TeamTypeChangedHandlers += handler;
        }

        public void RegisterLocalPeerCreatedEvent(PeerEventHandler handler)
        {
            LocalPeerCreatedEventHandlers += handler;
        }

        /// <summary>
        /// A null delegate means there are no subscribers, and nothing is raised.
        /// </summary>
        public void OnPeerChange(Peer peer)
        {
            if (PeerChangeHandlers != null)
            {
                PeerChangeHandlers(peer);
            }
        }

        /// <summary>
        /// Nothing is raised when the peer or team is null.
        /// </summary>
        public void OnPeerAddedToTeam(Peer peer, Team team)
        {
            if (team != null && peer != null && TeamPeerAddedHandlers != null)
            {
                TeamPeerAddedHandlers(peer, team);
            }
        }
        public void OnPeerRemovedFromTeam(Peer peer, Team team)
        {
            if (team != null && peer != null && TeamPeerDeletedHandlers != null)
            {
                TeamPeerDeletedHandlers(peer, team);
            }
        }

        /// <summary>
        /// Nothing is raised when the team is null.
        /// </summary>
        public void OnTeamTypeChanged(Team team)
        {
            if (team != null && TeamTypeChangedHandlers != null)
            {
                TeamTypeChangedHandlers(team);
            }
        }

        /// <summary>
        /// Subscribers run while the peer is still in the cache, and only then is it removed. The
        /// local peer's entry is never removed here.
        /// </summary>
        public void OnPeerDeleted(Peer peer)
        {
            if (peer != null)
            {
                if (PeerDeletedHandlers != null)
                {
                    PeerDeletedHandlers(peer);
                }
                lock(_peerLock)
                {
                    if (peer.UniqueId != LocalPeerUniqueId())
                    {
                        _peers.Remove(peer.UniqueId);
                    }
                }
            }
        }

        /// <summary>
        /// Strips the team id from every cached peer and drops peers left with no team, except the
        /// local peer. If peer 8 belonged only to team 3, deleting team 3 removes peer 8 as well.
        /// Removal is deferred to the second loop because a dictionary cannot be modified while it
        /// is being enumerated.
        /// </summary>
        public void OnTeamDeleted(ulong uniqueId)
        {
            var peersToDelete = new List<ulong>();
            foreach (KeyValuePair<ulong, Peer> kvp in _peers)
            {
                kvp.Value.Teams.Remove(uniqueId);
                if (kvp.Value.Teams.Count == 0 && kvp.Value.UniqueId != LocalPeerUniqueId())
                {
                    peersToDelete.Add(kvp.Key);
                }
            }

            // Not interested in other peers that are no long on any team
            foreach (ulong id in peersToDelete)
            {
                _peers.Remove(id);
            }
            _teams.Remove(uniqueId);
            // The same registry refresh that OnTeamCreated performs after adding a team.
            Team.UpdateRegistry();

        }

        /// <summary>
        /// Same pattern as the other subscription helpers. Init clears OnlineEventHandlers.
        /// </summary>
        public void RegisterOnlineNotification(Action handler)
        {
            OnlineEventHandlers += handler;
        }

        public void RegisterOfflineNotification(Action handler)
        {
            OfflineEventHandlers += handler;
        }

        // Notifications from the server handler
        public void OnOnline()
        {
            // The flag is set before the handlers run, so IsOnline already returns true inside
            // them. Pending custom data is then pushed, and rights are checked for every cached
            // team.
            _online = true;
            if (OnlineEventHandlers != null)
            {
                OnlineEventHandlers();
            }
            // Sends team custom data marked CustomDataUpdatePending and clears the mark.
            ExecuteCustomDataUpdates();
            foreach (KeyValuePair<ulong, Team> kvp in _teams)
            {
                kvp.Value.VerifyUserRights();
            }
        }

        /// <summary>
        /// Clears the online flag, notifies subscribers, and flags every peer for discovery so
        /// GetPeerThatNeedsDiscovering returns each of them again.
        /// </summary>
        public void OnOffline()
        {
            _online = false;
            if (OfflineEventHandlers != null)
            {
                OfflineEventHandlers();
            }
            // Recheck all peers offline when we reconnect
            foreach (KeyValuePair<ulong, Peer> kvp in _peers)
            {
                kvp.Value.NeedsDiscovering = true;
            }

        }

        /// <summary>
        /// Reflects only the OnOnline and OnOffline notifications, not _eventManager.IsConnected.
        /// </summary>
        public bool IsOnline()
        {
            return _online;
        }

        /// <summary>
        /// Adds a newly created team to the cache, re-dispatched with the team as the only argument
        /// when needed. All steps run under _teamLock, so readers never see the team without its
        /// folder registration.
        /// </summary>
        public void OnTeamCreated(Team team)
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[] { team });
                _eventManager.CallInThread(packet);
                return;
            }
            lock (_teamLock)
            {
                _teams[team.UniqueId] = team;
                // Registers the team's share path with the event manager under the team id.
                _eventManager.AddFolderChange(team.UniqueId, team.SharePath);
                Team.UpdateRegistry(); // Need to update registry when new Teams are created.  Some overlay icons rely on this.
                // Update the LocalPeers list of teams
                Peer localPeer;
                // If cached, the local peer gains membership with the team's peer custom data and
                // receives a PeerChanged GUI update.
                if (GetPeer(out localPeer, LocalPeerUniqueId()))
                {
                    localPeer.AddToTeam(team.UniqueId, team.TeamPeerCustomData);
                    localPeer.UpdateGUI(EventType.PeerChanged, 0, null);
                }

                UpdateSharedFolderXmlStatus();
            }
        }

        /// <summary>
        /// Remaps share paths whose folder is missing but exists on the drive the program runs
        /// from. The first three characters of SharePath are dropped and replaced by that drive's
        /// root. For example, E:\Share with the program on F:\ checks F:\Share, and when that
        /// exists the team is updated with F:\.
        /// </summary>
        public void UpdateSharedFoldersOnRemovableDrives()
        {
            var rootPath = Process.GetCurrentProcess().MainModule.FileName;
            rootPath = Path.GetPathRoot(rootPath);
            lock (_teamLock)
            {
                foreach (KeyValuePair<ulong, Team> kvp in _teams)
                {
                    if (!Directory.Exists(kvp.Value.SharePath) && Directory.Exists(rootPath + kvp.Value.SharePath.Substring(3)))
                    {
                        kvp.Value.UpdateRemovableDriveSharePath(rootPath);
                    }
                }
            }
        }

        /********************
         **** GUI/Polling ****
         ********************/
        public void RefreshGuiAllPeers()
        {
            // Queues one PeerChanged command per cached peer, then notifies once so the GUI
            // handles them together.
            foreach (KeyValuePair<ulong, Peer> kvp in _peers)
            {
                kvp.Value.AddToGuiCommands(EventType.PeerChanged);
            }
            _eventManager.GuiWorkerComm.NotifySubscriber();
        }
        /***********************
         **** Generic Stuff ****
         ***********************/
        public void DeleteAccount()
        {
            // Wipes every table that holds account, team, file, message and invitation data, then
            // resets account options. It re-dispatches with no arguments when needed.
            // DeletePeerFromServer calls this after the local account is deleted on the server.
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[] { });
                _eventManager.CallInThread(packet);
                return;
            }
            var query = new Query(null);
            query.Execute("delete from file");
            query.Execute("delete from peer");
            query.Execute("delete from team");
            query.Execute("delete from teampeer");
            query.Execute("delete from folder");
            query.Execute("delete from problemfile");
            // Ignore rows whose team id is 0 are kept; only team-scoped entries are deleted.
            query.Execute("delete from ignore where teamuniqueid > 0");
            query.Execute("delete from notshared");
            query.Execute("delete from pendingfile");
            query.Execute("delete from message");
            query.Execute("delete from messagerecipient");
            query.Execute("delete from invitation");
            // The options rows are updated rather than deleted, so they remain for later writes.
            // Identity, licensing and message counters are reset, and the name, device, address
            // and email text fields become empty strings.
            query.Execute("update options set value = 0 where name = 'UserUniqueId'");
            query.Execute("update options set value = 0 where name = 'LastMessageId'");
            query.Execute("update options set value = 0 where name = 'TrialFinish'");
            query.Execute("update options set value = 0 where name = 'RegistrationExpired'");
            query.Execute("update options set value = 0 where name = 'TrialExpired'");
            query.Execute("update options set value = 0 where name = 'Registered'");
            query.Execute("update options set value = 0 where name = 'ActivationExpiry'");
            query.Execute("update options set value = 0 where name = 'ActivationKey'");
            query.Execute("update options set value = 55556 where name = 'PeerListeningPort'");
            query.Execute("update options set value = 1 where name = 'TryOtherListeningPorts'");
            query.Execute("update options set value = 1 where name = 'NextMessageUniqueId'");
            query.Execute("Update Options set value = '' where name in ('UserName', 'DeviceName', 'IPAddress', 'Email')");
        }
        /// <summary>
        /// Requires a live server connection and returns an empty string with ServerNotConnected
        /// otherwise. The command runs over a new connection from ConnectionManager and waits up to
        /// MaxMethodWait, and its response text is returned whatever the error.
        /// </summary>
        public string GetAccountInfo(bool returnCustomData = false, bool returnInvitationUsers = false)
        {
            if (!_eventManager.IsConnected())
            {
                _eventManager.SetLastError(P2PError.ServerNotConnected, "Must be online to return account info for current peer.");
                return "";
            }

            var command = new AccountInfoPersistent(_eventManager.Server, LocalPeerUniqueId(), _eventManager.Settings.Email, returnCustomData, returnInvitationUsers);
            Connection.Callback callback = new Connection.Callback();
            command.GetCallback(ref callback);
            callback.ClassName = command.GetType().Name;
            ConnectionManager.Instance.GetNewServerConnection(command);
            P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            _eventManager.SetLastError(error);
            return command.GetResponse();
        }

        /// <summary>
        /// Needs no existing session: the command carries the server public key, the default key
        /// and the credentials, and runs over a new connection.
        /// </summary>
        public string GetAccountInfo(string email, string password, bool returnCustomData = false, bool returnInvitationUsers = false)
        {
            var command = new AccountInfoNew(_eventManager.Settings.ServerPublicKey, _eventManager.Settings.DefaultKey, email, password, returnCustomData, returnInvitationUsers);
            ConnectionManager.Instance.GetNewServerConnection(command);
            P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            _eventManager.SetLastError(error);
            return command.GetResponse();
        }

        /// <summary>
        /// Runs the account-creation request synchronously and then disconnects. Success is judged
        /// by whether settings now hold a non-zero UserUniqueId, not by the return value of
        /// PerformSyncOperation.
        /// </summary>
        public bool CreateLocalPeerAccount(string email, string username, string password, string device, bool existingPeer, bool deletePrevious)
        {
            var command = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.ADD_USER_ACCOUNT, 0);
            var userInfo = new HTTP_USER_INFO();
            userInfo.Email = email;
            userInfo.Name = username;
            userInfo.Password = password;
            userInfo.Device = device;
            userInfo.Existing = existingPeer;
            userInfo.DeletePrevious = deletePrevious;
            command.SetHTTPUserInfo(userInfo);

            command.PerformSyncOperation(false);
            command.Disconnect();
            command.Complete = true;

            return _eventManager.Settings.UserUniqueId != 0;
        }

        /// <summary>
        /// Returns the result of the synchronous check. existingUser chooses between checking an
        /// existing account and a new one, as IsValidAccount shows by passing true.
        /// </summary>
        public bool CheckEmail(string email, string password, bool existingUser)
        {
            var userInfo = new HTTP_USER_INFO();
            userInfo.Email = email;
            userInfo.Password = password;
            userInfo.Existing = existingUser;

            var command = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.CHECK_USER_ACCOUNT, 0);
            command.SetHTTPUserInfo(userInfo);

            bool found = command.PerformSyncOperation(false);
            command.Disconnect();
            command.Complete = true;
            return found;
        }

        /// <summary>
        /// The server response is written into the caller's XmlDocument, which must be non-null.
        /// The wait is bounded by MaxMethodWait.
        /// </summary>
        public bool GetTeamsAndDevices(string username, string password, XmlDocument doc)
        {
            var userInfo = new HTTP_USER_INFO();
            userInfo.Name = username;
            userInfo.Password = password;

            var command = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.GET_TEAMS_AND_DEVICES, 0);
            command.SetHTTPUserInfo(userInfo);
            command.SetXmlResponseDoc(doc);

            bool found = command.PerformSyncOperation(false, _eventManager.Settings.MaxMethodWait);
            command.Disconnect();
            command.Complete = true;
            return found;
        }

        /// <summary>
        /// ServerCommand.Create chooses between the New and Persistent command types. Deleting the
        /// local peer successfully also wipes the local database through DeleteAccount and logs off
        /// if still connected.
        /// </summary>
        public bool DeletePeerFromServer(ulong deletePeerUniqueId)
        {
            var command = ServerCommand.Create<DeletePeerNew, DeletePeerPersistent, ulong, ulong>(_eventManager, LocalPeerUniqueId(), deletePeerUniqueId);
            P2PError result = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            _eventManager.SetLastError(result);
            if (deletePeerUniqueId == LocalPeerUniqueId() && result == P2PError.Success)
            {
                DeleteAccount(); // Delete DB
                if (_eventManager.IsConnected())
                {
                    _eventManager.Logoff();
                }
            }

            return result == P2PError.Success;
        }

        /// <summary>
        /// Success or failure is also recorded through SetLastError.
        /// </summary>
        public bool SendConfirmationEmail()
        {
            var command = ServerCommand.Create<SendConfirmationEmailNew, SendConfirmationEmailPersistent>(_eventManager);
            P2PError result = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            _eventManager.SetLastError(result);
            return result == P2PError.Success;
        }

        /// <summary>
        /// Delegates to CheckEmail with existingUser set to true.
        /// </summary>
        public bool IsValidAccount(string email, string password)
        {
            return CheckEmail(email, password, true);
        }

        /// <summary>
        /// If ConnectionManager cannot provide a connection, ServerTransactionDisconnected is
        /// recorded and false returned. Otherwise the result is whether the command succeeded.
        /// </summary>
        public bool DoesUserExist(string email)
        {
            ServerCommand userExistsCommand = new DoesUserExist(_eventManager.Settings.ServerPublicKey, _eventManager.Settings.DefaultKey, email);
            if (ConnectionManager.Instance.GetNewServerConnection(userExistsCommand))
            {
                P2PError error = userExistsCommand.SynchronousExecute(_eventManager);
                _eventManager.SetLastError(error);
                return error == P2PError.Success;
            }
            _eventManager.SetLastError(P2PError.ServerTransactionDisconnected);
            return false;
        }

        /// <summary>
        /// Deletes the received invitation for the team addressed to the local email and queues an
        /// InvitationDeleted GUI event. The subscriber is notified even when no invitation was
        /// found.
        /// </summary>
        public void DeleteReceivedInvitation(ulong teamUniqueId)
        {
            Invitation receivedInvitation;
            if (GetInvitationCopy(out receivedInvitation, teamUniqueId, LocalPeerEmail()))
            {
                receivedInvitation.Delete();
                InvitationDeletedEvent deletedInvitationEvent = new InvitationDeletedEvent();
                deletedInvitationEvent.Event = EventType.InvitationDeleted;
                deletedInvitationEvent.TeamUniqueId = teamUniqueId;
                _eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(deletedInvitationEvent);
            }
            _eventManager.GuiWorkerComm.NotifySubscriber();
        }

        /// <summary>
        /// No GUI event is raised for sent invitations.
        /// </summary>
        public void DeleteSentInvitation(ulong teamUniqueId, string email)
        {
            Invitation sentInvitation;
            if (GetInvitationCopy(out sentInvitation, teamUniqueId, email))
            {
                sentInvitation.Delete();
            }
        }

        /// <summary>
        /// Writes one Root element per team with its escaped share path and an empty File entry.
        /// The overlay reader uses this to mark shared folders.
        /// </summary>
        public void UpdateSharedFolderXmlStatus()
        {
            if (!_updateSharedFolderXmlFile)
            {
                return;
            }
            var filename = Path.Combine(Utilities.GetConfigFolder(), "SharedFolderOverlays.xml");
            // FileMode.Create truncates an existing file, so the list is rebuilt from scratch each
            // time.
            using (FileStream fileStr = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite))
            using (StreamWriter writer = new StreamWriter(fileStr))
            {
                writer.WriteLine("<Files>");
                Dictionary<ulong, Team> teams;
                GetCopyOfAllTeams(out teams);
                foreach (var teamEntry in teams)
                {
                    writer.WriteLine("<Root Path=\"" + Utilities.FixXml(teamEntry.Value.SharePath) + "\">");
                    writer.WriteLine("\t<File Name=\"\" />");
                    writer.WriteLine("</Root>");

                }
                writer.WriteLine("</Files>");
                fileStr.Flush();
            }
        }

        /// <summary>
        /// Sets custom data on the cached local peer and sends it with UpdatePeer. If the local
        /// peer is not cached, InvalidParameterError is recorded instead.
        /// </summary>
        public bool UpdateLocalPeerCustomData(string customData)
        {
            P2PError result = P2PError.Success;
            Peer peer;
            if (GetPeer(out peer, LocalPeerUniqueId()))
            {
                peer.CustomData = customData;
                result = new UpdatePeer(peer, _eventManager).SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
                _eventManager.SetLastError(result);
            }
            else
            {
                _eventManager.SetLastError(P2PError.InvalidParameterError, "Local peer not found in local database.");
            }
            return result == P2PError.Success;
        }

        /// <summary>
        /// Returns true only when SaF is enabled and at least two online peers of the team have
        /// CanConnectTo equal to DC_CANT_CONNECT. Three online peers with only one of them
        /// unreachable give false.
        /// </summary>
        public bool ShouldStoreFile(ulong teamUniqueId)
        {
            if (!_eventManager.Settings.SaFEnabled)
            {
                return false;
            }
            List<ulong> onlinePeers;
            GetOnlinePeers(teamUniqueId, out onlinePeers, Peer.PeerConnectionType.DC_CANT_CONNECT);
            if (onlinePeers.Count >= 2)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whether the license command succeeded; no error is recorded here.
        /// </summary>
        public bool LicenseUser(string licenseKey, string expiryDate)
        {
            var command = new LicenseUser(_eventManager.Server, LocalPeerUniqueId(), licenseKey, expiryDate);
            return command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait) == P2PError.Success;
        }

        /// <summary>
        /// Maps a FileOperation to its name for log lines. Any value not listed gives
        /// "&lt;unknown&gt;".
        /// </summary>
        private string FileOpearionAsString(FileOperation operation)
        {
            string opString = "<unknown>";
            switch (operation)
            {
            case FileOperation.AddOperation:
                opString = "AddOperation";
                break;
            case FileOperation.DeleteOperation:
                opString = "DeleteOperation";
                break;
            case FileOperation.ModifyOperation:
                opString = "ModifyOperation";
                break;
            case FileOperation.MoveOperation:
                opString = "MoveOperation";
                break;
            case FileOperation.RenameOperation:
                opString = "RenameOperation";
                break;
            case FileOperation.UnsetReadOnlyOperation:
                opString = "UnsetReadOnlyOperation";
                break;
            }
            return opString;
        }

        /// <summary>
        /// Builds an IllegalFileChange GUI event. Every kind except unset read-only is delivered to
        /// the GUI immediately.
        /// </summary>
        public void RaiseIllegalChange(string fileName, FileOperation operation, ulong teamUId)
        { 
            IllegalFileChangeEvent illegalEvent = new IllegalFileChangeEvent();
            illegalEvent.Event = EventType.IllegalFileChange;
            illegalEvent.FileName = fileName;
            illegalEvent.Operation = operation;
            illegalEvent.TeamUniqueId = teamUId;
            // Utilities.IsReadOnly() is a test of the read only attribute on the file, returning
            // true if it is set. When we get an Unset read-only operation it usually means that 
            // FileTracker has updated the read only attribute, so we would expect a "true" from this test.
            // Unfortunately, there seems to be a delay between these events occurring and the flag actually
            // being set so we need a workaround.
            // The approach we will take here is to put the unset read-only events in a queue and send them
            // to the GUI after a second.
            if (operation == FileOperation.UnsetReadOnlyOperation)
            {
                _unsetReadOnlyQueue.Enqueue(illegalEvent);
                // Each new event restarts the one-second timer, so a burst of events is checked
                // together one second after the last of them.
                SetUnsetReadOnlyTimer(1000);
                Logger.DebugOutput("Queued illegal read-only modification on " + fileName);
            }
            else
            {
                _eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(illegalEvent);
                _eventManager.GuiWorkerComm.NotifySubscriber();
                Logger.DebugOutput("IllegalFileChangeEvent - Filename: " + fileName + "   Operation: "
                                    + FileOpearionAsString(operation) + "   Team: " + teamUId);
            }
        }

        /// <summary>
        /// Queues a NetworkSizeWarning GUI event immediately and logs it.
        /// </summary>
        public void RaiseNetworkSizeWarning(string fileName, FileOperation operation, ulong teamUId)
        { 
            NetworkSizeWarningEvent sizeWarningEvent = new NetworkSizeWarningEvent();
            sizeWarningEvent.Event = EventType.NetworkSizeWarning;
            sizeWarningEvent.FileName = fileName;
            sizeWarningEvent.Operation = operation;
            sizeWarningEvent.TeamUniqueId = teamUId;
            _eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(sizeWarningEvent);
            _eventManager.GuiWorkerComm.NotifySubscriber();
            Logger.DebugOutput("NetworkSizeWarningEvent - Filename: " + fileName + "   Operation: "
                                + FileOpearionAsString(operation) + "   Team: " + teamUId);
        }

        /// <summary>
        /// Same as the warning, with a NetworkSizeExceeded event.
        /// </summary>
        public void RaiseNetworkSizeExceeded(string fileName, FileOperation operation, ulong teamUId)
        {
            NetworkSizeExceededEvent sizeExceededEvent = new NetworkSizeExceededEvent();
            sizeExceededEvent.Event = EventType.NetworkSizeExceeded;
            sizeExceededEvent.FileName = fileName;
            sizeExceededEvent.Operation = operation;
            sizeExceededEvent.TeamUniqueId = teamUId;
            _eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(sizeExceededEvent);
            _eventManager.GuiWorkerComm.NotifySubscriber();
            Logger.DebugOutput("NetworkSizeExceededEvent - Filename: " + fileName + "   Operation: "
                                + FileOpearionAsString(operation) + "   Team: " + teamUId);
        }

        /// <summary>
        /// Decides edit permission from the file's team rights. ModifyOwn allows only files created
        /// by the local peer, ReadOnly allows nothing, and any other value is treated as full
        /// rights.
        /// </summary>
        public bool CanModify(File file)
        {
            if (file.GetTeam().Rights == UserRights.ModifyOwn)
            {
                if (IsOwnedByLocalPeer(file))
                {
                    return true;
                }
                return false;
            }
            else if (file.GetTeam().Rights == UserRights.ReadOnly)
            {
                return false;
            }
            return true; // Full rights
        }

        /// <summary>
        /// True exactly when the file's creator id equals the local peer id.
        /// </summary>
        public bool IsOwnedByLocalPeer(File file)
        {
            if (file.CreatorPeerUniqueId != LocalPeerUniqueId())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A missing folder or a read-only team gives false. Otherwise the folder counts as owned
        /// only when CanModify is true for every file directly in it, so an empty folder gives
        /// true.
        /// </summary>
        public bool FolderOwnedByLocalPeer(ulong folderUniqueId)
        {
            if (_fileManager.GetFolder(folderUniqueId) == null)
            {
                return false;
            }
            // Folder should have been created by local peer - or a non-ModifyOwn user
            if(GetTeam(_fileManager.GetFolder(folderUniqueId).TeamUniqueId).Rights == UserRights.ReadOnly)
            {
                // Reached only when the team's rights are ReadOnly.
                return false;
            }
            // Only the one folder id is passed, so only files in that folder are checked.
            var uniqueIds = new List<ulong>();
            uniqueIds.Add(folderUniqueId);
            List<File> files;
            _fileManager.GetFilesInFolders(out files, uniqueIds);
            foreach(File file in files)
            {
                if (!CanModify(file))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Team id 0 is rejected with ObjectNotRetrieved, and a missing connection with
        /// ServerNotConnected.
        /// </summary>
        public void SetOthersRights(string email, ulong teamUniqueId)
        {
            if (teamUniqueId == 0)
            {
                _eventManager.SetLastError(P2PError.ObjectNotRetrieved);
                return;
            }
            if (!_eventManager.IsConnected())
            {
                _eventManager.SetLastError(P2PError.ServerNotConnected);
                return;
            }
            P2PError error = new SetRights<ServerConnection>(teamUniqueId, _eventManager.Server, email, UserRights.ModifyOwn).SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            // The second SetRights call grants FullAccess, and only its result is recorded as the
            // last error.
            error = new SetRights<ServerConnection>(teamUniqueId, _eventManager.Server, email, UserRights.FullAccess).SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            _eventManager.SetLastError(error);
        }

        /// <summary>
        /// A Team holding only its UniqueId is enough for RemovePeerNew, which runs over a new
        /// server connection.
        /// </summary>
        public void RemoveOtherPeerFromTeam(ulong teamUniqueId, ulong peerUniqueId)
        {
            var team = new Team(_eventManager, _fileManager) { UniqueId = teamUniqueId };
            ServerCommand command = new RemovePeerNew(team, _eventManager.Settings.ServerPublicKey, peerUniqueId, this);
            ConnectionManager.Instance.GetNewServerConnection(command);
            command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
        }

        /// <summary>
        /// Like RemoveOtherPeerFromTeam, builds a Team holding only the id, here to request
        /// deletion on the server.
        /// </summary>
        public void DeleteOtherTeam(ulong teamUniqueId)
        {
            var team = new Team(_eventManager, _fileManager) { UniqueId = teamUniqueId };
            team.DeleteFromServer();
        }

        /// <summary>
        /// Stops at the first team whose share folder is missing and records MissingSharedFolder
        /// with that path. It returns true only when every folder exists.
        /// </summary>
        public bool CheckSharedFolders()
        {
            lock (_teamLock)
            {
                foreach (KeyValuePair<ulong, Team> kvp in _teams)
                {
                    if (!Directory.Exists(kvp.Value.SharePath))
                    {
                        _eventManager.SetLastError(P2PError.MissingSharedFolder, kvp.Value.SharePath);
                        return false;
                    }
                }
            }
            return true;
        }

        public string ConfigFolder()
        {
            return _configFolder;
        }

        /// <summary>
        /// Requires a connection. The server's error description is passed along with the error
        /// code.
        /// </summary>
        public bool SetAdditionalEmails(string emailAddresses)
        {
            if (!_eventManager.IsConnected())
            {
                _eventManager.SetLastError(P2PError.ServerNotConnected, "Must be online to set additional emails.");
                return false;
            }

            var command = new SetAdditionalEmails(_eventManager.Server, LocalPeerEmail(), emailAddresses);
            P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            _eventManager.SetLastError(error, command.ServerErrorDescription());
            return error == P2PError.Success;
        }

        /// <summary>
        /// Reads the option that OnAdditionalEmails stores.
        /// </summary>
        public string GetAdditionalEmails()
        {
            return _eventManager.GetOption("AdditionalEmails");
        }


        // Private methods
        private void ExecuteCustomDataUpdates()
        {
            // Runs from OnOnline. A pending team pushes its current CustomData, clears the mark
            // and is saved, so a later reconnect does not send it again.
            lock (_teamLock)
            {
                foreach (KeyValuePair<ulong, Team> kvp in _teams)
                {
                    Team team = kvp.Value;
                    if (team.CustomDataUpdatePending)
                    {
                        team.UpdateCustomData(team.CustomData);
                        team.CustomDataUpdatePending = false;
                        team.Save();
                    }
                }
            }
        }

        /// <summary>
        /// Stores the team membership record sent by the server. If it concerns the local peer, the
        /// cached team's rights are updated as well. ulong.Parse throws when an id attribute is
        /// missing, because GetAttribute then returns an empty string.
        /// </summary>
        private void OnTeamUserChange(XmlElement element)
        {
            var teamPeer = new TeamPeer();
            teamPeer.TeamUniqueId = ulong.Parse(element.GetAttribute("TeamUniqueId"));
            teamPeer.PeerUniqueId = ulong.Parse(element.GetAttribute("UserUniqueId"));
            teamPeer.CustomData = element.GetAttribute("CustomData");
            // Rights arrive as text. They are parsed as long, narrowed to int, then cast to the
            // enum.
            UserRights rights = (UserRights)(int)long.Parse(element.GetAttribute("Rights"));
            teamPeer.Rights = rights;
            teamPeer.Save();

            if (teamPeer.PeerUniqueId == LocalPeerUniqueId())
            {
                // GetTeam returns null for an unknown team, in which case no team is updated.
                Team team = GetTeam(teamPeer.TeamUniqueId);
                if (team != null)
                {
                // UpdateReadOnlyFiles runs only when the rights actually changed, which avoids
                // touching every file on repeated identical messages.
                bool readOnlyChange = false;
                if (team.Rights != rights)
                {
                    // If this is a change for local peer
                    readOnlyChange = true;
                }
                team.Rights = rights;
                if (readOnlyChange)
                {
                    team.UpdateReadOnlyFiles(); // Make all files read-only if user is read only
                }
                team.Save();
                }
            }
            // The GUI is refreshed for any cached peer named in the message, local or not.
            Peer peer;
            if (GetPeer(out peer, teamPeer.PeerUniqueId))
            {
                peer.UpdateGUI(EventType.PeerChanged, teamPeer.TeamUniqueId, null);
            }
        }

        // When an email confirmation is accepted
        private void OnEmailConfirmed(XmlElement element)
        {
            // Forwards the confirmed email to the GUI as an EmailConfirmed event.
            string email = element.GetAttribute("Email");
            EmailConfirmedEvent emailEvent = new EmailConfirmedEvent();
            emailEvent.Event = EventType.EmailConfirmed;
            emailEvent.Email = email;
            _eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(emailEvent);
            _eventManager.GuiWorkerComm.NotifySubscriber();
        }

        // When invitation is rejected
        // <INVITE_REJECTED Email="" TeamUniqueId="" />
        private void OnInvitationRejected(XmlElement element)
        {
            // Forwards the rejecting email and team id to the GUI.
            var inviteRejectedEvent = new InvitationRejectedEvent();
            inviteRejectedEvent.Event = EventType.InvitationRejected;
            inviteRejectedEvent.Email = element.GetAttribute("Email");
            inviteRejectedEvent.TeamUniqueId = ulong.Parse(element.GetAttribute("TeamUniqueId"));
            _eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(inviteRejectedEvent);
            _eventManager.GuiWorkerComm.NotifySubscriber();
        }

        // When our invitation is deleted
        // <INVITE_DELETED TeamUniqueId="" />
        private void OnInvitationDeleted(XmlElement element)
        {
            // Reuses DeleteReceivedInvitation, which also queues the GUI event.
            var teamUniqueId = ulong.Parse(element.GetAttribute("TeamUniqueId"));
            DeleteReceivedInvitation(teamUniqueId);
        }

        // When a user confirms an additional email we get a new list back
        private void OnAdditionalEmails(XmlElement xml)
        {
            // Leading and trailing semicolons are trimmed before the list is stored, so ";a;b;"
            // becomes "a;b".
            var emails = xml.GetAttribute("AdditionalEmails");
            emails = emails.Trim(';');
            _eventManager.SetOption("AdditionalEmails", emails);
        }

        // These are special message types that just return status about something
        private void ProcessPeerServerData(XmlElement element)
        {
            // The whole lookup-or-create runs under _peerLock, so two messages for the same new id
            // cannot each create a peer.
            lock (_peerLock)
            {
                var uniqueId = ulong.Parse(element.GetAttribute("UniqueId"));
                Logger.DebugOutput("WorkspaceManager.ProcessTeamServerData() - peer id " + uniqueId);
                Peer peer;
                if (GetPeer(out peer, uniqueId))
                {
                    // The peer already exists in the teams, so this has to be a status update - Peer belongs to multiple teams
                    peer.ProcessServerData(element); // Pass in XML to perform updates
                }
                else
                {
                    // Our peer doesn't exist so - we belong to your team now!
                    peer = new Peer(_eventManager, this);
                    // The new peer is placed in the cache before ProcessServerData fills it, with
                    // fields set from the XML.
                    _peers[uniqueId] = peer;
                    peer.ReadOnlyCopy = false;
                    peer.ProcessServerData(element); // Pass in XML to perform updates
                }
            }
        }

        /// <summary>
        /// Known teams apply the update themselves. An unknown id is only logged, and no team is
        /// created.
        /// </summary>
        private void ProcessTeamServerData(XmlElement element)
        {
            ulong uniqueId = ulong.Parse(element.GetAttribute("UniqueId"));
            Team team = GetTeam(uniqueId);
            if (team != null)
            {
                team.ProcessServerData(element); // Pass in XML to perform updates
                return;
            }
            else
            {
                Logger.Add("WorkspaceManager.ProcessTeamServerData - No team for uniqueid " + uniqueId, true);
            }
        }

        /// <summary>
        /// Public because the INVITE handler re-dispatches through reflection. Invitations for
        /// teams already in the cache are ignored.
        /// </summary>
        public void ProcessInvitation(XmlElement element)
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[] { element });
                _eventManager.CallInThread(packet);
                return;
            }
            // ulong.Parse throws on a missing or non-numeric attribute.
            ulong teamUniqueId = ulong.Parse(element.GetAttribute("TeamUniqueId"));
            if (GetTeam(teamUniqueId) != null)
            {
                // Invitation for existing team - ignore it
                return;
            }
            var invite = new InvitationEvent();
            invite.Event = EventType.InvitationReceived;
            invite.Team = element.GetAttribute("Team");
            invite.User = element.GetAttribute("User");
            invite.Invitation = new Invitation(_eventManager);
            invite.Invitation.TeamUniqueId = ulong.Parse(element.GetAttribute("TeamUniqueId"));
            invite.Invitation.HostName = invite.User;
            invite.Invitation.TeamName = invite.Team;
            invite.Invitation.RecipientEmail = _eventManager.Settings.Email;
            // TeamCustomData arrives encoded and compressed, and is decoded before it is stored.
            // The size fields are parsed as long, and SizeLimitAction is narrowed to int for the
            // enum cast.
            invite.Invitation.TeamCustomData = Utilities.DecodeDecompress(element.GetAttribute("TeamCustomData"));
            invite.Invitation.CustomData = element.GetAttribute("CustomData");
            invite.Invitation.SizeLimit = long.Parse(element.GetAttribute("SizeLimit"));
            invite.Invitation.SizeUsed = long.Parse(element.GetAttribute("SizeUsed"));
            invite.Invitation.SizeWarningPercent = long.Parse(element.GetAttribute("SizeWarningPercent"));
            invite.Invitation.SizeLimitAction = (OverSizeAction)(int)long.Parse(element.GetAttribute("SizeLimitAction"));
            invite.Invitation.Save();
            // The invitation is saved before the GUI is told, so the GUI can read it back from the
            // database.
            _eventManager.GuiWorkerComm.LockPushNotify(invite);
        }

        /// <summary>
        /// Removes the membership only when both the team and the peer are cached; otherwise the
        /// message is dropped.
        /// </summary>
        private void ProcessUserRemoved(XmlElement element)
        {
            ulong teamUniqueId = ulong.Parse(element.GetAttribute("TeamUniqueId"));
            ulong userUniqueId = ulong.Parse(element.GetAttribute("UserUniqueId"));
            Team team = GetTeam(teamUniqueId);
            Peer peer;
            if (team != null && GetPeer(out peer, userUniqueId))
            {
                peer.RemoveFromTeam(team.UniqueId);
            }
        }

        /// <summary>
        /// Always cancels any pending callback first. A positive delay schedules
        /// IllegalReadOnlyTimer, and zero or less only cancels.
        /// </summary>
        private void SetUnsetReadOnlyTimer(int milliseconds)
        {
            _eventManager.TimerCallback.CancelCallback(ref _unsetReadOnlyTimerCancellationToken);
            if (milliseconds > 0)
            {
                _unsetReadOnlyTimerCancellationToken = _eventManager.TimerCallback.AddCallback(milliseconds, IllegalReadOnlyTimer);
            }
        }
        // Timer event handler.  Process all the queued read only events
        private void IllegalReadOnlyTimer()
        {
            // Drains every queued event. An event reaches the GUI only if its team is gone or the
            // file is still not read-only after the delay. Otherwise the change was the expected
            // attribute update and is dropped silently.
            while (_unsetReadOnlyQueue.Count != 0)
            {
                IllegalFileChangeEvent readOnlyEvent = _unsetReadOnlyQueue.Dequeue();
                Team team = GetTeam(readOnlyEvent.TeamUniqueId);
                if (team == null || !Utilities.IsReadOnly(team.SharePath + readOnlyEvent.FileName))
                {
                    _eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(readOnlyEvent);
                    _eventManager.GuiWorkerComm.NotifySubscriber();
                    Logger.DebugOutput("IllegalFileChangeEvent - Filename: " + readOnlyEvent.FileName + "   Operation: UnsetReadOnlyOperation   Team: " + readOnlyEvent.TeamUniqueId);
                }
            }
        }
    }
}
