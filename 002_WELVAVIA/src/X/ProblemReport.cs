using System;
using System.Collections.Generic;
using System.IO;

namespace WELVAVIA.X
{
    /// <summary>
    /// Material for a problem report, written into the log folder so that it goes with the logs.
    /// </summary>
    public class ProblemReport
    {
        /// <summary>
        /// Writes a text listing of a sync folder's tree to ShareFolders_yyyyMMdd-HHmmss.txt in the
        /// log folder: the folder itself, then each folder below it with a trailing separator and
        /// each file with its size and UTC modified time, relative to it. An empty path lists the
        /// folders of all sync folders in the database.
        /// </summary>
        public static void CreateShareFolderScreenshot(string sharePath)
        {
            List<string> sharePaths = new List<string>();
            if (String.IsNullOrEmpty(sharePath))
            {
                List<TeamEntity> teams = new List<TeamEntity>();
                TeamEntity.RetrieveRecordsWhere(String.Empty, teams);
                foreach (TeamEntity team in teams)
                {
                    if (!String.IsNullOrEmpty(team.SharePath)) sharePaths.Add(team.SharePath);
                }
            }
            else
            {
                sharePaths.Add(sharePath);
            }

            try
            {
                string fileName = Path.Combine(Logger.Folder, "ShareFolders_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                using (StreamWriter writer = new StreamWriter(fileName))
                {
                    foreach (string root in sharePaths)
                    {
                        writer.WriteLine(root);
                        // A sync folder missing at start is a known problem, so it is listed as such.
                        if (!Directory.Exists(root))
                        {
                            writer.WriteLine("\t(missing)");
                            continue;
                        }
                        string[] entries = Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories);
                        Array.Sort(entries, StringComparer.Ordinal);
                        foreach (string entry in entries)
                        {
                            string relative = entry.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar);
                            if (Directory.Exists(entry))
                            {
                                writer.WriteLine("\t" + relative + Path.DirectorySeparatorChar);
                            }
                            else
                            {
                                FileInfo info = new FileInfo(entry);
                                writer.WriteLine("\t" + relative + "\t" + info.Length + "\t" + Utilities.DateToString(info.LastWriteTimeUtc));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An unreadable folder or log folder ends the listing; the report goes on without it.
                Logger.Add("ProblemReport.CreateShareFolderScreenshot failed: " + e.Message, true, false);
            }
        }
    }
}
