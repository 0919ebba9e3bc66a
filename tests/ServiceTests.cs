/*
 * Tests the service's start-up: default and configured settings as printed, image unpacking,
 * creation of the eSIM discovery key depending on the host's version and build, and advising and
 * unadvising of event sinks across stop and start. Each test first sets the registry through
 * Service.Settings or Service.Host, then starts a Service inside a using block and checks its
 * output, the event log or the registry.
 */
using System;
using System.IO;
using System.IO.Compression;
using MbnApi;
using Xunit;

public class ServiceTests
{
    /// <summary>
    /// Wrapping expected lines in newlines matches whole lines, so "prefUsbcomp = " with nothing
    /// after it matches only an empty value.
    /// </summary>
    static readonly string NL = Environment.NewLine;

    [Fact]
    public void StartWithoutSettingsUsesTheDefaults()
    {
        Service.Settings(null);
        using (var service = new Service())
        {
            string output = service.Start();
            // With no ImgLocation setting, the detect folder is expected to be the images folder
            // under the test's base directory.
            Assert.Contains("detectFolder before: " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images") + NL, output);
            foreach (string line in new[] { "preferredVer = ", "allowDowngrade = True", "prefUsbcomp = 1010", "prefGpsAnt = 0",
                                            "allowOemPriUpgrade = 1", "autoSimMatched = True", "FwUpdated = AUTO", "regSkuId = ", "efsUpdated = False" })
                Assert.Contains(NL + line + NL, output);
            Assert.Contains("Firmware update type is AUTO", Service.EventLogText());
        }
    }

    [Fact]
    public void StartReadsTheSettingsAndUnpacksTheImages()
    {
        string images = Path.Combine(Service.Root, "images");
        Directory.CreateDirectory(images);
        // A stale modem.fwi must be overwritten by the archive's entry, and the nested pri entry
        // must land in a subfolder.
        File.WriteAllText(Path.Combine(images, "modem.fwi"), "old");
        using (ZipArchive zip = ZipFile.Open(Path.Combine(images, "images.zip"), ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("modem.fwi").Open())) writer.Write("new");
            using (var writer = new StreamWriter(zip.CreateEntry("pri/carrier.mbn").Open())) writer.Write("pri");
        }
        // The values mix ints and strings on purpose. AutoSimMatched 0 should read as False,
        // EFS_Updated 1 as True, and SkuId "A,B" should print as "A, B".
        Service.Settings(("AutoSimMatched", 0), ("FWUpdate", "MANUAL"), ("ImgLocation", images), ("Carrier1", "11.111.111"),
                         ("DownGrade", 0), ("USBComp", "9025"), ("GNSSAntenna", 2), ("OEMPriUpgrade", "0"), ("SkuId", "A,B"), ("EFS_Updated", 1));
        using (var service = new Service())
        {
            string output = service.Start();
            foreach (string line in new[] { "preferredVer = 11.111.111", "allowDowngrade = False", "prefUsbcomp = 9025", "prefGpsAnt = 2",
                                            "allowOemPriUpgrade = 0", "autoSimMatched = False", "FwUpdated = MANUAL", "regSkuId = A, B", "efsUpdated = True" })
                Assert.Contains(NL + line + NL, output);
            Assert.Equal("new", File.ReadAllText(Path.Combine(images, "modem.fwi")));
            Assert.Equal("pri", File.ReadAllText(Path.Combine(images, "pri", "carrier.mbn")));
            Assert.Contains("Firmware update type is MANUAL", Service.EventLogText());
        }
    }

    [Fact]
    public void SettingsRules()
    {
        // The ADB bit drops the preferred USB composition; an empty one falls back to 1010.
        Service.Settings(("USBComp", "1110"), ("AutoSimMatched", 2));
        using (var service = new Service())
        {
            string output = service.Start();
            Assert.Contains("contains ADB enabled bit mask", output);
            Assert.Contains(NL + "prefUsbcomp = " + NL, output);
            Assert.Contains(NL + "autoSimMatched = False" + NL, output);
        }
        Service.Settings(("USBComp", ""));
        using (var service = new Service())
            Assert.Contains(NL + "prefUsbcomp = 1010" + NL, service.Start());
    }

    [Fact]
    public void ExistingESimKeyIsCheckedAndStays()
    {
        Service.Settings(null);
        // Build 22631 with UBR 3296 qualifies, so the first start writes the key and the second
        // start finds it.
        Service.Host("23H2", "22631", 3296);
        using (var service = new Service())
            Assert.Contains("Write registry key.", service.Start());
        Assert.True(Service.KeyExists(Service.LpadsKey));

        using (var service = new Service())
            Assert.Contains("The registry key exists.", service.Start());
        Assert.True(Service.KeyExists(Service.LpadsKey));
        // The log sits in the base directory, not the temporary root, so it keeps text from
        // earlier runs too.
        Assert.Contains("Error during check/delete", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrivaLor.log")));
    }

    [Theory]
    [InlineData("23H2", "22631", 3297, true)]
    [InlineData("23H2", "22631", 3295, false)]
    [InlineData("23H2", "22621", 9999, false)]
    [InlineData("25H2", "26100", 9999, false)]
    [InlineData("25H2", "26200", 1, true)]
    [InlineData("23H2", "22631", null, false)]
    public void ESimKeyRules(string displayVersion, string currentBuild, int? ubr, bool created)
    {
        Service.Settings(null);
        Service.Host(displayVersion, currentBuild, ubr);
        using (var service = new Service())
            service.Start();
        // Per the rows, build 22631 creates the key at UBR 3297 but not at 3295 or with no UBR,
        // and build 26200 creates it even at UBR 1. Builds 22621 and 26100 do not create it, even
        // at UBR 9999.
        Assert.Equal(created, Service.KeyExists(Service.LpadsKey));
    }

    [Fact]
    public void StopUnadvisesAndStartAdvisesFreshSinks()
    {
        Service.Settings(null);
        // The counts are taken before the start, so sinks that are already advised do not affect
        // the checks.
        int managers = Service.Sinks<IMbnInterfaceManagerEvents>().Count;
        int interfaces = Service.Sinks<IMbnInterfaceEvents>().Count;
        using (var service = new Service())
        {
            service.Start();
            var first = Service.Sinks<IMbnInterfaceEvents>();
            Assert.Equal(managers + 1, Service.Sinks<IMbnInterfaceManagerEvents>().Count);
            Assert.Equal(interfaces + 1, first.Count);

            service.Halt();
            Assert.Equal(managers, Service.Sinks<IMbnInterfaceManagerEvents>().Count);
            Assert.Equal(interfaces, Service.Sinks<IMbnInterfaceEvents>().Count);

            service.Start();
            Assert.Equal(managers + 1, Service.Sinks<IMbnInterfaceManagerEvents>().Count);
            // The fresh sink is expected at index interfaces, after the earlier ones, and it must
            // not be a sink from the first start.
            Assert.DoesNotContain(Service.Sinks<IMbnInterfaceEvents>()[interfaces], first);
        }
    }
}
