/*
 * Tests how the service reports the modem's carrier and firmware versions, logs modem events, and
 * decides whether a firmware update is due. Each test writes the settings key through
 * Service.Settings, starts a Service inside a using block, and checks the console text returned by
 * Start or by Service.Capture. Events are raised by calling the advised sinks that Service.Sinks
 * returns. Decide starts the service with no settings key, writes the settings afterwards, and
 * then fires a ready-state change, so the decision uses values read at that later point.
 */
using System;
using MbnApi;
using Xunit;

public class MbnTests
{
    [Fact]
    public void CarrierIsTheModemsHomeProvider()
    {
        // An empty value name writes the key's default value, so the second version is read only
        // when no carrier name is available.
        Service.Settings(("Carrier1", "11.111.111"), ("", "22.222.222"));
        using (var service = new Service())
        {
            string output = service.Start();
            Assert.Contains("currentCarrier = Carrier1", output);
            Assert.Contains("preferredVer = 11.111.111", output);
        }

        // Without a modem there is no carrier, and the key's default value is read.
        Environment.SetEnvironmentVariable("MBN_INTERFACE_ID", null);
        Environment.SetEnvironmentVariable("MBN_HOME_PROVIDER", null);
        // The finally block puts back the interface ID and home provider that the static
        // constructor of Service sets, so later tests still see a modem whose home provider is
        // Carrier1.
        try
        {
            using (var service = new Service())
            {
                string output = service.Start();
                // Matching the newline right after the equals sign shows that the carrier value is
                // empty, not just that it begins with something.
                Assert.Contains("currentCarrier = " + Environment.NewLine, output);
                Assert.Contains("preferredVer = 22.222.222", output);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("MBN_INTERFACE_ID", "0");
            Environment.SetEnvironmentVariable("MBN_HOME_PROVIDER", "Carrier1");
        }
    }

    [Fact]
    public void EventsAreLoggedByTheirHandlers()
    {
        // A missing settings key lets the service start on its defaults, so only the handlers' own
        // output is checked below.
        Service.Settings(null);
        var modem = new MbnModem { InterfaceID = "7", HomeProviderName = "Carrier1", ReadyState = MBN_READY_STATE.MBN_READY_STATE_SIM_NOT_INSERTED };
        using (var service = new Service())
        {
            service.Start();
            string output = Service.Capture(() =>
            {
                // Each loop calls every sink that is advised for that interface, so the service's
                // handlers run as if the events had arrived.
                foreach (var sink in Service.Sinks<IMbnInterfaceManagerEvents>()) { sink.OnInterfaceArrival(modem); sink.OnInterfaceRemoval(modem); }
                foreach (var sink in Service.Sinks<IMbnInterfaceEvents>()) { sink.OnReadyStateChange(modem); sink.OnHomeProviderAvailable(modem); }
                // The second status is passed through unchecked so its high bit fits in an int,
                // and the log is expected to print it as eight hex digits.
                foreach (var sink in Service.Sinks<IMbnConnectionEvents>()) { sink.OnConnectComplete(modem, 1, 0); sink.OnDisconnectComplete(modem, 2, unchecked((int)0x80548210)); }
                foreach (var sink in Service.Sinks<IMbnRegistrationEvents>()) sink.OnRegisterStateChange(modem);
                foreach (var sink in Service.Sinks<IMbnRadioEvents>()) sink.OnRadioStateChange(modem);
            });
            Assert.Contains("OnInterfaceArrival: 7, ready state MBN_READY_STATE_SIM_NOT_INSERTED", output);
            Assert.Contains("OnInterfaceRemoval: 7", output);
            Assert.Contains("OnReadyStateChange: 7, ready state MBN_READY_STATE_SIM_NOT_INSERTED", output);
            // A ready state of SIM not inserted must not lead to the firmware decision, which
            // would print preferredVer.
            Assert.DoesNotContain("preferredVer", output);
            Assert.Contains("OnHomeProviderAvailable: 7, home provider Carrier1", output);
            Assert.Contains("OnConnectComplete: 7, request 1, status 0x00000000", output);
            Assert.Contains("OnDisconnectComplete: 7, request 2, status 0x80548210", output);
            Assert.Contains("OnRegisterStateChange: 7, register state MBN_REGISTER_STATE_HOME", output);
            Assert.Contains("OnRadioStateChange: 7, software radio state MBN_RADIO_ON", output);

            // Register-mode and set-radio-state events have no handler and are dropped.
            Assert.Empty(Service.Capture(() =>
            {
                foreach (var sink in Service.Sinks<IMbnRegistrationEvents>()) sink.OnRegisterModeAvailable(modem);
                foreach (var sink in Service.Sinks<IMbnRadioEvents>()) sink.OnSetSoftwareRadioStateComplete(modem, 3, 0);
            }));
        }
    }

    // The settings are written after the start, so the decision sees them only when it reads them again.
    static string Decide(string firmware, string preferred, int downGrade, string fwUpdate = "AUTO")
    {
        // Only the interface ID and firmware are set, and the firmware string is the version the
        // decision compares against.
        var modem = new MbnModem { InterfaceID = "0", FirmwareInfo = firmware };
        Service.Settings(null);
        using (var service = new Service())
        {
            service.Start();
            Service.Settings(("Carrier1", preferred), ("DownGrade", downGrade), ("FWUpdate", fwUpdate));
            // Sinks returns a List, so ForEach can raise the ready-state change on each
            // interface-events sink while the output is captured.
            return Service.Capture(() => Service.Sinks<IMbnInterfaceEvents>().ForEach(sink => sink.OnReadyStateChange(modem)));
        }
    }

    [Theory]
    [InlineData("11.111.111", "11.111.112", 0, "is newer than firmware 11.111.111. Firmware update is due.")]
    [InlineData("11.111.111", "11.111.111", 1, "is the preferred version. No firmware update.")]
    [InlineData("11.111.112", "11.111.111", 1, "DownGrade is allowed. Firmware update is due.")]
    [InlineData("11.111.112", "11.111.111", 0, "DownGrade is not allowed. No firmware update.")]
    [InlineData("11.111.111", "11.111.11.11", 1, "cannot be compared. No firmware update.")]
    public void InitializedModemLeadsToTheFirmwareDecision(string firmware, string preferred, int downGrade, string decision)
    {
        string output = Decide(firmware, preferred, downGrade);
        Assert.Contains(decision, output);
        // With FWUpdate set to MANUAL, the same ready-state change must produce no text that
        // mentions firmware.
        Assert.DoesNotContain("firmware", Decide(firmware, preferred, downGrade, "MANUAL"));
    }

    [Theory]
    [InlineData("11.111.11.11.111.111.111", "11.111.11.11.111.111.112", -1)]
    [InlineData("11.111.11.12.000.000.000", "11.111.11.11.999.999.999", 1)]
    [InlineData("11.111.11.11", "11_111_11_11", 0)]
    [InlineData("11.111.11.11", "11.111.12.00", -1)]
    [InlineData("81.600.00.30", "82.100.00.00", -1)]
    [InlineData("10.123.456", "10.124.000", -1)]
    [InlineData("1.23.4", "9.99.4", 0)]
    [InlineData("1.23.5", "9.99.4", 1)]
    [InlineData("1.234", "2.000", -1)]
    [InlineData("1_234", "2.000", null)]
    [InlineData("11.111.11.11", "11.111.111", null)]
    [InlineData("1.2345", "1.234", null)]
    public void VersionCompareRules(string firmware, string preferred, int? result)
    {
        // A null result maps to "cannot be compared", a negative one to a preferred version newer
        // than the firmware, zero to equal versions, and a positive one to an older version. For
        // example, 11.111.11.12.000.000.000 against 11.111.11.11.999.999.999 expects older, and
        // 1.2345 against 1.234 expects no comparison.
        string expected = result == null ? "cannot be compared" : result < 0 ? "is newer than firmware" : result == 0 ? "is the preferred version" : "is older than firmware";
        Assert.Contains(expected, Decide(firmware, preferred, 1));
    }
}
