/*
 * Runs the service lifecycle and holds the settings and helpers that the MBN handlers use. OnStart
 * calls ReadRegistryKey, AddRegistryKey and RegisterForNotifications in that order, and OnStop
 * deregisters. Helpers look up a registry value across several key paths and map System32 to
 * Sysnative for a 32-bit process on 64-bit Windows. Others extract a zip archive, format an
 * exception as HRESULT text and classify a version string by the lengths of its digit segments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using PrivaLor.Utility;
using Microsoft.Win32;

namespace PrivaLor
{
    /// <summary>
    /// Unknown stands for a null or empty version, or one that fits none of the versionDigits
    /// patterns.
    /// </summary>
    public enum VersionFormat { Unknown, Fwi, Fwi_CaPri, CaPri, Oem, Qcn }

    public partial class ZalriNex
    {
        /// <summary>The FWUpdate value for automatic firmware update.</summary>
        public const string AUTO = "AUTO";

        /// <summary>
        /// GetRegistryKeyValue searches these paths in list order, and the first path that holds
        /// the value wins.
        /// </summary>
        private List<string> regKeyPath = new List<string>() { "SOFTWARE\\PrivaLor" };
        private bool autoSimMatched;
        private string fwUpdate;
        private string detectFolder;
        private string currentCarrier;
        private string preferredVer;
        private bool allowDowngrade;
        private string prefUsbcomp;
        private int prefGpsAnt;
        private string allowOemPriUpgrade;
        // ADB function bit of a USB composition; the default composition 0x1010 doesn't hold it.
        private int adbBitMask = 0x0100;
        private List<string> regSkuId = new List<string>();
        private bool efsUpdated;
        private List<FileSystemWatcher> folderWatchers = new List<FileSystemWatcher>();

        // Digits of each segment, as VersionCompare's table gives them.
        private static readonly Dictionary<VersionFormat, int[]> versionDigits = new Dictionary<VersionFormat, int[]>()
        {
            { VersionFormat.Fwi, new[] { 2, 3, 2, 2, 3, 3, 3 } },
            { VersionFormat.Fwi_CaPri, new[] { 2, 3, 2, 2 } },
            { VersionFormat.CaPri, new[] { 2, 3, 3 } },
            { VersionFormat.Oem, new[] { 1, 2, 1 } },
            { VersionFormat.Qcn, new[] { 1, 3 } }
        };

        public ZalriNex()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Settings are loaded before RegisterForNotifications, so fields such as fwUpdate are
            // set by the time event handlers can run.
            ReadRegistryKey();
            AddRegistryKey();
            RegisterForNotifications();
        }

        protected override void OnStop()
        {
            DeRegisterForNotifications();
        }

        private object GetRegistryKeyValue(RegistryHive hive, List<string> paths, string name)
        {
            // RegistryView.Default follows the process bitness, so a 32-bit process on 64-bit
            // Windows reads the redirected 32-bit view.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            {
                foreach (string path in paths)
                {
                    using (RegistryKey key = baseKey.OpenSubKey(path))
                    {
                        // OpenSubKey gives null for a missing path, which ?. turns into a null
                        // value, so the loop moves on to the next path.
                        object value = key?.GetValue(name);
                        if (value != null)
                            return value;
                    }
                }
            }
            return null;
        }

        private string ConvertSystem32Path(string path)
        {
            // Only a 32-bit process on 64-bit Windows is affected, because file-system redirection
            // would send System32 to SysWOW64. The lookahead requires System32 to be a whole path
            // segment, and case is ignored. For example, C:\Windows\system32\drivers becomes
            // C:\Windows\Sysnative\drivers, while C:\System32x stays as it is.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                return Regex.Replace(path, @"\\System32(?=\\|$)", "\\Sysnative", RegexOptions.IgnoreCase);
            return path;
        }

        private void DecompressZipFile(string zipPath, string folder)
        {
            if (!File.Exists(zipPath))
            {
                // A missing archive is only logged, and nothing is thrown to the caller.
                Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + zipPath + " doesn't exist.");
                Console.WriteLine(zipPath + " doesn't exist.");
                return;
            }

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.Combine(folder, entry.FullName);
                    // The folder is created for every entry before the name check, so folder
                    // entries still produce their directories.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // A folder entry's FullName ends in a slash, which leaves Name empty, so there
                    // is no file to extract.
                    if (entry.Name.Length == 0)
                        continue;
                    // With overwrite set to true, a file already at the target is replaced.
                    entry.ExtractToFile(target, true);
                    Util.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Extracted " + target);
                    Console.WriteLine("Extracted " + target);
                }
            }
        }

        private string ParseExceptionCode(Exception ex)
        {
            // HResult is printed as eight hex digits of its bits, so -1 gives "0xFFFFFFFF"
            // followed by the message.
            return "0x" + ex.HResult.ToString("X8") + " " + ex.Message;
        }

        private VersionFormat GetVersionFormat(string version)
        {
            if (string.IsNullOrEmpty(version))
                return VersionFormat.Unknown;
            foreach (KeyValuePair<VersionFormat, int[]> format in versionDigits)
            {
                // Qcn splits only on dots, while the other formats also split on underscores. For
                // example, "1.234" fits Qcn, but "1_234" fits nothing.
                string[] segments = format.Key == VersionFormat.Qcn ? version.Split('.') : version.Split('.', '_');
                if (segments.Length == format.Value.Length &&
                    segments.Select((s, i) => s.Length == format.Value[i] && s.All(c => c >= '0' && c <= '9')).All(ok => ok))
                    return format.Key;
            }
            return VersionFormat.Unknown;
        }
    }
}
