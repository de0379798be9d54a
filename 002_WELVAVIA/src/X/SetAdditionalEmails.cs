/*
 * Sends a SetAdditionalEmails request keyed by the account email, carrying the additional emails
 * as one string; no user id is sent and the response is ignored.
 */
using System.Xml;

namespace WELVAVIA.X
{
	//-----------------------------------------------------------------------------
	//
	class SetAdditionalEmails : PersistentServerConnection
	{
		string			_accountEmail;
		string			_additionalEmails;

		public SetAdditionalEmails(ServerConnection baseParameter, string email, string additionalEmails) : base(baseParameter)
		{
			_accountEmail = email;
			_additionalEmails = additionalEmails;
		}

		~SetAdditionalEmails()
		{
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "SetAdditionalEmails");
			request.SetAttribute("Email", _accountEmail);
			// The string is passed through unsplit, so any separator format is whatever the caller
			// used.
			request.SetAttribute("AdditionalEmails", _additionalEmails);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
		}
	}
	//-----------------------------------------------------------------------------
}
