/*
 * Shows a message that a Sync Folder was joined, with a checkbox. Build creates the controls,
 * Translate sets the localized texts, and the caller reads OpenSyncFolder afterwards.
 */
using Gtk;

namespace WELVAVIA.Linux
{
	[System.ComponentModel.ToolboxItem(true)]
	public partial class SyncFolderJoinedWidget : Gtk.Bin
	{
		public SyncFolderJoinedWidget()
		{
			this.Build();
			Translate();
		}
		
		/// <summary>
		/// Read-only and live: it returns the checkbox state at the moment it is read.
		/// </summary>
		public bool OpenSyncFolder
		{
			get
			{
				return this.checkbuttonOpenSyncFolder.Active;
			}
		}
		
		private void Translate()
		{
			//-----------------------------
			//Set text for controls on form
			//-----------------------------
			
			//Panel header description
			this.labelDescription.Text = L8n.LocalizedString("Key_SFolderJoinSuccess");
			
			
			//Open Sync Folder checkbox
			this.checkbuttonOpenSyncFolder.Label = L8n.LocalizedString("Key_ClickToOpenSharedFolder");
			
			//-----------------------------
		}
	}
}
