/*
 * Completion packet kinds; read, write and connect each have a matching timeout variant.
 */
namespace WELVAVIA.X
{
    public enum CompletionPacketType
    {
        Read,
        ReadTimeout,
        Write,
        WriteTimeout,
        Connect,
        ConnectTimeout,
        Disconnect,
        CrossThreadCall,
        Shutdown,
        Unknown
    }
}
