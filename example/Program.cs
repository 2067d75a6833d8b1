/*
 * Turns the command line into License settings plus one command word, runs the matching License
 * call and prints what it returns. Option and Remove take the options out of words first, so the
 * command and its argument are simply the first two words left; with no words left the command is
 * check. The License is built before the switch, so every command, even one that only calls a
 * static member, constructs it with the parsed ID, file, version and trial flag.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LicenseNS;

namespace Example
{
    using License = LicenseNS.License;

    /// <summary>
    /// Calls License once per command word:
    /// [--id ID] [--file PATH] [--version NR] [--trial] check [--server] | register SERIAL | regfile KEY DEST |
    /// deactivate DEST | activate KEY | days | trial NAME | precheck KEY | duration KEY
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // A list, so options can be cut out as they are found.
            var words = new List<string>(args);
            string softwareID = Option(words, "--id", "ExampleSoftware");
            string licensePath = Option(words, "--file", "license.lic");
            string versionNr = Option(words, "--version", "1.0");
            // Remove both reports whether the flag was given and strips it, so the flag cannot be
            // taken for the command.
            bool isTrial = words.Remove("--trial");
            bool withServer = words.Remove("--server");

            var license = new License(softwareID, licensePath, versionNr, isTrial);
            // Example: 'register ABC --id X' is reduced to 'register ABC' by Option, so command is
            // register and arg is ABC.
            string command = words.Count > 0 ? words[0] : "check";
            string arg = words.Count > 1 ? words[1] : null;
            // A command word that no case matches prints nothing.
            switch (command)
            {
                case "check":
                    Console.WriteLine("checkLicense: " + license.checkLicense(withServer) + ", key: " + license.getLicenseKey());
                    break;
                case "register":
                    try
                    {
                        string licenseInfo;
                        Console.WriteLine("register: " + license.register(arg, softwareID, out licenseInfo) + ", licence info: " + licenseInfo);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("register threw: " + e.GetType().Name + ": " + e.Message);
                    }
                    break;
                case "regfile":
                    // The destination is the third word left, so regfile needs both KEY and DEST.
                    License.createRegistrationFile(arg, softwareID, words[2]);
                    Console.WriteLine("registration file written: " + words[2]);
                    break;
                case "deactivate":
                    Console.WriteLine("DeactivateLicenseAndSafeReceipt: " + license.DeactivateLicenseAndSafeReceipt(arg));
                    break;
                case "activate":
                    Console.WriteLine("IsValidLicense: " + license.IsValidLicense(arg) + ", getUpdateEndDate: " + license.getUpdateEndDate(arg));
                    Thread.Sleep(3000); // setExpirationDate is sent in the background
                    break;
                case "days":
                    Console.WriteLine("getDaysLeft: " + license.getDaysLeft() + ", getActivationDate: " + license.getActivationDate());
                    Console.WriteLine("IsPerpetual: " + license.IsPerpetual + ", IsExpiredPerpetual: " + license.IsExpiredPerpetual);
                    break;
                case "trial":
                    License.CHECK_LICENSE_EXPIRATION = true;
                    TrialForm.ISTRIAL = true;
                    Console.WriteLine("ShowTrialMessage: " + license.ShowTrialMessage(arg));
                    break;
                case "precheck":
                    Console.WriteLine("precheckKey: " + License.precheckKey(arg));
                    break;
                case "duration":
                    License.DynamicTrialDuration(arg);
                    Console.WriteLine("TOTAL_DAYS_OF_TRIAL: " + License.TOTAL_DAYS_OF_TRIAL);
                    break;
            }
        }

        /// <summary>
        /// Returns the word after name and removes both words from the list. If name is missing, or
        /// is the last word and so has no value, the default comes back and words is untouched:
        /// with 'check --file' the path stays license.lic and '--file' remains as a spare word.
        /// </summary>
        private static string Option(List<string> words, string name, string defaultValue)
        {
            int i = words.IndexOf(name);
            if (i < 0 || i + 1 >= words.Count)
                return defaultValue;
            string value = words[i + 1];
            words.RemoveRange(i, 2);
            return value;
        }
    }
}
