using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Threading;
using System.Net.Sockets;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;


#if ANDROID
#endif

namespace WELVAVIA.X
{
	/// <summary>
	/// Manages all WELVAVIA teams, peers and events.
	/// </summary>
	public class WorkspaceManager
	{
		private bool _online = false;
		private bool _updateSharedFolderXmlFile = false;

		private Dictionary<ulong, Peer> _peers = null;
		private object _peerLock;

		private Dictionary<ulong, Team> _teams = null;
		private object _teamLock;

		private object _discoverPeerLock;

		private List<Tuple<string, string, string>> _unsentStats = null;

		private FileManager _fileManager = null;

		/// <summary>
		/// Entity for saving data in local database.
		/// </summary>
		private EventManager _eventManager = null;

		// These paths need to be cached, because they're accessed from different
		// threads in different spaces.
		private string _configFolder;

		public PeerEventHandler PeerChangeHandlers = null;
		public PeerEventHandler PeerDeletedHandlers = null;

		public PeerTeamEventHandler TeamPeerAddedHandlers = null;
		public PeerTeamEventHandler TeamPeerDeletedHandlers = null;

		public TeamEventHandler TeamTypeChangedHandlers = null;

		public PeerEventHandler LocalPeerCreatedEventHandlers = null;

		public Action OnlineEventHandlers = null;
		public Action OfflineEventHandlers = null;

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

		/// <summary>
		/// Loads teams and peers from the local database and registers the server notification handlers.
		/// </summary>
		/// <param name="updateSharedFolderXmlFile">If set to <c>true</c> the shared folder status file is maintained.</param>
		/// <param name="fileManager">The file manager.</param>
		public void Init(bool updateSharedFolderXmlFile, FileManager fileManager)
		{
			_configFolder = Utilities.GetConfigFolder();
			_updateSharedFolderXmlFile = updateSharedFolderXmlFile;
			_fileManager = fileManager;

			_teams = new Dictionary<ulong, Team>();

			EntityVector<TeamEntity> teamEntities = new EntityVector<TeamEntity>();
			teamEntities.RetrieveRecordsWhere(string.Empty);

			SortedSet<string> shareRoots = new SortedSet<string>();

			foreach(TeamEntity teamEntity in teamEntities)
			{
				Team team = new Team(_eventManager, _fileManager);
				team.Copy(teamEntity);
				team.ReadOnlyCopy = false;

				_teams[team.UniqueId] = team;

				string root = Path.GetPathRoot(team.SharePath);
				if(string.IsNullOrEmpty(root) == false)
					shareRoots.Add(root);
			}

			_peers = new Dictionary<ulong, Peer>();

			EntityVector<PeerEntity> peerEntities = new EntityVector<PeerEntity>();
			peerEntities.RetrieveRecordsWhere(string.Empty);

			foreach(PeerEntity peerEntity in peerEntities)
			{
				Peer peer = new Peer(_eventManager, this);
				peer.Copy(peerEntity);
				peer.LoadTeams();
				peer.ReadOnlyCopy = false;

				_peers[peer.UniqueId] = peer;
			}

			_eventManager.Server.RegisterObjectHandler("PEER", new ServerConnection.ObjectEventHandler(ProcessPeerServerData));
			_eventManager.Server.RegisterObjectHandler("USER_REMOVED", new ServerConnection.ObjectEventHandler(ProcessUserRemoved));
			_eventManager.Server.RegisterObjectHandler("INVITE", new ServerConnection.ObjectEventHandler(ProcessInvitation));
			_eventManager.Server.RegisterObjectHandler("TEAM", new ServerConnection.ObjectEventHandler(ProcessTeamServerData));
			_eventManager.Server.RegisterObjectHandler("TEAM_USER", new ServerConnection.ObjectEventHandler(OnTeamUserChange));
			_eventManager.Server.RegisterObjectHandler("EMAIL_CONFIRMED", new ServerConnection.ObjectEventHandler(OnEmailConfirmed));
			_eventManager.Server.RegisterObjectHandler("INVITE_REJECTED", new ServerConnection.ObjectEventHandler(OnInvitationRejected));
			_eventManager.Server.RegisterObjectHandler("INVITE_DELETED", new ServerConnection.ObjectEventHandler(OnInvitationDeleted));
			_eventManager.Server.RegisterObjectHandler("ADDITIONAL_EMAILS", new ServerConnection.ObjectEventHandler(OnAdditionalEmails));

			OnlineEventHandlers = null;
			PeerChangeHandlers = null;

			foreach(string root in shareRoots)
			{
				DriveInfo drive = new DriveInfo(root);
				long freeSpace = drive.TotalFreeSpace;
				Logger.DebugOutput(root + ": TotalFreeSpace = " + freeSpace);
			}

			string shareFile = Path.Combine(_configFolder, "SharedFolderOverlays.xml");
			if(_updateSharedFolderXmlFile && System.IO.File.Exists(shareFile))
			{
				UpdateSharedFolderXmlStatus();
			}
		}

		/// <summary>
		/// Returns the locally installed peer's unique id.
		/// </summary>
		/// <returns>Local peer unique id.</returns>
		public ulong LocalPeerUniqueId()
		{
			return _eventManager.Settings.UserUniqueId;
		}

		/// <summary>
		/// Returns a peer with the specified unique id.
		/// </summary>
		/// <param name="peer">Contains a pointer to the retrieved peer if it exists.</param>
		/// <param name="peerUniqueId">The unique id to find.</param>
		/// <returns>True if the peer was retrieved.</returns>
		public bool GetPeer(out Peer peer, ulong peerUniqueId)
		{
			peer = null;

			lock(_peerLock)
			{
				if(_peers.ContainsKey(peerUniqueId) == true)
				{
					peer = _peers[peerUniqueId];
					return true;
				}
			}
			
			return false;
		}

		public bool GetPeers(out List<Peer> peers, List<ulong> peerUniqueIds)
		{
			peers = new List<Peer>();
			
			lock(_peerLock)
			{
				foreach (ulong peerUniqueId in peerUniqueIds) 
				{
					if(_peers.ContainsKey(peerUniqueId) == true)
						peers.Add (_peers [peerUniqueId]);
				}
			}

			return (peers.Count != 0);
		}

		/// <summary>
		/// Returns a copy of the specified peer entity as a peer.
		/// </summary>
		/// <param name="peer">Contains a copy of the retrieved peer if the call succeeds.</param>
		/// <param name="copy">The peer entity to copy.</param>
		/// <returns>True if the peer was retrieved.</returns>
		public bool GetPeerCopy(out Peer peer, PeerEntity copy)
		{
			peer = new Peer(_eventManager, this);
			peer.Copy(copy);

			return true;
		}

		public bool GetPeerCopy(out Peer peer, ulong peerUniqueId)
		{
			peer = null;

			lock(_peerLock)
			{
				if(_peers.ContainsKey(peerUniqueId) == true)
				{
					peer = new Peer(_eventManager, this);
					peer.Copy(_peers[peerUniqueId]);

					return true;
				}
				else
					return false;
			}
		}

		public bool GetPeerCopy(out Peer peer, string email)
		{
			peer = null;
			
			lock(_peerLock)
			{
				foreach(KeyValuePair<ulong, Peer> item in _peers)
				{
					if(item.Value.Email == email)
					{
						peer = new Peer(_eventManager, this);
						peer.Copy(item.Value);
						
						return true;
					} 
				}

				return false;
			}
		}

		public Team GetTeamCopy(ulong teamUniqueId)
		{
			lock(_teamLock)
			{
				if(_teams.ContainsKey(teamUniqueId) == true)
				{
					Team team = new Team(_eventManager, _fileManager);
					team.Copy(_teams[teamUniqueId]);

					return team;
				}
				else
					return null;
			}
		}

		/// <summary>
		/// Gets the specified team.
		/// </summary>
		/// <returns>The team if it was found, null otherwise.</returns>
		/// <param name="teamUniqueId">The ID of the requested team.</param>
		public Team GetTeam(ulong teamUniqueId)
		{	
			lock(_teamLock)
			{
				if(_teams.ContainsKey(teamUniqueId) == true)
				{
					return _teams[teamUniqueId];
				}
			}

			return null;
		}

		public void GetTeamCopy(out Team team, TeamEntity teamEntity)
		{
			team = new Team(_eventManager, _fileManager);
			team.Copy(teamEntity);
		}

		public bool GetTeamCopy(out Team team, string teamName)
		{
			if(_eventManager.PerformIocpCrossThreadCall() == true)
			{
				object[] objects = {null, teamName};
				
				CompletionPacket packet = 
					new CompletionPacket(CompletionPacketType.CrossThreadCall, 
					                     System.Reflection.MethodBase.GetCurrentMethod(),
					                     this, objects);
				
				bool ret = (bool)_eventManager.CallInThread(packet);
				
				team = (Team)objects[0];
				
				return ret;
			}
			
			// May throw - caller must catch
			team = new Team(_eventManager, _fileManager);
			return team.Retrieve(teamName);
		}

		/// <summary>
		/// Gets a copy of the specified invitation.
		/// </summary>
		/// <returns>True if the invitation was retrieved.</returns>
		/// <param name="invitation">Contains a copy of the invitation.</param>
		/// <param name="copy">The invitation entity to copy.</param>
		public bool GetInvitationCopy(out Invitation invitation, InvitationEntity copy)
		{
			invitation = new Invitation(_eventManager);
			invitation.Copy(copy);

			return true;
		}

		public bool GetInvitationCopy(out Invitation invitation, ulong teamUniqueId, string recipientName)
		{
			if(_eventManager.PerformIocpCrossThreadCall() == true)
			{
				object[] objects = {null, teamUniqueId, recipientName};

				CompletionPacket packet = 
					new CompletionPacket(CompletionPacketType.CrossThreadCall, 
				                     	System.Reflection.MethodBase.GetCurrentMethod(),
				                     this, objects);

				bool ret = (bool)_eventManager.CallInThread(packet);

				invitation = (Invitation)objects[0];
				
				return ret;
			}

			// May throw - caller must catch
			invitation = new Invitation(_eventManager);
			
			return invitation.Retrieve(teamUniqueId, recipientName);
		}

		/// <summary>
		/// Gets the next peer that needs discovering so we can spread our contact information.
		/// </summary>
		/// <returns>True if a peer needs discovering, false otherwise.</returns>
		/// <param name="peer">If true, the peer retrieved with contains valid data.</param>
		public bool GetPeerThatNeedsDiscovering(out Peer peer)
		{
			// Do full discovery disregarding teams, because there could be a
			// device on the network that has not yet discovered this device
			// even the teams don't match
			peer = null;

			lock(_discoverPeerLock)
			lock(_peerLock)
			{
				foreach(KeyValuePair<ulong, Peer> item in _peers)
				{
					// Check first to avoid creating a peer if not needed
					if(item.Value.NeedsDiscovering && item.Key != _eventManager.Settings.UserUniqueId && item.Value.Online == 1)
					{
						GetPeer(out peer, item.Key);
						item.Value.NeedsDiscovering = false;
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the entire collection of peers.
		/// </summary>
		/// <param name="peers">A dictionary keyed by the peer unique id and valued by peer.</param>
		public void GetAllPeers(out Dictionary<ulong, Peer> peers)
		{
			lock(_peerLock)
			{
				peers = new Dictionary<ulong, Peer>();

				peers = _peers;
			}
		}

		/// <summary>
		/// Returns the peers associated with a specific team.
		/// </summary>
		/// <param name="peers">A list of the peers on the team.</param>
		/// <param name="teamUniqueId">Team unique id.</param>
		public void GetPeers(out List<Peer> peers, ulong teamUniqueId)
		{
			lock(_peerLock)
			{
				peers = new List<Peer>();

				foreach(KeyValuePair<ulong, Peer> item in _peers)
				{
					if(item.Value.IsOnTeam(teamUniqueId) == true)
					{
						peers.Add(item.Value);
					}
				}
			}
		}

		/// <summary>
		/// Returns the entire collection of peers.
		/// </summary>
		/// <param name="peers">A dictionary keyed by the peer unique id and valued by peer.</param>
		public void GetCopyOfAllPeers(out Dictionary<ulong, Peer> peers)
		{
			lock(_peerLock)
			{
				peers = new Dictionary<ulong, Peer>();

				foreach(KeyValuePair<ulong, Peer> item in _peers)
				{
					Peer peer = new Peer(_eventManager, this);
					peer.Copy(item.Value);
					
					peers[peer.UniqueId] = peer;
				}
			}
		}

		/// <summary>
		/// Returns the peers associated with a team only.
		/// </summary>
		/// <param name="peers">A dictionary keyed by the peer unique id and valued by peer.</param>
		/// <param name="teamUniqueId">Team unique id.</param>
		public void GetCopyOfAllPeers(out Dictionary<ulong, Peer> peers, ulong teamUniqueId)
		{
			lock(_peerLock)
			{
				peers = new Dictionary<ulong, Peer>();
				
				foreach(KeyValuePair<ulong, Peer> item in _peers)
				{
					if(item.Value.IsOnTeam(teamUniqueId) == true)
					{
						Peer peer = new Peer(_eventManager, this);
						peer.Copy(item.Value);

						peers[peer.UniqueId] = peer;
					}
				}
			}
		}

		/// <summary>
		/// Returns the entire collection of teams.
		/// </summary>
		/// <param name="teams">A dictionary keyed by the team unique id and valued by team.</param>
		public void GetCopyOfAllTeams(out Dictionary<ulong, Team> teams)
		{
			lock(_teamLock)
			{
				teams = new Dictionary<ulong, Team>();

				foreach(KeyValuePair<ulong, Team> item in _teams)
				{
					Team team = new Team(_eventManager, _fileManager);
					team.Copy(item.Value);
					
					teams[item.Key] = team;
				}
			}
		}

		public void GetAllTeams(out Dictionary<ulong, Team> teams)
		{
			lock(_teamLock)
			{
				teams = _teams;
			}
		}

		public void GetTeamUniqueIds(out List<ulong> teamUniqueIds)
		{
			if(_eventManager.PerformIocpCrossThreadCall() == true)
			{
				object[] objects = new object[1];
				
				CompletionPacket packet = 
					new CompletionPacket(CompletionPacketType.CrossThreadCall, 
				                     	System.Reflection.MethodBase.GetCurrentMethod(),
				                     this, objects);
				
				_eventManager.CallInThread(packet);
				
				teamUniqueIds = (List<ulong>)objects[0];
				
				return;
			}
			
			teamUniqueIds = new List<ulong>();
			
			Query query = new Query(null);

			IEnumerable<ItemID> iuids = query.GetListID("Select UniqueId as Value From Team");
			foreach (ItemID iuid in iuids) 
			{
				teamUniqueIds.Add ((ulong)iuid.Value);
			}
		}

		public void GetCopyOfAllReceivedInvitations(out List<Invitation> invitations)
		{
			if(_eventManager.PerformIocpCrossThreadCall() == true)
			{
				object[] objects = new object[1];
				
				CompletionPacket packet = 
					new CompletionPacket(CompletionPacketType.CrossThreadCall, 
				                     	System.Reflection.MethodBase.GetCurrentMethod(),
				                     this, objects);
				
				_eventManager.CallInThread(packet);
				
				invitations = (List<Invitation>)objects[0];
				
				return;
			}
			
			invitations = new List<Invitation>();
			
			// type == 0 -> invitations sent
			// type == 1 -> invitations received
			
			EntityVector<InvitationEntity> invitationEntities = new EntityVector<InvitationEntity>();
			invitationEntities.RetrieveRecordsWhere("Where I.Type = " + 1);
			
			foreach(InvitationEntity invitationEntity in invitationEntities)
			{
				Invitation invitation;
				if(GetInvitationCopy(out invitation, invitationEntity) == true)
				{
					invitations.Add(invitation);
				}
			}
		}

		public void GetCopyOfAllSentInvitations(out List<Invitation> invitations)
		{
			if(_eventManager.PerformIocpCrossThreadCall() == true)
			{
				object[] objects = new object[1];
				
				CompletionPacket packet = 
					new CompletionPacket(CompletionPacketType.CrossThreadCall, 
				                     	System.Reflection.MethodBase.GetCurrentMethod(),
				                     this, objects);
				
				_eventManager.CallInThread(packet);
				
				invitations = (List<Invitation>)objects[0];
				
				return;
			}
			
			invitations = new List<Invitation>();
			
			// type == 0 -> invitations sent
			// type == 1 -> invitations received
			
			EntityVector<InvitationEntity> invitationEntities = new EntityVector<InvitationEntity>();
			invitationEntities.RetrieveRecordsWhere("Where I.Type = " + 0);
			
			foreach(InvitationEntity invitationEntity in invitationEntities)
			{
				Invitation invitation;
				if(GetInvitationCopy(out invitation, invitationEntity) == true)
				{
					invitations.Add(invitation);
				}
			}
		}

		public void InsertStat(string key, string description)
		{
			if(_eventManager.PerformIocpCrossThreadCall() == true)
			{
				CompletionPacket packet = 
					new CompletionPacket(CompletionPacketType.CrossThreadCall, 
					                     System.Reflection.MethodBase.GetCurrentMethod(),
					                     this, key, description);
				
				_eventManager.AsyncCallInThread(packet);
				
				return;
			}
			
			_unsentStats.Add(new Tuple<string, string, string>("Insert", key, description));
		}

		public void UpdateStat(string key, string description, bool insertIfChanged)
		{
			if(_eventManager.PerformIocpCrossThreadCall() == true)
			{
				CompletionPacket packet = 
					new CompletionPacket(CompletionPacketType.CrossThreadCall, 
					                     System.Reflection.MethodBase.GetCurrentMethod(),
					                     this, key, description, insertIfChanged);
				
				_eventManager.AsyncCallInThread(packet);
				
				return;
			}

			if(insertIfChanged)
				_unsentStats.Add(new Tuple<string, string, string>("InsertReplace", key, description));
			else
				_unsentStats.Add(new Tuple<string, string, string>("Update", key, description));
		}

		public void SaveStats()
		{
			if(_eventManager.PerformIocpCrossThreadCall() == true)
			{
				CompletionPacket packet = 
					new CompletionPacket(CompletionPacketType.CrossThreadCall, 
					                     System.Reflection.MethodBase.GetCurrentMethod(),
					                     this);
				
				_eventManager.AsyncCallInThread(packet);
				
				return;
			}

			ServerCommand cmd;
			
			if(IsOnline() == false)
			{
				cmd = new SaveStatisticNew(
                           _eventManager.Settings.ServerPublicKey, 
                           LocalPeerUniqueId(), 
		                   _unsentStats);
				
				ConnectionManager.Instance.GetNewServerConnection(cmd);
			}
			else
			{
				cmd = new SaveStatisticPersistent(_eventManager.Server, LocalPeerUniqueId(), _unsentStats);
				cmd.Execute ();
			}

			_unsentStats.Clear();
		}

		public bool ProcessInvitation(string filename, out Invitation invitation)
		{
			invitation = null;

			if (_eventManager.IsConnected() == false)
			{
				_eventManager.SetLastError(P2PError.ServerNotConnected);
				return false;
			}

			try
			{
				using (FileStream file = new FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
				{
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.Load(file);

					// Should only be one invitation element per file
					XmlElement element = (XmlElement)doc.GetElementsByTagName("invitation")[0];

					if (element == null)
					{
						Logger.Add("No 'invitation' element in xml file " + filename, true, false);
						return false;
					}

					invitation = new Invitation(_eventManager);

					invitation.InviteId = element.GetAttribute("InviteId");

					AssociateEmailInvitation assoiicateEmail = new AssociateEmailInvitation(invitation, _eventManager.Server, LocalPeerUniqueId());
					P2PError error = assoiicateEmail.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
					_eventManager.SetLastError(error);
					if(invitation.TeamUniqueId == 0)
					{
						Logger.Add ("Invitation TeamUniqueId not received from server.", true, false);
						return false;
					}

					invitation.RecipientEmail = _eventManager.Settings.Email;
					invitation.Save();

					return error == P2PError.Success;
				}
			}
			catch (XmlException e)
			{
				Logger.Add("Unable to parse xml file " + filename + ". Error: " + e.Message, true, false);
				return false;
			}
			catch (Exception e)
			{
				Logger.Add("Error parsing xml file " + filename + ". Error: " + e.Message, true, false);
				return false;
			}
		}

		/// <summary>
		/// Creates the local peer's peer object.
		/// </summary>
		/// <param name="localPeer">A Peer object containing valid data.</param>
		public void CreateLocalPeer(PeerEntity localPeer)
		{
			Peer peer = new Peer(_eventManager, this);
			peer.Copy(localPeer);
			peer.ReadOnlyCopy = false;
			
			peer.Save(true);

			_peers[peer.UniqueId] = peer;
			
			_eventManager.IgnoredObjects.LoadIgnoredObjects();

			// If a callback is registered, invoke it.
			if(LocalPeerCreatedEventHandlers != null)
				LocalPeerCreatedEventHandlers(peer);
		}

		/// <summary>
		/// Creates a team as the host, on the WELVAVIA server and then locally..
		/// </summary>
		/// <param name="teamEntity">A team object containing valid data.</param>
		public Team CreateTeam(TeamEntity teamEntity, string teamPeerCustomData)
		{
			Team team = new Team(_eventManager, _fileManager);
			team.Copy(teamEntity);
			team.ReadOnlyCopy = false;
			team.TeamPeerCustomData = teamPeerCustomData;
			team.New = true;

			team.Rights = UserRights.FullAccess;
			
			if(team.CreateOnServer() == false)
			{
				team = null;
			}

			return team;
		}

		public Team GetTeamFromPath(string path)
		{
			lock(_teamLock)
			{
				foreach(KeyValuePair<ulong, Team> entry in _teams)
				{
					if(path.Length > entry.Value.SharePath.Length &&
					   entry.Value.SharePath + Utilities.DirectorySeparator == path.Substring(0, entry.Value.SharePath.Length + 1))
					{
						return entry.Value;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Joins a team as a peer after recieving an invitation.
		/// </summary>
		/// <param name="teamEntity">A team object containing valid data.</param>
		public Team AcceptInvitation(TeamEntity teamEntity, string teamPeerCustomData, bool response)
		{
			Team team = new Team(_eventManager, _fileManager);
			team.Copy(teamEntity);
			team.ReadOnlyCopy = false;
			team.TeamPeerCustomData = teamPeerCustomData;
			team.New = true;

			if(team.AcceptInvitation(response) == true)
			{
				if(response == false)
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
		/// Obtains the list of peers to send files to on a team.
		/// </summary>
		/// <param name="teamUniqueId">Teams to query.</param>
		/// <param name="peers">List of peers to send to.</param>
		public void GetOnlinePeers(ulong teamUniqueId, out List<ulong> peers, Peer.PeerConnectionType connect)
		{
			SortedSet<ulong> teams = new SortedSet<ulong>();
			teams.Add(teamUniqueId);

			GetOnlinePeers(teams, out peers, connect);
		}
		
		public void GetOnlinePeers(ulong teamUniqueId, out List<ulong> peers, ConnectionType connect)
		{
			GetOnlinePeers(teamUniqueId, out peers, Peer.ConvertToPeerConnectionType(connect));
		}

		/// <summary>
		/// Obtains the list of peers to send files to on a team.
		/// </summary>
		/// <param name="teams">Teams to query.</param>
		/// <param name="peers">List of peers to send to.</param>
		public void GetOnlinePeers(SortedSet<ulong> teams, out List<ulong> peers, Peer.PeerConnectionType connect)
		{
			lock(_peerLock)
			{
				peers = new List<ulong>();

				foreach(ulong teamUniqueId in teams)
				{
					foreach(KeyValuePair<ulong, Peer> item in _peers)
					{
						if(item.Value.Teams.Contains(teamUniqueId) == true && item.Value.Online == 1 && (item.Value.IsLocalPeer() == false))
						{
							if(connect == Peer.PeerConnectionType.DC_UNKNOWN ||
							   item.Value.CanConnectTo == connect || 
							   (connect == Peer.PeerConnectionType.DC_STUNT_CONNECT && item.Value.GetBestConnectionType() == ConnectionType.StuntRequestConnection))
							{
								peers.Add(item.Key);
							}
						}
					}
				}

				peers = peers.Distinct().ToList();
			}
		}

		/// <summary>
		/// Obtains the list of peers to not send files to on a team.
		/// </summary>
		/// <param name="teamUniqueId">Team to query.</param>
		/// <param name="peers">List of peers to not send to.</param>
		public void GetOfflinePeers(ulong teamUniqueId, out List<Peer> peers)
		{
			lock(_peerLock)
			{
				peers = new List<Peer>();

				foreach(KeyValuePair<ulong, Peer> item in _peers)
				{
					// not connected
					if(item.Value.Teams.Contains(teamUniqueId) == true && item.Value.Online == 0 && item.Value.UniqueId != LocalPeerUniqueId())
					{
						peers.Add(item.Value);
					}
				}
			}
		}

		/// <summary>
		/// Returns the number of online peers on a team.
		/// </summary>
		/// <returns>The number of online peers.</returns>
		/// <param name="teamUniqueId">Team to query.</param>
		public ulong NumOnlinePeers(ulong teamUniqueId)
		{
			lock(_peerLock)
			{
				ulong count = 0;

				foreach(KeyValuePair<ulong, Peer> item in _peers)
				{
					if(item.Value.Online == 1 && item.Value.Teams.Contains(teamUniqueId) == true && item.Value.UniqueId != LocalPeerUniqueId())
					{
						count++;
					}
				}

				return count;
			}
		}

		/// <summary>
		/// Returns the number of offline peers on a team.
		/// </summary>
		/// <returns>The number of offline peers.</returns>
		/// <param name="teamUniqueId">Team to query.</param>
		public ulong NumOfflinePeers(ulong teamUniqueId)
		{
			lock(_peerLock)
			{
				ulong count = 0;

				foreach(KeyValuePair<ulong, Peer> item in _peers)
				{
					if(item.Value.Online == 0 && item.Value.Teams.Contains(teamUniqueId) == true && item.Value.UniqueId != LocalPeerUniqueId())
					{
						count++;
					}
				}

				return count;
			}
		}

		/// <summary>
		/// Returns the amount of local disk space being managed.
		/// </summary>
		/// <returns>The disk space used.</returns>
		public ulong GetStoredFileSize()
		{
			if (IsOnline () == false) 
			{
				_eventManager.SetLastError(P2PError.ServerNotConnected);
				return 0;
			}

			GetStoredFileSize command = new GetStoredFileSize(_eventManager.Server, _eventManager.Settings.UserUniqueId);
			_eventManager.SetLastError(P2PError.Success);
			P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
			_eventManager.SetLastError(error);

			return command.StoredFileSizeResponse;
		}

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

		public void OnPeerChange(Peer peer)
		{
			if(PeerChangeHandlers != null)
				PeerChangeHandlers(peer);
		}
		
		public void OnPeerAddedToTeam(Peer peer, Team team)
		{
			if(team != null && peer != null)
				if(TeamPeerAddedHandlers != null)
					TeamPeerAddedHandlers(peer, team);
		}
		
		public void OnPeerRemovedFromTeam(Peer peer, Team team)
		{
			if(team != null && peer != null)
				if(TeamPeerDeletedHandlers != null)
					TeamPeerDeletedHandlers(peer, team);
		}

		public void OnTeamTypeChanged(Team team)
		{
			if(team != null)
				if(TeamTypeChangedHandlers != null)
					TeamTypeChangedHandlers(team);
		}

		public void OnPeerDeleted(Peer peer)
		{
			if(peer != null)
			{
				if(PeerDeletedHandlers != null)
					PeerDeletedHandlers(peer);

				lock(_peerLock)
				{
					// Don't delete the local peer
					if(peer.UniqueId != LocalPeerUniqueId())
					{
						_peers.Remove(peer.UniqueId);
					}
				}
			}
		}

		public void OnTeamDeleted(ulong uniqueId)
		{
			List<ulong> removePeers = new List<ulong>();

			lock(_peerLock)
			{
				foreach(KeyValuePair<ulong, Peer> item in _peers)
				{
					item.Value.Teams.Remove(uniqueId);

					// Find any peers that need to be deleted as well because they are no longer part
					// of a team and aren't the local machine
					if(item.Value.Teams.Count == 0 &&
					   item.Value.UniqueId != LocalPeerUniqueId())
						removePeers.Add(item.Key);
				}

				foreach(ulong item in removePeers)
					_peers.Remove(item);
			}
			
			lock(_teamLock)
				_teams.Remove(uniqueId);
			Team.UpdateRegistry();
		}

		public void RegisterOnlineNotification(Action handler)
		{
			OnlineEventHandlers += handler;
		}
		
		public void RegisterOfflineNotification(Action handler)
		{
			OfflineEventHandlers += handler;
		}

		public void OnOnline()
		{
			_online = true;

			if (OnlineEventHandlers != null) 
			{
				OnlineEventHandlers();
			}

			ExecuteCustomDataUpdates ();

			foreach(KeyValuePair<ulong, Team> item in _teams)
			{
				Team team = item.Value;

				team.VerifyUserRights();
			}
		}

		public void OnOffline()
		{
			_online = false;

			if (OfflineEventHandlers != null) 
			{
				OfflineEventHandlers();
			}

			foreach(KeyValuePair<ulong, Peer> item in _peers)
			{
				item.Value.NeedsDiscovering = true;
			}
		}
		
		public bool IsOnline()
		{
			return _online;
		}

		public bool CheckSharedFolders()
		{
			lock(_teamLock)
			{
				foreach(KeyValuePair<ulong, Team> item in _teams)
				{
					if(Directory.Exists(item.Value.SharePath) == false)
					{
						_eventManager.SetLastError(P2PError.MissingSharedFolder, item.Value.SharePath);
						return false;
					}
				}

				return true;
			}
		}

		/// <summary>
		/// Called when a team is created.
		/// </summary>
		/// <param name="team">The created team.</param>
		public void OnTeamCreated(Team team)
		{
			if(_eventManager.PerformIocpCrossThreadCall() == true)
			{
				CompletionPacket packet = 
					new CompletionPacket(CompletionPacketType.CrossThreadCall, 
					                     System.Reflection.MethodBase.GetCurrentMethod(),
					                     this, team);
				
				_eventManager.CallInThread(packet);
				
				return;
			}
			
			lock(_teamLock)
			{
				_teams[team.UniqueId] = team;
				
				_eventManager.AddFolderChange(team.UniqueId, team.SharePath);

				Team.UpdateRegistry();

				Peer peer;
				if(GetPeer(out peer, LocalPeerUniqueId()) == true)
				{
					peer.AddToTeam(team.UniqueId, team.TeamPeerCustomData);
					peer.UpdateGUI(EventType.PeerChanged, 0, null);
				}

				UpdateSharedFolderXmlStatus();
			}
		}

		public string ConfigFolder()
		{
			return _configFolder;
		}

		/// <summary>
		/// Prunes old share directory based on drive letter, if we are using a removable USB Drive,
		/// sets it to the new drive.  We can't rely on the drive letters being the same.
		/// </summary>
		public void UpdateSharedFoldersOnRemovableDrives()
		{
			Process currentProcess = Process.GetCurrentProcess();
			string exePath = currentProcess.MainModule.FileName;
			
			// Change file path to relative, so it can be molded into the new share folder
			exePath = Path.GetPathRoot(exePath);
			
			lock(_teamLock)
			{
				// For every team, mold it
				foreach(KeyValuePair<ulong, Team> item in _teams)
				{
					if(Directory.Exists(item.Value.SharePath) == false &&
					   Directory.Exists(exePath + item.Value.SharePath.Substring(3)) == true)
					{
						// We could be running from different drive, so update path to be relative
						item.Value.UpdateRemovableDriveSharePath(exePath);
					}
				}
			}
		}

		public void RefreshGuiAllPeers()
		{
			foreach(KeyValuePair<ulong, Peer> item in _peers)
			{
				item.Value.AddToGuiCommands(EventType.PeerChanged, 0, null);
			}
			
			_eventManager.GuiWorkerComm.NotifySubscriber();
		}

		public void DeleteAccount()
		{
			if(_eventManager.PerformIocpCrossThreadCall() == true)
			{
				CompletionPacket packet = 
					new CompletionPacket(CompletionPacketType.CrossThreadCall, 
				                     	System.Reflection.MethodBase.GetCurrentMethod(),
				                     this);
				
				_eventManager.CallInThread(packet);
				
				return;
			}

			Query query = new Query(null);

			query.Execute("delete from file");
			query.Execute("delete from peer");
			query.Execute("delete from team");
			query.Execute("delete from teampeer");
			query.Execute("delete from folder");
			query.Execute("delete from problemfile");
			query.Execute("delete from ignore where teamuniqueid > 0");
			query.Execute("delete from notshared");
			query.Execute("delete from pendingfile");
			query.Execute("delete from message");
			query.Execute("delete from messagerecipient");
			query.Execute("delete from invitation");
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

		public string GetAccountInfo(bool returnCustomData = false, bool returnInvitationUsers = false)
		{
			if (_eventManager.IsConnected() == false)
			{
				_eventManager.SetLastError(P2PError.ServerNotConnected, "Must be online to return account info for current peer.");
				return string.Empty;
			}
			
			ServerCommand command = new AccountInfoPersistent(_eventManager.Server, LocalPeerUniqueId(), _eventManager.Settings.Email, returnCustomData, returnInvitationUsers);
			
			Connection.Callback callback = new Connection.Callback();
			command.GetCallback(ref callback);
			
			callback.ClassName = command.GetType().Name;
			
			ConnectionManager.Instance.GetNewServerConnection(command as ServerCommand);
			
			P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
			_eventManager.SetLastError(error);
			
			return command.GetResponse();
		}

		public string GetAccountInfo(string email, string password, bool returnCustomData = false, bool returnInvitationUsers = false)
		{
			ServerCommand command = new AccountInfoNew(
           _eventManager.Settings.ServerPublicKey, 
           _eventManager.Settings.DefaultKey,
                                                       email, password,
			                                           returnCustomData, returnInvitationUsers);
			
			ConnectionManager.Instance.GetNewServerConnection(command as ServerCommand);
			P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);

			_eventManager.SetLastError(error);
			return command.GetResponse();
		}

		/// <summary>
		/// Creates the local peer's account on the server.
		/// </summary>
		public bool CreateLocalPeerAccount(string email, string username, string password, string device, bool existingPeer, bool deletePrevious)
		{
			ServerUpdate update = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.ADD_USER_ACCOUNT, 0);
			HTTP_USER_INFO user = new HTTP_USER_INFO{ Email = email, Name = username, Password = password, Device = device, Existing = existingPeer, DeletePrevious = deletePrevious };
			update.SetHTTPUserInfo(user);
			update.PerformSyncOperation(false, 0);
			update.Disconnect(SocketShutdown.Send);
			update.Complete = true;
			
			return _eventManager.Settings.UserUniqueId != 0;
		}

		/// <summary>
		/// Checks the user account with the specified email and password on the server.
		/// </summary>
		public bool CheckEmail(string email, string password, bool existingUser)
		{
			HTTP_USER_INFO user = new HTTP_USER_INFO { Email = email, Password = password, Existing = existingUser };
			ServerUpdate update = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.CHECK_USER_ACCOUNT, 0);
			update.SetHTTPUserInfo(user);
			bool result = update.PerformSyncOperation(false, 0);
			update.Disconnect(SocketShutdown.Send);
			update.Complete = true;
			
			return result;
		}

		/// <summary>
		/// Retrieves the user's teams and devices from the server into the supplied document.
		/// </summary>
		public bool GetTeamsAndDevices(string username, string password, XmlDocument doc)
		{
			HTTP_USER_INFO user = new HTTP_USER_INFO { Name = username, Password = password };
			ServerUpdate update = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.GET_TEAMS_AND_DEVICES, 0);
			update.SetHTTPUserInfo(user);
			update.SetXmlResponseDoc(doc);
			bool result = update.PerformSyncOperation(false, _eventManager.Settings.MaxMethodWait);
			update.Disconnect(SocketShutdown.Send);
			update.Complete = true;

			return result;
		}
		
		public bool DeletePeerFromServer(ulong deletePeerUniqueId)
		{
			ServerCommand command = ServerCommand.Create<DeletePeerNew, DeletePeerPersistent, ulong, ulong>(_eventManager, LocalPeerUniqueId(), deletePeerUniqueId);

			P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
			_eventManager.SetLastError(error);

			if(deletePeerUniqueId == LocalPeerUniqueId() && error == P2PError.Success)
			{
				DeleteAccount();
				
				if(_eventManager.IsConnected() == true)
					_eventManager.Logoff ();
			}

			return (error == P2PError.Success);
		}
		
		public bool SendConfirmationEmail()
		{
			ServerCommand command = ServerCommand.Create<SendConfirmationEmailNew, SendConfirmationEmailPersistent>(_eventManager);

			P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
			_eventManager.SetLastError(error);

			return (error == P2PError.Success);
		}
		
		public bool IsValidAccount(string email, string password)
		{
			return CheckEmail(email, password, true);
		}

		public bool DoesUserExist(string email)
		{
			ServerCommand command = new DoesUserExist(
				_eventManager.Settings.ServerPublicKey, 
				_eventManager.Settings.DefaultKey, 
				email);
			
			if(ConnectionManager.Instance.GetNewServerConnection(command) == true)
			{
				P2PError error = command.SynchronousExecute(_eventManager, 15000);
				
				_eventManager.SetLastError(error);

				return (error == P2PError.Success);
			}
			
			_eventManager.SetLastError(P2PError.ServerTransactionDisconnected);
			return false;
		}
		
		/// <summary>
		/// Delete invitation.
		/// </summary>
		/// <param name="teamUniqueId">Team unique id.</param>
		public void DeleteReceivedInvitation(ulong teamUniqueId)
		{
			Invitation invitation;
			if(GetInvitationCopy(out invitation, teamUniqueId, LocalPeerEmail()) == true)
			{
				invitation.Delete (true);
				
				InvitationDeletedEvent deletedEvent = new InvitationDeletedEvent();
				deletedEvent.Event = EventType.InvitationDeleted;
				deletedEvent.TeamUniqueId = teamUniqueId;
				_eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(deletedEvent);
			}

			_eventManager.GuiWorkerComm.NotifySubscriber();
		}
		
		/// <summary>
		/// Delete invitation.
		/// </summary>
		/// <param name="teamUniqueId">Team unique id.</param>
		public void DeleteSentInvitation(ulong teamUniqueId, string email)
		{
			Invitation invitation;
			if(GetInvitationCopy(out invitation, teamUniqueId, email) == true)
				invitation.Delete (true);
		}

		/// <summary>
		/// Update xml file with status of shared folders.
		/// </summary>
		public void UpdateSharedFolderXmlStatus()
		{
			if(_updateSharedFolderXmlFile == false)
				return;
			
			string configFolder = Utilities.GetConfigFolder();
			
			string shareFile = Path.Combine(configFolder, "SharedFolderOverlays.xml");
			using(FileStream file = new FileStream(shareFile, FileMode.Create, FileAccess.ReadWrite))
			{
				using(StreamWriter writer = new StreamWriter(file))
				{
					writer.WriteLine("<Files>");
					
					// This does NOT use the copy constructor
					Dictionary<ulong, Team> teams;
					GetCopyOfAllTeams(out teams);
					
					foreach(KeyValuePair<ulong, Team> item in teams)
					{
						writer.WriteLine("<Root Path=\"" + Utilities.FixXml(item.Value.SharePath) + "\">");
						writer.WriteLine("\t<File Name=\"\" />");
						writer.WriteLine("</Root>");
					}
					
					writer.WriteLine("</Files>");
					
					file.Flush();
				}
			}
		}
		
		/// <summary>
		/// Updates the local peer's custom data on the WELVAVIA server.
		/// </summary>
		/// <returns>True if the update occurred successfully.</returns>
		/// <param name="customData">Custom data.</param>
		public bool UpdateLocalPeerCustomData(string customData)
		{
			P2PError error = P2PError.Success;

			Peer peer;
			if(GetPeer(out peer, LocalPeerUniqueId()) == true)
			{
				peer.CustomData = customData;
				
				UpdatePeer command = new UpdatePeer(peer, _eventManager);
				error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
				_eventManager.SetLastError(error);
			}
			else
			{
				_eventManager.SetLastError(P2PError.InvalidParameterError, "Local peer not found in local database.");
			}

			return (error == P2PError.Success);
		}

		public bool ShouldStoreFile(ulong teamUniqueId)
		{
			if(_eventManager.Settings.SaFEnabled == false)
				return false;
			
			List<ulong> peers;
			GetOnlinePeers(teamUniqueId, out peers, Peer.PeerConnectionType.DC_CANT_CONNECT);
			
			// If there is another online peer that can not connect we should 
			//store the file on behalf of that peer.
			if(peers.Count >= 2)
				return true;
			else
				return false;
		}
		
		/// <summary>
		/// Licenses a paid for user permanently on the server.
		/// To be used only by admins.
		/// </summary>
		/// <returns><c>true</c>, if user was licensed, <c>false</c> otherwise.</returns>
		public bool LicenseUser(string licenseKey, string expiryDate)
		{
			LicenseUser command = new LicenseUser(_eventManager.Server, LocalPeerUniqueId(), licenseKey, expiryDate);
			P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
			return error == P2PError.Success;
		}

		private string FileOpearionAsString(FileOperation operation)
		{
			string retVal = "<unknown>";

			switch (operation) {
			case FileOperation.AddOperation:
				retVal = "AddOperation";
				break;
			case FileOperation.DeleteOperation:
				retVal = "DeleteOperation";
				break;
			case FileOperation.ModifyOperation:
				retVal = "ModifyOperation";
				break;
			case FileOperation.MoveOperation:
				retVal = "MoveOperation";
				break;
			case FileOperation.RenameOperation:
				retVal = "RenameOperation";
				break;
			case FileOperation.UnsetReadOnlyOperation:
				retVal = "UnsetReadOnlyOperation";
				break;
			}

			return retVal;
		}

		public void RaiseIllegalChange(string fileName, FileOperation operation, ulong teamUId)
		{
			IllegalFileChangeEvent illegalEvent = new IllegalFileChangeEvent();
			illegalEvent.Event = EventType.IllegalFileChange;
			illegalEvent.FileName = fileName;
			illegalEvent.Operation = operation;
			illegalEvent.TeamUniqueId = teamUId;

			// UnsetReadOnlyOperations suffer from a race condition.  Since we immediately set the file
			// back to read-only, we will receive multiple events.  Queueing them and handling them
			// after a short period avoids this.
			if (operation == FileOperation.UnsetReadOnlyOperation) {
				_unsetReadOnlyQueue.Enqueue(illegalEvent);
				SetUnsetReadOnlyTimer(1000);
				Logger.DebugOutput ("Queued illegal read-only modification on " + fileName);
			}
			else {
				_eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(illegalEvent);
				_eventManager.GuiWorkerComm.NotifySubscriber ();
				Logger.DebugOutput ("IllegalFileChangeEvent - Filename: " + fileName + "   Operation: " + FileOpearionAsString (operation) + "   Team: " + teamUId);
			}
		}

		public void RaiseNetworkSizeWarning(string fileName, FileOperation operation, ulong teamUId)
		{
			NetworkSizeWarningEvent sizeEvent = new NetworkSizeWarningEvent();
			sizeEvent.Event = EventType.NetworkSizeWarning;
			sizeEvent.FileName = fileName;
			sizeEvent.Operation = operation;
			sizeEvent.TeamUniqueId = teamUId;
			
			_eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(sizeEvent);
			_eventManager.GuiWorkerComm.NotifySubscriber ();

			Logger.DebugOutput ("NetworkSizeWarningEvent - Filename: " + fileName + "   Operation: " + FileOpearionAsString (operation) + "   Team: " + teamUId);
		}
		
		public void RaiseNetworkSizeExceeded(string fileName, FileOperation operation, ulong teamUId)
		{
			NetworkSizeExceededEvent sizeEvent = new NetworkSizeExceededEvent();
			sizeEvent.Event = EventType.NetworkSizeExceeded;
			sizeEvent.FileName = fileName;
			sizeEvent.Operation = operation;
			sizeEvent.TeamUniqueId = teamUId;
			
			_eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(sizeEvent);
			_eventManager.GuiWorkerComm.NotifySubscriber ();

			Logger.DebugOutput ("NetworkSizeExceededEvent - Filename: " + fileName + "   Operation: " + FileOpearionAsString (operation) + "   Team: " + teamUId);
		}
		
		/// <summary>
		/// Returns true if the file is owned by local peer.
		/// <param name="file">The file in question</param>
		/// </summary>
		public bool IsOwnedByLocalPeer(File file)
		{
			if (file.CreatorPeerUniqueId != LocalPeerUniqueId ())
				return false;
			
			return true;
		}
		
		/// <summary>
		/// Returns true if permission to modify is granted on the team containing the file.
		/// <param name="file">The file in question</param>
		/// </summary>
		public bool CanModify(File file)
		{
			// If the rights are ModifyOwn (can ONLY modify own) then we need to check the file ownership
			if (file.GetTeam ().Rights == UserRights.ModifyOwn) {
				if (IsOwnedByLocalPeer (file))
					return true;
				else
					return false;
				
				// if the rights are ReadOnly then we can't modify
			} else if (file.GetTeam ().Rights == UserRights.ReadOnly) {
				return false;

				// otherwise are ModifyAny or FullAccess and we can modify
			} else {
				return true;
			}
		}

		/// <summary>
		/// Returns true if the a folder is owned by the local peer.
		/// <param name="folderUniqueId">The folder in question</param>
		/// </summary>
		public bool FolderOwnedByLocalPeer(ulong folderUniqueId)
		{
			if(_fileManager.GetFolder(folderUniqueId) == null)
				return false;
			
			if(GetTeam(_fileManager.GetFolder(folderUniqueId).TeamUniqueId).Rights == UserRights.NoAccess)
				return false;
			
			List<ulong> folderUniqueIds = new List<ulong>();
			folderUniqueIds.Add (folderUniqueId);
			List<File> files;
			_fileManager.GetFilesInFolders(out files, folderUniqueIds);
			
			foreach(File file in files)
				if(CanModify (file) == false)
					return false;

			return true;
		}

		/// <summary>
		/// Set the rights of a peer on a team
		/// </summary>
		/// <param name="email">Email.</param>
		/// <param name="teamUniqueId">Team unique identifier.</param>
		public void SetOthersRights(string email, ulong teamUniqueId)
		{
			if(teamUniqueId == 0)
			{
				_eventManager.SetLastError(P2PError.ObjectNotRetrieved);
				return;
			}

			if(_eventManager.IsConnected() == false)
			{
				_eventManager.SetLastError(P2PError.ServerNotConnected);
				return;
			}

			ServerCommand command = new SetRights<ServerConnection>(teamUniqueId, _eventManager.Server, email, UserRights.ModifyOwn, 0);
			P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);

			command = new SetRights<ServerConnection>(teamUniqueId, _eventManager.Server, email, UserRights.FullAccess, 0);
			error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
			_eventManager.SetLastError(error);
		}

		public void RemoveOtherPeerFromTeam(ulong teamUniqueId, ulong peerUniqueId)
		{
			ServerCommand command = new RemovePeerNew(new Team(_eventManager, _fileManager){UniqueId = teamUniqueId}, _eventManager.Settings.ServerPublicKey, peerUniqueId, this);
			
			ConnectionManager.Instance.GetNewServerConnection(command);
			
			command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
		}

		public void DeleteOtherTeam(ulong teamUniqueId)
		{
			Team team = new Team(_eventManager, _fileManager);
			team.UniqueId = teamUniqueId;
			// The callers keep the team and its temporary folder when the server refuses.
			if (!team.DeleteFromServer())
			{
				throw new CError("WorkspaceManager.DeleteOtherTeam()", _eventManager.GetLastErrorDescription());
			}
		}

		public bool SetAdditionalEmails(string emailAddresses)
		{
			if (_eventManager.IsConnected() == false)
			{
				_eventManager.SetLastError(P2PError.ServerNotConnected, "Must be online to set additional emails.");
				return false;
			}

			SetAdditionalEmails command = new SetAdditionalEmails(_eventManager.Server, LocalPeerEmail(), emailAddresses);
			P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
			_eventManager.SetLastError(error, command.ServerErrorDescription());

			return error == P2PError.Success;
		}

		public string GetAdditionalEmails()
		{
			return _eventManager.GetOption("AdditionalEmails");
		}

		private void ExecuteCustomDataUpdates()
		{
			lock(_teamLock)
			{
				foreach(KeyValuePair<ulong, Team> item in _teams)
				{
					Team team = item.Value;
					
					if(team.CustomDataUpdatePending)
					{
						team.UpdateCustomData(team.CustomData, false);
						team.CustomDataUpdatePending = false;
						team.Save();
					}
				}
			}
		}

		/// <summary>
		/// Called when the local's permissions on a team are changed.
		/// </summary>
		/// <param name="element">Server notification element.</param>
		private void OnTeamUserChange(XmlElement element)
		{
			TeamPeer teamPeer = new TeamPeer();

            teamPeer.TeamUniqueId = UInt64.Parse(element.GetAttribute("TeamUniqueId"));
            teamPeer.PeerUniqueId =  UInt64.Parse(element.GetAttribute("UserUniqueId"));
			teamPeer.CustomData = element.GetAttribute("CustomData");

			UserRights rights = (UserRights)long.Parse (element.GetAttribute ("Rights"));
			teamPeer.Rights = rights;
			
			teamPeer.Save();

			if(teamPeer.PeerUniqueId == LocalPeerUniqueId())
			{
				Team team = GetTeam(teamPeer.TeamUniqueId);

				if(team != null)
				{
					bool updateReadOnlyFiles = false;
					if (team.Rights != rights)
						updateReadOnlyFiles = true;

					team.Rights = rights;

					// Update read-only files appropriately
					if (updateReadOnlyFiles)
						team.UpdateReadOnlyFiles ();

					team.Save();
				}
			}

			Peer peer;
			if(GetPeer(out peer, teamPeer.PeerUniqueId) == true)
			{
				peer.UpdateGUI(EventType.PeerChanged, teamPeer.TeamUniqueId, null);
			}
		}

		/// <summary>
		/// Called when notification was received that the email for the customer was checked
		/// </summary>
		/// <param name="element">Server notification element.</param>
		private void OnEmailConfirmed(XmlElement element)
		{
			string email = element.GetAttribute("Email");

			// Tell the GUI to display new EmailConfirmed event to the user.
			EmailConfirmedEvent confirmedEvent = new EmailConfirmedEvent();
			confirmedEvent.Event = EventType.EmailConfirmed;
			confirmedEvent.Email = email;
			_eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(confirmedEvent);
			_eventManager.GuiWorkerComm.NotifySubscriber();
		}

		/// <summary>
		/// Called when notification was received that the peer rejected the invitation
		/// </summary>
		/// <param name="element">Server notification element.</param>
		private void OnInvitationRejected(XmlElement element)
		{
			// Tell the GUI to display new InvitationRejected event to the user.
			InvitationRejectedEvent invitationEvent = new InvitationRejectedEvent();
			invitationEvent.Event = EventType.InvitationRejected;
			invitationEvent.Email = element.GetAttribute("Email");
			invitationEvent.TeamUniqueId = UInt64.Parse(element.GetAttribute("TeamUniqueId"));

			_eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(invitationEvent);
			_eventManager.GuiWorkerComm.NotifySubscriber();
		}
		
		/// <summary>
		/// Called when notification was received that the recieved invitation was deleted from the remote peer.
		/// </summary>
		/// <param name="element">Server notification element.</param>
		private void OnInvitationDeleted(XmlElement element)
		{
			ulong teamUniqueId = UInt64.Parse(element.GetAttribute("TeamUniqueId"));
			
			DeleteReceivedInvitation(teamUniqueId);
		}
		
		private void OnAdditionalEmails(XmlElement xml)
		{
			string emailAddresses = xml.GetAttribute ("AdditionalEmails");
			char[] trimChars = { ';' };
			emailAddresses = emailAddresses.Trim (trimChars);
			_eventManager.SetOption ("AdditionalEmails", emailAddresses);
		}

		private void ProcessPeerServerData(XmlElement element)
		{
			lock(_peerLock)
			{
				ulong peerUniqueId = UInt64.Parse(element.GetAttribute("UniqueId"));

				Logger.DebugOutput("WorkspaceManager.ProcessTeamServerData() - peer id " + peerUniqueId);
				
				Peer peer;
				if(GetPeer(out peer, peerUniqueId) == false)
				{
					peer = new Peer(_eventManager, this);
					_peers[peerUniqueId] = peer;
					peer.ReadOnlyCopy = false;
				}
				
				peer.ProcessServerData(element);
			}
		}

		private void ProcessTeamServerData(XmlElement element)
		{
			ulong teamUniqueId = UInt64.Parse(element.GetAttribute("UniqueId"));
			
			Team team = GetTeam(teamUniqueId);
			if(team != null)
			{
				team.ProcessServerData(element);
			}
			else
			{
				Logger.Add("WorkspaceManager.ProcessTeamServerData - No team for uniqueid " + teamUniqueId, true, false);
			}
		}
		
		/// <summary>
		/// Processes a notify event for an invitation received from the WELVAVIA server.
		/// </summary>
		/// <param name="element">Server notification element.</param>
		public void ProcessInvitation(XmlElement element)
		{
			if(_eventManager.PerformIocpCrossThreadCall() == true)
			{
				CompletionPacket packet = 
					new CompletionPacket(CompletionPacketType.CrossThreadCall, 
				                     	System.Reflection.MethodBase.GetCurrentMethod(),
				                     this, element);
				
				_eventManager.CallInThread(packet);
				
				return;
			}

			Team team = GetTeam(UInt64.Parse(element.GetAttribute("TeamUniqueId")));
			if(team != null)
			{
				// I'm already an existing team member, cancel the invitation
				return;
			}

			InvitationEvent info = new InvitationEvent();
			info.Event = EventType.InvitationReceived;
            info.Team = element.GetAttribute("Team");
            info.User = element.GetAttribute("User");
			info.Invitation = new Invitation(_eventManager);
            info.Invitation.TeamUniqueId = UInt64.Parse(element.GetAttribute("TeamUniqueId"));
			info.Invitation.HostName = info.User;
			info.Invitation.TeamName = info.Team;
			info.Invitation.RecipientEmail = _eventManager.Settings.Email;
            info.Invitation.TeamCustomData = Utilities.DecodeDecompress(element.GetAttribute("TeamCustomData"));
            info.Invitation.CustomData = element.GetAttribute("CustomData");
            info.Invitation.SizeLimit = long.Parse (element.GetAttribute ("SizeLimit"));
            info.Invitation.SizeUsed = long.Parse (element.GetAttribute ("SizeUsed"));
            info.Invitation.SizeWarningPercent = long.Parse (element.GetAttribute ("SizeWarningPercent"));
            info.Invitation.SizeLimitAction = ((OverSizeAction)long.Parse (element.GetAttribute ("SizeLimitAction")));
			info.Invitation.Save();

			// Notify GUI of event
			_eventManager.GuiWorkerComm.LockPushNotify(info);
		}

		/// <summary>
		/// Processes a notify event that a user was removed from the WELVAVIA server.
		/// </summary>
		/// <param name="element">Server notification element.</param>
		private void ProcessUserRemoved(XmlElement element)
		{
			ulong team = 
				UInt64.Parse(element.GetAttribute("TeamUniqueId"));
			ulong peerUniqueId = 
				UInt64.Parse(element.GetAttribute("UserUniqueId"));

			// Remove from team, in case
			Team foundTeam = GetTeam (team);
			Peer peer;
			if(foundTeam != null && GetPeer(out peer, peerUniqueId) == true)
			{
				peer.RemoveFromTeam(foundTeam.UniqueId);
				return;
			}
		}

		Queue<IllegalFileChangeEvent> _unsetReadOnlyQueue;

		private CancellationTokenSource _unsetReadOnlyTimerCancellationToken;

		private void SetUnsetReadOnlyTimer(int milliseconds)
		{
			_eventManager.TimerCallback.CancelCallback (ref _unsetReadOnlyTimerCancellationToken);

			if (milliseconds > 0) {
				_unsetReadOnlyTimerCancellationToken =
					_eventManager.TimerCallback.AddCallback(milliseconds, new TimerCallback.TimerEventHandler(IllegalReadOnlyTimer), null);
			}
		}

		// When this timer triggers it loops through and checks the unset read-only queue.
		// If the file in question actually a read-only file, then we ignore the event
		private void IllegalReadOnlyTimer()
		{
			while (_unsetReadOnlyQueue.Count != 0) {
				IllegalFileChangeEvent illegalEvent = _unsetReadOnlyQueue.Dequeue ();

				Team team;
				team = GetTeam (illegalEvent.TeamUniqueId);

				if (null != team && Utilities.IsReadOnly (team.SharePath + illegalEvent.FileName)) {
					// If the file in question is read-only we ignore this event - otherwise we
					// send it to the GUI
					continue;
						}

				_eventManager.GuiWorkerComm.ToGuiCommands.Enqueue (illegalEvent);
				_eventManager.GuiWorkerComm.NotifySubscriber ();
				Logger.DebugOutput ("IllegalFileChangeEvent - Filename: " + illegalEvent.FileName + "   Operation: UnsetReadOnlyOperation   Team: " + illegalEvent.TeamUniqueId);
			}
		}
	}
}
