/*
 * Header for a stored message: its id, object size, sending peer, and peer and recipient counts.
 */
namespace WELVAVIA.X
{
    public struct StoredMessageHeader
    {
        public ulong MessageUniqueId;  
        public long StoredObjectSize;
        public ulong SendingPeerUniqueId;
        public uint NumPeers;
        public uint NumRecipients;
    }
}
