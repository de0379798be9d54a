/*
 * Wraps one file-sharing network that lives on a team of the P2P library reached through
 * AppManager.Instance.P2PProcessor. It is built in one of three ways: from an existing team
 * (status Ready), from a received invitation (status Invited), or by creating a new team with the
 * local user as manager. The network's identity and quota settings travel as NetworkInfo XML in
 * the team's or invitation's custom data. A local private network file keeps status, team ID,
 * quota settings and pending outgoing invitations. Peers are rebuilt from the library, and their
 * roles come from the manager email, other peers with the same email and the local license.
 * JoinFSNetwork turns an Invited network into a Ready one, and DeleteOrLeave and ShutDownNetwork
 * take it down again.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections;
using WELVAVIA.X;
namespace WELVAVIA.Linux
{
	public class FSNetwork
	{
		// Attributes
		private NetworkType type;
		/// <summary>
		/// Only Ready and Invited are assigned in this class, but LoadPrivateNetworkFile can
		/// overwrite the value with whatever the file holds. Ready versus Invited decides which
		/// branches run in ReadAllPeerInfo, CheckMandatory, WritePrivateNetworkFile, ToGUIObject
		/// and JoinFSNetwork.
		/// </summary>
		private NetworkStatus status;
		/// <summary>
		/// The network name and the ID below combine as name + "_" + ID to form the P2P team name,
		/// both when the team is created and in P2PTeamName.
		/// </summary>
		private string strNetworkName;
		private string strNetworkID;
		/// <summary>
		/// The manager email is compared case-insensitively against peer emails to decide who gets
		/// the Administrator/Owner family of roles rather than SuperUser.
		/// </summary>
		private string strManagerEMail;
		private string strManagerUserName;
		private string strManagerUserID;
		private string strManagerPeerName;
		private string strManagerPeerID;
		/// <summary>
		/// The peer list is replaced as a whole by ReadAllPeerInfo and patched element by element
		/// by ReadPeerInfoByP2PPeerID. Both lock on the list object they find in this field.
		/// </summary>
		ArrayList oPeers = new ArrayList();
		/// <summary>
		/// Holds outgoing invitations that are still pending. It is filled from the private network
		/// file and pruned by CheckInvitations once the invitee shows up as a peer.
		/// </summary>
		ArrayList oInvitations = new ArrayList();		
		/// <summary>
		/// Holds the result of the last CheckMandatory run. It stays false whenever a constructor
		/// or a join leaves early.
		/// </summary>
		private bool bLoaded;
		/// <summary>
		/// Points to the SNNetworkPeer for the local machine, matched by PeerID against
		/// AppManager.Instance.ThisPeer. It stays null until peers are read or a team is created or
		/// joined.
		/// </summary>
		private SNNetworkPeer thisPeer;
		private string strFileSharingPath;
		/// <summary>
		/// Holds the inviting host name. Only the invitation constructor sets it to a non-empty
		/// value.
		/// </summary>
		private string strInvitedFrom = string.Empty;
		
		private bool unread;
	
		/// <summary>
		/// The team object is fetched again through GetTeam(p2pTeamID) before most library calls,
		/// so this field is a cache. The ID is the lasting key.
		/// </summary>
		private P2PTeam p2pTeam = null;
		/// <summary>
		/// A value of 0 means no team is known. DeleteOrLeave, SetLicense, RestartSyncing and
		/// StopSyncing check for it, and TeamDeleted resets the ID to it.
		/// </summary>
		private ulong p2pTeamID = 0;
		private P2PInvitation p2pInvitation = null;
		
		/// <summary>
		/// The file path comes from GetFSNetworkPrivateFileByID(strNetworkID), so it can only be
		/// set after the network ID is known.
		/// </summary>
		private string strPrivateNetworkFile;
		private string strInvitedEmail = string.Empty;
		/// <summary>
		/// The role offered in the invitation's custom data. ToGUIObject reports it as the local
		/// role while the network is not Ready.
		/// </summary>
		private Role invitedRole = Role.Unknown;
		
		/// <summary>
		/// These four quota values are copied from the team or invitation, written into both the
		/// NetworkInfo XML and the private file, and read back from the NetworkInfo XML when
		/// present.
		/// </summary>
		private long	lngQuotaSizeLimit;
		private long	lngCurrentNetworkSize;
		private int intQuotaWarningLimit;
		private QuotaSizeLimitExceededAction currQuotaSizeExceededAction;
		
		/// <summary>
		/// Builds a Ready network from a team the library already holds. The team's quota settings
		/// are copied first; then the custom data is parsed, the private file path is resolved,
		/// peers are read and the result is validated.
		/// </summary>
		public FSNetwork(P2PTeam team)
		{
			try
			{
				AppManager.Instance.InfoLog.WriteTrace("Called FSNetwork with team (" + team.ToString() + ")", false);
				type = NetworkType.Filesharing;
				
				status = NetworkStatus.Ready;
				strFileSharingPath = team.Folder;			
				
				this.p2pTeam = team;
				this.p2pTeamID = team.UniqueId;
				this.p2pInvitation = null;
				this.strInvitedFrom = string.Empty;
				unread = team.Unread;
				
				this.lngQuotaSizeLimit = team.GetNetworkSizeLimit();
				this.lngCurrentNetworkSize = team.GetNetworkSize();
				this.intQuotaWarningLimit = (int)team.GetNetworkSizeWarningPercent();
				// Maps the library's OverSizeAction onto this program's enum. A value not listed
				// here leaves the field at its default.
				switch (team.GetOverSizeLimitAction())
				{
					case OverSizeAction.DeleteFile:
						this.currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.DeleteFile;
						break;
					case OverSizeAction.MoveFile:
						this.currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.MoveFile;
						break;
					case OverSizeAction.Unused:
						this.currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.Unused;
						break;
					case OverSizeAction.WarnOnly:
						this.currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.WarningOnly;
						break;
				}

				// Fetches the team again by ID and parses its NetworkInfo XML. A false result
				// means the data was missing or unreadable, and the network may already have been
				// shut down. In that case construction stops with bLoaded false and no private
				// file path.
				this.bLoaded = LoadNetworkInfoFromTeam();
				if ( this.bLoaded == false )
				{
					return;
				}
				
				this.strPrivateNetworkFile = AppManager.Instance.GetFSNetworkPrivateFileByID(strNetworkID);
			
				// Peers have to be read before CheckMandatory, because for a Ready network it
				// requires thisPeer and p2pTeam to be set.
				ReadAllPeerInfo();
				bLoaded = CheckMandatory();
				
				if ( bLoaded == true && status == NetworkStatus.Ready )
				{
					CheckInvitations();
				}
				// Overwrites type, status, ID and name with the private file's values and, while
				// Ready, replaces the outgoing-invitation list with the file's entries.
				LoadPrivateNetworkFile();
			}
			catch (Exception e)
			{
				AppManager.Instance.InfoLog.Write("Constructor FSNetwork with team failed: " + e.ToString(), true);
				// Every failure is logged and then passed to the caller, so no half-built instance
				// is returned from an exception.
				throw e;
			}
		}
		
		/// <summary>
		/// Builds an Invited network from a received invitation. There is no local folder or team
		/// yet; only the team ID, host name, quota settings and the NetworkInfo carried in the
		/// invitation are known.
		/// </summary>
		public FSNetwork(P2PInvitation invitation)
		{
			try
			{
				AppManager.Instance.InfoLog.WriteTrace("Called FSNetwork with invitation (" + invitation.ToString() + ")", false);
				this.bLoaded = false;
				type = NetworkType.Filesharing;
				
				status = NetworkStatus.Invited;
				p2pTeam = null;
				this.p2pInvitation = invitation;
				this.p2pTeamID = invitation.TeamUniqueId;

				// The sharing path stays empty until JoinFSNetwork supplies a folder.
				// CheckMandatory and WritePrivateNetworkFile skip the path for Invited networks.
				strFileSharingPath = string.Empty;
				strInvitedFrom = invitation.HostName;
				
				lngQuotaSizeLimit = invitation.SizeLimit;
				lngCurrentNetworkSize = invitation.SizeUsed;
				intQuotaWarningLimit = (int)invitation.SizeWarningPercent;
				// Uses the same enum mapping as the team constructor, here applied to the
				// invitation's own quota action.
				switch (invitation.SizeLimitAction)
				{
					case OverSizeAction.DeleteFile:
						currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.DeleteFile;
						break;
					case OverSizeAction.MoveFile:
						currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.MoveFile;
						break;
					case OverSizeAction.Unused:
						currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.Unused;
						break;
					case OverSizeAction.WarnOnly:
						currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.WarningOnly;
						break;
				}

				
				// The identity fields start empty so that CheckMandatory reports them if
				// LoadNetworkInfoFromInvitation returns before filling them.
				this.strNetworkID = string.Empty;
				this.strNetworkName = string.Empty;
				this.strManagerEMail = string.Empty;
				this.strManagerUserName = string.Empty;
				this.strManagerUserID = string.Empty;
				this.strManagerPeerName = string.Empty;
				this.strManagerPeerID = string.Empty;

				// This returns false when the invitation carries no team data (the invitation is
				// then rejected) or when its XML fails to parse. Either way bLoaded stays false.
				if ( LoadNetworkInfoFromInvitation() == false )
				{
					return;
				}
				this.strPrivateNetworkFile = AppManager.Instance.GetFSNetworkPrivateFileByID(strNetworkID);
				// The private file is written at once, so the Invited status and the quota
				// settings are kept on disk before any join.
				WritePrivateNetworkFile();
				// For Invited networks only the seven identity strings are checked.
				this.bLoaded = CheckMandatory();
			}
			catch (Exception e)
			{
				AppManager.Instance.InfoLog.Write("Constructor FSNetwork (status invited) failed: " + e.ToString(), true);
				throw e;
			}
		}
	
		
		
		// used to create new network
		public FSNetwork(string strNewNetworkName, string folderPath, long quotaLimit, long currentFolderSize, int quotaWarningLimit, QuotaSizeLimitExceededAction quotaOversizeLimitAction)
		{
			// The trace is written before the try block, so it is logged even if the steps below
			// fail.
			AppManager.Instance.InfoLog.WriteTrace("Create new FSNetwork:networkName: " + strNewNetworkName + ", FSFolder: " + folderPath + " quota size limit: " + quotaLimit + ")", false);
			try
			{
				bLoaded = false;
				type = NetworkType.Filesharing;
				status = NetworkStatus.Ready;
				strNetworkName = strNewNetworkName;
				strManagerEMail = AppManager.Instance.ThisPeer.EmailAddress;
				strManagerUserName = AppManager.Instance.ThisPeer.UserName;
				strManagerUserID = AppManager.Instance.ThisPeer.UserID;
				strManagerPeerName = AppManager.Instance.ThisPeer.PeerName;
				strManagerPeerID = AppManager.Instance.ThisPeer.PeerID;
				// A fresh GUID becomes the network ID, which makes the team name name + "_" + ID
				// unique even when two networks share a display name.
				strNetworkID = Guid.NewGuid().ToString();
				
				// Only trailing whitespace is removed from the path. The folder is then created if
				// missing, because the library's CreateNewTeam expects an existing folder.
				folderPath = folderPath.TrimEnd();
				if ( Directory.Exists(folderPath) == false )
				{
					// Create the folder -> P2P library createNewTeam need an existing folder.
					Directory.CreateDirectory(folderPath);
				}
				strFileSharingPath = folderPath;
				this.lngQuotaSizeLimit = quotaLimit;
				this.lngCurrentNetworkSize = currentFolderSize;
				this.intQuotaWarningLimit = quotaWarningLimit;
				this.currQuotaSizeExceededAction = quotaOversizeLimitAction;
				// Maps the program's quota action back to the library enum for CreateNewTeam.
				// WarnOnly stands as the starting value.
				OverSizeAction newQuotaAction = OverSizeAction.WarnOnly;
				switch (this.currQuotaSizeExceededAction)
				{
					case QuotaSizeLimitExceededAction.DeleteFile:
						newQuotaAction = OverSizeAction.DeleteFile;
						break;
					case QuotaSizeLimitExceededAction.MoveFile:
						newQuotaAction = OverSizeAction.MoveFile;
						break;
					case QuotaSizeLimitExceededAction.Unused:
						newQuotaAction = OverSizeAction.Unused;
						break;
					case QuotaSizeLimitExceededAction.WarningOnly:
						newQuotaAction = OverSizeAction.WarnOnly;
						break;
				}	
				AppManager.Instance.InfoLog.WriteTrace("WriteNetworkInfoToXml()", false);
				// Serialises the identity and quota fields set above into the team's custom data
				// string. It is empty if serialisation threw.
				string newDoc = WriteNetworkInfoToXml();
				Role newRole;
				// The creator becomes Administrator when the license allows admin rights, and
				// Owner otherwise. The same rule applies in UpdatePeerRole when the manager joins
				// from another machine.
				if (AppManager.Instance.LicenseInfo.AdminAllowed)
				{
					newRole = Role.Administrator;
				}
				else
				{
					newRole = Role.Owner;
				}
				SNNetworkPeer peer = new SNNetworkPeer(AppManager.Instance.ThisPeer, newRole, AppManager.Instance.ThisPeer.EmailAddress, AppManager.Instance.P2PProcessor.PeerUniqueId);
				thisPeer = peer;
				string newPeerInfo = peer.ToXml();
				// Without a connection the constructor returns here, before the team exists. This
				// also skips the peer reading and validation at the end, so bLoaded stays false.
				if ( AppManager.Instance.P2PConnected == false )
				{
					return;
				}
				AppManager.Instance.InfoLog.WriteTrace(
					"P2PProcessor.CreateNewTeam ( TeamName: " + strNewNetworkName + "_"+ strNetworkID +
					 "\n Path: " + strFileSharingPath +
					 "\n TeamInfo: " + newDoc +
					 "\n PeerInfo: " + newPeerInfo +
					 "\n Quota Size: " + this.lngQuotaSizeLimit +
					 "\n Quota Warning: " + quotaWarningLimit +
					 "\n Quotasise Exceed Action: " + this.currQuotaSizeExceededAction +
					 "\n watchFolder: true )", 
					false);
				// The team is named name + "_" + ID, which is the name P2PTeamName rebuilds when
				// no team object is cached. The boolean argument is the watch-folder flag shown in
				// the trace above.
				p2pTeam = AppManager.Instance.P2PProcessor.CreateNewTeam( strNewNetworkName + "_"+ strNetworkID, 
				    		   strFileSharingPath, 
				    		   newDoc, 
				    		   newPeerInfo, 
				    		   true,
				    		   this.lngQuotaSizeLimit,
				    		   this.lngCurrentNetworkSize,
				    		   Convert.ToUInt32(this.intQuotaWarningLimit),
				    		   newQuotaAction );
				// A null team ends construction with bLoaded false. Only InvalidParameterError is
				// shown to the user, as an invalid-path message; other errors are only logged.
				if ( p2pTeam == null )
				{
					// P2P-Lib gives specific error for invalide fss-path, but here we have to check immediately because there is no fss-folder for the p2p-lib fss-folder expected here
					if (AppManager.Instance.P2PProcessor.Error == P2PError.InvalidParameterError)
					{
						AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_InvalidFSPath"), null, false, null);
					}
					else
					{
						AppManager.Instance.InfoLog.Write("Creating new team failed: " + AppManager.Instance.P2PProcessor.ErrorDescription, true);
					}
					return;
				}
				else
				{
					AppManager.Instance.InfoLog.Write("Create new p2p-team succeeded, Team: " + p2pTeam.ToString(), false);
				}
				// Once the team exists its library ID replaces 0, and the private file can be
				// written with it.
				p2pTeamID = p2pTeam.UniqueId;
				peer.OnlineState = true;
				thisPeer.OnlineState = true;
				unread = p2pTeam.Unread;
				this.strPrivateNetworkFile = AppManager.Instance.GetFSNetworkPrivateFileByID(strNetworkID);
				WritePrivateNetworkFile();
			}
			catch (PathTooLongException pathEx)
			{
				AppManager.Instance.InfoLog.Write("Creating new FSNetwork failed because path is too long: " + folderPath, true);
				AppManager.Instance.ShowMessage(pathEx.Message, null, false, null);
			}
			catch (Exception e)
			{
				AppManager.Instance.InfoLog.Write("Creating new FSNetwork as Manager failed: " + e.ToString(), true);
				throw e;
			}
			// This is reached after success or after a path-too-long error. CheckMandatory then
			// decides whether the instance counts as loaded.
			status = NetworkStatus.Ready;
			ReadAllPeerInfo();
			bLoaded = CheckMandatory();
		}
		
		// returns false if network is deleted
		public bool LoadNetworkInfoFromTeam()
		{
			p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(p2pTeamID);
			string teamInfo = string.Empty;
			if ( p2pTeam != null )
			{
				strFileSharingPath = p2pTeam.Folder;
				teamInfo = p2pTeam.CustomData;
				if ( teamInfo != string.Empty )
				{
					XmlDocument oDocument = new XmlDocument();
					// With a null resolver, external DTDs and entities in the custom data are not
					// fetched while parsing.
					oDocument.XmlResolver = null;
					try
					{
						oDocument.LoadXml( teamInfo );
						this.unread = p2pTeam.Unread;
						return this.LoadNetworkInfoFromXml(oDocument);
					}
					catch (Exception e)
					{
						AppManager.Instance.InfoLog.Write("FSNetwork.LoadNetworkInfoFromTeam(), Error: " + e.ToString(), true);
						return false;
					}
				}
			}
			
			// A missing team or empty team info counts as a deleted network. ShutDownNetwork
			// leaves the team (status Ready) or declines the invitation, and then drops the
			// network from the application's list.
			if (p2pTeam == null || teamInfo == string.Empty)
			{
				ShutDownNetwork("Team-info of network (ID: " + strNetworkID + " is empty!");
				AppManager.Instance.InfoLog.Write("Network removed because team-info of network (ID: " + strNetworkID + " is empty!", true);
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Loads identity and quota settings from the invitation's team custom data, after reading
		/// the offered role and email from the invitation's own custom data. An invitation without
		/// team data is rejected and dropped.
		/// </summary>
		private bool LoadNetworkInfoFromInvitation()
		{
			string invitationInfo = string.Empty;
			this.strFileSharingPath = string.Empty;
			if (this.p2pInvitation == null)
			{
				// With no team cached, P2PTeamName builds the name from the network name and ID,
				// which are still empty here.
				AppManager.Instance.InfoLog.Write("LoadNetworkInfoFromInvitation: No invitation found for team: " + this.P2PTeamName, false);
			}
			else
			{
				invitationInfo = p2pInvitation.TeamCustomData;
			}

			if ( invitationInfo != string.Empty )
			{
				XmlDocument oDocument = new XmlDocument();
				oDocument.XmlResolver = null;
				try
				{
					// The role and email are reset before reading, so an invitation without custom
					// data reports Unknown and an empty email.
					this.invitedRole = Role.Unknown;
					this.strInvitedEmail = string.Empty;
					if(p2pInvitation.CustomData != null && p2pInvitation.CustomData != string.Empty)
					{
						this.ReadInvitationCustomData(ref this.invitedRole, ref this.strInvitedEmail);
					}
					oDocument.LoadXml(invitationInfo);
					return LoadNetworkInfoFromXml(oDocument);
				}
				catch (Exception e)
				{
					AppManager.Instance.InfoLog.Write("FSNetwork.LoadNetworkInfoFromInvitation(), Error: " + e.ToString(), true);
					return false;
				}
			}
			else
			{
				if (this.p2pInvitation == null)
				{
					AppManager.Instance.InfoLog.Write("Invitation of inviting team does not exists", true);
					return false;
				}
				else
				{
					// An invitation that has no NetworkInfo cannot be joined, so it is rejected at
					// once and the reference is cleared.
					AppManager.Instance.InfoLog.Write("TeamInfo of invitation to team: " + this.p2pInvitation.TeamName + "is empty -> Respond reject invitation", true);
					AppManager.Instance.P2PProcessor.RejectInvitation(this.p2pInvitation); 
					this.p2pInvitation = null;
					return false;
				}
			}
		}

		// reads custom data from p2pInvitation, resets role and email if the custom data is invalid
		private void ReadInvitationCustomData(ref Role role, ref string invitedEmail)
		{
			XmlDocument oDocument = new XmlDocument();
			oDocument.XmlResolver = null;
			try
			{
				oDocument.LoadXml(p2pInvitation.CustomData);
				XmlNode oInvitation = oDocument.SelectSingleNode("/Invitation"); // Get the invitation node
				if (oInvitation != null)
				{
					XmlNode actRoleNode = oInvitation.Attributes.GetNamedItem("role");
					if (actRoleNode != null)
					{
						string strActRole = actRoleNode.Value;
						role = (Role) Enum.Parse(typeof(Role), strActRole);
					}
					XmlNode invitedEmailNode = oInvitation.Attributes.GetNamedItem("invitedEmail");
					if (invitedEmailNode != null)
					{
						invitedEmail = invitedEmailNode.Value;
					}
				}
			}
			catch
			{
				role = Role.Unknown;
				invitedEmail = string.Empty;
			}
		}
		
		// read peers from P2P-Lib, also adds peers with status removed or pendingInvitation
		public void ReadAllPeerInfo()
		{
			if (this.status == NetworkStatus.Invited)
			{
				return;
			}
			p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(p2pTeamID);
			if (p2pTeam != null)
			{
				ArrayList tempPeers = new ArrayList();
				ArrayList p2pPeers = AppManager.Instance.P2PProcessor.GetPeersOfTeam(p2pTeam);
				foreach (P2PPeer p2pPeer in p2pPeers)
				{
					SNNetworkPeer tempPeer = new SNNetworkPeer(p2pTeam, p2pPeer);
					// Unknown means the peer's custom data held no role. The peer gets a
					// provisional static role: StaticAdministrator if its email equals the manager
					// email (case-insensitive), StaticSuperUser otherwise. UpdatePeerRole later
					// replaces such roles for the local peer.
					if (tempPeer.Role == Role.Unknown)
					{
						//Peer not exists yet, set new role 
						if (this.strManagerEMail.ToLower() == tempPeer.UserEmail.ToLower())
						{
							tempPeer.Role = Role.StaticAdministrator;
						}
						else
						{
							tempPeer.Role = Role.StaticSuperUser;
						}
					}
						// Override the online state
					tempPeer.OnlineState = p2pPeer.Online;
					lock (tempPeers.SyncRoot)
					{
						tempPeers.Add(tempPeer);
					}
				}
					// Update existing or new added peer roles
				foreach (SNNetworkPeer peer in tempPeers)
				{			
					// Role corrections need the local license, so without LicenseInfo the roles
					// stay as read. Only thisPeer is assigned in that case.
					if (AppManager.Instance.LicenseInfo != null)
					{
							// Check if own license is master and there are demo rights.
						if (peer.Role == Role.Administrator && peer.PeerID == AppManager.Instance.ThisPeer.PeerID && AppManager.Instance.LicenseInfo.AdminAllowed == false)
						{
							if (this.strManagerEMail.ToLower() == peer.UserEmail.ToLower())
							{
								peer.Role = Role.Owner;
							}
							else
							{
								peer.Role = Role.SuperUser;
							}
							peer.WritePeerCustomData(this.p2pTeamID, false);
						}
							// Update thispeer unknown or static
						if (peer.PeerID == AppManager.Instance.ThisPeer.PeerID)
						{
							// A local peer still holding Unknown or a static role gets a lasting
							// role from UpdatePeerRole, which looks at the whole new list.
							if (peer.Role == Role.Unknown || peer.Role == Role.StaticAdministrator || peer.Role == Role.StaticSuperUser)
							{
								this.UpdatePeerRole(peer, tempPeers);
							}
						}
					}
					if (AppManager.Instance.ThisPeer.PeerID == peer.PeerID)
					{
						this.thisPeer = peer;
					}
				}
				// The lock is taken on the old list object while the field is pointed at the new
				// list, so readers see either the old or the complete new list.
				lock (this.oPeers)
				{
					this.oPeers = tempPeers;
				}
			}
		}
		
		/// <summary>
		/// Reads the NetworkInfo params written by AppendToXml. The seven identity params are
		/// mandatory: a missing node throws a NullReferenceException. The four quota params are
		/// optional and keep their current values when absent. Any exception, including a failed
		/// number conversion, shuts the network down and is rethrown.
		/// </summary>
		private bool LoadNetworkInfoFromXml(XmlDocument oDocument)
		{
			try
			{
				// Read from Xml
				strNetworkID = oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkID']").Attributes.GetNamedItem("value").Value;
				strNetworkName = oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkName']").Attributes.GetNamedItem("value").Value;
				strManagerPeerID = oDocument.SelectSingleNode("/NetworkInfo/param[@name='managerPeerID']").Attributes.GetNamedItem("value").Value;
				strManagerPeerName = oDocument.SelectSingleNode("/NetworkInfo/param[@name='managerPeerName']").Attributes.GetNamedItem("value").Value;
				strManagerUserID = oDocument.SelectSingleNode("/NetworkInfo/param[@name='managerUserID']").Attributes.GetNamedItem("value").Value;
				strManagerUserName = oDocument.SelectSingleNode("/NetworkInfo/param[@name='managerUserName']").Attributes.GetNamedItem("value").Value;
				strManagerEMail = oDocument.SelectSingleNode("/NetworkInfo/param[@name='managerEMail']").Attributes.GetNamedItem("value").Value;
				if(oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkQuotaLimt']") != null)
				{
					// The param name "networkQuotaLimt" has to match exactly the name AppendToXml
					// and WritePrivateNetworkFile write.
					this.lngQuotaSizeLimit = Convert.ToInt64(oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkQuotaLimt']").Attributes.GetNamedItem("value").Value);
				}
				if(oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkCurrentSize']") != null)
				{
					this.lngCurrentNetworkSize = Convert.ToInt64(oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkCurrentSize']").Attributes.GetNamedItem("value").Value);
				}
				if(oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkQuotaWarning']") != null)
				{
					this.intQuotaWarningLimit = Convert.ToInt32(oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkQuotaWarning']").Attributes.GetNamedItem("value").Value);
				}
				if(oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkQuotaSizeExceededAction']") != null)
				{
					string actionNetworkQuotaSizeExceededAction = oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkQuotaSizeExceededAction']").Attributes.GetNamedItem("value").Value;
					// The texts "WarningOnly", "DeleteFile" and "Unused" are kept as is; any other
					// stored action is read back as MoveFile.
					if (actionNetworkQuotaSizeExceededAction == "WarningOnly")
					{
						this.currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.WarningOnly;
					}
					else if (actionNetworkQuotaSizeExceededAction == "DeleteFile")
					{
						this.currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.DeleteFile;
					}
					else if (actionNetworkQuotaSizeExceededAction == "Unused")
					{
						this.currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.Unused;
					}
					else
					{
						this.currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.MoveFile;
					}
				}
				return true;
			}
			catch (Exception e)
			{
				ShutDownNetwork("FSNetwork (Name: " + this.strNetworkName + "(ID:" +this.strNetworkID + ") has invalid xml-info");
				AppManager.Instance.InfoLog.Write("FSNetwork removed because of invalid xml-info", true);
				throw e;
			}
		}

		/// <summary>
		/// Takes a network out after its data proved unusable. An Invited network declines its
		/// invitation; any other network leaves the team without deleting it for others. Only when
		/// that step reports true is the network removed from AppManager's list, so a failed leave
		/// or decline keeps it listed.
		/// </summary>
		private void ShutDownNetwork(string err)
		{
			bool remove = false;
			
			AppManager.Instance.InfoLog.Write("FSNetwork.ShutDownNetwork()", true);
			if (this.status == NetworkStatus.Invited)
			{
				if (p2pInvitation != null)
				{
					AppManager.Instance.InfoLog.Write("TeamInfo of invitation corrupted: " + this.p2pInvitation.TeamName + " -> Respond reject invitation", true);
					// DeclineInvitation fetches the invitation again by team name, so the
					// reference cleared afterwards is the one it used.
					remove = this.DeclineInvitation(); 
					this.p2pInvitation = null;
				}
			}
			else
			{
				remove = DeleteOrLeave(false);
			}
			AppManager.Instance.InfoLog.Write("SyncNetwork removed: " + err + " ;ID: " + strNetworkID, false);
			if (remove == true)
			{
				AppManager.Instance.RemoveFSNetworkFromList(this.strNetworkID, true); 
			}
		}

		/// <summary>
		/// Rejects the received invitation for this network. It returns true only when the library
		/// accepted the rejection. A status other than Invited, a missing invitation or a missing
		/// connection returns false without any library call.
		/// </summary>
		public bool DeclineInvitation()
		{
			if(this.status != NetworkStatus.Invited)
			{
				AppManager.Instance.InfoLog.Write("DeclineInvitation: Network has status: " + this.status.ToString() + ".DeclineInvitation not possible", true);
				return false;
			}
			// The invitation is looked up again by team name instead of using the stored
			// reference, because the library's copy may have changed since construction.
			this.p2pInvitation = AppManager.Instance.P2PProcessor.GetReceivedInvitationByTeamName(this.P2PTeamName);
			if(this.p2pInvitation == null)
			{
				AppManager.Instance.InfoLog.Write("DeclineInvitation: Invitation to network " + this.strNetworkName + " not exists", true);
				return false;
			}
			if (AppManager.Instance.P2PConnected == false)
			{
				return false;
			}
			AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.RejectInvitation(invitation: " + this.p2pInvitation.ToString(), false);
			if (AppManager.Instance.P2PProcessor.RejectInvitation(this.p2pInvitation) == false)
			{
				if(AppManager.Instance.P2PProcessor.Error == P2PError.UserAlreadyOnTeam)
				{
					AppManager.Instance.InfoLog.WriteTrace("A own computer has already accept the invitation, decline not possible.", false);
					AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_CannotDecline"), null, false, null);
					return false; 	// If a other computer with the same peer-id already accept the invitation, the decline is not possible.
									// Network remain in invited status. To get ready you have to delete the invitation
				}
				else
				{
					AppManager.Instance.InfoLog.Write("P2PProcessor.RejectInvitation() failed. Error: " + AppManager.Instance.P2PProcessor.ErrorDescription, true);
					return false;
				}
			}
			return true;
		}
		
		// updates role depending on other peers in the network 
		private void UpdatePeerRole(SNNetworkPeer peer, ArrayList otherPeers)
		{
			Role newRole = Role.Unknown;
			
			// Check if a other peer with the same email has the role
			foreach (SNNetworkPeer other in otherPeers)
			{
				if(other.UserEmail.ToLower() == peer.UserEmail.ToLower() 
				   && other.PeerID != peer.PeerID  // analysed peer has own peerID, and there are no experiences that the email exists tiwce at the same peer with different peerIDs
				   && other.Role != Role.Unknown  // exclude unknown roles 
				   && other.Role != Role.StaticAdministrator // exclude unknown roles 
				   && other.Role != Role.StaticSuperUser // exclude unknown roles
				   && other.Role != Role.Owner // exclude Owner,since he has the same email with different peer id and this function bases on same email, different peer id
				   )
				{
					newRole = other.Role;
					break;
				}
			}
			if(newRole != Role.Unknown)
			{
				// The callers only reach this method when AppManager's LicenseInfo is non-null,
				// which the AdminAllowed checks here rely on.
				if (newRole == Role.Administrator && AppManager.Instance.LicenseInfo.AdminAllowed == false)  // demo peers never can be administrator or superuser
				{
					if (this.strManagerEMail.ToLower() == peer.UserEmail.ToLower())
					{
						newRole = Role.Owner;  
					}
					else
					{
						newRole = Role.SuperUser;   
					}
				}
			}
			else if (this.strManagerEMail.ToLower() == peer.UserEmail.ToLower()) // There is no same peer in the network -> check if it is the owner, user roles are saved in network -> no role by the email check required
			{
				if (AppManager.Instance.LicenseInfo.AdminAllowed)
				{
					newRole = Role.Administrator;
				}
				else
				{
					newRole = Role.Owner;
				}
			}
			else
			{
				newRole = Role.SuperUser;
			}
			peer.Role = newRole;
			peer.WritePeerCustomData(p2pTeamID, false);
		}
		
		// leaves network if delete is false, else delete network for all peers and delete p2pTeam object
		// return true if team exists and processd or team not exists
		// returns false if P2P-Library causes error. Exception are handled
		public bool DeleteOrLeave(bool delete)
		{
			// Team ID 0 means there is no team left to act on (for example after TeamDeleted),
			// which counts as done.
			if ( this.p2pTeamID == 0)
			{
				AppManager.Instance.InfoLog.Write("DeleteOrLeave: p2pTeamID of network is 0", false);
				return true;
			}
			this.p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(this.p2pTeamID);
			// A Ready network whose team is gone also counts as done. The P2P team and peers exist
			// only for Ready networks.
			if (this.status != NetworkStatus.Invited && p2pTeam == null) // note only if the network has status ready a p2p-team and p2p-peers exists
			{
				AppManager.Instance.InfoLog.Write("No p2p-Team exists for FSNetwork: " + strNetworkName, false);
				return true;
			}
			// Delete removes the team for every peer. It needs a connection and reports false if
			// the library call fails.
			if ( delete )
			{
				if (AppManager.Instance.P2PConnected == false)
				{
					return false;
				}
				AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.SCNDeleteTeam( Team: " + p2pTeam.ToString() + " )", false);
				if(AppManager.Instance.P2PProcessor.DeleteTeam(p2pTeam) == false)
				{
					AppManager.Instance.InfoLog.Write("Error during SCNDeleteTeam: " + AppManager.Instance.P2PProcessor.ErrorDescription, true);
					return false;
				}
			}
			else 
			{
				// Leaving needs the local peer. Without thisPeer nothing is sent and true is
				// returned.
				if ( thisPeer != null)
				{
					// Check if a other peer in the network has the same email (any other computers same registered user, or local copy of this network for gui
					bool otherPeerWithSameEmailExists = false;
					foreach (SNNetworkPeer peer in oPeers)
					{
						if (peer.UserEmail.ToLower() == thisPeer.UserEmail.ToLower() && peer.PeerID != thisPeer.PeerID)
						{
							otherPeerWithSameEmailExists = true;
							break;
						}
					}
					if (AppManager.Instance.P2PConnected == false)
					{
						return false;
					}
					// If the same user is on the team from another PeerID, only this machine's
					// peer is removed so the user stays a member elsewhere. Otherwise the whole
					// user is removed by email.
					if (otherPeerWithSameEmailExists == true)
					{
						AppManager.Instance.InfoLog.Write("P2PProcessor.SCNRemovePeer( Team: " + p2pTeam.ToString() + ", Peer: (own peer) " + thisPeer.P2PPeerID.ToString() + ")", false);
						if(AppManager.Instance.P2PProcessor.RemovePeer(p2pTeam, thisPeer.P2PPeerID) == false)
						{
							AppManager.Instance.InfoLog.Write("Error during SCNRemovePeer: " + AppManager.Instance.P2PProcessor.ErrorDescription, true);
							return false;
						}
					}
					else
					{
						AppManager.Instance.InfoLog.Write("P2PProcessor.SCNRemoveUser( Team: " + p2pTeam.ToString() + ", EMail: " + thisPeer.UserEmail + ")", false);
						if(AppManager.Instance.P2PProcessor.RemoveUser(p2pTeam, thisPeer.UserEmail) == false)
						{
							AppManager.Instance.InfoLog.Write("Error during SCNRemoveUser: " + AppManager.Instance.P2PProcessor.ErrorDescription, true);
							return false;
						}
						// Remove sent invitations if exists for user i am removing
						if (this.thisPeer.InvitedEmail.ToLower() != this.thisPeer.UserEmail.ToLower())
						{
							AppManager.Instance.P2PProcessor.RemoveSentInvitation(this.p2pTeamID, this.thisPeer.InvitedEmail);
						}
					}
				}
			}
			return true;
		}
		
		/// <summary>
		/// Collects every missing field into one message. Example: empty ID and name give " - No
		/// NetworkID defined - No Network name defined". For Invited networks only the seven
		/// identity strings are checked; Ready networks also need path, peer list, thisPeer and
		/// team.
		/// </summary>
		private bool CheckMandatory()
		{
			string missed = string.Empty;
			if ( this.strNetworkID == string.Empty)
			{
				missed += " - No NetworkID defined";
			}
			if ( this.strNetworkName == string.Empty )
			{
				missed += " - No Network name defined";
			}
			if ( this.strManagerEMail == string.Empty )
			{
				missed += " - No strManagerEMail defined";
			}
			if ( this.strManagerUserName == string.Empty )
			{
				missed += " - No strManagerUserName defined";
			}
			if ( this.strManagerUserID == string.Empty )
			{
				missed += " - No strManagerUserID defined";
			}
			if ( this.strManagerPeerName == string.Empty )
			{
				missed += " - No strManagerPeerName defined";
			}
			if ( this.strManagerPeerID == string.Empty )
			{
				missed += " - No strManagerPeerID defined";
			}
			if ( this.status != NetworkStatus.Invited)
			{
				if ( this.strFileSharingPath == string.Empty )
				{
					missed += " - No filesharing path defined";
				}
				if ( this.oPeers == null)
				{
					missed += " - No Peers collection defined";
				}
				if ( this.thisPeer == null)
				{
					missed += " - No thisPeer defined";
				}
				if ( this.p2pTeam == null)
				{
					missed += " - No p2pTeam found";
				}
			}
			if ( missed == string.Empty )
			{
				return true;
			}
			
			AppManager.Instance.InfoLog.Write("FSNetwork object does not contain all required information: " + missed, true);
			return false;
		}
		
		// if an outgoing invitation is received from peers is is removed from the queue
		public void CheckInvitations()
		{
			if(this.oInvitations == null)
			{
				return;
			}
			bool invitationAccepted = false;
			int i = 0;
			// The index only moves on when nothing was removed, because RemoveAt shifts the next
			// invitation into the current slot.
			while( i < this.oInvitations.Count )
			{
				InvitationOutgoing oInvitation = (InvitationOutgoing) this.oInvitations[i];
				bool invitationFound = false;
				foreach (SNNetworkPeer peer in this.oPeers)
				{
					if(oInvitation.Type == InvitationOutgoing.InvitationType.Username)
					{
						if(oInvitation.Receiver == peer.UserName)
						{
							invitationFound = true;
						}
					}
					else
					{
						if(oInvitation.Type == InvitationOutgoing.InvitationType.EMail)
						{
							if(oInvitation.Receiver == peer.UserEmail)
							{
								invitationFound = true;
							}
						}
					}
				}
				if(invitationFound)
				{
					this.oInvitations.RemoveAt(i);
					invitationAccepted = true;
					// do not increment i since next iteration is placed at the position of removed item
				}
				else
				{
					i++;
				}
			}
			if(invitationAccepted)
			{
				AppManager.Instance.InfoLog.WriteTrace("FSNetwork.WritePrivateNetworkFile() for network: " + this.strNetworkName, false);
				this.WritePrivateNetworkFile();
			}
		}
	
	// The following methods keeps track of his private network file
		// other objects are responsible for saving, here we read, after network is read by P2PProcessor
		private bool LoadPrivateNetworkFile()
		{
			XmlDocument oDocument = new XmlDocument();
			Stream oStream = null;
			bool errorOccured = false;
			
			if ( System.IO.File.Exists( this.strPrivateNetworkFile ) == false )
			{
				AppManager.Instance.InfoLog.WriteTrace("No PNF for FS-Network " + this.strNetworkName + "found.", false);
				return false;
			}				
			if(FileIO.WaitForUnlockRead(this.strPrivateNetworkFile, 5)==false)
			{
				AppManager.Instance.InfoLog.WriteTrace("No read access to file " + this.strPrivateNetworkFile, false);
			}
			else
			{
				try
				{
					oDocument.Load( this.strPrivateNetworkFile );
				}
				catch
				{
					return false;
				}
				finally
				{
					if (oStream != null)
						oStream.Close();
				}
				// The four identity params are mandatory here. A missing one throws out of this
				// method to the caller, which in the team constructor is logged and rethrown.
				string strType = oDocument.SelectSingleNode("/PrivateNetworkInfo/param[@name='networkType']").Attributes.GetNamedItem("value").Value;
				this.type = (NetworkType) Enum.Parse(typeof(NetworkType), strType);
				string strStatus = oDocument.SelectSingleNode("/PrivateNetworkInfo/param[@name='networkStatus']").Attributes.GetNamedItem("value").Value;
				// The status stored in the file replaces the status the constructor set, so a
				// network saved as Invited can come back as Invited.
				this.status = (NetworkStatus) Enum.Parse(typeof(NetworkStatus), strStatus);
				this.strNetworkID = oDocument.SelectSingleNode("/PrivateNetworkInfo/param[@name='networkID']").Attributes.GetNamedItem("value").Value;
				this.strNetworkName = oDocument.SelectSingleNode("/PrivateNetworkInfo/param[@name='networkName']").Attributes.GetNamedItem("value").Value;
				
				if (this.status == NetworkStatus.Ready)
				{
					// The list is rebuilt from scratch, one InvitationOutgoing per child element
					// of <Invitations>, so entries in memory that are not in the file are dropped.
					oInvitations = new ArrayList();
					XmlNode node = oDocument.SelectSingleNode("/PrivateNetworkInfo/Invitations");
					if (node != null)
					{
						foreach (XmlNode childNode in node.ChildNodes)
						{
							InvitationOutgoing oInvitation = new InvitationOutgoing(childNode);
							oInvitations.Add(oInvitation);
						}
					}
				}
			}
			return errorOccured;
		}
		
		// writes information to private network file, skip network if it is invited, probably should remove it completly
		public void WritePrivateNetworkFile()
		{
			XmlDocument oDocument = new XmlDocument();
			XmlProcessingInstruction xpi = oDocument.CreateProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");			
			oDocument.AppendChild(xpi);
			XmlElement oNetwork = oDocument.CreateElement("PrivateNetworkInfo");
			// The "g" format writes the enum member name, which is the text LoadPrivateNetworkFile
			// passes to Enum.Parse.
			XmlIO.AddParam( oNetwork, "networkType", this.type.ToString("g") );
			XmlIO.AddParam( oNetwork, "networkStatus", this.status.ToString("g") );
			XmlIO.AddParam( oNetwork, "networkName", this.strNetworkName );
			XmlIO.AddParam( oNetwork, "networkID", this.strNetworkID );
			// The team ID is stored in the file so that it is kept on disk after a join.
			// LoadPrivateNetworkFile does not read it back.
			XmlIO.AddParam( oNetwork, "teamID", this.p2pTeamID.ToString());
			XmlIO.AddParam( oNetwork, "networkQuotaLimt", this.lngQuotaSizeLimit.ToString());
			XmlIO.AddParam( oNetwork, "networkCurrentSize", this.lngCurrentNetworkSize.ToString());
			XmlIO.AddParam( oNetwork, "networkQuotaWarning", this.intQuotaWarningLimit.ToString());
			XmlIO.AddParam( oNetwork, "networkQuotaSizeExceededAction", this.currQuotaSizeExceededAction.ToString());
			if(this.status != NetworkStatus.Invited)
			{
				XmlIO.AddParam( oNetwork, "networkPath", this.strFileSharingPath );
			}
			if(this.status == NetworkStatus.Ready)
			{
				if (this.oInvitations == null)
				{
					// The list is created if null, so a Ready network writes an empty
					// <Invitations> element rather than none.
					this.oInvitations = new ArrayList();
				}
				XmlElement invitations = oDocument.CreateElement("Invitations");			
				foreach(InvitationOutgoing invitation in this.oInvitations)
				{
					invitation.AppendToXml(invitations);
				}
				oNetwork.AppendChild(invitations);
			}
			oDocument.AppendChild( oNetwork );
			try
			{
				FileIO.WaitForUnlockWrite(this.strPrivateNetworkFile, 5);
				oDocument.Save( this.strPrivateNetworkFile );
				AppManager.Instance.InfoLog.WriteTrace("Private network file created and saved: " + this.strPrivateNetworkFile, false);
			}
			catch (Exception e)
			{
				AppManager.Instance.InfoLog.Write("Error while creating or saving private network file: " + e.ToString(), true);
			}
		}
		
		// only for future use, there are no specific license informase, which depends on the network 
		public void SetLicense(LicenseInfo info)
		{
			if (this.thisPeer != null && p2pTeamID != 0)
			{
				AppManager.Instance.InfoLog.Write("SetLicense for Peer: " + this.thisPeer.ToString(), false);
				thisPeer.SetLicense(strManagerEMail, p2pTeamID, info);
			}
		}
		
		/// <summary>
		/// Turns folder watching back on for the team of a Ready network. The team is fetched again
		/// by ID, and the call does nothing when there is no team.
		/// </summary>
		public void RestartSyncing()
		{
			if (p2pTeamID != 0 && this.status == NetworkStatus.Ready)
			{
				this.p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(p2pTeamID);
				if (this.p2pTeam != null)
				{
					this.p2pTeam.WatchFolder = true;
				}
			}
		}
		
		/// <summary>
		/// Turns folder watching off; it has the same preconditions as RestartSyncing.
		/// </summary>
		public void StopSyncing()
		{
			if (p2pTeamID != 0 && this.status == NetworkStatus.Ready)
			{
				this.p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(p2pTeamID);
				if (this.p2pTeam != null)
				{
					this.p2pTeam.WatchFolder = false;
				}
			}
		}

		// returns object to gui-cach, note: not suspended networks has status "Ready" that is information = "connected"
		public GuiCacheNetwork ToGUIObject()
		{
			ArrayList tempList = new ArrayList();
			bool isManager=false;
			Role myRole = Role.Unknown;
			if (this.status == NetworkStatus.Ready)
			{
				if (this.Peers != null) // maybe there is a bug, network is shown but has no peers
				{
					foreach (SNNetworkPeer peer in this.Peers)
					{
						lock (tempList.SyncRoot)
						{
							// Peers without LicenseInfo are left out, because their license type
							// and admin flag are part of each GUI peer.
							if (peer != null && peer.LicenseInfo != null)
							{
								tempList.Add(
									new GuiCacheNetworkPeer(
												peer.UserEmail,
												peer.UserName,
												peer.UserID,
												peer.PeerName,
												peer.PeerID,
												peer.IsManager,
												peer.OnlineState,
												peer.Role,
												peer.InvitedEmail,
												peer.LicenseInfo.Type,
												peer.LicenseInfo.AdminAllowed));
							}
						}
					}
				}
				if (this.thisPeer != null)
				{
					isManager = thisPeer.IsManager;
					myRole = this.thisPeer.Role;
				}
			}
			else
			{
				myRole = this.invitedRole;
			}
			
			return new GuiCacheNetwork(
				this.strNetworkName,
				this.strNetworkID,
				this.type,
				this.status,
				isManager,
				tempList,
				this.strFileSharingPath,
				this.strInvitedFrom,
				this.unread,
				myRole,
				this.lngQuotaSizeLimit,
			    this.lngCurrentNetworkSize,
			    this.intQuotaWarningLimit,
			    this.currQuotaSizeExceededAction);
		}
		
		/// <summary>
		/// Joins an invited network with the given local folder. The status is switched to Ready
		/// first, so ReadAllPeerInfo and CheckMandatory run the full checks, and it is set back to
		/// Invited with an empty path on any failure. The return value is false only when the
		/// invitation is gone or the library reports UserNotInvited. A lost connection or other
		/// join errors still return true with the network back in Invited.
		/// </summary>
		public bool JoinFSNetwork(string folderPath)
		{
			bool invitationReject = false;
			bool success = true;
			AppManager.Instance.InfoLog.Write("JoinFSNetwork() for network: " + this.NetworkID, false);
			if (this.status != NetworkStatus.Invited)
			{
				AppManager.Instance.InfoLog.Write("FSNetwork already joined: " + this.strNetworkName +  "(" + this.strNetworkID + ")", false);
				return success;
			}
			this.status = NetworkStatus.Ready; 	// join or reject in any error case => set to invited
			
			// The library's JoinTeam expects an existing folder. If creating it fails, the Invited
			// state is restored before the exception is rethrown.
			if (Directory.Exists(folderPath) == false)
			{
				// Create the folder -> P2P library jointeam need an existing folder.
				try
				{
					Directory.CreateDirectory(folderPath);
				}
				catch
				{
					this.status = NetworkStatus.Invited;
					this.strFileSharingPath = string.Empty;
					throw;
				}
			}
			this.strFileSharingPath = folderPath;
			
			// The invitation is fetched again by team name, because the stored reference may be
			// stale or may have been cleared.
			this.p2pInvitation = AppManager.Instance.P2PProcessor.GetReceivedInvitationbyTeamName(this.P2PTeamName);
			if (this.p2pInvitation == null)
			{
				// Invitation not exists, maybe network is deleted in the meantime, then the other peer said the network is deleted and removed the invitation,
				//		but we call join before we progressed further notification function and update ui => user can join deleted networks. If user joins a deleted network,
				//		joining peer hand in invitation has not matching teamid and joining is not possible.
				AppManager.Instance.InfoLog.Write("Invitation object lost. Maybe network is deleted in the meantime, cant join", true);
				string infoStr;
				infoStr = L8n.LocalizedString("Key_NetworkDeleted");
				infoStr = infoStr.Replace("#NetworkName#", this.strNetworkName);
				infoStr = infoStr.Replace("#quot#", "\"");
				AppManager.Instance.ShowMessage(infoStr, null, false, null);
				invitationReject = true;
				success=false; 						// this prevents a new invitation to the same team created by the other peer after network is reanimated among into newList of p2p-lib
			}
			else
			{
				try  // in p2pTeam id is set and list is update
				{
					string invitedEmail = string.Empty;
					Role myRoleEnum = Role.Unknown;
					if(p2pInvitation.CustomData != null && p2pInvitation.CustomData != string.Empty)
					{
						this.ReadInvitationCustomData(ref myRoleEnum, ref invitedEmail);
						// An offered Administrator role is lowered when the local license does not
						// allow admin rights: to Owner if the local email is the manager email,
						// otherwise to SuperUser.
						if  (myRoleEnum == Role.Administrator && AppManager.Instance.LicenseInfo.AdminAllowed == false)  // Check if there are unpaid function to make the new peer pay
						{
							if (this.strManagerEMail.ToLower() == AppManager.Instance.ThisPeer.EmailAddress.ToLower())
							{
								myRoleEnum = Role.Owner;
							}
							else
							{
								myRoleEnum = Role.SuperUser;
							}
						}
					}
					// Without an invited email from the custom data, the local email is used, so
					// InvitedEmail equals UserEmail and later leave or remove calls skip
					// RemoveSentInvitation.
					if (invitedEmail == string.Empty)
					{
						invitedEmail = AppManager.Instance.ThisPeer.EmailAddress;
					}
					SNNetworkPeer peer = new SNNetworkPeer(AppManager.Instance.ThisPeer, myRoleEnum, invitedEmail, AppManager.Instance.P2PProcessor.PeerUniqueId);
					thisPeer = peer;
					string newPeerInfo = peer.ToXml();
					if ( AppManager.Instance.P2PConnected == false )
					{
						invitationReject = true;
					}
					else
					{
						AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.JoinTeam( " + this.p2pInvitation.ToString() + ",  true, " + strFileSharingPath + ", " + newPeerInfo + ")", false);
						// On success the library's team ID replaces the invitation-based one and
						// the local peer is marked online.
						p2pTeam = AppManager.Instance.P2PProcessor.JoinTeam( p2pInvitation, true, strFileSharingPath, newPeerInfo, true );
						if ( p2pTeam != null )
						{
							this.p2pTeamID = p2pTeam.UniqueId;
							AppManager.Instance.InfoLog.Write("P2PProcessor.JoinTeam returned teamid: " + p2pTeam.UniqueId, false);
							peer.OnlineState = true;
							thisPeer.OnlineState = true;
							unread = p2pTeam.Unread;
						}
						else
						{
							AppManager.Instance.InfoLog.Write("P2PProcessor.JoinTeam returned null! Error:" + AppManager.Instance.P2PProcessor.ErrorDescription, false);
							// UserAlreadyOnTeam is treated as a successful join: the team ID is
							// taken from the invitation, the invitation is deleted and
							// invitationReject stays false, so peers are read below.
							if (AppManager.Instance.P2PProcessor.Error == P2PError.UserAlreadyOnTeam)
							{
								// This error is required to set teamid, this case means that the other computer with the same peer id has accept the invitation,
								//   but we listen at the accept message
								AppManager.Instance.InfoLog.WriteTrace("Take teamID of Invitation: " + this.p2pInvitation.TeamUniqueId.ToString(), false);
								this.p2pTeamID = p2pInvitation.TeamUniqueId;
								peer.OnlineState = true;
								thisPeer.OnlineState = true;
								p2pInvitation.Delete();
							}
							else if (AppManager.Instance.P2PProcessor.Error == P2PError.UserNotInvited)
							{
								string infoStr;
								infoStr = L8n.LocalizedString("Key_NetworkDeleted");
								infoStr = infoStr.Replace("#NetworkName#", this.strNetworkName);
								infoStr = infoStr.Replace("#quot#", "\"");
								AppManager.Instance.ShowMessage(infoStr, null, false, null);
								invitationReject = true;
								success=false;   		// this prevents a new invitation to the same team created by the other peer after network is reanimated among into newList of p2p-lib
								p2pInvitation.Delete(); // Setting invitation status to deleted also keeps gui aware of deleted networks.
							}
							else if (AppManager.Instance.P2PProcessor.Error == P2PError.InvalidParameterError)
							{
								AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_InvalidFSPath"), null, false, null);
								invitationReject = true;
							}
							else
							{
								invitationReject = true;
							}
						}
					}	
				}
				catch (Exception e)
				{
					AppManager.Instance.InfoLog.Write("Error calling P2PProcessor.JoinTeam: " + e.ToString(), true);
					invitationReject = true;
				}
				// Whatever path was taken above, a team ID of 0 at this point means no team is
				// known to read peers from, so the join counts as failed.
				if (this.p2pTeamID == 0)
				{
					AppManager.Instance.InfoLog.Write("could not join team. JoinTeam returned null", false);
					invitationReject = true;
				}
			}
			// Peers can only be read now that the status is Ready and the team ID is set. A failed
			// CheckMandatory still turns the join into a rejection.
			if (invitationReject == false)
			{
				ReadAllPeerInfo();
				this.bLoaded = CheckMandatory();
				if (this.bLoaded == false)
				{
					invitationReject = true;
				}
			}
			if (invitationReject == true)
			{
				// if invitationReject or reject is true = the something is run bad and invitation is not joined,
				// reset network to status invited => make sure that all required information is restet, since there may be failures
				this.status = NetworkStatus.Invited;
				this.strFileSharingPath = string.Empty;
			}
			else
			{
				// write teamID to PNF. No need to switch to other status, just there is no invitation any more. gets saved there in case its required for the Gui.
				WritePrivateNetworkFile();
			}
			return success;
		}
		
		/// <summary>
		/// Serialises the NetworkInfo into a string for the team's custom data. The text keeps the
		/// UTF-8 declaration from the processing instruction, although the string itself is held in
		/// memory. On any exception it returns an empty string.
		/// </summary>
		private string WriteNetworkInfoToXml()
		{
			try
			{
				XmlDocument oDocument = new XmlDocument();			
				XmlProcessingInstruction xpi = oDocument.CreateProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");			
				oDocument.AppendChild(xpi);
				AppendToXml(oDocument);
				StringWriter oStringWriter = new StringWriter();
				XmlTextWriter oXmlTextWriter = new XmlTextWriter(oStringWriter);
				oDocument.WriteTo(oXmlTextWriter);
				return oStringWriter.ToString();
			}
			catch (Exception e)
			{
				AppManager.Instance.InfoLog.Write("Error in creating network-info. Error: " + e.ToString(), true);
				return string.Empty;
			}
		}
		
		/// <summary>
		/// Appends the &lt;NetworkInfo&gt; element with one param per field. Every param name
		/// except networkType is read back by LoadNetworkInfoFromXml under exactly the same name,
		/// so a renamed param would no longer load.
		/// </summary>
		private void AppendToXml(XmlDocument oXMLDoc)
		{
			XmlElement oNetwork = oXMLDoc.CreateElement( "NetworkInfo" );
			XmlIO.AddParam( oNetwork, "networkType", this.type.ToString() );
			XmlIO.AddParam( oNetwork, "networkID", this.strNetworkID );
			XmlIO.AddParam( oNetwork, "networkName", this.strNetworkName );
			XmlIO.AddParam( oNetwork, "managerPeerID", this.strManagerPeerID );
			XmlIO.AddParam( oNetwork, "managerPeerName", this.strManagerPeerName );
			XmlIO.AddParam( oNetwork, "managerUserID", this.strManagerUserID );
			XmlIO.AddParam( oNetwork, "managerUserName", this.strManagerUserName );
			XmlIO.AddParam( oNetwork, "managerEMail", this.strManagerEMail );
			XmlIO.AddParam( oNetwork, "networkQuotaLimt", this.lngQuotaSizeLimit.ToString());
			XmlIO.AddParam( oNetwork, "networkCurrentSize", this.lngCurrentNetworkSize.ToString());
			XmlIO.AddParam( oNetwork, "networkQuotaWarning", this.intQuotaWarningLimit.ToString());
			XmlIO.AddParam( oNetwork, "networkQuotaSizeExceededAction", this.currQuotaSizeExceededAction.ToString());
			oXMLDoc.AppendChild( oNetwork );
		}

		// peer properties which are not read from P2PProcessor
		public SNNetworkPeer GetPeerById(string peerId)
		{
			foreach ( SNNetworkPeer peer in oPeers)
			{
				if(peer.PeerID == peerId)
				{
					return peer;
				}
			}
			return null;
		}
		
		public void SetP2PUserRights(string email, Role role)
		{
			UserRights userRights = GetP2PUserRights(role);
			AppManager.Instance.InfoLog.WriteTrace("SetP2PUserRights for " + email + " corresponding to role " + role.ToString() + ": " + userRights.ToString(), false);
			P2PPeer p2pPeer = AppManager.Instance.P2PProcessor.GetPeerByEmail(email);
			if(p2pPeer == null)
			{
				AppManager.Instance.InfoLog.WriteTrace("No peer found for email " + email, false);
				return;
			}
			P2PTeam p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(this.p2pTeamID);
			if(p2pTeam == null)
			{
				AppManager.Instance.InfoLog.WriteTrace("No team found with id " + this.p2pTeamID, false);
				return;
			}
			p2pTeam.SetRights(email, userRights);
			AppManager.Instance.InfoLog.WriteTrace("SetP2PUserRights done.", false);
		}
		
		public UserRights GetP2PUserRights(Role role)
		{
			switch (role)
			{
				case Role.Administrator:
					return UserRights.FullAccess;
				case Role.SuperUser:
					return UserRights.FullAccess;
				case Role.User:
					return UserRights.ModifyOwn;
				case Role.Guest:
					return UserRights.ReadOnly;
				default:
					return UserRights.FullAccess;
			}
		}
		
		public void ReadPeerInfoByP2PPeerID(SNNetworkPeer peer, bool online)
		{
			this.p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(this.p2pTeamID);
			if (this.p2pTeam == null)
			{
				return;
			}
				// ensure that the peer is not read yet, e.g. because there will be double notifications
			ulong p2pPeerID = peer.P2PPeerID;
			SNNetworkPeer tempPeer = null;
            ArrayList p2pPeers = AppManager.Instance.P2PProcessor.GetPeersOfTeam(this.p2pTeam);
			foreach (P2PPeer p2pPeer in p2pPeers)
			{
				if ( p2pPeer.UniqueId == p2pPeerID )
				{
					// An empty LastCustomData never counts as a match, so such a peer is always
					// rebuilt.
					if(peer.LastCustomData != string.Empty && peer.LastCustomData == p2pPeer.GetCustomData(this.p2pTeam.UniqueId)) // Avoid to create a new peer object, since the old one may be referenced in the gui
					{
						tempPeer = peer;
						tempPeer.OnlineState = online;
					}
					else
					{
						tempPeer = new SNNetworkPeer(p2pTeam, p2pPeer);
						if (tempPeer.Role == Role.Unknown)
						{
							//Peer not exists yet, set new role 
							if (this.strManagerEMail.ToLower() == tempPeer.UserEmail.ToLower())
							{
								tempPeer.Role = Role.StaticAdministrator;
							}
							else
							{
								tempPeer.Role = Role.StaticSuperUser;
							}
						}
						tempPeer.OnlineState = online;
						// check if update role is required
						if (AppManager.Instance.LicenseInfo != null)
						{
							// Check if own license is master and there are demo rights.
							if (tempPeer.Role == Role.Administrator && tempPeer.PeerID == AppManager.Instance.ThisPeer.PeerID && AppManager.Instance.LicenseInfo.AdminAllowed == false)
							{
								if (this.strManagerEMail.ToLower() == tempPeer.UserEmail.ToLower())
								{
									tempPeer.Role = Role.Owner;
								}
								else
								{
									tempPeer.Role = Role.SuperUser;
								}
								tempPeer.WritePeerCustomData(this.p2pTeamID, false);
							}
							// Update thispeer unknown or static
							if (tempPeer.PeerID == AppManager.Instance.ThisPeer.PeerID)
							{
								if (tempPeer.Role == Role.Unknown || tempPeer.Role == Role.StaticAdministrator || tempPeer.Role == Role.StaticSuperUser)
								{
									this.UpdatePeerRole(tempPeer, this.oPeers);
								}
							}
						}
					}
					if (AppManager.Instance.ThisPeer.PeerID == tempPeer.PeerID)
					{
						this.thisPeer = tempPeer;
					}
				}
			}
			// peer might not be found if he is deleted from network and invitation is required. then tempPeer stays out of double notification prevention (not p2p reads update every time, but there is only one delete notification)
			if (tempPeer != null)
			{
				for(int i = 0; i < this.oPeers.Count; i++)
				{
					SNNetworkPeer listPeer = (SNNetworkPeer) this.oPeers[i];
					if(listPeer.P2PPeerID == tempPeer.P2PPeerID)
					{
						lock (this.oPeers)
						{
							this.oPeers.RemoveAt(i);
							this.oPeers.Insert(i, tempPeer);
						}
					}
				}
			}
		}
		
		public void TeamDeleted()
		{
			this.p2pTeamID = 0;
			this.p2pTeam = null;
		}
		
		/// <summary>
		/// Deletes the private network file of the network
		/// </summary>	
		/// <returns>
		/// true on success
		/// </returns>	
		public bool Remove()
		{
			AppManager.Instance.InfoLog.WriteTrace("Remove FSNetwork: Name: " + this.strNetworkName + "ID: " + this.strNetworkID, false);
			if (this.strPrivateNetworkFile != string.Empty && System.IO.File.Exists(this.strPrivateNetworkFile))
			{
				AppManager.Instance.InfoLog.Write("Delete PNF of FSNetwork: " + this.strPrivateNetworkFile, false);
				try
				{
					if (FileIO.DeleteFileComplete(this.strPrivateNetworkFile) == false)
					{
						AppManager.Instance.InfoLog.Write("Can't remove file, maybe file is locked: " + this.strPrivateNetworkFile, true);
					}
					else
					{
						AppManager.Instance.InfoLog.WriteTrace("PNF removed!", false);
					}
				}
				catch(Exception e)
				{
					AppManager.Instance.InfoLog.Write("PNF could not be removed: " + e.ToString(), true);
				}
			}
			return true;
		}
		
		public string CreateInvitationCustomDataXML(Role role, string invitedEmail)
		{
			XmlDocument oDocument = new XmlDocument();
			XmlProcessingInstruction xpi = oDocument.CreateProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");			
			oDocument.AppendChild(xpi);
			XmlElement oInvitation = oDocument.CreateElement( "Invitation" );
			oInvitation.SetAttribute("role", role.ToString());
			oInvitation.SetAttribute("invitedEmail", invitedEmail);
			oDocument.AppendChild( oInvitation );
			StringWriter oStringWriter = new StringWriter();
			XmlTextWriter oXmlTextWriter = new XmlTextWriter(oStringWriter);
			oDocument.WriteTo(oXmlTextWriter);
			return oStringWriter.ToString();
		}
		
		public void RemoveUser(SNNetworkPeer peer)
		{
			this.p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(this.p2pTeamID);
			if ( p2pTeam != null )
			{
				if (AppManager.Instance.P2PConnected == false)
				{
					return;
				}
				AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.RemoveUser( Team: " + p2pTeam.ToString() + " User: " + peer.UserEmail + ")", false);
				if(AppManager.Instance.P2PProcessor.RemoveUser(p2pTeam, peer.UserEmail) == false)
				{
					AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.RemoveUser() failed. Error: " + AppManager.Instance.P2PProcessor.ErrorDescription, false);
				}
				else
				{
					AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.RemoveUser done", false);
					// Remove sent invitations if exists for user i am removing
					if (peer.InvitedEmail.ToLower() != peer.UserEmail.ToLower())
					{
						AppManager.Instance.P2PProcessor.RemoveSentInvitation(this.P2PTeamID, peer.InvitedEmail);
					}
				}
			}
			else
			{
				AppManager.Instance.InfoLog.Write("No team exists for FSNetwork: " + strNetworkName, false);
			}
		}

		public void RemovePeer(SNNetworkPeer peer)
		{
			this.p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(this.p2pTeamID);
			if ( peer != null && p2pTeam != null )
			{
				if (AppManager.Instance.P2PConnected == false)
				{
					return;
				}
				AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.RemovePeer( Team: " + this.p2pTeam.ToString() + " Peer: " + peer.ToString() + ")", false);
				if(AppManager.Instance.P2PProcessor.RemovePeer(this.p2pTeam, peer.P2PPeerID) == false)
				{
					AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.RemovePeer() failed. Error: " + AppManager.Instance.P2PProcessor.ErrorDescription, false);
				}
				else
				{
					AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.RemovePeer done", false);
					// There is no remove email check for removing (since p2p-lib can not react on email, but for remove a other peer (pendingInvitation is set in the other peer-object)
				}
			}
			else
			{
				AppManager.Instance.InfoLog.Write("No team exists for FSNetwork: " + strNetworkName, false);
			}
		}

		public bool MarkRead()
		{
			return p2pTeam.MarkRead();
		}

		public bool MarkUnread()
		{
			return p2pTeam.MarkUnread();
		}
		
		// Properties
		public NetworkType Type
		{
			get {return type;}
		}
		public NetworkStatus Status
		{
			get {return status;}
		}
		public string NetworkName
		{
			get {return strNetworkName;}
		}
		public string NetworkID
		{
			get {return strNetworkID;}
		}
		public bool Unread
		{
			get {return this.unread;}
		}
		public string ManagerEMail
		{
			get {return strManagerEMail;}
		}
		public string ManagerUserName
		{
			get {return strManagerUserName;}
		}
		public string ManagerUserID
		{
			get {return strManagerUserID;}
		}
		public string ManagerPeerID
		{
			get {return strManagerPeerID;}
		}
		public SNNetworkPeer ThisPeer
		{
			get {return thisPeer;}
		}
		public bool Loaded
		{
			get {return bLoaded;}
		}
		public string FileSharingPath
		{
			get {return strFileSharingPath;}
		}

		public ArrayList Peers
		{
			get {return oPeers;}
		}
		public ArrayList Invitations
		{
			get {return oInvitations;}
		}
		/// <summary>
		/// Write-only, so other code can swap the cached team object; the team ID stays unchanged.
		/// </summary>
		public P2PTeam P2PTeam
		{
			set {this.p2pTeam = value;}
		}
		/// <summary>
		/// Returns the library's team name when a team is cached, otherwise name + "_" + ID, the
		/// same pattern used when the team was created.
		/// </summary>
		public string P2PTeamName
		{
			get
			{
				return p2pTeam == null ? (strNetworkName + "_"+ strNetworkID) : p2pTeam.Name; // Create teamname directly if p2pTeam does not exists, which is case in immediate or slow invited peers, or network is deleted
			}
		}
		
		public ulong P2PTeamID
		{
			get
			{
				return p2pTeamID;
			}
		}
		
		/// <summary>
		/// The four quota properties return the values last copied from the team, the invitation,
		/// the NetworkInfo XML or the create arguments.
		/// </summary>
		public long quotaSizeLimit
		{
			get
			{
				return this.lngQuotaSizeLimit;
			}
		}
		public long currentSFolderSize
		{
			get
			{
				return this.lngCurrentNetworkSize;
			}
		}
		public int quotaWarningLimit
		{
			get
			{
				return this.intQuotaWarningLimit;
			}
		}
		public QuotaSizeLimitExceededAction quotaSizeExceededAction
		{
			get
			{
				return this.currQuotaSizeExceededAction;
			}
		}		
		/// <summary>
		/// Holds the email from the invitation's custom data. It stays empty for networks built
		/// from a team or created locally.
		/// </summary>
		public string InvitedEmail
		{
			get
			{
				return this.strInvitedEmail;
			}
		}
	}
}
