/*
 * Connection states, with Closed at zero as the default value.
 */
namespace WELVAVIA.X
{
    public enum ConnectionState
    {
        Closed,
        Connecting,
        Connected,
        Disconnecting,
        ConnectingOverStunt,
        AwaitProxyResponse
    }
}
