/*
 * Fills a view-based team table. The data source exposes a list of networks, and the delegate
 * builds a status cell with an icon for the Team column and a link cell for the Action column.
 * Cells are reused by column title. Clicking a link looks up the row's network and, depending on
 * its status, stores it in a static property of the target view controller and performs a segue
 * from ParentViewController, which must be set before any link is clicked.
 */
using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WELVAVIA.Mac
{
	public class TeamTableDataSource : NSTableViewDataSource
	{
		public List<GuiCacheNetwork> Items = new List<GuiCacheNetwork>();

		public TeamTableDataSource()
		{
		}

		public override nint GetRowCount(NSTableView tableView)
		{
			return Items.Count;
		}
	}

	public class TeamTableDelegate : NSTableViewDelegate
	{
		private TeamTableDataSource _dataSource;
		public NSViewController ParentViewController;

		public static AppDelegate App
		{
			get { return (AppDelegate)NSApplication.SharedApplication.Delegate; }
		}

		public TeamTableDelegate(TeamTableDataSource dataSource)
		{
			_dataSource = dataSource;
		}

		public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			NSView view = null;
			// Only these two English titles are matched, and any other column gets no view.
			switch (tableColumn.Title)
			{
				case "Team":
					view = MakeTeamColumnView(tableView, tableColumn, row);
					break;
				case "Action":
					view = MakeActionColumnView(tableView, tableColumn, row);
					break;
			}
			return view;
		}

		private NSView MakeTeamColumnView(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			TableCellTeamView view = (TableCellTeamView)tableView.MakeView(tableColumn.Title, this);
			if (view == null)
			{
				view = new TableCellTeamView();
				view.ImageView = new NSImageView(new CGRect(0, 0, 16, 16));
				view.AddSubview(view.ImageView);
				view.TextField = new NSTextField(new CGRect(20, 0, 400, 16));
			}
			view.TextField.StringValue = AppManager.Instance.GetNetworkTextByStatus(_dataSource.Items[(int)row]);
			view.TextField.AutoresizingMask = NSViewResizingMask.WidthSizable;
			view.AddSubview(view.TextField);
			view.Identifier = tableColumn.Title;
			view.TextField.BackgroundColor = NSColor.Clear;
			view.TextField.Bordered = false;
			view.TextField.Selectable = false;
			view.TextField.Editable = false;

			// Only networks in the Ready status draw in black; all the rest are drawn gray.
			view.Enabled = _dataSource.Items[(int)row].Status == NetworkStatus.Ready;

			// Filesharing networks get the read icon, or the unread icon when the row is unread
			// and the DisableShellUITeamFunctions setting is not "1".
			if (_dataSource.Items[(int)row].Type == NetworkType.Filesharing)
			{
				if (AppManager.Instance.P2PProcessor.Settings["DisableShellUITeamFunctions"] != "1")
				{
					if (_dataSource.Items[(int)row].Unread)
					{
						view.ImageView.Image = NSImage.ImageNamed("FolderUnread16px.gif");
					}
					else
					{
						view.ImageView.Image = NSImage.ImageNamed("FSNetworkRead16px.gif");
					}
				}
				else
				{
					view.ImageView.Image = NSImage.ImageNamed("FSNetworkRead16px.gif");
				}
			}

			view.TextField.Tag = row;

			return view;
		}

		private NSView MakeActionColumnView(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			TableCellHyperlinkView view = (TableCellHyperlinkView)tableView.MakeView(tableColumn.Title, this);
			if (view == null)
			{
				view = new TableCellHyperlinkView();
				// The link starts with zero width, and the WidthSizable mask lets it stretch with
				// the cell.
				view.Hyperlink = new Hyperlink(new CGRect(0, 0, 0, 16));
				view.AddSubview(view.Hyperlink);
				// The handler is attached only when the view is created. It reads the row from the
				// sender's Tag, which is reset on every reuse, so a recycled link acts on its
				// current row.
				view.Hyperlink.Activated += (sender, e) =>
				{
					GuiCacheNetwork network = _dataSource.Items[(int)((Hyperlink)sender).Tag];
					switch (network.Status)
					{
						// An invitation opens only if the network is found among the cached
						// filesharing networks, the server is available and the license check
						// passes; otherwise the click does nothing.
						case NetworkStatus.Invited:
							GuiCacheNetwork cacheNetwork = AppManager.Instance.FindNetworkInCacheById(AppManager.Instance.GUICache.FilesharingNetworks, network.ID, true);
							if (cacheNetwork != null)
							{
								if (AppManager.Instance.P2PProcessor.ServerAvailable)
								{
									if (AppManager.Instance.CheckLicenseRestrictions(cacheNetwork))
									{
										AcceptInvitationViewController.Network = network;
										ParentViewController.PerformSegue("MainToAcceptInvitationSegue", this);
									}
								}
							}
							break;
						case NetworkStatus.Ready:
							// The network is handed over through a static property that is set
							// before the segue runs.
							DetailsViewController.Network = network;
							ParentViewController.PerformSegue("MainToDetailsSegue", this);
							break;
					}
				};
			}
			view.Hyperlink.Title = AppManager.Instance.GetActionTextByStatus(_dataSource.Items[(int)row]);
			view.Hyperlink.AutoresizingMask = NSViewResizingMask.WidthSizable;
			// SetStyle rebuilds the blue title from the Title just set.
			view.Hyperlink.SetStyle();
			view.Hyperlink.Tag = row;

			return view;
		}
	}

	[Register("TableCellTeamView")]
	public class TableCellTeamView : NSTableCellView
	{
		public bool Enabled = true;

		public override void DrawRect(CoreGraphics.CGRect dirtyRect)
		{
			TextField.AttributedStringValue = new Foundation.NSAttributedString(TextField.StringValue, null, Enabled ? NSColor.Black : NSColor.Gray);
			base.DrawRect(dirtyRect);
		}
	}

    [Register("TableCellHyperlinkView")]
    public class TableCellHyperlinkView : NSTableCellView
    {
        public Hyperlink Hyperlink;

        public override void DrawRect(CoreGraphics.CGRect dirtyRect)
        {
            NSAttributedString attributedTitle;
            // On a dark background style, as for a highlighted row, the link turns white and
            // underlined; otherwise it is plain blue.
            if (BackgroundStyle == NSBackgroundStyle.Dark)
            {
                attributedTitle = new NSAttributedString(Hyperlink.Title, null, NSColor.White, null, null, null, null, NSUnderlineStyle.Single);
            }
            else
			{
				attributedTitle = new NSAttributedString(Hyperlink.Title, null, NSColor.Blue);
			}
            Hyperlink.AttributedTitle = attributedTitle;
            base.DrawRect(dirtyRect);
        }
    }
}
