/*
 * Shows live transfers in a table. From load onward, a thread-pool timer fires every second and
 * marshals to the main thread, which refills the data source from the processor's active transfer
 * bag and reloads the table. The same data source and delegate instances are kept for the
 * controller's life, so the table keeps pointing at them while their Items list is cleared and
 * rebuilt. Transfers that fail to convert into a row are taken out of the bag.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using System.Threading;
using System.Collections.Generic;

namespace WELVAVIA.Mac
{
	[Register("TransferStatusViewController")]
	public class TransferStatusViewController : NSViewController
	{
		#region Computed Properties
		TransferStatusDataSource _transferDataSource;
		TransferStatusDelegate _transferDelegate;
		Timer _uiTimer;

		public static AppDelegate App
		{
			get
			{
				return (AppDelegate)NSApplication.SharedApplication.Delegate;
			}
		}

		#endregion

		#region Outlets
		[Outlet]
		NSTableView TransferStatusTable { get; set; }
		#endregion

		#region Constructors

		// Called when created from unmanaged code
		public TransferStatusViewController(IntPtr handle) : base(handle)
		{
		}
		#endregion

		#region Public Methods
		public override void ViewDidLoad()
		{
			base.ViewDidLoad();

			// Due time 0 runs the first tick at once and period 1000 ms repeats it; callbacks
			// arrive on a pool thread.
			_uiTimer = new Timer(new TimerCallback(UITimerCallback), null, 0, 1000);
		}
		public override void ViewWillAppear()
		{
			base.ViewWillAppear();
			AppManager.Instance.TransferStatusWindowVisible = true;

			// Setup Transfer Status table if not setup already
			if (_transferDataSource == null)
			{
				// Builds the data source and delegate before they are assigned below, in case no
				// timer tick has built them yet.
				UpdateTransferStatus();
			}

			TransferStatusTable.DataSource = _transferDataSource;
			TransferStatusTable.Delegate = _transferDelegate;
		}

		public override void ViewWillDisappear()
		{
			base.ViewWillDisappear();
			AppManager.Instance.TransferStatusWindowVisible = false;
		}
		public override void ViewDidDisappear()
		{
			base.ViewDidDisappear();
		}
		/// <summary>
		/// Updates the transfer status. Uitable has to be reloaded afterwards.
		/// </summary>
		void UpdateTransferStatus()
		{
			if (_transferDataSource == null)
			{
				_transferDataSource = new TransferStatusDataSource();
			}
			else
			{
				// Clearing rather than replacing keeps the object that the delegate and the table
				// already reference.
				_transferDataSource.Items.Clear();
			}

			// ConcurrentBag enumerates a snapshot, so RemoveTransfer taking items during this loop
			// does not break the enumeration.
			foreach (ActiveTransferWrapper t in AppManager.Instance.P2PProcessor.ActiveTransfers)
			{
				try
				{
					var teamName = AppManager.Instance.P2PProcessor.GetTeam(t.ActiveTransfer.TeamUniqueId).Name;
					// Drops everything from the last underscore on, so Sales_42 shows as Sales.
					teamName = teamName.Substring(0, teamName.LastIndexOf("_"));

					// Example: Progress 5000 and TransferSize 204800 give p 50 and bytes
					// 204800*50/100/1024 = 100, so the text reads 50% (100/200 KB).
					var p = (double)(t.ActiveTransfer.Progress / 100);
					var bytes = Math.Round((((double)t.ActiveTransfer.TransferSize * p) / 100 / 1024), 0);
					var progress = Math.Round((double)p, 0).ToString() + "% (" + bytes.ToString() + "/" + (t.ActiveTransfer.TransferSize / 1024).ToString() + " KB)";

					var speed = (t.ActiveTransfer.Speed / 1024).ToString() + " (KB/s)";
					if (t.ActiveTransfer.Finished == true)
					{
						progress = L8n.LocalizedString("Key_Finished");
						speed = "";
					}

					var sender = "";
					var receiver = "";
					WELVAVIA.X.P2PPeer source = null;
					WELVAVIA.X.P2PPeer target = null;
					// Downloads show the remote peer as sender and the local peer as receiver;
					// uploads swap them. A peer id of 0 or a peer that is not found is shown as
					// the server.
					if (t.ActiveTransfer.Direction == WELVAVIA.X.TransferDirection.DownloadTransfer)
					{
						if (t.ActiveTransfer.PeerUniqueId > 0)
						{
							source = AppManager.Instance.P2PProcessor.GetPeer(t.ActiveTransfer.PeerUniqueId);
						}
						if (source != null)
						{
							sender = source.Device + " (" + source.Email + ")";
						}
						else
						{
							sender = L8n.LocalizedString("Key_Server");
						}

						// For downloads the local peer is shown as receiver; for uploads it is
						// shown as sender below.
						target = AppManager.Instance.P2PProcessor.GetPeer(AppManager.Instance.P2PProcessor.PeerUniqueId);
						if (target != null)
						{
							receiver = target.Device + " (" + target.Email + ")";
						}
						else
						{
							receiver = L8n.LocalizedString("Key_Server");
						}
					}
					else
					{
						source = AppManager.Instance.P2PProcessor.GetPeer(AppManager.Instance.P2PProcessor.PeerUniqueId);
						if (source != null)
						{
							sender = source.Device + " (" + source.Email + ")";
						}
						else
						{
							sender = L8n.LocalizedString("Key_Server");
						}

						if (t.ActiveTransfer.PeerUniqueId > 0)
						{
							target = AppManager.Instance.P2PProcessor.GetPeer(t.ActiveTransfer.PeerUniqueId);
						}
						if (target != null)
						{
							receiver = target.Device + " (" + target.Email + ")";
						}
						else
						{
							receiver = L8n.LocalizedString("Key_Server");
						}
					}

					_transferDataSource.Items.Add(new TransferStatusItem(t.ActiveTransfer.Direction, t.ActiveTransfer.Filename, teamName, progress, speed, sender, receiver, t.ActiveTransfer.ConnectionType.ToString()));
				}
				catch
				{
					// Any failure removes t from the bag; other items taken on the way are put back.
					RemoveTransfer(t);
				}
			}
			// Created once, after the first fill, and bound to the data source instance that is
			// reused from then on.
			if (_transferDelegate == null)
			{
				_transferDelegate = new TransferStatusDelegate(_transferDataSource);
			}
		}
		/// <summary>
		/// Takes items until the target is found by reference equality, since the wrapper has no
		/// Equals override, then re-adds the others. If the target is not present, the bag is
		/// emptied and then refilled entirely.
		/// </summary>
		private static void RemoveTransfer(ActiveTransferWrapper target)
		{
			var bag = AppManager.Instance.P2PProcessor.ActiveTransfers;
			var kept = new List<ActiveTransferWrapper>();
			ActiveTransferWrapper item;
			while (bag.TryTake(out item))
			{
				if (object.Equals(item, target))
				{
					break;
				}
				kept.Add(item);
			}
			foreach (var k in kept)
			{
				bag.Add(k);
			}
		}
		void UITimerCallback(object o)
		{
			// UpdateTransferStatus and ReloadData touch AppKit objects, so both run on the main
			// thread.
			InvokeOnMainThread(delegate
			{
				UpdateTransferStatus();
				TransferStatusTable.ReloadData();
			});
		}
		#endregion // Public Methods

		#region Event Handlers
		#region Transfer Status Window
		[Action("OnClose:")]
		void OnClose(NSObject sender)
		{
			View.Window.Close();
		}

		#endregion // Transfer Status Window
		#endregion // Event Handlers

		void ReleaseDesignerOutlets()
		{
			if (TransferStatusTable != null)
			{
				TransferStatusTable.Dispose();
				TransferStatusTable = null;
			}
		}
	}
}
