/*
 * Sends a RemoteCheckInFiles command listing file ids, keeps the raw response XML, and then runs a
 * one-shot completion handler. Callers fill FileInfos before AsyncExecute, because
 * PopulateXmlRequest reads it when the request is built. GetServerResponse returns the stored XML
 * after the response has been processed.
 */
using System.Collections.Generic;
using System.Xml;

namespace WELVAVIA.X
{
	public class RemoteCheckIn<TBaseClassParameter> : PersistentServerConnection where TBaseClassParameter : ServerConnection
	{
		private RemoteCheckInHandler _completion;
		private ulong _userUniqueId;
		public Dictionary < ulong, HTTP_FILE_INFO > FileInfos;
		private string _serverResponse;
		public List<File> Files;
	    
		public RemoteCheckIn (TBaseClassParameter baseParameter, ulong userUniqueId) : base (baseParameter)
		{
			_userUniqueId = userUniqueId;
	        FileInfos = new Dictionary < ulong, HTTP_FILE_INFO >();
			Files = new List<File>();
		}
	
		~RemoteCheckIn ()
		{
		}
	
		public void AsyncExecute (RemoteCheckInHandler f)
		{
			_completion = f;
			Execute ();
		}
	
		public override void PopulateXmlRequest (XmlElement request)
		{
			request.SetAttribute ("Command", "RemoteCheckInFiles");
			request.SetAttribute ("UserUniqueId", _userUniqueId.ToString ());
						
			// Each dictionary entry adds one FILE child. The id sent is the value's UniqueId; the
			// dictionary key itself is not written.
			foreach (KeyValuePair<ulong, HTTP_FILE_INFO> entry in FileInfos)
			{
				XmlElement fileElement = request.OwnerDocument.CreateElement ("FILE");
				
				fileElement.SetAttribute ("UniqueId", entry.Value.UniqueId.ToString());
				
				request.AppendChild (fileElement);
			}
		}
	
		public override void ProcessXmlResponse (XmlElement response)
		{
			// The response is stored before the handler runs, so the handler can read it through
			// GetServerResponse.
			_serverResponse = response.OuterXml;
			
			if (_completion != null)
			{
				_completion ();
				_completion = null;
			}
		}
		
		public string GetServerResponse ()
		{
			// Returns null until a response has been processed.
			return _serverResponse;
		}
	}
}   
