/*
 * Sends an InviteUser command that carries one invitation's recipient, team, template, rights and
 * storage quota settings, then saves the invitation locally once the server responds.
 * InviteUserBase holds the request and response logic. InviteUserNew and InviteUserPersistent
 * differ only in the connection type they build on: one takes a string, the other an existing
 * ServerConnection. Both pass their calls straight through to that shared object.
 */
using System.Xml;

namespace WELVAVIA.X {
	/// <summary>
	/// Shared by both connection wrappers, which set its public fields in their constructors before
	/// any request is built.
	/// </summary>
	class InviteUserBase {
		public Invitation _invitation;
		public ulong _userUniqueId;
		
		public void PopulateXmlRequest (XmlElement request) {
			request.SetAttribute ("Command", "InviteUser");
			request.SetAttribute ("UserUniqueId", _userUniqueId.ToString ());
			request.SetAttribute ("Email", _invitation.RecipientEmail);
			request.SetAttribute ("EmailTeamName", _invitation.EmailTeamName);
			request.SetAttribute ("TeamUniqueId", _invitation.TeamUniqueId.ToString ());
			request.SetAttribute ("EmailTemplateFile", _invitation.EmailTemplate);
			request.SetAttribute ("CustomData", _invitation.CustomData);
			// Rights and SizeLimitAction are enums sent as their numeric values, so reordering or
			// renumbering either enum changes what the server receives.
			request.SetAttribute ("UserRights", ((int)_invitation.Rights).ToString());
			request.SetAttribute ("SizeLimit", _invitation.SizeLimit.ToString ());
			request.SetAttribute ("SizeUsed", _invitation.SizeUsed.ToString ());
			request.SetAttribute ("SizeWarningPercent", _invitation.SizeWarningPercent.ToString());
			request.SetAttribute ("SizeLimitAction", ((int)_invitation.SizeLimitAction).ToString());
		}
		
		public void ProcessXmlResponse (XmlElement response) {
			// The invitation is saved only after a response arrives, so a failed send leaves no
			// local record of it.
			_invitation.Save ();
		}
	}
	
	/// <summary>
	/// Builds on NewServerConnection, whose constructor takes a string, instead of reusing an
	/// existing ServerConnection.
	/// </summary>
	public class InviteUserNew : NewServerConnection {
		InviteUserBase _baseObject = new InviteUserBase();

		public InviteUserNew (Invitation invitation, string baseParameter, ulong userUniqueId) : base (baseParameter){
			_baseObject._invitation = invitation;
			_baseObject._userUniqueId = userUniqueId;
		}
		
		public override void PopulateXmlRequest (XmlElement request) {
			_baseObject.PopulateXmlRequest (request);
		}
		
		public override void ProcessXmlResponse (XmlElement response) {
			_baseObject.ProcessXmlResponse (response);
		}
	}
	
	public class InviteUserPersistent : PersistentServerConnection {
		InviteUserBase _baseObject = new InviteUserBase();

		public InviteUserPersistent (Invitation invitation, ServerConnection baseParameter, ulong userUniqueId) : base (baseParameter){
			_baseObject._invitation = invitation;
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
