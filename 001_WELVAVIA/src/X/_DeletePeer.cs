/*
 * Asks the server to delete one peer on behalf of a user through a DeletePeer request. Nothing in
 * the reply is read, so success or failure is known only from the error the connection base
 * records. DeletePeerBase holds the two ids, and the wrappers choose the connection type.
 */
using System;
using System.Xml;

namespace WELVAVIA.X
{
    class DeletePeerBase
    {
        public ulong _userUniqueId;
        public ulong _deletePeerUniqueId;

        /// <summary>
        /// The acting user's id and the id of the peer to delete are both written in decimal.
        /// </summary>
        public void PopulateXmlRequest(XmlElement request)
        {
            request.SetAttribute("Command", "DeletePeer");
            request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
            request.SetAttribute("DeletePeerUniqueId", _deletePeerUniqueId.ToString());
        }

        public void ProcessXmlResponse(XmlElement response)
        {
        }
    }

    public class DeletePeerNew : NewServerConnection
    {
        DeletePeerBase _baseObject = new DeletePeerBase();
        /// <summary>
        /// The argument order (public key, user id, deleted peer id) matches the two-extra-argument
        /// Create overload, which adds no local peer id of its own.
        /// </summary>
        public DeletePeerNew(String baseParameter, ulong userUniqueId, ulong deletedPeerUniqueId)
            : base(baseParameter)
        {
            _baseObject._userUniqueId = userUniqueId;
            _baseObject._deletePeerUniqueId = deletedPeerUniqueId;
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

    public class DeletePeerPersistent : PersistentServerConnection
    {
        DeletePeerBase _baseObject = new DeletePeerBase();
        /// <summary>
        /// Takes the shared ServerConnection first, then the same two ids in the same order.
        /// </summary>
        public DeletePeerPersistent(ServerConnection baseParameter, ulong userUniqueId, ulong deletedPeerUniqueId)
            : base(baseParameter)
        {
            _baseObject._userUniqueId = userUniqueId;
            _baseObject._deletePeerUniqueId = deletedPeerUniqueId;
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
}
