using System.Collections.Generic;

namespace WELVAVIA.X
{
    /// <summary>
    /// A rename is treated as a match when both its old and new names lie under elem1's names and
    /// both items are older than _now.
    /// </summary>
    internal class RenamedItemComparer : IEqualityComparer<RenamedItem>
    {
        private ulong _now;

        public RenamedItemComparer(ulong now)
        {
            _now = now;
        }

        public bool Equals(RenamedItem elem1, RenamedItem elem2)
        {
            // For example, elem1 "a"→"b" matches elem2 "a/x"→"b/x". A name of elem2 that is not
            // longer than elem1's does not match.
            return elem2.Name.StartsWith(elem1.Name + Utilities.DirectorySeparator, System.StringComparison.Ordinal) &&
                    elem2.NewName.StartsWith(elem1.NewName + Utilities.DirectorySeparator, System.StringComparison.Ordinal) &&
                    elem1.ActionTime < _now &&
                    elem2.ActionTime < _now;
        }

        public int GetHashCode(RenamedItem elem)
        {
            if (object.ReferenceEquals(elem, null))
            {
                return 0;
            }
            
            int nameHashCode = elem.Name == null ? 0 : elem.Name.GetHashCode();
            int newNameHashCode = elem.NewName == null ? 0 : elem.NewName.GetHashCode();
            int actionTimeHashCode = elem.ActionTime.GetHashCode();
            // A parent and its child must share a hash, so the same value is returned for all items.
            return 0;
        }
    }
}
