/*
 * Transfer routes: direct, proxy, STUNT, multi-proxy or server relay.
 */
namespace WELVAVIA.X
{
    public enum TransferType
    {
        DirectTransfer,
        ProxyTransfer,
        StuntTransfer,
        MultiProxyTransfer,
        ServerRelayTransfer
    }
}
