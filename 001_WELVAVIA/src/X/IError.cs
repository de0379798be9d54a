/*
 * Abstract error handler receiving the database, optionally a query, and a message.
 */
namespace WELVAVIA.X {
  public abstract class IError {
    public abstract void Error(Database db, string msg);
    public abstract void Error(Database db, Query q, string msg);
  }
}
