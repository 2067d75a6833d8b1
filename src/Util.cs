/*
 * Helpers for reading registration service addresses from the app settings, for formatting and
 * parsing timestamps in one fixed culture-independent format, and for reading a drive's volume
 * serial number through WMI.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Management;

namespace EnvironmentVariables
{
    public static class Util
    {
        /// <summary>
        /// 24-hour time to whole seconds: milliseconds are lost in a round trip through these two
        /// methods.
        /// </summary>
        private const string TIMESTAMPFORMAT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Adressen des Registrierungsdienstes aus der Einstellung "RegServiceIPS" (durch ';' getrennt)
        /// </summary>
        public static string[] getAvailableRegServiceIPS()
        {
            // A missing setting gives an empty array, and empty entries are dropped, so 'a;;b;'
            // gives two addresses.
            string ips = ConfigurationManager.AppSettings["RegServiceIPS"] ?? "";
            return ips.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string getTimeStampString()
        {
            return getTimeStampString(DateTime.Now);
        }

        public static string getTimeStampString(DateTime dateTime)
        {
            return dateTime.ToString(TIMESTAMPFORMAT, CultureInfo.InvariantCulture);
        }

        public static DateTime parseDateTimeStampString(string timeStamp)
        {
            // Throws FormatException for text that is not exactly in the format.
            return DateTime.ParseExact(timeStamp, TIMESTAMPFORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Seriennummer des Laufwerks
        /// </summary>
        public static string getDriveID(char driveLetter)
        {
            // For drive C the path is win32_logicaldisk.deviceid="C:"; Get throws if no such disk
            // is found.
            var disk = new ManagementObject("win32_logicaldisk.deviceid=\"" + driveLetter + ":\"");
            disk.Get();
            return disk["VolumeSerialNumber"].ToString();
        }
    }
}
