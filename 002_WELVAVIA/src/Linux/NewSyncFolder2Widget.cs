/*
 * Provides a Gtk page that chooses where a sync folder will live: a new folder under Documents,
 * which is the default, a new folder in a browsed location, or an existing folder, plus an
 * optional size-limit checkbox. Toggling a radio button or closing a browse dialog updates the
 * browse buttons and calls RaisePathValidEvent, which reports through PathValid whether the
 * current choice can proceed. CheckSelectedFolder is the deeper check. It asks AppManager about
 * the choice against AppManager.Instance.CacheGeneral.networkCopy, poses questions or shows errors
 * over the assistant's window, and stores the resolved path in FolderPath. Build runs before
 * Translate, and Translate relabels the controls created by Build.
 */
namespace WELVAVIA.Linux
{
	using System;
	using Gtk;

	[System.ComponentModel.ToolboxItem(true)]
	public class NewSyncFolder2Widget : Gtk.Bin
	{
		public enum ViewMode
		{
			CreateNewSyncFolder,
			AcceptInvitation
		}

		public ViewMode Mode;

		private global::Gtk.VBox vbox11;

		private global::Gtk.Label labelPageHeader;

		private global::Gtk.Label labelPageDescription;

		private global::Gtk.RadioButton radiobuttonNewFolderInDocuments;

		private global::Gtk.RadioButton radiobuttonNewFolderInLocation;

		private global::Gtk.HBox hbox23;

		private global::Gtk.Entry entryLocation;

		private global::Gtk.Button buttonBrowseLocation;

		private global::Gtk.RadioButton radiobuttonExistingFolder;

		private global::Gtk.HBox hbox24;

		private global::Gtk.Entry entryExistingFolder;

		private global::Gtk.Button buttonBrowseExistingFolder;

		private global::Gtk.CheckButton checkbuttonLimitSize;

        /// <summary>
        /// Stays empty until CheckSelectedFolder runs. It then holds the default Documents path,
        /// the chosen existing folder, or the new-folder path computed for the location. It is
        /// assigned before the result is checked, so it is set even when the check fails.
        /// </summary>
        public string FolderPath = string.Empty;

		public NewSyncFolder2Widget ()
		{
			this.Build ();
			this.Translate ();
		}

		/// <summary>
		/// Starts with no subscribers; RaisePathValidEvent tests for null before invoking it.
		/// </summary>
		public event NewSyncFolder2Widget.PathValidHandler PathValid = null;

		public delegate void PathValidHandler(bool pathValid);

		/// <summary>
		/// Reads the checkbox even after HideLimitSizeOption hides it, so a box that was ticked
		/// earlier still reports true.
		/// </summary>
		public bool LimitSize
		{
			get { return this.checkbuttonLimitSize.Active; }
		}

		public bool IsFolderInDocuments
		{
			get { return this.radiobuttonNewFolderInDocuments.Active; }
		}

		public bool IsFolderInLocation
		{
			get { return this.radiobuttonNewFolderInLocation.Active; }
		}

		public bool IsExistingFolder
		{
			get { return this.radiobuttonExistingFolder.Active; }
		}

		/// <summary>
		/// Returns the entry text for the active radio button, or an empty string when the
		/// Documents choice is active. For example, with the existing-folder radio active and
		/// "/home/u/Data" in its entry, the result is "/home/u/Data".
		/// </summary>
		public string SelectedPath
		{
			get
			{
				if (this.radiobuttonNewFolderInLocation.Active)
				{
					return this.entryLocation.Text;
				}
				else if (this.radiobuttonExistingFolder.Active)
				{
					return this.entryExistingFolder.Text;
				}
				else
				{
					return string.Empty;
				}
			}
		}

		private void Translate ()
		{
			this.labelPageHeader.UseMarkup = true;
			this.labelPageHeader.Markup = string.Format ("<b>{0}</b>",
				L8n.LocalizedString ("Key_SelectSyncFolder"));

			this.labelPageDescription.Text = L8n.LocalizedString ("Key_SelectSFolderDefinition");
			this.radiobuttonNewFolderInDocuments.Label = L8n.LocalizedString ("Key_CreateSFolderDefault");
			this.radiobuttonNewFolderInLocation.Label = L8n.LocalizedString ("Key_CreateNewSyncFolder");
			this.radiobuttonExistingFolder.Label = L8n.LocalizedString ("Key_ExistingFolder");
			this.checkbuttonLimitSize.Label = L8n.LocalizedString ("Key_SelectFolderCheckToSetQuota");
		}

		/// <summary>
		/// Only hides the checkbox; its Active state and LimitSize are left unchanged.
		/// </summary>
		public void HideLimitSizeOption ()
		{
			this.checkbuttonLimitSize.Visible = false;
		}

		/// <summary>
		/// In a Gtk radio group, Toggled fires for the button that turns on and for the one that
		/// turns off, so the browse button's sensitivity follows Active both ways. Nothing in this
		/// class makes entryLocation sensitive, so its text comes only from the browse dialog.
		/// </summary>
		protected void OnRadiobuttonNewFolderInLocationToggled (object sender, System.EventArgs e)
		{
			this.buttonBrowseLocation.Sensitive = this.radiobuttonNewFolderInLocation.Active;
			this.RaisePathValidEvent ();
		}

		protected void OnRadiobuttonExistingFolderToggled (object sender, System.EventArgs e)
		{
			this.buttonBrowseExistingFolder.Sensitive = this.radiobuttonExistingFolder.Active;
			this.RaisePathValidEvent ();
		}

		protected void OnButtonBrowseLocationClicked (object sender, System.EventArgs e)
		{
			// The dialog has no parent window. Run blocks in a nested loop until the user
			// responds, and Filename holds the chosen folder only when Accept is returned.
			FileChooserDialog filechooser = new FileChooserDialog("Choose the folder", null, FileChooserAction.SelectFolder,
				"Cancel", ResponseType.Cancel, "Select", ResponseType.Accept);

			if (filechooser.Run() == (int)ResponseType.Accept)
			{
				this.entryLocation.Text = filechooser.Filename;
			}

			// Validity is reported again even when the dialog is cancelled; the entry is then
			// unchanged, so the result repeats the last state.
			this.RaisePathValidEvent ();

			// The dialog is destroyed only after Filename has been read, because reading it
			// afterwards would query a destroyed widget.
			filechooser.Destroy();
		}

		protected void OnButtonBrowseExistingFolderClicked (object sender, System.EventArgs e)
		{
			FileChooserDialog filechooser = new FileChooserDialog("Choose the folder", null, FileChooserAction.SelectFolder,
				"Cancel", ResponseType.Cancel, "Select", ResponseType.Accept);

			if (filechooser.Run() == (int)ResponseType.Accept)
			{
                this.entryExistingFolder.Text = filechooser.Filename;
			}

			this.RaisePathValidEvent ();

			filechooser.Destroy();
		}

		/// <summary>
		/// Switching back to Documents reports the page valid again, since that choice needs no
		/// path.
		/// </summary>
		protected void OnRadiobuttonNewFolderInDocumentsToggled (object sender, System.EventArgs e)
		{
            this.RaisePathValidEvent();
        }

        /// <summary>
        /// The Documents choice is always valid. The other two choices are valid only if their
        /// entry names a directory that exists. Directory.Exists returns false for an empty string,
        /// so the location choice with an empty entry reports false.
        /// </summary>
        private void RaisePathValidEvent()
        {
			bool pathValid = false;

            if (this.radiobuttonNewFolderInDocuments.Active)
			{
				pathValid = true;
			}
            else if (this.radiobuttonNewFolderInLocation.Active && System.IO.Directory.Exists(this.entryLocation.Text))
			{
				pathValid = true;
			}
			else if (this.radiobuttonExistingFolder.Active && System.IO.Directory.Exists(this.entryExistingFolder.Text))
			{
				pathValid = true;
			}

			if (PathValid != null)
			{
				PathValid (pathValid);
			}
		}

        public bool CheckSelectedFolder(Gtk.Assistant assistant = null)
        {
            bool checkFailed = false;
            ErrorIO.ID returnValue;
			// The radio state is read once, so every branch below works from the same choice even
			// if the dialogs shown give the user a chance to change it.
			bool selectedFolderInDocuments = this.IsFolderInDocuments;
            bool existingFolder = this.IsExistingFolder;

            try
            {
				// The Documents choice runs only its own checks; the general
				// CheckFSPathForFSNetwork step further down is in the other branch and is skipped
				// for it.
				if (selectedFolderInDocuments)
				{
                    string defaultFSPath = string.Empty;

                    // Passes the network's role and name; defaultFSPath is filled through the ref
                    // argument with the folder that would be used under the default location.
                    returnValue = AppManager.Instance.CheckDefaultFSPath(
                        AppManager.Instance.CacheGeneral.networkCopy.Role,
                        AppManager.Instance.CacheGeneral.networkCopy.Name,
						ref defaultFSPath);

                    this.FolderPath = defaultFSPath;

                    if (ErrorIO.ID.OK != returnValue)
                    {
                        if (returnValue == ErrorIO.ID.DefaultFSPathExists)
                        {
                            // The #folder# placeholder is replaced with the network name and
                            // #mydocuments# with the default folders path before the question is
                            // asked over the assistant's toplevel window.
                            string question = L8n.LocalizedString("Key_UseExistingFolder").Replace("#folder#",
                                AppManager.Instance.CacheGeneral.networkCopy.Name).Replace("#mydocuments#",
                                    AppManager.Instance.GetDefaultFSFoldersPath());

                            Gtk.ResponseType answer =
                                AppManager.Instance.ShowQuestion(question, "WELVAVIA", (Gtk.Window)assistant.Toplevel);

                            // Only a Yes answer continues. Reuse is then refused only when the
                            // folder is already synchronized, for example when
                            // IsFSFolderSynchronized returns FolderAlreadyWatched; every other
                            // result from that call is accepted.
                            if (answer == Gtk.ResponseType.Yes)
                            {
                                returnValue = AppManager.Instance.IsFSFolderSynchronized(defaultFSPath);

                                if (ErrorIO.ID.FolderAlreadyWatched == returnValue)
                                {
                                    AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(returnValue),
                                        "WELVAVIA", false, (Gtk.Window)assistant.Toplevel);

                                    checkFailed = true;
                                }
                            }
                            else
                            {
                                // Any answer other than Yes rejects reuse of the existing default
                                // folder.
                                checkFailed = true;
                            }
                        }
                        else if (returnValue == ErrorIO.ID.NotEmptyFolder)
                        {
                            AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(returnValue), "WELVAVIA",
								false, (Gtk.Window)assistant.Toplevel);

							checkFailed = true;
                        }
                        else
                        {
                            AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_UnknownErrorOccured"),
								"WELVAVIA", false, (Gtk.Window)assistant.Toplevel);

							checkFailed = true;
                        }
                    }
                }
                else
				{                    
                    string selectedPath = this.SelectedPath;

                    // An existing folder is taken as the selected path unchanged;
                    // CheckFSPathForFSNetwork validates it below.
                    if (existingFolder)
                    {
                        this.FolderPath = selectedPath;
                    }
                    else
                    {
                        string newFolderToCreate = string.Empty;

                        // Computes the folder to create from the chosen location and the network
                        // name and returns it through newFolderToCreate. Only DefinedFSPathExists
                        // is handled here; other codes go on to the general check.
                        returnValue = AppManager.Instance.CheckNewFSPathForFSNetwork(selectedPath,
                            AppManager.Instance.CacheGeneral.networkCopy.Name, ref newFolderToCreate);

                        this.FolderPath = newFolderToCreate;

                        if (returnValue == ErrorIO.ID.DefinedFSPathExists)
                        {
                            // The #folder# placeholder is replaced with the network name and
                            // #location# with the chosen location in the question.
                            string question = L8n.LocalizedString("Key_UseExistingFolderAlert").Replace("#folder#",
                                AppManager.Instance.CacheGeneral.networkCopy.Name).Replace("#location#", selectedPath);

                            Gtk.ResponseType answer =
                                AppManager.Instance.ShowQuestion(question, "WELVAVIA", (Gtk.Window)assistant.Toplevel);

                            // Unlike the Documents branch, only an explicit No fails here; any
                            // other answer goes on to the general check.
                            if (answer == Gtk.ResponseType.No)
                            {
                                checkFailed = true;
                            }
                        }
                    }

					// Skipped after a No answer, so the user sees no second dialog for a choice
					// already refused.
					if (!checkFailed)
					{
                        // Receives the selected location, not newFolderToCreate, along with the
                        // existingFolder flag that tells the check which of the two choices is
                        // being made.
                        returnValue = AppManager.Instance.CheckFSPathForFSNetwork(
                            AppManager.Instance.CacheGeneral.networkCopy.Role, selectedPath,
                            AppManager.Instance.CacheGeneral.networkCopy.Name, existingFolder);

                        if (ErrorIO.ID.OK != returnValue)
                        {
                            // FolderAlreadyWatched, PathNotExists and NotEmptyFolder each show
                            // ErrorIO's text for the code, NotSelectablePath shows a localized
                            // invalid-path message, and any other code shows the generic message.
                            // Every non-OK result fails the check.
                            if (returnValue == ErrorIO.ID.FolderAlreadyWatched)
                            {
                                AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(returnValue),
                                    "WELVAVIA", false, (Gtk.Window)assistant.Toplevel);

                                checkFailed = true;
                            }
							else if (returnValue == ErrorIO.ID.NotSelectablePath)
							{
								string error = L8n.LocalizedString ("Key_InvalidFSPath");
								AppManager.Instance.ShowMessage(error, "WELVAVIA", false, (Gtk.Window)assistant.Toplevel);

								checkFailed = true;
							}
                            else if (returnValue == ErrorIO.ID.PathNotExists)
                            {
                                AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(returnValue),
                                    "WELVAVIA", false, (Gtk.Window)assistant.Toplevel);

                                checkFailed = true;
                            }
                            else if (returnValue == ErrorIO.ID.NotEmptyFolder)
                            {
                                AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(returnValue),
                                    "WELVAVIA", false, (Gtk.Window)assistant.Toplevel);

                                checkFailed = true;
                            }
                            else
                            {
                                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_UnknownErrorOccured"),
                                    "WELVAVIA", false, (Gtk.Window)assistant.Toplevel);

                                checkFailed = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppManager.Instance.InfoLog.Write("Error selecting folder for FSNetwork: " + ex.ToString(), true);

                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_UnknownErrorOccured"),
                    "WELVAVIA", false, (Gtk.Window)assistant.Toplevel);

                checkFailed = true;
            }

            // Returns true only when no branch set checkFailed.
            return !checkFailed;
        }

		protected virtual void Build ()
		{
			// Gtk setup and attaching this Bin must happen before any child widget is created and
			// added.
			global::Stetic.Gui.Initialize(this);
			// Widget WELVAVIA.Linux.NewSyncFolder2Widget
			global::Stetic.BinContainer.Attach(this);
			this.Name = "WELVAVIA.Linux.NewSyncFolder2Widget";
			// Container child WELVAVIA.Linux.NewSyncFolder2Widget.Gtk.Container+ContainerChild
			this.vbox11 = new global::Gtk.VBox ();
			this.vbox11.Name = "vbox11";
			this.vbox11.Spacing = 6;
			this.vbox11.BorderWidth = ((uint)(6));
			// Container child vbox11.Gtk.Box+BoxChild
			this.labelPageHeader = new global::Gtk.Label ();
			this.labelPageHeader.WidthRequest = 370;
			this.labelPageHeader.Name = "labelPageHeader";
			this.labelPageHeader.Xalign = 0F;
			this.labelPageHeader.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Select the folder you want to synchronize.</b>");
			this.labelPageHeader.UseMarkup = true;
			this.labelPageHeader.Wrap = true;
			this.vbox11.Add (this.labelPageHeader);
			global::Gtk.Box.BoxChild w1 = ((global::Gtk.Box.BoxChild)(this.vbox11 [this.labelPageHeader]));
			w1.Position = 0;
			w1.Expand = false;
			w1.Fill = false;
			// Container child vbox11.Gtk.Box+BoxChild
			this.labelPageDescription = new global::Gtk.Label ();
			this.labelPageDescription.WidthRequest = 370;
			this.labelPageDescription.Name = "labelPageDescription";
			this.labelPageDescription.Xalign = 0F;
			this.labelPageDescription.LabelProp = global::Mono.Unix.Catalog.GetString ("Any subfolder(s) and files in this folder will be synchronized with the dev" +
					"ices you select in the next step.");
			this.labelPageDescription.Wrap = true;
			this.vbox11.Add (this.labelPageDescription);
			global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.vbox11 [this.labelPageDescription]));
			w2.Position = 1;
			w2.Expand = false;
			w2.Fill = false;
			// Container child vbox11.Gtk.Box+BoxChild
			this.radiobuttonNewFolderInDocuments = new global::Gtk.RadioButton (global::Mono.Unix.Catalog.GetString ("Create a folder under 'Documents'"));
			this.radiobuttonNewFolderInDocuments.WidthRequest = 360;
			this.radiobuttonNewFolderInDocuments.CanFocus = true;
			this.radiobuttonNewFolderInDocuments.Name = "radiobuttonNewFolderInDocuments";
			// Documents starts active, which matches RaisePathValidEvent treating that choice as
			// always valid.
			this.radiobuttonNewFolderInDocuments.Active = true;
			this.radiobuttonNewFolderInDocuments.DrawIndicator = true;
			this.radiobuttonNewFolderInDocuments.UseUnderline = true;
			// An SList built from a zero pointer is an empty list, so this button starts a new
			// radio group; the next two buttons join it by sharing its Group.
			this.radiobuttonNewFolderInDocuments.Group = new global::GLib.SList (global::System.IntPtr.Zero);
			this.vbox11.Add (this.radiobuttonNewFolderInDocuments);
			global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.vbox11 [this.radiobuttonNewFolderInDocuments]));
			w3.Position = 2;
			w3.Expand = false;
			w3.Fill = false;
			// Container child vbox11.Gtk.Box+BoxChild
			this.radiobuttonNewFolderInLocation = new global::Gtk.RadioButton (global::Mono.Unix.Catalog.GetString ("Create new folder in the following location:"));
			this.radiobuttonNewFolderInLocation.WidthRequest = 360;
			this.radiobuttonNewFolderInLocation.CanFocus = true;
			this.radiobuttonNewFolderInLocation.Name = "radiobuttonNewFolderInLocation";
			this.radiobuttonNewFolderInLocation.DrawIndicator = true;
			this.radiobuttonNewFolderInLocation.UseUnderline = true;
			this.radiobuttonNewFolderInLocation.Group = this.radiobuttonNewFolderInDocuments.Group;
			this.vbox11.Add (this.radiobuttonNewFolderInLocation);
			global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.vbox11 [this.radiobuttonNewFolderInLocation]));
			w4.Position = 3;
			w4.Expand = false;
			w4.Fill = false;
			// Container child vbox11.Gtk.Box+BoxChild
			this.hbox23 = new global::Gtk.HBox ();
			this.hbox23.Name = "hbox23";
			this.hbox23.Spacing = 6;
			// Container child hbox23.Gtk.Box+BoxChild
			this.entryLocation = new global::Gtk.Entry ();
			// The entries and browse buttons start insensitive to match the Documents default; the
			// toggle handlers turn on only the buttons.
			this.entryLocation.Sensitive = false;
			this.entryLocation.CanFocus = true;
			this.entryLocation.Name = "entryLocation";
			this.entryLocation.IsEditable = true;
			this.entryLocation.InvisibleChar = '•';
			this.hbox23.Add (this.entryLocation);
			// No Expand or Fill is set here, so the entry keeps the Box.Add defaults and takes the
			// row's spare width while the browse button stays at its natural size.
			global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(this.hbox23 [this.entryLocation]));
			w5.Position = 0;
			// Container child hbox23.Gtk.Box+BoxChild
			this.buttonBrowseLocation = new global::Gtk.Button ();
			this.buttonBrowseLocation.Sensitive = false;
			this.buttonBrowseLocation.CanFocus = true;
			this.buttonBrowseLocation.Name = "buttonBrowseLocation";
			this.buttonBrowseLocation.UseUnderline = true;
			this.buttonBrowseLocation.Label = global::Mono.Unix.Catalog.GetString ("...");
			this.hbox23.Add (this.buttonBrowseLocation);
			global::Gtk.Box.BoxChild w6 = ((global::Gtk.Box.BoxChild)(this.hbox23 [this.buttonBrowseLocation]));
			w6.Position = 1;
			w6.Expand = false;
			w6.Fill = false;
			this.vbox11.Add (this.hbox23);
			global::Gtk.Box.BoxChild w7 = ((global::Gtk.Box.BoxChild)(this.vbox11 [this.hbox23]));
			w7.Position = 4;
			w7.Expand = false;
			w7.Fill = false;
			// Container child vbox11.Gtk.Box+BoxChild
			this.radiobuttonExistingFolder = new global::Gtk.RadioButton (global::Mono.Unix.Catalog.GetString ("Select an existing folder:"));
			this.radiobuttonExistingFolder.WidthRequest = 360;
			this.radiobuttonExistingFolder.CanFocus = true;
			this.radiobuttonExistingFolder.Name = "radiobuttonExistingFolder";
			this.radiobuttonExistingFolder.DrawIndicator = true;
			this.radiobuttonExistingFolder.UseUnderline = true;
			this.radiobuttonExistingFolder.Group = this.radiobuttonNewFolderInDocuments.Group;
			this.vbox11.Add (this.radiobuttonExistingFolder);
			global::Gtk.Box.BoxChild w8 = ((global::Gtk.Box.BoxChild)(this.vbox11 [this.radiobuttonExistingFolder]));
			w8.Position = 5;
			w8.Expand = false;
			w8.Fill = false;
			// Container child vbox11.Gtk.Box+BoxChild
			this.hbox24 = new global::Gtk.HBox ();
			this.hbox24.Name = "hbox24";
			this.hbox24.Spacing = 6;
			// Container child hbox24.Gtk.Box+BoxChild
			this.entryExistingFolder = new global::Gtk.Entry ();
			this.entryExistingFolder.Sensitive = false;
			this.entryExistingFolder.CanFocus = true;
			this.entryExistingFolder.Name = "entryExistingFolder";
			this.entryExistingFolder.IsEditable = true;
			this.entryExistingFolder.InvisibleChar = '•';
			this.hbox24.Add (this.entryExistingFolder);
			global::Gtk.Box.BoxChild w9 = ((global::Gtk.Box.BoxChild)(this.hbox24 [this.entryExistingFolder]));
			w9.Position = 0;
			// Container child hbox24.Gtk.Box+BoxChild
			this.buttonBrowseExistingFolder = new global::Gtk.Button ();
			this.buttonBrowseExistingFolder.Sensitive = false;
			this.buttonBrowseExistingFolder.CanFocus = true;
			this.buttonBrowseExistingFolder.Name = "buttonBrowseExistingFolder";
			this.buttonBrowseExistingFolder.UseUnderline = true;
			this.buttonBrowseExistingFolder.Label = global::Mono.Unix.Catalog.GetString ("...");
			this.hbox24.Add (this.buttonBrowseExistingFolder);
			global::Gtk.Box.BoxChild w10 = ((global::Gtk.Box.BoxChild)(this.hbox24 [this.buttonBrowseExistingFolder]));
			w10.Position = 1;
			w10.Expand = false;
			w10.Fill = false;
			this.vbox11.Add (this.hbox24);
			global::Gtk.Box.BoxChild w11 = ((global::Gtk.Box.BoxChild)(this.vbox11 [this.hbox24]));
			w11.Position = 6;
			w11.Expand = false;
			w11.Fill = false;
			// Container child vbox11.Gtk.Box+BoxChild
			this.checkbuttonLimitSize = new global::Gtk.CheckButton ();
			this.checkbuttonLimitSize.CanFocus = true;
			this.checkbuttonLimitSize.Name = "checkbuttonLimitSize";
			this.checkbuttonLimitSize.Label = global::Mono.Unix.Catalog.GetString ("Check to limit folder size");
			this.checkbuttonLimitSize.DrawIndicator = true;
			this.checkbuttonLimitSize.UseUnderline = true;
			this.vbox11.Add (this.checkbuttonLimitSize);
			global::Gtk.Box.BoxChild w12 = ((global::Gtk.Box.BoxChild)(this.vbox11 [this.checkbuttonLimitSize]));
			w12.Position = 7;
			w12.Expand = false;
			w12.Fill = false;
			this.Add (this.vbox11);
			// ShowAll makes every child visible, while Hide on the Bin keeps the page itself
			// hidden until its host shows it.
			if ((this.Child != null))
			{
				this.Child.ShowAll ();
			}
			this.Hide ();
			// Handlers are connected only after Documents has been made active above, so building
			// the page raises no PathValid. The first report comes from a later toggle or browse.
			this.radiobuttonNewFolderInDocuments.Toggled += new global::System.EventHandler (this.OnRadiobuttonNewFolderInDocumentsToggled);
			this.radiobuttonNewFolderInLocation.Toggled += new global::System.EventHandler (this.OnRadiobuttonNewFolderInLocationToggled);
			this.buttonBrowseLocation.Clicked += new global::System.EventHandler (this.OnButtonBrowseLocationClicked);
			this.radiobuttonExistingFolder.Toggled += new global::System.EventHandler (this.OnRadiobuttonExistingFolderToggled);
			this.buttonBrowseExistingFolder.Clicked += new global::System.EventHandler (this.OnButtonBrowseExistingFolderClicked);
		}
	}
}
