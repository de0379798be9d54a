using Foundation;

namespace WELVAVIA.Mac
{
	[Register ("LicenseInfoWindowController")]
	partial class LicenseInfoWindowController
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
