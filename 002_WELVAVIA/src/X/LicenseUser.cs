/*
 * Builds a SetLicenseKey request that carries a user id, a license key and an expiry date as
 * attributes of the request element; the response is ignored, so nothing local changes after the
 * call.
 */
using System.Xml;

namespace WELVAVIA.X
{
	//-----------------------------------------------------------------------------

	// This class represents a request to our server to set a license 
	// for an invidiual user
	//
	internal class LicenseUser : PersistentServerConnection
	{
		ulong _userUniqueId;
		string _userLicenseKey;
		string _expiryDate;

		/// <summary>
		/// Values are kept as given and only written out when the request is populated; the expiry
		/// date is sent as the caller's string, unparsed.
		/// </summary>
		public LicenseUser(ServerConnection serverConnection, ulong userUniqueId, string key, string expiryDate) : base(serverConnection)
		{
			_userUniqueId = userUniqueId;
			_userLicenseKey = key;
			_expiryDate = expiryDate;
		}

		~LicenseUser()
		{
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "SetLicenseKey");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
			request.SetAttribute("LicenseKey", _userLicenseKey);
			request.SetAttribute("DateExpires", _expiryDate);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
		}
	}
	//-----------------------------------------------------------------------------
}
