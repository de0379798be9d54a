/*
 * Asks over an existing connection for a peer's stored file size. It exposes the parsed Value
 * through StoredFileSizeResponse, which stays 0 until a successful reply is processed.
 */
using System;
using System.Xml;

namespace WELVAVIA.X
{
	class GetStoredFileSize : PersistentServerConnection
	{
		private ulong _peerUniqueId;
		private ulong _storedFileSizeResponse;

		#region AccessMethods

		public ulong StoredFileSizeResponse
		{
			get
			{
				return _storedFileSizeResponse;
			}
		}
		#endregion

		#region ClassCode
		
		public GetStoredFileSize(ServerConnection server, ulong peerUniqueId)
			: base(server)
		{
			_peerUniqueId = peerUniqueId;
		}
		
		~GetStoredFileSize()
		{
		}


		#endregion
		
		#region ServerConnectionMethods

		public override void PopulateXmlRequest( XmlElement request)
		{
			request.SetAttribute("Command", "GetStoredFileSize");
			// The peer id travels in the UserUniqueId attribute.
			request.SetAttribute("UserUniqueId", _peerUniqueId.ToString());
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_storedFileSizeResponse = UInt64.Parse(response.GetAttribute("Value"));
		}
		#endregion
	}
}
