/*
 * Sends a SetLicenseKey command that assigns a license key and expiry date to one user, and does
 * nothing with the response.
 */
using System.Xml;


namespace WELVAVIA.X
{
	class LicenseUser : PersistentServerConnection
	{
		private ulong _userUniqueId;
		private string _userLicenseKey;
		private string _expiryDate;

		public LicenseUser (ServerConnection serverConnection, ulong userUniqueId, string key, string expiryDate)
			: base (serverConnection)
		{
			_userUniqueId = userUniqueId;
			_userLicenseKey = key;
			_expiryDate = expiryDate;
		}

		~LicenseUser ()
		{
		}

		public override void PopulateXmlRequest (XmlElement request)
		{
			request.SetAttribute ("Command", "SetLicenseKey");
			request.SetAttribute ("UserUniqueId", _userUniqueId.ToString ());
			request.SetAttribute ("LicenseKey", _userLicenseKey);
			// The expiry date is passed through as the caller's string, so the caller must supply
			// the format the server expects.
			request.SetAttribute ("DateExpires", _expiryDate);				
		}
		
		/// <summary>
		/// Nothing local depends on this command succeeding.
		/// </summary>
		public override void ProcessXmlResponse (XmlElement response)
		{	
		}
	}
}
