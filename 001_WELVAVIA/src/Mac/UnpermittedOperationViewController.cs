/*
 * Shows a text, two file names, a checkbox and one action button. Init fills them, the action ends
 * the sheet and hides the window, and on disappearing the checkbox state is copied to the owning
 * UnpermittedOperationWindowController.
 */
using System;

using Foundation;
using AppKit;

namespace WELVAVIA.Mac
{
	public partial class UnpermittedOperationViewController : NSViewController
	{
		#region Constructors

		// Called when created from unmanaged code
		public UnpermittedOperationViewController (IntPtr handle) : base (handle)
		{
		}
		#endregion

		#region View was loaded
		public override void ViewDidLoad()
		{
			base.ViewDidLoad();
		}
		#endregion

		#region Will disappear Handler
		public override void ViewWillDisappear()
		{
			base.ViewWillDisappear();

			// If the window's controller is of another type, the checkbox state is dropped.
			UnpermittedOperationWindowController windowController = View.Window.WindowController as UnpermittedOperationWindowController;
			if(windowController != null) {
				windowController.CheckboxChecked = Checkbox.State == NSCellStateValue.On;
			}
		}
		#endregion

		#region Public function INIT
		public void Init(string text, string file1, string file2, string checkbox, string button) {
			Operation.StringValue = text;
			// The two names are separated by one blank line.
			Filename.StringValue = file1 + "\n\n" + file2;
			Checkbox.Title = checkbox;
			ActionButton.Title = button;
		}
		#endregion

		#region Actions
		partial void OnAction(NSObject sender) {
			NSApplication.SharedApplication.EndSheet(View.Window);
			View.Window.OrderOut(this);
		}
		#endregion
	}
}
