/*
 * Declares NetworkFolder, a nested holder of two string properties, RecordId and EntryId.
 */
using Mono.Data.Sqlite;

namespace WELVAVIA.X
{
    public class TranslationDb
    {
        public class NetworkFolder
        {
            public string RecordId { get; set; }
            public string EntryId { get; set; }
        }
    }
}
