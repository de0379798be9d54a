/*
 * Gives the Mac front end one place to reach licensing. It builds a LicenseInfo from the
 * configured path, wraps it in a LicenseLogic, and forwards nearly every member to one of the two.
 * InitLicense must run before any other member, because every forwarding member dereferences the
 * two fields and only ConnectionIsOnline checks for null. Limits, counts and dialog choices come
 * from LicenseLogic, while edition, key, trial and link data come from LicenseInfo. ActivateKey is
 * the one member with logic of its own: it sends this peer's identity along with the key and turns
 * the numeric result into an ErrorIO.ID.
 */
using System.Collections;

using WELVAVIA;

namespace WELVAVIA.Mac {
	public class LicenseWrapper
	{

		private LicenseInfo oLicenseInfo;
		private LicenseLogic oLicenseLogic;
        AppDelegate _app;

		public LicenseWrapper()
		{

		}
   public void InitLicense()
        {
            // LicenseInfo is created first because LicenseLogic takes it in its constructor;
            // calling InitLicense again replaces both objects.
            oLicenseInfo = new LicenseInfo(AppManager.Instance.IniData.ConfigPath);
            oLicenseLogic = new LicenseLogic(oLicenseInfo);
        }

      public LicenseDialogType DialogTypeAtStartup(string strAction, bool firstStart)
        {
            // LicenseLogic chooses the dialog type from the start action and from whether this is
            // the first start.
            return oLicenseLogic.DialogTypeAtStartup(strAction, firstStart);
        }
		/// <summary>
		/// activates the given license key
		/// </summary>
		/// <returns></returns>
		public ErrorIO.ID ActivateKey(string key)
		{
			
			// Activate assigns this through its out parameter, so this starting value is never
			// read.
			bool serverOK=true;

			AppManager.Instance.InfoLog.WriteTrace("ActivateKey",false);
			
			int ret=oLicenseInfo.Activate(key,AppManager.Instance.ThisPeer.EmailAddress,AppManager.Instance.ThisPeer.PeerName,
                                        AppManager.Instance.ThisPeer.p2pPeerID,AppManager.Instance.GetActiveLanguageShort(),out serverOK);
			
			// A failed server contact wins over any result code: the no-connection dialog is
			// shown, and ret is neither logged nor mapped.
			if (serverOK==false)
			{
				
				AppManager.Instance.ShowNoConnectionDialog();
				return ErrorIO.ID.ServerNotConnected;
				
			}


			// Any nonzero code is logged as an error before mapping, so codes that fall to the
			// default case still leave their number in the log.
			if (ret!=0)
			{
				AppManager.Instance.InfoLog.Write("Error activating or installing license key! Error number: "+ret.ToString(),true);
			}
			
			// Only 0, 1, 2 and 6 have their own result; every other code, such as 3 or 7, is
			// reported as an invalid key.
			switch (ret)
			{
				case 0:
					return ErrorIO.ID.OK;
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
		public void ConnectionIsOnline()
		{
			// Does nothing when InitLicense has not run yet.
			if (oLicenseInfo!=null)
				oLicenseInfo.SaveLicenseToPeers();
		}
		public LicenseInfo LicenseInfo
		{ 
			get
			{
				return oLicenseInfo;
			}
		}

		public LicenseLogic LicenseLogic
		{
			get
			{
				return oLicenseLogic;
			}
		}	

		#region LicenseLibWrapper
		public int PeersOfInvitedNetwork(string networkName,string networkID,bool complete,out ArrayList users)
		{
			// The peer list comes back through the out parameter, and the int result is passed
			// through unchanged from LicenseLogic.
			return oLicenseLogic.PeersOfInvitedNetwork(networkName,networkID,complete,out users);

		}

		public int FoldersOfInvitedNetwork(string networkName,string networkID)
		{
			return oLicenseLogic.FoldersOfInvitedNetwork(networkName,networkID);
		}

		public int DaysTrialExpiresAfter
		{
			get
			{
				return oLicenseInfo.CurrentEdition.DaysTrialExpiresAfter;
			}
		}
	
		public int PeersOfOLNetwork(string networkID)
		{
			return oLicenseLogic.PeersOfOLNetwork(networkID);

		}

		public int PeersOfFSNetwork(string networkID)
		{
			return oLicenseLogic.PeersOfFSNetwork(networkID);

		}


		public string ExpiresOn()
		{
			// The values "0", "-1" and the empty string give an empty result; anything else is
			// converted by DateIO.ConvertStringtoDate2 and formatted as year-month-day.
			if (oLicenseInfo.ExpiresOn=="0" || oLicenseInfo.ExpiresOn=="-1" || oLicenseInfo.ExpiresOn=="")
				return "";

			return DateIO.ConvertStringtoDate2(oLicenseInfo.ExpiresOn).ToString("yyyy-MM-dd");
		}

		////Tools
		public bool LicenseLimitsExceeded
		{
			get
			{
				return oLicenseLogic.LicenseLimitsExceeded;
			}
		}
		public string LicenseExceededReason
		{
			get
			{
				// Asks LicenseLogic for the text of the limits-exceeded dialog, so the reason uses
				// the same wording as that dialog.
				return oLicenseLogic.GetLicenseText(LicenseDialogType.LicenseLimitsExceeded);
			}
		}

		public bool IsExceeded
		{
			get
			{
				return oLicenseLogic.IsExceeded;
			}
		}


		public int ExistingOLNetworks
		{
			get
			{
				return oLicenseLogic.ExistingOLNetworks();
			}
		}

		public int ExistingFSNetworks
		{
			get
			{
				return oLicenseLogic.ExistingFSNetworks();
			}
		}
		
		public int ExistingOLFolders
		{
			get
			{
				return oLicenseLogic.ExistingOLFolders();
			}
		}

		public int MaxOLFolders
		{
			get
			{
				return oLicenseLogic.MaxOLFolders;
			}
		}

		public int MaxOLPeers
		{
			get
			{
				return oLicenseLogic.MaxOLPeers;
			}
		}
		
	
		public int MaxOLNetworks
		{
			get
			{
				return oLicenseLogic.MaxOLNetworks;
			}
		}
		
	
		public int MaxFSFolders
		{
			get
			{
				return oLicenseLogic.MaxFSFolders;
			}
		}
		
	
		public int MaxFSPeers
		{
			get
			{
				return oLicenseLogic.MaxFSPeers;
			}
		}
		

		public int MaxFSNetworks
		{
			get
			{
				return oLicenseLogic.MaxFSNetworks;
			}
		}
		
		#region Live Update License properties
		
		public string EditionName
		{
			
			get
			{
				return oLicenseInfo.CurrentEdition.Name;
			}
		}

		

		public bool IsPerpetual 
		{
			
			get
			{
				// Compares CurrentEdition.DurationType with Perpetual; IsTimeLimited makes the
				// matching test against Limited.
				return (oLicenseInfo.CurrentEdition.DurationType==DurationType.Perpetual);
					
			}
		}

		
		public int Length
		{
			get
			{
				return oLicenseInfo.CurrentEdition.Length;
			}
		}

			
		public bool IsTrial
		{
			get
			{
				return oLicenseInfo.IsTrial;
			}
		}

		public bool IsTimeLimited 
		{
			get
			{
				return (oLicenseInfo.CurrentEdition.DurationType==DurationType.Limited);
			}
		}

		public bool IsManager
		{
			get
			{
				return oLicenseInfo.IsManager;
			}
		}

		public bool IsBusiness
		{
			get
			{
				return oLicenseInfo.IsBusiness;
			}
		}

		public bool IsPersonal
		{
			get
			{
				return oLicenseInfo.IsPersonal;
			}
		}

		public bool IsComputerHoy
		{
			get
			{
				return oLicenseInfo.IsComputerHoy;
			}
		}

		public bool IsChip
		{
			get
			{
				return oLicenseInfo.IsChip;
			}
		}

		public bool IsPCPraxis
		{
			get
			{
				return oLicenseInfo.IsPCPraxis;
			}
		}

		public bool IsCt
		{
			get
			{
				return oLicenseInfo.IsCt;
			}
		}

		public bool IsCtKoll
		{
			get
			{
				return oLicenseInfo.IsCtKoll;
			}
		}

		public bool AdminAllowed
		{
			get
			{
				return oLicenseInfo.AdminAllowed;
			}
		}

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
			get
			{
				return oLicenseInfo.IsFree;
			}
		}

		public bool IsHome
		{
			get
			{
				return oLicenseInfo.IsHome;
			}
		}

		public bool IsPro
		{
			get
			{
				return oLicenseInfo.IsPro;
			}
		}

		public bool IsSpecial
		{
			get
			{
				return oLicenseInfo.IsSpecial;
			}
		}
		
		public bool IsFileSharing
		{
			get
			{
				return oLicenseInfo.IsFileSharing;
			}
		}

		public string Description
		{
			get
			{
				return oLicenseInfo.Description;
			}
		}
		public bool IsUpgradePossible
		{
			get
			{
				// IsUpgradePossible and DaysLeft are methods on LicenseInfo, so each read of these
				// properties calls the method again.
				return oLicenseInfo.IsUpgradePossible();
			}
		}
		public int DaysLeft
		{
			get
			{
				return oLicenseInfo.DaysLeft();
			}
		}

		public string WrongEdition
		{
			get
			{
				return oLicenseInfo.WrongEdition;
			}
		}
		#endregion

		#region URLs
		public string UpgradeURL
		{
			get
			{
				return oLicenseInfo.UpgradeURL;
			}
		}

		public string DownloadURL
		{
			get
			{
				return oLicenseInfo.DownloadURL;
			}
		}

		public string FaqURL
		{
			get
			{
				return oLicenseInfo.FaqURL;
			}
		}
		#endregion

		#endregion
		
	}
}
