/*
 * Looks for a particular network device through WMI's Win32_PnPEntity list and records its device
 * ID in detect_result.txt. A first pass takes the first device whose ID begins with either PCI
 * prefix constant. If none matches, a second pass picks network-class devices from non-Microsoft
 * manufacturers whose description mentions neither "wi" nor "ether". Both paths return exit code
 * 0, whether or not anything was found.
 */
using System;
using System.Management;

namespace DW5933e_detector
{
    class Program
    {
        const string fuse_pid_string = "PCI\\VEN_14C0&DEV_4D75";
        const string nonfuse_pid_string = "PCI\\VEN_14C3&DEV_4D75";

        static int Main(string[] args)
        {
            // This culture is used only for the case-insensitive substring checks in the second
            // pass.
            var esES = new System.Globalization.CultureInfo("es-ES", false);
            var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");
            // The first pass stops at the first match, so at most one ID is written here.
            foreach (ManagementObject device in searcher.Get())
            {
                if (device["DeviceID"].ToString().StartsWith(fuse_pid_string) || device["DeviceID"].ToString().StartsWith(nonfuse_pid_string))
                {
                    writeResultFile(device["DeviceID"].ToString());
                    return 0;
                }
            }

            // The fallback pass calls searcher.Get() again, which runs the query a second time.
            foreach (System.Management.ManagementObject queryObj in searcher.Get())
            {
                if (queryObj["PNPClass"] != null)
                {
                    var PNPClass = queryObj["PNPClass"].ToString();
                    if (PNPClass.Length > 0 && PNPClass.StartsWith("Net")) {
                        if (queryObj["Manufacturer"] != null)
                        {
                            var Manufacturer = queryObj["Manufacturer"].ToString();
                            if (Manufacturer.Length > 0 && !Manufacturer.StartsWith("Microsoft"))
                            {
                                if (queryObj["Description"] != null)
                                {
                                    var Description = queryObj["Description"].ToString();
                                    // This rejects any description containing "wi" or "ether" in
                                    // any letter case. For example, "Ethernet Controller" is
                                    // skipped.
                                    if (esES.CompareInfo.IndexOf(Description, "wi", System.Globalization.CompareOptions.IgnoreCase) == -1 && esES.CompareInfo.IndexOf(Description, "ether", System.Globalization.CompareOptions.IgnoreCase) == -1)
                                    {
                                        Console.WriteLine("DeviceID: {0}", queryObj["DeviceID"]);
                                        Console.WriteLine("Description: {0}", queryObj["Description"]);
                                        // Each match rewrites the file, so only the last matching
                                        // device's ID is left in it.
                                        writeResultFile(queryObj["DeviceID"].ToString());
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return 0;
        }
        static void writeResultFile(string result)
        {
            // A relative path resolves against the current working directory, and an existing file
            // there is overwritten.
            System.IO.StreamWriter file = new System.IO.StreamWriter("detect_result.txt");
            file.WriteLine(result);
            file.Close();
        }
    }
}
