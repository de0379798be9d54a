using System;
using System.Collections.Generic;
using System.Xml;
using static WELVAVIA.X.DataDb;

namespace WELVAVIA.X
{

    /// <summary>
    /// Folder operation stored in the database to be carried out later. Its parameters live in a
    /// list and are persisted in Parameter as XML attributes.
    /// </summary>
    public class LongOperation : LongOperationEntity
    {
        /// <summary>
        /// Positional parameters. Save writes entry i as attribute "parameter{i}", and
        /// ParseParameters reads them back in the same order.
        /// </summary>
        private List<string> _parameters = new List<string>();

        public LongOperation()
        {
        }

        public LongOperation(LongOperationType type, ulong teamId)
        {
            Type = type;
            TeamUniqueId = teamId;
        }

        ~LongOperation()
        {
        }

        /// <summary>
        /// Appends every stored operation matched by whereClause to operations. The caller's list
        /// is not cleared first. whereClause is appended to BaseSqlRetrieve() as-is, so it must be
        /// valid SQL following that text. Returns false, with the list untouched, when the query
        /// reports an error.
        /// </summary>
        public static bool RetrieveRecordsWhere(string whereClause, List<LongOperation> operations)
        {
            Query query;
            IEnumerable<DataDb.LongOperation> result;

            query = new Query(null);
            result = query.GetList<DataDb.LongOperation>(BaseSqlRetrieve() + whereClause);
            // Done and Row are normal SQLite step results, so they count as success alongside OK.
            if (query.GetErrno() != SQLite.SQLite3.Result.OK &&
                query.GetErrno() != SQLite.SQLite3.Result.Done &&
                query.GetErrno() != SQLite.SQLite3.Result.Row)
                return false;

            foreach (var item in result)
            {
                LongOperation newOperation = new LongOperation();

                newOperation.UniqueId = (ulong)item.UniqueId;
                // The stored integer is cast straight to the enum. A value with no case in
                // DoOperation does nothing there and returns true.
                newOperation.Type = (LongOperationType)item.Operation;
                newOperation.TeamUniqueId = (ulong)item.TeamUniqueId;
                // Only the raw XML is copied. _parameters stays empty until ParseParameters runs,
                // so LogString shows no parameters for a freshly loaded operation.
                newOperation.Parameter = item.Parameter;
                newOperation.InsertDate = item.InsertDate;
                newOperation.New = false;
                operations.Add(newOperation);
            }

            return true;
        }

        /// <summary>
        /// Serialises _parameters into Parameter before the base save, so SetParameters must come
        /// first. An empty list still yields a Parameters element, just with no attributes.
        /// </summary>
        public override bool Save()
        {
            XmlDocument doc = new XmlDocument();

            XmlElement element = doc.CreateElement("Parameters");
            doc.AppendChild(element);

            // Example: ["42", "Docs"] becomes <Parameters parameter0="42" parameter1="Docs" />.
            for (int i = 0; i < _parameters.Count; i++)
            {
                string attachmentName = "parameter" + i.ToString();
                element.SetAttribute(attachmentName, _parameters[i]);
            }

            // ParseParameters finds the element by tag name, so the outer XML wrapper does not
            // affect reading it back.
            Parameter = "<XML>" + doc.InnerXml + "</XML>";

            Logger.DebugOutput("Long Operation : \t" +
                "Operation: " + Type.ToString() +
                ", TeamUniqueId: " + TeamUniqueId.ToString() +
                ", Parameter: '" + Parameter + "'" +
                ", InsertDate: " + InsertDate);

            return base.Save();
        }

        /// <summary>
        /// Performs the long operation
        /// </summary>
        public bool DoOperation(FileManager fileManager)
        {
            // Only FolderDelete touches folders. Every other type returns true. False comes only
            // from a FolderDelete whose parameters fail the checks below.
            switch (Type)
            {
                case LongOperationType.FolderDelete:
                    {
                        // Get the folder from the database, because the folder has been deleted but not saved
                        // from the initial operation.  The folder would otherwise be saved at server disconnect.
                        ParseParameters();
                        // FolderDelete needs exactly two parameters: the numeric folder id, then a
                        // value passed to the string overload of GetFolder.
                        if (_parameters.Count != 2)
                        {
                            Logger.DebugOutput("LongOperation.DoOperation: Invalid Operation:" + LogString());
                            return false;
                        }

                        // ulong.Parse throws on non-numeric or out-of-range text, and nothing here
                        // catches it.
                        ulong folderId = ulong.Parse(_parameters[0]);
                        Folder folder = fileManager.GetFolder(folderId);
                        if (folder == null)
                        {
                            Logger.DebugOutput("LongOperation.DoOperation: Invalid Operation:" + LogString());
                            return false;
                        }

                        Folder parentFolder = fileManager.GetFolder(_parameters[1]);
                        if (parentFolder == null)
                        {
                            Logger.DebugOutput("LongOperation.DoOperation: Invalid Operation:" + LogString());
                            return false;
                        }

                        if (parentFolder.UniqueId != folderId)
                        {
                            Logger.DebugOutput("LongOperation.DoOperation: Invalid Operation:" + LogString());
                            return false;
                        }

                        // Both folders and this operation must share one team, so a stored
                        // operation cannot delete a folder of another team.
                        if (parentFolder.TeamUniqueId != folder.TeamUniqueId ||
                            parentFolder.TeamUniqueId != TeamUniqueId)
                        {
                            Logger.DebugOutput("LongOperation.DoOperation: Invalid Operation:" + LogString());
                            return false;
                        }

                        folder.Delete();
                    }
                    break;

                case LongOperationType.FolderRename:
                    ParseParameters();
                    break;

                case LongOperationType.TeamDelete:
                    break;
            }

            return true;
        }

        public string ClassName()
        {
            return "LongOperation";
        }

        /// <summary>
        /// The list is kept by reference, not copied. Later changes by the caller show up in Save
        /// and LogString, and ParseParameters clears this same list.
        /// </summary>
        public void SetParameters(List<string> parameters)
        {
            _parameters = parameters;
        }

        /// <summary>
        /// Example: FolderDelete, team 7, parameters ["42", "3"] gives "FolderDelete TeamUniqueId:
        /// 7 Parameter[0]: 42 Parameter[1]: 3". A team id of 0 is left out.
        /// </summary>
        public string LogString()
        {
            string logString;
            int parameterNumber = 0;

            switch (Type)
            {
                case LongOperationType.FolderDelete:
                    logString = "FolderDelete";
                    break;
                case LongOperationType.FolderRename:
                    logString = "FolderRename";
                    break;
                case LongOperationType.TeamDelete:
                    logString = "TeamDelete";
                    break;
                default:
                    logString = "Unknown";
                    break;
            }

            if (TeamUniqueId != 0)
                logString += " TeamUniqueId: " + TeamUniqueId.ToString();

            foreach (string parameter in _parameters)
            {
                logString += " Parameter[" + parameterNumber.ToString() + "]: " + parameter;
                parameterNumber++;
            }

            return logString;
        }

        /// <summary>
        /// Rebuilds _parameters from Parameter and always returns true. LoadXml throws on malformed
        /// text. Parameter must contain a Parameters element. Reading stops at the first absent or
        /// empty attribute: parameter0="42" parameter1="" parameter2="x" yields only ["42"].
        /// </summary>
        private bool ParseParameters()
        {
            XmlElement element;
            string attachmentNumber;
            string attributeValue;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Parameter);

            element = (XmlElement)doc.GetElementsByTagName("Parameters")[ 0 ];

            int attachmentCounter = 0;
            attachmentNumber = "parameter" + attachmentCounter.ToString();
            attributeValue = "default";

            _parameters.Clear();

            while (true)
            {
                attributeValue = element.GetAttribute(attachmentNumber);

                // GetAttribute returns an empty string for an absent attribute, which is what ends
                // the loop.
                if (attributeValue == "" || attributeValue == null)
                    break;

                _parameters.Add(attributeValue);

                attachmentCounter++;
                attachmentNumber = "parameter" + attachmentCounter.ToString();
            }

            return true;
        }
    }

    /// <summary>
    /// Elevates task processing from the networking thread to the Main thread, for the performance
    /// of certain operations.  This class performs the operation elevation and contains a number of
    /// helper methods for accomplishing this which should be performed carefully.
    /// </summary>
    class SyncOperation : Event
    {
        /// <summary>
        /// These fields carry the arguments of one pending call. Each public method overwrites them
        /// before PerformSyncOperation, so an instance carries one call at a time.
        /// </summary>
        string _strParam1 = null;
        ulong _ulParam1 = 0;
        ulong _fileUniqueId = 0;

        SyncOperationType _syncOperation;
        System.Threading.EventWaitHandle _syncEvent;

        bool _response;
        ProblemFileResult _problemFileResult;
        ProblemFile _problemFile;


        public SyncOperation(EventManager eventManager)
            :base(eventManager)
        {
            _syncEvent = null;
            _response = false;
            _fileUniqueId = 0;
            _problemFileResult = ProblemFileResult.Success;
            _problemFile = null;
        }

        ~SyncOperation()
        {
        }

        public override bool HandleEvent()
        {
            return false;
        }

        /// <summary>
        /// Runs from the queued CrossThreadCall packet. It must always reach _syncEvent.Set(),
        /// otherwise the caller waits out its timeout, or forever with -1. That is why resolve
        /// errors are caught instead of propagated.
        /// </summary>
        public override void StartMainThreadWork()
        {
            switch (_syncOperation)
            {
                case SyncOperationType.AddFolderChangeType:
                    _eventManager.AddFolderChange(_ulParam1, _strParam1);
                    _response = true;
                    break;

                case SyncOperationType.RemoveFolderChangeType:
                    _response = _eventManager.RemoveFolderChange(_ulParam1);
                    break;

                case SyncOperationType.ProblemFileResolve:
                    try
                    {
                        // The resolve option travels in _ulParam1 and is narrowed to int here.
                        _problemFileResult = _problemFile.TryResolve((int)_ulParam1);
                        _eventManager.SetLastError(P2PError.Success);
                    }

                    // There really shouldn't be any exception from resolving.  We catch this here
                    // just so we can respond the wait event in the fle worker thread.
                    catch
                    {
                        Logger.Add("SyncOperation.StartMainThreadWork - ProblemFileResolve", true);
                        _problemFileResult = ProblemFileResult.Fail;
                    }
                    break;

                default:
                    break;
            }

            // _syncEvent exists only while PerformSyncOperation is waiting, so after a timeout
            // there may be no handle left to set.
            System.Threading.EventWaitHandle syncEvent = _syncEvent;
            if (syncEvent != null)
            {
                try
                {
                    syncEvent.Set();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public override bool IsComplete()
        {
            return Complete;
        }

        /// <summary>
        /// When the Ignore file has changed, this function is used to force a reload and, potentially,
        /// remove any files that are newly ignored.
        /// </summary>
        public void ReloadIgnoredItems()
        {
            _syncOperation = SyncOperationType.ReloadIgnore;
            PerformSyncOperation(_eventManager.Settings.MaxMethodWait);
        }

        /// <summary>
        /// Executes the main thread call to sync all local file changes.
        /// </summary>
        public void StartFileSyncs(ulong fileUniqueId = 0)
        {
            _fileUniqueId = fileUniqueId;
            _syncOperation = SyncOperationType.StartSyncing;
            PerformSyncOperation(_eventManager.Settings.MaxMethodWait);
        }

        /// <summary>
        /// Executes the Main thread call to add a file system change notification watch
        /// </summary>
        public bool AddFolderChange(ulong teamUniqueId, string sharePath)
        {
            _ulParam1 = teamUniqueId;
            _strParam1 = sharePath;
            _syncOperation = SyncOperationType.AddFolderChangeType;

            // Unlike the other calls, this waits with -1 rather than MaxMethodWait.
            PerformSyncOperation(-1);

            return _response;
        }

        /// <summary>
        /// Remove the file system monitor for the team
        /// </summary>
        public bool RemoveFolderChange(ulong teamUniqueId)
        {
            _syncOperation = SyncOperationType.RemoveFolderChangeType;
            _ulParam1 = teamUniqueId;

            PerformSyncOperation(_eventManager.Settings.MaxMethodWait);

            return _response;
        }

        /// <summary>
        /// Resolve a problem file that can't be resolved from the systems thread
        /// </summary>
        public ProblemFileResult TryResolve(ProblemFile problemFile, ulong option)
        {
            _syncOperation = SyncOperationType.ProblemFileResolve;
            _ulParam1 = option;
            _problemFile = problemFile;

            PerformSyncOperation(_eventManager.Settings.MaxMethodWait);

            return _problemFileResult;
        }

        public override string ClassName()
        {
            return "SyncOperation";
        }

        /// <summary>
        /// This method is the basic entry to call cross thread.  It must be used by all public, Main thread, method calls.
        /// It takes care of:
        /// 1) Creating a new Event Wait Handle that insures that only one call at a time will occur.
        /// 2) Creating a call to the iocp thread via a delegate and a generic arg wrapper.
        /// 3) Queueing the call in the EventManager for commuincating with the iocp thread
        /// 4) Wait until the iocp thread signals the event wait handle.
        /// 5) This method also accepts a wait method which will block for a specific amount of time, default is infinite.  If the
        ///    the wait time error, the method will return with the error code set to P2PError.ServerTimeout.
        /// 6) The method also processes windows message queue during the wait, so the users thread will continue to function normally and
        ///    the machine does not appear to freeze.
        /// 
        /// Initialize the synchonization objects that we will use to wait during the iocp thread to 
        /// finish this operation.  We must create this event every time an async IO operation is performed.
        /// </summary>
        public bool PerformSyncOperation(int wait = -1)
        {
            // The error is reset first so the result reflects only this call: ServerTimeout from
            // the wait, or whatever the main thread work set.
            _eventManager.SetLastError(P2PError.Success);
            // Manual reset, starting unsignalled. Once Set it stays signalled, so a Set that
            // happens before the wait begins is not lost.
            _syncEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);

            // Queue up the completion packet, which holds the appropriate info to spawn the events,
            // on the Async threads.  The IOCP thread will wait until we are notified via the GuiComm
            // object then continue processing.
            System.Reflection.MethodBase method = typeof(SyncOperation).GetMethod("StartMainThreadWork");

            CompletionPacket completionPacket = new CompletionPacket(CompletionPacketType.CrossThreadCall,
                                                                    method,
                                                                    this);

            _eventManager.AsyncCallInThread(completionPacket);

            if (!Utilities.LormevioWait(_syncEvent, wait, _eventManager.GuiWorkerComm.ProcessWindowsMessagesDuringSyncOperation))
                _eventManager.SetLastError(P2PError.ServerTimeout);

            _syncEvent.Dispose();
            _syncEvent = null;

            // True unless the wait timed out or the main thread work left another error.
            return _eventManager.GetLastError() == P2PError.Success;
        }

    }
}
