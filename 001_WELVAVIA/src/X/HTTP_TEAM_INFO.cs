/*
 * Team id, name, share path and a one-byte AcceptJoin value.
 */
namespace WELVAVIA.X
{
    public struct HTTP_TEAM_INFO
    {
        public ulong UniqueId;
        public string Name;
        public string SharePath;
        public byte AcceptJoin;
    }
}
