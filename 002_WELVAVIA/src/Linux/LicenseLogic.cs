/*
 * Enforces license limits on the program's sync networks and decides when license notices appear.
 * LicenseLogic takes a LicenseInfo and wraps its current edition in a LicenseRestrictions, which
 * exposes that edition's maximum counts. It compares those maxima with the OL and FS networks held
 * by AppManager.Instance. CheckLicenseLimits stores its verdict in fields (flag, reason, network
 * name), and CheckLicenseRestrictions, CheckForShowLicense and GetLicenseText read those fields
 * later, so the limit check must run before any text is built. Notices go to the GUI cache as
 * UserNotification objects, and syncing is stopped or restarted through AppManager. SNEditions
 * builds a fixed set of edition presets.
 */
using System;
using System.Collections;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// Read-only view of one edition's maximum counts; every property reads straight through to the
	/// held SNEdition.
	/// </summary>
	public class LicenseRestrictions
	{
		private SNEdition edition;

		/// <summary>
		/// Leaves edition null, so every Max property throws NullReferenceException until Edition
		/// is assigned.
		/// </summary>
		public LicenseRestrictions()
		{
		}

		public LicenseRestrictions(SNEdition ed)
		{
			this.edition = ed;
		}
		#region Properties
		public int MaxOLFolders
		{
			get 
			{
				return this.edition.MaxCountOfOLFolders;
			}		
		}

		public int MaxOLPeers
		{
			get 
			{
				return this.edition.MaxCountOfOLPeers;
			}		
		}
		public int MaxOLNetworks
		{
			get 
			{
				return this.edition.MaxCountOfOLNetworks;
			}		
		}

		public int MaxFSFolders
		{
			get 
			{
				return this.edition.MaxCountOfFSFolders;
			}		
		}

		public int MaxFSPeers
		{
			get 
			{
				return this.edition.MaxCountOfFSPeers;
			}		
		}
		public int MaxFSNetworks
		{
			get 
			{
				return this.edition.MaxCountOfFSNetworks;
			}		
		}		

		public SNEdition Edition
		{
			get
			{
				return this.edition;
			}
		
			set
			{
				this.edition = value;
			}
		}
		#endregion
	}

	/// <summary>
	/// Checks the current usage against the edition limits, records why a limit was broken, and
	/// turns that into sync stop or restart and user notifications.
	/// </summary>
	public class LicenseLogic
	{
		private SNEdition edition;
		/// <summary>
		/// Must hold the same edition as the edition field; the Edition setter updates both so the
		/// limits follow a renewed license.
		/// </summary>
		private LicenseRestrictions restrictions;
		private LicenseInfo licenseInfo;

		/// <summary>
		/// Starting at MinValue makes the first comparison in CheckForShowLicense pass both the
		/// 30-second and the one-day gap, so the first notice is not suppressed.
		/// </summary>
		private DateTime lastTimeOfShowLicense = DateTime.MinValue;
		private const int triesToActivate = 5;
		/// <summary>
		/// Static, so the five auto-activation attempts are shared by every LicenseLogic instance
		/// in the process; nothing shown resets it.
		/// </summary>
		private static int currentTriesToActivate = 0;

		private bool bLicenseLimitsExceeded = false;
		/// <summary>
		/// Holds the name of the network that broke a per-network rule; it is empty for global
		/// count breaches.
		/// </summary>
		private string exceededNetwork = string.Empty;
		/// <summary>
		/// Neither this nor exceededNetwork is cleared when a later check passes, so both keep the
		/// last breach until another breach overwrites them.
		/// </summary>
		private LicenseExceededReason exceededReason = LicenseExceededReason.Unknown;

		public LicenseLogic(LicenseInfo info)
		{
			this.licenseInfo = info;
			this.edition = info.CurrentEdition;
			this.restrictions = new LicenseRestrictions(this.edition);
		}

		#region public methods
		/// <summary>
		/// Runs the restriction check first so the limit fields are current before the dialog logic
		/// reads them.
		/// </summary>
		public void CheckLicense()
		{
			AppManager.Instance.InfoLog.WriteTrace("CheckLicenseRestrictions()", false);
			this.CheckLicenseRestrictions();

			AppManager.Instance.InfoLog.WriteTrace("CheckForShowLicense()", false);
			this.CheckForShowLicense();
			AppManager.Instance.InfoLog.WriteTrace("CheckForShowLicense() done", false);
		}

		/// <summary>
		/// Tests expiry first, and an expired license skips every count test. The OL checks run
		/// next, then the FS checks only if nothing has been breached yet. The first breach found
		/// sets the reason, except that the network-count test has no !bExceeded guard and can
		/// overwrite it.
		/// </summary>
		public void CheckLicenseLimits()
		{
			bool bExceeded = this.licenseInfo.IsExpired();
			if( bExceeded )
			{
				exceededReason = LicenseExceededReason.IsExpired;
			}

			if( !bExceeded && AppManager.Instance.OLNetworks != null )
			{  
				int nOLNetworks = 0;
				int nOLFolders = 0;
				// Only networks whose status is not Unknown count toward the network, peer and
				// folder limits.
				foreach( OLNetwork olNetwork in AppManager.Instance.OLNetworks )
				{
					if( olNetwork.Status != NetworkStatus.Unknown )
					{
						nOLNetworks++;

						if( olNetwork.Peers != null && olNetwork.Peers.Count > restrictions.MaxOLPeers )
						{
							AppManager.Instance.InfoLog.Write("CheckLicenseLimits, peer limit exceeded in OL-network " + olNetwork.NetworkName + ", Peers: " + olNetwork.Peers.Count.ToString() + ", allowed: " + restrictions.MaxOLPeers.ToString(), true);
							bExceeded = true;
							exceededReason = LicenseExceededReason.NumberOLPeers;
							exceededNetwork = olNetwork.NetworkName;
							// Leaves the loop early, so nOLNetworks and nOLFolders hold only
							// partial totals, counted up to the breaching network.
							break;
						}
						if( olNetwork.PrivateFolders != null )
						{
							nOLFolders += olNetwork.PrivateFolders.Count;
						}

					}
				}
				// Runs even after a peer breach; if the partial count already exceeds the maximum,
				// the reason becomes NumberOLNetworks and the network name is cleared.
				if( nOLNetworks > this.restrictions.MaxOLNetworks )
				{
					AppManager.Instance.InfoLog.Write("CheckLicenseLimits, OL networks limit exceeded. Networks: " + nOLNetworks.ToString() + ", allowed: " + this.restrictions.MaxOLNetworks.ToString(), true);
					bExceeded = true;
					exceededReason = LicenseExceededReason.NumberOLNetworks;
					exceededNetwork = string.Empty;
				}
				if( !bExceeded && nOLFolders > this.restrictions.MaxOLFolders )
				{
					AppManager.Instance.InfoLog.Write("CheckLicenseLimits, OL folders limit exceeded. Folders: " + nOLFolders.ToString() + ", allowed: " + this.restrictions.MaxOLFolders.ToString(), true);
					bExceeded = true;
					exceededReason = LicenseExceededReason.NumberOLFolders;
					exceededNetwork = string.Empty;
				}

				if( !bExceeded && this.licenseInfo != null )
				{
					// Personal and Free licenses may only sync with peers of the same user: any
					// peer whose email differs, compared case-insensitively, is a breach.
					if( this.licenseInfo.IsPersonal || this.licenseInfo.IsFree )
					{
						foreach( OLNetwork olNetwork in AppManager.Instance.OLNetworks )
						{
							if( olNetwork.Status != NetworkStatus.Unknown && olNetwork.Peers != null )
							{	
								foreach( SNNetworkPeer np in olNetwork.Peers )
								{
									if( np.UserEmail.ToLower() != AppManager.Instance.ThisPeer.EmailAddress.ToLower() )
									{
										bExceeded = true;
										exceededReason = LicenseExceededReason.PersonalEditionNotOwnOL;
										exceededNetwork = olNetwork.NetworkName;
										break;
									}
								}
							}
							// Propagates the inner break, because the inner break only leaves the
							// peer loop.
							if( bExceeded == true )
								break;
						}
					}
				}
			}

			// FS limits are checked only when no OL or expiry breach was found, so at most one
			// reason is recorded per pass.
			if( !bExceeded && AppManager.Instance.FSNetworks != null )
			{  
				int nFSNetworks = 0;
				foreach( FSNetwork fsNetwork in AppManager.Instance.FSNetworks )
				{
					if( fsNetwork.Status != NetworkStatus.Unknown )
					{
						nFSNetworks++;

						if( fsNetwork.Peers != null && fsNetwork.Peers.Count > restrictions.MaxFSPeers )
						{
							AppManager.Instance.InfoLog.Write("CheckLicenseLimits, peer limit exceeded in network "+fsNetwork.NetworkName+", Peers: " + fsNetwork.Peers.Count.ToString() + ", allowed: " + restrictions.MaxFSPeers.ToString(), true);
							bExceeded = true;
							exceededReason = LicenseExceededReason.NumberFSPeers;
							exceededNetwork = fsNetwork.NetworkName;
							break;
						}
					}
				}
				// Same as the OL test: this runs after a peer breach too and can replace
				// NumberFSPeers with NumberFSNetworks.
				if( nFSNetworks > this.restrictions.MaxFSNetworks )
				{
					AppManager.Instance.InfoLog.Write("CheckLicenseLimits, network limit exceeded. Networks: " + nFSNetworks.ToString() + ", allowed: " + this.restrictions.MaxFSNetworks.ToString(), true);
					bExceeded = true;
					exceededReason = LicenseExceededReason.NumberFSNetworks;
					exceededNetwork = string.Empty;
				}
				if( !bExceeded && this.licenseInfo != null )
				{
					if( this.licenseInfo.IsPersonal || this.licenseInfo.IsFree )
					{
						foreach( FSNetwork fsNetwork in AppManager.Instance.FSNetworks )
						{
							if( fsNetwork.Status != NetworkStatus.Unknown && fsNetwork.Peers != null )
							{	
								foreach( SNNetworkPeer np in fsNetwork.Peers )
								{
									if( np.UserEmail.ToLower() != AppManager.Instance.ThisPeer.EmailAddress.ToLower() )
									{
										bExceeded = true;
										exceededReason = LicenseExceededReason.PersonalEditionNotOwnFS;
										exceededNetwork = fsNetwork.NetworkName;
										break;
									}
								}
							}
							if( bExceeded == true )
								break;
						}
					}

				}
			}

			// Writes the flag only at the end, so readers never see a half-finished result from
			// this pass.
			bLicenseLimitsExceeded = bExceeded;
		}

		/// <summary>
		/// Recomputes the limits, then acts on them. The license flag gives three outcomes: clear,
		/// expired, or over a count limit. All exceptions are logged and swallowed, so callers
		/// always continue.
		/// </summary>
		public void CheckLicenseRestrictions()
		{
			try
			{
				this.CheckLicenseLimits();

				// Restarts syncing that an earlier breach stopped once usage is back within
				// limits; this runs before any new breach handling.
				if( AppManager.Instance.SyncingStopped && this.bLicenseLimitsExceeded == false )
				{
					AppManager.Instance.InfoLog.Write("License limits not yet exceeded -> Restart syncing!", false);
					AppManager.Instance.RestartSyncing();
				}

				if( this.bLicenseLimitsExceeded )
				{
					lastTimeOfShowLicense = DateTime.Now;
					// Always asks for LicenseLimitsExceeded text; when the reason is IsExpired,
					// GetLicenseText then returns the activation text instead of a limits message.
					string strText = this.GetLicenseText(LicenseDialogType.LicenseLimitsExceeded);
					if( this.exceededReason == LicenseExceededReason.IsExpired )
					{
						// Only the dialog type string differs here: LicenseIsExpired instead of
						// LicenseLimitsExceeded.
						AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.ShowLicense, UserNotification.NotificationButtons.OK, LicenseDialogType.LicenseIsExpired.ToString(), strText));
					}
					else
					{
						AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.ShowLicense, UserNotification.NotificationButtons.OK, LicenseDialogType.LicenseLimitsExceeded.ToString(), strText));
					}
				}

				// An expired license shows a notice but does not stop syncing here; only count or
				// ownership breaches do.
				if( this.bLicenseLimitsExceeded && this.exceededReason != LicenseExceededReason.IsExpired )
				{
					AppManager.Instance.InfoLog.Write("License limits exceeded -> Stop syncing!", true);
					AppManager.Instance.StopSyncing();
				}

			}
			catch(Exception ex)
			{
				AppManager.Instance.InfoLog.Write("Error CheckLicenseRestrictions: " + ex.ToString(), true);
			}
			AppManager.Instance.InfoLog.WriteTrace("CheckLicenseRestrictions() done", false);
		}

		/// <summary>
		/// The parameters are not read. A DaysLeft of -1 never shows a dialog. Otherwise a dialog
		/// appears at exactly 15 days or at 5 or fewer: 15 gives one, 10 gives none, 3 gives one.
		/// Trials get LicenseTrial, and other licenses get LicenseInfoGeneral.
		/// </summary>
		public LicenseDialogType DialogTypeAtStartup(string strAction, bool firstStart)
		{
			LicenseDialogType type = LicenseDialogType.NoDialog;

			if( this.licenseInfo.DaysLeft() != -1 )
			{
				if( this.licenseInfo.DaysLeft() == 15 || this.licenseInfo.DaysLeft() <= 5 )
				{
					if( this.licenseInfo.IsTrial )
					{
						type = LicenseDialogType.LicenseTrial;
					}
					else
					{
						type = LicenseDialogType.LicenseInfoGeneral;
					}
				}
			}

			if( type != LicenseDialogType.NoDialog )
			{
				// Recording the time delays the next reminder in CheckForShowLicense by at least a
				// day.
				this.lastTimeOfShowLicense = DateTime.Now;
			}

			return type;
		}

		#region Check for dialog
		/// <summary>
		/// Chooses which periodic license notice, if any, to queue. For an expired license it first
		/// tries automatic reactivation with the stored key. For a valid license it enforces the
		/// count limits and returns early on a breach. Otherwise it shows a trial or expiry
		/// reminder at most once per day.
		/// </summary>
		public void CheckForShowLicense()
		{
			licenseInfo.GetFirstInstallDate(false);

			licenseInfo.CheckForHiddenLicenseFile();

			LicenseDialogType type = LicenseDialogType.NoDialog;

			if( this.licenseInfo.IsExpired() )
			{
				// Reactivation needs a stored key and at most five attempts per process; after
				// that, or without a key, the method only logs the expiry and falls through to the
				// reminder logic.
				if(!string.IsNullOrEmpty(licenseInfo.LicenseKey) && currentTriesToActivate < triesToActivate)
				{
					// try to automatically activate license
					bool bCanConnect = true;
					currentTriesToActivate++;

					AppManager.Instance.InfoLog.WriteTrace("Try to activate license key (tries:" + currentTriesToActivate.ToString() + ")", false);
					try
					{
						int result = licenseInfo.Activate(licenseInfo.LicenseKey, AppManager.Instance.ThisPeer.EmailAddress, AppManager.Instance.ThisPeer.PeerName, AppManager.Instance.ThisPeer.p2pPeerID, AppManager.Instance.GetActiveLanguageShort(), out bCanConnect);

						// Every outcome of Activate returns here, whether no connection, success
						// or an error code, so no reminder is queued on that call; only an
						// exception falls through to the log line below.
						if( !bCanConnect )
						{
							AppManager.Instance.InfoLog.WriteTrace("License could not be renewed automatically because of missing connection.",true);
							return;
						}
						else
						{
							if( result == 0 )
							{
								// Goes through the Edition setter so the restrictions pick up the
								// renewed edition's limits.
								this.Edition = licenseInfo.CurrentEdition;
								AppManager.Instance.InfoLog.WriteTrace("License renewed automatically.",true);
								return;
							}
							else
							{
								AppManager.Instance.InfoLog.WriteTrace("License could not be renewed automatically because of error: " + result.ToString(),true);
								return;
							}
						}
					}
					catch( Exception ex ) 
					{
						AppManager.Instance.InfoLog.WriteTrace("License could not be renewed automatically because of exception: "+ ex.ToString(),true);
					}
				}
				AppManager.Instance.InfoLog.Write("License is expired!", true);
			}
			else
			{
				this.CheckLicenseLimits();
				if( this.bLicenseLimitsExceeded)
				{
					AppManager.Instance.InfoLog.Write("License limits are exceeded -> Stop Syncing!", true);
					if( !AppManager.Instance.SyncingStopped )
					{
						AppManager.Instance.StopSyncing();
					}
					// Repeats the limits notice at most every 30 seconds while the breach lasts,
					// even though this method stops syncing on every call.
					if( this.lastTimeOfShowLicense.AddSeconds(30) < DateTime.Now )
					{
						string strText = this.GetLicenseText(LicenseDialogType.LicenseLimitsExceeded);
						AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.ShowLicense, UserNotification.NotificationButtons.OK, LicenseDialogType.LicenseLimitsExceeded.ToString(), strText));
						this.lastTimeOfShowLicense = DateTime.Now;
					}
					return;
				}
			}

			TimeSpan time = DateTime.Now - this.lastTimeOfShowLicense;

			// Reminders apply to every trial and to non-perpetual editions at 15 or at 5 or fewer
			// days left. A perpetual non-trial edition never reaches this branch.
			if( this.licenseInfo.IsTrial || (this.edition.DurationType != DurationType.Perpetual && (this.licenseInfo.DaysLeft() == 15 || this.licenseInfo.DaysLeft() <= 5)) )
			{
				// time.Days counts whole days, so at least 24 hours must have passed since the
				// last notice.
				if( time.Days >= 1 )
				{
					if( this.licenseInfo.IsTrial )
					{
						type = LicenseDialogType.LicenseTrial;
					}
					else if( this.bLicenseLimitsExceeded )
					{
						type = LicenseDialogType.LicenseLimitsExceeded;
					}
					else if( AppManager.Instance.IniData.DoNotRememberLicense )
					{
						type = LicenseDialogType.NoDialog;
					}
					else
					{
						type = LicenseDialogType.LicenseInfoGeneral;
					}
				}
			}

			if( type != LicenseDialogType.NoDialog )
			{
				// Early in a trial the GUI gets a StartSyncAdmin action with no text instead of
				// the license dialog. With DaysTrialExpiresAfter at 14, DaysLeft 14 gives 14 > 13,
				// so StartSyncAdmin is sent; DaysLeft 13 shows the dialog.
				if( type == LicenseDialogType.LicenseTrial && this.licenseInfo.DaysLeft() > this.licenseInfo.currentEdition.DaysTrialExpiresAfter - 1 )
				{
					this.lastTimeOfShowLicense = DateTime.Now;
					AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.StartSyncAdmin, UserNotification.NotificationButtons.OK, type.ToString(), ""));
				}
				else
				{
					this.lastTimeOfShowLicense = DateTime.Now;
					// For LicenseTrial and LicenseInfoGeneral, GetLicenseText returns an empty
					// string, so only the type string tells the GUI what to show.
					string strText = this.GetLicenseText(type);
					AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.ShowLicense, UserNotification.NotificationButtons.OK, type.ToString(), strText));
				}
			}
		}

		/// <summary>
		/// Counts networks the same way CheckLicenseLimits does, skipping status Unknown; returns 0
		/// when there is no list.
		/// </summary>
		public int ExistingOLNetworks()
		{
			if( AppManager.Instance.OLNetworks == null )
			{
				return 0;
			}

			int anz = 0;
			foreach( OLNetwork olNetwork in AppManager.Instance.OLNetworks )
			{
				if( olNetwork.Status != NetworkStatus.Unknown )
				{
					anz++;
				}
			}

			return anz;
		}

		public int ExistingFSNetworks()
		{
			if( AppManager.Instance.FSNetworks == null )
			{
				return 0;
			}

			int anz = 0;
			foreach( FSNetwork fsNetwork in AppManager.Instance.FSNetworks )
			{
				if( fsNetwork.Status != NetworkStatus.Unknown )
				{
					anz++;
				}
			}

			return anz;
		}
		#endregion

		public int MaxOLFolders
		{
			get 
			{
				return restrictions.MaxOLFolders;
			}
		}

		/// <summary>
		/// Counts folders only in networks whose status is Ready, whereas CheckLicenseLimits counts
		/// folders of every non-Unknown network, so the two totals can differ.
		/// </summary>
		public int ExistingOLFolders()
		{
			if( AppManager.Instance.OLNetworks == null )
			{
				return 0;
			}

			int anz = 0;
			foreach( OLNetwork olNetwork in AppManager.Instance.OLNetworks )
			{
				if( olNetwork.Status == NetworkStatus.Ready )
				{
					anz += olNetwork.PrivateFolders.Count;
				}
			}

			return anz;
		}

		/// <summary>
		/// Returns -1 when the invitation is invalid or any returned string is empty. Otherwise
		/// int.Parse turns the invited-user count into a number and throws FormatException on
		/// non-numeric text. The users list comes straight from the processor call.
		/// </summary>
		public int PeersOfInvitedNetwork(string networkName, string networkID, bool complete, out ArrayList users)
		{
			string allInfo = string.Empty;
			bool bIsValid = false;
			string invitedUsers = string.Empty;

			allInfo = AppManager.Instance.P2PProcessor.GetInfoAboutInvitation(networkName, networkID, complete, out bIsValid, out invitedUsers, out users);

			if( !bIsValid || allInfo == string.Empty || invitedUsers == string.Empty )
			{
				return -1;
			}
			else
			{
				return int.Parse(invitedUsers);
			}
		}

		public int FoldersOfInvitedNetwork(string networkName, string networkID)
		{
			return AppManager.Instance.GetNumberFoldersOfInvitedNetwork(networkName, networkID);
		}

		/// <summary>
		/// Returns -1 rather than 0 when the network is missing, has status Unknown or has no peer
		/// list, so callers can tell "no data" from an empty network.
		/// </summary>
		public int PeersOfOLNetwork(string networkID)
		{
			OLNetwork olNetwork = AppManager.Instance.GetOLNetworkByID(networkID);

			if( olNetwork != null && olNetwork.Status != NetworkStatus.Unknown && olNetwork.Peers != null )
			{
				return olNetwork.Peers.Count;
			}

			return -1;
		}

		public int PeersOfFSNetwork(string networkID)
		{
			FSNetwork fsNetwork = AppManager.Instance.GetFSNetworkByID(networkID);

			if( fsNetwork != null && fsNetwork.Status != NetworkStatus.Unknown && fsNetwork.Peers != null )
			{
				return fsNetwork.Peers.Count;
			}

			return -1;
		}
		#endregion

		#region public properties
		/// <summary>
		/// The setter updates restrictions as well, so the Max properties and the limit checks use
		/// the new edition at once.
		/// </summary>
		public SNEdition Edition
		{
			get
			{
				return this.edition;
			}
		
			set
			{
				this.edition = value;
				this.restrictions.Edition = value;
			}
		}

		public bool LicenseLimitsExceeded
		{
			get
			{
				return bLicenseLimitsExceeded;
			}
		}

		public int MaxOLPeers
		{
			get 
			{
				return this.restrictions.MaxOLPeers;
			}		
		}
		public int MaxOLNetworks
		{
			get 
			{
				return this.restrictions.MaxOLNetworks;
			}		
		}

		public int MaxFSFolders
		{
			get 
			{
				return this.restrictions.MaxFSFolders;
			}		
		}

		public int MaxFSPeers
		{
			get 
			{
				return this.restrictions.MaxFSPeers;
			}		
		}
		public int MaxFSNetworks
		{
			get 
			{
				return this.restrictions.MaxFSNetworks;
			}		
		}
		/// <summary>
		/// Reports only expiry; it does not reflect the count limits, which LicenseLimitsExceeded
		/// reports.
		/// </summary>
		public bool IsExceeded
		{
			get
			{
				return this.licenseInfo.IsExpired();
			}
		}

		/// <summary>
		/// Builds user text from the reason stored by the last CheckLicenseLimits pass. Any type
		/// other than LicenseLimitsExceeded, or an Unknown reason, yields an empty string.
		/// </summary>
		public string GetLicenseText(LicenseDialogType type)
		{
			string text = string.Empty;

			if (type == LicenseDialogType.LicenseLimitsExceeded && this.exceededReason != LicenseExceededReason.Unknown)
			{
				switch (this.exceededReason)
				{
					case LicenseExceededReason.NumberFSNetworks:
						// Most messages prepend the generic exceeded text and a blank line to a
						// reason-specific text, then fill placeholders such as #maxNumber# with
						// the current limit and #existingNumber# with a fresh count.
						text = L8n.LocalizedString("Key_LicenseLimitsExceeded") + "\n\n";
						text = (text + L8n.LocalizedString("Key_LicenseLimitsExceededFSNetworks"));
						text = text.Replace("#maxNumber#", this.MaxFSNetworks.ToString());
						text = text.Replace("#existingNumber#", this.ExistingFSNetworks().ToString());
						break;
					case LicenseExceededReason.NumberOLNetworks:
						text = L8n.LocalizedString("Key_LicenseLimitsExceeded") + "\n\n";
						text = (text + L8n.LocalizedString("Key_LicenseLimitsExceededOLNetworks"));
						text = text.Replace("#maxNumber#", this.MaxOLNetworks.ToString());
						text = text.Replace("#existingNumber#", this.ExistingOLNetworks().ToString());
						break;
					case LicenseExceededReason.NumberFSPeers:
						text = L8n.LocalizedString("Key_LicenseLimitsExceeded") + "\n\n";
						text = (text + L8n.LocalizedString("Key_LicenseLimitsExceededFSPeers"));
						text = text.Replace("#maxNumber#", this.MaxFSPeers.ToString());
						// Peer texts name the network that broke the limit, taken from
						// exceededNetwork.
						text = text.Replace("#NetworkName#", this.exceededNetwork);
						break;
					case LicenseExceededReason.NumberOLPeers:
						text = L8n.LocalizedString("Key_LicenseLimitsExceeded") + "\n\n";
						text = (text + L8n.LocalizedString("Key_LicenseLimitsExceededOLPeers"));
						text = text.Replace("#maxNumber#", this.MaxOLPeers.ToString());
						text = text.Replace("#NetworkName#", this.exceededNetwork);
						break;
					case LicenseExceededReason.NumberOLFolders:
						text = L8n.LocalizedString("Key_LicenseLimitsExceeded") + "\n\n";
						text = (text + L8n.LocalizedString("Key_LicenseLimitsExceededOLFolders"));
						// Only the maximum is filled in for folders; no existing count is
						// inserted.
						text = text.Replace("#maxNumber#", this.MaxOLFolders.ToString());
						break;
					case LicenseExceededReason.IsExpired:
						// An expired license shows the activation text alone, without the generic
						// exceeded prefix.
						text = L8n.LocalizedString("Key_ActivateInfo");
						break;
					case LicenseExceededReason.PersonalEditionNotOwnOL:
						text = L8n.LocalizedString("Key_LicenseLimitsExceeded") + "\n\n";
						text = (text + L8n.LocalizedString("Key_LicenseLimitsExceededOLPersonalNoOwn"));
						text = text.Replace("#Name#", this.exceededNetwork);
						break;
					case LicenseExceededReason.PersonalEditionNotOwnFS:
						text = L8n.LocalizedString("Key_LicenseLimitsExceeded") + "\n\n";
						text = (text + L8n.LocalizedString("Key_LicenseLimitsExceededFSPersonalNoOwn"));
						text = text.Replace("#Name#", this.exceededNetwork);
						break;
				}
			}

			return text;
		}
		#endregion
	}

	/// <summary>
	/// Holds one preset SNEdition per license variant, each built anew in the constructor; several
	/// share an EditionType and differ only in duration type or display name.
	/// </summary>
	public class SNEditions
	{
		public SNEdition Empty;
		public SNEdition Press;
		public SNEdition FileSharing;
		public SNEdition PersonalEditionSylavik;
		public SNEdition Personal2EditionSylavik;
		public SNEdition Personal5EditionSylavik;
		public SNEdition BusinessEditionSylavik;
		public SNEdition Business2EditionSylavik;
		public SNEdition Business3EditionSylavik;
		public SNEdition Business5EditionSylavik;
		public SNEdition ManagerEditionSylavik;
		public SNEdition FileSharingPersonalSylavik;
		public SNEdition FileSharingPersonal5Sylavik;
		public SNEdition FileSharingBisunessSylavik;
		public SNEdition FileSharingManagerSylavik;
		public SNEdition ManagerEdition;
		public SNEdition BusinessEdition;
		public SNEdition PersonalEdition;
		public SNEdition Free;
		public SNEdition Special;
		public SNEdition Unknown;
		public SNEdition ChipEdition;
		public SNEdition PCPraxisEdition;
		public SNEdition CTEdition;
		public SNEdition CTKollaborationEdition;
		public SNEdition ComputerHoyEdition;
		public SNEdition PCActualEdition;
		public SNEdition PCMagazinEdition;
		public SNEdition ComputerBildEdition;
		public SNEdition ComputerBild0908Edition;
		public SNEdition WindowsIntern0908Edition;
		public SNEdition InternetIntern0908Edition;
		public SNEdition ExtendedTrial;

		public SNEditions()
		{
			#region licenses
			// Every numeric limit is -1 for the empty preset.
			this.Empty = new SNEdition(EditionType.Empty, DurationType.Empty, string.Empty,	-1, -1, -1, -1, -1, -1, -1);
			this.Unknown = new SNEdition(EditionType.Unknown, DurationType.Limited,	EditionType.Unknown.ToString(),	-1,	0, 0, 0, 1, 2,	1);
			this.Free = new SNEdition(EditionType.Free,	DurationType.Perpetual,	"Free Edition", -1,	5, 2, 1, 1,	2, 1);
			this.Special = new SNEdition(EditionType.Special, DurationType.Perpetual, "Special Edition",-1,5, 2,1, 25,2, 1);
			this.ExtendedTrial = new SNEdition(EditionType.ExtendedTrial, DurationType.Limited, "Extended Trial Edition", 14,	3000, 50, 25, 25, 50, 25);
			this.Press = new SNEdition(EditionType.Press, DurationType.Limited,	"Press Edition", 30, 3000, 50, 25, 25,50, 25);
			this.FileSharing = new SNEdition(EditionType.FileSharing, DurationType.Limited,	EditionType.FileSharing.ToString(),	-1,	0, 0, 0, 50, 50, 50);
			this.CTEdition = new SNEdition(EditionType.CTEdition, DurationType.Perpetual, "c't Edition Outlook", -1, 5, 2, 1, 25, 2, 1);
			this.CTKollaborationEdition = new SNEdition(EditionType.CTKollaborationEdition, DurationType.Perpetual, "c't Edition Kollaboration", -1, 0, 0, 0, 25, 3, 2);
			this.ChipEdition = new SNEdition(EditionType.ChipEdition, DurationType.Perpetual, "CHIP Edition", -1, 0, 0, 0, 25, 3, 2);
			this.PCPraxisEdition = new SNEdition(EditionType.PCPraxis, DurationType.Perpetual, "PC Praxis Edition", -1, 0, 0, 0, 25, 3, 2);
			this.ComputerHoyEdition = new SNEdition(EditionType.ComputerHoyEdition, DurationType.Perpetual, "EdiciÛn Computer Hoy", -1, 5, 2, 1, 25, 2, 1);
      this.PCActualEdition       = new SNEdition(EditionType.PCActualEdition, DurationType.Perpetual, "Edicin PC Actual", -1, 5, 2, 1, 25, 2, 1);
			this.PCMagazinEdition = new SNEdition(EditionType.PCMagazinEdition, DurationType.Perpetual, "PC Magazin-Edition", -1, 5, 2, 1, 25, 2, 1);
			this.ComputerBildEdition = new SNEdition(EditionType.ComputerBild, DurationType.Perpetual, "Computerbild-Edition", -1, 5, 3, 1, 1, 3, 1);
			this.ComputerBild0908Edition = new SNEdition(EditionType.ComputerBild0908, DurationType.Perpetual, "Computerbild-Edition", -1, 5, 3, 1, 1, 3, 1);
			this.WindowsIntern0908Edition = new SNEdition(EditionType.WindowsIntern0908,DurationType.Perpetual, "Windows Intern Edition", -1,5, 2, 1, 1, 2, 1);
			this.InternetIntern0908Edition = new SNEdition(EditionType.InternetIntern0908,DurationType.Perpetual, "Internet Intern Edition", -1,5, 2, 1, 1, 2, 1);
			this.ManagerEdition = new SNEdition(EditionType.Manager, DurationType.Perpetual, "Manager Edition", 14,3000, 100, 100, 100, 100, 100);
			this.BusinessEdition = new SNEdition(EditionType.Business, DurationType.Perpetual, "Business Edition", 14,3000, 50, 50, 50, 50, 50);
			// Has the same numbers as the limited Personal preset below; the two differ only in
			// DurationType, and Perpetual exempts an edition from the days-left reminder in
			// CheckForShowLicense.
			this.PersonalEdition = new SNEdition(EditionType.Personal,DurationType.Perpetual, "Personal Edition", 14, 300, 3,2, 10, 3, 10);
			this.PersonalEditionSylavik = new SNEdition(EditionType.Personal, DurationType.Limited, "Personal Edition",14, 300, 3, 2, 10, 3, 10);
			this.Personal2EditionSylavik = new SNEdition(EditionType.Personal, DurationType.Limited, "Personal 2 Edition", 14, 300, 2, 2, 10, 2, 10);
			this.Personal5EditionSylavik = new SNEdition(EditionType.Personal, DurationType.Limited, "Personal 5 Edition", 14, 1000, 5, 5, 20, 5, 20);
			this.BusinessEditionSylavik = new SNEdition(EditionType.Business, DurationType.Limited, "Business Edition", 14, 3000, 50, 50, 50, 50, 50);
			this.Business2EditionSylavik = new SNEdition(EditionType.Business, DurationType.Limited, "Business 2 Edition", 14, 3000, 50, 50, 50, 50, 50);
			this.Business3EditionSylavik = new SNEdition(EditionType.Business, DurationType.Limited, "Business 3 Edition", 14, 3000, 50, 50, 50, 50, 50);
			this.Business5EditionSylavik = new SNEdition(EditionType.Business, DurationType.Limited, "Business 5 Edition", 14, 3000, 50, 50, 50, 50, 50);
			this.ManagerEditionSylavik = new SNEdition(EditionType.Manager, DurationType.Limited, "Manager Edition", 14, 3000, 100, 100, 100, 100, 100);
			// The FileSharing presets pass 0 for the three numbers after 14, where most other
			// presets pass non-zero values.
			this.FileSharingPersonalSylavik = new SNEdition(EditionType.FileSharing, DurationType.Limited, "FileSharing Personal Edition", 14, 0, 0, 0, 10, 3, 10);
			this.FileSharingPersonal5Sylavik = new SNEdition(EditionType.FileSharing, DurationType.Limited, "FileSharing Personal 5 Edition", 14, 0, 0, 0, 20, 5, 20);
			this.FileSharingBisunessSylavik = new SNEdition(EditionType.FileSharing, DurationType.Limited, "FileSharing Business Edition", 14, 0, 0, 0, 50, 10, 50);
			this.FileSharingManagerSylavik = new SNEdition(EditionType.FileSharing, DurationType.Limited, "FileSharing Manager Edition", 14, 0, 0, 0, 100, 20, 100);
			#endregion
		}
	}
}
