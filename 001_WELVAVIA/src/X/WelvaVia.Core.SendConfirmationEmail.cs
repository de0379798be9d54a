/*
 * Sends a SendConfirmationEmail command for one user, identified by id only, and ignores the
 * response. SendConfirmationEmailBase builds the request. SendConfirmationEmailNew and
 * SendConfirmationEmailPersistent differ only in their base connection, a string or an existing
 * ServerConnection, and forward both calls to that object.
 */
using System.Security.Cryptography;
using System.Xml;

namespace WELVAVIA.X {
	/// <summary>
	/// The only state is the user id, which each wrapper's constructor sets.
	/// </summary>
	class SendConfirmationEmailBase {	
		public ulong _userUniqueId;	
		public void PopulateXmlRequest (XmlElement request) {
			request.SetAttribute ("Command", "SendConfirmationEmail");
			request.SetAttribute ("UserUniqueId", _userUniqueId.ToString ());
		}
		
		/// <summary>
		/// Nothing is stored or updated locally when the server answers.
		/// </summary>
		public void ProcessXmlResponse (XmlElement response) {
		}
	}
	
	/// <summary>
	/// Wrapper over a connection built from a string.
	/// </summary>
	public class SendConfirmationEmailNew : NewServerConnection {
		SendConfirmationEmailBase _baseObject = new SendConfirmationEmailBase();
		
		public SendConfirmationEmailNew (string baseParameter, ulong userUniqueId) : base (baseParameter){
			_baseObject._userUniqueId = userUniqueId;
		}
		
		public override void PopulateXmlRequest (XmlElement request) {
			_baseObject.PopulateXmlRequest (request);
		}
		
		public override void ProcessXmlResponse (XmlElement response) {
			_baseObject.ProcessXmlResponse (response);
		}
	}
	
	/// <summary>
	/// Wrapper over an existing ServerConnection. Its request is the same as the string-based
	/// variant's.
	/// </summary>
	public class SendConfirmationEmailPersistent : PersistentServerConnection {
		SendConfirmationEmailBase _baseObject = new SendConfirmationEmailBase();
		
		public SendConfirmationEmailPersistent (ServerConnection baseParameter, ulong userUniqueId) : base (baseParameter){
			_baseObject._userUniqueId = userUniqueId;
		}
		
		public override void PopulateXmlRequest (XmlElement request) {
			_baseObject.PopulateXmlRequest (request);
		}
		
		public override void ProcessXmlResponse (XmlElement response) {
			_baseObject.ProcessXmlResponse (response);
		}
	}
}
