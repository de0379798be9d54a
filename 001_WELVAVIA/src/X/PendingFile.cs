/*
 * Queues file changes in the PendingFile table, one row per item, through the shared
 * Database.Connection. Adds and updates are recorded by filename and deletes by the file's unique
 * id; each row also carries the operation as its int value. An empty list writes nothing.
 */
using System;
using System.Collections.Generic;
using Foundation;
using AppKit;
using SQLite;

namespace WELVAVIA.X
{	
    public class PendingFile
    {
        /// <summary>
        /// Stored as ints: OperationNone is 0, then 1 for add, 2 for update and 3 for delete, since
        /// C# numbers the later members in sequence.
        /// </summary>
        public enum OperationType
        {
            OperationNone = 0,
            OperationAddFile,
            OperationUpdateFile,
            OperationDeleteFile
        }

        public UInt64 UniqueId;
        public UInt64 FileUniqueId;
        public string Filename;
        public OperationType Operation;

        public static void SavePendingAdds(List<string> filenames)
        {
            foreach (string filename in filenames)
            {
                var pendingFile = new DataDb.PendingFile();
                pendingFile.Filename = filename;
                pendingFile.Operation = (int)OperationType.OperationAddFile;
                Database.Connection.Insert(pendingFile);
            }
        }

        public static void SavePendingUpdates(List<string> filenames)
        {
            foreach (string filename in filenames)
            {
                var pendingFile = new DataDb.PendingFile();
                pendingFile.Filename = filename;
                pendingFile.Operation = (int)OperationType.OperationUpdateFile;
                Database.Connection.Insert(pendingFile);
            }
        }

        public static void SavePendingDeletes(List<UInt64> fileUniqueIds)
        {
            foreach (UInt64 fileUniqueId in fileUniqueIds)
            {
                var pendingFile = new DataDb.PendingFile();
                // The unsigned id is cast to the signed column type; in an unchecked context an id
                // above long.MaxValue wraps to a negative number.
                pendingFile.FileUniqueId = (long)fileUniqueId;
                pendingFile.Operation = (int)OperationType.OperationDeleteFile;
                Database.Connection.Insert(pendingFile);
            }
        }
    }
}
