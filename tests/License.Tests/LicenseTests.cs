/*
 * xUnit tests that drive License through its public members and, by reflection, some private ones,
 * against the RegistrationServer started in this process, which refuses every serial and prints
 * each call to the console. The static constructor captures the console and starts that server
 * once, and WaitForServer then searches the captured text for expected calls. Each test instance
 * gets its own temp folder and software ID, and Dispose puts back the License statics, since tests
 * run one at a time in one process. Encrypted files are written and read back with CryptoWriter
 * and CryptoReader, using the key and vector License computes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CryptoStream_NS;
using EnvironmentVariables;
using LicenseNS;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicenseTests
{
    using License = LicenseNS.License;

    /// <summary>
    /// Each test makes its own software ID and keys, since the registry lasts between runs.
    /// </summary>
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// Shared by all tests: every console line, including the server's printed calls, lands
        /// here.
        /// </summary>
        private static readonly StringWriter serverOutput = new StringWriter();

        static LicenseTests()
        {
            // Synchronized because service calls print from other threads while tests read the
            // text.
            Console.SetOut(TextWriter.Synchronized(serverOutput));
            // Started once, on first use of the class, at the first RegServiceIPS address; an
            // empty setting makes the index throw.
            RegistrationServer.RegistrationService.Start(Util.getAvailableRegServiceIPS()[0]);
        }

        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own folder and licence file.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string softwareID = "SW" + Guid.NewGuid().ToString("N");
        private readonly string licenseFile;

        public LicenseTests()
        {
            Directory.CreateDirectory(dir);
            licenseFile = Path.Combine(dir, "license.lic");
        }

        public void Dispose()
        {
            // Resets the expiration check, trial length, trial flag and Instance so that one
            // test's static settings cannot leak into the next.
            License.CHECK_LICENSE_EXPIRATION = false;
            License.TOTAL_DAYS_OF_TRIAL = 30;
            TrialForm.ISTRIAL = false;
            License.Instance = null;
            // The recursive delete also removes receipts and registration files a test wrote here.
            Directory.Delete(dir, true);
        }

        private static string NewKey(string suffix = "")
        {
            // Uppercase hex after 'K' keeps keys to letters and digits; the suffix appends fields
            // such as 'LD0100' that the trial and update-date tests use.
            return "K" + Guid.NewGuid().ToString("N").ToUpperInvariant() + suffix;
        }

        private License NewLicense()
        {
            return new License(softwareID, licenseFile, "1.0", false);
        }

        /// <summary>
        /// The method is always looked up on License, whatever the target is; exceptions thrown
        /// inside it arrive wrapped in TargetInvocationException.
        /// </summary>
        private static T CallPrivate<T>(object target, string name, params object[] args)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            return (T)typeof(License).GetMethod(name, flags).Invoke(target, args);
        }

        /// <summary>
        /// These give the key and vector used for licence files, which the update-date test relies
        /// on when it writes a licence file that License must read.
        /// </summary>
        private static byte[] FileKey => CallPrivate<byte[]>(null, "getKey", License.SEED1);
        private static byte[] FileVector => CallPrivate<byte[]>(null, "getVector", License.SEED2);

        private static List<string> ReadEncrypted(string path)
        {
            var lines = new List<string>();
            var reader = new CryptoReader(FileKey, FileVector, path);
            for (string line; (line = reader.ReadLine()) != null;)
                lines.Add(line);
            reader.Close();
            return lines;
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms, about ten seconds, since calls can reach the server
        /// from background work; the last check gives the result.
        /// </summary>
        private static bool WaitForServer(string call)
        {
            for (int i = 0; i < 100 && !serverOutput.ToString().Contains(call); i++)
                Thread.Sleep(100);
            return serverOutput.ToString().Contains(call);
        }

        [Fact]
        public void CheckLicense_MissingGarbageAndRegistrationFile()
        {
            License license = NewLicense();
            Assert.Equal(LicenseResult.MISSING_FILE, license.checkLicense());

            // Random bytes that cannot be read back are still expected to give MISSING_FILE, not
            // WRONG.
            var bytes = new byte[256];
            new Random().NextBytes(bytes);
            File.WriteAllBytes(licenseFile, bytes);
            Assert.Equal(LicenseResult.MISSING_FILE, license.checkLicense());

            // A readable registration file in place of the licence is expected to give WRONG and
            // no key.
            License.createRegistrationFile(NewKey(), softwareID, licenseFile);
            Assert.Equal(LicenseResult.WRONG, license.checkLicense());
            Assert.Null(license.getLicenseKey());
        }

        [Fact]
        public void Register_RefusedByServer_WritesNoFile()
        {
            string licenseInfo;
            string serial = NewKey();
            // The server returns REFUSED to every registerNew, so register must give false and a
            // null licenseInfo and write no file, while the server still logs the call.
            Assert.False(NewLicense().register(serial, softwareID, out licenseInfo));
            Assert.Null(licenseInfo);
            Assert.True(WaitForServer("registerNew(" + serial + ", " + softwareID));
            Assert.False(File.Exists(licenseFile));
        }

        [Fact]
        public void IsValidLicense_NewKey_ValidTwiceAndExpirationSent()
        {
            License license = NewLicense();
            string key = NewKey();
            Assert.True(license.IsValidLicense(key));
            // A second check of the same key, now recorded, must pass as well.
            Assert.True(license.IsValidLicense(key));
            // The server must log the key, the software ID and the date TOTAL_DAYS_OF_TRIAL days
            // from now in yyyy-MM-dd, so with 30 trial days that is 30 days ahead.
            string date = DateTime.Now.AddDays(License.TOTAL_DAYS_OF_TRIAL).ToString("yyyy-MM-dd");
            Assert.True(WaitForServer("setExpirationDate(" + key + ", " + softwareID + ", " + date + ")"));
        }

        [Fact]
        public void IsValidLicense_ChangedActivationDate_IsFalse()
        {
            License license = NewLicense();
            string key = NewKey();
            Assert.True(license.IsValidLicense(key));
            // The HKCU entry named by the private getSubKey holds the activation time under
            // 'Registered'; moving it 100 days ahead must make the same key fail.
            using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(CallPrivate<string>(license, "getSubKey", key), true))
                entry.SetValue("Registered", Util.getTimeStampString(DateTime.Now.AddDays(100)));
            Assert.False(license.IsValidLicense(key));
        }

        [Fact]
        public void TrialDays_DefaultAndDynamicDuration()
        {
            License license = NewLicense();
            // With no licence, the days left equal the whole trial length.
            Assert.Equal(License.TOTAL_DAYS_OF_TRIAL, license.getDaysLeft());

            // 'LD0100' sets 100 trial days; 'LD01', with two digits instead of four, must leave
            // the length unchanged, as the days-left check shows.
            License.DynamicTrialDuration(NewKey("LD0100"));
            Assert.Equal(100, License.TOTAL_DAYS_OF_TRIAL);
            License.DynamicTrialDuration(NewKey("LD01"));
            Assert.Equal(100, license.getDaysLeft());
        }

        [Fact]
        public void ShowTrialMessage_DialogOnlyForTrialWithExpirationCheck()
        {
            License license = NewLicense();
            // With the two flags unset, OK is expected at once; no handler is attached yet to
            // close a dialog.
            Assert.Equal(DialogResult.OK, license.ShowTrialMessage("Example"));

            License.CHECK_LICENSE_EXPIRATION = true;
            TrialForm.ISTRIAL = true;
            string shown = null;
            // The dialog runs its own message loop, which raises Idle, so the form is found and
            // closed from there; closing a modal form this way yields Cancel.
            EventHandler close = (sender, e) =>
            {
                Form form = Application.OpenForms.OfType<TrialForm>().FirstOrDefault();
                if (form != null)
                {
                    shown = form.Text;
                    form.Close();
                }
            };
            Application.Idle += close;
            try
            {
                Assert.Equal(DialogResult.Cancel, license.ShowTrialMessage("Example"));
            }
            finally
            {
                // Removed in finally so that the handler cannot close forms in later tests.
                Application.Idle -= close;
            }
            Assert.Equal("Example", shown);
        }

        [Fact]
        public void Deactivate_WritesReceiptAndDeletesLicenseFile()
        {
            // Any content will do; the test checks only that the file is deleted and a receipt is
            // written.
            File.WriteAllText(licenseFile, "licence");
            License license = NewLicense();
            string receipt = Path.Combine(dir, "receipt.bin");
            Assert.True(license.DeactivateLicenseAndSafeReceipt(receipt));
            // The receipt's first decrypted line must read 'License Deactivation'.
            Assert.Equal("License Deactivation", ReadEncrypted(receipt)[0]);
            Assert.False(File.Exists(licenseFile));
        }

        [Fact]
        public void CreateRegistrationFile_HoldsKeySoftwareAndValidation()
        {
            string key = NewKey();
            string file = Path.Combine(dir, "registration.bin");
            License.createRegistrationFile(key, softwareID, file);
            List<string> lines = ReadEncrypted(file);

            // the validation is the encrypted software/hardware ID that register sends
            string licenseInfo;
            NewLicense().register(key, softwareID, out licenseInfo);
            // The third line of the file must match the ID that register sends, as logged by the
            // server; register's refused result is ignored here.
            Assert.True(WaitForServer("registerNew(" + key + ", " + softwareID + ", " + lines[2] + ", 1.0, False)"));
            Assert.Equal(new[] { key, softwareID }, lines.Take(2));
        }

        [Fact]
        public void PrecheckKey_OnlyLettersAndDigits()
        {
            // Only letters and digits pass; a hyphen or a space fails.
            Assert.True(License.precheckKey("AZaz09"));
            Assert.False(License.precheckKey("AB-12"));
            Assert.False(License.precheckKey("AB 12"));
        }

        [Fact]
        public void GetUpdateEndDate_DateDurationNoneAndLicenseFileActivation()
        {
            License license = NewLicense();
            // 'UD' with eight digits gives that calendar date; a key without 'UD' gives null.
            Assert.Equal(new DateTime(2027, 3, 31), license.getUpdateEndDate(NewKey("UD20270331LD0100")));
            Assert.Null(license.getUpdateEndDate(NewKey("LD0100")));

            // 'UD0010' counts 10 days from activation: after IsValidLicense records it, the end
            // date minus 10 days, cut to whole seconds, must be within a minute of now.
            string key = NewKey("UD0010LD0100");
            Assert.True(license.IsValidLicense(key));
            DateTime activation = Util.parseDateTimeStampString(Util.getTimeStampString(license.getUpdateEndDate(key).Value.AddDays(-10)));
            Assert.True((DateTime.Now - activation).TotalMinutes < 1);

            string fileKey = NewKey("UD0010LD0100");
            // A licence file holding the key, 'LICENSE', 'ID' and an activation timestamp; the
            // expected end date is that timestamp plus 10 days, so it must come from the file.
            var writer = new CryptoWriter(FileKey, FileVector, licenseFile);
            foreach (string line in new[] { fileKey, "LICENSE", "ID", "2020-01-02 03:04:05" })
                writer.WriteLine(line);
            writer.Close();
            Assert.Equal(new DateTime(2020, 1, 12, 3, 4, 5), NewLicense().getUpdateEndDate(fileKey));
        }

        [Fact]
        public void TimeStamp_MinValueReadBack()
        {
            // MinValue has no fraction of a second to lose, so formatting and parsing must give it
            // back unchanged.
            Assert.Equal(DateTime.MinValue, Util.parseDateTimeStampString(Util.getTimeStampString(DateTime.MinValue)));
        }
    }
}
