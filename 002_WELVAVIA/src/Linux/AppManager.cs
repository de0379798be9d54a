/*
 * Keeps the Linux client's shared state in one lazily created AppManager: INI settings, the info
 * log, license objects, this peer's identity, the P2P processor, and the lists of filesharing and
 * Outlook networks. Init must run first, because it builds these objects in dependency order and
 * loads the peer file; InitNetworks then fills the network lists from P2P teams and received
 * invitations. Most public methods find a network by ID, get a decision through modal Gtk dialogs,
 * call the network or the processor, and then refresh GUICache. Both network lists are locked on
 * their SyncRoot, and update checks filter server XML against this installation.
 */
using System;
using System.Collections;
using System.IO;
using System.Net; // webclient
using System.Threading.Tasks;
using System.Xml;

using WELVAVIA.X;


namespace WELVAVIA.Linux
{
    public partial class AppManager
    {
        #region Singleton

        /// <summary>
        /// Backing field for Instance; it stays null until the getter first runs and is only
        /// assigned there.
        /// </summary>
        static AppManager _instance = null;

        #endregion Singleton

        #region Events

        // Status (license, proxy or sync) changed
        public event Action ServerStatusChanged = null;

        /// <summary>
        /// Raised directly by StopSyncing and RestartSyncing, and also after every
        /// ServerStatusChanged raise, because RaiseEventServerStatusChanged chains into
        /// RaiseEventAppSyncStatusChanged.
        /// </summary>
        public event Action AppSyncStatusChanged = null;

        // Account data (network name etc.) changed by user
        public event Action AccountDataChanged = null;
        // Network List (filesharing networks) changed by invitation
        public event Action NetworkListChanged = null;

        /// <summary>
        /// Inside this class, MemberListChanged, EditionChanged and LanguageChanged are raised only
        /// through their RaiseEvent helpers below.
        /// </summary>
        public event Action MemberListChanged = null;
        public event Action EditionChanged = null;
        public event Action LanguageChanged = null;

        #endregion Events

        #region Constants

        // information about the application
        public const string AppName = "WELVAVIA";
        /// <summary>
        /// Name of the peer identity file in IniData.ConfigPath; InitUser and TidyUpAccount get its
        /// backup by swapping the extension to .bak, giving peer.bak.
        /// </summary>
        public const string PeerFileName = "peer.snx";
        /// <summary>
        /// Extension passed to LogIO for the SyncInfo log that Init creates.
        /// </summary>
        public const string SNLogExtension = ".log";
        /// <summary>
        /// Prefix for per-network private files; GetFSNetworkPrivateFileByID appends a space, the
        /// network ID and .xml.
        /// </summary>
        public const string PrivateFSNetworkInfoFileName = "FSNetworkPrivate";
        /// <summary>
        /// Pattern that TidyUpAccount passes to Directory.GetFiles in ConfigPath when it deletes
        /// private network files after the account is removed.
        /// </summary>
        public const string PrivateNetworkInfoFilePattern = "SyncNetworkPrivate*.xml";

        #endregion Constants

        #region Class fields

        // internet
        private P2PProcessor _p2pProcessor = null;
        /// <summary>
        /// Identity of the local peer, loaded from the peer file by InitUser or created by
        /// SavePeerInfo; a p2pPeerID of 0 makes Init pick a default language and makes InitNetworks
        /// do nothing.
        /// </summary>
        private SNThisPeer _thisPeer = null;

        // license
        private LicenseWrapper _licenseWrapper = null;
        /// <summary>
        /// Both are read from _licenseWrapper after InitLicense in Init; LicenseInfo can also be
        /// replaced through its public setter.
        /// </summary>
        private LicenseInfo _licenseInfo = null;
        private LicenseLogic _licenseLogic = null;

        // INI information
        private IniData _iniData = null;

        // Outlook
        private bool _isOutlookInstalled = false;

        /// <summary>
        /// Created in Init right after IniData, because its folder, level and size limits come from
        /// the INI values; every later step logs through it.
        /// </summary>
        private LogIO _infoLog = null;
        /// <summary>
        /// Built in Init once the language is settled, so it reads the chosen language's texts from
        /// ConfigPath.
        /// </summary>
        private LanguageIO _langIO = null;
        public string PrivateNetworksModified = string.Empty;
        /// <summary>
        /// Filesharing networks known to this client; the code here locks SyncRoot around every
        /// read and change, and entries added through AddFSNetworktoList or CheckOpenInvitations
        /// are unique by NetworkID.
        /// </summary>
        private ArrayList _fsNetworks = new ArrayList();
        /// <summary>
        /// Outlook networks, handled like _fsNetworks; AddOLNetworktoList keeps their NetworkIDs
        /// unique.
        /// </summary>
        private ArrayList _olNetworks = new ArrayList();
        /// <summary>
        /// P2P team IDs recorded when this device leaves a network while another peer with the same
        /// e-mail address stays in it, or when RemovePeerFromNetwork removes this device itself.
        /// </summary>
        private ArrayList _leavedTeamIDs = new ArrayList();
        /// <summary>
        /// NetworkIDs of networks deleted for all members by RemoveNetwork or
        /// RemovePeerFromNetwork; each ID is added before the delete call runs.
        /// </summary>
        private ArrayList _deletedNetworkIDs = new ArrayList();
        /// <summary>
        /// Set by StopSyncing and cleared by RestartSyncing; InitFSNetworks turns it into each
        /// team's WatchFolder flag, so networks loaded while syncing is stopped start without
        /// watching their folders.
        /// </summary>
        private bool _syncingStopped = false;
        /// <summary>
        /// View model for the GUI; methods below call Refresh(outlook, filesharing) after they
        /// change the network lists so the cached view follows.
        /// </summary>
        private GUICache _guiCache = null;

        // role and right management
        private RightManagementWrapper _rightManagement;
        /// <summary>
        /// One permission object per Role value, indexed by (int)role and filled in Init; lookups
        /// such as _fsPermissions[(int)network.ThisPeer.Role] need a role whose int value is below
        /// Role.Number.
        /// </summary>
        private OLNetworkPermissions[] _olPermissions = new OLNetworkPermissions[(int)Role.Number];
        private FSNetworkPermissions[] _fsPermissions = new FSNetworkPermissions[(int)Role.Number];

        /// <summary>
        /// Holds file and Outlook operations that GetUnpermittedFSOperation and
        /// GetUnpermittedOLOperation take out one at a time.
        /// </summary>
        private UnpermittedOperationQueue _unpermittedOperations;
        /// <summary>
        /// Maps device UniqueId strings to device names; GetAccountInfo clears and refills it, and
        /// GetUniquePeerIDFromName searches it.
        /// </summary>
        private Hashtable _ownDevices = new Hashtable();

        // GUI fields
        public CacheGeneral CacheGeneral;
        /// <summary>
        /// Rows of the team table, rebuilt by UpdateNetworkList from the GUI cache and created
        /// there on first use.
        /// </summary>
        public TeamTableDataSource TeamTableDataSource;
        /// <summary>
        /// Rows of the member table, rebuilt by UpdateMemberList from one network's peers plus
        /// pending sent invitations.
        /// </summary>
        public MemberTableDataSource MemberTableDataSource;

        public bool TransferStatusWindowVisible;
        public bool PreferencesWindowVisible;
        public bool LicenseWindowVisible;
        public bool LicenseNewWindowVisible;
        #endregion Class fields

        #region Properties

        /// <summary>
        /// Created on first access, without locking; Init is not called here, so until Init runs,
        /// the object-valued properties below return null.
        /// </summary>
        public static AppManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AppManager();
                }
                return _instance;
            }
        }

        public P2PProcessor P2PProcessor
        {
            get { return _p2pProcessor; }
        }

        public SNThisPeer ThisPeer
        {
            get { return _thisPeer; }
        }

        public LicenseWrapper License
        {
            get { return _licenseWrapper; }
        }

        public LicenseInfo LicenseInfo
        {
            get { return _licenseInfo; }
            set { _licenseInfo = value; }
        }

        public LicenseLogic LicenseLogic
        {
            get { return _licenseLogic; }
        }

        public IniData IniData
        {
            get { return _iniData; }
        }

        /// <summary>
        /// Returns the live list itself, not a copy; the methods in this class lock its SyncRoot
        /// around every enumeration and change.
        /// </summary>
        public ArrayList FSNetworks
        {
            get { return _fsNetworks; }
        }

        public ArrayList OLNetworks
        {
            get { return _olNetworks; }
        }

        public bool OutlookInstalled
        {
            get { return _isOutlookInstalled; }
        }

        public ArrayList LeavedTeamIDs
        {
            get { return _leavedTeamIDs; }
        }

        public ArrayList DeletedNetworkIDs
        {
            get { return _deletedNetworkIDs; }
        }

        public LogIO InfoLog
        {
            get { return _infoLog; }
        }

        public LanguageIO LangIO
        {
            get { return _langIO; }
        }

        /// <summary>
        /// Reflects the last StopSyncing or RestartSyncing call and starts as false.
        /// </summary>
        public bool SyncingStopped
        {
            get { return _syncingStopped; }
        }

        public GUICache GUICache
        {
            get { return _guiCache; }
        }

        public RightManagementWrapper RightManagement
        {
            get { return _rightManagement; }
        }

        public UnpermittedOperationQueue UnpermittedOperations
        {
            get { return _unpermittedOperations; }
        }

        public OLNetworkPermissions[] OLPermissions
        {
            get { return _olPermissions; }
        }

        public FSNetworkPermissions[] FSPermissions
        {
            get { return _fsPermissions; }
        }

        public Hashtable OwnDevices
        {
            get { return _ownDevices; }
        }


        #endregion Properties

        #region Methods

        /// <summary>
        /// Builds the shared objects in dependency order: GUI cache, then INI data, since the log,
        /// language and peer-file paths come from it, then the log that every later step writes to.
        /// After that come the license wrapper and its info and logic objects, the permission
        /// tables for every role, and the peer file through InitUser, whose result is not used
        /// here. The P2P processor comes last.
        /// </summary>
        public void Init()
        {
            // GUI cache
            _guiCache = new GUICache();

            // INI info
            _iniData = new IniData();

            // default info log
            _infoLog = new LogIO(_iniData.LogPath, "SyncInfo", AppManager.SNLogExtension,
                                 _iniData.SNLogLevel, _iniData.MaxLogSize,
                                 _iniData.MaxFileCloneDaysArch, _iniData.OverAllLogSize);

            //license stuff
            _licenseWrapper = new LicenseWrapper();
            _licenseWrapper.InitLicense();

            _licenseInfo = _licenseWrapper.LicenseInfo;
            _licenseLogic = _licenseWrapper.LicenseLogic;

            // rights management
            _rightManagement = new RightManagementWrapper();
            _unpermittedOperations = new UnpermittedOperationQueue();

            // create access right collections
            for (int i = 0; i < (int)Role.Number; i++)
            {
                // One FSNetworkPermissions per role index; RemoveNetwork and RemovePeerFromNetwork
                // read these by the current peer's role in a network.
                _fsPermissions[i] = new FSNetworkPermissions((Role)i);
            }

            for (int i = 0; i < (int)Role.Number; i++)
            {
                _olPermissions[i] = new OLNetworkPermissions((Role)i);
            }

            // Must follow the creation of _iniData and _infoLog, because InitUser builds the
            // peer-file path from ConfigPath and logs through the info log.
            InitUser(); //initialize this peer

            //language
            if (Instance.ThisPeer.p2pPeerID == 0)
            {
                // Reached only while the peer has no P2P ID: the UI culture's two-letter code
                // chooses the language, "de" giving german and anything else english, and this
                // overrides the INI value. The check reads ThisPeer through Instance, so it sees
                // this object's peer only when Init runs on the singleton.
                string strCurLanguage = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                if (strCurLanguage.ToLower() == "de")
                {
                    _iniData.Language = "german";

                }
                else
                {
                    _iniData.Language = "english";
                }

            }

            // Created after the language decision so it loads the language that was just chosen.
            _langIO = new LanguageIO(_iniData.Language, _iniData.ConfigPath, _infoLog);

            // P2PProcessor instance
            _p2pProcessor = new P2PProcessor();

            // A failed P2P start shows a localized error and asks Gtk to quit; Init itself still
            // returns normally afterwards.
            if (!_p2pProcessor.Init())
            {
                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_ErrorOccurredPleaseReport"), AppName);
                Gtk.Application.Quit();
            }
        }

        /// <summary>
        /// Loads this peer from peer.snx in ConfigPath and keeps peer.bak beside it in step: a
        /// registered main file is copied over the backup, and when only the backup is registered
        /// it is copied back over the main file. Returns true only when neither file gives a
        /// registered peer, and _thisPeer is then left as the unregistered object read from the
        /// backup path. Any exception is logged and rethrown.
        /// </summary>
        public bool InitUser()
        {// returns true if new user

            try
            {
                bool useBackup = false;
                string path = Path.Combine(_iniData.ConfigPath, AppManager.PeerFileName);

                // The backup keeps the same name with a different extension, so /cfg/peer.snx
                // becomes /cfg/peer.bak.
                string strBackupPath = Path.ChangeExtension(path, ".bak");

                // The path is traced before the constructor runs, so it is in the log even when
                // loading throws.
                _infoLog.WriteTrace("SNThisPeer(path: " + path + ")", false);
                _thisPeer = new SNThisPeer(path);

                if (!_thisPeer.IsRegistered)
                {
                    _infoLog.Write("No Peer-File found, try to use backup file...", false);
                    _thisPeer = new SNThisPeer(strBackupPath);
                    useBackup = true;
                    if (!_thisPeer.IsRegistered)
                    {
                        _infoLog.Write("No Peer-File and no backup file found, return true", false);
                        return true;
                    }

                    // Restores the main file from the registered backup, so the next start reads
                    // the main file again.
                    FileIO.CopyFile(strBackupPath, path);
                }
                // useBackup is false only when the main file was registered, so only a good main
                // file ever overwrites the backup.
                if (!useBackup)
                {
                    FileIO.CopyFile(path, strBackupPath);
                }
            }
            catch (Exception ex)
            {
                _infoLog.Write("Error in InitUser: " + ex.ToString(), true);
                throw ex;
            }
            return false;

        }

        /// <summary>
        /// A server status change also raises AppSyncStatusChanged afterwards, so subscribers to
        /// the sync event are told as well.
        /// </summary>
        public void RaiseEventServerStatusChanged()
        {
            if (this.ServerStatusChanged != null)
            {
                ServerStatusChanged();
            }
            RaiseEventAppSyncStatusChanged();
        }

        /// <summary>
        /// Each RaiseEvent helper checks for subscribers first, because invoking a null event
        /// delegate throws.
        /// </summary>
        public void RaiseEventAppSyncStatusChanged()
        {
            if (AppSyncStatusChanged != null)
            {
                AppSyncStatusChanged();
            }
        }

        public void RaiseEventAccountDataChanged()
        {
            if (this.AccountDataChanged != null)
            {
                AccountDataChanged();
            }
        }

        public void RaiseEventNetworkListChanged()
        {
            if (this.NetworkListChanged != null)
            {
                NetworkListChanged();
            }
        }

        public void RaiseEventMemberListChanged()
        {
            if (this.MemberListChanged != null)
            {
                MemberListChanged();
            }
        }

        public void RaiseEventEditionChanged()
        {
            if (this.EditionChanged != null)
            {
                EditionChanged();
            }
        }

        public void RaiseEventLanguageChanged()
        {
            if (this.LanguageChanged != null)
            {
                LanguageChanged();
            }
        }

        /// <summary>
        /// Reads the processor's connection flag directly, so _p2pProcessor must already exist;
        /// many operations below return false early when this is false.
        /// </summary>
        public bool P2PConnected
        {
            get { return _p2pProcessor.IsServerConnected; }
        }

        /// <summary>
        /// Runs only for a peer with a nonzero p2pPeerID. Networks from the peer's teams are loaded
        /// first, then received invitations add filesharing networks that are not yet listed, and
        /// only after both are the GUI cache, the team table and NetworkListChanged updated, so
        /// listeners see the complete list.
        /// </summary>
        public void InitNetworks()
        {
            if (_thisPeer == null || _thisPeer.p2pPeerID == 0)
            {
                return;
            }

            // Load networks
            InitFSNetworks();
            //CheckOpenInvitatios is needed because the files can be removed without getting the invitaton in /IM/
            CheckOpenInvitations();

            // refresh gui cache and gui components
            _guiCache.Refresh(true, true);
            UpdateNetworkList();
            RaiseEventNetworkListChanged();
        }


        // Initialization of the filesharing networks.
        public bool InitFSNetworks()
        {
            if (this.P2PProcessor == null || _thisPeer == null)
                return false;

            // Only teams whose custom data marks them as filesharing are wrapped here; other teams
            // are skipped. WatchFolder is set before the FSNetwork is built, so a network loaded
            // while syncing is stopped starts unwatched.
            foreach (P2PTeam team in this.P2PProcessor.GetTeamsOfPeer(_thisPeer.p2pPeerID))
            {
                NetworkType netType = this.P2PProcessor.GetNetworkTypeFromTeam(team.CustomData);

                if (netType == NetworkType.Filesharing)
                {
                    team.WatchFolder = !_syncingStopped;
                    FSNetwork net = new FSNetwork(team);
                    // someone may have been deleted the network file.  This is why we check for null.
                    if (net != null)
                    {
                        // refreshGUI is false because InitNetworks refreshes the cache once, after
                        // all networks are added.
                        AddFSNetworktoList(net, false);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Appends the network unless one with the same NetworkID is already listed; in that case
        /// it returns false and the list is unchanged. A null list is recreated first, and with
        /// refreshGUI only the filesharing part of the GUI cache is refreshed.
        /// </summary>
        public bool AddFSNetworktoList(FSNetwork networkToAdd, bool refreshGUI)
        {
            if (_fsNetworks == null)
                _fsNetworks = new ArrayList();

            _infoLog.WriteTrace("Add FSNetwork to list: " + networkToAdd.NetworkName, false);

            lock (_fsNetworks.SyncRoot)
            {
                foreach (FSNetwork net in _fsNetworks)
                {
                    if (net.NetworkID == networkToAdd.NetworkID)
                    {
                        return false;
                    }
                }
            }
            lock (_fsNetworks.SyncRoot)
            {
                _fsNetworks.Add(networkToAdd);
            }
            if (refreshGUI)
            {
                _infoLog.WriteTrace("GUICache.Refresh (outlook: false, filesharing: true)", false);
                _guiCache.Refresh(false, true);
            }
            return true;
        }


        /// <summary>
        /// Returns false for an empty ID or an ID that is not listed; a null ID also ends as not
        /// found, through GetFSNetworkByID. Only the list entry is removed here, with an optional
        /// filesharing cache refresh.
        /// </summary>
        public bool RemoveFSNetworkFromList(string networkID, bool refreshGUI)
        {
            if (networkID == string.Empty)
            {
                return false;
            }
            FSNetwork network = GetFSNetworkByID(networkID);

            if (network != null)
            {
                _infoLog.WriteTrace("Remove FSNetwork from list:" + network.NetworkName, false);

                lock (_fsNetworks.SyncRoot)
                {
                    _fsNetworks.Remove(network);
                }

                if (refreshGUI)
                {
                    _guiCache.Refresh(false, true);
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Same duplicate rule as AddFSNetworktoList, applied to Outlook networks; here the
        /// duplicate check and the add happen under a single lock.
        /// </summary>
        public bool AddOLNetworktoList(OLNetwork networkToAdd, bool refreshGUI)
        {
            if (this._olNetworks == null)
                this._olNetworks = new ArrayList();

            this.InfoLog.WriteTrace("Add OLNetwork to list: " + networkToAdd.NetworkName, false);

            lock (this.OLNetworks.SyncRoot)
            {
                foreach (OLNetwork net in this.OLNetworks)
                {
                    if (net.NetworkID == networkToAdd.NetworkID)
                    {
                        return false;
                    }
                }
                this.OLNetworks.Add(networkToAdd);
            }
            if (refreshGUI)
            {
                this.InfoLog.WriteTrace("GUICache.Refresh (outlook: true, filesharing: false)", false);
                this.GUICache.Refresh(true, false);
            }

            return true;

        }

        /// <summary>
        /// Outlook counterpart of RemoveFSNetworkFromList; it has no empty-ID guard and depends on
        /// the lookup alone.
        /// </summary>
        public bool RemoveOLNetworkFromList(string networkID, bool refreshGUI)
        {
            OLNetwork network = GetOLNetworkByID(networkID);

            if (network != null)
            {
                _infoLog.WriteTrace("Remove OLNetwork from list:" + network.NetworkName, false);

                lock (_olNetworks.SyncRoot)
                {
                    _olNetworks.Remove(network);
                }

                if (refreshGUI)
                {
                    _guiCache.Refresh(true, false);
                }

                return true;
            }
            return false;
        }


        // return FSNetwork by network id
        public FSNetwork GetFSNetworkByID(string strRequestedNetworkID)
        {
            // Null or empty IDs return null without taking the lock; otherwise the first network
            // whose NetworkID is exactly equal is returned, or null.
            if (strRequestedNetworkID == null || strRequestedNetworkID == string.Empty)
                return null;

            FSNetwork network = null;

            lock (_fsNetworks.SyncRoot)
            {
                foreach (FSNetwork l_network in _fsNetworks)
                {
                    if (l_network.NetworkID == strRequestedNetworkID)
                    {
                        network = l_network;
                        break;
                    }
                }
            }
            return network;
        }

        /// <summary>
        /// Scans received invitations. Entries without a team name or custom data are only logged;
        /// invitations to teams marked as deleted, and filesharing invitations whose network fails
        /// to load, are collected for deletion; loadable filesharing invitations add a network
        /// unless its NetworkID is already listed. Invitations of other network types are left
        /// alone, and no GUI refresh happens here because InitNetworks does it.
        /// </summary>
        private void CheckOpenInvitations()
        {
            if (this.P2PProcessor == null)
                return;

            // check invitations, first gather all invitations and check then.
            // it needs to be done cause of collection's invitations.remove method!
            ArrayList invitationsToDelete = new ArrayList();

            foreach (P2PInvitation invitation in this.P2PProcessor.GetReceivedInvitations())
            {
                if (invitation.TeamName == null || invitation.TeamName == string.Empty ||
                    invitation.TeamCustomData == null || invitation.TeamCustomData == string.Empty)
                {
                    this._infoLog.Write("Invalid invitation: TeamName or TeamCustomData is empty! -> Ignore invitation", true);
                    continue;
                }

                //check invitation if "Deleted." team
                int firstIndex = invitation.TeamName.IndexOf(".");
                // Matches names whose first dot ends a leading "Deleted." and is followed by a
                // digit. For "Deleted.7_abc", firstIndex is 7, Substring(0, 8) is "Deleted." and
                // the next character '7' is a digit, so the invitation is deleted; "Deleted.x" and
                // "My.Deleted.7" do not match.
                if (firstIndex > 0 &&
                    invitation.TeamName.Substring(0, firstIndex + 1) == "Deleted." &&
                    invitation.TeamName[firstIndex + 1] >= '0' &&
                    invitation.TeamName[firstIndex + 1] <= '9')
                {
                    // its a deleted team, delete it.
                    invitationsToDelete.Add(invitation);
                    continue;
                }

                NetworkType teamNetType = this.P2PProcessor.GetNetworkTypeFromTeam(invitation.TeamCustomData);

                if (teamNetType == NetworkType.Filesharing)
                {
                    // add filesharing network
                    FSNetwork net = new FSNetwork(invitation);
                    // A network that cannot load from its invitation is handled like a deleted
                    // team, and its invitation is deleted with the others after the loop.
                    if (!net.Loaded)
                    {
                        invitationsToDelete.Add(invitation);
                    }
                    else
                    {
                        // add network to list only if not already inside
                        bool found = false;
                        lock (_fsNetworks.SyncRoot)
                        {
                            foreach (FSNetwork network in _fsNetworks)
                            {
                                if (network.NetworkID == net.NetworkID)
                                {
                                    found = true;
                                    break;
                                }
                            }
                        }
                        // Added straight to the list rather than through AddFSNetworktoList, so no
                        // trace line is written, but the same duplicate rule applies.
                        if (!found)
                        {
                            lock (_fsNetworks.SyncRoot)
                            {
                                _fsNetworks.Add(net);
                            }
                        }
                    }
                }
            }

            //clear invalid invitations
            foreach (P2PInvitation invitation in invitationsToDelete)
            {
                _infoLog.WriteTrace("Delete invalid invitation to team: " + invitation.TeamName, false);
                invitation.Delete();
            }
        }

        /// <summary>
        /// Builds the path without touching the disk: ConfigPath, a separator, the prefix, a space,
        /// the ID and .xml, so ID "42" gives &lt;ConfigPath&gt;/FSNetworkPrivate 42.xml.
        /// </summary>
        public string GetFSNetworkPrivateFileByID(string networkID)
        {
            // get path of joined network
            string path = _iniData.ConfigPath + Path.DirectorySeparatorChar + PrivateFSNetworkInfoFileName + " " + networkID + ".xml";
            return path;
        }

        /// <summary>
        /// Creates a fresh identity from new GUIDs for the peer ID and the user ID, the device name
        /// as peer name and the processor's PeerUniqueId as p2pPeerID, then writes it to peer.snx
        /// with the trailing slash of ConfigPath removed. No backup is written here; InitUser
        /// copies the main file to peer.bak the next time it loads a registered peer. The method
        /// returns true whenever WriteToXmlFile returns.
        /// </summary>
        public bool SavePeerInfo(bool newUser, string userName, string emailAddress)
        {
            string id = Guid.NewGuid().ToString();
            string userID = Guid.NewGuid().ToString();
            string peerName = Utilities.GetDeviceName();

            _infoLog.WriteTrace("SNThisPeer( expertMode: " + false + ", useIntegrated: " + true + ", userName: " + userName + ", userID: " + userID + ", peerName: " + peerName + ", peerID: " + id + ", password: , emailAddress: " + emailAddress + " )", false);
            _thisPeer = new SNThisPeer(false, true, userName, userID, peerName, id, emailAddress);
            // Read from P2PProcessor, so Init must already have created the processor.
            _thisPeer.p2pPeerID = this.P2PProcessor.PeerUniqueId;

            string peerInfoFile = Utilities.RemoveLastSlash(_iniData.ConfigPath) + Path.DirectorySeparatorChar + PeerFileName;

            _infoLog.WriteTrace("ThisPeer.WriteToXmlFile( path: " + peerInfoFile + " )", false);
            _thisPeer.WriteToXmlFile(peerInfoFile);

            return true;
        }

        /// <summary>
        /// Tells every listed filesharing network to resume, under the list lock, then clears the
        /// flag and raises AppSyncStatusChanged; Outlook networks are not touched.
        /// </summary>
        public void RestartSyncing()
        {
            if (_fsNetworks != null)
            {
                lock (_fsNetworks.SyncRoot)
                {
                    foreach (FSNetwork network in _fsNetworks)
                    {
                        network.RestartSyncing();
                    }
                }
            }
            _syncingStopped = false;

            RaiseEventAppSyncStatusChanged();
        }

        /// <summary>
        /// Mirror of RestartSyncing: stops each filesharing network, sets the flag so networks
        /// loaded later start unwatched, and raises AppSyncStatusChanged.
        /// </summary>
        public void StopSyncing()
        {
            if (_fsNetworks != null)
            {
                lock (_fsNetworks.SyncRoot)
                {
                    foreach (FSNetwork network in _fsNetworks)
                    {
                        network.StopSyncing();
                    }
                }
            }

            _syncingStopped = true;

            RaiseEventAppSyncStatusChanged();
        }

        /// <summary>
        /// Same as RestartSyncing; ActivateLicense calls it to resume after StopSyncing.
        /// </summary>
        public void StartSyncing()
        {
            RestartSyncing();
        }

        /// <summary>
        /// Uses the system's installed UI culture, not the current UI culture that Init looks at;
        /// CheckForUpdate sends this code and compares language nodes against it.
        /// </summary>
        public string GetActiveLanguageShort()
        {
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InstalledUICulture;
            return ci.TwoLetterISOLanguageName;
        }

        /// <summary>
        /// Shows a modal warning with a localized title and blocks until it is closed.
        /// </summary>
        public void ShowNoConnectionDialog()
        {
            ShowMessage(L8n.LocalizedString("Key_ServerNotAvailable"), L8n.LocalizedString("Key_Error"));
        }

        // get number of folders the network manager want to share in the invited filesharing network
        public int GetNumberFoldersOfInvitedNetwork(string networkName, string networkID)
        {
            // Finds the invitation by team name, built from the network name, an underscore and
            // the network ID, so "Docs" and "42" give "Docs_42". Returns the number of child nodes
            // under /NetworkInfo/param[@name='managerFolders'] in its custom data, or -1 when the
            // invitation, its custom data or that node is missing, or when the XML fails to parse.
            string strTeamCustomData = string.Empty;
            string strTeamName = networkName + "_" + networkID;

            P2PInvitation invitation = this.P2PProcessor.GetReceivedInvitationbyTeamName(strTeamName);
            if (invitation == null)
            {
                _infoLog.WriteTrace("LoadNetworkInfoFromInvitation: No invitation found for team: " + strTeamName, false);
                return -1;
            }

            strTeamCustomData = invitation.TeamCustomData;

            if (strTeamCustomData != string.Empty)
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // A null resolver stops XmlDocument from fetching external resources while it
                // loads the custom data.
                doc.XmlResolver = null;
                try
                {
                    doc.LoadXml(strTeamCustomData);
                    System.Xml.XmlNode node;
                    node = doc.SelectSingleNode("/NetworkInfo/param[@name='managerFolders']");

                    if (node != null)
                    {
                        // ChildNodes counts every child node, so text or comment nodes inside the
                        // param are counted as well.
                        return node.ChildNodes.Count;
                    }
                    else
                    {
                        return -1;
                    }
                }
                catch (Exception ex)
                {
                    _infoLog.Write("Error during GetNumberFoldersOfInvitedNetwork: " + ex.ToString(), true);
                    return -1;
                }
            }
            else
            {
                return -1;
            }


        }

        /// <summary>
        /// Has no null guard, unlike GetFSNetworkByID; returns the first Outlook network with an
        /// equal NetworkID, or null.
        /// </summary>
        public OLNetwork GetOLNetworkByID(string strRequestedNetworkID)
        {
            OLNetwork network = null;

            lock (_olNetworks.SyncRoot)
            {
                foreach (OLNetwork l_network in _olNetworks)
                {
                    if (l_network.NetworkID == strRequestedNetworkID)
                    {
                        network = l_network;
                        break;
                    }
                }
            }
            return network;
        }

        /// <summary>
        /// Always returns false, so GetNetworkTextByStatus always takes its download-progress
        /// branch for networks that are downloading.
        /// </summary>
        public bool InviteUsersNeedExport(string networkID)
        {
            return false;
        }

        /// <summary>
        /// Rebuilds the team table from the GUI cache, not from _fsNetworks, so it shows what the
        /// cache held at its last Refresh; InitNetworks refreshes the cache just before calling it.
        /// </summary>
        public void UpdateNetworkList()
        {
            if (this.TeamTableDataSource == null)
                this.TeamTableDataSource = new TeamTableDataSource();

            this.TeamTableDataSource.Items.Clear();

            lock (this._guiCache.FilesharingNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork l_network in this._guiCache.FilesharingNetworks)
                {
                    this.TeamTableDataSource.Items.Add(l_network);
                }
            }
        }

        /// <summary>
        /// Refreshes both parts of the cache, then fills the member table with the network's peers,
        /// followed by one placeholder row for each sent invitation to this network whose recipient
        /// matches no peer's InvitedEmail, compared case-insensitively. If the network is not in
        /// the cache, the table keeps its previous rows.
        /// </summary>
        public void UpdateMemberList(string networkId)
        {
            if (this.MemberTableDataSource == null)
                this.MemberTableDataSource = new MemberTableDataSource();
            this.GUICache.Refresh(true, true);
            GuiCacheNetwork network = this.GUICache.GetFSGuiCacheNetworkById(networkId);
            if (network != null)
            {
                this.MemberTableDataSource.Items.Clear();
                foreach (GuiCacheNetworkPeer peer in network.Peers)
                {
                    this.MemberTableDataSource.Items.Add(peer);
                }

                //Add Invitations
                ArrayList invitations = this.GetSentInvitations();
                foreach (GuiCacheInvitation invg in invitations)
                {
                    if (networkId == invg.NetworkID)
                    {
                        bool bAlreadyIn = false;
                        foreach (GuiCacheNetworkPeer peer in network.Peers)
                        {
                            if (peer.InvitedEmail.ToLower() == invg.Recipient.ToLower())
                            {
                                bAlreadyIn = true;
                                break;
                            }
                        }
                        if (!bAlreadyIn)
                        {
                            // Placeholder row: the recipient address stands in for the name and
                            // the invited e-mail, the status is the localized invited text, role
                            // and edition are Unknown, and Invited is set on it afterwards.
                            GuiCacheNetworkPeer peer = new GuiCacheNetworkPeer(invg.Recipient, string.Empty, string.Empty, L8n.LocalizedString("Key_Invited"), string.Empty, false, false, Role.Unknown, invg.Recipient, EditionType.Unknown, false);
                            peer.Invited = true;
                            this.MemberTableDataSource.Items.Add(peer);
                        }
                    }
                }
            }
        }


        // Outlook: Join Network
        // Filesharing: Join Network
        // networkID: Id of network connected
        // folderPath: path of working folder
        // defaultFolder: use defaultFolder
        // existingFolder: use existingFolder
        public string JoinIntegratedNetwork(string networkID, string folderPath, bool defaultFolder, bool existingFolder)
        {
            // Looks the ID up among Outlook networks first, then among filesharing networks.
            // Returns an empty string when the network is not found or an unfinished join was
            // rolled back, "-1" when a filesharing join reported success but the network is still
            // invited or not loaded, and otherwise the network ID after the matching cache part
            // has been refreshed. JoinNetwork branches on these three kinds of result.
            bool bUpdateFSGUI = false;
            bool bUpdateOLGUI = false;

            _infoLog.WriteTraceSection("JoinIntegratedNetwork ( networkID: " + networkID + ", folderPath: " + folderPath + ")");

            // get network which should be joined
            OLNetwork network_ol = null;
            FSNetwork network_fs = null;

            network_ol = GetOLNetworkByID(networkID);

            if (network_ol == null)
            {
                network_fs = GetFSNetworkByID(networkID);
                if (network_fs == null)
                {
                    _infoLog.WriteTraceSection("Network to join could not be found in network collections!");
                    return string.Empty;
                }

                // create default folder if needed
                folderPath = CreateFSFolder(defaultFolder, existingFolder, network_fs.NetworkName, folderPath);

                // join network
                bool joinResult = network_fs.JoinFSNetwork(folderPath);

                // Checked after the join call: a network that is still invited or not loaded did
                // not finish joining. A failed join removes it from the list with a GUI refresh; a
                // join that reported success keeps it and returns "-1", which JoinNetwork counts
                // as failure without a LeaveTeam rollback.
                if (network_fs.Status == NetworkStatus.Invited || !network_fs.Loaded)
                {
                    if (!joinResult)
                    {
                        // delete network from list
                        RemoveFSNetworkFromList(network_fs.NetworkID, true);
                        return string.Empty;
                    }
                    else
                    {
                        // don't rollback, its a financial problem!
                        return "-1";
                    }
                }

                bUpdateFSGUI = true;
                if (_iniData.Shortcuts)
                {
                }
            }
            else
            {
                // For Outlook networks an unfinished join always returns an empty string. The
                // network is removed from the list only when JoinIntegrated itself returned false,
                // and one with P2PTeamID 0 is first removed locally through Remove.
                bool joinResult = network_ol.JoinIntegrated();

                if (network_ol.Status == NetworkStatus.Invited || !network_ol.Loaded)
                {
                    if (!joinResult)
                    {
                        //workaround: network may have no TeamID because of missing answer from server. We remove it local
                        if (network_ol.P2PTeamID == 0)
                        {
                            network_ol.Remove();
                        }
                        // delete network from list
                        RemoveOLNetworkFromList(network_ol.NetworkID, true);
                    }
                    return string.Empty;
                }
                bUpdateOLGUI = true;
            }

            // Only the part that changed is refreshed: the Outlook path sets bUpdateOLGUI and the
            // filesharing path sets bUpdateFSGUI.
            _infoLog.WriteTrace("GUICache.Refresh(outlook: " + bUpdateOLGUI.ToString() + ", filesharing: " + bUpdateFSGUI.ToString() + ")", false);
            // refresh gui cache and gui components
            _guiCache.Refresh(bUpdateOLGUI, bUpdateFSGUI);
            bUpdateOLGUI = false;
            bUpdateFSGUI = false;

            return networkID;
        }

        // Create filesharing network
        public string CreateFSNetwork(string name,
                                      bool createDefaultFolder,
                                      bool useExistingFolder,
                                      string folderPath,
                                      long quotaSize,
                                      long currentSize,
                                      int quotaWarning,
                                      QuotaSizeLimitExceededAction quotaOversizeLimitAction)
        {
            // Prepares the folder with CreateFSFolder, builds a new FSNetwork with the quota
            // settings and adds it to the list with a filesharing cache refresh. Returns "-1" when
            // the network does not load, otherwise its NetworkID; if that ID is already listed,
            // the list stays unchanged but the ID is still returned.
            _infoLog.WriteTraceSection("CreateFSNetwork started!");

            folderPath = CreateFSFolder(createDefaultFolder, useExistingFolder, name, folderPath);

            _infoLog.WriteTrace("FSNetwork(networkName: " + name + ", folderPath: " + folderPath + ")", false);
            // create network
            FSNetwork network_fs = new FSNetwork(name, folderPath, quotaSize, currentSize, quotaWarning, quotaOversizeLimitAction);

            if (!network_fs.Loaded)
            {
                _infoLog.Write("Error during creating network", true);
                return "-1";
            }
            _infoLog.WriteTrace("Instance of FSNetwork created!", false);
            // add to network list
            AddFSNetworktoList(network_fs, true);

            _infoLog.WriteTrace("New FSNetwork added the network list", false);

            if (_iniData.Shortcuts)
            {
            }

            return network_fs.NetworkID;
        }

        // leave a connected team
        public bool LeaveTeam(string teamName)
        {
            // Returns false unless the processor exists, the server is connected, a team with
            // exactly this name exists and this peer has a nonzero p2pPeerID; otherwise it returns
            // the result of removing this peer from that team. CreateNetwork and JoinNetwork call
            // it as a rollback and pass the staged network name.
            if (this.P2PProcessor != null)
            {
                if (!P2PConnected) return false;

                P2PTeam tempTeam = this.P2PProcessor.GetTeambyName(teamName);
                if (tempTeam != null && this.ThisPeer != null && this.ThisPeer.p2pPeerID != 0)
                {
                    return this.P2PProcessor.RemovePeer(tempTeam, this.ThisPeer.p2pPeerID);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// With createDefaultFolder the folder is Documents under the Personal special folder plus
        /// the network name; otherwise knownPath is used unchanged, and useExistingFolder does not
        /// affect the choice. A missing folder is created, a failure to create it is only logged,
        /// and the path is returned either way.
        /// </summary>
        private string CreateFSFolder(bool createDefaultFolder, bool useExistingFolder, string name, string knownPath)
        {
            string folderPath = string.Empty;

            if (createDefaultFolder)
            {
                folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Documents");
                folderPath += Path.DirectorySeparatorChar + name;
            }
            else
            {
                folderPath = knownPath;
            }


            try
            {
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
            }
            catch (Exception ex)
            {
                _infoLog.Write("Error creating directory " + folderPath + " :" + ex.ToString(), true);
            }


            return folderPath;
        }

        /// <summary>
        /// Always writes the default path into path, for example Personal/Documents/Team for the
        /// name "Team". An existing folder gives DefaultFSPathExists, or NotEmptyFolder for a guest
        /// when files sit directly inside; Directory.GetFiles is not recursive, so a folder that
        /// holds only subfolders counts as empty. A missing folder gives OK.
        /// </summary>
        public ErrorIO.ID CheckDefaultFSPath(Role invitedAs, string name, ref string path)
        {
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Documents");
            path = path + Path.DirectorySeparatorChar + name;
            if (Directory.Exists(path))
            {
                //if guest role must be empty
                if (invitedAs == Role.Guest && Directory.Exists(path))
                {
                    string[] files = Directory.GetFiles(path);
                    if (files.Length > 0)
                    {
                        return ErrorIO.ID.NotEmptyFolder;
                    }
                }
                return ErrorIO.ID.DefaultFSPathExists;
            }
            else
            {
                return ErrorIO.ID.OK;
            }
        }

        // default Path of the Documents and Settings folder
        public string GetDefaultFSFoldersPath()
        {
            // Same base folder that CreateFSFolder and CheckDefaultFSPath use, without the network
            // name.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Documents");
        }

        /// <summary>
        /// Runs a modal Gtk message dialog and blocks until the user answers. A question shows Yes
        /// and No buttons with the question icon, anything else shows a warning with a Close
        /// button, and a null or empty title falls back to AppName.
        /// </summary>
        public Gtk.ResponseType ShowMessage(string message, string title = null, bool question = false, Gtk.Window parent = null)
        {
            var dlg = new Gtk.MessageDialog(parent,
                                            Gtk.DialogFlags.Modal,
                                            question ? Gtk.MessageType.Question : Gtk.MessageType.Warning,
                                            question ? Gtk.ButtonsType.YesNo : Gtk.ButtonsType.Close,
                                            message)
            {
                Title = string.IsNullOrEmpty(title) ? AppName : title,
            };
            // Run blocks in a nested main loop until a response arrives; closing the window gives
            // DeleteEvent, so callers that compare with Yes treat it as a refusal. The dialog is
            // destroyed before the response is returned.
            var result = (Gtk.ResponseType)dlg.Run();
            dlg.Destroy();
            return result;
        }

        /// <summary>
        /// Always a Yes/No question; callers compare the result with ResponseType.Yes, and
        /// RemoveNetwork maps any other answer to No.
        /// </summary>
        public Gtk.ResponseType ShowQuestion(string informativeMessage, string title = null, Gtk.Window parent = null)
        {
            return ShowMessage(informativeMessage, string.IsNullOrEmpty(title) ? AppName : title, true, parent);
        }

        /// <summary>
        /// Runs the two-option dialog modally and reads SelectedOption before destroying it.
        /// RemovePeerFromNetwork maps 0 to removing the peer, the first option's text, and 1 to
        /// removing the user; RemoveNetwork deletes only on 1.
        /// </summary>
        public int ShowTwoOptions(string actionText, string option1Text, string option2Text)
        {
            TwoOptionsDialog dlg = new TwoOptionsDialog();
            dlg.ActionText = actionText;
            dlg.Option1Text = option1Text;
            dlg.Option2Text = option2Text;
            dlg.Run();
            int iSelected = dlg.SelectedOption;
            dlg.Destroy();
            return iSelected;
        }

        /// <summary>
        /// Wraps the overlap check as an error code for the UI.
        /// </summary>
        public ErrorIO.ID IsFSFolderSynchronized(string path)
        {
            if (this._IsFSFolderSynchronized(path))
                return ErrorIO.ID.FolderAlreadyWatched;
            else
                return ErrorIO.ID.OK;
        }


        /// <summary>
        /// True when the folder overlaps the FileSharingPath of any filesharing or Outlook network
        /// in either direction, meaning one equals or contains the other. Both sides are trimmed
        /// and end in a separator, so "/data/Doc" does not match "/data/Docs" ("/data/Doc/" is no
        /// prefix of "/data/Docs/"), while "/data" matches "/data/Docs/Team". Networks without a
        /// path are skipped, and a blank folder returns false.
        /// </summary>
        private bool _IsFSFolderSynchronized(string folderPath)
        {
            string strSearchFolder = folderPath.Trim();
            if (strSearchFolder == string.Empty)
            {
                return false;
            }

            // The trailing separator makes the prefix test below compare whole folder names.
            if (strSearchFolder[strSearchFolder.Length - 1] != Path.DirectorySeparatorChar)
            {
                strSearchFolder += Path.DirectorySeparatorChar;
            }

            if (_fsNetworks != null)
            {
                lock (_fsNetworks.SyncRoot)
                {
                    foreach (FSNetwork network in _fsNetworks)
                    {
                        if (network.FileSharingPath == null || network.FileSharingPath == string.Empty)
                        {
                            continue;
                        }

                        string strFSPath = network.FileSharingPath.Trim();

                        if (strFSPath[strFSPath.Length - 1] != Path.DirectorySeparatorChar)
                        {
                            strFSPath += Path.DirectorySeparatorChar;
                        }
                        if (strSearchFolder.StartsWith(strFSPath) || strFSPath.StartsWith(strSearchFolder))
                        {
                            return true;
                        }
                    }
                }
            }

            // Outlook networks that have a sharing path are checked the same way, under their own
            // lock.
            if (_olNetworks != null)
            {
                lock (_olNetworks.SyncRoot)
                {
                    foreach (OLNetwork network in _olNetworks)
                    {
                        if (network.FileSharingPath == null || network.FileSharingPath == string.Empty)
                        {
                            continue;
                        }

                        string strFSPath = network.FileSharingPath.Trim();

                        if (strFSPath[strFSPath.Length - 1] != Path.DirectorySeparatorChar)
                        {
                            strFSPath += Path.DirectorySeparatorChar;
                        }
                        if (strSearchFolder.StartsWith(strFSPath) || strFSPath.StartsWith(strSearchFolder))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Sets resPath to the trimmed parent path plus the network name, so "/data/" and "Team"
        /// give "/data/Team", and reports DefinedFSPathExists if that folder exists, otherwise OK.
        /// </summary>
        public ErrorIO.ID CheckNewFSPathForFSNetwork(string path, string name, ref string resPath)
        {
            // remove backslash at the end of the path
            path = path.TrimEnd(new char[] { Path.DirectorySeparatorChar });
            resPath = path.Trim();
            resPath = resPath + Path.DirectorySeparatorChar + name;

            if (Directory.Exists(resPath))
            {
                return ErrorIO.ID.DefinedFSPathExists;
            }
            else
            {
                return ErrorIO.ID.OK;
            }
        }

        // to create a new filesharing network the working must be new or empty
        public ErrorIO.ID CheckFSPathForFSNetwork(Role invitedAs, string path, string name, bool useExisting)
        {
            // folder doesn't exist
            if (!Directory.Exists(path))
            {
                return ErrorIO.ID.PathNotExists;
            }
            // remove backslash at the end of the path
            path = path.TrimEnd(new char[] { Path.DirectorySeparatorChar });
            // resPath is the folder that will be shared and always ends in a separator: the path
            // itself when useExisting, otherwise path plus name, so "/data" with "Team" gives
            // "/data/Team/". The checks then run in order and the first failure decides the code:
            // special folders, a root when reusing, network or remote drives, overlap with another
            // network, containing the INI FileSharingPath, a missing target when reusing, and a
            // non-empty target for guests.
            string resPath = path.Trim();
            resPath += Path.DirectorySeparatorChar;

            if (!useExisting)
            {
                resPath = resPath + name + Path.DirectorySeparatorChar;
            }
            string strProgramPath = string.Empty;
            // Exact matches only, each special folder compared with a trailing separator added, so
            // a subfolder of the desktop passes this test.
            if (resPath == Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar ||
                resPath == Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + Path.DirectorySeparatorChar ||
                resPath == Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + Path.DirectorySeparatorChar ||
                strProgramPath.StartsWith(resPath) ||
                ((resPath.IndexOf(strProgramPath) > -1) && (path.IndexOf(AppName) > 0))
                )
            {
                return ErrorIO.ID.NotSelectablePath;

            }

            // When an existing folder is reused, the root of its path is refused.
            if (useExisting && (path == Path.GetPathRoot(path)))
            {
                return ErrorIO.ID.NotSelectablePath;
            }

            if (FileIO.IsNetworkShare(path) ||
                FileIO.IsDriveRemote(path))
            {
                return ErrorIO.ID.NotSelectablePath;
            }

            if (_IsFSFolderSynchronized(resPath))
            {
                return ErrorIO.ID.FolderAlreadyWatched;
            }

            // Refuses a folder whose path is a prefix of the INI FileSharingPath, such as a parent
            // folder of it.
            if (_iniData.FileSharingPath.StartsWith(resPath))
            {
                return ErrorIO.ID.NotSelectablePath;
            }
            if (useExisting && !(Directory.Exists(resPath)))
            {
                return ErrorIO.ID.PathNotExists;
            }

            //if guest role must be empty
            if (invitedAs == Role.Guest && Directory.Exists(resPath))
            {
                // A guest may only take a folder with no files directly inside; subfolders are not
                // counted by GetFiles.
                string[] files = Directory.GetFiles(resPath);
                if (files.Length > 0)
                {
                    return ErrorIO.ID.NotEmptyFolder;
                }
            }

            return ErrorIO.ID.OK;
        }

        public void InsertStat(string key, string val)
        {
        }

        public void SaveStats()
        {
        }

        /// <summary>
        /// Rejects names shorter than 3 or longer than 90 characters and names that fail
        /// Utilities.IsAlphaNumericI, so "ab" is invalid while a 3-character name passes the length
        /// test. Then a case-insensitive clash with an Outlook network gives OLGroupNameExists,
        /// checked before filesharing networks, which give SFolderNameExists; "team" clashes with
        /// "Team".
        /// </summary>
        public ErrorIO.ID CheckNetworkName(string str)
        {
            if (str.Length < 3 || str.Length > 90 || (!Utilities.IsAlphaNumericI(str)))
            {
                return ErrorIO.ID.InvalidNetworkName;
            }

            if (_olNetworks == null && _fsNetworks == null)
            {
                return ErrorIO.ID.OK;
            }

            if (_olNetworks != null)
            {
                lock (_olNetworks.SyncRoot)
                {
                    foreach (OLNetwork network in _olNetworks)
                    {
                        if (string.Compare(network.NetworkName, str, true) == 0)
                        {
                            return ErrorIO.ID.OLGroupNameExists;
                        }
                    }
                }
            }
            if (_fsNetworks != null)
            {
                lock (_fsNetworks.SyncRoot)
                {
                    foreach (FSNetwork network in _fsNetworks)
                    {
                        if (string.Compare(network.NetworkName, str, true) == 0)
                        {
                            return ErrorIO.ID.SFolderNameExists;
                        }
                    }
                }
            }

            return ErrorIO.ID.OK;
        }

        /// <summary>
        /// Reads operations until one should be reported, and returns null once the queue is
        /// exhausted. A Rename or Move is not reported on its own: the latest one is held and
        /// reported when the next Add arrives, as a single Rename or Move whose NewFullFilename is
        /// the Add's path, and that Add is consumed. Add and UnsetReadOnly are dropped when their
        /// target is gone; Delete, Modify and both quota notices return at once; other types are
        /// skipped.
        /// </summary>
        public UnpermittedFileOperation GetUnpermittedFSOperation()
        {
            UnpermittedFileOperation op = null;

            // delta rename operation variables
            bool renameDelta = false;

            // delta move operation variables
            bool moveDelta = false;

            // These locals hold a pending Rename or Move only for the length of one call; if
            // another kind of operation is returned first, the pending one is not reported by
            // later calls.
            string renamedFile = string.Empty;
            string renamedFullFile = string.Empty;
            string movedFile = string.Empty;
            string movedFullFile = string.Empty;

            // Each call gives the next queued operation, or null when none remain, which ends the
            // loop.
            op = _unpermittedOperations.GetNextFileOperation();
            while (op != null)
            {
                // RENAME
                if (op.Type == SyncFileOperation.RenameOperation)
                {
                    renameDelta = true;
                    renamedFile = op.Filename;
                    renamedFullFile = op.FullFilename;
                    op = _unpermittedOperations.GetNextFileOperation();
                    continue;
                }

                // MOVE
                if (op.Type == SyncFileOperation.MoveOperation)
                {
                    moveDelta = true;
                    movedFile = op.Filename;
                    movedFullFile = op.FullFilename;
                    op = _unpermittedOperations.GetNextFileOperation();
                    continue;
                }

                // ADD
                if (op.Type == SyncFileOperation.AddOperation)
                {
                    // Example: a Rename of old.txt followed by an Add of new.txt returns one
                    // Rename whose FullFilename is old.txt's path and whose NewFullFilename is
                    // new.txt's path, with Folder and TeamID taken from the Add. A held rename
                    // goes before a held move; the move then waits for the next Add in this same
                    // call.
                    if (renameDelta)
                    {
                        // rename operation needs to be done first!
                        UnpermittedFileOperation op1 = new UnpermittedFileOperation(SyncFileOperation.RenameOperation, op.Folder, renamedFile, renamedFullFile, op.TeamID);
                        op1.NewFullFilename = op.FullFilename;
                        renameDelta = false;
                        renamedFile = string.Empty;
                        renamedFullFile = string.Empty;
                        return op1;
                    }

                    if (moveDelta)
                    {
                        // move operation needs to be done first!
                        UnpermittedFileOperation op1 = new UnpermittedFileOperation(SyncFileOperation.MoveOperation, op.Folder, movedFile, movedFullFile, op.TeamID);
                        op1.NewFullFilename = op.FullFilename;
                        moveDelta = false;
                        movedFile = string.Empty;
                        movedFullFile = string.Empty;
                        return op1;
                    }

                    // at first check if the item is still existing
                    if (System.IO.File.Exists(op.FullFilename))
                    {
                        return op;
                    }
                    else
                    {
                        // An Add whose path is now neither a file nor a directory is discarded,
                        // and the loop moves on.
                        if (Directory.Exists(op.FullFilename))
                        {
                            return op;
                        }
                        op = _unpermittedOperations.GetNextFileOperation();
                        continue;
                    }
                }

                // DELETE
                if (op.Type == SyncFileOperation.DeleteOperation)
                {
                    return op;
                }

                // MODIFIY
                if (op.Type == SyncFileOperation.ModifyOperation)
                {
                    return op;
                }

                // UNSET READ ONLY
                if (op.Type == SyncFileOperation.UnsetReadOnlyOperation)
                {
                    // UnsetReadOnly is kept only for an existing file; directories do not qualify.
                    if (System.IO.File.Exists(op.FullFilename))
                    {
                        return op;
                    }
                    else
                    {
                        op = _unpermittedOperations.GetNextFileOperation();
                        continue;
                    }
                }

                //QUOTA WARNING
                if (op.Type == SyncFileOperation.QuotaSizeWarning)
                {
                    return op;
                }

                //QUOTA EXCEEDED
                if (op.Type == SyncFileOperation.QuotaSizeExceeded)
                {
                    return op;
                }
                op = _unpermittedOperations.GetNextFileOperation();
            }
            return op;
        }

        /// <summary>
        /// Outlook operations are passed through without the pairing and existence checks applied
        /// to file operations.
        /// </summary>
        public UnpermittedOutlookOperation GetUnpermittedOLOperation()
        {
            return _unpermittedOperations.GetNextOutlookOperation();
        }

        /// <summary>
        /// Linear search under the list lock; returns the first network whose P2PTeamID equals
        /// teamID, or null.
        /// </summary>
        public OLNetwork GetOLNetworkFromTeamID(ulong teamID)
        {
            lock (this.OLNetworks.SyncRoot)
            {
                foreach (OLNetwork network in this.OLNetworks)
                {
                    if (network.P2PTeamID == teamID)
                        return network;
                }
            }
            return null;
        }

        public FSNetwork GetFSNetworkFromTeamID(ulong teamID)
        {
            lock (this.FSNetworks.SyncRoot)
            {
                foreach (FSNetwork network in this.FSNetworks)
                {
                    if (network.P2PTeamID == teamID)
                        return network;
                }
            }

            return null;
        }

        /// <summary>
        /// Closes a notification in the GUI cache that matches the type and both custom parameters.
        /// </summary>
        public void CloseMessageToGUI(UserNotification.MessageType type, string customParameter1, string customParameter2)
        {
            this.GUICache.CloseUserNotification(type, customParameter1, customParameter2);
        }

        /// <summary>
        /// Short form: an info message with an OK button, no timer, a display time of 1, empty
        /// custom parameters, black text and not modal.
        /// </summary>
        public void ShowUserNotification(string msg)
        {
            ShowUserNotification(UserNotification.MessageType.ShowInfo, msg, UserNotification.NotificationButtons.OK, false, 1, string.Empty, string.Empty, new Gdk.Color(0, 0, 0), false);
        }
        /// <summary>
        /// Only queues the notification in the GUI cache, so unlike ShowMessage this call does not
        /// block.
        /// </summary>
        public void ShowUserNotification(UserNotification.MessageType type,
                                         string msg,
                                         UserNotification.NotificationButtons buttons,
                                         bool timerEnabled,
                                         int timeVisible,
                                         string customParameter1,
                                         string customParameter2,
                                         Gdk.Color msgColor,
                                         bool modal)
        {
            this.GUICache.AddUserNotificationToGUICache(new UserNotification(msg, buttons, type, timerEnabled, timeVisible, msgColor, customParameter1, customParameter2, modal, false));
        }


        /// <summary>
        /// Returns the text after the last underscore, or an empty string when there is none, so
        /// "Docs_A_42" gives "42". This reverses the name + "_" + ID team names that
        /// GetNumberFoldersOfInvitedNetwork builds, even when the network name itself contains
        /// underscores.
        /// </summary>
        public string GetNetworkIDFromTeamName(string name)
        {
            int lastUnderScorePos = name.LastIndexOf('_');
            return (lastUnderScorePos == -1) ? string.Empty : name.Substring(lastUnderScorePos + 1);
        }

        public void FSNetworkRemoved(string networkID)
        {
        }

        /// <summary>
        /// For every joined filesharing network whose P2PTeamID matches, rereads its peer
        /// information and rechecks its invitations, then refreshes the filesharing cache once if
        /// any network matched. Only filesharing networks are scanned, so ReloadOL stays false, and
        /// peerID plays no part in the lookup.
        /// </summary>
        public void ReadAllPeerInfo(UInt64 peerID, UInt64 teamID)
        {
            Boolean ReloadOL = false;
            Boolean ReloadFS = false;

            if (FSNetworks != null)
            {
                lock (FSNetworks.SyncRoot)
                {
                    foreach (FSNetwork network in FSNetworks)
                    {
                        if (network.Status != NetworkStatus.Invited && network.P2PTeamID == teamID)
                        {

                            network.ReadAllPeerInfo();
                            ReloadFS = true;
                            network.CheckInvitations();
                        }
                    }
                }
            }

            if (ReloadOL || ReloadFS)
            {
                this.GUICache.Refresh(ReloadOL, ReloadFS);
            }
        }

        public void RemovePeerFromSNCache(UInt64 p2pPeerID, UInt64 p2pTeamID)
        {
        }

        /// <summary>
        /// Statistics wrapper around RemoveNetwork(netID, silent): records the attempt under an Fs
        /// or Ol key chosen by netType, then records "true" or "false" under the matching success
        /// key, saving after each record.
        /// </summary>
        public void RemoveNetwork(string name, string netID, NetworkType netType, bool silent)
        {
            if (netType == NetworkType.Filesharing)
            {
                this.InsertStat("RemoveFsNetwork", name);
            }
            else
            {
                this.InsertStat("RemoveOlNetwork", name);
            }
            this.SaveStats();


            if (this.RemoveNetwork(netID, silent))
            {
                // put statistic info
                if (netType == NetworkType.Filesharing)
                {
                    this.InsertStat("RemoveFsNetworkSuccess", "true");
                    this.SaveStats();
                }
                else
                {
                    this.InsertStat("RemoveOlNetworkSuccess", "true");
                    this.SaveStats();
                }
            }
            else
            {
                // put statistic info
                if (netType == NetworkType.Filesharing)
                {
                    this.InsertStat("RemoveFsNetworkSuccess", "false");
                }
                else
                {
                    this.InsertStat("RemoveOlNetworkSuccess", "false");
                }
                this.SaveStats();
            }
        }


        /// <summary>
        /// Leaves or deletes a filesharing network, asking the user unless silent is set. It needs
        /// a server connection, searches only the filesharing list, and logs an unknown ID and
        /// returns false. An invited network is declined instead, and DeclineInvitation asks its
        /// own question even when silent. Members whose role allows deleting choose between
        /// deleting and leaving; other members can only leave.
        /// </summary>
        public bool RemoveNetwork(string networkID, bool silent)
        {
            if (!this.P2PConnected) return false;

            // Starts as Ok, so paths that ask nothing count as consent.
            Gtk.ResponseType dialogAnswer = Gtk.ResponseType.Ok;

            FSNetwork networkFS = GetFSNetworkByID(networkID);
            if (networkFS != null)
            {
                if (networkFS.Status == NetworkStatus.Invited)
                {
                    return DeclineInvitation(networkFS.NetworkID);
                }

                bool bDelete = silent ? true : false;
                string question = string.Empty;

                // Deleting needs DeleteNetworkAllowed for this peer's role in the network.
                // isLastManager stays true unless another peer with a different PeerID is a
                // manager, so another device of the same user counts as another manager here.
                if (networkFS.ThisPeer != null && this._fsPermissions[(int)networkFS.ThisPeer.Role].DeleteNetworkAllowed)
                {
                    // test for last manager
                    bool isLastManager = true;
                    foreach (SNNetworkPeer peer in networkFS.Peers)
                    {
                        if (peer.IsManager && peer.PeerID != _thisPeer.PeerID)
                        {
                            isLastManager = false;
                            break;
                        }
                    }

                    if (!silent)
                    {
                        // As last manager the only question is whether to delete for everyone, and
                        // a No stops the removal below. Otherwise the two-option dialog decides: a
                        // result of 1 deletes and anything else leaves. dialogAnswer stays Ok on
                        // that path, so it always goes ahead.
                        if (isLastManager)
                        {
                            question = L8n.LocalizedString("Key_DeleteSFolderConfirm");
                            question = question.Replace("#NetworkName#", networkFS.NetworkName);
                            question = question.Replace("#quot#", "\"");
                            dialogAnswer = this.ShowQuestion(question, L8n.LocalizedString("Key_SFolderDelete"));
                            if (dialogAnswer != Gtk.ResponseType.Yes)
                            {
                                dialogAnswer = Gtk.ResponseType.No;
                            }
                            bDelete = true;
                        }
                        else
                        {
                            question = L8n.LocalizedString("Key_RemoveSFolder");
                            question = question.Replace("#NetworkName#", networkFS.NetworkName);
                            question = question.Replace("#quot#", "\"");

                            string option1 = L8n.LocalizedString("Key_ForThisComputer");
                            string option2 = L8n.LocalizedString("Key_ForAllMembers");

                            int selOpt = ShowTwoOptions(question, option1, option2);
                            bDelete = (selOpt == 1) ? true : false;
                        }
                    }
                }
                else
                {
                    // Without delete rights the only choice is leaving; silent callers leave
                    // without a question.
                    if (!silent)
                    {
                        question = L8n.LocalizedString("Key_LeaveSFolder");
                        question = question.Replace("#NetworkName#", networkFS.NetworkName);
                        question = question.Replace("#quot#", "\"");
                        dialogAnswer = ShowQuestion(question);
                        if (dialogAnswer != Gtk.ResponseType.Yes)
                        {
                            dialogAnswer = Gtk.ResponseType.No;
                        }
                    }

                    bDelete = false;
                }

                // Goes ahead when silent or when no question was answered No; a silent call with
                // delete rights deletes, since bDelete starts equal to silent.
                if (silent || dialogAnswer != Gtk.ResponseType.No)
                {
                    _infoLog.WriteTrace("Remove FSNetwork: " + networkFS.NetworkName + "(" + networkFS.NetworkID + ")", false);

                    if (!bDelete)
                    {
                        // When leaving, the team ID goes into _leavedTeamIDs only if another peer
                        // of this network uses this user's e-mail address, compared
                        // case-insensitively, so another of the user's devices stays in the team.
                        // Deleting records the NetworkID instead. Both are recorded before
                        // DeleteOrLeave runs and stay recorded even if it returns false.
                        bool noOtherPeerWithSameEmail = true;
                        foreach (SNNetworkPeer peer in networkFS.Peers)
                        {
                            if (peer.PeerID != _thisPeer.PeerID && peer.UserEmail.ToLower() == _thisPeer.EmailAddress.ToLower())
                            {
                                noOtherPeerWithSameEmail = false;
                                break;
                            }
                        }
                        if (!noOtherPeerWithSameEmail)
                            _leavedTeamIDs.Add(networkFS.P2PTeamID);
                    }
                    else
                    {
                        _deletedNetworkIDs.Add(networkFS.NetworkID);
                    }

                    _infoLog.WriteTrace("FSNetwork.DeleteOrLeave( delete: " + bDelete.ToString() + ")", false);
                    // leave or delete network
                    bool returnValue = networkFS.DeleteOrLeave(bDelete);
                    _infoLog.WriteTrace("FSNetwork.DeleteOrLeave() done", false);

                    // remove favorites link
                    this.RemoveFavoritesLink(networkFS.NetworkName);
                    // Returns DeleteOrLeave's result; the network is not removed from _fsNetworks
                    // here.
                    return returnValue;
                }
            }
            _infoLog.Write("RemoveNetwork. Network with ID: " + networkID + " not found!", true);
            return false;
        }

        /// <summary>
        /// Checks Outlook networks first, then filesharing networks. The user must answer Yes and
        /// the network's own decline must succeed before its entry is removed from the list with a
        /// GUI refresh; any other outcome returns false and leaves the list alone. An unknown ID is
        /// logged.
        /// </summary>
        public bool DeclineInvitation(string networkID)
        {
            // get network by id
            OLNetwork networkOL = null;
            FSNetwork networkFS = null;

            networkOL = this.GetOLNetworkByID(networkID);

            if (networkOL != null)
            {
                string strQuestion = L8n.LocalizedString("Key_DeclineOLGroupInvite");

                Gtk.ResponseType dialogAnswer = this.ShowQuestion(strQuestion, L8n.LocalizedString("Key_DeclineInvitation"));

                if (dialogAnswer == Gtk.ResponseType.Yes && networkOL.DeclineInvitation())
                {
                    this.RemoveOLNetworkFromList(networkID, true);
                    return true;
                }
                else
                {
                    return false;
                }

            }

            networkFS = this.GetFSNetworkByID(networkID);

            if (networkFS != null)
            {
                string strQuestion = L8n.LocalizedString("Key_DeclineSFolderInvite");
                Gtk.ResponseType dialogAnswer = this.ShowQuestion(strQuestion, L8n.LocalizedString("Key_DeclineInvitation"));

                if (dialogAnswer == Gtk.ResponseType.Yes && networkFS.DeclineInvitation())
                {
                    this.RemoveFSNetworkFromList(networkID, true);
                    return true;
                }
                else
                {
                    return false;
                }
            }

            this._infoLog.Write("DeclineInvitation(networkID: " + networkID + ") Error: network not found", true);
            return false;
        }

        public void RemoveFavoritesLink(string linkName)
        {
        }

        /// <summary>
        /// Sends one P2P invitation per address in users and records each success as an
        /// InvitationOutgoing on the network. An empty users list returns OK at once, and a missing
        /// network or P2P team gives CommonError. Failures set InvitationFailed and a later success
        /// does not reset it; addresses that InvitePeer rejected are added to emails. The private
        /// network file is written only if an invitation was added.
        /// </summary>
        public ErrorIO.ID InviteUsersToFSNetwork(string networkID, ArrayList users, ArrayList roles, ArrayList emails)
        {
            ErrorIO.ID returnValue = ErrorIO.ID.OK;
            _infoLog.WriteTraceSection("InviteUserToFSNetwork started");
            if (users.Count == 0)
            {
                _infoLog.WriteTrace("No user for inviting", false);
                return ErrorIO.ID.OK;
            }

            FSNetwork network = GetFSNetworkByID(networkID);
            if (network == null)
            {
                _infoLog.Write("Network with id: " + networkID + " not found", true);
                return ErrorIO.ID.CommonError;
            }

            P2PTeam p2pteam = this.P2PProcessor.GetTeam(network.P2PTeamID);
            if (p2pteam == null)
            {
                _infoLog.Write("Team with id: " + network.P2PTeamID.ToString() + " not found", true);
                return ErrorIO.ID.CommonError;
            }

            // first test if network has an invitation to own computers
            // if not this must be generated
            bool bExistingOwnComputersInvitation = false;
            bool bChangedInvitations = false;
            InvitationOutgoing invitation = null;

            // Each network gets one OwnComputers invitation with this peer's role; it is added
            // here when missing and counts as a change even if no e-mail invitation succeeds.
            foreach (InvitationOutgoing inv in network.Invitations)
            {
                if (inv.Type == InvitationOutgoing.InvitationType.OwnComputers)
                {
                    bExistingOwnComputersInvitation = true;
                }
            }

            if (!bExistingOwnComputersInvitation)
            {
                invitation = new InvitationOutgoing(InvitationOutgoing.InvitationType.OwnComputers, string.Empty, network.ThisPeer.Role);
                network.Invitations.Add(invitation);
                bChangedInvitations = true;
            }

            try
            {
                foreach (string n in users)
                {
                    // Losing the connection mid-loop returns InvitationFailed at once, before the
                    // private-file write at the end, so invitations already added in memory are
                    // not saved by this call.
                    if (!P2PConnected)
                    {
                        return ErrorIO.ID.InvitationFailed;
                    }

                    // invited as
                    Role invitedAs = Role.SuperUser;
                    // The role comes from roles at the index of the first equal entry in users, so
                    // repeated addresses share the first one's role; an entry that is missing or
                    // cannot be unboxed as Role is swallowed and SuperUser is used.
                    try
                    {
                        int pos = users.IndexOf(n);
                        invitedAs = (Role)roles[pos];
                    }
                    catch { }

                    string customData = network.CreateInvitationCustomDataXML(invitedAs, n);

                    // create filesharing email template
                    string template = L8n.LocalizedString("Key_EmailTemplateFileSync");

                    UserRights p2pUserRights = network.GetP2PUserRights(invitedAs);

                    invitation = new InvitationOutgoing(InvitationOutgoing.InvitationType.EMail, n, invitedAs);

                    _infoLog.WriteTrace("P2PProcessor.InvitePeer(team: " + p2pteam.ToString() + ", Email: " + n + ", Template: " + template + ", CustomData: " + customData + ", P2PUserRights: " + p2pUserRights.ToString() + ")", false);
                    try
                    {
                        // A false result is logged with the processor's error text and the address
                        // is added to emails; an exception is logged and sets InvitationFailed
                        // without adding to emails.
                        if (!this.P2PProcessor.InvitePeer(p2pteam, n, template, network.NetworkName, customData, p2pUserRights))
                        {
                            _infoLog.Write("Error during SCNInvitePeer() : " + this.P2PProcessor.ErrorDescription, true);
                            returnValue = ErrorIO.ID.InvitationFailed;
                            emails.Add(n);
                        }
                        else
                        {
                            network.Invitations.Add(invitation);
                            bChangedInvitations = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _infoLog.Write("Error during SCNInvitePeer() : " + ex.ToString(), true);
                        returnValue = ErrorIO.ID.InvitationFailed;
                    }
                }
            }
            catch (Exception ex)
            {
                _infoLog.Write("InviteUsersToFSNetwork failed, Error: " + ex.ToString(), true);
                returnValue = ErrorIO.ID.CommonError;
            }
            if (bChangedInvitations)
            {
                this.InfoLog.WriteTrace("InvitationOutgoing objects created!", false);
                network.WritePrivateNetworkFile();
            }
            return returnValue;
        }

        /// <summary>
        /// Converts each invitation that the processor lists as sent into a GuiCacheInvitation with
        /// team name, host, recipient and custom data; UpdateMemberList filters these by NetworkID.
        /// </summary>
        public ArrayList GetSentInvitations()
        {
            ArrayList outgoingInvitations = new ArrayList();

            ArrayList sentP2PInvitations = this.P2PProcessor.GetSentInvitations();

            foreach (P2PInvitation invitation in sentP2PInvitations)
            {

                GuiCacheInvitation ginv = new GuiCacheInvitation(invitation.TeamName,
                                                                 invitation.HostName,
                                                                 invitation.RecipientEmail,
                                                                 invitation.CustomData);

                outgoingInvitations.Add(ginv);
            }

            return outgoingInvitations;
        }

        /// <summary>
        /// Removes one device, all devices of a user, or deletes the whole network, searching
        /// Outlook networks first and then filesharing networks with the same logic. It needs a
        /// server connection, and an unknown network or peer ID is logged and returns false. With
        /// suppressMessages every question counts as Yes and the two-option choice becomes removing
        /// the peer. Returns true whenever an action ran, whatever the network call reported.
        /// </summary>
        public bool RemovePeerFromNetwork(string networkID, string userName, string peerName, string peerID, bool suppressMessages)
        {
            if (!P2PConnected) return false;

            string strQuestion;
            // Starts as No; only questions that are asked, or suppressMessages, set it to Yes.
            Gtk.ResponseType dialogAnswer = Gtk.ResponseType.No;

            // 1st/2nd boolean: removes peer/user
            bool bDelete = false;
            bool bRemovePeer = false;
            bool bRemoveUser = false;

            // get network by id
            OLNetwork networkOL = this.GetOLNetworkByID(networkID);
            if (networkOL != null)
            {
                // check peer validity
                SNNetworkPeer p2pPeer = networkOL.GetPeerById(peerID);
                if (p2pPeer == null)
                {
                    _infoLog.Write("RemovePeerFromNetwork: Peer (PeerID: " + peerID + ", UserName: " + userName + ", PeerName: " + peerName + ") not found!", true);
                    return false;
                }

                // test access right
                if (!_olPermissions[(int)networkOL.ThisPeer.Role].UninviteAllowed)
                {
                    // Without UninviteAllowed for this peer's role, only peers that use this
                    // user's own e-mail address may be removed; anything else shows a
                    // not-permitted message unless suppressed and returns false. bRemovePeer is
                    // set here, but the checks below can still turn the action into removing the
                    // user or deleting.
                    if (p2pPeer.UserEmail.ToLower() == this.ThisPeer.EmailAddress.ToLower())
                    {
                        bRemovePeer = true;
                    }
                    else
                    {
                        // check access right
                        if (!suppressMessages)
                        {
                            strQuestion = L8n.LocalizedString("Key_NotPermitRemovePeerOLGroup");
                            strQuestion = strQuestion.Replace("#NetworkName#", networkOL.NetworkName);
                            strQuestion = strQuestion.Replace("#quot#", "\"");
                            this.ShowMessage(strQuestion);
                        }
                        return false;
                    }
                }

                // other peers with the same email?
                bool noOtherPeerWithSameEmail = true;
                // noOtherPeerWithSameEmail is true when the target is the only device of its user
                // in this network.
                foreach (SNNetworkPeer peer in networkOL.Peers)
                {
                    if (peer.UserEmail.ToLower() == p2pPeer.UserEmail.ToLower() && peer.PeerID != p2pPeer.PeerID)
                    {
                        noOtherPeerWithSameEmail = false;
                        break;
                    }
                }


                bool lastManager = false;

                // lastManager means the target is a manager and no peer with a different e-mail
                // address is one, so the user's other devices do not count. Example: with managers
                // a@x on two devices and b@y, removing either a@x device gives false because b@y
                // remains.
                if (p2pPeer.IsManager)
                {
                    lastManager = true;
                    foreach (SNNetworkPeer peer in networkOL.Peers)
                    {
                        // check for last manager
                        if ((peer.UserEmail.ToLower() != p2pPeer.UserEmail.ToLower()) && peer.IsManager)
                        {
                            lastManager = false;
                            break;
                        }
                    }
                }

                // For a user's only device: as last manager the network is deleted after
                // confirmation, otherwise the whole user is removed, with its own confirmation
                // further down. For a user with several devices the two-option dialog picks the
                // peer (0) or the user (1), and choosing the user as last manager again needs a
                // confirmed delete.
                if (noOtherPeerWithSameEmail)
                {
                    // only one peer with the given email address
                    if (lastManager)
                    {
                        // inform that network will be deleted
                        if (!suppressMessages)
                        {
                            strQuestion = L8n.LocalizedString("Key_LastManagerForOLGroupDelete");
                            strQuestion = strQuestion.Replace("#NetworkName#", networkOL.NetworkName);
                            strQuestion = strQuestion.Replace("#quot#", "\"");
                            dialogAnswer = ShowQuestion(strQuestion);
                        }
                        else
                        {
                            dialogAnswer = Gtk.ResponseType.Yes;
                        }
                        if (dialogAnswer == Gtk.ResponseType.Yes)
                        {
                            bDelete = true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // remove complete user
                        bRemoveUser = true;
                    }
                }
                else
                {
                    // more than one peers with the same email address

                    // ask to delete to that user who will sync or only that one specified
                    int decision = 0;

                    if (!suppressMessages)
                    {
                        strQuestion = L8n.LocalizedString("Key_RemoveFromNetwork");
                        strQuestion = strQuestion.Replace("#NetworkType#", L8n.LocalizedString("Key_OutlookGroup"));
                        strQuestion = strQuestion.Replace("#NetworkName#", networkOL.NetworkName);
                        strQuestion = strQuestion.Replace("#quot#", "\"");

                        string option1 = L8n.LocalizedString("Key_RemovePeerFromNetwork");
                        option1 = option1.Replace("#PeerName#", peerName);
                        option1 = option1.Replace("#quot#", "\"");
                        string option2 = L8n.LocalizedString("Key_RemoveUserFromNetwork");
                        option2 = option2.Replace("#UserName#", userName);
                        option2 = option2.Replace("#quot#", "\"");

                        decision = ShowTwoOptions(strQuestion, option1, option2);
                    }
                    else
                    {
                        dialogAnswer = Gtk.ResponseType.Yes;
                    }

                    if (dialogAnswer == Gtk.ResponseType.Cancel)
                    {
                        return false;
                    }
                    else
                    {
                        if (!suppressMessages)
                        {
                            bRemovePeer = (decision == 0);
                            bRemoveUser = (decision == 1);
                        }
                        else
                        {
                            bRemovePeer = true;
                            bRemoveUser = false;
                        }
                    }


                    if (bRemoveUser && lastManager)
                    {
                        // inform that network will be deleted
                        if (!suppressMessages)
                        {
                            strQuestion = L8n.LocalizedString("Key_LastManagerForOLGroupDelete");
                            strQuestion = strQuestion.Replace("#NetworkName#", networkOL.NetworkName);
                            strQuestion = strQuestion.Replace("#quot#", "\"");
                            dialogAnswer = this.ShowQuestion(strQuestion);
                        }
                        else
                        {
                            dialogAnswer = Gtk.ResponseType.Yes;
                        }

                        if (dialogAnswer == Gtk.ResponseType.Yes)
                        {
                            bDelete = true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }

                // Deleting records the NetworkID in _deletedNetworkIDs first; the second
                // DeleteOrLeave argument is false for Outlook networks.
                if (bDelete)
                {
                    _infoLog.WriteTrace("Delete OLNetwork: " + networkOL.NetworkName + "(" + networkOL.NetworkID + ")", false);

                    this._deletedNetworkIDs.Add(networkOL.NetworkID);

                    bool returnValue = networkOL.DeleteOrLeave(true, false);
                    _infoLog.WriteTrace("Delete Network done", false);
                    return true;
                }
                else
                {
                    if (bRemoveUser)
                    {
                        // A user with only one device gets one more Yes/No question before
                        // RemoveUser; a user chosen in the two-option dialog is removed without
                        // it.
                        if (noOtherPeerWithSameEmail)
                        {
                            // ask if really remove the user
                            string strQu;
                            if (!suppressMessages)
                            {
                                strQu = L8n.LocalizedString("Key_AskForRemovePeerFromNetwork");
                                strQu = strQu.Replace("#NetworkName#", networkOL.NetworkName);
                                strQu = strQu.Replace("#PeerName#", p2pPeer.PeerName);
                                strQu = strQu.Replace("#quot#", "\"");
                                dialogAnswer = this.ShowQuestion(strQu);
                            }
                            else
                            {
                                dialogAnswer = Gtk.ResponseType.Yes;
                            }

                            if (dialogAnswer != Gtk.ResponseType.Yes)
                            {
                                return false;
                            }
                        }
                        // delete user with the given email address
                        _infoLog.WriteTrace("Remove user " + p2pPeer.UserEmail + " from network " + networkOL.NetworkName, false);

                        networkOL.RemoveUser(p2pPeer);
                        _infoLog.WriteTrace("Remove user done", false);
                        return true;

                    }
                    else if (bRemovePeer)
                    {
                        _infoLog.WriteTrace("Remove peer " + p2pPeer.ToString() + " from network " + networkOL.NetworkName, false);
                        // Removing this device itself records the team in _leavedTeamIDs, as
                        // RemoveNetwork does when leaving.
                        if (p2pPeer.PeerID == this.ThisPeer.PeerID)
                        {
                            _leavedTeamIDs.Add(networkOL.P2PTeamID);
                        }
                        networkOL.RemovePeer(p2pPeer);
                        _infoLog.WriteTrace("Remove peer done", false);
                        return true;
                    }
                    else
                    {
                        // No action flag is set: returns true without changing anything.
                        return true;
                    }

                }
            }

            // get network by id
            FSNetwork networkFS = this.GetFSNetworkByID(networkID);
            // Filesharing networks go through the same checks and decision table as the Outlook
            // branch above, using _fsPermissions and the shared-folder texts, and deletion calls
            // DeleteOrLeave(true).
            if (networkFS != null)
            {
                // check peer validity
                SNNetworkPeer p2pPeer = networkFS.GetPeerById(peerID);
                if (p2pPeer == null)
                {
                    _infoLog.Write("RemovePeerFromNetwork: Peer (PeerID: " + peerID + ", UserName: " + userName + ", PeerName: " + peerName + ") not found!", true);
                    return false;
                }

                // test access right
                if (!_fsPermissions[(int)networkFS.ThisPeer.Role].UninviteAllowed)
                {
                    if (p2pPeer.UserEmail.ToLower() == this.ThisPeer.EmailAddress.ToLower())
                    {
                        bRemovePeer = true;
                    }
                    else
                    {
                        // check access right
                        if (!suppressMessages)
                        {
                            strQuestion = L8n.LocalizedString("Key_NotPermitRemovePeerSFolder");
                            strQuestion = strQuestion.Replace("#NetworkName#", networkFS.NetworkName);
                            strQuestion = strQuestion.Replace("#quot#", "\"");
                            this.ShowMessage(strQuestion);
                        }
                        return false;
                    }
                }

                // other peers with the same email?
                bool noOtherPeerWithSameEmail = true;
                foreach (SNNetworkPeer peer in networkFS.Peers)
                {
                    if (peer.UserEmail.ToLower() == p2pPeer.UserEmail.ToLower() && peer.PeerID != p2pPeer.PeerID)
                    {
                        noOtherPeerWithSameEmail = false;
                        break;
                    }
                }


                bool lastManager = false;

                if (p2pPeer.IsManager)
                {
                    lastManager = true;
                    foreach (SNNetworkPeer peer in networkFS.Peers)
                    {
                        // check for last manager
                        if (peer.UserEmail.ToLower() != p2pPeer.UserEmail.ToLower() && peer.IsManager)
                        {
                            lastManager = false;
                            break;
                        }
                    }
                }
                // last user in the network with the email address
                if (noOtherPeerWithSameEmail)
                {
                    // only one peer with the given email address
                    if (lastManager)
                    {
                        // inform that network will be deleted
                        if (!suppressMessages)
                        {
                            strQuestion = L8n.LocalizedString("Key_LastManagerForSFolderDelete");
                            strQuestion = strQuestion.Replace("#NetworkName#", networkFS.NetworkName);
                            strQuestion = strQuestion.Replace("#quot#", "\"");
                            dialogAnswer = this.ShowQuestion(strQuestion);
                        }
                        else
                        {
                            dialogAnswer = Gtk.ResponseType.Yes;
                        }

                        if (dialogAnswer == Gtk.ResponseType.Yes)
                        {
                            bDelete = true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // remove complete user
                        bRemoveUser = true;
                    }
                }
                else
                {
                    // more than one peers with the same email address

                    // ask to delete to that user who will sync or only that one specified
                    int decision = 0;

                    if (!suppressMessages)
                    {
                        strQuestion = L8n.LocalizedString("Key_RemoveFromNetwork");
                        strQuestion = strQuestion.Replace("#NetworkName#", networkFS.NetworkName);
                        strQuestion = strQuestion.Replace("#NetworkType#", L8n.LocalizedString("Key_SyncFolder"));
                        strQuestion = strQuestion.Replace("#quot#", "\"");

                        string option1 = L8n.LocalizedString("Key_RemovePeerFromNetwork");
                        option1 = option1.Replace("#PeerName#", peerName);
                        option1 = option1.Replace("#quot#", "\"");
                        string option2 = L8n.LocalizedString("Key_RemoveUserFromNetwork");
                        option2 = option2.Replace("#UserName#", userName);
                        option2 = option2.Replace("#quot#", "\"");

                        decision = this.ShowTwoOptions(strQuestion, option1, option2);
                    }
                    else
                    {
                        dialogAnswer = Gtk.ResponseType.Yes;
                    }

                    if (dialogAnswer == Gtk.ResponseType.Close)
                    {
                        return false;
                    }
                    else
                    {
                        if (!suppressMessages)
                        {
                            bRemovePeer = (decision == 0);
                            bRemoveUser = (decision == 1);
                        }
                        else
                        {
                            bRemovePeer = true;
                            bRemoveUser = false;
                        }
                    }

                    if (bRemoveUser && lastManager)
                    {
                        // inform that network will be deleted
                        if (!suppressMessages)
                        {
                            strQuestion = L8n.LocalizedString("Key_LastManagerForSFolderDelete");
                            strQuestion = strQuestion.Replace("#NetworkName#", networkFS.NetworkName);
                            strQuestion = strQuestion.Replace("#quot#", "\"");
                            dialogAnswer = this.ShowQuestion(strQuestion);
                        }
                        else
                        {
                            dialogAnswer = Gtk.ResponseType.Yes;
                        }

                        if (dialogAnswer == Gtk.ResponseType.Yes)
                        {
                            bDelete = true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }


                if (bDelete)
                {
                    _infoLog.WriteTrace("Remove FSNetwork: " + networkFS.NetworkName + "(" + networkFS.NetworkID + ")", false);

                    _deletedNetworkIDs.Add(networkFS.NetworkID);

                    // As in the Outlook branch, true is returned whatever DeleteOrLeave reported.
                    bool returnValue = networkFS.DeleteOrLeave(true);
                    _infoLog.WriteTrace("Remove Network done", false);
                    return true;
                }
                else
                {
                    if (bRemoveUser)
                    {
                        if (noOtherPeerWithSameEmail)
                        {
                            // ask for remove user
                            string strQu;
                            if (!suppressMessages)
                            {
                                strQu = L8n.LocalizedString("Key_AskForRemovePeerFromNetwork");
                                strQu = strQu.Replace("#NetworkName#", networkFS.NetworkName);
                                strQu = strQu.Replace("#PeerName#", p2pPeer.PeerName);
                                strQu = strQu.Replace("#quot#", "\"");
                                dialogAnswer = this.ShowQuestion(strQu);
                            }
                            else
                            {
                                dialogAnswer = Gtk.ResponseType.Yes;
                            }

                            if (dialogAnswer != Gtk.ResponseType.Yes)
                            {
                                return false;
                            }
                        }

                        // remove user
                        _infoLog.WriteTrace("Remove user " + p2pPeer.UserEmail + " from network " + networkFS.NetworkName, false);

                        networkFS.RemoveUser(p2pPeer);
                        _infoLog.WriteTrace("Remove user done", false);
                        return true;
                    }
                    else if (bRemovePeer)
                    {
                        _infoLog.WriteTrace("Remove peer " + p2pPeer.ToString() + " from network " + networkFS.NetworkName, false);
                        if (p2pPeer.PeerID == this.ThisPeer.PeerID)
                        {
                            _leavedTeamIDs.Add(networkFS.P2PTeamID);
                        }
                        networkFS.RemovePeer(p2pPeer);
                        _infoLog.WriteTrace("Remove peer done", false);
                        return true;

                    }
                    else
                    {
                        return true;
                    }

                }
            }

            _infoLog.Write("Network with ID: " + networkID + " not found", true);
            return false;
        }

        /// <summary>
        /// Finds the network by ID in the filesharing list, then the Outlook list, and asks the
        /// processor to withdraw the invitation for that team and recipient; an unknown ID or an
        /// exception gives false.
        /// </summary>
        public bool RemoveSentInvitation(string networkId, string recipientEmail)
        {
            FSNetwork netFS = null;
            OLNetwork netOL = null;
            try
            {
                netFS = GetFSNetworkByID(networkId);
                if (netFS != null)
                {
                    return this.P2PProcessor.RemoveSentInvitation(netFS.P2PTeamID, recipientEmail);
                }
                else
                {
                    netOL = GetOLNetworkByID(networkId);
                    if (netOL != null)
                    {
                        return this.P2PProcessor.RemoveSentInvitation(netOL.P2PTeamID, recipientEmail);
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                _infoLog.Write("Error removing sent invitation: " + ex.ToString(), true);
                return false;
            }

        }

        /// <summary>
        /// Creates a filesharing network from the settings staged in CacheGeneral.networkCopy,
        /// after a license check refuses it when one more network would exceed MaxFSNetworks.
        /// CreateFSNetwork's result becomes 1 for an ID, -1 for "-1" (the network did not load) or
        /// 0 for an empty string (left when CreateFSNetwork threw); only 0 shows an error and tries
        /// to leave a team named after the network. Returns true only for an ID.
        /// </summary>
        public bool CreateNetwork(string folderPath, bool useFolderInDocuments, bool useExistingFolder)
        {
            // check against license
            if (License.ExistingFSNetworks + 1 > License.MaxFSNetworks)
            {
                // Example: MaxFSNetworks 1 and ExistingFSNetworks 1 give 2 > 1, so the warning is
                // queued and nothing is created. The extra sentence is added only when networks
                // already exist, and #maxNumber# becomes the localized "no" text when the maximum
                // is 0.
                string text = L8n.LocalizedString("Key_LicenseWarningFSNetworksExceeded");
                if (License.ExistingFSNetworks != 0)
                {
                    text += " " + L8n.LocalizedString("Key_LicenseWarningFSNetworksExceeded1");
                }

                text = text.Replace("#maxNumber#", (License.MaxFSNetworks == 0) ? L8n.LocalizedString("Key_No") : License.MaxFSNetworks.ToString());
                text = text.Replace("#existingNumber#", License.ExistingFSNetworks.ToString());
                // The license dialog is queued, so the method returns false at once without
                // waiting for the user.
                this.ShowLicenseDialog(LicenseDialogType.LicenseLimitsWouldExceeded, text);
                return false;
            }

            int returnSuccesValue = 0;
            string returnNetID = string.Empty;

            try
            {

                returnNetID = this.CreateFSNetwork(this.CacheGeneral.networkCopy.Name,
                                             useFolderInDocuments,
                                             useExistingFolder,
                                             folderPath,
                                             this.CacheGeneral.networkCopy.QuotaSize,
                                             this.CacheGeneral.networkCopy.CurrentSFolderSize,
                                             this.CacheGeneral.networkCopy.QuotaWarningLimit,
                                             this.CacheGeneral.networkCopy.QuotaSizeExceededAction);
            }
            catch (Exception ex)
            {
                this.InfoLog.Write("Error calling CreateFSNetwork: " + ex.ToString(), true);
            }

            if (returnNetID == string.Empty)
            {
                returnSuccesValue = 0;
            }
            else if (returnNetID == "-1")
            {
                returnSuccesValue = -1;
            }
            else
            {
                returnSuccesValue = 1;
            }

            if (returnSuccesValue > 0)
            {
                // The new ID is written back into networkCopy.
                CacheGeneral.networkCopy.ID = returnNetID;
            }

            if (returnSuccesValue == 0)
            {
                this.InfoLog.Write("No NetworkID returned, network not created", true);
                this.ShowMessage(L8n.LocalizedString("Key_UnknownErrorCreatingSFolder"));
                // Rollback for the empty-result case: the team is left by the network's name, and
                // the outcome is only logged.
                if (this.LeaveTeam(AppManager.Instance.CacheGeneral.networkCopy.Name))
                {
                    this.InfoLog.Write("LeaveTeam executed.", false);
                }
                else
                {
                    this.InfoLog.Write("LeaveTeam cannot be executed.", true);
                }
            }
            return (returnSuccesValue > 0);
        }

        /// <summary>
        /// Joins the invited network staged in CacheGeneral.networkCopy after three license checks,
        /// each of which queues a license notification and returns false when it fails: one more
        /// network must fit MaxFSNetworks, the invited network's peers plus this one must fit
        /// MaxFSPeers, and on personal or free licenses every member must use this user's e-mail
        /// address. The join itself runs through JoinIntegratedNetwork.
        /// </summary>
        public bool JoinNetwork(string folderPath, bool useFolderInDocuments, bool useExistingFolder)
        {
            ArrayList users = null;
            int peersOfInvitedNetwork = 0;
            // Personal and free licenses count peers without this user's own computers and also
            // get the member e-mail list; other licenses count every computer, and the list is not
            // checked later.
            if (this.License.IsPersonal || this.License.IsFree)
            {
                // if license is personal dont count the own pc
                users = new ArrayList();
                peersOfInvitedNetwork = this.License.PeersOfInvitedNetwork(this.CacheGeneral.networkCopy.Name, this.CacheGeneral.networkCopy.ID, true, out users);
            }
            else
            {
                // count all pcs
                peersOfInvitedNetwork = this.License.PeersOfInvitedNetwork(this.CacheGeneral.networkCopy.Name, this.CacheGeneral.networkCopy.ID, false, out users);
            }

            if (this.License.ExistingFSNetworks + 1 > this.License.MaxFSNetworks)
            {
                string text = L8n.LocalizedString("Key_LicenseWarningFSNetworksExceeded");
                if (this.License.ExistingFSNetworks != 0)
                {
                    text += " " + L8n.LocalizedString("Key_LicenseWarningFSNetworksExceeded1");
                }
                text = text.Replace("#maxNumber#", (this.License.MaxFSNetworks == 0) ? L8n.LocalizedString("Key_No") : this.License.MaxFSNetworks.ToString());
                text = text.Replace("#existingNumber#", this.License.ExistingFSNetworks.ToString());
                this.ShowLicenseDialog(LicenseDialogType.LicenseLimitsWouldExceeded, text);
                return false;
            }

            // peersOfInvitedNetwork == -1 -> not found in the network
            if (peersOfInvitedNetwork != -1)
            {
                // -1 means the network was not found, so the peer limit is skipped. Example:
                // MaxFSPeers 5 with 5 peers already gives 6 > 5, and the join is refused.
                if (peersOfInvitedNetwork + 1 > this.License.MaxFSPeers)
                {
                    string text = L8n.LocalizedString("Key_LicenseWarningFSPeersExceeded");
                    text = text.Replace("#maxNumber#", this.License.MaxFSPeers.ToString());
                    text = text.Replace("#existingNumber#", peersOfInvitedNetwork.ToString());
                    this.ShowLicenseDialog(LicenseDialogType.LicenseLimitsWouldExceeded, text);
                    return false;
                }
            }

            if (this.License.IsPersonal || this.License.IsFree)
            {
                if (users != null)
                {
                    foreach (string user in users)
                    {
                        // Compared case-insensitively with this peer's stored address; the first
                        // other address stops the join.
                        if (string.Compare(user, this.ThisPeer.EmailAddress, true) != 0)
                        {
                            string text1 = L8n.LocalizedString("Key_LicenseWarningFSPersonalNoOwn");
                            this.ShowLicenseDialog(LicenseDialogType.LicenseLimitsWouldExceeded, text1);
                            return false;
                        }
                    }
                }
            }

            bool blnSuccess = false;

            string returnedNetID = string.Empty;
            try
            {
                returnedNetID = this.JoinIntegratedNetwork(this.CacheGeneral.networkCopy.ID,
                                                     folderPath,
                                                     useFolderInDocuments,
                                                     useExistingFolder);
            }
            catch (Exception ex)
            {
                InfoLog.Write("Error calling JoinIntegratedNetwork: " + ex.ToString(), true);
            }

            // An empty result and "-1" both count as failure here.
            if (returnedNetID == string.Empty || returnedNetID == "-1")
            {
                // probably some network error, do a rollback for server and Outlook
                blnSuccess = false;
            }
            else
            {
                blnSuccess = true;
            }

            // Rollback through LeaveTeam runs only for an empty result; "-1" means JoinFSNetwork
            // reported success, so nothing is rolled back.
            if (!blnSuccess && returnedNetID != "-1")
            {
                if (this.LeaveTeam(this.CacheGeneral.networkCopy.Name))
                {
                    this.InfoLog.Write("Rollback: LeaveTeam successfully executed!", false);
                }
                else
                {
                    this.InfoLog.Write("Rollback: LeaveTeam failed!", true);
                }
            }

            return blnSuccess;
        }

        /// <summary>
        /// The task is created cold and then started, so JoinNetwork runs on TaskScheduler.Current,
        /// the thread pool unless a custom scheduler is active, and the caller awaits its bool. An
        /// exception escaping JoinNetwork faults the task.
        /// </summary>
        public Task<bool> JoinNetworkAsync(string folderPath, bool useFolderInDocuments, bool useExistingFolder)
        {
            var joinTask = new Task<bool>(() =>
                                          JoinNetwork(folderPath, useFolderInDocuments, useExistingFolder));
            joinTask.Start();
            return joinTask;
        }

        /// <summary>
        /// Asks the processor for the account XML and rebuilds _ownDevices from its DEVICE
        /// children, mapping UniqueId to Name. The USER name is read, but only the raw XML string
        /// is returned. Any parse or lookup error, including a DEVICE whose UniqueId is already in
        /// the table, is logged; devices added before the error stay, and the string received so
        /// far is returned.
        /// </summary>
        public string GetAccountInfo()
        {
            string accountinfo = string.Empty;
            string username = "Unknown";
            try
            {
                _ownDevices.Clear();
                accountinfo = this.P2PProcessor.GetAccountInfo(false);
                if (accountinfo.Length > 0)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(accountinfo);

                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        if (node.Name == "USER" && node.Attributes.GetNamedItem("Name").Value.Length > 0)
                        {
                            username = node.Attributes.GetNamedItem("Name").Value;
                        }
                        if (node.Name == "DEVICE")
                        {
                            _ownDevices.Add(node.Attributes.GetNamedItem("UniqueId").Value, node.Attributes.GetNamedItem("Name").Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InfoLog.Write("GetAccountInfo error: " + ex.ToString(), true);
            }
            return accountinfo;
        }

        /// <summary>
        /// Reverse lookup in _ownDevices: the first entry whose name equals deviceName exactly
        /// gives its key converted to UInt64, and with repeated names the match depends on
        /// Hashtable order. Returns 0 when nothing matches, so 0 also means not found.
        /// </summary>
        public UInt64 GetUniquePeerIDFromName(string deviceName)
        {
            UInt64 uniquePeerId = 0;

            foreach (DictionaryEntry de in _ownDevices)
            {
                if (deviceName == de.Value.ToString())
                {
                    uniquePeerId = Convert.ToUInt64(de.Key.ToString());
                    return uniquePeerId;
                }
            }
            return uniquePeerId;
        }

        /// <summary>
        /// Searches the GUI cache rather than the live lists for a peer named deviceName:
        /// filesharing networks first, under their lock, then Outlook networks.
        /// </summary>
        public bool IsPeerInNetwork(string deviceName)
        {
            bool bIsInNetwork = false;

            lock (_guiCache.FilesharingNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork network in _guiCache.FilesharingNetworks)
                {
                    foreach (GuiCacheNetworkPeer peer in network.Peers)
                    {
                        if (peer.PeerName == deviceName)
                        {
                            bIsInNetwork = true;
                            break;
                        }
                    }
                    if (bIsInNetwork)
                    {
                        break;
                    }
                }
            }

            if (!bIsInNetwork)
            {
                foreach (GuiCacheNetwork network in _guiCache.OutlookNetworks)
                {
                    foreach (GuiCacheNetworkPeer peer in network.Peers)
                    {
                        if (peer.PeerName == deviceName)
                        {
                            bIsInNetwork = true;
                            break;
                        }
                    }
                    if (bIsInNetwork)
                    {
                        break;
                    }
                }
            }

            return bIsInNetwork;
        }

        /// <summary>
        /// Needs a connection; otherwise returns false without calling the server.
        /// </summary>
        public bool RemovePeerFromServer(UInt64 peerUniqueID)
        {
            if (!this.P2PConnected) return false;

            return this.P2PProcessor.RemovePeerFromServer(peerUniqueID);
        }

        /// <summary>
        /// Removes the account's local traces in order: deletes the account through the processor,
        /// deletes peer.snx and peer.bak, marks each Outlook network's team as deleted and removes
        /// it, deletes files in ConfigPath that match the private network pattern, shows a blocking
        /// shutdown message, and then queues a CloseApp notification.
        /// </summary>
        public void TidyUpAccount()
        {
            _infoLog.WriteTrace("LocalPeerDeleted()", false);

            _infoLog.WriteTrace("P2PProcessor.DeleteUserAccount()", false);
            this.P2PProcessor.DeleteUserAccount();

            // remove own peer file
            _infoLog.WriteTrace("Remove own peer file", false);
            string peerFile = _iniData.ConfigPath + Path.DirectorySeparatorChar + PeerFileName;
            string strBackupPath = Path.ChangeExtension(peerFile, ".bak");

            if (System.IO.File.Exists(peerFile))
            {
                FileIO.DeleteFileComplete(peerFile);
            }

            if (System.IO.File.Exists(strBackupPath))
            {
                FileIO.DeleteFileComplete(strBackupPath);
            }

            // remove private network files
            if (_olNetworks != null)
            {
                lock (_olNetworks.SyncRoot)
                {
                    foreach (OLNetwork network in _olNetworks)
                    {
                        this._infoLog.WriteTrace("Remove OLNetwork: " + network.NetworkName + " because account has been deleted", false);
                        network.TeamDeleted();
                        network.Remove();
                    }
                }
            }

            _infoLog.WriteTrace("Remove pnfs", false);
            // With a search pattern, Directory.GetFiles matches only files in ConfigPath itself,
            // not in its subfolders.
            string[] pnfsFiles = Directory.GetFiles(this.IniData.ConfigPath, PrivateNetworkInfoFilePattern);
            if (pnfsFiles.Length > 0)
            {
                foreach (string path in pnfsFiles)
                {
                    FileIO.DeleteFileComplete(path);
                }
            }

            // inform user
            _infoLog.WriteTrace("Inform user", false);
            // ShowMessage blocks until the user closes it, so the CloseApp notification is queued
            // only after that.
            this.ShowMessage(L8n.LocalizedString("Key_ShuttingDown"));

            // close program
            _infoLog.WriteTrace("Own device removed. Shutting down...", false);
            _guiCache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.CloseApp, UserNotification.NotificationButtons.OK, string.Empty, string.Empty));
        }

        /// <summary>
        /// Stops syncing while the key is activated and restarts afterwards, also when activation
        /// throws, because StartSyncing sits outside the try block; syncing is restarted even if it
        /// was stopped before the call. On OK the processor is told the key and its expiry. An
        /// exception is logged and the return value keeps its starting value, OK.
        /// </summary>
        public ErrorIO.ID ActivateLicense(string licenseKey)
        {
            ErrorIO.ID licenseReturnValue = ErrorIO.ID.OK;

            this.StopSyncing();

            try
            {
                licenseReturnValue = this._licenseWrapper.ActivateKey(licenseKey);
                if (licenseReturnValue == ErrorIO.ID.OK)
                {
                    // Runs only after the wrapper accepted the key, and the expiry passed on is
                    // read from the wrapper after activation.
                    this.P2PProcessor.LicenseUser(licenseKey, License.ExpiresOn());
                }
            }
            catch (Exception ex)
            {
                this._infoLog.Write("Error during ActivateLicense() :" + ex.ToString(), true);
            }

            this.StartSyncing();
            return licenseReturnValue;
        }

        /// <summary>
        /// Builds the list label: Ready shows the plain name, Invited appends the localized invited
        /// text, ReadyForImport appends the import text, and DownloadingInitialData appends the
        /// download text with #status# replaced by the network's DownloadStatus. Any other status
        /// gives an empty string.
        /// </summary>
        public string GetNetworkTextByStatus(GuiCacheNetwork network)
        {
            string networkStatusText = string.Empty;

            switch (network.Status)
            {
                case NetworkStatus.Ready:
                    {
                        networkStatusText = network.Name;
                        break;
                    }

                case NetworkStatus.Invited:
                    {
                        networkStatusText = network.Name + " " + L8n.LocalizedString("Key_Invited");
                        break;
                    }

                case NetworkStatus.DownloadingInitialData:
                    {
                        networkStatusText = network.Name;
                        if (!this.InviteUsersNeedExport(network.ID))
                        {
                                networkStatusText = networkStatusText + " (" + L8n.LocalizedString("Key_DownloadOutlookDataStatus") + ")";
                                networkStatusText = networkStatusText.Replace("#status#", network.DownloadStatus);
                        }
                        else
                        {
                            networkStatusText = networkStatusText + " (" + L8n.LocalizedString("Key_WaitingForData") + ")";
                        }
                        break;
                    }

                case NetworkStatus.ReadyForImport:
                    {
                        networkStatusText = network.Name + " (" + L8n.LocalizedString("Key_ReadyForImport") + ")";
                        break;
                    }
                default:
                    break;
            }

            return networkStatusText;
        }

        /// <summary>
        /// Invited and still-downloading networks offer Join, networks ready for import offer
        /// Import, and every other status offers Details.
        /// </summary>
        public string GetActionTextByStatus(GuiCacheNetwork network)
        {
            switch (network.Status)
            {
                case NetworkStatus.Invited:
                    return L8n.LocalizedString("Key_Join");

                case NetworkStatus.DownloadingInitialData:
                    return L8n.LocalizedString("Key_Join");

                case NetworkStatus.ReadyForImport:
                    return L8n.LocalizedString("Key_Import");

                default:
                    return L8n.LocalizedString("Key_Details");
            }
        }

        /// <summary>
        /// Linear search without locking. With returnClone the caller gets the result of Clone;
        /// otherwise it gets the cached instance itself, so changes to it change the cache.
        /// </summary>
        public GuiCacheNetwork FindNetworkInCacheById(ArrayList cacheToSearch, string networkId, bool returnClone)
        {
            foreach (GuiCacheNetwork network in cacheToSearch)
            {
                if (network.ID == networkId)
                {
                    if (returnClone)
                    {
                        return (GuiCacheNetwork)network.Clone();
                    }
                    else
                    {
                        return network;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the same three license checks as JoinNetwork on a cached network, queuing a license
        /// notification and returning false at the first failure. Unlike JoinNetwork, the
        /// personal-license check compares each lower-cased member address with the processor's
        /// Email setting as stored, so that setting only matches when it is lower case.
        /// </summary>
        public bool CheckLicenseRestrictions(GuiCacheNetwork network)
        {
            ArrayList users = null;
            int peersOfInvitedNetwork = 0;
            if (this.License.IsPersonal || this.License.IsFree)
            {
                // if license is personal dont count the own pc
                users = new ArrayList();
                peersOfInvitedNetwork = this.License.PeersOfInvitedNetwork(network.Name, network.ID, true, out users);
            }
            else
            {
                // count all pcs
                peersOfInvitedNetwork = this.License.PeersOfInvitedNetwork(network.Name, network.ID, false, out users);
            }

            if (this.License.ExistingFSNetworks + 1 > this.License.MaxFSNetworks)
            {
                string text = L8n.LocalizedString("Key_LicenseWarningFSNetworksExceeded");
                if (this.License.ExistingFSNetworks != 0)
                {
                    text += " " + L8n.LocalizedString("Key_LicenseWarningFSNetworksExceeded1");
                }
                text = text.Replace("#maxNumber#", (this.License.MaxFSNetworks == 0) ? L8n.LocalizedString("Key_No") : this.License.MaxFSNetworks.ToString());
                text = text.Replace("#existingNumber#", this.License.ExistingFSNetworks.ToString());
                this.ShowLicenseDialog(LicenseDialogType.LicenseLimitsWouldExceeded, text);
                return false;
            }

            // peersOfInvitedNetwork == -1 -> not found in the network
            if (peersOfInvitedNetwork != -1)
            {
                if (peersOfInvitedNetwork + 1 > this.License.MaxFSPeers)
                {
                    string text = L8n.LocalizedString("Key_LicenseWarningFSPeersExceeded");
                    text = text.Replace("#maxNumber#", this.License.MaxFSPeers.ToString());
                    text = text.Replace("#existingNumber#", peersOfInvitedNetwork.ToString());
                    this.ShowLicenseDialog(LicenseDialogType.LicenseLimitsWouldExceeded, text);
                    return false;
                }
            }

            if (this.License.IsPersonal || this.License.IsFree)
            {
                if (users != null)
                {
                    foreach (string user in users)
                    {
                        if (user.ToLower() != this.P2PProcessor.Settings["Email"])
                        {
                            string text = L8n.LocalizedString("Key_LicenseWarningFSPersonalNoOwn");
                            this.ShowLicenseDialog(LicenseDialogType.LicenseLimitsWouldExceeded, text);
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Queues a ShowLicense notification that carries the dialog type's name and the text,
        /// instead of opening a window here.
        /// </summary>
        public void ShowLicenseDialog(LicenseDialogType licenseType, string text)
        {
                AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.ShowLicense, UserNotification.NotificationButtons.OK, licenseType.ToString(), text));
        }

        /// <summary>
        /// When disconnected, or when the connection type is neither direct nor proxy, this gives
        /// the server-not-available text; proxy connections report manual or automatic according to
        /// the INI ManualProxy flag.
        /// </summary>
        public string GetCurrConnTypeAsString()
        {
            string currConnTypeStr = string.Empty;
            if (this.P2PConnected)
            {
                switch (this.P2PProcessor.ServerConnectionType)
                {
                    case ServerConnectionType.ServerConnectionDirect:
                        {
                            currConnTypeStr = L8n.LocalizedString("Key_ServerConnectionTypeDirect");
                            break;
                        }
                    case ServerConnectionType.ServerConnectionProxy:
                        {
                            if (this.IniData.ManualProxy)
                            {
                                currConnTypeStr = L8n.LocalizedString("Key_ServerConnectionTypeManualProxy");
                            }
                            else
                            {
                                currConnTypeStr = L8n.LocalizedString("Key_ServerConnectionTypeAutoProxy");
                            }
                            break;
                        }
                    default:
                        {
                            currConnTypeStr = L8n.LocalizedString("Key_ServerNotAvailable");
                            break;
                        }
                }
            }
            else
            {
                currConnTypeStr = L8n.LocalizedString("Key_ServerNotAvailable");
            }

            return currConnTypeStr;
        }

        public string GetConnectionStatus()
        {
            // Returns fixed English words, not localized text.
            return this.P2PConnected ? "Online" : "Offline";
        }

        /// <summary>
        /// Precondition: networkID names a listed filesharing network, because the lookup result is
        /// used directly.
        /// </summary>
        public bool MarkRead(string networkID)
        {
            FSNetwork network = GetFSNetworkByID(networkID);
            return network.MarkRead();
        }

        public bool MarkUnread(string networkID)
        {
            FSNetwork network = GetFSNetworkByID(networkID);
            return network.MarkUnread();
        }
        public Hashtable GetStatistics()
        {
            return DatabaseIO.GetStatistics();
        }

        /// <summary>
        /// Asks the info log to prune the log folder against the overall size limit; errors are
        /// logged and not rethrown.
        /// </summary>
        public void RemoveLogs()
        {
            try
            {
                this._infoLog.CheckOverallLogsForRemoving(this._iniData.LogPath, this._infoLog.overAllLogSize);
            }
            catch (Exception ex)
            {
                _infoLog.Write("Error while removing log files: " + ex.ToString(), true);
            }
        }

        /// <summary>
        /// Sends this peer's IDs, license key, edition, UI language and versions to the update
        /// service as query parameters and reads the serverinfo XML it returns. An update child
        /// whose first attribute is the product name goes through CheckUpdateConditions, which
        /// gives the download path, display text and update version; a userinfo child goes through
        /// CheckUserInfoConditions. Returns the download path, or an empty string when the request,
        /// the parsing or a filter fails.
        /// </summary>
        public string CheckForUpdate(System.Version curVersion, out string messageToDisplay, out Hashtable msgToDisplay, out System.Version updateVersion)
        {
            _infoLog.WriteTrace("Calling CheckForUpdate", false);

            string retPath = string.Empty;
            messageToDisplay = string.Empty;
            msgToDisplay = null;
            updateVersion = null;
            Version OSVersion = null;
            Version OLVersion = new Version(0, 0, 0, 0);
            try
            {
                OSVersion = Environment.OSVersion.Version;
            }
            catch
            {
                _infoLog.WriteTrace("Found no OS version...", false);
                OSVersion = new Version(0,0,0,0);
            }

            string checkWeb = "http://updates.example/auto_update_mac.php?";

            try
            {
                // A missing peer or license object throws here; the error is logged and the check
                // ends with an empty path.
                checkWeb = checkWeb + "peerid=" + this.ThisPeer.PeerID +
                                      "&uniquepeerid=" + this.ThisPeer.p2pPeerID +
                                      "&key=" + this.LicenseInfo.LicenseKey +
                                      "&editionid=" + this.LicenseInfo.ProductId +
                                      "&language=" + GetActiveLanguageShort() +
                                      "&version=" + curVersion.ToString() +
                                      "&osversion=" + OSVersion.ToString() +
                                      "&olversion=" + OLVersion.ToString();

            }
            catch (Exception ex)
            {
                _infoLog.WriteTrace("Error composing update url: " + ex.ToString(), true);
                return string.Empty;
            }

            using (WebClient webClient = new WebClient ())
            {
                try
                {
                    string strReceive = webClient.DownloadString(checkWeb);
                    if (!string.IsNullOrEmpty(strReceive))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.LoadXml(strReceive);
                        if (doc.DocumentElement.Name.ToLower() == "serverinfo" && doc.DocumentElement.HasChildNodes)
                        {
                            foreach (XmlNode child in doc.DocumentElement.ChildNodes)
                            {
                                // Attributes[0] is matched by position, so the product name must
                                // be the first attribute. When several update nodes qualify, the
                                // last one's result replaces the earlier ones.
                                if (child.Name.ToLower() == "update" && child.Attributes[0].Value.ToLower() == "welvavia" && child.HasChildNodes)
                                {
                                    retPath = CheckUpdateConditions(child, curVersion, OSVersion, OLVersion, GetActiveLanguageShort(), out messageToDisplay, out updateVersion);
                                    continue;
                                }

                                if (child.Name.ToLower() == "userinfo" && child.Attributes[0].Value.ToLower() == "welvavia" && child.HasChildNodes)
                                {
                                    msgToDisplay = CheckUserInfoConditions(child, curVersion, OSVersion, OLVersion, GetActiveLanguageShort());
                                    // CheckUserInfoConditions adds at most ten keys, messageId
                                    // plus nine display attributes, so Count > 9 holds only when
                                    // all of them were present, and only then is the message
                                    // stored.
                                    if (msgToDisplay != null && msgToDisplay.Count > 9)
                                    {
                                        DatabaseIO.StoreUserMessage(msgToDisplay);
                                    }
                                    continue;
                                }
                            }
                        }
                    }
                    else
                    {
                        _infoLog.WriteTrace("No update available.", false);
                    }
                }
                catch (Exception ex)
                {
                    _infoLog.WriteTrace("No connection or no update available: " + ex.ToString(), false);
                }
            }

            return retPath;
        }

        /// <summary>
        /// Walks the update node's children in order, skipping those without children, and any
        /// filter node can reject the update by returning an empty string. The path is returned
        /// only after the loop, so a failing filter rejects the update wherever it stands relative
        /// to languages. On success updVersion is the version from snversions; rejected updates
        /// leave it null.
        /// </summary>
        private string CheckUpdateConditions(XmlNode node, Version curVersion, Version curOSVersion, Version curOLVersion, string curLanguage, out string messageToDisplay, out Version updVersion)
        {

            messageToDisplay = string.Empty;
            string path = string.Empty;

            XmlNodeList updateNodes = node.ChildNodes;
            updVersion = null;
            Version version = null;
            Version startVersion = null;
            Version endVersion = null;

            foreach (XmlNode tempNode in updateNodes)
            {
                if (!tempNode.HasChildNodes)
                    continue;

                if (tempNode.Name.ToLower() == "snversions")
                {
                    foreach (XmlNode SNVnode in tempNode.ChildNodes)
                    {
                        if (SNVnode.Name.ToLower() == "update" )
                        {
                            version = new Version(SNVnode.Attributes[0].Value);
                        }
                        if (SNVnode.Name.ToLower() == "start")
                        {
                            startVersion = new Version(SNVnode.Attributes[0].Value);
                        }
                        if (SNVnode.Name.ToLower() == "end")
                        {
                            endVersion = new Version(SNVnode.Attributes[0].Value);
                        }
                    }
                    // This trace calls ToString on all three versions, so snversions must contain
                    // update, start and end children to get past it.
                    InfoLog.WriteTrace("current: " + curVersion.ToString() + "; update: " + version.ToString() + "; start: " + startVersion.ToString() + "; end: " + endVersion.ToString(), false);
                    // We don't compare for the exact same version, maybe the updated package has some small correction.
                    if (version > curVersion)
                    {
                        // Only a strictly newer update passes, and when both start and end are
                        // given the current version must lie within them, both ends included.
                        // Example: current 2.1, update 2.2, start 2.0, end 2.1 passes; current 2.2
                        // with update 2.2 is skipped.
                        if (startVersion != null && endVersion != null)
                        {
                            if (curVersion < startVersion || curVersion > endVersion)
                            {
                                InfoLog.WriteTrace("Update skipped (SNVersion number)", false);
                                return string.Empty;
                            }
                        }
                    }
                    else
                    {
                        InfoLog.WriteTrace("Update skipped (SNVersion number)", false);
                        return string.Empty;
                    }
                }


                if (tempNode.Name.ToLower() == "osversions" && curOSVersion != null)
                {
                    // start and end are reset first, so bounds from an earlier node are not
                    // reused; both ends of the range are included, and the trace below needs both
                    // children to exist.
                    startVersion = null;
                    endVersion = null;
                    foreach (XmlNode OSNODE in tempNode.ChildNodes)
                    {

                        if (OSNODE.Name.ToLower() == "start")
                        {
                            startVersion = new Version(OSNODE.Attributes[0].Value);
                        }
                        if (OSNODE.Name.ToLower() == "end")
                        {
                            endVersion = new Version(OSNODE.Attributes[0].Value);
                        }
                    }
                    InfoLog.WriteTrace("currentOS: " + curOSVersion.ToString() + "; start: " + startVersion.ToString() + "; end: " + endVersion.ToString(), false);
                    if (startVersion != null && endVersion != null)
                    {
                        if (curOSVersion < startVersion || curOSVersion > endVersion)
                        {
                            InfoLog.WriteTrace("Update skipped (OSVersion number)", false);
                            return string.Empty;
                        }
                    }
                }

                if (tempNode.Name.ToLower() == "olversions" && curOLVersion != null)
                {
                    startVersion = null;
                    endVersion = null;
                    foreach (XmlNode OLNODE in tempNode.ChildNodes)
                    {

                        if (OLNODE.Name.ToLower() == "start")
                        {
                            startVersion = new Version(OLNODE.Attributes[0].Value);
                        }
                        if (OLNODE.Name.ToLower() == "end")
                        {
                            endVersion = new Version(OLNODE.Attributes[0].Value);
                        }
                    }
                    InfoLog.WriteTrace("currentOL: " + curOLVersion.ToString() + "; start: " + startVersion.ToString() + "; end: " + endVersion.ToString(), false);
                    if (startVersion != null && endVersion != null)
                    {
                        if (curOLVersion < startVersion || curOLVersion > endVersion)
                        {
                            InfoLog.WriteTrace("Update skipped (OLVersion number)", false);
                            return string.Empty;
                        }
                    }
                }

                if (tempNode.Name.ToLower() == "editions")
                {
                    // If the first child's first attribute is "all", any edition passes; otherwise
                    // some child's first attribute must equal the current edition's ProductID. A
                    // second attribute on the first child limits the update to trial licenses
                    // ("true") or to non-trial ones ("false").
                    if (tempNode.ChildNodes[0].Attributes[0].Value.ToLower() != "all")
                    {
                        bool isIn = false;
                        foreach (XmlNode editionNode in tempNode.ChildNodes)
                        {
                            if (editionNode.Attributes[0].Value == this.LicenseInfo.currentEdition.ProductID)
                            {
                                isIn = true;
                                break;
                            }
                        }

                        if (!isIn)
                        {
                            InfoLog.WriteTrace("Update skipped (ProductID)", false);
                            return string.Empty;
                        }
                    }
                    if (tempNode.ChildNodes[0].Attributes.Count > 1)
                    {
                        if (tempNode.ChildNodes[0].Attributes[1].Value.ToLower() == "true" && !this.LicenseInfo.IsTrial)
                        {
                            InfoLog.WriteTrace("Update skipped (Not a trial version)", false);
                            return string.Empty;
                        }
                        if (tempNode.ChildNodes[0].Attributes[1].Value.ToLower() == "false" && this.LicenseInfo.IsTrial)
                        {
                            InfoLog.WriteTrace("Update skipped (Trial version)", false);
                            return string.Empty;
                        }
                    }

                }
                if (tempNode.Name.ToLower() == "peers")
                {
                    // Same "all" or list rule, applied to peer IDs and compared exactly with
                    // ThisPeer.PeerID.
                    if (tempNode.ChildNodes[0].Attributes[0].Value.ToLower() != "all")
                    {
                        bool isIn = false;
                        foreach (XmlNode peerNode in tempNode.ChildNodes)
                        {
                            if (peerNode.Attributes[0].Value == this.ThisPeer.PeerID)
                            {
                                isIn = true;
                                break;
                            }
                        }

                        if (!isIn)
                        {
                            InfoLog.WriteTrace("Update skipped (PeerID)", false);
                            return string.Empty;
                        }
                    }
                }

                if (tempNode.Name.ToLower() == "licensekeys")
                {
                    // Same "all" or list rule, applied to license keys and compared exactly with
                    // LicenseInfo.LicenseKey.
                    if (tempNode.ChildNodes[0].Attributes[0].Value.ToLower() != "all")
                    {
                        bool isIn = false;
                        foreach (XmlNode keyNode in tempNode.ChildNodes)
                        {
                            if (keyNode.Attributes[0].Value == this.LicenseInfo.LicenseKey)
                            {
                                isIn = true;
                                break;
                            }
                        }

                        if (!isIn)
                        {
                            InfoLog.WriteTrace("Update skipped (Licensekey)", false);
                            return string.Empty;
                        }
                    }
                }

                if (tempNode.Name.ToLower() == "languages")
                {
                    // The first language node with at least two attributes, a first attribute
                    // equal to the language code, a second attribute "true" and child nodes
                    // supplies the display text and download path; later language nodes are
                    // ignored.
                    foreach (XmlNode langNode in tempNode.ChildNodes)
                    {
                        // attention: Mono xml.Attributes.count is not reliable!!
                        if (langNode.Attributes.Count >= 2 && langNode.Attributes[0].Value.ToLower() == curLanguage && langNode.HasChildNodes && langNode.Attributes[1].Value.ToLower() == "true")
                        {
                            InfoLog.WriteTrace("Found update for lang: " + curLanguage, false);
                            foreach (XmlNode downloadNode in langNode.ChildNodes)
                            {
                                if (downloadNode.Name.ToLower() == "display" && downloadNode.Attributes.Count > 0)
                                {
                                    messageToDisplay = downloadNode.Attributes[0].Value;
                                }
                                if (downloadNode.Name.ToLower() == "download" && downloadNode.Attributes.Count > 0)
                                {
                                    path = downloadNode.Attributes[0].Value;
                                    InfoLog.WriteTrace("Update path: " + path, false);
                                }
                            }
                            break;
                        }
                    }
                }
            }
            InfoLog.WriteTrace("Checking update information ready.", false);
            updVersion = version;
            return path;
        }

        /// <summary>
        /// Applies the same version, edition, peer and license-key filters as
        /// CheckUpdateConditions, but a rejection returns null and snversions has no update child.
        /// The result maps fixed keys to the attributes of the matching language's display node.
        /// </summary>
        private Hashtable CheckUserInfoConditions(XmlNode node, Version curVersion, Version curOSVersion, Version curOLVersion, string curLanguage)
        {
            Hashtable retHashtable = new Hashtable();
            string retString = string.Empty;
            string messageId = "0";

            // Mono has troubles with XML.Attributes.Count method, so use GetNamedItem
            XmlNodeList userInfoNode = node.ChildNodes;
            // messageId is added only when the userinfo node has at least one attribute, and its
            // value stays "0" when the messageid attribute itself is missing.
            if (node.Attributes.Count > 0)
            {
                if (node.Attributes.GetNamedItem("messageid") != null)
                {
                    messageId = node.Attributes["messageid"].Value;
                }
                retHashtable.Add("messageId", messageId);
            }

            Version startVersion = null;
            Version endVersion = null;

            foreach (XmlNode tempNode in userInfoNode)
            {
                if (!tempNode.HasChildNodes)
                    continue;

                if (tempNode.Name.ToLower() == "snversions")
                {
                    foreach (XmlNode SNVnode in tempNode.ChildNodes)
                    {
                        if (SNVnode.Name.ToLower() == "start")
                        {
                            startVersion = new Version(SNVnode.Attributes[0].Value);
                        }
                        if (SNVnode.Name.ToLower() == "end")
                        {
                            endVersion = new Version(SNVnode.Attributes[0].Value);
                        }
                    }
                    if (startVersion != null && endVersion != null)
                    {
                        if (curVersion < startVersion || curVersion > endVersion)
                        {
                            return null;
                        }
                    }
                }


                if (tempNode.Name.ToLower() == "osversions")
                {
                    startVersion = null;
                    endVersion = null;
                    foreach (XmlNode OSNODE in tempNode.ChildNodes)
                    {

                        if (OSNODE.Name.ToLower() == "start")
                        {
                            startVersion = new Version(OSNODE.Attributes[0].Value);
                        }
                        if (OSNODE.Name.ToLower() == "end")
                        {
                            endVersion = new Version(OSNODE.Attributes[0].Value);
                        }
                    }
                    if (startVersion != null && endVersion != null)
                    {
                        if (curOSVersion < startVersion || curOSVersion > endVersion)
                        {
                            return null;
                        }
                    }
                }

                if (tempNode.Name.ToLower() == "olversions")
                {
                    startVersion = null;
                    endVersion = null;
                    foreach (XmlNode OLNODE in tempNode.ChildNodes)
                    {

                        if (OLNODE.Name.ToLower() == "start")
                        {
                            startVersion = new Version(OLNODE.Attributes[0].Value);
                        }
                        if (OLNODE.Name.ToLower() == "end")
                        {
                            endVersion = new Version(OLNODE.Attributes[0].Value);
                        }
                    }
                    if (startVersion != null && endVersion != null)
                    {
                        if (curOLVersion < startVersion || curOLVersion > endVersion)
                        {
                            return null;
                        }
                    }
                }

                if (tempNode.Name.ToLower() == "editions")
                {
                    if (tempNode.ChildNodes[0].Attributes[0].Value.ToLower() != "all")
                    {
                        bool isIn = false;
                        foreach (XmlNode editionNode in tempNode.ChildNodes)
                        {
                            if (editionNode.Attributes[0].Value == this.LicenseInfo.currentEdition.ProductID)
                            {
                                isIn = true;
                                break;
                            }
                        }

                        if (!isIn)
                        {
                            return null;
                        }
                    }
                    if (tempNode.ChildNodes[0].Attributes.Count > 1)
                    {
                        if (tempNode.ChildNodes[0].Attributes[1].Value.ToLower() == "true" && !this.LicenseInfo.IsTrial)
                        {
                            return null;
                        }
                        if (tempNode.ChildNodes[0].Attributes[1].Value.ToLower() == "false" && this.LicenseInfo.IsTrial)
                        {
                            return null;
                        }
                    }

                }
                if (tempNode.Name.ToLower() == "peers")
                {
                    if (tempNode.ChildNodes[0].Attributes[0].Value.ToLower() != "all")
                    {
                        bool isIn = false;
                        foreach (XmlNode peerNode in tempNode.ChildNodes)
                        {
                            if (peerNode.Attributes[0].Value == this.ThisPeer.PeerID)
                            {
                                isIn = true;
                                break;
                            }
                        }

                        if (!isIn)
                        {
                            return null;
                        }
                    }
                }

                if (tempNode.Name.ToLower() == "licensekeys")
                {
                    if (tempNode.ChildNodes[0].Attributes[0].Value.ToLower() != "all")
                    {
                        bool isIn = false;
                        foreach (XmlNode keyNode in tempNode.ChildNodes)
                        {
                            if (keyNode.Attributes[0].Value == this.LicenseInfo.LicenseKey)
                            {
                                isIn = true;
                                break;
                            }
                        }

                        if (!isIn)
                        {
                            return null;
                        }
                    }
                }

                if (tempNode.Name.ToLower() == "languages")
                {
                    foreach (XmlNode langNode in tempNode.ChildNodes)
                    {
                        // Here a language node needs only its code attribute; no enabling flag is
                        // checked.
                        if (langNode.Attributes.Count >= 1 && langNode.Attributes[0].Value.ToLower() == curLanguage && langNode.HasChildNodes)
                        {
                            foreach (XmlNode downloadNode in langNode.ChildNodes)
                            {
                                if (downloadNode.Name.ToLower() == "display" && downloadNode.Attributes.Count > 0)
                                {
                                    // Each display attribute is copied only if present, under its
                                    // own key: description to shortText, width and height to
                                    // windowWidth and windowHeight, title to windowTitle, text to
                                    // longText, start and end to startTime and endTime, interval
                                    // to interval, skipsmallwindow to skipSmallWindow.
                                    if (downloadNode.Attributes.GetNamedItem("description") != null)
                                    {
                                        retHashtable.Add("shortText", downloadNode.Attributes["description"].Value);
                                    }
                                    if (downloadNode.Attributes.GetNamedItem("width") != null)
                                    {
                                        retHashtable.Add("windowWidth", downloadNode.Attributes["width"].Value);
                                    }
                                    if (downloadNode.Attributes.GetNamedItem("height") != null)
                                    {
                                        retHashtable.Add("windowHeight", downloadNode.Attributes["height"].Value);
                                    }
                                    if (downloadNode.Attributes.GetNamedItem("title") != null)
                                    {
                                        retHashtable.Add("windowTitle", downloadNode.Attributes["title"].Value);
                                    }
                                    if (downloadNode.Attributes.GetNamedItem("text") != null)
                                    {
                                        retHashtable.Add("longText", downloadNode.Attributes["text"].Value);
                                    }
                                    if (downloadNode.Attributes.GetNamedItem("start") != null)
                                    {
                                        retHashtable.Add("startTime", downloadNode.Attributes["start"].Value);
                                    }
                                    if (downloadNode.Attributes.GetNamedItem("end") != null)
                                    {
                                        retHashtable.Add("endTime", downloadNode.Attributes["end"].Value);
                                    }
                                    if (downloadNode.Attributes.GetNamedItem("interval") != null)
                                    {
                                        retHashtable.Add("interval", downloadNode.Attributes["interval"].Value);
                                    }
                                    if (downloadNode.Attributes.GetNamedItem("skipsmallwindow") != null)
                                    {
                                        retHashtable.Add("skipSmallWindow", downloadNode.Attributes["skipsmallwindow"].Value);
                                    }
                                }
                            }
                            break;
                        }
                    }
                }
            }
            return retHashtable;
        }

        /// <summary>
        /// Passes the version to DatabaseIO so that the update message shown for it is recorded.
        /// </summary>
        public void StoreUpdateMessageShown(Version updateVersion)
        {
            DatabaseIO.StoreUpdateMessageShown(updateVersion);
        }

        #endregion Methods
    }
}
