/*
 * Builds and runs the main top-level GTK window: a menu bar, a content box that swaps between a
 * folder list and a folder-details view, and a status bar showing the device name and transfer
 * speeds. The constructor calls Build to create the widgets and actions, then Translate, then
 * subscribes to AppManager.Instance events that push connection state, account data, list changes,
 * edition and language into the widgets. A one-second timer refreshes the speed label and hands
 * the GTK work to Application.Invoke. Menu actions open dialogs, launch URLs through xdg-open, or
 * run a four-page account assistant whose Apply step checks the input and registers the account
 * and device through the P2P processor. Window geometry is copied to AppManager.Instance.IniData
 * on hide, close and quit, and read back from it when the window is shown.
 */
using System;
using System.Xml;
using System.Text;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Reflection;
using Gtk;
using WELVAVIA.Linux;
using WELVAVIA.X;

public class MainWindow: Gtk.Window
{	
	/// <summary>
	/// Created once in the constructor and kept for the window's lifetime. ReplaceWidget swaps it
	/// in and out of vboxAlignment, so it keeps its state and event handlers while it is not shown.
	/// </summary>
	SyncFolderDetailsWidget detailsWidget;
	/// <summary>
	/// Created once and only hidden, never destroyed. Its Close button saves its position and hides
	/// it, and OnTransferStatusActionActivated restores that position and shows it again.
	/// </summary>
	TransferStatusDialog transferStatusDialog;
	
	private Gtk.UIManager UIManager;
	private Gtk.Action FileAction;
	private Gtk.Action quitAction;
	private Gtk.Action ToolsAction;
	private Gtk.Action preferencesAction;
	private Gtk.Action HelpAction;
	private Gtk.Action helpAction;
	private Gtk.Action BuyNowAction;
	private Gtk.Action LicenseInformationAction;
	private Gtk.Action ReportAProblemAction;
	private Gtk.Action dialogInfoAction;
	private Gtk.Action NewAccountAction;
	private Gtk.Action TransferStatusAction;
	private Gtk.VBox vbox1;
	private Gtk.MenuBar menubar;
	private Gtk.Alignment alignmentWidget;
	private Gtk.VBox vboxAlignment;
	private SyncFoldersWidget syncFoldersWidget;
	private Gtk.Statusbar statusbar;
	private Gtk.Label labelDeviceName;
	private Gtk.Label labelTransferSpeed;
	private System.Threading.Timer uiTimer;
	
	public MainWindow (): base (Gtk.WindowType.Toplevel)
	{			
		// Build must run first, because Translate and the event subscriptions below use the
		// actions, labels and syncFoldersWidget that Build creates.
		Build ();
		Translate ();
		
		// The details view is not packed here. It only enters the layout when SyncFolderAction
		// swaps it in for the folder list.
		detailsWidget = new SyncFolderDetailsWidget();
		transferStatusDialog = new TransferStatusDialog();
		transferStatusDialog.CloseClicked += (object sender, EventArgs e) => {
			transferStatusDialog.SaveWindowPosition();
			transferStatusDialog.Hide();			
		};
		
		// Clicking a folder in the list loads that folder into the details view and puts the
		// details view into the list's slot in vboxAlignment. GoBack below does the reverse swap.
		syncFoldersWidget.SyncFolderAction += (GuiCacheNetwork syncFolder) => {	
			detailsWidget.SyncFolder = syncFolder;
			ReplaceWidget(syncFoldersWidget, detailsWidget, vboxAlignment); 
		};
		
		detailsWidget.GoBack += (object sender, EventArgs e) => { 
			ReplaceWidget(detailsWidget, syncFoldersWidget, vboxAlignment); 
		};		
		
		// The checks run in a fixed order: with no P2P connection the status is Offline even if
		// syncing is also stopped, then a stopped sync gives Paused, and anything else gives
		// Online. Both views are updated, so whichever one is swapped in later already shows the
		// current status.
		AppManager.Instance.AppSyncStatusChanged += () => {
			if(syncFoldersWidget != null) {
				if(!AppManager.Instance.P2PConnected)
				{
					syncFoldersWidget.SetOnlineStatus(OnlineStatus.Offline);
					detailsWidget.SetOnlineStatus(OnlineStatus.Offline);
				}
				else if(AppManager.Instance.SyncingStopped)
				{
					syncFoldersWidget.SetOnlineStatus(OnlineStatus.Paused);
					detailsWidget.SetOnlineStatus(OnlineStatus.Paused);
				}
				else
				{
					syncFoldersWidget.SetOnlineStatus(OnlineStatus.Online);
					detailsWidget.SetOnlineStatus(OnlineStatus.Online);			
				}
			}
		};
		
		// The account settings are reloaded before they are read, so the username, window title
		// and bold device-name label all come from the freshly loaded values.
		AppManager.Instance.AccountDataChanged += () => {
			AppManager.Instance.P2PProcessor.LoadAccountSettings();
			if(syncFoldersWidget != null) {
				syncFoldersWidget.Username = AppManager.Instance.P2PProcessor.Username;
			}
			this.Title = "WELVAVIA - " + AppManager.Instance.P2PProcessor.Email;		
			labelDeviceName.UseMarkup = true;
			labelDeviceName.Markup = string.Format("<b>{0}</b>", AppManager.Instance.P2PProcessor.Device);  
		};
		
		AppManager.Instance.NetworkListChanged += () => {
			if(syncFoldersWidget != null) {
				syncFoldersWidget.UpdateSyncFolderList();
			}
		};
		
		AppManager.Instance.MemberListChanged += () => {
			if(detailsWidget != null) {
				detailsWidget.MemberListChanged();
			}
		};
		
		AppManager.Instance.EditionChanged += () => {
			DisplayCurrentEdition();
		};
		
		// Unlike the other handlers, this one goes through Application.Invoke, so the menu labels
		// are rewritten on the GTK main loop.
		AppManager.Instance.LanguageChanged += () => Application.Invoke(delegate {
			Translate();	
		});	
		
		// The timer fires at once and then every 1000 ms on a thread-pool thread, so
		// UITimerCallback must not touch GTK widgets directly; RefreshStatusBar hands the label
		// update to Application.Invoke. The timer is held in a field so it stays alive.
		uiTimer = new System.Threading.Timer(UITimerCallback, null, 0, 1000);
	}
	
	/// <summary>
	/// Overrides the catalog labels set in Build with strings from L8n. It runs once at
	/// construction and again on every LanguageChanged event. ToolsAction, NewAccountAction and the
	/// short labels keep the values Build gave them.
	/// </summary>
	private void Translate()
	{
		FileAction.Label = L8n.LocalizedString("Key_File");
		quitAction.Label = L8n.LocalizedString("Key_Exit");
		TransferStatusAction.Label = L8n.LocalizedString("Key_TransferStatus");
		preferencesAction.Label = L8n.LocalizedString("Key_Options"); 
		HelpAction.Label = L8n.LocalizedString("Key_Help");
		helpAction.Label = L8n.LocalizedString("Key_Help");
		BuyNowAction.Label = L8n.LocalizedString("Key_BuyNow");
		LicenseInformationAction.Label = L8n.LocalizedString("Key_LicenseInformation");
		ReportAProblemAction.Label = L8n.LocalizedString("Key_ReportAProblem");		
		dialogInfoAction.Label = L8n.LocalizedString("Key_AboutWELVAVIA");	
	}
	
	/// <summary>
	/// The position is saved while the window is still shown, before base.Hide. The transfer status
	/// dialog is then hidden as well, so it does not stay open on its own.
	/// </summary>
	public new void Hide()
	{
		SaveWindowPosition();
		base.Hide();
		
		if(transferStatusDialog.Visible) {
			transferStatusDialog.Hide();
		}
	}

	protected override void OnShown()
	{
		base.OnShown();
		RestoreWindowPosition();
		DisplayCurrentEdition();	
	}
	
	/// <summary>
	/// Setting RetVal to true stops GTK's default destroy. Closing the window therefore only saves
	/// its position and hides it, and the application keeps running.
	/// </summary>
	protected void OnDeleteEvent (object sender, DeleteEventArgs a)
	{
		SaveWindowPosition();
		Visible = false;
		a.RetVal = true;
	}

	/// <summary>
	/// Logs off and stops the P2P processor in that order, then ends the whole process with
	/// Environment.Exit. Control does not return to the GTK main loop.
	/// </summary>
	protected void OnQuitActionActivated (object sender, EventArgs e)
	{
		SaveWindowPosition();
		AppManager.Instance.P2PProcessor.Logoff();
		AppManager.Instance.P2PProcessor.Stop();
		Environment.Exit(0);
	}	

	protected void OnDialogInfoActionActivated (object sender, EventArgs e)
	{
		AboutDialog dialog = new AboutDialog();
		dialog.ProgramName = "WELVAVIA.Linux";
		// The version shown is the executing assembly's version number.
		dialog.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
		// Run blocks in its own loop until the dialog is closed, and Destroy then frees it, so
		// each click builds a new dialog.
		dialog.Run();
		dialog.Destroy();
	}

	protected void OnPreferencesActionActivated (object sender, EventArgs e)
	{
		WELVAVIA.Linux.SettingsDialog dialog = new WELVAVIA.Linux.SettingsDialog();
		dialog.Run();
		dialog.Destroy();
	}
	
	/// <summary>
	/// Puts newWidget in exactly the slot that oldWidget held. The old child's expand, fill,
	/// padding and pack type are read first, because they are gone once the child is removed.
	/// PackEnd appends the new widget, and ReorderChild moves it back to the old index. Example:
	/// children [list] become [details] at index 0. If oldWidget is not a child of the box, the
	/// method returns and newWidget is not added.
	/// </summary>
	public static void ReplaceWidget(Gtk.Widget oldWidget, Gtk.Widget newWidget, Gtk.Box box)
	{
		int index = Array.IndexOf(box.Children, oldWidget);
		if (index < 0)
			return;
		bool expand, fill;
		uint padding;
		PackType packType;
			
		// Get old child packing properties
		box.QueryChildPacking(oldWidget, out expand, out fill, out padding, out packType);		
		// Remove old child		
		box.Remove(oldWidget);		
		// Add new child
		box.PackEnd(newWidget);		
		// Set new child packing properties
		box.SetChildPacking(newWidget, expand, fill, padding, packType);		
		// Re-order the box children		
		box.ReorderChild(newWidget, index);
		// A newly packed widget stays invisible until it is shown, so without this call the slot
		// would appear empty.
		newWidget.Show();
	}
	
	/// <summary>
	/// Lets callers outside the GTK main loop open the assistant. The call is queued with
	/// Application.Invoke, and the handler receives null EventArgs, which it does not read.
	/// </summary>
	public void ShowNewAccountAssistant()
	{
		Application.Invoke(delegate {
			OnNewAccountActionActivated(this, null);
		});
	}

	protected void OnNewAccountActionActivated (object sender, EventArgs e)
	{
		// Page order matters: ForwardPageFunc and the Apply handler refer to these pages by index.
		// 0 is the intro, 1 is login, 2 is account setup and 3 is the summary. Pages 1 and 2 are
		// Confirm pages, so leaving either one raises Apply.
		AssistantPageInfo[] pages = new AssistantPageInfo[] {
			new AssistantPageInfo() { Widget=null, Index=-1, Title=L8n.LocalizedString("Key_UserAccount"), PageType=AssistantPageType.Intro, Complete=true },
			new AssistantPageInfo() { Widget=null, Index=-1, Title=L8n.LocalizedString("Key_Login"), PageType=AssistantPageType.Confirm, Complete=true },
			new AssistantPageInfo() { Widget=null, Index=-1, Title=L8n.LocalizedString("Key_AcctSetUp"), PageType=AssistantPageType.Confirm, Complete=true },
			new AssistantPageInfo() { Widget=null, Index=-1, Title=L8n.LocalizedString("Key_FirstStartHeader"), PageType=AssistantPageType.Summary, Complete=true },
		};
		
		NewAccount1Widget page1 = new NewAccount1Widget();
		NewAccount2Widget page2 = new NewAccount2Widget();
		NewAccount3Widget page3 = new NewAccount3Widget();
		FirstStartGuideWidget page4 = new FirstStartGuideWidget();
		
		pages[0].Widget = page1;
		pages[1].Widget = page2;
		pages[2].Widget = page3;
		pages[3].Widget = page4; 
		
		var assistant = new Assistant();
		assistant.WidthRequest = 420;
		assistant.HeightRequest = 400;
		assistant.Title = L8n.LocalizedString("Key_UserAccount");
		assistant.WindowPosition = WindowPosition.Center;
		assistant.Modal = true;
		
		for(int i = 0; i < pages.Length; i++)
		{
			// AppendPage returns the index the page received, and it is stored back into the page
			// info.
			pages[i].Index = assistant.AppendPage(pages[i].Widget);				
			assistant.SetPageTitle(pages[i].Widget, pages[i].Title);
			assistant.SetPageType(pages[i].Widget, pages[i].PageType);
			assistant.SetPageComplete(pages[i].Widget, pages[i].Complete);			
		}
		
		// If the user confirms the cancel, the assistant is destroyed and the whole process exits,
		// not just the assistant.
		assistant.Cancel += (object _s, EventArgs _e) => {
			Gtk.ResponseType resp = AppManager.Instance.ShowQuestion(L8n.LocalizedString("Key_ReallyCancel"), "WELVAVIA", null);
			if(resp == Gtk.ResponseType.Yes) {
				assistant.Destroy();
				Environment.Exit(0);
			}
		};
		
		assistant.Close += (object _s, EventArgs _e) => {
			assistant.Destroy();
		};
		
		// Apply runs when the user leaves the login page (1) or the account-setup page (2). If
		// local validation fails, the user sees the message and is sent back to page 0. Otherwise
		// the server checks run and, when all pass, CreateUserAccount is called and
		// AccountDataChanged is raised.
		assistant.Apply += (object _s, EventArgs _e) => {
			bool allCorrect = false;
			string message = string.Empty;
			// On the login page only the e-mail format and the password rules are checked. The
			// checks stop at the first failure, and its message is the one shown.
			if(assistant.CurrentPage == 1)
			{
				if(!Utilities.IsEmailAddress(page2.Email)) {
					message = L8n.LocalizedString("Key_InvalidEmailAddress");
				} else if(!Utilities.IsValidPassword(page2.Password)) {
					message = L8n.LocalizedString("Key_InvalidPassword");
				} else 	{
					allCorrect = true;
				}
			}
			else if(assistant.CurrentPage == 2)
			{
				// The setup page checks, in this order, the username, the e-mail format, that the
				// repeated e-mail matches, the password rules, and that the repeated password
				// matches. String.Compare against 0 requires an exact match.
				if(!Utilities.IsValidUserName(page3.Username)) {
					message = L8n.LocalizedString("Key_InvalidUserName");
				} else if(!Utilities.IsEmailAddress(page3.Email)) {
					message = L8n.LocalizedString("Key_InvalidEmailAddress");
				} else if(string.Compare(page3.Email, page3.EmailRepeat) != 0) {
					message = L8n.LocalizedString("Key_EmailAddressNotEqual");
				} else if(!Utilities.IsValidPassword(page3.Password)) {
					message = L8n.LocalizedString("Key_InvalidPassword");
				} else if(string.Compare(page3.Password, page3.PasswordRepeat) != 0) {
					message = L8n.LocalizedString("Key_FirstSecondPasswordsDiffer");
				} else {
					allCorrect = true;
				}
			}
			
			if(!allCorrect)
			{
				AppManager.Instance.ShowMessage(message, "WELVAVIA", false, (Gtk.Window)assistant.Toplevel);
				assistant.CurrentPage = 0; // Go back to NewAccount1Widget
				return;
			}
			
			// CurrentPage is still 1 or 2 here, because every failure above returns before this
			// point. The credentials therefore come from whichever page was just confirmed.
			string email		= assistant.CurrentPage == 1 ? page2.Email    : page3.Email;
			string password		= assistant.CurrentPage == 1 ? page2.Password : page3.Password;
			string username		= string.Empty;
			// createNew is the opposite of page1.IsNewAccount. When IsNewAccount is true, the
			// branch below checks that the e-mail is free and uses page3's username. When it is
			// false, the credentials are checked against an existing account.
			bool createNew		= ! page1.IsNewAccount;
			string peerName     = Utilities.GetDeviceName();
			bool deleteExisting = false;
			
			string errorMessage = string.Empty;
			
			allCorrect			= true;

			bool accountExists = AppManager.Instance.P2PProcessor.DoesUserExist(email);

			// The server check comes first, so an unreachable server is reported instead of a
			// missing-account or bad-password error.
			if(!AppManager.Instance.P2PProcessor.ServerAvailable)
			{
				allCorrect = false;
				errorMessage = L8n.LocalizedString("Key_ServerNotAvailable");					
			}
			// We want to add a new Account...
			else if(!createNew)
			{
				// Check if e-mail address already exists...
				if(accountExists)
				{
					allCorrect = false;
					errorMessage = L8n.LocalizedString("Key_EmailAlreadyExists");
				}
				else
				{
					// Create new Account...			
					username = page3.Username;
				}		
			}
			else
			{
				// Check if it is a valid account ...
				if(!AppManager.Instance.P2PProcessor.IsValidAccount(email, password))
				{
					allCorrect = false;
					errorMessage = L8n.LocalizedString("Key_IncorrectEmailPassword");					
				}				
				else
				{
					// It is a valid account - try to sign in ...
					
					List<string> deviceNames   = new List<string>();
					List<string> deviceMacs    = new List<string>();
				
					// Get missing information ...
					string accountInfo = AppManager.Instance.P2PProcessor.GetAccountInfo2(email, password);
					// An empty reply skips parsing. Username and the device lists then stay empty,
					// and no name conflict is detected.
					if(accountInfo.Length > 0)
					{
						// Parse account information ...
						XmlDocument xmlDocument = new XmlDocument();
						xmlDocument.LoadXml(accountInfo);
										
						foreach(XmlNode node in xmlDocument.DocumentElement.ChildNodes)
						{
							// When several USER nodes have a non-empty Name, the last one wins.
							if(node.Name == "USER" && node.Attributes.GetNamedItem("Name").Value.Length > 0)
							{
								username = node.Attributes.GetNamedItem("Name").Value;						
							}
							
							// Each DEVICE node adds exactly one entry to both lists, using an
							// empty string for a missing attribute. This keeps deviceNames[i] and
							// deviceMacs[i] describing the same device.
							if(node.Name == "DEVICE")
							{
								if(node.Attributes.GetNamedItem("Name") != null)
								{
									deviceNames.Add(node.Attributes.GetNamedItem("Name").Value); 
								}
								else
								{
									deviceNames.Add(string.Empty); 
								}							
								
								if(node.Attributes.GetNamedItem("MacAddress") != null)
								{
									deviceMacs.Add(node.Attributes.GetNamedItem("MacAddress").Value.ToLower());
								}
								else
								{
									deviceMacs.Add(string.Empty);
								}									
							}
						}
					}	
					
					if(!string.IsNullOrEmpty(username))
					{
						AppManager.Instance.P2PProcessor.SetSetting("UserName", username);
					}				
					
					// Device Name already exists?
					if(deviceNames.Contains(peerName))
					{
						bool isSameDevice = false;
						
						for(int i = 0; i < deviceNames.Count && !isSameDevice; i++)
						{
							// A device counts as this machine only if both its name and its MAC
							// address match. A name match alone means another machine already uses
							// that name.
							if(deviceNames[i] == peerName && deviceMacs[i] == Utilities.GetMacAddress())
							{
								isSameDevice = true;
							}
						}		
						
						// Only for a matching device is the user asked whether to replace the
						// existing registration. Answering Yes sets deleteExisting, and the
						// current device name is kept.
						if(isSameDevice)
						{
							string question = L8n.LocalizedString("Key_AccountComputerNameAlreadyExists1");
							question = question.Replace("#PeerName#", peerName);
							question = question.Replace("#quot#", "'");
							question += " ";
							question += L8n.LocalizedString("Key_AccountComputerNameAlreadyExists2");
							Gtk.ResponseType resp = AppManager.Instance.ShowQuestion(question, "WELVAVIA", null);
							if(resp == Gtk.ResponseType.Yes) {
								deleteExisting = true;
							}
						}		
						
						// We are not the same device, so generate a new one ...
						if(!deleteExisting)
						{
							// A suffix counter is added to the machine name until the name is no
							// longer registered. Example: with "box" and "box1" taken and
							// MachineName "box", "box1" is tried and rejected, then "box2" is
							// chosen.
							int counter = 1;
							while(deviceNames.Contains(peerName))
							{
								peerName = System.Environment.MachineName + counter.ToString();
								counter++;
							}
						}
					}	
				}
			} 
			
			// Device not registered yet and previous checks succeeded ... 
			if(allCorrect)
			{
				// This runs only when every earlier check passed. If it fails, the server's
				// ErrorDescription is added to the message in quotes.
				if(!AppManager.Instance.P2PProcessor.CreateUserAccount(email, username, peerName, password, createNew, deleteExisting))
				{
					allCorrect = false;
					errorMessage = L8n.LocalizedString("Key_FailedToRegisterNewUser");	
					errorMessage += " '" + AppManager.Instance.P2PProcessor.ErrorDescription + "'";						
				}
				else
				{
					AppManager.Instance.SavePeerInfo(!createNew, username, email);
				}
			}			
			
			if(!allCorrect)
			{
				AppManager.Instance.ShowMessage(errorMessage, "WELVAVIA", false, (Gtk.Window)assistant.Toplevel);				
				assistant.CurrentPage = 0; // Go back to NewAccount1Widget
			}
			else
			{
				AppManager.Instance.RaiseEventAccountDataChanged();
			}
		};
		
		// Page 0 skips ahead either to setup (2) when IsNewAccount is true or to login (1)
		// otherwise. Both of those go to the summary (3), so only one of pages 1 and 2 is visited.
		// Returning -1 from the summary ends forward navigation.
		assistant.ForwardPageFunc = new AssistantPageFunc((currentPage) => {
			int nextPage = 0;
			switch(currentPage) {
				case 0:
					nextPage = page1.IsNewAccount ? 2 : 1;
					break;
				case 1:
					nextPage = 3;
					break;
				case 2:
					nextPage = 3;
					break;
				default:				
					nextPage = -1;
					break;
			}
		    return nextPage;
		});
		
		assistant.Prepare += delegate(object o, PrepareArgs args) {
		};		
		
		assistant.ShowAll();
	}	
	
	/// <summary>
	/// Builds the edition text: "Trial: " when the license is a trial, plus the name from the first
	/// flag in the chain that is true. The license description is added on a new line when it is
	/// present. Example: trial plus business with description "X" gives "Trial: Business
	/// Edition\nX". The widget is always updated through Application.Invoke, whichever thread calls
	/// this method.
	/// </summary>
	private void DisplayCurrentEdition()
	{
		string additionalInformation = string.Empty;
		if(AppManager.Instance.License.IsTrial) {
			additionalInformation = "Trial: ";
		}
		
		if(AppManager.Instance.License.IsBusiness) {
			additionalInformation += "Business Edition"; 
		} else if(AppManager.Instance.License.IsManager) {
			additionalInformation += "Manager Edition";
		} else if(AppManager.Instance.License.IsPersonal) {
			additionalInformation += "Personal Edition"; 
		} else if(AppManager.Instance.License.IsFileSharing) {
			additionalInformation += "Filesharing Edition";
		} else if(AppManager.Instance.License.IsFree) {
			additionalInformation += "Free Edition"; 
		} else if(AppManager.Instance.License.IsChip) {
			additionalInformation += "CHIP Edition";
		} else if(AppManager.Instance.License.IsCt) {
			additionalInformation += "c't Edition"; 
		} else if(AppManager.Instance.License.IsCtKoll) {
			additionalInformation += "c't Kollaboration Edition";
		} else if(AppManager.Instance.License.IsComputerHoy) {
			additionalInformation += "Edición Computer Hoy"; 
		} else if(AppManager.Instance.License.IsPCPraxis) {
			additionalInformation += "PC Praxis Edition";
		}	
		
		string edition = additionalInformation;
		if(!string.IsNullOrEmpty(AppManager.Instance.License.Description)) {
			edition = edition + "\n" + AppManager.Instance.License.Description;
		}
		
		Application.Invoke(delegate {
			syncFoldersWidget.Edition = edition;
		});		
	}		

	/// <summary>
	/// Runs on a thread-pool thread. RefreshStatusBar reads the speeds there and posts only the
	/// label update to the GTK main loop.
	/// </summary>
	private void UITimerCallback(object o)
	{
		RefreshStatusBar();
	}
	
	private void RefreshStatusBar()
	{
		// While disconnected the label is not touched, so it keeps the last speeds it showed.
		if(!AppManager.Instance.P2PConnected)
			return;
		
		// The raw value divided by 1000 is shown as kB/s. Above 999.999 it is divided again and
		// shown as MB/s. Example: 1,500,000 gives 1500.0, which becomes 1.5 and is shown as "1.5
		// MB/s". 2,345 gives "2.3 kB/s".
		double upSpeed = AppManager.Instance.P2PProcessor.UploadSpeed / 1000.0;
		string scaleUnitUp = " kB/s";
		if(upSpeed > 999.999) {
			upSpeed /= 1000.0;
			scaleUnitUp = " MB/s";
		}
		
		double downSpeed = AppManager.Instance.P2PProcessor.DownloadSpeed / 1000.0;
		string scaleUnitDown = " kB/s";
		if(downSpeed > 999.999) {
			downSpeed /= 1000.0;
			scaleUnitDown = " MB/s";
		}			
		
		Application.Invoke(delegate {
			string upload =  string.Format("{0:0.0}", upSpeed) + scaleUnitUp;
			string download =  string.Format("{0:0.0}", downSpeed) + scaleUnitDown;

			labelTransferSpeed.UseMarkup = true;
			// &#8595; (down arrow) marks the download speed and &#8593; (up arrow) marks the
			// upload speed. Each speed has one decimal place.
			labelTransferSpeed.Markup = 
				string.Format("<span size=\"10000\">&#8595; {0} &#8593; {1}</span>", download, upload);		
		});		
	}	 
	
	protected void OnLicenseInformationActionActivated (object sender, EventArgs e)
	{
		MainClass.ShowLicense();
	}

	protected void OnBuyNowActionActivated (object sender, EventArgs e)
	{
		// Opens the localized purchase URL with whatever handler xdg-open picks, without waiting
		// for it.
		Process.Start("xdg-open", L8n.LocalizedString("Key_URLLicenceInfoButtonBuy"));		
	}
	
	protected void OnTransferStatusActionActivated (object sender, EventArgs e)
	{
		// The dialog is only repositioned and shown when it is hidden, so a second click does
		// nothing while it is open.
		if(!transferStatusDialog.Visible)
		{
			transferStatusDialog.RestoreWindowPosition();
			transferStatusDialog.Show();
		}
	}

	protected void OnReportAProblemActionActivated (object sender, EventArgs e)
	{
		// The subject joins the peer name and the current date. The body adds diagnostic lines
		// below a placeholder line where the user describes the problem.
		string subject = "WELVAVIA.Linux Problem Report - " + 
			AppManager.Instance.ThisPeer.PeerName + " - " + WELVAVIA.X.Utilities.DateToString(DateTime.Now);
		
		var builder = new StringBuilder();
		builder.AppendLine(L8n.LocalizedString("Key_DescribeProblemHere"));
		builder.AppendLine(string.Empty);
		builder.AppendLine("-----------------------------------------------------------------------------------------");
		builder.AppendFormat("Product name: {0}\r\n", "WELVAVIA");
		builder.AppendFormat("Application version: {0}\r\n", Assembly.GetExecutingAssembly().GetName().Version);
	    builder.AppendFormat("Application architecture: {0}\r\n", Assembly.GetExecutingAssembly().GetName().ProcessorArchitecture);	
		builder.AppendFormat("OS version: {0}\r\n", Environment.OSVersion);
		builder.AppendFormat("Account: {0}\r\n", AppManager.Instance.ThisPeer.EmailAddress);
		builder.AppendFormat("User name: {0}\r\n", AppManager.Instance.ThisPeer.UserName);
		builder.AppendFormat("Peer name: {0}\r\n", AppManager.Instance.ThisPeer.PeerName);
		builder.AppendFormat("Connection type: {0}\r\n", AppManager.Instance.GetCurrConnTypeAsString());
		builder.AppendFormat("Connection status: {0}\r\n", AppManager.Instance.GetConnectionStatus());
		builder.AppendFormat("Active language: {0}\r\n", AppManager.Instance.GetActiveLanguageShort());
		builder.AppendLine("-----------------------------------------------------------------------------------------");								
		
		string body = builder.ToString();
		
		string url = string.Format("mailto:{0}?subject={1}&body={2}",
			"support@vendor.example",
			subject,
			body);
		
    	// The whole mailto string, including subject and body, is escaped in one pass before it is
    	// handed to xdg-open, which opens the default mail client.
    	url = Uri.EscapeUriString(url);
		
		var p = Process.Start("xdg-open", url);				
	}
	
	/// <summary>
	/// Only copies the window's position and size into IniData. It is called from Hide,
	/// OnDeleteEvent and OnQuitActionActivated, so the values are current before the window
	/// disappears or the process exits.
	/// </summary>
	public void SaveWindowPosition()
	{
		int x, y;
		this.GetPosition(out x, out y);
		int width, height;
		this.GetSize(out width, out height);		
		
		AppManager.Instance.IniData.MainWindowPosX 		= x;
		AppManager.Instance.IniData.MainWindowPosY 		= y;
		AppManager.Instance.IniData.MainWindowWidth 	= width;
		AppManager.Instance.IniData.MainWindowHeight 	= height;		
	}

	/// <summary>
	/// A width or height of -1 in IniData means no geometry was stored. The window then keeps the
	/// 450x450 centered defaults from Build. The size is applied before the window is moved.
	/// </summary>
	public void RestoreWindowPosition()
	{
		int x = AppManager.Instance.IniData.MainWindowPosX;
		int y = AppManager.Instance.IniData.MainWindowPosY;
		int width  = AppManager.Instance.IniData.MainWindowWidth;
		int height = AppManager.Instance.IniData.MainWindowHeight;

		if(width == -1 || height == -1)
		   return;
		   
		Resize(width, height);
		Move(x, y);
	}	
	
	/// <summary>
	/// Creates the actions and menu, builds a three-row layout (menu bar at 0, content alignment at
	/// 1, status bar at 2), shows the window, and only then connects the action handlers.
	/// </summary>
	protected virtual void Build()
	{
		Stetic.Gui.Initialize(this);
		
		// Actions
		UIManager = new Gtk.UIManager();
		Gtk.ActionGroup actionGroup = new Gtk.ActionGroup("Default");
		FileAction = new Gtk.Action("FileAction", Mono.Unix.Catalog.GetString("File"), null, null);
		FileAction.ShortLabel = Mono.Unix.Catalog.GetString("File");
		actionGroup.Add(FileAction, null);
		quitAction = new Gtk.Action("quitAction", Mono.Unix.Catalog.GetString("_Quit"), null, "gtk-quit");
		quitAction.ShortLabel = Mono.Unix.Catalog.GetString("_Quit");
		actionGroup.Add(quitAction, null);
		ToolsAction = new Gtk.Action("ToolsAction", Mono.Unix.Catalog.GetString("Tools"), null, null);
		ToolsAction.ShortLabel = Mono.Unix.Catalog.GetString("Tools");
		actionGroup.Add(ToolsAction, null);
		preferencesAction = new Gtk.Action("preferencesAction", Mono.Unix.Catalog.GetString("_Preferences"), null, "gtk-preferences");
		preferencesAction.ShortLabel = Mono.Unix.Catalog.GetString("_Preferences");
		actionGroup.Add(preferencesAction, null);
		HelpAction = new Gtk.Action("HelpAction", Mono.Unix.Catalog.GetString("Help"), null, null);
		HelpAction.ShortLabel = Mono.Unix.Catalog.GetString("Help");
		actionGroup.Add(HelpAction, null);
		helpAction = new Gtk.Action("helpAction", Mono.Unix.Catalog.GetString("_Help"), null, "gtk-help");
		helpAction.ShortLabel = Mono.Unix.Catalog.GetString("_Help");
		actionGroup.Add(helpAction, null);
		BuyNowAction = new Gtk.Action("BuyNowAction", Mono.Unix.Catalog.GetString("Buy now"), null, null);
		BuyNowAction.ShortLabel = Mono.Unix.Catalog.GetString("Buy now");
		actionGroup.Add(BuyNowAction, null);
		LicenseInformationAction = new Gtk.Action("LicenseInformationAction", Mono.Unix.Catalog.GetString("License information"), null, null);
		LicenseInformationAction.ShortLabel = Mono.Unix.Catalog.GetString("License information");
		actionGroup.Add(LicenseInformationAction, null);
		ReportAProblemAction = new Gtk.Action("ReportAProblemAction", Mono.Unix.Catalog.GetString("Report a problem"), null, null);
		ReportAProblemAction.ShortLabel = Mono.Unix.Catalog.GetString("Report a problem");
		actionGroup.Add(ReportAProblemAction, null);
		dialogInfoAction = new Gtk.Action("dialogInfoAction", Mono.Unix.Catalog.GetString("About WELVAVIA"), null, "gtk-dialog-info");
		dialogInfoAction.ShortLabel = Mono.Unix.Catalog.GetString("About WELVAVIA");
		actionGroup.Add(dialogInfoAction, null);
		// NewAccountAction is added to the group but has no entry in the menu XML below. Its
		// handler is reached through ShowNewAccountAssistant or its Activated event.
		NewAccountAction = new Gtk.Action("NewAccountAction", Mono.Unix.Catalog.GetString("New account"), null, null);
		NewAccountAction.ShortLabel = Mono.Unix.Catalog.GetString("New account");
		actionGroup.Add(NewAccountAction, null);
		TransferStatusAction = new Gtk.Action("TransferStatusAction", Mono.Unix.Catalog.GetString("Transfer Status"), null, null);
		TransferStatusAction.ShortLabel = Mono.Unix.Catalog.GetString("Transfer Status");
		actionGroup.Add(TransferStatusAction, null);
		UIManager.InsertActionGroup(actionGroup, 0);
		AddAccelGroup(UIManager.AccelGroup);
		
		// Window
		Name = "MainWindow";
		Title = Mono.Unix.Catalog.GetString("WELVAVIA");
		Icon = Gdk.Pixbuf.LoadFromResource("WELVAVIA.Linux.Resources.Syncing.ico");
		WindowPosition = WindowPosition.Center;
		DefaultWidth = 450;
		DefaultHeight = 450;
		
		vbox1 = new Gtk.VBox();
		vbox1.Name = "vbox1";
		vbox1.Spacing = 6;
		
		// Menu bar
		UIManager.AddUiFromString(
			"<ui><menubar name='menubar'>" +
			"<menu name='FileAction' action='FileAction'><menuitem name='quitAction' action='quitAction'/></menu>" +
			"<menu name='ToolsAction' action='ToolsAction'><menuitem name='TransferStatusAction' action='TransferStatusAction'/><separator/><menuitem name='preferencesAction' action='preferencesAction'/></menu>" +
			"<menu name='HelpAction' action='HelpAction'><menuitem name='helpAction' action='helpAction'/><separator/><menuitem name='BuyNowAction' action='BuyNowAction'/><menuitem name='LicenseInformationAction' action='LicenseInformationAction'/><menuitem name='ReportAProblemAction' action='ReportAProblemAction'/><separator/><menuitem name='dialogInfoAction' action='dialogInfoAction'/></menu>" +
			"</menubar></ui>");
		menubar = (Gtk.MenuBar)UIManager.GetWidget("/menubar");
		menubar.Name = "menubar";
		vbox1.Add(menubar);
		Gtk.Box.BoxChild menubarChild = (Gtk.Box.BoxChild)vbox1[menubar];
		menubarChild.Position = 0;
		// Expand and Fill set to false keep the menu bar at its natural height, leaving the extra
		// space to the content row.
		menubarChild.Expand = false;
		menubarChild.Fill = false;
		
		// Content area
		alignmentWidget = new Gtk.Alignment(0.5F, 0.5F, 1F, 1F);
		alignmentWidget.Name = "alignmentWidget";
		alignmentWidget.LeftPadding = 5;
		alignmentWidget.RightPadding = 5;
		
		vboxAlignment = new Gtk.VBox();
		vboxAlignment.Name = "vboxAlignment";
		vboxAlignment.Spacing = 6;
		
		// This is the default view in vboxAlignment. ReplaceWidget later swaps it with
		// detailsWidget in the same slot.
		syncFoldersWidget = new SyncFoldersWidget();
		syncFoldersWidget.Events = Gdk.EventMask.ButtonPressMask;
		syncFoldersWidget.Name = "syncFoldersWidget";
		vboxAlignment.Add(syncFoldersWidget);
		Gtk.Box.BoxChild syncFoldersChild = (Gtk.Box.BoxChild)vboxAlignment[syncFoldersWidget];
		syncFoldersChild.Position = 0;
		alignmentWidget.Add(vboxAlignment);
		vbox1.Add(alignmentWidget);
		Gtk.Box.BoxChild alignmentChild = (Gtk.Box.BoxChild)vbox1[alignmentWidget];
		alignmentChild.Position = 1;
		
		// Status bar
		statusbar = new Gtk.Statusbar();
		statusbar.Name = "statusbar";
		statusbar.Spacing = 6;
		statusbar.BorderWidth = 3;
		
		labelDeviceName = new Gtk.Label();
		labelDeviceName.Name = "labelDeviceName";
		labelDeviceName.Xalign = 1F;
		statusbar.Add(labelDeviceName);
		Gtk.Box.BoxChild deviceNameChild = (Gtk.Box.BoxChild)statusbar[labelDeviceName];
		deviceNameChild.Position = 1;
		deviceNameChild.Expand = false;
		deviceNameChild.Fill = false;
		
		labelTransferSpeed = new Gtk.Label();
		labelTransferSpeed.WidthRequest = 140;
		labelTransferSpeed.Name = "labelTransferSpeed";
		labelTransferSpeed.Xalign = 0F;
		// This is the placeholder markup shown until RefreshStatusBar writes the first real
		// speeds.
		labelTransferSpeed.LabelProp = Mono.Unix.Catalog.GetString("<span size=\"10000\">↓ 0.0 KB/s ↑ 0.0 KB/s</span>");
		labelTransferSpeed.UseMarkup = true;
		statusbar.Add(labelTransferSpeed);
		Gtk.Box.BoxChild transferSpeedChild = (Gtk.Box.BoxChild)statusbar[labelTransferSpeed];
		transferSpeedChild.Position = 2;
		transferSpeedChild.Expand = false;
		transferSpeedChild.Fill = false;
		
		vbox1.Add(statusbar);
		Gtk.Box.BoxChild statusbarChild = (Gtk.Box.BoxChild)vbox1[statusbar];
		statusbarChild.Position = 2;
		statusbarChild.Expand = false;
		
		Add(vbox1);
		// ShowAll is applied to the child tree, because newly created widgets are hidden until
		// they are shown.
		if(Child != null) {
			Child.ShowAll();
		}
		Show();
		
		DeleteEvent += new DeleteEventHandler(OnDeleteEvent);
		quitAction.Activated += new EventHandler(OnQuitActionActivated);
		preferencesAction.Activated += new EventHandler(OnPreferencesActionActivated);
		BuyNowAction.Activated += new EventHandler(OnBuyNowActionActivated);
		LicenseInformationAction.Activated += new EventHandler(OnLicenseInformationActionActivated);
		ReportAProblemAction.Activated += new EventHandler(OnReportAProblemActionActivated);
		dialogInfoAction.Activated += new EventHandler(OnDialogInfoActionActivated);
		NewAccountAction.Activated += new EventHandler(OnNewAccountActionActivated);
		TransferStatusAction.Activated += new EventHandler(OnTransferStatusActionActivated);
	}
}
