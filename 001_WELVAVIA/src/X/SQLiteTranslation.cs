using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SQLite;

namespace WELVAVIA.X
{
    /// <summary>
    /// Maps local entry IDs to remote record IDs in translation.db. Each shared folder gets its own
    /// table named networkID + "_" + folderID, so every network's tables share the network ID as a
    /// name prefix.
    /// </summary>
    public class SQLiteTranslation
    {
        private SQLiteManagerDB _db;
        private string _dbFile;

        public SQLiteTranslation()
        {
            // The file path is fixed per instance, so every method here works against the same
            // translation.db in the config folder.
            _dbFile = Path.Combine(Utilities.GetConfigFolder(), "translation.db");
            _db = new SQLiteManagerDB();
        }

        /// <summary>
        /// The finalizer closes the connection as a last resort, so callers that opened it should
        /// still close it through CloseDatabase.
        /// </summary>
        ~SQLiteTranslation()
        {
            _db.Close();
        }

       /// <summary>
        /// Opens the database file that is assigned by the contructor
        /// If the database is already open, then it will just return true
        /// </summary>
        public bool OpenDatabase()
        {
            try
            {
                // Returning early keeps one long-lived connection, because reopening the file for
                // every insert is slow.
                if (_db.IsOpen()) //if we've opened the database, just return true
                    return true;
                _db.Open(_dbFile);
            }
            catch (Exception ex)
            {
                Logger.Add("Cannot open translation.db: " + ex.Message, true, false);
            }

            // Failures are logged rather than thrown, so callers must check the returned flag
            // before using the database.
            return _db.IsOpen();
        }

       public void CompressDatabase()
       {
           // VACUUM rewrites the whole file, so its cost grows with the database size.
           _db.ExecuteSQL("VACUUM;"); //compress database (speeds up insert statements afterwards)
       }

        /// <summary>
        /// Closes the connection if it was opened by the caller.
        /// If the SQlite database was opened/closed multiple times while inserting records, performance is severly reduced.
        /// </summary>
        public void CloseDatabase(bool wasOpenedbyCaller)
        {
            // Only the caller that did the opening closes the connection. Nested helpers pass
            // false so a batch of inserts keeps one connection open.
            if (wasOpenedbyCaller)
            {
                if (_db.IsOpen())
                {
                    _db.Close();
                }
            }
        }

        /// <summary>
        /// Gets all tables that exist in the opened database
        /// The tables are seperated with a semicolon
        /// </summary>
        public string GetAllNetworkTables()
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);

            var sb = new StringBuilder();
            // This lists every table, including folder tables from all networks, joined as
            // "a;b;c". An empty database gives an empty string.
            var dt = _db.GetList<ItemString>("SELECT name as Value FROM sqlite_master WHERE type='table'");
            foreach (var dr in dt)
            {
                if (sb.Length > 0)
                    sb.Append(";");
                sb.Append(dr.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// If the database does not exist, it will create it.
        /// If the database file does exist, then it will just return true
        /// </summary>
        public bool CreateDBFile()
        {
            try
            {
                // An existing file is accepted as it is, with no check of its tables.
                if (System.IO.File.Exists(_dbFile))
                    return true;
                // Opening a missing file makes SQLite create it empty. Closing at once leaves no
                // connection behind.
                _db.Open(_dbFile);
                _db.Close();
            }
            catch (Exception ex)
            {
                Logger.Add(string.Format("Cannot create a database, path={0}, error='{1}'", _dbFile, ex.Message), true, false);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Does the table exist in the database
        /// </summary>
        /// <param name="networkID"></param>
        public bool TranslationTableExists(string networkID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);

            // LIKE matches by prefix, so any table whose name starts with the network ID counts. A
            // network ID that is a prefix of another network's ID also matches those tables, and
            // "_" and "%" inside the ID act as wildcards.
            var dbSELECT = string.Format("SELECT COUNT(*) FROM sqlite_master WHERE TYPE='table' AND NAME LIKE '{0}%'", EscapeValue(networkID));
            if (_db.ExecScalar(dbSELECT) > 0)
                return true;
            return false;
        }

        public void DeleteNetworkTables(string networkID)
        {
            if(!_db.IsOpen())
                _db.Open(_dbFile);
            // The same prefix match as in TranslationTableExists selects candidate tables, and only
            // names that start with the network ID followed by "_" get dropped.
            var dbSELECT = string.Format("SELECT name as Value FROM sqlite_master WHERE type='table' and name LIKE '{0}%'", EscapeValue(networkID));
            var tables = _db.GetList<ItemString>(dbSELECT);
            foreach(var table in tables)
            {
                if (!table.Value.StartsWith(networkID + "_", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Brackets quote the table name and EscapeName doubles any "]", so IDs containing
                // spaces or dashes still form a valid identifier.
                dbSELECT = string.Format("DROP TABLE IF EXISTS [{0}]", EscapeName(table.Value));
                _db.ExecuteSQL(dbSELECT);
            }
        }
        
        /// <summary>
        /// used in migration tool to see if records were dsuccessfully transfered
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public int GetTableRecordCount(string table)
        {
            if(!_db.IsOpen())
                _db.Open(_dbFile);
            var dbSELECT = string.Format("SELECT COUNT(*) FROM [{0}]", EscapeName(table));
            var count = _db.ExecScalar(dbSELECT);
            // ExecScalar returns 0 both for an empty table and on error, so the error code is what
            // tells them apart. A return of -1 means the count failed.
            if(_db.Errno != SQLite3.Result.OK)
                return -1;      //error surfaced!
            return count;
        }
        /// <summary>
        /// Creates a table for a given folder
        /// </summary>
        /// <param name="folderID"></param>
        public void CreateFolderTable(string folderID, string networkID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);
            // The table name is networkID + "_" + folderID. For example, network "N1" and folder
            // "F9" give table "N1_F9".
            var table = networkID + "_" + folderID;
            // Creating a folder table drops any existing one first, so all earlier mappings for
            // that folder are lost.
            string dbSELECT = string.Format("DROP TABLE IF EXISTS [{0}]", EscapeName(table));
            _db.ExecuteSQL(dbSELECT);
            // RecordID is the primary key and EntryID is UNIQUE, so each local entry maps to at
            // most one record and each record to at most one entry.
            dbSELECT = string.Format("CREATE TABLE [{0}] (RecordID TEXT NOT NULL PRIMARY KEY, EntryID TEXT NOT NULL UNIQUE)", EscapeName(table));
            _db.ExecuteSQL(dbSELECT);
        }

        public void DeleteFolderTable(string networkID, string folderID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);
            var table = networkID + "_" + folderID;
            string dbSELECT = string.Format("DROP TABLE IF EXISTS [{0}]", EscapeName(table));
            _db.ExecuteSQL(dbSELECT);
        }

        /// <summary>
        /// Deletes all data that was stored in the table from the folder
        /// </summary>
        /// <param name="folderID"></param>
        /// <param name="networkID"></param>
        public void ClearFoldersTable(string networkID, string folderID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);
            var table = networkID + "_" + folderID;
            string dbSELECT = string.Format("DELETE FROM [{0}]", EscapeName(table));
            // An empty table deletes zero rows, and that case is only logged.
            if (_db.ExecuteSQL(dbSELECT) < 1)
            {
                Logger.Add(string.Format("FolderID {0} NetworkID {1}: no data found to be removed", folderID, networkID), true, false);
            }
        }
        /// <summary>
        /// Does the table exist in the database
        /// </summary>
        /// <returns></returns>
        public bool CheckFolderTable(string folderID, string networkID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);
            var table = networkID + "_" + folderID;
            return _db.TableExists(table);
        }

        /// <summary>
        /// Checks to see if the message record has already been added to the translation table
        /// to prevent duplicates
        /// </summary>
        /// <param name="entryID"></param>
        /// <param name="recordID"></param>
        /// <param name="folderID"></param>
        /// <returns></returns>
        public bool RecordExists(string entryID, string recordID, string folderID, string networkID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);
            var table = networkID + "_" + folderID;
            int count = 0;
            // A missing folder table counts as "not found" here, and no table is created.
            if (_db.TableExists(table))
            {
                // Single quotes in values are doubled by EscapeValue, so an ID containing an
                // apostrophe still forms a valid literal.
                string dbSELECT = string.Format("SELECT count(*) FROM [{0}] WHERE RecordID = '{1}' AND  EntryID='{2}'", EscapeName(table), EscapeValue(recordID), EscapeValue(entryID));
                count = _db.ExecScalar(dbSELECT);
            }
            return count > 0;
        }
        /// <summary>
        /// Does the specified entryID exist already 
        /// </summary>
        /// <param name="entryID"></param>
        /// <param name="folderID"></param>
        /// <param name="networkID"></param>
        /// <returns></returns>
        public bool EntryIDExists(string entryID, string folderID, string networkID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);
            var table = networkID + "_" + folderID;
            var count = 0;
            if (_db.TableExists(table))
            {
                var dbSELECT = string.Format("SELECT count(*) FROM [{0}] WHERE EntryID='{1}'", EscapeName(table), EscapeValue(entryID));
                count = _db.ExecScalar(dbSELECT);
            }
            return count > 0;
        }

        /// <summary>
        /// Does the specified recordID exist already 
        /// </summary>
        /// <param name="recordID"></param>
        /// <param name="folderID"></param>
        /// <param name="networkID"></param>
        /// <returns></returns>
        public bool RecordIDExists(string recordID, string folderID, string networkID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);
            var table = networkID + "_" + folderID;
            var count = 0;
            if (_db.TableExists(table))
            {
                var dbSELECT = string.Format("SELECT count(*) FROM [{0}] WHERE RecordID='{1}'", EscapeName(table), EscapeValue(recordID));
                count = _db.ExecScalar(dbSELECT);
            }
            return count > 0;
        }

        /// <summary>
        /// Inserts or updates a message record into the database table
        /// </summary>
        /// <param name="entryID"></param>
        /// <param name="recordID"></param>
        /// <param name="folderID"></param>
        public void UpdateOrInsert(string entryID, string recordID, string folderID, string networkID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);
            //try up to five times
            var reply = false;
            // Makes up to five attempts, stopping at the first success. Rejections caused by bad
            // input fail the same way on every try, so they are logged five times over.
            for(var i = 0; i < 5 && !reply; i++)
               reply = _processMessageRecord(entryID, recordID, folderID, networkID, true);
            if (!reply)
            {
                Logger.Add(string.Format("Processing attempt failed in UpdateOrInsert(): EntryID={0}, RecordID={1}, FolderID={2}, NetworkID={3}", entryID, recordID, folderID, networkID), true, false);
            }
        }
        /// <summary>
        /// Inserts a message record into the database table
        /// </summary>
        ///
        public bool Insert(string entryID, string recordID, string folderID, string networkID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);

            var reply = false;
            // When update is false, an existing pair or an existing entry ID counts as failure, so
            // all five attempts fail and Insert returns false for duplicates.
            for(var i = 0; i < 5 && !reply; i++)
                reply = _processMessageRecord(entryID, recordID, folderID, networkID, false);
            if (!reply)
            {
                Logger.Add(string.Format("Processing attempt failed in Insert(): EntryID={0}, RecordID={1}, FolderID={2}, NetworkID={3}", entryID, recordID, folderID, networkID), true, false);
            }
            return reply;
        }

       /// <summary>
       /// Inserts or updates a message record into the database table
       /// </summary>
       /// <param name="entryID"></param>
       /// <param name="recordID"></param>
       /// <param name="folderID"></param>
       private bool _processMessageRecord(string entryID, string recordID, string folderID, string networkID, bool update)
       {
           int action = 0;
           // All four IDs are required because they form both the table name and the key values.
           // An empty one fails without touching the database.
           if (string.IsNullOrEmpty(recordID))
           {
               Logger.Add("Empty parameter for RecordID in _processMessageRecord()", true, false);
               return false;
           }
           if (string.IsNullOrEmpty(entryID))
           {
               Logger.Add("Empty parameter for EntryID in _processMessageRecord()", true, false);
               return false;
           }
           if (string.IsNullOrEmpty(folderID))
           {
               Logger.Add("Empty parameter for FolderID in _processMessageRecord()", true, false);
               return false;
           }
           if (string.IsNullOrEmpty(networkID))
           {
               Logger.Add("Empty parameter for NetworkID in _processMessageRecord()", true, false);
               return false;
           }
           if (!_db.IsOpen())
               _db.Open(_dbFile);

           string dbSELECT;
           string table = networkID + "_" + folderID;

           //Ensure that the table exists. Normally it does
           if (!_db.TableExists(table))
           {
               Logger.Add(string.Format("Warning: table {0} should have existed but was created now.", table), false, false);
               // A missing folder table is created on demand here, because the insert below would
               // fail without it.
               CreateFolderTable(folderID, networkID);
           }
           //See if the recordID and entryID pair already exist
           dbSELECT = string.Format("SELECT count(*) FROM [{0}] WHERE RecordID = '{1}' AND EntryID='{2}'", EscapeName(table), EscapeValue(recordID), EscapeValue(entryID));
           // The exact pair is already stored. In update mode that counts as success with no
           // write. In insert-only mode it is rejected.
           if (_db.ExecScalar(dbSELECT) > 0)
           {
               Logger.Add(string.Format("Warning: Data row already exists: {0}",  dbSELECT), false, false);
               if (!update)
                   return false;
               return true;
           }
           //see if entryid is already existing (not the recordID-entryID pair)
           if(EntryIDExists(entryID, folderID, networkID))
           {
               Logger.Add(string.Format("Warning: Entry ID already exists:{0}", dbSELECT), false, false);
                if (!update)
                    return false;
                RemoveRecordFromEntryID(entryID, folderID, networkID);
           }

            //see if there are multiple records of the same id (can occur in message board for example where messages are added in-between polling delays)
            dbSELECT = string.Format("SELECT count(*) FROM [{0}] WHERE RecordID = '{1}'", EscapeName(table), EscapeValue(recordID));
            var count = _db.ExecScalar(dbSELECT);
            // RecordID is the primary key, so more than one row should not occur. If it does, all
            // the rows are deleted and a fresh row is inserted.
            if (count > 1)
            {
                RemoveRecordFromRecordID(recordID, folderID, networkID);
                action = 1;     //did not exist, oor multiples existed, then we insert again
            }
            else if (count == 1)
                action = 2;    //record existed, insert new
            else
                action = 1;     //did not exist, insert new

            //action = 1 --> Insert and action = 2 --> update
            if (action == 1)
            {
                // action 1 inserts a new row. action 2 rewrites the EntryID of the single existing
                // RecordID row.
                dbSELECT = string.Format("INSERT INTO [{0}] (RecordID, EntryID) Values ('{1}', '{2}')", EscapeName(table), EscapeValue(recordID), EscapeValue(entryID));
            }
            else if(action == 2)
            {
                dbSELECT = string.Format("UPDATE [{0}] SET EntryID='{1}' WHERE RecordID='{2}'", EscapeName(table), EscapeValue(entryID), EscapeValue(recordID));
            }

            // Exactly one row must change. Any other count, including a constraint failure,
            // returns false so the caller retries.
            if (action > 0 && _db.ExecuteSQL(dbSELECT) != 1)
            {
                Logger.Add(string.Format("Record could not be inserted/updated: {0}", dbSELECT), true, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes a message record from the database table
        /// </summary>
        /// <param name="recordID"></param>
        /// <param name="folderID"></param>
        public void RemoveRecordFromRecordID(string recordID, string folderID, string networkID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);
            var table = networkID + "_" + folderID;
            string dbSELECT = string.Format("DELETE FROM [{0}] WHERE RecordID = '{1}'", EscapeName(table), EscapeValue(recordID));
            // A delete that finds no rows is only logged, so removing an absent ID is harmless.
            if (_db.ExecuteSQL(dbSELECT) < 1)
            {
                Logger.Add(string.Format("RecordID to remove {0} FolderID {1} NetworkID {2}: no data found to be removed", recordID, folderID, networkID), false, false);
            }
        }

        /// <summary>
        /// Removes a message record from the database table
        /// </summary>
        /// <param name="entryID"></param>
        /// <param name="folderID"></param>
        public void RemoveRecordFromEntryID(string entryID, string folderID, string networkID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);
            var table = networkID + "_" + folderID;
            string dbSELECT = string.Format("DELETE FROM [{0}] WHERE EntryID = '{1}'", EscapeName(table), EscapeValue(entryID));
            if (_db.ExecuteSQL(dbSELECT) < 1)
            {
                Logger.Add(string.Format("EntryID to remove {0} FolderID {1} NetworkID {2}: no data found to be removed", entryID, folderID, networkID), false, false);
            }
        }

        /// <summary>
        /// Gets the entryID that corresponds to the recordID
        /// </summary>
        /// <param name="recordID"></param>
        /// <param name="folderID"></param>
        /// <returns></returns>
        public string GetEntryIDByRecordID(string recordID, string folderID, string networkID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);
            string entryID = null;
            // A missing folder table returns null and is logged, instead of failing the query.
            if(CheckFolderTable(folderID, networkID))
            {
                var table = networkID + "_" + folderID;
                string dbSELECT = string.Format("SELECT EntryID as Value FROM [{0}] WHERE RecordID = '{1}'", EscapeName(table), EscapeValue(recordID));
                var r = _db.GetList<ItemString>(dbSELECT).ToList();

                // When no row matches, the result stays null. Because RecordID is unique, at most
                // one row is expected.
                if (r.Count > 0)
                    entryID = r[0].Value;
            }
           else
                Logger.Add(string.Format("Table not found, FolderID={0}, NetworkID={1}", folderID, networkID), true, false);

            return entryID;
        }
        /// <summary>
        /// Gets the recordID that corresponds to the entryID
        /// </summary>
        /// <param name="entryID"></param>
        /// <param name="folderID"></param>
        /// <returns></returns>
        public string GetRecordIDByEntryID(string entryID, string folderID, string networkID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);
            string recordID = null;
            if (CheckFolderTable(folderID, networkID))
            {
                var table = networkID + "_" + folderID;
                string dbSELECT = string.Format("SELECT RecordID as Value FROM [{0}] WHERE EntryID = '{1}'", EscapeName(table), EscapeValue(entryID));
                var r = _db.GetList<ItemString>(dbSELECT).ToList();

                // Because EntryID is UNIQUE, at most one record ID can match. No match returns
                // null.
                if (r.Count > 0)
                    recordID = r[0].Value;
            }
            else
                Logger.Add(string.Format("Table not found, FolderID={0}, NetworkID={1}", folderID, networkID), true, false);

            return recordID;
        }
        /// <summary>
        /// loads all the entry ids of the folder (for a fast lookup)
        /// </summary>
        /// <param name="folderID"></param>
        /// <returns></returns>
        public List<string> LoadFolderContent(string folderID, string networkID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);
            var lst = new List<string>();
            var table = networkID + "_" + folderID;
            // Unlike the lookup methods, this does not check whether the table exists, so a
            // missing folder table is handed to the query as is.
            string dbSELECT = string.Format("SELECT EntryID as Value FROM [{0}]", EscapeName(table));
            foreach (var dr in _db.GetList<ItemString>(dbSELECT))
                lst.Add(dr.Value);
            return lst;
        }
        /// <summary>
        /// Loads a complete network folder translation table
        /// </summary>
        /// <param name="NetworkID"></param>
        /// <returns></returns>
        public Dictionary<string, string> LoadNetworkContent(string NetworkID)
        {
            if (!_db.IsOpen())
                _db.Open(_dbFile);
            var dic = new Dictionary<string, string>();
            //get all synchronized folders that exist
            string dbSELECT = string.Format("SELECT name as Value FROM sqlite_master WHERE type='table' and name LIKE '{0}%'", EscapeValue(NetworkID));
            var table = _db.GetList<ItemString>(dbSELECT);
            foreach (var folderTable in table)
            {
                if (!folderTable.Value.StartsWith(NetworkID + "_", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Substring keeps the text after the network ID and its underscore.
                // For example, "N1_F9" yields "F9".
                var folderid = folderTable.Value.Substring(NetworkID.Length + 1);
                dbSELECT = string.Format("SELECT EntryID, RecordID FROM [{0}]", EscapeName(folderTable.Value));

                var table2 = _db.GetList<TranslationDb.NetworkFolder>(dbSELECT);
                foreach (var dr in table2)
                {
                    // Dictionary.Add throws if the same RecordId appears in two folder tables of
                    // this network.
                    dic.Add(dr.RecordId, folderid);
                }
            }
            return dic;
        }

        private static string EscapeValue(string value)
        {
            // Doubling quotes only makes a value safe inside '...' literals. It must not be used
            // for identifiers.
            return value == null ? null : value.Replace("'", "''");
        }

        private static string EscapeName(string name)
        {
            // Doubling "]" matches SQLite's rule for [bracket] quoted identifiers. For example,
            // a]b becomes [a]]b].
            return name == null ? null : name.Replace("]", "]]");
        }

    }
}
