/*
 * Registry access that stores nothing: reads return false and leave value untouched, and both
 * write overloads report true for any input.
 */
using System.Collections.Generic;

namespace WELVAVIA.X { 
  public class CRegistry {
    public static bool GetRegistrySetting<T>(string key,
        string valueName, ref T value, bool throwErrorIfNotFound = false) {
      return false;
    }

    public static bool PutRegistrySetting<T>(string section, string key, T value) {
      return true;
    }

    public static bool PutRegistrySetting(string section, string key, List<string> multiString) {
      return true;
    }
  }
}
