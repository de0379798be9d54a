/*
 * Shows and edits the size quota of the sync folder held in
 * AppManager.Instance.CacheGeneral.networkCopy, which must be set before the view appears,
 * together with the static Mode. Layout fills the labels with the current folder size, the free
 * disk space and a default or computed limit, each in MB, GB or TB. It also colours values red,
 * and locks fields according to the license, the folder's role, the disk space and the Mode.
 * Validate turns the typed limit and unit back into bytes, checks it and the warning percentage,
 * and only then writes them into networkCopy. In Create mode OnNext runs Validate, creates or
 * joins the folder and moves to the next page; the other modes just close the window.
 */
using System;
using System.IO;
using Foundation;
using AppKit;
using WELVAVIA.X;

namespace WELVAVIA.Mac
{
    public partial class LimitSyncFolderSizeViewController : NSViewController
    {
        #region Other

        /// <summary>
        /// Create is part of the folder-creation wizard; View shows the quota read-only; Manage
        /// lets the user edit it.
        /// </summary>
        public enum ViewMode { Create, View, Manage };
        /// <summary>
        /// Static, so the caller sets it before the view appears and Layout and OnNext read it from
        /// there.
        /// </summary>
        public static ViewMode Mode;

        /// <summary>
        /// Kept from Layout so that Validate can reject a limit that is not smaller than the free
        /// space.
        /// </summary>
        long _availableDiskSpace;

        #endregion Other

        #region Initialization

        public LimitSyncFolderSizeViewController(IntPtr handle) : base(handle)
        {
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            Layout();
        }

        #endregion Initialization

        #region UI helpers

        private void Layout()
        {
            bool makeReadOnly = false;
            bool makePropertyReadOnly = false;

            // A creator of the folder on a license that allows admin gets the computed read-only
            // values below but can still edit; a free license also locks all inputs through
            // makePropertyReadOnly.
            if (AppManager.Instance.License.AdminAllowed && AppManager.Instance.CacheGeneral.networkCopy.Role == FSMemberRole.Creator)
            {
                makeReadOnly = true;
                makePropertyReadOnly = false;
            }

            if (AppManager.Instance.License.IsFree)
            {
                makeReadOnly = true;
                makePropertyReadOnly = true;
            }

            string path = AppManager.Instance.CacheGeneral.networkCopy.FSPath;
            long currentFolderSize = AppManager.Instance.CacheGeneral.networkCopy.CurrentSFolderSize;
            double quotaSize = AppManager.Instance.CacheGeneral.networkCopy.QuotaSize;
            int warningLimit = AppManager.Instance.CacheGeneral.networkCopy.QuotaWarningLimit;
            QuotaSizeLimitExceededAction quotaAction = AppManager.Instance.CacheGeneral.networkCopy.QuotaSizeExceededAction;

            // Set the current folder size information
            if (currentFolderSize > 0)
            {
                string sizeInfo = string.Empty;
                ByteConverterForDisplay sizeConverter = new ByteConverterForDisplay(currentFolderSize);

                // Units switch at powers of 1024: below 1 GiB in MB, below 1 TiB in GB, otherwise
                // TB; for example 500 MiB shows in megabytes.
                if (currentFolderSize < (long)Math.Pow(1024, 3))
                    sizeInfo = sizeConverter.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.megabytes);
                else if (currentFolderSize >= (long)Math.Pow(1024, 3) && currentFolderSize < (long)Math.Pow(1024, 4))
                    sizeInfo = sizeConverter.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.gigabytes);
                else if (currentFolderSize >= (long)Math.Pow(1024, 4))
                    sizeInfo = sizeConverter.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.terabytes);

                CurrentFolderSizeLabel.StringValue = sizeInfo;
            }

            else
            {
                // A size of 0 or less, such as an empty or not yet measured folder, is shown as a
                // literal "0 Bytes".
                CurrentFolderSizeLabel.StringValue = "0 Bytes";
            }

            if (!makeReadOnly)
            {
                // The default stays 0 when neither a quota nor a folder size is known, and the
                // field then shows 0 in MB.
                double defaultSize = 0;

                // If QS > 0 then use QS
                if (quotaSize > 0)
                {
                    defaultSize = quotaSize;
                }

                // If QS = 0 then use the size of the folder content + 10%
                else if (quotaSize == 0 && currentFolderSize > 0)
                {
                    // For example, a 10 GiB folder with no quota suggests 11 GiB, which falls in
                    // the GB range and selects unit index 1.
                    defaultSize = Convert.ToDouble(currentFolderSize) * 1.1;
                }

                ByteConverterForDisplay sizeConverter = new ByteConverterForDisplay(Convert.ToInt64(defaultSize));
                ulong defaultSize_UInt64 = Convert.ToUInt64(defaultSize);

                // The unit index chosen here, 0 MB, 1 GB or 2 TB, is the same index that Validate
                // maps back to 1024², 1024³ or 1024⁴ bytes.
                if (defaultSize_UInt64 < (ulong)Math.Pow(1024, 3))
                {
                    FolderSizeLimitText.StringValue = sizeConverter.ConvertForCalculations(ByteConverterForDisplay.ByteFormat.megabytes).ToString();
                    SizeUnit.SelectItem(0);
                }
                else if (defaultSize_UInt64 >= (ulong)Math.Pow(1024, 3) && defaultSize_UInt64 < (ulong)Math.Pow(1024, 4))
                {
                    FolderSizeLimitText.StringValue = sizeConverter.ConvertForCalculations(ByteConverterForDisplay.ByteFormat.gigabytes).ToString();
                    SizeUnit.SelectItem(1);
                }
                else if (defaultSize_UInt64 >= (ulong)Math.Pow(1024, 4))
                {
                    FolderSizeLimitText.StringValue = sizeConverter.ConvertForCalculations(ByteConverterForDisplay.ByteFormat.terabytes).ToString();
                    SizeUnit.SelectItem(2);
                }
            }

            // A stored 0 is shown as the default of 10 and values above 95 are capped at 95; other
            // values are shown as stored, and Validate later requires 5 to 95.
            int warningLimit_UInt32 = 0;
            if (warningLimit == 0)
            {
                warningLimit_UInt32 = 10;
            }
            else if (warningLimit > 95)
            {
                warningLimit_UInt32 = 95;
            }
            else
            {
                warningLimit_UInt32 = warningLimit;
            }
            RemainingSizeWarningText.StringValue = Convert.ToString(warningLimit_UInt32);

            // Set the available disk space amount

            // The free space is read for the volume that holds the folder, once it exists.
            var directoryRoot = System.IO.Directory.Exists(path) ? path : System.IO.Directory.GetDirectoryRoot(path);
            // If the folder does not exist yet, the free space is read from the root of its path
            // instead.
            _availableDiskSpace = DiskData.GetFreeDiskSpace(directoryRoot);

            if (_availableDiskSpace < (long)Math.Pow(1024, 3))
                AvailableDiskSpaceLabel.StringValue = DiskData.GetFreeDiskSpaceAsMB(directoryRoot);
            else if (_availableDiskSpace < (long)Math.Pow(1024, 4))
                AvailableDiskSpaceLabel.StringValue = DiskData.GetFreeDiskSpaceAsGB(directoryRoot);
            else
                AvailableDiskSpaceLabel.StringValue = DiskData.GetFreeDiskSpaceAsTB(directoryRoot);

            // Items are rebuilt on every layout, so index 0 is always warning only and index 1 is
            // move to recycle bin, which is the order Validate relies on.
            QuotaActionPopUpButton.RemoveAllItems();
            QuotaActionPopUpButton.AddItem(L8n.LocalizedString("Key_QuotaExceededActionWarningOnly"));
            QuotaActionPopUpButton.AddItem(L8n.LocalizedString("Key_QuotaMoveToRecycleBin"));
            if (quotaAction == QuotaSizeLimitExceededAction.MoveToRecycleBin)
            {
                QuotaActionPopUpButton.SelectItem(1);
            }
            else
            {
                QuotaActionPopUpButton.SelectItem(0);
            }

            // Show warning if the current size is larger than the size limit or the available disk space is smaller than the size limit
            if (makeReadOnly)
            {
                double availableDiskSpace = Convert.ToDouble(_availableDiskSpace);

                // Marks the limit red, and the current size too when it is known, if the quota
                // would need at least all the free disk space.
                if (quotaSize >= availableDiskSpace)
                {
                    FolderSizeLimitText.AttributedStringValue = new NSAttributedString(FolderSizeLimitText.StringValue, foregroundColor: NSColor.Red);

                    if (currentFolderSize > 0)
                    {
                        CurrentFolderSizeLabel.AttributedStringValue = new NSAttributedString(CurrentFolderSizeLabel.StringValue, foregroundColor: NSColor.Red);
                    }
                }

                double sizeLimit = 0.0;
                // Reads back the percentage written just above; for example 10 gives a multiplier
                // of 1.1.
                double warningRemainingPercent = Convert.ToDouble(RemainingSizeWarningText.StringValue);
                double warningRemainingMultiplicator = 1 + warningRemainingPercent / 100;
                double currentFolderSizeDouble = Convert.ToDouble(currentFolderSize);

                // The quota is kept when the folder is still below it; otherwise, and when there
                // is no quota, the limit becomes current size × multiplier, for example 100 GB at
                // 10% gives 110 GB.
                if (quotaSize > 0)
                {
                    if (currentFolderSize < quotaSize)
                    {
                        sizeLimit = quotaSize;
                    }
                    else
                    {
                        sizeLimit = currentFolderSizeDouble * warningRemainingMultiplicator;
                    }
                }
                else
                {
                    sizeLimit = currentFolderSizeDouble * warningRemainingMultiplicator;
                }

                ByteConverterForDisplay sizeConverter = new ByteConverterForDisplay(Convert.ToInt64(sizeLimit));
                long sizeLimit_UInt64 = Convert.ToInt64(sizeLimit);

                // Same unit thresholds as the default size, so the value and the selected unit
                // always stay in step.
                if (sizeLimit_UInt64 < (long)Math.Pow(1024, 3))
                {
                    FolderSizeLimitText.StringValue = sizeConverter.ConvertForCalculations(ByteConverterForDisplay.ByteFormat.megabytes).ToString();
                    SizeUnit.SelectItem(0);
                }
                else if (sizeLimit_UInt64 >= (long)Math.Pow(1024, 3) && sizeLimit_UInt64 < (long)Math.Pow(1024, 4))
                {
                    FolderSizeLimitText.StringValue = sizeConverter.ConvertForCalculations(ByteConverterForDisplay.ByteFormat.gigabytes).ToString();
                    SizeUnit.SelectItem(1);
                }
                else if (sizeLimit_UInt64 >= (long)Math.Pow(1024, 4))
                {
                    FolderSizeLimitText.StringValue = sizeConverter.ConvertForCalculations(ByteConverterForDisplay.ByteFormat.terabytes).ToString();
                    SizeUnit.SelectItem(2);
                }

            }
            
            

            // Inputs are locked for a free license or when the folder alone already fills the free
            // disk space.
            if (makePropertyReadOnly || currentFolderSize >= Convert.ToInt64(_availableDiskSpace))
            {
                FolderSizeLimitText.Enabled = false;
                SizeUnit.Enabled = false;
                RemainingSizeWarningText.Enabled = false;
                QuotaActionPopUpButton.Enabled = false;
            }

            if (currentFolderSize >= Convert.ToInt64(_availableDiskSpace))
            {
                AvailableDiskSpaceLabel.AttributedStringValue = new NSAttributedString(AvailableDiskSpaceLabel.StringValue, foregroundColor: NSColor.Red);
            }

            // Marks the size and the limit red once a nonzero quota has been reached or exceeded;
            // a quota of 0 is never flagged here.
            if (quotaSize <= Convert.ToDouble(currentFolderSize) && quotaSize != 0)
            {
                CurrentFolderSizeLabel.AttributedStringValue = new NSAttributedString(CurrentFolderSizeLabel.StringValue, foregroundColor: NSColor.Red);
                FolderSizeLimitText.AttributedStringValue = new NSAttributedString(FolderSizeLimitText.StringValue, foregroundColor: NSColor.Red);
            }

            // Runs last, so the View and Manage cases override the enabled state set above; Manage
            // re-enables every input even if it was locked earlier.
            switch (Mode)
            {
                case ViewMode.Create:
                    break;
                case ViewMode.View:
                    PageTitleText.StringValue = L8n.LocalizedString("Key_QuotaSizeLimit");

                    NextButton.Title = L8n.LocalizedString("Key_Finish");

                    BackButton.Hidden = true;
                    FolderSizeLimitText.Enabled = false;
                    SizeUnit.Enabled = false;
                    RemainingSizeWarningText.Enabled = false;
                    QuotaActionPopUpButton.Enabled = false;

                    break;
                case ViewMode.Manage:
                    PageTitleText.StringValue = L8n.LocalizedString("Key_QuotaSizeLimit");

                    NextButton.Title = L8n.LocalizedString("Key_Finish");

                    BackButton.Hidden = true;
                    FolderSizeLimitText.Enabled = true;
                    SizeUnit.Enabled = true;
                    RemainingSizeWarningText.Enabled = true;
                    QuotaActionPopUpButton.Enabled = true;

                    break;
            }
        }

        private bool Validate()
        {
            // Validate the size limit
            double sizeLimit_Double = 0;

            try
            {
                // Any failure in this block, such as an unparsable number, unit overflow or an
                // out-of-range result, lands in the catch, which focuses the limit field and
                // returns false.
                sizeLimit_Double = Double.Parse(FolderSizeLimitText.StringValue);

                long currentIndex = SizeUnit.IndexOfSelectedItem;

                switch (currentIndex)
                {
                    case 0:
                        // Converts the typed number to bytes; for example "2" with GB selected
                        // gives 2 × 1073741824 = 2147483648.
                        sizeLimit_Double *= (long)Math.Pow(1024, 2);
                        break;

                    case 1:
                        sizeLimit_Double *= (long)Math.Pow(1024, 3);
                        break;
                    case 2:
                        sizeLimit_Double *= (long)Math.Pow(1024, 3);
                        // The terabyte factor is applied in two steps, and the last step is
                        // refused if it would reach double.MaxValue.
                        if (sizeLimit_Double * 1024 < double.MaxValue)
                        {
                            sizeLimit_Double *= 1024;
                        }
                        else
                        {
                            throw new Exception();
                        }
                        break;
                }

                // The byte limit must be non-negative, fit in a long and be strictly smaller than
                // the free disk space measured by Layout.
                if (sizeLimit_Double < 0 || sizeLimit_Double >= long.MaxValue || sizeLimit_Double >= _availableDiskSpace)
                {
                    throw new Exception();
                }
            }
            catch
            {
                SetFocus(FolderSizeLimitText);
                return false;
            }

            // Validate the warning limit

            int warningLimit = 0;

            // The percentage must be a whole number from 5 to 95 inclusive; anything else focuses
            // that field and returns false.
            bool warningLimitParsed = int.TryParse(RemainingSizeWarningText.StringValue, out warningLimit);

            if (!warningLimitParsed || warningLimit < 5 || warningLimit > 95)
            {
                SetFocus(RemainingSizeWarningText);

                return false;
            }

            // Set values in the cache

            AppManager.Instance.CacheGeneral.networkCopy.QuotaSize = (long)sizeLimit_Double;
            // Nothing is written to the cache until both the limit and the percentage have passed
            // their checks.
            AppManager.Instance.CacheGeneral.networkCopy.QuotaWarningLimit = warningLimit;

            if (QuotaActionPopUpButton.IndexOfSelectedItem == 0)
                AppManager.Instance.CacheGeneral.networkCopy.QuotaSizeExceededAction = QuotaSizeLimitExceededAction.WarningOnly;
            else
                AppManager.Instance.CacheGeneral.networkCopy.QuotaSizeExceededAction = QuotaSizeLimitExceededAction.MoveToRecycleBin;

            // Set current quota task in the cache

            AppManager.Instance.CacheGeneral.curQuotaTask = QuotaTask.ValidationComplete;

            return true;
        }

        private void SetFocus(NSTextField textField)
        {
            textField.SelectText(this);
            // SelectText starts editing the field and selects its contents; the range then
            // collapses to length 0 at the end, leaving the caret after the last character.
            textField.CurrentEditor.SelectedRange = new NSRange(textField.StringValue.Length, 0);
        }

        #endregion UI helpers

        #region UI commands

        // - Cancel

        [Action ("OnCancel:")]
        void OnCancel(Foundation.NSObject sender)
        {
            // Closes the window without writing anything into the cache.
            View.Window.Close();
        }

        // - Next

        [Action ("OnNext:")]
        void OnNext(Foundation.NSObject sender)
        {
            switch (Mode)
            {
                case ViewMode.Create:
                    if (!Validate())
                    {
                        return;
                    }

                    bool createOperationSuccessful = false;

                    // Location 0 is treated as a link and 2 as internal storage; any other value
                    // passes false for both.
                    bool linkSelected = CreateSyncFolderPage2ViewController.CreateFolderLocation == 0;
                    bool internalStorageSelected = CreateSyncFolderPage2ViewController.CreateFolderLocation == 2;

                    // Create a new Sync folder
                    if (CreateSyncFolderPage2ViewController.Mode == CreateSyncFolderPage2ViewController.ViewMode.NewSyncFolder)
                    {
                        createOperationSuccessful = AppManager.Instance.CreateNetwork(AppManager.Instance.CacheGeneral.networkCopy.FSPath, linkSelected, internalStorageSelected);
                    }

                    // Join an existing Sync folder
                    else
                    {
                        createOperationSuccessful = AppManager.Instance.JoinNetwork(AppManager.Instance.CacheGeneral.networkCopy.FSPath, linkSelected, internalStorageSelected);
                    }

                    // On failure the window stays on this page so the user can change the values
                    // and try again.
                    if (!createOperationSuccessful)
                    {
                        return;
                    }

                    // Go to the next controller
                    PerformSegue("LimitSyncFolderSizeToCreateSyncFolderPage3Segue", this);

                    break;

                case ViewMode.Manage:
                    // Closes the window; Validate is not called on this path, so the field values
                    // are not written to the cache here.
                    View.Window.Close();

                    break;

                case ViewMode.View:
                    View.Window.Close();

                    break;
            }
        }
        #endregion UI commands
    }
}
