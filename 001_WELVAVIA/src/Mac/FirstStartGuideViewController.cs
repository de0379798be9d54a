/*
 * Asks a first-time user whether to choose a folder now. The two radio buttons clear each other in
 * code, and Next either segues to account creation or closes the window.
 */
using System;

using Foundation;
using AppKit;

namespace WELVAVIA.Mac
{
    public partial class FirstStartGuideViewController : NSViewController
    {
        #region Public methods

        public FirstStartGuideViewController (IntPtr handle) : base (handle)
        {
        }

        public override void ViewDidLoad ()
        {
            base.ViewDidLoad ();

            // called after the view has been loaded and initialized from the xib resource

            ChooseFolderRadioButton.Activated += (object sender, EventArgs e) => {
                // Keeps the two choices exclusive: activating one button turns the other off.
                DoNothingRadioButton.State = NSCellStateValue.Off;
            };
            DoNothingRadioButton.Activated += (object sender, EventArgs e) => {
                ChooseFolderRadioButton.State = NSCellStateValue.Off;
            };
        }

        #endregion


        #region Private methods

        partial void OnNext(NSObject sender)
        {
			// Any state other than On for the choose-folder button, including neither button being
			// set, closes the window.
			if (ChooseFolderRadioButton.State == NSCellStateValue.On)
			{
                PerformSegue ("FirstStartGuideToCreateAccountPage1Segue", this);
			}
			else
			{
                View.Window.Close();
            }
        }

        #endregion
    }
}
