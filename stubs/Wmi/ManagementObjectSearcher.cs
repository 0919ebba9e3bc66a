// Stand-in for WMI (System.Management), which Mono does not have: it answers the detector's
// query for the machine's PnP devices from the text file that the PNP_ENTITIES environment
// variable names. One device is a block of Name=Value lines; blocks are parted by a blank line.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        internal readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public object this[string propertyName]
        {
            get { return properties.TryGetValue(propertyName, out string value) ? value : null; }
        }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(string scope, string query)
        {
        }

        public IEnumerable<ManagementObject> Get()
        {
            var devices = new List<ManagementObject>();
            string file = Environment.GetEnvironmentVariable("PNP_ENTITIES");
            if (string.IsNullOrEmpty(file))
                return devices;

            ManagementObject device = null;
            foreach (string line in File.ReadAllLines(file))
            {
                int separator = line.IndexOf('=');
                if (separator < 0)
                {
                    device = null;
                    continue;
                }
                if (device == null)
                {
                    device = new ManagementObject();
                    devices.Add(device);
                }
                device.properties[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            return devices;
        }
    }
}
