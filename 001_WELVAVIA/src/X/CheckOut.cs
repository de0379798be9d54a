/*
 * Sends a CheckOutFiles command over the persistent server connection, carrying file and folder id
 * lists as strings that are passed through unchanged. AsyncExecute registers a one-shot handler.
 * The reply's outer XML is saved, and the same two id strings are handed back to the handler.
 */
using System;
using System.Xml;

namespace WELVAVIA.X
{
    public class CheckOut<TBaseClassParameter> : PersistentServerConnection where TBaseClassParameter : ServerConnection
    {
        private CheckOutHandler _completion;
        private ulong _userUniqueId;
        private String _hexFileUniqueIds;
        private String _hexFolderUniqueIds;
        private String _serverResponse;

        /// <summary>
        /// The constraint on TBaseClassParameter makes the cast to ServerConnection always valid
        /// for the base constructor.
        /// </summary>
        public CheckOut(String hexFiles, String hexFolders, TBaseClassParameter baseParameter, ulong userUniqueId)
            : base((WELVAVIA.X.ServerConnection)baseParameter)
        {
            _hexFileUniqueIds = hexFiles;
            _hexFolderUniqueIds = hexFolders;
            _userUniqueId = userUniqueId;
        }
        ~CheckOut()
        {
        }

        public void AsyncExecute(CheckOutHandler f)
        {
            _completion = f;
            Execute();
        }

        public override void PopulateXmlRequest(System.Xml.XmlElement request)
        {
            request.SetAttribute("Command", "CheckOutFiles");
            request.SetAttribute("UserUniqueId", _userUniqueId.ToString());

            request.SetAttribute("Files", _hexFileUniqueIds);
            request.SetAttribute("Folders", _hexFolderUniqueIds);
        }

        /// <summary>
        /// Runs only for a Status 1 reply, and the handler is cleared after its single call. Until
        /// then GetServerResponse returns null.
        /// </summary>
        public override void ProcessXmlResponse(System.Xml.XmlElement response)
        {
            _serverResponse = response.OuterXml;
            if (_completion != null)
            {
                _completion(_hexFileUniqueIds, _hexFolderUniqueIds);
                _completion = null;
            }
        }

        public String GetServerResponse()
        {
            return _serverResponse;
        }
    };

}
