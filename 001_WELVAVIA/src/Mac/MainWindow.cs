using System;
using Foundation;
using AppKit;
using Bradeno.Tools;


namespace WELVAVIA.Mac
{
	public partial class MainWindow : NSWindowController
	{
		#region Properties
		/// <summary>
		/// Throws an InvalidCastException if the application delegate is not an AppDelegate.
		/// </summary>
		public static AppDelegate App { get { return (AppDelegate)NSApplication.SharedApplication.Delegate; } }
		#endregion
	
		#region Constructors
		
		// Called when created from unmanaged code
		public MainWindow (IntPtr handle) : base (handle)
		{
		}
		#endregion
		
		#region Window loaded

		/// <summary>
		/// "Awakes from nib".
		/// 
		/// Attempts to load window size
		/// </summary>
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			// Restores the frame saved under this autosave name. With nothing saved, the nib frame
			// stays.
			Window.SetFrameUsingName("MainWindow");
		}

		/// <summary>
		/// Called when the window has loaded
		/// </summary>
		public override void WindowDidLoad ()
		{
			base.WindowDidLoad ();
		
			// Let AppDelegate reference AppWindow
			App.AppWindow = Window;
		}
		
		#endregion
		
	}
}
