using System;
using System.Diagnostics;
using System.Linq;
using ZALRELIN.Configuration;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// Runs the Android Debug Bridge program that the AdbPath setting names.
    /// </summary>
    public static class AdbHelper
    {
        private const int Timeout = 10 * 1000;

        /// <summary>Runs adb with the arguments and returns what it printed, or null when it failed.</summary>
        internal static string Run(params string[] args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(ZalrelinConfig.AppConfig.AdbPath,
                    string.Join(" ", args.Select(a => "\"" + a + "\"")))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                };
                using (Process p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(Timeout))
                    {
                        p.Kill();
                        return null;
                    }
                    return p.ExitCode == 0 ? output : null;
                }
            }
            catch (Exception err)
            {
                Trace.WriteLine("AdbHelper error: " + err.Message);
                return null;
            }
        }

        public static void KillAllAdbs()
        {
            Run("kill-server");
        }

        /// <summary>The states adb lists a device under, by serial number.</summary>
        internal static string GetState(string serial)
        {
            string output = Run("devices") ?? string.Empty;
            foreach (string line in output.Split('\n'))
            {
                string[] parts = line.Trim().Split('\t');
                if (parts.Length == 2 && string.Equals(parts[0], serial, StringComparison.OrdinalIgnoreCase))
                    return parts[1];
            }
            return null;
        }

        /// <summary>Whether adb lists the device at all, online or not.</summary>
        public static bool IsDeviceExists(string psn)
        {
            return !string.IsNullOrEmpty(psn) && GetState(psn) != null;
        }
    }
}
