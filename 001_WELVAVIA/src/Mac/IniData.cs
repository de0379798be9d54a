/*
 * Keeps the application's user settings in memory and mirrors each one to the standard
 * NSUserDefaults store. The constructor first runs SetDefaults, which assigns a default only for
 * keys the store does not yet hold, and then ReadIniData, which copies the stored keys back into
 * the fields. The defaults must therefore be written before the read. Each property setter updates
 * its field and writes the new value to the store at once, so later instances read it back. On a
 * first start, SetDefaults also registers the application as a macOS login item by running
 * osascript.
 */
using System;
using System.IO;
using WELVAVIA.X;
using Foundation;
using System.Diagnostics;

namespace WELVAVIA.Mac {
	public class IniData {
		const string configPathName = "config";
		const string notificationPathName = "Notifications";
		const string tempPathName = "temp";
		/// <summary>
		/// Appended to the parent of the config folder in SetDefaults to build LogPath.
		/// </summary>
		const string logPathName = "log";
		const string testPathName = "Test";
		const string fileSharingPathName = "OutlookSync";
		const string OSFile = "os.log";
		const string OWFile = "ow.log";
		const string OLObserverFile = "oa.log";
		const string OLVersionDBLogFile = "ov.log";

		//Disk Quota stuff
		bool bDiskQuotaMonitoringEnabled;
		/// <summary>
		/// Filled from the keys DiskQuotaMonitoringOn, DiskQuotaWarningType and
		/// DiskQuotaMonitoringSize; the first key name differs from the field and property names,
		/// so search by key when changing storage.
		/// </summary>
		int intDiskQuotaWarningType;
		int intDiskQuotaMonitoringSize;

		/// <summary>
		/// Both paths are set only in SetDefaults and have no setters, so they are recomputed on
		/// each construction rather than read from the store.
		/// </summary>
		private String strConfigPath;
		private String strLogPath;
		private String strFileSharingPath;
		private int iSNLogLevel;
		private int iMaxLogSize;
		private int iMaxFileCloneDaysArch;
		private int iOverAllLogSize;
		/// <summary>
		/// This initial true only lasts until the constructor's ReadIniData replaces it with the
		/// stored value; the same holds for every initializer below.
		/// </summary>
		private bool startTabFiles = true;

		private String strLanguage;
		private int iOSLogLevel;
		private int iOWLogLevel;
		private bool bMessageErrors;
		private bool bSearchForUpdate;
		private bool bStartWithSystem;
		private bool bAllowRemovableDrives;
		private bool bFastSync;
		private bool bAutomaticConflictSolution;
		private bool bAddSubfoldersAutomatically;
		private bool bDoNotRememberLicense;
		private bool bHideOutlook;
		private bool energySaveCheckEnabled;
		private bool compressDatabaseOnNextStartup;
		private bool bShortcuts;
		private bool syncStatusDetails;
		private bool showUnreadPopup;
		private int peerToRemove;
		private string strLastKnownFilePath;
		/// <summary>
		/// Kept as a long but written to the store through an nint, which holds the full 64-bit
		/// value on 64-bit systems.
		/// </summary>
		private long lastDateTrialScreenDisplayed;

		private bool reportStats = false;

		private bool balloonTipsEnabled = true;

		// automatic load control
		private bool bAutomaticLoadControlEnabled;
		private bool bShowAutomaticLoadControl;

		private string networkInterfaceSettings;

		//settings values
		private bool bAutoProxyFound;
		/// <summary>
		/// The proxy fields come in two parallel groups, automatic and manual, each with enabled
		/// flag, address, port and type stored under its own key.
		/// </summary>
		private bool bAutoProxySvrEnabled = true;
		private string strAutoProxySvrAddress = string.Empty;
		private int autoProxySvrPort;
		private string strAutoProxySvrType = string.Empty;

		private bool bManualProxySvrEnabled;
		private string strManualProxySvrAddress = string.Empty;
		private int manualProxySvrPort;
		private string strManualProxySvrType = string.Empty;

		/// <summary>
		/// These counts have no setters here, so their values come only from the store through
		/// ReadIniData.
		/// </summary>
		private int customCountOfOLPeers = 0;
		private int customCountOfFSPeers = 0;
		private int customCountOfFSNetworks = 0;
		private int customCountOfOLNetworks = 0;
		private int customCountOfOLFolders = 0;

		/// <summary>
		/// The order matters: if ReadIniData ran first, absent keys would read as false, 0 or null
		/// instead of the intended defaults, and nothing would have been stored for them.
		/// </summary>
		public IniData () {
			SetDefaults();
			ReadIniData();
		}
		/// <summary>
		/// For each setting, checks whether its key is absent (the NSUserDefaults indexer returns
		/// null) and only then assigns a default, so values the user already saved are never
		/// overwritten. Assigning through a property also stores the default; assigning a field
		/// directly only changes memory, and ReadIniData later replaces that value with what the
		/// store returns for the missing key.
		/// </summary>
		public void SetDefaults()
		{
			//paths
			strConfigPath = Utilities.GetConfigFolder();
			// Directory.GetParent treats a path ending in a separator as naming the folder itself,
			// so the trailing slash is removed first; for a config folder /A/B/config the result
			// is /A/B followed by Utilities.DirectorySeparator and log.
			strLogPath = Directory.GetParent (Utilities.RemoveLastSlash(strConfigPath))+ Utilities.DirectorySeparator + logPathName;
			// Starts empty on every call; it changes only through the FileSharingPath setter.
			strFileSharingPath = "";
			// SN settings
			if (NSUserDefaults.StandardUserDefaults["SNLogLevel"] == null) {
				// The enum is cast to int because the level is kept and stored as an integer.
				SNLogLevel = (int)MessageClass.Normal;	
			}
			if (NSUserDefaults.StandardUserDefaults["MaxLogSize"] == null) {
				MaxLogSize = 1;
			}
			if (NSUserDefaults.StandardUserDefaults["MaxLogDaysArch"] == null) {
				MaxFileCloneDaysArch = 10;
			}
			if (NSUserDefaults.StandardUserDefaults["OverAllLogSize"] == null) {
				OverAllLogSize = 12;
			}

			if (NSUserDefaults.StandardUserDefaults["Shortcuts"] == null) {
				Shortcuts = true;
			}
			if (NSUserDefaults.StandardUserDefaults["SyncStatusDetails"] == null) {
				// Only the field is set here, so nothing is stored; BoolForKey yields false for an
				// absent key, which matches this default after ReadIniData runs.
				syncStatusDetails = false;
			}
			if (NSUserDefaults.StandardUserDefaults["ShowUnreadPopup"] == null) {
				showUnreadPopup = false;
			}

			if (NSUserDefaults.StandardUserDefaults["CustomCountOfFSPeers"] == null) {
				// IntForKey yields 0 for an absent key, so these field-only zero defaults match
				// what ReadIniData reads back for all five counts.
				customCountOfFSPeers = 0;
			}
			if (NSUserDefaults.StandardUserDefaults["CustomCountOfOLPeers"] == null) {
				customCountOfOLPeers = 0;
			}
			if (NSUserDefaults.StandardUserDefaults["CustomCountOfFSNetworks"] == null) {
				customCountOfFSNetworks = 0;
			}
			if (NSUserDefaults.StandardUserDefaults["CustomCountOfOLNetworks"] == null) {
				customCountOfOLNetworks = 0;
			}
			if (NSUserDefaults.StandardUserDefaults["CustomCountOfOLFolders"] == null) {
				customCountOfOLFolders = 0;
			}
			if (NSUserDefaults.StandardUserDefaults["LastDateTrialScreenDisplayed"] == null) {
				// Goes through the property, so a 0 is stored under this key.
				LastDateTrialScreenDisplayed = 0;
			}

			//Options Inhalt
			if (NSUserDefaults.StandardUserDefaults["MessageErrors"] == null) {
				MessageErrors = true;
			}

			if (NSUserDefaults.StandardUserDefaults["SearchForUpdate"] == null) {
				SearchForUpdate = true;
			}

			if (NSUserDefaults.StandardUserDefaults["FastSync"] == null) {
				FastSync = false;
			}

			if (NSUserDefaults.StandardUserDefaults["StartWithSystem"] == null) {
				// Setting the property stores the key, so on later starts the key exists and this
				// whole block, including the login item registration, is skipped.
				StartWithSystem = true;
				//Register the program as a login item
				String strApplicationPaths = "/Applications/WELVAVIA.app";
				// The doubled braces are String.Format escapes for literal braces, so the script
				// ends with the record {path:"/Applications/WELVAVIA.app", hidden:false}.
				String startBox  = String.Format ("-e 'tell application \"System Events\" to make login item at end with properties {{path:\"{0}\", hidden:false}}'", strApplicationPaths);
				// .NET only allows redirected standard streams when UseShellExecute is false;
				// osascript runs the script passed with -e.
				Process myProcess = Process.Start (
					new ProcessStartInfo ("/usr/bin/osascript", startBox) {
						CreateNoWindow = false,
						UseShellExecute = false,
						ErrorDialog = true,
						WindowStyle = ProcessWindowStyle.Normal,
						RedirectStandardError  = true,
						RedirectStandardInput  = true,
						RedirectStandardOutput = true,
					}	
				);
				// Blocks the constructor until osascript has exited.
				myProcess.WaitForExit ();
			}
			if (NSUserDefaults.StandardUserDefaults["AllowRemovableDrives"] == null) {
				AllowRemovableDrives = false;
			}
			if (NSUserDefaults.StandardUserDefaults["AutomaticConflictSolution"] == null) {
				AutomaticConflictSolution = false;
			}
			if (NSUserDefaults.StandardUserDefaults["AddSubfoldersAutomatically"] == null) {
				AddSubfoldersAutomatically = true;
			}
			if (NSUserDefaults.StandardUserDefaults["HideOutlook"] == null) {
				HideOutlook = false;
			}
			if (NSUserDefaults.StandardUserDefaults ["DoNotRememberLicense"] == null) {
				DoNotRememberLicense = false;
			}
			if (NSUserDefaults.StandardUserDefaults ["EnergySaveCheckEnabled"] == null) {
				EnergySaveCheckEnabled = true;
			}
			if (NSUserDefaults.StandardUserDefaults ["CompressDatabaseOnNextStartup"] == null) {
				CompressDatabaseOnNextStartup = false;
			}
			if (NSUserDefaults.StandardUserDefaults ["StartTabFiles"] == null) {
				StartTabFiles = true;
			}
			if (NSUserDefaults.StandardUserDefaults ["PeerToRemove"] == null) {
				PeerToRemove = 0;
			}

			//automatic load control
			if (NSUserDefaults.StandardUserDefaults ["AutomaticLoadControl"] == null) {
				AutomaticLoadControlEnabled = false;
			}
			if (NSUserDefaults.StandardUserDefaults ["ShowAutomaticLoadControl"] == null) {
				ShowAutomaticLoadControl = false;
			}

			if (NSUserDefaults.StandardUserDefaults ["NetworkInterfaceSettings"] == null) {
				// Field-only default; nothing is stored for this key here.
				networkInterfaceSettings = "";
			}

			if (NSUserDefaults.StandardUserDefaults ["Language"] == null) {
				// Stored through the property, so ReadIniData reads "en" back on a first start.
				Language = "en";

			}
			if (NSUserDefaults.StandardUserDefaults ["DiskQuotaMonitoringOn"] == null) {
				DiskQuotaMonitoringEnabled = false;

			}
			if (NSUserDefaults.StandardUserDefaults ["DiskQuotaWarningType"] == null) {
				DiskQuotaWarningType = 0;
			}
			if (NSUserDefaults.StandardUserDefaults ["DiskQuotaMonitoringSize"] == null) {
				DiskQuotaMonitoringSize = 0;
			}

			//load settings default values
			if (NSUserDefaults.StandardUserDefaults ["AutoProxyServerFound"] == null) {
				AutoProxyFound = false;
			}
			if (NSUserDefaults.StandardUserDefaults ["AutoProxyServerEnabled"] == null) {
				// Automatic proxy defaults to on and manual proxy (below) to off; the two flags
				// are stored independently and nothing here keeps them exclusive.
				AutomaticProxy = true;
			}
			if (NSUserDefaults.StandardUserDefaults ["AutoProxyServerAddress"] == null) {
				AutomaticProxyAddress = "";
			}
			if (NSUserDefaults.StandardUserDefaults ["AutoProxyServerPort"] == null) {
				AutomaticProxyPort = 0;
			}
			if (NSUserDefaults.StandardUserDefaults ["AutoProxyServerType"] == null) {
				AutomaticProxyType = "";
			}
			if (NSUserDefaults.StandardUserDefaults ["ManualProxyServerEnabled"] == null) {
				ManualProxy = false;
			}
			if (NSUserDefaults.StandardUserDefaults ["ManualProxyServerAddress"] == null) {
				ManualProxyAddress = "";
			}
			if (NSUserDefaults.StandardUserDefaults ["ManualProxyServerPort"] == null) {
				ManualProxyPort = 0;
			}
			if (NSUserDefaults.StandardUserDefaults ["ManualProxyServerType"] == null) {
				ManualProxyType = "";
			}

			if (NSUserDefaults.StandardUserDefaults ["BalloonTipsEnabled"] == null) {
				BalloonTipsEnabled = true;
			}
			if (NSUserDefaults.StandardUserDefaults ["ReportStats"] == null) {
				// Field-only default; BoolForKey returns false for the absent key, giving the same
				// result.
				reportStats = false;
			}

			if (NSUserDefaults.StandardUserDefaults ["OSLogLevel"] == null) {
				// Uses the same default level as SNLogLevel above.
				OSLogLevel = (int)MessageClass.Normal;
			}


		}
		/// <summary>
		/// Assigns the fields directly instead of using the setters, so reading writes nothing back
		/// to the store. Absent keys come back as false from BoolForKey, 0 from IntForKey and null
		/// from StringForKey. It can be called again later to pick up values another part of the
		/// program has written to the store.
		/// </summary>
		public void ReadIniData()
		{
			// IntForKey returns an nint; the int cast keeps only the low 32 bits on 64-bit
			// systems, so a stored value outside the int range wraps.
			iSNLogLevel = (int)NSUserDefaults.StandardUserDefaults.IntForKey ("SNLogLevel");
			iMaxLogSize = (int)NSUserDefaults.StandardUserDefaults.IntForKey ("MaxLogSize");
			// The stored key is MaxLogDaysArch even though the field and property are named after
			// file clones.
			iMaxFileCloneDaysArch = (int)NSUserDefaults.StandardUserDefaults.IntForKey ("MaxLogDaysArch");
			iOverAllLogSize = (int)NSUserDefaults.StandardUserDefaults.IntForKey ("OverAllLogSize");
			bShortcuts = NSUserDefaults.StandardUserDefaults.BoolForKey ("Shortcuts");
			syncStatusDetails = NSUserDefaults.StandardUserDefaults.BoolForKey ("SyncStatusDetails");
			showUnreadPopup = NSUserDefaults.StandardUserDefaults.BoolForKey ("ShowUnreadPopup");

			customCountOfFSPeers = (int)NSUserDefaults.StandardUserDefaults.IntForKey ("CustomCountOfFSPeers");
			customCountOfOLPeers = (int)NSUserDefaults.StandardUserDefaults.IntForKey ("CustomCountOfOLPeers");
			customCountOfFSNetworks = (int)NSUserDefaults.StandardUserDefaults.IntForKey ("CustomCountOfFSNetworks");
			customCountOfOLNetworks = (int)NSUserDefaults.StandardUserDefaults.IntForKey ("CustomCountOfOLNetworks");
			customCountOfOLFolders = (int)NSUserDefaults.StandardUserDefaults.IntForKey ("CustomCountOfOLFolders");
			// Cast to long rather than int, so the full 64-bit value written by the
			// LastDateTrialScreenDisplayed setter comes back unchanged.
			lastDateTrialScreenDisplayed = (long)NSUserDefaults.StandardUserDefaults.IntForKey ("LastDateTrialScreenDisplayed");

			//register settings and activate defaults
			bMessageErrors = NSUserDefaults.StandardUserDefaults.BoolForKey ("MessageErrors");
			bSearchForUpdate = NSUserDefaults.StandardUserDefaults.BoolForKey ("SearchForUpdate");
			bFastSync = NSUserDefaults.StandardUserDefaults.BoolForKey ("FastSync");
			bStartWithSystem = NSUserDefaults.StandardUserDefaults.BoolForKey ("StartWithSystem");

			bAllowRemovableDrives = NSUserDefaults.StandardUserDefaults.BoolForKey ("AllowRemovableDrives");
			bAutomaticConflictSolution = NSUserDefaults.StandardUserDefaults.BoolForKey ("AutomaticConflictSolution");
			bAddSubfoldersAutomatically = NSUserDefaults.StandardUserDefaults.BoolForKey ("AddSubfoldersAutomatically");
			bHideOutlook = NSUserDefaults.StandardUserDefaults.BoolForKey ("HideOutlook");
			bDoNotRememberLicense = NSUserDefaults.StandardUserDefaults.BoolForKey ("DoNotRememberLicense");
			energySaveCheckEnabled = NSUserDefaults.StandardUserDefaults.BoolForKey ("EnergySaveCheckEnabled");
			compressDatabaseOnNextStartup = NSUserDefaults.StandardUserDefaults.BoolForKey ("CompressDatabaseOnNextStartup");
			startTabFiles = NSUserDefaults.StandardUserDefaults.BoolForKey ("StartTabFiles");

			peerToRemove = (int)NSUserDefaults.StandardUserDefaults.IntForKey ("PeerToRemove");

			//automatic load control
			bAutomaticLoadControlEnabled = NSUserDefaults.StandardUserDefaults.BoolForKey ("AutomaticLoadControl");
			bShowAutomaticLoadControl = NSUserDefaults.StandardUserDefaults.BoolForKey ("ShowAutomaticLoadControl");

			// Both strings are null here if their keys were never stored.
			networkInterfaceSettings = NSUserDefaults.StandardUserDefaults.StringForKey("NetworkInterfaceSettings");
			strLanguage = NSUserDefaults.StandardUserDefaults.StringForKey("Language");

			//DiskQuota settings
			bDiskQuotaMonitoringEnabled = NSUserDefaults.StandardUserDefaults.BoolForKey ("DiskQuotaMonitoringOn");
			intDiskQuotaWarningType = (int)NSUserDefaults.StandardUserDefaults.IntForKey ("DiskQuotaWarningType");
			intDiskQuotaMonitoringSize = (int)NSUserDefaults.StandardUserDefaults.IntForKey("DiskQuotaMonitoringSize");

			//load settings values
			bAutoProxyFound = NSUserDefaults.StandardUserDefaults.BoolForKey ("AutoProxyServerFound");
			bAutoProxySvrEnabled = NSUserDefaults.StandardUserDefaults.BoolForKey ("AutoProxyServerEnabled");
			strAutoProxySvrAddress = NSUserDefaults.StandardUserDefaults.StringForKey("AutoProxyServerAddress");
			autoProxySvrPort = (int)NSUserDefaults.StandardUserDefaults.IntForKey ("AutoProxyServerPort");
			strAutoProxySvrType = NSUserDefaults.StandardUserDefaults.StringForKey("AutoProxyServerType");

			bManualProxySvrEnabled = NSUserDefaults.StandardUserDefaults.BoolForKey ("ManualProxyServerEnabled");
			strManualProxySvrAddress = NSUserDefaults.StandardUserDefaults.StringForKey("ManualProxyServerAddress");
			manualProxySvrPort = (int)NSUserDefaults.StandardUserDefaults.IntForKey ("ManualProxyServerPort");
			strManualProxySvrType = NSUserDefaults.StandardUserDefaults.StringForKey("ManualProxyServerType");		

			balloonTipsEnabled = NSUserDefaults.StandardUserDefaults.BoolForKey ("BalloonTipsEnabled");

			// Read into the field directly, so the ReportStats setter does not fire and nothing is
			// rewritten.
			this.reportStats = NSUserDefaults.StandardUserDefaults.BoolForKey ("ReportStats");

			iOSLogLevel = (int)NSUserDefaults.StandardUserDefaults.IntForKey ("OSLogLevel");
		}
		//Properties
		public String ConfigPath
		{
			get{ return strConfigPath;}
		}
		public String LogPath
		{
			get{ return strLogPath;}
		}
		public String FileSharingPath
		{
			get
			{
				return strFileSharingPath;
			}
			set
			{
				strFileSharingPath = value;
				// Stored under the key FileSharing.
				NSUserDefaults.StandardUserDefaults.SetString (strFileSharingPath, "FileSharing");
			}
		}
		public long LastDateTrialScreenDisplayed {
			get { return lastDateTrialScreenDisplayed; }
			set {
				lastDateTrialScreenDisplayed = value;
				// Narrowed to nint for SetInt; on 64-bit systems this keeps the full long value.
				NSUserDefaults.StandardUserDefaults.SetInt((nint)lastDateTrialScreenDisplayed, "LastDateTrialScreenDisplayed");
			}
		}
		public bool ReportStats {
			get { return reportStats; }
			set {
				reportStats = value;
				NSUserDefaults.StandardUserDefaults.SetBool(reportStats, "ReportStats");
			}
		}
		public bool BalloonTipsEnabled {
			get { return balloonTipsEnabled; }
			set {
				balloonTipsEnabled = value;
				NSUserDefaults.StandardUserDefaults.SetBool(balloonTipsEnabled, "BalloonTipsEnabled");
			}
		}
		/// <summary>
		/// No range check is done; any int passed in is kept and stored as is.
		/// </summary>
		public Int32 SNLogLevel 
		{
			get{ return iSNLogLevel; }
			set
			{
				iSNLogLevel = value;
				NSUserDefaults.StandardUserDefaults.SetInt(iSNLogLevel, "SNLogLevel");
			}
		}
		public Int32 MaxLogSize
		{
			get{ return iMaxLogSize; }
			set
			{
				iMaxLogSize = value;
				NSUserDefaults.StandardUserDefaults.SetInt(iMaxLogSize, "MaxLogSize");
			}
		}
		public Int32 MaxFileCloneDaysArch
		{
			get{ return iMaxFileCloneDaysArch; }
			set
			{
				iMaxFileCloneDaysArch = value;
				// Written under MaxLogDaysArch, the same key SetDefaults checks and ReadIniData
				// reads.
				NSUserDefaults.StandardUserDefaults.SetInt(iMaxFileCloneDaysArch, "MaxLogDaysArch");
			}
		}
		public Int32 OverAllLogSize
		{
			get{ return iOverAllLogSize;}
			set
			{
				iOverAllLogSize = value;
				NSUserDefaults.StandardUserDefaults.SetInt(iOverAllLogSize, "OverAllLogSize");
			}
		}
		public string NetworkInterfaceSettings
		{
			get{ return networkInterfaceSettings;}
			set
			{
				networkInterfaceSettings = value;
				NSUserDefaults.StandardUserDefaults.SetString(networkInterfaceSettings, "NetworkInterfaceSettings");
			}
		}
		public string Language
		{
			get{ return strLanguage;}
			set
			{
				strLanguage = value;
				NSUserDefaults.StandardUserDefaults.SetString(strLanguage, "Language");
			}
		}
		public Int32 OSLogLevel
		{
			get{ return iOSLogLevel;}
			set
			{
				iOSLogLevel = value;
				NSUserDefaults.StandardUserDefaults.SetInt(iOSLogLevel, "OSLogLevel");
			}
		}
		public Int32 OWLogLevel
		{
			get{ return iOWLogLevel;}
			set
			{
				iOWLogLevel = value;
				NSUserDefaults.StandardUserDefaults.SetInt(iOWLogLevel, "OWLogLevel");
			}
		}
		public Boolean MessageErrors
		{
			get{ return bMessageErrors;}
			set
			{ 
				bMessageErrors = value;
				NSUserDefaults.StandardUserDefaults.SetBool(bMessageErrors, "MessageErrors");
			}
		}
		public Boolean StartWithSystem
		{
			get{ return bStartWithSystem;}
			set
			{
				bStartWithSystem = value;
				NSUserDefaults.StandardUserDefaults.SetBool(bStartWithSystem, "StartWithSystem");
			}
		}
		public Boolean AllowRemovableDrives
		{
			get{ return bAllowRemovableDrives;}
			set
			{
				bAllowRemovableDrives = value;
					NSUserDefaults.StandardUserDefaults.SetBool(bAllowRemovableDrives, "AllowRemovableDrives" );
			}
		}
		public Boolean SearchForUpdate
		{
			get{ return bSearchForUpdate;}
			set
			{
				bSearchForUpdate = value;
				NSUserDefaults.StandardUserDefaults.SetString (Convert.ToString(bSearchForUpdate), "SearchForUpdate");
			}
		}

		public Boolean AddSubfoldersAutomatically
		{
			get{ return bAddSubfoldersAutomatically;}
			set
			{
				bAddSubfoldersAutomatically = value;
				NSUserDefaults.StandardUserDefaults.SetBool(bAddSubfoldersAutomatically, "AddSubfoldersAutomatically");
			}
		}
		public Boolean AutomaticConflictSolution
		{
			get { return bAutomaticConflictSolution; }
			set
			{
				bAutomaticConflictSolution = value;
				NSUserDefaults.StandardUserDefaults.SetBool(bAutomaticConflictSolution, "AutomaticConflictSolution");
			}
		}
		public Boolean FastSync
		{	
			get{ return bFastSync;}
			set
			{	
				bFastSync = value;
				NSUserDefaults.StandardUserDefaults.SetBool(bFastSync, "FastSync");
			}
		}

		public bool CompressDatabaseOnNextStartup {
			get { return compressDatabaseOnNextStartup; }
			set {
				compressDatabaseOnNextStartup = value;
				NSUserDefaults.StandardUserDefaults.SetBool (compressDatabaseOnNextStartup, "CompressDatabaseOnNextStartup");
			}
		}

		public bool HideOutlook {
			get { return bHideOutlook; }
			set { 
				bHideOutlook = value;
				NSUserDefaults.StandardUserDefaults.SetBool (bHideOutlook, "HideOutlook");
			}
		}

		public bool DoNotRememberLicense {
			get { return bDoNotRememberLicense; }
			set { 
				bDoNotRememberLicense = value;
				NSUserDefaults.StandardUserDefaults.SetBool (bDoNotRememberLicense, "DoNotRememberLicense");
			}
		}

		public bool EnergySaveCheckEnabled {
			get { return energySaveCheckEnabled; } 
			set {
				energySaveCheckEnabled = value;
				NSUserDefaults.StandardUserDefaults.SetBool (energySaveCheckEnabled, "EnergySaveCheckEnabled");
			}
		}

		public int PeerToRemove {
			get { return peerToRemove; }
			set {
				peerToRemove = value;
				NSUserDefaults.StandardUserDefaults.SetInt (peerToRemove, "PeerToRemove");
			}
		}

		//OL Peers + Folders and FS Peers + Networks and OL Networks
		public int CustomCountOfOLPeers {
			// No setter exists; the value comes only from the CustomCountOfOLPeers key through
			// ReadIniData, and the same applies to the four counts below.
			get { return customCountOfOLPeers; }
		}
		public int CustomCountOfFSPeers {
			get { return customCountOfFSPeers; }
		}
		public int CustomCountOfFSNetworks {
			get { return customCountOfFSNetworks; }
		}
		public int CustomCountOfOLNetworks {
			get { return customCountOfOLNetworks; }
		}
		public int CustomCountOfOLFolders {
			get { return customCountOfOLFolders; }
		}

		public bool Shortcuts {
			get { return bShortcuts; }
			set {
				bShortcuts = value;
				NSUserDefaults.StandardUserDefaults.SetBool (bShortcuts, "Shortcuts");
			}
		}

		public bool SyncStatusDetails {
			get{ return syncStatusDetails; }
			set {
				syncStatusDetails = value;
				NSUserDefaults.StandardUserDefaults.SetBool (syncStatusDetails, "SyncStatusDetails");
			}
		}

		public bool ShowUnreadPopup {
			get{ return showUnreadPopup; }
			set {
				showUnreadPopup = value;
				NSUserDefaults.StandardUserDefaults.SetBool (showUnreadPopup, "ShowUnreadPopup");
			}
		}

		public bool StartTabFiles {
			get { return startTabFiles; }
			set {
				startTabFiles = value;
				NSUserDefaults.StandardUserDefaults.SetBool (startTabFiles, "StartTabFiles");
			}
		}

		//Sync files last known directory
		public string KnownFilePath
		{
			// Stored under the key LastKnownFilePath, which differs from the property name.
			get { return strLastKnownFilePath; }
			set {
				strLastKnownFilePath = value;
				NSUserDefaults.StandardUserDefaults.SetString (strLastKnownFilePath, "LastKnownFilePath");
			}
		}

		//Automatic load control
		public bool AutomaticLoadControlEnabled
		{
			get{ return bAutomaticLoadControlEnabled;}
			set
			{
				bAutomaticLoadControlEnabled = value;
				// Stored as AutomaticLoadControl, the key SetDefaults checks and ReadIniData
				// reads.
				NSUserDefaults.StandardUserDefaults.SetBool (bAutomaticLoadControlEnabled, "AutomaticLoadControl");
			}
		}
		public bool ShowAutomaticLoadControl
		{
			get{ return bShowAutomaticLoadControl;}
			set
			{
				bShowAutomaticLoadControl = value;
				NSUserDefaults.StandardUserDefaults.SetBool (bShowAutomaticLoadControl, "ShowAutomaticLoadControl");
			}
		}

		//Disk Quota
		public bool DiskQuotaMonitoringEnabled
		{
			get{ return bDiskQuotaMonitoringEnabled;}
			set
			{
				bDiskQuotaMonitoringEnabled = value;
				// Stored as DiskQuotaMonitoringOn, the key SetDefaults checks and ReadIniData
				// reads.
				NSUserDefaults.StandardUserDefaults.SetBool (bDiskQuotaMonitoringEnabled, "DiskQuotaMonitoringOn");
			}
		}
		public Int32 DiskQuotaWarningType
		{
			get{ return intDiskQuotaWarningType; }
			set
			{
				intDiskQuotaWarningType = value;
				NSUserDefaults.StandardUserDefaults.SetInt(intDiskQuotaWarningType, "DiskQuotaWarningType");
			}
		}
		public Int32 DiskQuotaMonitoringSize
		{
			get{ return intDiskQuotaMonitoringSize; }
			set
			{
				intDiskQuotaMonitoringSize = value;
				NSUserDefaults.StandardUserDefaults.SetInt(intDiskQuotaMonitoringSize, "DiskQuotaMonitoringSize");
			}
		}

		//network infrastructure settings
		public bool AutoProxyFound
		{
			get{ return bAutoProxyFound;}
			set
			{
				bAutoProxyFound = value;
				// The key is AutoProxyServerFound; this flag is kept apart from AutomaticProxy,
				// which only records whether the automatic proxy is enabled.
				NSUserDefaults.StandardUserDefaults.SetBool(bAutoProxyFound, "AutoProxyServerFound");
			}
		}
		public bool AutomaticProxy
		{
			get{ return bAutoProxySvrEnabled;}
			set
			{
				bAutoProxySvrEnabled = value;
				// Stored as AutoProxyServerEnabled, matching the key SetDefaults checks and
				// ReadIniData reads.
				NSUserDefaults.StandardUserDefaults.SetBool(bAutoProxySvrEnabled, "AutoProxyServerEnabled");
			}
		}
		public string AutomaticProxyAddress
		{
			get{ return strAutoProxySvrAddress;}
			set 
			{
				strAutoProxySvrAddress = value;
				NSUserDefaults.StandardUserDefaults.SetString(strAutoProxySvrAddress, "AutoProxyServerAddress");
			}
		}
		public int AutomaticProxyPort
		{
			get{ return autoProxySvrPort; }
			set 
			{
				autoProxySvrPort = value;
				NSUserDefaults.StandardUserDefaults.SetInt(autoProxySvrPort, "AutoProxyServerPort");
			}
		}
		public string AutomaticProxyType
		{
			get { return strAutoProxySvrType; }
			set 
			{
				strAutoProxySvrType = value;
				NSUserDefaults.StandardUserDefaults.SetString(strAutoProxySvrType, "AutoProxyServerType");
			}
		}

		public bool ManualProxy
		{
			get{ return bManualProxySvrEnabled;}
			set
			{
				bManualProxySvrEnabled = value;
				NSUserDefaults.StandardUserDefaults.SetBool(bManualProxySvrEnabled, "ManualProxyServerEnabled");
			}
		}
		public string ManualProxyAddress
		{
			get{ return strManualProxySvrAddress;}
			set 
			{
				strManualProxySvrAddress = value;
				NSUserDefaults.StandardUserDefaults.SetString(strManualProxySvrAddress, "ManualProxyServerAddress");
			}
		}
		public int ManualProxyPort
		{
			get{ return manualProxySvrPort;}
			set 
			{
				manualProxySvrPort = value;
				NSUserDefaults.StandardUserDefaults.SetString(manualProxySvrPort.ToString(), "ManualProxyServerPort");
			}
		}
		public string ManualProxyType
		{
			get { return strManualProxySvrType; }
			set 
			{
				strManualProxySvrType = value;
				NSUserDefaults.StandardUserDefaults.SetString(strManualProxySvrType, "ManualProxyServerType");
			}
		}
	}
}
