/*
 * Proxy states, declared as sending XML to the server, waiting for a response, and connected.
 */
namespace WELVAVIA.X
{
    public enum ProxyState
    {
        SendXmlToServer,
        WaitForResponse,
        Connected
    }
}
