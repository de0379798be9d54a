/*
 * Builds a CheckInFiles request that lists each entry of the file-info dictionary as a FILE child
 * element, with its id, modified date, checksum and size, and sends it over the persistent
 * connection. AsyncExecute stores a completion delegate before sending. When the reply arrives,
 * the whole response element is kept as XML text and the delegate runs once.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Xml;

namespace WELVAVIA.X
{
    public class CheckIn<TBaseClassParameter> : PersistentServerConnection where TBaseClassParameter : ServerConnection
    {
        /// <summary>
        /// Only the values are written into the request, in the dictionary's enumeration order; the
        /// ulong keys are not sent.
        /// </summary>
        private Dictionary<ulong, HTTP_FILE_INFO> _fileInfos;
        private List<File> _files;
        private CheckInHandler _completion;
        private ulong _userUniqueId;
        private String _serverResponse;

        public CheckIn(TBaseClassParameter baseParameter, ulong userUniqueId) : base (baseParameter)
        {
            _userUniqueId = userUniqueId;
            _fileInfos = new Dictionary<ulong, HTTP_FILE_INFO>();
            _files = new List<File>();
        }
        ~CheckIn()
        {
        }

        /// <summary>
        /// The handler is stored before Execute so that it is already in place when
        /// ProcessXmlResponse runs.
        /// </summary>
        public void AsyncExecute(CheckInHandler f)
        {
            _completion = f;
            Execute();
        }

        public override void PopulateXmlRequest(System.Xml.XmlElement request)
        {
            request.SetAttribute("Command", "CheckInFiles");
            request.SetAttribute("UserUniqueId", _userUniqueId.ToString());

            foreach (KeyValuePair<ulong, HTTP_FILE_INFO> item in _fileInfos)
            {
                XmlElement child = request.OwnerDocument.CreateElement("FILE");
                child.SetAttribute("UniqueId", item.Value.UniqueId.ToString());
                child.SetAttribute("Date", item.Value.ModifiedDate.ToString());
                child.SetAttribute("CheckSum", item.Value.CheckSum);
                child.SetAttribute("Size", item.Value.FileSize.ToString());

                request.AppendChild (child);
            }
        }

        /// <summary>
        /// Runs only for a Status 1 reply. The handler is cleared after its call, so a later
        /// response does not run it again. GetServerResponse returns null until a successful reply
        /// has been processed.
        /// </summary>
        public override void  ProcessXmlResponse(System.Xml.XmlElement response)
        {
            _serverResponse = response.OuterXml;
            if (_completion !=null)
            {
                _completion();
                _completion = null;
            }
        }

        public String GetServerResponse()
        {
            return _serverResponse;
        }
    };


}
