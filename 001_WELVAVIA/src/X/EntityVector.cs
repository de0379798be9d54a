/*
 * Fills itself by reflectively calling T's public static RetrieveRecordsWhere, passing itself as
 * the list.
 */
using System.Collections.Generic;
using System.Reflection;

namespace WELVAVIA.X {
  class EntityVector<T> : List<T> {
    public bool RetrieveRecordsWhere(string whereClause) {
      return (bool)typeof(T).GetMethod("RetrieveRecordsWhere").Invoke(null, new object[] { whereClause, this });
    }
  }
}
