/*
 * Sends a SetAdditionalEmails command that attaches extra email addresses to an account identified
 * by its main email, and ignores the response.
 */
using System.Xml;

namespace WELVAVIA.X {
	class SetAdditionalEmails : PersistentServerConnection {
		private string _accountEmail;
		private string _additionalEmails;
		
		public SetAdditionalEmails (ServerConnection baseParameter, string email, string additionalEmails) : base (baseParameter){
			_accountEmail = email;
			_additionalEmails = additionalEmails;
		}
		
		~SetAdditionalEmails () {
		}
		
		public override void PopulateXmlRequest (XmlElement request) {
			request.SetAttribute ("Command", "SetAdditionalEmails");
			request.SetAttribute ("Email", _accountEmail);
			// The additional addresses go as one string exactly as the caller formatted them, so
			// any separator is up to the caller.
			request.SetAttribute ("AdditionalEmails", _additionalEmails);
		}
		
		public override void ProcessXmlResponse (XmlElement response) {
		}
	}
}
