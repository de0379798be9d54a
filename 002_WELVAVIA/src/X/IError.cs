/*
 * Declares error handlers that report a message against a database and, optionally, a query.
 */
namespace WELVAVIA.X {
	// Abstract base error class
	public abstract class IError {
		protected IError() {}
		public abstract void Error(Database db, string msg);
		public abstract void Error(Database db, Query q, string msg);
	}

}
