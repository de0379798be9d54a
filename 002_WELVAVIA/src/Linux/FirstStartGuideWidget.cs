/*
 * Holds the first-start choice page. The constructor lays out the widgets with Build, then
 * Translate replaces each built-in text with a string looked up through L8n.
 */
using System;
using Gtk;
using WELVAVIA.Linux;


namespace WELVAVIA.Linux
{
	[System.ComponentModel.ToolboxItem(true)]
	public partial class FirstStartGuideWidget : Gtk.Bin
	{
		public FirstStartGuideWidget ()
		{
			// Build must run first because it creates the labels and radio buttons that Translate
			// writes to; in the reverse order, Translate would find those fields null.
			this.Build ();
			Translate();
		}
		
		private void Translate()
		{
			labelPageHeader.UseMarkup = true;
			labelPageHeader.Markup = String.Format("<b>{0}</b>", L8n.LocalizedString("Key_Welcome"));
			labelFirstStep.Text = L8n.LocalizedString("Key_FirstStartDoNext");
			radiobuttonChooseFolder.Label = L8n.LocalizedString("Key_ChooseFolder");
			labelChooseFolderDescription.UseMarkup = true;
			// Pango span size is in 1024ths of a point, so 9000 is about 8.8 pt, smaller than the
			// body text.
			labelChooseFolderDescription.Markup = String.Format("<span size=\"9000\">{0}</span>", L8n.LocalizedString("Key_DescCreateSFolder"));
			radiobuttonDoNothing.Label = L8n.LocalizedString("Key_ChooseInvitation");
			labelDoNothingDescription.UseMarkup = true;
			labelDoNothingDescription.Markup = String.Format("<span size=\"9000\">{0}</span>", L8n.LocalizedString("Key_DescChooseInvitation"));
		}
	}
}
