/*
 * Represents a network peer stored in the Peer table, together with its membership rows in
 * TeamPeer. Peers are loaded with RetrieveRecordsWhere, which builds each entity through Convert
 * and marks it as already stored; Retrieve by email or by id copies the first hit into this
 * instance. Every write path first checks ReadOnlyCopy and does nothing while it is set, and both
 * Init and Copy set it, so writes go through only after other code clears the flag.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Foundation;
using AppKit;
using SQLite;

namespace WELVAVIA.X
{	
    public class PeerEntity
    {
        public UInt64 UniqueId;
        public string Email;
        public string Username;
        public string Device;
        public string IPAddress;
        /// <summary>
        /// Three more address slots besides IPAddress, saved and loaded exactly like it.
        /// </summary>
        public string IPAddress1;
        public string IPAddress2;
        public string IPAddress3;
        /// <summary>
        /// Convert casts the stored value to uint, and Save writes it as decimal text.
        /// </summary>
        public UInt32 Port;
        public string PublicKey;
        public string Version;
        public int Online;
        /// <summary>
        /// Both connection types start, and reset, as DC_UNKNOWN and are stored as ints.
        /// </summary>
        public Peer.PeerConnectionType CanConnectFrom;
        public Peer.PeerConnectionType CanConnectTo;
        public string CustomData;
        /// <summary>
        /// Kept as an int and written as its number, like Online.
        /// </summary>
        public int SFEnabled;
        public string LastOnline;

        // Not loaded from the database.
        public bool StoredFileLimitExceded;
        
        public bool New;                  // For sqlite saving.
        /// <summary>
        /// While true, AddToTeam, RemoveFromTeam, Save and Delete return without touching the
        /// database.
        /// </summary>
        public bool ReadOnlyCopy;

        Database _db;

        /// <summary>
        /// Has no trailing space, so RetrieveRecordsWhere inserts one before the where clause.
        /// </summary>
        const string basePeerRetrieve = "select * from Peer P";

        public PeerEntity()
        {
            Init();
        }
        /// <summary>
        /// Runs Init through this() and again here, then stores db; the assignment must come last
        /// because Init sets _db to null.
        /// </summary>
        public PeerEntity(Database db)
            : this()
        {
            Init();

            _db = db;
        }
        void Init()
        {
            UniqueId = 0;
            Online = 0;
            CanConnectFrom = Peer.PeerConnectionType.DC_UNKNOWN;
            CanConnectTo = Peer.PeerConnectionType.DC_UNKNOWN;
            Port = 0;

            New = true;
            ReadOnlyCopy = true;

            _db = null;

        	StoredFileLimitExceded = false;
        	SFEnabled = 0;
        }

        /// <summary>
        /// Returns false without inserting when the peer already belongs to the team, found by
        /// counting TeamPeer rows for the pair. New membership rows get Rights 0 and the given
        /// custom data.
        /// </summary>
        public virtual bool AddToTeam(UInt64 teamUniqueId, string teamPeerCustomData = "")
        {
            if (ReadOnlyCopy)
                return false;

            var query = new Query();
            String sql = "Select Count(TeamUniqueId) From TeamPeer Where TeamUniqueId = " + teamUniqueId.ToString() + " And PeerUniqueId = " + UniqueId.ToString();
            int exists = query.ExecuteScalar<int>(sql);
            if (exists > 0)
                return false;

            sql = "Insert Into TeamPeer (TeamUniqueId, PeerUniqueId, CustomData, Rights) Values (" + teamUniqueId.ToString() + ", " + UniqueId.ToString() + ", " + "'" + Utilities.SqlFix(teamPeerCustomData) + "', " + "0)";
            query.Execute(sql);
            if (query.GetErrno() != SQLite.SQLite3.Result.OK
                && query.GetErrno() != SQLite.SQLite3.Result.Row)
                return false;

            return true;
        }
        /// <summary>
        /// Deletes the TeamPeer row for this peer and team; a read-only copy is refused and the
        /// attempt is logged.
        /// </summary>
        public virtual bool RemoveFromTeam(UInt64 teamUniqueId)
        {
            if (ReadOnlyCopy)
            {
                Logger.Add("Tried to remove peer from team but is a read-only copy", true);
                return false;
            }

            String sql = "Delete From TeamPeer Where TeamUniqueId = " + teamUniqueId.ToString() + " And PeerUniqueId =  " + UniqueId.ToString();
            
            var query = new Query();
            query.Execute(sql);
            
            if (query.GetErrno() != SQLite.SQLite3.Result.OK
                && query.GetErrno() != SQLite.SQLite3.Result.Row
                && query.GetErrno() != SQLite.SQLite3.Result.Done)
            {
                Logger.Add("Sqlite error trying to remove peer from team.", true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// For Username "user1", Device "laptop" and UniqueId 42 this gives "user1 (laptop; id:
        /// 42)".
        /// </summary>
        public string UsernameAndDevice()
        {
            return Username + " (" + Device + "; id: " + UniqueId.ToString() + ")";
        }

        public static String BaseSqlRetrieve()
        {
            return basePeerRetrieve;
        }
        /// <summary>
        /// Matches the email exactly after SqlFix escaping; the first matching row wins.
        /// </summary>
        public bool Retrieve(String email)
        {
            return RetrieveWhere("Where P.Email = '" + Utilities.SqlFix(email) + "'");
        }
        public bool Retrieve(UInt64 uniqueId)
        {
            return RetrieveWhere("Where P.UniqueId = " + uniqueId.ToString());
        }
        /// <summary>
        /// Copies the first matching row into this instance, which leaves ReadOnlyCopy true;
        /// returns false and keeps the fields when nothing matches or the query fails.
        /// </summary>
        public bool RetrieveWhere(String whereClause)
        {
            var peers = new List<PeerEntity>();
            if (RetrieveRecordsWhere(whereClause, peers) && peers.Count > 0)
            {
                Copy(peers[0]);

                return true;
            }

            return false;
        }
        /// <summary>
        /// Appends to the caller's list without clearing it. Each row is marked stored, so a later
        /// Save updates rather than inserts, and its stored-file flag is cleared; rows already
        /// added stay when the status check returns false.
        /// </summary>
        public static Boolean RetrieveRecordsWhere(String whereClause, List<PeerEntity> list)
        {
            var query = new Query();
            var peerDataDbs = query.GetList<DataDb.Peer>(basePeerRetrieve + " " + whereClause);
            foreach (DataDb.Peer peer in peerDataDbs)
            {
                var peerEnt = Convert(peer);
                peerEnt.New = false;
                peerEnt.StoredFileLimitExceded = false;

                list.Add(peerEnt);
            }

            if (query.GetErrno() != SQLite3.Result.OK
                && query.GetErrno() != SQLite3.Result.Row
                && query.GetErrno() != SQLite3.Result.Done)
            {
                Logger.Add("Unable to retrieve peers.", true);
                return false;
            }

            return true;
        }
        /// <summary>
        /// New and StoredFileLimitExceded are not table columns, so RetrieveRecordsWhere sets them
        /// afterwards; ReadOnlyCopy stays true from the constructor.
        /// </summary>
        static PeerEntity Convert(DataDb.Peer src)
        {
            return new PeerEntity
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
        /// Copies every stored field plus New and the stored-file flag, but always sets
        /// ReadOnlyCopy instead of copying it, so a copy starts out unable to write.
        /// </summary>
        public void Copy(PeerEntity src)
        {
            UniqueId = src.UniqueId;
            Email = src.Email;
            Username = src.Username;
            Device = src.Device;
            IPAddress = src.IPAddress;
            IPAddress1 = src.IPAddress1;
            IPAddress2 = src.IPAddress2;
            IPAddress3 = src.IPAddress3;
            PublicKey = src.PublicKey;
            Version = src.Version;
            Online = src.Online;
            CanConnectFrom = src.CanConnectFrom;
            CanConnectTo = src.CanConnectTo;
            Port = src.Port;
            SFEnabled = src.SFEnabled;
            LastOnline = src.LastOnline;
            CustomData = src.CustomData;

            New = src.New;
            ReadOnlyCopy = true;
            StoredFileLimitExceded = src.StoredFileLimitExceded;
        }

        /// <summary>
        /// Returns quietly on a read-only copy or a failed delete; the fields are cleared only
        /// after the row has been removed.
        /// </summary>
        public virtual void Delete()
        {
            if (ReadOnlyCopy)
                return;

            String sql = "Delete From Peer Where UniqueId = " + UniqueId.ToString();

            var query = new Query();
            query.Execute(sql);
            if (query.GetErrno() != SQLite.SQLite3.Result.OK
                && query.GetErrno() != SQLite.SQLite3.Result.Row
                && query.GetErrno() != SQLite.SQLite3.Result.Done)
                return;

            Reset();
        }
        /// <summary>
        /// The insert writes UniqueId itself, so the id must be set before the first save. The
        /// update sets UniqueId to the same value it matches on, so it cannot move a row to another
        /// id. On failure New keeps its value.
        /// </summary>
        protected Boolean Save()
        {
            if (ReadOnlyCopy)
                return false;

            String sql = "";
            if (New)
                sql = "Insert Into Peer (UniqueId, Email, Username, Device, IPAddress, IPAddress1, IPAddress2, IPAddress3, Port, PublicKey, Online, CanConnectFrom, CanConnectTo, Version, CustomData, SFEnabled, LastOnline) Values (" + 
                      UniqueId.ToString() + ", " +
                      "'" + Utilities.SqlFix(Email) + "', " +
                      "'" + Utilities.SqlFix(Username) + "', " +
                      "'" + Utilities.SqlFix(Device) + "', " +
                      "'" + Utilities.SqlFix(IPAddress) + "', " +
                      "'" + Utilities.SqlFix(IPAddress1) + "', " +
                      "'" + Utilities.SqlFix(IPAddress2) + "', " +
                      "'" + Utilities.SqlFix(IPAddress3) + "', " +
                            Port.ToString() + ", " +
                      "'" + Utilities.SqlFix(PublicKey) + "', " +
                            Online.ToString() + ", " +
                            ((int)CanConnectFrom).ToString() + ", " +
                            ((int)CanConnectTo).ToString() + ", " +
                      "'" + Utilities.SqlFix(Version) + "', " +
                      "'" + Utilities.SqlFix(CustomData) +"', "  +
                      SFEnabled.ToString() + ", " +
                      "'" + Utilities.SqlFix(LastOnline) + "'" +
                      ")";
            else
                sql = "Update Peer Set UniqueId = " + UniqueId.ToString() +
                        ", Email = '" + Utilities.SqlFix(Email) + "'" +
                        ", Username = '" + Utilities.SqlFix(Username) + "'" +
                        ", Device = '" + Utilities.SqlFix(Device) + "'" +
                        ", IPAddress = '" + Utilities.SqlFix(IPAddress) + "'" +
                        ", IPAddress1 = '" + Utilities.SqlFix(IPAddress1) + "'" +
                        ", IPAddress2 = '" + Utilities.SqlFix(IPAddress2) + "'" +
                        ", IPAddress3 = '" + Utilities.SqlFix(IPAddress3) + "'" +
                        ", Port = " + Port.ToString() +
                        ", PublicKey = '" + Utilities.SqlFix(PublicKey) + "'" +
                        ", Online = " + Online.ToString() +
                        ", CanConnectFrom = " + ((int)CanConnectFrom).ToString() +
                        ", CanConnectTo = " + ((int)CanConnectTo).ToString() +
                        ", Version = '" + Utilities.SqlFix(Version) + "'" + 
                        ", CustomData = '" + Utilities.SqlFix(CustomData) + "'" +
                        ", SFEnabled = " + SFEnabled.ToString() +
                        ", LastOnline = '" + Utilities.SqlFix(LastOnline) + "'" + 
                      " Where UniqueId = " + UniqueId.ToString();

            var query = new Query();
            query.Execute(sql);
            if (query.GetErrno() != SQLite.SQLite3.Result.OK
                && query.GetErrno() != SQLite.SQLite3.Result.Row
                && query.GetErrno() != SQLite.SQLite3.Result.Done)
                return false;

            New = false;
            return true;
        }

        /// <summary>
        /// Clears the stored fields and the stored-file flag and marks the peer unsaved;
        /// ReadOnlyCopy and _db keep their values.
        /// </summary>
        public virtual void Reset()
        {
            UniqueId = 0;
            Email = "";
            Username = "";
            Device = "";
            IPAddress = "";
            IPAddress1 = "";
            IPAddress2 = "";
            IPAddress3 = "";
            PublicKey = "";
            Version = "";
            Online = 0;
            CanConnectFrom = Peer.PeerConnectionType.DC_UNKNOWN;
            CanConnectTo = Peer.PeerConnectionType.DC_UNKNOWN;
            Port = 0;
            CustomData = "";
            SFEnabled = 0;
            LastOnline = "";
            New = true;
            StoredFileLimitExceded = false;
        }
    }
}
