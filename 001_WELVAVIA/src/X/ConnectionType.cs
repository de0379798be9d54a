/*
 * Connection kinds: direct, proxy request and response, STUNT send, receive, request and respond,
 * and direct server.
 */
namespace WELVAVIA.X
{
    public enum ConnectionType
    {
        DirectConnection,
        ProxyRequestConnection,
        ProxyResponseConnection,
        StuntSendConnection,
        StuntReceiveConnection,
        DirectServerConnection,
        StuntRequestConnection,
        StuntRespondConnection
    }
}
