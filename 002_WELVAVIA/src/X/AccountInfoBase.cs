/*
 * Builds and reads the "GetTeamsAndDevices" request for both account-info commands. Each wrapper
 * fills the public fields and forwards its calls here. The stored response text is what
 * GetResponse later returns.
 */
using System.Xml;

namespace WELVAVIA.X
{
	class AccountInfoBase
	{
		public string _serverResponse;

		public ulong _userUniqueId;
		public string _userEmail;
		public string _password;
		public bool _returnCustomData;
		public bool _returnInvitationUsers;

		#region ClassCode
		
		public AccountInfoBase()
		{
		}
		#endregion

		#region ServerConnectionMethods
		public void PopulateXmlRequest( XmlElement request)
		{
			request.SetAttribute("Command", "GetTeamsAndDevices");

			// A non-zero id selects the id-based form, which sends no Password. Zero, which
			// AccountInfoNew always sets, sends the email and password instead.
			if( _userUniqueId != 0)
			{
				request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
				request.SetAttribute("Email", _userEmail);
				request.SetAttribute("ReturnCustomData", _returnCustomData ? "1" : "0");
				request.SetAttribute("ReturnInvitedTeamUsers", _returnInvitationUsers ? "1" : "0");
			}
			else
			{
				request.SetAttribute("Email", _userEmail);
				request.SetAttribute("Password", _password);
				request.SetAttribute("ReturnCustomData", _returnCustomData ? "1" : "0");
				request.SetAttribute("ReturnInvitedTeamUsers", _returnInvitationUsers ? "1" : "0");
			}

		}

		public void ProcessXmlResponse(XmlElement response)
		{
			// When custom data was requested, each TEAM child's CustomData is decoded in place.
			// Other children pass through unchanged.
			if (_returnCustomData)
			{
				XmlElement peerElement = (XmlElement)(response.FirstChild);
				while (peerElement != null)
				{
					if (peerElement.Name == "TEAM")
					{
						string byteXmlData = Utilities.DecodeDecompress(peerElement.GetAttribute("CustomData"));
						peerElement.SetAttribute("CustomData", byteXmlData);
					}
					peerElement = (XmlElement)(peerElement.NextSibling);
				}
			}

			// Stored after the rewrite, so GetResponse returns the decoded form. It stays null
			// until a successful response is processed.
			_serverResponse = response.OuterXml;
		}

		public string GetResponse()
		{

			return _serverResponse;
		}

		#endregion

	}
}
