using System.Xml;

namespace WELVAVIA.X {
	class UpdatePeer : PersistentServerConnection {
		
		private Peer _peer;
		private EventManager _eventManager;
		
		/// <summary>
		/// The connection is taken from the event manager's Server, so the event manager must
		/// already hold one.
		/// </summary>
		public UpdatePeer(Peer peer, EventManager eventManager) :  base (eventManager.Server) {
			_eventManager = eventManager;
			_peer = peer;
		}
		
		~UpdatePeer() {
		}
		
		/// <summary>
		/// Sends the peer's custom data to the server, then saves the peer locally once the server
		/// has responded.
		/// </summary>
		public override void PopulateXmlRequest (XmlElement request) {
			request.SetAttribute ("Command", "UpdatePeer");
			request.SetAttribute ("UserUniqueId", _peer.UniqueId.ToString ());
			request.SetAttribute ("CustomData", _peer.CustomData);
		}
		
		public override void ProcessXmlResponse (XmlElement response) {
			// The local save waits for the response, so a failed request leaves the local peer
			// unsaved.
			_peer.Save (true);
		}
	}
}
