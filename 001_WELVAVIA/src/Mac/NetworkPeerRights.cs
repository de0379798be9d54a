/*
 * Holds seven per-peer network-management rights as "1"/"0" strings. They are built either from a
 * manager flag or from the attributes of an XML node, and AppendToXml writes them back as a
 * "rights" child element. The boolean properties read these strings, so a node passes unchanged
 * through the XML constructor and AppendToXml.
 */
namespace WELVAVIA.Mac
{
	/// <summary>
	/// Describes all in SN missing MemberShips of P2P users
	/// in relation with network management
	/// </summary>
	public class NetworkPeerRights
	{
		private string inviteUserAllowed;
		private string deleteNetworkAllowed;
		private string deleteUserAllowed;
		private string exportDataCompetent;

		//new in SN
		private string addFolderAllowed;
		private string deleteFolderAllowed;

		private string checkLicenseCompetent;

		/// <summary>
		/// A manager gets every right set to "1" and anyone else gets every right set to "0"; this
		/// constructor never produces a mix.
		/// </summary>
		public NetworkPeerRights(bool manager)
		{
			if (manager)
			{
				inviteUserAllowed="1";
				deleteNetworkAllowed="1";
				deleteUserAllowed="1";
				addFolderAllowed="1";
				deleteFolderAllowed="1";
				exportDataCompetent="1";
				checkLicenseCompetent="1";

			}
			else
			{
				inviteUserAllowed="0";
				deleteNetworkAllowed="0";
				deleteUserAllowed="0";
				addFolderAllowed="0";
				deleteFolderAllowed="0";
				exportDataCompetent="0";
				checkLicenseCompetent="0";
			}
		}

		public NetworkPeerRights(System.Xml.XmlNode node)
		{
			// All seven attributes must be present: GetNamedItem returns null for a missing one,
			// and reading .Value then throws, so such a node cannot be loaded.
			inviteUserAllowed = node.Attributes.GetNamedItem("inviteUserAllowed").Value.ToString();
			deleteNetworkAllowed = node.Attributes.GetNamedItem("deleteNetworkAllowed").Value.ToString();
			deleteUserAllowed = node.Attributes.GetNamedItem("deleteUserAllowed").Value.ToString();
			addFolderAllowed = node.Attributes.GetNamedItem("addFolderAllowed").Value.ToString();
			deleteFolderAllowed = node.Attributes.GetNamedItem("deleteFolderAllowed").Value.ToString();
			exportDataCompetent = node.Attributes.GetNamedItem("exportDataCompetent").Value.ToString();
			checkLicenseCompetent = node.Attributes.GetNamedItem("checkLicenseCompetent").Value.ToString();
		}

		/// <summary>
		/// Adds a new XmlNode to the given peerNode
		/// </summary>
		/// <param name="peerNode">Node which should get new Subnode</param>
		public void AppendToXml(System.Xml.XmlNode peerNode)
		{
			//add new rights
			System.Xml.XmlElement newPeerElement = peerNode.OwnerDocument.CreateElement("rights");
			
			//write values to rights
			newPeerElement.SetAttribute("inviteUserAllowed",inviteUserAllowed);
			newPeerElement.SetAttribute("deleteNetworkAllowed",deleteNetworkAllowed);
			newPeerElement.SetAttribute("deleteUserAllowed",deleteUserAllowed);
			newPeerElement.SetAttribute("addFolderAllowed",addFolderAllowed);
			newPeerElement.SetAttribute("deleteFolderAllowed",deleteFolderAllowed);
			newPeerElement.SetAttribute("exportDataCompetent",exportDataCompetent);
			newPeerElement.SetAttribute("checkLicenseCompetent",checkLicenseCompetent);

            //attach rights XmlNode to peer
            peerNode.AppendChild(newPeerElement);
		}


		public bool InviteUserAllowed
		{
			get
			{
				// Only the exact string "0" means false. Any other stored value, such as "yes" or
				// an empty string read from XML, counts as allowed, and the other six properties
				// follow the same rule.
				if (inviteUserAllowed=="0")
					return false;
				return true;
			}
		}

		public bool DeleteNetworkAllowed
		{
			get
			{
				if (deleteNetworkAllowed=="0")
					return false;
				return true;
			}
		}
		public bool DeleteUserAllowed
		{
			get
			{
				if (deleteUserAllowed=="0")
					return false;
				return true;
			}
		}
		public bool AddFolderAllowed
		{
			get
			{
				if (addFolderAllowed=="0")
					return false;
				return true;
			}
		}
		public bool DeleteFolderAllowed
		{
			get
			{
				if (deleteFolderAllowed=="0")
					return false;
				return true;
			}
		}

		public bool ExportDataCompetent
		{
			get
			{
				if (exportDataCompetent=="0")
					return false;
				return true;
			}
		}

		public bool CheckLicenseCompetent
		{
			get
			{
				if (checkLicenseCompetent=="0")
					return false;
				return true;
			}
		}


		

	}
}
