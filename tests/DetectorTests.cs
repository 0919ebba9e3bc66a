/*
 * Runs the built detector under mono in a new temporary folder that holds a device list. Each test
 * checks what the detector printed, what detect_result.txt holds afterwards, and that it exited
 * with code 0. The cases cover the modem ID winning over other devices, the fallback keeping the
 * last qualifying Net device, and the devices the fallback passes over.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class DetectorTests
{
    /// <summary>
    /// The ID has suffixes after the vendor and device prefix, so this test exercises the
    /// detector's prefix match.
    /// </summary>
    const string Modem = "PCI\\VEN_14C0&DEV_4D75&SUBSYS_00000000&REV_00\\4&1&0&00E8";
    /// <summary>
    /// Its PNPClass is not Net, so the fallback scan always passes this device over.
    /// </summary>
    const string Storage = "DeviceID=PCI\\VEN_144D&DEV_A80A\\1\nPNPClass=SCSIAdapter\nManufacturer=Samsung\nDescription=NVMe Controller\n";

    // Runs the detector as its users do, in a folder of its own, and returns what it printed and
    // what detect_result.txt holds (null when it wasn't written).
    static (string output, string result) Detect(string devices, string previousResult = null)
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        // Blocks joined with an extra line feed leave a blank line between them, which the device
        // reader takes as the end of one device.
        File.WriteAllText(Path.Combine(folder, "devices.txt"), devices.Replace("\n", Environment.NewLine));
        if (previousResult != null)
            File.WriteAllText(Path.Combine(folder, "detect_result.txt"), previousResult);

        var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DW5933e_detector.exe"))
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        // The relative name resolves against WorkingDirectory, which is the temporary folder.
        start.EnvironmentVariables["PNP_ENTITIES"] = "devices.txt";
        using (Process process = Process.Start(start))
        {
            // Output is read to the end before WaitForExit, so a full pipe buffer cannot block the
            // child process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            string file = Path.Combine(folder, "detect_result.txt");
            return (output, File.Exists(file) ? File.ReadAllText(file).Trim() : null);
        }
    }

    static string Net(string id, string manufacturer, string description)
    {
        return $"DeviceID={id}\nPNPClass=Net\nManufacturer={manufacturer}\nDescription={description}\n";
    }

    [Fact]
    public void ModemAmongOtherDevicesIsWritten()
    {
        // USB\A would qualify in the fallback and comes first, yet the modem is written. The modem
        // scan covers every device before the fallback runs.
        var (_, result) = Detect(Storage + "\n" + Net("USB\\A", "Acme", "Modem") + "\n" +
                                 Net(Modem, "Vendor", "Cellular Modem"));
        Assert.Equal(Modem, result);
    }

    [Fact]
    public void WithoutModemTheLastQualifyingNetDeviceIsWritten()
    {
        // Both USB devices qualify and both are printed, but every write replaces the file, so
        // only the last one, USB\B, remains.
        var (output, result) = Detect(Net("USB\\A", "Acme", "Mobile Broadband") + "\n" + Storage + "\n" +
                                      Net("USB\\B", "Other", "Cellular Adapter"));
        Assert.Contains("DeviceID: USB\\A", output);
        Assert.Contains("Description: Mobile Broadband", output);
        Assert.Equal("USB\\B", result);
    }

    [Fact]
    public void FallbackPassesOverMicrosoftWirelessEthernetAndIncompleteDevices()
    {
        // Each line after USB\A hits one exclusion in turn: Microsoft as manufacturer, "WI-FI"
        // containing "wi" ignoring case, "EtherNet" containing "ether", and PCI\E having no
        // Description.
        var (output, result) = Detect(Net("USB\\A", "Acme", "Modem") + "\n" +
                                      Net("SWD\\B", "Microsoft", "WAN Miniport") + "\n" +
                                      Net("PCI\\C", "Intel", "Intel(R) WI-FI 6") + "\n" +
                                      Net("PCI\\D", "Realtek", "Realtek PCIe GbE EtherNet") + "\n" +
                                      "DeviceID=PCI\\E\nPNPClass=Net\nManufacturer=Acme\n");
        Assert.Equal("USB\\A", result);
        // The Microsoft device fails before the print step, so its ID never reaches the output.
        Assert.DoesNotContain("SWD\\B", output);

        // Nothing qualifies: an earlier result stays as it was.
        Assert.Equal("earlier", Detect(Net("SWD\\B", "Microsoft", "Modem") + "\n" + Storage, "earlier").result);
    }
}
