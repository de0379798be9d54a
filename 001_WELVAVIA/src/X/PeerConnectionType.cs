/*
 * How a peer is reached; InProgress is the zero default, before direct, proxy and STUNT.
 */
namespace WELVAVIA.X
{
    public enum PeerConnectionType
    {
        InProgress,
        Direct,
        Proxy,
        Stunt
    }
}
