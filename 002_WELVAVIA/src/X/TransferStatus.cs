/*
 * Reports Bytes and Files counts for three transfer queues: from peer, from server and to server.
 * Init stores the managers, and FinalConstruct creates the three queue objects once. Each getter
 * calls UpdateStatus, rebinds its queue to the stored status and returns the same instance every
 * time. UpdateStatus reads the statuses directly unless PerformIocpCrossThreadCall returns true,
 * in which case it posts itself to the event manager.
 */
namespace WELVAVIA.X
{
  public class TransferQueue
  {
    private TransferQueueStatus _status;

    public System.UInt64 NumItems = 0;

    public TransferQueue()
    {
    }

    public System.Int64 Bytes
    {
      get
      {
        return _status.Bytes;
      }
    }

    public System.Int64 Files
    {
      get
      {
        return _status.Files;
      }
    }

    /// <summary>
    /// Replaces the status that Bytes and Files read; each TransferStatus getter calls this before
    /// returning the queue.
    /// </summary>
    public void Init(TransferQueueStatus status)
    {
      _status = status;
    }
  }

  public class TransferStatus
  {
    private FileSyncManager _fileSyncManager;
    private StoreAndForwardManager _safManager;
    private FileManager _fileManager;
    private EventManager _eventManager;

    private TransferQueue _comFromPeer;
    private TransferQueue _comFromServer;
    private TransferQueue _comToServer;

    private TransferQueueStatus _fromPeer;
    private TransferQueueStatus _fromServer;
    private TransferQueueStatus _toServer;

    public TransferStatus()
    {
    }

    /// <summary>
    /// Each read refreshes the status first; the getter initialises the queue object with the
    /// refreshed status before returning it.
    /// </summary>
    public TransferQueue FromPeer
    {
      get
      {
        UpdateStatus();
        // Stays null until FinalConstruct runs, in which case the getter returns null.
        if (null != _comFromPeer)
        {
          _comFromPeer.Init(_fromPeer);
        }
        return _comFromPeer;
      }
    }

    public TransferQueue FromServer
    {
      get
      {
        UpdateStatus();
        if (null != _comFromServer)
        {
          _comFromServer.Init(_fromServer);
        }
        return _comFromServer;
      }
    }

    public TransferQueue ToServer
    {
      get
      {
        UpdateStatus();
        if (null != _comToServer)
        {
          _comToServer.Init(_toServer);
        }
        return _comToServer;
      }
    }

    public void Init(EventManager eventManager, FileSyncManager fileSyncManager, FileManager fileManager, StoreAndForwardManager safManager)
    {
      _eventManager = eventManager;
      _fileSyncManager = fileSyncManager;
      _safManager = safManager;
      _fileManager = fileManager;
    }

    /// <summary>
    /// Call after Init; InitQueue leaves already created queues alone, so repeated calls keep the
    /// same instances.
    /// </summary>
    public void FinalConstruct()
    {
      InitQueue(ref _comFromPeer);
      InitQueue(ref _comFromServer);
      InitQueue(ref _comToServer);
    }

    private void InitQueue(ref TransferQueue comTransferQueue)
    {
      if (null == comTransferQueue)
      {
        comTransferQueue = new TransferQueue();
      }
    }

    public void UpdateStatus()
    {
      // In this branch the status fields are not updated, so the calling getter binds its queue to
      // whatever status was stored before.
      if (_eventManager.PerformIocpCrossThreadCall())
      {
        // The packet names UpdateStatus itself, with this instance as target and an empty argument
        // array.
        CompletionPacket cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(),
          this, new object[0]);

        _eventManager.AsyncCallInThread(cp);
      }
      else
      {
        // Peer transfers come from the file sync manager; server downloads and uploads come from
        // the store-and-forward manager.
        _fromPeer = _fileSyncManager.GetTransferStatus();
        _fromServer = _safManager.GetDownloadTransferStatus();
        _toServer = _safManager.GetUploadTransferStatus();
      }
    }
  }
}
