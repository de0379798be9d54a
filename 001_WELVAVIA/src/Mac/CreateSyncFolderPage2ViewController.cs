/*
 * Second page of the sync-folder flow, used both to create a new sync folder and to accept an
 * invitation, as chosen by the static Mode that the calling page sets. The user picks the default
 * documents location, a new folder under a chosen location, or an existing folder. LayoutControls
 * keeps the radio buttons, path fields and browse buttons in line with the static
 * CreateFolderLocation. OnNext runs CheckSelectedFolder, which resolves FolderPath through
 * AppManager and then runs CheckQuota, before joining, opening the size-limit page or creating the
 * network. Network details come from AppManager.Instance.CacheGeneral.networkCopy, which must be
 * filled before this view appears.
 */
using System;
using System.Drawing;
using Foundation;
using AppKit;

namespace WELVAVIA.Mac
{
	public partial class CreateSyncFolderPage2ViewController : NSViewController
    {
        /// <summary>
        /// Selects the header text, which step labels show, and whether the size-limit checkbox and
        /// Back button appear; CheckQuota and OnNext also branch on it.
        /// </summary>
        public enum ViewMode
        {
            CreateNewSyncFolder = 0,
            AcceptInvitation = 1
        }

        /// <summary>
        /// Static, so the caller sets it before the segue (page 1 sets CreateNewSyncFolder), and it
        /// stays set for later instances until changed again.
        /// </summary>
        public static ViewMode Mode; // Set from where it is called
        /// <summary>
        /// 0 means the default documents location, 1 a new folder at a chosen location, and 2 an
        /// existing folder. It is static, so the last choice is shown again the next time the view
        /// appears.
        /// </summary>
        public static int CreateFolderLocation = 0;

        #region Private Variables

        /// <summary>
        /// Resolved target path filled in by CheckSelectedFolder. CheckQuota takes the disk root
        /// from it, and OnNext passes it to JoinNetwork, CreateNetwork or the size-limit page, so
        /// CheckSelectedFolder must run first.
        /// </summary>
        string FolderPath = "";

        #endregion

        #region Computed Properties

        public static AppDelegate App
        {
            get
            {
                return (AppDelegate)NSApplication.SharedApplication.Delegate;
            }
        }
        #endregion

        #region Constructors

        // Called when created from unmanaged code
        public CreateSyncFolderPage2ViewController(IntPtr handle) : base(handle)
        {
        }
        #endregion

        #region Override Methods

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();

            // Setup
            FolderDocumentsRadioButton.Activated += (sender, e) =>
            {
                // Each radio handler records the choice and then lays out again, which also
                // switches the other two radio buttons off.
                CreateFolderLocation = 0;
                LayoutControls();
            };
            NewFolderLocationRadioButton.Activated += (sender, e) =>
            {
                CreateFolderLocation = 1;
                LayoutControls();
            };
            ExistingFolderRadioButton.Activated += (sender, e) =>
            {
                CreateFolderLocation = 2;
                LayoutControls();
            };
            NewFolderLocationBrowseButton.Activated += (sender, e) =>
            {
                // A cancelled panel yields null, which leaves the typed path unchanged.
                string selectedFolderPath = SelectFolder();
                if (selectedFolderPath != null)
                {
                    NewFolderLocationText.StringValue = selectedFolderPath;
                }
            };
            ExistingFolderBrowseButton.Activated += (sender, e) =>
            {
                string selectedFolderPath = SelectFolder();
                if (selectedFolderPath != null)
                {
                    ExistingFolderText.StringValue = selectedFolderPath;
                }
            };

            // Size the controls
            LayoutControls();
        }

        /// <summary>
        /// Shows a modal open panel limited to directories and returns the path of the first chosen
        /// URL, or null when the panel is not confirmed or gives no URL.
        /// </summary>
        string SelectFolder()
        {
            string folderPath = null;

            NSOpenPanel openPanel = NSOpenPanel.OpenPanel;
            openPanel.CanChooseFiles = false;
            openPanel.CanChooseDirectories = true;

            nint longResult = openPanel.RunModal();
            // RunModal returns 1 for the OK response; any other result, such as cancel, keeps
            // folderPath null.
            if (longResult == 1)
            {
                NSUrl theUrl = openPanel.Urls[0];
                if (theUrl != null)
                {
                    folderPath = theUrl.Path;
                }
            }

            return folderPath;
        }

        /// <summary>
        /// Applies both the mode-specific visibility and the location choice. It also writes
        /// CreateFolderLocation back, so afterwards the value is always 0, 1 or 2 and matches the
        /// radio states that CheckSelectedFolder reads.
        /// </summary>
        void LayoutControls()
        {
            // Mode specific
            switch (Mode)
            {
                case ViewMode.CreateNewSyncFolder:
                    HeaderTitleLabel.StringValue = L8n.LocalizedString("Key_NewSFolder");
                    Step1TitleLabel.Hidden = false;
                    Step2TitleLabel.Hidden = false;
                    Step3TitleLabel.Hidden = false;
                    LimitFolderSizeCheckbox.Hidden = false;
                    BackButton.Hidden = false;
                    break;

                // Joining shows only the step-2 label and hides the size-limit checkbox and Back
                // button, since in this mode OnNext goes straight to JoinNetwork.
                case ViewMode.AcceptInvitation:
                    HeaderTitleLabel.StringValue = L8n.LocalizedString("Key_JoinSyncFolder");
                    Step1TitleLabel.Hidden = true;
                    Step2TitleLabel.Hidden = false;
                    Step3TitleLabel.Hidden = true;
                    LimitFolderSizeCheckbox.Hidden = true;
                    BackButton.Hidden = true;
                    break;
            }

            // Folder location specific
            switch (CreateFolderLocation)
            {
                // Handles 0 and any out-of-range value by resetting it to the documents default
                // and hiding both path fields and both browse buttons.
                default: // My Documents
                    CreateFolderLocation = 0;
                    FolderDocumentsRadioButton.State = NSCellStateValue.On;
                    NewFolderLocationRadioButton.State = NSCellStateValue.Off;
                    ExistingFolderRadioButton.State = NSCellStateValue.Off;
                    NewFolderLocationText.Hidden = true;
                    NewFolderLocationBrowseButton.Hidden = true;
                    ExistingFolderText.Hidden = true;
                    ExistingFolderBrowseButton.Hidden = true;
                    break;

                case 1: // New location
                    CreateFolderLocation = 1;
                    FolderDocumentsRadioButton.State = NSCellStateValue.Off;
                    NewFolderLocationRadioButton.State = NSCellStateValue.On;
                    ExistingFolderRadioButton.State = NSCellStateValue.Off;
                    NewFolderLocationText.Hidden = false;
                    NewFolderLocationBrowseButton.Hidden = false;
                    ExistingFolderText.Hidden = true;
                    ExistingFolderBrowseButton.Hidden = true;
                    break;

                case 2: // Existing location
                    CreateFolderLocation = 2;
                    FolderDocumentsRadioButton.State = NSCellStateValue.Off;
                    NewFolderLocationRadioButton.State = NSCellStateValue.Off;
                    ExistingFolderRadioButton.State = NSCellStateValue.On;
                    NewFolderLocationText.Hidden = true;
                    NewFolderLocationBrowseButton.Hidden = true;
                    ExistingFolderText.Hidden = false;
                    ExistingFolderBrowseButton.Hidden = false;
                    break;
            }
        }

        /// <summary>
        /// Returns true only when the chosen location passes every check; on any failure it shows a
        /// message and returns false. Each branch sets FolderPath before the checks that can abort.
        /// Any exception is logged and reported as an unknown error.
        /// </summary>
        bool CheckSelectedFolder()
        {
            ErrorIO.ID Err;
            bool abort = false;
            // Reads the radio states rather than CreateFolderLocation; LayoutControls keeps the
            // two in agreement.
            bool useDefaultFSPath = FolderDocumentsRadioButton.State == NSCellStateValue.On;
            bool isExistingFSFolder = ExistingFolderRadioButton.State == NSCellStateValue.On;

            try
            {
                // My Documents?
                if (useDefaultFSPath == true)
                {
                    // Check path
                    string thisFolderPath = "";
                    // For the default location AppManager fills thisFolderPath from the network's
                    // role and name. DefaultFSPathExists means a folder of that name already
                    // exists there, and the user is offered the chance to reuse it.
                    Err = AppManager.Instance.CheckDefaultFSPath(AppManager.Instance.CacheGeneral.networkCopy.Role, AppManager.Instance.CacheGeneral.networkCopy.Name, ref thisFolderPath);
                    FolderPath = thisFolderPath;

                    // Exists?
                    if (Err != ErrorIO.ID.NoError)
                    {
                        if (Err == ErrorIO.ID.DefaultFSPathExists)
                        {
                            // Use exsistsing SFolder?
                            string msgTxt = L8n.LocalizedString("Key_UseExistingFolder").Replace("#folder#", AppManager.Instance.CacheGeneral.networkCopy.Name).Replace("#mydocuments#", AppManager.Instance.GetDefaultFSFoldersPath());
                            if (AppManager.Instance.ShowQuestion(msgTxt) == DialogResult.Yes)
                            {
                                // Yes, check if not 1. already synchronized or 2. subfolder of sync folder
                                Err = AppManager.Instance.IsFSFolderSynchronized(thisFolderPath);
                                // Reuse is refused only when the folder is already watched; any
                                // other result from IsFSFolderSynchronized lets the flow go on to
                                // the quota check.
                                if (Err == ErrorIO.ID.FolderAlreadyWatched)
                                {
                                    AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(Err), null, false);
                                    abort = true;
                                }
                            }
                            else
                            {
                                // No. back to where we started
                                abort = true;
                            }
                        }
                        else if (Err == ErrorIO.ID.NotEmptyFolder)
                        {
                            AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(Err), null, false);
                            abort = true;
                        }
                        else
                        {
                            AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_UnknownErrorOccured"), null, false);
                            abort = true;
                        }
                    }
                }
                else
                {
                    // Holds the raw text typed for either option; this text, not FolderPath, is
                    // what goes to CheckFSPathForFSNetwork below.
                    string folderLocationTextEntered = "";

                    // Required for doing currect account selection
                    if (isExistingFSFolder)
                    {
                        folderLocationTextEntered = ExistingFolderText.StringValue;
                        FolderPath = folderLocationTextEntered;
                    }
                    else
                    {
                        folderLocationTextEntered = NewFolderLocationText.StringValue;

                        //check if the path is any of the existing paths
                        string newSyncFolderLocation = "";
                        // For a new location, AppManager builds the folder path to create from the
                        // typed location and the network name and returns it in
                        // newSyncFolderLocation. DefinedFSPathExists asks the user whether to
                        // reuse that folder.
                        Err = AppManager.Instance.CheckNewFSPathForFSNetwork(folderLocationTextEntered, AppManager.Instance.CacheGeneral.networkCopy.Name, ref newSyncFolderLocation);
                        FolderPath = newSyncFolderLocation;

                        //for the new folder location the specified path belongs to an existing folder
                        if (Err == ErrorIO.ID.DefinedFSPathExists)
                        {
                            string msgTxt = L8n.LocalizedString("Key_UseExistingFolderAlert").Replace("#folder#", AppManager.Instance.CacheGeneral.networkCopy.Name).Replace("#location#", folderLocationTextEntered);
                            if (AppManager.Instance.ShowQuestion(msgTxt) == DialogResult.No)
                            {
                                // No. back to where we started
                                abort = true;
                            }
                        }
                    }

                    // Check path
                    if (abort == false)
                    {
                        // Shared check for both non-default options, passing the existing-folder
                        // flag along. Known error IDs show their own text, and anything else shows
                        // the unknown-error message.
                        Err = AppManager.Instance.CheckFSPathForFSNetwork(AppManager.Instance.CacheGeneral.networkCopy.Role, folderLocationTextEntered, AppManager.Instance.CacheGeneral.networkCopy.Name, isExistingFSFolder);
                        if (Err != ErrorIO.ID.NoError)
                        {
                            if (Err == ErrorIO.ID.FolderAlreadyWatched)
                            {
                                AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(Err), null, false);
                                abort = true;
                            }
                            else if (Err == ErrorIO.ID.NotSelectablePath)
                            {
                                string msgTxt = L8n.LocalizedString("Key_InvalidFSPath");
                                AppManager.Instance.ShowMessage(msgTxt, null, false);
                                abort = true;
                            }
                            else if (Err == ErrorIO.ID.PathNotExists)
                            {
                                AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(Err), null, false);
                                abort = true;
                            }
                            else if (Err == ErrorIO.ID.NotEmptyFolder)
                            {
                                AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(Err), null, false);
                                abort = true;
                            }
                            else
                            {
                                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_UnknownErrorOccured"), null, false);
                                abort = true;
                            }
                        }
                    }
                }

                // The quota check runs only when every path check has passed, so FolderPath is
                // already set when CheckQuota uses it.
                if (!abort)
                {
                    abort = !CheckQuota();
                }
            }
            catch (Exception exc)
            {
                AppManager.Instance.InfoLog.Write("Error selecting folder for FSNetwork: " + exc.ToString(), true);
                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_UnknownErrorOccured"), null, false);
                abort = true;
            }

            return !abort;
        }

        /// <summary>
        /// Records a statistic and checks disk space for the chosen folder, returning false after
        /// showing a message when space is short. Creating on a free license forces fixed quota
        /// settings. Joining compares the network's quota size and its current folder size against
        /// the free space.
        /// </summary>
        bool CheckQuota()
        {
            if (Mode == ViewMode.CreateNewSyncFolder)
            {
                // Stats
                AppManager.Instance.InsertStat("createFsSelectfolder", "1");
                AppManager.Instance.SaveStats();

                // Check free quota
                if (AppManager.Instance.License.IsFree)
                {
                    // Don't let limit folder size or check for warnings
                    AppManager.Instance.CacheGeneral.networkCopy.QuotaSize = 2147483648L;
                    // On a free license these values, with the quota size of 2147483648 bytes set
                    // just above, replace whatever the network copy held: selection 1, warning
                    // limit 15 and MoveFile when the quota is exceeded.
                    AppManager.Instance.CacheGeneral.quotaSizeSelection = 1;
                    AppManager.Instance.CacheGeneral.networkCopy.QuotaWarningLimit = 15;
                    AppManager.Instance.CacheGeneral.networkCopy.QuotaSizeExceededAction = QuotaSizeLimitExceededAction.MoveFile;

                    // Check disk space
                    long availableDiskSpace = DiskData.GetFreeDiskSpace(System.IO.Directory.GetDirectoryRoot(FolderPath));
                    // Free space is measured on the root of FolderPath, and a quota larger than
                    // that stops creation. Paid licenses skip all space checks when creating.
                    if (AppManager.Instance.CacheGeneral.networkCopy.QuotaSize > availableDiskSpace)
                    {
                        AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_QuotaErrorMsgFolderSizeCreate"), L8n.LocalizedString("Key_Error"), false);
                        return false;
                    }
                }
            }
            else
            {
                // Stats
                AppManager.Instance.InsertStat("joinFsSelectfolder", "1");
                AppManager.Instance.SaveStats();

                bool error1 = false;
                bool error2 = false;
                long accessibleDiskSize = DiskData.GetFreeDiskSpace(System.IO.Directory.GetDirectoryRoot(FolderPath));
                double showMinimumDiskSpace = 0;
                double showMinimumDiskSpace2 = 0;
                string stringToDisplay = string.Empty;
                string stringToDisplay2 = string.Empty;

                // Limit folder size?
                long requiredDiskSize = System.Convert.ToInt64(accessibleDiskSize);
                // For an existing folder, its contents already occupy the disk, so their size is
                // added to the free space to get the capacity compared below. Example:
                // 5,000,000,000 bytes free plus 3,000,000,000 in the folder gives 8,000,000,000.
                if (CreateFolderLocation == 2) // Use existing folder
                {
                    requiredDiskSize = System.Convert.ToInt64(accessibleDiskSize) + AppManager.Instance.CacheGeneral.networkCopy.CurrentSFolderSize;
                }

                // error1 means the network's quota exceeds that capacity. The shortfall, quota
                // minus free space, is raised by the warning-limit percentage for display.
                // Example: a quota of 6,000,000,000, 4,000,000,000 free and a limit of 10 give
                // 2,000,000,000 × 1.1 = 2,200,000,000, which falls in the gigabytes band.
                if (AppManager.Instance.CacheGeneral.networkCopy.QuotaSize > requiredDiskSize)
                {
                    error1 = true;
                    showMinimumDiskSpace = AppManager.Instance.CacheGeneral.networkCopy.QuotaSize - accessibleDiskSize;
                    double value = System.Convert.ToDouble(AppManager.Instance.CacheGeneral.networkCopy.QuotaWarningLimit);
                    double valueToAdd = 1 + (value / 100);
                    showMinimumDiskSpace = showMinimumDiskSpace * valueToAdd;
                    ByteConverterForDisplay BC = new ByteConverterForDisplay(System.Convert.ToInt64(showMinimumDiskSpace));

                    // Picks the display unit by byte thresholds: below 1024 uses kilobytes, below
                    // 1073741824 megabytes, below 1099511627776 gigabytes, and anything above uses
                    // terabytes. A shortfall of 0 or less leaves the string empty.
                    if (showMinimumDiskSpace > 0 && showMinimumDiskSpace < 1024)
                    {
                        stringToDisplay = BC.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.kilobytes);
                    }
                    else if (showMinimumDiskSpace >= 1024 && showMinimumDiskSpace < 1073741824)
                    {
                        stringToDisplay = BC.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.megabytes);
                    }
                    else if (showMinimumDiskSpace >= 1073741824 && showMinimumDiskSpace < 1099511627776)
                    {
                        stringToDisplay = BC.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.gigabytes);
                    }
                    else if (showMinimumDiskSpace >= 1099511627776)
                    {
                        stringToDisplay = BC.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.terabytes);
                    }
                }

                // error2 means the folder's current size exceeds the capacity. Its shortfall is
                // the current size minus the free space, scaled the same way into
                // stringToDisplay2.
                if (AppManager.Instance.CacheGeneral.networkCopy.CurrentSFolderSize > requiredDiskSize)
                {
                    error2 = true;
                    showMinimumDiskSpace2 = System.Convert.ToDouble(AppManager.Instance.CacheGeneral.networkCopy.CurrentSFolderSize - System.Convert.ToInt64(accessibleDiskSize));
                    double value = System.Convert.ToDouble(AppManager.Instance.CacheGeneral.networkCopy.QuotaWarningLimit);
                    double valueToAdd = 1 + (value / 100);
                    showMinimumDiskSpace2 = showMinimumDiskSpace2 * valueToAdd;
                    ByteConverterForDisplay BC = new ByteConverterForDisplay(System.Convert.ToInt64(showMinimumDiskSpace2));

                    if (showMinimumDiskSpace2 > 0 && showMinimumDiskSpace2 < 1024)
                    {
                        stringToDisplay2 = BC.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.kilobytes);
                    }
                    else if (showMinimumDiskSpace2 >= 1024 && showMinimumDiskSpace2 < 1073741824)
                    {
                        stringToDisplay2 = BC.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.megabytes);
                    }
                    else if (showMinimumDiskSpace2 >= 1073741824 && showMinimumDiskSpace2 < 1099511627776)
                    {
                        stringToDisplay2 = BC.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.gigabytes);
                    }
                    else if (showMinimumDiskSpace2 >= 1099511627776)
                    {
                        stringToDisplay2 = BC.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.terabytes);
                    }
                }


                // No enough disk space
                if (AppManager.Instance.CacheGeneral.networkCopy.Role == Role.Admin)
                {
                    // Admins get a message that names only the network. A quota shortfall is
                    // reported ahead of a folder-size shortfall, and either one stops the flow.
                    if (error1 == true)
                    {
                        string msgTxt = L8n.LocalizedString("Key_QuotaErrorMsgJoinSizeAdminCont");
                        msgTxt = msgTxt.Replace("#NetworkName#", AppManager.Instance.CacheGeneral.networkCopy.Name);
                        AppManager.Instance.ShowMessage(msgTxt, null, false);
                        return false;
                    }
                    else if (error2 == true)
                    {
                        string msgTxt = L8n.LocalizedString("Key_QuotaErrorMsgJoinSpaceAdminCont");
                        msgTxt = msgTxt.Replace("#NetworkName#", AppManager.Instance.CacheGeneral.networkCopy.Name);
                        AppManager.Instance.ShowMessage(msgTxt, null, false);
                        return false;
                    }
                }
                else
                {
                    // Non-admins also see the minimum required space text substituted for the
                    // #MinReqDiskSpace# placeholder.
                    if (error1 == true)
                    {
                        string msgTxt = L8n.LocalizedString("Key_QuotaErrorMsgJoinSizeNonAdminCont");
                        msgTxt = msgTxt.Replace("#NetworkName#", AppManager.Instance.CacheGeneral.networkCopy.Name);
                        msgTxt = msgTxt.Replace("#MinReqDiskSpace# ", stringToDisplay + " ");
                        AppManager.Instance.ShowMessage(msgTxt, null, false);
                        return false;
                    }
                    else if (error2 == true)
                    {
                        string msgTxt = L8n.LocalizedString("Key_QuotaErrorMsgJoinSpaceNonAdminCont");
                        msgTxt = msgTxt.Replace("#NetworkName#", AppManager.Instance.CacheGeneral.networkCopy.Name);
                        msgTxt = msgTxt.Replace("#MinReqDiskSpace#", stringToDisplay2 + " ");
                        AppManager.Instance.ShowMessage(msgTxt, null, false);
                        return false;
                    }
                    else if (error1 || error2)
                    {
                        return false;
                    }
                }
            }

            // Reached when no shortfall was found, or when creating on a paid license.
            return true;
        }
        #endregion

        #region Actions

        /// <summary>
        /// Leaves the static Mode and CreateFolderLocation as they are, so a later visit shows the
        /// same location choice.
        /// </summary>
        [Action("OnCancel:")]
        void OnCancel(NSObject sender)
        {
            // Close the window
            View.Window.Close();
        }

        /// <summary>
        /// Nothing proceeds unless CheckSelectedFolder succeeds; on failure its message has already
        /// been shown and the page stays open.
        /// </summary>
        [Action("OnNext:")]
        void OnNext(NSObject sender)
        {
            // OK?
            if (CheckSelectedFolder() == false)
            {
                return;
            }

            // Create or accept?
            bool useDefaultFSPath = CreateFolderLocation == 0;
            // These flags come from CreateFolderLocation, which LayoutControls keeps equal to the
            // radio states that CheckSelectedFolder used.
            bool isExistingFSFolder = CreateFolderLocation == 2;
            // A failed join closes the window instead of leaving this page open.
            if (Mode == ViewMode.AcceptInvitation)
            {
                // Accept
                if (AppManager.Instance.JoinNetwork(FolderPath, useDefaultFSPath, isExistingFSFolder))
                {
                    PerformSegue("CreateSyncFolderPage2ToSyncFolderJoinedSegue", this);
                }
                else
                {
                    View.Window.Close();
                }
            }
            else
            {
                // Limit folder size?
                if (LimitFolderSizeCheckbox.State == NSCellStateValue.On)
                {
                    // Check user account version limitations after getting total file size before creating network
                    if (Mode == ViewMode.CreateNewSyncFolder || (AppManager.Instance.License.AdminAllowed || (!AppManager.Instance.License.AdminAllowed && AppManager.Instance.CacheGeneral.networkCopy.Role == Role.Admin)))
                    {
                        // Before the size-limit page opens, the resolved path and the folder's
                        // current size are stored on the network copy; the network itself is not
                        // created at this point.
                        AppManager.Instance.CacheGeneral.networkCopy.FSPath = FolderPath;
                        AppManager.Instance.CacheGeneral.networkCopy.CurrentSFolderSize = DiskData.GetCurrentDirectorySize(FolderPath);
                        LimitSyncFolderSizeViewController.Mode = LimitSyncFolderSizeViewController.ViewMode.Create;
                        PerformSegue("CreateSyncFolderPage2ToLimitSyncFolderSizeSegue", this);
                    }
                }
                else
                {
                    // Create
                    if (AppManager.Instance.CreateNetwork(FolderPath, useDefaultFSPath, isExistingFSFolder))
                    {
                        // Moves to page 3 only when CreateNetwork reports success; otherwise the
                        // page stays open.
                        PerformSegue("CreateSyncFolderPage2ToPage3Segue", this);
                    }
                }
            }
        }
        #endregion
    }
}
