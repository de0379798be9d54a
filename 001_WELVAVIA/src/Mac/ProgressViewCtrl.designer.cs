using Foundation;

namespace WELVAVIA.Mac
{
	[Register ("ProgressViewCtrl")]
	partial class ProgressViewCtrl
	{
		[Outlet]
		AppKit.NSProgressIndicator ProgressIndicator { get; set; }

		[Outlet]
		AppKit.NSTextField ProgressLabel { get; set; }
		
		void ReleaseDesignerOutlets ()
		{
			if (ProgressLabel != null) {
				ProgressLabel.Dispose ();
				ProgressLabel = null;
			}

			if (ProgressIndicator != null) {
				ProgressIndicator.Dispose ();
				ProgressIndicator = null;
			}
		}
	}
}
