/*
 * Designer-loaded controller for the transfer status window.
 */
using System;
using System.Linq;
using CoreGraphics;
using AppKit;
using Foundation;

namespace WELVAVIA.Mac
{
    [Register("TransferStatusWindow")]
	public class TransferStatusWindow : NSWindowController
	{
		#region Constructors
			
        //Called when created from unmanaged code
        public TransferStatusWindow (IntPtr handle) : base (handle)
		{
		}
		#endregion // Constructors

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
			// With an autosave name, AppKit stores the window's frame and restores it when the
			// window opens again.
			Window.FrameAutosaveName = "TransferStatusWindow";
		}

		void ReleaseDesignerOutlets()
		{
		}
	}
}
