/*
 * Chooses between a shared instance (0) and a new one (1).
 */
namespace Xamarin.Forms
{
	public enum DependencyFetchTarget
	{
		GlobalInstance = 0,
		NewInstance = 1
	}
}
