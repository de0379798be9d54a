/*
 * Answers a team invitation with accept or decline. AcceptInviteBase holds the request fields and
 * the reply handling. The two thin wrappers forward to it, so the same logic runs over either a
 * fresh connection or the persistent one.
 */
using System;
using System.Net.Sockets;
using System.Xml;

namespace WELVAVIA.X

{
    class AcceptInviteBase
    {
        public Team _team;
        public ulong _userUniqueId;
        public bool _accept;

        /// <summary>
        /// AcceptInvitation is written as 1 or 0, together with the team's current unique id and
        /// its peer custom data.
        /// </summary>
        public void PopulateXmlRequest(XmlElement request)
        {
            request.SetAttribute("Command", "InviteResponse");
            request.SetAttribute("AcceptInvitation", _accept?"1":"0");
            request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
            request.SetAttribute("TeamUniqueId", _team.UniqueId.ToString());
            request.SetAttribute("TeamPeerCustomData", _team.TeamPeerCustomData);
        }

        /// <summary>
        /// Only an acceptance updates the team, by passing it the TeamUniqueId from the reply. A
        /// decline ignores the reply body.
        /// </summary>
        public void ProcessXmlResponse(XmlElement response)
        {
            if (_accept)
            {
                _team.OnAcceptSuccess(ulong.Parse(response.GetAttribute("TeamUniqueId")));
            }
        }
    }

    public class AcceptInviteNew : NewServerConnection
    {
        AcceptInviteBase _baseObject = new AcceptInviteBase();
        /// <summary>
        /// The base receives only the public key, so Send gets a null second key for this request.
        /// </summary>
        public AcceptInviteNew (Team team, String baseParameter, ulong userUniqueId, Boolean accept) : base (baseParameter) 
        {
            _baseObject._team = team;
            _baseObject._userUniqueId = userUniqueId;
            _baseObject._accept = accept;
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

    public class AcceptInvitePersistent : PersistentServerConnection
    {
        AcceptInviteBase _baseObject = new AcceptInviteBase();
        /// <summary>
        /// Takes the same team, user id and accept flag as the new-connection wrapper, with the
        /// shared ServerConnection in place of a key.
        /// </summary>
        public AcceptInvitePersistent (Team team, ServerConnection baseParameter, ulong userUniqueId, Boolean accept) : base (baseParameter) 
        {
            _baseObject._team = team;
            _baseObject._userUniqueId = userUniqueId;
            _baseObject._accept = accept;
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
