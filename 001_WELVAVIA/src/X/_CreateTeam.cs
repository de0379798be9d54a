/*
 * Registers a new team with the server through an AddTeam request. CreateTeamBase writes the
 * team's name, compressed custom data, size limits and network type. On success it stores the
 * server-assigned id on the team and saves it. It then saves a TeamPeer record that gives the
 * creating user full access. The wrappers run this over a new or the persistent connection.
 */
using System;
using System.Net.Sockets;
using System.Xml;

namespace WELVAVIA.X

{
    public class CreateTeamBase
    {
        public Team _team;
        public ulong _userUniqueId;
        public void PopulateXmlRequest(XmlElement request)
        {
            request.SetAttribute("Command", "AddTeam");
            request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
            request.SetAttribute("Team", _team.Name);
            // Custom data is compressed and encoded before it is put in the attribute.
            request.SetAttribute("CustomData", Utilities.CompressEncode(_team.CustomData));
            request.SetAttribute("TeamUserCustomData", _team.TeamPeerCustomData);
            request.SetAttribute("SizeLimit", _team.SizeLimit.ToString());

            // An absolute SizeWarning takes priority, and the percentage is sent only when it is
            // zero. Exactly one of the two attributes appears.
            if (_team.SizeWarning != 0)
                request.SetAttribute("SizeWarning", _team.SizeWarning.ToString());
            else
                request.SetAttribute("SizeWarningPercent", _team.SizeWarningPercent.ToString());
            request.SetAttribute("SizeLimitAction", ((int)_team.SizeLimitAction).ToString());

            // NetworkType is 1 when WatchFolder is true and 2 otherwise.
            ulong networkType = 1;
            if (_team.WatchFolder == false)
                networkType = 2;

            request.SetAttribute("NetworkType", networkType.ToString());
        }

        public void ProcessXmlResponse(XmlElement response)
        {
            // Set first because both the team save and the TeamPeer record use this id.
            // ulong.Parse throws if UniqueId is missing or not a number.
            _team.UniqueId = ulong.Parse(response.GetAttribute("UniqueId"));
            _team.Save();
            TeamPeer t = new TeamPeer();
            t.TeamUniqueId = _team.UniqueId;
            t.PeerUniqueId = _userUniqueId;
            t.CustomData = _team.TeamPeerCustomData;
            t.Rights = UserRights.FullAccess;
            t.Save();
        }
    }

    public class CreateTeamNew : NewServerConnection
    {
        CreateTeamBase _teamBase = new CreateTeamBase();

        public CreateTeamNew (Team team, String baseParameter, ulong userUniqueId ) : base (baseParameter) 
        {
            _teamBase._team = team;
            _teamBase._userUniqueId = userUniqueId;
        }

        public override void PopulateXmlRequest(XmlElement request)
        {
            _teamBase.PopulateXmlRequest(request);
        }

        public override void ProcessXmlResponse(XmlElement response)
        {
            _teamBase.ProcessXmlResponse(response);
        }
    }

    public class CreateTeamPersistent : PersistentServerConnection
    {
        CreateTeamBase _teamBase = new CreateTeamBase();

        public CreateTeamPersistent (Team team, ServerConnection baseParameter, ulong userUniqueId) : base (baseParameter) 
        {
            _teamBase._team = team;
            _teamBase._userUniqueId = userUniqueId;

        }

        public override void PopulateXmlRequest(System.Xml.XmlElement request)
        {
            _teamBase.PopulateXmlRequest(request);
        }

        public override void ProcessXmlResponse(System.Xml.XmlElement response)
        {
            _teamBase.ProcessXmlResponse(response);
        }
    }
}
