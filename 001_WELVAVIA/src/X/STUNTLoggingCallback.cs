/*
 * Callback that receives a single log message string.
 */
namespace WELVAVIA.X
{
    public delegate void STUNTLoggingCallback(string message);
}
