/*
 * Answers a stunt request from another peer by sending a StuntResponse command with that peer's id
 * and a numeric response code, and ignores the server's reply.
 */
using System.Xml;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace WELVAVIA.X {
	class StuntConnectionResponsePersistent : PersistentServerConnection {
		private ulong _targetUniqueId;
		private int _response;
		
		public StuntConnectionResponsePersistent (ServerConnection baseParameter, ulong targetUniqueId, int response) : base (baseParameter){
			_targetUniqueId = targetUniqueId;
			_response = response;
		}
		
		~StuntConnectionResponsePersistent () {
		}
		
		public override void PopulateXmlRequest (XmlElement request) {
            request.SetAttribute ("Command", "StuntResponse");
            // No UserUniqueId is sent: the target peer and the response code are the only data
            // besides the command name.
            request.SetAttribute ("TargetPeerId", _targetUniqueId.ToString ());
            request.SetAttribute ("Response", _response.ToString ());
		}
		
		public override void ProcessXmlResponse (XmlElement response) {
		}
	}
}
