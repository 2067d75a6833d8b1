/*
 * Validates and manages a machine-bound license: an encrypted license file (local, or a *.bgl file
 * on a removable drive) holds a serial key, a server-issued license string, an encrypted
 * software/hardware ID and an activation timestamp. register asks the registration service for a
 * license, checks it against a locally computed value and writes the file. checkLicense and
 * getLicenseKey re-read and re-verify that file on every call against an ID built from cached WMI
 * hardware values. The activation date lives in a per-key registry subkey as a timestamp plus a
 * checksum, and getDaysLeft, InvalidateLicense and the perpetual update end date all work from
 * that pair.
 */
using System;
using System.Management;
using CryptoStream_NS;
using Microsoft.Win32;
using ReaderInterface;
using System.IO;
using System.Windows.Forms;
using System.Threading.Tasks;
using EnvironmentVariables;
using System.Text.RegularExpressions;
using System.Globalization;

namespace LicenseNS
{
    /// <summary>
    ///  Prüft und verwaltet die verschlüsselte Lizenz-Datei (lokal oder auf einem USB-Stick),
    ///  registriert Seriennummern beim Registrierungsdienst und verwaltet das Aktivierungsdatum in der Registry.
    ///  Lizenzinfo: Seriennummer - Lizenz - verschlüsselte Software/Hardware-ID
    /// </summary>
    public class License
    {
        /// <summary>
        /// Matches keys ending in "LD" plus four digits; DynamicTrialDuration reads those digits as
        /// the trial length in days.
        /// </summary>
        private static readonly Regex TRIALDURATIONREGEX = new Regex(".*LD[0-9]{4}$", RegexOptions.Compiled);
        /// <summary>
        /// Matches keys ending in "UD" plus four digits, then "LD" plus four digits; the UD digits
        /// are an update period in days counted from activation.
        /// </summary>
        private static readonly Regex UPDATEDURATIONREGEX_DURATION = new Regex(".*UD[0-9]{4}LD[0-9]{4}$", RegexOptions.Compiled);
        /// <summary>
        /// Matches keys ending in "UD" plus eight digits (yyyyMMdd), then "LD" plus four digits;
        /// the eight digits are a fixed end date for updates.
        /// </summary>
        private static readonly Regex UPDATEDURATIONREGEX_DATE = new Regex(".*UD[0-9]{8}LD[0-9]{4}$", RegexOptions.Compiled);

        private static readonly bool ENABLE_DYNAMIC_LICENSE_DURATION = true;
        /// <summary>
        /// Seeds for getKey and getVector; every CryptoWriter and CryptoReader here derives its key
        /// and vector from these two values, so changing either makes existing license files
        /// unreadable.
        /// </summary>
        public readonly static int SEED1 = -709099972;
        public readonly static int SEED2 = 1908397704;

        /// <summary>
        /// Static lock, so checkLicense calls on different License objects are serialized as well.
        /// </summary>
        private static readonly object LOCKOBJECT = new object();

        /// <summary>
        /// When true, checkLicense also enforces the trial period from getDaysLeft, and register
        /// refuses keys whose registry checksum does not verify.
        /// </summary>
        public static bool CHECK_LICENSE_EXPIRATION = false;
        /// <summary>
        /// Trial length in days used by getDaysLeft and setActivationDate; DynamicTrialDuration may
        /// overwrite it process-wide.
        /// </summary>
        public static int TOTAL_DAYS_OF_TRIAL = 30;

        /// <summary>
        /// Set by every constructor call, so it refers to the most recently constructed License.
        /// </summary>
        private static License instance = null;

        private static readonly bool ALLOW_USB_LICENSE_KEYS = true;

        /// <summary>
        /// Path of the local license file, used whenever no other destination is passed in.
        /// </summary>
        private readonly string LICENSEFILE;
        private string softwareID;
        /// <summary>
        /// Optional precomputed encrypt(encrypt(softwareID), machineID) value; register uses it
        /// instead of recomputing.
        /// </summary>
        private string encryptedSoftwareHardwareID = null;
        private string versionNr;
        private bool isTrial;

        /// <summary>
        /// Null unless the serial key carries a UD suffix; computed once in the constructor.
        /// </summary>
        public readonly DateTime? ENDDATE_FOR_UPDATES;
        public bool IsExpiredPerpetual
        {
            // Treated as expired when the end date falls before this time tomorrow, so a license
            // ending today already counts as expired.
            get
            {
                if (IsPerpetual)
                {
                    return (ENDDATE_FOR_UPDATES < DateTime.Now.AddDays(1));
                }
                return false;
            }
        }

        public bool IsPerpetual
        {
            get
            {
                return ENDDATE_FOR_UPDATES != null;
            }
        }

        /// <summary>
        /// The constructor reads the license file and may write registry entries and start a
        /// network task, because getUpdateEndDate can reach getActivationDate.
        /// </summary>
        public License(string softwareID, string licensePath, string versionNr, bool isTrial, string encryptedSoftwareHardwareID = null)
        {
           
            this.softwareID = softwareID;
            this.LICENSEFILE = licensePath;

            this.encryptedSoftwareHardwareID = encryptedSoftwareHardwareID;
            this.versionNr = versionNr;
            this.isTrial = isTrial;

            // Published before the end date is computed, so Instance is already set while the file
            // and registry are being read.
            License.instance = this;
            ENDDATE_FOR_UPDATES =  getUpdateEndDate(getLicenseKey());
        }

        /// <summary>
        /// Value names inside the per-key registry subkey: Registered holds the plain timestamp
        /// string, Checksum holds that timestamp encrypted with encrypt(licenseKey, softwareID), so
        /// an edited timestamp no longer matches its checksum.
        /// </summary>
        private static string REGISTEREDKEY = "Registered";
        private static string CHECKSUMKEY = "Checksum";

        public DateTime? getUpdateEndDate(string licenseKey)
        {
            // Returns null for a null or empty key, which leaves IsPerpetual false.
            if (licenseKey == null || licenseKey.Length == 0)
                return null;

            //very old keys
            if (UPDATEDURATIONREGEX_DATE.IsMatch(licenseKey))
            {
                // The suffix is "UD" + 8 digits + "LD" + 4 digits, 16 characters long, so the last
                // 14 characters start right after "UD" and the first 8 of them are the date.
                string year = licenseKey.Substring(licenseKey.Length - 14, 8);

                var provider = new System.Globalization.CultureInfo("en-US");
                return DateTime.ParseExact(year, "yyyyMMdd", provider);
            }

            //new keys 
            if (UPDATEDURATIONREGEX_DURATION.IsMatch(licenseKey))
            {
                // Counts from the registry activation date, which is DateTime.Now when nothing is
                // stored yet and DateTime.MinValue when the checksum fails; in the second case the
                // end date lies far in the past.
                DateTime result = getActivationDate(licenseKey);
              
                // The suffix "UD####LD####" is 12 characters, so Length-10 points at the four UD
                // digits; for "...UD0365LD0030" the end date is activation plus 365 days.
                string duration = licenseKey.Substring(licenseKey.Length - 10, 4);

                int durationDays = int.Parse(duration);
                result = result.AddDays(durationDays);
                return result;
                
            }

            return null;
        }

        public static License Instance
        {           
            get { return License.instance; }
            set { License.instance = value; }
        }

        /// <summary>
        /// Returns VALID only when the file verifies, the optional server round trip returns the
        /// same license info, and, if expiration checking is on, at least part of a trial day
        /// remains.
        /// </summary>
        public LicenseResult checkLicense(bool checkValidityWithServer = false)
        {
            LicenseResult result = LicenseResult.WRONG;
            lock (License.LOCKOBJECT)
            {
                string licenseInfo = null;
                result = checkLicenseFile(softwareID, LICENSEFILE, out licenseInfo);
                if (result == LicenseResult.VALID && checkValidityWithServer)
                {
                    // The first part of "serial-license-id" is the serial key that is sent back to
                    // the service.
                    string[] splitted = licenseInfo.Split('-');
                    string serverResult = null;
                    try
                    {
                        // Runs register without writing a file. If every server call fails, the
                        // server result stays null and register throws when it compares it; that
                        // surfaces here as NO_CONNECTION rather than WRONG.
                        register(splitted[0], softwareID, out serverResult, false);
                        // Valid only when the server's license info matches the file character for
                        // character.
                        result = licenseInfo.Equals(serverResult) ? LicenseResult.VALID : LicenseResult.WRONG;
                    }
                    catch (Exception)
                    {
                        result = LicenseResult.NO_CONNECTION;
                    }
                }

                if (LicenseResult.VALID == result)
                {
                    if (CHECK_LICENSE_EXPIRATION)
                    {
                        int daysLeft = getDaysLeft();

                        if (daysLeft > 0)
                        {
                            result = LicenseResult.VALID;
                        }
                        else
                        {
                            result = LicenseResult.EXPIRED;
                            // Rewrites the checksum so this key keeps failing later checks, even
                            // if the clock or the timestamp is changed.
                            InvalidateLicense();
                        }
                    }
                    else
                    {
                        result = LicenseResult.VALID;
                    }
                }
            }
            return result;
        }

        public void setExpirationDate(string licenseKey, string softwareID, string date)
        {
            // Fire-and-forget, so callers do not wait for the network; failures are not reported
            // back.
            Task.Factory.StartNew(() => threadSetExpirationDate(licenseKey, softwareID, date));
        }

        private void threadSetExpirationDate(string licenseKey, string softwareID, string date)
        {
            // Tries each known service address in turn and stops after the first call that does
            // not throw; exceptions are discarded, so the loop only ends early on success.
            string[] ips = Util.getAvailableRegServiceIPS();

            bool logSuccessful = false;
            for (int i = 0; i < ips.Length && logSuccessful == false; i++)
            {
                try
                {
                    global::License.TELVOTRORegistrationService.TELVOTRORegistrationServiceClient client = new global::License.TELVOTRORegistrationService.TELVOTRORegistrationServiceClient("BasicHttpBinding_IBGSRegistrationService", ips[i]);
                    
                    client.setExpirationDate(licenseKey, softwareID, date);
                    logSuccessful = true;
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// if a key has a trial suffix f.e. "LD0100" that means 100 days remain
        /// if such is the case we change the trial duration
        /// </summary>
        /// <param name="serialKey"></param>
        public static void DynamicTrialDuration(string serialKey)
        {
            // The whole key must end in LD plus four digits; for "ABCLD0100" the trial becomes 100
            // days, while "LD0000" leaves the current value unchanged.
            if (ENABLE_DYNAMIC_LICENSE_DURATION && serialKey != null && TRIALDURATIONREGEX.IsMatch(serialKey) == true)
            {
                string trialDays = serialKey.Substring(serialKey.Length - 4, 4);
                int trialDaysInt = 0;
                if (int.TryParse(trialDays, out trialDaysInt) == true)
                {
                    if (trialDaysInt > 0)
                    {
                        // Static, so the new length applies to every License object and to later
                        // getDaysLeft calls.
                        TOTAL_DAYS_OF_TRIAL = trialDaysInt;
                    }
                }
            }
        }
       
        /// <summary>
        /// Returns true and "serial-license-id" only when a server returns a license equal to
        /// encrypt(serialKey, encryptedSoftwareHardwareID); with createFile it also writes the
        /// four-line license file to licenseFileDest or LICENSEFILE.
        /// </summary>
        public bool register(string serialKey, string softwareID, out string licenseInfo, bool createFile = true, string licenseFileDest = null, string serviceIP = null)
        {
            // Trimmed before any use, so the registry subkey, the encryption and the file all see
            // the same key.
            serialKey = serialKey.Trim();
            softwareID = softwareID.Trim();
            License.DynamicTrialDuration(serialKey);
            
            EncryptionFramework.Encryptor encryptor = new EncryptionFramework.Encryptor();

            string machineID = getMachineID(softwareID);
            // An empty machine ID, when every hardware query failed, skips registration and
            // returns false.
            if (!String.IsNullOrEmpty(machineID))
            {
                //rechenintensiv deswegen nur einmal machen
                string encryptedSoftwareHardwareID = this.encryptedSoftwareHardwareID != null
                    ? this.encryptedSoftwareHardwareID
                    : encryptor.encrypt(encryptor.encrypt(softwareID, null), machineID);

                string[] ips = new[] { serviceIP };
                // A given serviceIP restricts the attempt to that single address; otherwise every
                // address from Util is tried.
                if(serviceIP == null)//that means no connection test
                    ips = Util.getAvailableRegServiceIPS();

                global::License.TELVOTRORegistrationService.TELVOTRORegistrationServiceClient[] clients = new global::License.TELVOTRORegistrationService.TELVOTRORegistrationServiceClient[ips.Length];
                for (int i = 0; i < ips.Length; i++)
                {
                    clients[i] = new global::License.TELVOTRORegistrationService.TELVOTRORegistrationServiceClient("BasicHttpBinding_IBGSRegistrationService", ips[i]);
                }


                string newLicense = null;
                bool registrationSuccess = false;

                // IsValidLicense also records a first activation date when the registry has none,
                // so this check can write registry entries even if it passes.
                if (!IsValidLicense(serialKey) && License.CHECK_LICENSE_EXPIRATION)
                {
                    licenseInfo = null;
                    return false;
                }

                // Stops at the first server that answers without throwing; only the last answer is
                // kept in newLicense.
                for (int i = 0; i < clients.Length && registrationSuccess == false; i++)
                {
                    var client = clients[i];
                    try
                    {

                        newLicense = client.registerNew(serialKey, softwareID, encryptedSoftwareHardwareID, versionNr, isTrial);
                        // Makes sure activation registry entries exist for the key already in the
                        // license file; the result is not used here.
                        getActivationDate();
                        registrationSuccess = true;
                    }
                    catch //costs a lot of time so we do not handle this exception because what we really want is to stop waiting for too long
                    { 
                        registrationSuccess = false; 
                    }
                    finally
                    {
                        // Closed on every path, so each client is disposed whether or not its call
                        // succeeded.
                        client.Close();
                    }
                    
                }
                string validation = encryptor.encrypt(serialKey, encryptedSoftwareHardwareID);

                string dest = (licenseFileDest != null) ? licenseFileDest : LICENSEFILE;


                // newLicense stays null when no server answered, and this call then throws instead
                // of returning false.
                if (newLicense.Equals(validation) == true)
                {
                    if (createFile == true)
                    {
                        // Line order serial key, license, encrypted ID, timestamp must match the
                        // order in which LicenseFile reads them back.
                        CryptoWriter cr = new CryptoWriter(License.getKey(License.SEED1), License.getVector(License.SEED2), dest);
                        cr.WriteLine(serialKey);
                        cr.WriteLine(newLicense);
                        cr.WriteLine(encryptedSoftwareHardwareID);
                        cr.WriteLine(Util.getTimeStampString());                     
                        cr.Close();
                    }
                   
                    // Same format as LicenseFile.LicenseInfo, so checkLicense can compare it with
                    // the file's value directly.
                    licenseInfo = serialKey + "-" + newLicense + "-" + encryptedSoftwareHardwareID;
                    return true;
                }
            }

            licenseInfo = null;
            return false;
        }

        /// <summary>
        /// Writes an encrypted receipt containing the serial key, the encrypted machine ID and the
        /// time, then invalidates the registry checksum and deletes the local license file; returns
        /// true once the receipt is closed, even if the deletion fails.
        /// </summary>
        public bool DeactivateLicenseAndSafeReceipt(string dest)
        {
            CryptoWriter writer = null;
            bool result = false;

            try
            {
                writer = new CryptoWriter(License.getKey(License.SEED1), License.getVector(License.SEED2), dest);

                string machineID = getMachineID(softwareID);
                EncryptionFramework.Encryptor encryptor = new EncryptionFramework.Encryptor();
                machineID = encryptor.encrypt(encryptor.encrypt(softwareID, null), machineID);

                writer.WriteLine("License Deactivation");
                string serialkey = getLicenseKey();
                writer.WriteLine("Serial Key: " + serialkey);
                writer.WriteLine("Machine ID: " + machineID);
                writer.WriteLine("Time Stamp: " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss"));

                // Acts on the static Instance, which is the most recently constructed License and
                // not necessarily this object.
                License.Instance.InvalidateLicense();
                writer.Close();
                // Cleared so the finally block does not close the writer a second time.
                writer = null;
                result = true;

                try
                {
                    // Deletion errors are swallowed on purpose; by this point the receipt exists
                    // and the license is already invalidated.
                    System.IO.File.Delete(LICENSEFILE);
                }
                catch
                {

                }
            }
            catch
            {
                result = false;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the HKCU subkey path from the encrypted key, encrypted with the software ID and
        /// the machine ID, so other keys, products and hardware each get separate entries; full
        /// licenses get an extra "S" prefix and stay apart from trial entries.
        /// </summary>
        private string getSubKey(string licenseKey)
        {
            EncryptionFramework.Encryptor encryptor = new EncryptionFramework.Encryptor();
            string pre = TrialForm.ISTRIAL ? "" : "S";
            string sub = pre + encryptor.encrypt(licenseKey, encryptor.encrypt(softwareID, getMachineID(softwareID)));
            return "SOFTWARE\\Classes\\" + sub + "\\";
        }

        /// <summary>
        /// Without a timestamp, an existing subkey with a checksum is left alone, so the first
        /// activation is kept. With a timestamp, Registered is overwritten but an existing checksum
        /// is kept, so the pair verifies only if the new timestamp equals the one the checksum was
        /// built from.
        /// </summary>
        private void setActivationDate(string licenseKey, string timeStamp = null)
        {
            string checksum = null;
            try
            {
                // If the subkey is missing, the checksum read is skipped and checksum stays null,
                // so a new checksum is written below.
                if (hasRegistrySubKey(licenseKey) == true && (checksum = getRegistryEntry(CHECKSUMKEY, licenseKey))!=null && timeStamp==null)
                    return;

                EncryptionFramework.Encryptor encryptor = new EncryptionFramework.Encryptor();
                if (timeStamp == null)
                    timeStamp = Util.getTimeStampString();

                string encrypted = encryptor.encrypt(timeStamp, encryptor.encrypt(licenseKey, softwareID));
                setRegistryEntry(REGISTEREDKEY, timeStamp, licenseKey);
                if(checksum==null)
                    setRegistryEntry(CHECKSUMKEY, encrypted, licenseKey);

                DateTime activationDate = Util.parseDateTimeStampString(timeStamp);
                // Expiry is activation plus the trial length; with a 30-day trial, an activation
                // timestamp on day D reports day D+30 to the service.
                activationDate = activationDate.AddDays(TOTAL_DAYS_OF_TRIAL);

                string date = activationDate.ToString("yyyy-MM-dd");

                this.setExpirationDate(licenseKey, this.softwareID, date);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns false only when both registry values exist and the checksum does not match; when
        /// either is missing it records activation now and returns true.
        /// </summary>
        public bool IsValidLicense(string licenseKey)
        {
            string ts = getRegistryEntry(REGISTEREDKEY, licenseKey);
            string encrypted = getRegistryEntry(CHECKSUMKEY, licenseKey);
            if (ts != null && encrypted != null)
            {
                EncryptionFramework.Encryptor encryptor = new EncryptionFramework.Encryptor();
                string calc = encryptor.encrypt(ts, encryptor.encrypt(licenseKey, softwareID));
                return calc.Equals(encrypted);
            }

            setActivationDate(licenseKey);
            return true;
        }

        /// <summary>
        /// Ceiling rounds partial days up: with 30 trial days and 10.5 days elapsed, 19.5 becomes
        /// 20; after 30.2 days, -0.2 becomes 0, which checkLicense treats as expired.
        /// </summary>
        public int getDaysLeft()
        {
            DateTime activationDate = getActivationDate();
            double t = TOTAL_DAYS_OF_TRIAL - DateTime.Now.Subtract(
                activationDate).TotalDays;
            return (int)Math.Ceiling(t);
        }

        /// <summary>
        /// Makes the license expire once
        /// </summary>
        public void InvalidateLicense()
        {
            // The key comes from the license file, so nothing happens when no valid file is found.
            string licenseKey = getLicenseKey();
            
            if (licenseKey != null)
            {
                try
                {
                    // Rebuilds the checksum from a DateTime.MinValue timestamp while Registered
                    // keeps the real one, so every later comparison fails and getActivationDate
                    // returns MinValue.
                    string ts = Util.getTimeStampString(DateTime.MinValue);
                    EncryptionFramework.Encryptor encryptor = new EncryptionFramework.Encryptor();

                    string encrypted = encryptor.encrypt(ts, encryptor.encrypt(licenseKey, softwareID));
                    setRegistryEntry(CHECKSUMKEY, encrypted, licenseKey);
                }
                catch
                {

                }

            }
        }

        public DialogResult ShowTrialMessage(string softwareName)
        {
            // The dialog only appears when expiration checking is on and TrialForm says it should
            // be shown; otherwise OK is returned at once.
            if (License.CHECK_LICENSE_EXPIRATION == true && TrialForm.ShowTrialForm() == true)
            {
                var frm = new TrialForm(softwareName);
                return frm.ShowDialog();
            }
            return DialogResult.OK;
        }

        /// <summary>
        /// Reads Registered without checking the checksum, falling back to DateTime.Now when no
        /// value is stored.
        /// </summary>
        internal DateTime getOriginalActivationDate()
        {
            string ts = getRegistryEntry(REGISTEREDKEY, getLicenseKey());
            if (ts != null)
                return Util.parseDateTimeStampString(ts);
            return DateTime.Now;
        }

        public DateTime getActivationDate()
        {
            string licenseKey = getLicenseKey();
            var result = getActivationDate(licenseKey);
            return result;
        }

        /// <summary>
        /// Returns DateTime.Now when the key is null, values are missing or any error occurs; it
        /// returns the stored timestamp when the checksum matches and DateTime.MinValue when it
        /// does not.
        /// </summary>
        private DateTime getActivationDate(string licenseKey)
        {
            DateTime dt = DateTime.Now;
            if (licenseKey != null)
            {
                try
                {
                    string checksum = getRegistryEntry(CHECKSUMKEY, licenseKey);
                    string timeStamp = getRegistryEntry(REGISTEREDKEY, licenseKey);
                    if (checksum != null && timeStamp != null)
                    {
                        EncryptionFramework.Encryptor encryptor = new EncryptionFramework.Encryptor();
                        dt = Util.parseDateTimeStampString(timeStamp);
                        
                        string calc = encryptor.encrypt(timeStamp, encryptor.encrypt(licenseKey, softwareID));
                        if (!calc.Equals(checksum))
                            dt = DateTime.MinValue;
                    }
                    else if (timeStamp != null)
                    {
                        // A timestamp without a checksum gets a checksum built for it, yet this
                        // call still returns DateTime.Now.
                        setActivationDate(licenseKey, timeStamp);
                    }
                    else
                    {
                        // With no entries at all, activation starts now and the expiry date is
                        // sent to the service.
                        setActivationDate(licenseKey, null);
                    }
                }
                catch
                {

                }
            }

            return dt;
        }

        private string getRegistryEntry(string key, string licenseKey)
        {
            string s = null;

            // Opened read-only; the result is null when either the subkey or the value is absent.
            using (RegistryKey key2 = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(getSubKey(licenseKey), false))
            {
                if (key2 != null && key2.GetValue(key) != null)
                {
                    s = key2.GetValue(key).ToString();
                }
            }
            return s;
        }

        private bool hasRegistrySubKey(string licenseKey)
        {

            bool hasKey = false;
            using (RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(getSubKey(licenseKey), false))
            {
                hasKey = regKey != null;
            }
            return hasKey;
        }

        private void setRegistryEntry(string key, string value, string licenseKey)
        {
            // CreateSubKey opens the subkey or creates it, writable, so the first write for a key
            // sets up its subkey.
            using (RegistryKey key2 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(getSubKey(licenseKey), true))
            {
                if (key2 != null)
                {
                    key2.SetValue(key, value);
                }
            }
        }

        /// <summary>
        /// Decrypts and verifies the license file on every call; it returns the serial key only for
        /// a valid file whose info splits into exactly three '-' parts.
        /// </summary>
        public string getLicenseKey()
        {
            string liecenseInfo = null;
            LicenseResult result = checkLicenseFile(softwareID, LICENSEFILE, out liecenseInfo);
            if (LicenseResult.VALID == result)
            {
                string[] splitted = liecenseInfo.Split('-');
                if (splitted.Length == 3)
                    return splitted[0];
            }
            return null;
        }

        /// <summary>
        /// all letters must be digits or lower case or big
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool precheckKey(string key)
        {
            bool isLetterCaseValid = true;
            // Once a character fails, the flag stays false; an empty key passes. "Ab3" is
            // accepted, "A-B" is rejected.
            for (int i = 0; i < key.Length; ++i)
            {
                if (isLetterCaseValid)
                {
                    isLetterCaseValid = (key[i] >= 65 && key[i] <= 90) || //Big letters
                         (key[i] >= 97 && key[i] <= 122) || //small letters
                         (key[i] >= 48 && key[i] <= 57); //Digits
                }
                else
                {
                    isLetterCaseValid = false;
                }
            }
            return isLetterCaseValid;
        }

        /// <summary>
        /// Returns the ID of a fitting removable license drive when tryUSBKey finds one; otherwise
        /// it returns the concatenated processor ID, C: volume serial and baseboard serial,
        /// skipping empty parts, and an empty string if all are missing.
        /// </summary>
        private static string getMachineID(string softwareID, bool tryUSBKey = false)
        {
            string licensePath = null;
            string sysID = null;
            if (tryUSBKey && License.tryGetUSBKeyID(softwareID, out sysID, out licensePath))
            {
                return sysID;
            }

            // Each call fills its static cache only once per process, so the hardware queries run
            // at most once unless an earlier query produced null.
            License.getSystemID1();
            License.getSystemID2();
            License.getSystemID3();
            License.getSystemID4();

            string machine = "";

            if (!String.IsNullOrEmpty(SYSID1))
            {
                machine = SYSID1;
            }

            if (!String.IsNullOrEmpty(SYSID2))
            {
                machine += SYSID2;
            }

            if (!String.IsNullOrEmpty(SYSID4))
            {
                machine += SYSID4;
            }

            return machine;
        }

        /// <param name="softrwareID"></param>
        /// <param name="sysID"></param>
        /// <param name="licensePath"></param>
        /// <returns>True when licen sekey file found, false otherwise</returns>
        private static bool tryGetUSBKeyID(string softrwareID, out string sysID, out string licensePath)
        {
            // Scans only the root of removable drives for *.bgl files and returns the first one
            // that verifies against that drive's ID, together with its path.
            sysID = null;
            licensePath = null;
            try
            {
                if (ALLOW_USB_LICENSE_KEYS)
                {
                    foreach (DriveInfo di in System.IO.DriveInfo.GetDrives())
                    {
                        // Per-drive errors, such as a drive that is not ready, are swallowed so
                        // the scan moves on to the next drive.
                        try
                        {
                            if (di.DriveType == DriveType.Removable)
                            {
                                foreach (string file in Directory.GetFiles((di.RootDirectory.FullName), "*.bgl"))
                                {

                                    string par1 = file;
                                    string sysID_Fetsch = Util.getDriveID(di.Name[0]);
                                    if (doesLicenseFileFitToProduct(file,softrwareID,sysID_Fetsch))
                                    {
                                        licensePath = par1;
                                        sysID = sysID_Fetsch;
                                        return true;
                                    }

                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Two passes: first the given file with the hardware ID, then a USB license file when one
        /// fits. It stops at the first VALID result; otherwise the last pass's result is returned.
        /// </summary>
        private LicenseResult checkLicenseFile(string softwareID, string file, out string licenseInfo)
        {
            LicenseResult result = LicenseResult.WRONG;
            string serverValidation = null;
            licenseInfo = null;

            string licensePathUSB = null;
            string sysIDUSB = null;

            bool[] tests = new[] { false, true };

            foreach (bool tryUSBKey in tests)
            {
                /* Pfad des Lizenzfiles setzen, damit wir direkt auf den USB-Stick zugreifen und diesen Code nicht doppelt schreiben mussen */
                if (tryUSBKey == true && License.tryGetUSBKeyID(softwareID, out sysIDUSB, out licensePathUSB))
                {
                    // Without a fitting USB file, the second pass checks the same local file
                    // again, now with tryUSBKey set.
                    file = licensePathUSB;
                }
                
                if (File.Exists(file))
                {
                    try
                    {
                        LicenseFile result_licenFile = new LicenseFile(file);                        
                        if (!result_licenFile.Valid)
                        {
                            // An unreadable or undecryptable file is reported as MISSING_FILE, the
                            // same as a file that does not exist.
                            throw new Exception("");
                        }
                        serverValidation = result_licenFile.ActivationDate;
                        if (!String.IsNullOrEmpty(serverValidation))
                        {
                            // Copies the file's activation timestamp into the registry before
                            // verifying, so the file's timestamp takes over from the one stored in
                            // the registry.
                            this.setActivationDate(result_licenFile.Key, serverValidation);
                        }

                        licenseInfo = result_licenFile.LicenseInfo;
                        result = checkLicense(licenseInfo, softwareID, tryUSBKey);
                    }
                    catch
                    {
                        result = LicenseResult.MISSING_FILE;
                    }
                }
                else
                {
                    result = LicenseResult.MISSING_FILE;
                }
                if (result == LicenseResult.VALID)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Applies the same two checks as checkLicense, but against an explicit drive ID, so a USB
        /// file is accepted only on the drive it was issued for.
        /// </summary>
        private static bool doesLicenseFileFitToProduct(string licenseFile, string softwareID, string machineID)
        {
            LicenseFile licenseFile_info = new LicenseFile(licenseFile);
            if (licenseFile_info.Valid)
            {
                EncryptionFramework.Encryptor encryptor = new EncryptionFramework.Encryptor();

                string validation = encryptor.encrypt(encryptor.encrypt(softwareID, null), machineID);

                string key = licenseFile_info.Key;
                string license = licenseFile_info.License;
                string id = licenseFile_info.ID;
                return (encryptor.encrypt(key, validation).Equals(license) && validation.Equals(id));
            }
            return false;
        }

        public LicenseResult checkLicenseFile(string licenseFile, out string licenseInfo)
        {
            return checkLicenseFile(softwareID, licenseFile, out licenseInfo);
        }

        /// <summary>
        /// Info must have exactly three '-' parts: serial, license and ID. The ID must equal
        /// encrypt(encrypt(softwareID), machineID), and the license must equal encrypt(serial, that
        /// ID).
        /// </summary>
        private static LicenseResult checkLicense(string licenseInfo, string softwareID, bool tryUSBKey)
        {
            LicenseResult result = LicenseResult.WRONG;

            string[] splitted = (licenseInfo).Split('-');
            string machineID = getMachineID(softwareID, tryUSBKey);
            if (splitted.Length == 3)
            {
                EncryptionFramework.Encryptor encryptor = new EncryptionFramework.Encryptor();

                string validation = encryptor.encrypt(encryptor.encrypt(softwareID, null), machineID);
                result = encryptor.encrypt(splitted[0], validation).Equals(splitted[1]) && validation.Equals(splitted[2])
                    ? LicenseResult.VALID : LicenseResult.WRONG;
            }
            return result;
        }

        private static string SYSID1 = null;
        private static string SYSID2 = null;
        private static string SYSID3 = null;
        private static string SYSID4 = null;

        /// <summary>
        /// Keeps the first non-empty processor ID. An exception stores "" so the query is not
        /// repeated, while finding no instance leaves null and allows a retry.
        /// </summary>
        private static void getSystemID1()
        {
            if (SYSID1 == null)
            {
                try
                {
                    var mc = new ManagementClass("Win32_Processor");
                    
                    foreach (ManagementObject result in mc.GetInstances())
                    {
                        if (result != null && result["ProcessorId"] != null)
                        {
                            SYSID1 = result["ProcessorId"].ToString();
                            if (SYSID1 != String.Empty)
                                break;
                        }
                    }
                 
                }
                catch
                {
                    SYSID1 = "";
                }              
            }
        }

        /// <summary>
        /// Uses the volume serial number of drive C:; any failure, including a missing C: drive,
        /// stores "".
        /// </summary>
        private static void getSystemID2()
        {
            if (SYSID2 == null)
            {
                try
                {
                    var disk = new ManagementObject(@"win32_logicaldisk.deviceid=""C:""");
                    disk.Get();
                    SYSID2 = disk["VolumeSerialNumber"].ToString();
                }
                catch
                {
                    SYSID2 = "";
                }
            }
        }

        private static void getSystemID3()
        {
            if (SYSID3 == null)
            {
                try
                {
                    var mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                
                    foreach (ManagementObject result in mc.GetInstances())
                    {
                        if (result != null && result["MacAddress"] != null)
                        {
                            SYSID3 = result["MacAddress"].ToString().Replace(":", "");
                            if (SYSID3 != String.Empty)
                                break;
                        }
                    }
                   

                }
                catch (Exception)
                {
                    SYSID3 = "";
                }
            }
        }

        /// <summary>
        /// The loop overwrites on each row, so with several baseboards the last serial number is
        /// kept; a null serial number throws and stores "".
        /// </summary>
        private static void getSystemID4()
        {
            if (SYSID4 == null)
            {
                try
                {
                    var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        SYSID4 = obj["SerialNumber"].ToString();
                    }
                }
                catch (Exception)
                { SYSID4 = ""; }
            }
        }


        /// <summary>
        /// Schreibt eine verschlüsselte Registrierungsdatei mit Schlüssel, Software-ID und Validierung.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="softwareID"></param>
        /// <param name="dest"></param>
        public static void createRegistrationFile(string key, string softwareID, string dest)
        {
            EncryptionFramework.Encryptor encryptor = new EncryptionFramework.Encryptor();
            getSystemID1();

            string machineID = getMachineID(softwareID);
            string validation = encryptor.encrypt(encryptor.encrypt(softwareID, null), machineID);

            CryptoWriter cr = new CryptoWriter(License.getKey(License.SEED1), License.getVector(License.SEED2), dest);
            cr.WriteLine(key);
            cr.WriteLine(softwareID);
            cr.WriteLine(validation);

            cr.Flush();
            cr.Close();
            new CryptoReader(License.getKey(License.SEED1), License.getVector(License.SEED2), dest).Close();

        }

        /// <summary>
        /// erzeugt einen Schlüssel mit 32 Zufallszahlen aus dem Seed
        /// </summary>
        /// <param name="seed"></param>
        /// <returns></returns>
        private static byte[] getKey(int seed)
        {
            byte[] array = new byte[32];
            Random rnd = new Random(seed);
            for (byte i = 1; i <= array.Length; ++i)
            {
                array[i - 1] = (byte)rnd.Next(255);
            }
            return array;
        }

        /// <summary>
        /// erzeugt einen Vektor mit 16 Zufallszahlen aus dem Seed
        /// </summary>
        /// <param name="seed"></param>
        /// <returns></returns>
        private static byte[] getVector(int seed)
        {
            byte[] array = new byte[16];
            Random rnd = new Random(seed);
            for (byte i = 1; i <= array.Length; ++i)
            {
                array[i - 1] = (byte)rnd.Next(255);
            }
            return array;
        }

        /// <summary>
        /// Decrypts a license file into its four lines in write order; Valid is false when opening
        /// or reading throws.
        /// </summary>
        private class LicenseFile
        {
            public readonly string Key;
            public readonly string License;
            public readonly string ID;
            public readonly string ActivationDate;
            public readonly bool Valid;

            public LicenseFile(string file)
            {
                AReader reader = null;
                try
                {
                    reader = new CryptoReader(LicenseNS.License.getKey(LicenseNS.License.SEED1), LicenseNS.License.getVector(LicenseNS.License.SEED2), file);
                    Key = reader.ReadLine();
                    License = reader.ReadLine();
                    ID = reader.ReadLine();
                    ActivationDate = reader.ReadLine();
                    Valid = true;
                }
                catch
                {
                    Valid = false;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }
            }

            public string LicenseInfo
            {
                get
                {
                    // Joins only the first three lines, leaving out the activation timestamp, in
                    // the "serial-license-id" form that checkLicense splits.
                    return Key + "-" + License + "-" + ID;
                }
            }
        }
    }
}
