/*
 * Sends a team's name, size limits, limit action and compressed custom data in an UpdateTeam
 * request under the acting user's id. It then saves the team locally after the response is
 * processed.
 */
using System.Xml;

namespace WELVAVIA.X
{
	//-----------------------------------------------------------------------------
	//
	class UpdateTeam : PersistentServerConnection
	{
		Team	_team;
		ulong	_userUniqueId;

		public UpdateTeam(Team team, ServerConnection serverConnection, ulong userUniqueId) : base(serverConnection)
		{
			_team = team;
			_userUniqueId = userUniqueId;
		}

		~UpdateTeam()
		{
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "UpdateTeam");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
			request.SetAttribute("TeamUniqueId", _team.UniqueId.ToString());
			request.SetAttribute("Team", _team.Name);
			request.SetAttribute("SizeLimit", _team.SizeLimit.ToString());
			request.SetAttribute("SizeWarning", _team.SizeWarning.ToString());
			request.SetAttribute("SizeWarningPercent", _team.SizeWarningPercent.ToString());
			// The limit action enum is sent as its integer value, and CustomData goes through
			// Utilities.CompressEncode before being set as an attribute.
			request.SetAttribute("SizeLimitAction", ((int)_team.SizeLimitAction).ToString());
			request.SetAttribute("CustomData", Utilities.CompressEncode(_team.CustomData));
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			// Timestamp the entry
			_team.Save();
		}
	}
	//-----------------------------------------------------------------------------
}
