/*
 * A page with two radio buttons in one group that asks whether the user already has an account,
 * and IsNewAccount reports which one is selected. The constructor builds the widget tree in the
 * partial Build method, then Translate replaces the design-time texts with strings that
 * L8n.LocalizedString returns for each key.
 */
using Gtk;

namespace WELVAVIA.Linux
{
    [System.ComponentModel.ToolboxItem(true)]
    public partial class NewAccount1Widget : Gtk.Bin
    {
        public NewAccount1Widget()
        {
            this.Build();
            // This must follow Build, which creates every label and button that Translate writes
            // to; called earlier, it would find null fields.
            this.Translate();
        }

        public bool IsNewAccount
        {
            get
            {
                // The two buttons share one group, so only one is active at a time, and this is
                // false while the existing-account button is the one chosen.
                return radiobuttonNewAccount.Active;
            }
        }

        // Translate

        void Translate()
        {
            // NewAccount1Widget

            labelPageHeader.UseMarkup = true;
            labelPageHeader.Markup = string.Format("<b>{0}</b>", L8n.LocalizedString("Key_AlreadyHaveAccount"));

            radiobuttonExistingAccount.Label = L8n.LocalizedString("Key_UseExistingSNTAccount");

            labelExistingAccountDescription.UseMarkup = true;
            // Pango's size is in 1024ths of a point, so 9000 is about 8.8 pt. The looked-up text
            // goes into the markup unescaped, so a string containing & or < must already be
            // written as valid markup.
            labelExistingAccountDescription.Markup = string.Format("<span size=\"9000\">{0}</span>", L8n.LocalizedString("Key_WelvaViaNewUser"));

            radiobuttonNewAccount.Label = L8n.LocalizedString("Key_CreateNewSNTAccount");

            labelNewAccountDescription.UseMarkup = true;
            labelNewAccountDescription.Markup = string.Format("<span size=\"9000\">{0}</span>", L8n.LocalizedString("Key_WelvaViaExistingUser"));

            labelPageDescription.Text = L8n.LocalizedString("Key_NewSNTAcctBtmMsg");
        }
    }
}
