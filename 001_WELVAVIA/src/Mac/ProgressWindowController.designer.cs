using Foundation;

namespace WELVAVIA.Mac
{
	[Register ("ProgressWindowController")]
	partial class ProgressWindowController
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
