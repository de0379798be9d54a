using Foundation;
using AppKit;

namespace WELVAVIA.Mac
{
	[Register("CreateSyncFolderPage1ViewController")]
	partial class CreateSyncFolderPage1ViewController
	{
		[Outlet]
		NSTextField SyncFolderText { get; set; }

		[Outlet]
		Hyperlink WhatIsSyncFolderHyperlink { get; set; }

		void ReleaseDesignerOutlets()
		{
			if (SyncFolderText != null)
			{
				SyncFolderText.Dispose();
				SyncFolderText = null;
			}

			if (WhatIsSyncFolderHyperlink != null)
			{
				WhatIsSyncFolderHyperlink.Dispose();
				WhatIsSyncFolderHyperlink = null;
			}
		}
	}
}
