/*
 * Reports sizes in bytes and files for three transfer queues. One status comes from the file sync
 * manager, and the other two are the store-and-forward manager's download and upload statuses.
 * TransferStatus takes fresh TransferQueueStatus objects from these managers and hands them out
 * through three reusable TransferQueue wrappers. Init must supply the managers before any property
 * is read.
 */
using System;
using System.Reflection;

namespace WELVAVIA.X
{
    public class TransferQueue
    {
        private TransferQueueStatus _status = new TransferQueueStatus();

        public Int64 Bytes
        {
            get { return _status.Bytes; }
        }

        public Int64 Files
        {
            get { return _status.Files; }
        }

        public void Init(TransferQueueStatus status)
        {
            _status = status;
        }
    }

    public class TransferStatus
    {
        private FileSyncManager _fileSyncManager = null;
        private StoreAndForwardManager _safManager = null;
        private FileManager _fileManager = null;
        private EventManager _eventManager = null;
        private TransferQueue _comFromPeer = null;
        private TransferQueue _comFromServer = null;
        private TransferQueue _comToServer = null;
        private TransferQueueStatus _fromPeer = null;
        private TransferQueueStatus _fromServer = null;
        private TransferQueueStatus _toServer = null;

        public TransferQueue FromPeer
        {
            get
            {
                // Each getter refreshes all three statuses synchronously even though it returns
                // one. It then points the same stored TransferQueue at the new status, so a
                // reference obtained earlier reports the newer values after the next read.
                UpdateStatus(true);
                _comFromPeer.Init(_fromPeer);
                return _comFromPeer;
            }
        }
        public TransferQueue FromServer
        {
            get
            {
                UpdateStatus(true);
                _comFromServer.Init(_fromServer);
                return _comFromServer;
            }
        }
        public TransferQueue ToServer
        {
            get
            {
                UpdateStatus(true);
                _comToServer.Init(_toServer);
                return _comToServer;
            }
        }

        /// <summary>
        /// The status objects start empty until the first refresh.
        /// </summary>
        public TransferStatus()
        {
            _fromPeer = new TransferQueueStatus();
            _fromServer = new TransferQueueStatus();
            _toServer = new TransferQueueStatus();
            InitQueue(ref _comFromPeer);
            InitQueue(ref _comFromServer);
            InitQueue(ref _comToServer);
        }

        public void Init(EventManager eventManager,
                         FileSyncManager fileSyncManager,
                         FileManager fileManager,
                         StoreAndForwardManager safManager)
        {
            _eventManager = eventManager;
            _fileSyncManager = fileSyncManager;
            _safManager = safManager;
            _fileManager = fileManager;
        }

        /// <summary>
        /// Creates the wrapper only when the field is null; from the constructor, where every field
        /// starts null, it always creates one.
        /// </summary>
        private void InitQueue(ref TransferQueue comTransferQueue)
        {
            if (comTransferQueue == null)
                comTransferQueue = new TransferQueue();
        }

        public void UpdateStatus(bool synchronous = false)
        {
            // Only the default, non-synchronous call can be deferred. When
            // PerformIocpCrossThreadCall returns true, a packet naming this method with no
            // arguments goes to AsyncCallInThread, and this call returns without updating the
            // fields. The properties pass true, so they always read directly.
            if (!synchronous)
            {
                if (_eventManager.PerformIocpCrossThreadCall())
                {
                    var packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new object[0]);
                    _eventManager.AsyncCallInThread(packet);
                    return;
                }
            }

            // Replaces all three status fields with the managers' current objects; Init must have
            // set _fileSyncManager and _safManager beforehand.
            _fromPeer = _fileSyncManager.GetTransferStatus();
            _fromServer = _safManager.GetDownloadTransferStatus();
            _toServer = _safManager.GetUploadTransferStatus();
        }
    }
}
