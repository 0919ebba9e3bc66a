/*
 * Writes the service's log lines to one file, one caller at a time.
 */
using System;
using System.IO;

namespace PrivaLor.Utility
{
    public static class Util
    {
        private static readonly object logLock = new object();

        /// <summary>Appends one line to PrivaLor.log beside the executable.</summary>
        public static void WriteLog(string message)
        {
            // The lock stops concurrent callers in this process from interleaving their appends.
            // AppendAllText creates the file when it is missing.
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrivaLor.log"), message + Environment.NewLine);
            }
        }
    }
}
