/*
 * Parses invitation details from a team name and a custom data string into read-only values. Any
 * parsing exception is swallowed, and fields not yet set stay empty.
 */
using System;
namespace WELVAVIA.Mac
{
	public class GuiCacheInvitation
	{
		private string networkID = String.Empty;
		private string host = String.Empty;

		private string recipient = String.Empty;
		private string invitedEmail = String.Empty;
		private string role = String.Empty;
		public GuiCacheInvitation(string teamName, string hostName, string recipientEmail, string customData)
		{
			try
			{
				// Keeps the text after the last underscore, so Sales_42 gives 42; with no
				// underscore LastIndexOf returns -1 and the whole name is kept.
				networkID = teamName.Substring(teamName.LastIndexOf('_') + 1).Trim();
				host = hostName;
				recipient = recipientEmail;
				int startIndex = customData.IndexOf("role=\"", StringComparison.CurrentCultureIgnoreCase);
				if (startIndex != -1)
				{
					// 6 is the length of role=" so startIndex lands on the value's first
					// character; the value runs to the next quote.
					startIndex += 6;
					role = customData.Substring(startIndex, customData.IndexOf('"', startIndex) - startIndex);
				}
				startIndex = customData.IndexOf("invitedEmail=\"", StringComparison.CurrentCultureIgnoreCase);
				if (startIndex != -1)
				{
					// 14 skips invitedEmail=" in the same way.
					startIndex += 14;
					invitedEmail = customData.Substring(startIndex, customData.IndexOf('"', startIndex) - startIndex);
				}
				else
				{
					invitedEmail = recipientEmail;
				}
			}
			catch (Exception exception)
			{
			}
		}
		public string NetworkID
		{
			get { return networkID; }
		}
		public string Recipient
		{
			get { return recipient; }
		}
		public string Role
		{
			get { return role; }
		}
		public string InvitedEmail
		{
			get { return invitedEmail; }
		}
	}
}
