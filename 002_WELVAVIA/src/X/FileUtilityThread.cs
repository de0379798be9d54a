/*
 * Runs one FileUtility folder query on a CThread worker while the calling thread waits. Each
 * public method stores the query to run and its folder in fields. It then starts the worker,
 * blocks on the stop event and then on Wait, and returns the result field. Run reads the selector,
 * writes the result field and signals the event, so the fields carry the request and the result
 * between the threads.
 */
using System.Collections.Generic;
using System.Threading;

namespace WELVAVIA.X
{
    class FileUtilityThread : CThread
    {
        private MethodToCall _method;
        private List<string> _filenames;
        private string _folder;
        long _numFiles;
        private bool _response;

        public FileUtilityThread()
        {
            _response = false;
            _numFiles = 0;

            // Created unsignalled; Run sets it once the result field is written.
            this._stopEvent = new ManualResetEvent(false);
        }

        ~FileUtilityThread()
        {
            this._stopEvent.Dispose();
            this._stopEvent = null;
        }

        public long GetLockedFilenamesUnderFolder(out List<string> filenames, string folder)
        {
            _method = MethodToCall.GetLockedFilenamesUnderFolderMethod;
            _folder = folder;
            Start();
            Utilities.LormevioWait(_stopEvent, -1, true);
            Wait();
            filenames = _filenames;
            return _numFiles;
        }


        public bool IsFolderDeletable(string folder)
        {
            _method = MethodToCall.IsFolderDeletableMethod;
            _folder = folder;
            Start();
            Utilities.LormevioWait(_stopEvent, -1, true);
            Wait();
            return _response;
        }

        public override int Run()
        {
            switch (_method)
            {
                case MethodToCall.GetLockedFilenamesUnderFolderMethod:
                    _numFiles = FileUtility.GetLockedFilenamesUnderFolder(out _filenames, _folder);
                    break;
                case MethodToCall.IsFolderDeletableMethod:
                    _response = FileUtility.IsFolderDeletable(_folder);
                    break;
            }
            // Set last, after the result field, so the waiting caller reads a finished value.
            _stopEvent.Set();
            return 0;
        }

        enum MethodToCall
        {
            GetLockedFilenamesUnderFolderMethod,
            IsFolderDeletableMethod
        }
    }
}
