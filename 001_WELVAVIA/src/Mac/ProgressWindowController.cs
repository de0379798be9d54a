/*
 * Exposes its content view controller as a ProgressViewCtrl through View, which stays null until
 * the window loads, or when the content controller is of another type.
 */
using System;

using Foundation;
using AppKit;
using Bradeno.Tools;

namespace WELVAVIA.Mac
{
	public partial class ProgressWindowController : NSWindowController
	{
		#region Public properties
		private ProgressViewCtrl _view;
		public ProgressViewCtrl View {
			get { return _view; }
		}
		#endregion

		#region Constructors

		// Called when created from unmanaged code
		public ProgressWindowController (IntPtr handle) : base (handle)
		{
		}
		#endregion

		#region Window loaded
		public override void WindowDidLoad ()
		{
			base.WindowDidLoad ();

			_view = ContentViewController as ProgressViewCtrl;
		}
		#endregion
	}
}
