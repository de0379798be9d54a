/*
 * Presents ProblemFile records as sync warnings. P2PSyncWarning forwards fields from an attached
 * ProblemFile and converts its problem kind and its resolve outcomes into the SyncWarningType and
 * SyncWarningResult enums. P2PSyncWarningCollection rebuilds its contents from a list of
 * ProblemFile objects. Reads go to the attached object every time, so Attach must come first and
 * values are never cached.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class P2PSyncWarning
    {
        private ProblemFile _problemFile;

        public P2PSyncWarning()
        {
        }

        public void Attach(ProblemFile problemFile)
        {
            _problemFile = problemFile;
        }

        public UInt64 UniqueId
        {
            get { return _problemFile.UniqueId; }
        }

        public UInt64 FileUniqueId
        {
            get { return _problemFile.FileUniqueId; }
        }

        public String Filename
        {
            get { return _problemFile.Filename; }
        }

        public String LocalFilename
        {
            get { return _problemFile.LocalFilename; }
        }

        public String LocalFolder
        {
            get { return _problemFile.LocalFolder; }
        }

        public DateTime InsertDate
        {
            // Parsed with DateTime.Parse on each read; stored text it cannot read throws
            // FormatException.
            get { return DateTime.Parse(_problemFile.InsertDate); }
        }

        public SyncWarningType Type
        {
            // Recomputed from the attached ProblemFile on every read, so a change to its Problem
            // shows here without reattaching.
            get { return ConvertEnum(_problemFile.Problem); }
        }

        public UInt64 TeamUniqueId
        {
            get { return _problemFile.TeamUniqueId; }
        }

        public String ErrorDescription
        {
            get { return _problemFile.ErrorDescription(); }
        }

        public SyncWarningResult Resolve()
        {
            // Passes 0 to TryResolve, the same value ResolveConflictRename uses when renameBackup
            // is false.
            return ConvertEnum(_problemFile.TryResolve(0));
        }

        public bool Delete()
        {
            return _problemFile.Delete();
        }

        public SyncWarningResult ResolveConflictRename(bool renameBackup)
        {
            // For any problem other than ConflictRename this returns Fail without calling
            // TryResolve, so the file is left untouched.
            if (_problemFile.Problem != ProblemOperation.ConflictRename)
                return SyncWarningResult.Fail;
            // The flag becomes the integer argument TryResolve takes: true gives 1, false gives 0.
            var backup = renameBackup ? 1 : 0;
            return ConvertEnum(_problemFile.TryResolve(backup));
        }

        /// <summary>
        /// Maps each listed ProblemOperation to the SyncWarningType of the same name. Any other
        /// value becomes NoWarning, so callers see it as no warning at all.
        /// </summary>
        protected SyncWarningType ConvertEnum(ProblemOperation type)
        {
            switch (type)
            {
                case ProblemOperation.NoProblem:
                    return SyncWarningType.NoWarning;
                case ProblemOperation.RenameFileLocked:
                    return SyncWarningType.RenameFileLocked;
                case ProblemOperation.MoveFileLocked:
                    return SyncWarningType.MoveFileLocked;
                case ProblemOperation.DeleteFileLocked:
                    return SyncWarningType.DeleteFileLocked;
                case ProblemOperation.UpdateFileLocked:
                    return SyncWarningType.UpdateFileLocked;
                case ProblemOperation.IncorrectChecksum:
                    return SyncWarningType.IncorrectChecksum;
                case ProblemOperation.ConflictRename:
                    return SyncWarningType.ConflictRename;
                case ProblemOperation.DeleteFolderLocked:
                    return SyncWarningType.DeleteFolderLocked;
                case ProblemOperation.AddFileLocked:
                    return SyncWarningType.AddFileLocked;
                case ProblemOperation.FilenameTooLong:
                    return SyncWarningType.FilenameTooLong;
                default:
                    return SyncWarningType.NoWarning;
            }
        }

        /// <summary>
        /// Maps each listed ProblemFileResult to its SyncWarningResult counterpart, with Success
        /// becoming Resolved.
        /// </summary>
        protected SyncWarningResult ConvertEnum(ProblemFileResult result)
        {
            switch (result)
            {
                case ProblemFileResult.Success:
                    return SyncWarningResult.Resolved;
                case ProblemFileResult.Fail:
                    return SyncWarningResult.Fail;
                case ProblemFileResult.NotShared:
                    return SyncWarningResult.NotShared;
                case ProblemFileResult.AlreadySolved:
                    return SyncWarningResult.AlreadySolved;
                case ProblemFileResult.FileDoesNotExist:
                    return SyncWarningResult.FileDoesNotExist;
                case ProblemFileResult.QueuedToSync:
                    return SyncWarningResult.QueuedToSync;
                case ProblemFileResult.FileIgnored:
                    return SyncWarningResult.FileIgnored;
                case ProblemFileResult.NoPeers:
                    return SyncWarningResult.NoPeers;
                case ProblemFileResult.InvalidOperation:
                    return SyncWarningResult.InvalidOperation;

                default:
                    return SyncWarningResult.Resolved;
            }
        }
    }

    public class P2PSyncWarningCollection : List<P2PSyncWarning>
    {
        public P2PSyncWarningCollection()
        {
        }

        ~P2PSyncWarningCollection()
        {
            ReleaseProblemFiles();
        }

        public void FillCollection(List<ProblemFile> problemFiles)
        {
            // Clears first, so the collection mirrors only the latest list: filling with three
            // problem files and then with two leaves two items.
            ReleaseProblemFiles();
            foreach (var entity in problemFiles)
            {
                var problemFile = new P2PSyncWarning();
                problemFile.Attach(entity);
                this.Add(problemFile);
            }
        }

        public void ReleaseProblemFiles()
        {
            this.Clear();
        }

    }
}
