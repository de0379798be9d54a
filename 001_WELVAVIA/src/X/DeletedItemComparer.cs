using System;
using System.Collections.Generic;

namespace WELVAVIA.X
{
    /// <summary>
    /// A deletion elem2 is treated as covered by elem1 when it lies inside elem1's folder and both
    /// are older than _now.
    /// </summary>
    internal class DeletedItemComparer : IEqualityComparer<DeletedItem>
    {
        private ulong _now;

        public DeletedItemComparer(ulong now)
        {
            _now = now;
        }

        public bool Equals(DeletedItem elem1, DeletedItem elem2)
        {
            // elem2.Name must start with elem1.Name followed by the directory separator.
            return elem2.Name.StartsWith(elem1.Name + Utilities.DirectorySeparator, StringComparison.Ordinal) &&
                    elem1.ActionTime < _now &&
                    elem2.ActionTime < _now;
        }

        public int GetHashCode(DeletedItem elem)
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
