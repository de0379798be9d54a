/*
 * Declares VersionData, a plain property holder for one version entry. It carries string ids,
 * creator fields, a history string and three fp strings, plus integer Version and OutOfDate
 * values. It contains no database access.
 */
using System;
using Mono.Data.Sqlite;

namespace WELVAVIA.X {
    public class VersionDb {
        
        public class VersionData 
        {
            public string RecordID { get; set; }
            public string FolderID { get; set; }
            public string CreatedOn { get; set; }
            public string CreatedBy { get; set; }
            public int Version { get; set; }
            public int OutOfDate { get; set; }
            public string History { get; set; }
            public string fpContent { get; set; }
            public string fpAttachment { get; set; }
            public string fpComplete { get; set; }
        }
    };
}
