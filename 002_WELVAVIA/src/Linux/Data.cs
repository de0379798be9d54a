/*
 * Keeps GUI-side state for the Linux client: per-role permission flags that round-trip through XML
 * attributes, scratch fields for the invitation and quota dialogs, and a cache the GUI polls. The
 * cache holds a first-in, first-out queue of user notifications and a list of filesharing network
 * snapshots. Refresh rebuilds that list from AppManager.Instance.FSNetworks through ToGUIObject,
 * swaps it in under a lock and sets the changed and tray-menu flags. It then raises the
 * network-list-changed event, so handlers of that event see the new list.
 */
using System;
using System.Collections;
using System.Xml;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// Nine independent flags in two groups: network management (invite, uninvite,
	/// modifyPermissions, assignRole) and content rights (add, modify, delete, modifyOwn,
	/// deleteOwn). All start false, so the parameterless constructor grants nothing.
	/// </summary>
	public class FSNetworkPermissions
	{
		private bool invite = false;
		private bool uninvite = false;
		private bool modifyPermissions = false;
		private bool assignRole = false;

		private bool add = false;
		private bool modify = false;
		private bool delete = false;
		private bool modifyOwn = false;
		private bool deleteOwn = false;

		public FSNetworkPermissions()
		{}

		public FSNetworkPermissions(Role role)
		{
			// Role.User gets add, modifyOwn and deleteOwn only, so it can add items and change or
			// remove just its own. Administrator is the only role granted all nine flags.
			// StaticAdministrator and Owner get all of them except modifyPermissions and
			// assignRole. SuperUser and StaticSuperUser get every content right and no management
			// right. Guest and any unlisted role get nothing.
			switch(role)
			{
				case Role.Administrator:
					this.invite = true;
					this.uninvite = true;
					this.modifyPermissions = true;
					this.assignRole = true;

					this.add = true;
					this.modify = true;
					this.delete = true;
					this.modifyOwn = true;
					this.deleteOwn = true;
					break;
				case Role.SuperUser:
					this.invite = false;
					this.uninvite = false;
					this.modifyPermissions = false;
					this.assignRole = false;

					this.add = true;
					this.modify = true;
					this.delete = true;
					this.modifyOwn = true;
					this.deleteOwn = true;
					break;
				case Role.User:
					this.invite = false;
					this.uninvite = false;
					this.modifyPermissions = false;
					this.assignRole = false;

					this.add = true;
					this.modify = false;
					this.delete = false;
					this.modifyOwn = true;
					this.deleteOwn = true;
					break;
				case Role.Guest:
					this.invite = false;
					this.uninvite = false;
					this.modifyPermissions = false;
					this.assignRole = false;

					this.add = false;
					this.modify = false;
					this.delete = false;
					this.modifyOwn = false;
					this.deleteOwn = false;
					break;
				case Role.StaticAdministrator:
					this.invite = true;
					this.uninvite = true;
					this.modifyPermissions = false;
					this.assignRole = false;

					this.add = true;
					this.modify = true;
					this.delete = true;
					this.modifyOwn = true;
					this.deleteOwn = true;
					break;
				case Role.StaticSuperUser:
					this.invite = false;
					this.uninvite = false;
					this.modifyPermissions = false;
					this.assignRole = false;

					this.add = true;
					this.modify = true;
					this.delete = true;
					this.modifyOwn = true;
					this.deleteOwn = true;
					break;
				case Role.Owner:
					this.invite = true;
					this.uninvite = true;
					this.modifyPermissions = false;
					this.assignRole = false;
					this.add = true;
					this.modify = true;
					this.delete = true;
					this.modifyOwn = true;
					this.deleteOwn = true;
					break;
				default:
					this.invite = false;
					this.uninvite = false;
					this.modifyPermissions = false;
					this.assignRole = false;

					this.add = false;
					this.modify = false;
					this.delete = false;
					this.modifyOwn = false;
					this.deleteOwn = false;
					break;
			}
		}

		public void ReadFromXmlNode(XmlNode node)
		{
			// A null node leaves every flag as it was, so the current or role-based values
			// survive.
			if(node == null)
				return;

			// Only the exact string "1" gives true, so "0", "true" or an empty value all give
			// false. Each of the nine attributes must exist, because GetNamedItem returns null for
			// a missing one and reading Value then throws, with the flags read before it already
			// changed.
			this.invite = node.Attributes.GetNamedItem("invite").Value == "1" ? true : false;
			this.uninvite = node.Attributes.GetNamedItem("uninvite").Value == "1" ? true : false;
			this.modifyPermissions = node.Attributes.GetNamedItem("modifyPermissions").Value == "1" ? true : false;
			this.assignRole = node.Attributes.GetNamedItem("assignRole").Value == "1" ? true : false;

			this.add = node.Attributes.GetNamedItem("add").Value == "1" ? true : false;
			this.modify = node.Attributes.GetNamedItem("modify").Value == "1" ? true : false;
			this.delete = node.Attributes.GetNamedItem("delete").Value == "1" ? true : false;
			this.modifyOwn = node.Attributes.GetNamedItem("modifyOwn").Value == "1" ? true : false;
			this.deleteOwn = node.Attributes.GetNamedItem("deleteOwn").Value == "1" ? true : false;
		}

		public void WriteToXmlNode(XmlElement node)
		{
			if( node == null )
				return;

			// Writes the same nine attribute names that ReadFromXmlNode expects, as "1" or "0", so
			// writing then reading restores every flag; existing attributes of these names are
			// overwritten.
			node.SetAttribute("invite", this.invite ? "1" : "0");
			node.SetAttribute("uninvite", this.uninvite ? "1" : "0");
			node.SetAttribute("modifyPermissions", this.modifyPermissions ? "1" : "0");
			node.SetAttribute("assignRole", this.assignRole ? "1" : "0");

			node.SetAttribute("add", this.add ? "1" : "0");
			node.SetAttribute("modify", this.modify ? "1" : "0");
			node.SetAttribute("delete", this.delete ? "1" : "0");
			node.SetAttribute("modifyOwn", this.modifyOwn ? "1" : "0");
			node.SetAttribute("deleteOwn", this.deleteOwn ? "1" : "0");
		}

		public bool Differ(FSNetworkPermissions permissions)
		{
			// True as soon as any one of the nine flags differs, false only when all match. The
			// argument's fields are read directly, so it must not be null.
			if((this.invite != permissions.invite) ||
				(this.uninvite != permissions.uninvite) ||
				(this.modifyPermissions != permissions.modifyPermissions) ||
				(this.assignRole != permissions.assignRole) ||
				(this.add != permissions.add) ||
				(this.modify != permissions.modify) ||
				(this.delete != permissions.delete) ||
				(this.modifyOwn != permissions.modifyOwn) ||
				(this.deleteOwn != permissions.deleteOwn))
				return true;

			return false;
		}

		// Properties
		public bool InviteAllowed
		{
			get{ return this.invite; }
			set{ this.invite = value; }
		}

		public bool DeleteNetworkAllowed
		{
			get{ return this.uninvite; }
			set{ this.uninvite = value; }
		}

		public bool UninviteAllowed
		{
			get{ return this.uninvite; }
			set{ this.uninvite = value; }
		}

		public bool ModifyPermissionsAllowed
		{
			get{ return this.modifyPermissions; }
			set{ this.modifyPermissions = value; }
		}

		public bool AssignRoleAllowed
		{
			get{ return this.assignRole; }
			set{ this.assignRole = value; }
		}

		public bool AddAllowed
		{
			get{ return this.add; }
			set{ this.add = value; }
		}

		public bool ModifyAllowed
		{
			get{ return this.modify; }
			set{ this.modify = value; }
		}

		public bool DeleteAllowed
		{
			get{ return this.delete; }
			set{ this.delete = value; }
		}

		public bool ModifyOwnAllowed
		{
			get{ return this.modifyOwn; }
			set{ this.modifyOwn = value; }
		}

		public bool DeleteOwnAllowed
		{
			get{ return this.deleteOwn; }
			set{ this.deleteOwn = value; }

		}
	}

	/// <summary>
	/// Public scratch fields shared by the GUI dialogs. The constructor creates every ArrayList, so
	/// they start empty rather than null, while networkCopy stays null until a caller assigns it.
	/// </summary>
	public class CacheGeneral
	{
		public GuiCacheNetwork networkCopy = null;

		public ArrayList usersToInvite = null;
		public ArrayList usersRole = null;
		public ArrayList sendPersonalEmail = null;
		public ArrayList duplicateEmails = null;
		public ArrayList alreadySelectedEmails = null;
		public ArrayList invalidInviteeEmails = null;
		public ArrayList invalidEmailFormat = null;
		public ArrayList anyInviteOthersPanelControls = null;

		public Role currentRole;
		public NetworkType currentType;
		public string currentMemberName = null;
		public string currentNetworkID = null;
		public ArrayList currentPermissions = null;
		public string currentPeerID = null;

		public string lastKnownFilePath = null;

		public int quotaSizeSelection = 0;
		public bool quotaError = false;
		public QuotaTask curQuotaTask;	// in welche quota task wird gerade abgearbeitet??? wird für die message dialogs genutzt


		public CacheGeneral()
		{
			networkCopy = null;
			usersToInvite = new ArrayList();
			usersRole = new ArrayList();
			sendPersonalEmail = new ArrayList();
			duplicateEmails = new ArrayList();
			alreadySelectedEmails = new ArrayList();
			invalidInviteeEmails = new ArrayList();
			invalidEmailFormat = new ArrayList();
			anyInviteOthersPanelControls = new ArrayList();

			currentPermissions = new ArrayList();
		}
	}

	public class GUICache
	{
		/// <summary>
		/// Appended to by AddUserNotificationToGUICache and CloseUserNotification and taken from
		/// index 0 by GetNextUserNotification, so notifications come out in arrival order.
		/// </summary>
		private ArrayList userNotificationsToGUI;

		private ArrayList outlookNetworks;
		private ArrayList filesharingNetworks;

		/// <summary>
		/// No code in this class resets these flags to false; that goes through the property
		/// setters.
		/// </summary>
		private bool outlookNetworksChanged = false;
		private bool filesharingNetworksChanged = false;

		private bool trayMenuNeedsRefresh = false;
		private bool trayMenuForceRefresh = false;

		private long uploadSpeed = 0;
		private long downloadSpeed = 0;

		public GUICache()
		{
			this.userNotificationsToGUI = new ArrayList();

			this.outlookNetworks = new ArrayList();
			this.filesharingNetworks = new ArrayList();
		}

		public void AddUserNotificationToGUICache(UserNotification notification)
		{
			this.userNotificationsToGUI.Add(notification);
		}

		public void CloseUserNotification(UserNotification.MessageType type, string customParameter1, string customParameter2)
		{
			UserNotification removeNotification = null;
			// The loop does not stop at a match. When several queued notifications share the type
			// and both parameters, the last one is removed and the others stay queued. The
			// parameters compare as string values, and two nulls count as equal.
			foreach(UserNotification n in this.userNotificationsToGUI)
			{
				if(n.MsgType == type && n.CustomParameter1 == customParameter1 && n.CustomParameter2 == customParameter2)
				{
					removeNotification = n;
				}
			}
			// A notification still in the queue is dropped before the GUI takes it. Otherwise a
			// CloseMessageDialog notification with the same type and parameters is queued, so a
			// dialog already taken from the queue can be told to close.
			if(removeNotification != null)
				this.userNotificationsToGUI.Remove(removeNotification);
			else
			{
				this.userNotificationsToGUI.Add(new UserNotification(UserNotification.ActionType.CloseMessageDialog, UserNotification.NotificationButtons.OK, type, customParameter1, customParameter2));
			}
		}

		public UserNotification GetNextUserNotification()
		{
			// An empty queue gives null rather than an exception, so a polling caller can loop
			// until null.
			if(this.userNotificationsToGUI.Count == 0)
				return null;

			UserNotification msgToReturn = (UserNotification)this.userNotificationsToGUI[0];
			this.userNotificationsToGUI.RemoveAt(0);
			return msgToReturn;
		}

		public void Refresh(bool outlook, bool filesharing)
		{
			// Any exception from either refresh or from raising the event is logged with its full
			// text and swallowed. The event is raised only when both refreshes finished without
			// throwing.
			try
			{
				if(outlook)
					this.RefreshOLNetworkCache();

				if(filesharing)
					this.RefreshFSNetworkCache();

				// Raised even when both arguments are false, or when no filesharing networks exist
				// and nothing was rebuilt.
				AppManager.Instance.RaiseEventNetworkListChanged();

			} catch(Exception ex)
			{
				AppManager.Instance.InfoLog.Write("Error executing GUICache.Refresh: " + ex.ToString(), true);
			}
		}

		private void RefreshOLNetworkCache()
		{}


		private void RefreshFSNetworkCache()
		{
			// With no network collection yet, the cached list and its flags are left untouched.
			if(AppManager.Instance.FSNetworks == null)
				return;

			// The snapshot list is built outside the lock, so the lock covers only the swap.
			ArrayList guiNetworkList = new ArrayList();

			foreach(FSNetwork n in AppManager.Instance.FSNetworks)
				guiNetworkList.Add(n.ToGUIObject());

			lock(this.filesharingNetworks.SyncRoot)
			{
				// Clearing the old list before replacing the reference empties it for any caller
				// that still holds it from an earlier FilesharingNetworks read.
				this.filesharingNetworks.Clear();

				this.filesharingNetworks = guiNetworkList;
				this.filesharingNetworksChanged = true;

				this.TrayMenuNeedsRefresh = true;
			}
		}

		/// <summary>
		/// Reads under the list's lock, as the refresh swaps it. It returns the cached instance itself,
		/// not a copy, so changes to it are seen by every reader until the next refresh swaps the list.
		/// </summary>
		public GuiCacheNetwork GetFSGuiCacheNetworkById(string netId)
		{
			if(this.filesharingNetworks == null)
				return null;

			lock(this.filesharingNetworks.SyncRoot)
			{
				foreach(GuiCacheNetwork net in this.filesharingNetworks)
				{
					// IDs compare by string value; the first match wins, and a miss falls through
					// to null.
					if(net.ID == netId)
						return net;
				}
			}

			return null;
		}

		/// <summary>
		/// These return the live lists, not copies.
		/// </summary>
		public ArrayList OutlookNetworks { get{ return this.outlookNetworks; } }
		public bool OutlookNetworksChanged { get{ return this.outlookNetworksChanged; } set{ this.outlookNetworksChanged = value; } }
		public ArrayList FilesharingNetworks { get{ return this.filesharingNetworks; } }
		public bool FilesharingNetworksChanged { get{ return this.filesharingNetworksChanged; } set{ this.filesharingNetworksChanged = value; } }

		public bool TrayMenuNeedsRefresh
		{
			get{ return this.trayMenuNeedsRefresh; }
			set{ this.trayMenuNeedsRefresh = value; }
		}

		public bool TrayMenuForceRefresh
		{
			get{ return this.trayMenuForceRefresh; }
			set{ this.trayMenuForceRefresh = value; }
		}

		public long UploadSpeed
		{
			get{ return this.uploadSpeed; }
			set{ this.uploadSpeed = value; }
		}

		public long DownloadSpeed
		{
			get{ return this.downloadSpeed; }
			set{ this.downloadSpeed = value; }
		}
	}
}
