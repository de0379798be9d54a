/*
 * An e-mail and password page whose two properties return exactly what the user typed. The
 * constructor runs Build, then Translate, and then masks the password entry.
 */
using Gtk;

namespace WELVAVIA.Linux
{
    [System.ComponentModel.ToolboxItem(true)]
    public partial class NewAccount2Widget : Gtk.Bin
    {
        public NewAccount2Widget()
        {
            this.Build();
            this.Translate();
            // With Visibility off, each typed character shows as the InvisibleChar '•' that Build
            // sets. Text is not trimmed or checked, so empty fields give empty strings.
            entryPassword.Visibility = false;
        }

        public string Email
        {
            get
            {
                return entryEmail.Text;
            }
        }

        public string Password
        {
            get
            {
                return entryPassword.Text;
            }
        }

        // Translate

        void Translate()
        {
            labelEmail.Text = L8n.LocalizedString("Key_EmailAddress");

            labelPassword.Text = L8n.LocalizedString("Key_Password");

            labelPageDescription.Text = L8n.LocalizedString("Key_NewSNTAcctBtmMsg");
        }
    }
}
