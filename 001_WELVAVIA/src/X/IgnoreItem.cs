using System.Collections.Generic;

namespace WELVAVIA.X
{
    /// <summary>
    /// Pairs a file id with a file time.
    /// </summary>
    public class IgnoreItem
    {
        public ulong FileUniqueId;
        public System.DateTime FileTime;
    }

    public class IgnoreItemArray : List<IgnoreItem>
    {
    }
}
