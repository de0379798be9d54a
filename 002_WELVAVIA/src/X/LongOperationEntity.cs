/*
 * Stores one LongOperation row, identified by the UniqueId the database assigns on insert. Save
 * inserts or updates depending on New, and Delete removes the row by UniqueId. Both report failure
 * by returning false instead of throwing.
 */
namespace WELVAVIA.X
{
    using System;

    public class LongOperationEntity
    {
        public ulong UniqueId;
        public LongOperationType Type;
        public string Parameter;
        public ulong TeamUniqueId;
        public string InsertDate;
        /// <summary>
        /// True until the first successful Save; it selects Insert over Update.
        /// </summary>
        public bool New;
        private const string baseLongOperationRetrieve = "Select * From LongOperation ";

        public LongOperationEntity()
        {
            this.New = true;
        }

        ~LongOperationEntity()
        {
        }

        public virtual bool Save()
        {
            string cmd = null;
            if (this.New)
            {
                // Type is written to the column named Operation.
                cmd = "Insert Into LongOperation (Operation, TeamUniqueId, Parameter, InsertDate) Values (" + ((int) this.Type) + ", " + this.TeamUniqueId + ", '" + Utilities.SqlFix(this.Parameter) + "', '" + Utilities.SqlFix(this.InsertDate) + "')";
            }
            else
            {
                cmd = "Update LongOperation Set Operation = " + ((int) this.Type) + ", TeamUniqueId = " + this.TeamUniqueId + ", Parameter = '" + Utilities.SqlFix(this.Parameter) + "', InsertDate = '" + Utilities.SqlFix(this.InsertDate) + "' Where UniqueId = " + this.UniqueId;
            }
            Query query = new Query(null);
            query.Execute(cmd);
            if (((query.GetErrno() != SQLite.SQLite3.Result.OK) && (query.GetErrno() != SQLite.SQLite3.Result.Done)) && (query.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                return false;
            }
            if (this.New)
            {
                // After an insert, UniqueId is read from LastInsertID as a long and cast to ulong.
                // Update and Delete both key on it, so a new entity must be saved once before
                // either can reach its row.
                this.UniqueId = (ulong)query.LastInsertID<long>();
            }
            this.New = false;
            return true;
        }

        public virtual bool Delete()
        {
            // Leaves every field, including New and UniqueId, unchanged after the delete.
            string cmd = "Delete From LongOperation Where UniqueId = " + this.UniqueId;
            Query query = new Query(null);
            query.Execute(cmd);
            if (((query.GetErrno() != SQLite.SQLite3.Result.OK) && (query.GetErrno() != SQLite.SQLite3.Result.Done)) && (query.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                return false;
            }
            return true;
        }

        public static string BaseSqlRetrieve()
        {
            // Callers append their own where clause after the trailing space.
            return "Select * From LongOperation ";
        }
    }
}
