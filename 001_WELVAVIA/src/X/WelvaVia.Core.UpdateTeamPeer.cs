/*
 * Sends an UpdateTeamPeer command with the custom data of one peer's membership in one team, then
 * saves that membership locally after the response.
 */
using System.Xml;


namespace WELVAVIA.X{
	class UpdateTeamPeer : PersistentServerConnection {
		private TeamPeer _teamPeer;
		private ulong _userUniqueId;
		
		public UpdateTeamPeer (TeamPeer teamPeer, ServerConnection serverConnection, ulong userUniqueId) : base (serverConnection) {
			_teamPeer = teamPeer;
			_userUniqueId = userUniqueId;
		}
		
		~UpdateTeamPeer () {
		}
		
		public override void PopulateXmlRequest (XmlElement request) {
			request.SetAttribute ("Command", "UpdateTeamPeer");
			request.SetAttribute ("UserUniqueId", _userUniqueId.ToString ());
			request.SetAttribute ("PeerUniqueId", _teamPeer.PeerUniqueId.ToString ());
			request.SetAttribute ("TeamUniqueId", _teamPeer.TeamUniqueId.ToString ());
			// The custom data is sent as stored, with no encoding step.
			request.SetAttribute ("CustomData", _teamPeer.CustomData);
		}
		
		public override void ProcessXmlResponse (XmlElement response) {
			// Saving after the response keeps the local copy unchanged when the request does not
			// complete.
			_teamPeer.Save ();
		}
	}
}
