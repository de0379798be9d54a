/*
 * Implements check-in and check-out as persistent-connection commands, each with an optional
 * one-shot completion handler. AsyncExecute stores the handler and sends immediately. When a
 * successful reply arrives, ProcessXmlResponse keeps the raw XML for GetServerResponse and then
 * calls and clears the handler. The generic parameter only constrains the constructor argument to
 * a ServerConnection.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace WELVAVIA.X
{
	public class CheckIn<TBaseClassParameter> : PersistentServerConnection
		where TBaseClassParameter : ServerConnection 
	{
		/// <summary>
		/// Each entry becomes one FILE child of the request, carrying the id, date, checksum and
		/// size.
		/// </summary>
		Dictionary<UInt64, HTTP_FILE_INFO> _fileInfos;
		List<File> _files;
		CheckInHandler _completion;
		ulong _userUniqueId;
		string _serverResponse;

		public CheckIn(TBaseClassParameter baseParameter, UInt64 userUniqueId)
			: base(baseParameter)
		{
			this._userUniqueId = userUniqueId;
			this._fileInfos = new Dictionary<UInt64, HTTP_FILE_INFO>();
			this._files = new List<File>();
		}

		~CheckIn()
		{
		}

		/// <summary>
		/// The handler is stored before Execute so it is in place when the reply is processed.
		/// Passing null sends without notification.
		/// </summary>
		public void AsyncExecute(CheckInHandler f)
		{
			_completion = f;
			Execute();
		}

		public override void PopulateXmlRequest( XmlElement request)
		{
			request.SetAttribute("Command", "CheckInFiles");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
			
			foreach (KeyValuePair<UInt64, HTTP_FILE_INFO> pair in _fileInfos)
			{
				// Elements must be created by the request's owner document to be appended to it.
				XmlElement fileElement = request.OwnerDocument.CreateElement("FILE");

				fileElement.SetAttribute("UniqueId", pair.Value.UniqueId.ToString());
				fileElement.SetAttribute("Date", pair.Value.ModifiedDate.ToString());
				fileElement.SetAttribute("CheckSum", pair.Value.CheckSum);
 				fileElement.SetAttribute("Size", pair.Value.FileSize.ToString());

				request.AppendChild(fileElement);
			}
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_serverResponse = response.OuterXml;
			if (_completion != null)
			{
				_completion();
				_completion = null;
			}
		}

		#region AccessMethods
		public string GetServerResponse()
		{
			return _serverResponse;
		}

		#endregion

	}

	public class CheckOut<TBaseClassParameter> : PersistentServerConnection
		where TBaseClassParameter : ServerConnection 
	{
		CheckOutHandler _completion;
		ulong _userUniqueId;
		/// <summary>
		/// These hex id lists are sent unchanged in the Files and Folders attributes, then handed
		/// back to the completion handler.
		/// </summary>
		string _hexFileUniqueIds;
		string _hexFolderUniqueIds;
		string _serverResponse;

		public CheckOut(string hexFiles, string hexFolders, TBaseClassParameter baseParameter, UInt64 userUniqueId)
			: base(baseParameter)
		{
			_hexFileUniqueIds = hexFiles;
			_hexFolderUniqueIds = hexFolders;
			this._userUniqueId = userUniqueId;
		}

		~CheckOut()
		{
		}

		/// <summary>
		/// Same pattern as CheckIn.AsyncExecute: store the handler, then send.
		/// </summary>
		public void AsyncExecute(CheckOutHandler f)
		{
			_completion = f;
			Execute();
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "CheckOutFiles");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
			request.SetAttribute("Files", _hexFileUniqueIds);
			request.SetAttribute("Folders", _hexFolderUniqueIds);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_serverResponse = response.OuterXml;
			if (_completion != null)
			{
				_completion(_hexFileUniqueIds, _hexFolderUniqueIds);
				_completion = null;
			}
		}

		#region AccessMethods
		public string GetServerResponse()
		{
			return _serverResponse;
		}
		#endregion

	}
}
