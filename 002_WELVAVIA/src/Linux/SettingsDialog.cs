/*
 * Builds a modal, tabbed GTK settings dialog, fills its controls from AppManager's string settings
 * (P2PProcessor.Settings) and typed IniData, and writes the editable ones back when OK is clicked.
 * The constructor runs Build to create and wire the widgets, Translate to localize the captions,
 * SetValues to load the values, UpdateControls to set which manual-proxy fields are editable, and
 * CreateDeviceList to show this account's devices. The public properties read and write the
 * widgets directly, so while the dialog is open the widgets hold the only copy of each value. A
 * language change, a device removal and an account removal take effect at once through AppManager,
 * without waiting for OK.
 */
using System;
using System.Collections;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// Derives from Gtk.Dialog, so Build puts the notebook into the inherited VBox and the Cancel
	/// and OK buttons into the inherited ActionArea.
	/// </summary>
	public class SettingsDialog : Gtk.Dialog
	{
		/// <summary>
		/// Holds the DeviceTableItem objects for this account's devices. GetDevices creates it on
		/// its first call and afterwards only clears and refills it, so every refresh uses the same
		/// instance and the same Items list.
		/// </summary>
		private DeviceTableDataSource _deviceDataSource = null;
		/// <summary>
		/// Model behind treeviewDevices. Its single column stores whole DeviceTableItem objects
		/// rather than strings, and RenderDevice reads column 0 to draw each row. CreateDeviceList
		/// creates it, so it is null before that call.
		/// </summary>
		private Gtk.ListStore _deviceListStore = null;
		
		/// <summary>
		/// Widget fields, all assigned in Build. The numbered boxes and labels are layout
		/// containers or empty spacer labels. The named controls are the ones that Translate,
		/// SetValues, the properties and the event handlers read or write.
		/// </summary>
		private Gtk.Notebook notebookSettings;
		private Gtk.VBox vbox3;
		private Gtk.HBox hbox1;
		private Gtk.Label labelEmail;
		private Gtk.Entry entryEmail;
		private Gtk.HBox hbox2;
		private Gtk.Label labelName;
		private Gtk.Entry entryUserName;
		private Gtk.HBox hbox3;
		private Gtk.Label labelUserPeers;
		private Gtk.ScrolledWindow GtkScrolledWindow;
		private Gtk.TreeView treeviewDevices;
		private Gtk.HBox hbox4;
		private Gtk.Label label9;
		private Gtk.Button buttonDeleteDevice;
		private Gtk.HBox hbox5;
		private Gtk.Label label10;
		private Gtk.Button buttonDeleteAccount;
		private Gtk.HBox hbox6;
		private Gtk.Label labelServerPort;
		private Gtk.Entry entryServerName;
		private Gtk.Entry entryServerPort;
		private Gtk.HBox hbox7;
		private Gtk.Label labelLocalPort;
		private Gtk.Entry entryLocalPort;
		private Gtk.CheckButton checkbuttonTryAltPorts;
		private Gtk.Label labelAccountTab;
		private Gtk.VBox vbox4;
		private Gtk.HBox hbox8;
		private Gtk.Label labelLanguage;
		private Gtk.ComboBox comboboxLanguage;
		private Gtk.CheckButton checkbuttonSearchUpdates;
		private Gtk.CheckButton checkbuttonRunOnSystemStart;
		private Gtk.CheckButton checkbuttonStoreAndForward;
		private Gtk.HBox hbox9;
		private Gtk.Label label17;
		private Gtk.Label labelStoreAndForwardDescription;
		private Gtk.HBox hbox10;
		private Gtk.Entry entryNumberDownloadConnections;
		private Gtk.Label labelNumberDownloadConnections;
		private Gtk.HBox hbox11;
		private Gtk.Label label20;
		private Gtk.Label labelNumberDownloadsDescription;
		private Gtk.CheckButton checkbuttonOptimizeDatabase;
		private Gtk.Label labelGeneralTab;
		private Gtk.VBox vbox7;
		private Gtk.HBox hbox15;
		private Gtk.Label labelConnectionType;
		private Gtk.Label labelConnectionTypeValue;
		private Gtk.Frame frame1;
		private Gtk.Alignment GtkAlignment2;
		private Gtk.VBox vbox8;
		private Gtk.CheckButton checkbuttonProxyAuto;
		private Gtk.HBox hbox17;
		private Gtk.Label labelAutoProxyServerName;
		private Gtk.Entry entryProxyServerAuto;
		private Gtk.HBox hbox18;
		private Gtk.Label labelAutoProxyServerPort;
		private Gtk.Entry entryProxyPortAuto;
		private Gtk.HBox hbox19;
		private Gtk.Label labelAutoProxyServerType;
		private Gtk.ComboBox comboboxProxyTypeAuto;
		private Gtk.Label labelAutoProxySettings;
		private Gtk.Frame frame2;
		private Gtk.Alignment GtkAlignment3;
		private Gtk.VBox vbox9;
		private Gtk.CheckButton checkbuttonProxyManual;
		private Gtk.HBox hbox20;
		private Gtk.Label labelManualProxyServerName;
		private Gtk.Entry entryProxyServerManual;
		private Gtk.HBox hbox21;
		private Gtk.Label labelManualProxyServerPort;
		private Gtk.Entry entryProxyPortManual;
		private Gtk.HBox hbox22;
		private Gtk.Label labelManualProxyServerType;
		private Gtk.ComboBox comboboxProxyTypeManual;
		private Gtk.Label labelManualProxySettings;
		private Gtk.Label labelConnectionTab;
		private Gtk.VBox vbox5;
		private Gtk.CheckButton checkbuttonShowPopupOnChanges;
		private Gtk.CheckButton checkbuttonDisableTeamFunctions;
		private Gtk.CheckButton checkbuttonAllowRemovableDrives;
		private Gtk.Label labelSyncFoldersTab;
		private Gtk.VBox vbox6;
		private Gtk.Table table1;
		private Gtk.ComboBox comboboxLogLevel;
		private Gtk.ComboBox comboboxMaxLogfileSize;
		private Gtk.ComboBox comboboxTotalLogSize;
		private Gtk.Label labelLogLevel;
		private Gtk.Label labelMaxFilesize;
		private Gtk.Label labelTotalLogSize;
		private Gtk.Label labelLoggingTab;
		private Gtk.Button buttonCancel;
		private Gtk.Button buttonOk;
		
        /// <summary>
        /// The order of these calls matters. Build must create the widgets before anything touches
        /// them. SetValues must run before UpdateControls so that the manual-proxy fields'
        /// sensitivity follows the loaded ManualProxy flag. CreateDeviceList needs the tree view
        /// that Build made. Build also shows the dialog, so it is already visible while the values
        /// load.
        /// </summary>
        public SettingsDialog()
		{
			Build();
			
			Translate();
			SetValues();
			UpdateControls();
			CreateDeviceList();
			
			// event handler for language change, let go of when the dialog is destroyed
			Action translate = delegate {  
            	  // Gtk.Application.Invoke queues Translate on the GTK main loop, so the labels
            	  // are changed there whichever thread raises LanguageChanged.
            	  Gtk.Application.Invoke (delegate(object sender, EventArgs e) {
            	  Translate();
				});
				
			};
			// The handler is kept in a local so that the Destroyed handler below can remove the
			// very same delegate instance. Removing a newly written lambda would not match it, and
			// the AppManager singleton would then keep a reference to the dialog and go on calling
			// Translate on destroyed widgets.
			AppManager.Instance.LanguageChanged += translate;
			this.Destroyed += delegate { AppManager.Instance.LanguageChanged -= translate; };
			
		}
		
		/// <summary>
		/// Email, UserName, ServerName and ServerPort have setters only. Build makes their entries
		/// insensitive and OnButtonOkClicked never reads them, so they only show the values
		/// SetValues loads.
		/// </summary>
		public string Email
		{
			set
			{
				entryEmail.Text = value;
			}
		}
		
		public string UserName
		{
			set
			{
				entryUserName.Text = value;
			}
		}
		
		public string ServerName
		{
			set
			{
				entryServerName.Text = value;
			}
		}
		
		public string ServerPort
		{
			set
			{
				entryServerPort.Text = value;
			}
		}
		
		/// <summary>
		/// This property and the ones after it wrap a widget with no cached copy, so a getter
		/// returns whatever the user has changed so far. Setting a check button's Active to a new
		/// value emits Toggled, and setting a combo's Active to a new index emits Changed, which
		/// fires whatever handler Build has wired.
		/// </summary>
		public string LocalPort
		{
			get
			{
				return entryLocalPort.Text;
			}
			set
			{
				entryLocalPort.Text = value;
			}
		}
		
		public bool TryAltPorts
		{
			get
			{
				return checkbuttonTryAltPorts.Active;
			}
			set
			{
				checkbuttonTryAltPorts.Active = value;
			}
		}
		
		/// <summary>
		/// Index into comboboxLanguage: 0 is English and 1 is German. This is the order in which
		/// Build appends the items and the order GetIndexForLanguage and GetLanguageForIndex
		/// assume.
		/// </summary>
		public int Language
		{
			get
			{
				return comboboxLanguage.Active;
			}
			set
			{
				comboboxLanguage.Active = value;
			}
		}
		
		public bool SearchForUpdates
		{
			get
			{
				return checkbuttonSearchUpdates.Active;
			}
			set
			{
				checkbuttonSearchUpdates.Active = value;
			}
		}
		
		public bool RunAtStartup
		{
			get
			{
				return checkbuttonRunOnSystemStart.Active;
			}
			set
			{
				checkbuttonRunOnSystemStart.Active = value;
			}
		}
		
		public bool StoreAndForwardEnabled
		{
			get
			{
				return checkbuttonStoreAndForward.Active;
			}
			set
			{
				checkbuttonStoreAndForward.Active = value;
			}
		}
		
		/// <summary>
		/// Kept as text. SetValues puts in the stored string unchanged, or "5" when nothing is
		/// stored, and OnButtonOkClicked saves whatever text the entry holds, without checking that
		/// it is a number.
		/// </summary>
		public string NumberDownloadConnections
		{
			get
			{
				return entryNumberDownloadConnections.Text;
			}
			set
			{
				entryNumberDownloadConnections.Text = value;
			}
		}
		
		public bool OptimizeDatabase
		{
			get
			{
				return checkbuttonOptimizeDatabase.Active;
			}
			set
			{
				checkbuttonOptimizeDatabase.Active = value;
			}
		}
		
		/// <summary>
		/// AutoProxy and ManualProxy are separate check buttons. Nothing here makes them exclusive,
		/// and OnButtonOkClicked saves both flags independently.
		/// </summary>
		public bool AutoProxy
		{
			get
			{
				return checkbuttonProxyAuto.Active;
			}
			set
			{
				checkbuttonProxyAuto.Active = value;
			}
		}
		
		public bool ManualProxy
		{
			get
			{
				return checkbuttonProxyManual.Active;
			}
			set
			{
				checkbuttonProxyManual.Active = value;
			}
		}
		
		/// <summary>
		/// The automatic-proxy entries and combo are insensitive from Build, and UpdateControls
		/// never enables them. These values therefore only show what SetValues found, and
		/// OnButtonOkClicked saves none of them.
		/// </summary>
		public string AutoProxyName
		{
			get
			{
				return entryProxyServerAuto.Text;
			}
			set
			{
				entryProxyServerAuto.Text = value;
			}
		}
		
		public string ManualProxyName
		{
			get
			{
				return entryProxyServerManual.Text;
			}
			set
			{
				entryProxyServerManual.Text = value;
			}
		}
		
		public string AutoProxyPort
		{
			get
			{
				return entryProxyPortAuto.Text;
			}
			set
			{
				entryProxyPortAuto.Text = value;
			}
		}
		
		public string ManualProxyPort
		{
			get
			{
				return entryProxyPortManual.Text;
			}
			set
			{
				entryProxyPortManual.Text = value;
			}
		}
		
		/// <summary>
		/// Proxy type indexes follow the combo order from Build: 0 is HTTP and 1 is SOCKS5. The
		/// same mapping holds for ManualProxyType.
		/// </summary>
		public int AutoProxyType
		{
			get
			{
				return comboboxProxyTypeAuto.Active;
			}
			set
			{
				comboboxProxyTypeAuto.Active = value;
			}
		}
		
		public int ManualProxyType
		{
			get
			{
				return comboboxProxyTypeManual.Active;
			}
			set
			{
				comboboxProxyTypeManual.Active = value;
			}
		}
		
		public bool ShowPopupOnChanges
		{
			get
			{
				return checkbuttonShowPopupOnChanges.Active;
			}
			set
			{
				checkbuttonShowPopupOnChanges.Active = value;
			}
		}
		
		public bool DisableTeamFunctions
		{
			get
			{
				return checkbuttonDisableTeamFunctions.Active;
			}
			set
			{
				checkbuttonDisableTeamFunctions.Active = value;
			}
		}
		
		public bool AllowRemovableDrives
		{
			get
			{
				return checkbuttonAllowRemovableDrives.Active;
			}
			set
			{
				checkbuttonAllowRemovableDrives.Active = value;
			}
		}
		
		/// <summary>
		/// Combo index, not the level itself. Indexes 0 to 2 stand for levels 1 to 3, and SetValues
		/// and OnButtonOkClicked each shift the value by one.
		/// </summary>
		public int LogLevel
		{
			get
			{
				return comboboxLogLevel.Active;
			}
			set
			{
				comboboxLogLevel.Active = value;
			}
		}
		
		/// <summary>
		/// Indexes 0 to 9 stand for 1 to 10, the sizes in MB shown by the label in Build. It is
		/// converted with the same shift by one as LogLevel.
		/// </summary>
		public int MaxLogfileSize
		{
			get
			{
				return comboboxMaxLogfileSize.Active;
			}
			set
			{
				comboboxMaxLogfileSize.Active = value;
			}
		}
		
		/// <summary>
		/// Index into the list 5, 10, 15, 20, 25, 30. SetValues sets it through Array.IndexOf,
		/// while OnButtonOkClicked does not use this property and parses the combo's text instead.
		/// </summary>
		public int TotalLogSize
		{
			get
			{
				return comboboxTotalLogSize.Active;
			}
			set
			{
				comboboxTotalLogSize.Active  = value;
			}
		}
		
		/// <summary>
		/// Replaces the captions that Build set with L8n strings for the current language. It runs
		/// once from the constructor and again on the main loop each time AppManager raises
		/// LanguageChanged, so every assignment in it has to be safe to repeat.
		/// </summary>
		private void Translate()
		{
			this.Title = L8n.LocalizedString("Key_Options");
			labelAccountTab.Text = L8n.LocalizedString("Key_Account");
			labelGeneralTab.Text = L8n.LocalizedString("Key_GeneralSettings");
			labelConnectionTab.Text = L8n.LocalizedString("Key_Connection");
			labelSyncFoldersTab.Text = L8n.LocalizedString("Key_FileSharing");
			labelLoggingTab.Text = L8n.LocalizedString("Key_Logging");
			// account
			labelEmail.Text = L8n.LocalizedString("Key_Email");
			labelName.Text = L8n.LocalizedString("Key_Name");
			labelUserPeers.Text = L8n.LocalizedString("Key_UsersPeers");
			buttonDeleteDevice.Label = L8n.LocalizedString("Key_RemoveSelectedPeer");
			buttonDeleteAccount.Label = L8n.LocalizedString("Key_DeleteAccountFromComputer");
			labelServerPort.Text = L8n.LocalizedString("Key_ServerPort");
			labelLocalPort.Text = L8n.LocalizedString("Key_LocalPort");
			checkbuttonTryAltPorts.Label = L8n.LocalizedString("Key_AutoChangePort");
			// general tab
			labelLanguage.Text = L8n.LocalizedString("Key_Language");
			checkbuttonSearchUpdates.Label = L8n.LocalizedString("Key_AutomaticUpdates");
			checkbuttonRunOnSystemStart.Label = L8n.LocalizedString("Key_StartAtSystemStartup");
			checkbuttonStoreAndForward.Label = L8n.LocalizedString("Key_StoreAndForward");
			// With UseMarkup on, the localized text is wrapped in a Pango span. Its size is given
			// in 1024ths of a point, so 9000 gives about 8.8 pt, smaller than the surrounding
			// text.
			this.labelStoreAndForwardDescription.UseMarkup = true;
			labelStoreAndForwardDescription.Markup = string.Format("<span size=\"9000\">{0}</span>", 
			                               L8n.LocalizedString("Key_StoreAndForwardExplain")); 
			labelNumberDownloadConnections.Text = L8n.LocalizedString("Key_OptionsGeneralConnection1");
			this.labelNumberDownloadsDescription.UseMarkup = true;
			labelNumberDownloadsDescription.Markup = string.Format("<span size=\"9000\">{0}</span>", 
			                               L8n.LocalizedString("Key_OptionsGeneralConnection2")); 
			
			checkbuttonOptimizeDatabase.Label = L8n.LocalizedString("Key_CompressDatabaseOnNextStartup");
			// connection tab
			this.labelConnectionType.UseMarkup = true;
			// The bold section headers are built the same way, with a b tag around the localized
			// text.
			labelConnectionType.Markup = string.Format("<b>{0}</b>", 
			                               L8n.LocalizedString("Key_ConnectionType")); 
			// This is live connection state from AppManager, not a fixed caption. It changes on
			// screen only when Translate runs again, for example after a language change.
			labelConnectionTypeValue.Text = AppManager.Instance.GetCurrConnTypeAsString();
			this.labelAutoProxySettings.UseMarkup = true;
			labelAutoProxySettings.Markup = string.Format("<b>{0}</b>", 
			                               L8n.LocalizedString("Key_AutomaticProxySettings")); 
			checkbuttonProxyAuto.Label = L8n.LocalizedString("Key_AutomaticProxyServerEnable");
			labelAutoProxyServerName.Text = L8n.LocalizedString("Key_ProxyServerAddress");
			labelAutoProxyServerPort.Text = L8n.LocalizedString("Key_ProxyServerPort");
			labelAutoProxyServerType.Text = L8n.LocalizedString("Key_ProxyServerType");
			this.labelManualProxySettings.UseMarkup = true;
			labelManualProxySettings.Markup = string.Format("<b>{0}</b>", 
			                               L8n.LocalizedString("Key_ManualProxySettings")); 
			checkbuttonProxyManual.Label = L8n.LocalizedString("Key_ManualProxyServerEnable");
			// The automatic and manual sections share the same three keys for their address, port
			// and type labels.
			labelManualProxyServerName.Text = L8n.LocalizedString("Key_ProxyServerAddress");
			labelManualProxyServerPort.Text = L8n.LocalizedString("Key_ProxyServerPort");
			labelManualProxyServerType.Text = L8n.LocalizedString("Key_ProxyServerType");
			// sync folders
			checkbuttonShowPopupOnChanges.Label = L8n.LocalizedString("Key_ShowUnreadPopup");
			checkbuttonDisableTeamFunctions.Label = L8n.LocalizedString("Key_TeamFunctionsUIDisable");
			checkbuttonAllowRemovableDrives.Label = L8n.LocalizedString("Key_AllowRemovableAndNetworkDrives");
			// logging
			labelLogLevel.Text = L8n.LocalizedString("Key_LogLevel");
			labelMaxFilesize.Text  = L8n.LocalizedString("Key_MaxFileSize");
			labelTotalLogSize.Text = L8n.LocalizedString("Key_TotalLogSize");
		}

		/// <summary>
		/// Copies the stored settings into the widgets through the properties. String settings come
		/// from P2PProcessor.Settings, where flags are "1" or some other text, and typed values
		/// come from IniData. Build has already wired the change handlers, so the Language and
		/// ManualProxy assignments here run OnComboboxLanguageChanged and UpdateControls whenever
		/// they change a widget's state.
		/// </summary>
		private void SetValues()
		{
			Email = AppManager.Instance.ThisPeer.EmailAddress;
			UserName = AppManager.Instance.ThisPeer.UserName;
			ServerName = AppManager.Instance.P2PProcessor.Settings["ServerAddress"];
			ServerPort = AppManager.Instance.P2PProcessor.Settings["ServerPort"];
			LocalPort = AppManager.Instance.P2PProcessor.Settings["PeerListeningPort"];
			// Only the exact string "1" checks the box. "0", "true" and an empty string all leave
			// it cleared.
			TryAltPorts = (AppManager.Instance.P2PProcessor.Settings["TryOtherListeningPorts"] == "1");
			
			// General Tab
			Language = GetIndexForLanguage(AppManager.Instance.IniData.Language);
			SearchForUpdates = AppManager.Instance.IniData.SearchForUpdate;
			RunAtStartup = AppManager.Instance.IniData.StartWithSystem;
			string isStoreAndForwardEnabled = AppManager.Instance.P2PProcessor.Settings["EnableStoreAndForward"];
			// Unlike TryAltPorts, an empty stored value counts as enabled, so store-and-forward
			// shows as on until a "0" is saved. For example, "" gives true, "1" gives true and "0"
			// gives false.
			if( isStoreAndForwardEnabled == "1" || isStoreAndForwardEnabled == string.Empty)
			{
				StoreAndForwardEnabled = true;
			}
			else
			{
				StoreAndForwardEnabled = false;
			}
			string numConnections = AppManager.Instance.P2PProcessor.Settings["Connections"];
			// An empty Connections setting shows "5" in the entry. OnButtonOkClicked saves the
			// entry text, so pressing OK then stores "5".
			if( numConnections == string.Empty)
			{
				numConnections = "5";
			}
			NumberDownloadConnections = numConnections;
			OptimizeDatabase = AppManager.Instance.IniData.CompressDatabaseOnNextStartup;
			
			AutoProxy = AppManager.Instance.IniData.AutomaticProxy;
			// The automatic fields are filled only when IniData reports a detected proxy.
			// Otherwise the entries stay empty and the type combo keeps index 0 (HTTP) from Build.
			// They read the same ProxyServerAddress, ProxyServerPort and ProxyServerType settings
			// that OnButtonOkClicked writes from the manual fields.
			if( AppManager.Instance.IniData.AutoProxyFound )
			{
				AutoProxyName = AppManager.Instance.P2PProcessor.Settings["ProxyServerAddress"];
				AutoProxyPort = AppManager.Instance.P2PProcessor.Settings["ProxyServerPort"];
				// string.Compare with ignoreCase true, so "SOCKS5" and "socks5" both select index
				// 1. Any other value, including "http" or an empty string, selects 0.
				if( string.Compare(AppManager.Instance.P2PProcessor.Settings["ProxyServerType"], "socks5", true) == 0 )
				{
					AutoProxyType = 1;
				}
				else
				{
					AutoProxyType = 0;
				}
			}
			
			ManualProxy = AppManager.Instance.IniData.ManualProxy;
			ManualProxyName = AppManager.Instance.IniData.ManualProxyAddress;
			// The integer port becomes text for the entry, for example 3128 becomes "3128".
			ManualProxyPort = AppManager.Instance.IniData.ManualProxyPort.ToString();
			// Same case-insensitive test as for the automatic type, here against
			// IniData.ManualProxyType. OnButtonOkClicked writes back "http" or "socks5", so a
			// value keeps its index across a save and reload.
			if( string.Compare( AppManager.Instance.IniData.ManualProxyType, "socks5", true) == 0 )
			{
				ManualProxyType = 1;
			}
			else
			{
				ManualProxyType = 0;
			}
			
			// sync folders tab
			ShowPopupOnChanges = AppManager.Instance.IniData.ShowUnreadPopup;
			DisableTeamFunctions = (AppManager.Instance.P2PProcessor.Settings["DisableShellUITeamFunctions"] == "1");
			AllowRemovableDrives = AppManager.Instance.IniData.AllowRemovableDrives;
			
			// logging tab
			int iLogLevel = AppManager.Instance.IniData.SNLogLevel;
			// Clamps the stored level into 1..3 before turning it into an index. For example 5
			// becomes 3 and then index 2, 0 becomes 1 and then index 0, and 2 gives index 1.
			if( iLogLevel > 3 )
				iLogLevel = 3;
			else
			   if( iLogLevel < 1 )	
				iLogLevel = 1;
			this.LogLevel = iLogLevel - 1;
			
			int iMaxLogSize = AppManager.Instance.IniData.MaxLogSize;
			// Clamps to 1..10 and then shifts to an index: 15 becomes 10 and then index 9, and 0
			// becomes 1 and then index 0.
			if( iMaxLogSize > 10 )
				iMaxLogSize = 10;
			else
				if( iMaxLogSize < 1 )
				   iMaxLogSize = 1;
			this.MaxLogfileSize = iMaxLogSize - 1;
			
			int iTotalLogSize = AppManager.Instance.IniData.OverAllLogSize;
			// Clamping to 5..30 first keeps the rounding below inside the list of sizes.
			if( iTotalLogSize > 30 )
				iTotalLogSize = 30;
			else
				if( iTotalLogSize < 5 )
					iTotalLogSize = 5;
			// Integer division rounds down to a multiple of 5. After the clamp the value always
			// matches one entry of logSizes, so IndexOf never returns -1. For example 17 becomes
			// 15 and index 2, 42 becomes 30 and index 5, and 3 becomes 5 and index 0.
			iTotalLogSize = (iTotalLogSize / 5) * 5;
			int[] logSizes = {5, 10, 15, 20, 25, 30};
			int index = Array.IndexOf(logSizes, iTotalLogSize);
			this.TotalLogSize = index;
		}
		
		/// <summary>
		/// Maps a stored language name or code to the combo index. ToLower makes the match
		/// case-insensitive, so "Deutsch", "DE" and "german" all give 1, and any unlisted value,
		/// such as "fr", gives 0. A null lang throws NullReferenceException at ToLower.
		/// </summary>
		private int GetIndexForLanguage(string lang)
		{
			switch( lang.ToLower() )
			{
				case "english":
				case "en":
					return 0;
				case "german":
				case "deutsch":
				case "de":
					return 1;
				default:
					return 0;	
			}
		}
		
		/// <summary>
		/// Reverse of GetIndexForLanguage, always returning the long lowercase names. A stored "de"
		/// therefore comes back as "german" once it has been saved, and every index other than 1
		/// gives "english".
		/// </summary>
		private string GetLanguageForIndex(int index)
		{
			switch( index )
			{
				case 0:
					return "english";
				case 1:
					return "german";
				default:
					return "english";	
			}
		}
		
		/// <summary>
		/// Both toggle handlers call UpdateControls, which reads only the manual check button.
		/// Toggling the automatic one therefore leaves every sensitivity as it was.
		/// </summary>
		protected void OnCheckbuttonProxyAutoToggled(object sender, EventArgs e)
		{
			UpdateControls();
		}

		protected void OnCheckbuttonProxyManualToggled(object sender, EventArgs e)
		{
			UpdateControls();
		}
		
		/// <summary>
		/// Enables the manual address, port and type controls only while manual proxy is checked.
		/// Disabling them keeps the values they hold, and OnButtonOkClicked still saves those
		/// values.
		/// </summary>
		private void UpdateControls()
		{
			bool manual = checkbuttonProxyManual.Active;
   			entryProxyServerManual.Sensitive = manual;
			entryProxyPortManual.Sensitive = manual;
			comboboxProxyTypeManual.Sensitive = manual;
		}

		/// <summary>
		/// Sets up one text column whose cells RenderDevice draws from the objects in
		/// _deviceListStore, then fills the list through GetDevices. It runs once, from the
		/// constructor. Calling it again would append a second column and replace the model.
		/// </summary>
		private void CreateDeviceList()
		{
			// create a single column
			this.treeviewDevices.EnableGridLines = Gtk.TreeViewGridLines.None;
			
			Gtk.TreeViewColumn column = new Gtk.TreeViewColumn();
			// This title never shows, because Build turns the tree view's headers off.
			column.Title = "Device";
			treeviewDevices.AppendColumn (column);
			
			// the column will have a text render - hence content will be displayed as text
			Gtk.CellRendererText deviceCell = new Gtk.CellRendererText();
			// Passing true for expand lets the renderer take the column's full width.
			column.PackStart(deviceCell,true);
			
			// the tree view has to have a data store of items to display
			_deviceListStore = new Gtk.ListStore (typeof (DeviceTableItem));
			
			// map the cell rendering function to the column
			column.SetCellDataFunc( deviceCell, new Gtk.TreeCellDataFunc(RenderDevice));
			
			// set the ListStore as the view models for the TreeView object
			treeviewDevices.Model = _deviceListStore;
			
			// populate the list with the account's devices
			GetDevices(AppManager.Instance.ThisPeer.PeerName);
			
		}
		
		/// <summary>
		/// Cell data function that GTK calls for each row it draws. It takes the DeviceTableItem
		/// from model column 0 and sets the text and colour on the renderer. The same renderer
		/// serves every row, so both branches set Foreground. If one branch left it unset, a row
		/// would keep the colour of the row drawn before it.
		/// </summary>
		private void RenderDevice (Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter)
		{
			DeviceTableItem devItem = (DeviceTableItem)model.GetValue(iter, 0);
			// A row whose object is null is left with whatever text and colour the renderer last
			// had.
			if( devItem == null )
			   return;
			// The entry for this computer, flagged by GetDevices, is drawn blue and every other
			// entry black.
			if( devItem.ThisDevice == true )
			{
				(cell as Gtk.CellRendererText).Foreground = "blue";
			}
			else
			{
				(cell as Gtk.CellRendererText).Foreground = "black";
			}
			(cell as Gtk.CellRendererText).Text = devItem.DeviceName;
		}
		
		/// <summary>
		/// Rebuilds the device list from AppManager.OwnDevices. When connected, it first asks
		/// AppManager for account info. It then refills _deviceDataSource and finally queues the
		/// list store update on the GTK main loop. thisDevice is the name whose row is marked
		/// ThisDevice.
		/// </summary>
		private void GetDevices(string thisDevice)
		{
			// refresh 
			if( AppManager.Instance.P2PConnected )
			    AppManager.Instance.GetAccountInfo();
			
			// Created only once and then cleared, so the delegate queued by an earlier call and
			// the one queued by this call both read the same Items list.
			if( _deviceDataSource == null )
			{
				_deviceDataSource = new DeviceTableDataSource();
			}
			else
			{
				_deviceDataSource.Items.Clear();
			}
			
			// A null or empty OwnDevices leaves Items empty, and the queued update below then
			// clears the view.
			if( AppManager.Instance.OwnDevices != null && AppManager.Instance.OwnDevices.Count > 0 )
			{
				foreach( DictionaryEntry dev in AppManager.Instance.OwnDevices)
				{
					// Each entry's Value is cast to string and used as the device name. The Key is
					// not kept here; OnButtonDeleteAccountClicked uses it as a peer id.
					// string.Compare is case-sensitive here, so "Laptop" and "laptop" do not match
					// for the blue highlight.
					string devName = (string)dev.Value;
					_deviceDataSource.Items.Add(new DeviceTableItem(devName, (string.Compare(devName,thisDevice) == 0)) );
				}
			}
			
			// update the list
			// update the UI on a main thread
			Gtk.Application.Invoke (delegate(object sender, EventArgs e) {
				// Runs later on the main loop and reads _deviceDataSource.Items as it is then, not
				// a snapshot. When called from the constructor, the rows appear only after the
				// constructor returns and the loop runs. Clearing the store first keeps a refresh
				// from duplicating rows.
				_deviceListStore.Clear();
				foreach( DeviceTableItem devItem in _deviceDataSource.Items)
				{
					_deviceListStore.AppendValues(devItem);
				}

				// need to refresh the treeview to show new data
				this.treeviewDevices.QueueDraw();	
				
			});
			
		}

		/// <summary>
		/// Writes the editable controls back in tab order. Settings owned by P2PProcessor go
		/// through SetAndSaveSetting as strings, with flags as "1" or "0", and the rest are
		/// assigned to IniData properties. The e-mail, name and server fields and the
		/// automatic-proxy address, port and type are not written. The language is stored again
		/// here, though OnComboboxLanguageChanged already stored it when the combo changed.
		/// </summary>
		protected void OnButtonOkClicked(object sender, EventArgs e)
		{
			// The local port is saved as typed, with no number check.
			AppManager.Instance.P2PProcessor.SetAndSaveSetting("PeerListeningPort", this.LocalPort);
			TryAltPorts = AppManager.Instance.P2PProcessor.SetAndSaveSetting("TryOtherListeningPorts", TryAltPorts  ? "1" : "0");
			
			// General Tab
			AppManager.Instance.IniData.Language = GetLanguageForIndex(Language);
			AppManager.Instance.IniData.SearchForUpdate = SearchForUpdates;
			AppManager.Instance.IniData.StartWithSystem =  RunAtStartup;
			
			// Saving "0" here is the only way store-and-forward reads as off, since SetValues
			// treats an empty value as on.
			AppManager.Instance.P2PProcessor.SetAndSaveSetting("EnableStoreAndForward", StoreAndForwardEnabled ? "1" : "0");
			AppManager.Instance.P2PProcessor.SetAndSaveSetting("Connections", NumberDownloadConnections);
			
			AppManager.Instance.IniData.CompressDatabaseOnNextStartup = OptimizeDatabase;
			
			// connection tab
			AppManager.Instance.IniData.AutomaticProxy = AutoProxy;
			// The two proxy flags are stored independently, so both can be true at once.
			AppManager.Instance.IniData.ManualProxy = ManualProxy;

			// ProxyServerAddress, which SetValues also reads for the automatic fields, is set from
			// the manual address whether or not manual proxy is checked. The same address also
			// goes into IniData.
			AppManager.Instance.P2PProcessor.SetAndSaveSetting("ProxyServerAddress", ManualProxyName);
			AppManager.Instance.IniData.ManualProxyAddress = ManualProxyName;
			
			// A port entry that is empty or not a plain integer is not saved, so the port saved
			// before stays, and the settings after it are still stored.
			int port;
			// By default TryParse accepts surrounding white space and a sign, so " 8080 " passes.
			// The settings store then receives the text as typed, while IniData receives 8080.
			if (int.TryParse(ManualProxyPort, out port))
			{
				AppManager.Instance.P2PProcessor.SetAndSaveSetting("ProxyServerPort", ManualProxyPort);
				AppManager.Instance.IniData.ManualProxyPort = port;
			}

			// Index 0 saves "http" and any other index saves "socks5". In SetValues only "socks5"
			// maps back to index 1.
			string protocol = (ManualProxyType == 0) ? "http" : "socks5";
			AppManager.Instance.P2PProcessor.SetAndSaveSetting("ProxyServerType", protocol);
			AppManager.Instance.IniData.ManualProxyType = protocol;
			
			// sync folders tab
			AppManager.Instance.IniData.ShowUnreadPopup = ShowPopupOnChanges;
			AppManager.Instance.P2PProcessor.SetAndSaveSetting("DisableShellUITeamFunctions", DisableTeamFunctions ? "1" : "0");
			AppManager.Instance.IniData.AllowRemovableDrives = AllowRemovableDrives;
			
			// logging tab
			AppManager.Instance.IniData.SNLogLevel = this.LogLevel + 1;
			AppManager.Instance.IniData.MaxLogSize = this.MaxLogfileSize + 1;
			// Reads the selected text rather than the index, for example "15" becomes 15. The
			// items Build adds must therefore stay plain integers.
			AppManager.Instance.IniData.OverAllLogSize = int.Parse( this.comboboxTotalLogSize.ActiveText );
			
		}
		
		/// <summary>
		/// Removes the selected device from the server after a confirmation and then refreshes the
		/// list. The whole body sits in a try block, so any exception is only written to the info
		/// log and the user is not told.
		/// </summary>
		protected void OnButtonDeleteDeviceClicked(object sender, EventArgs e)
		{
		  try
          {
			Gtk.TreeIter iter;
			this.treeviewDevices.Selection.GetSelected(out iter); 
			DeviceTableItem devItem = (DeviceTableItem)_deviceListStore.GetValue(iter, 0);
			if( devItem == null )
			   return;
			string peerName = devItem.DeviceName;
			// The device of this computer cannot be removed here. The user gets a message and
			// nothing else happens.
			if( string.Compare(peerName, AppManager.Instance.ThisPeer.PeerName) == 0 )
			{
				// cannot delete own device
				string ownDevice = L8n.LocalizedString("Key_OwnDeviceCannotBeRemoveThisWay");
				// The localized text marks quotes with the token #quot#, which is replaced with an
				// apostrophe before the message is shown.
				ownDevice = ownDevice.Replace("#quot#", "'");
				AppManager.Instance.ShowMessage(ownDevice, null, false, null);
				return;
			}
			// A peer id of 0 is treated as no id for the name, and the click then ends with no
			// message.
			ulong peerId = AppManager.Instance.GetUniquePeerIDFromName(peerName);
			if( peerId > 0 )
			{
				string message = string.Empty;
				if( AppManager.Instance.IsPeerInNetwork( peerName) )
				{
					// The network warning, when present, comes first. The question then reads:
					// warning, blank line, confirmation text, blank line, device name.
					message = L8n.LocalizedString("Key_DeviceStillActiveInNetworks") + "\n\n";
				}
				message = message + L8n.LocalizedString("Key_ConfirmRemoveDevice") + "\n\n" + peerName;
				Gtk.ResponseType result = AppManager.Instance.ShowQuestion(message, null, null);
				if( result == Gtk.ResponseType.Yes )
				{
					// The attempt is recorded and saved before the server call and the outcome
					// after it, so the attempt stays in the stats even if the call fails or
					// throws.
					AppManager.Instance.InsertStat("RemovePeer", peerName);
					AppManager.Instance.SaveStats();
					if( AppManager.Instance.RemovePeerFromServer( peerId ) )
					{
						AppManager.Instance.InsertStat("RemovePeerSuccess", "true");
						AppManager.Instance.SaveStats();
						AppManager.Instance.InfoLog.WriteTrace("Device removed from server: " + peerName + "(" + peerId + ")", false);
						// Blocks the calling thread for half a second before GetDevices asks
						// AppManager for the account again and rebuilds the list.
						System.Threading.Thread.Sleep(500);
						// refresh list
				        GetDevices(AppManager.Instance.ThisPeer.PeerName);
					}
			        else
					{
						AppManager.Instance.InsertStat("RemovePeerSuccess", "false");
						AppManager.Instance.SaveStats();
						// On failure the user gets a message and the list is not refreshed.
						result = AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_CouldNotRemoveDevice"), null, false, null);
					}		
				}
			}
          }
		  catch(Exception ex)
		  {
		  	   AppManager.Instance.InfoLog.Write("Error Removing peer from server: "+ ex.ToString(), true);
		  }
		}
		
		/// <summary>
		/// Removes this computer's own peer from the server and tidies up the local account. It
		/// first refuses while the peer is still in a network and then asks for confirmation.
		/// </summary>
		protected void OnButtonDeleteAccountClicked(object sender, EventArgs e)
		{
			string message = string.Empty;
			string thisPeerName = AppManager.Instance.ThisPeer.PeerName;
			
			if( AppManager.Instance.IsPeerInNetwork( thisPeerName) )
			{
				AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_StillActiveInNetworks"), null, false, null);
				return;
			}
			message = L8n.LocalizedString("Key_RemoveAccount");
			Gtk.ResponseType result = AppManager.Instance.ShowQuestion(message, null, null);
			if( result == Gtk.ResponseType.Yes )
			{
				AppManager.Instance.InsertStat("RemoveAccountLocally", thisPeerName);
				AppManager.Instance.SaveStats();
				ulong id = 0;
				// Looks up this peer's id by matching its name against the Values of OwnDevices
				// and converting the matching Key with Convert.ToUInt64. If no name matches, id
				// stays 0 and RemovePeerFromServer is still called with 0.
				foreach( DictionaryEntry item in AppManager.Instance.OwnDevices)
			    {
				  if( thisPeerName == item.Value.ToString() )
				  {
				  	id = Convert.ToUInt64(item.Key);
					break;
				  }
			    }
				// TidyUpAccount runs next, whatever RemovePeerFromServer returns.
				AppManager.Instance.RemovePeerFromServer(id);
				
				AppManager.Instance.TidyUpAccount();
				
			}
			
		}

		/// <summary>
		/// Applies a language choice at once, before OK or Cancel. It stores the name in IniData,
		/// switches LangIO and raises LanguageChanged. That event reaches this dialog's own
		/// subscription and runs Translate again on the main loop. Cancel does not undo the change.
		/// </summary>
		protected void OnComboboxLanguageChanged(object sender, EventArgs e)
		{
			string lang = GetLanguageForIndex(Language);
			AppManager.Instance.IniData.Language = lang;
			AppManager.Instance.LangIO.SetActiveLanguage(lang);
			AppManager.Instance.RaiseEventLanguageChanged();
		}
		
		/// <summary>
		/// Creates every widget in code and lays out five notebook pages: Account, General,
		/// Connection, Sync Folders and Logging. It adds Cancel and OK to the action area, shows
		/// the dialog and wires the event handlers last. The captions set here are defaults that
		/// Translate replaces.
		/// </summary>
		protected virtual void Build()
		{
			Stetic.Gui.Initialize(this);
			this.Name = "WELVAVIA.Linux.SettingsDialog";
			this.Title = Mono.Unix.Catalog.GetString("Settings");
			this.WindowPosition = Gtk.WindowPosition.CenterOnParent;
			// Modal and fixed in size, centred over its parent and kept off the taskbar.
			this.Modal = true;
			this.Resizable = false;
			this.AllowGrow = false;
			this.SkipTaskbarHint = true;
			
			Gtk.VBox dialogBox = this.VBox;
			dialogBox.Name = "dialog1_VBox";
			dialogBox.BorderWidth = 2;
			
			this.notebookSettings = new Gtk.Notebook();
			this.notebookSettings.CanFocus = true;
			this.notebookSettings.Name = "notebookSettings";
			this.notebookSettings.CurrentPage = 2;
			
			// account tab
			this.vbox3 = new Gtk.VBox();
			this.vbox3.Name = "vbox3";
			this.vbox3.Spacing = 6;
			this.vbox3.BorderWidth = 6;
			
			this.hbox1 = new Gtk.HBox();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 6;
			this.labelEmail = new Gtk.Label();
			// Labels in this tab request 130 px, so the entries and buttons to their right line up
			// in one column.
			this.labelEmail.WidthRequest = 130;
			this.labelEmail.Name = "labelEmail";
			this.labelEmail.Xalign = 0F;
			this.labelEmail.LabelProp = Mono.Unix.Catalog.GetString("E-mail:");
			this.hbox1.Add(this.labelEmail);
			// Each child is added and its packing is then fetched through the container indexer.
			// Expand and Fill set to false keep a row at its natural height instead of taking a
			// share of spare space.
			Gtk.Box.BoxChild w1 = (Gtk.Box.BoxChild)this.hbox1[this.labelEmail];
			w1.Position = 0;
			w1.Expand = false;
			w1.Fill = false;
			this.entryEmail = new Gtk.Entry();
			// The e-mail, name and both server entries are insensitive, so they only display
			// values.
			this.entryEmail.Sensitive = false;
			this.entryEmail.CanFocus = true;
			this.entryEmail.Name = "entryEmail";
			this.entryEmail.IsEditable = true;
			this.entryEmail.InvisibleChar = '•';
			this.hbox1.Add(this.entryEmail);
			Gtk.Box.BoxChild w2 = (Gtk.Box.BoxChild)this.hbox1[this.entryEmail];
			w2.Position = 1;
			this.vbox3.Add(this.hbox1);
			Gtk.Box.BoxChild w3 = (Gtk.Box.BoxChild)this.vbox3[this.hbox1];
			w3.Position = 0;
			w3.Expand = false;
			w3.Fill = false;
			
			this.hbox2 = new Gtk.HBox();
			this.hbox2.Name = "hbox2";
			this.hbox2.Spacing = 6;
			this.labelName = new Gtk.Label();
			this.labelName.WidthRequest = 130;
			this.labelName.Name = "labelName";
			this.labelName.Xalign = 0F;
			this.labelName.LabelProp = Mono.Unix.Catalog.GetString("Name:");
			this.hbox2.Add(this.labelName);
			Gtk.Box.BoxChild w4 = (Gtk.Box.BoxChild)this.hbox2[this.labelName];
			w4.Position = 0;
			w4.Expand = false;
			w4.Fill = false;
			this.entryUserName = new Gtk.Entry();
			this.entryUserName.Sensitive = false;
			this.entryUserName.CanFocus = true;
			this.entryUserName.Name = "entryUserName";
			this.entryUserName.IsEditable = true;
			this.entryUserName.InvisibleChar = '•';
			this.hbox2.Add(this.entryUserName);
			Gtk.Box.BoxChild w5 = (Gtk.Box.BoxChild)this.hbox2[this.entryUserName];
			w5.Position = 1;
			this.vbox3.Add(this.hbox2);
			Gtk.Box.BoxChild w6 = (Gtk.Box.BoxChild)this.vbox3[this.hbox2];
			w6.Position = 1;
			w6.Expand = false;
			w6.Fill = false;
			
			this.hbox3 = new Gtk.HBox();
			this.hbox3.Name = "hbox3";
			this.hbox3.Spacing = 6;
			this.labelUserPeers = new Gtk.Label();
			this.labelUserPeers.WidthRequest = 130;
			this.labelUserPeers.Name = "labelUserPeers";
			this.labelUserPeers.Xalign = 0F;
			this.labelUserPeers.Yalign = 0F;
			this.labelUserPeers.LabelProp = Mono.Unix.Catalog.GetString("This user's peers:");
			this.hbox3.Add(this.labelUserPeers);
			Gtk.Box.BoxChild w7 = (Gtk.Box.BoxChild)this.hbox3[this.labelUserPeers];
			w7.Position = 0;
			w7.Expand = false;
			w7.Fill = false;
			this.GtkScrolledWindow = new Gtk.ScrolledWindow();
			this.GtkScrolledWindow.Name = "GtkScrolledWindow";
			this.GtkScrolledWindow.ShadowType = Gtk.ShadowType.In;
			this.treeviewDevices = new Gtk.TreeView();
			// A fixed 100 px height inside a scrolled window, so a long device list scrolls.
			// Headers are hidden and type-ahead search is off.
			this.treeviewDevices.HeightRequest = 100;
			this.treeviewDevices.CanFocus = true;
			this.treeviewDevices.Name = "treeviewDevices";
			this.treeviewDevices.EnableSearch = false;
			this.treeviewDevices.HeadersVisible = false;
			this.GtkScrolledWindow.Add(this.treeviewDevices);
			this.hbox3.Add(this.GtkScrolledWindow);
			Gtk.Box.BoxChild w8 = (Gtk.Box.BoxChild)this.hbox3[this.GtkScrolledWindow];
			w8.Position = 1;
			this.vbox3.Add(this.hbox3);
			Gtk.Box.BoxChild w9 = (Gtk.Box.BoxChild)this.vbox3[this.hbox3];
			w9.Position = 2;
			w9.Expand = false;
			w9.Fill = false;
			
			this.hbox4 = new Gtk.HBox();
			this.hbox4.Name = "hbox4";
			this.hbox4.Spacing = 6;
			// label9 and label10 are empty 130 px spacers that push the two buttons under the
			// entry column.
			this.label9 = new Gtk.Label();
			this.label9.WidthRequest = 130;
			this.label9.Name = "label9";
			this.hbox4.Add(this.label9);
			Gtk.Box.BoxChild w10 = (Gtk.Box.BoxChild)this.hbox4[this.label9];
			w10.Position = 0;
			w10.Expand = false;
			w10.Fill = false;
			this.buttonDeleteDevice = new Gtk.Button();
			this.buttonDeleteDevice.CanFocus = true;
			this.buttonDeleteDevice.Name = "buttonDeleteDevice";
			this.buttonDeleteDevice.UseUnderline = true;
			this.buttonDeleteDevice.Label = Mono.Unix.Catalog.GetString("Delete selected device");
			this.hbox4.Add(this.buttonDeleteDevice);
			Gtk.Box.BoxChild w11 = (Gtk.Box.BoxChild)this.hbox4[this.buttonDeleteDevice];
			w11.Position = 1;
			this.vbox3.Add(this.hbox4);
			Gtk.Box.BoxChild w12 = (Gtk.Box.BoxChild)this.vbox3[this.hbox4];
			w12.Position = 3;
			w12.Expand = false;
			w12.Fill = false;
			
			this.hbox5 = new Gtk.HBox();
			this.hbox5.Name = "hbox5";
			this.hbox5.Spacing = 6;
			this.label10 = new Gtk.Label();
			this.label10.WidthRequest = 130;
			this.label10.Name = "label10";
			this.hbox5.Add(this.label10);
			Gtk.Box.BoxChild w13 = (Gtk.Box.BoxChild)this.hbox5[this.label10];
			w13.Position = 0;
			w13.Expand = false;
			w13.Fill = false;
			this.buttonDeleteAccount = new Gtk.Button();
			this.buttonDeleteAccount.CanFocus = true;
			this.buttonDeleteAccount.Name = "buttonDeleteAccount";
			this.buttonDeleteAccount.UseUnderline = true;
			this.buttonDeleteAccount.Label = Mono.Unix.Catalog.GetString("Delete account from this computer");
			this.hbox5.Add(this.buttonDeleteAccount);
			Gtk.Box.BoxChild w14 = (Gtk.Box.BoxChild)this.hbox5[this.buttonDeleteAccount];
			w14.Position = 1;
			this.vbox3.Add(this.hbox5);
			Gtk.Box.BoxChild w15 = (Gtk.Box.BoxChild)this.vbox3[this.hbox5];
			w15.Position = 4;
			w15.Expand = false;
			w15.Fill = false;
			
			this.hbox6 = new Gtk.HBox();
			this.hbox6.Name = "hbox6";
			this.hbox6.Spacing = 6;
			this.labelServerPort = new Gtk.Label();
			this.labelServerPort.WidthRequest = 130;
			this.labelServerPort.Name = "labelServerPort";
			this.labelServerPort.Xalign = 0F;
			this.labelServerPort.LabelProp = Mono.Unix.Catalog.GetString("Server/Port:");
			this.hbox6.Add(this.labelServerPort);
			Gtk.Box.BoxChild w16 = (Gtk.Box.BoxChild)this.hbox6[this.labelServerPort];
			w16.Position = 0;
			w16.Expand = false;
			w16.Fill = false;
			this.entryServerName = new Gtk.Entry();
			this.entryServerName.WidthRequest = 200;
			this.entryServerName.Sensitive = false;
			this.entryServerName.CanFocus = true;
			this.entryServerName.Name = "entryServerName";
			this.entryServerName.IsEditable = true;
			this.entryServerName.InvisibleChar = '•';
			this.hbox6.Add(this.entryServerName);
			Gtk.Box.BoxChild w17 = (Gtk.Box.BoxChild)this.hbox6[this.entryServerName];
			w17.Position = 1;
			this.entryServerPort = new Gtk.Entry();
			this.entryServerPort.WidthRequest = 50;
			this.entryServerPort.Sensitive = false;
			this.entryServerPort.CanFocus = true;
			this.entryServerPort.Name = "entryServerPort";
			this.entryServerPort.IsEditable = true;
			this.entryServerPort.InvisibleChar = '•';
			this.hbox6.Add(this.entryServerPort);
			Gtk.Box.BoxChild w18 = (Gtk.Box.BoxChild)this.hbox6[this.entryServerPort];
			w18.Position = 2;
			this.vbox3.Add(this.hbox6);
			Gtk.Box.BoxChild w19 = (Gtk.Box.BoxChild)this.vbox3[this.hbox6];
			w19.Position = 5;
			w19.Expand = false;
			w19.Fill = false;
			
			this.hbox7 = new Gtk.HBox();
			this.hbox7.Name = "hbox7";
			this.hbox7.Spacing = 6;
			this.labelLocalPort = new Gtk.Label();
			this.labelLocalPort.WidthRequest = 130;
			this.labelLocalPort.Name = "labelLocalPort";
			this.labelLocalPort.Xalign = 0F;
			this.labelLocalPort.LabelProp = Mono.Unix.Catalog.GetString("Local port:");
			this.hbox7.Add(this.labelLocalPort);
			Gtk.Box.BoxChild w20 = (Gtk.Box.BoxChild)this.hbox7[this.labelLocalPort];
			w20.Position = 0;
			w20.Expand = false;
			w20.Fill = false;
			this.entryLocalPort = new Gtk.Entry();
			this.entryLocalPort.WidthRequest = 70;
			this.entryLocalPort.CanFocus = true;
			this.entryLocalPort.Name = "entryLocalPort";
			this.entryLocalPort.IsEditable = true;
			this.entryLocalPort.InvisibleChar = '•';
			this.hbox7.Add(this.entryLocalPort);
			Gtk.Box.BoxChild w21 = (Gtk.Box.BoxChild)this.hbox7[this.entryLocalPort];
			w21.Position = 1;
			w21.Expand = false;
			this.vbox3.Add(this.hbox7);
			Gtk.Box.BoxChild w22 = (Gtk.Box.BoxChild)this.vbox3[this.hbox7];
			w22.Position = 6;
			w22.Expand = false;
			w22.Fill = false;
			
			this.checkbuttonTryAltPorts = new Gtk.CheckButton();
			this.checkbuttonTryAltPorts.CanFocus = true;
			this.checkbuttonTryAltPorts.Name = "checkbuttonTryAltPorts";
			this.checkbuttonTryAltPorts.Label = Mono.Unix.Catalog.GetString("Automatically try alternative ports if this port is blocked");
			this.checkbuttonTryAltPorts.DrawIndicator = true;
			this.checkbuttonTryAltPorts.UseUnderline = true;
			this.vbox3.Add(this.checkbuttonTryAltPorts);
			Gtk.Box.BoxChild w23 = (Gtk.Box.BoxChild)this.vbox3[this.checkbuttonTryAltPorts];
			w23.Position = 7;
			w23.Expand = false;
			w23.Fill = false;
			// Added without a Position, so the Account page is page 0. The later pages are given
			// positions 1 to 4.
			this.notebookSettings.Add(this.vbox3);
			
			this.labelAccountTab = new Gtk.Label();
			this.labelAccountTab.Name = "labelAccountTab";
			this.labelAccountTab.LabelProp = Mono.Unix.Catalog.GetString("Account");
			this.notebookSettings.SetTabLabel(this.vbox3, this.labelAccountTab);
			this.labelAccountTab.ShowAll();
			
			// general tab
			this.vbox4 = new Gtk.VBox();
			this.vbox4.Name = "vbox4";
			this.vbox4.Spacing = 6;
			this.vbox4.BorderWidth = 6;
			
			this.hbox8 = new Gtk.HBox();
			this.hbox8.Name = "hbox8";
			this.hbox8.Spacing = 6;
			this.labelLanguage = new Gtk.Label();
			this.labelLanguage.Name = "labelLanguage";
			this.labelLanguage.LabelProp = Mono.Unix.Catalog.GetString("Language");
			this.hbox8.Add(this.labelLanguage);
			Gtk.Box.BoxChild w24 = (Gtk.Box.BoxChild)this.hbox8[this.labelLanguage];
			w24.Position = 0;
			w24.Expand = false;
			w24.Fill = false;
			// A text combo: its items are plain strings and Active is their index. The two items
			// must stay in the order the language helpers assume.
			this.comboboxLanguage = Gtk.ComboBox.NewText();
			this.comboboxLanguage.AppendText(Mono.Unix.Catalog.GetString("English"));
			this.comboboxLanguage.AppendText(Mono.Unix.Catalog.GetString("Deutsch (German)"));
			this.comboboxLanguage.Name = "comboboxLanguage";
			// Setting Active here fires no handler, because the handlers are wired only at the end
			// of Build.
			this.comboboxLanguage.Active = 0;
			this.hbox8.Add(this.comboboxLanguage);
			Gtk.Box.BoxChild w25 = (Gtk.Box.BoxChild)this.hbox8[this.comboboxLanguage];
			w25.Position = 1;
			w25.Expand = false;
			w25.Fill = false;
			this.vbox4.Add(this.hbox8);
			Gtk.Box.BoxChild w26 = (Gtk.Box.BoxChild)this.vbox4[this.hbox8];
			w26.Position = 0;
			w26.Expand = false;
			w26.Fill = false;
			
			this.checkbuttonSearchUpdates = new Gtk.CheckButton();
			this.checkbuttonSearchUpdates.CanFocus = true;
			this.checkbuttonSearchUpdates.Name = "checkbuttonSearchUpdates";
			this.checkbuttonSearchUpdates.Label = Mono.Unix.Catalog.GetString("Search for updates automatically");
			this.checkbuttonSearchUpdates.DrawIndicator = true;
			this.checkbuttonSearchUpdates.UseUnderline = true;
			this.vbox4.Add(this.checkbuttonSearchUpdates);
			Gtk.Box.BoxChild w27 = (Gtk.Box.BoxChild)this.vbox4[this.checkbuttonSearchUpdates];
			w27.Position = 1;
			w27.Expand = false;
			w27.Fill = false;
			
			this.checkbuttonRunOnSystemStart = new Gtk.CheckButton();
			this.checkbuttonRunOnSystemStart.CanFocus = true;
			this.checkbuttonRunOnSystemStart.Name = "checkbuttonRunOnSystemStart";
			this.checkbuttonRunOnSystemStart.Label = Mono.Unix.Catalog.GetString("Start at System startup");
			this.checkbuttonRunOnSystemStart.DrawIndicator = true;
			this.checkbuttonRunOnSystemStart.UseUnderline = true;
			this.vbox4.Add(this.checkbuttonRunOnSystemStart);
			Gtk.Box.BoxChild w28 = (Gtk.Box.BoxChild)this.vbox4[this.checkbuttonRunOnSystemStart];
			w28.Position = 2;
			w28.Expand = false;
			w28.Fill = false;
			
			this.checkbuttonStoreAndForward = new Gtk.CheckButton();
			this.checkbuttonStoreAndForward.CanFocus = true;
			this.checkbuttonStoreAndForward.Name = "checkbuttonStoreAndForward";
			this.checkbuttonStoreAndForward.Label = Mono.Unix.Catalog.GetString("Enable Store-and-Forward");
			this.checkbuttonStoreAndForward.DrawIndicator = true;
			this.checkbuttonStoreAndForward.UseUnderline = true;
			this.vbox4.Add(this.checkbuttonStoreAndForward);
			Gtk.Box.BoxChild w29 = (Gtk.Box.BoxChild)this.vbox4[this.checkbuttonStoreAndForward];
			w29.Position = 3;
			w29.Expand = false;
			w29.Fill = false;
			
			this.hbox9 = new Gtk.HBox();
			this.hbox9.Name = "hbox9";
			this.hbox9.Spacing = 6;
			// label17 and label20 are 18 px spacers that indent the description texts under the
			// check button above them.
			this.label17 = new Gtk.Label();
			this.label17.WidthRequest = 18;
			this.label17.Name = "label17";
			this.hbox9.Add(this.label17);
			Gtk.Box.BoxChild w30 = (Gtk.Box.BoxChild)this.hbox9[this.label17];
			w30.Position = 0;
			w30.Expand = false;
			w30.Fill = false;
			this.labelStoreAndForwardDescription = new Gtk.Label();
			this.labelStoreAndForwardDescription.Name = "labelStoreAndForwardDescription";
			this.labelStoreAndForwardDescription.LabelProp = Mono.Unix.Catalog.GetString("<span size=\"9000\">If enabled, files are temporarily stored in an encrypted format on the server and then relayed to participants of any Sync Folder or Outlook Group.  A stored file is deleted once all participants in either the Sync Folder or Outlook Group have downloaded the file. Files are only stored on the server if you are the last online peer in either a Sync Folder or Outlook Group.</span>");
			this.labelStoreAndForwardDescription.UseMarkup = true;
			this.labelStoreAndForwardDescription.Wrap = true;
			this.hbox9.Add(this.labelStoreAndForwardDescription);
			Gtk.Box.BoxChild w31 = (Gtk.Box.BoxChild)this.hbox9[this.labelStoreAndForwardDescription];
			w31.Position = 1;
			w31.Expand = false;
			w31.Fill = false;
			this.vbox4.Add(this.hbox9);
			Gtk.Box.BoxChild w32 = (Gtk.Box.BoxChild)this.vbox4[this.hbox9];
			w32.Position = 4;
			w32.Expand = false;
			w32.Fill = false;
			
			this.hbox10 = new Gtk.HBox();
			this.hbox10.Name = "hbox10";
			this.hbox10.Spacing = 6;
			this.entryNumberDownloadConnections = new Gtk.Entry();
			this.entryNumberDownloadConnections.WidthRequest = 18;
			this.entryNumberDownloadConnections.CanFocus = true;
			this.entryNumberDownloadConnections.Name = "entryNumberDownloadConnections";
			this.entryNumberDownloadConnections.IsEditable = true;
			this.entryNumberDownloadConnections.InvisibleChar = '•';
			this.hbox10.Add(this.entryNumberDownloadConnections);
			Gtk.Box.BoxChild w33 = (Gtk.Box.BoxChild)this.hbox10[this.entryNumberDownloadConnections];
			w33.Position = 0;
			w33.Expand = false;
			this.labelNumberDownloadConnections = new Gtk.Label();
			this.labelNumberDownloadConnections.Name = "labelNumberDownloadConnections";
			this.labelNumberDownloadConnections.LabelProp = Mono.Unix.Catalog.GetString("Number of download connections");
			this.hbox10.Add(this.labelNumberDownloadConnections);
			Gtk.Box.BoxChild w34 = (Gtk.Box.BoxChild)this.hbox10[this.labelNumberDownloadConnections];
			w34.Position = 1;
			w34.Expand = false;
			w34.Fill = false;
			this.vbox4.Add(this.hbox10);
			Gtk.Box.BoxChild w35 = (Gtk.Box.BoxChild)this.vbox4[this.hbox10];
			w35.Position = 5;
			w35.Expand = false;
			w35.Fill = false;
			
			this.hbox11 = new Gtk.HBox();
			this.hbox11.Name = "hbox11";
			this.hbox11.Spacing = 6;
			this.label20 = new Gtk.Label();
			this.label20.WidthRequest = 18;
			this.label20.Name = "label20";
			this.hbox11.Add(this.label20);
			Gtk.Box.BoxChild w36 = (Gtk.Box.BoxChild)this.hbox11[this.label20];
			w36.Position = 0;
			w36.Expand = false;
			w36.Fill = false;
			this.labelNumberDownloadsDescription = new Gtk.Label();
			this.labelNumberDownloadsDescription.WidthRequest = 400;
			this.labelNumberDownloadsDescription.Name = "labelNumberDownloadsDescription";
			this.labelNumberDownloadsDescription.LabelProp = Mono.Unix.Catalog.GetString("<span size=\"9000\">This setting determines the maximum number of simultaneous connections to remote computers.</span>");
			this.labelNumberDownloadsDescription.UseMarkup = true;
			this.labelNumberDownloadsDescription.Wrap = true;
			this.hbox11.Add(this.labelNumberDownloadsDescription);
			Gtk.Box.BoxChild w37 = (Gtk.Box.BoxChild)this.hbox11[this.labelNumberDownloadsDescription];
			w37.Position = 1;
			w37.Expand = false;
			w37.Fill = false;
			this.vbox4.Add(this.hbox11);
			Gtk.Box.BoxChild w38 = (Gtk.Box.BoxChild)this.vbox4[this.hbox11];
			w38.Position = 6;
			w38.Expand = false;
			w38.Fill = false;
			
			this.checkbuttonOptimizeDatabase = new Gtk.CheckButton();
			this.checkbuttonOptimizeDatabase.CanFocus = true;
			this.checkbuttonOptimizeDatabase.Name = "checkbuttonOptimizeDatabase";
			this.checkbuttonOptimizeDatabase.Label = Mono.Unix.Catalog.GetString("Optimize database on next startup");
			this.checkbuttonOptimizeDatabase.DrawIndicator = true;
			this.checkbuttonOptimizeDatabase.UseUnderline = true;
			this.vbox4.Add(this.checkbuttonOptimizeDatabase);
			Gtk.Box.BoxChild w39 = (Gtk.Box.BoxChild)this.vbox4[this.checkbuttonOptimizeDatabase];
			w39.Position = 7;
			w39.Expand = false;
			w39.Fill = false;
			this.notebookSettings.Add(this.vbox4);
			Gtk.Notebook.NotebookChild w40 = (Gtk.Notebook.NotebookChild)this.notebookSettings[this.vbox4];
			w40.Position = 1;
			
			this.labelGeneralTab = new Gtk.Label();
			this.labelGeneralTab.Name = "labelGeneralTab";
			this.labelGeneralTab.LabelProp = Mono.Unix.Catalog.GetString("General");
			this.notebookSettings.SetTabLabel(this.vbox4, this.labelGeneralTab);
			this.labelGeneralTab.ShowAll();
			
			// connection tab
			this.vbox7 = new Gtk.VBox();
			this.vbox7.Name = "vbox7";
			this.vbox7.Spacing = 6;
			this.vbox7.BorderWidth = 6;
			
			this.hbox15 = new Gtk.HBox();
			this.hbox15.Name = "hbox15";
			this.hbox15.Spacing = 6;
			this.labelConnectionType = new Gtk.Label();
			this.labelConnectionType.Name = "labelConnectionType";
			this.labelConnectionType.Xalign = 0F;
			this.labelConnectionType.LabelProp = Mono.Unix.Catalog.GetString("Connection type:");
			this.hbox15.Add(this.labelConnectionType);
			Gtk.Box.BoxChild w41 = (Gtk.Box.BoxChild)this.hbox15[this.labelConnectionType];
			w41.Position = 0;
			w41.Expand = false;
			w41.Fill = false;
			this.labelConnectionTypeValue = new Gtk.Label();
			this.labelConnectionTypeValue.Name = "labelConnectionTypeValue";
			this.labelConnectionTypeValue.Xalign = 0F;
			this.labelConnectionTypeValue.LabelProp = Mono.Unix.Catalog.GetString("Direct connection");
			this.hbox15.Add(this.labelConnectionTypeValue);
			Gtk.Box.BoxChild w42 = (Gtk.Box.BoxChild)this.hbox15[this.labelConnectionTypeValue];
			w42.Position = 1;
			w42.Expand = false;
			w42.Fill = false;
			this.vbox7.Add(this.hbox15);
			Gtk.Box.BoxChild w43 = (Gtk.Box.BoxChild)this.vbox7[this.hbox15];
			w43.Position = 0;
			w43.Expand = false;
			w43.Fill = false;
			
			this.frame1 = new Gtk.Frame();
			this.frame1.Name = "frame1";
			this.frame1.ShadowType = Gtk.ShadowType.None;
			// An Alignment of (0, 0, 1, 1) with 12 px of left padding indents each frame's content
			// under its bold header label.
			this.GtkAlignment2 = new Gtk.Alignment(0F, 0F, 1F, 1F);
			this.GtkAlignment2.Name = "GtkAlignment2";
			this.GtkAlignment2.LeftPadding = 12;
			this.vbox8 = new Gtk.VBox();
			this.vbox8.Name = "vbox8";
			this.vbox8.Spacing = 6;
			
			this.checkbuttonProxyAuto = new Gtk.CheckButton();
			this.checkbuttonProxyAuto.CanFocus = true;
			this.checkbuttonProxyAuto.Name = "checkbuttonProxyAuto";
			this.checkbuttonProxyAuto.Label = Mono.Unix.Catalog.GetString("Enable automatic Proxy server");
			this.checkbuttonProxyAuto.DrawIndicator = true;
			this.checkbuttonProxyAuto.UseUnderline = true;
			this.vbox8.Add(this.checkbuttonProxyAuto);
			Gtk.Box.BoxChild w44 = (Gtk.Box.BoxChild)this.vbox8[this.checkbuttonProxyAuto];
			w44.Position = 0;
			w44.Expand = false;
			w44.Fill = false;
			
			this.hbox17 = new Gtk.HBox();
			this.hbox17.Name = "hbox17";
			this.hbox17.Spacing = 6;
			this.labelAutoProxyServerName = new Gtk.Label();
			this.labelAutoProxyServerName.WidthRequest = 150;
			this.labelAutoProxyServerName.Name = "labelAutoProxyServerName";
			this.labelAutoProxyServerName.Xalign = 0F;
			this.labelAutoProxyServerName.LabelProp = Mono.Unix.Catalog.GetString("Proxy server address:");
			this.hbox17.Add(this.labelAutoProxyServerName);
			Gtk.Box.BoxChild w45 = (Gtk.Box.BoxChild)this.hbox17[this.labelAutoProxyServerName];
			w45.Position = 0;
			w45.Expand = false;
			w45.Fill = false;
			this.entryProxyServerAuto = new Gtk.Entry();
			// The automatic-proxy address, port and type controls are made insensitive here, and
			// no code here enables them again.
			this.entryProxyServerAuto.Sensitive = false;
			this.entryProxyServerAuto.CanFocus = true;
			this.entryProxyServerAuto.Name = "entryProxyServerAuto";
			this.entryProxyServerAuto.IsEditable = true;
			this.entryProxyServerAuto.InvisibleChar = '•';
			this.hbox17.Add(this.entryProxyServerAuto);
			Gtk.Box.BoxChild w46 = (Gtk.Box.BoxChild)this.hbox17[this.entryProxyServerAuto];
			w46.Position = 1;
			this.vbox8.Add(this.hbox17);
			Gtk.Box.BoxChild w47 = (Gtk.Box.BoxChild)this.vbox8[this.hbox17];
			w47.Position = 1;
			w47.Expand = false;
			w47.Fill = false;
			
			this.hbox18 = new Gtk.HBox();
			this.hbox18.Name = "hbox18";
			this.hbox18.Spacing = 6;
			this.labelAutoProxyServerPort = new Gtk.Label();
			this.labelAutoProxyServerPort.WidthRequest = 150;
			this.labelAutoProxyServerPort.Name = "labelAutoProxyServerPort";
			this.labelAutoProxyServerPort.Xalign = 0F;
			this.labelAutoProxyServerPort.LabelProp = Mono.Unix.Catalog.GetString("Proxy server port:");
			this.hbox18.Add(this.labelAutoProxyServerPort);
			Gtk.Box.BoxChild w48 = (Gtk.Box.BoxChild)this.hbox18[this.labelAutoProxyServerPort];
			w48.Position = 0;
			w48.Expand = false;
			w48.Fill = false;
			this.entryProxyPortAuto = new Gtk.Entry();
			this.entryProxyPortAuto.WidthRequest = 70;
			this.entryProxyPortAuto.Sensitive = false;
			this.entryProxyPortAuto.CanFocus = true;
			this.entryProxyPortAuto.Name = "entryProxyPortAuto";
			this.entryProxyPortAuto.IsEditable = true;
			this.entryProxyPortAuto.InvisibleChar = '•';
			this.hbox18.Add(this.entryProxyPortAuto);
			Gtk.Box.BoxChild w49 = (Gtk.Box.BoxChild)this.hbox18[this.entryProxyPortAuto];
			w49.Position = 1;
			w49.Expand = false;
			this.vbox8.Add(this.hbox18);
			Gtk.Box.BoxChild w50 = (Gtk.Box.BoxChild)this.vbox8[this.hbox18];
			w50.Position = 2;
			w50.Expand = false;
			w50.Fill = false;
			
			this.hbox19 = new Gtk.HBox();
			this.hbox19.Name = "hbox19";
			this.hbox19.Spacing = 6;
			this.labelAutoProxyServerType = new Gtk.Label();
			this.labelAutoProxyServerType.WidthRequest = 150;
			this.labelAutoProxyServerType.Name = "labelAutoProxyServerType";
			this.labelAutoProxyServerType.Xalign = 0F;
			this.labelAutoProxyServerType.LabelProp = Mono.Unix.Catalog.GetString("Proxy server type:");
			this.hbox19.Add(this.labelAutoProxyServerType);
			Gtk.Box.BoxChild w51 = (Gtk.Box.BoxChild)this.hbox19[this.labelAutoProxyServerType];
			w51.Position = 0;
			w51.Expand = false;
			w51.Fill = false;
			this.comboboxProxyTypeAuto = Gtk.ComboBox.NewText();
			this.comboboxProxyTypeAuto.AppendText(Mono.Unix.Catalog.GetString("HTTP"));
			this.comboboxProxyTypeAuto.AppendText(Mono.Unix.Catalog.GetString("SOCKS5"));
			this.comboboxProxyTypeAuto.Sensitive = false;
			this.comboboxProxyTypeAuto.Name = "comboboxProxyTypeAuto";
			this.comboboxProxyTypeAuto.Active = 0;
			this.hbox19.Add(this.comboboxProxyTypeAuto);
			Gtk.Box.BoxChild w52 = (Gtk.Box.BoxChild)this.hbox19[this.comboboxProxyTypeAuto];
			w52.Position = 1;
			w52.Expand = false;
			w52.Fill = false;
			this.vbox8.Add(this.hbox19);
			Gtk.Box.BoxChild w53 = (Gtk.Box.BoxChild)this.vbox8[this.hbox19];
			w53.Position = 3;
			w53.Expand = false;
			w53.Fill = false;
			this.GtkAlignment2.Add(this.vbox8);
			this.frame1.Add(this.GtkAlignment2);
			
			this.labelAutoProxySettings = new Gtk.Label();
			this.labelAutoProxySettings.Name = "labelAutoProxySettings";
			this.labelAutoProxySettings.LabelProp = Mono.Unix.Catalog.GetString("<b>Automatically detected Proxy settings</b>");
			this.labelAutoProxySettings.UseMarkup = true;
			this.frame1.LabelWidget = this.labelAutoProxySettings;
			this.vbox7.Add(this.frame1);
			Gtk.Box.BoxChild w54 = (Gtk.Box.BoxChild)this.vbox7[this.frame1];
			w54.Position = 1;
			w54.Expand = false;
			w54.Fill = false;
			
			this.frame2 = new Gtk.Frame();
			this.frame2.Name = "frame2";
			this.frame2.ShadowType = Gtk.ShadowType.None;
			this.GtkAlignment3 = new Gtk.Alignment(0F, 0F, 1F, 1F);
			this.GtkAlignment3.Name = "GtkAlignment3";
			this.GtkAlignment3.LeftPadding = 12;
			this.vbox9 = new Gtk.VBox();
			this.vbox9.Name = "vbox9";
			this.vbox9.Spacing = 6;
			
			this.checkbuttonProxyManual = new Gtk.CheckButton();
			this.checkbuttonProxyManual.CanFocus = true;
			this.checkbuttonProxyManual.Name = "checkbuttonProxyManual";
			this.checkbuttonProxyManual.Label = Mono.Unix.Catalog.GetString("Enable manual Proxy settings");
			this.checkbuttonProxyManual.DrawIndicator = true;
			this.checkbuttonProxyManual.UseUnderline = true;
			this.vbox9.Add(this.checkbuttonProxyManual);
			Gtk.Box.BoxChild w55 = (Gtk.Box.BoxChild)this.vbox9[this.checkbuttonProxyManual];
			w55.Position = 0;
			w55.Expand = false;
			w55.Fill = false;
			
			this.hbox20 = new Gtk.HBox();
			this.hbox20.Name = "hbox20";
			this.hbox20.Spacing = 6;
			this.labelManualProxyServerName = new Gtk.Label();
			this.labelManualProxyServerName.WidthRequest = 150;
			this.labelManualProxyServerName.Name = "labelManualProxyServerName";
			this.labelManualProxyServerName.Xalign = 0F;
			this.labelManualProxyServerName.LabelProp = Mono.Unix.Catalog.GetString("Proxy server address:");
			this.hbox20.Add(this.labelManualProxyServerName);
			Gtk.Box.BoxChild w56 = (Gtk.Box.BoxChild)this.hbox20[this.labelManualProxyServerName];
			w56.Position = 0;
			w56.Expand = false;
			w56.Fill = false;
			this.entryProxyServerManual = new Gtk.Entry();
			this.entryProxyServerManual.CanFocus = true;
			this.entryProxyServerManual.Name = "entryProxyServerManual";
			this.entryProxyServerManual.IsEditable = true;
			this.entryProxyServerManual.InvisibleChar = '•';
			this.hbox20.Add(this.entryProxyServerManual);
			Gtk.Box.BoxChild w57 = (Gtk.Box.BoxChild)this.hbox20[this.entryProxyServerManual];
			w57.Position = 1;
			this.vbox9.Add(this.hbox20);
			Gtk.Box.BoxChild w58 = (Gtk.Box.BoxChild)this.vbox9[this.hbox20];
			w58.Position = 1;
			w58.Expand = false;
			w58.Fill = false;
			
			this.hbox21 = new Gtk.HBox();
			this.hbox21.Name = "hbox21";
			this.hbox21.Spacing = 6;
			this.labelManualProxyServerPort = new Gtk.Label();
			this.labelManualProxyServerPort.WidthRequest = 150;
			this.labelManualProxyServerPort.Name = "labelManualProxyServerPort";
			this.labelManualProxyServerPort.Xalign = 0F;
			this.labelManualProxyServerPort.LabelProp = Mono.Unix.Catalog.GetString("Proxy server port:");
			this.hbox21.Add(this.labelManualProxyServerPort);
			Gtk.Box.BoxChild w59 = (Gtk.Box.BoxChild)this.hbox21[this.labelManualProxyServerPort];
			w59.Position = 0;
			w59.Expand = false;
			w59.Fill = false;
			this.entryProxyPortManual = new Gtk.Entry();
			this.entryProxyPortManual.WidthRequest = 70;
			this.entryProxyPortManual.CanFocus = true;
			this.entryProxyPortManual.Name = "entryProxyPortManual";
			this.entryProxyPortManual.IsEditable = true;
			this.entryProxyPortManual.InvisibleChar = '•';
			this.hbox21.Add(this.entryProxyPortManual);
			Gtk.Box.BoxChild w60 = (Gtk.Box.BoxChild)this.hbox21[this.entryProxyPortManual];
			w60.Position = 1;
			w60.Expand = false;
			this.vbox9.Add(this.hbox21);
			Gtk.Box.BoxChild w61 = (Gtk.Box.BoxChild)this.vbox9[this.hbox21];
			w61.Position = 2;
			w61.Expand = false;
			w61.Fill = false;
			
			this.hbox22 = new Gtk.HBox();
			this.hbox22.Name = "hbox22";
			this.hbox22.Spacing = 6;
			this.labelManualProxyServerType = new Gtk.Label();
			this.labelManualProxyServerType.WidthRequest = 150;
			this.labelManualProxyServerType.Name = "labelManualProxyServerType";
			this.labelManualProxyServerType.Xalign = 0F;
			this.labelManualProxyServerType.LabelProp = Mono.Unix.Catalog.GetString("Proxy server type:");
			this.hbox22.Add(this.labelManualProxyServerType);
			Gtk.Box.BoxChild w62 = (Gtk.Box.BoxChild)this.hbox22[this.labelManualProxyServerType];
			w62.Position = 0;
			w62.Expand = false;
			w62.Fill = false;
			this.comboboxProxyTypeManual = Gtk.ComboBox.NewText();
			this.comboboxProxyTypeManual.AppendText(Mono.Unix.Catalog.GetString("HTTP"));
			this.comboboxProxyTypeManual.AppendText(Mono.Unix.Catalog.GetString("SOCKS5"));
			this.comboboxProxyTypeManual.Name = "comboboxProxyTypeManual";
			this.comboboxProxyTypeManual.Active = 0;
			this.hbox22.Add(this.comboboxProxyTypeManual);
			Gtk.Box.BoxChild w63 = (Gtk.Box.BoxChild)this.hbox22[this.comboboxProxyTypeManual];
			w63.Position = 1;
			w63.Expand = false;
			w63.Fill = false;
			this.vbox9.Add(this.hbox22);
			Gtk.Box.BoxChild w64 = (Gtk.Box.BoxChild)this.vbox9[this.hbox22];
			w64.Position = 3;
			w64.Expand = false;
			w64.Fill = false;
			this.GtkAlignment3.Add(this.vbox9);
			this.frame2.Add(this.GtkAlignment3);
			
			this.labelManualProxySettings = new Gtk.Label();
			this.labelManualProxySettings.Name = "labelManualProxySettings";
			this.labelManualProxySettings.LabelProp = Mono.Unix.Catalog.GetString("<b>Manually configured Proxy settings</b>");
			this.labelManualProxySettings.UseMarkup = true;
			this.frame2.LabelWidget = this.labelManualProxySettings;
			this.vbox7.Add(this.frame2);
			Gtk.Box.BoxChild w65 = (Gtk.Box.BoxChild)this.vbox7[this.frame2];
			w65.Position = 2;
			w65.Expand = false;
			w65.Fill = false;
			this.notebookSettings.Add(this.vbox7);
			Gtk.Notebook.NotebookChild w66 = (Gtk.Notebook.NotebookChild)this.notebookSettings[this.vbox7];
			w66.Position = 2;
			
			this.labelConnectionTab = new Gtk.Label();
			this.labelConnectionTab.Name = "labelConnectionTab";
			this.labelConnectionTab.LabelProp = Mono.Unix.Catalog.GetString("Connection");
			this.notebookSettings.SetTabLabel(this.vbox7, this.labelConnectionTab);
			this.labelConnectionTab.ShowAll();
			
			// sync folders tab
			this.vbox5 = new Gtk.VBox();
			this.vbox5.Name = "vbox5";
			this.vbox5.Spacing = 6;
			this.vbox5.BorderWidth = 6;
			
			this.checkbuttonShowPopupOnChanges = new Gtk.CheckButton();
			this.checkbuttonShowPopupOnChanges.CanFocus = true;
			this.checkbuttonShowPopupOnChanges.Name = "checkbuttonShowPopupOnChanges";
			this.checkbuttonShowPopupOnChanges.Label = Mono.Unix.Catalog.GetString("Show pop-up window if there are changes in synchronized folders");
			this.checkbuttonShowPopupOnChanges.DrawIndicator = true;
			this.checkbuttonShowPopupOnChanges.UseUnderline = true;
			this.vbox5.Add(this.checkbuttonShowPopupOnChanges);
			Gtk.Box.BoxChild w67 = (Gtk.Box.BoxChild)this.vbox5[this.checkbuttonShowPopupOnChanges];
			w67.Position = 0;
			w67.Expand = false;
			w67.Fill = false;
			
			this.checkbuttonDisableTeamFunctions = new Gtk.CheckButton();
			this.checkbuttonDisableTeamFunctions.CanFocus = true;
			this.checkbuttonDisableTeamFunctions.Name = "checkbuttonDisableTeamFunctions";
			this.checkbuttonDisableTeamFunctions.Label = Mono.Unix.Catalog.GetString("Disable team functions (Read/Unread, etc.) in the user interface");
			this.checkbuttonDisableTeamFunctions.DrawIndicator = true;
			this.checkbuttonDisableTeamFunctions.UseUnderline = true;
			this.vbox5.Add(this.checkbuttonDisableTeamFunctions);
			Gtk.Box.BoxChild w68 = (Gtk.Box.BoxChild)this.vbox5[this.checkbuttonDisableTeamFunctions];
			w68.Position = 1;
			w68.Expand = false;
			w68.Fill = false;
			
			this.checkbuttonAllowRemovableDrives = new Gtk.CheckButton();
			this.checkbuttonAllowRemovableDrives.CanFocus = true;
			this.checkbuttonAllowRemovableDrives.Name = "checkbuttonAllowRemovableDrives";
			this.checkbuttonAllowRemovableDrives.Label = Mono.Unix.Catalog.GetString("Allow removable drives");
			this.checkbuttonAllowRemovableDrives.DrawIndicator = true;
			this.checkbuttonAllowRemovableDrives.UseUnderline = true;
			this.vbox5.Add(this.checkbuttonAllowRemovableDrives);
			Gtk.Box.BoxChild w69 = (Gtk.Box.BoxChild)this.vbox5[this.checkbuttonAllowRemovableDrives];
			w69.Position = 2;
			w69.Expand = false;
			w69.Fill = false;
			this.notebookSettings.Add(this.vbox5);
			Gtk.Notebook.NotebookChild w70 = (Gtk.Notebook.NotebookChild)this.notebookSettings[this.vbox5];
			w70.Position = 3;
			
			this.labelSyncFoldersTab = new Gtk.Label();
			this.labelSyncFoldersTab.Name = "labelSyncFoldersTab";
			this.labelSyncFoldersTab.LabelProp = Mono.Unix.Catalog.GetString("Sync Folders");
			this.notebookSettings.SetTabLabel(this.vbox5, this.labelSyncFoldersTab);
			this.labelSyncFoldersTab.ShowAll();
			
			// logging tab
			this.vbox6 = new Gtk.VBox();
			this.vbox6.Name = "vbox6";
			this.vbox6.Spacing = 6;
			this.vbox6.BorderWidth = 12;
			
			// A table of 3 rows by 2 columns, with labels in column 0 and combos in column 1. A
			// child whose attach values are not changed after Add keeps row 0 and column 0.
			this.table1 = new Gtk.Table(3, 2, false);
			this.table1.Name = "table1";
			this.table1.RowSpacing = 6;
			this.table1.ColumnSpacing = 6;
			
			this.comboboxLogLevel = Gtk.ComboBox.NewText();
			// Items 1 to 3 are the log levels that SetValues clamps to.
			this.comboboxLogLevel.AppendText(Mono.Unix.Catalog.GetString("1"));
			this.comboboxLogLevel.AppendText(Mono.Unix.Catalog.GetString("2"));
			this.comboboxLogLevel.AppendText(Mono.Unix.Catalog.GetString("3"));
			this.comboboxLogLevel.WidthRequest = 50;
			this.comboboxLogLevel.Name = "comboboxLogLevel";
			this.comboboxLogLevel.Active = 0;
			this.table1.Add(this.comboboxLogLevel);
			Gtk.Table.TableChild w71 = (Gtk.Table.TableChild)this.table1[this.comboboxLogLevel];
			w71.LeftAttach = 1;
			w71.RightAttach = 2;
			w71.XOptions = Gtk.AttachOptions.Fill;
			w71.YOptions = Gtk.AttachOptions.Fill;
			
			this.comboboxMaxLogfileSize = Gtk.ComboBox.NewText();
			this.comboboxMaxLogfileSize.AppendText(Mono.Unix.Catalog.GetString("1"));
			this.comboboxMaxLogfileSize.AppendText(Mono.Unix.Catalog.GetString("2"));
			this.comboboxMaxLogfileSize.AppendText(Mono.Unix.Catalog.GetString("3"));
			this.comboboxMaxLogfileSize.AppendText(Mono.Unix.Catalog.GetString("4"));
			this.comboboxMaxLogfileSize.AppendText(Mono.Unix.Catalog.GetString("5"));
			this.comboboxMaxLogfileSize.AppendText(Mono.Unix.Catalog.GetString("6"));
			this.comboboxMaxLogfileSize.AppendText(Mono.Unix.Catalog.GetString("7"));
			this.comboboxMaxLogfileSize.AppendText(Mono.Unix.Catalog.GetString("8"));
			this.comboboxMaxLogfileSize.AppendText(Mono.Unix.Catalog.GetString("9"));
			this.comboboxMaxLogfileSize.AppendText(Mono.Unix.Catalog.GetString("10"));
			this.comboboxMaxLogfileSize.WidthRequest = 50;
			this.comboboxMaxLogfileSize.Name = "comboboxMaxLogfileSize";
			// Index 1, that is 2, is the default until SetValues replaces it.
			this.comboboxMaxLogfileSize.Active = 1;
			this.table1.Add(this.comboboxMaxLogfileSize);
			Gtk.Table.TableChild w72 = (Gtk.Table.TableChild)this.table1[this.comboboxMaxLogfileSize];
			w72.TopAttach = 1;
			w72.BottomAttach = 2;
			w72.LeftAttach = 1;
			w72.RightAttach = 2;
			w72.XOptions = Gtk.AttachOptions.Fill;
			w72.YOptions = Gtk.AttachOptions.Fill;
			
			this.comboboxTotalLogSize = Gtk.ComboBox.NewText();
			// These texts must stay plain integers, because OnButtonOkClicked parses ActiveText.
			// Their order must match the logSizes array in SetValues.
			this.comboboxTotalLogSize.AppendText(Mono.Unix.Catalog.GetString("5"));
			this.comboboxTotalLogSize.AppendText(Mono.Unix.Catalog.GetString("10"));
			this.comboboxTotalLogSize.AppendText(Mono.Unix.Catalog.GetString("15"));
			this.comboboxTotalLogSize.AppendText(Mono.Unix.Catalog.GetString("20"));
			this.comboboxTotalLogSize.AppendText(Mono.Unix.Catalog.GetString("25"));
			this.comboboxTotalLogSize.AppendText(Mono.Unix.Catalog.GetString("30"));
			this.comboboxTotalLogSize.WidthRequest = 50;
			this.comboboxTotalLogSize.Name = "comboboxTotalLogSize";
			this.comboboxTotalLogSize.Active = 0;
			this.table1.Add(this.comboboxTotalLogSize);
			Gtk.Table.TableChild w73 = (Gtk.Table.TableChild)this.table1[this.comboboxTotalLogSize];
			w73.TopAttach = 2;
			w73.BottomAttach = 3;
			w73.LeftAttach = 1;
			w73.RightAttach = 2;
			w73.XOptions = Gtk.AttachOptions.Fill;
			w73.YOptions = Gtk.AttachOptions.Fill;
			
			this.labelLogLevel = new Gtk.Label();
			this.labelLogLevel.Name = "labelLogLevel";
			this.labelLogLevel.Xalign = 0F;
			this.labelLogLevel.LabelProp = Mono.Unix.Catalog.GetString("Log level:");
			this.table1.Add(this.labelLogLevel);
			Gtk.Table.TableChild w74 = (Gtk.Table.TableChild)this.table1[this.labelLogLevel];
			w74.XOptions = Gtk.AttachOptions.Fill;
			w74.YOptions = Gtk.AttachOptions.Fill;
			
			this.labelMaxFilesize = new Gtk.Label();
			this.labelMaxFilesize.Name = "labelMaxFilesize";
			this.labelMaxFilesize.Xalign = 0F;
			this.labelMaxFilesize.LabelProp = Mono.Unix.Catalog.GetString("Max. file size (MB):");
			this.table1.Add(this.labelMaxFilesize);
			Gtk.Table.TableChild w75 = (Gtk.Table.TableChild)this.table1[this.labelMaxFilesize];
			w75.TopAttach = 1;
			w75.BottomAttach = 2;
			w75.XOptions = Gtk.AttachOptions.Fill;
			w75.YOptions = Gtk.AttachOptions.Fill;
			
			this.labelTotalLogSize = new Gtk.Label();
			this.labelTotalLogSize.Name = "labelTotalLogSize";
			this.labelTotalLogSize.Xalign = 0F;
			this.labelTotalLogSize.LabelProp = Mono.Unix.Catalog.GetString("Total log size:");
			this.table1.Add(this.labelTotalLogSize);
			Gtk.Table.TableChild w76 = (Gtk.Table.TableChild)this.table1[this.labelTotalLogSize];
			w76.TopAttach = 2;
			w76.BottomAttach = 3;
			w76.XOptions = Gtk.AttachOptions.Fill;
			w76.YOptions = Gtk.AttachOptions.Fill;
			
			this.vbox6.Add(this.table1);
			Gtk.Box.BoxChild w77 = (Gtk.Box.BoxChild)this.vbox6[this.table1];
			w77.Position = 0;
			w77.Expand = false;
			w77.Fill = false;
			this.notebookSettings.Add(this.vbox6);
			Gtk.Notebook.NotebookChild w78 = (Gtk.Notebook.NotebookChild)this.notebookSettings[this.vbox6];
			w78.Position = 4;
			
			this.labelLoggingTab = new Gtk.Label();
			this.labelLoggingTab.Name = "labelLoggingTab";
			this.labelLoggingTab.LabelProp = Mono.Unix.Catalog.GetString("Logging");
			this.notebookSettings.SetTabLabel(this.vbox6, this.labelLoggingTab);
			this.labelLoggingTab.ShowAll();
			
			dialogBox.Add(this.notebookSettings);
			Gtk.Box.BoxChild w79 = (Gtk.Box.BoxChild)dialogBox[this.notebookSettings];
			w79.Position = 0;
			w79.Expand = false;
			w79.Fill = false;
			
			// action area
			Gtk.HButtonBox actionArea = this.ActionArea;
			actionArea.Name = "dialog1_ActionArea";
			actionArea.Spacing = 10;
			actionArea.BorderWidth = 5;
			actionArea.LayoutStyle = Gtk.ButtonBoxStyle.End;
			
			this.buttonCancel = new Gtk.Button();
			this.buttonCancel.CanDefault = true;
			this.buttonCancel.CanFocus = true;
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.UseStock = true;
			this.buttonCancel.UseUnderline = true;
			this.buttonCancel.Label = "gtk-cancel";
			// AddActionWidget makes each button emit the dialog's response. OK also has its own
			// Clicked handler, wired below, which saves the settings.
			this.AddActionWidget(this.buttonCancel, Gtk.ResponseType.Cancel);
			Gtk.ButtonBox.ButtonBoxChild w80 = (Gtk.ButtonBox.ButtonBoxChild)actionArea[this.buttonCancel];
			w80.Expand = false;
			w80.Fill = false;
			
			this.buttonOk = new Gtk.Button();
			this.buttonOk.CanDefault = true;
			this.buttonOk.CanFocus = true;
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.UseStock = true;
			this.buttonOk.UseUnderline = true;
			this.buttonOk.Label = "gtk-ok";
			this.AddActionWidget(this.buttonOk, Gtk.ResponseType.Ok);
			Gtk.ButtonBox.ButtonBoxChild w81 = (Gtk.ButtonBox.ButtonBoxChild)actionArea[this.buttonOk];
			w81.Position = 1;
			w81.Expand = false;
			w81.Fill = false;
			
			// Shows the whole content tree, then sets the default size and shows the dialog
			// itself, so the dialog is visible before the constructor loads any values.
			if (this.Child != null)
			{
				this.Child.ShowAll();
			}
			this.DefaultWidth = 480;
			this.DefaultHeight = 448;
			this.Show();
			
			// Handlers are connected only after every widget exists and its Active default is set,
			// so none of those defaults trigger them. Any later change, including those made by
			// SetValues, does trigger them.
			this.buttonDeleteDevice.Clicked += new System.EventHandler(this.OnButtonDeleteDeviceClicked);
			this.buttonDeleteAccount.Clicked += new System.EventHandler(this.OnButtonDeleteAccountClicked);
			this.comboboxLanguage.Changed += new System.EventHandler(this.OnComboboxLanguageChanged);
			this.checkbuttonProxyAuto.Toggled += new System.EventHandler(this.OnCheckbuttonProxyAutoToggled);
			this.checkbuttonProxyManual.Toggled += new System.EventHandler(this.OnCheckbuttonProxyManualToggled);
			this.buttonOk.Clicked += new System.EventHandler(this.OnButtonOkClicked);
		}
	}
}
