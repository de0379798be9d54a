/*
 * Shows the user's sync folders in a GTK list under a header with the online-status icon, account
 * and edition, and runs two modal assistants: one creates a sync folder and one accepts an
 * invitation to join one. The list store holds one GuiCacheNetwork object per row. Three cell data
 * functions turn that object into an icon, a status text and an action text whenever a row is
 * drawn, and UpdateSyncFolderList refills the store. Row activation and the right-click or
 * keyboard context menu act on the network status: invitations open the join assistant, and ready
 * folders raise SyncFolderAction or run menu commands through AppManager. Both assistants pass
 * state through AppManager.Instance.CacheGeneral.networkCopy and the FolderPath field, so each
 * Apply step must run before the later Prepare or Close handler that reads it.
 */
using System;
using WELVAVIA.X;
using System.Collections;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;

using Gtk;
using Gdk;

namespace WELVAVIA.Linux
{
	[System.ComponentModel.ToolboxItem(true)]
	public class SyncFoldersWidget : Gtk.Bin
	{
		/// <summary>
		/// Single-column model whose column 0 holds a GuiCacheNetwork reference; the renderers, the
		/// row handler and the context menu all read the row object back from column 0.
		/// </summary>
		private ListStore _syncFolderListStore;
		/// <summary>
		/// Folder chosen on the folder page of either assistant. The create assistant's limit-size
		/// Prepare copies it into networkCopy, and the join assistant's Close handler opens it; it
		/// is not reset between assistant runs.
		/// </summary>
		private string FolderPath = string.Empty;
		/// <summary>
		/// Roles offered on the invite page, filled when that page is prepared. The role index
		/// chosen on the page is used as an index into this array, so its order must match the
		/// names passed to SetInviteeRoles.
		/// </summary>
		private object[] _invitableRoles;

		private VBox vbox4;
		private HBox hbox3;
		private Gtk.Image imageOnlineStatus;
		private Label labelAccount;
		private Label labelEdition;
		private Notebook notebook1;
		private VBox vbox5;
		private Button buttonNewSyncFolder;
		private ScrolledWindow GtkScrolledWindow;
		private TreeView treeviewSyncFolders;
		private Label labelFilesTab;

		public SyncFoldersWidget ()
		{
			// Build must run first because Translate and CreateTreeview both use widgets it
			// creates.
			this.Build ();
			Translate ();
			this.CreateTreeview ();

			// Language changed ...
			AppManager.Instance.LanguageChanged += new System.Action (() => {
				// The relabelling is queued onto the GTK main loop so the labels are only changed
				// there, whichever thread raises LanguageChanged.
				Application.Invoke (delegate(object sender, EventArgs args) {
					this.Translate();
				});
				return;
			});
		}

		/// <summary>
		/// The getter returns the label's plain text, so the bold markup added by the setter is not
		/// part of the value read back.
		/// </summary>
		public string Username
		{
			get {
				return this.labelAccount.Text;
			}
			set {
				this.labelAccount.Markup = string.Format ("<b>{0}</b>", value);
			}
		}

		/// <summary>
		/// The Pango size attribute is in 1/1024 point, so 9000 renders at about 8.8 pt; the getter
		/// again returns the text without markup.
		/// </summary>
		public string Edition
		{
			get {
				return this.labelEdition.Text;
			}
			set {
				this.labelEdition.Markup = string.Format ("<span size=\"9000\">{0}</span>", value);
			}
		}

		/// <summary>
		/// Raised with the row's network when a non-invitation row is activated or when the details
		/// item is chosen for a Ready folder; with no subscriber nothing happens.
		/// </summary>
		public event SyncFolderAction SyncFolderAction;

		#region Custom Functions
		/// <summary>
		/// Marshals to the GTK thread, then loads the header icon for the status from an embedded
		/// resource; a status not listed leaves the current icon in place.
		/// </summary>
		public void SetOnlineStatus(OnlineStatus status)
		{
			Application.Invoke (delegate(object sender, EventArgs args) {
				switch (status) {
				case OnlineStatus.Online:
					this.imageOnlineStatus.Pixbuf = new Pixbuf (
						Assembly.GetExecutingAssembly(), "WELVAVIA.Linux.Resources.Header Online Transparent.png");
					break;
				case OnlineStatus.Offline:
					this.imageOnlineStatus.Pixbuf = new Pixbuf (
						Assembly.GetExecutingAssembly(), "WELVAVIA.Linux.Resources.Header Offline Transparent.png");
					break;
				case OnlineStatus.Paused:
					this.imageOnlineStatus.Pixbuf = new Pixbuf (
						Assembly.GetExecutingAssembly(), "WELVAVIA.Linux.Resources.Header Paused2 Transparent.png");
					break;
				}
			});
		}

		/// <summary>
		/// Reapplies localized text to the tab label and the button; runs once at construction and
		/// again on each language change.
		/// </summary>
		private void Translate()
		{
			this.labelFilesTab.UseMarkup = true;
			this.labelFilesTab.Markup = string.Format ("<b>{0}</b>", L8n.LocalizedString ("Key_Files"));

			this.buttonNewSyncFolder.Label = L8n.LocalizedString ("Key_NewSFolder");
		}
			
		/// <summary>
		/// Columns get their content from cell data functions rather than model columns, because
		/// the store holds one object per row; the activation and context-menu handlers are
		/// attached before the model is set.
		/// </summary>
		private void CreateTreeview(){
			this.treeviewSyncFolders.EnableGridLines = TreeViewGridLines.None;
			TreeViewColumn iconColumn = new TreeViewColumn (); iconColumn.Title = "Icon";
			TreeViewColumn folderColumn = new TreeViewColumn (); folderColumn.Title = "Sync Folder";
			// Reserves at least 320 pixels for the folder text next to the icon and action
			// columns.
			folderColumn.MinWidth = 320;
			TreeViewColumn actionColumn = new TreeViewColumn (); actionColumn.Title = "Action";
			this.treeviewSyncFolders.AppendColumn (iconColumn);
			this.treeviewSyncFolders.AppendColumn (folderColumn);
			this.treeviewSyncFolders.AppendColumn (actionColumn);
			CellRendererPixbuf rendererIcon = new CellRendererPixbuf ();
			iconColumn.PackStart (rendererIcon, true);
			CellRendererText rendererFolder = new CellRendererText ();
			folderColumn.PackStart (rendererFolder, true);
			CellRendererText rendererAction = new CellRendererText ();
			actionColumn.PackStart (rendererAction, true);
			this._syncFolderListStore = new ListStore (typeof (GuiCacheNetwork));
			iconColumn.SetCellDataFunc (rendererIcon, new TreeCellDataFunc (RenderSyncStatus));
			folderColumn.SetCellDataFunc (rendererFolder, new TreeCellDataFunc (RenderSyncFolder));
			actionColumn.SetCellDataFunc (rendererAction, new TreeCellDataFunc (RenderAction));
			// Double-click or Enter on a row: invitations open the join assistant, and any other
			// row is handed to SyncFolderAction subscribers.
			this.treeviewSyncFolders.RowActivated += (o, args) => {
				TreeIter iter;
				this._syncFolderListStore.GetIter (out iter, args.Path);
				GuiCacheNetwork network = (GuiCacheNetwork) this._syncFolderListStore.GetValue (iter, 0);
				if (network != null && network.Status == NetworkStatus.Invited)
				{
					this.ShowJoinSyncFolderAssistant(network);
				}
				else
				{
					if (this.SyncFolderAction != null)
						this.SyncFolderAction (network);
				}
			};

			// Right-click and the keyboard popup-menu signal both end in ShowContextMenu.
			this.treeviewSyncFolders.ButtonPressEvent += new ButtonPressEventHandler (OnTreeviewButtonPressEvent);
			this.treeviewSyncFolders.PopupMenu += new PopupMenuHandler (OnTreeviewPopupMenu);

			this.treeviewSyncFolders.Model = this._syncFolderListStore;
		}

		/// <summary>
		/// Runs for each visible row on every redraw. Filesharing rows get the unread folder icon
		/// only when Unread is set and the DisableShellUITeamFunctions setting is not "1";
		/// otherwise they get the read icon. The file name is appended to the resource prefix and
		/// loaded from the executing assembly.
		/// </summary>
		private void RenderSyncStatus (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			GuiCacheNetwork network = (GuiCacheNetwork) model.GetValue (iter, 0);
			if (network == null)
				return;

			string imageName = string.Empty;

			if (network.Type == NetworkType.Filesharing) {
				if (AppManager.Instance.P2PProcessor.Settings ["DisableShellUITeamFunctions"] != "1") {
					if (network.Unread)
						imageName = "FolderUnread16px.gif";
					else
						imageName = "FSNetworkRead16px.gif";
				} else {
					imageName = "FSNetworkRead16px.gif";
				}
			}

			(cell as CellRendererPixbuf).Pixbuf = new Pixbuf(Assembly.GetExecutingAssembly(), "WELVAVIA.Linux.Resources." + imageName);
		}

		/// <summary>
		/// Ready folders are drawn in black and every other status in gray; the text comes from
		/// AppManager for the network's status.
		/// </summary>
		private void RenderSyncFolder (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			GuiCacheNetwork network = (GuiCacheNetwork) model.GetValue (iter, 0);
			if (network == null)
				return;
			if (network.Status == NetworkStatus.Ready)
				(cell as CellRendererText).Foreground = "black";
			else
				(cell as CellRendererText).Foreground = "gray";

			(cell as CellRendererText).Text = AppManager.Instance.GetNetworkTextByStatus (network);
		}

		/// <summary>
		/// The action text is always blue and is chosen by AppManager from the network's status.
		/// </summary>
		private void RenderAction (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			GuiCacheNetwork network = (GuiCacheNetwork) model.GetValue (iter, 0);
			if (network == null)
				return;

			(cell as CellRendererText).Foreground = "blue";
			(cell as CellRendererText).Text = AppManager.Instance.GetActionTextByStatus (network);
		}

		/// <summary>
		/// The keyboard popup has no pointer position, so ShowContextMenu is called without a path
		/// and uses the selected row.
		/// </summary>
		protected void OnTreeviewPopupMenu(object o, PopupMenuArgs args)
		{
			Application.Invoke (delegate(object sender, EventArgs e) {
				this.ShowContextMenu ();
			});
		}

		/// <summary>
		/// ConnectBefore makes this run ahead of the tree view's own button handling. Only button 3
		/// (right click) is handled; the row under the pointer is used, and a click on empty space
		/// gives a null path, which makes ShowContextMenu fall back to the selection.
		/// </summary>
		[GLib.ConnectBefore]
		protected void OnTreeviewButtonPressEvent (object o, ButtonPressEventArgs args)
		{
			if (args.Event.Button == 3) {
				TreePath selPath;
				this.treeviewSyncFolders.GetPathAtPos((int)args.Event.X, (int)args.Event.Y, out selPath);
				this.ShowContextMenu (selPath);
			}
		}

		/// <summary>
		/// Builds a new popup menu on each call for the row at path, or for the first selected row
		/// when path is null, and returns without a menu when no row or network is found. The item
		/// handlers capture the network, so they act on the row the menu was opened for.
		/// </summary>
		private void ShowContextMenu(TreePath path = null)
		{
			GuiCacheNetwork network = null;
			if (path == null)
			{
				TreePath[] paths = this.treeviewSyncFolders.Selection.GetSelectedRows ();
				if (paths != null && paths.Length > 0)
					path = paths [0];
			}


			if (path == null)
				return;
			TreeIter iter;
			if (!this._syncFolderListStore.GetIter (out iter, path))
				return;
			network = (GuiCacheNetwork) this._syncFolderListStore.GetValue (iter, 0);
			if (network == null)
				return;
			Gtk.Menu popupMenu = new Gtk.Menu ();
			switch (network.Status) {
			case NetworkStatus.Invited:
				{
					MenuItem menuItem = new Gtk.MenuItem(L8n.LocalizedString("Key_AcceptSFolderInvitation"));
					menuItem.Activated += ( sender, e ) => {
						// Before accepting, the invitation is looked up again by ID in the
						// filesharing cache; the join assistant opens only if it is still there,
						// the server is reachable and the license restrictions allow it.
						GuiCacheNetwork tempNetwork = AppManager.Instance.FindNetworkInCacheById(AppManager.Instance.GUICache.FilesharingNetworks, network.ID, true);
						if(tempNetwork != null && AppManager.Instance.P2PProcessor.ServerAvailable && 
							AppManager.Instance.CheckLicenseRestrictions (tempNetwork))
						{
							this.ShowJoinSyncFolderAssistant(network);
						}
					};
					popupMenu.Append(menuItem);
					popupMenu.Append (new Gtk.SeparatorMenuItem ());
					menuItem = new Gtk.MenuItem(L8n.LocalizedString("Key_DeclineSFolderInvitation"));
					menuItem.Activated += ( sender, e ) => {
						// Declining an invitation goes through the same removal as deleting a
						// folder.
						this.DeleteTeam (network);
					};
					popupMenu.Append(menuItem);
					break;
				}

			case NetworkStatus.Ready:
				{
					MenuItem menuItem = new Gtk.MenuItem(L8n.LocalizedString("Key_ShowFolderDeatails"));
					menuItem.Activated += ( sender, e ) => {
						if (this.SyncFolderAction != null)
							this.SyncFolderAction (network);
					};
					popupMenu.Append(menuItem);
					popupMenu.Append (new Gtk.SeparatorMenuItem ());
					menuItem = new Gtk.MenuItem(L8n.LocalizedString("Key_OpenInExplorer"));
					menuItem.Activated += ( sender, e ) => {
						Process.Start ("xdg-open", string.Format ("file://{0}", network.FSPath));
					};
					popupMenu.Append(menuItem);

					// Read and unread commands appear only when the setting is not "1"; the item
					// offered is the opposite of the current Unread flag.
					if (AppManager.Instance.P2PProcessor.Settings ["DisableShellUITeamFunctions"] != "1") {
						if (network.Unread)
						{
							menuItem = new Gtk.MenuItem(L8n.LocalizedString("Key_MarkAsRead"));
							menuItem.Activated += ( sender, e ) => {
								AppManager.Instance.MarkRead (network.ID);
							};
							popupMenu.Append(menuItem);
						}
						else
						{
							menuItem = new Gtk.MenuItem(L8n.LocalizedString("Key_MarkAsUnread"));
							menuItem.Activated += ( sender, e ) => {
								AppManager.Instance.MarkUnread (network.ID);
							};
							popupMenu.Append(menuItem);
						}
					}					

					// Quota commands need a Manager, Business or FileSharing license. The item
					// manages limits only when the license allows administration and the user is
					// the folder's Administrator; otherwise it only views them.
					if (AppManager.Instance.License.IsManager || AppManager.Instance.License.IsBusiness || AppManager.Instance.License.IsFileSharing)
					{
						string menuResource = string.Empty;
						LimitSizeDialog.ViewMode viewMode;
						if (AppManager.Instance.License.AdminAllowed && network.Role == Role.Administrator)
						{
							menuResource = L8n.LocalizedString("Key_QuotaManageSyncFolderSizeLimits");
							viewMode = LimitSizeDialog.ViewMode.Manage;
						}
						else
						{
							menuResource = L8n.LocalizedString("Key_QuotaViewSyncFolderSizeLimits");
							viewMode = LimitSizeDialog.ViewMode.View;
						}
						menuItem = new Gtk.MenuItem(menuResource);
						menuItem.Activated += ( sender, e ) => {

							// The dialog reads the network from CacheGeneral, so each click
							// installs a new CacheGeneral holding this network and measures the
							// folder's current size on disk before the dialog runs.
							AppManager.Instance.CacheGeneral = new CacheGeneral();
							AppManager.Instance.CacheGeneral.networkCopy = network;
							AppManager.Instance.CacheGeneral.networkCopy.CurrentSFolderSize = DiskData.GetCurrentDirectorySize(AppManager.Instance.CacheGeneral.networkCopy.FSPath);
							LimitSizeDialog view = new LimitSizeDialog();
							view.Mode = viewMode;
							view.Run();
						};
						popupMenu.Append(menuItem);
					}


					popupMenu.Append (new Gtk.SeparatorMenuItem ());
					menuItem = new Gtk.MenuItem(L8n.LocalizedString("Key_DeleteSFolder"));
					menuItem.Activated += ( sender, e ) => {
						this.DeleteTeam (network);
					};
					popupMenu.Append(menuItem);
					break;
				}
			}

			popupMenu.ShowAll ();
			popupMenu.Popup ();
		}

		/// <summary>
		/// Does nothing for a null network or one with an empty ID; otherwise asks AppManager to
		/// remove it by name, ID and type, with the last flag false.
		/// </summary>
		private void DeleteTeam(GuiCacheNetwork team)
		{
			if (team != null && team.ID != string.Empty)
				AppManager.Instance.RemoveNetwork (team.Name, team.ID, team.Type, false);
		}
		#endregion

		#region Events
		/// <summary>
		/// Builds and shows the five-page create assistant. Pages are appended in array order, so
		/// each NewSyncFolderAssistantPages value is both the array slot that receives a widget and
		/// the assistant page number compared in Prepare, Apply and ForwardPageFunc.
		/// </summary>
		protected void OnButtonNewSyncFolderClicked (object sender, EventArgs e)
		{
			// Confirm pages show an Apply button that raises the Apply handler below. The first
			// and third entries set no Complete, so they start incomplete until their pages'
			// change events enable them.
			AssistantPageInfo[] pagesInfo = new AssistantPageInfo[]
			{
				new AssistantPageInfo{ Widget = null, Index = -1, Title = L8n.LocalizedString("Key_StepOneSF"), PageType = AssistantPageType.Intro },
				new AssistantPageInfo{ Widget = null, Index = -1, Title = L8n.LocalizedString("Key_StepTwoSF"), PageType = AssistantPageType.Confirm, Complete = true },
				new AssistantPageInfo{ Widget = null, Index = -1, Title = L8n.LocalizedString("Key_StepTwoASF"), PageType = AssistantPageType.Confirm },
				new AssistantPageInfo{ Widget = null, Index = -1, Title = L8n.LocalizedString("Key_StepThree"), PageType = AssistantPageType.Confirm, Complete = true },
				new AssistantPageInfo{ Widget = null, Index = -1, Title = L8n.LocalizedString("Key_Finish"), PageType = AssistantPageType.Summary, Complete = true },
			};
			NewSyncFolder1Widget page0 = new NewSyncFolder1Widget ();
			NewSyncFolder2Widget page1 = new NewSyncFolder2Widget ();
			NewSyncFolder3Widget page2 = new NewSyncFolder3Widget ();
			NewSyncFolder4Widget page3 = new NewSyncFolder4Widget ();
			NewSyncFolder5Widget page4 = new NewSyncFolder5Widget (); 
			pagesInfo [(int)NewSyncFolderAssistantPages.AssistantPageNewSyncFolderName].Widget = page0;
			pagesInfo [(int)NewSyncFolderAssistantPages.AssistantPageSelectFolder].Widget = page1;
			pagesInfo [(int)NewSyncFolderAssistantPages.AssistantPageSelectLimitSize].Widget = page2;
			pagesInfo [(int)NewSyncFolderAssistantPages.AssistantPageInvitePeople].Widget = page3;
			pagesInfo [(int)NewSyncFolderAssistantPages.AssistantPageFinish].Widget = page4;

			Assistant assistant = new Assistant ();
			assistant.WidthRequest = 420;
			assistant.HeightRequest = 400;
			assistant.Title = L8n.LocalizedString("Key_NewSFolder");
			assistant.WindowPosition = WindowPosition.CenterOnParent;
			assistant.Modal = true;

			for (int i = 0; i < pagesInfo.Length; ++i) {
				// AppendPage returns the new page's number, which is stored as Index; the title,
				// type and completeness are then set on the appended widget.
				pagesInfo [i].Index = assistant.AppendPage (pagesInfo [i].Widget);
				assistant.SetPageTitle (pagesInfo [i].Widget, pagesInfo [i].Title);
				assistant.SetPageType (pagesInfo [i].Widget, pagesInfo [i].PageType);
				assistant.SetPageComplete (pagesInfo [i].Widget, pagesInfo [i].Complete);
			}

			GuiCacheNetwork network = null;
			// Cancel and Close only destroy the window; a network already created in an Apply step
			// stays created.
			assistant.Cancel += (_s, _e) => {
				assistant.Destroy ();
			};
			assistant.Close += (_s,  _e) => {
				assistant.Destroy ();
			};
			// Prepare runs before a page is shown. The limit-size page needs FolderPath, which
			// only the Apply on the folder page sets, so that Apply must come first; the path and
			// the folder's measured size go into networkCopy before the page loads its controls.
			assistant.Prepare += (o, args) => {
				if (assistant.CurrentPage == (int) NewSyncFolderAssistantPages.AssistantPageSelectLimitSize) {
					AppManager.Instance.CacheGeneral.networkCopy.FSPath = this.FolderPath;
					AppManager.Instance.CacheGeneral.networkCopy.CurrentSFolderSize = DiskData.GetCurrentDirectorySize(this.FolderPath);
					page2.SetControlValues ();
				}
				else if (assistant.CurrentPage == (int) NewSyncFolderAssistantPages.AssistantPageInvitePeople) {
					// Personal licenses get no invite controls, and _invitableRoles is not filled
					// for them.
					if (AppManager.Instance.License.IsPersonal) {
						page3.HideInviteOtherUsersControls ();
					} else {
						List<string> roleNames = new List<string> ();
						// The roles are fetched each time the invite page is prepared, so the
						// array matches the names the page shows.
						this._invitableRoles = AppManager.Instance.RightManagement.GetInvitableRoles ();
						foreach (object role in this._invitableRoles) {
							roleNames.Add (AppManager.Instance.RightManagement.GetRoleAsString ((Role)role));
						}
						page3.SetInviteeRoles (roleNames);
					}
					
				}	
			};
			// Runs when the user applies a Confirm page. On each failure the handler sets
			// CurrentPage to an earlier page and returns, so the later steps are skipped.
			assistant.Apply += ( _s, _e ) => {
				if (assistant.CurrentPage == (int) NewSyncFolderAssistantPages.AssistantPageSelectFolder) {
					// Starts a new CacheGeneral holding a fresh Ready filesharing network named
					// from the first page; the later pages and AppManager.CreateNetwork work on
					// this networkCopy.
					network = new GuiCacheNetwork (page0.SyncFolderName, string.Empty, NetworkType.Filesharing, NetworkStatus.Ready, true, null, string.Empty, string.Empty, true, Role.Unknown, 0, 0, 10, QuotaSizeLimitExceededAction.WarningOnly);
					AppManager.Instance.CacheGeneral = new CacheGeneral();
					AppManager.Instance.CacheGeneral.networkCopy = network;

					// A rejected folder sends the user back to the name page.
					if (!page1.CheckSelectedFolder (assistant)) {
						assistant.CurrentPage = (int)NewSyncFolderAssistantPages.AssistantPageNewSyncFolderName;
						return;
					}

					bool isFolderInDocuments = page1.IsFolderInDocuments;
					bool isExistingFolder = page1.IsExistingFolder;
					this.FolderPath = page1.FolderPath;

					// Without a size limit the limit page is skipped, so the folder is created
					// here; with a limit, creation waits for the Apply on the limit page.
					if (!page1.LimitSize) {
						AppManager.Instance.InsertStat ("createFsSelectfolder", "1");
						AppManager.Instance.SaveStats ();
						// Free licenses get a fixed quota with a warning limit of 15 and the
						// move-file action. Creation stops when the drive holding the folder has
						// less free space than the quota, for example 1 GiB free against the 2 GiB
						// quota.
						if (AppManager.Instance.License.IsFree) {
							AppManager.Instance.CacheGeneral.networkCopy.QuotaSize = 2147483648; // 2 GiB
							AppManager.Instance.CacheGeneral.quotaSizeSelection = 1;
							AppManager.Instance.CacheGeneral.networkCopy.QuotaWarningLimit = 15;
							AppManager.Instance.CacheGeneral.networkCopy.QuotaSizeExceededAction = QuotaSizeLimitExceededAction.MoveFile;
							long diskFreeSpace = DiskData.GetFreeDiskSpace(Directory.GetDirectoryRoot(FolderPath));
							if (AppManager.Instance.CacheGeneral.networkCopy.QuotaSize > diskFreeSpace) {						
								AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_QuotaErrorMsgFolderSizeCreate"), L8n.LocalizedString("Key_Error"), false);
								assistant.CurrentPage = (int)NewSyncFolderAssistantPages.AssistantPageNewSyncFolderName;
								return;
							}
						}
					
						if (!AppManager.Instance.CreateNetwork (FolderPath, isFolderInDocuments, isExistingFolder)) {
							assistant.CurrentPage = (int)NewSyncFolderAssistantPages.AssistantPageNewSyncFolderName;
							return;
						}
					}
				} else if (assistant.CurrentPage == (int) NewSyncFolderAssistantPages.AssistantPageSelectLimitSize) {
					// An invalid limit goes back to the folder page; otherwise the page's quota
					// values are written to networkCopy and the network is created at
					// networkCopy.FSPath, which Prepare set from FolderPath.
					if (!page2.Validate ()) {
						assistant.CurrentPage = (int)NewSyncFolderAssistantPages.AssistantPageSelectFolder;
						return;
					}
					AppManager.Instance.CacheGeneral.networkCopy.QuotaSize = (long)page2.FolderSizeLimit;
					AppManager.Instance.CacheGeneral.networkCopy.QuotaWarningLimit = page2.RemainingSizeWarning;
					// The combo lists "warning only" at 0 and "move to recycle bin" at 1
					// (NewSyncFolder3Widget.SetControlValues).
					AppManager.Instance.CacheGeneral.networkCopy.QuotaSizeExceededAction = (page2.QuotaExceededAction == 1) ? QuotaSizeLimitExceededAction.MoveFile : QuotaSizeLimitExceededAction.WarningOnly;
					// Marks quota validation as finished in the shared cache before the network is
					// created.
					AppManager.Instance.CacheGeneral.curQuotaTask = QuotaTask.ValidationComplete;

					bool isFolderInDocuments = page1.IsFolderInDocuments;
					bool isExistingFolder = page1.IsExistingFolder;
					if (!AppManager.Instance.CreateNetwork (AppManager.Instance.CacheGeneral.networkCopy.FSPath, isFolderInDocuments, isExistingFolder)) {
						assistant.CurrentPage = (int)NewSyncFolderAssistantPages.AssistantPageSelectFolder;
						return;
					}
				} 
				else if (assistant.CurrentPage == (int) NewSyncFolderAssistantPages.AssistantPageInvitePeople) {
					// Skipping invitations returns without changing the page, so the assistant
					// moves on to the finish page.
					if (!page3.IsInviteOtherUsersEnabled) {
						return;
					}
					
					// An invalid address returns to the page before this one: the limit page when
					// a limit was chosen, otherwise the folder page.
					if (!Utilities.IsEmailAddress(page3.InviteeEmail)) {
						string errorMessage = L8n.LocalizedString("Key_InvalidEmailAddress");
						AppManager.Instance.ShowMessage(errorMessage, "WELVAVIA", false, assistant.Toplevel as Gtk.Window);
						assistant.CurrentPage = (int) (page1.LimitSize ? NewSyncFolderAssistantPages.AssistantPageSelectLimitSize : NewSyncFolderAssistantPages.AssistantPageSelectFolder);
						return;
					}
					// One invitee per run: both lists are cleared and refilled with the page's
					// address and with the role at SelectedRoleIndex in _invitableRoles.
					AppManager.Instance.CacheGeneral.usersToInvite.Clear();
					AppManager.Instance.CacheGeneral.usersToInvite.Add(page3.InviteeEmail);
					AppManager.Instance.CacheGeneral.usersRole.Clear ();
					AppManager.Instance.CacheGeneral.usersRole.Add((Role)this._invitableRoles[page3.SelectedRoleIndex]);
					int existingPeers = 0;
					bool maximumOLPeersReached = false;
					bool inviteError = false;
					bool inviteSuccess = false;
					ErrorIO.ID inviteErrorId = ErrorIO.ID.OK;
					// Peer limit check: a count of -1 skips it; otherwise existing peers plus
					// invitees may not exceed the license maximum, so 4 + 1 against a maximum of 5
					// passes but 5 + 1 warns. Both network kinds set maximumOLPeersReached.
					if (AppManager.Instance.CacheGeneral.usersToInvite != null) {
						if (AppManager.Instance.CacheGeneral.networkCopy.Type == NetworkType.Integrated) {
							existingPeers = AppManager.Instance.License.PeersOfOLNetwork(AppManager.Instance.CacheGeneral.networkCopy.ID);
							if (existingPeers != -1 && (existingPeers + AppManager.Instance.CacheGeneral.usersToInvite.Count) > AppManager.Instance.License.MaxOLPeers) {
								string message = L8n.LocalizedString("Key_LicenseWarningOLPeersExceeded");
								message = message.Replace("#maxNumber#", AppManager.Instance.License.MaxOLPeers.ToString());
								message = message.Replace("#existingNumber#", existingPeers.ToString());
								AppManager.Instance.ShowMessage(message, "WELVAVIA", false, assistant.Toplevel as Gtk.Window);
								maximumOLPeersReached = true;
							}
						}
						else {
							// check if maximum number of FS-Peers are reached
							existingPeers = AppManager.Instance.License.PeersOfFSNetwork(AppManager.Instance.CacheGeneral.networkCopy.ID);
							if (existingPeers != -1 && (existingPeers + AppManager.Instance.CacheGeneral.usersToInvite.Count) > AppManager.Instance.License.MaxFSPeers) {
								string message = L8n.LocalizedString("Key_LicenseWarningFSPeersExceeded");
								message = message.Replace("#maxNumber#", AppManager.Instance.License.MaxFSPeers.ToString());
								message = message.Replace("#existingNumber#", existingPeers.ToString());
								AppManager.Instance.ShowMessage(message, "WELVAVIA", false, assistant.Toplevel as Gtk.Window);
								maximumOLPeersReached = true;
							}
						}
					}

					// Invitations are sent only for non-Integrated networks. Any error ID other
					// than OK sets inviteError, and each address AppManager reported in
					// invalidInviteeEmails is then removed from usersToInvite, leaving only the
					// addresses not reported invalid.
					if (AppManager.Instance.CacheGeneral.usersToInvite != null) {
						if (AppManager.Instance.CacheGeneral.networkCopy.Type != NetworkType.Integrated) {
							// Invite users to FS Network
							inviteErrorId = AppManager.Instance.InviteUsersToFSNetwork(AppManager.Instance.CacheGeneral.networkCopy.ID, AppManager.Instance.CacheGeneral.usersToInvite, AppManager.Instance.CacheGeneral.usersRole, AppManager.Instance.CacheGeneral.invalidInviteeEmails);
							if (inviteErrorId != ErrorIO.ID.OK) {
								inviteError = true;
							}
							if (AppManager.Instance.CacheGeneral.invalidInviteeEmails != null && AppManager.Instance.CacheGeneral.invalidInviteeEmails.Count > 0) {
								ArrayList copyEmails = new ArrayList(AppManager.Instance.CacheGeneral.invalidInviteeEmails);
								foreach (string copyEmail in copyEmails) {
									foreach (string invalidEmail in AppManager.Instance.CacheGeneral.invalidInviteeEmails) {
										if (copyEmail.Equals(invalidEmail)) {
											AppManager.Instance.CacheGeneral.usersToInvite.Remove(copyEmail);
										}
									}
								}
							}
						}
					}
					// With no limit warning and no invite error, a success stat is saved for
					// non-Integrated networks.
					if (!maximumOLPeersReached && !inviteError) {
						if (AppManager.Instance.CacheGeneral.networkCopy.Type != NetworkType.Integrated) {
							AppManager.Instance.InsertStat ("createFsSuccess", "true");
							AppManager.Instance.SaveStats ();
						}
					} else if (inviteError) {
						// For InvitationFailed the message lists the undeliverable addresses and,
						// if any remain in usersToInvite, the ones sent successfully; other errors
						// only record a failure stat.
						if (inviteErrorId == ErrorIO.ID.InvitationFailed) {
							string message = string.Empty;
							string invalidEmail = string.Empty;
							foreach (string validEmail in AppManager.Instance.CacheGeneral.usersToInvite) {
								message += validEmail + "\n";
							}
							foreach (string tempInvalidEmail in AppManager.Instance.CacheGeneral.invalidInviteeEmails) {
								invalidEmail += tempInvalidEmail + "\n";
							}
							string resourceUndeliverable = L8n.LocalizedString("Key_UndeliverableInviteeEmail");
							string resourceSuccessful = L8n.LocalizedString("Key_SuccessfulInviteSent");
							string resource = string.Empty;
							resource = resourceUndeliverable + "\n" + "\n" + invalidEmail;
							if (message.Length > 0) {
								resource = resource + "\n" + "\n" + resourceSuccessful + "\n" + "\n" + message;
							}
							AppManager.Instance.ShowMessage(resource, "WELVAVIA", false, assistant.Toplevel as Gtk.Window);
						} else {
							if (AppManager.Instance.CacheGeneral.networkCopy.Type == NetworkType.Integrated) {
								AppManager.Instance.InsertStat ("createOlSuccess", "false");
							} else {
								AppManager.Instance.InsertStat ("createFsSuccess", "false");
							}
							AppManager.Instance.SaveStats ();
						}
					} else if (inviteSuccess) {
						StringBuilder sb = new StringBuilder ();
						string resource = L8n.LocalizedString ("Key_MultipleEmailAddresses");
						foreach (string s in AppManager.Instance.CacheGeneral.duplicateEmails) {
							sb.Append (s + "\n");
						}
						resource = resource + "\n" + "\n" + sb.ToString ();
						AppManager.Instance.ShowMessage (resource, null, false);
					}
					// After either warning the user returns to the page before the invite page, so
					// the invite can be changed and applied again.
					if (maximumOLPeersReached || inviteError) {
						assistant.CurrentPage = (int)(page1.LimitSize ? NewSyncFolderAssistantPages.AssistantPageSelectLimitSize : NewSyncFolderAssistantPages.AssistantPageSelectFolder);
						return;
					}
				}
			};
			
			// Chooses the next page: the folder page skips the limit page unless LimitSize is set,
			// and any page not listed returns -1, which ends forward navigation.
			assistant.ForwardPageFunc = new AssistantPageFunc((currentPage) => {
				int nextPage = 0;
				switch (currentPage) {
				case (int) NewSyncFolderAssistantPages.AssistantPageNewSyncFolderName:
					nextPage = (int) NewSyncFolderAssistantPages.AssistantPageSelectFolder;
					break;
				case (int) NewSyncFolderAssistantPages.AssistantPageSelectFolder:
					nextPage = (page1.LimitSize ? (int) NewSyncFolderAssistantPages.AssistantPageSelectLimitSize : (int) NewSyncFolderAssistantPages.AssistantPageInvitePeople);
					break;
				case (int) NewSyncFolderAssistantPages.AssistantPageSelectLimitSize:
					nextPage = (int) NewSyncFolderAssistantPages.AssistantPageInvitePeople;
					break;
				case (int) NewSyncFolderAssistantPages.AssistantPageInvitePeople:
					nextPage = (int) NewSyncFolderAssistantPages.AssistantPageFinish;
					break;
				default:
					nextPage = -1;
					break;
				}
				return nextPage;
			});
			
			// The name page is complete only when the trimmed name has more than two characters: "
			// ab " stays incomplete, "abc" completes it.
			page0.SyncFolderNameChanged += (_s, _e) => {
				string newSyncFolderName = page0.SyncFolderName;
				
				int pageNumber = assistant.CurrentPage;
				Widget currentPage = assistant.GetNthPage(pageNumber);
				assistant.SetPageComplete(currentPage, (newSyncFolderName.Trim().Length > 2));
			};

			// The folder page is complete only while the page reports the chosen path as valid.
			page1.PathValid += (bool pathValid) => {
				int pageNumber = assistant.CurrentPage;
				Widget currentPage = assistant.GetNthPage(pageNumber);
				assistant.SetPageComplete(currentPage, pathValid);
			};

			// The limit page is complete whenever the entered text parses as a double, such as
			// "2.5"; text that does not parse disables it.
			page2.SizeLimitChanged += (_s, _e) => {
				double size;
				bool result = double.TryParse(page2.SizeLimit, out size);
				int pageNumber = assistant.CurrentPage;
				Widget currentPage = assistant.GetNthPage(pageNumber);
				assistant.SetPageComplete(currentPage, result);
			};

			// The invite page reports its own validity, which turns the page's Apply button on or
			// off.
			page3.PageValid += (bool pageValid) => {
				int pageNumber = assistant.CurrentPage;
				Widget currentPage = assistant.GetNthPage(pageNumber);
				assistant.SetPageComplete(currentPage, pageValid);
			};
			assistant.ShowAll ();
		}

		/// <summary>
		/// Three-page join flow for an invitation: a summary of the invitation, the folder chooser
		/// in accept mode and a finish page. The Apply on the folder page joins the network, and
		/// Close can then open the chosen folder.
		/// </summary>
		private void ShowJoinSyncFolderAssistant(GuiCacheNetwork network)
		{
			AssistantPageInfo[] pagesInfo = new AssistantPageInfo[]
			{
				new AssistantPageInfo{ Widget = null, Index = -1, Title = L8n.LocalizedString("Key_Invitation"),PageType = AssistantPageType.Intro, Complete = true },
				new AssistantPageInfo{ Widget = null, Index = -1, Title = L8n.LocalizedString("Key_SelectFolder"), PageType = AssistantPageType.Confirm, Complete = true },
				new AssistantPageInfo{ Widget = null, Index = -1, Title = L8n.LocalizedString("Key_Finish"), PageType = AssistantPageType.Summary, Complete = true },
			};
			AcceptInvitationWidget page0 = new AcceptInvitationWidget ();
			NewSyncFolder2Widget page1 = new NewSyncFolder2Widget ();
			SyncFolderJoinedWidget page2 = new SyncFolderJoinedWidget (); 


			pagesInfo [0].Widget = page0;
			pagesInfo [1].Widget = page1;
			pagesInfo [2].Widget = page2;

			Assistant assistant = new Assistant ();
			assistant.WidthRequest = 420;
			assistant.HeightRequest = 400;
			assistant.Title = L8n.LocalizedString("Key_Invitation");
			assistant.WindowPosition = WindowPosition.CenterOnParent;
			assistant.Modal = true;
			for (int i=0; i < pagesInfo.Length; i++) {
				pagesInfo [i].Index = assistant.AppendPage (pagesInfo [i].Widget);
				assistant.SetPageTitle (pagesInfo [i].Widget, pagesInfo [i].Title);
				assistant.SetPageType (pagesInfo [i].Widget, pagesInfo [i].PageType);
				assistant.SetPageComplete (pagesInfo [i].Widget, pagesInfo [i].Complete);
			}

			assistant.Cancel += (_s, _e) => {
				assistant.Destroy ();
			};
			assistant.Close += (_s,  _e) => {
				// FolderPath was set by the Apply on the folder page; page2.OpenSyncFolder decides
				// whether it is opened.
				if (page2.OpenSyncFolder)
					Process.Start ("xdg-open", string.Format ("file://{0}", this.FolderPath));
				assistant.Destroy ();
			};
			assistant.Prepare += (o, args) => {
				// Page 0 shows the name and the inviter. When the quota is positive it also shows
				// the limit, the current size and the warning percentage; a quota of zero or less
				// hides those controls.
				if (assistant.CurrentPage == 0) {
					page0.SyncFolderName = network.Name;
					page0.InvitedFrom = network.InvitedFrom;
					long folderSizeLimit = network.QuotaSize;
					long currentFolderSize = network.CurrentSFolderSize;
					// The unit follows the size: below 1048576 bytes (1 MiB) kilobytes, below
					// 1073741824 (1 GiB) megabytes, below 1099511627776 (1 TiB) gigabytes,
					// otherwise terabytes; 5368709120 bytes, for example, is shown in gigabytes.
					if (folderSizeLimit > 0) {
						ByteConverterForDisplay temp = new ByteConverterForDisplay (folderSizeLimit);
						if (folderSizeLimit == 0) {
							page0.FolderLimit = string.Empty;
						}
						else if (folderSizeLimit > 0 && folderSizeLimit < 1048576) {
							page0.FolderLimit = temp.ConvertForDisplay (ByteConverterForDisplay.ByteFormat.kilobytes);
						}
						else if (folderSizeLimit >= 1048576 && folderSizeLimit < 1073741824) {
							page0.FolderLimit = temp.ConvertForDisplay (ByteConverterForDisplay.ByteFormat.megabytes);
						} else if (folderSizeLimit >= 1073741824 && folderSizeLimit < 1099511627776) {
							page0.FolderLimit = temp.ConvertForDisplay (ByteConverterForDisplay.ByteFormat.gigabytes);
						} else if (folderSizeLimit >= 1099511627776) {
							page0.FolderLimit = temp.ConvertForDisplay (ByteConverterForDisplay.ByteFormat.terabytes);
						}


						ByteConverterForDisplay currTemp = new ByteConverterForDisplay (currentFolderSize);
						// A current size of zero is shown in kilobytes, like any size under 1 MiB.
						if (currentFolderSize == 0) {
							page0.FolderSize = currTemp.ConvertForDisplay (ByteConverterForDisplay.ByteFormat.kilobytes);
						}
						else if (currentFolderSize > 0 && currentFolderSize < 1048576) {
							page0.FolderSize = currTemp.ConvertForDisplay (ByteConverterForDisplay.ByteFormat.kilobytes);
						}
						else if (currentFolderSize >= 1048576 && currentFolderSize < 1073741824) {
							page0.FolderSize = currTemp.ConvertForDisplay (ByteConverterForDisplay.ByteFormat.megabytes);
						} else if (currentFolderSize >= 1073741824 && currentFolderSize < 1099511627776) {
							page0.FolderSize = currTemp.ConvertForDisplay (ByteConverterForDisplay.ByteFormat.gigabytes);
						} else if (currentFolderSize >= 1099511627776) {
							page0.FolderSize = currTemp.ConvertForDisplay (ByteConverterForDisplay.ByteFormat.terabytes);
						}

						// QuotaWarningLimit is shown as a percentage, so 15 becomes "15%".
						string percentage = network.QuotaWarningLimit.ToString ();
						page0.SizeWarning = percentage + "%";
					} else {
						page0.HideQuotaControls();
					}

				} else if (assistant.CurrentPage == 1) {
					// The chooser is switched to accept mode and its limit option hidden each time
					// this page is prepared.
					page1.Mode = NewSyncFolder2Widget.ViewMode.AcceptInvitation;
					page1.HideLimitSizeOption ();
				}
			};
			assistant.Apply += ( _s, _e ) => {
				// Joining works on the invited network itself, placed in a new CacheGeneral; a
				// rejected folder or a failed JoinNetwork goes back to the first page.
				if (assistant.CurrentPage == 1) {
					AppManager.Instance.CacheGeneral = new CacheGeneral();
					AppManager.Instance.CacheGeneral.networkCopy = network;

					if (!page1.CheckSelectedFolder (assistant)) {
						assistant.CurrentPage = 0;
						return;
					}

					bool isFolderInDocuments = page1.IsFolderInDocuments;
					bool isExistingFolder = page1.IsExistingFolder;
					this.FolderPath = page1.FolderPath;
					if (!AppManager.Instance.JoinNetwork (this.FolderPath, isFolderInDocuments, isExistingFolder)) {
						assistant.CurrentPage = 0;
						return;
					}
				}
			};
			page1.PathValid += (bool pathValid) => {
				int pageNumber = assistant.CurrentPage;
				Widget currentPage = assistant.GetNthPage(pageNumber);
				assistant.SetPageComplete(currentPage, pathValid);
			};
			assistant.ShowAll ();
		}
		#endregion

		#region Public Functions
		/// <summary>
		/// The network list is refreshed and the store rebuilt together on the GTK thread (a
		/// refresh from another thread would change the list while it is read), with Ready folders
		/// listed first and invitations after them.
		/// </summary>
		public void UpdateSyncFolderList()
		{
			// The refresh, the clear and both passes run in one queued call, so the store is
			// rebuilt from one consistent list; networks of any status other than Ready or Invited
			// are not listed.
			Application.Invoke (delegate(object sender, EventArgs e) {
				AppManager.Instance.UpdateNetworkList ();
				//iterate through the network list and add the networks
				this._syncFolderListStore.Clear ();
				foreach (GuiCacheNetwork network in AppManager.Instance.TeamTableDataSource.Items) {
					if (network.Status == NetworkStatus.Ready) {
						this._syncFolderListStore.AppendValues(network);
					}
				}
				foreach (GuiCacheNetwork network in AppManager.Instance.TeamTableDataSource.Items) {
					if (network.Status == NetworkStatus.Invited) {
						this._syncFolderListStore.AppendValues(network);
					}
				}
				this.treeviewSyncFolders.QueueDraw ();
			});
		}
		#endregion

		/// <summary>
		/// Layout: a header row with the status icon and the account and edition labels sits above
		/// a notebook whose single tab holds the new-folder button and the scrolled tree view. The
		/// children are shown while the widget itself is hidden, and the button's click handler is
		/// attached last.
		/// </summary>
		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			Stetic.BinContainer.Attach (this);
			this.Name = "WELVAVIA.Linux.SyncFoldersWidget";
			this.vbox4 = new VBox ();
			this.vbox4.Name = "vbox4";
			this.vbox4.Spacing = 6;
			this.hbox3 = new HBox ();
			this.hbox3.Name = "hbox3";
			this.hbox3.Spacing = 6;
			this.imageOnlineStatus = new Gtk.Image ();
			this.imageOnlineStatus.Name = "imageOnlineStatus";
			// Starts with the offline icon until SetOnlineStatus replaces it.
			this.imageOnlineStatus.Pixbuf = Pixbuf.LoadFromResource ("WELVAVIA.Linux.Resources.Header Offline Transparent.png");
			this.hbox3.Add (this.imageOnlineStatus);
			Box.BoxChild imageChild = (Box.BoxChild)this.hbox3 [this.imageOnlineStatus];
			imageChild.Position = 0;
			imageChild.Expand = false;
			imageChild.Fill = false;
			this.labelAccount = new Label ();
			this.labelAccount.Name = "labelAccount";
			this.labelAccount.Xalign = 0F;
			// Placeholder markup that the Username and Edition setters replace; the button and tab
			// texts set here are likewise replaced by Translate.
			this.labelAccount.LabelProp = Mono.Unix.Catalog.GetString ("<b>Max Mustermann</b>");
			this.labelAccount.UseMarkup = true;
			this.hbox3.Add (this.labelAccount);
			Box.BoxChild accountChild = (Box.BoxChild)this.hbox3 [this.labelAccount];
			accountChild.Position = 1;
			this.labelEdition = new Label ();
			this.labelEdition.Name = "labelEdition";
			this.labelEdition.Xalign = 1F;
			this.labelEdition.LabelProp = Mono.Unix.Catalog.GetString ("<span size=\"9000\">Business Edition</span>");
			this.labelEdition.UseMarkup = true;
			this.labelEdition.Justify = Justification.Right;
			this.hbox3.Add (this.labelEdition);
			Box.BoxChild editionChild = (Box.BoxChild)this.hbox3 [this.labelEdition];
			editionChild.Position = 2;
			this.vbox4.Add (this.hbox3);
			Box.BoxChild headerChild = (Box.BoxChild)this.vbox4 [this.hbox3];
			headerChild.Position = 0;
			headerChild.Expand = false;
			headerChild.Fill = false;
			this.notebook1 = new Notebook ();
			this.notebook1.CanFocus = true;
			this.notebook1.Name = "notebook1";
			this.notebook1.CurrentPage = 0;
			this.vbox5 = new VBox ();
			this.vbox5.Name = "vbox5";
			this.vbox5.Spacing = 6;
			this.buttonNewSyncFolder = new Button ();
			this.buttonNewSyncFolder.CanFocus = true;
			this.buttonNewSyncFolder.Name = "buttonNewSyncFolder";
			this.buttonNewSyncFolder.UseUnderline = true;
			this.buttonNewSyncFolder.Relief = ReliefStyle.None;
			this.buttonNewSyncFolder.Xalign = 0F;
			this.buttonNewSyncFolder.Label = Mono.Unix.Catalog.GetString ("Create a new Sync Folder");
			Gtk.Image buttonImage = new Gtk.Image ();
			buttonImage.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-add", IconSize.Menu);
			this.buttonNewSyncFolder.Image = buttonImage;
			this.vbox5.Add (this.buttonNewSyncFolder);
			Box.BoxChild buttonChild = (Box.BoxChild)this.vbox5 [this.buttonNewSyncFolder];
			buttonChild.Position = 0;
			buttonChild.Expand = false;
			buttonChild.Fill = false;
			this.GtkScrolledWindow = new ScrolledWindow ();
			this.GtkScrolledWindow.Name = "GtkScrolledWindow";
			this.GtkScrolledWindow.ShadowType = ShadowType.In;
			this.treeviewSyncFolders = new TreeView ();
			this.treeviewSyncFolders.CanFocus = true;
			this.treeviewSyncFolders.Name = "treeviewSyncFolders";
			this.treeviewSyncFolders.EnableSearch = false;
			// Typeahead search and column headers are off, so the column titles set in
			// CreateTreeview are never shown.
			this.treeviewSyncFolders.HeadersVisible = false;
			this.GtkScrolledWindow.Add (this.treeviewSyncFolders);
			this.vbox5.Add (this.GtkScrolledWindow);
			Box.BoxChild scrolledChild = (Box.BoxChild)this.vbox5 [this.GtkScrolledWindow];
			scrolledChild.Position = 1;
			this.notebook1.Add (this.vbox5);
			this.labelFilesTab = new Label ();
			this.labelFilesTab.Name = "labelFilesTab";
			this.labelFilesTab.LabelProp = Mono.Unix.Catalog.GetString ("<b>Files</b>");
			this.labelFilesTab.UseMarkup = true;
			this.notebook1.SetTabLabel (this.vbox5, this.labelFilesTab);
			this.labelFilesTab.ShowAll ();
			this.vbox4.Add (this.notebook1);
			Box.BoxChild notebookChild = (Box.BoxChild)this.vbox4 [this.notebook1];
			notebookChild.Position = 1;
			this.Add (this.vbox4);
			if (this.Child != null) {
				this.Child.ShowAll ();
			}
			this.Hide ();
			this.buttonNewSyncFolder.Clicked += new EventHandler (this.OnButtonNewSyncFolderClicked);
		}
	}
}
