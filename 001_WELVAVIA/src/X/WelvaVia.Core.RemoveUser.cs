using System.Xml;

namespace WELVAVIA.X {
	/// <summary>
	/// Sends a RemoveUser command that removes a user, identified by email, from a team on behalf
	/// of the given user. Nothing is done with the response.
	/// </summary>
	class RemoveUser : PersistentServerConnection {
		private ulong _team;
		private ulong _userUniqueId;
		private string _removeEmail;
		
		public RemoveUser (ulong team, ServerConnection baseParameter, string removeEmail, ulong userUniqueId) : base (baseParameter){
			_team = team;
			_userUniqueId = userUniqueId;
			_removeEmail = removeEmail;
		}
		
		~RemoveUser () {
		}
		
		public override void PopulateXmlRequest (XmlElement request) {
			request.SetAttribute ("Command", "RemoveUser");
			request.SetAttribute ("UserUniqueId", _userUniqueId.ToString ());
			request.SetAttribute ("TeamUniqueId", _team.ToString ());
			// The user being removed is identified by email, unlike the acting user, which is
			// identified by numeric id.
			request.SetAttribute ("Email", _removeEmail);
		}
		
		public override void ProcessXmlResponse (XmlElement response) {
		}
	}
}
