/*
 * Proxy user and connection identifiers with a boolean status flag.
 */
namespace WELVAVIA.X
{
    public struct HTTP_PROXY_INFO
    {
        public uint ProxyUserUniqueId;
        public uint ConnectionUniqueId;
        public bool Status;
    }
}
