/*
 * Asks the server to remove one peer on behalf of a user. DeletePeerBase only fills the
 * "DeletePeer" request with both ids. Its response handler reads nothing, so the outcome is
 * visible only through the connection's ServerError. DeletePeerNew uses a fresh connection and
 * DeletePeerPersistent an existing ServerConnection; both copy their arguments into the shared
 * object.
 */
using System.Xml;

namespace WELVAVIA.X
{
	class DeletePeerBase
	{
		/// <summary>
		/// The requesting user, as distinct from the peer being deleted.
		/// </summary>
		public ulong _userUniqueId;
		public ulong _deletePeerUniqueId;
		
		#region ClassCode
		
		public DeletePeerBase()
		{
		}
		#endregion
		
		#region ServerConnectionMethods

		public void PopulateXmlRequest( XmlElement request)
		{
			request.SetAttribute("Command", "DeletePeer");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
			request.SetAttribute("DeletePeerUniqueId", _deletePeerUniqueId.ToString());
		}

		/// <summary>
		/// The connection bases have already checked Status and set the error state before this is
		/// reached.
		/// </summary>
		public void ProcessXmlResponse(XmlElement response)
		{
			// Do nothing
		}
		#endregion
	}

	public class DeletePeerNew : NewServerConnection
	{
		private DeletePeerBase _baseObject = new DeletePeerBase();
		#region ClassCode
		
		/// <summary>
		/// Parameters (server key, user id, peer to delete) match the list built by
		/// ServerCommand.Create&lt;TNew, TPersistent, T1&gt;.
		/// </summary>
		public DeletePeerNew(string baseParameter, ulong userUniqueId, ulong deletedPeerUniqueId)
			: base(baseParameter)
		{
			this._baseObject._userUniqueId = userUniqueId;
			this._baseObject._deletePeerUniqueId = deletedPeerUniqueId;
		}

		#endregion
		
		#region ServerConnectionMethods

		public override void PopulateXmlRequest( XmlElement request)
		{
			_baseObject.PopulateXmlRequest(request);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_baseObject.ProcessXmlResponse(response);
		}
		#endregion

	}

	public class DeletePeerPersistent : PersistentServerConnection
	{
		private DeletePeerBase _baseObject = new DeletePeerBase();
		#region ClassCode
		/// <summary>
		/// Matches the persistent branch of the same Create overload: server, local peer id, then
		/// the peer to delete.
		/// </summary>
		public DeletePeerPersistent(ServerConnection baseParameter, ulong userUniqueId, ulong deletedPeerUniqueId)
			: base(baseParameter)
		{
			this._baseObject._userUniqueId = userUniqueId;
			this._baseObject._deletePeerUniqueId = deletedPeerUniqueId;
		}

		#endregion
		
		#region ServerConnectionMethods

		public override void PopulateXmlRequest( XmlElement request)
		{
			_baseObject.PopulateXmlRequest(request);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_baseObject.ProcessXmlResponse(response);
		}
		#endregion
	}
}
