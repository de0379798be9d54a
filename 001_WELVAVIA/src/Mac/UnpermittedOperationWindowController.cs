/*
 * Sets the window title and forwards the remaining texts to its content controller, then runs the
 * window as a floating modal; CheckboxChecked holds the checkbox state after the view disappears.
 */
using System;

using Foundation;
using AppKit;

namespace WELVAVIA.Mac
{
	public partial class UnpermittedOperationWindowController : NSWindowController
	{
		#region Public properties
		public bool CheckboxChecked = false;
		#endregion

		#region Constructors

		// Called when created from unmanaged code
		public UnpermittedOperationWindowController (IntPtr handle) : base (handle)
		{
		}
		#endregion
		
		#region Initilaize content
		public void Init(string title, string text, string file1, string file2, string checkbox, string button) {
			if(Window != null) {
				Window.Title = title;
			}
			// When the content controller is of another type, only the title is set.
			UnpermittedOperationViewController unpermittedOperationViewController  = ContentViewController as UnpermittedOperationViewController;
			if(unpermittedOperationViewController != null) {
				unpermittedOperationViewController.Init(text, file1, file2, checkbox, button);
			}
		}
		#endregion

		#region RunModal
		public void RunModal() {
			Window.Level = NSWindowLevel.Floating;

			// Blocks until the modal session is stopped or aborted.
			NSApplication.SharedApplication.RunModalForWindow(Window);
		}
		#endregion
	}
}
