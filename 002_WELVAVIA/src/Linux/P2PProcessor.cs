/*
 * Wraps one P2P engine instance for the Linux client and connects it to the application-wide state
 * held by AppManager. Init extracts embedded account files into the config folder and initializes
 * the engine with a log beside that folder. It then records teams whose sync folders are missing,
 * loads engine options into the in-memory settings dictionary, attaches event handlers and starts
 * the engine. If that first start fails and folders were missing, the user is asked per team for a
 * replacement folder; teams left without one are pointed at an empty temporary folder, the engine
 * is started again, and those teams are then deleted from this device. Engine events become
 * updates of AppManager's network lists, queued GUI notifications and the server-connected flag,
 * while the public methods below mostly pass calls through for settings, invitations, teams, peers
 * and the account.
 */
using System;
using WELVAVIA.X;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using Gtk;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// Summary description for P2PProcessor.
	/// </summary>
	public class P2PProcessor
	{
		/// <summary>
		/// The engine every member delegates to. It becomes null only when the first Start fails
		/// with no missing folders to recover from, a case that ServerAvailable checks for.
		/// </summary>
		private P2P _p2p;

		/// <summary>
		/// In-memory mirror of engine options keyed by option name, filled by LoadAndSetSetting and
		/// SetSetting and read back by SaveAllSettings, which writes every key except the four
		/// account keys.
		/// </summary>
		private Dictionary<string, string> _settings;

		/// <summary>
		/// Receives a wrapper for each ActiveTransferStarted event; it is assigned once in the
		/// constructor, so the ActiveTransfers property always returns the same instance.
		/// </summary>
		private ActiveTransferCollection _activeTransfers;
		/// <summary>
		/// True between the engine's ServerConnected and ServerDisconnected events; Logoff also
		/// clears it directly.
		/// </summary>
		private bool _isServerConnected;
		/// <summary>
		/// Maps a team's unique id, stored as a boxed ulong, to the folder path that did not exist
		/// at startup; it is created lazily by CheckSharedPaths and consumed by
		/// SelectOrLeaveSharedFolders, which casts the keys back to ulong.
		/// </summary>
		private Hashtable _notAvailablePaths;

		/// <summary>
		/// Only allocates the engine and the collections; the engine is neither initialized nor
		/// started until Init runs.
		/// </summary>
		public P2PProcessor()
		{
			_p2p = new P2P();
			_settings = new Dictionary<string, string>();
			_activeTransfers = new ActiveTransferCollection();
		}

		#region Pubic properties

		/// <summary>
		/// Returns the live dictionary rather than a copy, so changes made through it are exactly
		/// what SaveAllSettings later writes.
		/// </summary>
		public Dictionary<string, string> Settings
		{
			get { return _settings; }
		}

		public bool ServerAvailable
		{
			// The server counts as unavailable when the engine was discarded or when its current
			// error is a server timeout or a dropped server transaction; any other error,
			// including none, counts as available.
			get 
			{
                if (_p2p == null)
                {
                    return false;
                }
                else
                {
                    return (_p2p.Error() != P2PError.ServerTimeout && _p2p.Error() != P2PError.ServerTransactionDisconnected);
                }
			}
		}

		/// <summary>
		/// This and the pass-through properties below read the engine on every access, so they need
		/// Init to have run and the engine not to have been discarded.
		/// </summary>
		public ulong PeerUniqueId
		{
			get { return _p2p.PeerUniqueId; }
		}

		public string Email
		{
			get { return _p2p.UserEmail; }
		}

		public string Username
		{
			get { return _p2p.Username; }
		}

        public string Device
        {
            get { return _p2p.Device; }
        }

        public P2PError Error
        {
            get { return _p2p.Error(); }
        }

        public string ErrorDescription
        {
            get { return _p2p.ErrorDescription(); }
        }

        public ulong DownloadSpeed
        {
            get { return _p2p.DownloadSpeed; }
        }

        public ulong UploadSpeed
        {
            get { return _p2p.UploadSpeed; }
        }

        public TransferStatus FileSharingTransferStatus
        {
            get { return _p2p.FileSharingTransferStatus; }
        }

		public ActiveTransferCollection ActiveTransfers
		{
			get { return _activeTransfers;}
		}

		public bool IsServerConnected
		{
			get { return _isServerConnected; }
		}

		public ServerConnectionType ServerConnectionType
		{
			get { return _p2p.ConnectionType; }
		}

		#endregion

		#region Public methods

        /// <summary>
        /// Each step depends on the one before: ExtractAccountFiles fills the folder that InitP2P
        /// hands to the engine, and the team folders can only be checked once the engine has loaded
        /// its teams.
        /// </summary>
        public bool Init()
        {
			if(!ExtractAccountFiles())
			{
				return false;
			}
			if(!InitP2P(Utilities.GetConfigFolder()))
			{
				return false;
			}
			// Runs before Start because the missing folders recorded here are the only input the
			// recovery path after a failed start works from.
			CheckSharedPaths();
			// LoadAllSettings returns true in every case, so this branch never aborts Init.
			if(!LoadAllSettings())
			{
				return false;
			}
			// Handlers are attached before Start so that events raised while the engine starts are
			// already handled.
			SubscribeToP2PEvents();
			// A failed start is not final: the recovery may repoint or drop teams with missing
			// folders and start again, and Init fails only if that recovery returns false.
			if(!_p2p.Start())
			{
				if(!SelectOrLeaveSharedFolders())
				{
					return false;
				}
			}
			Logger.DebugOutput("P2PProcessor initialized.");
			return true;
        }

		/// <summary>
		/// Extract files from the assembly that are required for account access.
		/// The extracted files are later used for login, logout, register, etc.
		/// </summary>
		private bool ExtractAccountFiles()
		{
			// Any exception from creating the folder, reading a resource or writing a file ends in
			// the catch and makes Init fail; files written before the exception stay on disk.
			try
			{
				string configFolder = Utilities.GetConfigFolder();
				if(!Directory.Exists(configFolder))
				{
					Directory.CreateDirectory(configFolder);
				}
				Assembly assembly = Assembly.GetAssembly(this.GetType());
				string[] resources = assembly.GetManifestResourceNames();
				string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
				foreach(string resource in resources)
				{
					// Only resources under the AccountFiles prefix are extracted; every other
					// resource in the assembly is left alone.
					if(resource.StartsWith(assemblyName + ".Resources.AccountFiles"))
					{
						Stream s = assembly.GetManifestResourceStream(resource);
						// The file name is whatever follows the prefix and its dot: for an
						// assembly named App, the resource App.Resources.AccountFiles.a.xml
						// becomes a.xml, and any further dots stay part of the name.
						string fileName =  resource.Substring((assemblyName + ".Resources.AccountFiles.").Length);
						// Joined by plain concatenation rather than Path.Combine, so the file
						// lands inside the config folder only when that folder string ends with a
						// separator.
						string pathWithFilename = configFolder + fileName;

                        // A non-empty existing file is kept as it is, so extraction never
                        // overwrites a file already in place; an empty one counts as damaged and
                        // is deleted and written again from the resource.
                        if (IOFile.Exists(pathWithFilename))
                        {
                            if (IOFile.GetSize(pathWithFilename) == 0)
                                IOFile.Delete(pathWithFilename, true, false);
                            else
                                continue; //file exists! not "break"!!!
                        }

						// The whole resource is read in one call, its length converted to int, and
						// written to a newly created file.
						BinaryReader br = new BinaryReader(s);
						FileStream sw = System.IO.File.Create(pathWithFilename);
						int length = Convert.ToInt32(br.BaseStream.Length);
						sw.Write(br.ReadBytes(length), 0, length);
						sw.Close();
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

		private bool InitP2P(string accountFolder)
		{
            // ####### LOGGING
			// Prepare the logfile. First create a folder near the account folder
			// that is called "log". Then put a file called "p2p.log" there.
            string lastfolder = Utilities.RemoveLastSlash(accountFolder);
            // The trailing separator is removed first so that GetParent returns the folder above
            // the account folder instead of the account folder itself; for /x/y/account/ the
            // parent is /x/y, and the log ends up at /x/y/log/p2p.log.
            string aboveAcconutFolder = System.IO.Directory.GetParent(lastfolder).FullName;

			string logpath = Path.Combine(aboveAcconutFolder, "log");
			if(!Directory.Exists(logpath))
			{
				Directory.CreateDirectory(logpath);
			}
			string logfile = Path.Combine(logpath, "p2p.log");
			// Returns the engine's own result unchanged, and Init stops when it is false.
			return _p2p.Init(accountFolder, logfile);
		}

        /// <summary>
        /// Checks the shared paths.
        /// If a path can not be reached then all these teams will be collected 
        /// (for a second init which would set the folder for this team to a TMP folder)
        /// </summary>
        private void CheckSharedPaths()
        {
            if (_notAvailablePaths == null)
                _notAvailablePaths = new Hashtable();

            // Reads the teams the engine loaded during InitP2P, so this must run after it; a
            // folder is listed only when its directory does not exist, and nothing beyond
            // existence is tested.
            foreach (P2PTeam team in _p2p.Teams)
            {
                if (!System.IO.Directory.Exists(team.Folder))
                {
                    Logger.Add("Adding not available folder path to list: " + team.Folder, false, false);
                    // Hashtable.Add rejects a key that is already present, so each team id can be
                    // recorded only once for the lifetime of the table.
                    _notAvailablePaths.Add(team.UniqueId, team.Folder);
                }
            }
        }

        /// <summary>
        /// Runs only after a failed Start. With no recorded missing folders it logs the engine
        /// error, discards the engine and returns false. Otherwise each missing team ends up either
        /// on a user-chosen folder that passed the checks or on an empty temporary folder, and the
        /// engine is started again. Every team that got a temporary folder is then deleted from
        /// this device and its temporary folder removed. The process exits instead of returning
        /// when the user answers No, with code 0, or when a temporary folder cannot be created or
        /// initialized, with code 5.
        /// </summary>
        private bool SelectOrLeaveSharedFolders()
        {
            Logger.Add("No success: P2PProcessor.Start()", false, false);

            if (_notAvailablePaths == null || _notAvailablePaths.Count == 0)
            {
                Logger.Add("P2PProcessor.Start() failed: " + _p2p.ErrorDescription(), true, false);
                // After this the engine is gone: ServerAvailable reports false, and members that
                // use the engine directly can no longer be called.
                _p2p = null;
                return false;
            }
            
            // Holds only the teams that end up on a temporary folder; teams that the user gave a
            // working folder never enter it, and all later steps iterate this table.
            Hashtable tmpDirs = new Hashtable();
            // Holds a candidate temporary path for every missing team, chosen up front but created
            // on disk later, and only for teams that need it.
            Hashtable fsNetworksWithTmpPath = new Hashtable();
            
            Logger.Add("There are not available paths for teams!", false, false);
            foreach (DictionaryEntry entry in _notAvailablePaths)
            {
                // create temporary unused directory
                string tmpDir = System.IO.Path.GetTempPath() + "tmp" + entry.Key.ToString();
                // Picks a name that is not yet on disk: for team 42 the first candidate is the
                // temp path plus tmp42; if that exists, the counter is appended, giving tmp420,
                // then tmp421, and so on.
                int count = 0;
                while (System.IO.Directory.Exists(tmpDir))
                {
                    tmpDir = System.IO.Path.GetTempPath() + "tmp" + entry.Key.ToString() + count.ToString();
                    count++;
                }
                fsNetworksWithTmpPath.Add(entry.Key, tmpDir);
            }

            foreach (DictionaryEntry entry in _notAvailablePaths)
            {
                bool continueSelectFolders = true;
                string user_set_path = string.Empty;

                // continueSelectFolders turns false only on cancel. user_set_path is reset to empty after
                // every failed choice, so the question is asked again.
                while (continueSelectFolders && user_set_path == string.Empty)
                {
                    string missingFolder = entry.Value.ToString();
                    // The localized texts contain a #quot# placeholder, which is turned into a
                    // real double quote around the missing folder path.
                    string message = L8n.LocalizedString("Key_SyncFolderCanNotBeFound") + " #quot#" + missingFolder + "#quot#\n\n" + L8n.LocalizedString("Key_SyncFolderNotFoundWarning");
                    message = message.Replace("#quot#", "\"");
                    // The answer decides the branch below: No ends the process, Yes opens the
                    // folder chooser, and any other response stops asking for this team.
                    ResponseType responseType = AppManager.Instance.ShowQuestion(message, L8n.LocalizedString("Key_Attention"), null);
                    

                    if (responseType == ResponseType.No)
                    {
                        // Exits with code 0 at once, leaving any teams not yet handled as they
                        // are.
                        Environment.Exit(0);
                    }
                    else if (responseType == ResponseType.Yes)
                    {
                        //if user want to set new path for sync folder (FSNetwork), show a folder open dialog
                        FileChooserDialog selectFolderDialog = new FileChooserDialog("Choose the folder", null, FileChooserAction.SelectFolder, new object[] { "Cancel", ResponseType.Cancel, "Select", ResponseType.Accept });

                        // If the chooser is cancelled, user_set_path stays empty and the outer
                        // loop asks the question again.
                        if (selectFolderDialog.Run() == (int)ResponseType.Accept)
                        {
                            user_set_path = selectFolderDialog.Filename;

                            // A chosen path that does not exist is rejected with a message, and
                            // the question repeats.
                            if (System.IO.Directory.Exists(user_set_path))
                            {
                                //check if folder read- and writeable for sync user
                                try
                                {
                                    
                                    // If GetRights throws, rights stay FullAccess, which makes the
                                    // check below run as Administrator.
                                    P2PTeam team = _p2p.GetTeam((ulong)entry.Key);
                                    UserRights rights = UserRights.FullAccess;
                                    try
                                    {
                                        rights = team.GetRights(_p2p.PeerUniqueId);
                                    }
                                    catch { }

                                    ErrorIO.ID error = ErrorIO.ID.OK;
                                    try
                                    {
                                        // Read-only members are checked as Guest and all others
                                        // as Administrator. An exception here is swallowed and counts as
                                        // OK.
                                        error = AppManager.Instance.CheckFSPathForFSNetwork(rights == UserRights.ReadOnly ? Role.Guest : Role.Administrator, user_set_path, string.Empty, true);
                                    }
                                    catch { }

                                    // A failed check shows the matching error text and clears the
                                    // path, so the user is asked again.
                                    if (error != ErrorIO.ID.OK)
                                    {
                                        Logger.Add("Reset path of team failed: " + error.ToString(), false, false);

										AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(error), null, false, null);
                                        user_set_path = string.Empty;
                                    }
                                    else
                                    {
                    
                                        Logger.Add("P2PTeam.InitFolder (" + user_set_path + ") for team: " + entry.Key.ToString(), false,false);
                                        // The team is repointed only after the check has passed;
                                        // if InitFolder fails, the path is cleared and the loop
                                        // asks again.
                                        if (!team.InitFolder(user_set_path))
                                        {
                                            Logger.Add("Error during P2PTeam.InitFolder(): " + _p2p.ErrorDescription(), true, false);
                                            user_set_path = string.Empty;
                                        }
                                    }
                                    
                                }
                                catch (Exception e)
                                {
                                    // Any other exception, including one from GetTeam or
                                    // InitFolder, also clears the path and repeats the question.
                                    Logger.Add("Error during P2PTeam.InitFolder(): " + e.ToString(), true, false);
                                    user_set_path = string.Empty;
                                }

                            }
                            else
                            {
								AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_PathNotFound").Replace("#folder#", user_set_path), null, false, null);
                                user_set_path = string.Empty;
                            }                            
                        }
                        selectFolderDialog.Destroy();
                    }
                    else
                    {
                        continueSelectFolders = false;
                    }
                }
                // The loop only ends with an empty path when the question was dismissed, so this
                // branch handles exactly that case by falling back to the temporary folder chosen
                // for the team.
                if (user_set_path == string.Empty || !continueSelectFolders)
                {
                    string tmpDir = fsNetworksWithTmpPath[entry.Key].ToString();
                    try
                    {
                        Logger.Add("Create tmp path: " + tmpDir + " for team " + entry.Key.ToString(), false, false);
                        // Failure to create the folder shows a message and ends the process with
                        // code 5, since the team would otherwise have no folder at all.
                        Directory.CreateDirectory(tmpDir);
                    }
                    catch (Exception ex)
                    {
						AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_CreateTmpPathError").Replace("#folder#", tmpDir), null, false, null);
                        Logger.Add("Error during creating tmp path for team " + entry.Key.ToString() + ": " + ex.ToString(), true, false);
                        Environment.Exit(5);
                    }
                    tmpDirs.Add(entry.Key, tmpDir);
                }
            }


            // Repoints each fallback team at its empty temporary folder and switches off folder
            // watching for it; a team id the engine no longer knows is skipped, and any failure to
            // repoint ends the process with code 5.
            foreach (DictionaryEntry tmpDir in tmpDirs)
            {                
				ulong fsNetworkID = (ulong)tmpDir.Key;
                string tmpPath = tmpDir.Value.ToString();
                P2PTeam team = _p2p.GetTeam(fsNetworkID);
                if (team != null)
                {
                    try
                    {
                        Logger.Add("P2PTeam.InitFolder (" + tmpPath + ") for team: " + tmpDir.Key.ToString(), false, false);
                        if (!team.InitFolder(tmpPath))
                        {
                            Logger.Add("Error during P2PTeam.InitFolder(): " + _p2p.ErrorDescription(), true, false);
                            Environment.Exit(5);
                        }
                        team.WatchFolder = false;
                    }
                    catch (Exception e)
                    {
                        Logger.Add("Error during P2PTeam.InitFolder(): " + e.ToString(), true, false);
                        Environment.Exit(5);
                    }
                }

            }

            // Starts the engine again, now that every missing folder has been replaced by a chosen
            // or a temporary one.
            _p2p.Start();

            // The teams that only received a temporary folder are deleted from this device with
            // DeleteOtherTeam, and then their temporary folders are removed.
            foreach (DictionaryEntry tmpDir in tmpDirs)
            {
                //call p2p.DeleteOtherTeam for these networks
                ulong teamId = (ulong)tmpDir.Key;
                P2PTeam team = _p2p.GetTeam(teamId);

                try
                {
                    Logger.Add("DeleteTeam( Team: " + team.ToString() + " )", false, false );
                    _p2p.DeleteOtherTeam(team.UniqueId);
                    Logger.Add("Delete created tmp folder: " + tmpDir.Value.ToString(), false, false);
                    try
                    {
                        // Directory.Delete without the recursive flag removes the folder only if
                        // it is empty; a failure here is logged and the loop continues.
                        Directory.Delete(tmpDir.Value.ToString());
                    }
                    catch (Exception deleteEx)
                    {
                        Logger.Add("Cannot delete tmp folder: " + tmpDir.Value.ToString() + ": " + deleteEx.ToString(), true, false);
                    }
                }
                catch (Exception ex)
                {
                    // If deleting the team fails, folder watching is switched off again, the user
                    // is told, and the method returns false, leaving any later fallback teams
                    // unprocessed.
                    team.WatchFolder = false;
                    Logger.Add("Error during DeleteTeam: " + ex.ToString(),true, false );
					AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_LeaveTeamFailed").Replace("#folder#", tmpDir.Value.ToString()), null, false, null);
                    return false;
                }
            }
            return true;
        }

		/// <summary>
		/// Reloads each known option from the engine into the dictionary, overwriting any in-memory
		/// value; the first four are the account keys that SaveAllSettings never writes back. It
		/// returns true in every case.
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
		/// Refreshes only the four account keys and leaves the other in-memory settings as they
		/// are.
		/// </summary>
		public void LoadAccountSettings()
		{
			LoadAndSetSetting("UserUniqueId");
			LoadAndSetSetting("UserName");
			LoadAndSetSetting("Email");
            LoadAndSetSetting("DeviceName");
		}

		public bool SaveAllSettings()
		{
			// The account keys are only ever read from the engine; every other key is written, and
			// the loop stops at the first failure, so keys saved before it stay saved.
			string[] accountSettings = new string[] { "UserUniqueId", "UserName", "Email", "DeviceName" };

            foreach (KeyValuePair<string, string> setting in _settings)
			{
				// Array.IndexOf returns -1 when the key is not one of the account keys.
				if(Array.IndexOf(accountSettings, setting.Key) == -1)
				{
					if(!SaveSetting(setting.Key, setting.Value))
					{
						return false;
					}
				}
			}
			return true;
		}

        /// <summary>
        /// Sets the defaults in memory only and leaves the account keys untouched; nothing reaches
        /// the engine until the settings are saved. All values are strings, with "1" and "0" used
        /// for switches.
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
            SetSetting("ProxyServerAddress", String.Empty);
            SetSetting("ProxyServerPort", "0");
            SetSetting("ProxyServerType", String.Empty);
            SetSetting("ProxyServerForced", "0");
            SetSetting("DisableShellUITeamFunctions", "0");
        }

		/// <summary>
		/// An option still gets a dictionary entry whatever GetOption returns for it.
		/// </summary>
		public void LoadAndSetSetting(string name)
		{
			string value = LoadSetting(name);
			SetSetting(name, value);
		}

		/// <summary>
		/// SetSetting adds the key first, so SaveSetting's presence check always passes here and
		/// the result is the engine's SetOption result.
		/// </summary>
		public bool SetAndSaveSetting(string name, string value)
		{
			SetSetting(name, value);
			return SaveSetting(name, value);
		}

        /// <summary>
        /// Adds a new key or overwrites an existing one, so repeated calls with the same name keep
        /// a single entry.
        /// </summary>
        public void SetSetting(string name, string value)
        {
            if (!_settings.ContainsKey(name))
                _settings.Add(name, value);
            else
                _settings[name] = value;
        }

		/// <summary>
		/// Only names already in the dictionary are written; an unknown name returns false without
		/// calling the engine, so a value must be set in the dictionary before it can be saved.
		/// </summary>
		public bool SaveSetting(string name, string value)
		{
			if(_settings.ContainsKey(name))
			{
				return _p2p.SetOption(name, value);
			}
			return false;
		}

		/// <summary>
		/// Reads straight from the engine and bypasses the dictionary.
		/// </summary>
		public string LoadSetting(string name)
		{
			return _p2p.GetOption(name);
		}

		#endregion

        #region Event handling

		/// <summary>
		/// Called once from Init; each += adds another delegate, so a second call would make every
		/// handler run twice per event.
		/// </summary>
		private void SubscribeToP2PEvents()
		{
            _p2p.ServerConnected += new P2P.ServerConnectedHandler(ServerConnected);
            _p2p.ServerDisconnected += new P2P.ServerDisconnectedHandler(ServerDisconnected);
            _p2p.InvitationReceived += new P2P.InvitationReceivedHandler(InvitationReceived);
            _p2p.InvitationDeleted += new P2P.InvitationDeletedHandler(InvitationDeleted);
            _p2p.PeerAdded  += new P2P.PeerAddedHandler(PeerAdded);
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

		private void ServerConnected()
		{
			// Setting the flag before raising the event lets listeners read the new
			// IsServerConnected value when they are notified.
			_isServerConnected = true;
			AppManager.Instance.RaiseEventServerStatusChanged();
		}

		private void ServerDisconnected()
		{
			_isServerConnected = false;
			AppManager.Instance.RaiseEventServerStatusChanged();
        }

        private void PeerAdded(P2PPeer peer, P2PTeam team)
        {
            // Events missing either the peer or the team are ignored; otherwise AppManager
            // re-reads this peer's info for that team before listeners are told the member list
            // changed.
            if (peer == null || team == null)
                return;

            AppManager.Instance.ReadAllPeerInfo(peer.UniqueId, team.UniqueId);
            AppManager.Instance.RaiseEventMemberListChanged();
        }

        private void PeerChanged(P2PPeer peer)
        {
            bool changed = false;
            // Locks the network list and then each network's peer list, in that order. Within a
            // network only the first entry with the peer's id is updated, but every network is
            // visited, so a peer in three networks is refreshed three times while the event fires
            // once.
            lock (AppManager.Instance.FSNetworks.SyncRoot)
            {                
                foreach (FSNetwork network in AppManager.Instance.FSNetworks)
                {
                    if (network.Peers != null && network.Peers.Count > 0)
                    {
                        lock (network.Peers.SyncRoot)
                        {
                            foreach (SNNetworkPeer networkpeer in network.Peers)
                            {
                                if (networkpeer.P2PPeerID == peer.UniqueId)
                                {
                                    network.ReadPeerInfoByP2PPeerID(networkpeer, peer.Online);
                                    changed = true;
                                    break;
                                }                                
                            }
                        }
                    }
                }
            }
            if (changed)
                AppManager.Instance.RaiseEventMemberListChanged();
        }

        private void PeerDeleted(P2PPeer peer, P2PTeam team)
        {
            if (peer == null || team == null)
                return;

            // Events about this device's own peer are ignored, so the local user is never removed
            // from the cache here.
            if (peer.UniqueId == AppManager.Instance.ThisPeer.p2pPeerID)
            {
                return;
            }

            // The peer is dropped from the cache first and its info read again afterwards, so the
            // member list is rebuilt from current engine data.
            AppManager.Instance.RemovePeerFromSNCache(peer.UniqueId, team.UniqueId);
            AppManager.Instance.ReadAllPeerInfo(peer.UniqueId, team.UniqueId);
                      
            AppManager.Instance.RaiseEventMemberListChanged();
        }

        private void InvitationReceived(P2PInvitation invitation)
        {
            // Invitations without a team name or custom data are logged and dropped before any
            // lookup.
            if (invitation == null || invitation.TeamName == null || invitation.TeamName == String.Empty || invitation.TeamCustomData == null || invitation.TeamCustomData == String.Empty)
            {
                AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.InvitationReceived: invalid invitation with TeamName or TeamCustomData empty! -> ignore invitation", true);
                return;
            }

            AppManager.Instance.InfoLog.Write("P2PProcessor.InvitationReceived: " + invitation.ToString(), false);

            string teamName = string.Empty;
            teamName += invitation.TeamName;

            try
            {
                // The stored invitation is found by prefix, when the incoming team name starts
                // with its team name, and that stored object is used from here on instead of the
                // incoming one.
                P2PInvitation relatedInvitation = GetReceivedInvitationbyTeamName(teamName);
                if (relatedInvitation == null)
                {
                    AppManager.Instance.InfoLog.WriteTrace("Invitation to " + teamName + "doesnt exist!", true);
                    return;
                }

                int indexOfPoint = relatedInvitation.TeamName.IndexOf(".");
                // A team name beginning with Deleted. followed by a digit, such as Deleted.7, is a
                // delete marker: the stored invitation is deleted and nothing else happens.
                if (indexOfPoint > 0 && relatedInvitation.TeamName.Substring(0, indexOfPoint + 1) == "Deleted." && relatedInvitation.TeamName[indexOfPoint + 1] >= '0' && relatedInvitation.TeamName[indexOfPoint + 1] <= '9')
                {
                    //invitation with delete command -> remove network                            
                    relatedInvitation.Delete();
                    return;
                }
                
                //check empty TeamCustomData
                if (relatedInvitation.TeamCustomData == string.Empty)
                {
                    AppManager.Instance.InfoLog.WriteTrace("Invitation to " + teamName + "contains no TeamCustomData!", true);
                    return;
                }

                string customData = relatedInvitation.TeamCustomData;
                // An unparsable type yields Unknown, in which case neither branch below runs,
                // nothing is added and no alert is shown.
                NetworkType networkType = GetNetworkTypeFromTeam(customData);
                string strNetwork = "unknown";
                string networkName = String.Empty;
                string networkId = String.Empty;
                bool added = false;
                if (networkType == NetworkType.Filesharing)
                {
                    lock (AppManager.Instance.FSNetworks.SyncRoot)
                    {
                        foreach (FSNetwork network in AppManager.Instance.FSNetworks)
                        {
                            // A network with the same team name already in the list makes this
                            // invitation either redundant, where the user is already a member and
                            // the invitation is deleted, or a repeat, where the user is still only
                            // invited and it is ignored; either way processing stops.
                            if (network.P2PTeamName == teamName)
                            {
                                // already added
                                if (network.Status != NetworkStatus.Invited)
                                {
                                    // already sync user -> delete invitation
                                    AppManager.Instance.InfoLog.WriteTrace("Peer already member of team " + teamName + " -> delete invitation", false);
                                    relatedInvitation.Delete();
                                }
                                else
                                {
                                    // invited -> ignore this message
                                    AppManager.Instance.InfoLog.WriteTrace("Peer already got invitation to team " + teamName, false);
                                }
                                return;
                            }
                        }
                    }

                    // A new network is built from the stored invitation and added to AppManager's
                    // list; added records whether that succeeded and gates the alert below.
                    FSNetwork fsNetwork = new FSNetwork(relatedInvitation);
                    added = AppManager.Instance.AddFSNetworktoList(fsNetwork, true);
                    networkName = fsNetwork.NetworkName;
                    networkId = fsNetwork.NetworkID;
                    strNetwork = L8n.LocalizedString("Key_SyncFolder");                        
                }

                if (networkType == NetworkType.Integrated)
                {
                    // Invitations to Outlook groups are deleted outright on machines without
                    // Outlook.
                    if (!AppManager.Instance.OutlookInstalled)
                    {
                        AppManager.Instance.InfoLog.WriteTrace("Outlook isn't installed. Delete invitation to Outlook network.", false);
                        relatedInvitation.Delete();
                        return;
                    }

                    lock (AppManager.Instance.OLNetworks.SyncRoot)
                    {
                        foreach (OLNetwork network in AppManager.Instance.OLNetworks)
                        {
                            if (network.P2PTeamName == teamName)
                            {
                                // already added
                                if (network.Status != NetworkStatus.Invited)
                                {
                                    // already sync user -> delete invitation
                                    AppManager.Instance.InfoLog.WriteTrace("Peer already member of team " + teamName + " -> delete invitation", false);
                                    relatedInvitation.Delete();
                                }
                                else
                                {
                                    // invited -> ignore this message
                                    AppManager.Instance.InfoLog.WriteTrace("Peer already got invitation to team " + teamName, false);
                                }
                                return;
                            }
                        }
                    }
                    OLNetwork olNetwork = new OLNetwork(relatedInvitation);
                    added = AppManager.Instance.AddOLNetworktoList(olNetwork, true);
                    string date = FileIO.GetFileLastModified(olNetwork.PrivateNetworkFile);
                    // PrivateNetworksModified keeps the greatest timestamp string seen so far: it
                    // is replaced when the file's date string compares higher or when nothing is
                    // stored yet.
                    if (date.CompareTo(AppManager.Instance.PrivateNetworksModified) >= 1 || AppManager.Instance.PrivateNetworksModified == string.Empty)
                        AppManager.Instance.PrivateNetworksModified = date;
                    
                    networkName = olNetwork.NetworkName;
                    networkId = olNetwork.NetworkID;
                    strNetwork = L8n.LocalizedString("Key_OutlookGroup");
                }
                // The alert is queued only for a successful add that has a network name and a host
                // name, and not for a team the user has left; the left-team mark is cleared just
                // below, so it suppresses a single alert.
                if (added && networkName != String.Empty && relatedInvitation.HostName != string.Empty && !AppManager.Instance.LeavedTeamIDs.Contains(relatedInvitation.TeamUniqueId))
                {
                    string message = L8n.LocalizedString("Key_NetworkInvitationAlert");
                    string zum = String.Empty;
                    // The localized text has a placeholder filled with one of two fixed words, one
                    // for Outlook groups and the other for every other network type.
                    if (networkType == NetworkType.Integrated)
                        zum = "zur";
                    else
                        zum = "zum";
                    message = message.Replace("#sender#", relatedInvitation.HostName);
                    message = message.Replace("#NetworkType#", strNetwork);
                    message = message.Replace("#NetworkName#", networkName);
                    message = message.Replace("#ZumOderZur#", zum);
                    message = message.Replace("#quot#", "\"");

                    UserNotification.NotificationButtons buttons = UserNotification.NotificationButtons.AcceptCancel;
                    // The alert offers Accept and Cancel and carries the network id, which
                    // InvitationDeleted later uses to close it.
                    AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(message, buttons, UserNotification.MessageType.ShowNewNetwork, false, 1, new Gdk.Color(0, 0, 0), networkId, String.Empty, false, false));
                }
                // Runs for every invitation that gets this far, including Unknown types and failed
                // adds.
                AppManager.Instance.LeavedTeamIDs.Remove(relatedInvitation.TeamUniqueId);
            }
            catch (Exception ex)
            {
                // Any exception in the lookup, deletion or add is logged and turned into a
                // notification that offers to report the problem.
                AppManager.Instance.InfoLog.Write("Error within InvitationReceived" + ex.ToString(), true);
                string message = L8n.LocalizedString("Key_InvitationNotProcessed");
                AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(message, UserNotification.NotificationButtons.ReportProblemClose, UserNotification.MessageType.ShowCustomError, false, 1, new Gdk.Color(0, 0, 0), String.Empty, String.Empty, false, false));

            }
        }

        /// <summary>
        /// Outlook networks are looked up first. isOLNetwork stays true for the Outlook path and
        /// turns false for a file-sharing network, and the text key chosen below follows that flag.
        /// </summary>
        private void InvitationDeleted(ulong teamId)
        {
            OLNetwork olNetwork = AppManager.Instance.GetOLNetworkFromTeamID(teamId);
            bool removed = false;
            string networkName = String.Empty;
            string networkId = String.Empty;
            bool isOLNetwork = true;
            if (olNetwork != null)
            {
                // invitation deleted -> remove network                            
                AppManager.Instance.InfoLog.WriteTrace("Remove OLNetwork: " + olNetwork.ToString() + " because invitation has been deleted", false);
                networkName = olNetwork.NetworkName;
                networkId = olNetwork.NetworkID;
                // The Outlook network is removed itself before it is taken off the list; a
                // file-sharing network below is only taken off the list.
                olNetwork.Remove();
                removed = AppManager.Instance.RemoveOLNetworkFromList(olNetwork.NetworkID, true);
            }
            else
            {
                FSNetwork fsNetwork = AppManager.Instance.GetFSNetworkFromTeamID(teamId);
                if (fsNetwork != null)
                {
                    // invitation deleted -> remove network                            
                    removed = AppManager.Instance.RemoveFSNetworkFromList(fsNetwork.NetworkID, true);
                    networkName = fsNetwork.NetworkName;
                    networkId = fsNetwork.NetworkID;
                    isOLNetwork = false;
                }
            }

            // Only a network that was actually removed closes its pending invitation alert and
            // gets a notice; otherwise the miss is only logged.
            if (removed)
            {
                string txt = String.Empty;
                //close "network invitation" message in GUI
                AppManager.Instance.CloseMessageToGUI(UserNotification.MessageType.ShowNewNetwork, networkId, String.Empty);

                if (isOLNetwork)
                {
                    txt = L8n.LocalizedString("Key_OLGroupInvitationDeleted");
                }
                else
                {
                    txt = L8n.LocalizedString("Key_SFolderInvitationDeleted");
                }
                txt = txt.Replace("#networkName#", networkName);
                txt = txt.Replace("#quot#", "\"");
                AppManager.Instance.ShowUserNotification(txt);
            }
            else
            {
                AppManager.Instance.InfoLog.WriteTrace("Network with team: " + teamId.ToString() + " not found", false);
            }		
        }

        private void TeamChanged(P2PTeam team)
        {
            if (team == null)
                return;

            bool changedOL = false;
            bool changedFS = false;

            ulong teamId = team.UniqueId;
            // For each Outlook network on this team, the team object is replaced and its info
            // reloaded; a failed reload stops the scan of the remaining Outlook networks, but
            // networks updated before it keep their changes and still count.
            if (AppManager.Instance.OLNetworks != null)
            {
                lock (AppManager.Instance.OLNetworks.SyncRoot)
                {                    
                    foreach (OLNetwork olNetwork in AppManager.Instance.OLNetworks)
                    {
                        if (olNetwork.P2PTeamID == teamId)
                        {
                            olNetwork.P2PTeam = team;
                            AppManager.Instance.InfoLog.WriteTrace("OLNetwork.LoadNetworkInfoFromTeam()", false);
                            if (!olNetwork.LoadNetworkInfoFromTeam())
                                break;
                            AppManager.Instance.InfoLog.WriteTrace("OLNetwork.UpdateFoldersInPNF()", false);
                            olNetwork.UpdateFoldersInPNF(null);
                            changedOL = true;
                        }
                    }
                }
            }
            // File-sharing networks are handled the same way, without the folder update.
            if (AppManager.Instance.FSNetworks != null)
            {
                lock (AppManager.Instance.FSNetworks.SyncRoot)
                {                    
                    foreach (FSNetwork fsNetwork in AppManager.Instance.FSNetworks)
                    {
                        if (fsNetwork.P2PTeamID == teamId)
                        {
                            fsNetwork.P2PTeam = team;
                            if (!fsNetwork.LoadNetworkInfoFromTeam())
                                break;
                            changedFS = true;
                        }
                    }
                }
            }
            // The GUI is refreshed only when something changed, and it is told which of the two
            // lists did.
            if (changedFS || changedOL)
            {
                AppManager.Instance.GUICache.Refresh(changedOL, changedFS);
            }
        }

        private void TeamDeleted(P2PTeam team)
        {
            AppManager.Instance.InfoLog.WriteTrace("P2PProcessor_TeamDeleted. Team: " + team.ToString(), false );	
            // Teams without a name are ignored, because the network id is looked up by team name.
            if(team.Name == string.Empty)
                return;
            string networkId = AppManager.Instance.GetNetworkIDFromTeamName(team.Name);
            if (networkId == String.Empty)
                return;
            // Outlook networks are left untouched here; only a file-sharing network is removed in
            // response to a deleted team.
            OLNetwork olNetwork = AppManager.Instance.GetOLNetworkByID(networkId);
            if (olNetwork != null)
            {
                return;
            }
            FSNetwork fsNetwork = AppManager.Instance.GetFSNetworkByID(networkId);
            if (fsNetwork != null)
            {
                AppManager.Instance.InfoLog.WriteTrace("Remove FSNetwork: " + fsNetwork.NetworkName + " because team has been deleted", false);
                // The team id is kept before removal so that the left-team check below still has
                // it.
                ulong p2pTeamId = fsNetwork.P2PTeamID;
                try
                {
                    fsNetwork.TeamDeleted();
                    // The network is dropped from AppManager's list and reported as removed only
                    // if its own Remove succeeds; exceptions from any of these steps are logged,
                    // and the notice logic below still runs.
                    if (fsNetwork.Remove())
                    {
                        AppManager.Instance.InfoLog.WriteTrace("RemoveFSNetworkFromList( NetworkID: " + networkId + ", refreshGUI: true )", false);
                        AppManager.Instance.RemoveFSNetworkFromList(networkId, true);
                        AppManager.Instance.FSNetworkRemoved(networkId);                        
                    }
                }
                catch (Exception ex)
                {
                    AppManager.Instance.InfoLog.Write("Error during P2PProcessor_TeamDeleted() : " + ex.ToString(), true);
                }
                // A network id found in DeletedNetworkIDs marks a deletion that was already
                // recorded, so the entry is consumed and no notice is shown; otherwise a notice is
                // shown unless the user left the team.
                if (AppManager.Instance.DeletedNetworkIDs.Contains(networkId))
                {
                    AppManager.Instance.DeletedNetworkIDs.Remove(networkId);
                }
                else
                {                    
                    // Unlike InvitationReceived, this check leaves the team id in LeavedTeamIDs.
                    if (AppManager.Instance.LeavedTeamIDs.Contains(p2pTeamId))
                        return;
                   
                    string txt = L8n.LocalizedString("Key_SFolderUninvite");
                    txt = txt.Replace("#networkName#", fsNetwork.NetworkName);
                    txt = txt.Replace("#quot#", "\"");
                    AppManager.Instance.ShowUserNotification(txt);
                }
            }
            else
            {
                AppManager.Instance.InfoLog.WriteTrace("Network with team: " + team.ToString() + " not found", false);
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

        private void TeamUnreadChanged(P2PTeam team)
        {
            // Only the first file-sharing network on the team is updated; the GUI refresh runs
            // even when nothing changed, and the file-sharing flag tells it whether anything did.
            bool changed = false;
            if (AppManager.Instance.FSNetworks != null)
            {
                lock (AppManager.Instance.FSNetworks.SyncRoot)
                {                    
                    foreach (FSNetwork fsNetwork in AppManager.Instance.FSNetworks)
                    {
                        if (fsNetwork.P2PTeamID == team.UniqueId)
                        {
                            fsNetwork.P2PTeam = team;
                            if (!fsNetwork.LoadNetworkInfoFromTeam())
                                break;
                            changed = true;
                            break;
                        }
                    }
                }
            }
            AppManager.Instance.GUICache.Refresh(false, changed);
        }

        private void ListeningPortChanged()
        {
        }

        private void ActiveTransferStarted(ActiveTransfer activeTransfer)
        {
			// Each started transfer is appended as a wrapper; no entry is removed in this handler.
			_activeTransfers.Add(new ActiveTransferWrapper(activeTransfer));
        }

        private void IllegalFileChange(string filename, FileOperation operation, ulong teamId)
        {
            // A blocked change is recorded only for a team the engine knows and a non-empty file
            // name; otherwise the event is dropped.
            P2PTeam team = _p2p.GetTeam(teamId);
            if (team != null)
            {
                string path = string.Empty;
                if (filename != string.Empty)
                {
                    // A name containing a colon is taken as a full path already; any other name is
                    // appended to the team folder by plain concatenation, so docs/a.txt in folder
                    // /s/ gives /s/docs/a.txt.
                    if (filename.IndexOf(":") != -1)
                        path = filename;
                    else
                        path = team.Folder + filename;

                    // The engine's operation is mapped to the application's own enum, with Unknown
                    // as the fallback, and a notification is queued so the user can review
                    // unpermitted actions.
                    AppManager.Instance.UnpermittedOperations.AddFileOperation(ConvertToSyncFileOperation(operation), team.Folder, filename, path, teamId);
                    AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.UnpermittedFSActions));
                }
            }
        }

        private void NetworkSizeWarning(string filename, FileOperation operation, ulong teamId)
        {
            // Same path rules as IllegalFileChange, but the reported operation is not passed on:
            // the entry is always recorded as a quota size warning.
            P2PTeam team = _p2p.GetTeam(teamId);
            if (team != null)
            {
                string path = string.Empty;
                if (filename != string.Empty)
                {
                    if (filename.IndexOf(":") != -1)
                        path = filename;
                    else
                        path = team.Folder + filename;
                    // The warning is recorded only for the five listed license kinds; for any
                    // other license the event has no effect.
                    if (AppManager.Instance.LicenseInfo.IsManager || AppManager.Instance.LicenseInfo.IsBusiness || AppManager.Instance.LicenseInfo.IsFileSharing || AppManager.Instance.LicenseInfo.IsPersonal || AppManager.Instance.LicenseInfo.IsFree)
                    {
                        AppManager.Instance.UnpermittedOperations.AddFileOperation(SyncFileOperation.QuotaSizeWarning, team.Folder, filename, path, teamId);
                        AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.UnpermittedFSActions));
                    }
                }
            }
        }

        private void NetworkSizeExceeded(string filename, FileOperation operation, ulong teamId)
        {
            // Mirrors NetworkSizeWarning, except that the entry is recorded as a quota exceeded
            // entry.
            P2PTeam team = _p2p.GetTeam(teamId);
            if (team != null)
            {
                string path = string.Empty;
                if (filename != string.Empty)
                {
                    if (filename.IndexOf(":") != -1)
                        path = filename;
                    else
                        path = team.Folder + filename;

                    if (AppManager.Instance.LicenseInfo.IsManager || AppManager.Instance.LicenseInfo.IsBusiness || AppManager.Instance.LicenseInfo.IsFileSharing || AppManager.Instance.LicenseInfo.IsPersonal || AppManager.Instance.LicenseInfo.IsFree)
                    {
                        AppManager.Instance.UnpermittedOperations.AddFileOperation(SyncFileOperation.QuotaSizeExceeded, team.Folder, filename, path, teamId);
                        AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.UnpermittedFSActions));
                    }
                }
            }

        }

        #endregion

        #region General server related methods
        /// <summary>
        /// Query if a particular email address is already registered with the server.
        /// </summary>
        /// <param name="email">The email address to be queried for.</param>
        /// <returns>True if the email address is already known, false if it is not.</returns>
        public bool DoesUserExist(string email)
        {
            return _p2p.DoesUserExist(email);
        }

        /// <summary>
        /// Queries if a particular login and password belong to the account on this system.
        /// </summary>
        /// <param name="email">The email address to check.</param>
        /// <param name="password">The password to check.</param>
        /// <returns>True if this login exists on this computer. False if not.</returns>
        public bool IsValidAccount(string email, string password)
        {
            return _p2p.IsValidAccount(email, password);
        }

        /// <summary>
        /// Query the pom.account file for a particular set of fields.
        /// </summary>
        /// <param name="complete">If true, the complete document will be returned.</param>
        /// <returns>A string containing the xml-formatted results.</returns>
        public string GetAccountInfo(bool complete)
        {
            // The first engine argument is always false here; only complete comes from the caller.
            return _p2p.GetAccountInfo(false, complete);
        }

        /// <summary>
        /// Query the pom.account file for a particular set of fields with Email and Password as credentials.
        /// </summary>
        /// <param name="email">Email as credential.</param>
        /// <param name="password">Password as Password.</param>
        /// <returns>A string containing the xml-formatted results.</returns>
        public string GetAccountInfo2(string email, string password)
        {
            // The last engine argument is always false here.
            return _p2p.GetAccountInfo2(email, password, false);
        }

		public bool CreateUserAccount(
			string email,
			string username,
            string device,
			string password,
			bool existingPeer,
			bool deletePrevious)
		{
			// The engine takes the password before the device, unlike this method's parameters.
			// After logging in, success is judged by whether the engine finds a peer with the
			// current PeerUniqueId, not by the result of Login.
			bool retVal = _p2p.CreatePeer(email, username, password, device, existingPeer, deletePrevious);
			if(!retVal)
			{
				return false;
			}
			// Log on to the new account.
			_p2p.Login();
			// Check if the new account is on this system.
			return !(_p2p.GetPeer(_p2p.PeerUniqueId) == null);
		}

        public bool Login()
        {
            return _p2p.Login();
        }

        public bool Logoff()
        {
            // The flag is cleared before logging off, so IsServerConnected reads false even when
            // the logoff fails.
            _isServerConnected = false;
            return _p2p.Logoff();
        }

        public bool Start()
        {
            // Starts the engine without the missing-folder recovery that Init performs.
            return _p2p.Start();
        }

        public bool Stop()
        {
            return _p2p.Stop();
        }
        #endregion

        #region Customized methods

        /// <summary>
        /// The null check and the count are both on the received invitations.
        /// </summary>
        public bool InvitationsAvailable() // Needed
        {
            // GetReceivedInvitations swallows engine errors, so an error reads as no invitations
            // being available.
            return GetReceivedInvitations().Count > 0;
        }

        public List<P2PInvitation> GetReceivedInvitations() // Needed
        {
            // Copies into a fresh list so callers can change it without touching the engine's
            // collection; an exception while reading returns the part copied so far.
            List<P2PInvitation> invitations = new List<P2PInvitation>();
            try
            {
                if (_p2p.ReceivedInvitations != null)
                {
                    foreach (P2PInvitation invitation in _p2p.ReceivedInvitations)
                    {
                        invitations.Add(invitation);
                    }
                }
            }
            catch (Exception)
            {
            }
            return invitations;
        }

        /// <summary>
        /// Get the received invitation whose team name is the start of the given team name.
        /// </summary>
        /// <returns>The matching invitation or null.</returns>
        public P2PInvitation GetReceivedInvitationByTeamName(string teamName)
        {
            if (string.IsNullOrEmpty(teamName))
            {
                return null;
            }

            // Matching is by prefix in collection order: for the name Docs_12, a stored invitation
            // named Docs matches, and the first match wins even if a longer one follows.
            foreach (P2PInvitation invitation in _p2p.ReceivedInvitations)
            {
                if (!string.IsNullOrEmpty(invitation.TeamName))
                {
                    if (teamName.StartsWith(invitation.TeamName))
                    {
                        return invitation;
                    }
                }
            }

            return null;
        }

        public ArrayList GetSentInvitations()
        {
            // Returns a snapshot copy of the sent invitations.
            ArrayList invitations = new ArrayList();
            foreach (P2PInvitation invitation in _p2p.SentInvitations)
            {
                invitations.Add(invitation);
            }
            return invitations;
        }

        public bool RejectInvitation(P2PInvitation inv)
        {
            // Declines with an empty folder and empty metadata, and without folder watching.
            return inv.Respond(false, string.Empty, string.Empty, false);
        }

        public P2PTeam GetTeam(ulong teamId)
        {
            return _p2p.GetTeam(teamId);
        }

        public List<P2PTeam> GetTeamsOfPeer(ulong peerId)
        {
            List<P2PTeam> teams = new List<P2PTeam>();
            foreach (P2PTeam team in _p2p.Teams)
            {
                // Keeps the teams whose peer list contains the given id; Find returns null when
                // the id is absent.
                if (team.Peers.Find(delegate(P2PPeer p) { return p.UniqueId == peerId; }) != null)
                    teams.Add(team);
            }
            return teams;
        }

        public NetworkType GetNetworkTypeFromTeam(string teamCustomData)
        {
            // search for XML-node "param" with attributes "name" and "value".
            // "name"="networkType"
            // "value"=NetworkType as string e.g. "Filesharing"
            XmlDocument doc = new XmlDocument();
            // With no resolver, the parser does not fetch external resources that the XML refers
            // to.
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(teamCustomData);
                // A missing node, a missing value attribute or a name that is not in NetworkType
                // all throw and end in Unknown; this Enum.Parse overload is case-sensitive, so
                // filesharing would not match.
                XmlNode xmlNode = doc.SelectSingleNode("/NetworkInfo/param[@name='networkType']");
                string strNetworkType = xmlNode.Attributes.GetNamedItem("value").Value;
                NetworkType networkType = (NetworkType)Enum.Parse(typeof(NetworkType), strNetworkType);
                return networkType;
            }
            catch
            {
                return NetworkType.Unknown;
            }
        }

        public ArrayList GetPeersOfTeam(P2PTeam team) // Needed
        {
            ArrayList peers = new ArrayList();
            // Copies the team's peers into a new list; a null team or a null peer list gives an
            // empty one.
            if (team != null && team.Peers != null)
            {
                foreach (P2PPeer peer in team.Peers)
                {
                    lock (peers.SyncRoot)
                    {
                        peers.Add(peer);
                    }
                }
            }
            return peers;
        }

        public P2PPeer GetPeerByEmail(string email)
        {
            return _p2p.GetPeerByEmail(email);
        }

        public bool DeleteTeam(P2PTeam team)
        {
            try
            {
                // Exceptions from the engine are reported as false.
                return team.Delete();
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void SetPeerCustomData(ulong teamUniqueID, ulong peerUniqueID, string customData)
        {
            // The peer must be known to the engine; if GetPeer returns null, the call fails with a
            // NullReferenceException.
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

        public bool RemoveSentInvitation(ulong teamId, string recipientEmail)
        {
            // Cancels only the first sent invitation that matches both the team id and the exact
            // email; returns false when none matches.
            foreach (P2PInvitation invitation in _p2p.SentInvitations)
            {
                if (invitation.TeamUniqueId == teamId && invitation.RecipientEmail == recipientEmail)
                    return invitation.Cancel();
            }
            return false;
        }

        public string GetInfoAboutInvitation(string networkName, string networkID, bool complete, out bool serverAvailable, out string numPeers, out ArrayList users)
        {
            string info = string.Empty;
            string teamInfo = string.Empty;
            // The out values are set before the try so they hold their defaults even when the
            // query or the parsing fails.
            serverAvailable = false;
            numPeers = string.Empty;
            users = new ArrayList();

            try
            {
                //GetAccountInfo
                serverAvailable = false;
                info = _p2p.GetAccountInfo(false, complete);
                // Availability is read after the account query, so it reflects the engine's error
                // state as that query left it.
                serverAvailable = ServerAvailable;
                if (info.Length > 0)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(info);
                    //now look for node
                    bool found = false;
                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        if (node.Name == "INVITATION" && node.Attributes.GetNamedItem("Team").Value.Length > 0)
                        {
                            // The name searched for is networkName and networkID joined by an
                            // underscore, so Docs and 12 give Docs_12; invitations are searched
                            // first, and teams only when no invitation matches.
                            if (node.Attributes.GetNamedItem("Team").Value == networkName + "_" + networkID)
                            {
                                teamInfo = node.OuterXml;
                                if (node.Attributes.GetNamedItem("NumPeers") != null)
                                    numPeers = node.Attributes.GetNamedItem("NumPeers").Value;
                                // User emails are collected only when the complete document was
                                // requested, and each USER child without an Email attribute is
                                // skipped.
                                if (complete && users != null)
                                {
                                    foreach (XmlNode n in node.ChildNodes)
                                    {
                                        if (n.Name == "USER" && n.Attributes.GetNamedItem("Email") != null)
                                            users.Add(n.Attributes.GetNamedItem("Email").Value);
                                    }
                                }
                                found = true;
                                break;
                            }
                        }
                    }
                    if (!found)
                    {
                        foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                        {
                            if (node.Name == "TEAM" && node.Attributes.GetNamedItem("Name").Value.Length > 0)
                            {
                                if (node.Attributes.GetNamedItem("Name").Value == networkName + "_" + networkID)
                                {
                                    teamInfo = node.OuterXml;
                                    if (node.Attributes.GetNamedItem("NumPeers") != null)
                                        numPeers = node.Attributes.GetNamedItem("NumPeers").Value;
                                    if (complete && users != null)
                                    {
                                        foreach (XmlNode n in node.ChildNodes)
                                        {
                                            if (n.Name == "USER" && n.Attributes.GetNamedItem("Email") != null)
                                                users.Add(n.Attributes.GetNamedItem("Email").Value);
                                        }
                                    }
                                    found = true;
                                    break;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
				// Malformed XML or a node lacking the Team or Name attribute throws into this
				// catch, and the result is then whatever was found before, usually an empty
				// string.
				AppManager.Instance.InfoLog.Write("GetInfoAboutInvitation error: " + ex.ToString(), true);
            }
            return teamInfo;
        }

        public P2PInvitation GetReceivedInvitationbyTeamName(string teamName)
        {
            // Uses the same prefix rule as GetReceivedInvitationByTeamName; InvitationReceived
            // calls this spelling.
            if (string.IsNullOrEmpty(teamName))
            {
                return null;
            }
            foreach (P2PInvitation invitation in _p2p.ReceivedInvitations)
            {
                if (!string.IsNullOrEmpty(invitation.TeamName))
                {
                    if (teamName.StartsWith(invitation.TeamName))
                    {
                        return invitation;
                    }
                }
            }

            return null;
        }

        public P2PTeam JoinTeam(P2PInvitation invitation, bool accept, string folderPath, string peerMetaData, bool watchFolder) // Needed
        {
            // The folder is created even if the response below fails.
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            string teamName = invitation.TeamName;
            bool success = invitation.Respond(accept, folderPath, peerMetaData, watchFolder);
            if (!success)
            {
                return null;
            }
            int retryCount = 0;
            P2PTeam retTeam = null;
            // The new team may not be listed immediately, so its name is looked up at most six
            // times, for retryCount 0 through 5, with a 200 ms sleep after each miss; this blocks
            // the caller for about 1.2 s at most, and null means the team still was not found.
            while (retryCount <= 5 && retTeam == null)
            {
                retTeam = GetTeambyName(teamName);
                if (retTeam == null)
                {
                    System.Threading.Thread.Sleep(200);
                }
                retryCount++;
            }
            return retTeam;
        }

        public P2PTeam GetTeambyName(string teamName)
        {
            // Matches the exact, case-sensitive name, and the first team found wins.
            foreach (P2PTeam team in _p2p.Teams)
            {
                if (team.Name == teamName)
                {
                    return team;
                }
            }
            return null;
        }

        public P2PTeam CreateNewTeam(string teamName, string folderPath, string customData, string teamPeerCustomData, 
            bool watchFolder, long quotaSize, long currentSize, uint quotaWarning, OverSizeAction quotaOversizeLimitAction)
        {
            try
            {
                bool createdByOurFSNClient = false;
                P2PTeam retTeam = null;
                // Remembers whether the folder was made here, so that only such a folder is
                // removed when creation fails; a folder that already existed is kept.
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                    createdByOurFSNClient = true;
                }

                retTeam = _p2p.CreateTeam(teamName, folderPath, customData, teamPeerCustomData, watchFolder, quotaSize, currentSize, quotaWarning, quotaOversizeLimitAction);
                if (retTeam == null)
                {
                    // Directory.Delete without the recursive flag removes the folder only if it is
                    // empty; an exception from it goes to the catch below.
                    if (createdByOurFSNClient && Directory.Exists(folderPath))
                        Directory.Delete(folderPath);
                    return null;
                }
                else
                    return retTeam;
            }
            catch (Exception ex)
            {
                // Every exception is logged and rethrown with its original stack trace.
                AppManager.Instance.InfoLog.Write(ex.ToString(), true);
                throw;
            }
        }

        public P2PFile GetFile(string filename, ulong teamId)
        {
            P2PFile file = _p2p.GetFileByRelativeName(filename, teamId);
            // The engine's match is accepted only when its Filename equals the requested name
            // exactly, including case; requesting A.txt when a.txt comes back gives null.
            if (file != null && file.Filename.Equals(filename))
            {
                return file;
            }
            return null;
        }

        public bool InvitePeer(P2PTeam team, string eMail, string template, string name, string customData, UserRights rights) // Needed
        {
            return team.InviteUser(eMail, template, name, customData, rights);
        }

        public bool RemovePeerFromServer(ulong peerUniqueID) // Needed
        {
            return _p2p.DeletePeerFromServer(peerUniqueID);
        }

        public void DeleteUserAccount()
        {
            _p2p.DeleteAccount();
        }

        public P2PPeer GetPeer(ulong peerUniqueID) // Needed
        {
            return _p2p.GetPeer(peerUniqueID);
        }

        public bool LicenseUser(string licenseKey, string expiryDate)
        {
            return _p2p.LicenseUser(licenseKey, expiryDate);
        }

        public bool IsFileShared(string filename)
        {
            // Returns the engine's answer unchanged.
            if (_p2p.IsFileShared(filename))
                return true;
            else
                return false;
        }

		public bool IsFileOrFolderShared(string path)
		{
			if(_p2p.IsFileOrFolderShared(path))
				return true;
			else
				return false;
		}

        private SyncFileOperation ConvertToSyncFileOperation(FileOperation op)
        {
            // Maps the six operations both enums share one to one; any other value becomes
            // Unknown.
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
