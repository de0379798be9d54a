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
            // Substring throws when elem2.Name is no longer than elem1.Name.
            return elem1.Name + Utilities.DirectorySeparator == elem2.Name.Substring(0, elem1.Name.Length + 1) &&
                    elem1.ActionTime < _now &&
                    elem2.ActionTime < _now;
        }

        public int GetHashCode(DeletedItem elem)
        {
            if (elem == null)
            {
                return 0;
            }
            
            // The hash combines the full name with ActionTime, so it is not consistent with the
            // prefix-based Equals.
            int nameHashCode = elem.Name == null ? 0 : elem.Name.GetHashCode();
            int actionTimeHashCode = elem.ActionTime.GetHashCode();
            return nameHashCode ^ actionTimeHashCode;
        }
    }
}
