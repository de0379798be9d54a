/*
 * Enforces the limits of the current license edition on the application's OL and FS networks and
 * decides when to queue license notifications for the GUI. LicenseLogic wraps a LicenseInfo and a
 * LicenseRestrictions built from that info's edition. CheckLicenseLimits scans the network
 * collections on AppManager.Instance and records in instance fields whether a limit is exceeded,
 * and why; the other methods then read those fields. CheckLicense runs CheckLicenseRestrictions,
 * which stops or restarts syncing from that result, and then CheckForShowLicense.
 * CheckForShowLicense tries automatic activation of an expired key and throttles reminder dialogs
 * by the time the last one was shown. The remaining members count networks, folders and peers and
 * fill the localized message templates.
 */
namespace WELVAVIA.Mac
{
    #region " Imports .."

    using System;
    using System.Xml.XPath;
    using System.Collections;
    using System.Security.Cryptography;

	#endregion
	
	/// <summary>
	/// Each instance keeps its own exceeded flag, reason and last-shown time, but the
	/// activation-try counter is static, so all instances share one budget of tries.
	/// </summary>
	public class LicenseLogic
	{
		/// <summary>
		/// Paired with restrictions; change it through the Edition property so the limits follow.
		/// </summary>
		private SNEdition edition;
		/// <summary>
		/// Supplies every Max* value used by the checks and exposed by the properties below.
		/// </summary>
		private LicenseRestrictions restrictions;
        LicenseInfo licenseInfo;
        /// <summary>
        /// DateTime.MinValue lets both throttles pass on the first call: MinValue plus 30 seconds,
        /// and a gap of thousands of days since MinValue, both lie before now.
        /// </summary>
        private DateTime lastTimeOfShowLicense = DateTime.MinValue;
        /// <summary>
        /// Result of the most recent CheckLicenseLimits run; the restriction and reminder logic
        /// read it after that call.
        /// </summary>
        private bool bLicenseLimitsExceeded = false;
        /// <summary>
        /// Assigned only when a check finds a violation; it selects the message branch in
        /// GetLicenseText.
        /// </summary>
        private LicenseExceededReason exceededReason;
        /// <summary>
        /// Holds the offending network's name for peer-count and personal-edition violations and is
        /// emptied for count-based ones; it feeds the #NetworkName# and #Name# placeholders.
        /// </summary>
        private string exceededNetwork = "";		    
        /// <summary>
        /// Static, so the attempt count is shared by every instance for the life of the process;
        /// nothing in this class resets it.
        /// </summary>
        private static int currentTriesToActivate = 0;
        /// <summary>
        /// Cap on automatic activation attempts: once currentTriesToActivate reaches 5, an expired
        /// license is only logged.
        /// </summary>
        private const int TriesToActivate = 5;

        public LicenseLogic(LicenseInfo info)
        {
            // info is dereferenced at once, so it must not be null.
            licenseInfo = info;
            edition = info.CurrentEdition;
	        // Built from the same edition so the limits match it from the start.
	        restrictions = new LicenseRestrictions(this.edition);
        }

        public void CheckLicense()
        {
            AppManager.Instance.InfoLog.WriteTrace("CheckLicenseRestrictions()", false);
            // Order matters: when limits are exceeded this stamps lastTimeOfShowLicense, so the
            // 30-second throttle in CheckForShowLicense suppresses a second identical notification
            // in the same pass.
            CheckLicenseRestrictions();
            AppManager.Instance.InfoLog.WriteTrace("CheckForShowLicense()", false);
            CheckForShowLicense();
            AppManager.Instance.InfoLog.WriteTrace("CheckForShowLicense() done", false);
        }
        
        public void CheckLicenseLimits()
        {
            // Expiry is tested first. Every later section is guarded by bLimitsExceeded, so an
            // expired license records only IsExpired and no network is scanned.
            bool bLimitsExceeded = licenseInfo.IsExpired();
            if (bLimitsExceeded) exceededReason = LicenseExceededReason.IsExpired;

            if (!bLimitsExceeded && (AppManager.Instance.OLNetworks != null))
            {                
                // check number of OL networks
                int networks = 0;
                int folders = 0;
                // Void networks are left out of every count.
                foreach (OLNetwork olNetwork in AppManager.Instance.OLNetworks)
                {                    
                    if (olNetwork.Status != NetworkStatus.Void)
                    {
                        networks ++;
                        // check number of peers
                        if (olNetwork.Peers != null)
                        {
                            // The comparison is strictly greater than, so a network with exactly
                            // MaxOLPeers peers passes. The break ends the scan early, leaving
                            // networks and folders as partial sums.
                            if (olNetwork.Peers.Count > this.restrictions.MaxOLPeers)
                            {
                                AppManager.Instance.InfoLog.Write("CheckLicenseLimits, peer limit exceeded in OL-network " + olNetwork.NetworkName + ", Peers: " + olNetwork.Peers.Count + ", allowed: " + this.restrictions.MaxOLPeers, true);
                                bLimitsExceeded = true;
                                exceededReason = LicenseExceededReason.NumberOLPeers;
                                exceededNetwork = olNetwork.NetworkName;
                                break;
                            }
                        }
                        // check number of SF folders
                        if (olNetwork.PrivateFolders != null)
                        {
                            folders += olNetwork.PrivateFolders.Count;
                        }
                    }
                }
                // check final number of OL networks
                if (networks > this.restrictions.MaxOLNetworks)
                {
                    AppManager.Instance.InfoLog.Write("CheckLicenseLimits, OL networks limit exceeded. Networks: " + networks + ", allowed: " + this.restrictions.MaxOLNetworks, true);
                    bLimitsExceeded = true;
                    exceededReason = LicenseExceededReason.NumberOLNetworks;
                    exceededNetwork = "";
                }
                // check number of OL folders
                if (!bLimitsExceeded && (folders > this.restrictions.MaxOLFolders))
                {
                    AppManager.Instance.InfoLog.Write("CheckLicenseLimits, OL folders limit exceeded. Folders: " + folders + ", allowed: " + this.restrictions.MaxOLFolders, true);
                    bLimitsExceeded = true;
                    exceededReason = LicenseExceededReason.NumberOLFolders;
                    exceededNetwork = "";
                }

                // check own OL networks (only in Personal Edition)
                if (!bLimitsExceeded && this.licenseInfo != null)
                {
                    // Personal and free licenses may only have peers with the local peer's email.
                    // Both sides are lowered before comparing, so case is ignored, and any other
                    // address flags the network.
                    if (this.licenseInfo.IsPersonal || this.licenseInfo.IsFree)
                    {
                        foreach (OLNetwork olNetwork in AppManager.Instance.OLNetworks)
                        {
                            if (olNetwork.Status != NetworkStatus.Void)
                            {
                                if (olNetwork.Peers != null)
                                {
                                    foreach (SNNetworkPeer olPeer in olNetwork.Peers)
                                    {
                                        if (olPeer.UserEmail.ToLower() != AppManager.Instance.ThisPeer.EmailAddress.ToLower())
                                        {
                                            bLimitsExceeded = true;
                                            exceededReason = LicenseExceededReason.PersonalEditionNotOwnOL;
                                            exceededNetwork = olNetwork.NetworkName;
                                            // Leaves only the peer loop; the check after it then
                                            // leaves the network loop.
                                            break;
                                        }
                                    }
                                }
                            }
                            if (bLimitsExceeded) break;
                        }
                    }
                }

            }


            // FS limits are checked only when all OL checks passed, so an OL violation hides any
            // FS violation.
            if (!bLimitsExceeded && (AppManager.Instance.FSNetworks != null))
            {                
                // check number of FS networks
                int networks = 0;
                foreach (FSNetwork fsNetwork in AppManager.Instance.FSNetworks)
                {
                    if (fsNetwork.Status != NetworkStatus.Void)
                    {
                        networks ++;
                        // check number of peers
                        if (fsNetwork.Peers != null)
                        {
                            // Same strict comparison and early break as the OL peer check; FS
                            // networks get no folder count here.
                            if (fsNetwork.Peers.Count > this.restrictions.MaxFSPeers)
                            {
                                AppManager.Instance.InfoLog.Write("CheckLicenseLimits, peer limit exceeded in network " + fsNetwork.NetworkName + ", Peers: " + fsNetwork.Peers.Count + ", allowed: " + this.restrictions.MaxFSPeers, true);
                                bLimitsExceeded = true;
                                exceededReason = LicenseExceededReason.NumberFSPeers;
                                exceededNetwork = fsNetwork.NetworkName;
                                break;
                            }
                        }
                    }
                }
                // check final number of FS networks
                if (networks > this.restrictions.MaxFSNetworks)
                {
                    AppManager.Instance.InfoLog.Write("CheckLicenseLimits, network limit exceeded. Networks: " + networks + ", allowed: " + this.restrictions.MaxFSNetworks, true);
                    bLimitsExceeded = true;
                    exceededReason = LicenseExceededReason.NumberFSNetworks;
                    exceededNetwork = "";
                }


                // check own FS networks (only in Personal Edition)
                if (!bLimitsExceeded && this.licenseInfo != null)
                {
                    // Same own-email rule as for OL networks, recorded as PersonalEditionNotOwnFS.
                    if (this.licenseInfo.IsPersonal || this.licenseInfo.IsFree)
                    {
                        foreach (FSNetwork fsNetwork in AppManager.Instance.FSNetworks)
                        {
                            if (fsNetwork.Status != NetworkStatus.Void)
                            {
                                if (fsNetwork.Peers != null)
                                {
                                    foreach (SNNetworkPeer fsPeer in fsNetwork.Peers)
                                    {
                                        if (fsPeer.UserEmail.ToLower() != AppManager.Instance.ThisPeer.EmailAddress.ToLower())
                                        {
                                            bLimitsExceeded = true;
                                            exceededReason = LicenseExceededReason.PersonalEditionNotOwnFS;
                                            exceededNetwork = fsNetwork.NetworkName;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (bLimitsExceeded) break;
                        }
                    }
                }

            }

            // The field is written once at the end, so it keeps its previous value until the scan
            // completes.
            bLicenseLimitsExceeded = bLimitsExceeded;
        }
        
        public void CheckLicenseRestrictions()
        {            
            try
            {
                // Refreshes bLicenseLimitsExceeded and exceededReason, which the rest of this
                // method reads.
                CheckLicenseLimits();
                
                // restart engine only if limits are not exceeded
                if (AppManager.Instance.SyncingStopped && (!bLicenseLimitsExceeded))
                {
					AppManager.Instance.InfoLog.Write("License limits not yet exceeded -> Restart syncing!", false);
					AppManager.Instance.RestartSyncing();                    
                }

                if (bLicenseLimitsExceeded)
                {
                    this.lastTimeOfShowLicense = DateTime.Now;
                    // LicenseLimitsExceeded is passed even for expiry, because GetLicenseText only
                    // builds text for that type. For reason IsExpired it returns the activation
                    // info text; only the notification's type string below differs.
                    string dialogText = GetLicenseText(LicenseDialogType.LicenseLimitsExceeded);                    
                    if (exceededReason == LicenseExceededReason.IsExpired)
                    {
                        AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.ShowLicense, UserNotification.NotificationButtons.OK, LicenseDialogType.LicenseIsExpired.ToString(), dialogText));
                    }
                    else
                    {                    
                        AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.ShowLicense, UserNotification.NotificationButtons.OK, LicenseDialogType.LicenseLimitsExceeded.ToString(), dialogText));
                    }
                }

                // stop if limits are exceeded (but license is not expired)
                if (bLicenseLimitsExceeded && (exceededReason != LicenseExceededReason.IsExpired))
                {
                    AppManager.Instance.InfoLog.Write("License limits exceeded -> Stop syncing!", true);
                    AppManager.Instance.StopSyncing();
                }

            }
            catch (Exception e)
            {                
                AppManager.Instance.InfoLog.Write("Error CheckLicenseRestrictions: " + e, true);
            }
            AppManager.Instance.InfoLog.WriteTrace("CheckLicenseRestrictions() done", false);
        }
        
        /// <summary>
        /// Chooses the dialog to show at startup. When one is chosen, it stamps
        /// lastTimeOfShowLicense, which holds back the daily reminder in CheckForShowLicense for a
        /// day.
        /// </summary>
        public LicenseDialogType DialogTypeAtStartup(string strAction, bool firstStart)
        {
            LicenseDialogType licDialogType = LicenseDialogType.NoDialog;

            // A DaysLeft of -1 yields no dialog. Otherwise a dialog appears at exactly 15 days
            // left and at 5 or fewer: 15 gives one, 10 gives none, 3 gives one.
            if (licenseInfo.DaysLeft() != -1) 
            {
                if ((licenseInfo.DaysLeft() == 15) || (licenseInfo.DaysLeft() <= 5))
                {				
                    if (licenseInfo.IsTrial)
                        licDialogType = LicenseDialogType.LicenseTrial;
                    else
                        licDialogType = LicenseDialogType.LicenseInfoGeneral;
                }
            }
            if (licDialogType != LicenseDialogType.NoDialog) this.lastTimeOfShowLicense = DateTime.Now;
            return licDialogType;
        }
        
        /// <summary>
        /// Called after CheckLicenseRestrictions in CheckLicense; on the non-expired path it runs
        /// CheckLicenseLimits again itself.
        /// </summary>
        public void CheckForShowLicense()
        {
            // Both calls run before the expiry test, so that test sees any state they leave in
            // licenseInfo.
            licenseInfo.GetFirstInstallDate(false);
            licenseInfo.CheckForHiddenLicenseFile();

            LicenseDialogType licDialogType = LicenseDialogType.NoDialog;
            TimeSpan ts;

            // Check if License is expired
            if (licenseInfo.IsExpired())
            {
                
                // Automatic activation needs a stored key and remaining budget. The counter is
                // raised before the call, so offline attempts and exceptions also use it up. After
                // five such calls, later expired checks go straight to the log line below.
                if (!string.IsNullOrEmpty(licenseInfo.LicenseKey) && (LicenseLogic.currentTriesToActivate < LicenseLogic.TriesToActivate))
                {
                    // try to activate
                    bool connected = true;
                    LicenseLogic.currentTriesToActivate++;
                    AppManager.Instance.InfoLog.WriteTrace("Try to activate license key (tries:" + LicenseLogic.currentTriesToActivate + ")", false);
                    try
                    {
                        int activationError = licenseInfo.Activate(licenseInfo.LicenseKey, AppManager.Instance.ThisPeer.EmailAddress, AppManager.Instance.ThisPeer.PeerName, AppManager.Instance.ThisPeer.p2pPeerID, AppManager.Instance.GetActiveLanguageShort(), out connected);
                        
                        // A missing connection ends the check with no expiry log and no dialog;
                        // the next check tries again while budget remains.
                        if (connected == false)
                        {
                            // no success due to missing internet connection -> wait until next detection thread starts
                            AppManager.Instance.InfoLog.WriteTrace("License could not be renewed automatically because of missing connection.", true);
                            return;
                        } 
                        if (activationError == 0)
                        {
                            // Goes through the property setter so restrictions switch to the newly
                            // activated edition before the next limit check.
                            Edition = licenseInfo.CurrentEdition;
                            AppManager.Instance.InfoLog.WriteTrace("License renewed automatically.", true);
                            return;
                        }
                        else
                        {
                            // no success due to invalid key -> wait until next restart occurs
                            AppManager.Instance.InfoLog.WriteTrace("License could not be renewed automatically because of error: " + activationError, true);
                            return;
                        }
                    }
                    catch (Exception activationExp)
                    {
                        AppManager.Instance.InfoLog.WriteTrace("License could not be renewed automatically because of exception: " + activationExp, true);
                    }

                }

                AppManager.Instance.InfoLog.Write("License is expired!", true);
                
            }
            else
            {
                
                // Check for license limits
                CheckLicenseLimits();
                // On this path any exceeded limit stops syncing, whatever the reason, and the
                // method returns before the daily reminder.
                if (bLicenseLimitsExceeded)
                {
                    AppManager.Instance.InfoLog.Write("License limits are exceeded -> Stop Syncing!", true);
                    if (!AppManager.Instance.SyncingStopped) AppManager.Instance.StopSyncing();
                    // show it only every 30 seconds                    
                    if (lastTimeOfShowLicense.AddSeconds(30) < DateTime.Now)
                    {
                        // Reached only when more than 30 seconds have passed since the last
                        // notification. Example: last shown at 10:00:00, a call at 10:00:20
                        // compares 10:00:30 < 10:00:20, which is false, so nothing is queued; a
                        // call at 10:00:31 queues one.
                        string dialogText = GetLicenseText(LicenseDialogType.LicenseLimitsExceeded);
                        AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.ShowLicense, UserNotification.NotificationButtons.OK, LicenseDialogType.LicenseLimitsExceeded.ToString(), dialogText));                    
                        this.lastTimeOfShowLicense = DateTime.Now;
                    }
                    return;
                }
                
            }

            // Check License Information for every day
            ts = new TimeSpan(DateTime.Now.Ticks - this.lastTimeOfShowLicense.Ticks);
            // Trials qualify every day. Other licenses qualify only when non-perpetual and at 15
            // days left or at 5 or fewer. There is no -1 exclusion as in DialogTypeAtStartup, so a
            // DaysLeft of -1 passes the 5-or-fewer test.
            if ((licenseInfo.IsTrial == true) || (edition.DurationType != DurationType.Perpetual && ((licenseInfo.DaysLeft() == 15) || (licenseInfo.DaysLeft() <= 5))))
            {
                // Needs at least one full day since the last dialog of any kind; ts.Days
                // truncates, so 23 hours gives 0.
                if (ts.Days >= 1)
                {
                    if (licenseInfo.IsTrial)
                        licDialogType = LicenseDialogType.LicenseTrial;
                    else if (bLicenseLimitsExceeded)
                        licDialogType = LicenseDialogType.LicenseLimitsExceeded;
                    else if (AppManager.Instance.IniData.DoNotRememberLicense)
                        licDialogType = LicenseDialogType.NoDialog;
                    else
                        licDialogType = LicenseDialogType.LicenseInfoGeneral;
                }
            }

            if (licDialogType != LicenseDialogType.NoDialog)
            {
                // A trial with at least DaysTrialExpiresAfter days left gets a StartSyncAdmin
                // action with empty text instead of the license dialog. Example: with
                // DaysTrialExpiresAfter at 14, a DaysLeft of 14 passes 14 > 13, while 13 falls
                // through to the ShowLicense branch.
                if ((licDialogType == LicenseDialogType.LicenseTrial) && (licenseInfo.DaysLeft() > (licenseInfo.currentEdition.DaysTrialExpiresAfter - 1)))
                {
                    this.lastTimeOfShowLicense = DateTime.Now;

                    // Show Dialogs for ExtendedTrial
                    AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.StartSyncAdmin, UserNotification.NotificationButtons.OK, licDialogType.ToString(), ""));
                }
                else
                {
                    this.lastTimeOfShowLicense = DateTime.Now;
                    string dialogText = GetLicenseText(licDialogType);
                    AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.ShowLicense, UserNotification.NotificationButtons.OK, licDialogType.ToString(), dialogText));
                }                
            }
         }
        
        /// <summary>
        /// Counts non-Void OL networks, or returns 0 when the collection is null; it supplies
        /// #existingNumber# for the network message.
        /// </summary>
        public int ExistingOLNetworks()
        {
            if (AppManager.Instance.OLNetworks == null) return 0;
            
            int networks = 0;
            foreach (OLNetwork olNetwork in AppManager.Instance.OLNetworks)
            {
                if (olNetwork.Status != NetworkStatus.Void)
                    networks ++;
            }

            return networks;
        }
        
        /// <summary>
        /// FS counterpart with the same Void and null rules.
        /// </summary>
        public int ExistingFSNetworks()
        {
            if (AppManager.Instance.FSNetworks == null) return 0;

            int networks = 0;
            foreach (FSNetwork fsNetwork in AppManager.Instance.FSNetworks)
            {
                if (fsNetwork.Status != NetworkStatus.Void)
                    networks ++;
            }
            
            return networks;
        }
        
        /// <summary>
        /// Counts folders of Ready networks only, so it can be lower than the non-Void total that
        /// CheckLicenseLimits compares with MaxOLFolders.
        /// </summary>
        public int ExistingOLFolders()
        {
            if (AppManager.Instance.OLNetworks == null) return 0;
            
            int folders = 0;
            foreach (OLNetwork olNetwork in AppManager.Instance.OLNetworks)
            {
                if (olNetwork.Status == NetworkStatus.Ready)
                    folders += olNetwork.PrivateFolders.Count;
            }

            return folders;
        }
        
        /// <summary>
        /// Returns -1 when the invitation is invalid or its ID or network ID comes back empty.
        /// Otherwise it returns invitationNetworkID parsed as an int, which throws FormatException
        /// if that string is not numeric. users is filled by GetInfoAboutInvitation in either case.
        /// </summary>
        public int PeersOfInvitedNetwork(string networkName, string networkID, bool complete, out ArrayList users)
        {
            string invitationID = "";
            bool invitationIsValid = false;
            string invitationNetworkID = "";
            invitationID = AppManager.Instance.P2PProcessor.GetInfoAboutInvitation(networkName, networkID, complete, out invitationIsValid, out invitationNetworkID, out users);
            if (!invitationIsValid || (invitationID == "") || (invitationNetworkID == ""))
                return -1;
            return int.Parse(invitationNetworkID);
        }
        
        /// <summary>
        /// Delegates to AppManager with no checks of its own.
        /// </summary>
        public int FoldersOfInvitedNetwork(string networkName, string networkID)
        {
            return AppManager.Instance.GetNumberFoldersOfInvitedNetwork(networkName, networkID);
        }
        
        /// <summary>
        /// -1 means no such network, a Void one or no peer list, which keeps it distinct from a
        /// real count of 0.
        /// </summary>
        public int PeersOfOLNetwork(string networkID)
        {
            OLNetwork olNetwork = AppManager.Instance.GetOLNetworkByID(networkID);
            if ((olNetwork != null) && (olNetwork.Status != NetworkStatus.Void) && (olNetwork.Peers != null))
                return olNetwork.Peers.Count;
            else
                return -1;
        }

        
        /// <summary>
        /// FS counterpart with the same -1 rules.
        /// </summary>
        public int PeersOfFSNetwork(string networkID)
        {
            FSNetwork fsNetwork = AppManager.Instance.GetFSNetworkByID(networkID);
            if ((fsNetwork != null) && (fsNetwork.Status != NetworkStatus.Void) && (fsNetwork.Peers != null))
                return fsNetwork.Peers.Count;
            else
                return -1;
        }

        
        /// <summary>
        /// Builds the message for a limit violation from localized templates. Any type other than
        /// LicenseLimitsExceeded, or a reason of None, returns an empty string.
        /// </summary>
        public string GetLicenseText(LicenseDialogType type)
        {
            string licenseText = "";

            if ((type == LicenseDialogType.LicenseLimitsExceeded) && (this.exceededReason != LicenseExceededReason.None))
            {
				switch (exceededReason)
				{	
                    case LicenseExceededReason.NumberFSNetworks:
                        licenseText = L8n.LocalizedString("Key_LicenseLimitsExceeded") + "\n\n";
                        licenseText += L8n.LocalizedString("Key_LicenseLimitsExceededFSNetworks");
                        // Placeholders are filled by plain Replace, which does nothing if a
                        // template lacks one. Example: MaxFSNetworks at 2 with three non-Void FS
                        // networks puts 2 and 3 into the text. The count is taken again at this
                        // point, not carried over from the check.
                        licenseText = licenseText.Replace("#maxNumber#", MaxFSNetworks.ToString());
                        licenseText = licenseText.Replace("#existingNumber#", ExistingFSNetworks().ToString());
                        break;

                    case LicenseExceededReason.NumberOLNetworks:
                        licenseText = L8n.LocalizedString("Key_LicenseLimitsExceeded") + "\n\n";
                        licenseText += L8n.LocalizedString("Key_LicenseLimitsExceededOLNetworks");
                        licenseText = licenseText.Replace("#maxNumber#", MaxOLNetworks.ToString());
                        licenseText = licenseText.Replace("#existingNumber#", ExistingOLNetworks().ToString());
                        break;

                    case LicenseExceededReason.NumberFSPeers:
                        licenseText = L8n.LocalizedString("Key_LicenseLimitsExceeded") + "\n\n";
                        licenseText += L8n.LocalizedString("Key_LicenseLimitsExceededFSPeers");
                        licenseText = licenseText.Replace("#maxNumber#", MaxFSPeers.ToString());
                        licenseText = licenseText.Replace("#NetworkName#", exceededNetwork);
                        break;

                    case LicenseExceededReason.NumberOLPeers:
                        licenseText = L8n.LocalizedString("Key_LicenseLimitsExceeded") + "\n\n";
                        licenseText += L8n.LocalizedString("Key_LicenseLimitsExceededOLPeers");
                        licenseText = licenseText.Replace("#maxNumber#", MaxOLPeers.ToString());
                        licenseText = licenseText.Replace("#NetworkName#", exceededNetwork);
                        break;

                    // The folder message fills only the limit placeholder, not the current count.
                    case LicenseExceededReason.NumberOLFolders:
                        licenseText = L8n.LocalizedString("Key_LicenseLimitsExceeded") + "\n\n";
                        licenseText += L8n.LocalizedString("Key_LicenseLimitsExceededOLFolders");
                        licenseText = licenseText.Replace("#maxNumber#", MaxOLFolders.ToString());
                        break;
                    
                    // Expiry uses the activation text alone, without the common limits-exceeded
                    // heading.
                    case LicenseExceededReason.IsExpired:
                        licenseText = L8n.LocalizedString("Key_ActivateInfo");
                        break;
                    
                    // #Name# receives the network recorded by the personal-edition check.
                    case LicenseExceededReason.PersonalEditionNotOwnOL:
                        licenseText = L8n.LocalizedString("Key_LicenseLimitsExceeded") + "\n\n";
                        licenseText += L8n.LocalizedString("Key_LicenseLimitsExceededOLPersonalNoOwn");
                        licenseText = licenseText.Replace("#Name#", exceededNetwork);
                        break;

                    case LicenseExceededReason.PersonalEditionNotOwnFS:
                        licenseText = L8n.LocalizedString("Key_LicenseLimitsExceeded") + "\n\n";
                        licenseText += L8n.LocalizedString("Key_LicenseLimitsExceededFSPersonalNoOwn");
                        licenseText = licenseText.Replace("#Name#", exceededNetwork);
                        break;

				}
			}
			return licenseText;
			
        }
        
        
        /// <summary>
        /// The setter updates restrictions too, so every Max* property and the next
        /// CheckLicenseLimits follow the new edition.
        /// </summary>
        public SNEdition Edition
        {
            get
            {
                return edition;
            }
            set
            {
                this.edition = value;
                this.restrictions.Edition = value;
            }
        }

        /// <summary>
        /// Reflects the last CheckLicenseLimits run, not a fresh check.
        /// </summary>
        public bool LicenseLimitsExceeded
        {
            get
            {
                return bLicenseLimitsExceeded;
            }
        }

		/// <summary>
		/// The Max* properties read restrictions on each access, so they change whenever Edition is
		/// set.
		/// </summary>
		public int MaxOLFolders
		{
			get
			{
				return restrictions.MaxOLFolders;
			}
		}

		public int MaxOLPeers
		{
			get
			{
				return restrictions.MaxOLPeers;
			}
		}
		
        public int MaxOLNetworks
		{
			get
			{
				return restrictions.MaxOLNetworks;
			}
		}

		public int MaxFSFolders
		{
			get
			{
				return restrictions.MaxFSFolders;
			}
		}

		public int MaxFSPeers
		{
			get
			{
				return restrictions.MaxFSPeers;
			}
		}
		
        public int MaxFSNetworks
		{
			get
			{
				return restrictions.MaxFSNetworks;
			}
		}
		
		/// <summary>
		/// Reports expiry only, through licenseInfo.IsExpired(); limit violations are read from
		/// LicenseLimitsExceeded.
		/// </summary>
		public bool IsExceeded
		{
			get
			{
				return licenseInfo.IsExpired();
			}
		}
	}
}
