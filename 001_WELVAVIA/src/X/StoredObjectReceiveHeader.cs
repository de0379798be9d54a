/*
 * Object id, peer count and size for a received stored object.
 */
namespace WELVAVIA.X
{
    public struct StoredObjectReceiveHeader
    {
        public ulong UniqueId;
        public uint NumPeers;
        public long StoredObjectSize;
    }
}
