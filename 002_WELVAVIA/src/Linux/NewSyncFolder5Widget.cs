/*
 * Shows the page confirming the sync folder was created: Build lays out the widgets, then
 * Translate replaces their texts with localized strings, with the begin-sync heading wrapped in
 * bold markup.
 */
using Mono.Unix;

namespace WELVAVIA.Linux
{
	[System.ComponentModel.ToolboxItem(true)]
	public partial class NewSyncFolder5Widget : Gtk.Bin
	{

		public NewSyncFolder5Widget()
		{
			this.Build();
			this.Translate();
		}
	
		private void Translate()
		{
			this.labelPageHeader.Text = L8n.LocalizedString("Key_SFolderCreateSuccess");
			this.labelBeginSync.UseMarkup = true;
			this.labelBeginSync.Markup = string.Format("<b>{0}</b>", L8n.LocalizedString("Key_SuccessOwnPCsInfo"));
			this.labelListItem1.Text = L8n.LocalizedString("Key_NextStepsSFolder");
		}
	}
}
