/*
 * Gives the rest of the application one object to query and change the license. Edition facts,
 * flags and links come from a LicenseInfo, while usage counts, limits, the startup dialog choice
 * and network checks come from a LicenseLogic built over that same LicenseInfo. InitLicense
 * creates both from the configuration path, and every member except ConnectionIsOnline uses them
 * without a null check, so InitLicense must run first. ActivateKey sends a key with this peer's
 * identity to LicenseInfo and turns the numeric result into an ErrorIO.ID, and ExpiresOn formats
 * the stored expiry for display.
 */
using System.Collections;

namespace WELVAVIA.Linux
{
	public class LicenseWrapper
	{
        #region Class variables

        /// <summary>
        /// Created by InitLicense and handed to the LicenseLogic constructor, so both fields refer
        /// to the same license state; null until InitLicense runs.
        /// </summary>
        private LicenseInfo oLicenseInfo;
        private LicenseLogic oLicenseLogic;

        #endregion

        #region Properties

        /// <summary>
        /// Returns the same LicenseInfo object that LicenseLogic works on, so changes made through
        /// it are seen by the logic as well.
        /// </summary>
        public LicenseInfo LicenseInfo
        {
            get { return oLicenseInfo; }
        }

        public LicenseLogic LicenseLogic
        {
            get { return oLicenseLogic; }
        }

        public int DaysTrialExpiresAfter
        {
            get { return oLicenseInfo.CurrentEdition.DaysTrialExpiresAfter; }
        }

        public bool LicenseLimitsExceeded
        {
            get { return oLicenseLogic.LicenseLimitsExceeded; }
        }

        public string LicenseExceededReason
        {
            // The reason text is whatever LicenseLogic produces for the LicenseLimitsExceeded
            // dialog type, so it matches that dialog's wording.
            get { return oLicenseLogic.GetLicenseText(LicenseDialogType.LicenseLimitsExceeded); }  
        }

        public bool IsExceeded
        {
            get 
            { 
                return oLicenseLogic.IsExceeded; 
            }
        }

        /// <summary>
        /// Each read calls LicenseLogic's counting method again, whereas the Max values below read
        /// properties of LicenseLogic.
        /// </summary>
        public int ExistingOLNetworks
        {
            get { return oLicenseLogic.ExistingOLNetworks(); }
        }

        public int ExistingFSNetworks
        {
            get { return oLicenseLogic.ExistingFSNetworks(); }
        }

        public int ExistingOLFolders
        {
            get { return oLicenseLogic.ExistingOLFolders(); }
        }

        public int MaxOLFolders
        {
            get { return oLicenseLogic.MaxOLFolders; }
        }

        public int MaxOLPeers
        {
            get { return oLicenseLogic.MaxOLPeers; }
        }

        public int MaxOLNetworks
        {
            get { return oLicenseLogic.MaxOLNetworks; }
        }

        public int MaxFSFolders
        {
            get { return oLicenseLogic.MaxFSFolders; }
        }

        public int MaxFSPeers
        {
            get { return oLicenseLogic.MaxFSPeers; }
        }

        public int MaxFSNetworks
        {
            get { return oLicenseLogic.MaxFSNetworks; }
        }

        public string EditionName
        {
            get { return oLicenseInfo.CurrentEdition.Name; }
        }

        /// <summary>
        /// IsPerpetual and IsTimeLimited both test the current edition's DurationType, so an
        /// edition with any other duration type reports false for both.
        /// </summary>
        public bool IsPerpetual
        {
            get { return oLicenseInfo.CurrentEdition.DurationType == DurationType.Perpetual; }
        }

        public int Length
        {
            get { return oLicenseInfo.CurrentEdition.Length; }
        }

        public bool IsTrial
        {
            get { return oLicenseInfo.IsTrial; }
        }

        public bool IsTimeLimited
        {
            get { return oLicenseInfo.CurrentEdition.DurationType == DurationType.Limited; }
        }

        public bool IsManager
        {
            get { return oLicenseInfo.IsManager; }
        }
        
        public bool IsBusiness
        {
            get { return oLicenseInfo.IsBusiness; }
        }

        public bool IsPersonal
        {
            get { return oLicenseInfo.IsPersonal; }
        }
    
        public bool IsComputerHoy
        {
            get { return oLicenseInfo.IsComputerHoy; }
        }

        public bool IsChip
        {
            get { return oLicenseInfo.IsChip; }
        }

        public bool IsPCPraxis
        {
            get { return oLicenseInfo.IsPCPraxis; }
        }

        public bool IsCt
        {
            get { return oLicenseInfo.IsCt; }
        }

        public bool IsCtKoll
        {
            get { return oLicenseInfo.IsCtKoll; }
        }

        public bool AdminAllowed
        {
            get { return oLicenseInfo.AdminAllowed; }
        }

        /// <summary>
        /// Roles come back as untyped objects from LicenseInfo, and callers must cast them.
        /// </summary>
        public object[] GetInvitableRoles()
        {
            return oLicenseInfo.GetInvitableRoles();
        }

        public object[] GetManageRoles()
        {
            return oLicenseInfo.GetManageRoles();
        }

        public string LicenseKey
        {
            get 
            { 
                return oLicenseInfo.LicenseKey;
            }
        }

        public bool IsFree
        {
            get { return oLicenseInfo.IsFree; }
        }

        public bool IsHome
        {
            get { return oLicenseInfo.IsHome; }
        }

        public bool IsPro
        {
            get { return oLicenseInfo.IsPro; }
        }

        public bool IsSpecial
        {
            get { return oLicenseInfo.IsSpecial; }
        }

        public bool IsFileSharing
        {
            get { return oLicenseInfo.IsFileSharing; }
        }

        public string Description
        {
            get { return oLicenseInfo.Description; }
        }

        public bool IsUpgradePossible
        {
            get { return oLicenseInfo.IsUpgradePossible(); }
        }

        public int DaysLeft
        {
            get { return oLicenseInfo.DaysLeft(); }
        }

        public string WrongEdition
        {
            get { return oLicenseInfo.WrongEdition; }
        }

        public string UpgradeURL
        {
            get { return oLicenseInfo.UpgradeURL; }
        }

        public string DownloadURL
        {
            get { return oLicenseInfo.DownloadURL; }
        }

        public string FaqURL
        {
            get { return oLicenseInfo.FaqURL; }
        }

        #endregion
 
        /// <summary>
        /// Leaves both fields null; any property or method other than ConnectionIsOnline throws
        /// until InitLicense has run.
        /// </summary>
        public LicenseWrapper()
        {

        }

        #region Methods

        /// <summary>
        /// Builds LicenseInfo from the config path in AppManager's ini data, then LicenseLogic over
        /// that instance. Calling it again replaces both, and references obtained earlier through
        /// the LicenseInfo or LicenseLogic properties keep pointing at the old pair.
        /// </summary>
        public void InitLicense()
        {
            oLicenseInfo = new LicenseInfo(AppManager.Instance.IniData.ConfigPath);
            oLicenseLogic = new LicenseLogic(oLicenseInfo);
        }

        #region License dialogs

        /// <summary>
        /// The startup dialog is chosen by LicenseLogic from the action string and the first-start
        /// flag; nothing is decided here.
        /// </summary>
        public LicenseDialogType DialogTypeAtStartup(string strAction, bool firstStart)
        {
            return oLicenseLogic.DialogTypeAtStartup(strAction, firstStart);
        }

        #endregion

        #region Buyer Methods

        /// <summary>
        /// Passes the key with this peer's email address, peer name, p2p peer id and short language
        /// code to LicenseInfo.Activate, which returns an integer code and reports through result
        /// whether the server was reached.
        /// </summary>
        public ErrorIO.ID ActivateKey(string key)
        {
            bool result = true;
            // The trace text leaves the key out, so it never lands in the log.
            AppManager.Instance.InfoLog.WriteTrace("ActivateKey (key hidden)", false);
            
            int iIniLicenseInfo = this.oLicenseInfo.Activate(key, AppManager.Instance.ThisPeer.EmailAddress,
                AppManager.Instance.ThisPeer.PeerName, AppManager.Instance.ThisPeer.p2pPeerID, 
                AppManager.Instance.GetActiveLanguageShort(), out result);

            // Reachability is checked before the code, so an unreachable server always yields
            // ServerNotConnected and shows the no-connection dialog, whatever number Activate
            // returned.
            if (!result)
            {
                AppManager.Instance.ShowNoConnectionDialog();
                return ErrorIO.ID.ServerNotConnected;
            }

            if (iIniLicenseInfo == 0)
            {
                return ErrorIO.ID.OK;
            }
            else
            {
                AppManager.Instance.InfoLog.Write("Error activating or installing license key! Error number: " + iIniLicenseInfo, true);
                // Code mapping: 1 gives LicenseKeyLocked, 2 LicenseWrongProduct, 6
                // LicenseDifferentProduct; -2, -1, 3, 4, 5 and any other value, for example 7,
                // give LicenseActivationInvalidKey.
                switch (iIniLicenseInfo)
                {
                    case -2:
                    case -1:
                    case 3:
                    case 4:
                    case 5:
                        return ErrorIO.ID.LicenseActivationInvalidKey;
                    case 1:
                        return ErrorIO.ID.LicenseKeyLocked;
                    case 2:
                        return ErrorIO.ID.LicenseWrongProduct;
                    case 6:
                        return ErrorIO.ID.LicenseDifferentProduct;
                    default:
                        return ErrorIO.ID.LicenseActivationInvalidKey;
                }
            }
        }

        #endregion

        /// <summary>
        /// Pushes the current license to the peers through LicenseInfo, and does nothing if
        /// InitLicense has not run yet.
        /// </summary>
        public void ConnectionIsOnline()
        {
            if (oLicenseInfo != null)
            {
                oLicenseInfo.SaveLicenseToPeers();
            }
        }

        #region Validation methods

        /// <summary>
        /// Passes straight through to LicenseLogic, which also fills the users list.
        /// </summary>
        public int PeersOfInvitedNetwork(string networkName, string networkID, bool complete, out ArrayList users)
        {
            return oLicenseLogic.PeersOfInvitedNetwork(networkName, networkID, complete, out users);
        }

        public int FoldersOfInvitedNetwork(string networkName, string networkID)
        {
            return oLicenseLogic.FoldersOfInvitedNetwork(networkName, networkID);
        }

        public int PeersOfOLNetwork(string networkID)
        {
            return oLicenseLogic.PeersOfOLNetwork(networkID);
        }

        public int PeersOfFSNetwork(string networkID)
        {
            return oLicenseLogic.PeersOfFSNetwork(networkID);
        }

        #endregion

        /// <summary>
        /// Returns an empty string when the stored value is "0", "-1" or empty; any other value is
        /// parsed by DateIO.ConvertStringtoDate2 and formatted as yyyy-MM-dd.
        /// </summary>
        public string ExpiresOn()
        {
            if (oLicenseInfo.ExpiresOn == "0"
                || oLicenseInfo.ExpiresOn == "-1"
                || oLicenseInfo.ExpiresOn == string.Empty)
            {
                return string.Empty;
            }
            else
            {
                return DateIO.ConvertStringtoDate2(oLicenseInfo.ExpiresOn).ToString("yyyy-MM-dd");
            }
        }
        
        #endregion
	}
}
