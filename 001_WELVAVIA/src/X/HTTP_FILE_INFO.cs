/*
 * File metadata record: file and team ids, modification date as a string, check-out flag, version,
 * full and diff sizes, and checksum.
 */
namespace WELVAVIA.X
{
    public struct HTTP_FILE_INFO
    {
        public string Filename;
        public ulong UniqueId;
        public ulong TeamUniqueId;
        public string ModifiedDate;
        public bool CheckOut;
        public long Version;
        public long FileSize;
        public long DiffFileSize;
        public string CheckSum;
    }
}
