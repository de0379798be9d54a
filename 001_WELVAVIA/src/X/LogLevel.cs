/*
 * Logging levels NoLogging, ErrorLogging and DebugLogging with values 0 to 2.
 */
namespace WELVAVIA.X
{
    public enum LogLevel
    {
        NoLogging,
        ErrorLogging,
        DebugLogging
    }
}
