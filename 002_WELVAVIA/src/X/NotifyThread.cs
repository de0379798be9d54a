/*
 * Runs a background loop that turns queued worker events into callbacks on a P2P subscriber. The
 * loop waits on two handles: the comm object's event and a private stop event. SetConsumer and
 * SetSubscriber must both be called before Run starts, because Run reads the comm object's Event
 * at once and ProcessNotifyEvents calls into the subscriber. When the comm event fires, the loop
 * resets it and drains ToGuiCommands. It casts each item by its EventType and resolves ids or
 * entities into P2P objects before invoking the matching On method. Stop signals the stop event,
 * which ends the loop.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;

namespace WELVAVIA.X
{
  public class NotifyThread : CThread
  {
    /// <summary>
    /// Shared with the worker side; its Event and ToGuiCommands are the only members this class
    /// reads.
    /// </summary>
    private IpcGuiWorkerComm _guiWorkerComm;
    /// <summary>
    /// Receives every dispatched callback and resolves ids and entities into peers, teams,
    /// messages, invitations and warnings.
    /// </summary>
    private P2P _p2p;

    public NotifyThread()
    {
      _guiWorkerComm = null;
      _p2p = null;
    }

    ~NotifyThread()
    {
      _stopEvent.Dispose();
      _stopEvent = null;      
    }

    #region thread

    public override int Run()
    {
      // Created at the start of Run; Stop signals it and the finalizer disposes it, so both depend
      // on Run having started.
      _stopEvent = new ManualResetEvent(false);
      // Order matters: when both handles are set, WaitAny returns the lower index, so pending comm
      // events are served before the stop request.
      WaitHandle[] handles = new WaitHandle[2];

      handles[0] = _guiWorkerComm.Event;
      handles[1] = _stopEvent;

      bool bReturnLoop = true;
        
      while (bReturnLoop)
      {
        try
        {
          // Blocks with no timeout until either handle is signalled; the returned index picks the
          // branch below.
          int nReturn = WaitHandle.WaitAny(handles);

          switch (nReturn)
          {
            case 0:
              // Reset comes before draining, so an item enqueued during the drain sets the event
              // again and the next wait wakes for it instead of the signal being cleared
              // afterwards.
              _guiWorkerComm.Event.Reset();
              ProcessNotifyEvents();
              break;
            // Ends the loop without draining any items still queued.
            case 1:
              bReturnLoop = false;
              break;
            default:
              Logger.Add("Unknown return value in NotifyThread.Run: " + nReturn, true, false);
              break;
          }        
        }
        catch (Exception e)
        {         
          // An exception from the wait or from any callback is logged and the loop keeps running;
          // only the stop event ends it.
          Logger.Add("Wait failed in NotifyThread.Run(), error is: " + e.Message, true, false);
        }
      }

      return 0;
    }

    /// <summary>
    /// Run must have created the stop event before this is called.
    /// </summary>
    public void Stop()
    {
      _stopEvent.Set();
      Utilities.Delay(5000);
    }

    #endregion

    #region methods

    //Used for apps that consume events within the host process
    public void ProcessNotifyEvents()
    {
      ConcurrentQueue<object> peerGuiCommands = _guiWorkerComm.ToGuiCommands;

      // Keeps draining until the queue reads empty, so items the worker adds during this pass are
      // handled in the same pass.
      while (_guiWorkerComm.ToGuiCommands.Count > 0)
      {
        object commandItem;

        // A false return leaves commandItem unused and the loop re-checks Count.
        if ( _guiWorkerComm.ToGuiCommands.TryDequeue(out commandItem) )
        {
          // Each item must derive from BaseEventType and be the concrete class matching its Event
          // value. A mismatch throws InvalidCastException, which Run catches and logs, leaving the
          // remaining items queued until the event is set again.
          switch (((BaseEventType)commandItem).Event)
          {
            case EventType.ActiveTransferStarted:
              ActiveTransferEvent activeTransferEvent = (ActiveTransferEvent)commandItem;
              // A new view wraps the transfer so the subscriber reads live values through it.
              ActiveTransfer transfer = new ActiveTransfer();
              transfer.Attach(activeTransferEvent.ActiveTransfer);
              _p2p.OnActiveTransferStarted(transfer);
              break;
            case EventType.PeerAdded:
              PeerEvent peerEvent = (PeerEvent)commandItem;
              // Peer and team are both looked up by unique id, and the callback fires only when
              // both resolve; otherwise the event is dropped.
              P2PPeer peer = _p2p.GetPeer(peerEvent.PeerUniqueId);
              
              if (null != peer)
              {
                P2PTeam team = _p2p.GetTeam(peerEvent.TeamUniqueId);
                
                if (null != team)
                  _p2p.OnPeerAdded(peer, team);
              }

              break;
            case EventType.PeerDeleted:
              PeerEvent peerDeletedEvent = (PeerEvent)commandItem;
              // Deleted peers and their teams are resolved from the event's entities through
              // GetPeerCopy and GetTeam, not by unique id as in PeerAdded.
              P2PPeer peerDeleted = _p2p.GetPeerCopy(peerDeletedEvent.PeerEntity);
              
              if (null != peerDeleted)
              {
                P2PTeam team = _p2p.GetTeam(peerDeletedEvent.TeamEntity);
                
                if (null != team)
                  _p2p.OnPeerDeleted(peerDeleted, team);
              }

              break;
            case EventType.PeerChanged:
              PeerEvent peerChanged = (PeerEvent)commandItem;
              P2PPeer peerModified = _p2p.GetPeer(peerChanged.PeerUniqueId);

              if (null != peerModified)
              {
                _p2p.OnPeerChanged(peerModified);
              }
              break;
            case EventType.InvitationReceived:
              InvitationEvent invitationEvent = (InvitationEvent)commandItem;
              // A null copy of the invitation entity skips the callback.
              P2PInvitation invitation = _p2p.GetInvitationCopy(invitationEvent.Invitation);

              if (null != invitation)
              {
                _p2p.OnInvitationReceived(invitation);
              }

              break;
            case EventType.ServerConnected:
            case EventType.ServerDisconnected:
              // Both event types share one class; the Connected flag, not the EventType, decides
              // which callback runs.
              ConnectedStateEvent connectedStateEvent = (ConnectedStateEvent)commandItem;
              
              if (connectedStateEvent.Connected)
              {
                _p2p.OnServerConnected();
              }
              else
              {
                _p2p.OnServerDisconnected();
              }

              break;
            case EventType.MessageReceived:
              MessageReceivedEvent messageEvent = (MessageReceivedEvent)commandItem;
              // A null copy of the message skips the callback.
              P2PMessage messageReceived = _p2p.CopyMessage(messageEvent.Message);
              
              if (null != messageReceived)
                _p2p.OnMessageReceived(messageReceived);

              break;
            case EventType.MessageSent:
              MessageSentEvent messageSentEvent = (MessageSentEvent)commandItem;
              P2PMessage messageSent = _p2p.CopyMessage(messageSentEvent.Message);
              
              if (null != messageSent)
              {
                // A sent message needs both the message copy and the recipient looked up by
                // PeerUniqueId; if either fails to resolve, the event is dropped.
                P2PPeer recipient = _p2p.GetPeer(messageSentEvent.PeerUniqueId);
                
                if (null != recipient)
                  _p2p.OnMessageSent(messageSent, recipient);
              }

              break;
            case EventType.TeamChanged:
              TeamEvent teamChanged = (TeamEvent)commandItem;

              P2PTeam teamModified = _p2p.GetTeam(teamChanged.TeamUniqueId);
              if (null != teamModified)
              {
                _p2p.OnTeamChanged(teamModified);
              }
              break;
            case EventType.TeamAdded:
              // Cast only; it checks the item's type, and no subscriber call follows.
              TeamEvent teamAdded = (TeamEvent)commandItem;
              // AddTeam UI code executes on the receiving thread.
              break;
            case EventType.TeamDeleted:
              TeamEvent teamDeleted = (TeamEvent)commandItem;
              // Deleted teams are looked up by TeamEntity, while the changed and unread cases use
              // TeamUniqueId.
              P2PTeam teamDeleted_p2p = _p2p.GetTeam(teamDeleted.TeamEntity);

              if (null != teamDeleted_p2p)
              {
                _p2p.OnTeamDeleted(teamDeleted_p2p);
              }
              break;
            case EventType.TeamUnreadChanged:
              TeamEvent teamUnreadChanged = (TeamEvent)commandItem;
              P2PTeam teamUnreadUpdated = _p2p.GetTeam(teamUnreadChanged.TeamUniqueId);

              if (null != teamUnreadUpdated)
              {
                _p2p.OnTeamUnreadChanged(teamUnreadUpdated);
              }
              break;
            case EventType.EmailConfirmed:
              EmailConfirmedEvent emailConfirmedEvent = (EmailConfirmedEvent)commandItem;
              _p2p.OnEmailConfirmed(emailConfirmedEvent.Email);
              break;
            case EventType.InvitationRejected:
              InvitationRejectedEvent invitationRejectedEvent = (InvitationRejectedEvent)commandItem;
              _p2p.OnInvitationRejected(invitationRejectedEvent.TeamUniqueId, invitationRejectedEvent.Email);
              break;
            case EventType.InvitationDeleted:
              InvitationDeletedEvent invitationDeletedEvent = (InvitationDeletedEvent)commandItem;
              _p2p.OnInvitationDeleted(invitationDeletedEvent.TeamUniqueId);
              break;
            case EventType.FolderAdded:
            case EventType.FolderChanged:
              FolderEvent folderEvent = (FolderEvent)commandItem; 
              // AddFolder and ModifyFolder code execute on the receiving thread.
              // No notify event necessary.
              break;
            case EventType.ProblemFileAdded:
              ProblemFileEvent problemFileEvent = (ProblemFileEvent)commandItem;
              // Added and deleted warnings both resolve through GetSyncWarning on the event's
              // ProblemEntity; a null result skips the callback.
              P2PSyncWarning added = _p2p.GetSyncWarning(problemFileEvent.ProblemEntity);
              if (null != added)
              {
                _p2p.OnSyncWarningAdded(added);
              }
              break;
            case EventType.ProblemFileDeleted:
              ProblemFileEvent deletedProblemFileEvent = (ProblemFileEvent)commandItem;
              P2PSyncWarning deleted = _p2p.GetSyncWarning(deletedProblemFileEvent.ProblemEntity);              
              if (null != deleted)
              {
                _p2p.OnSyncWarningDeleted(deleted);
              }
              break;
            case EventType.ProblemFileChanged:
              ProblemFileEvent changedProblemFileEvent = (ProblemFileEvent)commandItem;
              // No notification necessary.
              break;
            case EventType.LocalPeerDeleted:
              // This event and ListeningPortChanged carry nothing the callback uses; the cast only
              // checks the item's type.
              LocalPeerDeletedEvent localPeerDeleted = (LocalPeerDeletedEvent)commandItem;
              _p2p.OnLocalPeerDeleted();
              break;
            case EventType.ListeningPortChanged:
              ListeningPortChangedEvent listeningEvent = (ListeningPortChangedEvent)commandItem;
              _p2p.OnListeningPortChanged();
              break;
            case EventType.IllegalFileChange:
              IllegalFileChangeEvent illegalEvent = (IllegalFileChangeEvent)commandItem;
              // Illegal-change and network-size events pass file name, operation and team id
              // straight through with no lookup or null check.
              _p2p.OnIllegalFileChange(illegalEvent.FileName, illegalEvent.Operation, illegalEvent.TeamUniqueId);
              break;
            case EventType.NetworkSizeWarning:
              NetworkSizeWarningEvent warningEvent = (NetworkSizeWarningEvent)commandItem;
              _p2p.OnNetworkSizeWarning(warningEvent.FileName, warningEvent.Operation, warningEvent.TeamUniqueId);
              break;
            case EventType.NetworkSizeExceeded:
              NetworkSizeExceededEvent exceededEvent = (NetworkSizeExceededEvent)commandItem;
              _p2p.OnNetworkSizeExceeded(exceededEvent.FileName, exceededEvent.Operation, exceededEvent.TeamUniqueId);
              break;
            case EventType.FileSyncStatus:
              FileSyncStatusEvent statusEvent = (FileSyncStatusEvent)commandItem;
              _p2p.OnFileSyncStatus(statusEvent.Timestamp, statusEvent.MessageType);
              break;
            case EventType.FileSystem:
              FileSystemEvent fileSystemEvent = (FileSystemEvent)commandItem;
              _p2p.OnFileSystemEvent(fileSystemEvent.Item);
              break;
            // Unrecognised event types are dequeued and discarded.
            default:
              break;
          }          
        }
      }
    }

    /// <summary>
    /// Must be set before the first event is processed, since every case except the cast-only ones
    /// dereferences it.
    /// </summary>
    public void SetSubscriber(P2P p2p)
    {
      _p2p = p2p;
    }

    /// <summary>
    /// Must be set before Run, which puts this object's Event into the wait array.
    /// </summary>
    public void SetConsumer(IpcGuiWorkerComm guiComm)
    {
      _guiWorkerComm = guiComm;
    }

    #endregion
  }
}
