/*
 * Records an added name with its action time; the set type keeps such records ordered by Name
 * alone, so two items with the same Name count as one.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class AddedItem : IComparable
    {
        public string Name;
        public ulong ActionTime;

        public int CompareTo(object obj)
        {
            if (obj == null) return 1;

            AddedItem addedItem = obj as AddedItem;
            if (addedItem != null)
            {
                return Name.CompareTo(addedItem.Name);
            }
            else
            {
                throw new ArgumentException("Object is not an AddedItem");
            }
        }
    }

    public class AddedItemArray : SortedSet<AddedItem>
    {
    }
}
