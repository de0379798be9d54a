/*
 * Asks over the persistent server connection for the stored file size of one peer, whose id is
 * sent as UserUniqueId. The parsed Value attribute is then exposed through StoredFileSizeResponse.
 */
using System.Xml;

namespace WELVAVIA.X
{
    class GetStoredFileSize : PersistentServerConnection
    {
        ulong _peerUniqueId;
        ulong _storedFileSizeResponse;

        /// <summary>
        /// Stays zero until a successful reply is processed. ulong.Parse throws if Value is
        /// missing, negative or not a number.
        /// </summary>
        public ulong StoredFileSizeResponse
        {
            get { return _storedFileSizeResponse; }
        }

        public GetStoredFileSize (ServerConnection server, ulong peerUniqueId) : base(server)
        {
            _peerUniqueId = peerUniqueId;
        }
        ~GetStoredFileSize()
        {
        }

        public override void PopulateXmlRequest(System.Xml.XmlElement request)
        {
            request.SetAttribute("Command", "GetStoredFileSize");
            request.SetAttribute("UserUniqueId", _peerUniqueId.ToString());
        }

        public override void  ProcessXmlResponse(System.Xml.XmlElement response)
        {
            _storedFileSizeResponse = ulong.Parse(response.GetAttribute("Value"));
        }
    };
}
