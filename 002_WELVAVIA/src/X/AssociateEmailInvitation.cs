/*
 * Sends an "AssociateEmailInvitation" request for a user and invitation over an existing
 * connection. On success it writes the team details returned by the server into the Invitation
 * given to the constructor.
 */
using System;
using System.Xml;

namespace WELVAVIA.X
{
	class AssociateEmailInvitation : PersistentServerConnection
	{
		private Invitation _invitation;
		private ulong _userUniqueId;

		#region ClassCode
		
		public AssociateEmailInvitation(Invitation invitation, ServerConnection baseParameter, ulong userUniqueId)
			: base(baseParameter)
		{
			_invitation = invitation;
			_userUniqueId = userUniqueId;
		}
		
		~AssociateEmailInvitation()
		{
		}
		#endregion
		
		#region ServerConnectionMethods

		public override void PopulateXmlRequest( XmlElement request)
		{
			request.SetAttribute("Command", "AssociateEmailInvitation");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
			request.SetAttribute("InviteId", _invitation.InviteId.ToString());
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			// Team custom data arrives compressed and encoded and is stored decoded. The
			// invitation is then marked as received, whatever its earlier type.
			_invitation.TeamCustomData = Utilities.DecodeDecompress(response.GetAttribute("TeamCustomData"));
			_invitation.TeamName = response.GetAttribute("Team");
			_invitation.Type = InvitationType.InvitationTypeReceived;
			// UInt64.Parse throws if TeamUniqueId is missing or not numeric, leaving HostName
			// unset.
			_invitation.TeamUniqueId = UInt64.Parse(response.GetAttribute("TeamUniqueId"));
			_invitation.HostName = response.GetAttribute("HostUser");
		}
		#endregion
	}
}
