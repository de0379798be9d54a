/*
 * Sends an UpdateTeamPeer request carrying a team membership's peer id, team id and raw custom
 * data under the acting user's id. It then saves that membership record after the response is
 * processed.
 */
using System.Xml;

namespace WELVAVIA.X
{
	//-----------------------------------------------------------------------------
	//
	class UpdateTeamPeer : PersistentServerConnection
	{
		TeamPeer		_teamPeer;
		ulong			_userUniqueId;

		public UpdateTeamPeer(TeamPeer teamPeer, ServerConnection serverConnection, ulong userUniqueId) : base(serverConnection)
		{
			_teamPeer = teamPeer;
			_userUniqueId = userUniqueId;
		}

		~UpdateTeamPeer()
		{
		}

		/// <summary>
		/// The peer and team ids come from the TeamPeer itself, while userUniqueId is passed
		/// separately, so the two may name different users.
		/// </summary>
		public override void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "UpdateTeamPeer");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
			request.SetAttribute("PeerUniqueId", _teamPeer.PeerUniqueId.ToString());
			request.SetAttribute("TeamUniqueId", _teamPeer.TeamUniqueId.ToString());
			request.SetAttribute("CustomData", _teamPeer.CustomData);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			// Timestamp the entry
			_teamPeer.Save();
		}
	}
	//-----------------------------------------------------------------------------
}
