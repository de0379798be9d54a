/*
 * Header for a stored file object: file and team ids, 16-bit version and store fields, object size
 * and peer count.
 */
namespace WELVAVIA.X
{
    public struct StoredFileHeader
    {   
        public ulong FileUniqueId;
        public ulong TeamUniqueId;
        public ushort Version;
        public ushort SyncStore;
        public long StoredObjectSize;
        public uint NumPeers;
    }
}
