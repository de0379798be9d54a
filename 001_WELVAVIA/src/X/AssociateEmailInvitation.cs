/*
 * Sends an AssociateEmailInvitation command for one user and one invite over the shared persistent
 * server connection. A successful reply's team details are copied into the caller's Invitation
 * object, which is then marked as received.
 */
using System;
using System.Xml;

namespace WELVAVIA.X
{
    class AssociateEmailInvitation : PersistentServerConnection
    {
        Invitation _invitation;
        ulong _userUniqueId;

        public AssociateEmailInvitation(Invitation invitation, ServerConnection baseParameter, ulong userUniqueId) : base (baseParameter)
        {
            _invitation = invitation;
            _userUniqueId = userUniqueId;
        }
        ~AssociateEmailInvitation()
        {
        }

        /// <summary>
        /// Only the user id and the invite id are written here; the base class adds the RequestId
        /// and wraps the element in the outer XML tags.
        /// </summary>
        public override void PopulateXmlRequest(System.Xml.XmlElement request)
        {
            request.SetAttribute("Command", "AssociateEmailInvitation");
            request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
            request.SetAttribute("InviteId", _invitation.InviteId.ToString());
        }

        /// <summary>
        /// The base class calls this only when Status is 1. The team custom data arrives encoded
        /// and is decoded here, and ulong.Parse throws if TeamUniqueId is missing or not a number.
        /// </summary>
        public override void ProcessXmlResponse(System.Xml.XmlElement response)
        {
            _invitation.TeamCustomData = WELVAVIA.X.Utilities.DecodeDecompress(response.GetAttribute("TeamCustomData"));
            _invitation.TeamName = response.GetAttribute("Team");
            _invitation.Type = InvitationType.InvitationTypeReceived;
            _invitation.TeamUniqueId = ulong.Parse(response.GetAttribute("TeamUniqueId"));
            _invitation.HostName = response.GetAttribute("HostUser");
        }
    };
}
