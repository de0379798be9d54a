/*
 * Wraps a single P2P engine object for the Mac app. It handles the engine's start-up sequence,
 * caches its options, turns its events into updates of AppManager's network lists and GUI cache,
 * and forwards account, team, invitation and file calls. Init runs the setup in a fixed order:
 * copy the embedded account files into the config folder, initialise the engine with a log file
 * beside that folder, record teams whose folders are missing, load options into the settings
 * cache, subscribe to events, then start. If Start fails, the user is asked to relocate or leave
 * each team whose folder is missing. SaveSetting only writes option names already present in the
 * cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Threading;
using System.Reflection;
using WELVAVIA.X;

using AppKit;

namespace WELVAVIA.Mac
{
	/// <summary>
	/// Holds the engine, an option cache, the active-transfer list and the server-connection flag.
	/// The event handlers and the public pass-through methods all share these.
	/// </summary>
	public class P2PProcessor
	{
		/// <summary>
		/// Set to null by SelectOrLeaveSharedFolders when Start fails for a reason other than
		/// missing folders. ServerAvailable is the only member here that checks it for null.
		/// </summary>
		private P2P _p2p;
		/// <summary>
		/// Cache of option name to value string, filled through SetSetting. SaveSetting refuses any
		/// name not present here.
		/// </summary>
		private Dictionary<string, string> _settings;
		private ActiveTransferCollection _activeTransfers;
		/// <summary>
		/// Set and cleared by the ServerConnected and ServerDisconnected events, and also cleared
		/// by Logoff.
		/// </summary>
		private bool _isServerConnected;
		/// <summary>
		/// Created on first use in CheckSharedPaths. Keys are boxed ulong team ids, which later
		/// code casts back with (ulong)d.Key.
		/// </summary>
		private Hashtable _notAvailablePaths;  /* Key: TeamID(ulong), Value: SharedFolderPath */

		public Dictionary<string, string> Settings { 
			get { return _settings; } 
		}
		
		/// <summary>
		/// False when there is no engine. Otherwise true unless the engine's last error is one of
		/// the two server errors, so any other error still counts as available.
		/// </summary>
		public bool ServerAvailable {
			get {
				if (null == _p2p)
					return false;
				else {
					return (_p2p.Error() != P2PError.ServerTimeout && _p2p.Error() != P2PError.ServerTransactionDisconnected);
				}
			}
		}
		public ulong PeerUniqueId {
			get {
				return _p2p.PeerUniqueId;
			}
		}
		public string Email {
			get {
				return _p2p.UserEmail;
			}
		}
		public string Username {
			get {
				return _p2p.Username;
			}
		}
		public string Device {
			get {
				return _p2p.Device;
			}
		}
		public P2PError Error {
			get {
				return _p2p.Error();
			}
		}
		public string ErrorDescription {
			get {
				return _p2p.ErrorDescription();
			}
		}
		public ulong DownloadSpeed {
			get {
				return _p2p.DownloadSpeed;
			}
		}
		public ulong UploadSpeed {
			get {
				return _p2p.UploadSpeed;
			}
		}
		public TransferStatus FileSharingTransferStatus {
			get {
				return _p2p.FileSharingTransferStatus;
			}
		}
		public ActiveTransferCollection ActiveTransfers {
			get {
				return _activeTransfers;
			}
		}
		public bool IsServerConnected {
			get {
				return _isServerConnected;
			}
		}
		public ServerConnectionType ServerConnectionType {
			get {
				return _p2p.ConnectionType;
			}
		}
		
		
		/// <summary>
		/// Initializes a new instance of the <see cref="P2PProcessor" /> class.
		/// </summary>
		public P2PProcessor()
		{
			_p2p = new P2P();
			_settings = new Dictionary<string, string>();
			_activeTransfers = new ActiveTransferCollection();
		}


		/// <summary>
		/// Inits the P2P-Processor
		/// </summary>
		public bool Init() 
		{
			if (!ExtractAccountFiles())
			{
				return false;
			}
			if (!InitP2P(Utilities.GetConfigFolder()))
			{
				return false;
			}
			CheckSharedPaths();
			// LoadAllSettings always returns true, so this branch never returns false as the code
			// stands.
			if (!LoadAllSettings()) {
				return false;
			}
			
			SubscribeToP2PEvents();
			// When Start fails, Init still succeeds if the user relocates or leaves every team
			// with a missing folder. The engine is then restarted inside
			// SelectOrLeaveSharedFolders.
			if (!_p2p.Start()) {
				if (!SelectOrLeaveSharedFolders())
				{
					return false;
				}				
			}

			Logger.DebugOutput("P2PProcessor initialized.");
			return true;
		}

		/// <summary>
		/// Copies every embedded resource whose name begins with "&lt;assembly
		/// name&gt;.Mac.Resources.AccountFiles" into the config folder. The file name is whatever
		/// follows that prefix and its dot; for an assembly named App,
		/// "App.Mac.Resources.AccountFiles.a.cfg" becomes "a.cfg". An existing non-empty file is
		/// kept, and an empty one is deleted and rewritten. Any exception makes the method return
		/// false.
		/// </summary>
		private bool ExtractAccountFiles()
		{
			try
			{
				string accountFolder = Utilities.GetConfigFolder();

				if (!Directory.Exists(accountFolder))
				{
					Directory.CreateDirectory(accountFolder);
				}
				Assembly thisAssembly = Assembly.GetAssembly(this.GetType());
				string[] resNames = thisAssembly.GetManifestResourceNames();
				string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
				foreach (string r in resNames)
				{
					if (r.StartsWith(assemblyName + ".Mac.Resources.AccountFiles"))
					{
						Stream reader = thisAssembly.GetManifestResourceStream(r);
						string filename = r.Substring((assemblyName + ".Mac.Resources.AccountFiles" + ".").Length);
						// Plain concatenation, so the config folder path is expected to end with a
						// separator, as the RemoveLastSlash call in InitP2P also assumes.
						string fName = accountFolder + filename;
						if (IOFile.Exists(fName))
						{
							if (0 != IOFile.GetSize(fName))
							{
								continue;
							}
							else
							{
								IOFile.Delete(fName, true, false);
							}
						}
						BinaryReader br = new BinaryReader(reader);
						Stream writer = File.Create(fName);
						// Convert.ToInt32 throws for a resource longer than int.MaxValue bytes,
						// and the catch below turns that into false.
						Int32 length = System.Convert.ToInt32(br.BaseStream.Length);
						writer.Write(br.ReadBytes(length), 0, length);
						writer.Close();
						br.Close();
					}
				}
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Puts the log next to the config folder. For example, "/a/b/config/" loses its trailing
		/// slash, its parent is "/a/b", and the log file becomes "/a/b/log/p2p.log". Returns the
		/// engine's Init result.
		/// </summary>
		private bool InitP2P(string accountFolder)
		{
			string logFolder = Utilities.RemoveLastSlash(accountFolder);
			logFolder = Directory.GetParent(logFolder).FullName;
			logFolder = Path.Combine(logFolder, "log");

			if (!Directory.Exists(logFolder))
			{
				Directory.CreateDirectory(logFolder);
			}
			string logFilename = Path.Combine(logFolder, "p2p.log");
			return _p2p.Init(accountFolder, logFilename);
		}

		/// <summary>
		/// Records each team whose folder does not exist, keyed by team id. Hashtable.Add throws on
		/// a key that is already present, so a second call while the same team's folder is still
		/// missing would throw.
		/// </summary>
		private void CheckSharedPaths()
		{
			if (null == _notAvailablePaths)
			{
				_notAvailablePaths = new Hashtable();
			}

			foreach (P2PTeam t in _p2p.Teams)
			{
				if (!Directory.Exists(t.Folder))
				{
					Logger.Add("Adding not available folder path to list: " + t.Folder, false, false);
					_notAvailablePaths.Add(t.UniqueId, t.Folder);
				}
			}			
		}

		/// <summary>
		/// Runs only after Start has failed. With no missing folders recorded, the failure has
		/// another cause: the engine is dropped and false is returned. Otherwise it works in three
		/// passes. It reserves a temp folder name per team, asks the user to pick a new folder or
		/// leave each team, then points the left teams at temp folders, restarts the engine and
		/// deletes those teams.
		/// </summary>
		private bool SelectOrLeaveSharedFolders()
		{
			Logger.Add("No success: P2PProcessor.Start()", false, false);
			if (null == _notAvailablePaths || _notAvailablePaths.Count == 0)
			{
				Logger.Add("P2PProcessor.Start() failed: " + _p2p.ErrorDescription(), true, false);
				_p2p = null;
				return false;
			}			
			Hashtable acceptedFoldersPaths = new Hashtable(); //key team, value the accepted not available folder path
			Hashtable tmpFoldersPaths = new Hashtable(); //key team, value a new created folder path

			Logger.Add("There are not available paths for teams!", false, false);
			foreach (DictionaryEntry d in _notAvailablePaths)
			{
				// Reserves a free name for each team without creating the folder yet. For team id
				// 42 it tries "<temp>tmp42", then "tmp420", "tmp421" and so on while those exist.
				// The folder is created only if the user leaves that team.
				string tmpFolderName = System.IO.Path.GetTempPath() + "tmp" + d.Key.ToString();
				int i = 0;
				while (Directory.Exists(tmpFolderName))
				{
					tmpFolderName = System.IO.Path.GetTempPath() + "tmp" + d.Key.ToString() +i.ToString();	
					i++;
				}
				tmpFoldersPaths.Add(d.Key, tmpFolderName);
			}
			
			foreach (DictionaryEntry d in _notAvailablePaths)
			{
				bool continueSelectFolders = true;
				string newFolderPath = "";
				// Repeats the question until a usable folder has been set or the user chooses to
				// leave. Closing the folder panel without a choice leaves newFolderPath empty, so
				// the question is asked again.
				while (continueSelectFolders && newFolderPath == "")
				{
					string folder = d.Value.ToString();

					string msgText = L8n.LocalizedString("Key_SyncFolderCanNotBeFound") + " #quot#" + folder + "#quot#\n\n" +L8n.LocalizedString("Key_SyncFolderNotFoundWarning");

					msgText = msgText.Replace("#quot#", "\"");

					// A result of 1002 ends the process with exit code 0, and 1000 opens the
					// folder picker. Any other value is taken as leaving the team.
					nint warningResult = AppManager.Instance.ShowQuestion(msgText, L8n.LocalizedString("Key_Attention"), L8n.LocalizedString("Key_SelectFolder"), L8n.LocalizedString("Key_LeaveSyncFolder"), L8n.LocalizedString("Key_Cancel"));
					
					if (warningResult == 1002)
					{
						Environment.Exit(0);
					}
					else if (warningResult == 1000)
					{
						NSOpenPanel dialog = NSOpenPanel.OpenPanel;
						dialog.CanChooseFiles = false;
						dialog.CanChooseDirectories = true;

						// RunModal returns 1 for the panel's OK response, and only the first
						// selected URL is used.
						if (dialog.RunModal() == 1)
						{
							newFolderPath = dialog.Urls[0].Path;
							
							if (Directory.Exists(newFolderPath))
							{
								try
								{
									//get user's rights
									P2PTeam team =_p2p.GetTeam((ulong)d.Key);
									// Falls back to FullAccess if the rights lookup throws.
									// Read-only users are checked with Role.Read and everyone else
									// with Role.None. An exception from the check itself leaves
									// err at OK.
									UserRights userRights = UserRights.FullAccess;
									try
									{
										userRights = team.GetRights(_p2p.PeerUniqueId);
									}
									catch
									{
									}

									ErrorIO.ID err = ErrorIO.ID.OK;
									try
									{
										err = AppManager.Instance.CheckFSPathForFSNetwork((userRights == UserRights.ReadOnly) ? Role.Read : Role.None, newFolderPath, "", true);
									}
									catch
									{
									}
									if (err != ErrorIO.ID.OK)
									{
										Logger.Add("Reset path of team failed: " + err.ToString(), false, false);
										AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(err), null, false, null, null, null);
										newFolderPath = "";
									}
									else
									{
										Logger.Add("P2PTeam.InitFolder (" + newFolderPath + ") for team: " + d.Key.ToString(), false, false);
										// Any failure here clears newFolderPath, so the loop shows
										// the question again for the same team.
										if (!team.InitFolder(newFolderPath))
										{
											Logger.Add("Error during P2PTeam.InitFolder(): " + _p2p.ErrorDescription(), true, false);
											newFolderPath = "";
										}
									}
								}
								catch (Exception ex)
								{
									Logger.Add("Error during P2PTeam.InitFolder(): " + ex.ToString(), true, false);
									newFolderPath = "";
								}
							}
							else
							{
								AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_PathNotFound").Replace("#folder#", newFolderPath), null, false, null, null, null);
								newFolderPath = "";
							}
						}
					}
					else
					{
						continueSelectFolders = false;
					}
				}
				// The user chose to leave this team. Its reserved temp folder is created, a
				// failure to create it shows a message and exits with code 5, and the team is
				// added to acceptedFoldersPaths with that folder.
				if (!continueSelectFolders)
				{
					string tmpFolderPath = tmpFoldersPaths[d.Key].ToString();
					try
					{
						Logger.Add("Create tmp path: " + tmpFolderPath + " for team " + d.Key.ToString(), false, false);
						Directory.CreateDirectory(tmpFolderPath);
					}
					catch (Exception ex)
					{
						AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_CreateTmpPathError").Replace("#folder#", tmpFolderPath), null, false, null, null, null);
						Logger.Add("Error during creating tmp path for team " + d.Key.ToString() + ": " + ex.ToString(), true, false);
						Environment.Exit(5);
					}
					acceptedFoldersPaths.Add(d.Key, tmpFolderPath);
				}
			}
			//now:
			//	1. we have a new path for the accepted teams
			//	2. for non accepted teams a tmp created folder path 
			foreach (DictionaryEntry d in acceptedFoldersPaths)
			{
				ulong teamId = (ulong)d.Key;
				string folderPath = d.Value.ToString();
				P2PTeam t = _p2p.GetTeam(teamId);
				if (t != null)
				{
					try
					{
						Logger.Add("P2PTeam.InitFolder (" + folderPath + ") for team: " + d.Key.ToString(), false, false);
						if (!t.InitFolder(folderPath))
						{
							Logger.Add("Error during P2PTeam.InitFolder(): " + _p2p.ErrorDescription(), true, false);
							Environment.Exit(5);
						} 
						t.WatchFolder = false;
					}
					catch (Exception ex)
					{
						Logger.Add("Error during P2PTeam.InitFolder(): " + ex.ToString(), true, false);
						Environment.Exit(5);
					}
				}
			}
			
			// The result of this second Start is not checked. Each left team is then deleted from
			// the engine, and its temp folder is removed with the non-recursive Directory.Delete,
			// which only works on an empty folder.
			_p2p.Start();
			//delete the teams without available folder path
			foreach (DictionaryEntry d in acceptedFoldersPaths)
			{
				P2PTeam t = _p2p.GetTeam((ulong)d.Key);
				try
				{
					Logger.Add("DeleteTeam( Team: " + t.ToString() + " )", false, false);
					_p2p.DeleteOtherTeam(t.UniqueId);
					Logger.Add("Delete created tmp folder: " + d.Value.ToString(), false, false);
					//delete tmp created folder if possible
					try
					{
						Directory.Delete(d.Value.ToString());
					}
					catch (Exception ex)
					{
						Logger.Add("Cannot delete tmp folder: " + d.Value.ToString() + ": " + ex.ToString(), true, false);
					}
				}
				catch (Exception ex)
				{
					t.WatchFolder = false;
					Logger.Add("Error during DeleteTeam: " + ex.ToString(), true, false);
					AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_LeaveTeamFailed").Replace("#folder#", d.Value.ToString()), null, false, null, null, null);
					return false;
				}
			}
			
			return true;
		}

		/// <summary>
		/// Copies every option the app uses from the engine into the cache. It always returns true.
		/// </summary>
		public bool LoadAllSettings()
		{
			LoadAndSetSetting("UserUniqueId");
			LoadAndSetSetting("UserName");
			LoadAndSetSetting("Email");
			LoadAndSetSetting("DeviceName");
			
			LoadAndSetSetting("NewFilesFound");
			LoadAndSetSetting("MissingFilesNoticed");
			
			LoadAndSetSetting("ServerAddress");
			LoadAndSetSetting("ServerPort");
			LoadAndSetSetting("Connections");
			LoadAndSetSetting("EnableStoreAndForward");
			LoadAndSetSetting("PeerListeningPort");
			LoadAndSetSetting("TryOtherListeningPorts");
			LoadAndSetSetting("ProxyServerEnabled");
			LoadAndSetSetting("ProxyServerAddress");
			LoadAndSetSetting("ProxyServerPort");
			LoadAndSetSetting("ProxyServerType");
			LoadAndSetSetting("ProxyServerForced");

			LoadAndSetSetting("DisableShellUITeamFunctions");

			return true;
		}

		/// <summary>
		/// Reloads only the four account identity values, leaving the other cached options
		/// untouched.
		/// </summary>
		public void LoadAccountSettings()
		{
			LoadAndSetSetting("UserUniqueId");
			LoadAndSetSetting("UserName");
			LoadAndSetSetting("Email");
			LoadAndSetSetting("DeviceName");
		}
		
		/// <summary>
		/// Writes every cached option except the four account identity values, which are read-only
		/// here. It stops at the first failed write, and any options written before it stay
		/// written.
		/// </summary>
		public bool SaveAllSettings()
		{
			string[] noChangedProps = new string[] { 
				"UserUniqueId", "UserName", "Email", "DeviceName"
			};
			foreach (KeyValuePair<string, string> k in _settings) 
			{
				if (Array.IndexOf(noChangedProps, k.Key) == -1)
				{
					if (!SaveSetting(k.Key, k.Value))
				    {
						return false;
					}
				}
			}
				    
			return true;
		}
		
		/// <summary>
		/// Changes only the cache, and nothing reaches the engine until SaveAllSettings or
		/// SaveSetting is called. The account identity values are not touched.
		/// </summary>
		public void SetDefaultSettings()
		{
			SetSetting("NewFilesFound", "ShareNewFiles");
			SetSetting("MissingFilesNoticed", "RemoveMissingFiles");
			SetSetting("ServerAddress", "sync-server.example");
			SetSetting("ServerPort", "443");
			SetSetting("Connections", "5");
			SetSetting("EnableStoreAndForward", "1");
			SetSetting("PeerListeningPort", "55556");
			SetSetting("TryOtherListeningPorts", "1");
			SetSetting("ProxyServerEnabled", "0");
			SetSetting("ProxyServerAddress", "");
			SetSetting("ProxyServerPort", "0");
			SetSetting("ProxyServerType", "");
			SetSetting("ProxyServerForced", "0");
			
			SetSetting("DisableShellUITeamFunctions", "0");
		}
		
		/// <summary>
		/// Loads the Setting with the given name and set it at _settings
		/// </summary>
		/// <param name="name">The name of the setting.</param>
		public void LoadAndSetSetting(string name) 
		{
			string p2pSV = LoadSetting(name);
			SetSetting(name, p2pSV);
		}
		
		/// <summary>
		/// Sets and saves the given value as setting
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="value">The value.</param>
		public bool SetAndSaveSetting(string name, string value) 
		{
			SetSetting(name, value);
			return SaveSetting(name, value);
		}
		
		/// <summary>
		/// Adds the key or overwrites its value, which has the same effect as the dictionary
		/// indexer setter.
		/// </summary>
		public void SetSetting(string name, string value) 
		{
			if (!_settings.ContainsKey(name))
			{
				_settings.Add(name, value);
			}
			else
			{
				_settings[name] = value;
			}
			
		}

		/// <summary>
		/// Returns false without calling the engine for a name that is not cached. The value
		/// written is the argument, which need not equal the cached value.
		/// </summary>
		public bool SaveSetting(string name, string value) 
		{
			if (_settings.ContainsKey(name))
				return _p2p.SetOption(name, value);
			else
				return false;
		}
		
		public string LoadSetting(string name) 
		{
			return _p2p.GetOption(name);
		}

		/// <summary>
		/// Called once from Init. A second call would add every handler again, and each event would
		/// then run its handler twice.
		/// </summary>
		private void SubscribeToP2PEvents()
		{
			_p2p.ServerConnected += new P2P.ServerConnectedHandler(ServerConnected);
			_p2p.ServerDisconnected += new P2P.ServerDisconnectedHandler(ServerDisconnected);
			_p2p.InvitationReceived += new P2P.InvitationReceivedHandler(InvitationReceived);
			_p2p.InvitationDeleted += new P2P.InvitationDeletedHandler(InvitationDeleted);
			_p2p.PeerAdded += new P2P.PeerAddedHandler(PeerAdded);
			_p2p.PeerChanged += new P2P.PeerChangedHandler(PeerChanged);
			_p2p.PeerDeleted += new P2P.PeerDeletedHandler(PeerDeleted);
			_p2p.TeamChanged += new P2P.TeamChangedHandler(TeamChanged);
			_p2p.TeamDeleted += new P2P.TeamDeletedHandler(TeamDeleted);
			_p2p.MessageSent += new P2P.MessageSentHandler(MessageSent);
			_p2p.MessageReceived += new P2P.MessageReceivedHandler(MessageReceived);
			_p2p.SyncWarningAdded += new P2P.SyncWarningAddedHandler(SyncWarningAdded);
			_p2p.SyncWarningDeleted += new P2P.SyncWarningDeletedHandler(SyncWarningDeleted);
			_p2p.LocalPeerDeleted += new P2P.LocalPeerDeletedHandler(LocalPeerDeleted);
			_p2p.TeamUnreadChanged += new P2P.TeamUnreadChangedHandler(TeamUnreadChanged);
			_p2p.ListeningPortChanged += new P2P.ListeningPortChangedHandler(ListeningPortChanged);
			_p2p.ActiveTransferStarted += new P2P.ActiveTransferStartedHandler(ActiveTransferStarted);
			_p2p.IllegalFileChange += new P2P.IllegalFileChangeHandler(IllegalFileChange);
			_p2p.NetworkSizeWarning += new P2P.NetworkSizeWarningHandler(NetworkSizeWarning);
			_p2p.NetworkSizeExceeded += new P2P.NetworkSizeExceededHandler(NetworkSizeExceeded);
		}
		
		
		#region incoming event methods from P2P Service

		private void ServerConnected()
		{
			_isServerConnected = true;
			AppManager.Instance.RaiseEventServerStatusChanged();
		}
		
		private void ServerDisconnected()
		{
			_isServerConnected = false;
			AppManager.Instance.RaiseEventServerStatusChanged();
		}
		
		/// <summary>
		/// Ignores events with a missing peer or team. Otherwise it rereads that peer's info for
		/// the team and notifies listeners that the member list changed.
		/// </summary>
		private void PeerAdded(P2PPeer peer, P2PTeam team)
		{
			if (peer == null || team == null)
			{
				return;
			}
			AppManager.Instance.ReadAllPeerInfo(peer.UniqueId, team.UniqueId);
			AppManager.Instance.RaiseEventMemberListChanged();
		}
		
		/// <summary>
		/// Locks the network list and then each network's peer list. The break leaves only the
		/// inner loop, so each network updates at most one matching peer. newPeer becomes true if
		/// any network holds the peer, and the member-list event is raised once.
		/// </summary>
		private void PeerChanged(P2PPeer peer)
		{
			bool newPeer = false;
			lock (AppManager.Instance.FSNetworks.SyncRoot)
			{
				foreach (FSNetwork n in AppManager.Instance.FSNetworks)
				{
					if (n.Peers != null && n.Peers.Count > 0)
					{
						lock (n.Peers.SyncRoot)
						{
							foreach (SNNetworkPeer p in n.Peers)
							{
								if (p.P2PPeerID == peer.UniqueId)
								{
									n.ReadPeerInfoByP2PPeerID(p, peer.Online);
									newPeer = true;
									break;
								}
							}
						}
					}
				}
			}
			if (newPeer)
			{
				AppManager.Instance.RaiseEventMemberListChanged();
			}
		}
		
		private void PeerDeleted(P2PPeer peer, P2PTeam team)
		{
			if (peer == null || team == null)
			{
				return;
			}
			
			// Ignores the deletion of the local peer itself.
			if (peer.UniqueId == AppManager.Instance.ThisPeer.p2pPeerID)
				return;
			
			AppManager.Instance.RemovePeerFromSNCache(peer.UniqueId, team.UniqueId);
			AppManager.Instance.ReadAllPeerInfo(peer.UniqueId, team.UniqueId);
			AppManager.Instance.RaiseEventMemberListChanged();
		}
		
		/// <summary>
		/// Rejects invitations without a team name or custom data. It then fetches the stored
		/// invitation by team name and turns it into a file-sharing or Outlook network, depending
		/// on the network type found in its custom data. A new network gets an accept/cancel
		/// notification. Any exception is logged and shown as an error notification.
		/// </summary>
		private void InvitationReceived(P2PInvitation invitation)
		{
			if (invitation == null || (invitation.TeamName == null) || (invitation.TeamName == "") || (invitation.TeamCustomData == null) || (invitation.TeamCustomData == ""))
			{
				AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.InvitationReceived: invalid invitation with TeamName or TeamCustomData empty! -> ignore invitation", true);
				return;
			}

			AppManager.Instance.InfoLog.Write("P2PProcessor.InvitationReceived: " + invitation.ToString(), false);

			string teamName = invitation.TeamName;
			NetworkType networkType = NetworkType.Unknown;

			try
			{
				//if team deleted -> delete invitation
				P2PInvitation deletedInvitation = GetReceivedInvitationbyTeamName(teamName);
				if(deletedInvitation == null)
				{
					AppManager.Instance.InfoLog.WriteTrace("Invitation to " + teamName + "doesnt exist!", true);
					return;
				}
				int prefixIndex = deletedInvitation.TeamName.IndexOf(".");
				// Deletes invitations whose team name starts with "Deleted." followed by a digit.
				// For "Deleted.7Docs", IndexOf gives 7, Substring(0, 8) is "Deleted." and the
				// character at index 8 is '7'.
				if ( prefixIndex > 0 &&
				    deletedInvitation.TeamName.Substring(0, prefixIndex + 1) == "Deleted." &&
				    deletedInvitation.TeamName[prefixIndex + 1] >= '0' &&
				    deletedInvitation.TeamName[prefixIndex + 1] <= '9')
				{
					deletedInvitation.Delete();
					return;
				}
				if (deletedInvitation.TeamCustomData == "")
				{
					AppManager.Instance.InfoLog.WriteTrace("Invitation to " + teamName + "contains no TeamCustomData!", true);
					return;
				}
				string teamCustomData = deletedInvitation.TeamCustomData;
				// An Unknown type matches neither branch below, so nothing is added and no
				// notification is queued.
				networkType = GetNetworkTypeFromTeam(teamCustomData);
				String infoString = "unknown";

				string networkName = "";
				string networkID = "";
				bool added = false;
				if (networkType == NetworkType.Filesharing)
				{
					lock (AppManager.Instance.FSNetworks.SyncRoot)
					{
						foreach (FSNetwork n in AppManager.Instance.FSNetworks)
						{
							// An existing network with the same team name ends the handler. The
							// invitation is deleted if the network was already accepted and kept
							// if it is still NOT_ACCEPTED. Either way the method returns before
							// LeavedTeamIDs is touched.
							if (n.P2PTeamName == teamName)
							{
								if (n.Status != FSNetworkStatus.NOT_ACCEPTED)
								{
									AppManager.Instance.InfoLog.WriteTrace("Peer already member of team " + teamName + " -> delete invitation", false);
									deletedInvitation.Delete();
								}
								else
								{
									AppManager.Instance.InfoLog.WriteTrace("Peer already got invitation to team " + teamName, false);
								}
								return;
							}
						}
					}
					FSNetwork network = new FSNetwork(deletedInvitation);
					added = AppManager.Instance.AddFSNetworktoList(network, true);

					networkName = network.NetworkName;
					networkID = network.NetworkID;

					infoString = L8n.LocalizedString("Key_SyncFolder");
				}

				if (networkType == NetworkType.Outlook)
				{
					if (!AppManager.Instance.OutlookInstalled)
					{
						AppManager.Instance.InfoLog.WriteTrace("Outlook isn't installed. Delete invitation to Outlook network.", false);
						deletedInvitation.Delete();
						return;
					}

					lock (AppManager.Instance.OLNetworks.SyncRoot)
					{
						foreach (OLNetwork n in AppManager.Instance.OLNetworks)
						{
							if (n.P2PTeamName == teamName)
							{
								if (n.Status != OLNetworkStatus.NotAccepted)
								{
									AppManager.Instance.InfoLog.WriteTrace("Peer already member of team " + teamName + " -> delete invitation", false);
									deletedInvitation.Delete();
								}
								else
								{
									AppManager.Instance.InfoLog.WriteTrace("Peer already got invitation to team " + teamName, false);
								}
								return;
							}
						}
					}
					OLNetwork network = new OLNetwork(deletedInvitation);
					added = AppManager.Instance.AddOLNetworktoList(network, true);

					string lastValidationDate = FileIO.GetFileLastModified(network.PrivateNetworkFile);
					// The timestamps are compared as strings, so the later one is kept only when
					// their format sorts chronologically. An empty stored value is always
					// replaced.
					if (lastValidationDate.CompareTo(AppManager.Instance.PrivateNetworksModified)>0 || AppManager.Instance.PrivateNetworksModified=="")
					{
						AppManager.Instance.PrivateNetworksModified = lastValidationDate;
					}
					networkName = network.NetworkName;
					networkID = network.NetworkID;

					infoString = L8n.LocalizedString("Key_OutlookGroup");
				}

				// The notification is queued only for a newly added network with a name and a host
				// name, and only if the team is not listed as left. The team id is then removed
				// from LeavedTeamIDs in every case that reaches this point.
				if (added && networkName != "" && deletedInvitation.HostName != "" && !AppManager.Instance.LeavedTeamIDs.Contains(deletedInvitation.TeamUniqueId))
				{
					string msg = L8n.LocalizedString("Key_NetworkInvitationAlert");
					string zumOderZur = String.Empty;
					
					if (networkType == NetworkType.Outlook)
						zumOderZur = "zur";
					else
						zumOderZur = "zum";

					msg = msg.Replace("#sender#", deletedInvitation.HostName);
					msg = msg.Replace("#NetworkType#", infoString);
					msg = msg.Replace("#NetworkName#", networkName);
					msg = msg.Replace("#ZumOderZur#", zumOderZur);
					msg = msg.Replace("#quot#", "\"");

					UserNotification.NotificationButtons notificationButtons = UserNotification.NotificationButtons.AcceptCancel;
					AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(msg, notificationButtons, UserNotification.MessageType.ShowNewNetwork, false, 1, NSColor.Black, networkID, ""));
				}
				AppManager.Instance.LeavedTeamIDs.Remove(deletedInvitation.TeamUniqueId);
			}
			catch (Exception ex)
			{
				AppManager.Instance.InfoLog.Write("Error within InvitationReceived" + ex.ToString(), true);

				//show error to user
				string message = L8n.LocalizedString("Key_InvitationNotProcessed");

				AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(message, UserNotification.NotificationButtons.ReportProblemClose, UserNotification.MessageType.ShowCustomError));
			}
		}
		
		/// <summary>
		/// Looks for an Outlook network with this team id first, then a file-sharing one. oLNetwork
		/// only matters when something was deleted, and it is cleared only in the file-sharing
		/// branch.
		/// </summary>
		private void InvitationDeleted(ulong teamId)
		{
			//network or invitation to network deleted
			OLNetwork n = AppManager.Instance.GetOLNetworkFromTeamID(teamId);

			bool deleted = false;
			string networkName = "";
			string networkID = "";
			bool oLNetwork = true;
			if (null != n)
			{
				AppManager.Instance.InfoLog.WriteTrace("Remove OLNetwork: " + n.ToString() + " because invitation has been deleted", false);
				networkName = n.NetworkName;
				networkID = n.NetworkID;

				n.Remove();
				deleted = AppManager.Instance.RemoveOLNetworkFromList(n.NetworkID, true);
			}
			else
			{
				FSNetwork fsn = AppManager.Instance.GetFSNetworkFromTeamID(teamId);
				if (null != fsn)
				{
					deleted = AppManager.Instance.RemoveFSNetworkFromList(fsn.NetworkID, true);
					networkName = fsn.NetworkName;
					networkID = fsn.NetworkID;
					oLNetwork = false;
				}
			}
			
			if (deleted)
			{
				string msg = String.Empty;
				// Closes any pending new-network notification for the same network id before
				// telling the user the invitation is gone.
				AppManager.Instance.CloseMessageToGUI(UserNotification.MessageType.ShowNewNetwork, networkID, "");
				if (oLNetwork)
				{
					msg = L8n.LocalizedString("Key_OLGroupInvitationDeleted");
				}
				else
				{
					msg = L8n.LocalizedString("Key_SFolderInvitationDeleted");
				}
				msg = msg.Replace("#networkName#", networkName);
				msg = msg.Replace("#quot#", "\"");
				AppManager.Instance.ShowUserNotification(msg);
			}
			else
			{
				AppManager.Instance.InfoLog.WriteTrace("Network with team: " + teamId.ToString() + " not found", false);
			}
		}
		
		/// <summary>
		/// Gives every Outlook and file-sharing network with this team id the new team object and
		/// reloads its info. A failed reload breaks out of that whole list, so later networks with
		/// the same id are skipped. The GUI is refreshed only for the areas that changed.
		/// </summary>
		private void TeamChanged(P2PTeam team)
		{
			if (team == null)
			{
				return;
			}

			//update contents in PrivateNetworkFile?
			bool updatedpnf = false;

			//contents in file_management?
			bool updatedfm = false;

			ulong teamID = team.UniqueId;
			if (null != AppManager.Instance.OLNetworks)
			{
				lock (AppManager.Instance.OLNetworks.SyncRoot)
				{
					foreach (OLNetwork n in AppManager.Instance.OLNetworks)
					{
						if (n.P2PTeamID == teamID)
						{
							n.P2PTeam = team;
							AppManager.Instance.InfoLog.WriteTrace("OLNetwork.LoadNetworkInfoFromTeam()", false);
							if (!n.LoadNetworkInfoFromTeam())
							{
								break;
							}
							AppManager.Instance.InfoLog.WriteTrace("OLNetwork.UpdateFoldersInPNF()", false);
							//(update folder list with quotas in PrivateNetworksFile, so sharepane contains correct folders)
							n.UpdateFoldersInPNF(null);
							updatedpnf = true;
						}
					}
				}
			}
			if (null != AppManager.Instance.FSNetworks)
			{
				lock (AppManager.Instance.FSNetworks.SyncRoot)
				{
					foreach (FSNetwork n in AppManager.Instance.FSNetworks)
					{
						if (n.P2PTeamID == teamID)
						{
							n.P2PTeam = team;
							if (!n.LoadNetworkInfoFromTeam())
							{
								break;
							}
							updatedfm = true;
						}
					}
				}
			}
			
			if (updatedpnf || updatedfm)
			{
				AppManager.Instance.GUICache.Refresh(updatedpnf, updatedfm);
			}
		}
		
		/// <summary>
		/// Finds the network by the team's name and handles only file-sharing networks, so an id
		/// that belongs to an Outlook network leads to no action here. The network is dropped from
		/// the list only when fsn.Remove() returns true.
		/// </summary>
		private void TeamDeleted(P2PTeam team)
		{
			AppManager.Instance.InfoLog.WriteTrace("P2PProcessor_TeamDeleted. Team: " + team.ToString(), false);
			if (team.Name == "")
			{
				return;
			}
			
			string NetworkID = AppManager.Instance.GetNetworkIDFromTeamName(team.Name);
			if (NetworkID == "")
			{
				return;
			}
			if (null == AppManager.Instance.GetOLNetworkByID(NetworkID))
			{
				//no group
				FSNetwork fsn = AppManager.Instance.GetFSNetworkByID(NetworkID);
				if (null != fsn)
				{
					AppManager.Instance.InfoLog.WriteTrace("Remove FSNetwork: " + fsn.NetworkName + " because team has been deleted", false);
					ulong teamID = fsn.P2PTeamID;
					try
					{
						fsn.TeamDeleted();
						if(fsn.Remove())
						{
							AppManager.Instance.InfoLog.WriteTrace("RemoveFSNetworkFromList( NetworkID: " + NetworkID + ", refreshGUI: true )", false);
							AppManager.Instance.RemoveFSNetworkFromList(NetworkID, true);
							AppManager.Instance.FSNetworkRemoved(NetworkID);
						}
					}
					catch(Exception e)
					{
						AppManager.Instance.InfoLog.Write("Error during P2PProcessor_TeamDeleted() : " + e.ToString(), true);
					}

					// No message is shown when the network id is in DeletedNetworkIDs, and that
					// entry is consumed. No message is shown either when the team id is in
					// LeavedTeamIDs, and that entry is kept.
					if (AppManager.Instance.DeletedNetworkIDs.Contains(NetworkID))
					{
						AppManager.Instance.DeletedNetworkIDs.Remove(NetworkID);
						return;
					}
					else if (AppManager.Instance.LeavedTeamIDs.Contains(teamID))
					{
						return;
					}
					//show info that peer is removed from team
					string msg = L8n.LocalizedString("Key_SFolderUninvite");
					msg = msg.Replace("#networkName#", fsn.NetworkName);
					msg = msg.Replace("#quot#", "\"");
					AppManager.Instance.ShowUserNotification(msg);
				}
				else
				{
					AppManager.Instance.InfoLog.WriteTrace("Network with team: " + team.ToString() + " not found", false);
				}
			}
		}

		private void MessageSent(P2PMessage message, P2PPeer peer)
		{
		}

		private void MessageReceived(P2PMessage message)
		{
		}

		private void SyncWarningAdded(P2PSyncWarning syncWarning)
		{
		}

		private void SyncWarningDeleted(P2PSyncWarning syncWarning)
		{
		}

		private void LocalPeerDeleted()
		{
		}

		/// <summary>
		/// Updates at most the first file-sharing network with this team id. The GUI refresh is
		/// always requested, with the first flag false.
		/// </summary>
		private void TeamUnreadChanged(P2PTeam team)
		{
			bool updatedfm = false; //files contene in file_management changed?
			if (null != AppManager.Instance.FSNetworks)
			{
				lock (AppManager.Instance.FSNetworks.SyncRoot)
				{
					foreach (FSNetwork n in AppManager.Instance.FSNetworks)
					{
						if (n.P2PTeamID == team.UniqueId)
						{
							n.P2PTeam = team;
							if (!n.LoadNetworkInfoFromTeam())
							{
								break;
							}
							updatedfm = true;
							break;
						}
					}
				}
			}
			AppManager.Instance.GUICache.Refresh(false, updatedfm);
		}

		private void ListeningPortChanged()
		{
		}

		/// <summary>
		/// Wraps and appends each started transfer. Nothing in this class removes entries.
		/// </summary>
		private void ActiveTransferStarted(ActiveTransfer activeTransfer)
		{
			_activeTransfers.Add(new ActiveTransferWrapper(activeTransfer));
		}
		
		/// <summary>
		/// An empty file name is ignored. A name containing ':' is taken as a full path, and any
		/// other name is appended directly to the team folder. For example, "/data/team/" plus
		/// "a.txt" gives "/data/team/a.txt", so the folder is expected to end with a separator.
		/// </summary>
		private void IllegalFileChange(string filename, FileOperation operation, ulong teamId)
		{
			//a legal file change is one of the following operations:
			//  'add' or 'move' one file to a team folder (filename: path and filename)
			//  'rename' or 'delete' one existing file of a team folder (filename: filename without path)
			//  'modify' one existing file of a team folder (filename: filename without path)
			//  all file changes of existing SUBFOLDER in team folders
			P2PTeam Team = _p2p.GetTeam(teamId);
			if (Team != null)
			{
				string filenamewithpath = "";
				if (filename != "")
				{
					if (filename.IndexOf(":") != -1)
					{
						filenamewithpath = filename;
					}
					else
					{
						filenamewithpath = Team.Folder + filename;
					}
					AppManager.Instance.UnpermittedOperations.AddFileOperation(ConvertToSyncFileOperation(operation), Team.Folder, filename, filenamewithpath, teamId);
					AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.UnpermittedFSActions));
				}
			}
		}
		
		/// <summary>
		/// Builds the path the same way as IllegalFileChange. The recorded operation is always
		/// QuotaSizeWarning, and it is recorded only when the license is one of the five listed
		/// kinds.
		/// </summary>
		private void NetworkSizeWarning(string filename, FileOperation operation, ulong teamId)
		{
			P2PTeam t = _p2p.GetTeam(teamId);
			if (t != null)
			{
				string filenamewithpath = "";
				if (filename != "")
				{
					if (filename.IndexOf(":") != -1)
					{
						filenamewithpath = filename;
					}
					else
					{
						filenamewithpath = t.Folder + filename;
					}
					if (AppManager.Instance.LicenseInfo.IsManager || 
						AppManager.Instance.LicenseInfo.IsBusiness ||
						AppManager.Instance.LicenseInfo.IsFileSharing ||
						AppManager.Instance.LicenseInfo.IsPersonal ||
						AppManager.Instance.LicenseInfo.IsFree) {
						AppManager.Instance.UnpermittedOperations.AddFileOperation(SyncFileOperation.QuotaSizeWarning, t.Folder, filename, filenamewithpath, teamId);
						AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.UnpermittedFSActions));
					}
				}
			}
		}
		
		/// <summary>
		/// Same as NetworkSizeWarning, but it records QuotaSizeExceeded.
		/// </summary>
		private void NetworkSizeExceeded(string filename, FileOperation operation, ulong teamId)
		{
			P2PTeam t = _p2p.GetTeam(teamId);
			if (t != null)
			{
				string filenamewithpath = "";
				if (filename != "")
				{
					if (filename.IndexOf(":") != -1)
					{
						filenamewithpath = filename;
					}
					else
					{
						filenamewithpath = t.Folder + filename;
					}
					if (AppManager.Instance.LicenseInfo.IsManager || 
						AppManager.Instance.LicenseInfo.IsBusiness ||
						AppManager.Instance.LicenseInfo.IsFileSharing ||
						AppManager.Instance.LicenseInfo.IsPersonal ||
						AppManager.Instance.LicenseInfo.IsFree) {
						AppManager.Instance.UnpermittedOperations.AddFileOperation(SyncFileOperation.QuotaSizeExceeded, t.Folder, filename, filenamewithpath, teamId);
						AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.UnpermittedFSActions));
					}
				}
			}
		}
		
		#endregion


		#region exposed methods from P2P Service

		public bool DoesUserExist(string email)
		{
			return _p2p.DoesUserExist(email);
		}

		public bool IsValidAccount(string email, string password)
		{
			return _p2p.IsValidAccount(email, password);
		}

		/// <summary>
		/// Always passes false as the engine's first argument, and GetAccountInfo2 always passes
		/// false as its last.
		/// </summary>
		public string GetAccountInfo(bool complete)
		{
			return _p2p.GetAccountInfo(false, complete);
		}

		public string GetAccountInfo2(string email, string password)
		{
			return _p2p.GetAccountInfo2(email, password, false);
		}

		/// <summary>
		/// The Login result is ignored. Success is judged by whether the engine then returns a peer
		/// for its own id.
		/// </summary>
		public bool CreateUserAccount(string email, string username, string device, string password, bool existingPeer, bool deletePrevious
)
		{
			if (!_p2p.CreatePeer(email, username, password, device, existingPeer, deletePrevious))
			{
				return false;
			}
			_p2p.Login();

			// if there is no peer available, return false
			return (_p2p.GetPeer(_p2p.PeerUniqueId) != null);
		}

		public bool Login()
		{
			return _p2p.Login();
		}

		/// <summary>
		/// The connection flag is cleared before the engine call, whatever Logoff returns.
		/// </summary>
		public bool Logoff()
		{
			_isServerConnected = false;
			return _p2p.Logoff();
		}

		public bool Start()
		{
			return _p2p.Start();
		}

		public bool Stop()
		{
			return _p2p.Stop();
		}
		
		public bool InvitationsAvailable()
		{
			return _p2p.ReceivedInvitations != null && GetReceivedInvitations().Count > 0;
		}

		/// <summary>
		/// Copies the engine's received invitations into a new list. An exception during
		/// enumeration is swallowed, and the part copied so far is returned.
		/// </summary>
		public List<P2PInvitation> GetReceivedInvitations()
		{
			List<P2PInvitation> invitations = new List<P2PInvitation>();
			try
			{
				if (_p2p.ReceivedInvitations != null)
				{
					foreach (P2PInvitation inv in _p2p.ReceivedInvitations)
					{
						invitations.Add(inv);
					}
				}
			}
			catch(Exception)
			{
			}
			return invitations;
		}

		/// <summary>
		/// Returns the first invitation whose team name is a prefix of the argument, so an
		/// invitation for "Docs" matches "Docs_17". GetReceivedInvitationbyTeamName below uses the
		/// same logic and is the one InvitationReceived calls.
		/// </summary>
		public P2PInvitation GetReceivedInvitationByTeamName(string teamName)
		{
			if (string.IsNullOrEmpty(teamName))
				return null;
			
			foreach (P2PInvitation inv in _p2p.ReceivedInvitations)
			{
				if (!string.IsNullOrEmpty(inv.TeamName) && teamName.StartsWith(inv.TeamName))
				{
					return inv;
				}
			}
			return null;
		}
		
		public ArrayList GetSentInvitations()
		{
			ArrayList invitations = new ArrayList();

			foreach (P2PInvitation inv in _p2p.SentInvitations)
			{
				invitations.Add(inv);
			}

			return invitations;
		}

		/// <summary>
		/// Declines with an empty folder and metadata, and with watching off.
		/// </summary>
		public bool RejectInvitation(P2PInvitation inv)
		{
			return inv.Respond(false, "", "", false);
		}

		public P2PTeam GetTeam(ulong teamId)
		{
			return _p2p.GetTeam(teamId);
		}
		
		/// <summary>
		/// Includes each team that has a peer with the given id in its peer list.
		/// </summary>
		public List<P2PTeam> GetTeamsOfPeer(ulong peerId)
		{
			List<P2PTeam> retTeams = new List<P2PTeam>();
			foreach(P2PTeam t in _p2p.Teams)
			{
				if (null != t.Peers.Find(delegate(P2PPeer x)
				                         { return x.UniqueId == peerId; } ))
				{
					retTeams.Add(t);
				}
			}
			return retTeams;
		}

		/// <summary>
		/// Expects XML such as &lt;NetworkInfo&gt;&lt;param name="networkType"
		/// value="Outlook"/&gt;&lt;/NetworkInfo&gt;, which yields NetworkType.Outlook. Setting
		/// XmlResolver to null stops external resources from being resolved. Malformed XML, a
		/// missing node or attribute, or a value Enum.Parse rejects all give Unknown.
		/// </summary>
		public NetworkType GetNetworkTypeFromTeam(string teamCustomData)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			try
			{
				xmlDoc.LoadXml(teamCustomData);
				string networkType = xmlDoc.SelectSingleNode("/NetworkInfo/param[@name='networkType']").Attributes.GetNamedItem("value").Value;

				return (NetworkType)Enum.Parse(typeof(NetworkType), networkType);
			}
			catch
			{
				return NetworkType.Unknown;
			}
		}

		/// <summary>
		/// Returns a new list, which is empty when the team or its peer list is null.
		/// </summary>
		public ArrayList GetPeersOfTeam(P2PTeam team)
		{
			ArrayList peers = new ArrayList();
			if (team != null && team.Peers != null)
			{
				foreach (P2PPeer p in team.Peers)
				{
					lock (peers.SyncRoot)
					{
						peers.Add(p);
					}
				}
			}
			return peers;
		}

		public P2PPeer GetPeerByEmail(string email)
		{
			return _p2p.GetPeerByEmail(email);
		}
		
		/// <summary>
		/// Turns any exception from the engine into false.
		/// </summary>
		public bool DeleteTeam(P2PTeam team)
		{
			try
			{
				return team.Delete();
			}
			catch
			{
				return false;
			}
		}

		public void SetPeerCustomData(ulong teamUniqueID, ulong peerUniqueID, string customData)
		{
			_p2p.GetPeer(peerUniqueID).SetCustomData(teamUniqueID, customData);
		}

		public bool RemovePeer(P2PTeam team, ulong peerID)
		{
			return team.RemovePeer(peerID);
		}

		public bool RemoveUser(P2PTeam team, string email)
		{
			return team.RemoveUser(email);
		}

		/// <summary>
		/// Cancels the first sent invitation with this team id and an exactly equal recipient
		/// email. Returns false if none matches.
		/// </summary>
		public bool RemoveSentInvitation(ulong teamId, string recipientEmail)
		{
			foreach (P2PInvitation inv in _p2p.SentInvitations)
			{
				if (inv.TeamUniqueId == teamId && inv.RecipientEmail == recipientEmail)
				{
					return inv.Cancel();
				}
			}
			return false;
		}

		/// <summary>
		/// Searches the account-info XML for a child element named networkName + "_" + networkID.
		/// For "Docs" and "17" that is "Docs_17". INVITATION elements are checked first (by their
		/// Team attribute), then TEAM elements (by Name). It returns the match's OuterXml, with its
		/// NumPeers and, when complete is true, its USER emails. With no match or on an exception
		/// it returns "", and the exception is logged.
		/// </summary>
		public String GetInfoAboutInvitation(string networkName, string networkID, bool complete, out bool serverAvailable, out string numPeers, out ArrayList users)
		{
			string info = "";
			string response = "";
			serverAvailable = false;
			numPeers = "";
			users = new ArrayList();

			try
			{
				serverAvailable = false;
				info = _p2p.GetAccountInfo(false, complete);
				// Read after GetAccountInfo, so it reflects the engine's error state from that
				// call.
				serverAvailable = this.ServerAvailable;
				if (info.Length > 0)
				{
					XmlDocument d = new XmlDocument();
					d.XmlResolver = null;
					d.LoadXml(info);
					bool found = false;
					foreach (XmlNode xn1 in d.DocumentElement.ChildNodes)
					{
						if (xn1.Name == "INVITATION" && xn1.Attributes.GetNamedItem("Team").Value.Length > 0 &&
							xn1.Attributes.GetNamedItem("Team").Value == networkName + "_" + networkID)
						{
							response = xn1.OuterXml;

							if (xn1.Attributes.GetNamedItem("NumPeers") != null)
							{
								numPeers = xn1.Attributes.GetNamedItem("NumPeers").Value;
							}

							if (complete && users != null)
							{
								foreach (XmlNode xn2 in xn1.ChildNodes)
								{
									if (xn2.Name == "USER" && xn2.Attributes.GetNamedItem("Email") != null)
									{
										users.Add(xn2.Attributes.GetNamedItem("Email").Value);
									}
								}
							}
							found = true;
							break;
						}
					}
					if (!found)
					{
						foreach (XmlNode xn1 in d.DocumentElement.ChildNodes)
						{
							if (xn1.Name == "TEAM" && xn1.Attributes.GetNamedItem("Name").Value.Length > 0 &&
							    xn1.Attributes.GetNamedItem("Name").Value == networkName + "_" + networkID)
							{
								response = xn1.OuterXml;

								if (xn1.Attributes.GetNamedItem("NumPeers") != null)
								{
									numPeers = xn1.Attributes.GetNamedItem("NumPeers").Value;
								}

								if (complete && users != null)
								{
									foreach (XmlNode xn2 in xn1.ChildNodes)
									{
										if (xn2.Name == "USER" && xn2.Attributes.GetNamedItem("Email") != null)
										{
											users.Add(xn2.Attributes.GetNamedItem("Email").Value);
										}
									}
								}
								found = true;
								break;
							}
						}
					}
				}
				//if response is empty, no invitation was found that should
				//in most cases be delted

			}
			catch (Exception e)
			{
				AppManager.Instance.InfoLog.Write("GetInfoAboutInvitation error: " + e.ToString(),true);
			}

			return response;
		}


		public P2PInvitation GetReceivedInvitationbyTeamName(string teamName)
		{
			if (string.IsNullOrEmpty(teamName))
				return null;

			foreach (P2PInvitation inv in _p2p.ReceivedInvitations)
			{
				if (!string.IsNullOrEmpty(inv.TeamName) && teamName.StartsWith(inv.TeamName))
				{
					return inv;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Creates the target folder before responding, and the folder stays if Respond fails. It
		/// then polls for the joined team by its exact name up to six times, sleeping 200 ms after
		/// each miss. This blocks for up to about 1.2 seconds and returns null if the team never
		/// appears.
		/// </summary>
		public P2PTeam JoinTeam(P2PInvitation invitation, bool accept, string folderPath, string peerMetaData, bool watchFolder)
		{
			if(!Directory.Exists(folderPath))
			{
				Directory.CreateDirectory(folderPath);
			}
			String teamName = invitation.TeamName;

			if (!invitation.Respond(accept, folderPath, peerMetaData, watchFolder))
			{
				return null;
			}
			
			int checks = 0;
			P2PTeam t = null;
			while (checks <= 5 && null == t)
			{
				t = GetTeambyName(teamName);
				if (null == t)
				{
					Thread.Sleep(200);
				}
				checks++;
			}
			return t;
		}

		/// <summary>
		/// Returns the first team whose name matches exactly.
		/// </summary>
		public P2PTeam GetTeambyName(string teamName)
		{
			foreach (P2PTeam t in _p2p.Teams)
			{
				if (t.Name == teamName)
				{
					return t;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Removes the folder only when this call created it and the engine returned no team.
		/// Directory.Delete is non-recursive, so only an empty folder is removed. Exceptions are
		/// logged and rethrown without removing the folder.
		/// </summary>
		public P2PTeam CreateNewTeam(string teamName, string folderPath, string customData, string teamPeerCustomData, bool watchFolder, long quotaSize, long currentSize, uint quotaWarning, OverSizeAction quotaOversizeLimitAction)
		{
			bool tmpFolderCreated = false;
			P2PTeam newTeam = null;
			try
			{
				if (!Directory.Exists(folderPath))
				{
					Directory.CreateDirectory(folderPath);
					tmpFolderCreated = true;
				}
				newTeam = _p2p.CreateTeam(teamName, folderPath, customData, teamPeerCustomData, watchFolder, quotaSize, currentSize, quotaWarning, quotaOversizeLimitAction);
				if (null == newTeam)
				{
					if (tmpFolderCreated)
					{
						//delete the tmp folder created because creation of team failed.
						if (Directory.Exists(folderPath))
						{
							Directory.Delete(folderPath);
						}
					}
					return null;
				}
				return newTeam;
			}
			catch (Exception ex)
			{
				AppManager.Instance.InfoLog.Write(ex.ToString(), true);
				throw;
			}
		}
		
		/// <summary>
		/// Returns the file only when its stored name equals the requested one exactly, using
		/// case-sensitive ordinal string.Equals.
		/// </summary>
		public P2PFile GetFile(string filename, ulong teamId)
		{
			P2PFile p2pf = _p2p.GetFileByRelativeName(filename, teamId);
			if (p2pf != null && p2pf.Filename.Equals(filename))
			{
				return p2pf;
			}
			else
			{
				return null;
			}
		}
		
		public bool InvitePeer(P2PTeam team, string eMail, string template, string name, string customData, UserRights rights)
		{
			return team.InviteUser(eMail, template, name, customData, rights);
		}

		public bool RemovePeerFromServer(ulong peerUniqueID)
		{
			return _p2p.DeletePeerFromServer(peerUniqueID);
		}

		public void DeleteUserAccount()
		{
			_p2p.DeleteAccount();
		}

		public P2PPeer GetPeer(ulong peerUniqueID)
		{
			return _p2p.GetPeer(peerUniqueID);
		}

		public bool LicenseUser(string licenseKey, string expiryDate)
		{
			return _p2p.LicenseUser(licenseKey, expiryDate);
		}
		
		public bool IsFileShared(string filename)
		{
			return _p2p.IsFileShared(filename);
		}
		
		public bool IsFileOrFolderShared(string path)
		{
			return _p2p.IsFileOrFolderShared(path);
		}
		
		/// <summary>
		/// Maps each listed engine operation to the value with the same name. Any other value
		/// becomes Unknown.
		/// </summary>
		private SyncFileOperation ConvertToSyncFileOperation(FileOperation op)
		{
			switch (op)
			{
			case FileOperation.ModifyOperation:
				return SyncFileOperation.ModifyOperation;
			case FileOperation.RenameOperation:
				return SyncFileOperation.RenameOperation;
			case FileOperation.MoveOperation:
				return SyncFileOperation.MoveOperation;
			case FileOperation.DeleteOperation:
				return SyncFileOperation.DeleteOperation;
			case FileOperation.AddOperation:
				return SyncFileOperation.AddOperation;
			case FileOperation.UnsetReadOnlyOperation:
				return SyncFileOperation.UnsetReadOnlyOperation;	
			default:
				return SyncFileOperation.Unknown;
			}
		}
		#endregion

	}
}
