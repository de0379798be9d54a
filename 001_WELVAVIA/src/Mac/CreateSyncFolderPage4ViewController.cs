/*
 * Final page of the sync-folder wizard, reached from page 3; pressing Finish closes the window
 * that hosts it.
 */
using System;

using Foundation;
using AppKit;

namespace WELVAVIA.Mac
{
	public partial class CreateSyncFolderPage4ViewController : NSViewController
	{
		#region Public methods

		public CreateSyncFolderPage4ViewController (IntPtr handle) : base (handle)
		{
		}

		#endregion


		#region Private methods

		partial void OnFinish(NSObject sender)
		{
            View.Window.Close();
        }

		#endregion
	}
}
