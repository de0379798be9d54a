/*
 * Lists eight NuGet folder kinds with fixed values 0 through 7.
 */
namespace NuGet.Common
{
	public enum NuGetFolderPath
	{
		MachineWideSettingsBaseDirectory = 0,
		MachineWideConfigDirectory = 1,
		UserSettingsDirectory = 2,
		HttpCacheDirectory = 3,
		NuGetHome = 4,
		DefaultMsBuildPath = 5,
		Temp = 6,
		NuGetPluginsCacheDirectory = 7
	}
}
