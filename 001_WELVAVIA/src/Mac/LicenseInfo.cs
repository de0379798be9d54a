/*
 * Keeps the license state on the Mac platform. That state is a set of string fields loaded from an
 * encrypted XML file, updated from an activation server, and mapped to an SNEdition that the rest
 * of the app queries. The constructor decrypts the file with a key made from the password field
 * plus the drive serial, then parses it into the fields. It replaces a missing, invalid, beta or
 * product-90 license with a generated trial whose start comes from GetFirstInstallDate. Changes
 * mostly run in one order: XML is parsed into the fields, SaveLicenseInformation writes them back
 * through GetXml, GetCurrentEdition rebuilds currentEdition, and SaveLicenseToPeers pushes the
 * result once its guard flag is cleared. The trial start date is kept under the user-defaults key
 * "id", encrypted with the drive serial, with a hidden file in the personal folder as a second
 * store.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using WELVAVIA.X;
using Foundation;

  namespace WELVAVIA.Mac
  {
    /// <summary>
    /// One license held as strings. currentEdition is derived from those strings and is not updated
    /// by Parse, so each method that changes the fields calls GetCurrentEdition itself afterwards.
    /// </summary>
    [Serializable()]
    public class LicenseInfo
    {
      private const string regPath = @"Software\sn\sno\5.0";

      /// <summary>
      /// Base of the activation request. Activate appends its query parameters directly after the
      /// trailing question mark.
      /// </summary>
      private const string activationUrl =  
          @"http://license.example/snt/activation.php?";

      /// <summary>
      /// Appended to the folder given to the constructor, and to the config folder in
      /// ChangeTrialLicense. The constructor joins by plain concatenation, so its path argument
      /// must already end in a directory separator.
      /// </summary>
      public const string localLicenseFileName = @"lc.dat"; 
    
      private AppDelegate _app;

      /// <summary>
      /// Numeric text. GetCurrentEdition, IsBeta and IsFree run uint.Parse on it, which throws for
      /// an empty or non-digit value, so it must hold digits before any of them is called.
      /// </summary>
      private string productId = "";
      private string productName = "";
      /// <summary>
      /// The trial marker. IsTrial is true only for "0", and Activate sets "1" for a bought key.
      /// </summary>
      private string productType = "";
      /// <summary>
      /// Expiry as 14-character yyyyMMddHHmmss text. Any other length, such as this "-1" default or
      /// the "0" written for perpetual editions, makes DaysLeft return -1 and IsExpired return
      /// false.
      /// </summary>
      private string expiresOn = "-1";
      private string activationDate = "";

      /// <summary>
      /// Read once when the object is built. It goes into the key of the license file, the key of
      /// the stored install date and the hdserial sent on activation, so a different serial leaves
      /// both stored values unreadable.
      /// </summary>
      private string driveSerial = FileIO.GetDriveVolumeSerial(null);

      /// <summary>
      /// Starts as "no", so IsValid stays false until a parsed license sets it to exactly "ok".
      /// </summary>
      private string status = "no";
      private string description = "";
      /// <summary>
      /// This field and the three URL fields are filled only by Parse from server replies. GetXml
      /// does not write them, so they are not saved to the license file and survive Activate's
      /// restore of its snapshot.
      /// </summary>
      private string wrongEdition = "";
      private string upgradeURL = "";
      private string downloadURL = "";
      private string faqURL = "";
      private string licenseKey = "";
      private string pcBoundKey = "";

      /// <summary>
      /// Joined with driveSerial to make the key for every load and save of the license file.
      /// </summary>
      internal string password = "LICENSE_FILE_PASSWORD_PLACEHOLDER";
      private string licensePath = "";

      /// <summary>
      /// Set to the current time when a trial is generated and written by GetXml. Until then it
      /// holds DateTime's default value.
      /// </summary>
      private DateTime timeStamp;

      /// <summary>
      /// Cached result of GetCurrentEdition. The edition checks, the role lists and AdminAllowed
      /// read only this field, so they lag behind the string fields until it is recomputed.
      /// </summary>
      internal SNEdition currentEdition;

      /// <summary>
      /// Guard for SaveLicenseToPeers: once true, further calls do nothing. Every license change
      /// therefore clears it immediately before calling.
      /// </summary>
      private bool bLicenseToPeersSaved = false;

      public SNEditions Editions;


      /// <summary>
      /// Exceptions raised while loading, generating or saving are logged and swallowed, so the
      /// object can come out with only part of its fields set.
      /// </summary>
      public LicenseInfo(string path)
      {
        // Created first because GetFirstInstallDate and GetCurrentEdition both read trial lengths
        // and editions from it.
        Editions = new SNEditions();
        bool needNewTrialLic = false;
        bool resetInstallDate = false;

        licensePath = path + localLicenseFileName;
        XmlDocument license = null;

        try
        {
          // With no file there is nothing to parse, so the method goes straight to generating a
          // trial.
          if (!File.Exists(licensePath))
          {
            needNewTrialLic = true;
            AppManager.Instance.InfoLog.WriteTrace("License file not found! -> Set Trial-License", false);            
          }
          else
          {
            AppManager.Instance.InfoLog.WriteTrace("License found. Load now", false);      
            // A file that cannot be decrypted with this key yields null. Parse then logs the
            // failure and leaves every field at its default.
            license = LoadLicenseInformation(licensePath, password + driveSerial);
            Parse(license);

            // Product 90 is replaced in memory and on disk by product 430 with a 30-day expiry but
            // status "no". Because that status is invalid, the IsValid check below also sets
            // needNewTrialLic. The license finally saved is the "ok" trial whose dates come from
            // GetFirstInstallDate.
            if (productId == "90")
            {
              activationDate = DateTime.Now.ToString("yyyyMMddHHmmss");
              DateTime first = DateTime.Now.AddDays(30);
              expiresOn = DateIO.GetDateAsString2(first);

              // The generated XML has no key or pcboundkey element, so Parse keeps the key read
              // from the file.
              StringBuilder strXml = new StringBuilder("");
              strXml.Append(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
              strXml.Append(@"<root>");
              strXml.Append(@"<status>no</status>");
              strXml.Append(@"<activationdate>" + activationDate + "</activationdate>");
              strXml.Append(@"<product>");
              strXml.Append(@"<id>430</id>");
              strXml.Append(@"<name>Business Edition Trial</name>");
              strXml.Append(@"<expireson>" + expiresOn + "</expireson>");
              strXml.Append(@"<type>0</type>");
              strXml.Append(@"</product>");
              strXml.Append(@"</root>");


              XmlDocument xmlLicense = new XmlDocument();
              xmlLicense.LoadXml(strXml.ToString());

              Parse(xmlLicense);
              AppManager.Instance.InfoLog.WriteTrace("Removing free edition and reinstalling trial license expiring: " + expiresOn, false);

              SaveLicenseInformation(licensePath, password + driveSerial);
            }

            // Needed before the log line below, which reads currentEdition's ProductID and Name.
            // This is also the first place where productId must parse as a number.
            currentEdition = GetCurrentEdition();

            // A key ending in "-0g" (in any case) or exactly 32 characters long is marked invalid
            // in memory only. The trial path below then overwrites the stored license.
            if (licenseKey.ToLower().EndsWith("-0g") ||
                licenseKey.Length == 32)
            {
              status = "no";
              AppManager.Instance.InfoLog.Write("Disabled old license key: " + licenseKey, true);
            }

            if (IsValid)
            {
              AppManager.Instance.InfoLog.WriteTrace("Valid license found: " + currentEdition.ProductID + " (" + currentEdition.Name + ")", false);

              // A valid beta license (product 91) becomes a trial. resetInstallDate makes that
              // trial start now instead of at the stored install date.
              if (IsBeta)
              {
                AppManager.Instance.InfoLog.WriteTrace("Found Beta License, will be converted to Trial!", false);
                needNewTrialLic = true;
                resetInstallDate = true;
              }
            }
            else
            {
              AppManager.Instance.InfoLog.WriteTrace("NO valid license found! -> Set Trial-License", true);
              needNewTrialLic = true;
            }
          }


          // The trial starts at GetFirstInstallDate and expires that many
          // BusinessEdition.DaysTrialExpiresAfter days later, both written as yyyyMMddHHmmss. With
          // 30 trial days and a start 10 days ago, the expiry falls 20 days ahead and DaysLeft
          // reports 20 or 21.
          if (needNewTrialLic)
          {
            DateTime first = GetFirstInstallDate(resetInstallDate);
            activationDate = first.ToString("yyyyMMddHHmmss");

            string expireDate = first.AddDays(Editions.BusinessEdition.DaysTrialExpiresAfter).ToString("yyyyMMddHHmmss");

            timeStamp = DateTime.Now;

            StringBuilder strXml = new StringBuilder("");
            strXml.Append(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
            strXml.Append(@"<root>");
            strXml.Append(@"<status>ok</status>");
            strXml.Append(@"<activationdate>" + activationDate + "</activationdate>");
            strXml.Append(@"<product>");
            strXml.Append(@"<id>430</id>");
            strXml.Append(@"<name>Business Edition Trial</name>");
            strXml.Append(@"<expireson>" + expireDate + "</expireson>");
            strXml.Append(@"<type>0</type>");
            strXml.Append(@"</product>");
            strXml.Append(@"</root>");

            XmlDocument xmlLicense = new XmlDocument();
            xmlLicense.LoadXml(strXml.ToString());

            Parse(xmlLicense);

            AppManager.Instance.InfoLog.WriteTrace("Installing trial license expiring: " + expireDate, false);

            // Saved with the same password-plus-serial key the load uses, so the next constructor
            // can read it back.
            SaveLicenseInformation(licensePath, password + driveSerial);
          }

          // Recomputed on every path, so currentEdition matches whatever was loaded or generated
          // above.
          currentEdition = GetCurrentEdition();

          // Cleared so SaveLicenseToPeers compares this license and pushes it, instead of
          // returning at once.
          bLicenseToPeersSaved = false;
          SaveLicenseToPeers();
        }
        catch (Exception ex)
        {
          AppManager.Instance.InfoLog.Write("Error processing license: " + ex.ToString(), true);
        }
      }

      #region ...

      /// <summary>
      /// Overwrites the stored license with a trial of the given type: Manager gives product 431,
      /// Personal gives 434, and every other type gives 430. Returns false when no license file
      /// exists in the config folder or when generating or saving throws. The stored install date
      /// is kept, and the expiry always uses the BusinessEdition trial length whatever the type.
      /// </summary>
      public bool ChangeTrialLicense(EditionType editionType)
      {     
        bool resetInstallDate = false;
        // Points licensePath at the config folder, so later saves made by this object go there as
        // well.
        licensePath = Utilities.GetConfigFolder() + Path.DirectorySeparatorChar + localLicenseFileName;

        if (!File.Exists(licensePath))
        {
          AppManager.Instance.InfoLog.Write("Error: License file not found!", true);
          return false;
        }
        
        try
        {
          DateTime first = GetFirstInstallDate(resetInstallDate);
          // A local that hides the field of the same name. The field itself is set when Parse
          // reads the generated activationdate element.
          string activationDate = first.ToString("yyyyMMddHHmmss");
          string expireDate = first.AddDays(Editions.BusinessEdition.DaysTrialExpiresAfter).ToString("yyyyMMddHHmmss");

          timeStamp = DateTime.Now;


          string productIdLine = "<id>430</id>";
          string productNameLine = "<name>Business Edition Trial</name>";

          // Business and any type not tested here keep the 430 lines set above.
          if (editionType == EditionType.Manager)
          {
            productIdLine = "<id>431</id>";
            productNameLine = "<name>Manager Edition Trial</name>";
          }
          else if (editionType == EditionType.Personal)
          {
            productIdLine = "<id>434</id>";
            productNameLine = "<name>Personal Edition Trial</name>";
          }

          StringBuilder strXml = new StringBuilder("");
          strXml.Append(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
          strXml.Append(@"<root>");
          strXml.Append(@"<status>ok</status>");
          strXml.Append(@"<activationdate>" + activationDate + "</activationdate>");
          strXml.Append(@"<product>");
          strXml.Append(productIdLine);
          strXml.Append(productNameLine);
          strXml.Append(@"<expireson>" + expireDate + "</expireson>");
          strXml.Append(@"<type>0</type>");
          strXml.Append(@"</product>");
          strXml.Append(@"</root>");

          XmlDocument xmlLicense = new XmlDocument();
          xmlLicense.LoadXml(strXml.ToString());

          Parse(xmlLicense);

          AppManager.Instance.InfoLog.WriteTrace("Installing trial license for " + editionType.ToString() + " expiring: " + expireDate, false);

          SaveLicenseInformation(licensePath, password + driveSerial);

          // GetCurrentEdition calls this method from its default case. Because productId is now
          // 430, 431 or 434, which it maps directly, the default case is not reached again.
          currentEdition = GetCurrentEdition();

          bLicenseToPeersSaved = false;
          SaveLicenseToPeers();

          return true;
        }
        catch (Exception ex)
        {
          AppManager.Instance.InfoLog.Write("Error installing trial license: " + ex.ToString(), true);
        }
        
        return false;
      }

      /// <summary>
      /// Returns the trial start date. It looks first at the encrypted user-defaults value "id",
      /// then at the hidden file, and finally takes the current UTC time; bResetInstallDate
      /// replaces all of these with now. The value is written back only when it was not read from
      /// user defaults or when a reset is asked for, so a readable stored date is otherwise never
      /// replaced.
      /// </summary>
      public DateTime GetFirstInstallDate(bool bResetInstallDate)
      {
        // Fallback start, placed BusinessEditionSylavik.DaysTrialExpiresAfter days in the past. It
        // is the result only when a stored value exists but fails to decrypt or parse and the
        // hidden file is missing.
        TimeSpan span = new TimeSpan(
            Editions.BusinessEditionSylavik.DaysTrialExpiresAfter, 0, 0, 0, 0);
        DateTime first = DateTime.UtcNow.Subtract(span);

        bool taken = false;
        string strTaken = "";

        if (String.IsNullOrEmpty(driveSerial))
        {
          AppManager.Instance.InfoLog.Write("Drive serial is EMPTY!", true);
        }
        else
        {
          AppManager.Instance.InfoLog.Write("Drive serial: " + driveSerial, false);
        }

        // A non-empty value means a date was stored earlier. It is decrypted with the drive serial
        // and parsed by DateIO.
        string val = NSUserDefaults.StandardUserDefaults.StringForKey("id");
        if (!String.IsNullOrEmpty (val)) {
          taken = true;
        }

        if (taken)
        {
          try
          {
            string _id = val;
            _id = EncryptionIO.DecryptString(_id, driveSerial);
            first = DateIO.ConvertStringtoDate2(_id);
          }
          catch
          {
            // Decrypting or parsing failed, so the hidden file is used if present. Clearing taken
            // makes the user-defaults entry be written again below with strTaken.
            taken = false;

            AppManager.Instance.InfoLog.WriteTrace("Can't find install date!", true);
            string firstFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".weldabex.dat");

            if (File.Exists(firstFileName))
            {
              first = FileIO.ReadDateFromFile(firstFileName);
            }
          }
        }
        else
        {
          // Nothing is stored yet, so the date comes from the hidden file or the current time.
          // strTaken keeps it in yyyyMMddHHmmss form so it can be written to user defaults below.
          taken = false;

          string firstFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".weldabex.dat");

          if (File.Exists(firstFileName))
          {
            first = FileIO.ReadDateFromFile(firstFileName);
          }
          else
          {
            first = DateTime.UtcNow;
          }
          strTaken = first.ToString("yyyyMMddHHmmss");
        }

        // A reset restarts the trial at the current UTC time and stores it, whatever was found
        // above.
        if (bResetInstallDate)
        {
          first = DateTime.UtcNow;
          strTaken = first.ToString("yyyyMMddHHmmss");
        }

        if (!taken | bResetInstallDate)
        {
          NSUserDefaults.StandardUserDefaults.SetString(EncryptionIO.EncryptString(strTaken, driveSerial), "id");
        }

        return first;
      }

      /// <summary>
      /// Creates the hidden, read-only file in the personal folder when it is missing, holding the
      /// trial start from GetFirstInstallDate. That file is the second store GetFirstInstallDate
      /// falls back to when the user-defaults entry is absent or unreadable. An existing file is
      /// left alone, and errors from writing it or setting its attributes are ignored.
      /// </summary>
      public void CheckForHiddenLicenseFile()
      {
        string firstFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".weldabex.dat");
        
        if (!File.Exists(firstFileName))
        {
          // The file does not exist yet at this point, so the date comes from user defaults or
          // from now. In the second case GetFirstInstallDate also stores it in user defaults.
          DateTime first = GetFirstInstallDate(false);
          string firstTaken = first.ToString("yyyyMMddHHmmss");
          
          try
          {
            FileIO.WriteDateToFile(firstFileName, firstTaken);

            FileAttributes attributes = FileAttributes.Hidden | FileAttributes.ReadOnly;
            File.SetAttributes(firstFileName, attributes);
          }
          catch {}
        }
      }

      #endregion

      #region Business Logic

      /// <summary>
      /// Sends the key, user, peer and drive serial to the activation server and applies the XML
      /// reply. Returns 0 on success, and -1 when the request or the reply's XML fails. Returns -2
      /// when applying or saving a valid reply throws. A reply whose status is not "ok" returns a
      /// code chosen by its description: key_locked 1, wrong_product 2, less_than_3_days 3,
      /// overuse_in_last_6_months 4, different_product 6, anything else 5.
      /// </summary>
      public int Activate(string curKey, string userEmail, string peerName, ulong peerUniqueId, string language, out bool connectionAvailable)    
      {                                 
        XmlDocument xmlDoc = new XmlDocument();
        string activation = "";
        connectionAvailable = false;
        
        try
        {
          // Trimmed before sending, so the key stored on success has no surrounding whitespace.
          curKey = curKey.Trim();

          using (WebClient client = new WebClient())
          {
            string url = activationUrl
                        + "productkey=" + curKey
                        + "&user=" + userEmail
                        + "&peer=" + peerName
                        + "&peer_id=" + peerUniqueId.ToString()
                        + "&hdserial=" + driveSerial
                        + "&language=" + language;

            activation = client.DownloadString(url);
            xmlDoc.LoadXml(activation);
            // Set only after both the download and the XML load succeed, so a reply that is not
            // XML also reports no connection.
            connectionAvailable = true;
          }
        }
        catch (Exception ex)
        {
          AppManager.Instance.InfoLog.WriteTrace("Trouble activating key: " + ex.ToString(), true);
          AppManager.Instance.InfoLog.WriteTrace("Server returned: " + activation, true);
          return -1;
        }

        try
        {
          // Snapshot of the current fields as XML. Parse of the reply overwrites only the elements
          // the reply contains, and the snapshot puts them back if the reply is not valid.
          string backUpEdition = GetXml();
          
          Parse(xmlDoc);
          
          if (!IsValid)
          {
            int result = 5;
            
            // Compared case-insensitively against Parse's description. The strings differ from one
            // another, so at most one of these tests matches.
            if (description.ToLower() == "key_locked")
            {
              result = 1;
            }
            
            if (description.ToLower() == "wrong_product")
            {
              result = 2;
            }

            if (description.ToLower() == "less_than_3_days")
            {
              result = 3;
            }

            if (description.ToLower() == "overuse_in_last_6_months")
            {
              result = 4;
            }

            if (description.ToLower() == "different_product")
            {
              result = 6;
            }

            // The restore also puts description back to its earlier value. wrongEdition and the
            // URL fields are not in the snapshot, so they keep what the reply set and callers can
            // still read them after a failed activation.
            Parse(backUpEdition);
            return result;
          }
          
          // Set to non-trial before GetCurrentEdition, so the edition's Length comes from DaysLeft
          // rather than from the trial length.
          productType = "1";
          licenseKey = curKey;
          pcBoundKey = driveSerial;
          
          currentEdition = GetCurrentEdition();

          // ExtendedTrial is recognised by name and marked as a trial again. currentEdition was
          // already computed while productType was "1".
          if(currentEdition.Name == Editions.ExtendedTrial.Name)
          {
            productType = "0";
          }
                    
          // Saved under licensePath, which is the constructor's path unless ChangeTrialLicense has
          // pointed it at the config folder.
          SaveLicenseInformation(licensePath, password + driveSerial);
          bLicenseToPeersSaved = false;
          SaveLicenseToPeers();
        }
        catch (Exception ex)
        {
          AppManager.Instance.InfoLog.WriteTrace("Trouble parsing or saving license information: " + ex.ToString(), true);
          return -2;
        }
        
        return 0;
      }

      /// <summary>
      /// Whole days until expiresOn plus one, or -1 when the value is not 14 characters long.
      /// TimeSpan.Days truncates toward zero: an expiry 36 hours ahead gives 1 and returns 2, and
      /// one 5 hours ahead gives 0 and returns 1.
      /// </summary>
      public int DaysLeft()
      {
        if (expiresOn.Length == 14)
        {
          DateTime now = DateTime.Now;
          TimeSpan diff = DateIO.ConvertStringtoDate2(expiresOn) - now;

          return (diff.Days + 1);
        }
        else
        {
          return -1;
        }
      }

      /// <summary>
      /// True once the expiry moment has passed. When DaysLeft is 1, the expiry is first moved
      /// later by 24 minus the current hour. For example, at 15:00 an expiry due in 3 hours is
      /// moved 9 hours later, to 12 hours from now. Values that are not 14 characters long, such as
      /// the perpetual "0", never count as expired.
      /// </summary>
      public bool IsExpired()
      {
        if (expiresOn.Length == 14)
        {
          DateTime now = DateTime.Now;
          DateTime expireDay = DateIO.ConvertStringtoDate2(expiresOn);

          if (DaysLeft() == 1)
          {
            expireDay = expireDay.AddHours(24 - (double)now.Hour);
          }
          
          if(expireDay < now)
          {
            return true;
          }
          else
          {
            return false;
          }
        }
        else
        {
          return false;
        }
      }



		/// <summary>
		/// Pushes this license to ThisPeer, which saves it to peer.snx in the config folder, and to
		/// every FSNetwork. It does so only when the peer has no license or IsEqual reports a
		/// different one, and returns true only after pushing. Without a P2P connection it returns
		/// false and leaves the guard clear, so the next call tries again. A push or a matching
		/// license sets the guard; with no ThisPeer nothing changes.
		/// </summary>
		public bool SaveLicenseToPeers()
		{
			bool newLicense = false;

			if (AppManager.Instance.ThisPeer != null)
			{
				if (!bLicenseToPeersSaved)
				{

					//Check if there is a new license different from the SNPeer
					if ((AppManager.Instance.ThisPeer.LicenseInfo == null) || (!AppManager.Instance.ThisPeer.LicenseInfo.IsEqual(this)))
					{
						if (!AppManager.Instance.P2PConnected)
						{
							AppManager.Instance.InfoLog.WriteTrace("Cannot save license to SNNetworkPeers, no server connection. Try later", false);
							return false;
						}

						AppManager.Instance.ThisPeer.SetLicense(this, Utilities.GetConfigFolder() + Path.DirectorySeparatorChar + "peer.snx");

						if (AppManager.Instance.FSNetworks != null)
						{
							foreach (FSNetwork n in AppManager.Instance.FSNetworks)
							{
								n.SetLicense(this);
							}
						}

						newLicense = true;
					}
					else
					{
						AppManager.Instance.InfoLog.WriteTrace("No license change.", false);
					}

					bLicenseToPeersSaved = true;
				}
			}

			return newLicense;
		}

      /// <summary>
      /// True only for the ids listed. 431 and all the nine-digit ids handled in GetCurrentEdition
      /// are not listed and give false.
      /// </summary>
      public bool IsUpgradePossible()
      {
        if (currentEdition.ProductID == "0"     // FREE default Product
          || currentEdition.ProductID == "400"
          || currentEdition.ProductID == "401"
          || currentEdition.ProductID == "402"
          || currentEdition.ProductID == "404"
          || currentEdition.ProductID == "410"
          || currentEdition.ProductID == "411"
          || currentEdition.ProductID == "412"
          || currentEdition.ProductID == "414"
          || currentEdition.ProductID == "420"
          || currentEdition.ProductID == "421"
          || currentEdition.ProductID == "422"
          || currentEdition.ProductID == "424"
          || currentEdition.ProductID == "430"
          || currentEdition.ProductID == "432"
          || currentEdition.ProductID == "434"
          )
        {
          return true;
        }
        else
        {
          return false;
        }
      }

      /// <summary>
      /// Manager is tested first, so a Manager trial gets all four roles. Business, FileSharing and
      /// any other trial get three, and every other case gets only SuperUser.
      /// </summary>
      public object[] GetInvitableRoles()
      {
        if (currentEdition.Type == EditionType.Manager)
        {
          return new object[] { Role.Administrator, Role.SuperUser, Role.User, Role.Guest };
        }
        else if ((currentEdition.Type == EditionType.Business)
          || (currentEdition.Type == EditionType.FileSharing)
          || (IsTrial))
        {
          return new object[] { Role.SuperUser, Role.User, Role.Guest };
        }
        else
        {
          return new object[] { Role.SuperUser };
        }
      }

      /// <summary>
      /// Unlike GetInvitableRoles, trials get nothing extra here: only Manager lists all four
      /// roles.
      /// </summary>
      public object[] GetManageRoles()
      {
        if (currentEdition.Type == EditionType.Manager)
        {
          return new object[] { Role.Administrator, Role.SuperUser, Role.User, Role.Guest };
        }
        else
        {
          return new object[] { Role.SuperUser };
        }
      }

      #endregion

      #region Helpers


      /// <summary>
      /// Makes the given edition the stored license: status "ok", the edition's id and name, and an
      /// expiry of "0" for perpetual editions or one year from now otherwise, then saves.
      /// productType is not touched, so a trial stays a trial. The method returns the edition it
      /// was given, and the CurrentEdition setter stores that edition without calling
      /// GetCurrentEdition.
      /// </summary>
      private SNEdition SetCurrentEdition(SNEdition edition)
      {
        XmlDocument xmlDoc = new XmlDocument();
        // Rewrites the fields from their own serialized values before the edition's values are put
        // on top.
        xmlDoc.LoadXml(GetXml());
        this.Parse(xmlDoc);
        
        status = "ok";

        productId = edition.ProductID;
        productName = edition.Name;

        if (edition.DurationType == DurationType.Perpetual)
        {
            // "0" is not 14 characters long, so DaysLeft gives -1 and IsExpired gives false for
            // this license.
            expiresOn = "0";
        }
        else
        {
            expiresOn = DateTime.Now.AddYears(1).ToString("yyyyMMddHHmmss");
        }

            SaveLicenseInformation(licensePath, password + driveSerial);
            return edition;
        }

        /// <summary>
        /// Copies the product's child elements into the fields. Names are matched case-sensitively
        /// here, unlike in Parse, and both expiresday and expireson fill expiresOn. Elements that
        /// are absent leave their fields as they were.
        /// </summary>
        private void ParseProduct(XmlNode nodeXml)
        {
            XmlNodeList elements = nodeXml.ChildNodes;

            for (int i = 0; i < elements.Count; i++)
            {
                if (elements.Item(i).NodeType == XmlNodeType.Element)
                {
                    switch (elements.Item(i).LocalName.ToString())
                    {
                        case "id":
                            productId = XmlIO.GetXMLNodeValue(elements.Item(i));
                            break;
                        case "type":
                            productType = XmlIO.GetXMLNodeValue(elements.Item(i));
                            break;
                        case "name":
                            productName = XmlIO.GetXMLNodeValue(elements.Item(i));
                            break;
                        case "expiresday":
                        case "expireson":
                            expiresOn = XmlIO.GetXMLNodeValue(elements.Item(i));
                            break;
                        case "timestamp":
                            timeStamp = DateIO.ConvertStringtoDate2(XmlIO.GetXMLNodeValue(elements.Item(i)));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Maps productId to an edition object from Editions and fills in its duration, id, name
        /// and Length. Length is the edition's trial length when IsTrial, and DaysLeft otherwise.
        /// Throws when uint.Parse rejects productId. For Manager and Business types the ini file
        /// can raise the five peer, network and folder limits, but never lowers them.
        /// </summary>
        private SNEdition GetCurrentEdition()
        {
          SNEdition edition;

          // Several ids share each edition. 430, 431 and 434 start as perpetual and switch to
          // limited when IsTrial; 0 and 432 stay perpetual; all other ids are limited.
          switch (uint.Parse(productId)){

            case (uint)0:
              edition = Editions.Free;
              edition.DurationType = DurationType.Perpetual;
              edition.ProductID = productId;
              edition.Name = "Free Edition";
              edition.Length = DaysLeft();
              break;
            case (uint)402:
            case (uint)412:
            case (uint)422:
              edition = Editions.FileSharing;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.FileSharing.DaysTrialExpiresAfter;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case (uint)432:
              edition = Editions.FileSharing;
              edition.DurationType = DurationType.Perpetual;
              edition.ProductID = productId;
              edition.Name = productName;
              edition.Length = DaysLeft();
              break;
            case (uint)400:
            case (uint)410:
            case (uint)420:
              edition = Editions.BusinessEdition;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.BusinessEdition.DaysTrialExpiresAfter;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case (uint)430:
              edition = Editions.BusinessEdition;
              edition.DurationType = DurationType.Perpetual;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.BusinessEdition.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case (uint)401:
            case (uint)411:
            case (uint)421:
              edition = Editions.ManagerEdition;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              // These three Manager ids take Length from DaysLeft even when the license is a
              // trial.
              edition.Length = DaysLeft();
              break;
            case (uint)431:
              edition = Editions.ManagerEdition;
              edition.DurationType = DurationType.Perpetual;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.ManagerEdition.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case (uint)404:
            case (uint)414:
            case (uint)424:
              edition = Editions.PersonalEdition;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.PersonalEdition.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case (uint)434:
              edition = Editions.PersonalEdition;
              edition.DurationType = DurationType.Perpetual;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.PersonalEdition.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case 300577230:
            case 300597683: // Personal Edition
              edition = Editions.PersonalEditionSylavik;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.PersonalEditionSylavik.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case 300588230:
            case 300597685: // Personal2 Edition
              edition = Editions.Personal2EditionSylavik;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.Personal2EditionSylavik.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case 300577231:
            case 300597688: // Personal5 Edition
              edition = Editions.Personal5EditionSylavik;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.Personal5EditionSylavik.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case 300577232:
            case 300597691:  // Business Edition
              edition = Editions.BusinessEditionSylavik;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.BusinessEditionSylavik.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case 300578670:
            case 300597689:  // Business2 Edition
              edition = Editions.Business2EditionSylavik;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.Business2EditionSylavik.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case 300608322:  // Business3 Edition
              edition = Editions.Business3EditionSylavik;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.Business3EditionSylavik.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case 300581039:
            case 300597690:  // Business5 Edition
              edition = Editions.Business5EditionSylavik;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.Business5EditionSylavik.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case 300577233:
            case 300597693:  // Manager1 Edition
            case 300739031:  // Manager2 Edition
              edition = Editions.ManagerEditionSylavik;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.ManagerEditionSylavik.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case 300577234:
            case 300597694: // FileSharingPersonal Edition
              edition = Editions.FileSharingPersonalSylavik;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.FileSharingPersonalSylavik.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case 300577235:
            case 300597695: // FileSharingPersonal5 Edition
              edition = Editions.FileSharingPersonal5Sylavik;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.FileSharingPersonal5Sylavik.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case 300577236:
            case 300597696: // FileSharingBusiness Edition
              edition = Editions.FileSharingBisunessSylavik;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.FileSharingBisunessSylavik.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            case 300577237:
            case 300597697: // FileSharingManager Edition
              edition = Editions.FileSharingManagerSylavik;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              if (IsTrial)
              {
                edition.Length = Editions.FileSharingManagerSylavik.DaysTrialExpiresAfter;
                edition.DurationType = DurationType.Limited;
              }
              else
              {
                edition.Length = DaysLeft();
              }
              break;
            // For an unknown id, the stored license is first rewritten as a Business trial
            // (product 430), and that call recomputes currentEdition itself. This call then
            // returns BusinessEdition filled from the fields the rewrite left behind. If no
            // license file exists in the config folder, the rewrite fails and the unknown id
            // remains.
            default:
              ChangeTrialLicense(EditionType.Business);
              edition = Editions.BusinessEdition;
              edition.DurationType = DurationType.Limited;
              edition.ProductID = productId;
              edition.Name = productName;
              edition.Length = DaysLeft();
              break;
           }


             // Use the custom values from the ini file where they exceed the edition's limits
             if (edition.Type == EditionType.Manager || edition.Type == EditionType.Business)
             {
                 // Example: with an edition limit of 5 and CustomCountOfFSPeers 10 the limit
                 // becomes 10, while a custom value of 3 leaves it at 5.
                 if (edition.MaxCountOfFSPeers < AppManager.Instance.IniData.CustomCountOfFSPeers)
                 {
                     edition.MaxCountOfFSPeers = AppManager.Instance.IniData.CustomCountOfFSPeers;
                 }
                 
                 if (edition.MaxCountOfOLPeers < AppManager.Instance.IniData.CustomCountOfOLPeers)
                 {
                     edition.MaxCountOfOLPeers = AppManager.Instance.IniData.CustomCountOfOLPeers;
                 }
                 
                 if (edition.MaxCountOfFSNetworks < AppManager.Instance.IniData.CustomCountOfFSNetworks)
                 {
                     edition.MaxCountOfFSNetworks = AppManager.Instance.IniData.CustomCountOfFSNetworks;
                 }
                 
                 if (edition.MaxCountOfOLNetworks < AppManager.Instance.IniData.CustomCountOfOLNetworks)
                 {
                     edition.MaxCountOfOLNetworks = AppManager.Instance.IniData.CustomCountOfOLNetworks;
                 }
                 
                 if (edition.MaxCountOfOLFolders < AppManager.Instance.IniData.CustomCountOfOLFolders)
                 {
                     edition.MaxCountOfOLFolders = AppManager.Instance.IniData.CustomCountOfOLFolders;
                 }
             }

          return edition;
        }

       /// <summary>
       /// Encrypts GetXml with passWord and writes the result to path, creating the folder first.
       /// The StreamWriter replaces any existing content. Errors from encrypting or writing are
       /// logged, but errors from creating the folder or opening the file reach the caller.
       /// </summary>
       private void SaveLicenseInformation(string path, string passWord)
        {
            string dir = System.IO.Path.GetDirectoryName(path);

            if (!Directory.Exists(dir))
            {
              Directory.CreateDirectory(dir);
            }  

            using (StreamWriter sr = new StreamWriter(path))
            {
              try
              {
                sr.Write(EncryptionIO.EncryptString(GetXml(), passWord));
              }
              catch (Exception ex)
              {
                AppManager.Instance.InfoLog.Write("Error saving local license information: " + ex.ToString(), true);
              }
            }
        }

       /// <summary>
       /// Decrypts the file and loads the text before the first semicolon as XML. A wrong key or
       /// bad XML returns null instead of throwing, and so does a missing file. An error while
       /// opening the reader reaches the caller.
       /// </summary>
       private XmlDocument LoadLicenseInformation(string path, string passWord)
       {
         if (File.Exists(path))
         {
           using (StreamReader sr = new StreamReader(path))
           {
             try
             {
               string s = EncryptionIO.DecryptString(sr.ReadToEnd(), passWord);
               XmlDocument xmlDoc = new XmlDocument();

               // Text after the first semicolon is dropped; text that has no semicolon is used
               // whole.
               string[] parts = s.Split(';');
               s = parts[0];

               xmlDoc.LoadXml(s);
               return xmlDoc;
             }
             catch
             {
               return null;
             }
           }
         }
         else
         {
           return null;
         }
       }

      /// <summary>
      /// Used by Activate to put its snapshot back.
      /// </summary>
      private void Parse(string XML)
      {
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(XML);
        Parse(xmlDoc);
      }

       /// <summary>
       /// Copies the root's child elements into the fields by their lower-cased names. Unknown
       /// elements are skipped and absent ones leave their fields unchanged, so a partial document
       /// updates only what it contains. An exception, including one from a null document, is
       /// logged and ends the loop, keeping whatever was already assigned.
       /// </summary>
       private void Parse(XmlDocument xmlDoc)
       {
           try
           {
             XmlElement root = xmlDoc.DocumentElement;
             for (int i = 0; i < root.ChildNodes.Count; i++)
             {
               if (root.ChildNodes.Item(i).NodeType == XmlNodeType.Element)
               {
                 switch (root.ChildNodes.Item(i).LocalName.ToString().ToLower())
                 {
                   case "status":
                     status = XmlIO.GetXMLNodeValue(root.ChildNodes.Item(i));
                     break;
                   case "description":
                     description = XmlIO.GetXMLNodeValue(root.ChildNodes.Item(i));
                     break;
                   case "edition":
                     wrongEdition = XmlIO.GetXMLNodeValue(root.ChildNodes.Item(i));
                     break;
                   case "upgrade":
                     upgradeURL = XmlIO.GetXMLNodeValue(root.ChildNodes.Item(i));
                     break;
                   case "download":
                     downloadURL = XmlIO.GetXMLNodeValue(root.ChildNodes.Item(i));
                     break;
                   case "faq":
                     faqURL = XmlIO.GetXMLNodeValue(root.ChildNodes.Item(i));
                     break;
                   case "activationdate":
                     activationDate = XmlIO.GetXMLNodeValue(root.ChildNodes.Item(i));
                     break;
                   case "product":
                     ParseProduct(root.ChildNodes.Item(i));
                     break;
                   case "key":
                     licenseKey = XmlIO.GetXMLNodeValue(root.ChildNodes.Item(i));
                     break;
                   case "pcboundkey":
                     pcBoundKey = XmlIO.GetXMLNodeValue(root.ChildNodes.Item(i));
                     break;
                   case "timestamp":
                     timeStamp = DateIO.ConvertStringtoDate2(XmlIO.GetXMLNodeValue(root.ChildNodes.Item(i)));
                     break;
                 }
               }
             }
           }
           catch (Exception ex)
           {
             AppManager.Instance.InfoLog.WriteTrace("Unhandled error in LicenseInfo:Parse()" + ex.ToString(), true);
           }
       }

       /// <summary>
       /// Writes the persisted fields in the shape Parse and ParseProduct read back, including key,
       /// pcboundkey and timestamp. wrongEdition and the three URLs are not included.
       /// </summary>
       private string GetXml()
       {
           StringBuilder strXml = new StringBuilder(2048);
           strXml.Append(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
           strXml.Append(@"<root>");
           strXml.Append(@"<status>" + status + "</status>");
           strXml.Append(@"<description>" + this.description + "</description>");
           strXml.Append(@"<activationdate>" + activationDate + "</activationdate>");
           strXml.Append(@"<key>" + licenseKey + "</key>");
           strXml.Append(@"<pcboundkey>" + this.pcBoundKey + "</pcboundkey>");
           strXml.Append(@"<timestamp>" + timeStamp.ToString("yyyyMMddHHmmss") + "</timestamp>");
           strXml.Append(@"<product>");
           strXml.Append(@"<id>" + productId + "</id>");
           strXml.Append(@"<name>" + productName + "</name>");
           strXml.Append(@"<expireson>" + expiresOn + "</expireson>");
           strXml.Append(@"<type>" + productType + "</type>");
           strXml.Append(@"</product>");
           strXml.Append(@"</root>");
           return strXml.ToString();
       }

      #endregion

      #region Properties

      /// <summary>
      /// The same test as IsManager, made on the cached currentEdition.
      /// </summary>
      public bool AdminAllowed
      {
          get
          {
            if (currentEdition.Type == EditionType.Manager)
            {
              return true;
            }
            else
            {
              return false;
            }
          }
      }    

      /// <summary>
      /// Setting it changes memory only; the value reaches the file at the next
      /// SaveLicenseInformation. The setters of Status, ProductType and ExpiresOn behave the same
      /// way.
      /// </summary>
      public string LicenseKey
      {
        get
        {
          return licenseKey;
        }
        set
        {
          licenseKey = value;
        }
      }

      /// <summary>
      /// Holds the drive serial after a successful activation, or the value read from the file.
      /// </summary>
      public string PcBoundKey
      {
        get
        {
          return pcBoundKey;
        }
      }

      public string Status
      {
        get
        {
          return status;
        }
        set
        {
          status = value;
        }
      }

      public string ProductId
      {
        get { return productId; }
      }

      public string ProductName
      {
        get { return productName; }
      }

      public string ProductType
      {
        get { return productType; }
        set { productType = value; }
      }

      /// <summary>
      /// Setting it stores the license for the given edition through SetCurrentEdition, then clears
      /// the guard to force a push to the peers.
      /// </summary>
      public SNEdition CurrentEdition
      {
          get
          {
            return currentEdition;
          }

          set
          {
            currentEdition = SetCurrentEdition(value);
            bLicenseToPeersSaved = false;
            SaveLicenseToPeers();
          }
      }

      /// <summary>
      /// Exact match only, so any productType other than "0" counts as non-trial.
      /// </summary>
      public bool IsTrial
      {
        get
        {
          return (productType.Equals("0"));
        }
      }

      /// <summary>
      /// Throws as GetCurrentEdition does when productId is not a number; true only for 91.
      /// </summary>
      public bool IsBeta
      {
        get
        {
          if (uint.Parse(productId) != 91)
          {
            return false;
          }
          else
          {
            return true;
          }
        }
      }

      /// <summary>
      /// True for any text that parses to 0, so "00" counts as free too.
      /// </summary>
      public bool IsFree
      {
        get
        {
          if (uint.Parse(productId) != 0)
          {
            return false;
          }
          else
          {
            return true;
          }
        }
      }

      public string ExpiresOn
      {
        get
        {
          return expiresOn;
        }
        set
        {
          expiresOn = value;
        }
      }

      /// <summary>
      /// Case-sensitive: only "ok" is valid, so a status of "OK" is not.
      /// </summary>
      public bool IsValid
      {
        get
        {
          return (status.Equals("ok"));
        }
      }

      public string Description
      {
        get
        {
          return description;
        }
        set
        {
          description = value;
        }
      }

      public string WrongEdition
      {
        get
        {
          return wrongEdition;
        }
      }

      public string UpgradeURL
      {
        get
        {
          return upgradeURL;
        }
      }

      public string DownloadURL
      {
        get
        {
          return downloadURL;
        }
      }

      public string FaqURL
      {
        get
        {
          return faqURL;
        }
      }

      public DateTime TimeStamp
      {
        get
        {
          return timeStamp;
        }
        set
        {
          timeStamp = value;
        }
      }

       // Edition checks

       public bool IsManager
       {
           // Like the edition checks that follow, this reads the cached currentEdition. It
           // reflects the fields only after GetCurrentEdition or the CurrentEdition setter has
           // run.
           get
           {
             return (currentEdition.Type == EditionType.Manager);
           }
       }

       public bool IsPersonal
        {
            get
            {
                return (currentEdition.Type == EditionType.Personal);
            }
        }

       public bool IsVelvaTro
       {
           get
           {
               return (currentEdition.Type == EditionType.VelvaTroEdition);
           }
       }

       public bool IsChip
       {
           get
           {
               return (currentEdition.Type == EditionType.ChipEdition);
           }
       }

       public bool IsGarreLix
       {
           get
           {
               return (currentEdition.Type == EditionType.GarreLix);
           }
       }

       public bool IsCt
       {
           get
           {
               return (currentEdition.Type == EditionType.CTEdition);
           }
       }

       public bool IsCtKoll
       {
           get
           {
               return (currentEdition.Type == EditionType.CTKollaborationEdition);
           }
       }

       public bool IsBusiness
       {
           get
           {
             return (currentEdition.Type == EditionType.Business);
           }
       }


       public bool IsHome
       {
           get
           {
               return (currentEdition.Type == EditionType.Home);
           }
       }


       public bool IsPro
       {
           get
           {
             return (currentEdition.Type == EditionType.Pro);
           }
       }

       public bool IsSpecial
       {
           get
           {
               return (currentEdition.Type == EditionType.Special);
           }
       }

       public bool IsFileSharing
       {
           get
           {
               return (currentEdition.Type == EditionType.FileSharing);
           }
       }

      #endregion
    }
  }
