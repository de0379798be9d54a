/*
 * Wraps a stored invitation record with actions that answer it, remove an invited user, cancel it,
 * delete it or save it. Respond builds a TeamEntity from the invitation's own fields and the
 * caller's folder choice, then hands it to the workspace manager, and drops the local invitation
 * once a team comes back. RemoveUser and Cancel make synchronous server calls bounded by
 * Settings.MaxMethodWait. Results are reported through the event manager's last error, which
 * callers read after a false return. Delete and Save send themselves through CallInThread whenever
 * the event manager asks for a cross-thread call.
 */
using System.Reflection;

namespace WELVAVIA.X
{
    public class Invitation : InvitationEntity
    {
        private EventManager _eventManager;

        public bool Response;
        public string EmailTemplate;

        public Invitation(EventManager eventManager)
            : base()
        {
            _eventManager = eventManager;
        }

        ~Invitation()
        {
        }

        /// <summary>
        /// Returns true at once when a team comes back. Otherwise the result is whether the event
        /// manager's last error is Success, so a decline that yields no team can still return true.
        /// </summary>
        public bool Respond(bool response, string folder, string teamPeerCustomData, bool watchFolder)
        {
            TeamEntity acceptedTeam = new TeamEntity();
            acceptedTeam.CustomData = this.TeamCustomData;
            acceptedTeam.UniqueId = this.TeamUniqueId;
            acceptedTeam.SharePath = folder;
            acceptedTeam.WatchFolder = watchFolder;
            acceptedTeam.Rights = this.Rights;

            Team newTeam = _eventManager.WorkspaceManager.AcceptInvitation(acceptedTeam, teamPeerCustomData, response);
            if (newTeam != null)
            {
                // destroy the invitation
                Delete(false);
                return true;
            }
            else if (response == false && _eventManager.GetLastError() == P2PError.UserNotInvited)
            {
                // When a decline fails with UserNotInvited, the local invitation is still deleted,
                // but the method returns false because the last error is not Success.
                Delete(false);
            }
            if (_eventManager.GetLastError() != P2PError.Success)
            {
                Logger.DebugOutput("Invitation.Respond failed, error is " + _eventManager.GetLastError().ToString());
            }
            return _eventManager.GetLastError() == P2PError.Success;
        }

        public override bool Delete(bool resetToo = true)
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                // The current method plus this and resetToo let the other thread invoke this same
                // Delete with the same argument. Its result comes back boxed and is unboxed to
                // bool.
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, resetToo);
                return (bool)_eventManager.CallInThread(packet);
            }
            Logger.DebugOutput("Deleting Invitation to " + TeamUniqueId.ToString());
            return base.Delete(resetToo);
        }

        public override bool Save()
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                // Same cross-thread pattern as Delete, with no extra arguments to forward.
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this);
                return (bool)_eventManager.CallInThread(packet);
            }
            return base.Save();
        }

        public bool RemoveUser(string email)
        {
            // The last error is reset first, so every false return below carries the reason set on
            // that path.
            _eventManager.SetLastError(P2PError.Success);

            // TeamUniqueId stays 0 until the invitation has been filled in, and the server call
            // needs it.
            if (TeamUniqueId == 0)
            {
                _eventManager.SetLastError(P2PError.ObjectNotRetrieved);
                return false;
            }

            if (!_eventManager.IsConnected())
            {
                _eventManager.SetLastError(P2PError.ServerNotConnected);
                return false;
            }

            // The request carries the team id, the server, the email to remove and the local
            // peer's id. GetNewServerConnection is applied to it before the blocking execute.
            RemoveUser removeUser = new RemoveUser(TeamUniqueId, _eventManager.Server, email, _eventManager.WorkspaceManager.LocalPeerUniqueId());
            ConnectionManager.Instance.GetNewServerConnection(removeUser);
            P2PError result = removeUser.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);

            _eventManager.SetLastError(result);

            if (P2PError.Success == result)
            {
                // The sent invitation for this team and email is removed from the workspace
                // records only after the server reports success.
                _eventManager.WorkspaceManager.DeleteSentInvitation(TeamUniqueId, email);
                return true;
            }

            return false;
        }

        public bool Cancel()
        {
            if (!_eventManager.IsConnected())
            {
                _eventManager.SetLastError(P2PError.ServerNotConnected);
                return false;
            }

            // Cancels by team id and recipient email, giving the workspace manager to the request.
            // The wait is bounded by MaxMethodWait, and the result becomes the last error.
            CancelInvitePersistent cancelInvite = new CancelInvitePersistent(_eventManager.Server, TeamUniqueId, RecipientEmail, _eventManager.WorkspaceManager);
            P2PError result = cancelInvite.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);

            _eventManager.SetLastError(result);
            return result == P2PError.Success;
        }
    }
}
