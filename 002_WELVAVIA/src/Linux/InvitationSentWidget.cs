using System;
using System.Collections.Generic;
using Gtk;

namespace WELVAVIA.Linux
{
	[System.ComponentModel.ToolboxItem(true)]
	public partial class InvitationSentWidget : Gtk.Bin
	{
		public InvitationSentWidget()
		{
			this.Build();
			
			Translate();
			
		}
		
		/// <summary>
		/// Overwrites the design-time English texts from Build, so it must run after Build.
		/// </summary>
		private void Translate()
		{
			//-----------------------------
			//Set text for controls on form
			//-----------------------------
			
			//Panel header description
			this.labelPageHeader.Text = L8n.LocalizedString("Key_FSInviteSuccess");
			
			
			//Panel Text
			//Title for next steps
			this.labelNextSteps.UseMarkup = true;
			// Markup is parsed, so a translation containing '<' or '&' would break the bold title;
			// the plain-text labels do not have this risk.
			this.labelNextSteps.Markup = string.Format("<b>{0}</b>", L8n.LocalizedString("Key_SuccessInviteInfo"));
			
			//First line (other steps are separated into horizontal containers due to indenting)
			this.labelListSteps.Text = L8n.LocalizedString("Key_NextStepsSFInvite");
			
			//-----------------------------
		}
		
	}
	
	/// <summary>
	/// Device table item.
	/// </summary>
	public class DeviceTableItem
	{
        //====================
		//Public members
		//====================
		public bool ThisDevice = false; //Is this device the same device as where the app is running?
		/// <summary>
		/// Starts empty rather than null; the constructor then stores whatever it is given,
		/// including null.
		/// </summary>
		public String DeviceName = String.Empty; //Device Name

        //====================
		//Construnctors
		//====================
		
		public DeviceTableItem(String deviceName, bool thisDevice) 
		{
			DeviceName = deviceName;
			ThisDevice = thisDevice;
		}
	}
	
	/// <summary>
	/// Holds the rows as a plain public list with no checks, so duplicates and ordering are the
	/// caller's concern.
	/// </summary>
	public class DeviceTableDataSource
	{
		public List<DeviceTableItem> Items = new List<DeviceTableItem>();
	}

}
