/*
 * Keeps a small SQLite file in the configuration folder with three tables: settings holds name and
 * value pairs, while contacts and calendars hold entry-id lists. Each data method first calls
 * OpenDatabase, which opens the file once and creates any missing table. The connection is
 * therefore opened lazily and reopened after CloseDatabase. SaveContent replaces a table's whole
 * id list and then stamps the time in settings, and LoadContent and EntryExists read those lists
 * back. Values go into SQL text with single quotes doubled, so a quote in an id stays inside its
 * literal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace WELVAVIA.X
{
	public class SQLiteLocalContainer
	{
        private SQLiteManagerDB _db;
        /// <summary>
        /// Full path of local_container.db inside Utilities.GetConfigFolder(), fixed at
        /// construction.
        /// </summary>
        private string _dbFile;

        public const string SettingContentContactsLastSaved = "content_contacts_last_saved";
        public const string ContactsTableName = "contacts";
        public const string CalendarsTableName = "calendars";
        private const string SettingsTableName = "settings";

        public SQLiteLocalContainer()
		{
            _dbFile = System.IO.Path.Combine(Utilities.GetConfigFolder(), "local_container.db");
            _db = new SQLiteManagerDB();
        }

        ~SQLiteLocalContainer()
        {
            _db.Close();
        }

        public bool OpenDatabase()
        {
            try
            {
                if (_db.IsOpen())
                    return true;

                _db.Open(_dbFile);

                // First time/build: create the db file and the settings table
                if (!TableExists(SettingsTableName))
                    CreateSettingsTable();

                // These checks call OpenDatabase again, which returns at the IsOpen test because
                // the connection is already open. The table checks therefore run only on the first
                // open of each connection.
                if (!TableExists(ContactsTableName))
                    CreateTable(ContactsTableName);

                if (!TableExists(CalendarsTableName))
                    CreateTable(CalendarsTableName);
            }
            catch (Exception exc)
            {
                Logger.Add("Cannot open local_container.db: " + exc.Message);
            }

            // SQLiteManagerDB.Open catches its own errors and leaves the connection null. Callers
            // learn that the file could not be opened from this return value, not from an
            // exception.
            return _db.IsOpen();
        }

        /// <summary>
        /// VACUUM rebuilds the file to reclaim free pages. This method does not call OpenDatabase,
        /// so the database must already be open.
        /// </summary>
        public void CompressDatabase()
        {
            _db.ExecuteSQL("VACUUM;");
        }

        public void CloseDatabase()
        {
            if (_db.IsOpen())
                _db.Close();
        }

        /// <summary>
        /// These three do nothing while the connection is closed.
        /// </summary>
        public void BeginTransaction()
        {
            if (!_db.IsOpen())
                return;

            _db.BeginTransation();
        }
        public void CommitTransaction()
        {
            if (!_db.IsOpen())
                return;

            _db.CommitTransaction();
        }
        public void RollbackTransaction()
        {
            if (!_db.IsOpen())
                return;

            _db.RollbackTransaction();
        }

        /// <summary>
        /// Call this method first to create the file if it does not exist yet.
        /// </summary>
        public bool CreateDBFile()
        {
            try
            {
                // An existing file returns true without checking its tables; OpenDatabase adds any
                // missing ones on the next data call.
                if (System.IO.File.Exists(_dbFile))
                    return true;

                OpenDatabase();
                CloseDatabase();
            }
            catch (Exception exc)
            {
                Logger.Add($"Cannot create a database, path={_dbFile}, error='{exc.Message}'");
                return false;
            }
            return true;
        }

        public int GetTableRecordCount(string type)
        {
            OpenDatabase();

            string sql = string.Format("SELECT COUNT(*) FROM [{0}]", type);
            int result = _db.ExecScalar(sql);
            // Each ExecScalar call resets Errno to OK, so -1 here means this query failed, for
            // example because the table does not exist.
            if (_db.Errno != SQLite.SQLite3.Result.OK)
                return -1;

            return result;
        }

        public void CreateTable(string table)
        {
            OpenDatabase();

            // The drop runs first, so calling CreateTable on an existing table deletes all its
            // rows. ClearTable relies on this.
            string sql = string.Format("DROP TABLE IF EXISTS [{0}]", table);
            _db.ExecuteSQL(sql);

            sql = string.Format("CREATE TABLE [{0}] (" +
                                    "EntryID TEXT NOT NULL PRIMARY KEY" +
                                    ")",
                                    table);
            _db.ExecuteSQL(sql);
        }

        public void CreateSettingsTable()
        {
            OpenDatabase();

            string table = SettingsTableName;
            string sql = string.Format("DROP TABLE IF EXISTS [{0}]", table);
            _db.ExecuteSQL(sql);

            sql = string.Format("CREATE TABLE [{0}] (" +
                                "Setting TEXT NOT NULL PRIMARY KEY, " +
                                "Value TEXT)",
                                table);
            _db.ExecuteSQL(sql);
        }

        public bool SaveSetting(string setting, string value)
        {
            OpenDatabase();

            string cmd = "";
            // Inserts when no row exists and updates otherwise. Setting is the primary key, so a
            // second INSERT for the same name would fail.
            if (LoadSetting(setting) == null)
            {
                cmd = string.Format("INSERT INTO [{0}] (Setting, Value) Values ('{1}', '{2}')",
                    SettingsTableName, setting?.Replace("'", "''"), value?.Replace("'", "''"));
            }
            else
            {
                cmd = string.Format("UPDATE [{0}] SET Value='{1}' WHERE Setting='{2}'",
                    SettingsTableName, value?.Replace("'", "''"), setting?.Replace("'", "''"));
            }
            // ExecuteSQL returns the number of rows changed, or 0 after a SQLite error, so
            // anything but 1 is logged as a failure.
            if (_db.ExecuteSQL(cmd) != 1)
            {
                Logger.Add(string.Format("Setting could not be inserted/updated: {0}", cmd));
                return false;
            }
            return true;
        }

        public string LoadSetting(string setting)
        {
            OpenDatabase();
            string cmd = string.Format("SELECT Value as Value FROM [{0}] WHERE Setting='{1}'",
                SettingsTableName, setting?.Replace("'", "''"));
            IEnumerable<ItemString> recs = _db.GetList<ItemString>(cmd);

            if (recs != null && recs.Count() > 0)
            {
                // Setting is the primary key, so at most one row matches. A null from GetList
                // after an error also ends in null.
                return (from x in recs select x.Value).ToList()[0];
            }
            return null;
        }

        public void DeleteTable(string table)
        {
            OpenDatabase();
            string sql = string.Format("DROP TABLE IF EXISTS [{0}]", table);
            _db.ExecuteSQL(sql);
        }

        public void ClearTable(string table)
        {
            OpenDatabase();
            CreateTable(table);
        }

        public bool TableExists(string table)
        {
            OpenDatabase();
            return _db.TableExists(table);
        }

        public bool EntryExists(string entryID, string table)
        {
            OpenDatabase();
            int count = 0;
            // A missing table counts as no entry and is not created here, unlike in LoadContent.
            if (_db.TableExists(table))
            {
                string cmd = string.Format("SELECT count(*) FROM [{0}] WHERE EntryID='{1}'", table, entryID?.Replace("'", "''"));
                count = _db.ExecScalar(cmd);
            }
            return count > 0;
        }

        public bool InsertEntry(string entryID, string table)
        {
            OpenDatabase();
            string cmd = string.Format("INSERT INTO [{0}] (EntryID) Values ('{1}')", table, entryID?.Replace("'", "''"));
            // A duplicate EntryID breaks the primary key, so the insert returns 0 and is logged.
            if (_db.ExecuteSQL(cmd) != 1)
            {
                Logger.Add(string.Format("Record could not be inserted/updated: {0}", cmd));
                return false;
            }
            return true;
        }

        public List<string> LoadContent(string table)
        {
            OpenDatabase();

            if (!TableExists(table))
                CreateTable(table);

            string cmd = string.Format("SELECT EntryID as Value FROM [{0}]", table);
            IEnumerable<ItemString> recs = _db.GetList<ItemString>(cmd);
            List <string> contentIds = (from x in recs select x.Value).ToList();
            return contentIds;
        }

        public bool SaveContent(string table, List<string>entryIds)
        {
            // A null or empty list returns false before the database is touched, so the stored ids
            // stay as they were.
            if (entryIds == null || entryIds.Count == 0)
                return false;

            OpenDatabase();

            // Both branches end with an empty table, because ClearTable calls CreateTable, which
            // drops and recreates the table.
            if (!TableExists(table))
                CreateTable(table);
            else
                ClearTable(table);

            // All inserts are committed together. InsertEntry logs a failed insert, and that does
            // not stop the loop or change the true result.
            BeginTransaction();
            foreach (string entryId in entryIds)
            {
                InsertEntry(entryId, table);
            }
            CommitTransaction();

            // The stamp goes under the contacts setting whichever table was saved. It is local
            // time as a 14-digit yyyyMMddHHmmss string.
            SaveSetting(SettingContentContactsLastSaved, DateTime.Now.ToString("yyyyMMddHHmmss"));

            return true;
        }
    }

}
