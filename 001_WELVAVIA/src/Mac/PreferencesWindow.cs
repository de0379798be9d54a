/*
 * Window controller for the preferences window. It has AppKit save and restore the window's frame
 * under a fixed autosave name, and it selects the toolbar item with the identifier "account" once
 * the window has loaded.
 */
using Foundation;
using System;
using System.CodeDom.Compiler;
using AppKit;

namespace WELVAVIA.Mac
{
	[Register("PreferencesWindow")]
	public class PreferencesWindow : NSWindowController
	{
		public PreferencesWindow (IntPtr handle) : base (handle)
		{
		}
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
            this.Window.FrameAutosaveName = "PreferencesWindow";
        }
        public override void WindowDidLoad()
        {
            base.WindowDidLoad();
            this.PreferencesToolbar.SelectedItemIdentifier = "account";
        }

        [Outlet]
        private NSToolbar PreferencesToolbar { get; set; }

        private void ReleaseDesignerOutlets()
        {
            if (PreferencesToolbar != null)
            {
                PreferencesToolbar.Dispose();
                PreferencesToolbar = null;
            }
        }
	}
}
