/*
 * Sends a RemovePeer command that removes one peer from a team on the server's side, then removes
 * that peer from the team locally if it is known. RemovePeerBase holds the logic and the shared
 * fields. RemovePeerNew, built on a string, and RemovePeerPersistent, built on an existing
 * ServerConnection, only forward to it. The requesting user is the local peer reported by the
 * workspace manager, not an id passed in.
 */
using System.Xml;

namespace WELVAVIA.X {
	class RemovePeerBase {
		public Team _team;
		public ulong _removePeerUniqueId;
		public WorkspaceManager _workspaceManager;
		
		public void PopulateXmlRequest (XmlElement request) {
			request.SetAttribute ("Command", "RemovePeer");
			// The local peer id is read when the request is built, not when the object is
			// constructed.
			request.SetAttribute ("UserUniqueId", _workspaceManager.LocalPeerUniqueId ().ToString ());
			request.SetAttribute ("TeamUniqueId", _team.UniqueId.ToString ());
			request.SetAttribute ("RemovePeerUniqueId", _removePeerUniqueId.ToString ());
		}
		
		public void ProcessXmlResponse (XmlElement response) {
			Peer peer;
			
			// If the workspace manager does not know the peer, the server-side removal still
			// stands, but no local change is made.
			if (_workspaceManager.GetPeer (out peer, _removePeerUniqueId)) {
				peer.RemoveFromTeam (_team.UniqueId);
			}
		}
	}
	
	/// <summary>
	/// Connection variant whose base takes a string. Its constructor fills the shared object so
	/// that the forwarded calls have every field set.
	/// </summary>
	public class RemovePeerNew : NewServerConnection {
		RemovePeerBase _baseObject = new RemovePeerBase();

		public RemovePeerNew (Team team, string baseParameter, ulong peerUniqueId, WorkspaceManager workspaceManager) : base (baseParameter){
			_baseObject._team = team;
			_baseObject._removePeerUniqueId = peerUniqueId;
			_baseObject._workspaceManager = workspaceManager;
		}
		
		public override void PopulateXmlRequest (XmlElement request) {
			_baseObject.PopulateXmlRequest (request);
		}
		
		public override void ProcessXmlResponse (XmlElement response) {
			_baseObject.ProcessXmlResponse (response);
		}
	}
	
	public class RemovePeerPersistent : PersistentServerConnection {
		RemovePeerBase _baseObject = new RemovePeerBase();
		
		public RemovePeerPersistent (Team team, ServerConnection baseParameter, ulong peerUniqueId, WorkspaceManager workspaceManager) : base (baseParameter){
			_baseObject._team = team;
			_baseObject._removePeerUniqueId = peerUniqueId;
			_baseObject._workspaceManager = workspaceManager;
		}
		
		public override void PopulateXmlRequest (XmlElement request) {
			_baseObject.PopulateXmlRequest (request);
		}
		
		public override void ProcessXmlResponse (XmlElement response) {
			_baseObject.ProcessXmlResponse (response);
		}
	}
}
