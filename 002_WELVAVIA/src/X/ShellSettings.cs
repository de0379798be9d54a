/*
 * Loads the "Database" setting through CRegistry into a private field when constructed. The static
 * method writes a new path under that same setting name.
 */
using System;

namespace WELVAVIA.X
{
  public class ShellSettings
  {
    private string _databaseLocation;

    public ShellSettings()
    {
      CRegistry.GetRegistrySetting<string>(String.Empty, "Database", ref _databaseLocation, false);
    }

    public static void UpdateDatabaseLocation(string path)
    {
      CRegistry.PutRegistrySetting<string>(string.Empty, "Database", path);
    }
  }
}
