using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WELVAVIA.Mac
{
	/// <summary>
	/// One device row; ThisDevice makes the name draw in bold.
	/// </summary>
	public class DeviceTableItem
	{
		public bool ThisDevice = false;
		public string DeviceName = "";
		public DeviceTableItem(string deviceName, bool thisDevice)
		{
			DeviceName = deviceName;
			ThisDevice = thisDevice;
		}
	}

	public class DeviceTableDataSource : NSTableViewDataSource
	{
		public List<DeviceTableItem> Items = new List<DeviceTableItem>();

		public DeviceTableDataSource()
		{
		}

		public override nint GetRowCount(NSTableView tableView)
		{
			return Items.Count;
		}
	}

	public class DeviceTableDelegate : NSTableViewDelegate
	{
		private DeviceTableDataSource _dataSource;

		public DeviceTableDelegate()
		{
		}

		public DeviceTableDelegate(DeviceTableDataSource dataSource)
		{
			_dataSource = dataSource;
		}

		/// <summary>
		/// Columns are matched by their localized header titles, so renaming or adding a language
		/// needs a matching entry here. Unmatched columns get null, which means an empty cell.
		/// </summary>
		public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			NSView cellView = null;
			string columnTitle = tableColumn.Title;
			if (columnTitle == "Device" || columnTitle == "Gerät" || columnTitle == "Dispositivo" || columnTitle == "Dispositif")
			{
				cellView = MakeDeviceColumnView(tableView, tableColumn, row);
			}
			return cellView;
		}

		public NSView MakeDeviceColumnView(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			//
			// This pattern allows you reuse existing views when they are no-longer in use.
			// If the returned view is null, you instance up a new view
			// If a non-null view is returned, you modify it enough to reflect the new data
			//
			var view = (TableCellDeviceView)tableView.MakeView(tableColumn.Title, this);
			if (view == null)
			{
				view = new TableCellDeviceView();
				view.TextField = new NSTextField(new CGRect(0, 0, 90, 16));

			}

			// Because this is a cell view, we set the .TextField property because some features of NSTableView
			// like cell-based editing direclty manipulate the TextField.  If you fail to set the TextField, you will not be able to edit the cell, among other missing functionality.
			view.TextField.StringValue = _dataSource.Items[(int)row].DeviceName;
			view.TextField.AutoresizingMask = NSViewResizingMask.WidthSizable;
			// On a reused view this re-adds the same field, which is harmless since it is already
			// a subview.
			view.AddSubview(view.TextField);
			// The identifier equals the title so MakeView can hand this view back for reuse.
			view.Identifier = tableColumn.Title;
			view.TextField.BackgroundColor = NSColor.Clear;
			view.TextField.Bordered = false;
			view.TextField.Selectable = false;
			view.TextField.Editable = false;
			// The cell view is reused, so Bold must be set for every row.
			view.Bold = _dataSource.Items[(int)row].ThisDevice;
			view.TextField.Tag = row;
			return view;
		}
	}

	[Register("TableCellDeviceView")]
	public class TableCellDeviceView : NSTableCellView
	{
		public bool Bold = false;
		public override void DrawRect(CGRect dirtyRect)
		{
			// Applies the font when drawing, so that Bold reflects the current row of a reused
			// view.
			var newFont = NSFontManager.SharedFontManager.ConvertFont(TextField.Font, Bold ? NSFontTraitMask.Bold : NSFontTraitMask.Unbold);
			TextField.AttributedStringValue = new NSAttributedString(TextField.StringValue, newFont, null, null, null, null, null, 0, 0, null, 0, null, null, false, null, NSLigatureType.Default);

			base.DrawRect(dirtyRect);
		}
	}

}
