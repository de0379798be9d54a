/*
 * Holds one peer's license key and edition type, read from or written to a license element with
 * key and type attributes, and compares licenses by key alone or by key and type.
 */
using System;
using System.Xml;
using System.Collections;

namespace WELVAVIA.Linux
{
	public class NetworkPeerLicenseInfo
	{
        #region variables

        private string licenseKey;
        private EditionType type;
    
        #endregion

        #region constructors

        public NetworkPeerLicenseInfo(LicenseInfo info)
        {
            this.licenseKey = info.LicenseKey;
            this.type = info.CurrentEdition.Type;
        }

        /// <summary>
        /// The key attribute is required: GetNamedItem returns null when it is missing, and the
        /// read throws. A missing or unparsable type becomes EditionType.Unknown instead, and
        /// Enum.Parse matches names case-sensitively.
        /// </summary>
        public NetworkPeerLicenseInfo(XmlNode node)
        {
            this.licenseKey = node.Attributes.GetNamedItem("key").Value.ToString();

            try
            {
                string typeString = node.Attributes.GetNamedItem("type").Value.ToString(); ;
                this.type = (EditionType)Enum.Parse(typeof(EditionType), typeString);
            }
            catch
            {
                this.type = EditionType.Unknown;
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// peerNode must belong to a document, because the element is created through its
        /// OwnerDocument, which is null for an XmlDocument itself.
        /// </summary>
        public void AppendToXml(XmlNode peerNode)
        {
            XmlElement licenseNode = peerNode.OwnerDocument.CreateElement("license");
            licenseNode.SetAttribute("key", this.licenseKey);
            licenseNode.SetAttribute("type", this.type.ToString());

            peerNode.AppendChild(licenseNode);
        }

        /// <summary>
        /// Linear search using the key-only IsEqual; every item must be a NetworkPeerLicenseInfo,
        /// or the foreach cast throws.
        /// </summary>
        public bool IsIncluded(ArrayList licenses)
        {
            foreach (NetworkPeerLicenseInfo license in licenses)
            {
                if (this.IsEqual(license))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the keys are compared here; the edition type is ignored.
        /// </summary>
        public bool IsEqual(NetworkPeerLicenseInfo license)
        {
            if (this.licenseKey == license.licenseKey)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares with the license in use: the key and the edition type must both match, so a
        /// change between trial editions (which have no key) counts as a change.
        /// </summary>
        public bool IsEqual(LicenseInfo license)
        {
            return this.licenseKey == license.LicenseKey && this.type == license.CurrentEdition.Type;
        }

        public override string ToString()
        {
            return this.licenseKey;
        }

        #endregion

        #region properties

        /// <summary>
        /// The key can be replaced after construction, while the type keeps the value the
        /// constructor set.
        /// </summary>
        public string LicenseKey
        {
            get 
            { 
                return this.licenseKey; 
            }
            set 
            { 
                this.licenseKey = value; 
            }
        }
    
        public EditionType Type
        {
            get 
            { 
                return this.type; 
            }
        }

        /// <summary>
        /// True only for the Manager and Business editions.
        /// </summary>
        public bool AdminAllowed
        {
            get 
            { 
                if (this.type == EditionType.Manager
                    ||this.type== EditionType.Business)
                {
                    return true;
                }
                else
                {
                    return false; 
                }
            }
        }

        #endregion
    }
}
