using System;
using System.Collections.Generic;

namespace WELVAVIA.X {
  public class IgnoreItem {
    public UInt64 FileUniqueId;
    public DateTime FileTime;
  }

  public class IgnoreItemArray : List<IgnoreItem> {}

  public class DeletedItem {
    public bool IsFile;
    public string Name;
    public UInt64 UniqueId;
    public UInt64 ActionTime;
  }

  public class DeletedItemArray : List<DeletedItem> {}

  public class ModifiedItem {
    public string Name { get; set; }
    public string NewName { get; set; }
    public FileNotifyAction Action { get; set; }
    public UInt64 UniqueId { get; set; }
    public UInt64 TeamUniqueId { get; set; }
    public UInt64 ActionTime { get; set; }

    /// <summary>
    /// A null left operand is equal only to a null right operand.
    /// </summary>
    public static bool operator ==(ModifiedItem item1, ModifiedItem item2) {
      if((object) item1 == null) {
        return (object) item2 == null;
      }

      return item1.Equals(item2);
    }

    public static bool operator !=(ModifiedItem item1, ModifiedItem item2) {
      if((object) item1 == null) {
        return (object) item2 != null;
      }

      return !item1.Equals(item2);
    }

    public override bool Equals(object right) {
      // If parameter is null or not a ModifiedItem, return false.
      ModifiedItem item2 = right as ModifiedItem;
      if((object) item2 == null) {
        return false;
      }

      // Optimization for a common success case.
      if(ReferenceEquals(this, item2)) {
        return true;
      }

      // Return true if the fields match.
      return (Name == item2.Name) && (NewName == item2.NewName) && (Action == item2.Action) && (UniqueId == item2.UniqueId) && (ActionTime == item2.ActionTime);
    }

    /// <summary>
    /// The hash uses the same fields as Equals. TeamUniqueId is left out of both.
    /// </summary>
    public override int GetHashCode() {
      return new {Name, NewName, Action, UniqueId, ActionTime}.GetHashCode();
    }

    /// <summary>
    /// Ordering uses Name, then NewName, then Action. Items equal on those three compare neither
    /// less nor greater, and UniqueId and ActionTime are ignored.
    /// </summary>
    public static bool operator <(ModifiedItem item1, ModifiedItem item2) {
      if(String.Compare(item1.Name, item2.Name) < 0) {
        return true;
      }

      if(String.Compare(item1.Name, item2.Name) > 0) {
        return false;
      }

      if(String.Compare(item1.NewName, item2.NewName) < 0) {
        return true;
      }

      if(String.Compare(item1.NewName, item2.NewName) > 0) {
        return false;
      }

      if(item1.Action < item2.Action) {
        return true;
      }

      if(item1.Action > item2.Action) {
        return false;
      }

      return false;
    }

    public static bool operator >(ModifiedItem item1, ModifiedItem item2) {
      if(String.Compare(item1.Name, item2.Name) > 0) {
        return true;
      }

      if(String.Compare(item1.Name, item2.Name) < 0) {
        return false;
      }

      if(String.Compare(item1.NewName, item2.NewName) > 0) {
        return true;
      }

      if(String.Compare(item1.NewName, item2.NewName) < 0) {
        return false;
      }

      if(item1.Action > item2.Action) {
        return true;
      }

      if(item1.Action < item2.Action) {
        return false;
      }

      return false;
    }
  }

  public class ModifiedItemArray : List<ModifiedItem> {}

  public class ModifiedItemQueue : Queue<ModifiedItem> {}

  public class RenamedItem : ModifiedItem {}

  public class RenamedItemArray : List<RenamedItem> {}

  /// <summary>
  /// The order uses Name only. In the SortedSet, two items with the same Name count as one, so the
  /// second Add is dropped.
  /// </summary>
  public class AddedItem : IComparable // We must be IComparable because we sort these
  {
    public string Name;
    public UInt64 ActionTime;

    public int CompareTo(object obj) {
      if(obj == null) {
        return 1;
      }

      AddedItem other = obj as AddedItem;
      if(other != null) {
        return Name.CompareTo(other.Name);
      }

      throw new ArgumentException("Object is not an AddedItem");
    }
  }

  public class AddedItemArray : SortedSet<AddedItem> {}


  class AddedItemComparer : IEqualityComparer<AddedItem> {
    public AddedItemComparer(UInt64 now) {
      _now = now;
    }

    /// <summary>
    /// No match when elem2.Name is not longer than elem1.Name. This relation is not
    /// symmetric: elem1 is the parent.
    /// </summary>
    public bool Equals(AddedItem elem1, AddedItem elem2) {
      // Added item 1 is equal to item2 if item2 is a child of item1 and if the time between the two events isn't too high
      // and if the two events have completed
      return elem2.Name.Length > elem1.Name.Length && elem1.Name + Utilities.DirectorySeparator == elem2.Name.Substring(0, elem1.Name.Length + 1) && elem1.ActionTime < _now && elem2.ActionTime < _now;
    }

    public int GetHashCode(AddedItem elem) {
      //Check whether the object is null
      if(ReferenceEquals(elem, null)) {
        return 0;
      }

      //Get hash code for the Name field if it is not null.
      int hashName = elem.Name == null ? 0 : elem.Name.GetHashCode();
      //Get hash code for the ActionTime field.
      int hashActionTime = elem.ActionTime.GetHashCode();

      // A parent and its child must share a hash, so the same value is returned for all items.
      return 0;
    }

    UInt64 _now;
  }


  class RenamedItemComparer : IEqualityComparer<RenamedItem> {
    public RenamedItemComparer(UInt64 now) {
      _now = now;
    }

    /// <summary>
    /// Both Name and NewName of elem2 must lie under elem1's.
    /// </summary>
    public bool Equals(RenamedItem elem1, RenamedItem elem2) {
      // Renamed item 1 is equal to item2 if item2 is a child of item1 and and if the time between the two events isn't too high
      // and if the two events have completed
      return elem2.Name.StartsWith(elem1.Name + Utilities.DirectorySeparator, StringComparison.Ordinal) && elem2.NewName.StartsWith(elem1.NewName + Utilities.DirectorySeparator, StringComparison.Ordinal) && elem1.ActionTime < _now && elem2.ActionTime < _now;
    }

    public int GetHashCode(RenamedItem elem) {
      //Check whether the object is null
      if(ReferenceEquals(elem, null)) {
        return 0;
      }

      //Get hash code for the Name field if it is not null.
      int hashName = elem.Name == null ? 0 : elem.Name.GetHashCode();
      //Get hash code for the NewName field if it is not null.
      int hashNewName = elem.NewName == null ? 0 : elem.NewName.GetHashCode();
      //Get hash code for the ActionTime field.
      int hashActionTime = elem.ActionTime.GetHashCode();

      //A parent and its child must share a hash, so the same value is returned for all items.
      return 0;
    }

    UInt64 _now;
  }

  class DeletedItemComparer : IEqualityComparer<DeletedItem> {
    public DeletedItemComparer(UInt64 now) {
      _now = now;
    }

    public bool Equals(DeletedItem elem1, DeletedItem elem2) {
      // Deleted item 1 is equal to item2 if item2 is a child of item1 and and if the time between the two events isn't too high
      // and if the two events have completed
      return elem2.Name.StartsWith(elem1.Name + Utilities.DirectorySeparator, StringComparison.Ordinal) && elem1.ActionTime < _now && elem2.ActionTime < _now;
    }

    public int GetHashCode(DeletedItem elem) {
      //Check whether the object is null
      if(ReferenceEquals(elem, null)) {
        return 0;
      }

      //Get hash code for the Name field if it is not null.
      int hashName = elem.Name == null ? 0 : elem.Name.GetHashCode();
      //Get hash code for the ActionTime field.
      int hashActionTime = elem.ActionTime.GetHashCode();

      //A parent and its child must share a hash, so the same value is returned for all items.
      return 0;
    }

    UInt64 _now;
  }
}
