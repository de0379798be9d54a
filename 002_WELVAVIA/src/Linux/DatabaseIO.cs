/*
 * Reads and writes the application's SQLite file data.db in the configured config folder. Each
 * public method opens a fresh connection and closes it in a finally block. GetStatistics combines
 * network and peer counts held in memory by AppManager with a read-only count and size total over
 * the File table, and returns all of them as a Hashtable of named values. StoreUserMessage and
 * StoreUpdateMessageShown open the file for writing, create their table on first use, and then
 * either insert a row or update the row matched by message id or version. None of the methods
 * creates the database file; when it is missing they return early, and errors inside the query
 * blocks are caught rather than passed to the caller.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Mono.Data.Sqlite;
using Mono.Unix.Native;

namespace WELVAVIA.Linux
{
    /// <summary>
    /// Allows read/write access to the sqlite database in use.
    /// </summary>
    public class DatabaseIO
    {	
		/// <summary>
		/// Constructor
		/// </summary>
        public DatabaseIO()
        {
        }

        /// <summary>
        /// Path to sqlite database
        /// </summary>
        private static string DatabasePath
		{
			get
			{
                // Rebuilt on every access from the current ConfigPath, so a changed path takes
                // effect on the next call; AppManager.Instance and its IniData must be set before
                // any method that reads this property runs.
                return Path.Combine(AppManager.Instance.IniData.ConfigPath,
                                    "data.db");
			}
		}

        //-------------------------------------------------

        /// <summary>
        /// Get the statistics data from the database, that is stored 
        /// there by the server
        /// </summary>
        /// <returns>Collection of statistical data</returns>
        public static Hashtable GetStatistics()
        {
            // Callers must cope with missing keys: the early returns below give either an empty
            // table or one without FilesCount and FilesSize.
            Hashtable statistics = new Hashtable();

            // Without the application instance or either network list nothing is counted and the
            // empty table is returned.
            if (AppManager.Instance == null || AppManager.Instance.OLNetworks == null || AppManager.Instance.FSNetworks == null)
                return statistics;

            string strDatabasePath = DatabasePath;

            string connectstring = string.Empty;
            SqliteConnection con = null;
            SqliteCommand cmd = null;

            int filesCountAll = 0;
            long filesSizeAll = 0;
            int filesNumberAllocatedTo = 0;
            long filesSizeAllocatedTo = 0;

            int olGroupsCount = 0;
            int syncFoldersCount;
            int olFoldersCount = 0;
            int olElementsCount = 0;
            Hashtable allPeers;

            // Count sync folders
            allPeers = new Hashtable();
            // Only networks in Ready status count as sync folders. Peers are gathered by PeerID,
            // so a peer shared by several networks is counted once. Example: two ready networks
            // with peers {A, B} and {B, C} give SyncFoldersCount 2 and AllPeersCount 3.
            syncFoldersCount = 0;
            foreach (FSNetwork network in AppManager.Instance.FSNetworks)
            {
                if (network.Status == NetworkStatus.Ready)
                {
                    syncFoldersCount++;
                    foreach (SNNetworkPeer peer in network.Peers)
                    {
                        if (!allPeers.ContainsKey(peer.PeerID))
                            allPeers.Add(peer.PeerID, peer.PeerName);
                    }
                }
            }

            statistics.Add("SyncFoldersCount", syncFoldersCount);
            statistics.Add("OLGroupsCount", olGroupsCount);
            // NetworksCount is the sum of the group count and the sync folder count added just
            // above.
            statistics.Add("NetworksCount", olGroupsCount + syncFoldersCount);
            statistics.Add("OLFoldersCount", olFoldersCount);
            statistics.Add("OLElementsCount", olElementsCount);
            statistics.Add("AllPeersCount", allPeers.Count);

            // Count files
            if (File.Exists(strDatabasePath))
            {
                // Read Only=True keeps this connection from writing to the file that
                // StoreUserMessage and StoreUpdateMessageShown update.
                connectstring = "Data Source=" + strDatabasePath + ";New=False;UTF8Encoding=True;Version=3;Read Only=True";
            }
            else
            {
                // With no database file, the network and peer counts are still returned, but
                // FilesCount and FilesSize are left out of the table.
                return statistics;
            }

            // Connect to database
            try
            {
                con = new SqliteConnection(connectstring);
                con.Open();

                using (cmd = new SqliteCommand())
                {
                    cmd.Connection = con;

                    // Get count of files allocated to this peer
                    cmd.CommandText = "SELECT COUNT(*) FROM File";
                    // COUNT(*) always yields exactly one row, which is read back through its
                    // string form into an int.
                    SqliteDataReader myReader = cmd.ExecuteReader();

                    while (myReader.Read())
                    {
                        if (myReader[0] != null)
                            filesCountAll = int.Parse(myReader[0].ToString());
                    }

                    myReader.Close();

                    // SUM over an empty table returns NULL, which the IsDBNull check below leaves
                    // as a size of 0.
                    cmd.CommandText = "SELECT sum(FileSize) AS SizeTotal FROM File";

                    try
                    {
                        myReader = cmd.ExecuteReader();

                        while (myReader.Read())
                        {
                            if (myReader[0] != null && !myReader.IsDBNull(0))
                                filesSizeAll += long.Parse(myReader[0].ToString());
                        }
                    }
                    catch
                    {
                        // If the sum query or the parsing of its result fails, FilesSize is
                        // reported as int.MaxValue (2,147,483,647) instead of staying at 0.
                        filesSizeAll = int.MaxValue;
                    }

                    myReader.Close();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Any other failure is swallowed by the empty catch above, which leaves both file
                // values at 0; the connection is closed either way.
                if (con != null)
                    con.Close();
            }

            // The subtraction is applied only when the result cannot go negative; otherwise the
            // unadjusted total is reported. Example: 120 files with 20 allocated give 100, while
            // 10 files with 20 allocated give 10.
            statistics.Add("FilesCount", filesCountAll >= filesNumberAllocatedTo ? filesCountAll - filesNumberAllocatedTo : filesCountAll);
            statistics.Add("FilesSize", filesSizeAll >= filesSizeAllocatedTo ? filesSizeAll - filesSizeAllocatedTo : filesSizeAll);

            return statistics;
        }

        /// <summary>
        /// Connects to the sqlite server and writes a new messagen into
        /// the database, which can later be displayed on screen.
        /// </summary>
        /// <param name="message">Information, which must be written into the
        /// database</param>
        public static void StoreUserMessage(Hashtable message)
        {
            string strDatabasePath = DatabasePath;

            string connectstring = string.Empty;
            SqliteConnection con = null;
            SqliteCommand cmd = null;

            // Create connection string
            if (File.Exists(strDatabasePath))
            {
                connectstring = "Data Source=" + strDatabasePath + ";New=False;UTF8Encoding=True;Version=3;Read Only=False";
            }
            else
            {
                // Unlike GetStatistics, a missing database is written to the info log before
                // returning; no file is created here.
                AppManager.Instance.InfoLog.Write("Database not found: " + strDatabasePath, true);
                return;
            }

            // Connect to server
            try
            {
                con = new SqliteConnection(connectstring);
                con.Open();

                cmd = new SqliteCommand();
                cmd.Connection = con;

                // Check if the database / table exist
                cmd.CommandText = "SELECT count(Name) FROM sqlite_master WHERE type='table' AND name='UserMessages'";
                // SQLite returns COUNT as a 64-bit integer, hence the cast to long. The table is
                // created on first use, with every column except Id stored as TEXT.
                if (cmd != null && (long)cmd.ExecuteScalar() == 0)
                {
                    // Create table
                    cmd.CommandText = "CREATE TABLE [UserMessages] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE," +
                              "[MessageId] TEXT,[StartTime] TEXT,[EndTime] TEXT,[Interval] TEXT," +
                              "[ShortText] TEXT,[WindowWidth] TEXT,[WindowHeight] TEXT,[WindowTitle] TEXT," +
                              "[LongText] TEXT,[SkipSmallWindow] TEXT,[LastShown] TEXT)";
                    cmd.ExecuteNonQuery();
                }

                // Check if the row already exists
                cmd.CommandText = "SELECT * FROM UserMessages WHERE MessageId=@messageId";
                // @messageId stays in the command's parameter list after CommandText changes, so
                // the INSERT or UPDATE below reuses it; it must be added before this existence
                // check runs.
                cmd.Parameters.AddWithValue("@messageId", message["messageId"].ToString());
                // With SELECT *, ExecuteScalar returns the first column of the first matching row,
                // or null when no row has this MessageId; that choice decides between insert and
                // update.
                if (cmd.ExecuteScalar() == null)
                {
                    // Add message to database
                    AddMessageParameters(cmd, message);
                    // New rows start with LastShown set to the text '0'.
                    cmd.CommandText = "INSERT INTO UserMessages (MessageId, StartTime, " +
                        "EndTime, Interval, ShortText, WindowWidth, WindowHeight, WindowTitle, " +
                        "LongText, SkipSmallWindow, LastShown) " +
                        "VALUES(" +
                        "@messageId," +
                        "@startTime," +
                        "@endTime," +
                        "@interval," +
                        "@shortText," +
                        "@windowWidth," +
                        "@windowHeight," +
                        "@windowTitle," +
                        "@longText," +
                        "@skipSmallWindow," +
                        "'0')";
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    // Update
                    AddMessageParameters(cmd, message);
                    // The update rewrites every field except LastShown, so resending the same
                    // MessageId keeps the record of when it was last shown.
                    cmd.CommandText = "Update UserMessages SET " +
                        "StartTime=@startTime," +
                        "EndTime=@endTime," +
                        "Interval=@interval," +
                        "ShortText=@shortText," +
                        "WindowWidth=@windowWidth," +
                        "WindowHeight=@windowHeight," +
                        "WindowTitle=@windowTitle," +
                        "LongText=@longText," +
                        "SkipSmallWindow=@skipSmallWindow " +
                        "WHERE MessageId=@messageId";
                    cmd.ExecuteNonQuery();
                }

                // The command is disposed only on the success path; the connection is closed in
                // the finally block in every case.
                if (cmd != null)
                    cmd.Dispose();
            }
            catch (Exception ex)
            {
                // Errors, including a NullReferenceException from a key missing in message, are
                // logged with the full exception text and are not rethrown.
                AppManager.Instance.InfoLog.Write("Error processing query: " + ex.ToString(), true);
            }
            finally
            {
                // close all connections
                if (con != null)
                    con.Close();
            }
        }

        /// <summary>
        /// Adds the values of a user message as query parameters
        /// </summary>
        /// <param name="cmd">Command that receives the parameters</param>
        /// <param name="message">Information of the message</param>
        private static void AddMessageParameters(SqliteCommand cmd, Hashtable message)
        {
            // Each value goes through ToString, so every field is stored as text. All nine keys
            // must be present, or the call throws. @messageId is not added here because the caller
            // adds it before the existence check.
            cmd.Parameters.AddWithValue("@startTime", message["startTime"].ToString());
            cmd.Parameters.AddWithValue("@endTime", message["endTime"].ToString());
            cmd.Parameters.AddWithValue("@interval", message["interval"].ToString());
            cmd.Parameters.AddWithValue("@shortText", message["shortText"].ToString());
            cmd.Parameters.AddWithValue("@windowWidth", message["windowWidth"].ToString());
            cmd.Parameters.AddWithValue("@windowHeight", message["windowHeight"].ToString());
            cmd.Parameters.AddWithValue("@windowTitle", message["windowTitle"].ToString());
            cmd.Parameters.AddWithValue("@longText", message["longText"].ToString());
            cmd.Parameters.AddWithValue("@skipSmallWindow", message["skipSmallWindow"].ToString());
        }

        /// <summary>
        /// Update database with information, that the specified version
        /// has been displayed on the screen
        /// </summary>
        /// <param name="updateVersion">Version of the update that was shown</param>
        public static void StoreUpdateMessageShown(Version updateVersion)
        {
            string strDatabasePath = DatabasePath;

            string connectstring = string.Empty;
            SqliteConnection con = null;
            SqliteCommand cmd = null;

            // Create connection string
            if (File.Exists(strDatabasePath))
            {
                connectstring = "Data Source=" + strDatabasePath + ";New=False;UTF8Encoding=True;Version=3;Read Only=False";
            }
            else
            {
                // A missing database is logged and nothing is recorded.
                AppManager.Instance.InfoLog.Write("Database not found: " + strDatabasePath, true);
                return;
            }

            // Connect to database
            try
            {
                con = new SqliteConnection(connectstring);
                con.Open();

                cmd = new SqliteCommand();
                cmd.Connection = con;

                // Check if the database / table exist
                cmd.CommandText = "SELECT count(Name) FROM sqlite_master WHERE type='table' AND name='Updates'";
                // The Updates table is created on first use, in the same way as UserMessages.
                if (cmd != null && (long)cmd.ExecuteScalar() == 0)
                {
                    // Create table
                    cmd.CommandText = "CREATE TABLE [Updates] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE , [Version] TEXT, [LastShown] TEXT)";
                    cmd.ExecuteNonQuery();
                }

                // Check if the row already exists
                cmd.CommandText = "SELECT * FROM Updates WHERE version=@version";
                // Version.ToString gives the dotted form, for example new Version(2, 1, 0) becomes
                // "2.1.0", and that text is the lookup key.
                cmd.Parameters.AddWithValue("@version", updateVersion.ToString());
                if (cmd.ExecuteScalar() == null)
                {
                    // Add message to DB
                    cmd.CommandText = "INSERT INTO updates (Version, LastShown) VALUES(@version, CURRENT_TIMESTAMP)";
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    // Update item to last shown == now
                    cmd.CommandText = "Update updates SET LastShown=CURRENT_TIMESTAMP WHERE version=@version";
                    cmd.ExecuteNonQuery();
                }

                if (cmd != null)
                    cmd.Dispose();
            }
            catch (Exception ex)
            {
                // Query failures are logged and not rethrown, so the caller cannot tell whether
                // the timestamp was stored.
                AppManager.Instance.InfoLog.Write("Error processing query: " + ex.ToString(), true);
            }
            finally
            {
                // close all connections
                if (con != null)
                    con.Close();
            }
        }
    }
}
