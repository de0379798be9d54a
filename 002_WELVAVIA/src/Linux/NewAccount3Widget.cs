/*
 * Collects the name, e-mail and password for a new account. Build lays out labelled entries, and
 * Translate localizes the labels. The five properties read each entry's current Text on every
 * access, without trimming or checks, so comparing the repeat fields is left to the caller.
 */
using System;
using Gtk;
using WELVAVIA.Linux;


namespace WELVAVIA.Linux
{
	[System.ComponentModel.ToolboxItem(true)]
	public partial class NewAccount3Widget : Gtk.Bin
	{
		public string Username{ get{ return entryName.Text;} }
		public string Email{ get{ return entryEmail.Text;} }
		public string EmailRepeat{ get{ return entryEmailRepeat.Text;} }
		public string Password{ get{ return entryPassword.Text;} }
		public string PasswordRepeat{ get{ return entryPasswordRepeat.Text;} }
		
		public NewAccount3Widget ()
		{
			this.Build ();
			Translate();
			// Hides typed characters behind the '•' set as InvisibleChar in Build. The e-mail
			// entries keep Visibility true, so their InvisibleChar never shows.
			entryPassword.Visibility = false;
			entryPasswordRepeat.Visibility = false;
		}
		
		private void Translate()
		{
			labelName.Text = L8n.LocalizedString("Key_Name");
			labelEmail.Text = L8n.LocalizedString("Key_EmailAddress");
			labelEmailRepeat.Text = L8n.LocalizedString("Key_RepeatEmailAddress");
			labelNotShared.UseMarkup = true;
			labelNotShared.Markup = String.Format("<span size=\"9000\">{0}</span>", L8n.LocalizedString("Key_FAQEmailPolicyShort"));
			labelPassword.Text = L8n.LocalizedString("Key_Password");
			labelPasswordRepeat.Text = L8n.LocalizedString("Key_RepeatPassword");
			labelPageDescription.Text = L8n.LocalizedString("Key_NewSNTAcctBtmMsg");

		}
	}
}
