/*
 * Turns an NSButton into a hover button. A tracking area is rebuilt each time AppKit recomputes
 * tracking areas, and it delivers mouse enter and exit events. On enter the image switches to the
 * hover name and the title turns white; on exit they go back to the normal image and a black
 * title.
 */
using System;
using AppKit;
using Foundation;

namespace WELVAVIA.Mac
{
	[Register("ButtonHover")]
	public class ButtonHover : NSButton
	{
		public string ImageNameNormal = "";
		public string ImageNameOver = "";
		public string ImageNameClick = "";
		private NSTrackingArea _trackingArea;

		public ButtonHover()
		{
		}

		public ButtonHover(IntPtr handle) : base(handle)
		{
		}

		public override void UpdateTrackingAreas()
		{
			base.UpdateTrackingAreas();
			// The previous area is removed first so repeated updates do not stack tracking areas.
			if (_trackingArea != null)
			{
				RemoveTrackingArea(_trackingArea);
				_trackingArea = null;
			}
			NSTrackingAreaOptions trackingAreaOptions =
				NSTrackingAreaOptions.MouseEnteredAndExited |
				NSTrackingAreaOptions.ActiveInKeyWindow |
				NSTrackingAreaOptions.InVisibleRect;
			// With InVisibleRect, AppKit tracks the visible rect itself and ignores the empty rect
			// passed here, and ActiveInKeyWindow limits events to when the window is key.
			_trackingArea = new NSTrackingArea(new CoreGraphics.CGRect(), trackingAreaOptions, this, null);
			AddTrackingArea(_trackingArea);
		}

		public override void MouseEntered(NSEvent theEvent)
		{
			// An empty image name leaves the current image unchanged.
			if (!string.IsNullOrEmpty(ImageNameOver))
			{
				Image = NSImage.ImageNamed(ImageNameOver);
			}
			NSAttributedString attributedTitle = new NSAttributedString(Title, Font, NSColor.White);
			AttributedTitle = attributedTitle;
		}

		public override void MouseExited(NSEvent theEvent)
		{
			if (!string.IsNullOrEmpty(ImageNameNormal))
			{
				Image = NSImage.ImageNamed(ImageNameNormal);
			}
			NSAttributedString attributedTitle = new NSAttributedString(Title, Font, NSColor.Black);
			AttributedTitle = attributedTitle;
		}
	}
}
