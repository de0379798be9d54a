/*
 * Holds one instance's UTC date and whether it was deleted.
 */
using System;

namespace WELVAVIA.X.Outlook
{
    public class RecurrenceException
	{
        public bool IsDeleted { get; set; }

        public DateTime InstanceDateUtc { get; set; }
    }
}
