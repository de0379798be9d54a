using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.IO;

namespace WELVAVIA.X
{
    public class StoredFileSender : StoredObjectSender<StoredFile, StoredFileHeader, FileStream>
    {
        private ActiveFileTransfer _activeTransfer;

        // constructor
        public StoredFileSender(ConnectionManager connectionManager, ulong localPeerUniqueId) : base(connectionManager, localPeerUniqueId)
        {
        }

        // destructor
        ~StoredFileSender()
        {
        }

        // called by the stored object sender implementations to get the remote command name to send to the server
        public override string GetServerCommandName()
        {
            return "StoreFile";
        }

        // called by the stored object sender implementations to populate the input stream of the stored object
        // sent to the server
        public override void GetSourceStream(out FileStream fileStream, StoredFile storedFile)
        {
            // Opened read-only and shared, so another application may keep the file open while it is sent.
            fileStream = new FileStream(storedFile.File.GetFullPathName(), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
        }

        // called by the stored object sender implementations to populate the stored object header sent to the server
        public override void PopulateHeader(ref StoredFileHeader header, StoredFile storedFile)
        {
            header.FileUniqueId = storedFile.File.UniqueId;
            header.TeamUniqueId = storedFile.File.TeamUniqueId;
            header.NumPeers = (uint)storedFile.Peers.Count;
            header.Version = (ushort)storedFile.File.Version;
            header.SyncStore = (ushort)(storedFile.File.SyncStore ? 1 : 0);
        }

        public override void OnSendObjectProgress(StoredFile storedFile, Int64 bytesSent, Int64 objectSize)
        {
            // One transfer record is created on the first progress report for an object and reused
            // until OnItemStored or deletion clears it.
            if (_activeTransfer == null)
            {
                _activeTransfer = new ActiveFileTransfer(objectSize);
                _activeTransfer.Filename = storedFile.File.GetFullPathName();
                _activeTransfer.Direction = TransferDirection.UploadTransfer;
                _activeTransfer.TeamUniqueId = storedFile.File.TeamUniqueId;
                // Peer id 0 marks an upload to the relay server rather than to a specific peer.
                _activeTransfer.PeerUniqueId = 0;
                _activeTransfer.ConnectionType = TransferType.ServerRelayTransfer;
                
                ActiveTransferEvent @event = new ActiveTransferEvent();
                @event.Event = EventType.ActiveTransferStarted;
                @event.ActiveTransfer = _activeTransfer;
                storedFile.File.ActiveTransferStarted(@event);
            }

            _activeTransfer.TotalDataTransferred(bytesSent);
        }

        // called when the file has been successfully stored on the server
        protected override void OnItemStored(StoredFile file)
        {
            // SyncStore is cleared once the server holds the file, so it is not queued again as a
            // sync store item.
            if (file.File.SyncStore)
            {
                file.File.SyncStore = false;
                file.File.Save(0);
            }

            if (_activeTransfer != null)
            {
                _activeTransfer.Finished = true;
                _activeTransfer = null;
            }

            Logger.DebugOutput("Stored file " + file.File.UniqueId);
        }

        public void RemoveMultiProxyFiles()
        {
            List<StoredFile> filesToRemove = new List<StoredFile>();
            // Collected first and removed afterwards, because a LinkedList cannot be changed while
            // it is enumerated.
            foreach (StoredFile file in _storedObjects)
            {
                if (file.File.SyncStore)
                {
                    filesToRemove.Add(file);
                }
            }
            foreach (StoredFile file in filesToRemove)
            {
                _storedObjects.Remove(file);
            }
        }

        public TransferQueueStatus GetTransferStatus()
        {
            TransferQueueStatus status = new TransferQueueStatus();
            status.Files = _storedObjects.Count;
            foreach (StoredFile file in _storedObjects)
            {
                // Only queued files count here. The file being sent has already left
                // _storedObjects.
                status.Bytes += file.File.FileSize;
            }
            return status;
        }

        public void HandleObjectDeleted(File file)
        {
            // Nothing is removed when no object is being sent, even if matching files are queued.
            if (_storedObject != null)
            {
                // remove all objects from the queue with this id that we are planning on storing
                List<StoredFile> filesToRemove = new List<StoredFile>();
                foreach (StoredFile storedFile in _storedObjects)
                {
                    if (storedFile.File.UniqueId == file.UniqueId)
                    {
                        filesToRemove.Add(storedFile);
                    }
                }

                foreach (StoredFile storedFile in filesToRemove)
                {
                    _storedObjects.Remove(storedFile);
                }

                // kill the current sending if we are storing this file on another peer
                if (file.UniqueId == _storedObject.File.UniqueId)
                {
                    Logger.DebugOutput("Stopped storing file " + file.UniqueId);

                    if (_activeTransfer != null)
                    {
                        _activeTransfer.Finished = true;
                        _activeTransfer = null;
                    }
                    
                    _storedObject = null;

                    Reset();
                    Start();
                }
            }
        }
    }
}
