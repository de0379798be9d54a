/*
 * Acts as the one shared hub of the Mac client: a single AppManager, reached through Instance,
 * owns the ini data, info log, license objects, the registered peer, the P2P processor, the role
 * permission tables, the GUI cache and the in-memory lists of FS and OL networks. Init must run
 * once before anything else, since the other members read the fields it fills; InitNetworks then
 * loads networks after login, and the RaiseEvent methods notify the UI through plain Action
 * events. Network operations (create, join, leave, delete, invite, remove peers) look the target
 * up in these lists, confirm with the user through modal NSAlert dialogs, and then call into the
 * network objects and the P2P processor. The network lists are ArrayLists whose SyncRoot the
 * methods here lock while scanning or changing them. The update path asks a server for an update,
 * downloads the package into the temp folder with progress callbacks, and relaunches through a
 * delayed shell command.
 */
using System;
using System.Threading.Tasks;
using System.Collections;
using System.IO;
using System.Xml;

using Foundation;
using AppKit;

using WELVAVIA.X;

using WelvaViaMac;

namespace WELVAVIA.Mac
{
    /// <summary>
    /// this class implents a singleton for access to the main data management class
    /// from every other class
    /// </summary>
     public partial class AppManager
    {
        /// <summary>
        /// Backing field for Instance; it stays null until the first read of Instance creates the
        /// object.
        /// </summary>
        private static AppManager _instance;

        #region Constants

        /// <summary>
        /// File name of the peer identity, joined to IniData.ConfigPath by InitUser, SavePeerInfo
        /// and TidyUpAccount. Its backup is the same path passed through Path.ChangeExtension with
        /// ".bak", so "&lt;config&gt;/peer.snx" pairs with "&lt;config&gt;/peer.bak".
        /// </summary>
        public const string PeerFileName = "peer.snx";
        /// <summary>
        /// Extension handed to LogIO in Init for the info log, whose base name there is "SyncInfo".
        /// </summary>
        public const string SNLogExtension = ".log";

        public const string PrivateFSNetworkInfoFileName = "FSNetworkPrivate";
        /// <summary>
        /// Search pattern for Directory.GetFiles in TidyUpAccount; the asterisk matches any run of
        /// characters, so a file such as SyncNetworkPrivateA1.xml in the config folder is deleted
        /// together with the account.
        /// </summary>
        public const string PrivateNetworkInfoFilePattern = "SyncNetworkPrivate*.xml";

        #endregion

        #region private fields

        /// <summary>
        /// Set in Init only after InitUser has run; members such as P2PConnected read it without a
        /// null check, so they require Init to have completed first.
        /// </summary>
        private P2PProcessor _p2pProcessor;
        /// <summary>
        /// Identity of this device, loaded from the peer file by InitUser or rebuilt by
        /// SavePeerInfo. A p2pPeerID of 0 is treated by InitNetworks and LeaveTeam as a peer that
        /// cannot be used yet.
        /// </summary>
        private SNThisPeer _thisPeer;
        private LicenseWrapper _licenseWrapper;
        private LicenseInfo _licenseInfo;
        private LicenseLogic _licenseLogic;
        private IniData _iniData;
        private bool _isOutlookInstalled;
        /// <summary>
        /// Created in Init before InitUser, which logs through it; every method here that logs
        /// assumes Init has run.
        /// </summary>
        private LogIO _infoLog;
        /// <summary>
        /// True after StopSyncing, false again after RestartSyncing or StartSyncing. InitFSNetworks
        /// copies its inverse into each team's WatchFolder, so networks loaded while syncing is
        /// stopped start without folder watching.
        /// </summary>
        private bool _syncingStopped = false;
        /// <summary>
        /// Display-side copy of network, peer and notification data. It is refreshed after list
        /// changes; UpdateNetworkList, UpdateMemberList and IsPeerInNetwork read from it rather
        /// than from the network lists.
        /// </summary>
        private GUICache _guiCache;
        private RightManagementWrapper _rightManagement;
        /// <summary>
        /// Queue of file and OL operations; GetUnpermittedFSOperation and GetUnpermittedOLOperation
        /// take entries from it one at a time.
        /// </summary>
        private UnpermittedOperationQueue _unpermittedOperations;

    	#endregion

        #region Collections

        /// <summary>
        /// FSNetwork objects known to this device, including invited ones whose Status is Invited.
        /// Both adders in this class, AddFSNetworktoList and CheckOpenInvitations, skip a network
        /// whose NetworkID is already present.
        /// </summary>
        private ArrayList _fsNetworks = new ArrayList();
        /// <summary>
        /// OLNetwork objects; AddOLNetworktoList skips a network whose NetworkID is already
        /// present, the same way as for FS networks.
        /// </summary>
        private ArrayList _olNetworks = new ArrayList();
        public string PrivateNetworksModified = "";
        /// <summary>
        /// P2PTeamID values of teams this device left, appended by RemoveNetwork and
        /// RemovePeerFromNetwork; entries are appended without a duplicate check.
        /// </summary>
        private ArrayList _leavedTeamIDs = new ArrayList();
        /// <summary>
        /// NetworkID values of networks deleted by RemoveNetwork or RemovePeerFromNetwork, appended
        /// without a duplicate check.
        /// </summary>
        private ArrayList _deletedNetworkIDs = new ArrayList();
        /// <summary>
        /// Permission tables indexed by (int)Role. Init fills indexes 0 to 6 with one object per
        /// role value; before Init the slots are null, and RemoveNetwork and RemovePeerFromNetwork
        /// index them with this device's role in a network.
        /// </summary>
        private OLNetworkPermissions[] _olPermissions = new OLNetworkPermissions[7];
        private FSNetworkPermissions[] _fsPermissions = new FSNetworkPermissions[7];
        /// <summary>
        /// Maps a device UniqueId string to its name. GetAccountInfo clears and refills it;
        /// GetUniquePeerIDFromName searches it by name.
        /// </summary>
        private Hashtable _ownDevices = new Hashtable();

    	#endregion

        #region Event wiring

        /// <summary>
        /// Plain Action events raised by the RaiseEvent methods below; handlers run synchronously
        /// on whatever thread raises them.
        /// </summary>
        public event Action ServerStatusChanged;
        public event Action AppSyncStatusChanged;
        public event Action AccountDataChanged;
        public event Action NetworkListChanged;
        public event Action MemberListChanged;
        public event Action EditionChanged;

        #endregion

        #region Properties
        /// <summary>
        /// Creates the manager on first access and returns the same object afterwards. It only
        /// constructs the object; the caller still has to run Init once before using the other
        /// members.
        /// </summary>
        public static AppManager Instance
        {
            get
            {

                if (null == _instance)
                {
                    _instance = new AppManager();
                }

                return _instance;

            }
        }

        /// <summary>
        /// The application delegate, obtained by casting NSApplication's delegate; a delegate of
        /// another type makes the cast throw InvalidCastException.
        /// </summary>
        public static AppDelegate App
        {
            get { return (AppDelegate)NSApplication.SharedApplication.Delegate; }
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
    	#endregion

        #region constructor
        /// <summary>
        /// Builds nothing; apart from the collections initialised at their declarations, every
        /// field is created in Init.
        /// </summary>
        public AppManager()
    	{
        }

    	#endregion

        /// <summary>
        /// Builds the shared objects in dependency order: GUI cache and ini data first, since the
        /// info log takes its path, level and size limits from IniData; then license, right
        /// management, operation queue and the permission tables; then the peer from the peer file;
        /// and last the P2P processor. When the processor fails to start, the app terminates, after
        /// an error dialog unless the failure was another running instance.
        /// </summary>
        public void Init()
        {
            _guiCache = new GUICache();

            _iniData = new IniData();

            _infoLog = new LogIO(
                _iniData.LogPath,
                "SyncInfo",
                SNLogExtension,
                _iniData.SNLogLevel,
                _iniData.MaxLogSize,
                _iniData.MaxFileCloneDaysArch,
                _iniData.OverAllLogSize);

            _licenseWrapper = new LicenseWrapper();

            // InitLicense runs before LicenseInfo and LicenseLogic are read, so the two fields
            // take the objects the wrapper holds after initialisation.
            _licenseWrapper.InitLicense();

            _licenseInfo = _licenseWrapper.LicenseInfo;

            _licenseLogic = _licenseWrapper.LicenseLogic;

            _rightManagement = new RightManagementWrapper();

            _unpermittedOperations = new UnpermittedOperationQueue();

            // One permission object per role value 0 to 6, stored at the index equal to the role,
            // so _fsPermissions[(int)role] yields that role's permissions; the OL table below is
            // filled the same way.
            for (int i = 0; i < 7; i++)
            {
                _fsPermissions[i] = new FSNetworkPermissions((Role)i);
            }

            for (int i = 0; i < 7; i++)
            {
                _olPermissions[i] = new OLNetworkPermissions((Role)i);
            }

            // Loads or restores the peer file and needs _iniData and _infoLog from above. Its
            // return value, true only when no registered peer was found, is ignored here.
            InitUser();

            _p2pProcessor = new P2PProcessor();

            // When Init() of the processor fails the app stops. The error dialog is skipped only
            // for InstanceAlreadyRunning, so a second launch quits without showing anything.
            if (!_p2pProcessor.Init())
            {
                if(_p2pProcessor.Error != P2PError.InstanceAlreadyRunning)
                    AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_ErrorOccurredPleaseReport"), "WELVAVIA");

                NSApplication.SharedApplication.Terminate(AppManager.App);
            }
        }

        /// <summary>
        /// Reads the peer file and keeps it and its .bak copy in step: if the primary file holds a
        /// registered peer, it is copied over the backup; if not, the backup is tried and, when
        /// registered, copied back over the primary. Returns true only when neither file holds a
        /// registered peer, leaving _thisPeer as the unregistered object read from the backup;
        /// returns false otherwise. Any exception is logged and rethrown.
        /// </summary>
        public bool InitUser()
        {
            try
            {
                bool fromBackup = false;

                string peerFilePath = _iniData.ConfigPath + Path.DirectorySeparatorChar +
                    PeerFileName;

                string peerBackupFilePath = Path.ChangeExtension(peerFilePath, ".bak");

                _infoLog.WriteTrace("SNThisPeer(path: " + peerFilePath + ")");
                _thisPeer = new SNThisPeer(peerFilePath);

                // IsRegistered false covers a missing or unusable primary file; the backup is then
                // loaded into _thisPeer in its place.
                if (!_thisPeer.IsRegistered)
                {
                    _infoLog.Write("No Peer-File found, try to use backup file...");

                    _thisPeer = new SNThisPeer(peerBackupFilePath);
                    fromBackup = true;

                    if (!_thisPeer.IsRegistered)
                    {
                        _infoLog.Write("No Peer-File and no backup file found, return true");
                        return true;
                    }

                    // Restores the primary file from the backup so the next start reads it
                    // directly.
                    FileIO.CopyFile(peerBackupFilePath, peerFilePath);
                }

                // Only a peer read from the primary file refreshes the backup, so a file just
                // restored from the backup is not copied back onto itself.
                if (!fromBackup)
                    FileIO.CopyFile(peerFilePath, peerBackupFilePath);
            }
            catch (Exception e)
            {
                _infoLog.Write("Error in InitUser: " + e.ToString(), true);
                throw e;
            }

            return false;
        }
        #region Event metadata

        /// <summary>
        /// Raises the server status changed event.
        /// </summary>
        public void RaiseEventServerStatusChanged()
        {
            // Calls the ServerStatusChanged handlers, then raises AppSyncStatusChanged as well, so
            // sync-status listeners update on every server status change without a trigger of
            // their own.
            if (null != ServerStatusChanged)
            {
                ServerStatusChanged();
            }

            RaiseEventAppSyncStatusChanged();
        }

        /// <summary>
        /// Raises the sync status changed event.
        /// </summary>
        public void RaiseEventAppSyncStatusChanged()
        {
            // The null check skips raising when nobody is subscribed; the other RaiseEvent methods
            // below follow the same pattern.
            if (null != AppSyncStatusChanged)
            {
                AppSyncStatusChanged();
            }
        }

        /// <summary>
        /// Raises the account data changed event.
        /// </summary>
        public void RaiseEventAccountDataChanged()
        {
            if (null != AccountDataChanged)
            {
                AccountDataChanged();
            }
        }

        public void RaiseEventNetworkListChanged()
        {
            if (null != NetworkListChanged)
            {
                NetworkListChanged();
            }
        }
        public void RaiseEventMemberListChanged()
        {
            if (null != MemberListChanged)
            {
                MemberListChanged();
            }
        }
        public void RaiseEditionChanged()
        {
            if (null != EditionChanged)
            {
                EditionChanged();
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// check if there is a connections to the WELVAVIA server
        /// </summary>
        /// <returns>connection status</returns>
        public bool P2PConnected
        {
            // Reads the processor's server connection state; _p2pProcessor must have been created
            // by Init or this throws NullReferenceException. LeaveTeam, RemoveNetwork,
            // RemovePeerFromNetwork, RemovePeerFromServer and the invite loop check it before
            // contacting the server.
            get { return _p2pProcessor.IsServerConnected; }
        }

        /// <summary>
        /// init network after login (fsnetworks, olnetworks and guicache)
        /// </summary>
        public void InitNetworks()
        {
            // Returns at once when no peer is loaded or the peer has no P2P id yet. The order
            // matters: FS networks from joined teams go in first, so CheckOpenInvitations can skip
            // invitations for networks already in the list; the GUI cache is refreshed for both
            // kinds before UpdateNetworkList copies from it; NetworkListChanged fires last, when
            // the table data is ready.
            if (_thisPeer == null || _thisPeer.p2pPeerID == 0)
                return;

            InitFSNetworks();

            CheckOpenInvitations();

            _guiCache.Refresh(true, true);
            UpdateNetworkList();

            RaiseEventNetworkListChanged();
        }

        /// <summary>
        /// init filesharing networks
        /// </summary>
        /// <returns>true, if the network has been initialized successfully</returns>
        public bool InitFSNetworks()
        {
            // Returns false only when Init has not created the processor or no peer is loaded;
            // otherwise true, even when the peer belongs to no FS team.
            if (P2PProcessor == null || _thisPeer == null)
            {
                return false;
            }


            // Each team is classified by its custom data; only FS teams become FSNetwork objects,
            // other types are ignored here. AddFSNetworktoList is called with refreshGUI false
            // because InitNetworks refreshes the cache once after all networks are in, and it
            // silently skips a team whose network id is already listed.
            foreach (P2PTeam t in P2PProcessor.GetTeamsOfPeer(_thisPeer.p2pPeerID))
            {
                if (P2PProcessor.GetNetworkTypeFromTeam(t.CustomData) == NetworkType.Filesharing)
                {
                    // Set on the team before the FSNetwork is built from it, so a network loaded
                    // while syncing is stopped does not watch its folder.
                    t.WatchFolder = !_syncingStopped;

                    FSNetwork fsNetwork = new FSNetwork(t);

                    if (fsNetwork != null)
                    {
                        AddFSNetworktoList(fsNetwork, false);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// add a filesharing network to service
        /// </summary>
        /// <param name="networkToAdd">network to add</param>
        /// <param name="refreshGUI">if true refresh GUI cache; otherwise no refresg GUI cache</param>
        /// <returns>true, if the network has been added successfully; otherwise false</returns>
        public bool AddFSNetworktoList(FSNetwork networkToAdd, bool refreshGUI)
        {
            // Recreates the list when it is null. A network whose NetworkID is already listed is
            // rejected with false and causes no GUI refresh; with "A1" in the list, adding another
            // network with NetworkID "A1" leaves the list unchanged.
            if (_fsNetworks == null) _fsNetworks = new ArrayList();

            _infoLog.WriteTrace("Add FSNetwork to list: " + networkToAdd.NetworkName);

            // we only accept networks with a new id
            lock (_fsNetworks.SyncRoot)
            {
                foreach (FSNetwork fsNetwork in _fsNetworks)
                {
                    if (fsNetwork.NetworkID == networkToAdd.NetworkID)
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
                _infoLog.WriteTrace("GUICache.Refresh (outlook: false, filesharing: true)");
                _guiCache.Refresh(false, true);
            }
            return true;
        }

        /// <summary>
        /// remove a filesharing network from service
        /// </summary>
        /// <param name="networkID">id of network to remove</param>
        /// <param name="refreshGUI">if true refresh GUI cache; otherwise no refresg GUI cache</param>
        /// <returns>true, if the network has been removed successfully; otherwise false</returns>
        public bool RemoveFSNetworkFromList(string networkID, bool refreshGUI)
        {
            // invalid network id
            if (networkID == "")
            {
                return false;
            }

            // A null id passes the empty-string check above, but GetFSNetworkByID returns null for
            // it, so the method still returns false without touching the list or the cache.
            FSNetwork fsNetwork = GetFSNetworkByID(networkID);

            // network has been found in service list
            if (fsNetwork != null)
            {
                _infoLog.WriteTrace("Remove FSNetwork from list:" + fsNetwork.NetworkName);
                // ArrayList.Remove deletes the first element equal to the object the lookup just
                // returned, so exactly that entry leaves the list.
                lock (_fsNetworks.SyncRoot)
                {
                    _fsNetworks.Remove(fsNetwork);
                }
                if (refreshGUI)
                {
                    _guiCache.Refresh(false, true);
                }
                return true;
            }
            //network not found in service list

            return false;
        }

        /// <summary>
        /// add a Outlook network to service
        /// </summary>
        /// <param name="networkToAdd">network to add</param>
        /// <param name="refreshGUI">if true refresh GUI cache; otherwise no refresg GUI cache</param>
        /// <returns>true, if the network has been added successfully; otherwise false</returns>
        public bool AddOLNetworktoList(OLNetwork networkToAdd, bool refreshGUI)
        {
            // Same contract as AddFSNetworktoList for OL networks, except that the duplicate check
            // and the add sit in one lock block, and a refresh touches only the OL side of the GUI
            // cache.
            if (_olNetworks == null) _olNetworks = new ArrayList();

            _infoLog.WriteTrace("Add OLNetwork to list: " + networkToAdd.NetworkName);

            // we only accept networks with a new id 
            lock (OLNetworks.SyncRoot)
            {
                foreach (OLNetwork olNetwork in OLNetworks)
                {
                    if (olNetwork.NetworkID == networkToAdd.NetworkID)
                    {
                        return false;
                    }
                }
                OLNetworks.Add(networkToAdd);
            }

            if (refreshGUI)
            {
                _infoLog.WriteTrace("GUICache.Refresh (outlook: true, filesharing: false)");
                GUICache.Refresh(true, false);
            }
            return true;
        }

        #region Network-Collections get
        /// <summary>
        /// get a filesharing network from service based on ID
        /// </summary>
        /// <param name="strRequestedNetworkID">id of requested network</param>
        /// <returns>the requested network or null, if the requested network is not service</returns>
        public FSNetwork GetFSNetworkByID(string strRequestedNetworkID)
        {
            // Null or empty ids return null at once. Otherwise the first network with an equal
            // NetworkID (ordinal string equality) is returned, or null when none matches.
            if (strRequestedNetworkID == null || strRequestedNetworkID == String.Empty)
            {
                return null;
            }

            FSNetwork _fsNetwork = null;

            lock (_fsNetworks.SyncRoot)
            {
                foreach (FSNetwork fsNetwork in _fsNetworks)
                {
                    if (fsNetwork.NetworkID == strRequestedNetworkID)
                    {
                        _fsNetwork = fsNetwork;
                        break;
                    }
                }
            }

            return _fsNetwork;
        }

        /// <summary>
        /// get a outlook network from service based on ID
        /// </summary>
        /// <param name="strRequestedNetworkID">id of requested network</param>
        /// <returns>the requested network or null, if the requested network is not service</returns>
        public OLNetwork GetOLNetworkByID(string strRequestedNetworkID)
        {
            // Unlike GetFSNetworkByID there is no early return for null or empty ids; they are
            // compared like any other value and find a network only if one has that same
            // NetworkID, otherwise null comes back.
            OLNetwork _olNetwork = null;

            lock (_olNetworks.SyncRoot)
            {
                foreach (OLNetwork olNetwork in _olNetworks)
                {
                    if (olNetwork.NetworkID == strRequestedNetworkID)
                    {
                        _olNetwork = olNetwork;
                        break;
                    }
                }
            }

            return _olNetwork;
        }
        #endregion

        /// <summary>
        /// Turns received invitations into invited FS networks. Invitations without team name or
        /// custom data are logged and left alone; names of the form "Deleted." followed by a digit,
        /// and FS invitations whose FSNetwork fails to load, are collected and deleted after the
        /// scan; FS invitations for a network id already listed are skipped; invitations of other
        /// network types are not touched.
        /// </summary>
        private void CheckOpenInvitations()
        {
            // wait till peer file has been processed
            if (P2PProcessor == null)
                return;

            // delete the invitations which can not be processed because of missing informations, e.g. teamname or customdata
            ArrayList invProblems = new ArrayList();
            foreach (P2PInvitation inv in P2PProcessor.GetReceivedInvitations())
            {
                // invitation has no teamname -> report in log and ignore invitation
                if (inv.TeamName == null || inv.TeamName == "" || inv.TeamCustomData == null || inv.TeamCustomData == "")
                {
                    _infoLog.Write("Invalid invitation: TeamName or TeamCustomData is empty! -> Ignore invitation", true);
                    // next conversion!
                    continue;
                }

                // delete old teams in which the peer has been removed from the sender
                int posSep = inv.TeamName.IndexOf(".");
                // IndexOf finds the first dot; the prefix up to and including it must be exactly
                // "Deleted." and the next character a digit. For "Deleted.7Team" posSep is 7,
                // Substring(0, 8) is "Deleted." and '7' is a digit, so the invitation is deleted;
                // "Deleted.Team" fails the digit test and is processed normally.
                if (posSep > 0 && inv.TeamName.Substring(0, posSep + 1) == "Deleted." &&
                    inv.TeamName[posSep + 1] >= '0' && inv.TeamName[posSep + 1] <= '9')
                {
                    invProblems.Add(inv);
                    continue;
                }

                // check available invitations
                // if type is filesharing check if invitation filsharing network already exists
                if (P2PProcessor.GetNetworkTypeFromTeam(inv.TeamCustomData) == NetworkType.Filesharing)
                {
                    // Building the FSNetwork from the invitation doubles as the validity test: if
                    // it cannot load, the invitation is queued for deletion instead of being
                    // listed.
                    FSNetwork fsNetwork = new FSNetwork(inv);
                    if (fsNetwork.Loaded == false)
                    {
                        // delete invitations causing errors during loading
                        invProblems.Add(inv);
                        continue;
                    }

                    bool exists = false;
                    lock (_fsNetworks.SyncRoot)
                    {
                        foreach (FSNetwork fsNW in _fsNetworks)
                        {
                            if (fsNW.NetworkID == fsNetwork.NetworkID)
                            {
                                exists = true;
                                break;
                            }
                        }
                    }

                    // add invitation only, if group doesnt exists
                    if (!exists)
                    {
                        // The new network enters the list directly, without AddFSNetworktoList and
                        // without a GUI refresh; InitNetworks refreshes the cache after this
                        // method returns.
                        lock (_fsNetworks.SyncRoot)
                        {
                            _fsNetworks.Add(fsNetwork);
                        }
                    }
                    continue;
                }
            }
            // delete invalid invitations
            foreach (P2PInvitation inv in invProblems)
            {
                _infoLog.WriteTrace("Delete invalid invitation to team: " + inv.TeamName);
                // Deletion happens only after the loop over GetReceivedInvitations has finished.
                inv.Delete();
            }
        }

        /// <summary>
        /// Concatenates ConfigPath, a separator, "FSNetworkPrivate " with a trailing space, the id
        /// and ".xml"; for id "42" the result is "&lt;config&gt;/FSNetworkPrivate 42.xml".
        /// </summary>
        public string GetFSNetworkPrivateFileByID(string networkID)
        {
            return _iniData.ConfigPath + Path.DirectorySeparatorChar + "FSNetworkPrivate " + networkID + ".xml";
        }

        /// <summary>
        /// save peer information and create a new user account
        /// </summary>
        /// <param name="newUser">unused1</param>
        /// <param name="userName">user name</param>
        /// <param name="emailAddress">email address</param>
        /// <returns>true, if the peer-file has been saved successfully; otherwise false</returns>
        public bool SavePeerInfo(bool newUser, string userName, string emailAddress)
        {
            // Creates a fresh identity: new GUID strings for peer and user ids, the device name as
            // peer name, and the processor's PeerUniqueId as p2pPeerID, so Init must have created
            // the processor. The peer is written only to the primary peer file; the next InitUser
            // copies it to the .bak file. Returns true once written; a failure surfaces as an
            // exception from the calls, not as false.
            string peerId = Guid.NewGuid().ToString();
            string userId = Guid.NewGuid().ToString();
            string peerName = Utilities.GetDeviceName();

            _infoLog.WriteTrace("SNThisPeer( expertMode: " + false.ToString()
                + ", useIntegrated: " + true.ToString()
                + ", userName: " + userName
                + ", userID: " + userId
                + ", peerName: " + peerName
                + ", peerID: " + peerId
                + ", password: "
                + ", emailAddress: " + emailAddress + " )");

            _thisPeer = new SNThisPeer(false, true, userName, userId, peerName, peerId, emailAddress);
            _thisPeer.p2pPeerID = P2PProcessor.PeerUniqueId;

            // RemoveLastSlash drops a trailing separator from ConfigPath before one is added, so a
            // config path ending in a slash does not yield a doubled separator.
            string peerFilePath =
                Utilities.RemoveLastSlash(_iniData.ConfigPath) + Path.DirectorySeparatorChar + PeerFileName;

            _infoLog.WriteTrace("ThisPeer.WriteToXmlFile( path: " + peerFilePath + " )");
            _thisPeer.WriteToXmlFile(peerFilePath);

            return true;
        }

        /// <summary>
        /// restart the file sync service
        /// </summary>
        public void RestartSyncing()
        {
            // Restarts every listed FS network while holding the list lock, then clears the
            // stopped flag and raises AppSyncStatusChanged; OL networks are not touched.
            // StartSyncing forwards here, so starting and restarting behave the same.
            if (_fsNetworks != null)
            {
                lock (_fsNetworks.SyncRoot)
                {
                    foreach (FSNetwork fsNetwork in _fsNetworks)
                    {
                        fsNetwork.RestartSyncing();
                    }
                }
            }

            _syncingStopped = false;

            RaiseEventAppSyncStatusChanged();
        }

        /// <summary>
        /// stop the file sync service
        /// </summary>
        public void StopSyncing()
        {
            // Mirror of RestartSyncing: every FS network is stopped under the list lock before the
            // flag is set, so InitFSNetworks run afterwards also loads teams with WatchFolder
            // false.
            if (_fsNetworks != null)
            {
                lock (_fsNetworks.SyncRoot)
                {
                    foreach (FSNetwork fsNetwork in _fsNetworks)
                    {
                        fsNetwork.StopSyncing();
                    }
                }
            }

            _syncingStopped = true;

            RaiseEventAppSyncStatusChanged();
        }

        /// <summary>
        /// start the file sync service
        /// </summary>
        public void StartSyncing()
        {
            RestartSyncing();
        }

        /// <summary>
        /// get the two letter short name for the current language
        /// this can be used to read a localized text from the language ini files
        /// </summary>
        /// <returns>current language as two letter language code</returns>
        public string GetActiveLanguageShort()
        {
            // Takes the first two characters of the first preferred language, e.g. "de-DE" gives
            // "de" and "en" gives "en"; CheckForUpdate uses it both in the query and to match
            // language nodes.
            return NSLocale.PreferredLanguages[0].Substring(0, 2);
        }

        /// <summary>
        /// show a message box indicating that the connection to our server is missing
        /// </summary>
        public void ShowNoConnectionDialog()
        {
            ShowMessage(L8n.LocalizedString("Key_ServerNotAvailable"), L8n.LocalizedString("Key_Error"));
        }

        /// <summary>
        /// Looks up the received invitation whose team name is networkName, an underscore and
        /// networkID, e.g. "Docs" and "17" give "Docs_17", the form GetNetworkIDFromTeamName splits
        /// again. Returns the child-node count of the managerFolders param in the invitation's
        /// custom data XML, or -1 when there is no invitation, the custom data is empty, the node
        /// is absent, or parsing fails.
        /// </summary>
        public int GetNumberFoldersOfInvitedNetwork(string networkName, string networkID)
        {
            string invitationCData = "";
            string invitationTeam = networkName + "_" + networkID;

            P2PInvitation invitation = P2PProcessor.GetReceivedInvitationbyTeamName(invitationTeam);

            if (invitation == null)
            {
                _infoLog.WriteTrace("LoadNetworkInfoFromInvitation: No invitation found for team: " + invitationTeam);
                return -1;
            }

            invitationCData = invitation.TeamCustomData;

            if (invitationCData != "")
            {
                // expect that the network exists on this peer
                XmlDocument customDataDoc = new XmlDocument();
                // A null XmlResolver stops LoadXml from fetching external DTDs or entities
                // referenced by the custom data.
                customDataDoc.XmlResolver = null;
                try
                {
                    customDataDoc.LoadXml(invitationCData);
                    XmlNode managerFoldersNode = customDataDoc.SelectSingleNode("/NetworkInfo/param[@name='managerFolders']");

                    if (managerFoldersNode != null)
                        return managerFoldersNode.ChildNodes.Count;
                    return -1;
                }
                catch (Exception e)
                {
                    _infoLog.Write("Error during GetNumberFoldersOfInvitedNetwork: " + e.ToString(), true);
                    return -1;
                }
            }

            return -1;
        }

        /// <summary>
        /// check if IDB export needs to be done
        /// </summary>
        /// <param name="networkID">requested networkID</param>
        /// <returns>true, if export is needed; otherwise false</returns>
        public bool InviteUsersNeedExport(string networkID)
        {
            return false;
        }

        /// <summary>
        /// update the list of the networks
        /// </summary>
        public void UpdateNetworkList()
        {
            // Rebuilds the FS network table from the GUI cache, not from _fsNetworks, so the cache
            // must be refreshed first, as InitNetworks does. The data source is created once and
            // cleared on each call; the delegate is created once around that same object, so
            // replacing TeamTableDataSource afterwards would leave the delegate holding the old
            // one.
            if (null == TeamTableDataSource) TeamTableDataSource = new TeamTableDataSource();

            TeamTableDataSource.Items.Clear();

            // Holds the cache list's lock while copying, so the table receives the entries as they
            // stand at that moment.
            lock (_guiCache.FilesharingNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork networkData in _guiCache.FilesharingNetworks)
                {
                    TeamTableDataSource.Items.Add(networkData);
                }
            }

            if (null == TeamTableDelegate) TeamTableDelegate = new TeamTableDelegate(TeamTableDataSource);
        }
        
        /// <summary>
        /// update the list of the network peers/members
        /// </summary>
        public void UpdateMemberList(string networkId)
        {
            // Refreshes the whole GUI cache, then fills the member table for one network: its
            // peers first, then one placeholder row per sent invitation to that network whose
            // recipient matches no peer's InvitedEmail. If the network id is not in the cache, the
            // table keeps its previous rows.
            if (null == MemberTableDataSource) MemberTableDataSource = new MemberTableDataSource();

            GUICache.Refresh(true, true);

            GuiCacheNetwork network = GUICache.GetFSGuiCacheNetworkById(networkId);

            if (null != network)
            {
                MemberTableDataSource.Items.Clear();

                foreach (GuiCacheNetworkPeer peer in network.Peers)
                {
                    MemberTableDataSource.Items.Add(peer);
                }

                foreach (GuiCacheInvitation inv in GetSentInvitations())
                {
                    if (networkId == inv.NetworkID)
                    {
                        bool foundInCache = false;

                        foreach (GuiCacheNetworkPeer peer in network.Peers)
                        {
                            // The comparison lowercases both sides, so an invitation whose
                            // recipient differs from a peer's InvitedEmail only in letter case
                            // counts as already present and gets no placeholder row.
                            if (peer.InvitedEmail.ToLower() == inv.Recipient.ToLower())
                            {
                                foundInCache = true;
                                break;
                            }
                        }

                        if (!foundInCache)
                        {
                        	// Placeholder row: the recipient fills the name and invited-email
                        	// slots, the status text is the localized invited key, the role is
                        	// Role.Unknown and Invited is set to true.
                        	var peer = new GuiCacheNetworkPeer(inv.Recipient, "", "", L8n.LocalizedString("Key_Invited"), "", false, false, Role.Unknown, inv.Recipient, EditionType.Unknown, false);
                            peer.Invited = true;
                            MemberTableDataSource.Items.Add(peer);
                        }
                    }
                }
            }

            if (null == MemberTableDelegate) MemberTableDelegate = new MemberTableDelegate(MemberTableDataSource);
        }
        
        /// <summary>
        /// join an integrated network (fs or ol)
        /// </summary>
        /// <param name="networkID">id of network to join</param>
        /// <returns>id of joined network or null, if joining has failed</returns>
        public string JoinIntegratedNetwork(string networkID, string folderPath, bool defaultFolder, bool existingFolder)
        {
            // Returns the joined networkID on success, "" on failure and "-1" when an FS join call
            // succeeded but the network is still Invited or not loaded. OL networks are looked up
            // first; an id found in neither list returns "". After success only the cache side of
            // the joined kind is refreshed. JoinNetwork maps both "" and "-1" to false but rolls
            // back by leaving the team only for "".
            bool refreshFS = false, refreshOL = false;

            _infoLog.WriteTraceSection("JoinIntegratedNetwork ( networkID: " + networkID
                + ", folderPath: " + folderPath + ")");

            // check if requested network is an outlook group
            OLNetwork olNetwork = null;

            FSNetwork fsNetwork = null;

            olNetwork = GetOLNetworkByID(networkID);

            // requested network is a FS Network
            if (olNetwork == null)
            {
                fsNetwork = GetFSNetworkByID(networkID);
                if (fsNetwork == null)
                {
                    this._infoLog.WriteTraceSection("Network to join could not be found in network collections!");
                    return "";
                }

                // create 
                folderPath = CreateFSFolder(defaultFolder, existingFolder, fsNetwork.NetworkName, folderPath);
                // The folder is resolved and created before joining; CreateFSFolder returns the
                // path even when creating the directory failed.
                bool ret = fsNetwork.JoinFSNetwork(folderPath);

                // Still Invited or not loaded after the join call: a false join result removes the
                // network from the list with a GUI refresh and returns "", a true result keeps it
                // listed and returns "-1".
                if (fsNetwork.Status == NetworkStatus.Invited || fsNetwork.Loaded == false)
                {
                    if (ret == false)
                    {
                        this.RemoveFSNetworkFromList(fsNetwork.NetworkID, true);
                        return "";
                    }
                    else
                    {
                        return "-1";
                    }
                }

                refreshFS = true;
                if (this._iniData.Shortcuts)
                {
                    // create folder link
                }
            }
            else
            {
                // OL branch: a network still Invited or not loaded returns "" whether or not the
                // join call succeeded; only a failed call cleans up, calling Remove when no team
                // id was assigned yet (P2PTeamID 0) and then dropping the network from the list.
                bool ret = olNetwork.JoinIntegrated();


                if (olNetwork.Status == NetworkStatus.Invited || olNetwork.Loaded == false)
                {
                    if (ret == false)
                    {
                        // failure during joining
                        if (olNetwork.P2PTeamID == 0)
                        {
                            olNetwork.Remove();
                        }
                        this.RemoveOLNetworkFromList(olNetwork.NetworkID, true);
                    }
                    return "";
                }
                refreshOL = true;
            }

            _infoLog.WriteTrace("GUICache.Refresh(outlook: " + refreshOL + ", filesharing: " + refreshFS + ")");
            // Refreshes only the kind joined: an FS join passes (false, true), an OL join (true,
            // false).
            _guiCache.Refresh(refreshOL, refreshFS);
            refreshOL = refreshFS = false;

            return networkID;
        }

        public string CreateFSNetwork(string name, bool createDefaultFolder, bool useExistingFolder, string folderPath, long quotaSize, long currentSize, int quotaWarning, QuotaSizeLimitExceededAction quotaOversizeLimitAction)
        {
            // Creates or picks the folder, builds the FSNetwork with the quota settings and, when
            // it loads, adds it to the list with an FS cache refresh. Returns the new NetworkID,
            // or "-1" when the network failed to load; CreateNetwork turns "-1" into a failed
            // result without leaving the team.
            _infoLog.WriteTraceSection("CreateFSNetwork started!");
            // create folder
            folderPath = CreateFSFolder(createDefaultFolder, useExistingFolder, name, folderPath);

            _infoLog.WriteTrace("FSNetwork(networkName: " + name + ", folderPath: " + folderPath + ")");
            // create FSNetwork
            FSNetwork fsNetwork = new FSNetwork(name, folderPath, quotaSize, currentSize, quotaWarning, quotaOversizeLimitAction);
            if (!fsNetwork.Loaded)
            {
                _infoLog.Write("Error during creating network", true);
                return "-1";
            }

            _infoLog.WriteTrace("Instance of FSNetwork created!");

            // add FSNetwork to service
            AddFSNetworktoList(fsNetwork, true);

            _infoLog.WriteTrace("New FSNetwork added the network list");


            if (this._iniData.Shortcuts)
            {
                // create folderlink
            }

            return fsNetwork.NetworkID;
        }

        /// <summary>
        /// leave of a team (for the undo use case)
        /// </summary>
        /// <param name="teamName">name of team to leave</param>
        /// <returns>true, if the peer has been removed from the team</returns>
        public bool LeaveTeam(string teamName)
        {
            // False when the processor is absent or offline. Otherwise true only if the team is
            // found by name, a peer with a nonzero p2pPeerID is loaded and RemovePeer succeeds;
            // the && chain stops at the first failed check, so RemovePeer is never called for an
            // unknown team or unusable peer.
            if (P2PProcessor != null)
            {
                if (!this.P2PConnected)
                {
                    return false;
                }

                P2PTeam teamToLeave = P2PProcessor.GetTeambyName(teamName);
                return teamToLeave != null &&
                    this.ThisPeer != null &&
                    this.ThisPeer.p2pPeerID != 0 &&
                    P2PProcessor.RemovePeer(teamToLeave, this.ThisPeer.p2pPeerID);

            }
            return false;
        }

        /// <summary>
        /// With createDefaultFolder the path is the Personal folder, "Documents" and the network
        /// name, e.g. Personal "/home/u" and name "Team" give "/home/u/Documents/Team"; otherwise
        /// knownPath is used unchanged. The directory is created when absent; a creation error is
        /// only logged, and the path is returned either way, so callers continue with a folder that
        /// may not exist.
        /// </summary>
        private string CreateFSFolder(bool createDefaultFolder, bool useExistingFolder, string name, string knownPath)
        {
            string path = String.Empty;

            // create default folder
            if (createDefaultFolder)
            {
                path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "Documents");
                path = path + Path.DirectorySeparatorChar + name;
            }
            else
            {
                path = knownPath;
            }

            // creator path if neccessary
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                _infoLog.Write("Error creating directory " + path + " :" + ex.ToString(), true);
            }
            return path;
        }


        /// <summary>
        /// check the path of Filesharing networks if it can be used
        /// </summary>
        /// <param name="invitedAs">the users role because of the invitation</param>
        /// <param name="name">the network name</param>
        /// <param name="path">the path selected by the user</param>
        /// <returns>OK or warning</returns>
        public ErrorIO.ID CheckDefaultFSPath(Role invitedAs, string name, ref string path)
        {
            // Overwrites the path argument with the default location (Personal folder,
            // "Documents", name) and reports on it: OK when it does not exist; NotEmptyFolder when
            // it exists, the role is Guest and it holds files at its top level;
            // DefaultFSPathExists when it exists in any other case. Directory.GetFiles is not
            // recursive, so a Guest folder holding only subfolders counts as empty.
            path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "Documents");
            path = path + Path.DirectorySeparatorChar + name;

            if (Directory.Exists(path))
            {
                if (invitedAs == Role.Guest && Directory.GetFiles(path).Length != 0)
                    return ErrorIO.ID.NotEmptyFolder;

                return ErrorIO.ID.DefaultFSPathExists;
            }
            else return ErrorIO.ID.OK;
        }


        /// <summary>
        /// return the default folder path for file sync folders
        /// </summary>
        /// <returns></returns>
        public string GetDefaultFSFoldersPath()
        {
            // Same base folder that CreateFSFolder and CheckDefaultFSPath use, without the network
            // name appended.
            return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "Documents");
        }


        /// <summary>
        /// Common dialog call
        /// </summary>
        /// <param name="informativeMessage">informative message</param>
        /// <param name="messageText">optional message text, default is the localized text for "attention"</param>
        /// <param name="question">indicates if there should be a button for Yes/No, default is false</param>
        /// <param name="customButton1">custom button 1, overrides Yes button</param>
        /// <param name="customButton2">custom button 2, overrides No button</param>
        /// <param name="customButton3">custom button 3</param>
        /// <returns></returns>
        public nint ShowMessage(string informativeMessage, string messageText = null, bool question = false, string customButton1 = null, string customButton2 = null, string customButton3 = null)
        {
            // Runs a modal warning alert and returns the RunModal result, which callers compare
            // with DialogResult values. The title falls back to the localized attention text when
            // messageText is null or empty. Without question no button is added, so NSAlert shows
            // its single default button; with question it adds Yes and No, each replaceable by a
            // non-empty custom label, plus customButton3 when it is not null.
            var alert = new NSAlert
            {
                AlertStyle = NSAlertStyle.Warning,
                MessageText = string.IsNullOrEmpty(messageText) ? L8n.LocalizedString("Key_Attention") : messageText,
                InformativeText = informativeMessage
            };

            if (question)
            {
                alert.AddButton(string.IsNullOrEmpty(customButton1) ? L8n.LocalizedString("Key_Yes") : customButton1);
                alert.AddButton(string.IsNullOrEmpty(customButton2) ? L8n.LocalizedString("Key_No") : customButton2);

                if (customButton3 != null) alert.AddButton(customButton3);
            }

            return alert.RunModal();
        }


        public nint ShowQuestion(string informativeMessage, string messageText = null, string customButton1 = null, string customButton2 = null, string customButton3 = null)
        {
            // ShowMessage with question set to true, passing every label through unchanged.
            return ShowMessage(informativeMessage, messageText, true, customButton1, customButton2, customButton3);
        }

       
        /// <summary>
        /// Yes/No alert with an accessory view from the Main storyboard that lets the user pick one
        /// of two options. A Yes answer is replaced by Option1 when SelectedOption is 1 and by
        /// Option2 otherwise; any other answer is returned as it is. RemoveNetwork treats Option2
        /// as delete for all members, and RemovePeerFromNetwork maps Option1 to removing the device
        /// and Option2 to removing the user.
        /// </summary>
        public nint ShowTwoOptions(string informativeMessage, string option1Text, string option2Text)
        {
            var alert = new NSAlert
            {
                AlertStyle = NSAlertStyle.Warning,
                MessageText = L8n.LocalizedString("Key_Attention"),
                InformativeText = informativeMessage
            };

            var storyboard = NSStoryboard.FromName("Main", null);
            var viewController = storyboard.InstantiateControllerWithIdentifier("TwoOptionsViewController") as TwoOptionsViewController;
            viewController.Option1Text = option1Text;
            viewController.Option2Text = option2Text;

            alert.AccessoryView = viewController.View;

            // Layout is called after AccessoryView is assigned, so the alert lays itself out with
            // the option view already in place.
            alert.Layout();
            alert.AddButton(L8n.LocalizedString("Key_Yes"));
            alert.AddButton(L8n.LocalizedString("Key_No"));

            var answer = alert.RunModal();

            if (answer == DialogResult.Yes)
            {
                if (viewController.SelectedOption == 1)
                    answer = DialogResult.Option1;
                else
                    answer = DialogResult.Option2;

            }

            return answer;
        }

        /// <summary>
        /// Maps the overlap test of _IsFSFolderSynchronized to FolderAlreadyWatched or OK.
        /// </summary>
        public ErrorIO.ID IsFSFolderSynchronized(string path)
        {
            if (_IsFSFolderSynchronized(path))
                return ErrorIO.ID.FolderAlreadyWatched;

            return ErrorIO.ID.OK;
        }

        /// <summary>
        /// check available file sync folders
        /// </summary>
        /// <param name="folderPath">the folder to check</param>
        /// <returns>true, if found; otherwise false</returns>
        private bool _IsFSFolderSynchronized(string folderPath)
        {
            // True when folderPath and the folder of any FS or OL network lie inside one another
            // or are equal. Both sides are trimmed and made to end with a separator before the
            // StartsWith tests, which keeps sibling names apart: with a network at "/d/Team",
            // "/d/Team/sub" and "/d" both match, but "/d/Team2" does not, because "/d/Team2/" does
            // not start with "/d/Team/". A blank path returns false; networks without a folder
            // path are skipped. StartsWith compares case-sensitively here.
            string pathToCheck = folderPath.Trim();
            // empty path?
            if (pathToCheck == "")
            {
                return false;
            }

            // add separator at the end of the path name if needed
            if (pathToCheck[pathToCheck.Length - 1] != Path.DirectorySeparatorChar)
            {
                pathToCheck += Path.DirectorySeparatorChar;
            }

            // check for all filesharing networks
            if (_fsNetworks != null)
            {
                lock (_fsNetworks.SyncRoot)
                {
                    foreach (FSNetwork fsNetwork in _fsNetworks)
                    {
                        if (fsNetwork.FileSharingPath != null && fsNetwork.FileSharingPath != "")
                        {
                            string netPath = fsNetwork.FileSharingPath.Trim();

                            // add separator at the end of the path name if needed
                            if (netPath[netPath.Length - 1] != Path.DirectorySeparatorChar)
                            {
                                netPath += Path.DirectorySeparatorChar;
                            }

                            if (pathToCheck.StartsWith(netPath) || netPath.StartsWith(pathToCheck))
                            {
                                return true;
                            }

                        }
                    }
                }
            }

            // check for all outlook networks
            if (_olNetworks != null)
            {
                lock (_olNetworks.SyncRoot)
                {
                    foreach (OLNetwork olNetwork in _olNetworks)
                    {
                        if (olNetwork.FileSharingPath != null && olNetwork.FileSharingPath != "")
                        {
                            string netPath = olNetwork.FileSharingPath.Trim();

                            // add separator at the end of the path name if needed
                            if (netPath[netPath.Length - 1] != Path.DirectorySeparatorChar)
                            {
                                netPath += Path.DirectorySeparatorChar;
                            }

                            if (pathToCheck.StartsWith(netPath) || netPath.StartsWith(pathToCheck))
                            {
                                return true;
                            }
                        }

                    }
                }
            }

            // folder is not shared
            return false;
        }
        /// <summary>
        /// Strips trailing separators, trims, then appends a separator and the name, returning the
        /// result through resPath; e.g. "/d/Sync/" and "Team" give "/d/Sync/Team". Returns
        /// DefinedFSPathExists when that folder already exists, OK otherwise.
        /// </summary>
        public ErrorIO.ID CheckNewFSPathForFSNetwork(string path, string name, ref string resPath)
        {
            // add separator at the end of the path name if needed
            path = path.TrimEnd(Path.DirectorySeparatorChar);
            resPath = path.Trim();
            resPath += Path.DirectorySeparatorChar + name;

            if (Directory.Exists(resPath))
                return ErrorIO.ID.DefinedFSPathExists;
            else return ErrorIO.ID.OK;
        }

        /// <summary>
        /// check the path of Filesharing networks if it can be used
        /// </summary>
        /// <param name="invitedAs">the users role because of the invitation</param>
        /// <param name="path">the path selected by the user</param>
        /// <param name="name">the network name</param>
        /// <param name="useExisting">indicates if a new path or an existing folder should be used</param>
        /// <returns>OK or the error result</returns>
        public ErrorIO.ID CheckFSPathForFSNetwork(Role invitedAs,  string path, string name, bool useExisting)
        {
            // hard disk doesn't exist
            if (!Directory.Exists(path))
                return ErrorIO.ID.PathNotExists;

            // add separator at the end of the path name if needed
            path = path.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            // Checks run in a fixed order and the first failing one decides the result: the given
            // path must exist, then reserved folders, drive root, network drives, overlap with
            // sync folders, the app's own file sharing path, existence for an existing folder, and
            // emptiness for guests. The candidate is the path with one trailing separator, plus
            // the name and another separator when a new folder is wanted; "/d/Sync/", "Team" and
            // useExisting false give path "/d/Sync" and candidate "/d/Sync/Team/".
            string pathToCheck = path.Trim();
            pathToCheck += Path.DirectorySeparatorChar;

            // path with the refix with he network name
            if (!useExisting)
                pathToCheck += name + Path.DirectorySeparatorChar;

            // check for al the folder that the user shuld not use
            string tempPath = "";
            // Exact matches against the System, ProgramFiles and Desktop special folders, each
            // with a separator appended to line up with the candidate's form, are refused.
            if ((pathToCheck == Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar) ||
                (pathToCheck == Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + Path.DirectorySeparatorChar) ||
                (pathToCheck == Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + Path.DirectorySeparatorChar) ||
                tempPath.StartsWith(pathToCheck) || pathToCheck.IndexOf(tempPath) > -1 && path.IndexOf("WELVAVIA") > 0)
                return ErrorIO.ID.NotSelectablePath;

            // the root directory
            if (useExisting && System.IO.Path.GetPathRoot(path) == path)
                return ErrorIO.ID.NotSelectablePath;

            // network share
            if (FileIO.IsNetworkShare(path) || FileIO.IsDriveRemote(path))
                return ErrorIO.ID.NotSelectablePath;

            // check sync folder
            if (_IsFSFolderSynchronized(pathToCheck))
            {
                // The overlap test uses the separator-terminated candidate, so a new subfolder
                // inside an existing sync folder, or a folder that would contain one, is refused.
                return ErrorIO.ID.FolderAlreadyWatched;
            }

            // forbidden path (portable application)
            if (_iniData.FileSharingPath.StartsWith(pathToCheck))
                return ErrorIO.ID.NotSelectablePath;

            // With useExisting the candidate itself must exist. For a guest, an existing candidate
            // with files at its top level is refused next; GetFiles does not look into subfolders.
            if (useExisting && !Directory.Exists(pathToCheck))
                return ErrorIO.ID.PathNotExists;

            // non-empty folder for guests
            if (invitedAs == Role.Guest && 
                Directory.Exists(pathToCheck) && Directory.GetFiles(pathToCheck).Length != 0)
                return ErrorIO.ID.NotEmptyFolder;

            return ErrorIO.ID.OK;
        }


        #region Statistics

        public void InsertStat(string key, string val)
        {
        }

        public void SaveStats()
        {
        }


        #endregion

        #region Account private

        /// <summary>
        /// check a network name for validity
        /// </summary>
        /// <param name="str">requested network name</param>
        /// <returns>OK if network name is valid; otherwise an error indicator</returns>
        public ErrorIO.ID CheckNetworkName(string str)
        {
            // Names must be 3 to 90 characters long and pass IsAlphaNumericI: "ab" fails, a
            // 90-character name passes the length test, 91 characters fail. A valid name is then
            // compared case-insensitively with OL names first and FS names second, so "team"
            // clashes with an existing "Team", and a name used in both lists reports
            // OLGroupNameExists.
            if (str.Length < 3
                || (str.Length > 90)
                || (WELVAVIA.X.Utilities.IsAlphaNumericI(str) == false))
            {

                return ErrorIO.ID.InvalidNetworkName;
            }

            if (_olNetworks == null && _fsNetworks == null)
            {
                // no networks available
                return ErrorIO.ID.OK;
            }

            if (_olNetworks != null)
            {
                lock (_olNetworks.SyncRoot)
                {
                    foreach (OLNetwork olNetwork in _olNetworks)
                    {
                        if (String.Compare(olNetwork.NetworkName, str, true) == 0)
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
                    foreach (FSNetwork fsNetwork in _fsNetworks)
                    {
                        if (String.Compare(fsNetwork.NetworkName, str, true) == 0)
                        {
                            return ErrorIO.ID.SFolderNameExists;
                        }
                    }
                }
            }

            return ErrorIO.ID.OK;
        }

    	/// <summary>
        /// get unpermitted filesharing operation from collection
        /// </summary>
        /// <returns>unpermitted operation or null, if no operation available</returns>
        public UnpermittedFileOperation GetUnpermittedFSOperation()
        {
            // Takes entries from the queue until one is returned or the queue runs dry (null).
            // Rename and Move entries are held in locals and merged with the next Add: the Add's
            // path becomes NewFullFilename of a new Rename (preferred) or Move built from the held
            // file names. A queue of Rename "old.txt" then Add "new.txt" yields one Rename from
            // old.txt to new.txt. Held entries live only for this call, so one still held when
            // another case returns is dropped.
            UnpermittedFileOperation tempFileOp = null;
            bool hasRename = false, hasMove = false;
            string renameFileName = "", renameFullFileName = "";
            string moveFileName = "", moveFullFileName = "";
            tempFileOp = _unpermittedOperations.GetNextFileOperation();

            // find recursive with eventually prending entries (rename or move)
            while (tempFileOp != null)
            {
                // A second Rename before an Add replaces the held names of the first; the same
                // holds for Move.
                switch (tempFileOp.Type)
                {
                    // remember rename operation and continue
                    case SyncFileOperation.RenameOperation:
                        hasRename = true;
                        renameFileName = tempFileOp.Filename;
                        renameFullFileName = tempFileOp.FullFilename;
                        tempFileOp = _unpermittedOperations.GetNextFileOperation();
                        break;

                    // remember move operation and continue
                    case SyncFileOperation.MoveOperation:
                        hasMove = true;
                        moveFileName = tempFileOp.Filename;
                        moveFullFileName = tempFileOp.FullFilename;
                        tempFileOp = _unpermittedOperations.GetNextFileOperation();
                        break;

                    // process add operation
                    case SyncFileOperation.AddOperation:
                        // handle according to pending entries
                        if (hasRename)
                        {
                            // change operation into rename operation
                            UnpermittedFileOperation tempRenameFileOp =
                                new UnpermittedFileOperation(SyncFileOperation.RenameOperation,
                                    tempFileOp.Folder, renameFileName, renameFullFileName, tempFileOp.TeamID);

                            // The merged Rename takes folder and team id from the Add and its old
                            // names from the held Rename; the held state is then cleared.
                            tempRenameFileOp.NewFullFilename = tempFileOp.FullFilename;
                            hasRename = false;
                            renameFileName = "";
                            renameFullFileName = "";
                            return tempRenameFileOp;
                        }
                        if (hasMove)
                        {
                            // change operation into move operation
                            UnpermittedFileOperation tempMoveFileOp =
                                new UnpermittedFileOperation(SyncFileOperation.MoveOperation,
                                    tempFileOp.Folder, moveFileName, moveFullFileName, tempFileOp.TeamID);
                            tempMoveFileOp.NewFullFilename = tempFileOp.FullFilename;
                            hasMove = false;
                            moveFileName = "";
                            moveFullFileName = "";
                            return tempMoveFileOp;

                        }
                        // return add operation if file or directory does exist
                        if (System.IO.File.Exists(tempFileOp.FullFilename))
                            return tempFileOp;
                        // An Add with nothing held is returned only while its path exists as a
                        // file or a directory; otherwise it is dropped and the loop continues.
                        if (System.IO.Directory.Exists(tempFileOp.FullFilename))
                            return tempFileOp;
                        // get next opertion otherwise
                        tempFileOp = _unpermittedOperations.GetNextFileOperation();

                        break;

                    // udelete operation, always return
                    case SyncFileOperation.DeleteOperation:
                        // Delete, Modify and both quota entries are returned as they are, even
                        // while a Rename or Move is held.
                        return tempFileOp;

                    // modify operation, always return
                    case SyncFileOperation.ModifyOperation:
                        return tempFileOp;

                    // remove readonly attributes, return if file exits
                    case SyncFileOperation.UnsetReadOnlyOperation:
                        // UnsetReadOnly is returned only while a file exists at the path; a
                        // directory path does not count here.
                        if (File.Exists(tempFileOp.FullFilename))
                            return tempFileOp;
                        // get next opertion otherwise
                        tempFileOp = _unpermittedOperations.GetNextFileOperation();

                        break;

                    case SyncFileOperation.QuotaSizeWarning:
                        return tempFileOp;

                    case SyncFileOperation.QuotaSizeExceeded:
                        return tempFileOp;

                    // Types not listed above are dropped and the next entry is taken.
                    default:
                        // undefined operation, ignore
                        tempFileOp = _unpermittedOperations.GetNextFileOperation();
                        break;
                }
            }

            // Reached only when the queue is exhausted, so the value returned here is null.
            return tempFileOp;
        }

       
        /// <summary>
        /// get unpermitted outlook operation from collection
        /// </summary>
        /// <returns>unpermitted operation or null, if no operation available</returns>
        public UnpermittedOutlookOperation GetUnpermittedOLOperation()
        {
            // Passes the next OL entry through without any of the merging or existence checks used
            // for file operations.
            return _unpermittedOperations.GetNextOutlookOperation();
        }

        /// <summary>
        /// get Outlook network by team id
        /// </summary>
        /// <param name="teamID">teamID</param>
        /// <returns>the network or null if with the provided teamID does not found</returns>
        public OLNetwork GetOLNetworkFromTeamID(ulong teamID)
        {
            // Linear search by P2PTeamID under the list lock; returns the first match or null.
            lock (OLNetworks.SyncRoot)
            {
                foreach (OLNetwork network in OLNetworks)
                {
                    if (network.P2PTeamID == teamID)
                        return network;
                }
            }

            return null;
        }

        /// <summary>
        /// get filesharing network by team id
        /// </summary>
        /// <param name="teamID">teamID</param>
        /// <returns>the network or null if with the provided teamID does not found</returns>
        public FSNetwork GetFSNetworkFromTeamID(ulong teamID)
        {
            // Same search over FS networks: first network with the team id, or null.
            lock (FSNetworks.SyncRoot)
            {
                foreach (FSNetwork network in FSNetworks)
                {
                    if (network.P2PTeamID == teamID)
                        return network;
                }
            }

            return null;
        }

        #endregion

        public void CloseMessageToGUI(UserNotification.MessageType type, string customParameter1, string customParameter2)
        {
            _guiCache.CloseUserNotification(type, customParameter1, customParameter2);
        }


        public void ShowUserNotification(string msg)
        {
            // Shortcut for an info message with an OK button, timer off with time 1, empty custom
            // parameters, black text and no modality.
            ShowUserNotification(UserNotification.MessageType.ShowInfo, msg,
                    UserNotification.NotificationButtons.OK, false, 1, "", "", NSColor.Black, false);
        }

        /// <summary>
        /// add a user notification to the GUI cache
        /// </summary>
        /// <param name="timerEnabled">indicates if the message will be closed after a specified time interval, default: false</param>
        /// <param name="timeVisible">time to be displayed (only used if timerEnabled = true), default: 1</param>
        /// <param name="customParameter1">default: ""</param>
        /// <param name="customParameter2">default: ""</param>
        /// <param name="msgColor">the color of the message, default: Black</param>
        /// <param name="modal">indicates if the message should be modal, default: false</param>
        public void ShowUserNotification(UserNotification.MessageType type, string msg,
                UserNotification.NotificationButtons buttons, bool timerEnabled, int timeVisible,
                string customParameter1, string customParameter2, NSColor msgColor, bool modal)
        {
            // The UserNotification constructor takes message, buttons and type in that order,
            // unlike this method's type, message, buttons, so the arguments are reordered here.
            _guiCache.AddUserNotificationToGUICache(new UserNotification(msg, buttons, type,
                timerEnabled, timeVisible, msgColor, customParameter1, customParameter2, modal));
        }

        /// <summary>
        /// get the networkID from the teamname, see also P2PProcessor.GetNetworkID()
        /// </summary>
        /// <param name="name">teamname, format teamname = "teamname_networkid"</param>
        /// <returns>as string formated networkid</returns>
        public string GetNetworkIDFromTeamName(string name)
        {
            int pos;
            // Returns the text after the last underscore: "My_Team_42" gives "42", "Team_" gives
            // "", and a name without an underscore gives "". It reverses the name_id form built in
            // GetNumberFoldersOfInvitedNetwork.
            pos = name.LastIndexOf('_');

            if (pos != -1)
                return name.Substring(pos + 1);

            return "";
        }

        public void FSNetworkRemoved(string networkID)
        {
        }

        public void ReadAllPeerInfo(ulong peerID, ulong teamID)
        {
            // For every FS network that is not merely Invited and whose team id matches, rereads
            // its peers and checks its invitations; the FS side of the GUI cache is refreshed when
            // at least one network matched. OL networks are not scanned.
            bool refreshOL = false, refreshFS = false;

            //check FSNetworks
            if (FSNetworks != null)
            {
                lock (FSNetworks.SyncRoot)
                {
                    foreach (FSNetwork net in FSNetworks)
                    {
                        if (net.Status == NetworkStatus.Invited)
                            continue;

                        if (net.P2PTeamID == teamID)
                        {
                            net.ReadAllPeerInfo();
                            refreshFS = true;
                            net.CheckInvitations();
                        }
                    }
                }
            }

            if (refreshOL || refreshFS)
            {
                _guiCache.Refresh(refreshOL, refreshFS);
            }
        }

        public void RemovePeerFromSNCache(ulong p2pPeerID, ulong p2pTeamID)
        {
        }

        /// <summary>
        /// remove a network (FS or OL) from this peers network list
        /// called from the GUI
        /// </summary>
        /// <param name="name, netID, netType">identify the network</param>
        public void RemoveNetwork(string name, string netID, NetworkType netType, bool silent)
        {
            // insert usage stats
            if (netType == NetworkType.Filesharing)
                AppManager.Instance.InsertStat("RemoveFsNetwork", name);
            else
                AppManager.Instance.InsertStat("RemoveOlNetwork", name);
            // Calls InsertStat and SaveStats by network type around the removal; the removal
            // itself, with all dialogs, happens in RemoveNetwork(netID, silent).
            AppManager.Instance.SaveStats();

            // remove the network
            if (AppManager.Instance.RemoveNetwork(netID, silent))
            {
                if (netType == NetworkType.Filesharing)
                {
                    AppManager.Instance.InsertStat("RemoveFsNetworkSuccess", "true");
                }
                else
                {
                    AppManager.Instance.InsertStat("RemoveOlNetworkSuccess", "true");
                }
                AppManager.Instance.SaveStats();
            }
            else
            {
                if (netType == NetworkType.Filesharing)
                {
                    AppManager.Instance.InsertStat("RemoveFsNetworkSuccess", "false");
                }
                else
                {
                    AppManager.Instance.InsertStat("RemoveOlNetworkSuccess", "false");
                }
                AppManager.Instance.SaveStats();
            }
        }

        /// <summary>
        /// Remove a network from the networklist. Also leave or delete the network. 
        /// </summary>
        /// <param name="networkID">id of network to remove</param>
        /// <returns>true if the network has been removed</returns>
        public bool RemoveNetwork(string networkID, bool silent)
        {
            // Handles FS networks only: an id not in the FS list, including an OL network id, is
            // logged as not found and returns false. Offline returns false before any lookup. An
            // invited network is declined instead, which asks the user even when silent is set.
            if (!this.P2PConnected)
            {
                return false;
            }

            nint resultCode = DialogResult.No;

            FSNetwork curFSNetwork = null;
            curFSNetwork = GetFSNetworkByID(networkID);

            if (curFSNetwork != null)
            {
                if (curFSNetwork.Status == NetworkStatus.Invited)
                {
                    return this.DeclineInvitation(curFSNetwork.NetworkID);
                }

                // doDelete starts as silent: a silent call from a peer whose role allows deleting
                // deletes the network for everyone, even when other managers exist, while a silent
                // call without that right only leaves.
                bool doDelete = silent;
                string rtext = "";

                // A network without ThisPeer is treated like a role without delete rights.
                // soloManager is true when no other peer (different PeerID) is a manager; it picks
                // between a plain delete confirmation and the leave-or-delete choice.
                if (curFSNetwork.ThisPeer != null && this._fsPermissions[(int)curFSNetwork.ThisPeer.Role].DeleteNetworkAllowed)
                {
                    bool soloManager = true;
                    foreach (SNNetworkPeer p in curFSNetwork.Peers)
                    {
                        if (p.IsManager && p.PeerID != this._thisPeer.PeerID)
                        {
                            soloManager = false;
                            break;
                        }
                    }

                    if (!silent)
                    {
                        if (soloManager)
                        {
                            rtext = L8n.LocalizedString("Key_DeleteSFolderConfirm");
                            rtext = rtext.Replace("#NetworkName#", curFSNetwork.NetworkName);
                            rtext = rtext.Replace("#quot#", "\"");
                            resultCode = this.ShowQuestion(rtext, L8n.LocalizedString("Key_SFolderDelete"));
                            doDelete = true;
                        }
                        else
                        {
                            rtext = L8n.LocalizedString("Key_RemoveSFolder");
                            rtext = rtext.Replace("#NetworkName#", curFSNetwork.NetworkName);
                            rtext = rtext.Replace("#quot#", "\"");

                            string option1 = L8n.LocalizedString("Key_ForThisComputer");
                            string option2 = L8n.LocalizedString("Key_ForAllMembers");
                            resultCode = this.ShowTwoOptions(rtext, option1, option2);
                            // Option2 (for all members) deletes and Option1 leaves; a No answer
                            // keeps resultCode at No, so nothing happens below.
                            doDelete = resultCode == DialogResult.Option2;
                        }
                    }
                }
                else
                {
                    if (!silent)
                    {
                        rtext = L8n.LocalizedString("Key_LeaveSFolder");
                        rtext = rtext.Replace("#NetworkName#", curFSNetwork.NetworkName);
                        rtext = rtext.Replace("#quot#", "\"");
                        // Peers without delete rights can only leave, so doDelete is forced false
                        // below whatever silent says.
                        resultCode = this.ShowQuestion(rtext);
                    }

                    doDelete = false;
                }

                // Proceeds when silent or when the user gave any answer other than No: Yes for the
                // delete question, Option1 or Option2 for the two-option dialog.
                if (silent || resultCode != DialogResult.No)
                {
                    _infoLog.WriteTrace("Remove FSNetwork: " + curFSNetwork.NetworkName
                            + "(" + curFSNetwork.NetworkID + ")");

                    if (!doDelete)
                    {
                        // otherLogin stays true unless another peer in the network carries this
                        // device's email (case-insensitive); only in that case is the team id
                        // recorded in _leavedTeamIDs.
                        bool otherLogin = true;

                        foreach (SNNetworkPeer p in curFSNetwork.Peers)
                        {
                            // we are logged in with another user account if there is another peer with the same email address
                            if ((p.PeerID != this._thisPeer.PeerID)
                                    && (p.UserEmail.ToLower() == this._thisPeer.EmailAddress.ToLower()))
                            {
                                otherLogin = false;
                                break;
                            }
                        }

                        if (!otherLogin)
                        {
                            _leavedTeamIDs.Add(curFSNetwork.P2PTeamID);
                        }
                    }
                    else
                    {
                        // A delete records the NetworkID in _deletedNetworkIDs before
                        // DeleteOrLeave runs.
                        _deletedNetworkIDs.Add(curFSNetwork.NetworkID);
                    }

                    _infoLog.WriteTrace("FSNetwork.DeleteOrLeave( delete: " + doDelete.ToString() + ")");
                    // DeleteOrLeave's result becomes the return value; this method itself does not
                    // remove the network from _fsNetworks.
                    bool ret = curFSNetwork.DeleteOrLeave(doDelete);
                    _infoLog.WriteTrace("FSNetwork.DeleteOrLeave() done");

                    // remove peer favorite (if no other network has the same name)
                    RemoveFavoritesLink(curFSNetwork.NetworkName);

                    return ret;
                }
            }

            _infoLog.Write("RemoveNetwork. Network with ID: " + networkID + " not found!", true);
            return false;

        }

        /// <summary>
        /// decline an invitation
        /// </summary>
        /// <param name="networkID">requested network id</param>
        /// <returns>true, if invitation has been declined</returns>
        public bool DeclineInvitation(string networkID)
        {
            // Searches OL networks first, then FS. In either case the user is asked; only a Yes
            // answer followed by a successful decline removes the network from its list with a GUI
            // refresh and returns true. A No answer or a failed decline returns false and leaves
            // the network listed; an unknown id is logged.
            OLNetwork curOLNetwork = null;
            FSNetwork fsNetwork = null;

            curOLNetwork = GetOLNetworkByID(networkID);
            if (curOLNetwork != null)
            {
                string rtext = L8n.LocalizedString("Key_DeclineOLGroupInvite");
                if (this.ShowMessage(rtext, L8n.LocalizedString("Key_DeclineInvitation"),true) == DialogResult.Yes)
                {
                    if (curOLNetwork.DeclineInvitation())
                    {
                        RemoveOLNetworkFromList(networkID, true);
                        return true;
                    }
                }
                return false;
            }

            fsNetwork = GetFSNetworkByID(networkID);
            if (fsNetwork != null)
            {
                string rtext = L8n.LocalizedString("Key_DeclineSFolderInvite");
                if (this.ShowMessage(rtext, L8n.LocalizedString("Key_DeclineInvitation"), true) == DialogResult.Yes)
                {
                    if (fsNetwork.DeclineInvitation())
                    {
                        RemoveFSNetworkFromList(networkID, true);
                        return true;
                    }
                }
                return false;
            }

            _infoLog.Write("DeclineInvitation(networkID: " + networkID + ") Error: network not found",
                true);
            return false;
        }

        public void RemoveFavoritesLink(string linkName)
        {
        }
        #endregion

        /// <summary>
        /// Invite users to filesharing network and send the invitation to the server
        /// </summary>
        /// <param name="networkID">The network into which the users shall be invited</param>
        /// <param name="users">string array containing the users' Email addresses</param>
        /// <param name="emails">string array with error callbacks for each invitation</param>
        /// <returns> true if the invitation was sent successfully</returns>
        public ErrorIO.ID  InviteUsersToFSNetwork(string networkID, ArrayList users, ArrayList roles, ArrayList emails)
        {
            // Returns OK without any work for an empty user list, and CommonError when the network
            // or its P2P team is not found. Addresses are appended to emails when InvitePeer
            // returns false; an exception from InvitePeer sets InvitationFailed without adding the
            // address. The private network file is rewritten when an invitation record was added,
            // except when the loop returns early because the connection dropped.
            ErrorIO.ID returnValue = ErrorIO.ID.OK;
            _infoLog.WriteTraceSection("InviteUserToFSNetwork started");

            if (users.Count == 0)
            {
                _infoLog.WriteTrace("No user for inviting");
                return ErrorIO.ID.OK;
            }

            FSNetwork network = GetFSNetworkByID(networkID);

            if (network == null)
            {
                _infoLog.Write("Network with id: " + networkID + " not found", true);
                return ErrorIO.ID.CommonError; //erro can not found this network in this peer
            }

            P2PTeam team = P2PProcessor.GetTeam(network.P2PTeamID);
            if (team == null)
            {
                _infoLog.Write("Team with id: " + network.P2PTeamID.ToString() + " not found", true);
                return ErrorIO.ID.CommonError; //no such team
            }

            bool ownExists = false;
            // also invite the owner's own computers
            bool changed = false;
            InvitationOutgoing tempInvitation = null;
            // Ensures the network has an OwnComputers record; one is added, with this device's
            // role, only when none exists, and that alone marks the network as changed.
            foreach (InvitationOutgoing invitation in network.Invitations)
            {
                if (invitation.Type == InvitationOutgoing.InvitationType.OwnComputers)
                {
                    ownExists = true;
                }
            }
            if (!ownExists)
            {
                tempInvitation = new InvitationOutgoing(InvitationOutgoing.InvitationType.OwnComputers, "", network.ThisPeer.Role);
                network.Invitations.Add(tempInvitation);
                changed = true;
            }

            try
            {
                foreach (string user in users)
                {
                    // Going offline mid-list returns InvitationFailed at once; later users are not
                    // tried and the private network file is not written, even for records added so
                    // far.
                    if (!this.P2PConnected)
                    {
                        return ErrorIO.ID.InvitationFailed;
                    }

                    // Role defaults to SuperUser when roles has no entry at the user's index:
                    // users ["a","b"] with roles [Guest] give a Guest and b SuperUser, since
                    // roles[1] throws and the empty catch keeps the default. IndexOf returns the
                    // first position, so a repeated address gets the role of its first occurrence.
                    Role role = Role.SuperUser;

                    try
                    {
                        int idx = users.IndexOf(user);
                        role = (Role)roles[idx];
                    }
                    catch { }

                    string customData = network.CreateInvitationCustomDataXML(role, user);
                    string template = L8n.LocalizedString("Key_EmailTemplateFileSync");

                    UserRights rightsForInvitation = network.GetP2PUserRights(role);

                	// The record is built before the call but added to network.Invitations only
                	// when InvitePeer succeeds.
                	tempInvitation = new InvitationOutgoing(InvitationOutgoing.InvitationType.EMail, user, role);

                    _infoLog.WriteTrace("P2PProcessor.InvitePeer(team: " + team.ToString()
                        + ", Email: " + user
                        + ", Template: " + template
                        + ", CustomData: " + customData
                        + ", P2PUserRights: " + rightsForInvitation.ToString() + ")");
                    
                    try
                    {
                        // A false result does not stop the loop; the remaining users are still
                        // invited and the method returns InvitationFailed at the end.
                        if (!this.P2PProcessor.InvitePeer(
                                team,
                                user,
                                template,
                                network.NetworkName,
                                customData,
                                rightsForInvitation))
                         {
                            _infoLog.Write("Error during SCNInvitePeer() : " + this.P2PProcessor.ErrorDescription, true);
                            returnValue = ErrorIO.ID.InvitationFailed;
                            emails.Add(user);
                        }
						else
                        {
                            network.Invitations.Add(tempInvitation);
                            changed = true;
                        }
                    }
                    catch (Exception e)
                    {
                        _infoLog.Write("Error during SCNInvitePeer() : " + e.ToString(), true);
                        returnValue = ErrorIO.ID.InvitationFailed;
                    }
                }
            }
            catch (Exception e)
            {
                _infoLog.Write("InviteUsersToFSNetwork failed, Error: " + e.ToString(), true);
                returnValue = ErrorIO.ID.CommonError;
            }
            if (changed)
            {
                _infoLog.WriteTrace("InvitationOutgoing objects created!");
                network.WritePrivateNetworkFile();
            }
            return returnValue;
        }

        /// <summary>
        /// get the sent fs invitations
        /// </summary>
        /// <returns>Arraylist with GuiCacheInvitations</returns>
        public ArrayList GetSentInvitations()
        {
            // Wraps each sent P2P invitation in a GuiCacheInvitation built from team name, host
            // name, recipient and custom data; UpdateMemberList reads NetworkID and Recipient from
            // these wrappers.
            ArrayList result = new ArrayList();
            foreach (P2PInvitation invitation in this.P2PProcessor.GetSentInvitations())
            {
                GuiCacheInvitation invitationForCache = new GuiCacheInvitation(invitation.TeamName,
                                invitation.HostName,
                                invitation.RecipientEmail, invitation.CustomData);

                result.Add(invitationForCache);
            }

            return result;
        }

        /// <summary>
        /// remove Peer from filesharing network
        /// </summary>
        /// <param name="networkID">requested network id</param>
        /// <param name="userName">requested username</param>
        /// <param name="peerName">requested peername</param>
        /// <param name="peerID">requested peerID</param>
        /// <returns>true, if peer has been removed from network</returns>
        public bool RemovePeerFromNetwork(string networkID, string userName, string peerName, 
            string peerID, bool suppressMessages)
        {
            // OL and FS networks are handled by two parallel blocks with the same decision logic
            // and different message keys. Returns false when offline, when the network or peer is
            // not found, when the role forbids removing another user's device, or when the user
            // declines a confirmation. Of the three actions, deleting the network wins over
            // removing the user, which wins over removing only the device.
            if (!this.P2PConnected)
            {
                return false;
            }

            string rtext;
            nint resultCode = DialogResult.No;
            bool doDelete = false;
            bool doRemovePeer = false;
            bool doRemoveUser = false;

            // check if Peer is a member of an outlook group
            OLNetwork curOLNetwork = null;
            curOLNetwork = GetOLNetworkByID(networkID);
            if (curOLNetwork != null)
            {
                SNNetworkPeer curPeer = curOLNetwork.GetPeerById(peerID);
                if (curPeer == null)
                {
                    _infoLog.Write("RemovePeerFromNetwork: Peer (PeerID: " + peerID + ", UserName: " + userName
                                + ", PeerName: " + peerName + ") not found!", true);
                    return false;
                }


                // Without UninviteAllowed, only a device whose user email equals this device's
                // email (case-insensitive) may be removed; it is marked as a device removal,
                // though the checks below can still turn it into a user removal or a delete.
                if (!this._olPermissions[(int)curOLNetwork.ThisPeer.Role].UninviteAllowed)
                {
                    if (curPeer.UserEmail.ToLower() == this.ThisPeer.EmailAddress.ToLower())
                    {
                        doRemovePeer = true;
                    }
                    else
                    {
                        if (!suppressMessages)
                        {
                            rtext = L8n.LocalizedString("Key_NotPermitRemovePeerOLGroup");
                            rtext = rtext.Replace("#NetworkName#", curOLNetwork.NetworkName);
                            rtext = rtext.Replace("#quot#", "\"");
                            this.ShowMessage(rtext);
                        }
                        return false;
                    }
                }

                // look for user with the same email address
                // if the user does not exist remove the whole network
                bool hasUser = true;
                // hasUser ends true when no other device (different PeerID) shares the target's
                // email, i.e. the target is its user's only device, so removing it removes the
                // user.
                foreach (SNNetworkPeer p in curOLNetwork.Peers)
                {
                    if (p.UserEmail.ToLower() == curPeer.UserEmail.ToLower() && p.PeerID != curPeer.PeerID)
                    {
                        hasUser = false;
                        break;
                    }
                }

                // look for managers with a different email address -> at leat one manager has to be in the team
                bool soloManager = false;
                // soloManager is true when the target is a manager and no manager with a different
                // email exists. Peers A and B with one email, both managers, and C with another
                // email and no manager status: removing A gives soloManager true, because B shares
                // A's email.
                if (curPeer.IsManager)
                {
                    soloManager = true;
                    foreach (SNNetworkPeer p in curOLNetwork.Peers)
                    {
                        if (p.UserEmail.ToLower() != curPeer.UserEmail.ToLower() && p.IsManager)
                        {
                            soloManager = false;
                            break;
                        }
                    }
                }

                // Single device: if its user is the last manager the network is deleted after
                // confirmation (automatic when messages are suppressed); otherwise the user is
                // removed. Because doRemoveUser is checked before doRemovePeer, this also applies
                // when the permission check above set doRemovePeer.
                if (hasUser)
                {
                    if (soloManager)
                    {
                        if (!suppressMessages)
                        {
                            rtext = L8n.LocalizedString("Key_LastManagerForOLGroupDelete");
                            rtext = rtext.Replace("#NetworkName#", curOLNetwork.NetworkName);
                            rtext = rtext.Replace("#quot#", "\"");
                            resultCode = this.ShowQuestion(rtext);
                        }
                        else
                        {
                            resultCode = DialogResult.Yes;
                        }

                        if (resultCode == DialogResult.Yes)
                        {
                            doDelete = true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        doRemoveUser = true;
                    }
                }
                else
                {
                    // Several devices share the email: the user chooses between removing this
                    // device (Option1) and the whole user (Option2); with suppressed messages only
                    // the device is removed.
                    if (!suppressMessages)
                    {
                        rtext = L8n.LocalizedString("Key_RemoveFromNetwork");
                        rtext = rtext.Replace("#NetworkType#", L8n.LocalizedString("Key_OutlookGroup"));
                        rtext = rtext.Replace("#NetworkName#", curOLNetwork.NetworkName);
                        rtext = rtext.Replace("#quot#", "\"");

                        string option1 = L8n.LocalizedString("Key_RemovePeerFromNetwork");
                        option1 = option1.Replace("#PeerName#", peerName);
                        option1 = option1.Replace("#quot#", "\"");

                        string option2 = L8n.LocalizedString("Key_RemoveUserFromNetwork");
                        option2 = option2.Replace("#UserName#", userName);
                        option2 = option2.Replace("#quot#", "\"");

                        resultCode = this.ShowTwoOptions(rtext, option1, option2);
                    }
                    else
                    {
                        resultCode = DialogResult.Yes;
                    }

                    if (resultCode == DialogResult.Cancel)
                    {
                        return false; // Abort operation
                    }

                    if (!suppressMessages)
                    {
                        doRemovePeer = resultCode == DialogResult.Option1;
                        doRemoveUser = resultCode == DialogResult.Option2;
                    }
                    else
                    {
                        doRemovePeer = true;
                        doRemoveUser = false;
                    }

                    // Removing the whole user when that user is the last manager becomes a delete
                    // of the network after confirmation.
                    if (doRemoveUser && soloManager)
                    {
                        if (!suppressMessages)
                        {
                            rtext = L8n.LocalizedString("Key_LastManagerForOLGroupDelete");
                            rtext = rtext.Replace("#NetworkName#", curOLNetwork.NetworkName);
                            rtext = rtext.Replace("#quot#", "\"");
                            resultCode = this.ShowQuestion(rtext);
                        }
                        else
                        {
                            resultCode = DialogResult.Yes;
                        }

                        if (resultCode == DialogResult.Yes)
                        {
                            doDelete = true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }

                // A delete records the id in _deletedNetworkIDs and calls DeleteOrLeave(true,
                // false).
                if (doDelete)
                {
                    _infoLog.WriteTrace("Delete OLNetwork: " + curOLNetwork.NetworkName + "(" + curOLNetwork.NetworkID + ")");
                    _deletedNetworkIDs.Add(curOLNetwork.NetworkID);
                    curOLNetwork.DeleteOrLeave(true, false);
                    _infoLog.WriteTrace("Delete Network done");

                    return true;
                }
                else if (doRemoveUser)
                {
                    // The extra question is asked only on the single-device path (hasUser true); a
                    // user picked through Option2 has already answered the two-option dialog.
                    if (hasUser)
                    {
                        if (!suppressMessages)
                        {
                            rtext = L8n.LocalizedString("Key_AskForRemovePeerFromNetwork");
                            rtext = rtext.Replace("#NetworkName#", curOLNetwork.NetworkName);
                            rtext = rtext.Replace("#PeerName#", curPeer.PeerName);
                            rtext = rtext.Replace("#quot#", "\"");
                            resultCode = this.ShowQuestion(rtext);
                        }
                        else
                        {
                            resultCode = DialogResult.Yes;
                        }

                        if (resultCode != DialogResult.Yes)
                        {
                            return false;
                        }
                    }
                    _infoLog.WriteTrace("Remove user " + curPeer.UserEmail + " from network " + curOLNetwork.NetworkName);
                    curOLNetwork.RemoveUser(curPeer);
                    _infoLog.WriteTrace("Remove user done");
                    return true;
                }
                else if (doRemovePeer)
                {
                    _infoLog.WriteTrace("Remove peer " + curPeer.ToString() + " from network " + curOLNetwork.NetworkName);
                    
                    // Removing this device itself also records the team id in _leavedTeamIDs.
                    if (curPeer.PeerID == ThisPeer.PeerID)
                    {
                        _leavedTeamIDs.Add(curOLNetwork.P2PTeamID);
                    }

                    curOLNetwork.RemovePeer(curPeer);
                    _infoLog.WriteTrace("Remove peer done");
                    return true;
                }
                // With no action flag set, e.g. the two-option dialog answered No, the method
                // still returns true.
                return true;
            }
            // end of Outlook network



            // Start of FileSharing network
            FSNetwork curFSNetwork = null;
            // FS block: same decisions as the OL block, with its own message keys and
            // DeleteOrLeave(true) for a delete.
            curFSNetwork = GetFSNetworkByID(networkID);
            if (curFSNetwork != null)
            {
                SNNetworkPeer curPeer = curFSNetwork.GetPeerById(peerID);
                if (curPeer == null)
                {
                    _infoLog.Write("RemovePeerFromNetwork: Peer (PeerID: " + peerID + ", UserName: " + userName
                                + ", PeerName: " + peerName + ") not found!", true);
                    return false;
                }


                // Permission comes from _fsPermissions by this device's role in the network, with
                // the same own-email exception as for OL.
                if (!this._fsPermissions[(int)curFSNetwork.ThisPeer.Role].UninviteAllowed)
                {
                    if (curPeer.UserEmail.ToLower() == this.ThisPeer.EmailAddress.ToLower())
                    {
                        doRemovePeer = true;
                    }
                    else
                    {
                        if (!suppressMessages)
                        {
                            rtext = L8n.LocalizedString("Key_NotPermitRemovePeerSFolder");
                            rtext = rtext.Replace("#NetworkName#", curFSNetwork.NetworkName);
                            rtext = rtext.Replace("#quot#", "\"");
                            this.ShowMessage(rtext);
                        }
                        return false;
                    }
                }

                // look for user with the same email address
                // if the user does not exist remove the whole network
                bool hasUser = true;
                // hasUser and soloManager have the same meaning as in the OL block, computed over
                // the FS network's peers.
                foreach (SNNetworkPeer p in curFSNetwork.Peers)
                {
                    if (p.UserEmail.ToLower() == curPeer.UserEmail.ToLower() && p.PeerID != curPeer.PeerID)
                    {
                        hasUser = false;
                        break;
                    }
                }

                // look for managers with a different email address -> at leat one manager has to be in the team
                bool soloManager = false;
                if (curPeer.IsManager)
                {
                    soloManager = true;
                    foreach (SNNetworkPeer p in curFSNetwork.Peers)
                    {
                        if (p.UserEmail.ToLower() != curPeer.UserEmail.ToLower() && p.IsManager)
                        {
                            soloManager = false;
                            break;
                        }
                    }
                }

                if (hasUser)
                {
                    if (soloManager)
                    {
                        if (!suppressMessages)
                        {
                            rtext = L8n.LocalizedString("Key_LastManagerForSFolderDelete");
                            rtext = rtext.Replace("#NetworkName#", curFSNetwork.NetworkName);
                            rtext = rtext.Replace("#quot#", "\"");
                            resultCode = this.ShowQuestion(rtext);
                        }
                        else
                        {
                            resultCode = DialogResult.Yes;
                        }

                        if (resultCode == DialogResult.Yes)
                        {
                            doDelete = true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        doRemoveUser = true;
                    }
                }
                else
                {
                    if (!suppressMessages)
                    {
                        rtext = L8n.LocalizedString("Key_RemoveFromNetwork");
                        rtext = rtext.Replace("#NetworkName#", curFSNetwork.NetworkName);
                        rtext = rtext.Replace("#NetworkType#", L8n.LocalizedString("Key_SyncFolder"));
                        rtext = rtext.Replace("#quot#", "\"");

                        string option1 = L8n.LocalizedString("Key_RemovePeerFromNetwork");
                        option1 = option1.Replace("#PeerName#", peerName);
                        option1 = option1.Replace("#quot#", "\"");

                        string option2 = L8n.LocalizedString("Key_RemoveUserFromNetwork");
                        option2 = option2.Replace("#UserName#", userName);
                        option2 = option2.Replace("#quot#", "\"");

                        resultCode = this.ShowTwoOptions(rtext, option1, option2);
                    }
                    else
                    {
                        resultCode = DialogResult.Yes;
                    }

                    if (resultCode == DialogResult.Cancel)
                    {
                        return false; // Abort operation
                    }

                    if (!suppressMessages)
                    {
                        doRemovePeer = resultCode == DialogResult.Option1;
                        doRemoveUser = resultCode == DialogResult.Option2;
                    }
                    else
                    {
                        doRemovePeer = true;
                        doRemoveUser = false;
                    }

                    if (doRemoveUser && soloManager)
                    {
                        if (!suppressMessages)
                        {
                            rtext = L8n.LocalizedString("Key_LastManagerForSFolderDelete");
                            rtext = rtext.Replace("#NetworkName#", curFSNetwork.NetworkName);
                            rtext = rtext.Replace("#quot#", "\"");
                            resultCode = this.ShowQuestion(rtext);
                        }
                        else
                        {
                            resultCode = DialogResult.Yes;
                        }

                        if (resultCode == DialogResult.Yes)
                        {
                            doDelete = true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }

                // Same precedence as for OL: delete, then user removal, then device removal.
                if (doDelete)
                {
                    _infoLog.WriteTrace("Remove FSNetwork: " + curFSNetwork.NetworkName + "(" + curFSNetwork.NetworkID + ")");
                    _deletedNetworkIDs.Add(curFSNetwork.NetworkID);
                    curFSNetwork.DeleteOrLeave(true);
                    _infoLog.WriteTrace("Remove Network done");

                    return true;
                }
                else if (doRemoveUser)
                {
                    if (hasUser)
                    {
                        if (!suppressMessages)
                        {
                            rtext = L8n.LocalizedString("Key_AskForRemovePeerFromNetwork");
                            rtext = rtext.Replace("#NetworkName#", curFSNetwork.NetworkName);
                            rtext = rtext.Replace("#PeerName#", curPeer.PeerName);
                            rtext = rtext.Replace("#quot#", "\"");
                            resultCode = this.ShowQuestion(rtext);
                        }
                        else
                        {
                            resultCode = DialogResult.Yes;
                        }

                        if (resultCode != DialogResult.Yes)
                        {
                            return false;
                        }
                    }
                    _infoLog.WriteTrace("Remove user " + curPeer.UserEmail + " from network " + curFSNetwork.NetworkName);
                    curFSNetwork.RemoveUser(curPeer);
                    _infoLog.WriteTrace("Remove user done");
                    return true;
                }
                else if (doRemovePeer)
                {
                    _infoLog.WriteTrace("Remove peer " + curPeer.ToString() + " from network " + curFSNetwork.NetworkName);
                    
                    // As in the OL block, removing this device records the FS team id in
                    // _leavedTeamIDs.
                    if (curPeer.PeerID == ThisPeer.PeerID)
                    {
                        _leavedTeamIDs.Add(curFSNetwork.P2PTeamID);
                    }

                    curFSNetwork.RemovePeer(curPeer);
                    _infoLog.WriteTrace("Remove peer done");
                    return true;
                }
                return true;
            }
            // end of filesharing network

            _infoLog.Write("Network with ID: " + networkID + " not found", true);
            return false;
        }

        /// <summary>
        /// Remove an invitation that was sent to the server
        /// </summary>
        /// <param name="networkId">The network ID of the network to which the invitation was sent</param>
        /// <param name="recipientEmail">The Email address of the recipient</param>
        /// <returns>returs true if the invitation was sucessfully removed</returns>
        public bool RemoveSentInvitation(string networkId, string recipientEmail)
        {
            // Looks up the network in the FS list, then the OL list, and asks the processor to
            // drop the sent invitation by team id and recipient email. Returns false when neither
            // list has the id or an exception is thrown.
            FSNetwork tempFSNetwork = null;
            OLNetwork tempOLNetwork = null;
            try
            {
                tempFSNetwork = GetFSNetworkByID(networkId);

                if (tempFSNetwork != null)
                {
                    return this.P2PProcessor.RemoveSentInvitation(tempFSNetwork.P2PTeamID, recipientEmail);
                }
                tempOLNetwork = GetOLNetworkByID(networkId);
                if (tempOLNetwork != null)
                {
                    return this.P2PProcessor.RemoveSentInvitation(tempOLNetwork.P2PTeamID, recipientEmail);
                }
                return false;
            }
            catch (Exception e)
            {
                _infoLog.Write("Error removing sent invitation: " + e.ToString(), true);
                return false;
            }
        }

        /// <summary>
        /// Calls CreateFSNetwork from the UIController
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="useFolderInDocuments"></param>
        /// <param name="useExistingFolder"></param>
        /// <returns>true</returns>
        public bool CreateNetwork(string folderPath, bool useFolderInDocuments, bool useExistingFolder)
        {
            // check if license restriction prevents from creating more filesharing networks
            if (this.License.ExistingFSNetworks + 1 > this.License.MaxFSNetworks)
            {
                // not allowed to create filesharing group caused by license restriction
                string message = L8n.LocalizedString("Key_LicenseWarningFSNetworksExceeded");
                // Reached when one more network would pass the licensed maximum
                // (ExistingFSNetworks + 1 > MaxFSNetworks): with a maximum of 1 and 1 existing, 2
                // > 1 blocks creation. A second sentence is appended when networks already exist,
                // and a maximum of 0 is shown as the localized No text. The message is queued as a
                // license notification and the method returns false.
                if (this.License.ExistingFSNetworks != 0)
                {
                    message += " " + L8n.LocalizedString("Key_LicenseWarningFSNetworksExceeded1");
                }

                message = message.Replace("#maxNumber#",
                    this.License.MaxFSNetworks == 0 ? L8n.LocalizedString("Key_No") : this.License.MaxFSNetworks.ToString());
                message = message.Replace("#existingNumber#", this.License.ExistingFSNetworks.ToString());
                ShowLicenseDialog(LicenseDialogType.LicenseLimitsWouldExceeded, message);

                return false;
            }

            // CreateFSNetwork's string result maps to 1 for an id, -1 for "-1" (network failed to
            // load) and 0 for "", which is what an exception leaves in place. Only 1 stores the id
            // in CacheGeneral.networkCopy; only 0 shows an error and leaves the team named after
            // the network.
            int result = 0;
            string newNetworkID = "";
            try
            {
                // Name, quota size, current size, warning limit and exceeded action all come from
                // CacheGeneral.networkCopy, which must be filled before this call.
                newNetworkID = AppManager.Instance.CreateFSNetwork(CacheGeneral.networkCopy.Name,
                   useFolderInDocuments, useExistingFolder,
                   folderPath, CacheGeneral.networkCopy.QuotaSize, CacheGeneral.networkCopy.CurrentSFolderSize,
                   CacheGeneral.networkCopy.QuotaWarningLimit, CacheGeneral.networkCopy.QuotaSizeExceededAction);
            }
            catch (Exception e)
            {
                InfoLog.Write("Error calling CreateFSNetwork: " + e.ToString(), true);
            }

            if (newNetworkID == "")
            {
                result = 0;
            }
            else if (newNetworkID == "-1")
            {
                result = -1;
            }
            else
            {
                result = 1;
            }

            if (result > 0)
            {
                CacheGeneral.networkCopy.ID = newNetworkID;
            }

            if (result == 0)
            {
                InfoLog.Write("No NetworkID returned, network not created", true);
                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_UnknownErrorCreatingSFolder"));

                //rollback group
                if (LeaveTeam(AppManager.Instance.CacheGeneral.networkCopy.Name))
                {
                    InfoLog.Write("LeaveTeam executed.", false);
                }
                else
                {
                    InfoLog.Write("LeaveTeam cannot be executed.", true);
                }
            }
            return result > 0;

        }

        /// <summary>
        /// Calls JoinIntegratedNetwork from the UIController
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="useFolderInDocuments"></param>
        /// <param name="useExistingFolder"></param>
        /// <returns>true</returns>
        public bool JoinNetwork(string folderPath, bool useFolderInDocuments, bool useExistingFolder) 
        {
            // license restrictions
            ArrayList users = null;
            // Checks the license first: the peer count of the invited network (and, for Personal
            // or Free licenses, its user list) comes from PeersOfInvitedNetwork; joining is
            // refused when one more FS network or one more peer would pass the licensed maximum,
            // or when a Personal or Free network has any user whose email differs from this
            // device's, compared case-insensitively. Each refusal queues a license notification
            // and returns false before any join attempt.
            int existingPeers = 0;
            if (this.License.IsPersonal || this.License.IsFree)
            {
                // Personal or Free Version
                // existing peers has to be inquired before joining a network 
                // because there will be placed a file(s) in the sync folder
                users = new ArrayList();
                existingPeers = this.License.PeersOfInvitedNetwork(
                    CacheGeneral.networkCopy.Name,
                    CacheGeneral.networkCopy.ID, true, out users);
            }
            else
            {
                existingPeers = this.License.PeersOfInvitedNetwork(
                    CacheGeneral.networkCopy.Name,
                    CacheGeneral.networkCopy.ID, false, out users);
            }

            // check if license restriction prevents from creating more filesharing networks
            if (this.License.ExistingFSNetworks + 1 > this.License.MaxFSNetworks)
            {
                // not allowed to join filesharing group caused by license restriction
                string message = L8n.LocalizedString("Key_LicenseWarningFSNetworksExceeded");
                if (this.License.ExistingFSNetworks != 0)
                {
                    message += " " + L8n.LocalizedString("Key_LicenseWarningFSNetworksExceeded1");
                }

                message = message.Replace("#maxNumber#",
                    this.License.MaxFSNetworks == 0 ? L8n.LocalizedString("Key_No") : this.License.MaxFSNetworks.ToString());
                message = message.Replace("#existingNumber#", this.License.ExistingFSNetworks.ToString());
                ShowLicenseDialog(LicenseDialogType.LicenseLimitsWouldExceeded, message);

                return false;
            }

            // check if license restriction prevents from creating more users as allowed
            // only personal and free versions

            if (existingPeers != -1
                && existingPeers + 1 > this.License.MaxFSPeers)
            {
                // not allowed to join filesharing group caused by license restriction
                string message = L8n.LocalizedString("Key_LicenseWarningFSPeersExceeded");

                // Peer limit: with MaxFSPeers 2 and 2 existing peers, 2 + 1 > 2 blocks the join;
                // an existingPeers of -1 skips this test.
                message = message.Replace("#maxNumber#", this.License.MaxFSPeers.ToString());
                message = message.Replace("#existingNumber#", existingPeers.ToString());
                ShowLicenseDialog(LicenseDialogType.LicenseLimitsWouldExceeded, message);

                return false;
            }

            // license restriction for personal and free version: only one user per network
            if (this.License.IsPersonal || this.License.IsFree)
            {
                if (users != null)
                {
                    foreach (string initUser in users)
                    {
                        if (string.Compare(initUser, ThisPeer.EmailAddress, true) != 0)
                        {
                            string message = L8n.LocalizedString("Key_LicenseWarningFSPersonalNoOwn");
                            ShowLicenseDialog(LicenseDialogType.LicenseLimitsWouldExceeded, message);

                            return false;
                        }
                    }
                }
            }
            bool result = false;
            string joinNetworkID = "";
            try
            {
                joinNetworkID = AppManager.Instance.JoinIntegratedNetwork(CacheGeneral.networkCopy.ID, folderPath,
                    useFolderInDocuments, useExistingFolder);
            }
            catch (Exception e)
            {
                InfoLog.Write("Error calling JoinIntegratedNetwork: " + e.ToString(), true);
            }

            // "" and "-1" both mean failure. Only "" (including an exception, which leaves the
            // initial "") triggers the rollback of leaving the team by name; "-1" means the join
            // call succeeded while the network stays invited or unloaded, so the team is kept.
            if (joinNetworkID == "" || joinNetworkID == "-1")
            {
                result = false;
            }
            else
            {
                result = true;
            }

            if (result == false && joinNetworkID != "-1")
            {
                //rollback group
                if (LeaveTeam(CacheGeneral.networkCopy.Name))
                {
                    InfoLog.Write("Rollback: LeaveTeam successfully executed!", false);
                }
                else
                {
                    InfoLog.Write("Rollback: LeaveTeam failed!", true);
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps JoinNetwork in a Task started on the current task scheduler and awaits its bool
        /// result, so the caller is not blocked while the join runs.
        /// </summary>
        public async Task<bool> JoinNetworkAsync(string folderPath, bool useFolderInDocuments, bool useExistingFolder) {
            var task = new Task<bool>(() => JoinNetwork(folderPath, useFolderInDocuments, useExistingFolder));
            task.Start();

            return await task;
        }
       

        /// <summary>
        /// get account infot of the peer
        /// </summary>
        /// <returns>account information or empty string when failed</returns>
        public string GetAccountInfo()
        {
            // Clears _ownDevices first, then fills it from the DEVICE children of the account XML
            // as UniqueId to Name. Any failure, including a repeated UniqueId that makes
            // Hashtable.Add throw, is logged and ends the scan, keeping only the devices added so
            // far. Returns the raw XML string, or "" when the processor call itself failed.
            string accountInfo = "";

            try
            {
            	_ownDevices.Clear();
                accountInfo = P2PProcessor.GetAccountInfo(false);

                if (accountInfo.Length > 0)
                {
                    XmlDocument accountInfoDoc = new XmlDocument();
                    accountInfoDoc.XmlResolver = null;
                    accountInfoDoc.LoadXml(accountInfo);

                    foreach (XmlNode node in accountInfoDoc.DocumentElement.ChildNodes)
                    {
                        if (node.Name == "USER")
                        {
                            String userName = node.Attributes.GetNamedItem("Name").Value;
                            if (userName.Length > 0)
                            {
                            }
                        }

                        if (node.Name == "DEVICE")
                        {
                            _ownDevices.Add(node.Attributes.GetNamedItem("UniqueId").Value,
                                node.Attributes.GetNamedItem("Name").Value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                InfoLog.Write("GetAccountInfo error: " + e.ToString(), true);
            }

            return accountInfo;
        }

        /// <summary>
        /// Returns the key, converted to UInt64, of the first device named deviceName, or 0 when
        /// none matches. Hashtable order is unspecified, so with two devices of the same name
        /// either id may come back.
        /// </summary>
        public UInt64 GetUniquePeerIDFromName(string deviceName)
        {
            UInt64 p2pPeerID = 0;
            foreach (System.Collections.DictionaryEntry entry in _ownDevices)
            {
                if (deviceName == entry.Value.ToString())
                {
                    p2pPeerID = Convert.ToUInt64(entry.Key);
                    return p2pPeerID;
                }
            }
            return p2pPeerID;
        }

        /// <summary>
        /// Exact, case-sensitive PeerName match over the cached FS networks first, then the OL
        /// networks; the scan stops at the first hit.
        /// </summary>
        public bool IsPeerInNetwork(string deviceName)
        {
            bool result = false;

            lock (_guiCache.FilesharingNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork network in _guiCache.FilesharingNetworks)
                {
                    foreach (GuiCacheNetworkPeer peer in network.Peers)
                    {
                        if (peer.PeerName == deviceName)
                        {
                            result = true;
                            break;
                        }
                    }
                    if (result) break;
                }
            }

            if (!result)
            {
                foreach (GuiCacheNetwork network in _guiCache.OutlookNetworks)
                {
                    foreach (GuiCacheNetworkPeer peer in network.Peers)
                    {
                        if (peer.PeerName == deviceName)
                        {
                            result = true;
                            break;
                        }
                    }
                    if (result) break;
                }
            }

            return result;
        }

        public bool RemovePeerFromServer(UInt64 peerUniqueID)
        {
            // Offline returns false without contacting the server; otherwise the processor's
            // result is passed through.
            if (!this.P2PConnected)
            {
                return false;
            }
            return this.P2PProcessor.RemovePeerFromServer(peerUniqueID);
        }


        /// <summary>
        /// cleanup after account has been deleted
        /// </summary>
        public void TidyUpAccount()
        {
            // Order: delete the account on the server, delete the peer file and its backup so the
            // next InitUser finds no registered peer, tear down every OL network, delete the
            // private network files, show a modal notice, and queue a CloseApp notification for
            // the GUI. FS networks in the list are not touched here.
            _infoLog.WriteTrace("LocalPeerDeleted()");

            _infoLog.WriteTrace("P2PProcessor.DeleteUserAccount()");
            this.P2PProcessor.DeleteUserAccount();

            _infoLog.WriteTrace("Remove own peer file");
            string userFilePath = _iniData.ConfigPath + Path.DirectorySeparatorChar + PeerFileName;
            string backupFilePath = Path.ChangeExtension(userFilePath, ".bak");
            if (File.Exists(userFilePath))
                FileIO.DeleteFileComplete(userFilePath);

            if (File.Exists(backupFilePath))
                FileIO.DeleteFileComplete(backupFilePath);

            if (_olNetworks != null)
            {
                lock (_olNetworks.SyncRoot)
                {
                    foreach (OLNetwork olNetwork in _olNetworks)
                    {
                        _infoLog.WriteTrace("Remove OLNetwork: " + olNetwork.NetworkName + " because account has been deleted");
                        olNetwork.TeamDeleted();
                        olNetwork.Remove();
                    }
                }
            }

            _infoLog.WriteTrace("Remove pnfs");

            // Matches files named by PrivateNetworkInfoFilePattern in the config folder only;
            // subfolders are not searched.
            string[] pnfList = Directory.GetFiles(this.IniData.ConfigPath, PrivateNetworkInfoFilePattern);
            if (pnfList.Length > 0)
            {
                foreach (string pnfFile in pnfList)
                {
                    FileIO.DeleteFileComplete(pnfFile);
                }
            }

            _infoLog.WriteTrace("Inform user");
            AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_ShuttingDown"));

            _infoLog.WriteTrace("Own device removed. Shutting down...");

            _guiCache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.CloseApp,
                            UserNotification.NotificationButtons.OK, "", ""));
        }

    
    	/// <summary>
    	/// Stops syncing, activates the key and, on success, reports the key and expiry to the
    	/// server. Syncing is started again afterwards even after an exception, which also clears a
    	/// stop the user had set earlier, since StartSyncing resets _syncingStopped.
    	/// </summary>
    	public ErrorIO.ID ActivateLicense(string licenseKey)
    	{
            ErrorIO.ID resultCode = ErrorIO.ID.OK;

            StopSyncing();

            try
            {
                resultCode = _licenseWrapper.ActivateKey(licenseKey);

                if (resultCode == ErrorIO.ID.OK)
                {
                    // license has to be sent after changing license
                    this.P2PProcessor.LicenseUser(licenseKey, License.ExpiresOn());
                }
            }
            catch (Exception e)
            {
                _infoLog.Write("Error during ActivateLicense() :" + e.ToString(), true);
            }

            StartSyncing();

            return resultCode;
    	}

        /// <summary>
        /// Network label per status: Ready gives the name, Invited appends the localized invited
        /// text, ReadyForImport appends the import text in brackets; statuses not listed give "".
        /// </summary>
        public string GetNetworkTextByStatus(GuiCacheNetwork network)
        {
            switch (network.Status)
            {
                case NetworkStatus.Ready:
                    return network.Name;
                case NetworkStatus.Invited:
                    return network.Name + " " + L8n.LocalizedString("Key_Invited");
                case NetworkStatus.DownloadingInitialData:
                    string text = network.Name;
                    // InviteUsersNeedExport returns false for every id, so this branch is the one
                    // taken: for name "Team" the result is "Team (", the download text and ")",
                    // with its #status# placeholder replaced by DownloadStatus.
                    if (!InviteUsersNeedExport(network.ID))
                    {
                        text += " (" + L8n.LocalizedString("Key_DownloadOutlookDataStatus") + ")";
                        text = text.Replace("#status#", network.DownloadStatus);
                    }
                    else
                    {
                        text += " (" + L8n.LocalizedString("Key_WaitingForData") + ")";
                    }
                    return text;
                case NetworkStatus.ReadyForImport:
                    return network.Name + " (" + L8n.LocalizedString("Key_ReadyForImport") + ")";
                default:
                    break;
            }
            return "";
        }

        /// <summary>
        /// Invited and DownloadingInitialData both offer Join, ReadyForImport offers Import, and
        /// every other status offers Details.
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
        /// Returns the first network with the id, or a Clone of it so the caller can change the
        /// copy without touching the cache entry; null when absent.
        /// </summary>
        public GuiCacheNetwork FindNetworkInCacheById(ArrayList cacheToSearch, string networkId, bool returnClone)
        {
            foreach (GuiCacheNetwork network in cacheToSearch)
            {
                if (network.ID == networkId)
                {
                    return returnClone ? (GuiCacheNetwork)network.Clone() : network;
                }
            }
            return null;
        }

        /// <summary>
        /// Same three license checks as JoinNetwork, but with name and id from the cached network
        /// and listed users compared with the processor's "Email" setting: only the listed address
        /// is lowercased, the setting is compared as stored. Returns true when every check passes.
        /// </summary>
        public bool CheckLicenseRestrictions(GuiCacheNetwork network)
        {
            ArrayList users = null;
            int existingPeers;
            if (License.IsPersonal || License.IsFree)
            {
                // Personal or Free Version
                // existing peers has to be inquired before joining a network 
                // because there will be placed a file(s) in the sync folder
                users = new ArrayList();
                existingPeers = License.PeersOfInvitedNetwork(network.Name, network.ID, true, out users);
            }
            else
            {
                existingPeers = License.PeersOfInvitedNetwork(network.Name, network.ID, false, out users);
            }

            // check if license restriction prevents from creating more filesharing networks
            if (License.ExistingFSNetworks + 1 > License.MaxFSNetworks)
            {
                // not allowed to join filesharing group caused by license restriction
                string message = L8n.LocalizedString("Key_LicenseWarningFSNetworksExceeded");
                if (License.ExistingFSNetworks != 0)
                {
                    message += " " + L8n.LocalizedString("Key_LicenseWarningFSNetworksExceeded1");
                }

                message = message.Replace("#maxNumber#",
                    License.MaxFSNetworks == 0 ? L8n.LocalizedString("Key_No") : License.MaxFSNetworks.ToString());
                message = message.Replace("#existingNumber#", License.ExistingFSNetworks.ToString());
                ShowLicenseDialog(LicenseDialogType.LicenseLimitsWouldExceeded, message);

                return false;
            }

            // check if license restriction prevents from creating more users as allowed
            // only personal and free versions

            if (existingPeers != -1 && existingPeers + 1 > License.MaxFSPeers)
            {
                // not allowed to join filesharing group caused by license restriction
                string message = L8n.LocalizedString("Key_LicenseWarningFSPeersExceeded");

                message = message.Replace("#maxNumber#", License.MaxFSPeers.ToString());
                message = message.Replace("#existingNumber#", existingPeers.ToString());
                ShowLicenseDialog(LicenseDialogType.LicenseLimitsWouldExceeded, message);

                return false;
            }

            // license restriction for personal and free version: only one user per network
            if (License.IsPersonal || License.IsFree)
            {
                if (users != null)
                {
                    foreach (string initUser in users)
                    {
                        if (initUser.ToLower() != P2PProcessor.Settings["Email"])
                        {
                            string message = L8n.LocalizedString("Key_LicenseWarningFSPersonalNoOwn");
                            ShowLicenseDialog(LicenseDialogType.LicenseLimitsWouldExceeded, message);

                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Opens no window itself; it queues a ShowLicense notification in the GUI cache, carrying
        /// the dialog type name and the text.
        /// </summary>
        public void ShowLicenseDialog(LicenseDialogType licenseType, string text) 
        {
            AppManager.Instance.GUICache.AddUserNotificationToGUICache(
                new UserNotification(
                    UserNotification.ActionType.ShowLicense,
                    UserNotification.NotificationButtons.OK,
                    licenseType.ToString(),
                    text)
                );
        }

        /// <summary>
        /// Localized connection label: direct, manual proxy or automatic proxy per
        /// IniData.ManualProxy, and the server-not-available text when offline or for any other
        /// connection type.
        /// </summary>
        public string GetCurrConnTypeAsString()
        {
            string connType = string.Empty;

            if (P2PConnected)
            {
                switch (_p2pProcessor.ServerConnectionType)
                {
                    case ServerConnectionType.ServerConnectionDirect:
                        connType = L8n.LocalizedString("Key_ServerConnectionTypeDirect");
                        break;
                    case ServerConnectionType.ServerConnectionProxy:
                        if (IniData.ManualProxy)
                            connType = L8n.LocalizedString("Key_ServerConnectionTypeManualProxy");
                        else
                            connType = L8n.LocalizedString("Key_ServerConnectionTypeAutoProxy");

                        break;
                    default:
                        connType = L8n.LocalizedString("Key_ServerNotAvailable");
                        break;
                }
            }
            else
                connType = L8n.LocalizedString("Key_ServerNotAvailable"); 

            return connType;
        }

        public string GetConnectionStatus()
        {
            // Fixed English status words, unlike the localized text of GetCurrConnTypeAsString.
            if (!this.P2PConnected)
            {
                return "Offline";
            }
            return "Online";
        }

        public bool MarkRead(string networkID)
        {
            // Requires the id of a listed FS network; an unknown id makes GetFSNetworkByID return
            // null and the call throw NullReferenceException. MarkUnread has the same
            // precondition.
            return GetFSNetworkByID(networkID).MarkRead();
        }

        public bool MarkUnread(string networkID)
        {
            return GetFSNetworkByID(networkID).MarkUnread();
        }

        public Hashtable GetStatistics()
        {
            Hashtable stats = DatabaseIO.GetStatistics();

            return stats;
        }
    	
       /// <summary>
       /// Starts /bin/sh with -c, the script sleep N; open "$0", and the path, then terminates the
       /// app on the main thread. With sh -c the first argument after the script becomes $0, so the
       /// path (the app bundle by default, or the downloaded package) stays outside the script text
       /// and spaces in it need no escaping. For seconds 2 the script reads sleep 2; open "$0", and
       /// the shell, which outlives the app, opens the path after the delay.
       /// </summary>
       public void RelaunchAfterDelay(float seconds, string path = null)
        {
            var task = new NSTask();
            task.LaunchPath = "/bin/sh";
            task.Arguments = new string[] {"-c", string.Format("sleep {0}; open \"$0\"", seconds), string.IsNullOrEmpty(path) ? NSBundle.MainBundle.BundlePath : path};
            task.Launch();
        
            var obj = new NSObject();
            obj.InvokeOnMainThread(delegate { NSApplication.SharedApplication.Terminate(App); });
        }
       
        /// <summary>
        /// removes the log files
        /// </summary>
        public void RemoveLogs()
        {
            try
            {
                // Passes the log folder and the log's overall size value to
                // CheckOverallLogsForRemoving; exceptions are logged, not rethrown.
                _infoLog.CheckOverallLogsForRemoving(_iniData.LogPath, _infoLog.overAllLogSize);
            }
            catch (Exception e)
            {
                _infoLog.Write("Error while removing log files: " + e.ToString(), true);
            }
        }
        
        #region Update
        /// <summary>
        /// check for http upgrade at a certain update server
        /// </summary>
        /// <param name="curVersion"></param>
        /// <returns>download url or String.Empty if no newer version available</returns>
        public string CheckForUpdate(Version curVersion, out string messageToDisplay, out Hashtable msgToDisplay, out Version updateVersion)
        {
            _infoLog.WriteTrace("Calling CheckForUpdate");
            string result = String.Empty;
            messageToDisplay = "";
            msgToDisplay = null;
            updateVersion = null;
            Version curOSVersion = null;
            Version curOLVersion = new Version(0, 0, 0, 0);

            try
            {
                curOSVersion = Environment.OSVersion.Version;
            }
            catch
            {
                _infoLog.WriteTrace("Found no OS version...");
                curOSVersion = new Version(0, 0, 0, 0);
            }
            

            string updateQuery = "https://updates.example/auto_update_mac.php?";

            // check for update
            try
            {
                // An absent object, such as no loaded peer or license info, throws here and ends
                // the check with "" before any request is sent.
                updateQuery += "peerid=" + ThisPeer.PeerID
                        + "&uniquepeerid=" + ThisPeer.p2pPeerID
                        + "&key=" + LicenseInfo.LicenseKey
                        + "&editionid=" + LicenseInfo.ProductId
                        + "&language=" + GetActiveLanguageShort()
                        + "&version=" + curVersion.ToString()
                        + "&osversion=" + curOSVersion.ToString()
                        + "&olversion=" + curOLVersion.ToString();
            }
            catch (Exception e)
            {
                _infoLog.WriteTrace("Error composing update url: " + e.ToString(), true);
                return "";
            }
            using (System.Net.WebClient wc = new System.Net.WebClient())
            {
                try
                {
                    string xmlResponse = wc.DownloadString(updateQuery);
                    if (!String.IsNullOrEmpty(xmlResponse))
                    {
                        XmlDocument updateDoc = new XmlDocument();
                        updateDoc.XmlResolver = null;
                        updateDoc.LoadXml(xmlResponse);

                        if (updateDoc.DocumentElement.Name.ToLower() == "serverinfo" && updateDoc.DocumentElement.HasChildNodes)
                        {
                            foreach (XmlNode node in updateDoc.DocumentElement.ChildNodes)
                            {
                                // get new update info
                                if (node.Name.ToLower() == "update" && node.Attributes[0].Value.ToLower() == "welvavia" && node.HasChildNodes)
                                {
                                    // Names and the first attribute's value are compared
                                    // case-insensitively. If the reply holds several matching
                                    // update nodes, the result of the last one wins.
                                    result = CheckUpdateConditions(node, curVersion, curOSVersion,
                                        curOLVersion, GetActiveLanguageShort(), out messageToDisplay, out updateVersion);
                                }
                                // or get info about messags needed to display
                                else if (node.Name.ToLower() == "userinfo" && node.Attributes[0].Value.ToLower() == "welvavia" && node.HasChildNodes)
                                {
                                    msgToDisplay = CheckUserInfoConditions(node, curVersion, curOSVersion, curOLVersion, GetActiveLanguageShort());
                                    // Stored only when the table has more than nine entries:
                                    // messageId plus all nine display attributes make ten, so a
                                    // message lacking any of them is not stored.
                                    if (msgToDisplay != null && msgToDisplay.Count > 9)
                                    {
                                        // store message as data in database
                                        // refresh time check will be done when displaying the messages
                                        // do NOT check refresh time at this point!
                                        DatabaseIO.StoreUserMessage(msgToDisplay);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        _infoLog.WriteTrace("No update available.");
                    }
                }
                catch (Exception e)
                {
                    // Network or XML errors land here and leave result as "" unless an update node
                    // was evaluated before the error.
                    _infoLog.WriteTrace("No connection or no update available: " + e.ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// see if conditions for providing an update are fulfilled
        /// </summary>
        /// <param name="node">node with information about update conditions</param>
        /// <param name="curVersion">current SN version</param>
        /// <param name="curOSVersion">current OS version</param>
        /// <param name="curOLVersion">current Outlook version</param>
        /// <param name="curLanguage">current language</param>
        /// <returns>path with update</returns>
        private string CheckUpdateConditions(XmlNode node, Version curVersion,
                Version curOSVersion, Version curOLVersion,
                   string curLanguage, out string messageToDisplay, out Version updVersion)
        {
            // Walks the children in document order and returns "" at the first failed condition;
            // only a matching languages child sets the returned path. Child elements without
            // children are skipped, and updVersion is assigned only when the walk completes.
            messageToDisplay = String.Empty;
            string updatePath = String.Empty;
            XmlNodeList childNodes = node.ChildNodes;
            updVersion = null;

            // contains version numbers to compare with current version numbers
            Version updateVersion = null;
            Version startVersion = null;
            Version endVersion = null;

            foreach (XmlNode child in childNodes)
            {
                if (!child.HasChildNodes)
                {
                    continue;
                }

                // WelvaVia versions
                if (child.Name.ToLower() == "snversions")
                {
                    foreach (XmlNode verNode in child.ChildNodes)
                    {
                        if (verNode.Name.ToLower() == "update")
                        {
                            updateVersion = new Version(verNode.Attributes[0].Value);
                        }
                        if (verNode.Name.ToLower() == "start")
                        {
                            startVersion = new Version(verNode.Attributes[0].Value);
                        }
                        if (verNode.Name.ToLower() == "end")
                        {
                            endVersion = new Version(verNode.Attributes[0].Value);
                        }
                    }

                    /***** Update available? Normally, there should be another check for the file's downloaded version number *****/
                    InfoLog.WriteTrace("current: " + curVersion.ToString() +
                        "; update: " + updateVersion.ToString() +
                        "; start: " + startVersion.ToString() +
                        "; end: " + endVersion.ToString());

                    // The update version must be newer than the current one; the start and end
                    // window applies only when both bounds are given. Current 2.1, update 2.3 and
                    // window 2.0 to 2.2 pass; current 2.5 with the same window is skipped, and
                    // update 2.1 against current 2.1 is skipped because it is not newer.
                    if (updateVersion > curVersion)
                    {
                        if ((startVersion != null) && (endVersion != null)
                                && (curVersion < startVersion || curVersion > endVersion))
                        {
                            // no proper update availabe, return ""
                            InfoLog.WriteTrace("Update skipped (SNVersion number)");
                            return "";
                        }
                    }
                    else
                    {
                        // no proper update availabe, return ""
                        InfoLog.WriteTrace("Update skipped (SNVersion number)");
                        return "";
                    }

                }

                // OS versions
                if (child.Name.ToLower() == "osversions" && curOSVersion != null)
                {
                    // The OS and OL sections reuse the same two locals, reset to null first, so a
                    // bound from an earlier section does not carry over; both bounds must be
                    // present for the window to apply.
                    startVersion = null;
                    endVersion = null;
                    foreach (XmlNode verNode in child.ChildNodes)
                    {
                        if (verNode.Name.ToLower() == "start")
                        {
                            startVersion = new Version(verNode.Attributes[0].Value);
                        }
                        if (verNode.Name.ToLower() == "end")
                        {
                            endVersion = new Version(verNode.Attributes[0].Value);
                        }
                    }

                    InfoLog.WriteTrace("currentOS: " + curOSVersion.ToString() +
                        "; start: " + startVersion.ToString() +
                        "; end: " + endVersion.ToString());

                    if (startVersion != null && endVersion != null)
                    {
                        if (curOSVersion < startVersion || curOSVersion > endVersion)
                        {
                            // no proper update availabe, return ""
                            InfoLog.WriteTrace("Update skipped (OSVersion number)");
                            return "";
                        }
                    }
                }

                // Outlook versions
                if (child.Name.ToLower() == "olversions" && curOLVersion != null)
                {
                    startVersion = null;
                    endVersion = null;
                    foreach (XmlNode verNode in child.ChildNodes)
                    {
                        if (verNode.Name.ToLower() == "start")
                        {
                            startVersion = new Version(verNode.Attributes[0].Value);
                        }
                        if (verNode.Name.ToLower() == "end")
                        {
                            endVersion = new Version(verNode.Attributes[0].Value);
                        }
                    }

                    InfoLog.WriteTrace("currentOL: " + curOLVersion.ToString() +
                         "; start: " + startVersion.ToString() +
                         "; end: " + endVersion.ToString());

                    if (startVersion != null && endVersion != null)
                    {
                        if (curOLVersion < startVersion || curOLVersion > endVersion)
                        {
                            // no proper update availabe, return ""
                            InfoLog.WriteTrace("Update skipped (OLVersion number)");
                            return "";
                        }
                    }
                }

                // editions
                if (child.Name.ToLower() == "editions")
                {
                    // Each list filter reads the first child's first attribute; the value "all"
                    // (any case) disables it, otherwise the device's product id, peer id or
                    // license key must equal the first attribute of some child. For editions, a
                    // second attribute on the first child restricts to trial licenses ("true") or
                    // to non-trial ones ("false").
                    if (child.ChildNodes[0].Attributes[0].Value.ToLower() != "all")
                    {
                        bool foundEdition = false;
                        foreach (XmlNode editionNode in child.ChildNodes)
                        {
                            if (editionNode.Attributes[0].Value == LicenseInfo.currentEdition.ProductID)
                            {
                                foundEdition = true;
                                break;
                            }
                        }
                        if (!foundEdition)
                        {
                            // edition not found, return ""
                            InfoLog.WriteTrace("Update skipped (ProductID)");
                            return "";
                        }
                    }

                    if (child.ChildNodes[0].Attributes.Count > 1)
                    {
                        if (child.ChildNodes[0].Attributes[1].Value.ToLower() == "true" && !LicenseInfo.IsTrial)
                        {
                            // trial version not found, return ""
                            InfoLog.WriteTrace("Update skipped (Not a trial version)");
                            return "";
                        }
                        if (child.ChildNodes[0].Attributes[1].Value.ToLower() == "false" && LicenseInfo.IsTrial)
                        {
                            // trial version not found, return ""
                            InfoLog.WriteTrace("Update skipped (Trial version)");
                            return "";
                        }
                    }
                }

                // peerids
                if (child.Name.ToLower() == "peers")
                {
                    if (child.ChildNodes[0].Attributes[0].Value.ToLower() != "all")
                    {
                        bool foundPeer = false;
                        foreach (XmlNode peerNode in child.ChildNodes)
                        {
                            if (peerNode.Attributes[0].Value == ThisPeer.PeerID)
                            {
                                foundPeer = true;
                                break;
                            }
                        }
                        if (!foundPeer)
                        {
                            // peer id not found, return ""
                            InfoLog.WriteTrace("Update skipped (PeerID)");
                            return "";
                        }
                    }
                }

                // licensekeys
                if (child.Name.ToLower() == "licensekeys")
                {
                    if (child.ChildNodes[0].Attributes[0].Value.ToLower() != "all")
                    {
                        bool foundKey = false;
                        foreach (XmlNode keyNode in child.ChildNodes)
                        {
                            if (keyNode.Attributes[0].Value == LicenseInfo.LicenseKey)
                            {
                                foundKey = true;
                                break;
                            }
                        }
                        if (!foundKey)
                        {
                            // license key not found, return ""
                            InfoLog.WriteTrace("Update skipped (Licensekey)");
                            return "";
                        }
                    }
                }

                // languages
                if (child.Name.ToLower() == "languages")
                {
                    foreach (XmlNode langNode in child.ChildNodes)
                    {
                        // A language entry needs at least two attributes, a first equal to the
                        // current language after lowercasing, a second of "true", and children;
                        // the first such entry supplies the display message and download path and
                        // ends the scan.
                        if (langNode.Attributes.Count >= 2 &&
                            langNode.Attributes[0].Value.ToLower() == curLanguage
                                && langNode.HasChildNodes
                                && langNode.Attributes[1].Value.ToLower() == "true" )
                        {
                            // Key for current language found
                            InfoLog.WriteTrace("Found update for lang: " + curLanguage);
                            foreach (XmlNode infoNode in langNode.ChildNodes)
                            {
                                // get message to display
                                if (infoNode.Name.ToLower() == "display"
                                        && infoNode.Attributes.Count > 0)
                                {
                                    messageToDisplay = infoNode.Attributes[0].Value;
                                }

                                // get update file
                                if (infoNode.Name.ToLower() == "download"
                                        && infoNode.Attributes.Count > 0)
                                {
                                    updatePath = infoNode.Attributes[0].Value;
                                    InfoLog.WriteTrace("Update path: " + updatePath);
                                }
                            }
                            break;
                        }
                    }
                }

            }
            InfoLog.WriteTrace("Checking update information ready.");

            updVersion = updateVersion;

            return updatePath;
        }

        /// <summary>
        /// see if conditions for displaying a user message are fulfilled
        /// </summary>
        /// <param name="node">node with information about update conditions</param>
        /// <param name="curVersion">current SN version</param>
        /// <param name="curOSVersion">current OS version</param>
        /// <param name="curOLVersion">current Outlook version</param>
        /// <param name="curLanguage">current language</param>
        /// <returns>hashtable with information to display</returns>
        private Hashtable CheckUserInfoConditions(XmlNode node, Version curVersion,
                Version curOSVersion, Version curOLVersion,
                   string curLanguage)
        {
            // Applies the same version, edition, peer, license and language filters as
            // CheckUpdateConditions, minus the newer-version test, and returns null at the first
            // failure. The table starts with messageId ("0" when the node has attributes but no
            // messageid); the matching language's display node adds one key per attribute present,
            // e.g. its text attribute as longText and its interval attribute as interval.
            Hashtable result = new Hashtable();
            string messageid = "0";
            XmlNodeList childNodes = node.ChildNodes;

            // contains version numbers to compare with current version numbers
            Version startVersion = null;
            Version endVersion = null;

            if (node.Attributes.Count > 0)
            {
                if (node.Attributes.GetNamedItem("messageid") != null)
                {
                    messageid = node.Attributes["messageid"].Value;
                }
                result.Add("messageId", messageid);
            }

            foreach (XmlNode child in childNodes)
            {
                if (!child.HasChildNodes)
                {
                    continue;
                }

                // WelvaVia versions
                if (child.Name.ToLower() == "snversions")
                {
                    foreach (XmlNode verNode in child.ChildNodes)
                    {
                        if (verNode.Name.ToLower() == "start")
                        {
                            startVersion = new Version(verNode.Attributes[0].Value);
                        }
                        if (verNode.Name.ToLower() == "end")
                        {
                            endVersion = new Version(verNode.Attributes[0].Value);
                        }
                    }
                    if (startVersion != null && endVersion != null)
                    {
                        if (curVersion < startVersion || curVersion > endVersion)
                        {
                            // no proper message availabe, return null
                            return null;
                        }
                    }

                }

                // OS versions
                if (child.Name.ToLower() == "osversions")
                {
                    startVersion = null;
                    endVersion = null;
                    foreach (XmlNode verNode in child.ChildNodes)
                    {
                        if (verNode.Name.ToLower() == "start")
                        {
                            startVersion = new Version(verNode.Attributes[0].Value);
                        }
                        if (verNode.Name.ToLower() == "end")
                        {
                            endVersion = new Version(verNode.Attributes[0].Value);
                        }
                    }
                    if (startVersion != null && endVersion != null)
                    {
                        if (curOSVersion < startVersion || curOSVersion > endVersion)
                        {
                            // no proper message availabe, return null
                            return null;
                        }
                    }
                }

                // Outlook versions
                if (child.Name.ToLower() == "olversions")
                {
                    startVersion = null;
                    endVersion = null;
                    foreach (XmlNode verNode in child.ChildNodes)
                    {
                        if (verNode.Name.ToLower() == "start")
                        {
                            startVersion = new Version(verNode.Attributes[0].Value);
                        }
                        if (verNode.Name.ToLower() == "end")
                        {
                            endVersion = new Version(verNode.Attributes[0].Value);
                        }
                    }
                    if (startVersion != null && endVersion != null)
                    {
                        if (curOLVersion < startVersion || curOLVersion > endVersion)
                        {
                            // no proper message availabe, return null
                            return null;
                        }
                    }
                }

                // editions
                if (child.Name.ToLower() == "editions")
                {
                    if (child.ChildNodes[0].Attributes[0].Value.ToLower() != "all")
                    {
                        bool foundEdition = false;
                        foreach (XmlNode editionNode in child.ChildNodes)
                        {
                            if (editionNode.Attributes[0].Value == LicenseInfo.currentEdition.ProductID)
                            {
                                foundEdition = true;
                                break;
                            }
                        }
                        if (!foundEdition)
                        {
                            // edition not found, return null
                            return null;
                        }
                    }

                    if (child.ChildNodes[0].Attributes.Count > 1)
                    {
                        if (child.ChildNodes[0].Attributes[1].Value.ToLower() == "true" && !this.LicenseInfo.IsTrial)
                        {
                            // trial version not found, return null
                            return null;
                        }
                        if (child.ChildNodes[0].Attributes[1].Value.ToLower() == "false" && this.LicenseInfo.IsTrial)
                        {
                            // trial version not found, return null
                            return null;
                        }
                    }
                }

                // peerids
                if (child.Name.ToLower() == "peers")
                {
                    if (child.ChildNodes[0].Attributes[0].Value.ToLower() != "all")
                    {
                        bool foundPeer = false;
                        foreach (XmlNode peerNode in child.ChildNodes)
                        {
                            if (peerNode.Attributes[0].Value == ThisPeer.PeerID)
                            {
                                foundPeer = true;
                                break;
                            }
                        }
                        if (!foundPeer)
                        {
                            // peer id not found, return null
                            return null;
                        }
                    }
                }

                // licensekeys
                if (child.Name.ToLower() == "licensekeys")
                {
                    if (child.ChildNodes[0].Attributes[0].Value.ToLower() != "all")
                    {
                        bool foundKey = false;
                        foreach (XmlNode keyNode in child.ChildNodes)
                        {
                            if (keyNode.Attributes[0].Value == this.LicenseInfo.LicenseKey)
                            {
                                foundKey = true;
                                break;
                            }
                        }
                        if (!foundKey)
                        {
                            // license key not found, return null
                            return null;
                        }
                    }
                }

                // languages
                if (child.Name.ToLower() == "languages")
                {
                    foreach (XmlNode langNode in child.ChildNodes)
                    {
                        // Here one attribute is enough; no "true" flag is required, unlike the
                        // language entries of an update node.
                        if (langNode.Attributes.Count >= 1 &&
                            langNode.Attributes[0].Value.ToLower() == curLanguage
                                && langNode.HasChildNodes)
                        {
                            // Key for current language found
                            foreach (XmlNode infoNode in langNode.ChildNodes)
                            {
                                // get message to display
                                if (infoNode.Name.ToLower() == "display"
                                        && infoNode.Attributes.Count > 0)
                                {
                                    if (infoNode.Attributes.GetNamedItem("description") != null)
                                        result.Add("shortText", infoNode.Attributes["description"].Value);
                                    if (infoNode.Attributes.GetNamedItem("width") != null)
                                        result.Add("windowWidth", infoNode.Attributes["width"].Value);
                                    if (infoNode.Attributes.GetNamedItem("height") != null)
                                        result.Add("windowHeight", infoNode.Attributes["height"].Value);
                                    if (infoNode.Attributes.GetNamedItem("title") != null)
                                        result.Add("windowTitle", infoNode.Attributes["title"].Value);
                                    if (infoNode.Attributes.GetNamedItem("text") != null)
                                        result.Add("longText", infoNode.Attributes["text"].Value);
                                    if (infoNode.Attributes.GetNamedItem("start") != null)
                                        result.Add("startTime", infoNode.Attributes["start"].Value);
                                    if (infoNode.Attributes.GetNamedItem("end") != null)
                                        result.Add("endTime", infoNode.Attributes["end"].Value);
                                    if (infoNode.Attributes.GetNamedItem("interval") != null)
                                        result.Add("interval", infoNode.Attributes["interval"].Value);
                                    if (infoNode.Attributes.GetNamedItem("skipsmallwindow") != null)
                                        result.Add("skipSmallWindow", infoNode.Attributes["skipsmallwindow"].Value);
                                }
                            }
                            break;
                        }
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// Save information, that an update to the defined version number has been disaplayed to the current user
        /// </summary>
        /// <param name="updateVersion"></param>
        public void StoreUpdateMessageShown(Version updateVersion)
        {
            DatabaseIO.StoreUpdateMessageShown(updateVersion);
        }

        /// <summary>
        /// download update and install
        /// </summary>
        /// <param name="url"></param>
        public void DownloadUpdate(string url)
        {
            // Deletes a stale package, shows the progress window on the main thread, stops
            // syncing, downloads, then closes the window and relaunches into the package after 2
            // seconds. Syncing is started again in finally on every path, including the early
            // return after a failed download. The package path here and in
            // DownloadCompleteCallback must stay the same, since the callback writes the file this
            // method later opens.
            AppManager.Instance.InsertStat("LaunchUpdateProcess", url);
            AppManager.Instance.SaveStats();

            // try download
            DownloadThread download = new DownloadThread();
            download.DownloadUrl = url;
            download.CompleteCallback +=
                    this.DownloadCompleteCallback;
            download.ProgressCallback +=
                    this.DownloadProgressCallback;

            // Path.GetTempPath ends with a separator, so plain concatenation with the fixed file
            // name forms the full package path.
            string downloadPath = Path.GetTempPath() + "SyncingSetup.pkg";

            try
            {
                if (File.Exists(downloadPath))
                    File.Delete(downloadPath);
            }
            catch (Exception ex)
            {
                // An error during deletion is not fatal so just log the exception and continue
                _infoLog.Write("Could not remove temp file: " + ex.ToString(), true);
            }

            var obj = new NSObject();
            obj.InvokeOnMainThread(delegate
            {
                AppManager.App.ProgressWindow.View.ProgressText = L8n.LocalizedString("Key_DownloadingAndInstallingUpdate");
                // Minimum and maximum start at 0 until DownloadProgressCallback sets the maximum
                // to the reported total.
                AppManager.App.ProgressWindow.View.ProgressMinimum = 0;
                AppManager.App.ProgressWindow.View.ProgressMaximum = 0;
                AppManager.App.ProgressWindow.View.ProgressValue = 0;
                AppManager.App.ProgressWindow.ShowWindow(AppManager.App.AppWindow);
            });

            Instance.StopSyncing();

            try
            {
                // Download reports success as a bool; the package file itself is written by
                // DownloadCompleteCallback, registered above as CompleteCallback.
                bool result = download.Download();

                if (result == false)
                {
                    AppManager.App.ProgressWindow.Close();

                    _infoLog.Write("Something went wrong downloading the update file.", true);
                    ShowMessage(L8n.LocalizedString("Key_DownloadFailed"));
                    return;
                }


                
                _infoLog.Write("Update file downloaded successfully.");

                obj.InvokeOnMainThread(delegate
                {
                    AppManager.App.ProgressWindow.Close();
                });

                // Relaunches only when the package file exists; RelaunchAfterDelay terminates the
                // app, and the shell opens the package after 2 seconds.
                if (File.Exists(downloadPath) && result)
                {
                    RelaunchAfterDelay(2f, downloadPath);
                }
            }
            catch (Exception e)
            {
                _infoLog.Write("Something went wrong installing the update: " + e.ToString(), true);
            }
            finally
            {
                Instance.StartSyncing();
            }
        }


        /// <summary>
        /// A callback for DownloadCompleteDelegate()
        /// </summary>
        /// <param name="dataDownloaded"></param>
        /// <returns>true, if the update has been saved completely; otherwise false</returns>
        private bool DownloadCompleteCallback(byte[] dataDownloaded, int bytesProcessed)
        {
            // Writes the package only when data is present and bytesProcessed equals the largest
            // total seen by DownloadProgressCallback, then checks the written file length against
            // the same value. A reported total of 5000 bytes and bytesProcessed 5000 writes the
            // file; 4000 writes nothing. On any failure the file is deleted and syncing is started
            // again, which DownloadUpdate's finally may repeat.
            bool result = false;

            string downloadPath = Path.GetTempPath() + "SyncingSetup.pkg";
            BinaryWriter writer = null;

            try
            {
                if (dataDownloaded != null &&
                    bytesProcessed == _totalDownloadLength)
                {
                    if (File.Exists(downloadPath))
                        File.Delete(downloadPath);

                    writer = new BinaryWriter(new FileStream(downloadPath, FileMode.Create));
                    writer.Write(dataDownloaded);
                    writer.Close();

                    if (new FileInfo(downloadPath).Length == _totalDownloadLength)
                    {
                        result = true;
                    }
                }
            }
            catch (Exception e)
            {
                _infoLog.Write("Error saving update to file: " + e.ToString(), true);
            }
            finally
            {
                if (writer != null)
                    writer.Close();

                if (!result)
                {
                    if (File.Exists(downloadPath))
                        File.Delete(downloadPath);
                    Instance.StartSyncing();
                }
            }

            return result;
        }

        private void DownloadProgressCallback(int bytesSoFar, int totalBytes)
        {
            // The stored total only grows: a smaller report later leaves the larger value in
            // place.
            if (totalBytes > _totalDownloadLength)
            {
                _totalDownloadLength = totalBytes;
            }

            // A total of -1 skips the progress update; otherwise the bar's bounds and value are
            // set on the main thread.
            if (totalBytes != -1)
            {
                var obj = new NSObject();
                obj.InvokeOnMainThread(delegate
                {
                    AppManager.App.ProgressWindow.View.ProgressMinimum = 0;
                    AppManager.App.ProgressWindow.View.ProgressMaximum = totalBytes;
                    AppManager.App.ProgressWindow.View.ProgressValue = bytesSoFar;
                    AppManager.App.ProgressWindow.View.Update();
                });
            }
        }        

        #endregion

        #region Attributes

        #region private fields for attributes

    	/// <summary>
    	/// Largest total reported by DownloadProgressCallback; DownloadCompleteCallback compares
    	/// both the byte count and the written file length with it.
    	/// </summary>
    	private long _totalDownloadLength = 0;
    	#endregion

        public bool TransferStatusWindowVisible;

        public bool PreferencesWindowVisible;

		public bool LicenseWindowVisible;

		public bool LicenseNewWindowVisible;

        /// <summary>
        /// Holds networkCopy, whose name, id and quota fields CreateNetwork and JoinNetwork read;
        /// it has to be set before either of them is called.
        /// </summary>
        public CacheGeneral CacheGeneral;

        /// <summary>
        /// Created on demand by UpdateNetworkList; the delegate below is built once around the
        /// first data source object.
        /// </summary>
        public TeamTableDataSource TeamTableDataSource;
        public TeamTableDelegate TeamTableDelegate;
        
        /// <summary>
        /// Same pattern for the member table: UpdateMemberList creates the data source on demand
        /// and builds the delegate once around it.
        /// </summary>
        public MemberTableDataSource MemberTableDataSource;
        public MemberTableDelegate MemberTableDelegate;

        #endregion
    }
}
