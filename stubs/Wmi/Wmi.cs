// Stand-in for Windows WMI (System.Management), which Mono does not implement.
// It answers only the classes License.cs asks for, from this machine's own files, read on every call:
// Win32_Processor from /proc/cpuinfo, Win32_LogicalDisk (the system drive C:) from /etc/machine-id,
// Win32_NetworkAdapterConfiguration from /sys/class/net, Win32_BaseBoard from /sys/class/dmi/id/board_serial.
// What the machine lacks throws, as WMI does.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly string path;
        private Dictionary<string, object> properties;

        /// <param name="path">class.key="value", f.e. win32_logicaldisk.deviceid="C:"</param>
        public ManagementObject(string path)
        {
            this.path = path;
        }

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public void Get()
        {
            Match match = Regex.Match(path, "^(\\w+)\\.(\\w+)=\"(.*)\"$");
            string key = match.Groups[2].Value;
            string value = match.Groups[3].Value;
            ManagementObject found = Wmi.Instances(match.Groups[1].Value)
                .FirstOrDefault(o => value.Equals(o[key] as string, StringComparison.OrdinalIgnoreCase));
            // A missing object here, like a missing property in the indexer below, throws
            // ArgumentException in this stub, whereas System.Management throws
            // ManagementException.
            if (found == null)
                throw new ArgumentException("no such WMI object: " + path);
            properties = found.properties;
        }

        public object this[string propertyName]
        {
            get
            {
                var entry = properties.FirstOrDefault(p => p.Key.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
                if (entry.Key == null)
                    throw new ArgumentException("no such WMI property: " + propertyName);
                return entry.Value;
            }
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementClass
    {
        private readonly string className;

        public ManagementClass(string className)
        {
            this.className = className;
        }

        public ManagementObjectCollection GetInstances()
        {
            return Wmi.Instances(className);
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string query;

        /// <param name="query">SELECT ... FROM class</param>
        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only the class after FROM is used: the selected properties and any WHERE clause are
            // ignored, so all instances come back with all their properties, unlike WMI, which
            // filters them.
            return Wmi.Instances(Regex.Match(query, "FROM\\s+(\\w+)", RegexOptions.IgnoreCase).Groups[1].Value);
        }
    }

    internal static class Wmi
    {
        internal static ManagementObjectCollection Instances(string className)
        {
            var result = new ManagementObjectCollection();
            switch (className.ToLowerInvariant())
            {
                case "win32_processor":
                    result.Add(Instance("ProcessorId", ProcessorId()));
                    break;
                case "win32_logicaldisk":
                    // This stub has a single logical disk, C:, on any machine, and its serial is
                    // the first eight characters of the machine ID, not a volume serial.
                    string serial = File.ReadAllText("/etc/machine-id").Trim().Substring(0, 8).ToUpperInvariant();
                    result.Add(new ManagementObject(new Dictionary<string, object> { { "DeviceID", "C:" }, { "VolumeSerialNumber", serial } }));
                    break;
                case "win32_networkadapterconfiguration":
                    foreach (string dir in Directory.GetDirectories("/sys/class/net").Where(d => Path.GetFileName(d) != "lo"))
                        result.Add(Instance("MacAddress", File.ReadAllText(Path.Combine(dir, "address")).Trim().ToUpperInvariant()));
                    break;
                case "win32_baseboard":
                    result.Add(Instance("SerialNumber", File.ReadAllText("/sys/class/dmi/id/board_serial").Trim()));
                    break;
                default:
                    throw new ArgumentException("no such WMI class: " + className);
            }
            return result;
        }

        /// <summary>
        /// vendor, family, model and stepping of the first processor
        /// </summary>
        private static string ProcessorId()
        {
            string[] keys = { "vendor_id", "cpu family", "model", "stepping" };
            var values = File.ReadLines("/proc/cpuinfo")
                .TakeWhile(line => line.Trim().Length > 0)
                .Select(line => line.Split(new[] { ':' }, 2))
                .Where(pair => pair.Length == 2 && keys.Contains(pair[0].Trim()))
                .Select(pair => pair[1].Trim())
                .ToList();
            if (values.Count == 0)
                throw new InvalidOperationException("no processor data in /proc/cpuinfo");
            return string.Concat(values).Replace(" ", "");
        }

        private static ManagementObject Instance(string property, object value)
        {
            return new ManagementObject(new Dictionary<string, object> { { property, value } });
        }
    }
}
