/*
 * A custom storyboard segue that replaces the window's content view controller with the
 * destination instead of presenting it on top.
 */
using System;
using AppKit;
using Foundation;

namespace WELVAVIA.Mac
{
	[Register("ReplaceViewSegue")]
	public class ReplaceViewSegue : NSStoryboardSegue
	{
		public ReplaceViewSegue()
		{
		}

		public ReplaceViewSegue(string identifier, NSObject sourceController, NSObject destinationController) : base(identifier, sourceController, destinationController)
		{
		}

		public ReplaceViewSegue(IntPtr handle) : base(handle)
		{
		}

		public ReplaceViewSegue(NSObjectFlag x) : base(x)
		{
		}

		public override void Perform()
		{
			NSViewController sourceViewController = SourceController as NSViewController;
			NSViewController destinationViewController = DestinationController as NSViewController;
			// Without a view-controller source, the key window is the one whose content gets
			// replaced.
			if (sourceViewController == null)
			{
				NSWindow window = NSApplication.SharedApplication.KeyWindow;
				window.ContentViewController = destinationViewController;
				window.ContentViewController?.RemoveFromParentViewController();
			}
			else
			{
				// The source's own window receives the destination, and then the source is
				// detached from its parent.
				sourceViewController.View.Window.ContentViewController = destinationViewController;
				sourceViewController.RemoveFromParentViewController();
			}
		}
	}
}
