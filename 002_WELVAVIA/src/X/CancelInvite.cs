/*
 * Cancels a pending team invitation for an email address. CancelInvitationBase builds the
 * "CancelInvitation" request, and on a Status of 1 deletes the local invitation copy that
 * WorkspaceManager finds for the same team and email. CancelInviteNew sends it over a new
 * connection and CancelInvitePersistent over an existing ServerConnection. Both only copy their
 * constructor arguments into the shared object and forward the two calls.
 */
using System;
using System.Xml;

namespace WELVAVIA.X
{
	class CancelInvitationBase 
	{
		public ulong _teamUniqueId;
		public string _email;
		public WorkspaceManager _workspaceManager;
		
		#region ClassCode
		public CancelInvitationBase()
		{
		}
		#endregion

		#region ServerConnectionMethods
		public void PopulateXmlRequest( XmlElement request)
		{
			request.SetAttribute("Command", "CancelInvitation");
			request.SetAttribute("TeamUniqueId", _teamUniqueId.ToString());
			request.SetAttribute("Email", _email);
		}

		public void ProcessXmlResponse(XmlElement response)
		{
			// Both connection bases already call this only after reading Status 1, so this reads
			// the same attribute again.
			Int64 success = Int64.Parse(response.GetAttribute("Status"));
			Invitation invitationCopy;
			// The && order means the lookup runs only on success, and deletion happens only when a
			// copy exists.
			if (success == 1 && _workspaceManager.GetInvitationCopy(out invitationCopy, _teamUniqueId, _email))
			{
				invitationCopy.Delete(true);
			}
		}
		#endregion
	}

	public class CancelInviteNew : NewServerConnection
	{
		private CancelInvitationBase _baseObject = new CancelInvitationBase();
		#region ClassCode
		/// <summary>
		/// Uses the one-argument base constructor, so the request is sent with a null default key.
		/// </summary>
		public CancelInviteNew(string baseParameter, ulong teamUniqueId, string email, WorkspaceManager workspaceManager)
			: base(baseParameter)
		{
			_baseObject._teamUniqueId = teamUniqueId;
			_baseObject._email = email;
			_baseObject._workspaceManager = workspaceManager;
		}

		#endregion

		#region ServerConnectionMethods
		public override void PopulateXmlRequest( XmlElement request)
		{
			_baseObject.PopulateXmlRequest(request);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_baseObject.ProcessXmlResponse(response);
		}

		#endregion
	}

	public class CancelInvitePersistent : PersistentServerConnection
	{
		private CancelInvitationBase _baseObject = new CancelInvitationBase();
		#region ClassCode
		/// <summary>
		/// Reuses the caller's live ServerConnection instead of opening a new one.
		/// </summary>
		public CancelInvitePersistent(ServerConnection baseParameter, ulong teamUniqueId, string email, WorkspaceManager workspaceManager)
			: base(baseParameter)
		{
			_baseObject._teamUniqueId = teamUniqueId;
			_baseObject._email = email;
			_baseObject._workspaceManager = workspaceManager;
		}

		#endregion

		#region ServerConnectionMethods
		public override void PopulateXmlRequest( XmlElement request)
		{
			_baseObject.PopulateXmlRequest(request);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_baseObject.ProcessXmlResponse(response);
		}
		#endregion
	}

}
