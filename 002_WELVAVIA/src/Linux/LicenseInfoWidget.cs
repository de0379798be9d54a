/*
 * Shows the current license in a panel: Build lays out the labels and buttons, Translate sets the
 * localized headings, and the constructor fills in the edition, the days left and a description
 * read from AppManager.Instance.License. The static Mode and LicenseDescription are read only
 * while the constructor runs, so a caller must set them before creating the widget. The values
 * stay for every later instance. The Change license and OK buttons do nothing themselves; they
 * only raise ChangeLicenseClicked and CloseClicked for the hosting window to handle.
 */
using System;
using Gtk;

namespace WELVAVIA.Linux
{
    [System.ComponentModel.ToolboxItem(true)]
	public partial class LicenseInfoWidget : Gtk.Bin
    {
        //====================
        //Localization methods
        //====================
        #region Localization methods

          private void Translate()
        {

            //-----------------------------
            //Set text for controls on form
            //-----------------------------
            //User info panel
            this.labelEdition1.UseMarkup = true;
            // Markup wraps each heading in bold tags, so UseMarkup must be set first or the tags
            // would show as literal text.
            this.labelEdition1.Markup = string.Format("<b>{0}</b>", L8n.LocalizedString("Key_LicenseYourEdition"));
            this.labelDaysRemaining1.UseMarkup = true;
            this.labelDaysRemaining1.Markup = string.Format("<b>{0}</b>", L8n.LocalizedString("Key_RemainingDays"));
            this.labelChangeLicense.UseMarkup = true;
            this.labelChangeLicense.Markup = string.Format("<b>{0}</b>", L8n.LocalizedString("Key_ChangeLicense"));
            this.buttonChangeLicense.Label = L8n.LocalizedString("Key_ChangeLicense");

            //-----------------------------
        }

        #endregion

        //====================
        //Public Members
        //====================

        public static String LicenseDescription;
        /// <summary>
        /// Static and shared by all instances, so a value set for one window still applies to the
        /// next unless it is reset.
        /// </summary>
        public static LicenseInfoWidget.ViewMode Mode = LicenseInfoWidget.ViewMode.Information;

        /// <summary>
        /// Raised only by the Change license button; the host decides what to show next.
        /// </summary>
        public event EventHandler ChangeLicenseClicked;
        public event EventHandler CloseClicked;

        //====================
        //Construnctors
        //====================
        public LicenseInfoWidget()
        {
            // Build must run first because Translate and the code below write to labels that Build
            // creates.
            this.Build();
            
            Translate();

            // The name is wrapped in literal double quotes, opened here and closed after the trial
            // suffix, so the suffix ends up inside the quotes.
            String editionName = "\"";
            editionName += AppManager.Instance.License.EditionName;
            // Length and DaysLeft are cast to int, which drops any fraction, so 0.9 days left
            // counts as 0 and shows as expired.
            int editionMaxDays = (int)AppManager.Instance.License.Length;
            int daysLeft = (int)AppManager.Instance.License.DaysLeft;
            if (AppManager.Instance.License.IsTrial)
            {
                // For a trial, the maximum comes from DaysTrialExpiresAfter instead of Length.
                editionMaxDays = AppManager.Instance.License.DaysTrialExpiresAfter;
                // An expired trial shows only the plain name. Example: with 30 trial days and 5
                // left, the label reads the name, then the localized trial text with #days#
                // replaced by 30.
                if (daysLeft > 0)
                {
                    editionName += " (" + L8n.LocalizedString("Key_TrialEdition") + ")";
                    // The replace runs on the whole string, so a #days# inside the edition name
                    // itself would be replaced too.
                    editionName = editionName.Replace("#days#", editionMaxDays.ToString());               
                }
            }
            
            editionName += "\"";
            this.labelEdition.Text = editionName;
            
            //Days Remaining
            if (daysLeft <= 0)
            {
                //Change back label color and set new text saying that license is expired
                String expiredLabel = L8n.LocalizedString("Key_LicenseExpired");
                // The expired text gets a second line inside parentheses, and the whole text is
                // shown in red markup.
                expiredLabel += "\n(" + L8n.LocalizedString("Key_SynchronizationWillNotWork") + ")";
                this.labelDaysRemaining.UseMarkup = true;   
                this.labelDaysRemaining.Markup = String.Format("<span color=\"#FF0000\">{0}</span>", expiredLabel);
            }
            else
            {
                // UseMarkup is switched back off so the number is shown as plain text.
                this.labelDaysRemaining.UseMarkup = false;
                this.labelDaysRemaining.Text = daysLeft.ToString();
            }
            
            
            //----
            //Description
            if (LicenseInfoWidget.Mode == LicenseInfoWidget.ViewMode.LimitsExceeded)
            {
                // In LimitsExceeded mode LicenseDescription must be set beforehand. The quoted
                // edition name (quotes included) fills #EditionName#, and #quot# becomes an
                // apostrophe.
                this.labelDescription.Text = LicenseInfoWidget.LicenseDescription.Replace("#EditionName#", editionName).Replace("#quot#", "'");                
            }
            else
            {
                this.labelDescription.Text = L8n.LocalizedString("Key_ChangeLicenseInfo").Replace("#quot#", "'");
            }
            
            //----
        }
        
        #region Event handlers

        protected void OnButtonChangeLicenseClicked(object sender, EventArgs e)
        {
            // Without a subscriber the event is null, and calling it would throw a
            // NullReferenceException.
            if (this.ChangeLicenseClicked != null)
            {
                // The original sender and args are passed on unchanged, so subscribers see the
                // button as the sender.
                this.ChangeLicenseClicked(sender, e);
            }
        }

        protected void OnButtonOKClicked(object sender, EventArgs e)
        {
            if (this.CloseClicked != null)
            {
                this.CloseClicked(sender, e);
            }
        }

        #endregion

        //====================
        //Inner classes/enums
        //====================

        public enum ViewMode
        {
            Information,
            LimitsExceeded
        };
	}
}
