/*
 * Runs the service in-process for tests, on a registry and event log that environment variables
 * point into a per-run temporary folder. Helpers write or clear the settings key and host version
 * keys, capture console output around the service's start and stop, read back event-log text, and
 * list the sinks advised to the interface manager's connection points. All state here is
 * process-wide (console, environment, registry, sinks), which is why test parallelization is
 * turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using MbnApi;
using Microsoft.Win32;
using PrivaLor;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The service as mono-service starts it, on a registry and event log in a temporary folder.</summary>
class Service : ZalriNex
{
    public const string SettingsKey = "SOFTWARE\\PrivaLor";
    public const string HostKey = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
    public const string LpadsKey = "SOFTWARE\\Microsoft\\Wlpasvc\\OEM\\eUICCs\\DiscoveryServers\\Default\\lpads.vzw.otgeuicc.com";
    /// <summary>
    /// A new GUID in the folder name gives each test run its own registry and event-log files.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "privalor-tests-" + Guid.NewGuid());

    /// <summary>
    /// The type initializer runs before any member of Service is used, so the environment is set
    /// before the registry or event log is first opened. The last two variables give the tests a
    /// modem with interface ID 0 and home provider Carrier1.
    /// </summary>
    static Service()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "events"));
        Environment.SetEnvironmentVariable("MBN_INTERFACE_ID", "0");
        Environment.SetEnvironmentVariable("MBN_HOME_PROVIDER", "Carrier1");
    }

    public string Start() { return Capture(() => OnStart(new string[0])); }
    public string Halt() { return Capture(OnStop); }

    /// <summary>
    /// Halting on dispose lets each using block stop the service, which unadvises its sinks; the
    /// text written during the stop is dropped.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Halt();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The original writer is restored in finally, so a throwing action still leaves the console
    /// intact, although its exception then propagates and the captured text is lost.
    /// </summary>
    public static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>Replaces the service's settings key; null leaves it missing.</summary>
    public static void Settings(params (string name, object value)[] values)
    {
        // Passing false means a missing key is not an error. A null array leaves the key deleted,
        // and an empty argument list recreates it with no values.
        Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);
        if (values == null)
            return;
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            foreach (var (name, value) in values)
                key.SetValue(name, value);
    }

    public static void Host(string displayVersion, string currentBuild, int? ubr)
    {
        Registry.LocalMachine.DeleteSubKeyTree(HostKey, false);
        // Deleting the eSIM key here makes each host setup start without it, so the tests can
        // check whether the start creates it. A null ubr leaves the UBR value absent.
        Registry.LocalMachine.DeleteSubKeyTree(LpadsKey, false);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(HostKey))
        {
            key.SetValue("DisplayVersion", displayVersion);
            key.SetValue("CurrentBuild", currentBuild);
            if (ubr != null)
                key.SetValue("UBR", ubr.Value);
        }
    }

    public static bool KeyExists(string path)
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            return key != null;
    }

    public static string EventLogText()
    {
        string folder = Path.Combine(Root, "events");
        // All .log files under the event folder are joined together, and callers only search the
        // result, so the file order does not matter.
        return string.Concat(Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
    }

    /// <summary>The sinks advised to the stand-in's connection point for T.</summary>
    public static List<T> Sinks<T>()
    {
        // The interface's GUID selects the connection point. The tests count on a new manager
        // showing the same sinks that the running service advised.
        Guid iid = typeof(T).GUID;
        ((IConnectionPointContainer)new MbnInterfaceManager()).FindConnectionPoint(ref iid, out IConnectionPoint point);
        return ((ConnectionPoint)point).Sinks.OfType<T>().ToList();
    }
}
