/*
 * Sends a StuntResponse request that forwards an integer reply to a target peer id; the server's
 * response is not handled.
 */
using System.Xml;

namespace WELVAVIA.X
{
	//-----------------------------------------------------------------------------

	// This class represents a response sent through our server to a peer
	// that asked for a direct connection.
	//
	class StuntConnectionResponsePersistent : PersistentServerConnection
	{
		ulong					_targetUniqueId;
		int						_response;

		/// <summary>
		/// The response code is written with int.ToString, so its meaning is set entirely by the
		/// caller and passed on unchanged.
		/// </summary>
		public StuntConnectionResponsePersistent(ServerConnection baseParameter, ulong targetUniqueId, int response) : base(baseParameter)
		{
			_targetUniqueId = targetUniqueId;
			_response = response;
		}

		~StuntConnectionResponsePersistent()
		{
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "StuntResponse");
			request.SetAttribute("TargetPeerId", _targetUniqueId.ToString());
			request.SetAttribute("Response", _response.ToString());
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
		}
	}
	//-----------------------------------------------------------------------------
}
