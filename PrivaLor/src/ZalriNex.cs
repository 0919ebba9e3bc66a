/*
 * Part of a Windows service class that loads its settings from registry values under regKeyPath
 * into shared fields, creates a discovery-server subkey under the eUICC OEM registry branch when
 * the host build qualifies, and subscribes to or unsubscribes from mobile broadband COM event
 * sinks. ReadRegistryKey fills fields such as preferredVer, prefUsbcomp, detectFolder and
 * regSkuId, which the rest of the class reads. It must call GetCurrentCarrier before looking up
 * the carrier-named value. AddRegistryKey relies on DeleteIfEveryoneFullControlExists to remove an
 * existing subkey that carries an explicit Everyone full-control rule before recreating it.
 * VersionCompare orders two dotted version strings by folding their segments into single unsigned
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using PrivaLor.Utility;
using System.Diagnostics;
using Microsoft.Win32;
using System.Linq;

namespace PrivaLor
{
    public partial class ZalriNex : ServiceBase
    {
        /// <summary>
        /// Each setting is read in turn, and a missing value falls back to a default. Any exception
        /// ends the reads at that point, but the summary logging after the catch still runs, so
        /// fields not yet reached keep whatever values they held before.
        /// </summary>
        private void ReadRegistryKey()
        {
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] ReadRegistryKey()");

            try
            {

                // A missing value means true, a DWORD of 1 means true, and any other integer means
                // false. A value stored as a non-integer type makes the cast throw, which jumps to
                // the catch.
                object autoSim = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "AutoSimMatched");
                if (autoSim == null)
                {
                    autoSimMatched = true;
                }
                else
                {
                    autoSimMatched = ((int)autoSim == 1) ? true : false;
                }

                // Without a registry override the firmware update type is ZalriNex.AUTO. A present
                // value must be a string, or the cast throws.
                object fw = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "FWUpdate");
                if (fw == null)
                {
                    fwUpdate = ZalriNex.AUTO;
                }
                else
                {
                    fwUpdate = (string)fw;
                }

                // Runs before the carrier-named lookup below, because currentCarrier supplies the
                // value name for preferredVer.
                GetCurrentCarrier();

                // The default is an "images" folder under the application base directory. A null
                // base directory is treated as empty, which leaves the relative path "images".
                object ImgLoc = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "ImgLocation");
                // put images fold side by side to the build location
                string detectFolderDefault = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "images");

                if (ImgLoc == null)
                {
                    detectFolder = detectFolderDefault;
                }
                else
                {
                    detectFolder = (string)ImgLoc;
                }
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] detectFolder before: " + detectFolder);
                Console.WriteLine("detectFolder before: " + detectFolder);

                // The zip extraction below and all later users of detectFolder get the converted
                // path, not the raw registry string. The logs show both forms.
                detectFolder = ConvertSystem32Path(detectFolder);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] detectFolder after: " + detectFolder);
                Console.WriteLine("detectFolder after: " + detectFolder);

                //Decompress zip file
                DecompressZipFile(Path.Combine(detectFolder, "images.zip"), detectFolder);

                // The carrier name itself is the value name. A null carrier becomes "", which in
                // the registry names the key's default value. No matching value leaves
                // preferredVer empty.
                object carrierPreferredVer = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, currentCarrier ?? "");
                if (carrierPreferredVer == null)
                {
                    preferredVer = string.Empty;
                }
                else
                {
                    preferredVer = (string)carrierPreferredVer;
                }

                // Downgrades are allowed unless the DWORD exists and is something other than 1.
                object downGrade = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "DownGrade");
                if (downGrade == null)
                {
                    allowDowngrade = true;
                }
                else
                {
                    allowDowngrade = ((int)downGrade == 1) ? true : false;
                }

                // Both a missing value and an empty string fall back to "1010".
                object usbComp = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "USBComp");
                if (usbComp == null)
                {
                    prefUsbcomp = "1010";
                }
                else
                {
                    prefUsbcomp = string.IsNullOrEmpty((string)usbComp) ? "1010" : (string)usbComp;
                }

                // The cast assumes a DWORD. A missing value gives 0.
                object gpsAnt = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "GNSSAntenna");
                if (gpsAnt == null)
                {
                    prefGpsAnt = 0;
                }
                else
                {
                    prefGpsAnt = (int)gpsAnt;
                }

                // This setting stays a string, defaulting to "1", unlike the integer-backed flags
                // above.
                object oemPriUpgrade = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "OEMPriUpgrade");
                if (oemPriUpgrade == null)
                {
                    allowOemPriUpgrade = "1";
                }
                else
                {
                    allowOemPriUpgrade = (string)oemPriUpgrade;
                }

                // remove ADB config bit mask from preferred usbcomp
                if (((Int32.Parse(prefUsbcomp, System.Globalization.NumberStyles.AllowHexSpecifier)) & adbBitMask) == adbBitMask)
                {
                    // prefUsbcomp is parsed as hexadecimal, so the default "1010" is 0x1010
                    // (4112), not decimal 1010. A string that is not valid hex makes Int32.Parse
                    // throw, and the catch then skips the SkuId and EFS_Updated reads. The test
                    // needs every bit of adbBitMask to be set. On a match the whole preference is
                    // emptied rather than only the mask bits cleared.
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The preferred usbcomp contains ADB enabled bit mask. Set prefUsbcomp to empty.");
                    Console.WriteLine("The preferred usbcomp contains ADB enabled bit mask. Set prefUsbcomp to empty.");
                    prefUsbcomp = string.Empty;
                }

                // SkuId holds a comma-separated list. A missing value and an empty string both end
                // with regSkuId emptied.
                object skuIds = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "SkuId");
                string csvSkuIds = string.Empty;
                if (skuIds != null)
                {
                    csvSkuIds = (string)skuIds;
                }
                if (string.IsNullOrEmpty(csvSkuIds))
                {
                    regSkuId.Clear();
                }
                else
                {
                    regSkuId.Clear();
                    // Items are not trimmed and empty items are kept: "A, B" gives "A" and " B",
                    // and "A,,B" gives three entries, one of them empty.
                    regSkuId.AddRange(csvSkuIds.Split(','));
                }

                // Defaults to false, and only a DWORD of 1 gives true.
                object updateState = GetRegistryKeyValue(RegistryHive.LocalMachine, regKeyPath, "EFS_Updated");
                if (updateState == null)
                {
                    efsUpdated = false;
                }
                else
                {
                    efsUpdated = ((int)updateState == 1) ? true : false;
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged, not the message. The exception goes no further,
                // so service start-up continues with partly refreshed settings.
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + ex.StackTrace);
            }

            // Logs the final state whether or not the try block completed, including defaults and
            // values carried over from an earlier call.
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + $"] preferredVer = {preferredVer}");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] allowDowngrade = {allowDowngrade}");
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + $"] prefUsbcomp = {prefUsbcomp}");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] prefGpsAnt = {prefGpsAnt}");
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + $"] allowOemPriUpgrade = {allowOemPriUpgrade}");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] autoSimMatched = {autoSimMatched}");
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + $"] FwUpdated = {fwUpdate}");
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + $"] regSkuId = {string.Join(", ", regSkuId)}");
            Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] efsUpdated = {efsUpdated}");
            Console.WriteLine("preferredVer = " + preferredVer);
            Console.WriteLine($"allowDowngrade = {allowDowngrade}");
            Console.WriteLine("prefUsbcomp = " + prefUsbcomp);
            Console.WriteLine($"prefGpsAnt = {prefGpsAnt}");
            Console.WriteLine("allowOemPriUpgrade = " + allowOemPriUpgrade);
            Console.WriteLine($"autoSimMatched = {autoSimMatched}");
            Console.WriteLine("FwUpdated = " + fwUpdate);
            Console.WriteLine("regSkuId = " + string.Join(", ", regSkuId));
            Console.WriteLine($"efsUpdated = {efsUpdated}");

            // Event ID 1001 marks the firmware update type entry in the service's event log.
            eventLog1.WriteEntry("Firmware update type is " + fwUpdate, EventLogEntryType.Information, 1001);
        }

        /// <summary>
        /// Builds a table that maps each DisplayVersion to its expected CurrentBuild and the lowest
        /// UBR that qualifies. The subkey is written only when the host matches a table row and
        /// meets that UBR, or when the DisplayVersion is not in the table and the build is 26200 or
        /// higher. An existing subkey is deleted first if it has an explicit Everyone full-control
        /// rule, then recreated. All failures are logged and swallowed.
        /// </summary>
        private void AddRegistryKey()
        {
            // KeyValuePair<DisplayVersion, [CurrentBuildValue, UBRValue]>
            Dictionary<string, List<string>> dictSetRegKey = new Dictionary<string, List<string>>()
            {
                {"24H2", new List<string>(){"26100", "712" } },
                {"23H2", new List<string>(){"22631", "3296" } },
                {"22H2", new List<string>(){"22621", "3296" } },
                {"21H2", new List<string>(){"22000", "2836" } }
            };

            // These stay empty or zero if a registry read fails to give the expected type, which
            // routes to the early return below.
            string DisplayVersion = string.Empty;
            string CurrentBuild = string.Empty;
            int UBR = 0;

            try
            {
                List<string> pathDisplayVersion = new List<string>() { "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion" };
                // The "as string" and "is int" patterns turn a missing or wrongly typed value into
                // "" or 0 instead of throwing.
                DisplayVersion = GetRegistryKeyValue(RegistryHive.LocalMachine, pathDisplayVersion, "DisplayVersion") as string ?? string.Empty;
                CurrentBuild = GetRegistryKeyValue(RegistryHive.LocalMachine, pathDisplayVersion, "CurrentBuild") as string ?? string.Empty;
                UBR = GetRegistryKeyValue(RegistryHive.LocalMachine, pathDisplayVersion, "UBR") is int ubrValue ? ubrValue : 0;

                Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Host DisplayVersion: {DisplayVersion}, Host CurrentBuild: {CurrentBuild}, Host UBR: {UBR}");
                Console.WriteLine($"Host DisplayVersion: {DisplayVersion}, Host CurrentBuild: {CurrentBuild}, Host UBR: {UBR}");

                // A UBR of 0 is treated the same as a missing value, so a host that reports UBR 0
                // never gets the key.
                if (string.IsNullOrEmpty(DisplayVersion) || string.IsNullOrEmpty(CurrentBuild) || UBR == 0)
                {
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] One of 3 items is not applicable. Don't write registry key.");
                    Console.WriteLine("One of 3 items is not applicable. Don't write registry key.");
                    return;
                }

                string lpadsViewPath = @"SOFTWARE\Microsoft\Wlpasvc\OEM\eUICCs\DiscoveryServers\Default\lpads.vzw.otgeuicc.com";

                // For example, DisplayVersion "23H2" finds ["22631", "3296"]. With CurrentBuild
                // "22631" and UBR 3300, the checks below pass, since 3300 >= 3296. A UBR of 3200
                // logs and writes nothing.
                if (dictSetRegKey.TryGetValue(DisplayVersion, out List<string> values))
                {
                    if (CurrentBuild.CompareTo(values[0]) == 0)
                    {
                        // The table's UBR strings are parsed on each call. Inside this branch the
                        // base key is opened with the 64-bit view on 64-bit Windows, so a 32-bit
                        // process reaches the native hive and not the WOW6432Node redirected one.
                        if (UBR >= Int32.Parse(values[1]))
                        {
                            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                            using RegistryKey parentKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Wlpasvc\OEM\eUICCs\DiscoveryServers\Default", true);

                            // The subkey is opened writable only to test that it exists, and it is
                            // closed at once. The later delete goes through parentKey instead.
                            if (baseKey.OpenSubKey(lpadsViewPath, true) is RegistryKey lpadsKey)
                            {
                                lpadsKey.Close();
                                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The registry key exists. Don't write it again.");
                                Console.WriteLine("The registry key exists. Delete it if everyone full control and re-create");
                                // The subkey is removed only when it holds an explicit Everyone
                                // full-control allow rule. CreateSubKey then either recreates it
                                // or, if nothing was deleted, just opens the existing key.
                                DeleteIfEveryoneFullControlExists(parentKey, "lpads.vzw.otgeuicc.com");
                                baseKey.CreateSubKey(lpadsViewPath).Close();
                            }
                            else
                            {
                                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + $"] The UBR of host is newer than {values[1]}. Write registry key.");
                                Console.WriteLine($"The UBR of host is newer than {values[1]}. Write registry key.");
                                // CreateSubKey also creates any missing intermediate keys on the
                                // path. The returned handle is closed immediately because only the
                                // key's existence matters.
                                baseKey.CreateSubKey(lpadsViewPath).Close();
                            }
                        }
                        else
                        {
                            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + $"] The UBR of host is older than {values[1]}. Don't write registry key.");
                            Console.WriteLine($"The UBR of host is older than {values[1]}. Don't write registry key.");
                        }
                    }
                    else
                    {
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The Current Build Number of Host is incorrect. Don't write registry key.");
                        Console.WriteLine("The Current Build Number of Host is incorrect. Don't write registry key.");
                    }
                }
                else if ((Int32.Parse(CurrentBuild)) >= 26200)
                {
                    using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                    using RegistryKey parentKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Wlpasvc\OEM\eUICCs\DiscoveryServers\Default", true);

                    // Reached for a DisplayVersion not in the table. Int32.Parse on CurrentBuild
                    // throws for a non-numeric build, which the catch logs. Otherwise this branch
                    // runs the same check, delete and recreate steps as the table branch.
                    if (baseKey.OpenSubKey(lpadsViewPath, true) is RegistryKey lpadsKey)
                    {
                        lpadsKey.Close();
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The registry key exists. Don't write it again.");
                        Console.WriteLine("The registry key exists. Delete it if everyone full control and re-create");
                        DeleteIfEveryoneFullControlExists(parentKey, "lpads.vzw.otgeuicc.com");
                        baseKey.CreateSubKey(lpadsViewPath).Close();
                    }
                    else
                    {
                        Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The build of host is newer than \"26200\" 25H2. Write registry key.");
                        Console.WriteLine("The build of host is newer than \"26200\" 25H2. Write registry key.");
                        baseKey.CreateSubKey(lpadsViewPath).Close();
                    }
                }
                else
                {
                    // Reached when the DisplayVersion is not in the table and the numeric build is
                    // below 26200.
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The Display Version of Host is incorrect. Don't write registry key.");
                    Console.WriteLine("The Display Version of Host is incorrect. Don't write registry key.");
                }
            }
            catch (Exception ex)
            {
                // Catches failures from opening, deleting or creating keys and from parsing.
                // Message and stack trace go to both the log and the console.
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot open or write \"lpads.vzw.otgeuicc.com\" registry key.");
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + ex.Message);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + ex.StackTrace);
                Console.WriteLine("Cannot open or write \"lpads.vzw.otgeuicc.com\" registry key.");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        //Set EveryOne FullControl
        private void SetEveryoneFullControl(RegistryKey key)
        {
            // Builds a fresh security object holding a single allow rule for the well-known World
            // SID and applies it to the given key. Any failure is only logged.
            try
            {
                // 建立 Everyone 的安全性規則
                System.Security.AccessControl.RegistrySecurity security = new System.Security.AccessControl.RegistrySecurity();
                // ContainerInherit with ObjectInherit and no propagation flags means subkeys of
                // this key inherit the full-control rule too.
                System.Security.AccessControl.RegistryAccessRule rule = new System.Security.AccessControl.RegistryAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
                    System.Security.AccessControl.RegistryRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow);

                 security.AddAccessRule(rule);
                // The caller's key must have been opened with rights that allow changing
                // permissions, or this throws into the catch.
                key.SetAccessControl(security);
                Util.WriteLog($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff}] Successfully set Everyone Full Control on {key.Name}");
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so callers cannot tell whether the permissions
                // changed.
                Util.WriteLog($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff}] Failed to set permissions: {ex.Message}");
            }
        }

        // Delete if the key is explicitly(Inheritance：No Grances Inheritance) set "Everyone Full Control" 
        private void DeleteIfEveryoneFullControlExists(RegistryKey parentKey, string subKeyName)
        {
            // Opens the subkey with only ReadPermissions, which is enough to read its access
            // control list. Only explicit rules are checked: an Everyone rule inherited from a
            // parent does not trigger deletion. All errors are logged and swallowed, so the caller
            // carries on as if the key might still exist.
            try
            {
                // 以 ReadPermissions 權限開啟，方便讀取現有的存取控制清單 (ACL)
                using (RegistryKey subKey = parentKey.OpenSubKey(subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ReadPermissions))
                {
                    // A missing subkey is a no-op, not an error.
                    if (subKey == null) return;

                    // 直接獲取 ACL
                    var security = subKey.GetAccessControl();
                    // The World SID is the well-known Everyone group, compared directly against
                    // each rule's identity.
                    var everyoneSid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);

                    // 核心：獲取所有存取規則。註：false 代表不包含繼承的規則
                    var rules = security.GetAccessRules(true, false, typeof(System.Security.Principal.SecurityIdentifier));

                    // A rule counts only if it is an Allow rule for Everyone and its rights
                    // include every bit of FullControl. Deny rules and partial grants such as
                    // ReadKey are ignored.
                    bool hasProblem = false;
                    foreach (System.Security.AccessControl.RegistryAccessRule rule in rules)
                    {
                        if (rule.IdentityReference == everyoneSid &&
                            rule.RegistryRights.HasFlag(System.Security.AccessControl.RegistryRights.FullControl) &&
                            rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow)
                        {
                            hasProblem = true;
                            break;
                        }
                    }

                    // Deletion goes through parentKey, which the caller opened writable, because
                    // subKey was opened with read-permission rights only.
                    if (hasProblem)
                    {
                        Util.WriteLog($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff}] Problematic 'Everyone Full Control' detected. Deleting key...");

                        // 刪除動作通常會返回父層進行
                        subKey.Close(); // 確保刪除前已關閉
                        // The subkey handle is closed first, so the delete does not race its own
                        // open handle. The using block's later Dispose on the closed key is
                        // harmless. DeleteSubKeyTree also removes any children.
                        parentKey.DeleteSubKeyTree(subKeyName);

                        Util.WriteLog($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff}] Key {subKeyName} deleted successfully.");
                    }
                    else
                    {
                        // No explicit match leaves the key as it is.
                        Util.WriteLog($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff}] Everyone Full Control not found in explicit rules. Skipping deletion.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors cover an unreadable ACL and a failed delete, and are only logged.
                Util.WriteLog($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff}] Error during check/delete: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates each COM event sink only when its field is null, so repeated calls do not
        /// subscribe twice. Every sink is bound to a connection point from its getter and to
        /// delegates for the handlers. If a getter throws, the sinks created before it stay
        /// registered and the rest are skipped until the next call.
        /// </summary>
        private void RegisterForNotifications()
        {
            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Register for IMBN");
            try
            {
                // Register for IMbnInterfaceManagerEvents
                if (m_InterfaceManagerEventsSink == null)
                {
                    // The handler delegates are kept in fields alongside their sinks for as long
                    // as the subscription lasts.
                    m_OnInterfaceArrivalEventDelegate = new OnInterfaceArrivalHandler(ProcessOnInterfaceArrival);
                    m_OnInterfaceRemovalEventDelegate = new OnInterfaceRemovalHandler(ProcessOnInterfaceRemoval);

                    m_InterfaceManagerEventsSink = new InterfaceManagerEventsSink(
                        m_OnInterfaceArrivalEventDelegate,
                        m_OnInterfaceRemovalEventDelegate,
                        GetMbnInterfaceManagerEventsConnectionPoint()
                    );
                }

                // Register for IMbnInterfaceEvents
                if (m_InterfaceEventsSink == null)
                {
                    m_OnReadyStateChangeEventDelegate = new OnReadyStateChangeHandler(ProcessOnReadyStateChange);
                    m_OnHomeProviderAvailableEventDelegate = new OnHomeProviderAvailableHandler(ProcessOnHomeProviderAvailable);

                    m_InterfaceEventsSink = new InterfaceEventsSink(
                        m_OnReadyStateChangeEventDelegate,
                        m_OnHomeProviderAvailableEventDelegate,
                        GetMbnInterfaceEventsConnectionPoint()
                    );
                }

                // Register for IMbnConnectionEvents
                if (m_ConnectionEventsSink == null)
                {
                    m_OnConnectCompleteEventDelegate = new OnConnectCompleteHandler(ProcessOnConnectComplete);
                    m_OnDisconnectCompleteEventDelegate = new OnDisconnectCompleteHandler(ProcessOnDisconnectComplete);
                    m_ConnectionEventsSink = new ConnectionEventsSink(
                        m_OnConnectCompleteEventDelegate,
                        m_OnDisconnectCompleteEventDelegate,
                        GetMbnConnectionEventsConnectionPoint()
                    );
                }

                // Register for IMbnRegistrationEvents
                if (m_RegistrationEventsSink == null)
                {
                    // The registration and radio sinks get null for their first handler, so only
                    // the state-change callback is hooked for each.
                    m_OnRegisterStateChangeEventDelegate = new OnRegisterStateChangeHandler(ProcessOnRegisterStateChange);
                    m_RegistrationEventsSink = new RegistrationEventsSink(
                        null,
                        m_OnRegisterStateChangeEventDelegate,
                        GetMbnRegistrationEventsConnectionPoint()
                    );
                }

                // Register for IMbnRadioEvents
                if (m_RadioEventsSink == null)
                {
                    m_OnRadioStateChangeEventDelegate = new OnRadioStateChangeHandler(ProcessOnRadioStateChange);
                    m_RadioEventsSink = new RadioEventsSink(
                        null,
                        m_OnRadioStateChangeEventDelegate,
                        GetMbnRadioEventsConnectionPoint()
                    );
                }
            }
            catch (Exception ex)
            {
                // Failures are written to both the console and the log, then swallowed.
                Console.WriteLine(ParseExceptionCode(ex));
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + ParseExceptionCode(ex));
            }
        }

        /// <summary>
        /// Only the interface-manager and interface sinks are disposed and reset to null here, so a
        /// later RegisterForNotifications recreates those two. The connection, registration and
        /// radio sinks keep their references. Folder watchers are handled in a separate try, so a
        /// failure while disposing sinks still lets the watchers be disabled.
        /// </summary>
        private void DeRegisterForNotifications()
        {
            // Dis-connect from IMbnInterfaceManagerEvents
            try
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] De-Register for IMbnInterfaceManagerEvents");
                if (m_InterfaceManagerEventsSink != null)
                {
                    // Setting the field to null after Dispose is what lets
                    // RegisterForNotifications build a new sink later.
                    m_InterfaceManagerEventsSink.Dispose();
                    m_InterfaceManagerEventsSink = null;
                }
                if (m_InterfaceEventsSink != null)
                {
                    m_InterfaceEventsSink.Dispose();
                    m_InterfaceEventsSink = null;
                }
            }
            catch (Exception ex)
            {
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + ParseExceptionCode(ex));
            }

            Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] De-Register for folder monitor");
            try
            {
                // Watchers are paused, not disposed or removed, so setting EnableRaisingEvents
                // back to true would resume them.
                foreach (var w in folderWatchers)
                {
                    w.EnableRaisingEvents = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + ex.Message);
            }
        }

        /// <summary>
        /// Compares two version strings of the same format.
        /// </summary>
        /// index   0  1  2  3   4   5   6
        /// Fwi:    NN.NNN.NN.NN.NNN.NNN.NNN   compare segment[0] ~ segment[6]
        /// Fwi_CaPri: NN.NNN.NN.NN   compare segment[0] ~ segment[3]
        /// CaPri:  NN.NNN.NNN        compare segment[0] ~ segment[2]
        /// Oem:        N.NN.N               compare segment[2]
        /// Qcn:            N.NNN            compare segment[0] ~ segment[1]
        /// <returns> 
        /// (1): (curr_ver) is newer
        /// (0): the same version
        /// (-1): (comp_ver) is newer
        /// null: format of input arguments are different, or one can't be recognized.
        /// </returns>
        private int? VersionCompare(string curr_ver, string comp_ver, VersionFormat format = VersionFormat.Unknown)
        {
            // Both format locals stay Unknown when a format is passed in. The branches below then
            // match on the format argument alone, and detection and the mismatch check are
            // skipped.
            VersionFormat currFormat = VersionFormat.Unknown;
            VersionFormat compFormat = VersionFormat.Unknown;

            // With auto-detection, an unrecognised string or two different formats both return
            // null before any parsing.
            if (format == VersionFormat.Unknown)
            {
                currFormat = GetVersionFormat(curr_ver);
                compFormat = GetVersionFormat(comp_ver);

                if (currFormat == VersionFormat.Unknown || compFormat == VersionFormat.Unknown)
                {
                    Console.WriteLine("Either curr_ver: " + curr_ver + " or comp_ver: " + comp_ver + " is unknown. Cannot compare.");
                    Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Either curr_ver: {curr_ver} or comp_ver: {comp_ver} is unknown. Cannot compare.");

                    return null;
                }

                if (currFormat != compFormat)
                {
                    Console.WriteLine("The version format of curr_ver: " + curr_ver + " and comp_ver: " + comp_ver + " are different.");
                    Util.WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] The version format of curr_ver: {curr_ver} and comp_ver: {comp_ver} are different.");
                    return null;
                }
            }

            // compare xxxx-xx format "NN.NNN.NN.NN.NNN.NNN.NNN"
            if (currFormat == VersionFormat.Fwi || format == VersionFormat.Fwi ||
                currFormat == VersionFormat.Fwi_CaPri || format == VersionFormat.Fwi_CaPri)
            {

                // Splits on both '.' and '_'. The first four segments are weighted so each fits in
                // its own decimal slots.
                string[] curr_segments = curr_ver.Split(new char[] { '.', '_' });
                string[] comp_segments = comp_ver.Split(new char[] { '.', '_' });

                uint value_curr = 0, value_comp = 0;

                value_curr = uint.Parse(curr_segments[0]) * 10000000 +
                                        uint.Parse(curr_segments[1]) * 10000 +
                                        uint.Parse(curr_segments[2]) * 100 +
                                        uint.Parse(curr_segments[3]);

                value_comp = uint.Parse(comp_segments[0]) * 10000000u +
                                        uint.Parse(comp_segments[1]) * 10000u +
                                        uint.Parse(comp_segments[2]) * 100u +
                                        uint.Parse(comp_segments[3]);

                if (value_curr > value_comp)
                    return 1;
                if (value_curr == value_comp)
                {
                    // When the four-segment heads are equal, two four-segment strings are equal.
                    // Otherwise the tail comparison needs both strings to have all seven segments.
                    if ((curr_segments.Count() == 4) && (comp_segments.Count() == 4))
                        return 0;

                    uint value_curr_tail = 0, value_comp_tail = 0;

                    // The tail segments 4 to 6 are folded the same way: "123.456.789" gives
                    // 123*1000000 + 456*1000 + 789 = 123456789.
                    value_curr_tail = uint.Parse(curr_segments[4]) * 1000000 +
                                            uint.Parse(curr_segments[5]) * 1000 +
                                            uint.Parse(curr_segments[6]);

                    value_comp_tail = uint.Parse(comp_segments[4]) * 1000000u +
                                            uint.Parse(comp_segments[5]) * 1000u +
                                            uint.Parse(comp_segments[6]);

                    if (value_curr_tail > value_comp_tail)
                        return 1;
                    if (value_curr_tail == value_comp_tail)
                        return 0;

                    return -1;
                }

                // The head of curr_ver is smaller, so comp_ver is newer whatever the tail segments
                // hold.
                return -1;
                
            }

            // compare xx-xxx format "NN.NNN.NNN"
            if (currFormat == VersionFormat.CaPri || format == VersionFormat.CaPri)
            {

                string[] curr_segments = curr_ver.Split(new char[] { '.', '_' });
                string[] comp_segments = comp_ver.Split(new char[] { '.', '_' });

                uint value_curr = 0, value_comp = 0;

                // For example, "12.345.678" gives 12*1000000 + 345*1000 + 678 = 12345678.
                value_curr = uint.Parse(curr_segments[0]) * 1000000 +
                                        uint.Parse(curr_segments[1]) * 1000 +
                                        uint.Parse(curr_segments[2]);

                value_comp = uint.Parse(comp_segments[0]) * 1000000u +
                                        uint.Parse(comp_segments[1]) * 1000u +
                                        uint.Parse(comp_segments[2]);

                if (value_curr > value_comp)
                    return 1;
                else if (value_curr == value_comp)
                    return 0;
                else
                    return -1;
            }

            // compare x.xx.x format
            if (currFormat == VersionFormat.Oem || format == VersionFormat.Oem)
            {

                string[] curr = curr_ver.Split(new char[] { '.', '_' });
                string[] comp = comp_ver.Split(new char[] { '.', '_' });

                uint value_curr = 0, value_comp = 0;

                // Only the third segment counts: "1.23.4" against "9.99.3" returns 1, because 4 >
                // 3.
                value_curr = uint.Parse(curr[2]);
                value_comp = uint.Parse(comp[2]);

                if (value_curr > value_comp)
                    return 1;
                else if (value_curr == value_comp)
                    return 0;
                else
                    return -1;
            }

            // compare x.xxx format
            if (currFormat == VersionFormat.Qcn || format == VersionFormat.Qcn)
            {
                // Unlike the other formats, this one splits on '.' only.
                string[] curr = curr_ver.Split('.');
                string[] comp = comp_ver.Split('.');
                uint value_curr = 0, value_comp = 0;

                // For example, "1.234" gives 1*1000000 + 234*1000 = 1234000. Any segments after
                // the second are ignored.
                value_curr = uint.Parse(curr[0]) * 1000000 +
                                        uint.Parse(curr[1]) * 1000;

                value_comp = uint.Parse(comp[0]) * 1000000 +
                                        uint.Parse(comp[1]) * 1000;

                if (value_curr > value_comp)
                    return 1;
                else if (value_curr == value_comp)
                    return 0;
                else
                    return -1;
            }

            // Reached when the chosen format has no comparison branch above.
            return null;
        }

    }
}
