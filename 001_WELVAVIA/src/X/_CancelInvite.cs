/*
 * Cancels a pending invitation identified by team id and email. CancelInvitationBase sends both
 * values. On success it looks up a copy of the matching invitation in the WorkspaceManager and
 * deletes it. The two wrappers supply either a fresh connection or the persistent one.
 */
using System;
using System.Xml;

namespace WELVAVIA.X

{
    class CancelInvitationBase
    {
        public ulong _teamUniqueId;
        public String _email;
        public WELVAVIA.X.WorkspaceManager _workspaceManager;

        public void PopulateXmlRequest(XmlElement request)
        {
            request.SetAttribute("Command", "CancelInvitation");
            request.SetAttribute("TeamUniqueId", _teamUniqueId.ToString());
            request.SetAttribute("Email", _email);
        }

         /// <summary>
         /// Deletes locally only when Status is 1 and GetInvitationCopy finds an invitation for
         /// this team and email. Otherwise nothing changes.
         /// </summary>
         public void ProcessXmlResponse(XmlElement response)
        {
            long status = long.Parse(response.GetAttribute("Status"));

            Invitation invitation;
            if (status == 1)
            {
                if (_workspaceManager.GetInvitationCopy(out invitation, _teamUniqueId, _email))
                {
                    invitation.Delete(true);
                }
            }
        }
    }

    public class CancelInviteNew : NewServerConnection
    {
        CancelInvitationBase _baseObject = new CancelInvitationBase();
        /// <summary>
        /// The argument order (public key, team id, email, manager) fits the Create overload with
        /// three extra arguments.
        /// </summary>
        public CancelInviteNew (String baseParameter, ulong teamUniqueId, String email, WorkspaceManager workspaceManager) : base (baseParameter)
        {
            _baseObject._teamUniqueId = teamUniqueId;
            _baseObject._email = email;
            _baseObject._workspaceManager = workspaceManager;
        }

       public override void PopulateXmlRequest(XmlElement request)
        {
            _baseObject.PopulateXmlRequest(request);
        }

        public override void ProcessXmlResponse(XmlElement response)
        {
            _baseObject.ProcessXmlResponse(response);
        }
    }

    public class CancelInvitePersistent : PersistentServerConnection
    {
        CancelInvitationBase _baseObject = new CancelInvitationBase();
        /// <summary>
        /// Same order as the new-connection wrapper, with the shared ServerConnection first.
        /// </summary>
        public CancelInvitePersistent (ServerConnection baseParameter, ulong teamUniqueId, String email, WorkspaceManager workspaceManager) : base (baseParameter) 
        {
            _baseObject._teamUniqueId = teamUniqueId;
            _baseObject._email = email;
            _baseObject._workspaceManager = workspaceManager;
        }

        public override void PopulateXmlRequest(System.Xml.XmlElement request)
        {
            _baseObject.PopulateXmlRequest(request);
        }

        public override void ProcessXmlResponse(XmlElement response)
        {
            _baseObject.ProcessXmlResponse(response);
        }
    }
}
