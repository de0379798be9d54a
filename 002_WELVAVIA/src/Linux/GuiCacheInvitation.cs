using System;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// Dieses Object wird dazu genutzt, um einen Eintrag in die
	/// Invitations-Liste der GUICache - Klasse anzulegen.
	/// </summary>
	public class GuiCacheInvitation
	{
		private string networkID = string.Empty;
		private string host = string.Empty;
		private string recipient = string.Empty;
		private string invitedEmail = string.Empty;
		private string role = string.Empty;

		/// <summary>
		/// Any exception during parsing is swallowed, leaving the fields that are not yet set at
		/// string.Empty.
		/// </summary>
		public GuiCacheInvitation(string teamName, string hostName, string recipientEmail, string customData)
		{
			try
			{
				// TeamName hat das Format: <TeamName> _ <NetworkID>
				// existiert die _ nicht, hat der TeamName kein offiziell gültiges Format
				this.networkID = teamName.Substring(teamName.LastIndexOf('_') + 1).Trim();

				this.host = hostName;
				this.recipient = recipientEmail;

				// CustomData hat das offiziell gültige Format:
				// <customData role="0" invitedEmail="<email>" />

				// role
				int startIndex = customData.IndexOf("role=\"");
				if(startIndex != -1)
				{
					// Skips past the six characters of role=" so the substring starts at the
					// value.
					startIndex += 6;
					this.role = customData.Substring(startIndex, (customData.IndexOf('"', startIndex) - startIndex));
				}

				// InvitedEmail
				startIndex = customData.IndexOf("invitedEmail=\"");
				if(startIndex != -1)
				{
					// Skips past the fourteen characters of invitedEmail=" so the substring starts
					// at the value.
					startIndex += 14;
					this.invitedEmail = customData.Substring(startIndex, (customData.IndexOf('"', startIndex) - startIndex));
				} else	// customData ungültig
					this.invitedEmail = recipientEmail;

			} catch(Exception) {}
		}

		// Properties
		public string NetworkID { get{ return this.networkID; } }
		public string Recipient { get{ return this.recipient; } }
		public string Role { get{ return this.role; } }
		public string InvitedEmail { get{ return this.invitedEmail; } }
	}
}
