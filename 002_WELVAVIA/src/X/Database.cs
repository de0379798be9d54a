/*
 * Keeps one process-wide SQLite connection in static fields: DataFile names the file, Reconnect
 * opens it read-write with the create and full-mutex flags, and Cleanup or the singleton's
 * finalizer closes it. Constructing any instance overwrites the shared data file path.
 */
namespace WELVAVIA.X
{
	using SQLite;
	public class Database
	{
		public Database(string  dataFile, IError errorHandler = null)
		{
			_dataFile = dataFile;
			_errorHandler = errorHandler;
		}

		public static Database GetDatabase()
		{
			// The singleton is created lazily from whatever DataFile holds at the first call.
			if (_database == null)
				_database = new Database(_dataFile);
			return _database;
		}

		public static SQLiteConnection Connection
		{
			get { return _connection; }
		}

		public static string DataFile
		{
			get { return _dataFile; }
			set { _dataFile = value; }
		}

		~Database()
		{
			// Only the singleton's finalizer closes the shared connection, so finalizing other
			// instances leaves it open.
			if (ReferenceEquals(this, _database) && _connection != null)
			{
				_connection.Close();
				_connection = null;
			}
		}
			
		public static bool Reconnect()
		{
			if (Connected())
			{
				_connection.Close();
				_connection = null;
			}
			_connection = new SQLiteConnection(
				_dataFile, 
				SQLiteOpenFlags.ReadWrite |
				SQLiteOpenFlags.Create |
				SQLiteOpenFlags.FullMutex,
				true);
			return _connection != null;
		}

		public static bool Connected()
		{
			return _connection != null;
		}

		public static void Cleanup()
		{
			if (_connection != null)
			{
				_connection.Close();
				_connection = null;
			}
		}
			
		private static Database _database = null;
		private static SQLiteConnection _connection; 
		private IError _errorHandler = null;
		private static string _dataFile;

	}
}
