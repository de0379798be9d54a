/*
 * Styles an NSButton as a borderless blue link that shows a pointing-hand cursor over its bounds,
 * and every constructor applies that style.
 */
using System;
using AppKit;
using Foundation;

namespace WELVAVIA.Mac
{
	[Register("Hyperlink")]
	public class Hyperlink : NSButton
	{
		private NSCursor _cursor;
		public string Url;

		public Hyperlink()
		{
			SetStyle();
		}

		public Hyperlink(IntPtr handle) : base(handle)
		{
			SetStyle();
		}

		public Hyperlink(CoreGraphics.CGRect frameRect) : base(frameRect)
		{
			SetStyle();
		}

		/// <summary>
		/// Rebuilds the attributed title from Title in blue, so it must run again after Title
		/// changes, as SetLinkText does.
		/// </summary>
		public void SetStyle()
		{
			_cursor = NSCursor.PointingHandCursor;
			Bordered = false;
			SetButtonType(NSButtonType.MomentaryChange);
			NSAttributedString attributedTitle = new NSAttributedString(Title, null, NSColor.Blue);
			AttributedTitle = attributedTitle;
		}

		public override void ResetCursorRects()
		{
			if (_cursor != null)
			{
				AddCursorRect(Bounds, _cursor);
			}
			else
			{
				base.ResetCursorRects();
			}
		}

		public void SetLinkText(string text)
		{
			Title = text;
			SetStyle();
		}
	}
}
