/*
 * A GTK panel for one sync folder: it shows the folder's name and path, a table of its members,
 * and buttons to go back, add a member or remove one. The constructor has to run Build first, then
 * Translate, then CreateSyncFolderLink, then CreateTreeview, because each later step uses widgets
 * made by the earlier ones. Setting SyncFolder fills the header and path link, shows or hides the
 * member buttons by license, and reloads the members. MemberListChanged asks AppManager to refresh
 * the list for the folder's ID, then copies MemberTableDataSource items into a one-column
 * ListStore that four cell data functions render. Adding a member runs a two-page Gtk.Assistant
 * whose Apply handler checks the address and the license peer limits, then sends the invitation
 * through AppManager.CacheGeneral.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Diagnostics;
using System.Timers;
using Gtk;
using GConf;

using X = WELVAVIA.X;

namespace WELVAVIA.Linux
{
	[System.ComponentModel.ToolboxItem(true)]
	public partial class SyncFolderDetailsWidget : Gtk.Bin
	{
		//
		// Private vars
		//

		private GuiCacheNetwork _syncFolder; 

		/// <summary>
		/// LinkButton that CreateSyncFolderLink puts in the slot of the designer's
		/// buttonSyncFolderLink; it stays null if that button is not found among vbox1's children.
		/// </summary>
		private LinkButton _buttonSyncFolderLink;

		/// <summary>
		/// Model for treeviewMembers, with one column holding a GuiCacheNetworkPeer object per row;
		/// every displayed value is derived from that object at render time.
		/// </summary>
		private ListStore _memberListStore;

		/// <summary>
		/// Filled in the assistant's Prepare handler; Apply indexes it with SelectedRoleIndex, so
		/// its order must match the role string list handed to the invite widget.
		/// </summary>
		private object[] _invitableRoles;

        //
        // Public vars
        //
		public event System.EventHandler GoBack;

        //
        // Constructor
        //

		public SyncFolderDetailsWidget()
		{

			// Set before Build so that buttons built there show their stock images, such as the
			// back arrow on the Overview button.
			Gtk.Settings.Default.SetLongProperty("gtk-button-images", 1, String.Empty);
			Build();
			Translate();
			CreateSyncFolderLink();
			CreateTreeview();

			// The event may arrive off the GTK thread, so Translate is queued onto the main loop;
			// column titles set in CreateTreeview are not touched here.
			AppManager.Instance.LanguageChanged += delegate 
			{
				Application.Invoke(delegate {
					Translate();
				}); 
			};
		}

        //
        // Properties
        //

        public GuiCacheNetwork SyncFolder
		{
			get {
				return _syncFolder;
			}
			// Order matters: name and link first, then button visibility, then the member reload,
			// which reads _syncFolder.ID; a null value throws at _syncFolder.Name.
			set {
				_syncFolder = value;
				SyncFolderName = _syncFolder.Name;
				_buttonSyncFolderLink.Uri = _syncFolder.FSPath;
				_buttonSyncFolderLink.Label = _syncFolder.FSPath;
				PrepareForFS();
				MemberListChanged();
			}
		}

		public string SyncFolderName
		{
			set {
				labelSyncFolderName.UseMarkup = true;
				labelSyncFolderName.Markup = "<b>" + value + "</b>";
			}
		}

		//
		// Functions
		//
		void Translate()
		{
			// Overwrites the designer texts of the Overview button and the two bold section
			// headers with localized strings.
			buttonOverview.Label = L8n.LocalizedString("Key_Overview");
			labelMembers.UseMarkup = true;
			labelMembers.Markup = "<b>" + L8n.LocalizedString("Key_Members") + "</b>";
			labelSyncFolder.UseMarkup = true;
			labelSyncFolder.Markup = "<b>" + L8n.LocalizedString("Key_SyncFolder") + "</b>";
		}

		/// <summary>
		/// Swaps the plain designer button for a LinkButton without moving it: find its index, read
		/// its packing, remove it, add the new button, reapply the packing, then move it back to
		/// the same index.
		/// </summary>
		void CreateSyncFolderLink()
		{
			// Remove file-location button
			int index = System.Array.IndexOf(this.vbox1.Children, this.buttonSyncFolderLink);

			// if not found, return
			if (index < 0)
				return;

			// Get box child info from buttonSyncFolderLink, expand, fill, padding, pack from Container Child Properties
			bool Expand, Fill;
			uint Padding;
			Gtk.PackType PackType;
			// Packing must be read before Remove, while the button is still a child of vbox1.
			this.vbox1.QueryChildPacking(this.buttonSyncFolderLink, out Expand, out Fill, out Padding, out PackType);
			
			// Add sync folder link
			_buttonSyncFolderLink = new Gtk.LinkButton("/user/home/myfolder");
			// Removal from vbox1 is what detaches the designer button; it is only packed in vbox1.
			this.vbox1.Remove(this.buttonSyncFolderLink);
			this.vbox1.PackEnd(this._buttonSyncFolderLink);
			
			//reorder button
			this.vbox1.SetChildPacking(this._buttonSyncFolderLink, Expand, Fill, Padding, PackType);
			// PackEnd alone would put the link at the end; ReorderChild returns it to the index
			// found above, which is 4 as laid out in Build.
			this.vbox1.ReorderChild(this._buttonSyncFolderLink, index);
			this._buttonSyncFolderLink.SetAlignment(0f, 0.5f);
			this._buttonSyncFolderLink.Show();
			this._buttonSyncFolderLink.Clicked += delegate(object _s, EventArgs _e) {
				// _syncFolder is read at click time, so this opens whichever folder is current,
				// through the desktop's default handler.
				Process.Start("xdg-open", "file://" + _syncFolder.FSPath);
			};
		}

		void CreateTreeview()
		{
			// Grid lines are turned off; the first column is left untitled because it only holds a
			// status icon.
			this.treeviewMembers.EnableGridLines = TreeViewGridLines.None;

			// Create the columns
			Gtk.TreeViewColumn columnOnlineStatus = new Gtk.TreeViewColumn();
			columnOnlineStatus.Title = "";
			Gtk.TreeViewColumn columnAccount = new Gtk.TreeViewColumn();
			columnAccount.Title = L8n.LocalizedString("Key_Account");
			// Account is the only column given a minimum width, 200 pixels.
			columnAccount.MinWidth = 200;
			Gtk.TreeViewColumn columnRole = new Gtk.TreeViewColumn();
			columnRole.Title = L8n.LocalizedString("Key_Role");
			Gtk.TreeViewColumn columnDevice = new Gtk.TreeViewColumn();
			columnDevice.Title = L8n.LocalizedString("Key_Device");

			// Add the columns to the TreeView
			this.treeviewMembers.AppendColumn(columnOnlineStatus);
			this.treeviewMembers.AppendColumn(columnAccount);
			this.treeviewMembers.AppendColumn(columnRole);
			this.treeviewMembers.AppendColumn(columnDevice);

			// Create and add the cell renderers
			Gtk.CellRendererPixbuf cellOnlineStatus = new Gtk.CellRendererPixbuf();
			// One renderer per column; the text they display is set by the cell data functions
			// assigned below, not by model columns.
			columnOnlineStatus.PackStart(cellOnlineStatus, true);
			Gtk.CellRendererText cellAccount = new Gtk.CellRendererText();
			columnAccount.PackStart(cellAccount, true);
			Gtk.CellRendererText cellRole = new Gtk.CellRendererText();
			columnRole.PackStart(cellRole, true);
			Gtk.CellRendererText cellDevice = new Gtk.CellRendererText();
			columnDevice.PackStart(cellDevice, true);

			// Create the list store and add data
			_memberListStore = new ListStore(typeof(GuiCacheNetworkPeer));
			
			// Assign the cell data functions to the cell renderers
			columnOnlineStatus.SetCellDataFunc(cellOnlineStatus, RenderOnlineStatus);
			columnAccount.SetCellDataFunc(cellAccount, RenderAccount);
			columnRole.SetCellDataFunc(cellRole, RenderRole);
			columnDevice.SetCellDataFunc(cellDevice, RenderDevice);

			// Make treeviewMembers use the ListStore for its data model
			treeviewMembers.Model = _memberListStore;
		}

		/// <summary>
		/// Loads a 16x16 green icon for online members and a gray one otherwise, from an embedded
		/// resource on every render call.
		/// </summary>
		void RenderOnlineStatus(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			// Rows holding null return early, so the reused renderer keeps whatever the previous
			// row set.
			GuiCacheNetworkPeer member = (GuiCacheNetworkPeer)model.GetValue(iter, 0);
			if (member == null) {
				return;
			}
			string resource = String.Empty;
			if (member.OnlineState) {
				resource = "Button Blank Green-01_16x16.png";
			} else {
				resource = "Button Blank Gray-01_16x16.png";
			}
			(cell as CellRendererPixbuf).Pixbuf = new Gdk.Pixbuf(Assembly.GetExecutingAssembly(), "WELVAVIA.Linux.Resources." + resource);
		}

		void RenderAccount(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			GuiCacheNetworkPeer member = (GuiCacheNetworkPeer)model.GetValue(iter, 0);
			if (member == null) {
				return;
			}
			// A member with a user name shows as that name with the invited email in parentheses;
			// one without shows only the email.
			if (!String.IsNullOrEmpty(member.UserName)) {
				(cell as CellRendererText).Text = member.UserName + " (" + member.InvitedEmail + ")";
			} else {
				(cell as CellRendererText).Text = member.InvitedEmail;
			}
		}

		void RenderRole(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			GuiCacheNetworkPeer member = (GuiCacheNetworkPeer)model.GetValue(iter, 0);
			if (member == null) {
				return;
			}
			// Managers get blue text and all others gray; the role text comes from
			// RightManagement.
			if (member.IsManager) {
				(cell as CellRendererText).Foreground = "blue";
			} else {
				(cell as CellRendererText).Foreground = "gray";
			}
			(cell as CellRendererText).Text = AppManager.Instance.RightManagement.GetRoleAsString(member.Role);
		}

		/// <summary>
		/// Shows the peer's device name.
		/// </summary>
		void RenderDevice(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
		{
			GuiCacheNetworkPeer member = (GuiCacheNetworkPeer)model.GetValue(iter, 0);
			if (member == null) {
				return;
			}
			(cell as CellRendererText).Text = member.PeerName;
		}

		//
		// Events
		//

		public void SetOnlineStatus(OnlineStatus status)
		{
			// Runs on the GTK main loop; Paused uses the same offline image as Offline, and any
			// other value leaves the image unchanged.
			Application.Invoke(delegate
			{
				switch (status) {
					case OnlineStatus.Online:
						this.imageOnlineStatus.Pixbuf = new Gdk.Pixbuf(Assembly.GetExecutingAssembly(), "WELVAVIA.Linux.Resources.Header Files Online transparent.png");
						break;
					case OnlineStatus.Offline:
						this.imageOnlineStatus.Pixbuf = new Gdk.Pixbuf(Assembly.GetExecutingAssembly(), "WELVAVIA.Linux.Resources.Header Files Offline transparent.png");
						break;
					case OnlineStatus.Paused:
						this.imageOnlineStatus.Pixbuf = new Gdk.Pixbuf(Assembly.GetExecutingAssembly(), "WELVAVIA.Linux.Resources.Header Files Offline transparent.png");
						break;
				}
			});
		}

		public void MemberListChanged()
		{
			// Nothing can be loaded before SyncFolder is set, so an early member-list event is
			// ignored.
			if (_syncFolder == null) {
				return;
			}
			Gtk.Application.Invoke(delegate {
				// UpdateMemberList is expected to refresh MemberTableDataSource for this folder
				// ID; the store is then cleared and refilled, so rows are never duplicated.
				AppManager.Instance.UpdateMemberList(_syncFolder.ID);
				_memberListStore.Clear();
				foreach(GuiCacheNetworkPeer member in AppManager.Instance.MemberTableDataSource.Items)
				{
					_memberListStore.AppendValues(member);
				}
				treeviewMembers.QueueDraw();
			});
		}

		void PrepareForFS()
		{
			// Personal and free licenses hide both member buttons; any other license shows them.
			if (AppManager.Instance.License.IsPersonal || AppManager.Instance.License.IsFree) {
				buttonAddMember.Visible = false;
				buttonRemoveMember.Visible = false;
			} else {
				buttonAddMember.Visible = true;
				buttonRemoveMember.Visible = true;
			}
		}

		protected void OnButtonOverviewClicked(object sender, EventArgs e)
		{
			if (GoBack != null) {
				// Forwards the Overview button's sender and arguments unchanged.
				GoBack(sender, e);
			}
		}

		protected void OnButtonRemoveMemberClicked(object sender, EventArgs e)
		{
			TreeIter iter;
			// With no selected row nothing happens.
			if (!this.treeviewMembers.Selection.GetSelected(out iter)) {
				return;
			}
			GuiCacheNetworkPeer member = (GuiCacheNetworkPeer)_memberListStore.GetValue(iter, 0);
			if (member == null) {
				return;
			}
			// A pending invitation is cancelled by email; an existing peer is removed by email,
			// peer name and peer ID. Success only raises the global event, so this table is
			// refreshed by whatever handles that event.
			if (member.Invited) {
				if (false == AppManager.Instance.RemoveSentInvitation(this._syncFolder.ID, member.InvitedEmail)) {
					AppManager.Instance.InfoLog.Write("Could not remove invitation to " + member.InvitedEmail + " in network " + this._syncFolder.ID, true);
					// A failed cancellation is logged and reported to the user; the list is left
					// as it was.
					AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SentInvitationCouldNotBeDeleted"), null, false);
				} else {
					AppManager.Instance.RaiseEventMemberListChanged();
				}
			} else {
				if (AppManager.Instance.RemovePeerFromNetwork(this._syncFolder.ID, member.InvitedEmail, member.PeerName, member.PeerID, false)) {
					AppManager.Instance.RaiseEventMemberListChanged();
				}
			}
		}

		protected void OnButtonAddMemberClicked(object sender, EventArgs e)
		{
			AssistantPageInfo[] pages;

			// Two pages: the invite form as the Confirm page, then a summary page.
			NewSyncFolder4Widget inviteWidget = new NewSyncFolder4Widget();
			InvitationSentWidget invitationSentWidget = new InvitationSentWidget();

			// Index -1 holds each page's place until AppendPage returns the real index in the loop
			// below.
			pages = new AssistantPageInfo[] {
				new AssistantPageInfo() { Widget = null, Index = -1, Title = L8n.LocalizedString("Key_StepThree"), PageType = Gtk.AssistantPageType.Confirm, Complete = true},
				new AssistantPageInfo() { Widget = null, Index = -1, Title = L8n.LocalizedString("Key_Finish"), PageType = Gtk.AssistantPageType.Summary, Complete = true}
			};

			pages[0].Widget = inviteWidget;
			pages[1].Widget = invitationSentWidget;

			Gtk.Assistant assistant = new Gtk.Assistant();
			assistant.WidthRequest = 420;
			assistant.HeightRequest = 400;
			assistant.Title = L8n.LocalizedString("Key_InviteToSFolder");
			assistant.WindowPosition = Gtk.WindowPosition.Center;
			assistant.Modal = true;

			for (int i = 0; i < pages.Length; i++) {
				pages[i].Index = assistant.AppendPage(pages[i].Widget);
				assistant.SetPageTitle(pages[i].Widget, pages[i].Title);
				assistant.SetPageType(pages[i].Widget, pages[i].PageType);
				assistant.SetPageComplete(pages[i].Widget, pages[i].Complete);
			}

			// Cancel and Close both destroy the assistant, which takes the two page widgets with
			// it.
			assistant.Cancel += delegate(object _s, EventArgs _e) {
				assistant.Destroy();
			};
			assistant.Close += delegate(object _s, EventArgs _e) {
				assistant.Destroy();
			};
			// Runs on every page change; on page 0 the invitable roles are fetched again, and
			// their strings are built in the same order as _invitableRoles.
			assistant.Prepare += delegate(object o, PrepareArgs args) {
				// dropdown menu
				if (assistant.CurrentPage == 0) {
					List<string> roleList = new List<string>();

					_invitableRoles = AppManager.Instance.RightManagement.GetInvitableRoles();

					foreach(Role role in _invitableRoles){
						roleList.Add(AppManager.Instance.RightManagement.GetRoleAsString(role));
					}
					inviteWidget.SetInviteeRoles(roleList);
					inviteWidget.EnableInviteOtherUsers();
				}					
			};
			assistant.Apply += delegate(object _s, EventArgs _e) {
				if (assistant.CurrentPage == 0) {
					// An invalid address shows a message and returns before anything is cached or
					// sent.
					if (!X.Utilities.IsEmailAddress(inviteWidget.InviteeEmail)) {
						string message = L8n.LocalizedString("Key_InvalidEmailAddress");
						AppManager.Instance.ShowMessage(message, "WELVAVIA", false, (Window)assistant.Toplevel);
						assistant.CurrentPage = -1;
						return;
					}
					// A fresh CacheGeneral for each Apply, holding the current folder, this one
					// address and its role.
					AppManager.Instance.CacheGeneral = new CacheGeneral ();
					AppManager.Instance.CacheGeneral.networkCopy = this._syncFolder;
					AppManager.Instance.CacheGeneral.usersToInvite.Clear ();
					AppManager.Instance.CacheGeneral.usersToInvite.Add (inviteWidget.InviteeEmail);
					AppManager.Instance.CacheGeneral.usersRole.Clear ();
					// SelectedRoleIndex points into _invitableRoles as filled by Prepare.
					AppManager.Instance.CacheGeneral.usersRole.Add ((Role)_invitableRoles[inviteWidget.SelectedRoleIndex]);

					int count = 0;
					bool licenseExceeded = false;
					bool invitedFailedCareTaken = false;
					bool maxInviteesSpecified = false;
					ErrorIO.ID error = ErrorIO.ID.OK;
					if (AppManager.Instance.CacheGeneral.usersToInvite != null) {
						// Integrated networks are checked against MaxOLPeers, all others against
						// MaxFSPeers, and a count of -1 skips the check. For example, with 4
						// existing peers, 1 invitee and a maximum of 4, 5 > 4 shows the warning
						// with 4 in both placeholders.
						if (AppManager.Instance.CacheGeneral.networkCopy.Type == NetworkType.Integrated) {
							count = AppManager.Instance.License.PeersOfOLNetwork(AppManager.Instance.CacheGeneral.networkCopy.ID);
							if (count != -1 && count + AppManager.Instance.CacheGeneral.usersToInvite.Count > AppManager.Instance.License.MaxOLPeers) {
								string msg = L8n.LocalizedString("Key_LicenseWarningOLPeersExceeded");
								msg = msg.Replace("#maxNumber#", AppManager.Instance.License.MaxOLPeers.ToString());
								msg = msg.Replace("#existingNumber#", count.ToString());
								AppManager.Instance.ShowMessage(msg, "WELVAVIA", false, (Window)assistant.Toplevel);
								licenseExceeded = true;
							}
						} else {
							count = AppManager.Instance.License.PeersOfFSNetwork(AppManager.Instance.CacheGeneral.networkCopy.ID);
							if (count != -1 && count + AppManager.Instance.CacheGeneral.usersToInvite.Count > AppManager.Instance.License.MaxFSPeers) {
								string msg = L8n.LocalizedString("Key_LicenseWarningFSPeersExceeded");
								msg = msg.Replace("#maxNumber#", AppManager.Instance.License.MaxFSPeers.ToString());
								msg = msg.Replace("#existingNumber#", count.ToString());
								AppManager.Instance.ShowMessage(msg, "WELVAVIA", false, (Window)assistant.Toplevel);
								licenseExceeded = true;
							}
						}
					}
					
					if (AppManager.Instance.CacheGeneral.usersToInvite != null) {
						// Only non-Integrated networks send invitations here, and the call does
						// not look at licenseExceeded.
						if (AppManager.Instance.CacheGeneral.networkCopy.Type != NetworkType.Integrated) {
							error = AppManager.Instance.InviteUsersToFSNetwork(
								AppManager.Instance.CacheGeneral.networkCopy.ID, 
								AppManager.Instance.CacheGeneral.usersToInvite,
								AppManager.Instance.CacheGeneral.usersRole,
								AppManager.Instance.CacheGeneral.invalidInviteeEmails);
							if (error != ErrorIO.ID.OK) {
								    invitedFailedCareTaken = true;
							}
							// Each address reported invalid is taken out of usersToInvite, so that
							// list ends up holding only the addresses that were sent.
							if (AppManager.Instance.CacheGeneral.invalidInviteeEmails != null && AppManager.Instance.CacheGeneral.invalidInviteeEmails.Count > 0) {
								ArrayList arrayList = new ArrayList (AppManager.Instance.CacheGeneral.invalidInviteeEmails);
								foreach (String invalidEmail in arrayList) {
									foreach (String copy in AppManager.Instance.CacheGeneral.invalidInviteeEmails) {
										if (invalidEmail.Equals (copy)) {
											AppManager.Instance.CacheGeneral.usersToInvite.Remove (invalidEmail);
										}
									}
								}	
							}
						}
					}

					// With no problem, only non-Integrated networks record the "true" statistic.
					if (!licenseExceeded && !invitedFailedCareTaken && !maxInviteesSpecified) {
						if (AppManager.Instance.CacheGeneral.networkCopy.Type != NetworkType.Integrated) {
							AppManager.Instance.InsertStat("createFsSuccess", "true");
							AppManager.Instance.SaveStats();
						}
					} else if (invitedFailedCareTaken){
						// InvitationFailed lists the failed addresses, then the successful ones if
						// there are any; any other error records a "false" statistic for the
						// network type.
						if (error == ErrorIO.ID.InvitationFailed) {
							String successfulInvitations = String.Empty;
							String unsuccessfulInvitations = String.Empty;
							foreach (String successEmail in AppManager.Instance.CacheGeneral.usersToInvite) {
								successfulInvitations = successfulInvitations + successEmail + "\n";
							}
							foreach (String failedEmail in AppManager.Instance.CacheGeneral.invalidInviteeEmails) {
								unsuccessfulInvitations = unsuccessfulInvitations + failedEmail + "\n";
							}
							String unsuccessfulEmailString = L8n.LocalizedString("Key_UndeliverableInviteeEmail");
							String successString = L8n.LocalizedString("Key_SuccessfulInviteSent");
							String message = String.Empty;
							message = unsuccessfulEmailString + "\n\n" + unsuccessfulInvitations;
							if (successfulInvitations.Length > 0) {
								message = message + "\n\n" + successString + "\n\n" + successfulInvitations;
							}
							AppManager.Instance.ShowMessage(message, "WELVAVIA", false, (Window)assistant.Toplevel);
						} else {
							if (AppManager.Instance.CacheGeneral.networkCopy.Type == NetworkType.Integrated) {
								AppManager.Instance.InsertStat("createOlSuccess", "false");
							} else {
								AppManager.Instance.InsertStat("createFsSuccess", "false");
							}
							AppManager.Instance.SaveStats();
						}
					} else if (maxInviteesSpecified) {
						StringBuilder dups = new StringBuilder();
						String message = L8n.LocalizedString("Key_MultipleEmailAddresses");
						foreach (String dup in AppManager.Instance.CacheGeneral.duplicateEmails) {
							dups.Append(dup + "\n");
						}
						message = message + "\n\n" + dups;
						AppManager.Instance.ShowMessage(message, null, false);
					}
					// After a license or invitation problem the assistant goes back to the form;
					// otherwise this folder's members are reloaded.
					if (licenseExceeded || invitedFailedCareTaken) {
						assistant.CurrentPage = 0;
					} else {
						MemberListChanged();
					}
				}
			};
			// Shows the modal assistant and returns at once; all further work happens in the
			// handlers above.
			assistant.ShowAll();
		}
	}
}
