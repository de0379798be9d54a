using System;
using WELVAVIA;

using Foundation;
using AppKit;
using Bradeno.Tools;

namespace WELVAVIA.Mac
{
	public partial class LicenseInfoWindowController : NSWindowController
	{
		#region Constructors

		// Called when created from unmanaged code
		public LicenseInfoWindowController (IntPtr handle) : base (handle)
		{
		}
		#endregion
	}
}
