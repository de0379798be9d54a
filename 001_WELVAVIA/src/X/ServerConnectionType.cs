/*
 * How the server is reached: direct, through a proxy, or not at all.
 */
namespace WELVAVIA.X
{
    public enum ServerConnectionType
    {
        ServerConnectionDirect,
        ServerConnectionProxy,
        ServerConnectionNone
    }
}
