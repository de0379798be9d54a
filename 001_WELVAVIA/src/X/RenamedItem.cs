/*
 * Renamed items reuse ModifiedItem's fields, equality and ordering, kept in a list.
 */
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class RenamedItem : ModifiedItem
    {
    }

    public class RenamedItemArray : List<RenamedItem>
    {
    }
}
