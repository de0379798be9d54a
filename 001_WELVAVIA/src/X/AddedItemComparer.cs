using System.Collections.Generic;

namespace WELVAVIA.X
{
    /// <summary>
    /// Treats elem2 as matching elem1 when elem2 lies under elem1's folder and both are older than
    /// _now.
    /// </summary>
    internal class AddedItemComparer : IEqualityComparer<AddedItem>
    {
        private ulong _now;

        public AddedItemComparer(ulong now)
        {
            _now = now;
        }

        public bool Equals(AddedItem elem1, AddedItem elem2)
        {
            // No match when elem2.Name is no longer than elem1.Name. For example, "a"
            // matches "a/b" but not "ab".
            return elem2.Name.Length > elem1.Name.Length &&
                    elem1.Name + Utilities.DirectorySeparator == elem2.Name.Substring(0, elem1.Name.Length + 1) &&
                    elem1.ActionTime < _now &&
                    elem2.ActionTime < _now;
        }

        public int GetHashCode(AddedItem elem)
        {
            if (elem == null)
            {
                return 0;
            }
            
            int nameHashCode = elem.Name == null ? 0 : elem.Name.GetHashCode();
            int actionTimeHashCode = elem.ActionTime.GetHashCode();
            // A parent and its child must share a hash, so the same value is returned for all items.
            return 0;
        }
    }
}
