/*
 * Wraps an invitation record with the operations that answer it, remove an invited user, cancel
 * it, and delete or save the local copy. Each server-facing operation records its outcome with
 * SetLastError, and Respond reads that error back after AcceptInvitation to decide what to return.
 * Delete and Save first ask the event manager whether a cross-thread call is needed, and if so
 * hand the same method to it as a completion packet.
 */
using System.Xml;
using System.Reflection;

namespace WELVAVIA.X
{
    public class Invitation : InvitationEntity
    {
        private EventManager _eventManager;
        public bool Response;
        public string EmailTemplate;

        public Invitation(EventManager eventManager)
        {
            this._eventManager = eventManager;
        }

        ~Invitation()
        {

        }

        /// <summary>
        /// Accepting and declining both go through AcceptInvitation, using a team built from this
        /// invitation's fields. A non-null result removes the local record and returns true.
        /// Otherwise the result is whether the last error is Success, so a null result with no
        /// error set still counts as success.
        /// </summary>
        public bool Respond(bool response, string folder, string teamPeerCustomData, bool watchFolder)
        {
            TeamEntity team = new TeamEntity();

            team.CustomData = this.TeamCustomData;
            team.UniqueId = this.TeamUniqueId;
            team.SharePath = folder;
            team.WatchFolder = watchFolder;
            team.Rights = this.Rights;

            if (_eventManager.WorkspaceManager.AcceptInvitation(team, teamPeerCustomData, response) != null)
            {
                Delete(false);
                return true;
            }
            // A decline that fails with UserNotInvited still removes the local record, but the
            // method returns false because the error is not Success.
            if (!response && (_eventManager.GetLastError() == P2PError.UserNotInvited))
            {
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
            // When a cross-thread call is needed, this method, this instance and resetToo are
            // packed into a completion packet and run through CallInThread, and the result is cast
            // back to bool.
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                CompletionPacket completionPacket = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[] { resetToo });
                return (bool)_eventManager.CallInThread(completionPacket);
            }
            else
            {
                Logger.DebugOutput("Deleting Invitation to " + TeamUniqueId.ToString());
                return base.Delete(resetToo);
            }            
        }

        public override bool Save()
        {
            if (this._eventManager.PerformIocpCrossThreadCall())
            {
                CompletionPacket completionPacket = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[] { });
                return (bool)_eventManager.CallInThread(completionPacket);
            }
            return base.Save();
        }

        public bool RemoveUser(string email)
        {
            // The last error is cleared first, so a caller reading it afterwards sees only this
            // call's outcome.
            _eventManager.SetLastError(P2PError.Success);
            // A team id of 0 means the invitation was never filled in.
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

            RemoveUser command = new RemoveUser(TeamUniqueId, _eventManager.Server, email, _eventManager.WorkspaceManager.LocalPeerUniqueId());

            ConnectionManager.Instance.GetNewServerConnection(command);

            // Blocks for at most Settings.MaxMethodWait, and stores the command's result as the
            // last error whatever it is.
            P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            _eventManager.SetLastError(error);

            if (error == P2PError.Success)
            {
                // Only a confirmed removal drops the locally kept sent invitation for this team
                // and address.
                _eventManager.WorkspaceManager.DeleteSentInvitation(TeamUniqueId, email);
                return true;
            }
            return false;
        }

        public bool Cancel()
        {
            // Unlike RemoveUser, there is no team id check here; only the connection is tested
            // before the cancel command runs synchronously.
            if (!_eventManager.IsConnected())
            {
                _eventManager.SetLastError(P2PError.ServerNotConnected);
                return false;
            }
            CancelInvitePersistent command = new CancelInvitePersistent(_eventManager.Server, TeamUniqueId, RecipientEmail, _eventManager.WorkspaceManager);
            P2PError error = command.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            _eventManager.SetLastError(error);
            return error == P2PError.Success;
        }
    }
}
