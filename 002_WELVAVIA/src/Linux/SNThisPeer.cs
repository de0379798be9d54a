using System;
using System.IO;
using System.Xml;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// The identity of the local peer, kept in peer.snx:
	/// &lt;ThisPeerInfo expertMode useIntegrated userEmail userName userID peerName peerID
	/// p2pPeerID&gt; with a &lt;license key type/&gt; child once the license was saved to the
	/// peers. The attribute names follow the NetworkPeerInfo of SNNetworkPeer.
	/// </summary>
	public class SNThisPeer
	{
		private bool expertMode;
		private bool useIntegrated;
		private string userName = string.Empty;
		private string userID = string.Empty;
		private string peerName = string.Empty;
		private string peerID = string.Empty;
		private string emailAddress = string.Empty;
		private ulong p2pUniqueID;
		private NetworkPeerLicenseInfo licenseInfo;
		private bool isRegistered;

		/// <summary>
		/// Reads the peer file. A missing or unreadable file gives an unregistered peer with
		/// p2pPeerID 0, so the caller can try the backup or start the account setup.
		/// </summary>
		public SNThisPeer(string path)
		{
			if (!System.IO.File.Exists(path))
			{
				return;
			}

			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(path);
				XmlElement root = doc.DocumentElement;

				expertMode = bool.Parse(root.GetAttribute("expertMode"));
				useIntegrated = bool.Parse(root.GetAttribute("useIntegrated"));
				emailAddress = root.GetAttribute("userEmail");
				userName = root.GetAttribute("userName");
				userID = root.GetAttribute("userID");
				peerName = root.GetAttribute("peerName");
				peerID = root.GetAttribute("peerID");
				p2pPeerID = UInt64.Parse(root.GetAttribute("p2pPeerID"));

				XmlNode licenseNode = root.SelectSingleNode("license");
				if (licenseNode != null)
				{
					licenseInfo = new NetworkPeerLicenseInfo(licenseNode);
				}

				isRegistered = peerID != string.Empty;
			}
			catch (Exception ex)
			{
				AppManager.Instance.InfoLog.Write("Peer file " + path + " could not be read: " + ex.ToString(), true);
				p2pUniqueID = 0;
			}
		}

		public SNThisPeer(bool expertMode, bool useIntegrated, string userName, string userID, string peerName, string peerID, string emailAddress)
		{
			this.expertMode = expertMode;
			this.useIntegrated = useIntegrated;
			this.userName = userName;
			this.userID = userID;
			this.peerName = peerName;
			this.peerID = peerID;
			this.emailAddress = emailAddress;
			this.isRegistered = true;
		}

		/// <summary>
		/// Keeps the license the peers were told about and writes the peer file again.
		/// </summary>
		public void SetLicense(LicenseInfo info, string path)
		{
			licenseInfo = new NetworkPeerLicenseInfo(info);
			WriteToXmlFile(path);
		}

		public void WriteToXmlFile(string path)
		{
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));

			XmlElement root = doc.CreateElement("ThisPeerInfo");
			root.SetAttribute("expertMode", expertMode.ToString());
			root.SetAttribute("useIntegrated", useIntegrated.ToString());
			root.SetAttribute("userEmail", emailAddress);
			root.SetAttribute("userName", userName);
			root.SetAttribute("userID", userID);
			root.SetAttribute("peerName", peerName);
			root.SetAttribute("peerID", peerID);
			root.SetAttribute("p2pPeerID", p2pPeerID.ToString());
			doc.AppendChild(root);

			if (licenseInfo != null)
			{
				licenseInfo.AppendToXml(root);
			}

			doc.Save(path);
		}

		/// <summary>
		/// True once an account was set up on this computer: the peer file holds a peer ID.
		/// </summary>
		public bool IsRegistered
		{
			get { return isRegistered; }
		}

		public ulong p2pPeerID
		{
			get { return p2pUniqueID; }
			set { p2pUniqueID = value; }
		}

		public string PeerID
		{
			get { return peerID; }
		}

		public string PeerName
		{
			get { return peerName; }
		}

		public string UserName
		{
			get { return userName; }
		}

		public string UserID
		{
			get { return userID; }
		}

		public string EmailAddress
		{
			get { return emailAddress; }
		}

		/// <summary>
		/// The license last saved to the peers, or null before that.
		/// </summary>
		public NetworkPeerLicenseInfo LicenseInfo
		{
			get { return licenseInfo; }
		}
	}
}
