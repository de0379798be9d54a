/*
 * Preferences tab for logging. It shows and edits the log level, the size limit for a single log
 * file and the total limit for all log files, all stored on AppManager's IniData. Layout reads the
 * stored values, clamps them to the ranges the controls accept and fills in the controls. The
 * control handlers write every change straight back to IniData. While the tab is visible, a shared
 * flag on AppManager marks the preferences window as open.
 */
using Foundation;
using System;
using System.CodeDom.Compiler;
using AppKit;
using WELVAVIA.X;

namespace WELVAVIA.Mac
{
	[Register("PreferencesTab5ViewController")]
	public class PreferencesTab5ViewController : NSViewController
	{
        public PreferencesTab5ViewController (IntPtr handle) : base (handle)
		{			
		}
        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            this.LogLevelPopUpButton.Activated += (sender, e) =>
            {
                // Pop-up items are zero-based while log levels start at 1, so item 0 stores level
                // 1 and item 2 stores level 3.
                AppManager.Instance.IniData.SNLogLevel = ((int)this.LogLevelPopUpButton.IndexOfSelectedItem + 1);
            };
            //--------------------------------------------------------------------------
            //Max Log size
            //--------------------------------------------------------------------------
            this.MaxFileSizeStepper.Activated += (sender, e) =>
            {
                // The stepper's value is copied into the text field so both show the same number,
                // and it is stored as an integer.
                MaxFileSizeText.StringValue = MaxFileSizeStepper.StringValue;
                AppManager.Instance.IniData.MaxLogSize = MaxFileSizeStepper.IntValue;
            };
            //--------------------------------------------------------------------------
            //Total limit for log files
            //--------------------------------------------------------------------------
            this.TotalLogSizeStepper.Activated += (sender, e) =>
            {
                // Works the same way as the single-file stepper, but writes the total limit for
                // all log files.
                TotalLogSizeText.StringValue = TotalLogSizeStepper.StringValue;
                AppManager.Instance.IniData.OverAllLogSize = TotalLogSizeStepper.IntValue;
            };
        }
        public override void ViewWillAppear()
        { 
            base.ViewWillAppear();
            // Set before laying out and cleared in ViewDidDisappear, so the flag is true only
            // between the tab's appearance and its disappearance.
            AppManager.Instance.PreferencesWindowVisible = true;
            Layout();
        }
        public override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
            AppManager.Instance.PreferencesWindowVisible = false;
        }
        private void Layout()
        {
            //--------------------------------------------------------------------------
            //Log level
            //--------------------------------------------------------------------------
            int snLogLevel = AppManager.Instance.IniData.SNLogLevel;
            // Stored levels outside 1..3 are clamped before the item is selected: a stored 5
            // selects item 2 (level 3), and a stored 0 selects item 0. The clamped value is not
            // written back.
            if (snLogLevel > 3)
            {
                snLogLevel = 3;
            }
            else if (snLogLevel < 1)
            {
                snLogLevel = 1;
            }
            this.LogLevelPopUpButton.SelectItem((nint)(snLogLevel - 1));
            
            //--------------------------------------------------------------------------
            //Max Log size
            //--------------------------------------------------------------------------
            int maxLogSize = AppManager.Instance.IniData.MaxLogSize;
            // The single-file limit is shown within 1..10, with the text field and the stepper set
            // to the same value.
            if (maxLogSize > 10)
            {
                maxLogSize = 10;
            }
            else if (maxLogSize < 1)
            {
                maxLogSize = 1;
            }
            this.MaxFileSizeText.StringValue = maxLogSize.ToString(); 
            this.MaxFileSizeStepper.IntValue = maxLogSize;
            
            //--------------------------------------------------------------------------
            //Total limit for log files
            //--------------------------------------------------------------------------
            int overAllLogSize = AppManager.Instance.IniData.OverAllLogSize;
            // The total limit is shown within 1..50. As with the other settings, only the
            // displayed value is clamped, not the value in IniData.
            if (overAllLogSize > 50)
            {
                overAllLogSize = 50;
            }
            else if (overAllLogSize < 1)
            {
                overAllLogSize = 1;
            }
            this.TotalLogSizeText.StringValue = overAllLogSize.ToString();
            this.TotalLogSizeStepper.IntValue = overAllLogSize;
        }

        [Outlet]
        private NSPopUpButton LogLevelPopUpButton { get; set; }

        [Outlet]
        private NSStepper MaxFileSizeStepper { get; set; }

        [Outlet]
        private NSTextField MaxFileSizeText { get; set; }

        [Outlet]
        private NSStepper TotalLogSizeStepper { get; set; }

        [Outlet]
        private NSTextField TotalLogSizeText { get; set; }

        [Action("OnSetDefault:")]
        private void OnSetDefault(NSObject sender)
        {
            // Resets all three settings, then calls Layout so the controls show the defaults.
            AppManager.Instance.IniData.SNLogLevel = 2; //Info
            AppManager.Instance.IniData.MaxLogSize = 1; //MB
            AppManager.Instance.IniData.OverAllLogSize = 12; //MB
            Layout();
        }

        /// <summary>
        /// Disposes each outlet that is still set and then nulls it, so each native control is
        /// released at most once.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (LogLevelPopUpButton != null)
            {
                LogLevelPopUpButton.Dispose();
                LogLevelPopUpButton = null;
            }
            if (MaxFileSizeText != null)
            {
                MaxFileSizeText.Dispose();
                MaxFileSizeText = null;
            }
            if (MaxFileSizeStepper != null)
            {
                MaxFileSizeStepper.Dispose();
                MaxFileSizeStepper = null;
            }
            if (TotalLogSizeText != null)
            {
                TotalLogSizeText.Dispose();
                TotalLogSizeText = null;
            }
            if (TotalLogSizeStepper != null)
            {
                TotalLogSizeStepper.Dispose();
                TotalLogSizeStepper = null;
            }
        }
    }
}
