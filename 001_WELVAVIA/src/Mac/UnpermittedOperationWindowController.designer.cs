using Foundation;

namespace WELVAVIA.Mac
{
	[Register ("UnpermittedOperationWindowController")]
	partial class UnpermittedOperationWindowController
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
