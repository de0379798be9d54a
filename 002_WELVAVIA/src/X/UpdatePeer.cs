/*
 * Sends a peer's id and custom data in an UpdatePeer request, then saves the peer locally once the
 * response is processed.
 */
using System.Xml;

namespace WELVAVIA.X
{
	//-----------------------------------------------------------------------------
	//
	class UpdatePeer : PersistentServerConnection
	{
		Peer	_peer;
		EventManager	_eventManager;

		/// <summary>
		/// The connection comes from the event manager's Server, so eventManager must not be null
		/// when this is constructed.
		/// </summary>
		public UpdatePeer(Peer peer, EventManager eventManager) : base(eventManager.Server)
		{
			_eventManager = eventManager;
			_peer = peer;
		}

		~UpdatePeer()
		{
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "UpdatePeer");
			request.SetAttribute("UserUniqueId", _peer.UniqueId.ToString());
			request.SetAttribute("CustomData", _peer.CustomData);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			// Timestamp the entry
			_peer.Save(true);
		}
	}
	//-----------------------------------------------------------------------------
}
