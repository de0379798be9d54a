/*
 * Queues file operations as rows of the PendingFile table. Each static method inserts one
 * DataDb.PendingFile row per list item through Database.Connection.Insert, tagged with the
 * matching OperationType value. Adds and updates are recorded by filename and deletes by file id.
 * An empty list inserts nothing.
 */
namespace WELVAVIA.X
{
	using System.Security;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
 
    public class PendingFile
    {
        public ulong UniqueId;
        public ulong FileUniqueId;
        public string Filename;
        /// <summary>
        /// The static save methods do not read or set these instance fields; they build
        /// DataDb.PendingFile rows instead.
        /// </summary>
        public OperationType Operation;

        public PendingFile()
        {
        }

        public static void SavePendingAdds(System.Collections.Generic.List<string> filenames)
        {
            foreach (string filename in filenames)
            {
                DataDb.PendingFile inputFile = new DataDb.PendingFile();
                inputFile.Filename = filename;
                // The enum is stored as its integer value, 1 for an add.
                inputFile.Operation = (int)OperationType.OperationAddFile;                
                Database.Connection.Insert(inputFile);
            }
        }

        public static void SavePendingUpdates(System.Collections.Generic.List<string> filenames)
        {
            foreach (string filename in filenames)
            {
                DataDb.PendingFile inputFile = new DataDb.PendingFile();
                inputFile.Filename = filename;
                // Stored as 2; rows queued for update differ from adds only in this value.
                inputFile.Operation = (int)OperationType.OperationUpdateFile;                
                Database.Connection.Insert(inputFile);
            }
        }

        public static void SavePendingDeletes(System.Collections.Generic.List<ulong> fileUniqueIds)
        {
            foreach (ulong uid in fileUniqueIds)
            {
                DataDb.PendingFile inputFile = new DataDb.PendingFile();
                // The file id is cast from ulong to long to fit the row field, and Filename is
                // left unset for deletes.
                inputFile.FileUniqueId = (long)uid;
                inputFile.Operation = (int)OperationType.OperationDeleteFile;                
                Database.Connection.Insert(inputFile);
            }
        }

        /// <summary>
        /// Members take the default numbering 0 to 3 in declaration order, and those integers are
        /// what the rows store, so reordering them changes the meaning of rows already queued.
        /// </summary>
        public enum OperationType
        {
            OperationNone,
            OperationAddFile,
            OperationUpdateFile,
            OperationDeleteFile
        }
    }
}
