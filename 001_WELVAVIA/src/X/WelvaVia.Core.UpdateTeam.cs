/*
 * Sends an UpdateTeam command with a team's name, storage limits and custom data for the acting
 * user, then saves the team locally after the response.
 */
using System.Xml;

namespace WELVAVIA.X{
	class UpdateTeam : PersistentServerConnection {
		
		private Team _team;
		private ulong _userUniqueId;

		public UpdateTeam (Team team, ServerConnection serverConnection, ulong userUniqueId) : base (serverConnection) {
			_team = team;
			_userUniqueId = userUniqueId;
		}
		
		~UpdateTeam () {
		}
		
		public override void PopulateXmlRequest (XmlElement request) {
			request.SetAttribute ("Command", "UpdateTeam");
			request.SetAttribute ("UserUniqueId", _userUniqueId.ToString ());
			request.SetAttribute ("TeamUniqueId", _team.UniqueId.ToString ());
			request.SetAttribute ("Team", _team.Name);
			request.SetAttribute ("SizeLimit", _team.SizeLimit.ToString());
			request.SetAttribute ("SizeWarning", _team.SizeWarning.ToString ());
			request.SetAttribute ("SizeWarningPercent", _team.SizeWarningPercent.ToString());
			// The enum is sent as its integer value.
			request.SetAttribute ("SizeLimitAction", ((int)_team.SizeLimitAction).ToString());
			// The custom data passes through Utilities.CompressEncode first, unlike UpdatePeer and
			// UpdateTeamPeer, which send theirs unchanged.
			request.SetAttribute ("CustomData", Utilities.CompressEncode(_team.CustomData));
		}
		
		public override void ProcessXmlResponse (XmlElement response) {
			// The local save happens only once the server has answered.
			_team.Save ();
		}
	}
}
