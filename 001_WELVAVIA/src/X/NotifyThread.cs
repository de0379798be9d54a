/*
 * Runs a background loop that turns queued worker events into calls on a P2P object. SetConsumer
 * supplies the IpcGuiWorkerComm whose Event and ToGuiCommands are used, and SetSubscriber supplies
 * the P2P; both must be set before Run, which dereferences them without checks. Each time Event is
 * signalled, Run resets it and ProcessNotifyEvents drains the queue, resolving ids or entities
 * through P2P lookups and calling the matching On* handler. Stop signals a second event that ends
 * the loop. All handlers therefore run on this thread, not on the thread that queued the event.
 */
using System;
using System.Threading;

namespace WELVAVIA.X
{
    public class NotifyThread : CThread
    {
        /// <summary>
        /// Source of the wake-up Event and of ToGuiCommands; stays null until SetConsumer is
        /// called.
        /// </summary>
        private IpcGuiWorkerComm _guiWorkerComm;
        private P2P _p2p;

        public NotifyThread()
        {
            _guiWorkerComm = null;
            _p2p = null;
        }

        public override int Run()
        {
            // The stop event is created here rather than in the constructor, so Stop depends on
            // Run having already reached this line.
            _stopEvent = new ManualResetEvent(false);

            // Order matters: WaitAny returns the lowest index among signalled handles. If new
            // events and a stop request are both pending, index 0 wins and the queue is drained
            // first; the next wait then returns 1 and ends the loop.
            var handles = new WaitHandle[2];
            handles[0] = _guiWorkerComm.Event;
            handles[1] = _stopEvent;

            var keepRunning = true;
            while (keepRunning)
            {
                try
                {
                    var index = WaitHandle.WaitAny(handles);
                    switch (index)
                    {
                        case 0:
                            {
                                // Event is a ManualResetEvent and stays signalled until reset.
                                // Resetting before draining means an item queued during
                                // ProcessNotifyEvents sets it again and triggers another pass
                                // instead of being missed. Without the reset, WaitAny would keep
                                // returning 0 at once.
                                _guiWorkerComm.Event.Reset();
                                ProcessNotifyEvents();
                                break;
                            }
                        case 1:
                            keepRunning = false;
                            break;

                        default:
                            Logger.Add("Unknown return value in NotifyThread.Run: " + index, true);
                            break;
                    }
                }
                catch (Exception exception)
                {
                    // Exceptions from the wait or from any handler are logged here and the loop
                    // continues. These include an InvalidCastException from a queued object of the
                    // wrong type, and items not yet dequeued stay queued until the next signal.
                    Logger.Add("Wait failed in NotifyThread.Run(), error is: " + exception.Message, true);
                }
            }

            return 0;
        }

        public void Stop()
        {
            // Sets index 1 of Run's wait array; a drain already in progress finishes before the
            // loop sees it.
            _stopEvent.Set();
            Utilities.Delay(5000);
        }

        public void ProcessNotifyEvents()
        {
            var localCommand = new Object();
            // Dequeues one item at a time while the queue reports items, so anything added during
            // the loop is handled in the same pass. A TryDequeue that returns false simply goes
            // back to the Count check.
            while (_guiWorkerComm.ToGuiCommands.Count > 0)
            {
                if (_guiWorkerComm.ToGuiCommands.TryDequeue(out localCommand))
                {
                    // Each queued object must derive from BaseEventType and be of the concrete
                    // type its case casts to. A mismatch throws out of this method to Run's catch.
                    // Event types without a case here are dequeued and dropped.
                    switch (((BaseEventType)localCommand).Event)
                    {

                        case EventType.ActiveTransferStarted:
                            {
                                // A new wrapper is made per event, and it reads live values from
                                // the attached transfer rather than a snapshot.
                                var commObject = (ActiveTransferEvent)localCommand;
                                var activeTransfer = new ActiveTransfer();
                                activeTransfer.Attach(commObject.ActiveTransfer);
                                _p2p.OnActiveTransferStarted(activeTransfer);
                            }
                            break;

                        case EventType.PeerAdded:
                            {
                                var commObject = (PeerEvent)localCommand;
                                // A break inside these if blocks leaves the switch, not the while
                                // loop. When a peer or team no longer resolves, this one event is
                                // dropped silently and draining continues with the next item.
                                var peer = _p2p.GetPeer(commObject.PeerUniqueId);
                                if (peer == null)
                                    break;

                                var team = _p2p.GetTeam(commObject.TeamUniqueId);
                                if (team == null)
                                    break;

                                _p2p.OnPeerAdded(peer, team);
                            }
                            break;

                        case EventType.PeerDeleted:
                            {
                                var commObject = (PeerEvent)localCommand;
                                // Deletion events carry entities rather than ids, so they are
                                // resolved through GetPeerCopy and the entity overload of GetTeam;
                                // a null from either drops the event.
                                var peer = _p2p.GetPeerCopy(commObject.PeerEntity);
                                if (peer == null)
                                    break;
                                var team = _p2p.GetTeam(commObject.TeamEntity);
                                if (team == null)
                                    break;

                                _p2p.OnPeerDeleted(peer, team);
                            }
                            break;

                        case EventType.PeerChanged:
                            {
                                var commObject = (PeerEvent)localCommand;
                                var peer = _p2p.GetPeer(commObject.PeerUniqueId);
                                if (peer == null)
                                    break;

                                _p2p.OnPeerChanged(peer);
                            }
                            break;

                        case EventType.InvitationReceived:
                            {
                                var commObject = (InvitationEvent)localCommand;
                                var invitation = _p2p.GetInvitationCopy(commObject.Invitation);
                                if (invitation == null)
                                    break;

                                _p2p.OnInvitationReceived(invitation);
                            }
                            break;

                        case EventType.ServerConnected:
                        case EventType.ServerDisconnected:
                            {
                                // Both event types share this case, and the handler chosen depends
                                // only on the payload's Connected flag, not on which event type
                                // was queued.
                                var commObject = (ConnectedStateEvent)localCommand;
                                if (commObject.Connected)
                                    _p2p.OnServerConnected();
                                else
                                    _p2p.OnServerDisconnected();
                            }
                            break;

                        case EventType.MessageReceived:
                            {
                                var commObject = (MessageReceivedEvent)localCommand;
                                // The message goes through CopyMessage before use, and a null copy
                                // drops the event. For MessageSent the peer must resolve as well,
                                // or OnMessageSent is not called.
                                var message = _p2p.CopyMessage(commObject.Message);
                                if (message == null)
                                    break;

                                _p2p.OnMessageReceived(message);

                            }
                            break;

                        case EventType.MessageSent:
                            {
                                var commObject = (MessageSentEvent)localCommand;
                                var message = _p2p.CopyMessage(commObject.Message);
                                if (message == null)
                                    break;

                                var peer = _p2p.GetPeer(commObject.PeerUniqueId);
                                if (peer == null)
                                    break;

                                _p2p.OnMessageSent(message, peer);
                            }
                            break;

                        case EventType.TeamChanged:
                            {
                                var commObject = (TeamEvent)localCommand;
                                var team = _p2p.GetTeam(commObject.TeamUniqueId);
                                if (team == null)
                                    break;

                                _p2p.OnTeamChanged(team);
                            }
                            break;

                        case EventType.TeamAdded:
                            {
                                var commObject = (TeamEvent)localCommand;
                            }
                            break;

                        case EventType.TeamDeleted:
                            {
                                var commObject = (TeamEvent)localCommand;
                                var team = _p2p.GetTeam(commObject.TeamEntity);
                                if (team == null)
                                    break;

                                _p2p.OnTeamDeleted(team);
                            }
                            break;

                        case EventType.TeamUnreadChanged:
                            {
                                var commObject = (TeamEvent)localCommand;
                                var team = _p2p.GetTeam(commObject.TeamUniqueId);
                                if (team == null)
                                    break;

                                _p2p.OnTeamUnreadChanged(team);
                            }
                            break;

                        case EventType.EmailConfirmed:
                            {
                                // This case and the two invitation cases below pass payload fields
                                // straight through with no lookup, so they are never dropped for
                                // an unresolved entity.
                                var commObject = (EmailConfirmedEvent)localCommand;
                                _p2p.OnEmailConfirmed(commObject.Email);
                            }
                            break;

                        case EventType.InvitationRejected:
                            {
                                var commObject = (InvitationRejectedEvent)localCommand;
                                _p2p.OnInvitationRejected(commObject.TeamUniqueId, commObject.Email);
                            }
                            break;

                        case EventType.InvitationDeleted:
                            {
                                var commObject = (InvitationDeletedEvent)localCommand;
                                _p2p.OnInvitationDeleted(commObject.TeamUniqueId);
                            }
                            break;

                        case EventType.FolderAdded:
                        case EventType.FolderChanged:
                            {
                                var commObject = (FolderEvent)localCommand;
                            }
                            break;

                        case EventType.ProblemFileAdded:
                            {
                                var commObject = (ProblemFileEvent)localCommand;
                                // Both added and deleted problem files are looked up by
                                // ProblemEntity through GetSyncWarning, and a null result drops
                                // the event.
                                var syncWarning = _p2p.GetSyncWarning(commObject.ProblemEntity);
                                if (syncWarning == null)
                                    break;

                                _p2p.OnSyncWarningAdded(syncWarning);
                            }
                            break;

                        case EventType.ProblemFileDeleted:
                            {
                                var commObject = (ProblemFileEvent)localCommand;
                                var syncWarning = _p2p.GetSyncWarning(commObject.ProblemEntity);
                                if (syncWarning == null)
                                    break;

                                _p2p.OnSyncWarningDeleted(syncWarning);
                            }
                            break;

                        case EventType.ProblemFileChanged:
                            {
                                var commObject = (ProblemFileEvent)localCommand;
                            }
                            break;

                        case EventType.LocalPeerDeleted:
                            {
                                var commObject = (LocalPeerDeletedEvent)localCommand;
                                _p2p.OnLocalPeerDeleted();
                            }
                            break;

                        case EventType.ListeningPortChanged:
                            {
                                var commObject = (ListeningPortChangedEvent)localCommand;
                                _p2p.OnListeningPortChanged();
                            }
                            break;

                        case EventType.IllegalFileChange:
                            {
                                var commObject = (IllegalFileChangeEvent)localCommand;
                                // IllegalFileChange and the two network size cases below each
                                // forward the same three fields: file name, operation and team id.
                                _p2p.OnIllegalFileChange(commObject.FileName, commObject.Operation, commObject.TeamUniqueId);
                            }
                            break;

                        case EventType.NetworkSizeWarning:
                            {
                                var commObject = (NetworkSizeWarningEvent)localCommand;
                                _p2p.OnNetworkSizeWarning(commObject.FileName, commObject.Operation, commObject.TeamUniqueId);
                            }
                            break;

                        case EventType.NetworkSizeExceeded:
                            {
                                var commObject = (NetworkSizeExceededEvent)localCommand;
                                _p2p.OnNetworkSizeExceeded(commObject.FileName, commObject.Operation, commObject.TeamUniqueId);
                            }
                            break;

                        case EventType.FileSyncStatus:
                            {
                                var commObject = (FileSyncStatusEvent)localCommand;
                                _p2p.OnFileSyncStatus(commObject.Timestamp, commObject.MessageType);
                            }
                            break;

                        case EventType.FileSystem:
                            {
                                var commObject = (FileSystemEvent)localCommand;
                                _p2p.OnFileSystemEvent(commObject.Item);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the P2P that serves every lookup and receives every On* call; it must be set before
        /// the first event is processed.
        /// </summary>
        public void SetSubscriber(P2P p2p)
        {
            _p2p = p2p;
        }

        /// <summary>
        /// Run copies Event into its wait array once at start. That Event must already exist, since
        /// WaitAny rejects a null handle, and replacing Event later is not seen by a running loop.
        /// </summary>
        public void SetConsumer(IpcGuiWorkerComm guiComm)
        {
            _guiWorkerComm = guiComm;
        }

    }

}
