/*
 * Sends a team invitation to an email address and saves the Invitation locally once the server
 * accepts it. InviteUserBase maps the invitation's fields to "InviteUser" request attributes. Its
 * response handler only calls Save, so nothing from the reply is read. InviteUserNew uses a new
 * connection keyed by the server public key and InviteUserPersistent an existing ServerConnection;
 * both forward the two calls unchanged.
 */
using System.Xml;

namespace WELVAVIA.X
{
	class InviteUserBase
	{
		public Invitation _invitation;
		public ulong _userUniqueId;
		#region ClassCode
		
		public InviteUserBase()
		{
		}
		#endregion

		#region ServerConnectionMethods

		public void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "InviteUser");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
			request.SetAttribute("Email", _invitation.RecipientEmail);
			request.SetAttribute("EmailTeamName", _invitation.EmailTeamName);
			request.SetAttribute("TeamUniqueId", _invitation.TeamUniqueId.ToString());
			request.SetAttribute("EmailTemplateFile", _invitation.EmailTemplate);
			// Sent as stored, without the CompressEncode step that CreateTeam applies to team
			// custom data.
			request.SetAttribute("CustomData", _invitation.CustomData);
			// Enum values such as Rights and SizeLimitAction are sent as their integer values.
			request.SetAttribute("UserRights", ((int)(_invitation.Rights)).ToString());
			request.SetAttribute("SizeLimit", _invitation.SizeLimit.ToString());
			request.SetAttribute("SizeUsed", _invitation.SizeUsed.ToString());
			request.SetAttribute("SizeWarningPercent", _invitation.SizeWarningPercent.ToString());
			request.SetAttribute("SizeLimitAction", ((int)(_invitation.SizeLimitAction)).ToString());
		}

		public void ProcessXmlResponse(XmlElement response)
		{
			// Reached only after a Status of 1, so a rejected invitation is never saved.
			_invitation.Save();
		}
		#endregion
	}

	public class InviteUserNew : NewServerConnection
	{
		private InviteUserBase _baseObject = new InviteUserBase();
		#region ClassCode
		
		/// <summary>
		/// Parameters (Invitation, server key, user id) match the entity overload of
		/// ServerCommand.Create.
		/// </summary>
		public InviteUserNew(Invitation invitation, string baseParameter, ulong userUniqueId)
			: base(baseParameter)
		{
			this._baseObject._invitation = invitation;
			this._baseObject._userUniqueId = userUniqueId;
		}

		#endregion
		
		#region ServerConnectionMethods

		public override void PopulateXmlRequest( XmlElement request)
		{
			_baseObject.PopulateXmlRequest(request);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_baseObject.ProcessXmlResponse(response);
		}
		#endregion
	}

	public class InviteUserPersistent : PersistentServerConnection
	{
		private InviteUserBase _baseObject = new InviteUserBase();
		#region ClassCode
		public InviteUserPersistent(Invitation invitation, ServerConnection baseParameter, ulong userUniqueId)
			: base(baseParameter)
		{
			this._baseObject._invitation = invitation;
			this._baseObject._userUniqueId = userUniqueId;
		}

		#endregion
		
		#region ServerConnectionMethods
		public override void PopulateXmlRequest( XmlElement request)
		{
			_baseObject.PopulateXmlRequest(request);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_baseObject.ProcessXmlResponse(response);
		}

		#endregion
	}
}
