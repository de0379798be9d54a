/*
 * Builds and reads the XML exchange that answers a team invitation. AcceptInviteBase holds the
 * team, the user id and the accept flag. It writes them as attributes of an InviteResponse
 * request, and on the reply it passes the server's team id to the team, but only when the
 * invitation was accepted. AcceptInviteNew and AcceptInvitePersistent hand this work to their own
 * AcceptInviteBase. They differ only in the connection class they extend and what they pass to it,
 * and each constructor fills the base fields before any request is populated.
 */
using System.Xml;

namespace WELVAVIA.X
{
    internal class AcceptInviteBase
    {
        public Team _team;
        public ulong _userUniqueId;
        public bool _accept;

        public AcceptInviteBase()
        {
        }

        public void PopulateXmlRequest(XmlElement request)
        {
            request.SetAttribute("Command", "InviteResponse");
            // The accept flag goes on the wire as the text 1 or 0, not as true or false.
            request.SetAttribute("AcceptInvitation", _accept == true ? "1" : "0");
            request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
            // _team must be set before this runs, since its UniqueId and TeamPeerCustomData are
            // read here.
            request.SetAttribute("TeamUniqueId", _team.UniqueId.ToString());
            request.SetAttribute("TeamPeerCustomData", _team.TeamPeerCustomData);
        }

        public void ProcessXmlResponse(XmlElement response)
        {
            // A declined invite leaves the team untouched. On accept, ulong.Parse throws if the
            // reply has no numeric TeamUniqueId attribute.
            if (_accept == true)
                _team.OnAcceptSuccess(ulong.Parse(response.GetAttribute("TeamUniqueId")));
        }
    }

    public class AcceptInviteNew : NewServerConnection
    {
        AcceptInviteBase _baseObject = new AcceptInviteBase();

        public AcceptInviteNew(Team team, string baseParameter, ulong userUniqueId, bool accept)
            : base(baseParameter)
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

        public AcceptInvitePersistent(Team team, ServerConnection baseParameter, ulong userUniqueId, bool accept)
            : base(baseParameter)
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
}
