/*
 * Second page of account setup. It collects an e-mail address and password, plus a user name and
 * repeated fields for a new account, and registers this device with the server. The layout depends
 * on the static choice from the first page: for an existing account, ViewWillAppear hides the
 * new-account fields and moves the password row up. OnNext first runs Validate for local checks,
 * then CreateAccount for server checks, device naming and registration. Only after both succeed
 * does it close the window or move on to the first-start guide. Each failure is reported in a
 * message box and stops the flow at that step.
 */
using Foundation;
using System;
using System.Xml;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using AppKit;
using WELVAVIA.X;

namespace WELVAVIA.Mac
{
	[Register("CreateAccountPage2ViewController")]
	public class CreateAccountPage2ViewController : NSViewController
	{
        static public AppDelegate App
        {
            get { return (AppDelegate)NSApplication.SharedApplication.Delegate; }
        }

        public CreateAccountPage2ViewController(IntPtr handle) : base(handle)
        {   
        }
        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            this.MoreLink.Activated += (sender, e) =>
            {
                string sn = "WELVAVIA.MAC";
                string description = sn.ToUpper();
                
                // All three help links build their address the same way. The localized template's
                // #source#, #peerid# and #debug# placeholders are filled with the upper-cased
                // program tag, this peer's ID and 0, and the system opens the result.
                NSUrl destinationURL = new NSUrl(L8n.LocalizedString("Key_URLAcctNewOrExistingFAQEmailPolicy").Replace("#source#", description)
                                       .Replace("#peerid#", AppManager.Instance.ThisPeer.PeerID)
                                       .Replace("#debug#", "0"));
                NSWorkspace.SharedWorkspace.OpenUrl(destinationURL);            
            };            
            this.ForgotPasswordLink.Activated += (sender, e) =>
            {
                string sn = "WELVAVIA.MAC";
                string description = sn.ToUpper();
                
                // Uses the same placeholder scheme with the forgotten-password template.
                NSUrl destinationURL = new NSUrl(L8n.LocalizedString("Key_URLAcctExistingForgotPassword").Replace("#source#", description)
                                       .Replace("#peerid#", AppManager.Instance.ThisPeer.PeerID)
                                       .Replace("#debug#", "0"));
                NSWorkspace.SharedWorkspace.OpenUrl(destinationURL);            
            };
            this.UserAccountLink.Activated += (sender, e) =>
            {
                string sn = "WELVAVIA.MAC";
                string description = sn.ToUpper();
                
                NSUrl destinationURL = new NSUrl(L8n.LocalizedString("Key_URLAcctNewOrExistingFAQWhatIsSNTAcct").Replace("#source#", description)
                                       .Replace("#peerid#", AppManager.Instance.ThisPeer.PeerID)
                                       .Replace("#debug#", "0"));
                NSWorkspace.SharedWorkspace.OpenUrl(destinationURL);            
            };
        }
        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            // Layout is redone on every appearance so that it reflects the choice made on the
            // first page.
            LayoutControls(CreateAccountPage1ViewController.IsNewAccount);
        }
        private void LayoutControls(bool isNewAccount)
        {
            // For a new account, only the forgot-password link is hidden; every other control
            // keeps its storyboard visibility.
            if (isNewAccount) 
            {
                ForgotPasswordLink.Hidden = true;
            }
            else
            {
                UserNameLabel.Hidden = true;
                UserNameText.Hidden = true;
                HorizonalLine1.Hidden = true;
                EmailRepeatLabel.Hidden = true;
                EmailRepeatText.Hidden = true;
                NotSharedLabel.Hidden = true;
                MoreLink.Hidden = true;
                HorizontalLine2.Hidden = true;
                PasswordRepeatLabel.Hidden = true;
                PasswordRepeatText.Hidden = true; 
                ForgotPasswordLink.Hidden = false;

                //Move visible controls up
                this.SetConstraint("PasswordLabelTop", 144);
                // Both password constraints get the same top value, 144, so the label and the
                // field stay aligned. The link sits 28 points below them, at 172.
                this.SetConstraint("PasswordTextTop", 144);
                this.SetConstraint("ForgotPasswordLinkTop", 172);
            }
        }
        /// <summary>
        /// Finds a constraint by searching its Description text for the identifier and changes only
        /// the first match. Matching is by substring, so the first constraint whose description
        /// contains the identifier anywhere wins. If nothing matches, nothing changes.
        /// </summary>
        private void SetConstraint(string identifier, nfloat top)
        {
            foreach (NSLayoutConstraint constraint in View.Constraints)
            {
                if (constraint.Description.IndexOf(identifier) != -1)
                {
                    constraint.Constant = top;
                    break;
                }
            }
        }
        /// <summary>
        /// Checks the fields in a fixed order and stops at the first failure, so only one message
        /// is shown and focus moves to the field that failed. For a new account the order is user
        /// name, e-mail, e-mail repeat, password, password repeat. For an existing account, only
        /// the e-mail and password are checked.
        /// </summary>
        private bool Validate()
        {
            bool isValidated = true;
            string message = "";

            if (CreateAccountPage1ViewController.IsNewAccount)
            {
                if (!Utilities.IsValidUserName(UserNameText.StringValue))
                {
                    isValidated = false;
                    message = L8n.LocalizedString("Key_InvalidUserName");
                    this.SetFocus(UserNameText);
                }
                else if (!Utilities.IsEmailAddress(EmailText.StringValue))
                {
                    isValidated = false;
                    message = L8n.LocalizedString("Key_InvalidEmailAddress");
                    this.SetFocus(EmailText);
                }
                else if (String.Compare(EmailText.StringValue, EmailRepeatText.StringValue) != 0)
                {
                    isValidated = false;
                    message = L8n.LocalizedString("Key_EmailAddressNotEqual");
                    this.SetFocus(EmailRepeatText);
                }
                else if (!Utilities.IsValidPassword(PasswordText.StringValue))
                {
                    isValidated = false;
                    message = L8n.LocalizedString("Key_InvalidPassword");
                    this.SetFocus(PasswordText);
                }
                else if (String.Compare(PasswordText.StringValue, PasswordRepeatText.StringValue) != 0)
                {
                    isValidated = false;
                    message = L8n.LocalizedString("Key_FirstSecondPasswordsDiffer");  
                    this.SetFocus(PasswordRepeatText); 
                }
            }
            else
            {
                if (!Utilities.IsEmailAddress(EmailText.StringValue))
                {
                    isValidated = false;
                    message = L8n.LocalizedString("Key_InvalidEmailAddress");
                    this.SetFocus(EmailText);
                }
                else if (!Utilities.IsValidPassword(PasswordText.StringValue))
                {
                    isValidated = false;
                    message = L8n.LocalizedString("Key_InvalidPassword");
                    this.SetFocus(PasswordText);
                }
            }
            // The message box is shown once here rather than in each branch, using whichever
            // message the failing check set.
            if (!isValidated) {
                AppManager.Instance.ShowMessage(message, null, false, null, null, null);
            }
            return isValidated;
        }
        /// <summary>
        /// SelectText focuses the field and selects all its text. Replacing the selection with an
        /// empty range at the end leaves the caret after the last character; text of length 5, for
        /// example, gives the range (5, 0).
        /// </summary>
        private void SetFocus(NSTextField textField)
        {
            textField.SelectText(this);
            textField.CurrentEditor.SelectedRange = new NSRange(textField.StringValue.Length, 0);
        }
        /// <summary>
        /// Performs the server side of registration and returns true only if the account was
        /// created. Server availability is checked first. Then, for a new account, it checks
        /// whether the e-mail already exists; for an existing account, it checks the credentials
        /// and reads the account's device list to pick a device name. On success it stores the peer
        /// info and raises the account-changed event; on failure it shows one message.
        /// </summary>
        private bool CreateAccount()
        {
            string email = EmailText.StringValue;
            string password = PasswordText.StringValue;
            string user = "";
            // Existing-user mode is derived from the first page's static choice.
            bool existingUser = !CreateAccountPage1ViewController.IsNewAccount;
            string deviceName = Utilities.GetDeviceName();
            bool ignoreFirstDeviceWarning = false;
            bool validated = true;
            string message = "";
            // The existence query runs before the availability check, and its result is used only
            // for a new account.
            bool emailExists = AppManager.Instance.P2PProcessor.DoesUserExist ( email );
            if (!AppManager.Instance.P2PProcessor.ServerAvailable) 
            {
                validated = false;
                message = L8n.LocalizedString("Key_ServerNotAvailable");
            }
            else if (!existingUser) 
            {
                // A new account may not reuse an e-mail the server already knows. Otherwise, the
                // user name typed on this page is used.
                if (emailExists)
                {
                    validated = false;
                    message = L8n.LocalizedString("Key_EmailAlreadyExists");
                }
                else
                {
                    user = UserNameText.StringValue;
                }
            }
            else
            {
                if (!AppManager.Instance.P2PProcessor.IsValidAccount(email, password))
                {
                    validated = false;                
                    message = L8n.LocalizedString("Key_IncorrectEmailPassword");
                }
                else
                {
                    //List of device.
                    //If the new computer name already exists, prompt the user to overwrite.
                    List<string> devices = new List<string>();
                    List<string> macAddresses = new List<string>();
                    
                    // The returned XML is read as a root element whose child nodes describe the
                    // account. An empty string skips parsing and leaves the device list empty.
                    string accountInfo = AppManager.Instance.P2PProcessor.GetAccountInfo2(EmailText.StringValue, PasswordText.StringValue);
                    if (accountInfo.Length > 0)
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        // With no resolver, the parser does not load external DTDs or entities
                        // referenced in the server's XML.
                        xmldoc.XmlResolver = null;
                        xmldoc.LoadXml(accountInfo);                       
                        foreach (XmlNode node in xmldoc.DocumentElement.ChildNodes)
                        {
                            // A USER node with a non-empty Name supplies the account's user name,
                            // replacing the empty default.
                            if ((node.Name == "USER") && (node.Attributes.GetNamedItem("Name").Value.Length > 0))
                            {
                                user = node.Attributes.GetNamedItem("Name").Value;
                            }
                            if (node.Name == "DEVICE") 
                            {
                                // Device names and MAC addresses are added in pairs, with an empty
                                // string when an attribute is missing, so index i in both lists
                                // always describes the same device.
                                if (node.Attributes.GetNamedItem("Name") != null) 
                                {
                                    devices.Add(node.Attributes.GetNamedItem("Name").Value);    //Device name
                                }
                                else
                                {
                                    devices.Add("");                                
                                }
                                
                                if (node.Attributes.GetNamedItem("MacAddress") != null)
                                {
                                    // MAC addresses are lower-cased as they are read, before the
                                    // comparison below.
                                    macAddresses.Add(node.Attributes.GetNamedItem("MacAddress").Value.ToLower());
                                }
                                else
                                {
                                    macAddresses.Add("");
                                }
                            }
                        }
                    }
                    // The account's user name is stored as a setting only when the XML provided
                    // one.
                    if (!string.IsNullOrEmpty(user)) 
                    {
                        AppManager.Instance.P2PProcessor.SetSetting("UserName", user);
                    }
                    
                    // Only a name clash needs handling. If no listed device has this name,
                    // deviceName is used unchanged.
                    if (devices.Contains(deviceName))
                    {
                        bool duplicated = false;
                        // The loop stops at the first entry that has both the same name and the
                        // same MAC address as this computer.
                        for(int count=0; (count < devices.Count) && (!duplicated); count++)
                        {
                            if ((devices[count] == deviceName) && (macAddresses[count] == Utilities.GetMacAddress()))
                            {
                                duplicated = true;
                            }
                        }
                        if (duplicated)
                        {
							string strMessage = L8n.LocalizedString("Key_AccountComputerNameAlreadyExists1");			
							strMessage = strMessage.Replace("#PeerName#", deviceName);
							// The #quot# placeholder in the localized text becomes a single quote,
							// and the second localized part is then appended.
							strMessage = strMessage.Replace("#quot#", "'");
			
							strMessage += L8n.LocalizedString("Key_AccountComputerNameAlreadyExists2");
		
                            NSAlert alert = new NSAlert()				
                            { 
                                AlertStyle = NSAlertStyle.Warning, 
                                MessageText = L8n.LocalizedString("Key_Attention"), 
                                InformativeText = strMessage
                            };
                            alert.AddButton(L8n.LocalizedString("Key_Yes"));
                            alert.AddButton(L8n.LocalizedString("Key_No"));
                            
                            // NSAlert returns 1000 for the first added button, here Yes. Choosing
                            // Yes keeps the existing device name and passes the
                            // ignore-first-device-warning flag as true to CreateUserAccount.
                            if (alert.RunModal() == 1000)
                            {
                                ignoreFirstDeviceWarning = true;
                            }                                            
                        }
                        // Reached when the name belongs to a device with a different MAC address,
                        // or when the user answered No, and a numbered name is generated instead.
                        // For example, with machine name Mac and devices Mac and Mac1 listed,
                        // counter 1 yields Mac1, which is taken. Counter 2 then yields Mac2, which
                        // is used.
                        if (!ignoreFirstDeviceWarning)                        
                        {
                            int counter = 1;
                            while (devices.Contains(deviceName))
                            {
                                deviceName = Environment.MachineName + counter.ToString();
                                counter++;
                            }
                        }
                    }
                }
            }
            
            // Registration is attempted only if every check passed. On failure, the message is the
            // localized text followed by the server's ErrorDescription in single quotes.
            if (validated)
            {
                if (AppManager.Instance.P2PProcessor.CreateUserAccount(email, user, deviceName, password, existingUser, ignoreFirstDeviceWarning) == false)
                {
                    validated = false;
                    message = L8n.LocalizedString("Key_FailedToRegisterNewUser");
                    message = message + " '" + AppManager.Instance.P2PProcessor.ErrorDescription + "'";
                }
                else 
                {
                    // SavePeerInfo receives true for a new account.
                    AppManager.Instance.SavePeerInfo(!existingUser, user, email);
                }
            }
            if (!validated)
            {
                AppManager.Instance.ShowMessage(message, null, false, null, null, null);
            }
            else 
            {
                // Listeners are notified only after a successful registration.
                AppManager.Instance.RaiseEventAccountDataChanged();
            }
            return validated;
        }

        [Outlet]
        private NSTextField EmailLabel { get; set; }

        [Outlet]
        private NSTextField EmailRepeatLabel { get; set; }

        [Outlet]
        private NSTextField EmailRepeatText { get; set; }

        [Outlet]
        private NSTextField EmailText { get; set; }

        [Outlet]
        private Hyperlink ForgotPasswordLink { get; set; }

        [Outlet]
        private NSBox HorizonalLine1 { get; set; }

        [Outlet]
        private NSBox HorizontalLine2 { get; set; }

        [Outlet]
        private Hyperlink MoreLink { get; set; }

        [Outlet]
        private NSTextField NotSharedLabel { get; set; }

        [Outlet]
        private NSTextField PasswordLabel { get; set; }

        [Outlet]
        private NSTextField PasswordRepeatLabel { get; set; }

        [Outlet]
        private NSSecureTextField PasswordRepeatText { get; set; }

        [Outlet]
        private NSSecureTextField PasswordText { get; set; }

        [Outlet]
        private Hyperlink UserAccountLink { get; set; }

        [Outlet]
        private NSTextField UserNameLabel { get; set; }

        [Outlet]
        private NSTextField UserNameText { get; set; }

        [Action("OnCancel:")]
        private void OnCancel(NSObject sender)
        {
            var result = AppManager.Instance.ShowQuestion(L8n.LocalizedString("Key_ReallyCancel"), L8n.LocalizedString("Key_CanelConfiguration"),null,null,null);
            if (result == DialogResult.Yes)
            {
                View.Window.Close();
                NSApplication.SharedApplication.Terminate(this);
            }
        }
        [Action("OnNext:")]
        private void OnNext(NSObject sender)
        {
            // Each step is logged before it runs, so the log shows how far the flow got.
            AppManager.Instance.InfoLog.Write("CreateAccount2.Validate()", false);
            if (!Validate()) 
            {
                return;
            }
            AppManager.Instance.InfoLog.Write("CreateAccount2.CreateAccount()", false);
            if (!CreateAccount()) 
            {
                return;
            }
            AppManager.Instance.InfoLog.Write("CreateAccount2.InvitationsAvailable()", false);
            // If the account has pending invitations, the window simply closes; otherwise the flow
            // continues to the first-start guide.
            if (AppManager.Instance.P2PProcessor.InvitationsAvailable())
            {
                this.View.Window.Close();
            }
            else
            {
                AppManager.Instance.InfoLog.Write("PerformSegue.'CreateAccountPage2ToFirstStartGuideSegue'", false);
                base.PerformSegue("CreateAccountPage2ToFirstStartGuideSegue", this);
            }
        }

        /// <summary>
        /// Disposes each outlet that is still set and then nulls it, so each native control is
        /// released at most once.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (EmailLabel != null)
            {
                EmailLabel.Dispose();
                EmailLabel = null;
            }
            if (EmailRepeatLabel != null)
            {
                EmailRepeatLabel.Dispose();
                EmailRepeatLabel = null;
            }
            if (EmailRepeatText != null)
            {
                EmailRepeatText.Dispose();
                EmailRepeatText = null;
            }
            if (EmailText != null)
            {
                EmailText.Dispose();
                EmailText = null;
            }
            if (ForgotPasswordLink != null)
            {
                ForgotPasswordLink.Dispose();
                ForgotPasswordLink = null;
            }
            if (HorizonalLine1 != null)
            {
                HorizonalLine1.Dispose();
                HorizonalLine1 = null;
            }
            if (HorizontalLine2 != null)
            {
                HorizontalLine2.Dispose();
                HorizontalLine2 = null;
            }
            if (MoreLink != null)
            {
                MoreLink.Dispose();
                MoreLink = null;
            }
            if (NotSharedLabel != null)
            {
                NotSharedLabel.Dispose();
                NotSharedLabel = null;
            }
            if (PasswordLabel != null)
            {
                PasswordLabel.Dispose();
                PasswordLabel = null;
            }
            if (PasswordRepeatLabel != null)
            {
                PasswordRepeatLabel.Dispose();
                PasswordRepeatLabel = null;
            }
            if (PasswordRepeatText != null)
            {
                PasswordRepeatText.Dispose();
                PasswordRepeatText = null;
            }
            if (PasswordText != null)
            {
                PasswordText.Dispose();
                PasswordText = null;
            }
            if (UserAccountLink != null)
            {
                UserAccountLink.Dispose();
                UserAccountLink = null;
            }
            if (UserNameLabel != null)
            {
                UserNameLabel.Dispose();
                UserNameLabel = null;
            }
            if (UserNameText != null)
            {
                UserNameText.Dispose();
                UserNameText = null;
            }
        }
	}
}
