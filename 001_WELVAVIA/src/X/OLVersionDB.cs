/*
 * Wraps one SQLiteVersionManager per object and forwards each call to it, always with the network
 * id as the first argument. A record holds a record id, folder id, creator, creation time,
 * version, an out-of-date value and history, plus three fingerprint strings. The two fill methods
 * read key and value pairs from SQLiteTranslation.LoadNetworkContent and add one record per pair.
 * This class does not check that a database exists for the network id and leaves that to the
 * wrapped manager.
 */
namespace WELVAVIA.X
{
    public class OLVersionDB
    {
        private SQLiteVersionManager _db;

        public OLVersionDB()
        {
            _db = new SQLiteVersionManager();
        }

        public void CreateOLVersionDB(string networkID)
        {
            _db.CreateDBFile(networkID);
        }

        public void DeleteOLVersionDB(string networkID)
        {
            _db.DeleteDBFile(networkID);
        }

        public void AddRecord(string networkID, string recordID, string folderID, string createdOn, string createdBy,
            int version, int outOfDate, string history)
        {
            // Passes false for the same flag FillFromTT passes, and empty strings for the three
            // fingerprint arguments. AddRecordAndFingerprint makes the same call with real
            // fingerprint values.
            _db.AddRecord(networkID, recordID, folderID, createdOn, createdBy, version, outOfDate, history, false, "", "", "");
        }

        public void AddRecordAndFingerprint(string networkID, string recordID, string folderID, string createdOn, string createdBy,
            int version, int outOfDate, string history, string fpContent, string fpAttachment, string fpComplete)
        {
            _db.AddRecord(networkID, recordID, folderID, createdOn, createdBy, version, outOfDate, history, false, fpContent, fpAttachment, fpComplete);
        }

        public void DeleteRecord(string networkID, string recordID)
        {
            _db.DeleteRecord(networkID, recordID);
        }

        public bool UpdateRecord(string networkID, string recordID, string folderID, string createdOn, string createdBy,
                        int version, int outOfDate, string history)
        {
            return _db.UpdateRecord(networkID, recordID, folderID, createdOn, createdBy, version, outOfDate, history);
        }

        public void DeleteRecordsOfFolder(string networkID, string folderID)
        {
            _db.DeleteRecordsOfFolder(networkID, folderID);
        }

        public bool ExistOLVersionDB(string networkID)
        {
            return _db.ExistOLVersionDB(networkID);
        }

        /// <summary>
        /// The complete fingerprint comes back as the return value, while the content and
        /// attachment fingerprints come back through the out parameters. This reorders the
        /// manager's three out values.
        /// </summary>
        public string GetFingerprint(string networkID, string recordID, out string fpContent, out string fpAttachment)
        {
            string fpComplete;
            _db.GetFingerprint(networkID, recordID, out fpContent, out fpAttachment, out fpComplete);
            return fpComplete;
        }

        public bool GetRecord(string networkID, string recordID, out string folderID,
            out string createdOn, out string createdBy, out int version, out int outOfDate, out string history)
        {
            return _db.GetRecord(networkID, recordID, out folderID, out createdOn, out createdBy, out version, out outOfDate, out history);
        }

        public int GetRecordCount(string networkID)
        {
            return _db.GetRecordCount(networkID);
        }

        public int GetRecordCountOfFolder(string networkID, string folderID)
        {
            return _db.GetRecordCountOfFolder(networkID ,folderID);
        }

        public bool SetFingerprint(string networkID, string recordID, string fpContent, string fpAttachment, string fpComplete)
        {
            return _db.SetFingerprint(networkID, recordID, fpContent, fpAttachment, fpComplete);
        }

        /// <summary>
        /// Each pair from LoadNetworkContent becomes one record, with the key used as the record id
        /// and the value as the folder id. Every record gets outOfDate 0, empty fingerprints, and
        /// the same creator, date, version and history. For example, three pairs yield three
        /// AddRecord calls.
        /// </summary>
        public void FillFromTT(string networkID,
            string createdON, string createdBY, int version, string history)
        {
            SQLiteTranslation sqliteTranslation = new SQLiteTranslation();
            var networkList = sqliteTranslation.LoadNetworkContent(networkID);
            foreach (var navDataObj in networkList)
            {
                _db.AddRecord(networkID, navDataObj.Key, navDataObj.Value, createdON, createdBY, version, 0, history, false, "", "", "");
            }
        }

        /// <summary>
        /// Identical to FillFromTT except that the ninth AddRecord argument is true instead of
        /// false. What that flag changes is decided inside SQLiteVersionManager.
        /// </summary>
        public void UpdateFromTT(string networkID,
            string createdON, string createdBY, int version, string history)
        {
            SQLiteTranslation sqliteTranslation = new SQLiteTranslation();
            var networkList = sqliteTranslation.LoadNetworkContent(networkID);
            foreach (var navDataObj in networkList)
            {
                _db.AddRecord(networkID, navDataObj.Key, navDataObj.Value, createdON, createdBY, version, 0, history, true, "", "", "");
            }
        }
    }
}
