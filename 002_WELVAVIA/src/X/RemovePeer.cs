using System.Xml;

namespace WELVAVIA.X
{
	//-----------------------------------------------------------------------------

	// This is a base class for all classes that represent an actual request to remove a 
	// peer / user from a team.
	//
	// It has all the actual logic for removing a peer.
	//
	class RemovePeerBase
	{
		public Team				_team;
		public ulong			_removePeerUniqueId;
		public WorkspaceManager	_workspaceManager;

		public RemovePeerBase()
		{
		}

		public void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "RemovePeer");
			// The sender is the local peer. The peer being removed travels in
			// RemovePeerPeerUniqueId.
			request.SetAttribute("UserUniqueId", _workspaceManager.LocalPeerUniqueId().ToString());
			request.SetAttribute("TeamUniqueId", _team.UniqueId.ToString());
			request.SetAttribute("RemovePeerUniqueId", _removePeerUniqueId.ToString());
		}

		public void ProcessXmlResponse(XmlElement response)
		{
			Peer			peer;

			// A peer not known locally is skipped. Only its membership in this one team is
			// dropped.
			if (_workspaceManager.GetPeer(out peer, _removePeerUniqueId)) {
				peer.RemoveFromTeam(_team.UniqueId);
			}
		}
	}
	//-----------------------------------------------------------------------------
	// This class wraps the base class and exposes the way of 
	// instantiating and usage (in our case it's just an initializer)
	//
	public class RemovePeerNew : NewServerConnection
	{
		RemovePeerBase			_baseObject = new RemovePeerBase();

		/// <summary>
		/// Unlike the persistent variant, this takes a string as the connection argument.
		/// </summary>
		public RemovePeerNew(Team team, string baseParameter, ulong peerUniqueId, WorkspaceManager workspaceManager) : base(baseParameter)
		{
			_baseObject._team = team;
			_baseObject._removePeerUniqueId = peerUniqueId;
			_baseObject._workspaceManager = workspaceManager;
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			_baseObject.PopulateXmlRequest(request);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_baseObject.ProcessXmlResponse(response);
		}
	}
	//-----------------------------------------------------------------------------
	// Same for the "Persistent" server connection.
	//
	public class RemovePeerPersistent : PersistentServerConnection
	{
		RemovePeerBase			_baseObject = new RemovePeerBase();

		public RemovePeerPersistent(Team team, ServerConnection baseParameter, ulong peerUniqueId, WorkspaceManager workspaceManager) : base(baseParameter)
		{
			_baseObject._team = team;
			_baseObject._removePeerUniqueId = peerUniqueId;
			_baseObject._workspaceManager = workspaceManager;
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			_baseObject.PopulateXmlRequest(request);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_baseObject.ProcessXmlResponse(response);
		}
	}
	//-----------------------------------------------------------------------------
}
