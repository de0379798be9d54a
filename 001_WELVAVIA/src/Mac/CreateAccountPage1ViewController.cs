/*
 * First page of account setup, where the user chooses between creating a new account and signing
 * in to an existing one. The choice lives in the static IsNewAccount so the second page can read
 * it. SetRadioButtonsState keeps the two radio buttons mutually exclusive. A help link opens a
 * localized web page, and cancelling asks for confirmation and then quits the application.
 */
using Foundation;
using System;
using System.CodeDom.Compiler;
using AppKit;

namespace WELVAVIA.Mac
{
	[Register("CreateAccountPage1ViewController")]
	public class CreateAccountPage1ViewController : NSViewController
	{
		/// <summary>
		/// Defaults to a new account. Because the field is static, the last choice survives when
		/// the page is shown again.
		/// </summary>
		public static bool IsNewAccount = true;

		public CreateAccountPage1ViewController (IntPtr handle) : base (handle)
		{
		}
        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            this.UserAccountLink.Activated += (sender, e) =>
            {
                string sn = "WELVAVIA.MAC";
                string description = sn.ToUpper();
                
                // The localized template's #source#, #peerid# and #debug# placeholders are filled
                // with the upper-cased program tag, this peer's ID and 0.
                NSUrl destinationURL = new NSUrl(L8n.LocalizedString("Key_URLAcctNewOrExistingFAQWhatIsSNTAcct").Replace("#source#", description)
                                       .Replace("#peerid#", AppManager.Instance.ThisPeer.PeerID)
                                       .Replace("#debug#", "0"));
                NSWorkspace.SharedWorkspace.OpenUrl(destinationURL);
            };            
            this.NewAccountRadioButton.Activated += (sender, e) => 
            {
                SetRadioButtonsState(true);
            };
            this.ExistingAccountRadioButton.Activated += (sender, e) => 
            {
                SetRadioButtonsState(false);
            };
            // Restores the radio buttons from the stored choice each time the view loads.
            this.SetRadioButtonsState(CreateAccountPage1ViewController.IsNewAccount);
        }
        /// <summary>
        /// Writes the choice back to IsNewAccount and sets the state of both buttons explicitly, so
        /// exactly one of them is on.
        /// </summary>
        private void SetRadioButtonsState(bool isNewAccount)
        {
            CreateAccountPage1ViewController.IsNewAccount = isNewAccount;
            if (isNewAccount)
            {
                NewAccountRadioButton.State =  NSCellStateValue.On;
                ExistingAccountRadioButton.State = NSCellStateValue.Off;    
            }
            else 
            {
                NewAccountRadioButton.State = NSCellStateValue.Off;
                ExistingAccountRadioButton.State = NSCellStateValue.On;
            }
        }

        [Outlet]
        private NSButton ExistingAccountRadioButton { get; set; }

        [Outlet]
        private NSButton NewAccountRadioButton { get; set; }

        [Outlet]
        private Hyperlink UserAccountLink { get; set; }

        [Action("OnCancel:")]
        private void OnCancel(NSObject sender)
        {
            // Only a Yes answer closes the window and terminates the whole application; any other
            // answer leaves the page open.
            var result = AppManager.Instance.ShowQuestion(L8n.LocalizedString("Key_ReallyCancel"), L8n.LocalizedString("Key_CanelConfiguration"),null,null,null);
            if (result == DialogResult.Yes)
            {
                View.Window.Close();
                NSApplication.SharedApplication.Terminate(this);
            }
        }

        private void ReleaseDesignerOutlets()
        {
            if (ExistingAccountRadioButton != null)
            {
                ExistingAccountRadioButton.Dispose();
                ExistingAccountRadioButton = null;
            }
            if (NewAccountRadioButton != null)
            {
                NewAccountRadioButton.Dispose();
                NewAccountRadioButton = null;
            }
            if (UserAccountLink != null)
            {
                UserAccountLink.Dispose();
                UserAccountLink = null;
            }
        }
	}
}
