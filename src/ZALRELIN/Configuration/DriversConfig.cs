/*
 * Gives typed access to AppConfig's driver keys. Path keys resolve against the config file's
 * folder, program keys go through GetProgram, and the rest are raw strings, with an empty string
 * for a missing key. Each setter goes through AppConfig.Set, which writes the whole config file
 * back at once.
 */
using System.Globalization;

namespace ZALRELIN.Configuration
{
    /// <summary>
    /// The driver settings: database and folder paths, the installer helper, the server's addresses
    /// and the step each driver installation goes on from.
    /// </summary>
    public class DriversConfig
    {
        /// <summary>
        /// Each getter reads this config anew, so a value changed through Set is seen at once.
        /// </summary>
        private readonly AppConfig config;

        internal DriversConfig(AppConfig config)
        {
            this.config = config;
        }

        public string DeviceHistoryPath { get { return config.GetPath("DeviceHistoryPath"); } }
        public string DriverDbPath { get { return config.GetPath("DriverDbPath"); } }
        public string OldDriverDbPath { get { return config.GetPath("OldDriverDbPath"); } }
        public string TempDriverDbPath { get { return config.GetPath("TempDriverDbPath"); } }
        public string DriversPath { get { return config.GetPath("DriversPath"); } }
        public string DriverInstallerPath { get { return config.GetProgram("DriverInstallerPath"); } }
        public string PassWord { get { return config.Get("PassWord"); } }
        public string UploadNewDeviceInfoUrl { get { return config.Get("UploadNewDeviceInfoUrl"); } }
        public string SendUnknownDeviceUrl { get { return config.Get("SendUnknownDeviceUrl"); } }
        public string DriverVersionURL { get { return config.Get("DriverVersionURL"); } }
        public string DriversDBUrl { get { return config.Get("DriversDBUrl"); } }

        public bool HistoryTableAltered
        {
            // Only the exact lowercase "true" counts as set; "True" or a missing key reads as
            // false.
            get { return config.Get("HistoryTableAltered") == "true"; }
            set { config.Set("HistoryTableAltered", value ? "true" : "false"); }
        }

        /// <summary>The step a driver's installation goes on from, 0 when none is kept.</summary>
        public int GetDriverStartStep(string driverId)
        {
            int step;
            // The key is "DriverStartStep." plus the driver id. TryParse leaves 0 when the value
            // is missing or not a number: "3" gives 3, while "abc" or an empty string give 0.
            int.TryParse(config.Get("DriverStartStep." + driverId), NumberStyles.Integer, CultureInfo.InvariantCulture, out step);
            return step;
        }

        public void SetDriverStartStep(string driverId, int stepId)
        {
            // The invariant culture keeps the stored number readable by GetDriverStartStep on any
            // system.
            config.Set("DriverStartStep." + driverId, stepId.ToString(CultureInfo.InvariantCulture));
        }

        public void DeleteDriverStartStep(string driverId)
        {
            // Passing null removes the key rather than storing an empty value, so
            // GetDriverStartStep then returns 0.
            config.Set("DriverStartStep." + driverId, null);
        }
    }
}
