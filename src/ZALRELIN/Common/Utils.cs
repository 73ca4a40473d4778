/*
 * Keeps a plain text list of device ids, one per line, in a file beside the history database path.
 * Adding and removing both take the same lock, so a read and the write that follows it are not
 * interleaved within this process. Ids are compared ignoring case, so ids that differ only in
 * letter case count as one record.
 */
using System;
using System.IO;
using System.Linq;
using ZALRELIN.Configuration;

namespace ZALRELIN.Common
{
    public static class Utils
    {
        private static readonly object recordLock = new object();

        // The ids of devices connected for the first time, one a line, beside the history database.
        private static string FirstConnectPath
        {
            get { return ZalrelinConfig.AppConfig.Drivers.DeviceHistoryPath + ".firstconnect"; }
        }

        /// <summary>Records that a device was seen for the first time.</summary>
        public static void SaveDeviceHistory(string deviceId)
        {
            lock (recordLock)
            {
                // Appending only when the id is absent keeps at most one line per id, however
                // often it is called.
                if (!ReadRecords().Contains(deviceId, StringComparer.OrdinalIgnoreCase))
                    File.AppendAllText(FirstConnectPath, deviceId + Environment.NewLine);
            }
        }

        public static void RemoveFirstConnectRecord(string deviceId)
        {
            lock (recordLock)
            {
                string[] records = ReadRecords();
                // The whole file is rewritten without every line matching the id; when the id is
                // absent the file is not touched.
                if (records.Contains(deviceId, StringComparer.OrdinalIgnoreCase))
                    File.WriteAllLines(FirstConnectPath, records.Where(r => !string.Equals(r, deviceId, StringComparison.OrdinalIgnoreCase)));
            }
        }

        private static string[] ReadRecords()
        {
            // A missing file reads as an empty list, so neither method needs the file to exist
            // beforehand.
            return File.Exists(FirstConnectPath) ? File.ReadAllLines(FirstConnectPath) : new string[0];
        }
    }
}
