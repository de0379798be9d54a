/*
 * Describes one change to a named item: old and new name, the action, ids and the time it
 * happened. Equality compares every field but TeamUniqueId, and the hash is built from the same
 * five values so equal items hash alike. The < and > operators order items by Name, then NewName,
 * then Action; items alike in those three are neither less nor greater. Changes can be held in a
 * list or in a first-in, first-out queue.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class ModifiedItem
    {
        public string Name { get; set; }
        public string NewName { get; set; }
		public FileNotifyAction Action { get; set; }
		public ulong UniqueId { get; set; }
        public ulong TeamUniqueId { get; set; }
        public ulong ActionTime { get; set; }

        public static bool operator == (ModifiedItem item1, ModifiedItem item2) 
        {
            // A null left operand equals only a null right operand, so "x == null" is true when x
            // is null.
            if ((Object)item1 == null)
            {
                return (Object)item2 == null;
            }
            // A non-null left operand defers to Equals, which compares field by field rather than
            // by reference.
            return item1.Equals(item2);
        }

        public static bool operator != (ModifiedItem item1, ModifiedItem item2) 
        {
            if ((Object)item1 == null)
            {
                return false;
            }
            return !item1.Equals(item2);
        }

        public override bool Equals(System.Object right)
        {
            ModifiedItem item2 = right as ModifiedItem;
            if (right == null)
            {
                return false;
            }

            // The same instance is equal without comparing any fields.
            if (ReferenceEquals(this, item2))
            {
                return true;
            }

            // String == compares by value with ordinal rules; TeamUniqueId is left out, so the
            // same change under two teams counts as equal.
            return Name == item2.Name && 
                    NewName == item2.NewName && 
                    Action == item2.Action && 
                    UniqueId == item2.UniqueId &&
                    ActionTime == item2.ActionTime;
        }

        public override int GetHashCode()
        {
            // An anonymous type hashes all its members, so this matches the fields Equals
            // compares.
            return new { Name, NewName, Action, UniqueId, ActionTime }.GetHashCode();
        }

        /// <summary>
        /// string.Compare here is culture-sensitive, and a null name sorts before any non-null one.
        /// UniqueId and ActionTime never take part in the order.
        /// </summary>
        public static bool operator < (ModifiedItem item1, ModifiedItem item2) 
        {
            if (string.Compare(item1.Name, item2.Name) < 0)
            {
                return true;
            }
            else if (string.Compare(item1.Name, item2.Name) > 0)
            {
                return false;
            }

            if (string.Compare(item1.NewName, item2.NewName) < 0)
            {
                return true;
            }
            else if (string.Compare(item1.NewName, item2.NewName) > 0)
            {
                return false;
            }

            if (item1.Action < item2.Action)
            {
                return true;
            }
            else if (item1.Action > item2.Action)
            {
                return false;
            }

            return false;
        }

        public static bool operator > (ModifiedItem item1, ModifiedItem item2) 
        {
            if (string.Compare(item1.Name, item2.Name) > 0)
            {
                return true;
            }
            else if (string.Compare(item1.Name, item2.Name) < 0)
            {
                return false;
            }

            if (string.Compare(item1.NewName, item2.NewName) > 0)
            {
                return true;
            }
            else if (string.Compare(item1.NewName, item2.NewName) < 0)
            {
                return false;
            }

            if (item1.Action > item2.Action)
            {
                return true;
            }
            else if (item1.Action < item2.Action)
            {
                return false;
            }

            return false;
        }
    }

    public class ModifiedItemArray : List<ModifiedItem>
    {
    }

    public class ModifiedItemQueue : Queue<ModifiedItem>
    {
    }
}
