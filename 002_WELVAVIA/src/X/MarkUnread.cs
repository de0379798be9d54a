/*
 * Sends a MarkUnread request for sets of files and folders, with Unread mapped to a status of 1 or
 * 0. AsyncExecute stores a handler, then calls Execute. ProcessXmlResponse invokes that handler
 * once, passing this object, and then clears it.
 */
using System.Xml;

namespace WELVAVIA.X
{
	//-----------------------------------------------------------------------------

	// This class represents a request to our server to mark files and folders
	// as read or unread.
	//
	public class MarkUnread : PersistentServerConnection
	{
		/// <summary>
		/// The caller sets these hex id strings before executing; they are copied into the Files
		/// and Folders attributes unchanged.
		/// </summary>
		public string				HexFileUniqueIds;
		public string				HexFolderUniqueIds;
		public bool					Unread;

		MarkUnreadHandler			_completion = null;
		ulong						_userUniqueId;
		string						_email;

		public MarkUnread(ServerConnection baseParameter, ulong userUniqueId, bool unread, string email) : base(baseParameter)
		{
			_userUniqueId = userUniqueId;
			Unread = unread;
			_email = email;
		}

		~MarkUnread()
		{
		}

		public void AsyncExecute(MarkUnreadHandler f)
		{
			_completion = f;
			Execute();
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "MarkUnread");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
			request.SetAttribute("Files", HexFileUniqueIds);
			request.SetAttribute("Folders", HexFolderUniqueIds);
			request.SetAttribute("Email", _email);
			request.SetAttribute("Status", Unread ? "1" : "0");
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			if (_completion != null) {
				_completion(this);
				// Clearing the handler means a later response does not call it again.
				_completion = null;
			}
		}
	}
	//-----------------------------------------------------------------------------
}
