/*
 * Maps rows of the Peer table to PeerEntity objects and manages a peer's membership rows in
 * TeamPeer. Loading runs through Retrieve or RetrieveWhere, the static RetrieveRecordsWhere and
 * Convert, and Copy moves the first match into the instance. Every write path (AddToTeam,
 * RemoveFromTeam, Delete and the protected Save) first checks ReadOnlyCopy. Init and Copy both set
 * that flag to true, so writes go through only after a caller or subclass sets it to false. Save
 * inserts or updates depending on New, which loaded rows carry as false and Reset sets back to
 * true.
 */
namespace WELVAVIA.X
{
    using System;

    public class PeerEntity
    {
        public ulong UniqueId;
        public string Email;
        public string Username;
        public string Device;
        public string IPAddress;
        public string IPAddress1;
        public string IPAddress2;
        public string IPAddress3;
        public uint Port;
        public string PublicKey;
        public string Version;
        public int Online;
        public Peer.PeerConnectionType CanConnectFrom;
        public Peer.PeerConnectionType CanConnectTo;
        public string CustomData;
        public int SFEnabled;
        public string LastOnline;
        public bool StoredFileLimitExceded;
        public bool New;
        /// <summary>
        /// While true, AddToTeam, RemoveFromTeam and Save return false and Delete returns without
        /// acting.
        /// </summary>
        public bool ReadOnlyCopy;
        /// <summary>
        /// Set only by the Database constructor; Init clears it to null.
        /// </summary>
        private Database _db;
        /// <summary>
        /// BaseSqlRetrieve returns this text without a trailing space, so its callers must supply
        /// one. RetrieveRecordsWhere writes its own copy of the text with the space included.
        /// </summary>
        private const string basePeerRetrieve = "select * from Peer P";

        public PeerEntity()
        {
            this.Init();
        }

        /// <summary>
        /// The this() call runs Init, and the body runs it again. _db is assigned after both
        /// because Init sets it to null.
        /// </summary>
        public PeerEntity(Database db)
            : this()
        {
            this.Init();
            this._db = db;
        }

        private void Init()
        {
            this.UniqueId = 0UL;
            this.Online = 0;
            this.CanConnectFrom = Peer.PeerConnectionType.DC_UNKNOWN;
            this.CanConnectTo = Peer.PeerConnectionType.DC_UNKNOWN;
            this.Port = 0;
            this.New = true;
            this.ReadOnlyCopy = true;
            this._db = null;
            this.StoredFileLimitExceded = false;
            this.SFEnabled = 0;
        }

        /// <summary>
        /// Returns false for a read-only copy, for a peer already in the team (nonzero count) and
        /// for an insert error. New membership rows get Rights 0.
        /// </summary>
        public virtual bool AddToTeam(ulong teamUniqueId, string teamPeerCustomData = "")
        {
            if (this.ReadOnlyCopy)
            {
                return false;
            }
            Query query = new Query(null);
            string cmd = "Select Count(TeamUniqueId) From TeamPeer Where TeamUniqueId = " + teamUniqueId + " And PeerUniqueId = " + this.UniqueId;
            if (query.ExecuteScalar<int>(cmd) != 0)
            {
                return false;
            }
            cmd = "Insert Into TeamPeer (TeamUniqueId, PeerUniqueId, CustomData, Rights) Values (" + teamUniqueId + ", " + this.UniqueId + ", '" + Utilities.SqlFix(teamPeerCustomData) + "', 0)";
            query.Execute(cmd);
            // Only OK and Done count as success here; the other methods also accept Row.
            if ((query.GetErrno() != SQLite.SQLite3.Result.OK) && (query.GetErrno() != SQLite.SQLite3.Result.Done))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true even when no membership row matched.
        /// </summary>
        public virtual bool RemoveFromTeam(ulong teamUniqueId)
        {
            if (this.ReadOnlyCopy)
            {
                Logger.Add("Tried to remove peer from team but is a read-only copy");
                return false;
            }
            string cmd = "Delete From TeamPeer Where TeamUniqueId = " + teamUniqueId + " And PeerUniqueId =  " + this.UniqueId;
            Query query = new Query(null);
            query.Execute(cmd);
            if (((query.GetErrno() != SQLite.SQLite3.Result.OK) && (query.GetErrno() != SQLite.SQLite3.Result.Done)) && (query.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                Logger.Add("Sqlite error trying to remove peer from team.");
                return false;
            }
            return true;
        }

        public string UsernameAndDevice()
        {
            // Username "user1", Device "laptop" and UniqueId 42 give "user1 (laptop; id: 42)".
            return (this.Username + " (" + this.Device + "; id: " + this.UniqueId.ToString() + ")");
        }

        public static string BaseSqlRetrieve()
        {
            return "select * from Peer P";
        }

        public bool Retrieve(string email)
        {
            // The email passes through Utilities.SqlFix before it is placed between quotes.
            return this.RetrieveWhere("Where P.Email = '" + Utilities.SqlFix(email) + "'");
        }

        public bool Retrieve(ulong uniqueId)
        {
            return this.RetrieveWhere("Where P.UniqueId = " + uniqueId);
        }

        /// <summary>
        /// Public, so callers can pass any clause that begins with "Where"; only the first matching
        /// row is kept.
        /// </summary>
        public bool RetrieveWhere(string whereClause)
        {
            System.Collections.Generic.List<PeerEntity> list = new System.Collections.Generic.List<PeerEntity>();
            if (RetrieveRecordsWhere(whereClause, list) && (list.Count > 0))
            {
                this.Copy(list[0]);
                return true;
            }
            return false;
        }

        public static bool RetrieveRecordsWhere(string whereClause, System.Collections.Generic.List<PeerEntity> list)
        {
            Query q = new Query();
            var entities = q.GetList<DataDb.Peer>("select * from Peer P " + whereClause);

            foreach(var e in entities)
            {
                PeerEntity p = Convert(e);
                // Loaded rows are marked as stored. StoredFileLimitExceded is not read from the
                // row, so it always starts false here.
                p.New = false;
                p.StoredFileLimitExceded = false;
                list.Add(p);
            }
            if ((q.GetErrno() != SQLite.SQLite3.Result.OK) && (q.GetErrno() != SQLite.SQLite3.Result.Done) && (q.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                Logger.Add("Unable to retrieve peers.",true);
                return false;
            }
            return true;
        }

        private static PeerEntity Convert(DataDb.Peer src)
        {
            // Building with new PeerEntity() runs Init, so fields not set below, such as
            // ReadOnlyCopy and StoredFileLimitExceded, take Init's values.
            return new PeerEntity()
            {
                UniqueId = (ulong)src.UniqueId,
                Email = src.Email,
                Username = src.Username,
                Device = src.Device,
                IPAddress = src.IPAddress,
                IPAddress1 = src.IPAddress1,
                IPAddress2 = src.IPAddress2,
                IPAddress3 = src.IPAddress3,
                PublicKey = src.PublicKey,
                Version = src.Version,
                Online = src.Online,
                CanConnectFrom = (Peer.PeerConnectionType)src.CanConnectFrom,
                CanConnectTo = (Peer.PeerConnectionType)src.CanConnectTo,
                Port = (uint)src.Port,
                SFEnabled = src.SFEnabled,
                LastOnline = src.LastOnline,
                CustomData = src.CustomData
            };
        }

        /// <summary>
        /// Forces ReadOnlyCopy to true whatever the source holds, so a retrieved instance stays
        /// read-only until the caller clears the flag. _db is not copied.
        /// </summary>
        public void Copy(PeerEntity src)
        {
            this.UniqueId = src.UniqueId;
            this.Email = src.Email;
            this.Username = src.Username;
            this.Device = src.Device;
            this.IPAddress = src.IPAddress;
            this.IPAddress1 = src.IPAddress1;
            this.IPAddress2 = src.IPAddress2;
            this.IPAddress3 = src.IPAddress3;
            this.PublicKey = src.PublicKey;
            this.Version = src.Version;
            this.Online = src.Online;
            this.CanConnectFrom = src.CanConnectFrom;
            this.CanConnectTo = src.CanConnectTo;
            this.Port = src.Port;
            this.SFEnabled = src.SFEnabled;
            this.LastOnline = src.LastOnline;
            this.CustomData = src.CustomData;
            this.New = src.New;
            this.ReadOnlyCopy = true;
            this.StoredFileLimitExceded = src.StoredFileLimitExceded;
        }


        /// <summary>
        /// Fails silently. The fields are reset only after a successful delete, and ReadOnlyCopy is
        /// not changed.
        /// </summary>
        public virtual void Delete()
        {
            if (this.ReadOnlyCopy)
            {
                return;
            }
            string cmd = "Delete From Peer Where UniqueId = " + this.UniqueId;
            Query query = new Query(null);
            query.Execute(cmd);
            if (((query.GetErrno() != SQLite.SQLite3.Result.OK) && (query.GetErrno() != SQLite.SQLite3.Result.Done)) && (query.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                return;
            }
            this.Reset();
        }


        /// <summary>
        /// Protected, so only derived types can persist a peer, and only after clearing
        /// ReadOnlyCopy.
        /// </summary>
        protected bool Save()
        {
            if (this.ReadOnlyCopy)
            {
                return false;
            }
            string cmd = "";
            if (this.New)
            {
                cmd = "Insert Into Peer (UniqueId, Email, Username, Device, IPAddress, IPAddress1, IPAddress2, IPAddress3, Port, PublicKey, Online, CanConnectFrom, CanConnectTo, Version, CustomData, SFEnabled, LastOnline) Values (" + this.UniqueId + ", '" + Utilities.SqlFix(this.Email) + "', '" + Utilities.SqlFix(this.Username) + "', '" + Utilities.SqlFix(this.Device) + "', '" + Utilities.SqlFix(this.IPAddress) + "', '" + Utilities.SqlFix(this.IPAddress1) + "', '" + Utilities.SqlFix(this.IPAddress2) + "', '" + Utilities.SqlFix(this.IPAddress3) + "', " + this.Port + ", '" + Utilities.SqlFix(this.PublicKey) + "', " + this.Online + ", " + ((int) this.CanConnectFrom) + ", " + ((int) this.CanConnectTo) + ", '" + Utilities.SqlFix(this.Version) + "', '" + Utilities.SqlFix(this.CustomData) + "', " + this.SFEnabled + ", '" + Utilities.SqlFix(this.LastOnline) + "')";
            }
            else
            {
                // UniqueId is set to the same value used in the Where clause, so this update
                // cannot change a peer's id.
                cmd = "Update Peer Set UniqueId = " + this.UniqueId + ", Email = '" + Utilities.SqlFix(this.Email) + "', Username = '" + Utilities.SqlFix(this.Username) + "', Device = '" + Utilities.SqlFix(this.Device) + "', IPAddress = '" + Utilities.SqlFix(this.IPAddress) + "', IPAddress1 = '" + Utilities.SqlFix(this.IPAddress1) + "', IPAddress2 = '" + Utilities.SqlFix(this.IPAddress2) + "', IPAddress3 = '" + Utilities.SqlFix(this.IPAddress3) + "', Port = " + this.Port + ", PublicKey = '" + Utilities.SqlFix(this.PublicKey) + "', Online = " + this.Online + ", CanConnectFrom = " + ((int) this.CanConnectFrom) + ", CanConnectTo = " + ((int) this.CanConnectTo) + ", Version = '" + Utilities.SqlFix(this.Version) + "', CustomData = '" + Utilities.SqlFix(this.CustomData) + "', SFEnabled = " + this.SFEnabled + ", LastOnline = '" + Utilities.SqlFix(this.LastOnline) + "' Where UniqueId = " + this.UniqueId;
            }
            Query query = new Query(null);
            query.Execute(cmd);
            if (((query.GetErrno() != SQLite.SQLite3.Result.OK) && (query.GetErrno() != SQLite.SQLite3.Result.Done)) && (query.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                return false;
            }
            // Cleared only on success, so the next Save updates the row just written.
            this.New = false;
            return true;
        }


        /// <summary>
        /// Leaves ReadOnlyCopy and _db as they are.
        /// </summary>
        public virtual void Reset()
        {
            this.UniqueId = 0UL;
            this.Email = string.Empty;
            this.Username = string.Empty;
            this.Device = string.Empty;
            this.IPAddress = string.Empty;
            this.IPAddress1 = string.Empty;
            this.IPAddress2 = string.Empty;
            this.IPAddress3 = string.Empty;
            this.PublicKey = string.Empty;
            this.Version = string.Empty;
            this.Online = 0;
            this.CanConnectFrom = Peer.PeerConnectionType.DC_UNKNOWN;
            this.CanConnectTo = Peer.PeerConnectionType.DC_UNKNOWN;
            this.Port = 0;
            this.CustomData = string.Empty;
            this.SFEnabled = 0;
            this.LastOnline = string.Empty;
            this.New = true;
            this.StoredFileLimitExceded = false;
        }
    }
}
