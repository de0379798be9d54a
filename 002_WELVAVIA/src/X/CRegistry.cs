/*
 * Registry setting helpers that do nothing: the read leaves the ref value as passed and returns
 * false, and both writes return true.
 */
using Microsoft.Win32;
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class CRegistry
    {
public CRegistry() { }

public static bool GetRegistrySetting<T>(string key, string valueName, ref T value, bool throwErrorIfNotFound = false)
{
return false;
}

public static bool PutRegistrySetting<T>(string section, string key, T value)
{
return true;
}

public static bool PutRegistrySetting(string section,
string key, List<string> multiString)
{
return true;
}
}
}
