/*
 * User record holding ids, email, name, password, team, device and key strings, plus Start,
 * Existing and DeletePrevious flags.
 */
namespace WELVAVIA.X
{
    public struct HTTP_USER_INFO
    {
        public ulong UniqueId;
        public ulong TeamUniqueId;
        public string Email;
        public string Name;
        public string Password;
        public string Team;
        public string Device;
        public string Key;
        public bool Start;
        public bool Existing;
        public bool DeletePrevious;
    }
}
