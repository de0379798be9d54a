/*
 * Keeps per-record version data for one network in its own SQLite file, Version_<networkID>.db in
 * the config folder, inside a single table named version_data keyed by RecordID. Each public
 * method opens the connection on demand, makes sure the table exists (creating an empty one when
 * it is missing) and builds its SQL by string formatting, with quotes doubled by EscapeValue.
 * CreateDBFile and ValidateDBContent share the rule that a file under 3072 bytes is deleted and
 * rebuilt; ValidateDBContent applies it only once per instance through _valid. Errors are caught
 * and written to the log, so callers see false, -1 or nothing rather than exceptions.
 */
using System;
using System.Linq;
using System.IO;

namespace WELVAVIA.X
{
    public class SQLiteVersionManager
    {
        /// <summary>
        /// Table name used by the statements built with string.Format; several SELECT statements
        /// spell version_data literally, so renaming it means changing those strings as well.
        /// </summary>
        public const string VersionTableName = "version_data";
        /// <summary>
        /// One connection shared by all methods; it stays open between calls until DeleteDBFile, a
        /// file switch in OpenDBFilePath, or the finalizer closes it.
        /// </summary>
        private SQLiteManagerDB _db;
        /// <summary>
        /// The file the open connection is to.
        /// </summary>
        private string _dbFile;
        /// <summary>
        /// Set once ValidateDBContent has run; from then on validation is skipped for the life of
        /// this instance, whichever networkID is passed and even if the file is deleted later.
        /// </summary>
        private bool _valid;

        public SQLiteVersionManager()
        {
            _db = new SQLiteManagerDB();
            _valid = false;
        }

        /// <summary>
        /// The finalizer closes the shared connection if it is still open, but it runs on the
        /// garbage collector's schedule; DeleteDBFile closes it at a known point.
        /// </summary>
        ~SQLiteVersionManager()
        {
            if (_db.IsOpen())
                _db.Close();
        }

        public string GetDbFilename(string networkID)
        {
            // The network ID goes into the file name as given, e.g. "N1" gives Version_N1.db in
            // the config folder.
            var hdbFile = "Version_" + networkID + ".db";
            return Path.Combine(Utilities.GetConfigFolder(), hdbFile); ;
        }

        /// <summary>
        /// Does the file exist and if not, does it have the proper database that is needed
        /// </summary>
        /// <returns></returns>
        public bool CreateDBFile(string networkID)
        {
            var hdbFile = GetDbFilename(networkID);
            var exist = false;
            if (System.IO.File.Exists(hdbFile))
            {
                var fi = new FileInfo(hdbFile);
                // An existing file smaller than 3072 bytes is treated as unusable, e.g. a
                // 2048-byte file is deleted and rebuilt while a 4096-byte file is kept untouched.
                if (fi.Length < 3072)
                {
                    // The file is deleted directly here without closing the shared connection,
                    // unlike the same check in ValidateDBContent, which goes through DeleteDBFile.
                    System.IO.File.Delete(hdbFile);
                    exist = false;
                }
                else
                    exist = true;
            }
            if (!exist)
            {
                // Opening a missing file lets SQLite create it; CreateFolderTable then drops and
                // recreates version_data, so this branch starts with an empty table.
                OpenDBFilePath(networkID);
                CreateFolderTable(networkID);
                // The result only reflects whether the file is on disk afterwards, not whether the
                // table was created, since CreateFolderTable logs its own errors.
                if (System.IO.File.Exists(hdbFile))
                    exist = true;
            }
            return exist;
        }

        /// <summary>
        /// Opens the database file that belongs to the network
        /// </summary>
        public bool OpenDBFilePath(string networkID)
        {
            var hdbFile = GetDbFilename(networkID);

            try
            {
                // An open connection is kept only when it is to this network's file.
                if (_db.IsOpen() && _dbFile == hdbFile)
                    return true;
                // Reached when no connection is open or it points to another network's file;
                // closing first makes the switch, and _dbFile is updated only after Open succeeds.
                _db.Close();
                _db.Open(hdbFile);
                _dbFile = hdbFile;
            }
            catch (Exception ex)
            {
                Logger.Add("Cannot open '" + hdbFile + "' : " + ex.Message, true, false);
            }

            // Open failures are logged instead of thrown, so the return value is the only sign of
            // whether a connection is available.
            return _db.IsOpen();
        }

        public bool DeleteDBFile(string networkID)
        {
            var hdbFile = GetDbFilename(networkID);
            try
            {
                // Closing first releases the file before deletion; _valid and _dbFile are left
                // unchanged.
                if (_db.IsOpen())
                {
                    _db.Close();
                }
                if (System.IO.File.Exists(hdbFile))
                    System.IO.File.Delete(hdbFile);
            }
            catch (Exception ex)
            {
                Logger.Add("Cannot delete '" + hdbFile + "' : " + ex.Message, true, false);
                // False comes only when closing or deleting throws; a file that did not exist
                // counts as success.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates the the table in the database
        /// </summary>
        public void CreateFolderTable(string networkID)
        {
            try
            {
                // A null or empty networkID throws here and is caught below, so the call only
                // logs.
                if (string.IsNullOrEmpty(networkID))
                    throw new ArgumentException("Missing parameters");
                // The network's file is opened only when no connection is open; an already open
                // connection is used whatever file it points to, and only OpenDBFilePath compares
                // against _dbFile.
                if (!_db.IsOpen())
                    _db.Open(GetDbFilename(networkID));

                // Dropping first means this call wipes every stored version record of the network;
                // it is used both to build a new file and to recover a missing table.
                var dbSELECT =  string.Format("DROP TABLE IF EXISTS [{0}]", VersionTableName);
                _db.ExecuteSQL(dbSELECT);
                // RecordID is the primary key, so each record has at most one row; OutOfDate
                // defaults to 0 when an insert leaves it out.
                dbSELECT = string.Format("CREATE TABLE [{0}] (RecordID TEXT NOT NULL PRIMARY KEY, FolderID TEXT NOT NULL, CreatedOn TEXT, CreatedBy TEXT, Version INTEGER, OutOfDate INTEGER DEFAULT 0, History TEXT, fpContent TEXT, fpAttachment TEXT, fpComplete TEXT)", VersionTableName);
                _db.ExecuteSQL(dbSELECT);
            }
            catch (Exception ex)
            {
                Logger.Add("Cannot create folder table: " + ex.Message, true, false);
           }
        }

        public void DeleteRecord(string networkID, string recordID)
        {
            try
            {
                // Empty IDs are rejected before any SQL runs; deleting a RecordID that has no row
                // is not reported.
                if (string.IsNullOrEmpty(networkID) || string.IsNullOrEmpty(recordID))
                    throw new ArgumentException("Missing parameters");
                if (!_db.IsOpen())
                    _db.Open(GetDbFilename(networkID));
                var dbSELECT = string.Format("DELETE FROM [{0}] WHERE RecordID ='{1}'", VersionTableName, EscapeValue(recordID));
                _db.ExecuteSQL(dbSELECT);
            }
            catch (Exception ex)
            {
                Logger.Add("Cannot delete record: " + ex.Message, true, false);
            }
        }

        public bool GetRecord(string networkID, string recordID, out string folderID, out string createdOn, out string createdBy, out int version, out int outOfDate, out string history)
        {
            folderID = string.Empty;
            createdOn = string.Empty;
            createdBy = string.Empty;
            version = 0;
            outOfDate = 0;
            history = string.Empty;
            string fpContent, fpAttachment, fpComplete;

            // Delegates to GetRecordFull and discards the three fingerprint columns; the result
            // and the other outputs are exactly those of GetRecordFull.
            return GetRecordFull(networkID, recordID, out folderID, out createdOn, out createdBy,
                    out version, out outOfDate, out history, out fpContent, out fpAttachment, out fpComplete);
        }

        public bool GetRecordFull(string networkID, string recordID, out string folderID, out string createdOn, out string createdBy,
                        out int version, out int outOfDate, out string history, out string fpContent, out string fpAttachment, out string fpComplete)
        {
            var success = false;
            // Every output gets a default first, so on a missing record or any failure callers
            // receive empty strings and zeros alongside false.
            folderID = string.Empty;
            createdOn = string.Empty;
            createdBy = string.Empty;
            version = 0;
            outOfDate = 0;
            history = string.Empty;
            fpContent = string.Empty;
            fpAttachment = string.Empty;
            fpComplete = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(networkID) || string.IsNullOrEmpty(recordID))
                    throw new ArgumentException("Missing parameters");
                if (!_db.IsOpen())
                    _db.Open(GetDbFilename(networkID));

                //Ensure that the table exists. Normally it does
                if (!_db.TableExists(VersionTableName))
                {
                    Logger.Add(string.Format("Warning: table '{0}' should have existed but was created now. Synchronization may not work properly", VersionTableName), false, false);
                    CreateFolderTable(networkID);
                }
                else
                    ValidateDBContent(networkID);

                var dbSELECT = string.Format("SELECT RecordID, FolderID, CreatedOn, CreatedBy, Version, OutOfDate, History, fpContent, fpAttachment, fpComplete FROM version_data WHERE RecordID='{0}'", EscapeValue(recordID));

                // Because RecordID is the primary key, at most one row comes back and the first is
                // taken.
                var dt = _db.GetList<VersionDb.VersionData>(dbSELECT).ToList();
                if (dt != null && dt.Count > 0)
                {
                    var vd = dt[0];

                    folderID = vd.FolderID;
                    createdOn = vd.CreatedOn;
                    createdBy = vd.CreatedBy;
                    version = vd.Version;
                    outOfDate = vd.OutOfDate;
                    history = vd.History;
                    fpContent = vd.fpContent;
                    fpAttachment = vd.fpAttachment;
                    fpComplete = vd.fpComplete;
                    success = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Add("Cannot get record: " + ex.Message, true, false);
            }

            return success;
        }

        public void DeleteRecordsOfFolder(string networkID, string folderID)
        {
            try
            {
                if (string.IsNullOrEmpty(networkID) || string.IsNullOrEmpty(folderID))
                    throw new ArgumentException("Missing parameters");
                if (!_db.IsOpen())
                    _db.Open(GetDbFilename(networkID));
                // Removes every row whose FolderID matches, i.e. all version records of that
                // folder at once.
                var dbSELECT = string.Format("DELETE FROM [{0}] WHERE FolderID ='{1}'", VersionTableName, EscapeValue(folderID));
                _db.ExecuteSQL(dbSELECT);
            }
            catch (Exception ex)
            {
                Logger.Add("Cannot delete record: " + ex.Message, true, false);
            }
        }

        public bool UpdateRecord(string networkID, string recordID, string folderID, string createdOn, string createdBy, int version, int outOfDate, string history)
        {
            var success = false;
            try
            {
                // createdOn and createdBy must be non-empty here, while history may be empty or
                // null, which ends up as an empty SQL string.
                if (string.IsNullOrEmpty(networkID) || string.IsNullOrEmpty(recordID) || string.IsNullOrEmpty(folderID) || string.IsNullOrEmpty(createdOn) || string.IsNullOrEmpty(createdBy))
                    throw new ArgumentException("Missing parameters");
                if (!_db.IsOpen())
                    _db.Open(GetDbFilename(networkID));
                // Unlike AddRecord, validation runs before the table check, so on a first call an
                // undersized file is deleted and rebuilt before the table is looked up.
                ValidateDBContent(networkID);

                //Ensure that the table exists. Normally it does
                if (!_db.TableExists(VersionTableName))
                {
                    Logger.Add(string.Format("Warning: table '{0}' should have existed but was created now. Synchronization may not work properly", VersionTableName), false, false);
                    CreateFolderTable(networkID);
                }

                //see if recordId is already exist
                var dbSELECT = string.Format("SELECT count(*) FROM version_data WHERE RecordID='{0}'", EscapeValue(recordID));
                // Only an existing record is changed; when RecordID has no row nothing is inserted
                // and false is returned without logging.
                if (_db.ExecScalar(dbSELECT) > 0)
                {
                    // The fingerprint columns are not part of this statement and keep their stored
                    // values.
                    dbSELECT = string.Format("UPDATE [{0}] SET FolderID='{1}', CreatedOn='{2}', CreatedBy='{3}',OutOfDate={4}, History='{5}', Version={6} WHERE RecordID='{7}'",
                        VersionTableName, EscapeValue(folderID), EscapeValue(createdOn), EscapeValue(createdBy), outOfDate, EscapeValue(history), version, EscapeValue(recordID));
                    // The affected-row count must be exactly 1; any other count becomes an
                    // exception so the statement is logged and false is returned.
                    if (_db.ExecuteSQL(dbSELECT) != 1)
                    {
                        throw new Exception(string.Format("Error: record could not be inserted/updated: {0}", dbSELECT));
                    }
                    success = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Add("Cannot update record: " + ex.Message, true, false);
            }
            return success;
        }

        public void AddRecord(string networkID, string recordID, string folderID, string createdOn, string createdBy, int version, int outOfDate, string history,
            bool addIfNotExist, string fpContent, string fpAttachment, string fpComplete)
        {
            try
            {
                // Only networkID, recordID and folderID are required; the dates, creator, history
                // and fingerprints may be empty.
                if (string.IsNullOrEmpty(networkID) || string.IsNullOrEmpty(recordID) || string.IsNullOrEmpty(folderID))
                    throw new ArgumentException("Missing parameters");

                if (!_db.IsOpen())
                    _db.Open(GetDbFilename(networkID));


                //Ensure that the table exists. Normally it does
                if (!_db.TableExists(VersionTableName))
                {
                    Logger.Add(string.Format("Warning: table '{0}' should have existed but was created now. Synchronization may not work properly", VersionTableName), false, false);
                    CreateFolderTable(networkID);
                }
                else
                    ValidateDBContent(networkID);

                //see if recordId is already exist
                var dbSELECT = string.Format("SELECT count(*) FROM version_data WHERE RecordID='{0}'", EscapeValue(recordID));
                if (_db.ExecScalar(dbSELECT) > 0)
                {
                    // With addIfNotExist an existing record is left unchanged and the call returns
                    // quietly; without it the exception below is caught and only logged, so the
                    // caller cannot tell either case from success.
                    if (addIfNotExist)
                        return;
                    throw new Exception("Error: record exist in the version database");
                }

                // version and outOfDate are written as bare integers while all text values are
                // quoted and escaped, e.g. recordID A'1 is written as 'A''1'.
                dbSELECT = string.Format("INSERT INTO [{0}] (RecordID, FolderID, CreatedOn, CreatedBy,Version,OutOfDate,History, fpContent, fpAttachment, fpComplete) VALUES ('{1}','{2}','{3}','{4}',{5},{6},'{7}','{8}','{9}','{10}')",
                        VersionTableName, EscapeValue(recordID), EscapeValue(folderID), EscapeValue(createdOn), EscapeValue(createdBy), version, outOfDate, EscapeValue(history), EscapeValue(fpContent), EscapeValue(fpAttachment), EscapeValue(fpComplete));
                if (_db.ExecuteSQL(dbSELECT) != 1)
                    throw new Exception(string.Format("Error: record could not be inserted/updated: {0}", dbSELECT));
            }
            catch (Exception ex)
            {
                Logger.Add("Cannot add record: " + ex.Message, true, false);
            }

        }

        public int GetRecordCount(string networkID)
        {
            try
            {
                if (string.IsNullOrEmpty(networkID))
                    throw new ArgumentException("Missing parameters");
                if (!_db.IsOpen())
                    _db.Open(GetDbFilename(networkID));

                //Ensure that the table exists. Normally it does
                if (!_db.TableExists(VersionTableName))
                {
                    Logger.Add(string.Format("Warning: table '{0}' should have existed but was created now. Synchronization may not work properly", VersionTableName), false, false);
                    CreateFolderTable(networkID);
                }

                var dbSELECT = "SELECT count(*) FROM version_data";
                return _db.ExecScalar(dbSELECT);
            }
            catch (Exception ex)
            {
                Logger.Add("Cannot delete record: " + ex.Message, true, false);
            }
            // -1 marks a caught exception, distinct from 0 for an empty or freshly created table.
            return -1;
        }

        public int GetRecordCountOfFolder(string networkID, string folderID)
        {
            try
            {
                if (string.IsNullOrEmpty(networkID) || string.IsNullOrEmpty(folderID))
                    throw new ArgumentException("Missing parameters");
                if (!_db.IsOpen())
                    _db.Open(GetDbFilename(networkID));

                //Ensure that the table exists. Normally it does
                if (!_db.TableExists(VersionTableName))
                {
                    Logger.Add(string.Format("Warning: table '{0}' should have existed but was created now. Synchronization may not work properly", VersionTableName), false, false);
                    CreateFolderTable(networkID);
                }

                // Counts the rows of one folder; like GetRecordCount it returns -1 only after a
                // caught exception.
                var dbSELECT = string.Format("SELECT count(*) FROM version_data WHERE FolderID='{0}'", EscapeValue(folderID));
                return _db.ExecScalar(dbSELECT);
            }
            catch (Exception ex)
            {
                Logger.Add("Cannot delete record: " + ex.Message, true, false);
            }
            return -1;
        }
        public bool ExistOLVersionDB(string networkID)
        {
            // Only checks that the file is on disk; an undersized file that ValidateDBContent
            // would delete still counts as present.
            return (System.IO.File.Exists(GetDbFilename(networkID)));
        }

        public bool ValidateDBContent(string networkID)
        {
            // After the first call this returns true at once, even if that first call could not
            // create the file.
            if (_valid)
                return true;
            var hdbFile = GetDbFilename(networkID);
            var exist = false;
            if (System.IO.File.Exists(hdbFile))
            {
                var fi = new FileInfo(hdbFile);
                // 0x0C00 is 3072, the same limit as in CreateDBFile; here the delete goes through
                // DeleteDBFile, which closes the connection first.
                if (fi.Length < 0x0C00)
                {
                    DeleteDBFile(networkID);
                    exist = false;
                }
                else
                    exist = true;
            }
            if (!exist)
            {
                // Rebuilding opens this network's file and creates an empty version_data table.
                OpenDBFilePath(networkID);
                CreateFolderTable(networkID);
                if (System.IO.File.Exists(hdbFile))
                    exist = true;
            }
            // _valid is set whatever the outcome, so a failed rebuild is not retried by this
            // instance.
            _valid = true;
            return exist;
        }

        public bool GetFingerprint(string networkID, string recordID, out string fpContent, out string fpAttachment, out string fpComplete)
        {
            fpContent = string.Empty;
            fpAttachment = string.Empty;
            fpComplete = string.Empty;

            string folderID, createdOn, createdBy, history;
            int version, outOfDate;

            // Reuses GetRecordFull and keeps only the fingerprints; the result is false when the
            // record is missing or the lookup fails.
            return GetRecordFull(networkID, recordID, out folderID, out createdOn, out createdBy,
                    out version, out outOfDate, out history, out fpContent, out fpAttachment, out fpComplete);
        }

        public bool SetFingerprint(string networkID, string recordID, string fpContent, string fpAttachment, string fpComplete)
        {
            // Starting at true means a RecordID without a row returns true with nothing written;
            // false comes only from a caught exception.
            var success = true;
            try
            {
                if (string.IsNullOrEmpty(networkID) || string.IsNullOrEmpty(recordID))
                    throw new ArgumentException("Missing parameters");
                if (!_db.IsOpen())
                    _db.Open(GetDbFilename(networkID));
                //Ensure that the table exists. Normally it does
                if (!_db.TableExists(VersionTableName))
                {
                    Logger.Add(string.Format("Warning: table '{0}' should have existed but was created now. Synchronization may not work properly", VersionTableName), false, false);
                    CreateFolderTable(networkID);
                }
                else
                    ValidateDBContent(networkID);

                //see if recordId is already exist
                var dbSELECT = string.Format("SELECT count(*) FROM version_data WHERE RecordID='{0}'", EscapeValue(recordID));
                if (_db.ExecScalar(dbSELECT) > 0)
                {
                    // Only the three fingerprint columns change; the version fields in the row
                    // stay as stored.
                    dbSELECT = string.Format("UPDATE [{0}] SET fpContent='{1}', fpAttachment='{2}', fpComplete='{3}' WHERE RecordID='{4}'",
                        VersionTableName, EscapeValue(fpContent), EscapeValue(fpAttachment), EscapeValue(fpComplete), EscapeValue(recordID));
                    if (_db.ExecuteSQL(dbSELECT) != 1)
                    {
                        throw new Exception(string.Format("Error: record could not be inserted/updated: {0}", dbSELECT));
                    }
                    success = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Add("Cannot update record: " + ex.Message, true, false);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted SQL literal, e.g. A'B becomes A''B; null
        /// stays null, and string.Format renders it as an empty string, giving ''.
        /// </summary>
        private static string EscapeValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
