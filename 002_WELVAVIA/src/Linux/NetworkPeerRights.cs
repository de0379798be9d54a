/*
 * Holds seven per-peer permission flags as the strings "0" or "1" and round-trips them through a
 * rights element with one attribute per flag; the boolean properties interpret those strings.
 */
using System.Xml;

namespace WELVAVIA.Linux
{
	public class NetworkPeerRights
	{
        #region variables

        /// <summary>
        /// Kept as raw attribute text rather than bool, so AppendToXml writes back exactly what was
        /// read, even values other than "0" and "1".
        /// </summary>
        private string inviteUserAllowed;
        private string deleteNetworkAllowed;
        private string deleteUserAllowed;
        private string exportDataCompetent;
        private string addFolderAllowed ;
        private string deleteFolderAllowed ;
        private string checkLicenseCompetent;

        #endregion

        #region constructors

        /// <summary>
        /// A manager gets every flag set to "1" and anyone else every flag set to "0"; this
        /// constructor never produces a mixed set.
        /// </summary>
        public NetworkPeerRights(bool manager)
        {
            if (manager)
            {
                this.inviteUserAllowed = "1";
                this.deleteNetworkAllowed = "1";
                this.deleteUserAllowed = "1";
                this.addFolderAllowed = "1";
                this.deleteFolderAllowed = "1";

                this.exportDataCompetent = "1";
                this.checkLicenseCompetent = "1";
            }
            else
            {
                this.inviteUserAllowed = "0";
                this.deleteNetworkAllowed = "0";
                this.deleteUserAllowed = "0";
                this.addFolderAllowed = "0";
                this.deleteFolderAllowed = "0";
                this.exportDataCompetent = "0";
                this.checkLicenseCompetent = "0";
            }
        }

        /// <summary>
        /// All seven attributes are required: GetNamedItem returns null for a missing one, and the
        /// read throws before the object is complete.
        /// </summary>
        public NetworkPeerRights(XmlNode node)
        {
            this.inviteUserAllowed = node.Attributes.GetNamedItem("inviteUserAllowed").Value.ToString();
            this.deleteNetworkAllowed = node.Attributes.GetNamedItem("deleteNetworkAllowed").Value.ToString();
            this.deleteUserAllowed = node.Attributes.GetNamedItem("deleteUserAllowed").Value.ToString();
            this.addFolderAllowed = node.Attributes.GetNamedItem("addFolderAllowed").Value.ToString();
            this.deleteFolderAllowed = node.Attributes.GetNamedItem("deleteFolderAllowed").Value.ToString();

            this.exportDataCompetent = node.Attributes.GetNamedItem("exportDataCompetent").Value.ToString();
            this.checkLicenseCompetent = node.Attributes.GetNamedItem("checkLicenseCompetent").Value.ToString();
        }

        #endregion

        #region methods

        /// <summary>
        /// peerNode must belong to a document, since the element is created through its
        /// OwnerDocument; the seven attributes are written in a fixed order.
        /// </summary>
        public void AppendToXml(XmlNode peerNode)
        {
            XmlElement rightsNode = peerNode.OwnerDocument.CreateElement("rights");
            rightsNode.SetAttribute("inviteUserAllowed", this.inviteUserAllowed);
            rightsNode.SetAttribute("deleteNetworkAllowed", this.deleteNetworkAllowed);
            rightsNode.SetAttribute("deleteUserAllowed", this.deleteUserAllowed);
            rightsNode.SetAttribute("addFolderAllowed", this.addFolderAllowed);
            rightsNode.SetAttribute("deleteFolderAllowed", this.deleteFolderAllowed);
            rightsNode.SetAttribute("exportDataCompetent", this.exportDataCompetent);
            rightsNode.SetAttribute("checkLicenseCompetent", this.checkLicenseCompetent);

            peerNode.AppendChild(rightsNode);
        }

        #endregion

        #region properties

        /// <summary>
        /// Only the exact string "0" means false; any other value, including "", "false" or "no",
        /// reads as true, and each property below follows the same rule.
        /// </summary>
        public bool InviteUserAllowed
        {
            get 
            { 
                return (this.inviteUserAllowed == "0" ? false : true); 
            }
        }

        public bool DeleteNetworkAllowed
        {
            get 
            { 
                return (this.deleteNetworkAllowed== "0" ? false : true); 
            }
        }

        public bool DeleteUserAllowed
        {
            get 
            { 
                return (this.deleteUserAllowed == "0" ? false : true); 
            }
        }

        public bool AddFolderAllowed 
        {
            get 
            { 
                return (this.addFolderAllowed == "0" ? false : true); 
            }
        }
    
        public bool DeleteFolderAllowed
        {
            get 
            { 
                return (this.deleteFolderAllowed == "0" ? false : true); 
            }
        }

        public bool ExportDataCompetent
        {
            get 
            { 
                return (this.exportDataCompetent == "0" ? false : true); 
            }
        }

        public bool CheckLicenseCompetent
        {
            get 
            { 
                return (this.checkLicenseCompetent == "0" ? false : true); 
            }
        }

        #endregion
	}
}
