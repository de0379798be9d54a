/*
 * Represents one filesharing network built on a peer-to-peer team from the X layer, in one of
 * three ways: wrapping an existing team, wrapping a received invitation (status Invited), or
 * creating a new team with this peer as manager. Network metadata travels as NetworkInfo XML in
 * the team's custom data, while a local private network file holds status, IDs, quota settings
 * and, for Ready networks, the outgoing invitations. The peer list is rebuilt from the team's
 * peers, and roles are adjusted against the license and the manager e-mail. Most methods fetch the
 * team again through p2pTeamID, which therefore acts as the key. The network ID must be known
 * before the private file path is derived, and ReadAllPeerInfo must run before CheckMandatory
 * because it sets thisPeer.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

using WELVAVIA.X;

namespace WELVAVIA.Mac
{
	/// <summary>
	/// Filesharing (netiquette) network.
	/// </summary>
	public class FSNetwork
	{
		/// <summary>
		/// Set to Filesharing by every constructor, but LoadPrivateNetworkFile can overwrite it
		/// with the value stored in the private network file.
		/// </summary>
		private NetworkType			type;
		/// <summary>
		/// Invited or Ready in this class; it decides whether peers, folder path, team and
		/// invitations are expected and whether several methods do anything at all.
		/// </summary>
		private NetworkStatus 		status;
		/// <summary>
		/// Result of CheckMandatory after construction or join, exposed through Loaded; it stays
		/// false when a constructor returns early.
		/// </summary>
		private bool				bLoaded;

		/// <summary>
		/// Replaced as a whole by ReadAllPeerInfo and updated entry by entry by
		/// ReadPeerInfoByP2PPeerID.
		/// </summary>
		private ArrayList			oPeers = new ArrayList();
		/// <summary>
		/// Chosen as the peer whose PeerID equals AppManager.Instance.ThisPeer.PeerID, or built
		/// directly when creating or joining a network.
		/// </summary>
		private SNNetworkPeer		thisPeer;		// Info of this-peer in FSNetwork

		private string				strNetworkName;
		private string				strNetworkID;
		private string				strManagerEMail;
		private string				strManagerUserName;
		private string				strManagerUserID;
		private string				strManagerPeerName;
		private string				strManagerPeerID;
		/// <summary>
		/// Host name of the invitation; it stays empty for networks built from a team or created
		/// here.
		/// </summary>
		private string				strInvitedFrom = "";
		private string				strFileSharingPath;

		private WELVAVIA.X.P2PTeam		p2pTeam;
		private WELVAVIA.X.P2PInvitation	p2pInvitation;
		private bool				unread;

		/// <summary>
		/// Key used to fetch the team again; zero means no team, which TeamDeleted sets and several
		/// methods treat as "nothing to do".
		/// </summary>
		private ulong				p2pTeamID;
		/// <summary>
		/// Derived from strNetworkID, so it can only be assigned once the network ID is known.
		/// </summary>
		private string				strPrivateNetworkFile;

		/// <summary>
		/// Outgoing invitations; filled from the private file only for Ready networks and pruned by
		/// CheckInvitations once the receiver has joined.
		/// </summary>
		ArrayList	oInvitations		= new ArrayList();

		// Filesharing quota management:
		private long								lngQuotaSizeLimit;
		/// <summary>
		/// Current size as reported by the team or invitation, or as passed in when the network is
		/// created.
		/// </summary>
		private long 								lngCurrentNetworkSize;
		/// <summary>
		/// Taken from GetNetworkSizeWarningPercent or SizeWarningPercent and narrowed to int.
		/// </summary>
		private int									intQuotaWarningLimit;
		/// <summary>
		/// Local mirror of X.OverSizeAction; the constructors translate between the two enums case
		/// by case.
		/// </summary>
		private QuotaSizeLimitExceededAction		currQuotaSizeExceededAction;
		/// <summary>
		/// Filled from the invitation custom data in LoadNetworkInfoFromInvitation and exposed
		/// through InvitedEmail.
		/// </summary>
		private string								strInvitedEmail = "";
		/// <summary>
		/// Role offered in the invitation; ToGUIObject reports it for networks that are not Ready,
		/// since those have no thisPeer yet.
		/// </summary>
		private Role								invitedRole = Role.Unknown;

		/// <summary>
		/// FS-Network constructor for network from team
		/// </summary>
		public FSNetwork(WELVAVIA.X.P2PTeam team)
		{
			// The order matters: team info gives the network ID, the ID gives the private file
			// path, and peers must be read before CheckMandatory can find thisPeer.
			try
			{	
				AppManager.Instance.InfoLog.WriteTrace("Called FSNetwork with team (" + team.ToString() + ")", false);
				type							= NetworkType.Filesharing;
				status							= NetworkStatus.Ready;
				strFileSharingPath				= team.Folder;
				p2pTeam							= team;
				p2pTeamID						= team.UniqueId;
				p2pInvitation					= null;
				strInvitedFrom					= "";
				unread							= team.Unread;

				//Quota management:
				lngQuotaSizeLimit				= team.GetNetworkSizeLimit();
				lngCurrentNetworkSize			= team.GetNetworkSize();
				intQuotaWarningLimit			= (int) team.GetNetworkSizeWarningPercent();

				// Maps the team's action to the local enum; a value outside the four cases leaves
				// the field at its default.
				X.OverSizeAction overSizeAction	= team.GetOverSizeLimitAction();
				switch (overSizeAction)
				{
					case X.OverSizeAction.DeleteFile:	
						currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.DeleteFile; 
						break;
					case X.OverSizeAction.MoveFile:		
						currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.MoveFile; 
						break;
					case X.OverSizeAction.Unused:		
						currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.Unused; 
						break;
					case X.OverSizeAction.WarnOnly:		
						currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.WarningOnly; 
						break;
				}
				// Fetches the team again by p2pTeamID and parses its custom data; on failure the
				// constructor returns with bLoaded false and no private file path.
				bLoaded							= LoadNetworkInfoFromTeam();
				if (bLoaded == false)
					return;

				// strNetworkID is only known here, after the team XML has been parsed.
				strPrivateNetworkFile			= AppManager.Instance.GetFSNetworkPrivateFileByID(strNetworkID);
				ReadAllPeerInfo();
				bLoaded							= CheckMandatory();
				// Runs only for a complete, Ready network.
				if (bLoaded && (status == NetworkStatus.Ready))
					CheckInvitations();
				// May overwrite type, status, ID and name from the file, and loads the outgoing
				// invitations when the stored status is Ready.
				LoadPrivateNetworkFile();
			}
			catch (Exception ex)
			{
				// Any failure, including a null team argument, is logged and rethrown to the
				// caller.
				AppManager.Instance.InfoLog.Write("Constructor FSNetwork with team failed: " + ex.ToString(), true);
				throw ex;
			}
		}

		/// <summary>
		/// FS-Network constructor for network with invitation
		/// </summary>
		public FSNetwork(WELVAVIA.X.P2PInvitation invitation)
		{
			// Builds an Invited network: no team or folder yet, only the invitation's data and the
			// team ID it refers to.
			try
			{
				AppManager.Instance.InfoLog.WriteTrace("Called FSNetwork with invitation (" + invitation.ToString() + ")", false);
				bLoaded							= false;
				type							= NetworkType.Filesharing;
				status							= NetworkStatus.Invited;
				p2pTeam							= null;
				// Kept so DeclineInvitation and JoinFSNetwork can relate this object to its team
				// before joining.
				p2pTeamID						= invitation.TeamUniqueId;
				// No folder until JoinFSNetwork is given one.
				strFileSharingPath				= "";
				p2pInvitation					= invitation;
				strInvitedFrom					= invitation.HostName;
				lngQuotaSizeLimit				= invitation.SizeLimit;
				lngCurrentNetworkSize			= invitation.SizeUsed;
				intQuotaWarningLimit			= (int) invitation.SizeWarningPercent;
				switch (invitation.SizeLimitAction)
				{
						case WELVAVIA.X.OverSizeAction.DeleteFile:	
							currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.DeleteFile; 
							break;
						case WELVAVIA.X.OverSizeAction.MoveFile:		
							currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.MoveFile; 
							break;
						case WELVAVIA.X.OverSizeAction.Unused:		
							currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.Unused; 
							break;
						case WELVAVIA.X.OverSizeAction.WarnOnly:		
							currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.WarningOnly; 
							break;
				}
				// We want to have a new network ID. InvitedFrom contains ID of sync network
				strNetworkID					= "";
				// Blanked so that CheckMandatory reports them if the invitation's team XML does
				// not provide them.
				strNetworkName					= "";
				strManagerEMail					= "";
				strManagerUserName				= "";
				strManagerUserID				= "";
				strManagerPeerName				= "";
				strManagerPeerID				= "";

				// On false the constructor returns with bLoaded false and writes no private file.
				if (LoadNetworkInfoFromInvitation() == false)
					return;

				strPrivateNetworkFile			= AppManager.Instance.GetFSNetworkPrivateFileByID(strNetworkID);
				// Written with status Invited, so the file carries neither networkPath nor an
				// Invitations element.
				WritePrivateNetworkFile();
				// For Invited status CheckMandatory checks only the ID, name and manager fields.
				bLoaded							= CheckMandatory();
			}
			catch (Exception ex)
			{
				AppManager.Instance.InfoLog.Write("Constructor FSNetwork (status invited) failed: " + ex.ToString(), true);
				throw ex;
			}
		}

		/// <summary>
		/// Creates a new network with this peer as manager: a new GUID as network ID, the folder
		/// created if absent, and a new team whose custom data is this network's XML.
		/// </summary>
		public FSNetwork(string strNewNetworkName, 
						 string folderPath,
						 long quotaLimit, 
						 long currentFolderSize, 
						 int quotaWarningLimit, 
						 QuotaSizeLimitExceededAction quotaOversizeLimitAction) 
		{
			AppManager.Instance.InfoLog.WriteTrace("Create new FSNetwork:networkName: " + strNewNetworkName + ", FSFolder: " + folderPath + " quota size limit: " + 
			                          quotaLimit.ToString() + ")",false);

			try
			{
				bLoaded							= false;
				type							= NetworkType.Filesharing;
				status							= NetworkStatus.Ready;

				strNetworkName					= strNewNetworkName;
				// The manager fields all come from this peer, so CheckMandatory fails if any of
				// them is empty here.
				strManagerEMail					= AppManager.Instance.ThisPeer.EmailAddress;
				strManagerUserName				= AppManager.Instance.ThisPeer.UserName;
				strManagerUserID				= AppManager.Instance.ThisPeer.UserID;
				strManagerPeerName				= AppManager.Instance.ThisPeer.PeerName;
				strManagerPeerID				= AppManager.Instance.ThisPeer.PeerID;
				strNetworkID					= Guid.NewGuid().ToString();
			
				// Only trailing whitespace is trimmed; a path that is too long ends in the
				// PathTooLongException handler below.
				folderPath						= folderPath.TrimEnd();
				if (Directory.Exists(folderPath) == false)
				{
					Directory.CreateDirectory(folderPath);
				}
				strFileSharingPath				= folderPath;
				lngQuotaSizeLimit				= quotaLimit;
				lngCurrentNetworkSize			= currentFolderSize;
				intQuotaWarningLimit			= quotaWarningLimit;
				currQuotaSizeExceededAction		= quotaOversizeLimitAction;
				// Starts at WarnOnly so an unmatched local action still maps to a valid team
				// action.
				X.OverSizeAction overSizeAction	= X.OverSizeAction.WarnOnly;
				switch (currQuotaSizeExceededAction)
				{
					case QuotaSizeLimitExceededAction.DeleteFile:	
						overSizeAction = X.OverSizeAction.DeleteFile; 
						break;
					case QuotaSizeLimitExceededAction.MoveFile:		
						overSizeAction = X.OverSizeAction.MoveFile; 
						break;
					case QuotaSizeLimitExceededAction.Unused:		
						overSizeAction = X.OverSizeAction.Unused; 
						break;
					case QuotaSizeLimitExceededAction.WarningOnly:		
						overSizeAction = X.OverSizeAction.WarnOnly; 
						break;
				}

				AppManager.Instance.InfoLog.WriteTrace("WriteNetworkInfoToXml()",false);
				// Returns an empty string on error, in which case the team is created with empty
				// custom data.
				string strTeamInfo				= WriteNetworkInfoToXml();
				Role role						= Role.Unknown;
				// The creator becomes Administrator only if the license allows it, otherwise
				// Owner.
				if (AppManager.Instance.LicenseInfo.AdminAllowed)
					role = Role.Administrator;
				else
					role = Role.Owner;
				
				SNNetworkPeer oPeer				= new SNNetworkPeer(AppManager.Instance.ThisPeer, role, AppManager.Instance.ThisPeer.EmailAddress,
				                                                    AppManager.Instance.P2PProcessor.PeerUniqueId);
				thisPeer						= oPeer;
				string peerInfo					= oPeer.ToXml();
				// This return leaves the constructor entirely, so the status, peer and
				// CheckMandatory steps after the try block are skipped and bLoaded stays false.
				if (AppManager.Instance.P2PConnected == false)
					return;
				AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.CreateNewTeam ( TeamName: " + strNewNetworkName + "_" + strNetworkID + 
				                                      "\n Path: " + strFileSharingPath + 
				                                      "\n TeamInfo: " + strTeamInfo + 
				                                      "\n PeerInfo: " + peerInfo + 
				                                      "\n Quota Size: " + lngQuotaSizeLimit.ToString() + 
				                                      "\n Quota Warning: " + quotaWarningLimit.ToString() + 
				                                      "\n Quotasise Exceed Action: " + currQuotaSizeExceededAction.ToString() + 
				                                      "\n watchFolder: true )" , false);
				// The team name is the network name plus "_" plus the GUID, for example "Docs_"
				// followed by the new ID, the same form P2PTeamName builds when no team is
				// attached.
				p2pTeam = AppManager.Instance.P2PProcessor.CreateNewTeam(strNewNetworkName + "_" + strNetworkID,
				                                                         strFileSharingPath, strTeamInfo, peerInfo, true,
																		 Convert.ToInt64(lngQuotaSizeLimit), 
																		 Convert.ToInt64(lngCurrentNetworkSize), 
																		 Convert.ToUInt32(intQuotaWarningLimit), 
																		 overSizeAction);
				// If something is wrong (f.e. the selected file system is a CD or something else where WELVAVIA
				// can't create a NETIQUETTE_FOLDER, we get a NULL here (or maybe in SCN something more)
				if (p2pTeam == null)
				{
					// An invalid parameter is shown to the user as an invalid folder path; any
					// other error is only logged.
					if (AppManager.Instance.P2PProcessor.Error == P2PError.InvalidParameterError)
					{
						AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_InvalidFSPath"), null, false, null, null, null);
					}
					else
					{
						AppManager.Instance.InfoLog.Write("Creating new team failed: " + AppManager.Instance.P2PProcessor.ErrorDescription, true);
					}
					// Returning here also skips the steps after the try block, so bLoaded stays
					// false.
					return;
				}
				AppManager.Instance.InfoLog.Write("Create new p2p-team succeeded, Team: " + p2pTeam.ToString(), false);

				// From here on the network has a real team ID, so the private file is written with
				// status Ready and an empty invitation list.
				p2pTeamID						= p2pTeam.UniqueId;
				thisPeer.OnlineState			= true;
				oPeer.OnlineState				= true;
				unread							= p2pTeam.Unread;
				strPrivateNetworkFile			= AppManager.Instance.GetFSNetworkPrivateFileByID(strNetworkID);
				WritePrivateNetworkFile();
			}
			catch (PathTooLongException ex)
			{
				// Not rethrown: after the message the constructor continues with the steps after
				// the try block.
				AppManager.Instance.InfoLog.Write("Creating new FSNetwork failed because path is too long: " + folderPath, true);
				AppManager.Instance.ShowMessage(ex.Message , null, false, null, null, null);
			}
			catch (Exception ex)
			{
				AppManager.Instance.InfoLog.Write("Creating new FSNetwork as Manager failed: " + ex.ToString(), true);
				throw ex;
			}
			// Reached after success or after a too-long path; the peer list is rebuilt from the
			// team and the result is checked.
			status				= NetworkStatus.Ready;

			ReadAllPeerInfo();
			bLoaded				= CheckMandatory();
		}

		/// <summary>
		/// Read NetworkInformation from (P2P - Team)
		/// </summary>
		public bool LoadNetworkInfoFromTeam()
		{
			// Refreshes the cached team and, with it, the folder path.
			p2pTeam					= AppManager.Instance.P2PProcessor.GetTeam(p2pTeamID);
			string strTeamInfo		= String.Empty;
			if (p2pTeam != null)
			{
				strFileSharingPath	= p2pTeam.Folder;
				strTeamInfo			= p2pTeam.CustomData;
				// Empty custom data falls through to the shutdown branch below.
				if (strTeamInfo != "")
				{
					XmlDocument xmlDoc = new XmlDocument();
					// With no resolver, external entities and DTDs referenced by the custom data
					// are not fetched.
					xmlDoc.XmlResolver = null;
					try
					{
						xmlDoc.LoadXml(strTeamInfo);
						unread = p2pTeam.Unread;
						// LoadNetworkInfoFromXml shuts the network down and rethrows on bad XML;
						// the catch below turns that into false.
						return (LoadNetworkInfoFromXml(xmlDoc));
					}
					catch (Exception ex)
					{
						AppManager.Instance.InfoLog.Write("FSNetwork.LoadNetworkInfoFromTeam(), Error: " + ex.ToString(), true);
						return false;
					}
				}
			}
			// A missing team or empty team info is treated as corrupt: the network is shut down
			// and removed.
			if ((p2pTeam == null) || (strTeamInfo == string.Empty))
			{
				ShutDownNetwork("Team-info of network (ID: " + strNetworkID + " is empty!");
				AppManager.Instance.InfoLog.Write("Network removed because team-info of network (ID: " + strNetworkID + " is empty!",true);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Read NetworkInformation from (P2P - Invitation)
		/// </summary>
		private	bool LoadNetworkInfoFromInvitation()
		{
			// Returns true only when the invitation carries team XML that parses with all required
			// fields.
			string strTeamInfo		= "";
			strFileSharingPath		= "";
			Boolean ret;

			if (p2pInvitation == null)
				AppManager.Instance.InfoLog.Write("LoadNetworkInfoFromInvitation: No invitation found for team: " + P2PTeamName, false);
			else
				strTeamInfo			= p2pInvitation.TeamCustomData;

			if (strTeamInfo != "")
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				try
				{
					invitedRole = Role.Unknown;
					strInvitedEmail = "";
					// Read before the team XML, so invitedRole and strInvitedEmail are set even if
					// the team XML later fails to parse.
					if (p2pInvitation.CustomData != null && p2pInvitation.CustomData != "")
						ReadInvitationCustomData(ref invitedRole, ref strInvitedEmail);
					xmlDoc.LoadXml(strTeamInfo);
					ret = LoadNetworkInfoFromXml(xmlDoc);
				}
				catch (Exception ex)
				{
					AppManager.Instance.InfoLog.Write("FSNetwork.LoadNetworkInfoFromInvitation(), Error: " + ex.ToString(), true);
					ret = false;
				}
			}
			else if (p2pInvitation == null)
			{
				AppManager.Instance.InfoLog.Write("Invitation of inviting team does not exists", true);
				return false;
			}
			else
			{
				// An invitation with empty team info is rejected on the P2P side and dropped.
				AppManager.Instance.InfoLog.Write("TeamInfo of invitation to team: " 
				                                 + p2pInvitation.TeamName + "is empty -> Respond reject invitation",true);
				AppManager.Instance.P2PProcessor.RejectInvitation(p2pInvitation);
				p2pInvitation = null;
				return false;
			}
			return ret;
		}

		/// <summary>
		/// Read invitation customdata
		/// </summary>
		private void ReadInvitationCustomData(ref Role role, ref string invitedEmail)
		{
			// Expects an Invitation root element with optional role and invitedEmail attributes,
			// the shape produced by CreateInvitationCustomDataXML.
			XmlDocument invitationInfoXml = new XmlDocument();
			invitationInfoXml.XmlResolver = null;
			try
			{
				invitationInfoXml.LoadXml(p2pInvitation.CustomData);
				XmlNode invitationNode = invitationInfoXml.SelectSingleNode("/Invitation");
				if (invitationNode != null)
				{
					if (invitationNode.Attributes.GetNamedItem("role") != null)
					{
						string str = invitationNode.Attributes.GetNamedItem("role").Value;
						// Enum.Parse is case-sensitive and throws on an unknown name; the catch
						// then resets both outputs.
						role = (Role) Enum.Parse(typeof(Role), str);
					}
					if (invitationNode.Attributes.GetNamedItem("invitedEmail") != null)
					{
						invitedEmail = invitationNode.Attributes.GetNamedItem("invitedEmail").Value;
					}
				}
			}
			catch
			{
				// Any parse failure resets both values, even one that had already been read.
				role = Role.Unknown;
				invitedEmail = "";
			}
		}

		/// <summary>
		/// Reads the peer info for the networkPeers.
		/// </summary>
		public void ReadAllPeerInfo() 
		{
			// Invited networks have no team, so there are no peers to read.
			if (this.status == NetworkStatus.Invited)
				return;
			p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(p2pTeamID);
			// Check if true; in any case it is true at the moment.
			if (p2pTeam != null) 
			{
				// A local list shadows the field; it is filled completely and only then swapped
				// in, so readers of Peers never see a half-built list.
				ArrayList oPeers	= new ArrayList();
				foreach (X.P2PPeer val in  AppManager.Instance.P2PProcessor.GetPeersOfTeam(p2pTeam))
				{
					SNNetworkPeer newPeer = new SNNetworkPeer(p2pTeam, val);
					// A peer without a stored role gets a static one: StaticAdministrator if its
					// e-mail matches the manager's, ignoring case, otherwise StaticSuperUser.
					if (newPeer.Role == Role.Unknown)
					{
						if (this.strManagerEMail.ToLower() == newPeer.UserEmail.ToLower())
							newPeer.Role = Role.StaticAdministrator;
						else
							newPeer.Role = Role.StaticSuperUser;
					}

					newPeer.OnlineState = val.Online;
					lock (oPeers.SyncRoot)
					{
						oPeers.Add(newPeer);
					}
				}
				foreach (SNNetworkPeer peer in oPeers)
				{
					if (AppManager.Instance.LicenseInfo != null)
					{
						// Own peer marked Administrator under a license without admin rights is
						// demoted to Owner (manager e-mail) or SuperUser, and the change is
						// written back to the team.
						if ((peer.Role == Role.Administrator) && (peer.PeerID == AppManager.Instance.ThisPeer.PeerID)
						    && (AppManager.Instance.LicenseInfo.AdminAllowed == false))
						{
							if (strManagerEMail.ToLower() == peer.UserEmail.ToLower())
								peer.Role = Role.Owner;
							else
								peer.Role = Role.SuperUser;
							peer.WritePeerCustomData(p2pTeamID, false);
						}
						// Only this computer's own peer has its static role replaced through
						// UpdatePeerRole, which also writes it back.
						if (peer.PeerID == AppManager.Instance.ThisPeer.PeerID)

						{
							if ((peer.Role == Role.Unknown) || (peer.Role == Role.StaticAdministrator)
							    || (peer.Role == Role.StaticSuperUser))
								UpdatePeerRole(peer, oPeers);
						}
					}
					// Done even without license info; if this peer is not in the team, thisPeer
					// keeps its previous value.
					if (AppManager.Instance.ThisPeer.PeerID == peer.PeerID) 
					{
						thisPeer = peer;
					}
				}
				// Locks the list being replaced, then swaps the field to the new list.
				lock (this.oPeers)
				{
					this.oPeers = oPeers;
				}
			}
		}

		/// <summary>
		/// Loads the network info from xml.
		/// </summary>
		/// <param name="oDocument">O document.</param>
		private bool LoadNetworkInfoFromXml(XmlDocument oDocument) 
		{
			// The seven manager and identity params are required; a missing node throws and ends
			// in the catch. The quota params are optional and keep the current values when absent.
			try 
			{
				strNetworkID	= oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkID']").Attributes.GetNamedItem
																						("value").Value.ToString();
				strNetworkName	= oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkName']").Attributes.GetNamedItem
																						("value").Value.ToString();
				strManagerPeerID	= oDocument.SelectSingleNode("/NetworkInfo/param[@name='managerPeerID']").Attributes.GetNamedItem
																						("value").Value.ToString();
				strManagerPeerName	= oDocument.SelectSingleNode("/NetworkInfo/param[@name='managerPeerName']").Attributes.GetNamedItem
																						("value").Value.ToString();
				strManagerUserID	= oDocument.SelectSingleNode("/NetworkInfo/param[@name='managerUserID']").Attributes.GetNamedItem
																						("value").Value.ToString();
				strManagerUserName	= oDocument.SelectSingleNode("/NetworkInfo/param[@name='managerUserName']").Attributes.GetNamedItem
																						("value").Value.ToString();
				strManagerEMail	= oDocument.SelectSingleNode("/NetworkInfo/param[@name='managerEMail']").Attributes.GetNamedItem
																						("value").Value.ToString();
				if (oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkQuotaLimt']") != null)
				{
					// A non-numeric value throws FormatException, which also takes the catch path.
					lngQuotaSizeLimit = System.Convert.ToInt64(oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkQuotaLimt']").Attributes.GetNamedItem("value").Value.ToString());
				}
				if (oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkCurrentSize']") != null)
				{
					lngCurrentNetworkSize = System.Convert.ToInt64(oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkCurrentSize']").Attributes.GetNamedItem("value").Value.ToString());
				}
				if (oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkQuotaWarning']") != null)
				{
					intQuotaWarningLimit	= System.Convert.ToInt32(oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkQuotaWarning']").Attributes.GetNamedItem("value").Value.ToString());
				}
				if (oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkQuotaSizeExceededAction']") != null)
				{
					// The texts "WarningOnly", "DeleteFile" and "Unused" are kept; any other value is
					// read back as MoveFile.
					if (oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkQuotaSizeExceededAction']").Attributes.GetNamedItem("value").Value.ToString() == "WarningOnly")
					{
						currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.WarningOnly;
					}
					else if (oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkQuotaSizeExceededAction']").Attributes.GetNamedItem("value").Value.ToString() == "DeleteFile")
					{
						currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.DeleteFile;
					}
					else if (oDocument.SelectSingleNode("/NetworkInfo/param[@name='networkQuotaSizeExceededAction']").Attributes.GetNamedItem("value").Value.ToString() == "Unused")
					{
						currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.Unused;
					}
					else
					{
						currQuotaSizeExceededAction = QuotaSizeLimitExceededAction.MoveFile;
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				// Any failure shuts the network down before rethrowing, so callers must expect the
				// network to be removed.
				this.ShutDownNetwork("FSNetwork (Name: " + strNetworkName + "(ID:" + strNetworkID + ") has invalid xml-info");
				AppManager.Instance.InfoLog.Write("FSNetwork removed because of invalid xml-info",true);
				throw ex;
			}
		}

		/// <summary>
		/// Delete/leave/decline a FS-Network
		/// </summary>
		private void ShutDownNetwork(string err)
		{
			// Invited networks decline their invitation; all others leave the team. The network is
			// removed from the app list only when that step reports true.
			bool remove = false;
			
			AppManager.Instance.InfoLog.Write("FSNetwork.ShutDownNetwork()", true);
			if (status == NetworkStatus.Invited)
			{
				if (p2pInvitation != null)
				{
					AppManager.Instance.InfoLog.Write("TeamInfo of invitation corrupted: " + p2pInvitation.TeamName + " -> Respond reject invitation",true);
					// The invitation reference is dropped whatever the decline returns.
					remove = DeclineInvitation();
					p2pInvitation	= null;
				}
			}
			else
			{
				remove				= DeleteOrLeave(false);
			}
			AppManager.Instance.InfoLog.Write("SyncNetwork removed: " + err + " ;ID: " + strNetworkID, false);
			// With status Invited and no invitation, remove stays false and the network stays
			// listed.
			if (remove)
				AppManager.Instance.RemoveFSNetworkFromList(strNetworkID, true);
		}

		/// <summary>
		/// Decline a received invitation to a WELVAVIA network
		/// </summary>
		public bool DeclineInvitation()
		{
			// Returns true only when the invitation was found and rejected; an offline P2P layer
			// returns false without trying.
			if (this.status != NetworkStatus.Invited)
			{
				AppManager.Instance.InfoLog.Write("DeclineInvitation: Network has status: " + this.status.ToString() + ".DeclineInvitation not possible",true);
				return false;
			}
			// Looked up by P2PTeamName, which for an invited network is the network name plus "_"
			// plus the network ID.
			p2pInvitation = AppManager.Instance.P2PProcessor.GetReceivedInvitationByTeamName(this.P2PTeamName);
			if (p2pInvitation == null)
			{
				AppManager.Instance.InfoLog.Write("DeclineInvitation: Invitation to network " + strNetworkName + " not exists",true);
				return false;
			}
			if (AppManager.Instance.P2PConnected == false)
				return false;
			AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.RejectInvitation(invitation: " + p2pInvitation.ToString(),false);
			if (AppManager.Instance.P2PProcessor.RejectInvitation(p2pInvitation) == false)
			{
				// This error means another computer of the same user has already accepted, so the
				// invitation can no longer be declined.
				if (AppManager.Instance.P2PProcessor.Error == P2PError.UserAlreadyOnTeam)
				{
					AppManager.Instance.InfoLog.WriteTrace("A own computer has already accept the invitation, decline not possible.", false);
					AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_CannotDecline"), null, false, null, null, null);
					return false;
				}
				else
				{
					AppManager.Instance.InfoLog.Write("P2PProcessor.RejectInvitation() failed. Error: " + AppManager.Instance.P2PProcessor.ErrorDescription, true);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Update role of a peer. Maybe the computer is already used by another (maybe administrative) user
		/// </summary>
		private void UpdatePeerRole(SNNetworkPeer peer, ArrayList otherPeers)
		{
			// Uses the role of the first other peer with the same e-mail (case-insensitive) and a
			// different PeerID whose role is validated, i.e. not Unknown, static or Owner.
			// Example: own peer StaticSuperUser and a second computer of the same user as User
			// gives User.
			Role newRole = Role.Unknown;
			foreach (SNNetworkPeer other in otherPeers)
			{
				// If a other peer has been validated, use this one, but not if it is static
				if ((other.UserEmail.ToLower() == peer.UserEmail.ToLower()) && (other.PeerID != peer.PeerID)
				    && (other.Role != Role.Unknown) && (other.Role != Role.StaticAdministrator) 
				    && (other.Role != Role.StaticSuperUser)&& (other.Role != Role.Owner))
				{
					newRole = other.Role;
				    break;
				}
			}
			// A copied Administrator role is demoted to Owner or SuperUser when the license does
			// not allow admins.
			if (newRole != Role.Unknown)
			{
				// A own admin has already accept the Invitation, use this role
				if ((newRole == Role.Administrator) && (AppManager.Instance.LicenseInfo.AdminAllowed == false))
				{
					if (strManagerEMail.ToLower() == peer.UserEmail.ToLower())
						newRole = Role.Owner;
					else
						newRole = Role.SuperUser;
				}
			}
			else if (strManagerEMail.ToLower() == peer.UserEmail.ToLower())
			{
				if (AppManager.Instance.LicenseInfo.AdminAllowed)
					newRole = Role.Administrator;
				else
					newRole = Role.Owner;
			}
			else
			{
				newRole = Role.SuperUser;
			}
			peer.Role = newRole;
			// The chosen role is written back to the team so other peers see it.
			peer.WritePeerCustomData(p2pTeamID, false);
		}

		/// <summary>
		/// Leave or delete a network
		/// </summary>
		/// <returns>
		/// False if we shall NOT remove the network from list 
		/// </returns>
		public bool DeleteOrLeave(bool delete)
		{
			// This case (p2pTeamID = 0) should not happen
			if (p2pTeamID == 0)
			{
				AppManager.Instance.InfoLog.Write("DeleteOrLeave: p2pTeamID of network is 0", false);
				return true;
			}
			// Refreshes the cached team before any P2P call.
			p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(p2pTeamID);

			// In case a network was deleted because a not correct teamInfo, there is no p2p-Team, also if this network has
			// status "invited"
			if ((status != NetworkStatus.Invited) && (p2pTeam == null))
			{
				AppManager.Instance.InfoLog.Write("No p2p-Team exists for FSNetwork: " + strNetworkName, false);
				return true;
			}

			if (delete)
			{
				// Deleting requires a connection; offline returns false so the network stays
				// listed.
				if (AppManager.Instance.P2PConnected == false)
					return false;
				AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.SCNDeleteTeam( Team: " + p2pTeam.ToString() + " )",false);
				if (AppManager.Instance.P2PProcessor.DeleteTeam(p2pTeam) == false)
				{
					AppManager.Instance.InfoLog.Write("Error during SCNDeleteTeam: " + AppManager.Instance.P2PProcessor.ErrorDescription,true);
					return false;
				}
			}
			else
			{
				// With no thisPeer there is nothing to remove, and the method returns true.
				if (thisPeer != null)
				{
					// Leave network: Check whether another peer's email is equal to this one's
					Boolean anotherPeerInNetwork = false;
					// If the same user also takes part through another computer, only this peer is
					// removed so the user keeps membership through that computer.
					foreach (SNNetworkPeer peer in this.oPeers)
					{
						if ((peer.UserEmail.ToLower() == thisPeer.UserEmail.ToLower()) &&
						    (peer.PeerID != thisPeer.PeerID))
						{
							anotherPeerInNetwork = true;
							break;
						}
					}

					if (AppManager.Instance.P2PConnected == false)
						return false;
					if (anotherPeerInNetwork == true)
					{
						AppManager.Instance.InfoLog.Write("P2PProcessor.SCNRemovePeer( Team: " + p2pTeam.ToString()
						                                     + ", Peer: (own peer) " + thisPeer.P2PPeerID.ToString() + ")", false);
						if (AppManager.Instance.P2PProcessor.RemovePeer(p2pTeam, thisPeer.P2PPeerID) == false)
						{
							AppManager.Instance.InfoLog.Write("Error during SCNRemovePeer: " + AppManager.Instance.P2PProcessor.ErrorDescription,true);
							return false;
						}
					}
					else
					{
						AppManager.Instance.InfoLog.Write("P2PProcessor.SCNRemoveUser( Team: " + p2pTeam.ToString()
						                                  + ", EMail: " + thisPeer.UserEmail + ")", false);
						// Last computer of this user: the whole user is removed from the team.
						if (AppManager.Instance.P2PProcessor.RemoveUser(p2pTeam, thisPeer.UserEmail) == false)
						{
							AppManager.Instance.InfoLog.Write("Error during SCNRemoveUser: " + AppManager.Instance.P2PProcessor.ErrorDescription,true);
							return false;
						}
						// When the user joined under an e-mail different from the invited one, the
						// pending sent invitation for that invited address is removed as well.
						if (thisPeer.InvitedEmail.ToLower() != thisPeer.UserEmail.ToLower())
						{
							AppManager.Instance.P2PProcessor.RemoveSentInvitation(p2pTeamID, thisPeer.InvitedEmail);
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Checks if all the mandatory NetworkVariables are filled
		/// </summary>
		/// <returns>True: all mandatory present, False: some missing</returns>
		private bool CheckMandatory()
		{
			// Collects one message per missing field; only empty strings count, so a null field
			// compares unequal to "" and passes.
			string missed = "";
			if (strNetworkID == "")
				missed = missed + " - No NetworkID defined";
			if (strNetworkName == "")
				missed = missed + " - No Network name defined";
			if (strManagerEMail == "")
				missed = missed + " - No strManagerEMail defined";
			if (strManagerUserName == "")
				missed = missed + " - No strManagerUserName defined";
			if (strManagerUserID == "")
				missed = missed + " - No strManagerUserID defined";
			if (strManagerPeerName == "")
				missed = missed + " - No strManagerPeerName defined";
			if (strManagerPeerID == "")
				missed = missed + " - No strManagerPeerID defined";
			// Folder path, peer list, thisPeer and team exist only after joining, so they are
			// checked only outside Invited status.
			if (status != NetworkStatus.Invited)
			{
				if (this.strFileSharingPath == "")
					missed = missed + " - No filesharing path defined";
				if (this.oPeers == null)
					missed = missed + " - No Peers collection defined";
				if (thisPeer == null)
					missed = missed + " - No thisPeer defined";
				// For invited status teams is yet null
				if (p2pTeam == null)
					missed = missed + " - No p2pTeam found";
			}
			if (missed == "")
				return true;
			
			AppManager.Instance.InfoLog.Write("FSNetwork object does not contain all required information: " + missed, true);
			return false;
		}

		/// <summary>
		/// Removes invitations of already accepted peers.
		/// </summary>
		public void CheckInvitations() 
		{
			// Drops each outgoing invitation whose receiver matches a peer's user name or e-mail,
			// depending on its type; the match is exact and case-sensitive.
			if (this.oInvitations == null)
				return;
			Boolean hasChanged = false;
			int i = 0;
			// The index advances only when nothing was removed, because RemoveAt shifts the next
			// entry into position i.
			while (i < oInvitations.Count)
			{
				InvitationOutgoing invitation = (InvitationOutgoing)oInvitations[i];
				bool found = false;
				foreach (SNNetworkPeer p in oPeers)
				{
					if (invitation.Type == InvitationOutgoing.InvitationType.UserName)
					{
						if (invitation.Receiver == p.UserName)
							found = true;
					}
					else if (invitation.Type == InvitationOutgoing.InvitationType.EMail)
					{
						if (invitation.Receiver == p.UserEmail)
							found = true;
					}
				}
				if (found)
				{
					this.oInvitations.RemoveAt(i);
					hasChanged = true;
				}
				else
					i++;
			}
			// The private file is rewritten only when at least one invitation was dropped.
			if (hasChanged)
			{
				AppManager.Instance.InfoLog.WriteTrace("FSNetwork.WritePrivateNetworkFile() for network: " + strNetworkName,false);
				this.WritePrivateNetworkFile();
			}
		}

		/// <summary>
		/// Loads the private network file.
		/// </summary>
		private bool LoadPrivateNetworkFile()
		{
			// A missing file is not an error: the object keeps the values it already has.
			XmlDocument oDocument	= new XmlDocument();
			Stream oIO				= null;
			bool bReturn			= false;

			if (File.Exists(strPrivateNetworkFile) == false)
			{
				AppManager.Instance.InfoLog.WriteTrace("No PNF for FS-Network " + strNetworkName + "found.",false);
				return bReturn;
			}

			// When the file stays locked, nothing is read and the current values stand.
			if (FileIO.WaitForUnlockRead(strPrivateNetworkFile, 5) == false)
			{
				AppManager.Instance.InfoLog.WriteTrace("No read access to file " + strPrivateNetworkFile, false);
			}
			else
			{
				try 
				{
					// A file that cannot be parsed as XML returns false without changing any
					// field.
					oDocument.Load(strPrivateNetworkFile);
				}
				catch
				{
					return false;
				}
				finally
				{
					if (oIO != null)
						oIO.Close();
				}
				// These four params are read outside the try; a missing node or an unknown enum
				// name throws to the caller.
				string strType		= oDocument.SelectSingleNode("/PrivateNetworkInfo/param[@name='networkType']").Attributes.GetNamedItem("value").Value.ToString();
				type				= (NetworkType) Enum.Parse(typeof(NetworkType), strType);
				string strStatus	= oDocument.SelectSingleNode("/PrivateNetworkInfo/param[@name='networkStatus']").Attributes.GetNamedItem("value").Value.ToString();
				status				= (NetworkStatus) Enum.Parse(typeof(NetworkStatus), strStatus);

				strNetworkID		= oDocument.SelectSingleNode("/PrivateNetworkInfo/param[@name='networkID']").Attributes.GetNamedItem("value").Value.ToString();
				strNetworkName		= oDocument.SelectSingleNode("/PrivateNetworkInfo/param[@name='networkName']").Attributes.GetNamedItem("value").Value.ToString();

				// Only Ready networks carry an Invitations element; each child node becomes one
				// InvitationOutgoing.
				if (this.status == NetworkStatus.Ready)
				{
					this.oInvitations	= new ArrayList();
					XmlNode invitations	= oDocument.SelectSingleNode("/PrivateNetworkInfo/Invitations");
					if (invitations != null)
					{
						foreach (XmlNode xmlInvitation in invitations.ChildNodes)
						{
							InvitationOutgoing invitation = new InvitationOutgoing(xmlInvitation);
							this.oInvitations.Add(invitation);
						}
					}
				}
			}
			return bReturn;
		}

		/// <summary>
		/// Write and save private network file in SNINFO - folder
		/// </summary>
		public void WritePrivateNetworkFile()
		{
			// Enum values are stored by name ("g" format) so LoadPrivateNetworkFile can parse them
			// back with Enum.Parse.
			XmlDocument oXMLDoc							= new System.Xml.XmlDocument();
			XmlProcessingInstruction xmlProcInstruction	= oXMLDoc.CreateProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
			oXMLDoc.AppendChild(xmlProcInstruction);
			XmlElement networkInfo	= oXMLDoc.CreateElement("PrivateNetworkInfo");

			XmlIO.AddParam(networkInfo, "networkType",	this.type.ToString("g"));
			XmlIO.AddParam(networkInfo, "networkStatus",this.status.ToString("g"));
			XmlIO.AddParam(networkInfo, "networkName",	this.strNetworkName);
			XmlIO.AddParam(networkInfo, "networkID",	this.strNetworkID);
			XmlIO.AddParam(networkInfo, "teamID",		this.p2pTeamID.ToString());
			XmlIO.AddParam(networkInfo, "networkQuotaLimt", this.lngQuotaSizeLimit.ToString());
			XmlIO.AddParam(networkInfo, "networkCurrentSize", this.lngCurrentNetworkSize.ToString());
			XmlIO.AddParam(networkInfo, "networkQuotaWarning", this.intQuotaWarningLimit.ToString());
			XmlIO.AddParam(networkInfo, "networkQuotaSizeExceededAction", this.currQuotaSizeExceededAction.ToString());

			// An invited network has no folder yet, so networkPath is left out.
			if (this.status != NetworkStatus.Invited)
			{
				XmlIO.AddParam(networkInfo, "networkPath",	this.strFileSharingPath);
			}
			// Ready networks always get an Invitations element, empty if there are none, creating
			// the list first when it is null.
			if (this.status == NetworkStatus.Ready)
			{
				if (this.oInvitations == null)
				{
					this.oInvitations = new ArrayList();
				}
				XmlElement invitations = oXMLDoc.CreateElement("Invitations");
				foreach (object invObj in this.oInvitations)
				{
					((InvitationOutgoing)invObj).AppendToXml(invitations);
				}
				networkInfo.AppendChild(invitations);
			}

		oXMLDoc.AppendChild(networkInfo);
			try
			{
				// Saving is attempted whatever WaitForUnlockWrite returns; any exception is logged
				// and swallowed, so callers never see a write failure.
				FileIO.WaitForUnlockWrite(this.strPrivateNetworkFile, 5);
				oXMLDoc.Save(this.strPrivateNetworkFile);
				AppManager.Instance.InfoLog.WriteTrace("Private network file created and saved: " + strPrivateNetworkFile, false);
			}
			catch (Exception exc)
			{
				AppManager.Instance.InfoLog.Write("Error while creating or saving private network file: " + exc.ToString(),true);
			}
		}

		/// <summary>
		/// Sets the license data for this peer.
		/// </summary>
		public void SetLicense(LicenseInfo info)
		{
			// Needs both this peer and a team; otherwise the call does nothing.
			if ((thisPeer != null) && (this.p2pTeamID != 0))
			{
				AppManager.Instance.InfoLog.Write("SetLicense for Peer: " + thisPeer.ToString(), false);
				thisPeer.SetLicense(strManagerEMail, p2pTeamID, info);
			}
		}

		/// <summary>
		/// Restarts this instance.
		/// </summary>
		public void RestartSyncing()
		{
			// Only a Ready network with a team ID is touched, and the team is fetched again before
			// folder watching is switched on.
			if ((this.p2pTeamID != 0) && (this.status == NetworkStatus.Ready))
			{
				this.p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(this.p2pTeamID);
				if (this.p2pTeam != null)
				{
					this.p2pTeam.WatchFolder = true;
				}
			}
		}

		/// <summary>
		/// Stops this instance.
		/// </summary>
		public void StopSyncing()
		{
			// Same guard as RestartSyncing; switching WatchFolder off stops the team from watching
			// the shared folder.
			if ((this.p2pTeamID != 0) && (this.status == NetworkStatus.Ready))
			{
				this.p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(this.p2pTeamID);
				if (this.p2pTeam != null)
				{
					this.p2pTeam.WatchFolder = false;
				}
			}
		}

		/// <summary>
		/// Returns the GUIObject for this network.
		/// </summary>
		public GuiCacheNetwork ToGUIObject()
		{
			// Ready networks report their peers, manager flag and own role; other networks report
			// an empty peer list and the role offered in the invitation.
			ArrayList alPeers				= new ArrayList();
			bool bManager					= false;
			Role role						= Role.Unknown;

			if (this.status == NetworkStatus.Ready)
			{
				if (this.Peers != null)
				{
					foreach (SNNetworkPeer oPeer in this.Peers)
					{
						// Peers without license info are left out of the GUI list.
						lock (alPeers.SyncRoot)
						{
							if ((oPeer != null) && (oPeer.LicenseInfo != null))
								alPeers.Add(new GuiCacheNetworkPeer(oPeer.UserEmail, oPeer.UserName, oPeer.UserID, 
								                                    oPeer.PeerName, oPeer.PeerID, oPeer.IsManager, oPeer.OnlineState,
								                                    oPeer.Role, oPeer.InvitedEmail, oPeer.LicenseInfo.Type,
								                                    oPeer.LicenseInfo.AdminAllowed));
						}
					}
				}
				if (this.thisPeer != null)
				{
					bManager	= this.thisPeer.IsManager;
					role		= thisPeer.Role;
				}
			}
			else
			{
				role = this.invitedRole;
			}
			return new GuiCacheNetwork (
				this.strNetworkName, 
				this.strNetworkID, 
				this.type, 
				this.status, 
				bManager, 
				alPeers, 
				this.strFileSharingPath, 
				this.strInvitedFrom, 
				this.unread, 
				role,
				lngQuotaSizeLimit,
				lngCurrentNetworkSize, 
				intQuotaWarningLimit, 
				currQuotaSizeExceededAction);
		}

		/// <summary>
		/// Join a WELVAVIA - filesharing network
		/// </summary>
		public bool JoinFSNetwork(string folderPath)
		{
			// noDefer true means the join did not complete and the network falls back to Invited;
			// joinReply turns false only when the network seems to be deleted.
			bool noDefer		= false;
			bool joinReply		= true;

			AppManager.Instance.InfoLog.Write("JoinFSNetwork() for network: " + NetworkID,false);

			// A network that is not Invited counts as already joined and reports success.
			if (status != NetworkStatus.Invited)
			{
				AppManager.Instance.InfoLog.Write("FSNetwork already joined: " + strNetworkName + "(" + strNetworkID + ")",false);
				return joinReply;
			}
			// Status is set before the folder is created; a failed creation restores Invited and
			// an empty path, then rethrows.
			status = NetworkStatus.Ready;
			if (Directory.Exists(folderPath) == false)
			{
				try
				{
					Directory.CreateDirectory(folderPath);
				}
				catch
				{
					status = NetworkStatus.Invited;
					strFileSharingPath = string.Empty;
					throw;
				}
			}
			strFileSharingPath			= folderPath;

			// Throughout the join, noDefer and joinReply carry the outcome, and the rollback or
			// file write happens once at the end.
			p2pInvitation				= AppManager.Instance.P2PProcessor.GetReceivedInvitationbyTeamName(this.P2PTeamName);
			// This can happen if Teams are created "cold" (without invitation) on a SCN-Server, for example through
			// "Teams to be backuped by this machine"
			if (p2pInvitation == null)
			{
				AppManager.Instance.InfoLog.Write("Invitation object lost. Maybe network is deleted in the meantime, cant join", true);
				// The localized text is filled by replacing its #NetworkName# and #quot#
				// placeholders.
				string str = L8n.LocalizedString("Key_NetworkDeleted");
				str = str.Replace("#NetworkName#", strNetworkName);
				str = str.Replace("#quot#", "\"");
				AppManager.Instance.ShowMessage(str, null, false, null, null, null);
				noDefer = true;
				joinReply = false;
			}
			else
			{
				try
				{
					// Get role and email, the invited user to this team has chosen in the GUI:
					string invitedEmail = "";
					Role role = Role.Unknown;
					// The role chosen in the invitation is demoted like elsewhere when the license
					// forbids Administrator.
					if (p2pInvitation.CustomData != null && p2pInvitation.CustomData != "")
					{
						ReadInvitationCustomData(ref role, ref invitedEmail);
						if ((role == Role.Administrator) && (AppManager.Instance.LicenseInfo.AdminAllowed == false))
						{
							if (strManagerEMail.ToLower() == AppManager.Instance.ThisPeer.EmailAddress.ToLower())
								role = Role.Owner;
							else
								role = Role.SuperUser;
						}
					}
					// Without an invited e-mail from the custom data, this peer's own e-mail is
					// used.
					if (invitedEmail == "")
						invitedEmail			= AppManager.Instance.ThisPeer.EmailAddress;
					SNNetworkPeer peer			= new SNNetworkPeer(AppManager.Instance.ThisPeer, role, invitedEmail,
					                                                AppManager.Instance.P2PProcessor.PeerUniqueId);
					thisPeer					= peer;

					string strPeerInfo			= peer.ToXml();
					// Offline: thisPeer is built but no join is sent, and the network returns to
					// Invited.
					if (AppManager.Instance.P2PConnected == false)
					{
						noDefer = true;
					}
					else
					{
						AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.JoinTeam( " + p2pInvitation.ToString() + ",  true, "
							+ strFileSharingPath + ", " + strPeerInfo + ")",false);
						// On success the team's ID replaces the one taken from the invitation.
						p2pTeam = AppManager.Instance.P2PProcessor.JoinTeam(p2pInvitation, true, strFileSharingPath, strPeerInfo, true);
						if (p2pTeam != null)
						{
							p2pTeamID			= p2pTeam.UniqueId;
							AppManager.Instance.InfoLog.Write("P2PProcessor.JoinTeam returned teamid: " + p2pTeam.UniqueId.ToString(), false);
							peer.OnlineState	= true;
							thisPeer.OnlineState=true;
							unread				= p2pTeam.Unread;
						}
						else
						{
							AppManager.Instance.InfoLog.Write("P2PProcessor.JoinTeam returned null! Error:" + AppManager.Instance.P2PProcessor.ErrorDescription,false);
							// Already on the team: the invitation's team ID is used and the
							// invitation deleted, so the join continues as successful.
							if (AppManager.Instance.P2PProcessor.Error == P2PError.UserAlreadyOnTeam)
							{
								AppManager.Instance.InfoLog.WriteTrace("Take teamID of Invitation: " + this.p2pInvitation.TeamUniqueId, false);
								p2pTeamID = p2pInvitation.TeamUniqueId;
								peer.OnlineState=true;
								thisPeer.OnlineState=true;
								// Delete invitation, as we are already attached to the team
								p2pInvitation.Delete();
							}
							else if (AppManager.Instance.P2PProcessor.Error == P2PError.UserNotInvited)
							{
								// Team was deleted in the meantime, stop connection try
								string str = L8n.LocalizedString("Key_NetworkDeleted");
								// Not invited any more: the user is told the network was deleted,
								// and joinReply becomes false so the caller can drop it.
								str = str.Replace("#NetworkName#", strNetworkName);
								str = str.Replace("#quot#", "\"");
								AppManager.Instance.ShowMessage(str, null, false, null, null, null);
								noDefer = true;
								joinReply	= false;
								p2pInvitation.Delete();
							}
							else if (AppManager.Instance.P2PProcessor.Error == P2PError.InvalidParameterError)
							{
								// An invalid folder is reported to the user; the network stays
								// invited so the join can be retried with another path.
								AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_InvalidFSPath"), null, false, null, null, null);
								noDefer = true;
							}
							else
								noDefer = true;
						}
					}
				}
				catch (Exception exc)
				{
					AppManager.Instance.InfoLog.Write("Error calling P2PProcessor.JoinTeam: " + exc.ToString(),true);
					noDefer = true;
				}

				// A zero team ID means there is no team to attach to, so the join is rolled back.
				if (p2pTeamID == 0)
				{
					AppManager.Instance.InfoLog.Write("could not join team. JoinTeam returned null",false);
					noDefer = true;
				}
			} // invitation != null
			// A completed join refreshes peers and validates; a failed check also rolls back.
			if (noDefer == false)
			{
				ReadAllPeerInfo();
				bLoaded	= CheckMandatory();
				if (bLoaded == false)
				{
					noDefer = true;
				}
			}
			// Rollback restores Invited and clears the path; success writes the private file with
			// status Ready.
			if (noDefer == true)
			{
				this.status 						= NetworkStatus.Invited;
				this.strFileSharingPath				= "";
			}
			else
				WritePrivateNetworkFile();
			return joinReply;
		}

		/// <summary>
		/// Writes the filesharing info to XML.
		/// </summary>
		private string WriteNetworkInfoToXml() 
		{
			// Produces the string stored as the team's custom data, which LoadNetworkInfoFromXml
			// reads back; returns an empty string on error.
			try 
			{
				XmlDocument oXMLDoc							= new System.Xml.XmlDocument();
				XmlProcessingInstruction xmlProcInstruction	= oXMLDoc.CreateProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
				oXMLDoc.AppendChild(xmlProcInstruction);
				this.AppendToXml(oXMLDoc);
				StringWriter oWriter	= new StringWriter();
				XmlTextWriter oWriter2	= new XmlTextWriter(oWriter);
				oXMLDoc.WriteTo(oWriter2);
				return oWriter.ToString();
			}
			catch (Exception exc)
			{
				AppManager.Instance.InfoLog.Write("Error in creating network-info. Error: " + exc.ToString(), true);
				return "";
			}
		}

		/// <summary>
		///  Appends this instance to the passed xmlElement.
		/// </summary>
		/// <param name="oXMLDoc">O XML doc.</param>
		private void AppendToXml(XmlDocument oXMLDoc) 
		{
			// The param names here must match the XPath queries in LoadNetworkInfoFromXml; the key
			// networkQuotaLimt is spelled the same way in the reader and in
			// WritePrivateNetworkFile.
			XmlElement networkInfo		= oXMLDoc.CreateElement("NetworkInfo");
			XmlIO.AddParam(networkInfo, "networkType",			this.type.ToString());
			XmlIO.AddParam(networkInfo, "networkID",			this.strNetworkID);
			XmlIO.AddParam(networkInfo, "networkName",			this.strNetworkName);
			XmlIO.AddParam(networkInfo, "managerPeerID",		this.strManagerPeerID);
			XmlIO.AddParam(networkInfo, "managerPeerName",		this.strManagerPeerName);
			XmlIO.AddParam(networkInfo, "managerUserID",		this.strManagerUserID);
			XmlIO.AddParam(networkInfo, "managerUserName",		this.strManagerUserName);
			XmlIO.AddParam(networkInfo, "managerEMail",			this.strManagerEMail);
			XmlIO.AddParam(networkInfo, "networkQuotaLimt",		this.lngQuotaSizeLimit.ToString());
			XmlIO.AddParam(networkInfo, "networkCurrentSize",	this.lngCurrentNetworkSize.ToString());
			XmlIO.AddParam(networkInfo, "networkQuotaWarning",	this.intQuotaWarningLimit.ToString());
			XmlIO.AddParam(networkInfo, "networkQuotaSizeExceededAction",	this.currQuotaSizeExceededAction.ToString());
			oXMLDoc.AppendChild(networkInfo);
		}

		/// <summary>
		/// Return peer by peer id.
		/// </summary>
		/// <param name="peerId">ID of peer</param>
		/// <returns>Found peer (or null if not found).</returns>
		public SNNetworkPeer GetPeerById(string peerId)
		{
			// Linear search with an exact, case-sensitive match; returns null when no peer has
			// that ID.
			foreach (SNNetworkPeer peer in this.oPeers)
			{
				if (peer.PeerID == peerId)
				{
					return peer;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Maps the role to rights and applies them to the team by e-mail; the peer lookup only
		/// confirms that such an e-mail is known, and a missing peer or team ends the call
		/// silently.
		/// </summary>
		public void SetP2PUserRights(string email, Role role)
		{
			UserRights right = GetP2PUserRights(role);

			AppManager.Instance.InfoLog.WriteTrace("SetP2PUserRights for " + email + " corresponding to role " + role.ToString() 
			                                       + ": " + right.ToString(), false);
			P2PPeer peer = AppManager.Instance.P2PProcessor.GetPeerByEmail(email);
			if (peer == null)
			{
				AppManager.Instance.InfoLog.WriteTrace("No peer found for email " + email,false);
				return;
			}
			P2PTeam p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(this.p2pTeamID);
			if (p2pTeam == null)
			{
				AppManager.Instance.InfoLog.WriteTrace("No team found with id " + this.p2pTeamID.ToString(),false);
				return;
			}
			p2pTeam.SetRights(email, right);
			AppManager.Instance.InfoLog.WriteTrace("SetP2PUserRights done.", false);
		}

		/// <summary>
		/// Return p2p user rights object to corresponding role.
		/// </summary>
		/// <param name="role">Role</param>
		/// <returns>P2P user rights object</returns>
		public X.UserRights GetP2PUserRights(Role role)
		{
			// Administrator and SuperUser get FullAccess, User ModifyOwn, Guest ReadOnly; any
			// other role, such as Owner, the static roles or Unknown, falls to FullAccess.
			switch (role)
			{
				case Role.Administrator:
					return X.UserRights.FullAccess;
				case Role.SuperUser:
					return X.UserRights.FullAccess;
				case Role.User:
					return X.UserRights.ModifyOwn;
				case Role.Guest:
					return X.UserRights.ReadOnly;
				default:
					return X.UserRights.FullAccess;
			}
		}
		
		/// <summary>
		/// Reads the peer info for the networkPeers by P2P-Peer-ID. If peerInfo not changed, the existing info was taken
		/// </summary>
		public void ReadPeerInfoByP2PPeerID(SNNetworkPeer peer, Boolean online) 
		{
			// Refreshes a single peer; the team is fetched again, and without a team nothing
			// changes.
			p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(p2pTeamID);
			if (p2pTeam == null)
				return;
			ulong p2pPeerId = peer.P2PPeerID;
			SNNetworkPeer newPeer = null;

			foreach (X.P2PPeer val in AppManager.Instance.P2PProcessor.GetPeersOfTeam(p2pTeam))
			{
				if (val.UniqueId == p2pPeerId)
				{
					// If the stored custom data is non-empty and unchanged, the existing object is
					// kept and only its online state is updated.
					if ((peer.LastCustomData != "") && (peer.LastCustomData == val.GetCustomData(p2pTeam.UniqueId)))
					{
						newPeer = peer;
						newPeer.OnlineState = online;
					}
					else
					{
						// Changed data rebuilds the peer with the same role rules as
						// ReadAllPeerInfo.
						newPeer				= new SNNetworkPeer(p2pTeam, val);
						if (newPeer.Role == Role.Unknown)
						{
							if (this.strManagerEMail.ToLower() == newPeer.UserEmail.ToLower())
								newPeer.Role = Role.StaticAdministrator;
							else
								newPeer.Role = Role.StaticSuperUser;
						}
						newPeer.OnlineState	= online;
						
						if (AppManager.Instance.LicenseInfo != null)
						{
							if ((newPeer.Role == Role.Administrator) && (newPeer.PeerID == AppManager.Instance.ThisPeer.PeerID)
							    && (AppManager.Instance.LicenseInfo.AdminAllowed == false))
							{
								if (strManagerEMail.ToLower() == newPeer.UserEmail.ToLower())
									newPeer.Role = Role.Owner;
								else
									newPeer.Role = Role.SuperUser;
								newPeer.WritePeerCustomData(p2pTeamID, false);
							}
							if (newPeer.PeerID == AppManager.Instance.ThisPeer.PeerID)

							{
								if ((newPeer.Role == Role.Unknown) || (newPeer.Role == Role.StaticAdministrator)
								    || (newPeer.Role == Role.StaticSuperUser))
									UpdatePeerRole(newPeer, oPeers);
							}
						}
					}
					if (AppManager.Instance.ThisPeer.PeerID == newPeer.PeerID) 
					{
						thisPeer = newPeer;
					}
				}
			}
			// The rebuilt peer replaces the entry with the same P2P peer ID at the same index; a
			// peer not yet in the list is not added.
			if (newPeer != null)
			{for (int i = 0; i < oPeers.Count; i++)
				{
					if (((SNNetworkPeer) oPeers[i]).P2PPeerID == newPeer.P2PPeerID)
					{
						// Lock, if an event should be generated while compiling the list
						lock (oPeers)
						{
							oPeers.RemoveAt(i);
							oPeers.Insert(i, newPeer);
						}
					}
				}
			}
		}

		/// <summary>
		/// Tells the FSNetwork that the scn-team has been deleted.
		/// </summary>
		public void TeamDeleted()
		{
			// With a zero ID, DeleteOrLeave returns true at once, and SetLicense, RestartSyncing
			// and StopSyncing do nothing.
			p2pTeamID	= 0;
			p2pTeam		= null;
		}
		
		/// <summary>
		/// Removes this network.
		/// </summary>
		public bool Remove()
		{
			// Only the private network file is deleted; failures are logged and the method returns
			// true in every case.
			AppManager.Instance.InfoLog.WriteTrace("Remove FSNetwork: Name: " + strNetworkName + "ID: " + strNetworkID, false);
			if (strPrivateNetworkFile != "" && File.Exists(strPrivateNetworkFile))
			{
				AppManager.Instance.InfoLog.Write("Delete PNF of FSNetwork: " + strPrivateNetworkFile, false);
				try
				{
					if (FileIO.DeleteFileComplete(strPrivateNetworkFile) == false)
						AppManager.Instance.InfoLog.Write("Can't remove file, maybe file is locked: " + strPrivateNetworkFile,true);
					else
						AppManager.Instance.InfoLog.WriteTrace("PNF removed!",false);
				}
				catch(Exception ex)
				{
					AppManager.Instance.InfoLog.Write("PNF could not be removed: " + ex.ToString(), true);
				}
			}

			return true;
		}


		// Create the xml-string which was used as customdata of invitation to the team
		public string CreateInvitationCustomDataXML(Role role, string invitedEmail)
		{
			// Builds the Invitation element that ReadInvitationCustomData parses; role.ToString
			// gives the enum name, which Enum.Parse accepts there.
			XmlDocument oXMLDoc							= new System.Xml.XmlDocument();
			XmlProcessingInstruction xmlProcInstruction	= oXMLDoc.CreateProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
			oXMLDoc.AppendChild(xmlProcInstruction);
			XmlElement invitation		= oXMLDoc.CreateElement("Invitation");
			invitation.SetAttribute("role", role.ToString());
			invitation.SetAttribute("invitedEmail", invitedEmail);

			oXMLDoc.AppendChild(invitation);
			StringWriter oWriter	= new StringWriter();
			XmlTextWriter oWriter2	= new XmlTextWriter(oWriter);
			oXMLDoc.WriteTo(oWriter2);
			return oWriter.ToString();
		}
		
		/// <summary>
		/// Removes the user from the network.
		/// </summary>
		/// <param name="peer">Peer of user</param>
		public void RemoveUser(SNNetworkPeer peer)
		{
			// Removes the whole user from the team; offline or on failure it returns without any
			// error to the caller.
			p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(p2pTeamID);
			if (p2pTeam != null)
			{
				if (AppManager.Instance.P2PConnected == false)
					return;
				AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.RemoveUser( Team: " + p2pTeam.ToString() + " User: " + peer.UserEmail + ")",false);
				if (AppManager.Instance.P2PProcessor.RemoveUser(p2pTeam, peer.UserEmail) == false)
				{
					AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.RemoveUser() failed. Error: " 
					                                       + AppManager.Instance.P2PProcessor.ErrorDescription,false);
					return;
				}
				AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.RemoveUser done",false);

				// An invitation sent to a different address than the one the user joined with is
				// removed as well.
				if (peer.InvitedEmail.ToLower() != peer.UserEmail.ToLower())
				{
					AppManager.Instance.P2PProcessor.RemoveSentInvitation(P2PTeamID, peer.InvitedEmail);
				}
			}
			else
			{
				AppManager.Instance.InfoLog.Write("No team exists for FSNetwork: " + strNetworkName, false);
			}
		}

		/// <summary>
		/// Removes the peer from the network.
		/// </summary>
		/// <param name="peer">Peer to remove</param>
		public void RemovePeer(SNNetworkPeer peer)
		{
			// Removes one computer of a user and keeps the user's other peers; a null peer or
			// missing team is only logged.
			this.p2pTeam = AppManager.Instance.P2PProcessor.GetTeam(p2pTeamID);
			if ((peer != null) && (p2pTeam != null))
			{
				if (AppManager.Instance.P2PConnected == false)
					return;
				AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.RemovePeer( Team: " + p2pTeam.ToString() + " Peer: " + peer.ToString() + ")",false);
				if (AppManager.Instance.P2PProcessor.RemovePeer(p2pTeam, peer.P2PPeerID) == false)
				{
					AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.RemovePeer() failed. Error: " 
					                                       + AppManager.Instance.P2PProcessor.ErrorDescription,false);
					return;
				}
				AppManager.Instance.InfoLog.WriteTrace("P2PProcessor.RemovePeer done",false);
			}
			else
				AppManager.Instance.InfoLog.Write("No team exists for FSNetwork: " + strNetworkName, false);
		}

		/// <summary>
		/// Marks the network read.
		/// </summary>
		public bool MarkRead()
		{
			// Uses the cached team from the most recent fetch or join; the team is not fetched
			// again here.
			return p2pTeam.MarkRead();
		}
		
		/// <summary>
		/// Marks the network unread.
		/// </summary>
		public bool MarkUnread()
		{
			// Same cached team reference as MarkRead.
			return p2pTeam.MarkUnread();
		}

		
		/*********************/
		/* PROPERTIES        */
		/*********************/
		#region Properties 

			public NetworkType Type 
			{
				get { return type; }
			}
			public NetworkStatus Status 
			{
				get { return status; }
			}
			public string NetworkName 
			{
				get { return strNetworkName; }
			}
			public string NetworkID 
			{
				get { return strNetworkID; }
			}
			public bool Unread 
			{
				get { return unread; }
			}
			public string ManagerEMail 
			{
				get { return strManagerEMail; }
			}
			public string ManagerUserName 
			{
				get { return strManagerUserName; }
			}
			public string ManagerUserID 
			{
				get { return strManagerUserID; }
			}
			public string ManagerPeerID 
			{
				get { return strManagerPeerID; }
			}
			/// <summary>
			/// Null until peers are read or the network is created or joined.
			/// </summary>
			public SNNetworkPeer ThisPeer 
			{
				get { return thisPeer; }
			}
			/// <summary>
			/// True only after CheckMandatory has passed at the end of construction or joining.
			/// </summary>
			public bool Loaded 
			{
				get { return bLoaded; }
			}
			/// <summary>
			/// Returns the actual filesharing path.
			/// </summary>
			public string FileSharingPath 
			{
				get { return strFileSharingPath; }
			}
			/// <summary>
			/// Returns the live list; ReadAllPeerInfo can swap it for a new one at any time, so
			/// callers holding the old reference keep the old entries.
			/// </summary>
			public ArrayList Peers 
			{
				get { return oPeers; }
			}

			public ArrayList Invitations 
			{
				get { return oInvitations; }
			}

			// Set p2p-team
			public X.P2PTeam P2PTeam
			{
				// Setter only; the next method that fetches the team again by p2pTeamID replaces
				// this value.
				set {p2pTeam = value;}
			}
			
		/// <summary>
		/// Returns the PTP-Team-name. In case of non-P2P-Status, set returns the name without guid-ending.
		/// </summary>
		/// <value>The network name.</value>
			public string P2PTeamName  
			{
				// With a team this is the team's own name; otherwise it is rebuilt as the network
				// name plus "_" plus the network ID, the form used when the team was created.
				get
				{
					if (p2pTeam != null)
					{
						return (p2pTeam.Name);
					}
					else
					{
						return strNetworkName + "_" + strNetworkID;
					}
				}
			}

			public ulong P2PTeamID  
			{
				// Zero when no team is attached.
				get { return p2pTeamID; }
			}

			public long quotaSizeLimit  
			{
				get { return lngQuotaSizeLimit; }
			}
	
			public long currentSFolderSize  
			{
				get { return lngCurrentNetworkSize; }
			}

			public int quotaWarningLimit  
			{
				get { return intQuotaWarningLimit; }
			}
	
			public QuotaSizeLimitExceededAction quotaSizeExceededAction  
			{
				get { return currQuotaSizeExceededAction; }
			}
	
			/// <summary>
			/// Set only from the invitation custom data; empty for networks built from a team or
			/// created here.
			/// </summary>
			public string InvitedEmail  
			{
				get { return strInvitedEmail; }
			}

		#endregion
	}
}
