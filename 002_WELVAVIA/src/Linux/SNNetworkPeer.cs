using System;
using System.IO;
using System.Xml;
using WELVAVIA.X;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// This class is used to store a networks peer information. This class is
	/// used to save the XML information to the P2P mesh and back.
	/// </summary>
	public class SNNetworkPeer
	{
		#region data
		// stored xml tags - DON'T CHANGE
		//
		// Root tag				:	<NetworkPeerInfo></NetworkPeerInfo>
		// Subtags				:	<rights />, <license />
		// root attributes		:	status, userEmail, userName, userID, peerName, peerID, p2pPeerID, role, invitedEmail

		/// <summary>
		/// Holds Email of peer
		/// </summary>
		private string strUserEmail ;

		/// <summary>
		/// Holds People sure name of peer
		/// </summary>
		private	string strUserName ;

		/// <summary>
		/// Holds People unique user id
		/// </summary>
		private string strUserID ;

		/// <summary>
		/// Holds unique name of peer
		/// </summary>
		private	string strPeerName ;

		/// <summary>
		/// Holds P2P mesh unique peer id of peer
		/// </summary>
		private	string strPeerID ;

		/// <summary>
		/// Holds snpeers rights
		/// </summary>
		private NetworkPeerRights rights ;

		/// <summary>
		/// Holds snpeers license information
		/// </summary>
        private NetworkPeerLicenseInfo licenseInfo;

		/// <summary>
		/// Indicates if peer is completely integrated in the P2P mesh
		/// </summary>
		private	bool isIntegrated ;

		/// <summary>
		/// Indicated if peer in online state (peer has been integrated into the P2P mesh) is the attribute onlineState updated about a
		/// presence event, so it should be in sync with the peer online/offline state.
		/// </summary>
		private	bool onlineState;

		/// <summary>
		/// stores the status of the network peer
		/// </summary>
		private NetworkPeerStatus status;

		/// <summary>
		/// P2P mesh unique id of peer
		/// </summary>
		private	ulong p2pPeerID;

		/// <summary>
		/// Version of peer as presented in the P2P mesh, if the version info
		/// can't be read, because of an older P2P client version, the
		/// version parameter will be empty. 
		/// </summary>
		private	string version = string.Empty;

		/// <summary>
		/// Indicates if the peer will response with a SYNC_PEERMESSAGE message, think this was introduced in the 2.7.0.0. version
		/// we can make the decision based on the mesh version which was introduced in 2.7.0.0.
		/// </summary>
		private	bool bResponseWithMessage ;

		/// <summary>
		/// Holds last CustomData that was send to this peer
		/// </summary>
		private string lastCustomData = string.Empty;

		/// <summary>
		/// Invited user email of this peer, if user was invited with another email address (aliase email)
		/// </summary>
		string	strInvitedEmail;

		#endregion

		/// <summary>
		/// Returns new SNNetworkPeer
		/// </summary>
		public	SNNetworkPeer() 
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SNNetworkPeer"/> class.
		/// </summary>
		/// <param name="peer">Thispeer object for initialization</param>
		/// <param name="peerRole">ROle of peer to be initialized</param>
		/// <param name="peerUniqueID">P2P uniqueID</param>
		public SNNetworkPeer( SNThisPeer peer, Role peerRole, string invitedEmail, ulong peerUniqueID ) 
		{
			strUserEmail	 = peer.EmailAddress;
			strUserName		 = peer.UserName;
			strUserID		 = peer.UserID;
			strPeerName		 = peer.PeerName;
			strPeerID		 = peer.PeerID;

			// The stored right comes from the initial role: Administrator, StaticAdministrator or
			// Owner are treated as admin-allowed.
			bool adminAllowed = false;
			if(peerRole == Role.Administrator || peerRole == Role.StaticAdministrator || peerRole == Role.Owner)
				adminAllowed = true;

			rights			 = new NetworkPeerRights( adminAllowed );
			role			 = peerRole;

			// With no license loaded, licenseInfo stays null. AppendToXml calls into it, so
			// writing this peer to XML then depends on it being set.
			if( AppManager.Instance.LicenseInfo != null )
			{
				licenseInfo = new NetworkPeerLicenseInfo( AppManager.Instance.LicenseInfo );
			}

			isIntegrated	 = true;

			p2pPeerID		 = peerUniqueID;
			status			 = NetworkPeerStatus.Syncing;

			version			 = string.Empty;
			bResponseWithMessage = true;

			strInvitedEmail		= invitedEmail;
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="SNNetworkPeer"/> class.
		/// </summary>
		/// <param name="team">Team in which we search</param>
		/// <param name="peer">Peers object for initialization</param>
		public SNNetworkPeer(P2PTeam team, P2PPeer peer) 
		{
			XmlDocument doc = new XmlDocument();
		
			isIntegrated = true;
			p2pPeerID = peer.UniqueId;

			// The custom data is read per team, so one mesh peer can carry different info in
			// different teams.
			string customData = peer.GetCustomData(team.UniqueId);
		
			// The raw data is kept even if parsing fails below.
			this.lastCustomData = customData;
		
			if (customData != String.Empty) 
			{
				try 
				{
					doc.LoadXml(customData);
					XmlNode node = doc.SelectSingleNode("/NetworkPeerInfo");
				
					ReadNetworkPeerInfo(node);
					
					try 
					{
						version = peer.Version;

						if (version != String.Empty) 
						{
							bResponseWithMessage = VersionIO.EqualOrHigher(version, "2.7.3.0");
						} 
						else
						{
							bResponseWithMessage = false;
						}				
					} 
					catch(Exception e) 
					{
						AppManager.Instance.InfoLog.Write("Error in reading version of peer: " + e.ToString(), true);
						version = string.Empty;
						bResponseWithMessage = false;
					}


					///Check if own license was changed

					if( AppManager.Instance.LicenseInfo != null && AppManager.Instance.ThisPeer != null &&
						AppManager.Instance.ThisPeer.PeerID == strPeerID )
					{
						// licenseInfo was set by ReadNetworkPeerInfo, which always builds it, even
						// when the license node is missing.
						if( licenseInfo.LicenseKey != AppManager.Instance.LicenseInfo.LicenseKey ||
							licenseInfo.Type != AppManager.Instance.LicenseInfo.CurrentEdition.Type )
						{
							licenseInfo = new NetworkPeerLicenseInfo( AppManager.Instance.LicenseInfo );
							WritePeerCustomData(team.UniqueId, false);
						}
					}
				} 
				catch(Exception ex) 
				{
					// A parse failure part-way leaves the fields read so far set and the rest at
					// their defaults. The object is still built.
					AppManager.Instance.InfoLog.Write("Bad network peer info. Error: " + ex.ToString(), true );
				}
			} 
			else 
			{
				// With no custom data, the peer gets placeholder values with status Unknown and is
				// still marked integrated. The later empty PeerID overrides the earlier "0".
				status			 = NetworkPeerStatus.Unknown;

				strPeerID		 = "0";
				strUserEmail	 = string.Empty;
				strUserName		 = string.Empty;
				strUserID		 = string.Empty;
				strPeerName		 = string.Empty;
				strPeerID		 = string.Empty;

				rights			 = new NetworkPeerRights( false );
				licenseInfo		 = null;

				version			 = string.Empty;
				bResponseWithMessage = false;

				strInvitedEmail		 = string.Empty;

				AppManager.Instance.InfoLog.WriteTrace("Peer CustomData is empty!", true );
			}
		}	

		/// <summary>
		/// Gets a value indicating whether peer is integrated.
		/// </summary>
		/// <value>
		/// <c>true</c> if peer is integrated; otherwise, <c>false</c>.
		/// </value>
		public	bool IsIntegrated 
		{
			get {
				return isIntegrated;
			}
		}
		/// <summary>
		/// Gets or sets snpeer status.
		/// </summary>
		/// <value>SNPeer status.</value>
		public NetworkPeerStatus Status
		{
			get 
			{
				return status;
			}
			set 
			{
				status = value;
			}
        }

		/// <summary>
		/// Gets snpeer email.
		/// </summary>
		/// <value>SNPeer email.</value>
		public	string UserEmail 
		{
			get 
			{
				return strUserEmail;
			}
		}

		/// <summary>
		/// Gets snpeer user name.
		/// </summary>
		/// <value>SNPeer user name.</value>
		public 	string UserName	 
		{
			get 
			{
				return strUserName;
			}
		}

		/// <summary>
		/// Gets snpeers system user name.
		/// </summary>
		/// <value>SNPeer system user name.</value>
		public string UserID 
		{
			get 
			{
				return strUserID;
			}
		}

		/// <summary>
		/// Gets snpeers peer name.
		/// </summary>
		/// <value>SNPeer peer name.</value>
		public string PeerName 
		{
			get 
			{
				return strPeerName;
			}
		}

		/// <summary>
		/// Gets snpeers peer id.
		/// </summary>
		/// <value>SNPeer peer id.</value>
		public string PeerID 
		{
			get 
			{
				return strPeerID;
			}
		}

		/// <summary>
		/// Gets snpeers rights structure.
		/// </summary>
		/// <value>SNPeer rights structure.</value>
		public NetworkPeerRights Rights 
		{
			get 
			{
				return rights;
			}
		}

		/// <summary>
		/// Gets snpeers license info.
		/// </summary>
		/// <value>SNPeer license info</value>
		public NetworkPeerLicenseInfo LicenseInfo
		{
			get
			{
				return licenseInfo;
			}
		}

		/// <summary>
		/// Gets a value indicating whether snpeer is manager.
		/// </summary>
		/// <value>
		/// <c>true</c> if snpeer is manager; otherwise, <c>false</c>.
		/// </value>
		public 	bool IsManager 
		{
			get 
			{
				return (role == Role.Administrator || 
					    role == Role.StaticAdministrator ||
					    role == Role.Owner);
			}
		}

		/// <summary>
		/// Gets P2P peer id as <c>ulong</c>.
		/// </summary>
		/// <value>P2P peer id as <c>ulong</c>.</value>
		public ulong P2PPeerID 
		{
			get 
			{
				return p2pPeerID;
			}
		}

		/// <summary>
		/// Gets a value indicating whether snpeer is online.
		/// </summary>
		/// <value><c>true</c> if snpeer is online; otherwise, <c>false</c>.</value>
		public	bool OnlineState
		{
			get 
			{
				return onlineState;
			}
			set
			{ 
				onlineState = value;
			}
		}

		/// <summary>
		/// Gets version of P2P client used by snpeer.
		/// </summary>
		/// <value>Version of P2P client used by snpeer.</value>
		public	string Version 
		{
			get 
			{
				return version;
			}
		}

		/// <summary>
		/// Gets a value indicating whether peer is responding with SNPEERMESSAGE message.
		/// </summary>
		/// <value>
		/// <c>true</c> if peer is responding with SNPEERMESSAGE message; otherwise, <c>false</c>.
		/// </value>
		public bool ResponseWithMessage 
		{
			get 
			{
				return bResponseWithMessage;
			}
		}

        /// <summary>
        /// Holds the current role of SNNetworkPeer
        /// </summary>
        private Role role;

		/// <summary>
		/// Gets or sets snpeer role.
		/// </summary>
		/// <value>SNPeer role.</value>
		public Role Role
		{
			get 
			{
				return role;
			}

			set 
			{
				role = value;
			}
		}

        /// <summary>
        /// Gets the last custom data of this peer.
        /// </summary>
        /// <value>Last custom data of this peer.</value>
        public string LastCustomData
        {
            get
            {
                return lastCustomData;
            }
        }

		/// <summary>
		/// Gets a value indicating InvitedEmail.
		/// </summary>
		/// <value>>InvitedEmail of this peer.</value>
		public string InvitedEmail
		{
			get 
			{
				return strInvitedEmail;
			}
		}

		/// <summary>
		/// Reads network peer info.
		/// </summary>
		/// <param name="node">node <c>XmlNode</c> for data.</param>
		public void ReadNetworkPeerInfo(XmlNode node)
		{
			try 
			{
				// A missing userEmail attribute is tolerated and the earlier value is kept. Every
				// other required attribute throws, which aborts the read.
				strUserEmail  	= node.Attributes.GetNamedItem("userEmail").Value;
			} 
			catch 
			{
			}
			// read status

			string statusStr   = node.Attributes.GetNamedItem("status").Value;
			// Status must be an exact NetworkPeerStatus name; otherwise Enum.Parse throws.
			status			    = (NetworkPeerStatus)Enum.Parse(typeof(NetworkPeerStatus), statusStr);

			strUserName	 		= node.Attributes.GetNamedItem("userName").Value;
			strUserID	   		= node.Attributes.GetNamedItem("userID").Value;
			strPeerName	 		= node.Attributes.GetNamedItem("peerName").Value;
			strPeerID			= node.Attributes.GetNamedItem("peerID").Value;
			
			string id			= node.Attributes.GetNamedItem("p2pPeerID").Value;
			p2pPeerID			= UInt64.Parse( id ); 
			
			XmlNode roleNode  = node.Attributes.GetNamedItem("role");
			if(roleNode != null)
			{ 
				try
				{
                    // A missing or unparseable role becomes Unknown instead of failing the whole
                    // read.
                    role = (Role)Enum.Parse(typeof(Role), roleNode.Value);
				}
				catch
				{
                    role = Role.Unknown;
				}
			}
			else 
			{
                role = Role.Unknown;
			}

			XmlNode invitedEmailNode = node.Attributes.GetNamedItem("invitedEmail");

			if(invitedEmailNode != null)
			{
				strInvitedEmail = invitedEmailNode.Value;
			}
			else
			{
				// Older records have no invitedEmail, so the user's own email is used in its
				// place.
				strInvitedEmail = strUserEmail;
			}
			
			XmlNode rightsNode  = node.SelectSingleNode("rights");
			// When the rights tag is absent, the previous rights object is kept; this can be null
			// on a fresh instance.
			if ( rightsNode != null ) 
			{
				rights 		  = new NetworkPeerRights( rightsNode );
			}

			XmlNode licenseNode = node.SelectSingleNode("license");

			licenseInfo = new NetworkPeerLicenseInfo( licenseNode );
		
			// UInt64.Parse has already thrown on an empty ID, so this branch is only reached for a
			// non-empty ID.
			if (id == String.Empty) 
			{
				isIntegrated = false;
			} 
			else 
			{
				isIntegrated = true;
			}
		}

			
		/// <summary>
		/// Writes the peer custom data.
		/// </summary>
		/// <param name="teamID">Team identifier.</param>
		/// <param name="showWarning">Indicates if warning should be shown in log file if file was not successfully written to the P2P mesh
		/// When you update this every two secs, otherwise the write to the P2P mesh doesn't succeed.
		/// so we don't want to have false warnings in the log file.</param>
		public void WritePeerCustomData(ulong teamID, bool showWarning) 
		{
			AppManager.Instance.InfoLog.WriteTrace("WritePeerCustomData for NetworkPeer: " + ToString(), false );

			string xmlForPeerInfo = ToXml();
			if( xmlForPeerInfo == String.Empty )
				return;
			// The XML is cached before the connection check, so LastCustomData reflects the latest
			// state even while offline.
			lastCustomData = xmlForPeerInfo;

			// When offline the write is dropped, not queued. showWarning is not consulted here.
			if( !AppManager.Instance.P2PConnected )
				return;
				
			AppManager.Instance.P2PProcessor.SetPeerCustomData(teamID, p2pPeerID, xmlForPeerInfo);
		}

		/// <summary>
		/// Sets the license.
		/// </summary>
		/// <param name="teamID">Team identifier.</param>
		/// <param name="info">License info.</param>
		public void SetLicense(string creatorEmail, ulong teamID, LicenseInfo info)
		{
			AppManager.Instance.InfoLog.WriteTrace("Set License to NetworkPeer: " + 
				ToString() + 
				" for network: " + teamID.ToString(), false );

			AppManager.Instance.InfoLog.WriteTrace("AdminAllowed: " + info.AdminAllowed.ToString() + 
				"; Current role: " + role.ToString(), false);

			licenseInfo = new NetworkPeerLicenseInfo(info);
			// If the new license allows admin, an Owner or StaticAdministrator is upgraded to
			// Administrator.
			if(role == Role.Owner || role == Role.StaticAdministrator)
			{
				if(info.AdminAllowed)
				{
					role = Role.Administrator;
					AppManager.Instance.InfoLog.WriteTrace("Changed role to Administrator!", false);
				}
			}

			// This check runs after the upgrade above. If the license does not allow admin, an
			// Administrator drops to Owner when their email matches the creator's,
			// case-insensitively, and to SuperUser otherwise.
			if(role == Role.Administrator)
			{
				if(!info.AdminAllowed)
				{
					if(creatorEmail != null && creatorEmail != string.Empty && creatorEmail.ToLower() == strUserEmail.ToLower())
					{
						role = Role.Owner;
					}
					else
					{
						role = Role.SuperUser;
					}
					AppManager.Instance.InfoLog.WriteTrace("Changed role to " + role.ToString(), false);
				}
			}
				
			WritePeerCustomData(teamID, true);
		}

		/// <summary>
		/// To the XML.
		/// </summary>
		/// <returns></returns>
		public string ToXml() 
		{
			try
			{
				XmlDocument oXMLDoc = new System.Xml.XmlDocument();
				// The declaration says UTF-8, but a StringWriter reports UTF-16. The text is
				// passed on as a string rather than raw bytes.
				XmlProcessingInstruction pi = oXMLDoc.CreateProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
				oXMLDoc.AppendChild(pi);

				AppendToXml(oXMLDoc);

				StringWriter myWriter = new StringWriter();
				XmlTextWriter tw = new XmlTextWriter(myWriter);
				oXMLDoc.WriteTo(tw);

				return myWriter.ToString();	
			}
            catch
            {
                AppManager.Instance.InfoLog.Write("Error in creating peer-info", true);
                return String.Empty;
            }
		}

		/// <summary>
		/// Appends to XML.
		/// </summary>
		/// <param name="oXMLDoc">o XML doc.</param>
		private void AppendToXml(XmlDocument oXMLDoc)
		{
			// The tag and attribute names are the wire format read by ReadNetworkPeerInfo on other
			// peers and must not change.
			XmlElement root = oXMLDoc.CreateElement("NetworkPeerInfo");
		
			root.SetAttribute("status", this.status.ToString());
			root.SetAttribute("userEmail", this.strUserEmail);
			root.SetAttribute("userName", this.strUserName);
			root.SetAttribute("userID", this.strUserID);
			root.SetAttribute("peerName", this.strPeerName);
			root.SetAttribute("peerID", this.strPeerID);

			string strID = this.p2pPeerID.ToString();
			root.SetAttribute("p2pPeerID", strID);

			// The "g" format writes the enum name, which Enum.Parse in ReadNetworkPeerInfo turns
			// back into a role.
			root.SetAttribute("role", this.role.ToString("g"));
			root.SetAttribute("invitedEmail", this.strInvitedEmail);
		
			// Both rights and licenseInfo must be non-null here. Otherwise the exception is caught
			// in ToXml, which then returns an empty string.
			rights.AppendToXml(root);
			licenseInfo.AppendToXml(root);

			oXMLDoc.AppendChild(root);
		}
	}
}
