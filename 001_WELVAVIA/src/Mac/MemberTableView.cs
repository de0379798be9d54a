/*
 * Fills a view-based member table. The data source reports the row count from its Items list, and
 * the delegate builds a cell for each column by reading the peer at that row index. Cells come
 * from the table's reuse queue keyed by the column title, or are created with fixed-size subviews
 * when none is queued. Each cell is a TableCellMemberView whose Bold and Enabled flags are applied
 * to the text at draw time, which grays out rows whose peer is still marked as invited.
 */
using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WELVAVIA.Mac
{
	public class MemberTableDataSource : NSTableViewDataSource
	{
		/// <summary>
		/// GetRowCount returns this list's count and the delegate indexes it by row, so edits to
		/// the list show only after the table reloads.
		/// </summary>
		public List<GuiCacheNetworkPeer> Items = new List<GuiCacheNetworkPeer>();

		public MemberTableDataSource()
		{
		}

		public override nint GetRowCount(NSTableView tableView)
		{
			return Items.Count;
		}
	}

	public class MemberTableDelegate : NSTableViewDelegate
	{
		private MemberTableDataSource _dataSource;
		public NSViewController ParentViewController;

		public static AppDelegate App
		{
			get { return (AppDelegate)NSApplication.SharedApplication.Delegate; }
		}

		public MemberTableDelegate()
		{
		}

		public MemberTableDelegate(MemberTableDataSource dataSource)
		{
			_dataSource = dataSource;
		}

		public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			NSView view = null;
			// Columns are identified by their header title, and several spellings of each title
			// lead to the same builder; an unmatched title yields a null view.
			switch (tableColumn.Title)
			{
				case "Account":
				case "Konto":
				case "Cuenta":
				case "Conta":
				case "Compte":
					view = MakeAccountColumnView(tableView, tableColumn, row);
					break;
				case "Role":
				case "Rol":
				case "Rôle":
					view = MakeRoleColumnView(tableView, tableColumn, row);
					break;
				case "Device":
				case "Gerät":
				case "Dispositivo":
				case "Dispositif":
					view = MakeDeviceColumnView(tableView, tableColumn, row);
					break;
			}
			return view;
		}

		public NSView MakeAccountColumnView(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			// The column title doubles as the reuse identifier, which is set on new views further
			// down so that later MakeView calls can return them.
			TableCellMemberView view = (TableCellMemberView)tableView.MakeView(tableColumn.Title, this);
			if (view == null)
			{
				view = new TableCellMemberView();
				// The 16-point icon sits at x 0 and the text field starts at x 20, leaving a
				// 4-point gap.
				view.ImageView = new NSImageView(new CGRect(0, 0, 16, 16));
				view.AddSubview(view.ImageView);
				view.TextField = new NSTextField(new CGRect(20, 0, 400, 16));
			}
			// With UserName "u1" and InvitedEmail "e1" the text is "u1 (e1)"; with no user name
			// only the email is shown.
			if (!string.IsNullOrEmpty(_dataSource.Items[(int)row].UserName))
			{
				view.TextField.StringValue = _dataSource.Items[(int)row].UserName + " (" + _dataSource.Items[(int)row].InvitedEmail + ")";
			}
			else
			{
				view.TextField.StringValue = _dataSource.Items[(int)row].InvitedEmail;
			}
			view.TextField.AutoresizingMask = NSViewResizingMask.WidthSizable;
			view.AddSubview(view.TextField);
			view.Identifier = tableColumn.Title;
			view.TextField.BackgroundColor = NSColor.Clear;
			view.TextField.Bordered = false;
			view.TextField.Selectable = false;
			view.TextField.Editable = false;

			view.Enabled = !_dataSource.Items[(int)row].Invited;

			// A green icon marks an online peer and a gray one marks any other.
			string onlineStateImage = _dataSource.Items[(int)row].OnlineState ? "Button Blank Green-01_16x16.png" : "Button Blank Gray-01_16x16.png";
			view.ImageView.Image = NSImage.ImageNamed(onlineStateImage);

			view.TextField.Tag = row;

			return view;
		}

		public NSView MakeRoleColumnView(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			TableCellMemberView view = (TableCellMemberView)tableView.MakeView(tableColumn.Title, this);
			if (view == null)
			{
				view = new TableCellMemberView();
				view.TextField = new NSTextField(new CGRect(0, 0, 90, 16));
			}
			view.TextField.StringValue = AppManager.Instance.RightManagement.GetRoleAsString(_dataSource.Items[(int)row].Role);
			view.TextField.AutoresizingMask = NSViewResizingMask.WidthSizable;
			view.AddSubview(view.TextField);
			view.Identifier = tableColumn.Title;
			view.TextField.BackgroundColor = NSColor.Clear;
			view.TextField.Bordered = false;
			view.TextField.Selectable = false;
			view.TextField.Editable = false;

			view.Enabled = !_dataSource.Items[(int)row].Invited;
			// The roles of managers are drawn in bold.
			view.Bold = _dataSource.Items[(int)row].IsManager;

			view.TextField.Tag = row;

			return view;
		}

		public NSView MakeDeviceColumnView(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			TableCellMemberView view = (TableCellMemberView)tableView.MakeView(tableColumn.Title, this);
			if (view == null)
			{
				view = new TableCellMemberView();
				view.TextField = new NSTextField(new CGRect(0, 0, 90, 16));
			}
			view.TextField.StringValue = _dataSource.Items[(int)row].PeerName;
			view.TextField.AutoresizingMask = NSViewResizingMask.WidthSizable;
			view.AddSubview(view.TextField);
			view.Identifier = tableColumn.Title;
			view.TextField.BackgroundColor = NSColor.Clear;
			view.TextField.Bordered = false;
			view.TextField.Selectable = false;
			view.TextField.Editable = false;

			view.Enabled = !_dataSource.Items[(int)row].Invited;

			view.TextField.Tag = row;

			return view;
		}
	}

	[Register("TableCellMemberView")]
	public class TableCellMemberView : NSTableCellView
	{
		public bool Bold;
		public bool Enabled = true;

		public override void DrawRect(CoreGraphics.CGRect dirtyRect)
		{
			// Font traits and color are applied on every draw from the current flags, so a reused
			// cell picks up the state of its new row.
			NSFont font = NSFontManager.SharedFontManager.ConvertFont(TextField.Font, Bold ? NSFontTraitMask.Bold : NSFontTraitMask.Unbold);
			TextField.AttributedStringValue = new Foundation.NSAttributedString(TextField.StringValue, font, Enabled ? NSColor.Black : NSColor.Gray);
			base.DrawRect(dirtyRect);
		}
	}
}
