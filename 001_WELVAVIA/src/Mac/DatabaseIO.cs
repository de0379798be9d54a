/*
 * Reads and writes the local SQLite file data.db in the config folder. GetStatistics counts ready
 * file-sharing networks and their distinct peers from app state, then adds the row count and size
 * total of the File table. The two store methods create their table on first use, then insert a
 * row or update the one with the same key. A missing database file is never created: statistics
 * come back without file figures, and the store methods log and return.
 */
using System;
using System.IO;
using System.Collections;
using Mono.Data.Sqlite;

namespace WELVAVIA.Mac
{
/// <summary>
/// Access to the local database.
/// </summary>
public class DatabaseIO
{
	public DatabaseIO()
	{
	}


	/// <summary>
	/// Rebuilt from the config path on every read, so it needs AppManager.Instance and its IniData
	/// to be set.
	/// </summary>
	private static string DatabasePath {
		get {
			return Path.Combine(AppManager.Instance.IniData.ConfigPath, "data.db");
		}
	}

    #region GetStatistics
    public static Hashtable GetStatistics()
    {
	    	Hashtable result = new Hashtable();
	    	
		// Without this app state no counts can be made, so an empty table is returned and callers
		// see no keys at all.
		if(AppManager.Instance == null || AppManager.Instance.OLNetworks == null || AppManager.Instance.FSNetworks == null) {
			return result;
		}

		string databaseFile = DatabasePath;
		string connectionString = "";
	    	
		SqliteConnection conn = null;
		SqliteCommand command = null;

		int numberOfSyncFoldersCount = 0;

		int filesCount = 0;
		Int64 filesSize = 0;
		
		int filesWhereCount = 0;
		Int64 filesWhereSize = 0;
		
		// Sync folders Outlook == 0
		int numberOfOlGroupsCount = 0;
		int numberOfOlFoldersCount = 0;
		int olElementsCount = 0;

		// All peers AS / FS
		Hashtable allDifferentPeersCount = new Hashtable();
		
		// Only networks in Ready status count. Peers are keyed by PeerID, so a peer in several
		// networks counts once: networks with peers {1,2} and {2,3} give AllPeersCount 3.
		foreach (FSNetwork fsNetwork in AppManager.Instance.FSNetworks)
		{
			if(fsNetwork.Status == NetworkStatus.Ready) {
				numberOfSyncFoldersCount++;
				foreach (SNNetworkPeer fsPeer in fsNetwork.Peers) {
					if(!allDifferentPeersCount.ContainsKey(fsPeer.PeerID)) {
						allDifferentPeersCount.Add(fsPeer.PeerID, fsPeer.PeerName);
					}
				}
			}
		}

		// These keys are added before the database is touched, so they are present even when the
		// file is missing or a query fails.
		result.Add("SyncFoldersCount", numberOfSyncFoldersCount);
		result.Add("OLGroupsCount", numberOfOlGroupsCount);
		result.Add("NetworksCount", numberOfOlGroupsCount+numberOfSyncFoldersCount);
		result.Add("OLFoldersCount", numberOfOlFoldersCount);
		result.Add("OLElementsCount", olElementsCount);
		result.Add("AllPeersCount", allDifferentPeersCount.Count);			

		// Check for database file
		if(File.Exists(databaseFile)) {
			connectionString = "URI=file:" + databaseFile;
		}
		else {
			// Returning here leaves FilesCount and FilesSize out of the result, so readers must
			// test for those keys.
			return result;
		}

		try
		{
			conn = new SqliteConnection(connectionString);
			conn.Open();
			using (command = new SqliteCommand())	
			{
				command.Connection = conn;
				command.CommandText = "SELECT COUNT(*) FROM File";
			
				SqliteDataReader dr = command.ExecuteReader();
				while (dr.Read())
				{
					if (dr[0] != null) 
					{
						filesCount = int.Parse(dr[0].ToString());
					}
				}
				dr.Close();
				command.CommandText = "SELECT sum(FileSize) AS SizeTotal FROM File";	
				// A failure while reading or parsing the sum is caught here, so the count already
				// read is kept; the size then becomes Int32.MaxValue.
				try {
					dr = command.ExecuteReader();
					while (dr.Read())
					{
						// SUM over an empty table returns NULL, which arrives as DBNull and is
						// skipped, leaving the size at 0.
						if (dr[0] != null && !(dr[0] is DBNull)) 
						{
							filesSize += Int64.Parse(dr[0].ToString());
						}
					}
				}
    				catch {
					// Wrong filesize value. Fix: Limit number until file doesn't have wrong file size anymore
					filesSize = Int32.MaxValue;//2147483647; 
				}

				dr.Close();
			}	
		}
		catch (Exception)
		{
		}
		finally
		{
			if(conn != null)
				conn.Close();
		}

		// A subtracted amount larger than the total is ignored rather than giving a negative
		// result. FilesSize is boxed as Int64, so readers must unbox it as long.
		result.Add("FilesCount", filesCount >= filesWhereCount ? filesCount-filesWhereCount : filesCount);
		result.Add("FilesSize", filesSize >= filesWhereSize ? filesSize-filesWhereSize : filesSize);

		return result;
    }
    #endregion
    
    #region StoreUserMessage
	public static void StoreUserMessage(Hashtable message) {
		// Database path
		string databaseFile = DatabasePath;
		string connectionString = "";

		SqliteConnection conn = null;
		SqliteCommand command = null;

		if(File.Exists(databaseFile)) {
			connectionString = "URI=file:" + databaseFile;
		}
		else {
			AppManager.Instance.InfoLog.Write("Database not found: " + databaseFile, true);
			return;
		}

		try
		{
			conn = new SqliteConnection(connectionString);
			conn.Open();
			command = new SqliteCommand();
			command.Connection = conn;

			// Table must exist
			command.CommandText = "SELECT count(Name) FROM sqlite_master WHERE type='table' AND name='UserMessages'";
			// SQLite returns count() as a 64-bit integer, hence the cast to long; 0 means the
			// table does not exist yet, and it is then created with every column as TEXT.
			if(command != null && (long)command.ExecuteScalar() == 0) {
				command.CommandText = "CREATE TABLE [UserMessages] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,[MessageId] TEXT,[StartTime] TEXT,[EndTime] TEXT,[Interval] TEXT,[ShortText] TEXT,[WindowWidth] TEXT,[WindowHeight] TEXT,[WindowTitle] TEXT,[LongText] TEXT,[SkipSmallWindow] TEXT,[LastShown] TEXT)";
				command.ExecuteNonQuery();
			}

			// Each of these ten keys must be present and non-null in message, else ToString
			// throws, the error is logged below and no row is written.
			string[] fields = { "messageId", "startTime", "endTime", "interval", "shortText", "windowWidth", "windowHeight", "windowTitle", "longText", "skipSmallWindow" };
			foreach(string field in fields) {
				command.Parameters.AddWithValue("@" + field, message[field].ToString());
			}
			
			// Add new message if not exist
			command.CommandText = "SELECT * FROM UserMessages WHERE MessageId=@messageId";
			// The same bound parameters serve this select and the insert or update that follows.
			// ExecuteScalar gives null when no row matches, which picks the insert.
			if(command.ExecuteScalar() == null) {
				// A new message starts with LastShown set to the text '0'; the update below leaves
				// LastShown untouched.
				command.CommandText = "INSERT INTO UserMessages (MessageId, StartTime, EndTime, Interval, ShortText, WindowWidth, WindowHeight, WindowTitle, LongText, SkipSmallWindow, LastShown) VALUES(@messageId,@startTime,@endTime,@interval,@shortText,@windowWidth,@windowHeight,@windowTitle,@longText,@skipSmallWindow,'0')";
				command.ExecuteNonQuery();
			}
			else {
				command.CommandText = "Update UserMessages SET StartTime=@startTime,EndTime=@endTime,Interval=@interval,ShortText=@shortText,WindowWidth=@windowWidth,WindowHeight=@windowHeight,WindowTitle=@windowTitle,LongText=@longText,SkipSmallWindow=@skipSmallWindow WHERE MessageId=@messageId";
				command.ExecuteNonQuery();
			}
			
			if(command != null) command.Dispose();
		}
		catch (Exception e)
		{
		    AppManager.Instance.InfoLog.Write("Error processing query: " + e.ToString(), true);
		}
		finally
		{
			if(conn != null)
				conn.Close();
		}
	}
    #endregion
    
    #region StoreUpdateMessageShown
	public static void StoreUpdateMessageShown(Version updateVersion) {
		// Database path
		string databaseFile = DatabasePath;
		string connectionString = "";

		SqliteConnection conn = null;
		SqliteCommand command = null;
		
		if(File.Exists(databaseFile)) {
			connectionString = "URI=file:" + databaseFile;
		}
		else {
			AppManager.Instance.InfoLog.Write("Database not found: " + databaseFile, true);
			return;
		}

		try
		{
			conn = new SqliteConnection(connectionString);
			conn.Open();
			command = new SqliteCommand();
			command.Connection = conn;

			// Table must exist
			command.CommandText = "SELECT count(Name) FROM sqlite_master WHERE type='table' AND name='Updates'";
			if(command != null && (long)command.ExecuteScalar() == 0) {
				command.CommandText = "CREATE TABLE [Updates] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE , [Version] TEXT, [LastShown] TEXT)";
				command.ExecuteNonQuery();
			}

			// Matched as Version.ToString() text, so Version(2,1) gives "2.1" and Version(2,1,0)
			// gives "2.1.0", two separate rows. A null version throws here and is only logged.
			command.Parameters.AddWithValue("@version", updateVersion.ToString());
			
			// Add new entry if not exist
			command.CommandText = "SELECT * FROM Updates WHERE version=@version";
			if(command.ExecuteScalar() == null) {
				// SQLite table names are case-insensitive, so updates and Updates name the same
				// table.
				command.CommandText = "INSERT INTO updates (Version, LastShown) VALUES(@version, CURRENT_TIMESTAMP)";
				command.ExecuteNonQuery();
			}
			else {
				command.CommandText = "Update updates SET LastShown=CURRENT_TIMESTAMP WHERE version=@version";
				command.ExecuteNonQuery();
			}
			
			if(command != null) command.Dispose();
		}
		catch (Exception e)
		{
		    AppManager.Instance.InfoLog.Write("Error processing query: " + e.ToString(), true);
		}
		finally
		{
			if(conn != null)
				conn.Close();
		}
	}
    #endregion
}
}
