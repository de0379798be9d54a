/*
 * Keeps progress text and range in plain fields; setting the properties changes nothing on screen
 * until Update copies them into the label and indicator.
 */
using System;

using Foundation;
using AppKit;

namespace WELVAVIA.Mac
{
	public partial class ProgressViewCtrl : NSViewController
	{
		#region Constructors

		// Called when created from unmanaged code
		public ProgressViewCtrl (IntPtr handle) : base (handle)
		{
		}
		#endregion

		#region Public functions
		/// <summary>
		/// Needs the outlets connected, so call it only after the view has loaded; minimum and
		/// maximum are set before the value.
		/// </summary>
		public void Update() {
			ProgressLabel.StringValue = _progressText;
			ProgressIndicator.MinValue = _progressMinimum;
			ProgressIndicator.MaxValue = _progressMaximum;
			ProgressIndicator.DoubleValue = _progressValue;
		}
		#endregion
		
		#region Properties
		/// <summary>
		/// All values start at zero and the text empty, so an Update before any property is set
		/// shows an empty bar.
		/// </summary>
		private string _progressText = "";
		private int _progressMinimum = 0;
		private int _progressMaximum = 0;
		private int _progressValue = 0;
		
		public string ProgressText {
			get { return _progressText; }
			set { _progressText = value; }
		}
		public int ProgressMinimum {
			get { return _progressMinimum; }
			set { _progressMinimum = value; }
		}
		public int ProgressMaximum {
			get { return _progressMaximum; }
			set { _progressMaximum = value; }
		}		
		public int ProgressValue {
			get { return _progressValue; }
			set { _progressValue = value; }
		}		
		#endregion
	}
}
