/*
 * Caches data passed from the application manager to the macOS GUI, and models the permission
 * flags and network entries the GUI displays. GUICache keeps a first-in-first-out queue of user
 * notifications and a list of GUI-side network snapshots. Refresh rebuilds that list from
 * AppManager.Instance.FSNetworks, sets change flags the GUI can poll and clear, and then raises
 * the network-list-changed event. Each snapshot is a GuiCacheNetwork, whose two constructors fill
 * either the Outlook-style or the filesharing-style fields, and its peers are GuiCacheNetworkPeer
 * objects. FSNetworkPermissions turns a Role into nine permission flags and reads or writes them
 * as "1"/"0" XML attributes, while CacheGeneral holds user input for the invite dialog.
 */
using System;
using System.Collections;
using System.Xml;

using AppKit;

namespace WELVAVIA.Mac {
	//Wird benutzt, um die Benutzerrechte im GUI anzuzeigen und zu ändern
	public class FSNetworkPermissions {
		/// <summary>
		/// Nine independent flags that all start false, so the parameterless constructor yields a
		/// set that allows nothing until it is set or read from XML.
		/// </summary>
		private bool invite;
		private bool uninvite;
		private bool modifyPermissions;
		private bool assignRole;
		private bool add;
		private bool modify;
		private bool delete;
		private bool modifyOwn;
		private bool deleteOwn;

		public FSNetworkPermissions() {
		}

		/// <summary>
		/// Maps a role to a fixed flag set. Only Administrator gets modifyPermissions and
		/// assignRole. StaticAdministrator and Owner get the Administrator set minus those two.
		/// SuperUser and StaticSuperUser are identical, with content rights but no invite rights.
		/// User may add, and may change or delete only its own items. Guest and any unlisted role
		/// get nothing.
		/// </summary>
		public FSNetworkPermissions(Role role) {
			switch (role) {
			case Role.Administrator:
				invite = true;
				uninvite = true;
				modifyPermissions = true;
				assignRole = true;
				add = true;
				modify = true;
				delete = true;
				modifyOwn = true;
				deleteOwn = true;
				break;
			case Role.SuperUser:
				invite = false;
				uninvite = false;
				modifyPermissions = false;
				assignRole = false;
				add = true;
				modify = true;
				delete = true;
				modifyOwn = true;
				deleteOwn = true;
				break;
			case Role.User:
				invite = false;
				uninvite = false;
				modifyPermissions = false;
				assignRole = false;
				add = true;
				modify = false;
				delete = false;
				modifyOwn = true;
				deleteOwn = true;
				break;
			case Role.Guest:
				invite = false;
				uninvite = false;
				modifyPermissions = false;
				assignRole = false;
				add = false;
				modify = false;
				delete = false;
				modifyOwn = false;
				deleteOwn = false;
				break;
			case Role.StaticAdministrator:
				invite = true;
				uninvite = true;
				modifyPermissions = false;
				assignRole = false;
				add = true;
				modify = true;
				delete = true;
				modifyOwn = true;
				deleteOwn = true;
				break;
			case Role.StaticSuperUser:
				invite = false;
				uninvite = false;
				modifyPermissions = false;
				assignRole = false;
				add = true;
				modify = true;
				delete = true;
				modifyOwn = true;
				deleteOwn = true;
				break;
			case Role.Owner:
				invite = true;
				uninvite = true;
				modifyPermissions = false;
				assignRole = false;
				add = true;
				modify = true;
				delete = true;
				modifyOwn = true;
				deleteOwn = true;
				break;
			default:
				invite = false;
				uninvite = false;
				modifyPermissions = false;
				assignRole = false;
				add = false;
				modify = false;
				delete = false;
				modifyOwn = false;
				deleteOwn = false;
				break;
			}
		}

		/// <summary>
		/// A null node leaves every flag unchanged. A flag is true only when its attribute value is
		/// exactly "1"; "0", "true" or any other text gives false. All nine attributes must exist,
		/// because GetNamedItem returns null for a missing one and reading .Value then throws,
		/// after the flags before it were already overwritten.
		/// </summary>
		public void ReadFromXmlNode(XmlNode node) {
			if (node == null) {
				return;
			}

			invite = node.Attributes.GetNamedItem("invite").Value == "1" ? true : false;
			uninvite = node.Attributes.GetNamedItem("uninvite").Value == "1" ? true : false;
			modifyPermissions = node.Attributes.GetNamedItem("modifyPermissions").Value == "1" ? true : false;
			assignRole = node.Attributes.GetNamedItem("assignRole").Value == "1" ? true : false;
			add = node.Attributes.GetNamedItem("add").Value == "1" ? true : false;
			modify = node.Attributes.GetNamedItem("modify").Value == "1" ? true : false;
			delete = node.Attributes.GetNamedItem("delete").Value == "1" ? true : false;
			modifyOwn = node.Attributes.GetNamedItem("modifyOwn").Value == "1" ? true : false;
			deleteOwn = node.Attributes.GetNamedItem("deleteOwn").Value == "1" ? true : false;
		}

		/// <summary>
		/// Writes the nine flags as "1" or "0" under the attribute names ReadFromXmlNode expects,
		/// so a write followed by a read restores the same values. Existing attributes with these
		/// names are overwritten, and a null element is ignored.
		/// </summary>
		public void WriteToXmlNode(XmlElement node) {
			if (node == null) {
				return;
			}

			node.SetAttribute("invite", invite ? "1" : "0");
			node.SetAttribute("uninvite", uninvite ? "1" : "0");
			node.SetAttribute("modifyPermissions", modifyPermissions ? "1" : "0");
			node.SetAttribute("assignRole", assignRole ? "1" : "0");
			node.SetAttribute("add", add ? "1" : "0");
			node.SetAttribute("modify", modify ? "1" : "0");
			node.SetAttribute("delete", delete ? "1" : "0");
			node.SetAttribute("modifyOwn", modifyOwn ? "1" : "0");
			node.SetAttribute("deleteOwn", deleteOwn ? "1" : "0");
		}

		/// <summary>
		/// Returns true as soon as any one of the nine flags differs, and false when all match. A
		/// null argument throws because its fields are read directly. For example, comparing an
		/// Administrator set with an Owner set returns true because modifyPermissions differs.
		/// </summary>
		public bool Differ(FSNetworkPermissions permissions) {
			if (this.invite != permissions.invite ||
			    this.uninvite != permissions.uninvite ||
			    this.modifyPermissions != permissions.modifyPermissions ||
			    this.assignRole != permissions.assignRole ||
			    this.add != permissions.add ||
			    this.modify != permissions.modify ||
			    this.delete != permissions.delete ||
			    this.modifyOwn != permissions.modifyOwn ||
			    this.deleteOwn != permissions.deleteOwn)
				return true;
			return false;
		}

		/******************************* PROPERTIES *******************************/

		public bool InviteAllowed {
			get {
				return invite;
			}
			set {
				invite = value;
			}
		}

		/// <summary>
		/// Reads and writes the uninvite flag, the same one UninviteAllowed uses, so setting either
		/// property changes both. There is no separate field or XML attribute for this property.
		/// </summary>
		public bool DeleteNetworkAllowed {
			get {
				return uninvite;
			}
			set {
				uninvite = value;
			}
		}

		public bool UninviteAllowed {
			get {
				return uninvite;
			}
			set {
				uninvite = value;
			}
		}

		public bool ModifyPermissionsAllowed {
			get {
				return modifyPermissions;
			}
			set {
				modifyPermissions = value;
			}
		}

		public bool AssignRoleAllowed {
			get {
				return assignRole;
			}
			set {
				assignRole = value;
			}
		}

		public bool AddAllowed {
			get {
				return add;
			}
			set {
				add = value;
			}
		}

		public bool ModifyAllowed {
			get {
				return modify;
			}
			set {
				modify = value;
			}
		}

		public bool DeleteAllowed {
			get {
				return delete;
			}
			set {
				delete = value;
			}
		}

		public bool ModifyOwnAllowed {
			get {
				return modifyOwn;
			}
			set {
				modifyOwn = value;
			}
		}

		public bool DeleteOwnAllowed {
			get {
				return deleteOwn;
			}
			set {
				deleteOwn = value;
			}
		}
	}

	//Cache for user input on invite dialog
	public class CacheGeneral 
	{
		public GuiCacheNetwork networkCopy;
		public ArrayList usersToInvite;
		public ArrayList usersRole;
		public ArrayList sendPersonalEmail;
		public ArrayList duplicateEmails;
		public ArrayList alreadySelectedEmails;
		public ArrayList invalidInviteeEmails;
		public ArrayList invalidEmailFormat;
		public ArrayList anyInviteOthersPanelControls;
		public Role currentRole;
		public NetworkType currentType;
		public string currentMemberName;
		public string currentNetworkID;
		public ArrayList currentPermissions;
		public string currentPeerID;
		public string lastKnownFilePath;
		public int quotaSizeSelection;
		public bool quotaError;
		public QuotaTask curQuotaTask;

		/// <summary>
		/// All lists start empty and networkCopy starts null. The remaining fields keep their
		/// defaults (null strings, zero quotaSizeSelection, false quotaError) until something
		/// assigns them.
		/// </summary>
		public CacheGeneral ()
		{
			this.networkCopy = null;
			this.usersToInvite = new ArrayList();
			this.usersRole = new ArrayList();
			this.sendPersonalEmail = new ArrayList();
			this.duplicateEmails = new ArrayList();
			this.alreadySelectedEmails = new ArrayList();
			this.invalidInviteeEmails = new ArrayList();
			this.invalidEmailFormat = new ArrayList();
			this.anyInviteOthersPanelControls = new ArrayList();
			this.currentPermissions = new ArrayList();
		}
	}
	
	//Diese Klasse dient als Zwischenspeicher zum übermitteln der 
	//Daten aus dem AppManager an das GUI
	public class GUICache {
		#region Felder
		/// <summary>
		/// Notification queue for the GUI: entries are appended at the end and taken from index 0
		/// by GetNextUserNotification.
		/// </summary>
		private ArrayList userNotificationsToGUI;
		
		//Outlook-Tabellen-Daten
		private ArrayList outlookNetworks;
		
		//Filesharing-Tabellen-Daten
		private ArrayList filesharingNetworks;
		
		//Was ist wie aktuell
		private bool outlookNetworksChanged;
		private bool filesharingNetworksChanged;
		
		//Menü im System-Tray muss aktualisiert werden
		private bool trayMenuNeedsRefresh;
		
		//Menü im System-Tray muss im jedem Fall aktualisiert werden
		private bool trayMenuForceRefresh;
		
		/// <summary>
		/// Speeds are stored exactly as given to the setters; this class never computes or updates
		/// them itself.
		/// </summary>
		private long uploadSpeed;
		private long downloadSpeed;
		#endregion
		
		//Konstruktor
		public GUICache () {
			// Only the three lists are created here. Every flag starts false and both speeds start
			// at 0.
			this.userNotificationsToGUI = new ArrayList();
			this.outlookNetworks = new ArrayList();
			this.filesharingNetworks = new ArrayList();
		}

		/// <summary>
		/// Casts the shared NSApplication's delegate, and the cast throws if the delegate is not an
		/// AppDelegate.
		/// </summary>
		public static AppDelegate App {
			get { return ((AppDelegate)NSApplication.SharedApplication.Delegate); }
		}
		
		public void AddUserNotificationToGUICache (UserNotification mes) {
			userNotificationsToGUI.Add(mes);
		}
		
		/// <summary>
		/// Looks for a queued notification with the same type and both parameters, comparing the
		/// strings by content. The loop keeps the last match, and only that entry is removed, so a
		/// notification still waiting in the queue is withdrawn. With no match, a
		/// CloseMessageDialog notification with an OK button and the same type and parameters is
		/// queued instead, so the close request still reaches the GUI when the original is no
		/// longer queued.
		/// </summary>
		public void CloseUserNotification (UserNotification.MessageType type, string customParameter1, string customParameter2) {
			UserNotification remove = null;
			
			foreach (UserNotification item in this.userNotificationsToGUI) {
				if (item.MsgType == type && 
				    item.CustomParameter1 == customParameter1 && 
				    item.CustomParameter2 == customParameter2) {
					remove = item;
				}
			}
			
			if (remove != null) {
				userNotificationsToGUI.Remove(remove);
			} else {
				userNotificationsToGUI.Add(new UserNotification(UserNotification.ActionType.CloseMessageDialog, 
				                                                UserNotification.NotificationButtons.OK, type, customParameter1, customParameter2));
			}
		}
		
		/// <summary>
		/// Dequeues in arrival order: it returns and removes the oldest entry, or returns null when
		/// the queue is empty.
		/// </summary>
		public UserNotification GetNextUserNotification () {
			if (this.userNotificationsToGUI.Count == 0)
				return null;
			
			UserNotification retVal = (UserNotification)this.userNotificationsToGUI[0];
			this.userNotificationsToGUI.RemoveAt(0);
			return retVal;
		}
		
		// refreshes cache contents
		public void Refresh (bool outlook, bool filesharing) {
			
			// Any exception from either refresh or from raising the event is logged and not
			// rethrown, and if a refresh throws the event is not raised. The event is raised even
			// when both arguments are false.
			try {
				if (outlook) this.RefreshOLNetworkCache();
				if (filesharing) this.RefreshFSNetworkCache();
				
				AppManager.Instance.RaiseEventNetworkListChanged();
			}
			catch (Exception ex) {
				AppManager.Instance.InfoLog.Write("Error executing GUICache.Refresh: " + ex.ToString(), true);
			}
		}
		
		private void RefreshOLNetworkCache() {
			
		}
		
		/// <summary>
		/// When AppManager.Instance.FSNetworks is null, the cache and both flags are left
		/// unchanged.
		/// </summary>
		private void RefreshFSNetworkCache() {
			if (AppManager.Instance.FSNetworks != null) {
				// Converts every network with ToGUIObject before taking the lock, so the lock is
				// held only for the swap.
				ArrayList newCache = new ArrayList();
				foreach (FSNetwork item in AppManager.Instance.FSNetworks) {
					newCache.Add(item.ToGUIObject());
				}
		
				// The lock is taken on the old list's SyncRoot, which GetFSGuiCacheNetworkById
				// also locks while it iterates, so a search holding it finishes before the list is
				// cleared. Clearing empties the old list for anyone still holding it through
				// FilesharingNetworks. The field then points to the new list, and both change
				// flags are set.
				lock (this.filesharingNetworks.SyncRoot) {
					this.filesharingNetworks.Clear();
					this.filesharingNetworks = newCache;
					
					this.filesharingNetworksChanged = true;
					this.TrayMenuNeedsRefresh = true;
				}
			}
		}
		
		/// <summary>
		/// Linear search that returns the first entry whose ID equals netId by string value, or
		/// null when none matches. The result is the cached object itself, not a copy, so changes
		/// made to it show in the cache.
		/// </summary>
		public GuiCacheNetwork GetFSGuiCacheNetworkById (String netId){
			if(this.filesharingNetworks == null) return null;
			lock (this.filesharingNetworks.SyncRoot) {
				foreach( GuiCacheNetwork n in this.filesharingNetworks ) {
					if( n.ID == netId ){
						return n;
					}
				}
			}
			return null;
		}
		
		#region Eigenschaften
		public ArrayList OutlookNetworks {
			get { return outlookNetworks; }
		}
		
		public bool OutlookNetworksChanged {
			get { return outlookNetworksChanged; }
			set { outlookNetworksChanged = value; }
		}
		
		/// <summary>
		/// Returns the live list, not a copy. RefreshFSNetworkCache clears this instance and
		/// replaces it, so a caller holding the old reference sees an empty list after the next
		/// refresh.
		/// </summary>
		public ArrayList FilesharingNetworks {
			get { return filesharingNetworks; }
		}
		
		/// <summary>
		/// RefreshFSNetworkCache sets this to true; within this class, only this setter sets it
		/// back to false.
		/// </summary>
		public bool FilesharingNetworksChanged {
			get { return filesharingNetworksChanged; }
			set { filesharingNetworksChanged = value; }
		}
		
		public bool TrayMenuNeedsRefresh {
			get { return trayMenuNeedsRefresh; }
			set { trayMenuNeedsRefresh = value; }
		}

		public bool TrayMenuForceRefresh {
			get { return trayMenuForceRefresh; }
			set { trayMenuForceRefresh = value; }
		}

		public long UploadSpeed {
			get { return uploadSpeed; }
			set { uploadSpeed = value; }
		}
		
		public long DownloadSpeed {
			get { return downloadSpeed; }
			set { downloadSpeed = value; }
		}
		#endregion
	}
	
	/// <summary>
	/// Display snapshot of one network. Fields marked for Outlook are set only by the first
	/// constructor and the filesharing ones only by the second, while the rest are shared.
	/// </summary>
	public class GuiCacheNetwork : ICloneable {
		private NetworkType oType;
		private NetworkStatus oStatus;
		private bool bIsManager;
		private Role role;
		private long	lngQuotaSize;
		private long	lngCurrentSFolderSize;
		private string strName = "";
		private string strID = "";
		private int	 intQuotaWarningLimit;
		private QuotaSizeLimitExceededAction quotaSizeExceededAction;
		
		private ArrayList oPeers;
		
		//only for outlook
		private ArrayList oFolders;
		private string	profile;
		private string	storeName;
		private string	storeId;
		private string downloadStatus;
		
		//only for filesharing
		private bool	unread;
		private string	strFSPath;
		private string strInvitedFrom;
		
		/// <summary>
		/// Outlook-style constructor. It takes folders, profile, store and download status; it
		/// leaves FSPath empty, unread false and both quota sizes 0; and it fixes the quota warning
		/// limit at 10 with the WarningOnly action. The peers and folders lists are stored by
		/// reference.
		/// </summary>
		public GuiCacheNetwork(string paramName, string paramId, NetworkType paramType, NetworkStatus paramStatus, bool paramIsManager, 
				               ArrayList paramPeers, ArrayList paramFolders, string paramProfileName, string paramStoreName,
								string paramInvited, string paramDlStatus, string paramStoreId, Role paramRole)
		{
			this.strName = paramName;
			this.strID = paramId;
			this.oType = paramType;
			this.oStatus = paramStatus;
			this.bIsManager = paramIsManager;
			this.oPeers = paramPeers;
			this.oFolders = paramFolders;
			this.profile = paramProfileName;
			this.storeName = paramStoreName;
			this.strFSPath = "";
			this.strInvitedFrom = paramInvited;
			this.downloadStatus = paramDlStatus;
			this.storeId = paramStoreId;
			this.role = paramRole;
			this.intQuotaWarningLimit = 10;
			this.quotaSizeExceededAction = QuotaSizeLimitExceededAction.WarningOnly;
		}

		/// <summary>
		/// Filesharing-style constructor. It sets the path, unread state and all quota values;
		/// profile, store name and store ID become empty strings, while folders and download status
		/// stay null.
		/// </summary>
		public GuiCacheNetwork(string paramName, string paramId, NetworkType paramType, NetworkStatus paramStatus, bool paramIsManager, 
		                       ArrayList paramPeers, string paramFsPath, string paramInvited, bool paramUnreadStatus, Role paramRole,
		                       long paramQuotaSize, long paramCurrentSize, int paramQuotaWarning, QuotaSizeLimitExceededAction paramQuotaSizeExceededAction)
		{
			this.strName = paramName;
			this.strID = paramId;
			this.oType = paramType;
			this.oStatus = paramStatus;
			this.bIsManager = paramIsManager;
			this.oPeers = paramPeers;
			this.profile = "";
			this.storeName = "";
			this.storeId = "";
			this.strFSPath = paramFsPath;
			this.strInvitedFrom = paramInvited;
			this.unread = paramUnreadStatus;
			this.role = paramRole;
			this.lngQuotaSize = paramQuotaSize;
			this.lngCurrentSFolderSize = paramCurrentSize;
			this.intQuotaWarningLimit = paramQuotaWarning;
			this.quotaSizeExceededAction = paramQuotaSizeExceededAction;
		}
		
		/// <summary>
		/// Formats the name followed by the ID in parentheses with inner spaces; for example, name
		/// "Team" and ID "42" give "Team( 42 )".
		/// </summary>
		public override string ToString() {
			return this.strName + "( " + this.strID + " )";
		}

		/// <summary>
		/// Picks the constructor by Type, so only the fields of that network kind are copied. A
		/// filesharing clone loses folders and download status and gets empty profile and store
		/// values. Any other type loses path, unread state and quota values, which fall back to the
		/// first constructor's defaults. Peer and folder lists are copied shallowly with
		/// ArrayList.Clone, so the copy has its own lists but shares the elements.
		/// </summary>
		public object Clone()
		{
			if (this.Type == NetworkType.Filesharing)
			{
				ArrayList peersClone = null;
				if (this.oPeers != null)
					peersClone = (ArrayList)this.oPeers.Clone();
				return new GuiCacheNetwork(this.strName, this.strID, this.oType, this.oStatus, this.bIsManager,
				                           peersClone, this.strFSPath, this.strInvitedFrom, this.unread,
				                           this.role, this.lngQuotaSize, this.lngCurrentSFolderSize, this.intQuotaWarningLimit, this.quotaSizeExceededAction);
			}
			
			ArrayList peerClone = null;
			ArrayList folderClone = null;
			
			if (this.oPeers != null) peerClone = (ArrayList)this.oPeers.Clone();
			if (this.oFolders != null) folderClone = (ArrayList)this.oFolders.Clone();
			
			return new GuiCacheNetwork(this.strName, this.strID, this.oType, this.oStatus, this.bIsManager,
			                           peerClone, folderClone, this.profile, this.storeName, 
			                           this.strInvitedFrom, this.downloadStatus, this.storeId, this.role);
		}
		
		#region Eigenschaften
		public string Profile {
			get { return profile; }
			set { profile = value; }
		}
		
		public string StoreName {
			get { return storeName; }
			set { storeName = value; }
		}
		
		public string StoreID {
			get { return storeId; }
			set { storeId = value; }
		}
		
		public string Name {
			get { return strName; }
			set { strName = value; }
		}
		
		public string ID {
			get { return strID; }
			set { strID = value; }
		}
		
		public NetworkType Type {
			get { return oType; }
			set { oType = value; }
		}
		
		public NetworkStatus Status {
			get { return oStatus; }
			set { oStatus = value; }
		}
		
		public bool IsManager {
			get { return bIsManager; }
			set { bIsManager = value; }
		}
		
		/// <summary>
		/// Returns the stored list itself, so adding or removing peers through it changes this
		/// network; Clone is the way to get a separate list.
		/// </summary>
		public ArrayList Peers {
			get { return oPeers; }
		}
		
		public ArrayList Folders {
			get { return oFolders; }
		}
		
		public string FSPath {
			get { return strFSPath; }
			set { strFSPath = value; }
		}
		
		public string InvitedFrom {
			get { return strInvitedFrom; }
			set { strInvitedFrom = value; }
		}
		
		public string DownloadStatus {
			get { return downloadStatus; }
			set { downloadStatus = value; }
		}
		
		public bool Unread {
			get { return unread; }
		}
		
		public Role Role {
			get { return role; }
		}
		
		public long QuotaSize {
			get { return lngQuotaSize; }
			set { lngQuotaSize = value; }
		}
		
		public long CurrentSFolderSize {
			get { return lngCurrentSFolderSize; }
			set { lngCurrentSFolderSize = value; }
		}
		
		public int QuotaWarningLimit {
			get { return intQuotaWarningLimit; }
			set { intQuotaWarningLimit = value; }
		}
		
		public QuotaSizeLimitExceededAction QuotaSizeExceededAction {
			get { return quotaSizeExceededAction; }
			set { quotaSizeExceededAction = value; }
		}
		#endregion
	}
	
	/// <summary>
	/// Describes one peer, with all values fixed by the constructor except the public Invited
	/// field, which starts false and can be changed by any caller.
	/// </summary>
	public class GuiCacheNetworkPeer {
		private string strUserEmail;
		private string strUserName;
		private string strUserID;
		private string strPeerName;
		private string strPeerID;
		private bool bIsManager;
		private bool bOnlineState;
		private Role role;
		private EditionType licenseType;
		private bool bAdminAllowed;
		
		//nur für Outlook
		private string strInvitedEmail;

		public bool Invited;
		
		public GuiCacheNetworkPeer( string userEmail, string userName, string userID, 
				                    string peerName, string peerID, bool isManager, bool onlineState, Role peerRole,
				                    string invitedEmail, EditionType type, bool adminAllowed )
		{
			this.strUserEmail = userEmail;
			this.strUserName = userName;
			this.strUserID = userID;
			this.strPeerName = peerName;
			this.strPeerID = peerID;
			this.bIsManager = isManager;
			this.bOnlineState = onlineState;
			this.role = peerRole;
			this.strInvitedEmail = invitedEmail;
			this.licenseType = type;
			this.bAdminAllowed = adminAllowed;
		}
		
		#region properties
		
		public string UserEmail 
		{
			get { return strUserEmail; }
		}
		
		public string UserName 
		{
			get { return strUserName; }
		}
		
		public string UserID 
		{
			get { return strUserID; }
		}
		
		public string PeerName 
		{
			get { return strPeerName; }
		}
		
		public string PeerID 
		{
			get { return strPeerID; }
		}
		
		public bool IsManager 
		{
			get { return bIsManager; }
		}
		
		public bool OnlineState 
		{
			get { return bOnlineState; }
		}
		
		public Role Role
		{
			get { return role; }
		}
		
		public EditionType LicenseType 
		{
			get { return licenseType; }
		}

		public bool AdminAllowed
		{
			get { return bAdminAllowed; }
		}

		public string InvitedEmail
		{
			get { return strInvitedEmail; }
		}

		#endregion
	}
	
}
