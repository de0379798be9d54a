/*
 * Sends a SetRights command that changes the rights of a user, identified by email, within a team,
 * and ignores the response.
 */
using System.Xml;

namespace WELVAVIA.X {
	/// <summary>
	/// The type parameter only restricts what kind of ServerConnection the constructor accepts.
	/// </summary>
	public class SetRights <TBaseClassParameter> : PersistentServerConnection where TBaseClassParameter : ServerConnection {
		private ulong _team;
		private ulong _userUniqueId;
		private string _email;
		private UserRights _newRights;

		public SetRights (ulong team, TBaseClassParameter baseParameter, string email, UserRights newRights, ulong userUniqueId) : base (baseParameter){
			_team = team;
			_userUniqueId = userUniqueId;
			_email = email;
			_newRights = newRights;
		}
		
		~SetRights () {
		}
		
		public override void PopulateXmlRequest (XmlElement request) {
			request.SetAttribute ("Command", "SetRights");
			request.SetAttribute ("UserUniqueId", _userUniqueId.ToString ());
			request.SetAttribute ("TeamUniqueId", _team.ToString ());
			request.SetAttribute ("Email", _email);
			// The rights enum is sent as its integer value, so the enum's numbering must match the
			// server's.
			request.SetAttribute ("Rights", ((int)_newRights).ToString ());
		}
		
		public override void ProcessXmlResponse (XmlElement response) {	
		}
	}
}
