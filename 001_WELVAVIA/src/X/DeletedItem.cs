/*
 * Holds a deleted file or folder's name, id and action time, in a list.
 */
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class DeletedItem
    {   
        public bool IsFile;
        public string Name;
        public ulong UniqueId;
        public ulong ActionTime;
    }

    public class DeletedItemArray : List<DeletedItem>
    {
    }
}
