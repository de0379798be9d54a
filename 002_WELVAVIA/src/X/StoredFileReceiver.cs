/*
 * Downloads stored file contents from the server through the shared receive state machine and
 * applies each result to the workspace file. The base class appends the encrypted bytes to a
 * per-file ".stf.syn" temp file, whose existing size sets the resume offset. It then writes the
 * decoded content into a ".syn" file obtained from GetDestinationStream. OnReceiveObject checks
 * that ".syn" file against the expected MD5 checksum and renames it over the real file, or deletes
 * it and reports the mismatch. Progress callbacks create an ActiveFileTransfer, which completion
 * or a server error closes, and both lower the count of bytes held on the server, clamped at zero.
 */
using System;
using System.Xml;
using System.IO;


namespace WELVAVIA.X
{
    internal class StoredFileReceiver : StoredObjectReceiver<File, FileStream>
    {
        private DateTime _lastUpdateTime;
        /// <summary>
        /// Created on the first progress callback of a download; OnReceiveObject and OnServerError
        /// mark it finished and clear it.
        /// </summary>
        private ActiveFileTransfer _activeTransfer;
        /// <summary>
        /// Each completed or failed live file subtracts its FileSize, clamped at zero, e.g. 1000
        /// remaining minus a 1500-byte file gives 0, and 5000 minus 1500 gives 3500.
        /// </summary>
        private long _bytesStoredOnServer;

        public StoredFileReceiver(ConnectionManager connectionManager, long bytesStoredOnServer, ulong localPeerUniqueId, string privateKey)
            : base(connectionManager, localPeerUniqueId, privateKey)
        {
            _bytesStoredOnServer = bytesStoredOnServer;
            _lastUpdateTime = DateTime.MinValue;
        }

        ~StoredFileReceiver()
        {
        }

        public override string GetServerCommandName()
        {
            return "GetFile";
        }

        /// <summary>
        /// The base calls this after decryption and before writing the decompressed bytes;
        /// returning false makes it report a server error for the file instead.
        /// </summary>
        public override bool GetDestinationStream(out FileStream fileStream, File file)
        {
            fileStream = null;
            _lastUpdateTime = DateTime.MinValue;

            // do not start if item has been deleted
            if (file.UniqueId == 0)
            {
                Logger.DebugOutput("StoredFileReceiver.GetDestinationStream - file deleted just before getting from server");
                return false;
            }

            // FileMode.Create truncates any .syn left from an earlier attempt, so the later
            // checksum covers only this download's bytes.
            fileStream = new FileStream(file.GetFullPathName() + ".syn", FileMode.Create);
            if (fileStream != null)
            {
                return true;
            }

            Logger.Add("Unable to create temp .syn file while downloading from server " + file.GetFullPathName() + ".syn", true, false);
            return false;
        }

        /// <summary>
        /// Called when the server lacks the file, unpacking fails, the object request cannot be
        /// sent or a read times out; clearing Stored makes ShouldDownload reject the file until
        /// Stored is set again.
        /// </summary>
        public override void OnServerError(File file)
        {
            _lastUpdateTime = DateTime.MinValue;
            if (file != null && file.UniqueId != 0)
            {
                file.Stored = false;
                file.MultiProxy = false;
                file.ChangedWhileOnline = false;
                file.SetSyncStatus(FileSyncStatus.SyncRequired, true);
                file.Save(0);
                if (_bytesStoredOnServer < file.FileSize)
                {
                    _bytesStoredOnServer = 0;
                }
                else
                {
                    _bytesStoredOnServer -= file.FileSize;
                }
            }
            if (_activeTransfer != null)
            {
                _activeTransfer.Finished = true;
                _activeTransfer = null;
            }
        }

        /// <summary>
        /// The encrypted download lands here, separate from the decoded ".syn" file; GetResumePos
        /// measures this same name, so the two must stay in step.
        /// </summary>
        public override string GetTempFileName(File file)
        {
            return file.GetFullPathName() + ".stf.syn";
        }

        /// <summary>
        /// Always returns true, so SendObjectRequest always fills the offset field: an existing
        /// 3000-byte .stf.syn gives resumePos 3000, the request carries 3000, and the base appends
        /// to that file and starts counting at 3000.
        /// </summary>
        public override bool GetResumePos(ref long resumePos, File file)
        {
            resumePos = 0;
            // check that this file exists
            if (IOFile.Exists(file.GetFullPathName() + ".stf.syn"))
            {
                // check that the size matches what we have
                resumePos = IOFile.GetSize(file.GetFullPathName() + ".stf.syn");
            }
            return true;
        }

        /// <summary>
        /// Runs after the decompressed content is written into the .syn stream; ReceiveObject calls
        /// OnReceiveObjectProgress before unpacking, so the transfer created there is normally
        /// present.
        /// </summary>
        public override void OnReceiveObject(FileStream oSharedObject, File file)
        {
            _activeTransfer.Finished = true;
            _activeTransfer = null;

            if (_bytesStoredOnServer < file.FileSize)
            {
                _bytesStoredOnServer = 0;
            }
            else
            {
                _bytesStoredOnServer -= file.FileSize;
            }

            // need to close this
            oSharedObject.Dispose();
            oSharedObject = null;

            // do not save synced and save if item has been deleted
            if (file.UniqueId == 0)
            {
                // Returns before Save, so a deleted file record is not written back.
                Logger.DebugOutput("StoredFileReceiver.OnReceiveObject - file deleted while downloading from server");
                return;
            }

            // Cleared whatever the checksum result, so ShouldDownload will not accept this file
            // again until it is marked stored.
            file.Stored = false;

            // validate the checksum matches what we expected
            string checkSum;
            bool legacy = false;
            Peer peer;
            // The hashing flag follows the source peer's version: peers older than "3.0.0.000.000"
            // by CompareVersions get false, others true, and an unknown peer gets false plus the
            // legacy fallback below.
            if (_connectionManager.WorkspaceManager.GetPeer(out peer, file.SourcePeerUniqueId))
            {
                // new folder was introduced in file overlap client version, so always use it by default
                // this is important for aborting syncing files that are currently open and are different
                if (Utilities.CompareVersions(peer.Version, "3.0.0.000.000") < 0)
                {
                    checkSum = IOFile.GetMd5CheckSumOverlapped(file.GetFullPathName() + ".syn", false);
                }
                else
                {
                    checkSum = IOFile.GetMd5CheckSumOverlapped(file.GetFullPathName() + ".syn", true);
                }
            }
            else
            {
                // error retrieving peer, use legacy
                checkSum = IOFile.GetMd5CheckSumOverlapped(file.GetFullPathName() + ".syn", false);
                legacy = true;
            }

            // Checksums compare case-insensitively; with an unknown source peer, a file whose .syn
            // size equals FileSize and whose extension is "xls" is accepted whatever its hash.
            if (file.CheckSum.ToLower() == checkSum.ToLower() ||
                (legacy && IOFile.GetSize(file.GetFullPathName() + ".syn") == file.FileSize && (IOFile.GetExtension(file.Filename)).ToLower() == "xls"))
            {
                // do the actual turncate and push of our stored/updated file over the active one in the workspace
                file.MakeBackupIfNeccessary();

                // move the .syn file over to ".filename"
                if (!IOFile.Rename(file.GetFullPathName() + ".syn", file.GetFullPathName(), 0, false))
                {
                    // A failed rename leaves the status unchanged and hands the locked-file case
                    // to the file object.
                    file.OnUpdateFileLocked();
                }
                else
                {
                    Logger.DebugOutput("Synced from server: " + file.UniqueId);

                    file.SetSyncStatus(FileSyncStatus.InSync, true);
                }
            }
            else
            {
                Logger.Add("StoredFileReceiver.OnReceiveObject - MD5 checksum mismatch " + file.Filename, true, false);
                // there was an error!  delete the offending file and start again
                IOFile.Delete(file.GetFullPathName() + ".syn", true, false);

                if (!IOFile.Exists(file.GetFullPathName()))
                {
                    // something has really gone wrong.  we are out of sync, but we don't have the original
                    // file to patch.  the immediate fix would be to create an blank file so workspace will perform
                    // a full size check and try to fix the problem

                    file.CreatePlaceholderFile();
                }

                file.OnIncorrectChecksum();
            }

            // Reached on every path except the deleted-file return, persisting Stored and any
            // status change.
            file.Save(0);
        }

        /// <summary>
        /// bytesReceived is the running total, including resumed bytes, so it can start above zero.
        /// </summary>
        public override void OnReceiveObjectProgress(File file, long bytesReceived, long objectSize)
        {
            if (file.SyncStatus == FileSyncStatus.InSync)
            {
                _lastUpdateTime = DateTime.MinValue;
                file.SyncStatus = FileSyncStatus.SyncInProgress;
            }

            // Built once per download on the first chunk; ConnectionType follows MultiProxy and
            // the started event fires only then.
            if (_activeTransfer == null)
            {
                _activeTransfer = new ActiveFileTransfer(objectSize);
                _activeTransfer.Filename = file.GetFullPathName();
                _activeTransfer.Direction = TransferDirection.DownloadTransfer;
                _activeTransfer.TeamUniqueId = file.TeamUniqueId;
                _activeTransfer.PeerUniqueId = 0;
                if (file.MultiProxy)
                {
                    _activeTransfer.ConnectionType = TransferType.MultiProxyTransfer;
                }
                else
                {
                    _activeTransfer.ConnectionType = TransferType.ServerRelayTransfer;
                }

                ActiveTransferEvent transferEvent = new ActiveTransferEvent();
                transferEvent.Event = EventType.ActiveTransferStarted;
                transferEvent.ActiveTransfer = _activeTransfer;
                file.ActiveTransferStarted(transferEvent);
            }

            _activeTransfer.TotalDataTransferred(bytesReceived);
        }

        /// <summary>
        /// GetNextObject calls this while dequeuing, so accepting a file also sets it to
        /// SyncInProgress and saves it; a rejected file is dropped from the queue.
        /// </summary>
        public override bool ShouldDownload(File file)
        {
            if (file.UniqueId == 0)
            {
                return false;
            }

            if (file.Stored)
            {
                if (file.SyncStatus == FileSyncStatus.InSync || file.SyncStatus == FileSyncStatus.NoOnlinePeers)
                {
                    file.SyncStatus = FileSyncStatus.SyncInProgress;
                    file.Save(0);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts only queued files; GetNextObject removes the file being downloaded from
        /// _downloadObjects, so it is not included.
        /// </summary>
        public TransferQueueStatus GetTransferStatus()
        {
            TransferQueueStatus status = new TransferQueueStatus();
            status.Files = _downloadObjects.Count;
            foreach (File file in _downloadObjects)
            {
                status.Bytes += file.FileSize;
            }
            return status;
        }
    }
}
