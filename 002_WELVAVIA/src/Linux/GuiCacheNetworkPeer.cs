/*
 * Holds one member of a network for the GUI: user and peer identity, manager flag, online state,
 * role, edition and admin flag. The constructor sets all of these once, and they are exposed
 * read-only. Only Invited can change afterwards.
 */
namespace WELVAVIA.Linux
{
	public class GuiCacheNetworkPeer
	{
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
		private string strInvitedEmail;
		/// <summary>
		/// Starts false; the constructor does not set it.
		/// </summary>
		public bool Invited = false;

		/// <summary>
		/// Every argument is stored as given, with no null or format checks, so a null email or
		/// name stays null in the properties.
		/// </summary>
		public GuiCacheNetworkPeer(string userEmail, string userName, string userID, string peerName, string peerID, bool isManager,
									bool onlineState, Role peerRole, string invitedEmail, EditionType type, bool adminAllowed)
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

		// Properties
		public string UserEmail { get{ return this.strUserEmail; } }
		public string UserName { get{ return this.strUserName; } }
		public string UserID { get{ return this.strUserID; } }
		public string PeerName { get{ return this.strPeerName; } }
		public string PeerID { get{ return this.strPeerID; } }
		public bool IsManager { get{ return this.bIsManager; } }
		public bool OnlineState { get{ return this.bOnlineState; } }
		public Role Role { get{ return this.role; } }
		public EditionType LicenseType { get{ return this.licenseType; } }
		public bool AdminAllowed { get{ return this.bAdminAllowed; } }
		public string InvitedEmail { get{ return this.strInvitedEmail; } }
	}
}
