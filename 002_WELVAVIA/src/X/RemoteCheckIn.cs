/*
 * Asks the server to check in files on behalf of a user, adding one FILE child per FileInfos
 * entry. AsyncExecute records a parameterless handler and calls Execute. When the response is
 * processed, its outer XML is kept for GetServerResponse and the handler runs once.
 */
using System.Xml;
using System.Collections.Generic;

namespace WELVAVIA.X
{
	//-----------------------------------------------------------------------------

	// This class represents a request to check in a file on behalf of 
	// another user when that user is accessing his files remotely (on the web)
	//
	public class RemoteCheckIn<TBaseClassParameter> : PersistentServerConnection
	where TBaseClassParameter : ServerConnection
	{
		/// <summary>
		/// Only each value's UniqueId is sent; the dictionary keys are not written.
		/// </summary>
		public Dictionary<ulong, HTTP_FILE_INFO>			FileInfos = new Dictionary<ulong, WELVAVIA.X.HTTP_FILE_INFO>();
		public List<File>									Files = new List<File>();

		RemoteCheckInHandler								_completion = null;
		ulong												_userUniqueId;
		string												_serverResponse;

		public RemoteCheckIn(TBaseClassParameter baseParameter, ulong userUniqueId) : base(baseParameter)
		{
			_userUniqueId = userUniqueId;
		}

		~RemoteCheckIn()
		{
		}

		public void AsyncExecute(RemoteCheckInHandler f)
		{
			_completion = f;
			Execute();
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "RemoteCheckInFiles");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());

			foreach (KeyValuePair<ulong, HTTP_FILE_INFO> pair in FileInfos) {
				// Children are created from the request's own document so AppendChild accepts
				// them; an empty FileInfos gives a request with no FILE elements.
				XmlElement file = request.OwnerDocument.CreateElement("FILE");
				file.SetAttribute("UniqueId", pair.Value.UniqueId.ToString());
				request.AppendChild(file);
			}
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			// This is stored before the handler runs, so the handler can call GetServerResponse;
			// it stays null until a response arrives.
			_serverResponse = response.OuterXml;

			if (_completion != null) {
				_completion();
				_completion = null;
			}
		}

		public string GetServerResponse()
		{
			return _serverResponse;
		}
	}
	//-----------------------------------------------------------------------------
}
