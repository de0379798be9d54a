/*
 * Keeps the application's settings in memory and mirrors each one to a GConf key under
 * /apps/welvavia. The constructor first opens a GConf client. SetDefaults then writes a default
 * for each probed key that GConf does not yet hold, and ReadIniData loads the stored keys into the
 * private fields. After that, every getter returns only the in-memory copy, and every property
 * setter updates its field and at once writes the new value back to GConf. ConfigPath and LogPath
 * have no GConf key; SetDefaults works them out from the config folder on each call.
 */
using System;
using GConf;
using WELVAVIA.X;
using System.IO;


namespace WELVAVIA.Linux
{
	/// <summary>
	/// Each property pairs one private field with one GConf key, given by the key constants below.
	/// A property's name does not always match its key's name: for example AutomaticProxy is stored
	/// under AutoProxyServerEnabled_KEY, and MaxFileCloneDaysArch under MaxLogDaysArch_KEY. Check
	/// the constant used in the setter before renaming either side.
	/// </summary>
	public class IniData
	{
		/// <summary>
		/// Used by SetDefaults, ReadIniData and every setter. It is created first in the
		/// constructor because both calls that follow go through it.
		/// </summary>
		GConf.Client _client;

		const string configPathName = "config";
		const string notificationPathName = "Notifications";
		const string tempPathName = "temp";
		/// <summary>
		/// Added after Utilities.DirectorySeparator to the parent of the config folder to build
		/// LogPath in SetDefaults.
		/// </summary>
		const string logPathName  = "log";
		const string testPathName = "Test"; 
		const string fileSharingPathName = "OutlookSync";
		
		const string OSFile = "os.log";
		const string OWFile = "ow.log";
		const string OLObserverFile = "oa.log";
		const string OLVersionDBLogFile = "ov.log";

		/// <summary>
		/// These initial values hold only until the constructor finishes, because ReadIniData
		/// overwrites each of these fields with what GConf holds.
		/// </summary>
		bool balloonTipsEnabled = true;
		bool startTabFiles = true;
		bool bDiskQuotaMonitoringEnabled;          //disk quota monitoring
		int  intDiskQuotaWarningType;		   //disk quota monitoring
		int  intDiskQuotaMonitoringSize;	   //disk quota monitoring
		bool bAutoProxySvrEnabled = true;          //use the automatic proxy address
		bool bAutomaticLoadControlEnabled;         //control network usage
		bool bShowAutomaticLoadControl;            //control network usage
		bool bAutoProxyFound;                      //internal flag used to keep track of proxy server's state
		string strAutoProxySvrAddress = String.Empty;
		string strAutoProxySvrType = String.Empty;
		int    autoProxySvrPort;
		bool   bManualProxySvrEnabled;			   //user selectable option of turning the manual proxy server on/off
		string strManualProxySvrAddress = String.Empty;
		string strManualProxySvrType = String.Empty;
		int    manualProxySvrPort;

		
		/// <summary>
		/// Filled in by SetDefaults and exposed read-only through ConfigPath and LogPath. Neither
		/// has a GConf key, so neither outlives the instance.
		/// </summary>
		string strConfigPath;
		string strLogPath;
		/// <summary>
		/// strFileSharingPath is reset to empty by SetDefaults and strLastKnownFilePath starts
		/// null. Their keys are written by the setters but never read in this class, so after
		/// construction both hold only what a caller has set since.
		/// </summary>
		string strFileSharingPath;
		string strLastKnownFilePath;
		
		/// <summary>
		/// All int and bool settings below are loaded by ReadIniData with an exact-type cast. The
		/// type used when a key is first written, by the matching setter in SetDefaults, fixes the
		/// type the cast expects later.
		/// </summary>
		int    iSNLogLevel;
        int    iMaxLogSize;
        int    iMaxFileCloneDaysArch;
        int    iOverAllLogSize;
		string strLanguage;
		int    iOSLogLevel;
		/// <summary>
		/// Kept as a plain int in GConf and defaults to 0 when its key is missing.
		/// </summary>
		int    lastDateTrialScreenDisplayed;
		bool   bMessageErrors;
		bool   bSearchForUpdate;
		bool   bStartWithSystem;
		bool   bAllowRemovableDrives;
		bool bFastSync;
		bool bAutomaticConflictSolution;
		bool bAddSubfoldersAutomatically;
		bool bDoNotRememberLicense;
		bool bHideOutlook;
		bool energySaveCheckEnabled;
		bool compressDatabaseOnNextStartup;
		bool bShortcuts;
		bool syncStatusDetails;
		bool showUnreadPopup;
		bool reportStats;
		int peerToRemove;              
		string networkInterfaceSettings;
		int customCountOfOLPeers;
		int customCountOfFSPeers;
		int customCountOfFSNetworks;
		int customCountOfOLNetworks;
		int customCountOfOLFolders;

		//paths to gconf settings
		public static string GCONF_APP_PATH = "/apps/welvavia";
		/// <summary>
		/// Each key string is built once, during static initialization, by joining it onto
		/// GCONF_APP_PATH. Static initializers run in textual order, so GCONF_APP_PATH must stay
		/// declared above them. If it were below, it would still be null here and a key would
		/// become just "/SNLogLevel". Because these fields are public and not readonly, later code
		/// may reassign a key; assigning GCONF_APP_PATH afterwards does not rebuild the strings
		/// already made.
		/// </summary>
		public static string SNLogLevel_KEY = GCONF_APP_PATH + "/SNLogLevel";
        public static string MaxLogSize_KEY = GCONF_APP_PATH + "/MaxLogSize";
        /// <summary>
        /// Backs MaxFileCloneDaysArch, not a property named MaxLogDaysArch.
        /// </summary>
        public static string MaxLogDaysArch_KEY = GCONF_APP_PATH + "/MaxLogDaysArch";
        public static string OverAllLogSize_KEY = GCONF_APP_PATH + "/OverAllLogSize";
		public static string Shortcuts_KEY = GCONF_APP_PATH + "/Shortcuts";
		public static string SyncStatusDetails_KEY = GCONF_APP_PATH + "/SyncStatusDetails";
		public static string ShowUnreadPopup_KEY = GCONF_APP_PATH + "/ShowUnreadPopup";
		public static string CustomCountOfFSPeers_KEY = GCONF_APP_PATH + "/CustomCountOfFSPeers";
		public static string CustomCountOfOLPeers_KEY = GCONF_APP_PATH + "/CustomCountOfOLPeers";
		public static string CustomCountOfFSNetworks_KEY = GCONF_APP_PATH + "/CustomCountOfFSNetworks";
		public static string CustomCountOfOLNetworks_KEY = GCONF_APP_PATH + "/CustomCountOfOLNetworks";
		public static string CustomCountOfOLFolders_KEY = GCONF_APP_PATH + "/CustomCountOfOLFolders";
		public static string LastDateTrialScreenDisplayed_KEY = GCONF_APP_PATH + "/LastDateTrialScreenDisplayed";
		public static string MessageErrors_KEY = GCONF_APP_PATH + "/MessageErrors";
		public static string SearchForUpdate_KEY = GCONF_APP_PATH + "/SearchForUpdate";
		public static string FastSync_KEY = GCONF_APP_PATH + "/FastSync";
		public static string StartWithSystem_KEY = GCONF_APP_PATH + "/StartWithSystem";
		public static string AllowRemovableDrives_KEY = GCONF_APP_PATH + "/AllowRemovableDrives";
		public static string AutomaticConflictSolution_KEY = GCONF_APP_PATH + "/AutomaticConflictSolution";
		public static string AddSubfoldersAutomatically_KEY = GCONF_APP_PATH + "/AddSubfoldersAutomatically";
		public static string HideOutlook_KEY = GCONF_APP_PATH + "/HideOutlook";
		public static string DoNotRememberLicense_KEY = GCONF_APP_PATH + "/DoNotRememberLicense";
		public static string EnergySaveCheckEnabled_KEY = GCONF_APP_PATH + "/EnergySaveCheckEnabled";
		public static string CompressDatabaseOnNextStartup_KEY = GCONF_APP_PATH + "/CompressDatabaseOnNextStartup";
		public static string StartTabFiles_KEY = GCONF_APP_PATH + "/StartTabFiles";
		public static string PeerToRemove_KEY = GCONF_APP_PATH + "/PeerToRemove";
		/// <summary>
		/// Backs AutomaticLoadControlEnabled.
		/// </summary>
		public static string AutomaticLoadControl_KEY = GCONF_APP_PATH + "/AutomaticLoadControl";
		public static string ShowAutomaticLoadControl_KEY = GCONF_APP_PATH + "/ShowAutomaticLoadControl";
		public static string NetworkInterfaceSettings_KEY = GCONF_APP_PATH + "/NetworkInterfaceSettings";
		public static string Language_KEY = GCONF_APP_PATH + "/Language";
		/// <summary>
		/// Backs DiskQuotaMonitoringEnabled; the two keys after it back DiskQuotaWarningType and
		/// DiskQuotaMonitoringSize.
		/// </summary>
		public static string DiskQuotaMonitoringOn_KEY = GCONF_APP_PATH + "/DiskQuotaMonitoringOn";
		public static string DiskQuotaWarningType_KEY = GCONF_APP_PATH + "/DiskQuotaWarningType";
		public static string DiskQuotaMonitoringSize_KEY = GCONF_APP_PATH + "/DiskQuotaMonitoringSize";
		public static string AutoProxyServerFound_KEY = GCONF_APP_PATH + "/AutoProxyServerFound";
		/// <summary>
		/// Backs AutomaticProxy, just as ManualProxyServerEnabled_KEY below backs ManualProxy.
		/// </summary>
		public static string AutoProxyServerEnabled_KEY = GCONF_APP_PATH + "/AutoProxyServerEnabled";
		public static string AutoProxyServerAddress_KEY = GCONF_APP_PATH + "/AutoProxyServerAddress";
		public static string AutoProxyServerPort_KEY = GCONF_APP_PATH + "/AutoProxyServerPort";
		public static string AutoProxyServerType_KEY = GCONF_APP_PATH + "/AutoProxyServerType";
		public static string ManualProxyServerEnabled_KEY = GCONF_APP_PATH + "/ManualProxyServerEnabled";
		public static string ManualProxyServerAddress_KEY = GCONF_APP_PATH + "/ManualProxyServerAddress";
		public static string ManualProxyServerPort_KEY = GCONF_APP_PATH + "/ManualProxyServerPort";
		public static string ManualProxyServerType_KEY = GCONF_APP_PATH + "/ManualProxyServerType";
		public static string BalloonTipsEnabled_KEY = GCONF_APP_PATH + "/BalloonTipsEnabled";
		public static string ReportStats_KEY = GCONF_APP_PATH + "/ReportStats";
		public static string OSLogLevel_KEY = GCONF_APP_PATH + "/OSLogLevel";
		/// <summary>
		/// This key and LastKnownFilePath_KEY are only written, by the FileSharingPath and
		/// KnownFilePath setters. Neither SetDefaults nor ReadIniData reads them.
		/// </summary>
		public static string FileSharing_KEY = GCONF_APP_PATH + "/FileSharing";
		public static string LastKnownFilePath_KEY = GCONF_APP_PATH + "/LastKnownFilePath";
		/// <summary>
		/// The eight geometry keys back the MainWindow and TransferStatus properties near the end
		/// of the class.
		/// </summary>
		public static string MainWindowPosX_KEY = GCONF_APP_PATH + "/MainWindowPosX";
		public static string MainWindowPosY_KEY = GCONF_APP_PATH + "/MainWindowPosY";
		public static string MainWindowWidth_KEY = GCONF_APP_PATH + "/MainWindowWidth";
		public static string MainWindowHeight_KEY = GCONF_APP_PATH + "/MainWindowHeight";
		public static string TransferStatusPosX_KEY = GCONF_APP_PATH + "/TransferStatusPosX";
		public static string TransferStatusPosY_KEY = GCONF_APP_PATH + "/TransferStatusPosY";
		public static string TransferStatusWidth_KEY = GCONF_APP_PATH + "/TransferStatusWidth";
		public static string TransferStatusHeight_KEY = GCONF_APP_PATH + "/TransferStatusHeight";


		/// <summary>
		/// The order matters. ReadIniData reads every key without catching NoSuchKeyException, and
		/// in an empty GConf tree each key stays missing until SetDefaults writes it. Swapping the
		/// two calls would make the first construction throw on the first missing key.
		/// </summary>
		public IniData()
		{
			_client = new GConf.Client();
            SetDefaults();
			ReadIniData();
		}

		/// <summary>
		/// Recomputes the two paths and clears the in-memory file sharing path. It then probes each
		/// key with a Get whose result it discards. Only when that Get throws NoSuchKeyException
		/// does the catch assign the default through the property, whose setter stores it in both
		/// the field and GConf. Keys that already exist keep their stored value, and ReadIniData
		/// fills their fields. Any other exception from Get is not caught, so it stops the method
		/// and leaves the later keys unprobed. A second call only adds keys that have gone missing.
		/// </summary>
		public void SetDefaults()
		{
			strConfigPath = Utilities.GetConfigFolder();
			// RemoveLastSlash must run first, because Directory.GetParent of a path ending in a
			// separator returns that same folder rather than its parent. Example: if the config
			// folder without its last slash is /a/b/config, GetParent gives /a/b, and with a slash
			// separator LogPath becomes /a/b/log. The string concatenation turns the DirectoryInfo
			// into text.
			strLogPath = System.IO.Directory.GetParent(Utilities.RemoveLastSlash(strConfigPath)) +
				Utilities.DirectorySeparator + logPathName;

			// Reset on every call. Because FileSharing_KEY is never read back, a value stored
			// earlier does not reach this field.
			strFileSharingPath = String.Empty;

			try
			{
				// This Get only tests whether the key exists; its value is ignored. A missing log
				// level becomes 2.
				_client.Get(SNLogLevel_KEY);
			}
			catch (NoSuchKeyException) 
			{
				SNLogLevel = 2;
			}
            try
            {
                _client.Get(MaxLogSize_KEY);
            }
            catch (NoSuchKeyException)
            {
                MaxLogSize = 1;
            }
            try
            {
                // Probes MaxLogDaysArch_KEY, but the default goes through MaxFileCloneDaysArch,
                // whose setter writes that same key. Changing one name without the other would
                // probe one key and fill another.
                _client.Get(MaxLogDaysArch_KEY);
            }
            catch (NoSuchKeyException)
            {
                MaxFileCloneDaysArch = 10;
            }
            try
            {
                _client.Get(OverAllLogSize_KEY);
            }
			catch (NoSuchKeyException)
			{
				OverAllLogSize = 12;
			}
			try
			{
				_client.Get(Shortcuts_KEY);
			}
			catch (NoSuchKeyException)
			{
				Shortcuts = true;
			}
			try
			{
				_client.Get(SyncStatusDetails_KEY);
			}
			catch (NoSuchKeyException)
			{
				SyncStatusDetails = false;
			}
			try
			{
				_client.Get(ShowUnreadPopup_KEY);
			}
			catch (NoSuchKeyException)
			{
				ShowUnreadPopup = false;
			}
			try
			{
				// All five custom counts default to 0 when their keys are missing.
				_client.Get(CustomCountOfFSPeers_KEY);
			}
			catch (NoSuchKeyException)
			{
				CustomCountOfFSPeers = 0;
			}
			try
			{
				_client.Get(CustomCountOfOLPeers_KEY);
			}
			catch (NoSuchKeyException)
			{
				CustomCountOfOLPeers = 0;
			}
			try
			{
				_client.Get(CustomCountOfFSNetworks_KEY);
			}
			catch (NoSuchKeyException)
			{
				CustomCountOfFSNetworks = 0;
			}
			try
			{
				_client.Get(CustomCountOfOLNetworks_KEY);
			}
			catch (NoSuchKeyException)
			{
				CustomCountOfOLNetworks = 0;
			}
			try
			{
				_client.Get(CustomCountOfOLFolders_KEY);
			}
			catch (NoSuchKeyException)
			{
				CustomCountOfOLFolders = 0;
			}
			try
			{
			_client.Get(LastDateTrialScreenDisplayed_KEY);
			}
			catch (NoSuchKeyException)
			{
				// When the key has never been written, 0 is stored as its first value.
				LastDateTrialScreenDisplayed = 0;
			}
			try
			{
				_client.Get(MessageErrors_KEY);
			}
			catch (NoSuchKeyException)
			{
				MessageErrors = true;
			}
			try
			{
				_client.Get(SearchForUpdate_KEY);
			}
			catch (NoSuchKeyException)
			{
				SearchForUpdate = true;
			}
			try
			{

				_client.Get(FastSync_KEY);
			}
			catch (NoSuchKeyException)
			{
				FastSync = false;
			}
			try
			{

				_client.Get(StartWithSystem_KEY);
			}
			catch (NoSuchKeyException)
			{
				StartWithSystem = true;
			}
			try
			{
				_client.Get(AllowRemovableDrives_KEY);
			}
			catch (NoSuchKeyException)
			{
				AllowRemovableDrives = false;
			}
			try
			{
				_client.Get(AutomaticConflictSolution_KEY);
			}
			catch (NoSuchKeyException)
			{
				AutomaticConflictSolution = false;
			}
			try
			{
				_client.Get(AddSubfoldersAutomatically_KEY);
			}
			catch (NoSuchKeyException)
			{
				AddSubfoldersAutomatically = true;
			}
			try
			{
                                


				_client.Get(HideOutlook_KEY);
			}
			catch (NoSuchKeyException)
			{
				HideOutlook = false;
			}
			try
			{


				_client.Get(DoNotRememberLicense_KEY);
			}
			catch (NoSuchKeyException)
			{
				DoNotRememberLicense = false;
			}
			try
			{
				_client.Get(EnergySaveCheckEnabled_KEY);
			}
			catch (NoSuchKeyException)
			{
				EnergySaveCheckEnabled = true;
			}
			try
			{
				_client.Get(CompressDatabaseOnNextStartup_KEY);
			}
			catch (NoSuchKeyException)
			{
				CompressDatabaseOnNextStartup = false;
			}
			try
			{
				_client.Get(StartTabFiles_KEY);
			}
			catch (NoSuchKeyException)
			{
				StartTabFiles = true;
			}
			try
			{
				_client.Get(PeerToRemove_KEY);
			}
			catch (NoSuchKeyException)
			{
				PeerToRemove = 0;
			}
			try
			{
				// Probes AutomaticLoadControl_KEY, whose property is AutomaticLoadControlEnabled.
				_client.Get(AutomaticLoadControl_KEY);
			}
			catch (NoSuchKeyException)
			{
				AutomaticLoadControlEnabled = false;
			}
			try
			{
				_client.Get(ShowAutomaticLoadControl_KEY);
			}
			catch (NoSuchKeyException)
			{
				ShowAutomaticLoadControl = false;
			}
			try
			{
				// String settings get String.Empty instead of being left unset, so the string
				// casts in ReadIniData find a stored key.
				_client.Get(NetworkInterfaceSettings_KEY);
			}
			catch (NoSuchKeyException)
			{
				NetworkInterfaceSettings = String.Empty;
			} 
			try
			{

				_client.Get(Language_KEY);
			}
			catch (NoSuchKeyException)
			{
				// A missing language becomes the code en.
				Language = "en";
			}
			try
			{
				_client.Get(DiskQuotaMonitoringOn_KEY);
			}
			catch (NoSuchKeyException)
			{
				DiskQuotaMonitoringEnabled = false;
			}
			try
			{
				_client.Get(DiskQuotaWarningType_KEY);
			}
			catch (NoSuchKeyException)
			{
				DiskQuotaWarningType = 0;
			}
			try
			{
				_client.Get(DiskQuotaMonitoringSize_KEY);
			}
			catch (NoSuchKeyException)
			{
				DiskQuotaMonitoringSize = 0;
			}
			try
			{
				// AutoProxyFound starts false while AutomaticProxy just below starts true. On a
				// first run, automatic proxy use is therefore switched on although none has been
				// recorded as found.
				_client.Get(AutoProxyServerFound_KEY);
			}
			catch (NoSuchKeyException)
			{
				AutoProxyFound = false;
			}

			try
			{
				_client.Get(AutoProxyServerEnabled_KEY);
			}
			catch (NoSuchKeyException)
			{
				AutomaticProxy = true;
			}
			try
			{
				_client.Get(AutoProxyServerAddress_KEY);
			}
			catch (NoSuchKeyException)
			{
				AutomaticProxyAddress = String.Empty;
			}
			try
			{
				// Both the automatic and the manual proxy port default to 0, and both address and
				// type default to empty.
				_client.Get(AutoProxyServerPort_KEY);
			}
			catch (NoSuchKeyException)
			{
				AutomaticProxyPort = 0;

			}
			try
			{
				_client.Get(AutoProxyServerType_KEY);
			}
			catch (NoSuchKeyException)
			{
				AutomaticProxyType = String.Empty;
			}

			try
			{
				_client.Get(ManualProxyServerEnabled_KEY);
			}
			catch (NoSuchKeyException)
			{
				ManualProxy = false;
			}
			try
			{
				_client.Get(ManualProxyServerAddress_KEY);
			}
			catch (NoSuchKeyException)
			{
				ManualProxyAddress = String.Empty;
			}
			try
			{
				_client.Get(ManualProxyServerPort_KEY);
			}
			catch (NoSuchKeyException)
			{
				ManualProxyPort = 0;
			}

			try
			{
				_client.Get(ManualProxyServerType_KEY);
			}
			catch (NoSuchKeyException)
			{
				ManualProxyType = String.Empty;
			}
			try
			{
				_client.Get(BalloonTipsEnabled_KEY);
			}
			catch (NoSuchKeyException)
			{
				BalloonTipsEnabled = true;
			}
			try
			{
				_client.Get(ReportStats_KEY);
			}
			catch (NoSuchKeyException)
			{
				ReportStats = false;
			}
			try
			{
				_client.Get(OSLogLevel_KEY);
			}
			catch (NoSuchKeyException)
			{
				OSLogLevel = 2;
			}
			try
			{
				// Each window and transfer-status geometry value defaults to -1, the same value
				// the fields are initialized with. A reader therefore sees -1 both before and
				// after a first run that stored nothing else.
				_client.Get(MainWindowPosX_KEY);
			}
			catch (NoSuchKeyException)
			{
				MainWindowPosX = -1;
			}
			try
			{
				_client.Get(MainWindowPosY_KEY);
			}
			catch (NoSuchKeyException)
			{
				MainWindowPosY = -1;
			}
			try
			{
				_client.Get(MainWindowWidth_KEY);
			}
			catch (NoSuchKeyException)
			{
				MainWindowWidth = -1;
			}
			try
			{
				_client.Get(MainWindowHeight_KEY);
			}
			catch (NoSuchKeyException)
			{
				MainWindowHeight = -1;
			}
			
			
			try
			{
				_client.Get(TransferStatusPosX_KEY);
			}
			catch (NoSuchKeyException)
			{
				TransferStatusPosX = -1;
			}
			try
			{
				_client.Get(TransferStatusPosY_KEY);
			}
			catch (NoSuchKeyException)
			{
				TransferStatusPosY = -1;
			}
			try
			{
				_client.Get(TransferStatusWidth_KEY);
			}
			catch (NoSuchKeyException)
			{
				TransferStatusWidth = -1;
			}
			try
			{
				_client.Get(TransferStatusHeight_KEY);
			}
			catch (NoSuchKeyException)
			{
				TransferStatusHeight = -1;
			}
		}
		/// <summary>
		/// Copies each key from GConf straight into its field, bypassing the setters, so nothing is
		/// written back. Each Get result is unboxed with a cast to the exact type. A key stored
		/// with another type, such as an int where a bool is expected, raises InvalidCastException,
		/// and a missing key raises NoSuchKeyException. Either one stops the method and leaves the
		/// later fields unread. Calling it again replaces the fields with whatever GConf holds at
		/// that moment, including values changed outside this instance.
		/// </summary>
		public void ReadIniData()
		{			
			
			
            // MaxLogDaysArch_KEY, two lines below, fills iMaxFileCloneDaysArch, matching the key
            // its property writes.
            iSNLogLevel = (int)_client.Get(SNLogLevel_KEY);
            iMaxLogSize = (int)_client.Get(MaxLogSize_KEY);
            iMaxFileCloneDaysArch = (int)_client.Get(MaxLogDaysArch_KEY);
            iOverAllLogSize = (int)_client.Get(OverAllLogSize_KEY);
			bShortcuts = (bool)_client.Get(Shortcuts_KEY);
			syncStatusDetails = (bool)_client.Get(SyncStatusDetails_KEY);
			showUnreadPopup = (bool)_client.Get(ShowUnreadPopup_KEY);
			customCountOfFSPeers = (int)_client.Get(CustomCountOfFSPeers_KEY);
			customCountOfOLPeers = (int)_client.Get(CustomCountOfOLPeers_KEY);
			customCountOfFSNetworks = (int)_client.Get(CustomCountOfFSNetworks_KEY);
			customCountOfOLNetworks = (int)_client.Get(CustomCountOfOLNetworks_KEY);
			customCountOfOLFolders = (int)_client.Get(CustomCountOfOLFolders_KEY);
			lastDateTrialScreenDisplayed = (int)_client.Get(LastDateTrialScreenDisplayed_KEY);
			bMessageErrors = (bool)_client.Get(MessageErrors_KEY);
			bSearchForUpdate = (bool)_client.Get(SearchForUpdate_KEY);
			bFastSync = (bool)_client.Get(FastSync_KEY);
			bStartWithSystem = (bool)_client.Get(StartWithSystem_KEY);
			bAllowRemovableDrives = (bool)_client.Get(AllowRemovableDrives_KEY);
			bAutomaticConflictSolution = (bool)_client.Get(AutomaticConflictSolution_KEY);
			bAddSubfoldersAutomatically = (bool)_client.Get(AddSubfoldersAutomatically_KEY);
			bHideOutlook = (bool)_client.Get(HideOutlook_KEY);
			bDoNotRememberLicense = (bool)_client.Get(DoNotRememberLicense_KEY);
			energySaveCheckEnabled = (bool)_client.Get(EnergySaveCheckEnabled_KEY);
			compressDatabaseOnNextStartup = (bool)_client.Get(CompressDatabaseOnNextStartup_KEY);
			startTabFiles = (bool)_client.Get(StartTabFiles_KEY);
			peerToRemove = (int)_client.Get(PeerToRemove_KEY);
			bAutomaticLoadControlEnabled = (bool)_client.Get(AutomaticLoadControl_KEY);
			bShowAutomaticLoadControl = (bool)_client.Get(ShowAutomaticLoadControl_KEY);
			networkInterfaceSettings = (string)_client.Get(NetworkInterfaceSettings_KEY);
			strLanguage = (string)_client.Get(Language_KEY);
			bDiskQuotaMonitoringEnabled = (bool)_client.Get(DiskQuotaMonitoringOn_KEY);
			intDiskQuotaWarningType = (int)_client.Get(DiskQuotaWarningType_KEY);
			intDiskQuotaMonitoringSize = (int)_client.Get(DiskQuotaMonitoringSize_KEY);
			bAutoProxyFound = (bool)_client.Get(AutoProxyServerFound_KEY);
			bAutoProxySvrEnabled = (bool)_client.Get(AutoProxyServerEnabled_KEY);
			strAutoProxySvrAddress = (string)_client.Get(AutoProxyServerAddress_KEY);
			autoProxySvrPort = (int)_client.Get(AutoProxyServerPort_KEY);
			strAutoProxySvrType = (string)_client.Get(AutoProxyServerType_KEY);
			bManualProxySvrEnabled = (bool)_client.Get(ManualProxyServerEnabled_KEY);
			strManualProxySvrAddress = (string)_client.Get(ManualProxyServerAddress_KEY);
			manualProxySvrPort = (int)_client.Get(ManualProxyServerPort_KEY);
			strManualProxySvrType = (string)_client.Get(ManualProxyServerType_KEY);
			balloonTipsEnabled = (bool)_client.Get(BalloonTipsEnabled_KEY);
			reportStats = (bool)_client.Get(ReportStats_KEY);
			iOSLogLevel = (int)_client.Get(OSLogLevel_KEY);			
			// The geometry fields declared near the end of the class are loaded here too, and
			// their -1 initializers give way to the stored values.
			mainWindowPosX = (int)_client.Get(MainWindowPosX_KEY);
			mainWindowPosY = (int)_client.Get(MainWindowPosY_KEY);
			mainWindowWidth = (int)_client.Get(MainWindowWidth_KEY);
			mainWindowHeight = (int)_client.Get(MainWindowHeight_KEY);
			transferStatusPosX = (int)_client.Get(TransferStatusPosX_KEY);
			transferStatusPosY = (int)_client.Get(TransferStatusPosY_KEY);
			transferStatusWidth = (int)_client.Get(TransferStatusWidth_KEY);
			transferStatusHeight = (int)_client.Get(TransferStatusHeight_KEY);
		}
		
		/// <summary>
		/// Read-only. The value comes from SetDefaults, not from GConf.
		/// </summary>
		public string ConfigPath
		{
			get { return strConfigPath; }
		}

		public string LogPath
		{
			get { return strLogPath; }
		}

		/// <summary>
		/// The getter returns what this instance holds since the last SetDefaults call or
		/// assignment. The setter also stores the value under FileSharing_KEY.
		/// </summary>
		public string FileSharingPath
		{	get 
			{  return strFileSharingPath; }
			set
			{
				strFileSharingPath = value;
                _client.Set(FileSharing_KEY, strFileSharingPath);
			}
		}
		/// <summary>
		/// Every setter in the class uses this order: field first, then GConf. If _client.Set
		/// throws, the field already holds the new value while GConf keeps the old one. No setter
		/// compares against the current value, so assigning an unchanged value still writes to
		/// GConf.
		/// </summary>
		public int LastDateTrialScreenDisplayed
		{
			set
			{ 
				lastDateTrialScreenDisplayed = value;
                _client.Set(LastDateTrialScreenDisplayed_KEY, lastDateTrialScreenDisplayed);
			}
			get{ return lastDateTrialScreenDisplayed; }
		}
		public bool ReportStats
		{
			set 
			{
				reportStats = value;
                _client.Set(ReportStats_KEY, reportStats);
			}
			get { return reportStats; }
		}


		public bool BalloonTipsEnabled
		{
			set 
			{
				balloonTipsEnabled = value;
                _client.Set(BalloonTipsEnabled_KEY, balloonTipsEnabled);
			}
			get { return balloonTipsEnabled; }
		}

		/// <summary>
		/// No range check is done; any int is stored and returned as given. When the key is
		/// missing, SetDefaults supplies 2.
		/// </summary>
		public int SNLogLevel                              
		{
			set 
			{
				iSNLogLevel = value;
                _client.Set(SNLogLevel_KEY, iSNLogLevel);
			}
			get { return iSNLogLevel; }
		}
        public int MaxLogSize
        {
            set
            {
                iMaxLogSize = value;
                _client.Set(MaxLogSize_KEY, iMaxLogSize);
            }
            get { return iMaxLogSize; }
        }
        /// <summary>
        /// Stored under MaxLogDaysArch_KEY; defaults to 10.
        /// </summary>
        public int MaxFileCloneDaysArch
        {
            set
            {
                iMaxFileCloneDaysArch = value;
                _client.Set(MaxLogDaysArch_KEY, iMaxFileCloneDaysArch);
            }
            get { return iMaxFileCloneDaysArch; }
        }
        /// <summary>
        /// Defaults to 12, while MaxLogSize defaults to 1.
        /// </summary>
        public int OverAllLogSize
        {
            set
            {
                iOverAllLogSize = value;
                _client.Set(OverAllLogSize_KEY, iOverAllLogSize);
            }
            get { return iOverAllLogSize; }
        }
		/// <summary>
		/// Any string, including empty, is stored as given.
		/// </summary>
		public string NetworkInterfaceSettings
		{
			set 
			{
				networkInterfaceSettings = value;
                _client.Set(NetworkInterfaceSettings_KEY, networkInterfaceSettings);
			}
			get { return networkInterfaceSettings; }
		}

		/// <summary>
		/// Any string is accepted. At construction it becomes en only if the key is missing.
		/// </summary>
		public string Language
		{ 
			set 
			{ 
				strLanguage = value;
                _client.Set(Language_KEY, strLanguage);
			}
			get { return strLanguage; }
		}
		public int OSLogLevel
		{
			set 
			{
				iOSLogLevel = value;
                _client.Set(OSLogLevel_KEY, iOSLogLevel);
			}
			get { return iOSLogLevel; }
		}
		public bool MessageErrors
		{
			set 
			{
				bMessageErrors = value;
                _client.Set(MessageErrors_KEY, bMessageErrors);
			}
			get { return bMessageErrors; }
		}
		public bool StartWithSystem
		{
			set 
			{
				bStartWithSystem = value;
                _client.Set(StartWithSystem_KEY, bStartWithSystem);
			}
			get { return bStartWithSystem; }
		}
		public bool AllowRemovableDrives
		{
			set 
			{
				bAllowRemovableDrives = value;
                _client.Set(AllowRemovableDrives_KEY, bAllowRemovableDrives);
			}
			get { return bAllowRemovableDrives; }
		}
		public bool SearchForUpdate
		{
			set 
			{
				bSearchForUpdate = value;
                _client.Set(SearchForUpdate_KEY, bSearchForUpdate);
			}
			get { return bSearchForUpdate; }
		}	
		public bool AddSubfoldersAutomatically
		{
			set 
			{
				bAddSubfoldersAutomatically = value;
                _client.Set(AddSubfoldersAutomatically_KEY, bAddSubfoldersAutomatically);
			}
			get { return bAddSubfoldersAutomatically; }
		}

		public bool AutomaticConflictSolution
		{
			set 
			{
				bAutomaticConflictSolution = value;
                _client.Set(AutomaticConflictSolution_KEY, bAutomaticConflictSolution);
			}
			get { return bAutomaticConflictSolution; }
		}
        public bool FastSync
        {
            set
            {
                bFastSync = value;
                _client.Set(FastSync_KEY, bFastSync);
            }
            get { return bFastSync; }
        }
		public bool CompressDatabaseOnNextStartup
		{
			set 
			{
				compressDatabaseOnNextStartup = value;
                _client.Set(CompressDatabaseOnNextStartup_KEY, compressDatabaseOnNextStartup);
			}
			get { return compressDatabaseOnNextStartup; }
		}
		
		public bool HideOutlook
		{
			set 
			{
				bHideOutlook = value;
                _client.Set(HideOutlook_KEY, bHideOutlook);
			}
			get { return bHideOutlook; }
		}
		public bool DoNotRememberLicense
		{
			set 
			{
				bDoNotRememberLicense = value;
                _client.Set(DoNotRememberLicense_KEY, bDoNotRememberLicense);
			}
			get { return bDoNotRememberLicense; }
		}
		public bool EnergySaveCheckEnabled
		{
			set 
			{
				energySaveCheckEnabled = value;
                _client.Set(EnergySaveCheckEnabled_KEY, energySaveCheckEnabled);
			}
			get { return energySaveCheckEnabled; }
		}
		public int PeerToRemove
		{
			set 
			{ 
				peerToRemove = value;
                _client.Set(PeerToRemove_KEY, peerToRemove);
			}
			get { return peerToRemove; }
		}
		public int CustomCountOfOLPeers
		{
			set 
			{ 
				customCountOfOLPeers = value;
                _client.Set(CustomCountOfOLPeers_KEY, customCountOfOLPeers);
			}
			get { return customCountOfOLPeers; }
		}
		public int CustomCountOfFSPeers
		{
			set 
			{ 
				customCountOfFSPeers = value;
                _client.Set(CustomCountOfFSPeers_KEY, customCountOfFSPeers);
			}
			get { return customCountOfFSPeers; }
		}
		public int CustomCountOfFSNetworks
		{
			set 
			{ 
				customCountOfFSNetworks = value;
                _client.Set(CustomCountOfFSNetworks_KEY, customCountOfFSNetworks);
			}
			get { return customCountOfFSNetworks; }
		}
		public int CustomCountOfOLNetworks
		{
			set 
			{ 
				customCountOfOLNetworks = value;
                _client.Set(CustomCountOfOLNetworks_KEY, customCountOfOLNetworks);
			}
			get { return customCountOfOLNetworks; }
		}
		public int CustomCountOfOLFolders
		{
			set 
			{ 
				customCountOfOLFolders = value;
                _client.Set(CustomCountOfOLFolders_KEY, customCountOfOLFolders);
			}
			get { return customCountOfOLFolders; }
		}
		public bool Shortcuts
		{
			set 
			{
				bShortcuts = value;
                _client.Set(Shortcuts_KEY, bShortcuts);
			}
			get { return bShortcuts; }
		}
		public bool SyncStatusDetails
		{
			set 
			{
				syncStatusDetails = value;
                _client.Set(SyncStatusDetails_KEY, syncStatusDetails);
			}
			get { return syncStatusDetails; }
		}
		public bool ShowUnreadPopup
		{
			set 
			{
				showUnreadPopup = value;
                _client.Set(ShowUnreadPopup_KEY, showUnreadPopup);
			}
			get { return showUnreadPopup; }
		}
		public bool StartTabFiles
		{
			set 
			{
				startTabFiles = value;
                _client.Set(StartTabFiles_KEY, startTabFiles);
			}
			get { return startTabFiles; }
		}
		/// <summary>
		/// Uses LastKnownFilePath_KEY. Because that key is never read, the field stays null after
		/// construction until this setter runs.
		/// </summary>
		public string KnownFilePath
		{
			set
			{
				strLastKnownFilePath = value;
                _client.Set(LastKnownFilePath_KEY, strLastKnownFilePath);
			}
			get { return strLastKnownFilePath; }
		}
		/// <summary>
		/// Stored under AutomaticLoadControl_KEY.
		/// </summary>
		public bool AutomaticLoadControlEnabled
		{
			set 
			{
				bAutomaticLoadControlEnabled = value;
                _client.Set(AutomaticLoadControl_KEY, bAutomaticLoadControlEnabled);
			}
			get { return bAutomaticLoadControlEnabled; }
		}
		public bool ShowAutomaticLoadControl
		{
			set 
			{
				bShowAutomaticLoadControl = value;
                _client.Set(ShowAutomaticLoadControl_KEY, bShowAutomaticLoadControl);
			}
			get { return bShowAutomaticLoadControl; }
		}
		
		/// <summary>
		/// Stored under DiskQuotaMonitoringOn_KEY. The warning type and size below default to 0 and
		/// are stored whether or not monitoring is on.
		/// </summary>
		public bool DiskQuotaMonitoringEnabled
		{
			set 
			{
				bDiskQuotaMonitoringEnabled = value;
                _client.Set(DiskQuotaMonitoringOn_KEY, bDiskQuotaMonitoringEnabled);
			}
			get { return bDiskQuotaMonitoringEnabled; }
		}
		public int DiskQuotaWarningType
		{
			set 
			{
				intDiskQuotaWarningType = value;
                _client.Set(DiskQuotaWarningType_KEY, intDiskQuotaWarningType);
			}
			get { return intDiskQuotaWarningType; }
		}
		
		public int DiskQuotaMonitoringSize
		{
			set 
			{
				intDiskQuotaMonitoringSize = value;
                _client.Set(DiskQuotaMonitoringSize_KEY, intDiskQuotaMonitoringSize);
			}
			get { return intDiskQuotaMonitoringSize; }
		}

		/// <summary>
		/// Because ReadIniData loads this at construction, a value set here carries over to the
		/// next instance.
		/// </summary>
		public bool AutoProxyFound
		{
			set 
			{
				bAutoProxyFound = value;
                _client.Set(AutoProxyServerFound_KEY, bAutoProxyFound);
			}
			get { return bAutoProxyFound; }
		}
		/// <summary>
		/// Stored under AutoProxyServerEnabled_KEY; defaults to true.
		/// </summary>
		public bool AutomaticProxy
		{
			set 
			{ 
				bAutoProxySvrEnabled = value;
                _client.Set(AutoProxyServerEnabled_KEY, bAutoProxySvrEnabled);
			}
			get { return bAutoProxySvrEnabled; }
		}
		public string AutomaticProxyAddress
		{
			set 
			{
				strAutoProxySvrAddress = value;
                _client.Set(AutoProxyServerAddress_KEY, strAutoProxySvrAddress);
			}
			get { return strAutoProxySvrAddress; }
		}
		public int AutomaticProxyPort
		{
			set 
			{
				autoProxySvrPort = value;
                _client.Set(AutoProxyServerPort_KEY, autoProxySvrPort);
			}
			get { return autoProxySvrPort; }
		}
		public string AutomaticProxyType
		{
			set 
			{
				strAutoProxySvrType = value;
                _client.Set(AutoProxyServerType_KEY, strAutoProxySvrType);
			}
			get { return strAutoProxySvrType; }
		}
		/// <summary>
		/// Stored under ManualProxyServerEnabled_KEY; defaults to false, with empty address and
		/// type and port 0.
		/// </summary>
		public bool ManualProxy
		{
			set 
			{
				bManualProxySvrEnabled = value;
                _client.Set(ManualProxyServerEnabled_KEY, bManualProxySvrEnabled);
			}
			get { return bManualProxySvrEnabled; }
		}
		public string ManualProxyAddress
		{
			set 
			{
				strManualProxySvrAddress = value;
                _client.Set(ManualProxyServerAddress_KEY, strManualProxySvrAddress);
			}
			get { return strManualProxySvrAddress; }
		}
		public int ManualProxyPort
		{
			set 
			{
				manualProxySvrPort = value;
                _client.Set(ManualProxyServerPort_KEY, manualProxySvrPort);
			}
			get { return manualProxySvrPort; }
		}
		public string ManualProxyType
		{
			set 
			{
				strManualProxySvrType = value;
                _client.Set(ManualProxyServerType_KEY, strManualProxySvrType);
			}
			get { return strManualProxySvrType; }
		}


		/// <summary>
		/// These initializers run before the constructor body, so the fields already hold -1 when
		/// SetDefaults calls the geometry setters.
		/// </summary>
		int mainWindowPosX = -1;
		int mainWindowPosY = -1;
		int mainWindowWidth = -1;
		int mainWindowHeight = -1;
		int transferStatusPosX = -1;
		/// <summary>
		/// =- 1 is parsed as = -1, the same value as the other geometry fields.
		/// </summary>
		int transferStatusPosY =- 1;
		int transferStatusWidth = -1;
		int transferStatusHeight = -1;

		/// <summary>
		/// The geometry setters pass value to GConf instead of the field; the two are equal at that
		/// point, so the stored value is the same.
		/// </summary>
		public int  MainWindowPosX
		{
            set
            {
                mainWindowPosX = value;
                _client.Set(MainWindowPosX_KEY, value);
            }
			get{return mainWindowPosX;}
		}
		public int MainWindowPosY
		{
			set
			{
				mainWindowPosY = value; 
                _client.Set(MainWindowPosY_KEY, value);
			}
			get{return mainWindowPosY;}
		}
		public int MainWindowWidth
		{
			set
			{
				mainWindowWidth = value;
                _client.Set(MainWindowWidth_KEY, value);
			}
			get{return mainWindowWidth;}
		}
		public int MainWindowHeight
		{
			set
			{
				mainWindowHeight = value;
                _client.Set(MainWindowHeight_KEY, value);
			}
			get{return mainWindowHeight;}
		}
		public int TransferStatusPosX
		{
			set
			{
				transferStatusPosX = value;
                _client.Set(TransferStatusPosX_KEY, value);
			}
			get{return transferStatusPosX;}
		}
		public int TransferStatusPosY
		{
			set
			{
				transferStatusPosY = value;
                _client.Set(TransferStatusPosY_KEY, value);
			}
			get{return transferStatusPosY;}
		}
		public int TransferStatusWidth
		{
			set
			{
				transferStatusWidth = value;
                _client.Set(TransferStatusWidth_KEY, value);
			}
			get{return transferStatusWidth;}
		}
		public int TransferStatusHeight
		{
			set
			{
				transferStatusHeight = value;
                _client.Set(TransferStatusHeight_KEY, value);
			}
			get{return transferStatusHeight;}
		}

	}
}
