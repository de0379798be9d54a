using System;
using System.Collections;

namespace WELVAVIA.Mac
{
	/// <summary>
	/// Equality and membership depend only on the license key, not on the edition type.
	/// </summary>
	public class NetworkPeerLicenseInfo
	{
		private string licenseKey;
		private EditionType type;

		public NetworkPeerLicenseInfo(LicenseInfo info)
		{
			licenseKey=info.LicenseKey;
			type=info.CurrentEdition.Type;
		}

		public NetworkPeerLicenseInfo(System.Xml.XmlNode node)
		{
			// The key attribute is required and throws if missing. A missing or unparsable type
			// attribute becomes EditionType.Unknown.
			licenseKey=node.Attributes.GetNamedItem("key").Value.ToString();
			try
			{
				string strType=node.Attributes.GetNamedItem("type").Value.ToString();
				type=(EditionType) Enum.Parse(typeof(EditionType), strType);
			}
			catch
			{
				type =EditionType.Unknown;
			}
		}

		/// <summary>
		/// Adds a new XmlNode to the given peerNode
		/// </summary>
		/// <param name="peerNode">Node which should get new Subnode</param>
		public void AppendToXml(System.Xml.XmlNode peerNode)
		{
			//add new license
			System.Xml.XmlElement newPeerElement = peerNode.OwnerDocument.CreateElement("license");
			
			//write values to license
			newPeerElement.SetAttribute("key",licenseKey);
			// Writes the enum name, which the XML constructor parses back with Enum.Parse.
			newPeerElement.SetAttribute("type",type.ToString());

            //attach license XmlNode to peer
            peerNode.AppendChild(newPeerElement);
		}

		public bool IsIncluded(ArrayList licenses)
		{
			foreach (NetworkPeerLicenseInfo item in licenses)
			{
				if (IsEqual(item))
					return true;
			}
			return false;
		}


		/// <summary>
		/// Returns true if two structures are equal
		/// </summary>
		/// <param name="license">License that should be compared with this license</param>
		/// <returns>true if equal</returns>
		public bool IsEqual(NetworkPeerLicenseInfo license)
		{
			if (licenseKey==license.licenseKey)
				return true;
			return false;
		}

		public string LicenseKey
		{
			get
			{
				return licenseKey;
			}
			set
			{
				licenseKey=value;
			}
		}

		public EditionType Type
		{
			get
			{
				return type;
			}
		}

		public bool AdminAllowed
		{
			get
			{
				// Only Manager and Business editions allow administration.
				if (type==EditionType.Manager || type==EditionType.Business)
					return true;
				return false;
			}
		}

		public override string ToString()
		{
			return licenseKey;
		}


	}
}
