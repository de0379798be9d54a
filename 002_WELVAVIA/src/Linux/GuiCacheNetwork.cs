/*
 * Holds one network's display data for the GUI cache, in two shapes chosen by constructor. The
 * Outlook shape carries folders, a profile, a store name and ID, and a download status. The
 * filesharing shape carries a folder path, an unread flag and quota settings. Clone rebuilds the
 * object through the constructor that matches its type, so each copy keeps only the fields that
 * constructor takes. Peers and folders are stored as the caller's own ArrayLists, and the Peers
 * and Folders properties return those same lists.
 */
using System;
using System.Collections;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// Dieses Object wird dazu genutzt, um ein NetworkData-Eintrag
	/// in den GUICache anzulegen (siehe: GUICache - Klasse).
	/// </summary>
	public class GuiCacheNetwork : ICloneable
	{
		private NetworkType oType;
		private NetworkStatus oStatus;
		private bool bIsManager;
		private Role role;

		private long lngQuotaSize;
		private long lngCurrentSFolderSize;
		private int  intQuotaWarningLimit;
		private QuotaSizeLimitExceededAction quotaSizeExceededAction;

		private ArrayList oPeers;
		private ArrayList oFolders;

		private string strName = string.Empty;
		private string strID = string.Empty;

		// Outlook-bezogen
		private string profile;
		private string storeName;
		private string storeId;

		private string strFSPath;
		private string strInvitedFrom;

		private string downloadStatus = string.Empty;
		//da networks sind neu
		private bool unread = false;
		/// <summary>
		/// Outlook-Konstruktor.
		/// </summary>
		public GuiCacheNetwork(string paramName, string paramId, NetworkType paramType, NetworkStatus paramStatus,
					bool paramIsManager, ArrayList paramPeers, ArrayList paramFolders, string paramProfileName,
					string paramStoreName, string paramInvited, string paramDlStatus, string paramStoreId, Role paramRole)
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
			this.strFSPath = string.Empty;
			this.strInvitedFrom = paramInvited;
			this.downloadStatus = paramDlStatus;

			this.storeId = paramStoreId;

			this.role = paramRole;

			// The quota fields get fixed values here: both sizes stay 0, the warning limit is 10,
			// the exceeded action is WarningOnly, and unread stays false.
			this.intQuotaWarningLimit = 10;
			this.quotaSizeExceededAction = QuotaSizeLimitExceededAction.WarningOnly;
		}

		/// <summary>
		/// Filesharing-Konstruktor.
		/// </summary>
		public GuiCacheNetwork(string paramName, string paramId, NetworkType paramType, NetworkStatus paramStatus,
					bool paramIsManager, ArrayList paramPeers, string paramFsPath, string paramInvited,bool paramUnreadStatus, Role paramRole,
					long paramQuotaSize, long paramCurrentSize, int paramQuotaWarning, QuotaSizeLimitExceededAction paramQuotaSizeExceededAction)
		{
			this.strName = paramName;
			this.strID = paramId;
			this.oType = paramType;
			this.oStatus = paramStatus;
			this.bIsManager = paramIsManager;

			this.oPeers = paramPeers;

			// The Outlook-only strings become empty rather than null. oFolders stays null and
			// downloadStatus keeps its empty initial value, so Folders returns null for a
			// filesharing network.
			this.profile = string.Empty;
			this.storeName = string.Empty;
			this.storeId = string.Empty;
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
		/// Name, then the ID in parentheses with spaces inside them: name "Docs" and ID "42" give
		/// "Docs( 42 )".
		/// </summary>
		public override string ToString()
		{
			return this.strName + "( " + this.strID + " )";
		}

		/// <summary>
		/// ArrayList.Clone is shallow, so the copy gets its own peer and folder lists that can be
		/// added to or removed from, but the objects inside are shared with the original. A null
		/// list stays null in the copy.
		/// </summary>
		public object Clone()
		{
			// Only Filesharing takes this branch. Every other NetworkType goes through the Outlook
			// constructor, which resets the quota fields to its defaults and unread to false.
			if(this.oType == NetworkType.Filesharing)
			{
				ArrayList tmpArr = null;
				if(this.oPeers != null)
					tmpArr = (ArrayList)this.oPeers.Clone();

				// The filesharing constructor takes no folders or download status, so the copy has
				// null Folders and an empty DownloadStatus whatever the original held.
				return new GuiCacheNetwork(this.strName, this.strID, this.oType, this.oStatus, this.bIsManager, tmpArr,
										this.strFSPath, this.strInvitedFrom, this.unread, this.role, this.lngQuotaSize, this.lngCurrentSFolderSize,
										this.intQuotaWarningLimit, this.quotaSizeExceededAction);
			} else
			{
				ArrayList tmpArr = null;
				ArrayList tmpArr2 = null;
				if(this.oPeers != null)
					tmpArr = (ArrayList)this.oPeers.Clone();
				if(this.oFolders != null)
					tmpArr2 = (ArrayList)this.oFolders.Clone();

				return new GuiCacheNetwork(this.strName, this.strID, this.oType, this.oStatus, this.bIsManager, tmpArr, tmpArr2,
										this.profile, this.storeName, this.strInvitedFrom, this.downloadStatus, this.storeId, this.role);
			}
		}

		// Properties
		public string Profile { get{ return this.profile; } set{this.profile = value; } }
		public string StoreName { get{ return this.storeName; } set{this.storeName = value; } }
		public string StoreID { get{ return this.storeId; } set{ this.storeId = value; } }

		public string Name { get{ return this.strName; } set{ this.strName = value; } }
		public string ID { get{ return this.strID; } set{ this.strID = value; } }
		public NetworkType Type { get{ return this.oType; } set{ this.oType = value; } }
		public NetworkStatus Status { get{ return this.oStatus; } set{ this.oStatus = value; } }
		public bool IsManager { get{ return this.bIsManager; } set{ this.bIsManager = value; } }

		/// <summary>
		/// Getter only, yet it returns the stored list itself, so callers can still change its
		/// contents.
		/// </summary>
		public ArrayList Peers { get{ return this.oPeers; } }
		public ArrayList Folders { get{ return this.oFolders; } }

		public string FSPath { get{ return this.strFSPath; } set{ this.strFSPath = value; } }
		public string InvitedFrom { get{ return this.strInvitedFrom; } set{ this.strInvitedFrom = value; } }
		public string DownloadStatus { get{ return this.downloadStatus; } set{ this.downloadStatus = value; } }
		/// <summary>
		/// Unread and Role have no setter; they are fixed when the object is built or cloned.
		/// </summary>
		public bool Unread { get{return this.unread;}}
		public Role Role { get{ return this.role; } }

		/// <summary>
		/// Filled from arguments only by the filesharing constructor; the Outlook one leaves both
		/// sizes at 0.
		/// </summary>
		public long QuotaSize { get{ return this.lngQuotaSize; } set{ this.lngQuotaSize = value; } }
		public long CurrentSFolderSize { get{ return this.lngCurrentSFolderSize; } set{ this.lngCurrentSFolderSize = value; } }
		public int QuotaWarningLimit { get{ return this.intQuotaWarningLimit; } set{ this.intQuotaWarningLimit = value; } }
		public QuotaSizeLimitExceededAction QuotaSizeExceededAction { get{ return this.quotaSizeExceededAction; } set{ this.quotaSizeExceededAction = value; } }
	}
}
