/*
 * Sends a MarkUnread command that sets the read status of files and folders for one user, then
 * runs a completion handler once the response is processed. The caller fills HexFileUniqueIds and
 * HexFolderUniqueIds before calling AsyncExecute, because PopulateXmlRequest copies them straight
 * into the request. AsyncExecute stores the handler before Execute runs, so ProcessXmlResponse can
 * find it.
 */
using System.Xml;

namespace WELVAVIA.X
{
	public class MarkUnread : PersistentServerConnection
	{
		private MarkUnreadHandler _completion;
		private ulong _userUniqueId;
		/// <summary>
		/// Copied unchanged into the "Files" attribute, so it must already be in the hex form the
		/// server expects.
		/// </summary>
		public string HexFileUniqueIds;
		public string HexFolderUniqueIds;
		public bool Unread;
		private string _email;
	
		public MarkUnread (ServerConnection baseParameter, ulong userUniqueId, bool unread, string email) : base (baseParameter)
		{
			_userUniqueId = userUniqueId;
			Unread = unread;
			_email = email;
		}
	
		~MarkUnread ()
		{
		}
	
		public void AsyncExecute (MarkUnreadHandler f)
		{
			_completion = f;
			Execute ();
		}
	
		public override void PopulateXmlRequest (XmlElement request)
		{
			request.SetAttribute ("Command", "MarkUnread");
			request.SetAttribute ("UserUniqueId", _userUniqueId.ToString ());
			request.SetAttribute ("Files", HexFileUniqueIds);
			request.SetAttribute ("Folders", HexFolderUniqueIds);
			request.SetAttribute ("Email", _email);
			// The flag becomes "1" when marking unread and "0" when marking read.
			request.SetAttribute ("Status", Unread? "1" : "0");
		}
	
		public override void ProcessXmlResponse (XmlElement response)
		{
			// The handler runs at most once: it is cleared after the call, and nothing happens if
			// AsyncExecute was never given one.
			if (_completion != null) {
				_completion (this);
				_completion = null;
			}
		}
	}
}
