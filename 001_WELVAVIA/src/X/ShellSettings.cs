/*
 * Reads the "Database" registry value into a private field when constructed, and a static method
 * writes a new path to that same value.
 */
using Mono.Data.Sqlite;

namespace WELVAVIA.X
{
    public class ShellSettings
    {
        private string _databaseLocation;

        public ShellSettings()
        {
            CRegistry.GetRegistrySetting<string>("", "Database", ref _databaseLocation, false);
        }

        public static void UpdateDatabaseLocation(string path)
        {
            CRegistry.PutRegistrySetting<string>("", "Database", path);
        }
    }
}
