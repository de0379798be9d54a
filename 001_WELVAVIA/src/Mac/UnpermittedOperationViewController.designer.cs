using Foundation;

namespace WELVAVIA.Mac
{
	[Register ("UnpermittedOperationViewController")]
	partial class UnpermittedOperationViewController
	{
		[Outlet]
		AppKit.NSButton ActionButton { get; set; }

		[Outlet]
		AppKit.NSButton Checkbox { get; set; }

		[Outlet]
		AppKit.NSTextField Filename { get; set; }

		[Outlet]
		AppKit.NSTextField Operation { get; set; }

		[Action ("OnAction:")]
		partial void OnAction (Foundation.NSObject sender);
		
		void ReleaseDesignerOutlets ()
		{
			if (ActionButton != null) {
				ActionButton.Dispose ();
				ActionButton = null;
			}

			if (Checkbox != null) {
				Checkbox.Dispose ();
				Checkbox = null;
			}

			if (Filename != null) {
				Filename.Dispose ();
				Filename = null;
			}

			if (Operation != null) {
				Operation.Dispose ();
				Operation = null;
			}
		}
	}
}
