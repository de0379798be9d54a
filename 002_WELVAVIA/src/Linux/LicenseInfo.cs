/*
 * Keeps the product license in memory and saves it as an XML document, encrypted with a password
 * plus the drive volume serial. When no usable license is on disk, it falls back to a trial. The
 * constructor loads and parses the file. Free, beta, disabled or invalid licenses become a
 * Business trial that counts from the first install date; the constructor then derives the current
 * edition and pushes the license to peers. The first install date is kept encrypted in a GConf
 * key, with a hidden file in the home folder as a backup. Activation sends the key to a web
 * service, parses the XML reply into the same fields and saves it on success. GetXml and Parse
 * form a round trip used for saving, loading and rolling back state.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

using System.Collections.Generic;

using WELVAVIA;
using WELVAVIA.Linux;
using WELVAVIA.X;

using GConf;
using System.Security.Cryptography;

namespace WELVAVIA.Linux
{
    /// <summary>
    /// Holds product license information. After product activation license information is saved to a local file.
    /// </summary>
    [Serializable]
    public class LicenseInfo
    {
        #region Constants

        const string regPath = @"Software\sn\sno\5.0";
        /// <summary>
        /// Base of the activation request; Activate appends the query parameters directly after the
        /// trailing question mark.
        /// </summary>
        const string activationUrl = @"http://activation.example/snt/activation.php?";
        /// <summary>
        /// Appended directly to the folder passed to the constructor, so that folder string must
        /// already end with a directory separator; ChangeTrialLicense adds the separator itself.
        /// </summary>
        public const string localLicenseFileName = "lc.dat";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Numeric product id kept as text. GetCurrentEdition, IsBeta and IsFree run UInt32.Parse
        /// on it, so it must hold an unsigned number once a license has been parsed.
        /// </summary>
        string productId = string.Empty;
        string productName = string.Empty;
        /// <summary>
        /// The value "0" marks a trial for IsTrial; Activate sets "1" for a key accepted by the
        /// server.
        /// </summary>
        string productType = string.Empty;

        //License expiry date yyyyMMddHHmmss
        string expiresOn = "-1";
        /// <summary>
        /// Kept as yyyyMMddHHmmss text and written back unchanged by GetXml.
        /// </summary>
        string activationDate = string.Empty;

        /// <summary>
        /// Only the exact text "ok" makes IsValid true, so a fresh instance counts as unlicensed
        /// until Parse or a trial install sets it.
        /// </summary>
        string status = "no";
        string description = string.Empty;
        /// <summary>
        /// Filled only from the reply's edition element; GetXml does not write it, so it is never
        /// saved to the license file.
        /// </summary>
        string wrongEdition = string.Empty;

        /// <summary>
        /// Like the download and faq URLs below, it is set only by Parse and left out of GetXml, so
        /// it lives only until the instance is discarded.
        /// </summary>
        string upgradeURL = string.Empty;
        string downloadURL = string.Empty;
        string faqURL = string.Empty;

        /// <summary>
        /// The constructor treats keys ending in "-0g" or exactly 32 characters long as old and
        /// disables them.
        /// </summary>
        string licenseKey = string.Empty;
        /// <summary>
        /// Set to the drive serial when an activation succeeds.
        /// </summary>
        string pcBoundKey = string.Empty;

        /// <summary>
        /// Read once per instance. It is part of the password for both the license file and the
        /// GConf install date, so a changed volume serial changes the key used to read them back.
        /// </summary>
        string driveSerial = FileIO.GetDriveVolumeSerial(null);

        /// <summary>
        /// Always used as password + driveSerial when the license file is saved or loaded.
        /// </summary>
        internal string password = "LICENSE_FILE_PASSWORD";

        /// <summary>
        /// Set to the current time when a trial is installed and round-tripped through the
        /// timestamp element by GetXml and Parse.
        /// </summary>
        private DateTime timeStamp;

        /// <summary>
        /// Derived from productId by GetCurrentEdition. It must be refreshed after every Parse that
        /// can change the product, which the constructor, ChangeTrialLicense and Activate each do.
        /// </summary>
        internal SNEdition currentEdition = default(SNEdition);

        /// <summary>
        /// Full path of the license file. The constructor sets it, and ChangeTrialLicense resets it
        /// to the config folder. SaveLicenseInformation calls in SetCurrentEdition and Activate use
        /// whatever value it holds.
        /// </summary>
        private string licensePath = string.Empty;

        /// <summary>
        /// When true, SaveLicenseToPeers does nothing. Every path that changes the license clears
        /// it first so the next call compares with the peer's copy.
        /// </summary>
        bool bLicenseToPeersSaved = false;

        /// <summary>
        /// Edition templates whose DaysTrialExpiresAfter values set the trial lengths computed in
        /// this class.
        /// </summary>
        public SNEditions Editions;

        static Dictionary<string, int> dt;

        #endregion Properties

        #region Constructors
        /// <summary>
        /// Makes sure a license is in place. If the file is missing, invalid, disabled or a beta, a
        /// Business trial with id 430 is written and saved. Any exception stops the remaining steps
        /// and is only logged, so the object can be left partly initialised.
        /// </summary>
        public LicenseInfo(string path)
        {
            Editions = new SNEditions();
            // Set by any of the cases below that need the trial to be written.
            bool bInstallTrialLicense = false;
            // Passed to GetFirstInstallDate so that a beta conversion restarts the trial from now.
            bool bBetaToTrial = false;

            licensePath = path + localLicenseFileName;
            XmlDocument xmlDocTrial = null;
            try
            {
                // With no license file at all, the only step is to install a trial.
                if (System.IO.File.Exists(licensePath) == false)
                {
                    bInstallTrialLicense = true;
                    AppManager.Instance.InfoLog.WriteTrace("License file not found! -> Set Trial-License", false);
                }
                else
                {
                    AppManager.Instance.InfoLog.WriteTrace("License found. Load now", false);
                    // LoadLicenseInformation returns null on any read or decrypt failure. Parse
                    // catches and logs the resulting error, so the fields keep their defaults
                    // instead of throwing here.
                    xmlDocTrial = LoadLicenseInformation(licensePath, password + driveSerial);
                    Parse(xmlDocTrial);
                    // Id 90 is rewritten as a 30-day Business trial with status "no" and saved.
                    // Because that status is not "ok", IsValid below fails, and the regular trial
                    // install replaces it again with status ok and an expiry based on the first
                    // install date.
                    if (productId == "90")
                    {
                        // Free edition -> to trial
                        this.activationDate = System.DateTime.Now.ToString("yyyyMMddHHmmss");

                        DateTime expDate = System.DateTime.Now.AddDays(30);
                        expiresOn = DateIO.GetDateAsString2(expDate);

                        StringBuilder sb = new StringBuilder(string.Empty);
                        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                        sb.Append("<root>");
                        sb.Append("<status>no</status>");
                        sb.Append("<activationdate>" + activationDate + "</activationdate>");
                        sb.Append("<product>");
                        sb.Append("<id>430</id>");
                        sb.Append("<name>Business Edition Trial</name>");
                        sb.Append("<expireson>" + expiresOn + "</expireson>");
                        sb.Append("<type>0</type>");
                        sb.Append("</product>");
                        sb.Append("</root>");
                        XmlDocument temp = new XmlDocument();
                        temp.LoadXml(sb.ToString());
                        this.Parse(temp);
                        AppManager.Instance.InfoLog.WriteTrace("Removing free edition and reinstalling trial license expiring: " + expiresOn, false);
                        this.SaveLicenseInformation(licensePath, password + driveSerial);
                    }

                    // Must run after Parse because it reads productId, productType and expiresOn.
                    // An id it does not know triggers ChangeTrialLicense from inside
                    // GetCurrentEdition.
                    this.currentEdition = this.GetCurrentEdition();
                    // Disabling only changes the status in memory. The trial install that follows
                    // the failed IsValid check is what overwrites the file.
                    if (licenseKey.ToLower().EndsWith("-0g") || licenseKey.Length == 32)
                    {
                        // Old license -> disable
                        status = "no";
                        AppManager.Instance.InfoLog.Write("Disabled old license key: " + licenseKey, true);
                    }

                    // IsValid compares only the status text, so a dated license past its expiry
                    // still passes here; expiry is checked separately by IsExpired and DaysLeft.
                    if (this.IsValid)
                    {
                        AppManager.Instance.InfoLog.WriteTrace("Valid license found: " + this.currentEdition.ProductID + " (" + this.currentEdition.Name + ")", false);
                        // A beta license (id 91) is valid but is still replaced by a trial, and
                        // bBetaToTrial makes the trial start from now.
                        if (this.IsBeta)
                        {
                            AppManager.Instance.InfoLog.WriteTrace("Found Beta License, will be converted to Trial!", false);
                            bInstallTrialLicense = true;
                            bBetaToTrial = true;
                        }
                    }
                    else
                    {
                        AppManager.Instance.InfoLog.WriteTrace("NO valid license found! -> Set Trial-License", true);
                        //Some error in loading/reading license file.so create a new trial license
                        bInstallTrialLicense = true;
                    }
                }

                if (bInstallTrialLicense)
                {
                    // The trial length counts from the first install date, not from today.
                    // Example: with DaysTrialExpiresAfter of 30 and a first install 10 days ago,
                    // the new trial expires in 20 days. After a beta, the date is reset to now, so
                    // the full 30 days apply.
                    DateTime installDate = this.GetFirstInstallDate(bBetaToTrial);

                    this.activationDate = installDate.ToString("yyyyMMddHHmmss");

                    DateTime expDate = installDate.AddDays(Editions.BusinessEdition.DaysTrialExpiresAfter);
                    // This local shadows the expiresOn field. The field receives the value only
                    // when Parse reads the expireson element below.
                    string expiresOn = expDate.ToString("yyyyMMddHHmmss");

                    this.timeStamp = System.DateTime.Now;
                    StringBuilder sb = new StringBuilder(string.Empty);
                    sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    sb.Append("<root>");
                    // Unlike the id-90 rewrite, this document carries status ok, so the result
                    // passes IsValid.
                    sb.Append("<status>ok</status>");
                    sb.Append("<activationdate>" + activationDate + "</activationdate>");
                    sb.Append("<product>");
                    sb.Append("<id>430</id>");
                    sb.Append("<name>Business Edition Trial</name>");
                    sb.Append("<expireson>" + expiresOn + "</expireson>");
                    sb.Append("<type>0</type>");
                    sb.Append("</product>");
                    sb.Append("</root>");
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(sb.ToString());
                    // Parse changes only the fields whose elements are present. The key and
                    // pcboundkey keep their previous values, for example a disabled old key.
                    this.Parse(xmlDoc);
                    AppManager.Instance.InfoLog.WriteTrace("Installing trial license expiring: " + expiresOn, false);
                    // The file is saved before the edition is derived, so a crash after this point
                    // still leaves a readable trial on disk.
                    this.SaveLicenseInformation(this.licensePath, this.password + this.driveSerial);
                }

                // Recomputed because the trial may have changed productId. Clearing the flag makes
                // SaveLicenseToPeers compare with the peer's copy instead of skipping.
                this.currentEdition = this.GetCurrentEdition();
                this.bLicenseToPeersSaved = false;
                this.SaveLicenseToPeers();
            }
            catch (Exception ex)
            {
                // Any failure is only logged, so callers get an instance whose fields reflect
                // whatever step last succeeded.
                AppManager.Instance.InfoLog.Write("Error processing license: "+ex.ToString(), true);
            }
        }

        /// <summary>
        /// Rewrites the license as a trial of the given edition type: Manager gives id 431,
        /// Personal gives 434, and any other type gives the Business trial 430. The stored first
        /// install date is kept, so switching editions does not extend the trial. Returns false
        /// without changes when the license file is missing from the config folder, and false after
        /// logging when any later step throws.
        /// </summary>
        public bool ChangeTrialLicense(EditionType editionType)
        {
            bool bResetDate = false;
            // Replaces whatever path the constructor used with the file in the config folder.
            this.licensePath = WELVAVIA.X.Utilities.GetConfigFolder() + Path.DirectorySeparatorChar + LicenseInfo.localLicenseFileName;
            if (System.IO.File.Exists(licensePath) == false)
            {
                AppManager.Instance.InfoLog.Write("Error: License file not found!", true);
                return false;
            }
            try
            {
                // bResetDate is always false here, so GetFirstInstallDate only reads the stored
                // date, or creates it the first time.
                DateTime installDate = this.GetFirstInstallDate(bResetDate);

                string trialActivationDate = installDate.ToString("yyyyMMddHHmmss");

                // All three trial types take their length from the Business edition's trial
                // setting.
                DateTime expDate = installDate.AddDays(Editions.BusinessEdition.DaysTrialExpiresAfter);
                string expiresOn = expDate.ToString("yyyyMMddHHmmss");

                this.timeStamp = System.DateTime.Now;
                string id = "<id>430</id>";
                string name = "<name>Business Edition Trial</name>";
                // Only Manager and Personal change the id; every other EditionType keeps the
                // Business trial values set just above.
                if (editionType == WELVAVIA.Linux.EditionType.Manager)
                {
                    id = "<id>431</id>";
                    name = "<name>Manager Edition Trial</name>";
                }
                else if (editionType == WELVAVIA.Linux.EditionType.Personal)
                {
                    id = "<id>434</id>";
                    name = "<name>Personal Edition Trial</name>";
                }

                StringBuilder sb = new StringBuilder(string.Empty);
                sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sb.Append("<root>");
                sb.Append("<status>ok</status>");
                sb.Append("<activationdate>" + trialActivationDate + "</activationdate>");
                sb.Append("<product>");
                sb.Append(id);
                sb.Append(name);
                sb.Append("<expireson>" + expiresOn + "</expireson>");
                sb.Append("<type>0</type>");
                sb.Append("</product>");
                sb.Append("</root>");
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(sb.ToString());
                // The new id and name are parsed in before the file is saved, so the saved XML
                // comes from GetXml and includes the existing key and timestamp fields.
                this.Parse(xmlDoc);
                AppManager.Instance.InfoLog.WriteTrace("Installing trial license for "+editionType.ToString() +" expiring: " + expiresOn, false);
                this.SaveLicenseInformation(this.licensePath, this.password + this.driveSerial);

                // Runs after Parse so it sees the new id. All three ids have their own cases in
                // GetCurrentEdition, so this does not recurse back into ChangeTrialLicense.
                this.currentEdition = this.GetCurrentEdition();
                this.bLicenseToPeersSaved = false;
                this.SaveLicenseToPeers();
                return true;
            }
            catch (Exception ex)
            {
                AppManager.Instance.InfoLog.Write("Error installing trial license: "+ ex.ToString(), true);
                return false;
            }
        }

        /// <summary>
        /// Returns the date the trial period counts from. The encrypted GConf key at
        /// IniData.GCONF_APP_PATH + "/id" is tried first, then the hidden .xpxn.dat file in the
        /// home folder, and otherwise now is used. A reset request returns now. The GConf key is
        /// written when it was not found or could not be read, and when a reset is requested.
        /// </summary>
        public DateTime GetFirstInstallDate(bool bResetInstallDate)
        {
            // The starting fallback is now minus the BusinessEditionSylavik trial length. It
            // survives only when the GConf value cannot be read and no hidden file exists, and it
            // gives a date that many days in the past.
            TimeSpan extendedDays = new TimeSpan(this.Editions.BusinessEditionSylavik.DaysTrialExpiresAfter, 0, 0, 0, 0);
            DateTime utc1970 = DateTime.UtcNow.Subtract(extendedDays);
            bool bAlreadyInstalled = false;
            string currentDateAsString = string.Empty;

            GConf.Client gc = new GConf.Client();
            string s_setting = IniData.GCONF_APP_PATH + "/id";
            string dateFromKey = null;
            try
            {
                // The cast assumes the key holds a string. A missing key becomes an empty value;
                // other GConf failures reach the caller.
                dateFromKey = (string)gc.Get(s_setting);
            }
            catch (NoSuchKeyException)
            {
                dateFromKey = string.Empty;
            }
            // An empty value counts the same as a missing key.
            if (!string.IsNullOrEmpty(dateFromKey))
            {
                bAlreadyInstalled = true;
            }

            if (bAlreadyInstalled)
            {
                try
                {
                    // Decrypted with the drive serial as password. A decrypt or date-parse failure
                    // is handled by the catch below.
                    dateFromKey = EncryptionIO.DecryptString(dateFromKey, this.driveSerial);
                    utc1970 = DateIO.ConvertStringtoDate2(dateFromKey);
                }
                catch
                {
                    // Marking the date as not installed makes the code further down rewrite the
                    // GConf key.
                    bAlreadyInstalled = false;
                    AppManager.Instance.InfoLog.WriteTrace("Can't find install date!", true);
                    string autoIndexFile = System.IO.Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.Personal),
                            ".xpxn.dat");
                    if (System.IO.File.Exists(autoIndexFile))
                        utc1970 = FileIO.ReadDateFromFile(autoIndexFile);
                }
            }
            else
            {
                bAlreadyInstalled = false;

                // Try to read also the hidden license file
                string autoIndexFile = System.IO.Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.Personal),
                        ".xpxn.dat");
                // A date in the hidden file wins over now, so the trial start survives a deleted
                // GConf key as long as the file exists.
                if (System.IO.File.Exists(autoIndexFile))
                    utc1970 = FileIO.ReadDateFromFile(autoIndexFile);
                else
                    utc1970 = DateTime.UtcNow;
                // This is the text written to GConf further down.
                currentDateAsString = utc1970.ToString("yyyyMMddHHmmss");
            }

            //If trial license has been expired,Force stored install date to be refreshed
            if (bResetInstallDate)
                utc1970 = DateTime.UtcNow;

            // Initial install -> store date
            if (!bAlreadyInstalled || bResetInstallDate)
            {
                // Encrypted with the drive serial, the same password used when the key is read
                // back above.
                gc.Set(s_setting, EncryptionIO.EncryptString(currentDateAsString, this.driveSerial));
            }

            // The result is used as a local time by callers, which format it as yyyyMMddHHmmss for
            // activation dates and expiry.
            return utc1970;
        }

        /// <summary>
        /// Creates the hidden .xpxn.dat backup of the first install date if it does not exist yet.
        /// The date comes from GetFirstInstallDate without a reset, which may also create the GConf
        /// key. An existing file is never rewritten, and write or attribute errors are ignored.
        /// </summary>
        public void CheckForHiddenLicenseFile()
        {
            string autoIndexFile = System.IO.Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.Personal),
                    ".xpxn.dat");
            if (!System.IO.File.Exists(autoIndexFile))
            {
                System.DateTime installDate = this.GetFirstInstallDate(false);
                string instDate = installDate.ToString("yyyyMMddHHmmss");
                try
                {
                    FileIO.WriteDateToFile(autoIndexFile, instDate);
                    // Attributes are set after writing, because a file already marked read-only
                    // could not be written to.
                    System.IO.File.SetAttributes(autoIndexFile, System.IO.FileAttributes.ReadOnly | System.IO.FileAttributes.Hidden); 
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Sends the key, user, peer and drive serial to the activation service and applies the XML
        /// reply. Returns -1 when the request or XML load fails, a rejection code when the reply's
        /// status is not ok, ActivationError.Parsing when applying the reply throws, and
        /// ActivationError.OK after the license is saved and pushed to peers.
        /// </summary>
        public int Activate(string curKey, string userEmail, string peerName, UInt64 peerUniqueId,
            string language, out bool connectionAvailable)
        {
            XmlDocument xmlDoc = new XmlDocument();
            string responceXml = string.Empty;
            connectionAvailable = false;
            try
            {
                // Trimmed once here so the same text is both sent and stored as licenseKey.
                curKey = curKey.Trim();
                // request info
                using (System.Net.WebClient clientLocal = new System.Net.WebClient())
                {
                    // The query sends the same drive serial that becomes pcBoundKey when the
                    // activation succeeds.
                    string url = activationUrl +
                        "productkey=" + curKey +
                        "&user=" + userEmail +
                        "&peer=" + peerName +
                        "&peer_id=" + peerUniqueId +
                        "&hdserial=" + driveSerial +
                        "&language=" + language;
                    responceXml = clientLocal.DownloadString(url);
                    xmlDoc.LoadXml(responceXml);
                    // Set only after both the download and the XML load succeed, so a reply that
                    // is not well-formed XML is reported as no connection.
                    connectionAvailable = true;
                }
            }
            catch (Exception ex)
            {
                // The raw reply is logged next, which helps when the server answered with
                // something other than XML.
                AppManager.Instance.InfoLog.WriteTrace("Trouble activating key: " + ex.ToString(), true);
                AppManager.Instance.InfoLog.WriteTrace("Server returned: "+responceXml, true);
                return -1;
            }

            // Process response
            try
            {
                // Snapshot of the current license, taken before the reply overwrites the fields
                // and used to roll back on rejection.
                string xml = GetXml();

                Parse(xmlDoc);

                if (this.IsValid == false)
                {
                    // 5 is the fallback code for a rejection whose description matches none of the
                    // known texts. The comparisons ignore case, and since the texts differ, at
                    // most one of them applies.
                    int retCode = 5;
                    if (this.description.ToLower() == "key_locked")
                        retCode = (int)ActivationError.Locked;

                    if (this.description.ToLower() == "wrong_product")
                        retCode = (int)ActivationError.WrongProduct;

                    if (this.description.ToLower() == "less_than_3_days")
                        retCode = (int)ActivationError.LessThan3Days;

                    if (this.description.ToLower() == "overuse_in_last_6_months")
                        retCode = (int)ActivationError.Overuse;

                    if (this.description.ToLower() == "different_product")
                        retCode = (int)ActivationError.DifferentProduct;

                    // Restores the fields GetXml writes. wrongEdition and the upgrade, download
                    // and faq URLs are not in the snapshot, so they keep the server's values for
                    // the caller to read.
                    Parse(xml);
                    return retCode;
                }

                // The type is set to 1 before GetCurrentEdition runs, so IsTrial is false while
                // the edition is derived. Only the extended trial edition switches it back to 0.
                this.productType = "1";
                this.licenseKey = curKey;
                // Ties the stored license to the volume serial of this machine.
                this.pcBoundKey = this.driveSerial;

                this.currentEdition = this.GetCurrentEdition();

                if (this.currentEdition.Name == this.Editions.ExtendedTrial.Name)
                    this.productType = "0";

                // Saves to the current licensePath, which must already have been set by the
                // constructor or ChangeTrialLicense.
                this.SaveLicenseInformation(this.licensePath, this.password + this.driveSerial);
                this.bLicenseToPeersSaved = false;
                this.SaveLicenseToPeers();
            }
            catch (Exception ex)
            {
                AppManager.Instance.InfoLog.WriteTrace("Trouble parsing or saving license information: " + ex.ToString(), true);
                // Here the server accepted the key but the local save or edition lookup failed.
                // The fields may already hold the new values.
                return (int)ActivationError.Parsing;
            }
            return (int)ActivationError.OK;
        }

        #endregion Constructors

        #region Timing/Licensing

        /// <summary>
        /// Returns whole days to expiry plus one, or -1 when expiresOn is not a 14-character
        /// yyyyMMddHHmmss value such as the default -1 or the perpetual "0". TimeSpan.Days
        /// truncates toward zero. Expiry 36 hours ahead gives 1 + 1 = 2, expiry 10 hours ago gives
        /// 0 + 1 = 1, and expiry 30 hours ago gives -1 + 1 = 0.
        /// </summary>
        public int DaysLeft()
        {
            if (this.expiresOn.Length == 14)
            {
                DateTime now = DateTime.Now;
                DateTime dtExpires = DateIO.ConvertStringtoDate2(this.expiresOn);
                TimeSpan tspan = dtExpires - now;
                return tspan.Days + 1;
            }
            return -1;
        }

        /// <summary>
        /// Values that are not dates, such as "0", never expire. When DaysLeft is 1, the expiry is
        /// moved forward by 24 minus the current hour. Example: at 15:00 with an expiry of 09:00
        /// the same day, DaysLeft is 1, the expiry moves 9 hours to 18:00, and IsExpired returns
        /// false.
        /// </summary>
        public bool IsExpired()
        {
            if (this.expiresOn.Length == 14)
            {
                DateTime now = DateTime.Now;
                DateTime dtExpires = DateIO.ConvertStringtoDate2(this.expiresOn);
                if (this.DaysLeft() == 1)
                {
                    dtExpires = dtExpires.AddHours(24 - now.Hour);
                }
                return dtExpires < now;
            }
            return false;
        }

        /// <summary>
        /// Pushes this license to the local peer, which stores it in peer.snx in the config folder,
        /// and to every file-sharing network. It needs AppManager.Instance.ThisPeer, runs at most
        /// once per clearing of bLicenseToPeersSaved, and skips the push when the peer already
        /// holds an equal license. Returns true only when a push happened.
        /// </summary>
        public bool SaveLicenseToPeers()
        {
            bool bSaved = false;
            if (AppManager.Instance.ThisPeer != null && !this.bLicenseToPeersSaved)
            {
                // Check for last saved license info
                if (AppManager.Instance.ThisPeer.LicenseInfo == null || 
                    !AppManager.Instance.ThisPeer.LicenseInfo.IsEqual(this) )
                {
                    
                    //If we are not connected to the server, license cannot be saved
                    if (!AppManager.Instance.P2PConnected)
                    {
                        AppManager.Instance.InfoLog.WriteTrace(
                            "Cannot save license to SNNetworkPeers, no server connection. Try later",
                            false); 
                        // Returns before the flag is set, so the next call tries again once a
                        // server connection exists.
                        return false;
                    }

                    //If we are connected to the server, then refresh license and update to the server as well

                    AppManager.Instance.ThisPeer.SetLicense(this, WELVAVIA.X.Utilities.GetConfigFolder() + Path.DirectorySeparatorChar + "peer.snx");

                    // The networks get the license only after the local peer has it, and only when
                    // the network list exists.
                    if (AppManager.Instance.FSNetworks != null)
                    {
                        foreach (FSNetwork fshare in AppManager.Instance.FSNetworks)
                            fshare.SetLicense(this);
                    }
                    bSaved = true;
                }
                else
                {
                    AppManager.Instance.InfoLog.WriteTrace(
                        "No license change.",
                        false);
                }
                // The flag is set both when a push happened and when nothing changed. Callers
                // clear it to force a new comparison.
                this.bLicenseToPeersSaved = true;
            }
            return bSaved;

        }

        //PRODUCTS
        //400 = Business Edition
        //401 = Manager Edition
        //410 = Business Edition UPGRADE
        //411 = Manager Edition UPGRADE
        //420 = Business Edition OEM
        //421 = Manager Edition OEM
        //422 = FS Basic Edition
        //423 = FS Basic Edition NHR
        //424 = Personal Edition (divider)
        //430 = Business Edition Trial
        //431 = Manager Edition Trial
        //432 = FS Basic Edition Trial
        //433 = FS Basic Edition NHR Trial
        //404 = Personal Edition
        //434 = Personal Edition Trial
        //414 = Personal Edition UPGRADE

        public bool IsUpgradePossible()
        {
            // Returns true only for the listed ids of the current edition, including "0". Trial
            // ids 431 and 433, the long numeric ids and any other id return false.
            switch (currentEdition.ProductID)
            {
                case "0":
                case "400":
                case "401":
                case "402":
                case "404":
                case "410":
                case "411":
                case "412":
                case "414":
                case "420":
                case "421":
                case "422":
                case "424":
                case "430":
                case "432":
                case "434":
                    return true;
            }
            return false;
        }

        #endregion Timing/Licensing

        #region Roles and others

        //Get invitable roles depending on current license
        public Object[] GetInvitableRoles()
        {
            // The Manager edition can invite all four roles. Business, FileSharing or any trial
            // (productType "0") can invite SuperUser, User and Guest; every other license gets
            // SuperUser only. Because of the trial check, a Personal trial gets the three-role
            // list.
            if (currentEdition.Type == Linux.EditionType.Manager)
                return new Object[] { Role.Administrator, Role.SuperUser, Role.User, Role.Guest };
            else if (currentEdition.Type == Linux.EditionType.Business || currentEdition.Type == Linux.EditionType.FileSharing || this.IsTrial)
                return new Object[] { Role.SuperUser, Role.User, Role.Guest };
            else
                return new Object[] { Role.SuperUser };
        }

        public Object[] GetManageRoles()
        {
            // Only the Manager edition may manage roles other than SuperUser; trials get no extra
            // roles here, unlike in GetInvitableRoles.
            if (currentEdition.Type == Linux.EditionType.Manager)
                return new Object[] { Role.Administrator, Role.SuperUser, Role.User, Role.Guest };
            else
                return new Object[] { Role.SuperUser };
        }

        public bool AdminAllowed
        {
            get
            {
                // Depends only on the edition type, not on whether the license is valid or
                // expired.
                if (currentEdition.Type == Linux.EditionType.Manager)
                    return true;
                return false;
            }
        }

        #endregion Roles and others

        #region SetGetXml

        /// <summary>
        /// Switches the license to the given edition and saves it. The status becomes ok, and the
        /// id and name come from the edition. expiresOn becomes "0" for perpetual editions, which
        /// DaysLeft reports as -1 and IsExpired as never expired, or one year from now otherwise.
        /// productType and the key are left as they are.
        /// </summary>
        private SNEdition SetCurrentEdition(SNEdition edition)
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(GetXml());
            Parse(xd);
            // These assignments come after the reparse, so they are not undone by it.
            status = "ok";
            productId = edition.ProductID;
            productName = edition.Name;

            if (edition.DurationType == DurationType.Perpetual)
                expiresOn = "0";
            else
                expiresOn = System.DateTime.Now.AddYears(1).ToString("yyyyMMddHHmmss");
            this.SaveLicenseInformation(licensePath, password + driveSerial);

            return edition;
        }

        /// <summary>
        /// Reads the element children of the product element, matching names case-sensitively,
        /// unlike Parse. Both expiresday and expireson set expiresOn, so the one later in document
        /// order wins. Unknown elements are ignored, and fields without an element keep their
        /// value.
        /// </summary>
        private void ParseProduct(XmlNode nodeXml)
        {
            XmlNodeList nodeList = nodeXml.ChildNodes;
            for (int i = 0; i < nodeList.Count; i++)
            {
                XmlNode node = nodeList.Item(i);
                if (node.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                switch (node.LocalName.ToString())
                {
                    case "id":
                        this.productId = XmlIO.GetXMLNodeValue(node);
                        break;
                    case "type":
                        this.productType = XmlIO.GetXMLNodeValue(node);
                        break;
                    case "name":
                        this.productName = XmlIO.GetXMLNodeValue(node);
                        break;
                    case "expiresday":
                        this.expiresOn = XmlIO.GetXMLNodeValue(node);
                        break;
                    case "expireson":
                        this.expiresOn = XmlIO.GetXMLNodeValue(node);
                        break;
                    case "timestamp":
                        // Same conversion as the root-level timestamp in Parse, so either position
                        // sets timeStamp.
                        this.timeStamp = DateIO.ConvertStringtoDate2(XmlIO.GetXMLNodeValue(node));
                        break;
                }
            }
        }

        /// <summary>
        /// Maps productId to an edition template from Editions and fills in its duration type, id,
        /// name and Length. Length is the edition's trial length when IsTrial holds and DaysLeft
        /// otherwise, except that ids 0, 432 and the 401/411/421 group always use DaysLeft.
        /// UInt32.Parse throws on an empty, negative or non-numeric id. Afterwards, Manager and
        /// Business editions have their peer and network limits raised to the custom counts from
        /// IniData.
        /// </summary>
        private SNEdition GetCurrentEdition()
        {
            SNEdition edition;

            // Parsing as unsigned means the long numeric ids below fit without overflow, while any
            // value above UInt32.MaxValue throws.
            UInt32 prodId = UInt32.Parse(productId);
            switch (prodId)
            {
                case 0: //Personal edition free
                    edition = Editions.Free;
                    // The free edition is always perpetual; with the usual "0" expiry its Length
                    // becomes -1.
                    edition.DurationType = DurationType.Perpetual;
                    edition.ProductID = productId;
                    edition.Name = "Free Edition";
                    edition.Length = DaysLeft();
                    break;

                // These file-sharing ids are Limited; if productType is 0, Length still comes from
                // the trial setting.
                case 402:
                case 412:
                case 422:
                    {
                        edition = Editions.FileSharing;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                            edition.Length = Editions.FileSharing.DaysTrialExpiresAfter;
                        else
                            edition.Length = DaysLeft();
                    }
                    break;

                // Unlike the other trial ids, 432 stays Perpetual and never uses the trial length.
                case 432:
                    {
                        edition = Editions.FileSharing;
                        edition.DurationType = DurationType.Perpetual;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        edition.Length = DaysLeft();
                    }
                    break;


                case 400: //business WelvaVia SALE
                case 410: //business WelvaVia UPGRADE
                case 420: //business WelvaVia SYSTEM
                    {

                        edition = Editions.BusinessEdition;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                            edition.Length = Editions.BusinessEdition.DaysTrialExpiresAfter;
                        else
                            edition.Length = DaysLeft();
                    }
                    break;


                // Trial ids 430, 431 and 434 start as Perpetual. They become Limited with the
                // edition's trial length only when productType is "0"; with any other type, Length
                // comes from DaysLeft.
                case 430: //business Trial
                    {
                        edition = Editions.BusinessEdition;
                        edition.DurationType = DurationType.Perpetual;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.BusinessEdition.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;


                // These Manager ids ignore IsTrial and always use DaysLeft.
                case 401: //Manager Edition
                case 411:
                case 421:
                    {
                        edition = Editions.ManagerEdition;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        edition.Length = DaysLeft();
                    }
                    break;

                case 431: //Manager Trial
                    {
                        edition = Editions.ManagerEdition;
                        edition.DurationType = DurationType.Perpetual;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.ManagerEdition.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;


                // These Personal ids are Limited whether or not the license is a trial; only the
                // source of Length changes.
                case 404://Personal Edition
                case 414:
                case 424:
                    {
                        edition = Editions.PersonalEdition;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.PersonalEdition.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;


                case 434: //Personal Trial
                    {
                        edition = Editions.PersonalEdition;
                        edition.DurationType = DurationType.Perpetual;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.PersonalEdition.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;

                // Each case from here on maps one or two numeric ids to one of the Sylavik edition
                // templates, using the same rule: Limited, with the trial length when IsTrial
                // holds and DaysLeft otherwise.
                case 300597683:
                case 300577230:
                    {
                        edition = Editions.PersonalEditionSylavik;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.PersonalEditionSylavik.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;


                case 300597685:
                case 300588230:
                    {
                        edition = Editions.Personal2EditionSylavik;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.Personal2EditionSylavik.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;

                case 300597688:
                case 300577231:
                    {
                        edition = Editions.Personal5EditionSylavik;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.Personal5EditionSylavik.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;

                case 300597691:
                case 300577232:
                    {
                        edition = Editions.BusinessEditionSylavik;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.BusinessEditionSylavik.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;

                case 300597689:
                case 300578670:
                    {
                        edition = Editions.Business2EditionSylavik;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.Business2EditionSylavik.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;
                case 300608322:
                    {
                        edition = Editions.Business3EditionSylavik;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.Business3EditionSylavik.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;

                case 300597690:
                case 300581039:
                    {
                        edition = Editions.Business5EditionSylavik;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.Business5EditionSylavik.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;

                case 300597693:
                case 300577233:
                    {
                        edition = Editions.ManagerEditionSylavik;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.ManagerEditionSylavik.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;

                case 300597694:
                case 300577234:
                    {
                        edition = Editions.FileSharingPersonalSylavik;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.FileSharingPersonalSylavik.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;

                case 300597695:
                case 300577235:
                    {
                        edition = Editions.FileSharingPersonal5Sylavik;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.FileSharingPersonal5Sylavik.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;

                case 300597696:
                case 300577236:
                    {
                        edition = Editions.FileSharingBisunessSylavik;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.FileSharingBisunessSylavik.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;

                case 300597697:
                case 300577237:
                    {
                        edition = Editions.FileSharingManagerSylavik;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        if (this.IsTrial)
                        {
                            edition.Length = Editions.FileSharingManagerSylavik.DaysTrialExpiresAfter;
                            edition.DurationType = DurationType.Limited;
                        }
                        else
                            edition.Length = DaysLeft();
                    }
                    break;




                // An id not listed above turns the license into a Business trial through
                // ChangeTrialLicense. That call saves the file, reparses and runs
                // GetCurrentEdition again with id 430. When it succeeds, productId and productName
                // below already hold the trial values, so this call returns the Business edition
                // with id 430. If the license file is missing, the unknown id is kept.
                default: //other products
                    {
                        this.ChangeTrialLicense(EditionType.Business);
                        edition = Editions.BusinessEdition;
                        edition.DurationType = DurationType.Limited;
                        edition.ProductID = productId;
                        edition.Name = productName;
                        edition.Length = DaysLeft();
                    }
                    break;
            }
            // Check for custom count of peer folders
            if (edition.Type == EditionType.Manager || edition.Type == EditionType.Business)
            {
                if (edition.MaxCountOfFSPeers < AppManager.Instance.IniData.CustomCountOfFSPeers)
                    edition.MaxCountOfFSPeers = AppManager.Instance.IniData.CustomCountOfFSPeers;
                if (edition.MaxCountOfOLPeers < AppManager.Instance.IniData.CustomCountOfOLPeers)
                    edition.MaxCountOfOLPeers = AppManager.Instance.IniData.CustomCountOfOLPeers;
                if (edition.MaxCountOfFSNetworks < AppManager.Instance.IniData.CustomCountOfFSNetworks)
                    edition.MaxCountOfFSNetworks = AppManager.Instance.IniData.CustomCountOfFSNetworks;
                if (edition.MaxCountOfOLNetworks < AppManager.Instance.IniData.CustomCountOfOLNetworks)
                    edition.MaxCountOfOLNetworks = AppManager.Instance.IniData.CustomCountOfOLNetworks;
                if (edition.MaxCountOfOLFolders < AppManager.Instance.IniData.CustomCountOfOLFolders)
                    edition.MaxCountOfOLFolders = AppManager.Instance.IniData.CustomCountOfOLFolders;
              
            }
            return edition;
        }
        #endregion SetGetXml

        #region FileOperations

        /// <summary>
        /// Writes GetXml, encrypted with passWord, to path. The folder is created first and any
        /// existing file is replaced. Encryption errors are logged rather than thrown, while errors
        /// creating the folder or opening the file reach the caller.
        /// </summary>
        private void SaveLicenseInformation(string path, string passWord)
        {
            // ensure directory exists
            string dirPath = Path.GetDirectoryName(path);
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);

            using (StreamWriter licenseStream = new StreamWriter(path))
            {
                try
                {
                    licenseStream.Write(EncryptionIO.EncryptString(GetXml(), passWord));
                }
                catch (Exception ex)
                {
                    AppManager.Instance.InfoLog.Write("Error saving local license information: " + ex.ToString(), true);
                }
            }
        }

        /// <summary>
        /// Decrypts the whole file with passWord and loads the text before the first ';' as XML.
        /// Returns null when the file is missing or any step fails, and the constructor passes that
        /// null on to Parse.
        /// </summary>
        private XmlDocument LoadLicenseInformation(string path, string passWord)
        {
            if (System.IO.File.Exists(path))
            {
                using (StreamReader licenseStream = new StreamReader(path))
                {
                    try
                    {
                        // Only the first part of the split is used, so any text after the first
                        // semicolon is ignored.
                        string[] elems = EncryptionIO.DecryptString(licenseStream.ReadToEnd(), passWord).Split(new char[] { ';' });
                        string xml = elems[0];
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(xml);
                        return xmlDoc;
                    }
                    catch 
                    {
                        return null;
                    }
                }
            }
            return null;
        }

        #endregion FileOperations

        #region ParseXml

        /// <summary>
        /// Unlike Parse(XmlDocument), malformed text throws from LoadXml here instead of being
        /// logged. Activate calls it inside its own try block.
        /// </summary>
        private void Parse(string XML)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(XML);
            Parse(xmlDoc);
        }

        /// <summary>
        /// Copies each known child element of the root into its field, matching names without
        /// regard to case. Absent elements leave fields unchanged, so a partial document is merged
        /// into the current state. Errors, including a null document, are logged, and fields set
        /// before the failure keep their new values.
        /// </summary>
        private void Parse(XmlDocument xmlDoc)
        {
            try
            {
                XmlElement root = xmlDoc.DocumentElement;
                for (int i = 0; i < root.ChildNodes.Count; i++)
                {
                    XmlNode node = root.ChildNodes.Item(i);

                    if (node.NodeType != XmlNodeType.Element)
                        continue;

                    string nName = node.LocalName.ToString();
                    switch (nName.ToLower())
                    {
                        case "status":
                            this.status = XmlIO.GetXMLNodeValue(node);
                            break;
                        case "description":
                            this.description = XmlIO.GetXMLNodeValue(node);
                            break;
                        case "edition":
                            this.wrongEdition = XmlIO.GetXMLNodeValue(node);
                            break;
                        case "upgrade":
                            this.upgradeURL = XmlIO.GetXMLNodeValue(node);
                            break;
                        case "download":
                            this.downloadURL = XmlIO.GetXMLNodeValue(node);
                            break;
                        case "faq":
                            this.faqURL = XmlIO.GetXMLNodeValue(node);
                            break;
                        case "activationdate":
                            this.activationDate = XmlIO.GetXMLNodeValue(node);
                            break;
                        case "product":
                            ParseProduct(node);
                            break;
                        case "key":
                            this.licenseKey = XmlIO.GetXMLNodeValue(node);
                            break;
                        case "pcboundkey":
                            this.pcBoundKey = XmlIO.GetXMLNodeValue(node);
                            break;
                        case "timestamp":
                            this.timeStamp = DateIO.ConvertStringtoDate2(XmlIO.GetXMLNodeValue(node));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                AppManager.Instance.InfoLog.WriteTrace("Unhandled error in LicenseInfo:Parse()"+ex.ToString(), true);
            }
        }

        /// <summary>
        /// Builds the XML that SaveLicenseInformation encrypts and that Activate and
        /// SetCurrentEdition reparse. It uses the element names Parse and ParseProduct read back,
        /// with values inserted as raw text. wrongEdition and the three URLs are not included.
        /// </summary>
        private string GetXml()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.Append("<root>");
            sb.Append("<status>" + this.status + "</status>");
            sb.Append("<description>" + this.description + "</description>");
            sb.Append("<activationdate>" + this.activationDate + "</activationdate>");
            sb.Append("<key>" + this.licenseKey + "</key>");
            sb.Append("<pcboundkey>" + this.pcBoundKey + "</pcboundkey>");
            // Written in the same 14-digit form that Parse converts back with
            // DateIO.ConvertStringtoDate2.
            sb.Append("<timestamp>" + this.timeStamp.ToString("yyyyMMddHHmmss") + "</timestamp>");
            sb.Append("<product>");
            sb.Append("<id>" + this.productId + "</id>");
            sb.Append("<name>" + this.productName + "</name>");
            sb.Append("<expireson>" + this.expiresOn + "</expireson>");
            sb.Append("<type>" + this.productType + "</type>");
            sb.Append("</product>");
            sb.Append("</root>");
            return sb.ToString();
        }



        #endregion ParseXml

        #region Accessors

        /// <summary>
        /// Setting the key does not save the file or update peers.
        /// </summary>
        public string LicenseKey
        {
            get { return this.licenseKey; }
            set { this.licenseKey = value; }
        }

        /// <summary>
        /// Read-only from outside; it changes only when an activation succeeds or a license is
        /// parsed.
        /// </summary>
        public string PcBoundKey
        {
            get { return this.pcBoundKey; }
        }

        /// <summary>
        /// Setting "ok" makes IsValid true; nothing is saved.
        /// </summary>
        public string Status
        {
            get { return this.status; }
            set { this.status = value; }
        }

        public string ProductId
        {
            get { return this.productId; }
        }

        public string ProductName
        {
            get { return this.productName; }
        }

        /// <summary>
        /// Setting "0" makes IsTrial true; the change is saved only by a later save of the license.
        /// </summary>
        public string ProductType
        {
            get { return this.productType; }
            set { this.productType = value; }
        }

        /// <summary>
        /// Setting it saves the license through SetCurrentEdition and forces a push to peers.
        /// Reading it returns the value last derived or set.
        /// </summary>
        public SNEdition CurrentEdition
        {
            get { return this.currentEdition; }
            set
            {
                this.currentEdition = this.SetCurrentEdition(value);
                this.bLicenseToPeersSaved = false;
                this.SaveLicenseToPeers();
            }
        }

        public bool IsTrial
        {
            // Exact, case-sensitive match on "0".
            get { return this.productType.Equals("0"); }
        }

        public bool IsBeta
        {
            // Throws if productId is not an unsigned number; id 91 is the one the constructor
            // converts to a trial.
            get { return UInt32.Parse(this.productId) == 91 ? true : false; }
        }

        public bool IsFree
        {
            // Throws if productId is not an unsigned number.
            get { return UInt32.Parse(this.productId) == 0 ? true : false; }
        }

        public string ExpiresOn
        {
            get { return this.expiresOn; }
            // For a dated license, expects yyyyMMddHHmmss; any other length makes DaysLeft return
            // -1 and IsExpired return false.
            set { this.expiresOn = value; }
        }

        public bool IsValid
        {
            // Case-sensitive, so "OK" from a reply counts as invalid.
            get { return this.status.Equals("ok"); }
        }

        /// <summary>
        /// After a rejected activation, holds the server's reason text that Activate maps to an
        /// error code.
        /// </summary>
        public string Description
        {
            get { return this.description; }
            set { description = value; }
        }
        /// <summary>
        /// Comes from the reply's edition element and survives Activate's rollback.
        /// </summary>
        public string WrongEdition
        {
            get { return this.wrongEdition; }
        }

        /// <summary>
        /// Filled only from an activation reply, like DownloadURL and FaqURL, and not stored in the
        /// license file.
        /// </summary>
        public string UpgradeURL
        {
            get { return this.upgradeURL; }
        }

        public string DownloadURL
        {
            get { return this.downloadURL; }
        }

        public string FaqURL
        {
            get { return this.faqURL; }
        }

        /// <summary>
        /// Set by trial installs and Parse; the setter does not save.
        /// </summary>
        public DateTime TimeStamp
        {
            get { return this.timeStamp; }
            set { this.timeStamp = value; }
        }

        /// <summary>
        /// Each of these flags compares the type of currentEdition. They reflect the last
        /// GetCurrentEdition result or CurrentEdition assignment, not the raw productId.
        /// </summary>
        public bool IsManager { get { return this.currentEdition.Type == EditionType.Manager; } }
        public bool IsPersonal { get { return this.currentEdition.Type == EditionType.Personal; } }
        public bool IsVelvaTro { get { return this.currentEdition.Type == EditionType.VelvaTroEdition; } }
        public bool IsChip { get { return this.currentEdition.Type == EditionType.ChipEdition; } }
        public bool IsComputerHoy { get { return this.currentEdition.Type == EditionType.ComputerHoyEdition; } }
        public bool IsPCPraxis { get { return this.currentEdition.Type == EditionType.PCPraxis; } }
        public bool IsGarreLix { get { return this.currentEdition.Type == EditionType.GarreLix; } }
        public bool IsCt { get { return this.currentEdition.Type == EditionType.CTEdition; } }
        public bool IsCtKoll { get { return this.currentEdition.Type == EditionType.CTKollaborationEdition; } }
        public bool IsBusiness { get { return this.currentEdition.Type == EditionType.Business; } }
        public bool IsHome { get { return this.currentEdition.Type == EditionType.Home; } }
        public bool IsPro { get { return this.currentEdition.Type == EditionType.Pro; } }
        public bool IsSpecial { get { return this.currentEdition.Type == EditionType.Special; } }
        public bool IsFileSharing { get { return this.currentEdition.Type == EditionType.FileSharing; } }
        #endregion Accessors
    }

}
