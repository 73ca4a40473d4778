using System;
using System.IO;
using ZALRELIN.Common;

namespace ZALRELIN.DeviceManagement
{
    /// <summary>
    /// USB驱动信息
    /// </summary>
    public class USBDriverInfo
    {
        private int driverId;
        private int vid;
        private int pid;
        private string driverUrl;

        private string driverPath;
        private DriverLocation location;
        private DriverSetupStep[] setupSteps;

        private int osversion;
        private int osbit;

        public USBDriverInfo(int driverId, int vid, int pid, string driverUrl, DriverLocation location, int osversion, int osbit, DriverSetupStep[] steps)
        {
            this.driverId = driverId;
            this.vid = vid;
            this.pid = pid;
            this.driverUrl = driverUrl;
            this.location = location;
            this.osversion = osversion;
            this.osbit = osbit;
            this.setupSteps = steps;

            // Only local drivers get a directory derived here; for a web address DriverPath stays
            // null until a caller sets it. The installer combines it with each step's file name.
            if (DriverLocation.Local == location)
            {
                // For example, a DriverUrl of "C:\drv\pkg\setup.inf" gives "C:\drv\pkg".
                driverPath = Path.GetDirectoryName(driverUrl);
            }
        }

        /// <summary>
        /// 驱动ID
        /// </summary>
        public int DriverId
        {
            get { return driverId; }
        }

        /// <summary>
        /// VendorID
        /// </summary>
        public int VID
        {
            get { return vid; }
        }

        /// <summary>
        /// VendorID的16进制格式化
        /// </summary>
        public string SVID
        {
            // Four lowercase hex digits, zero-padded; for example, 0x4E8 gives "04e8".
            get { return vid.ToString("x4"); }
        }

        /// <summary>
        /// ProductID
        /// </summary>
        public int PID
        {
            get { return pid; }
        }

        /// <summary>
        /// ProductID的16进制格式化
        /// </summary>
        public string SPID
        {
            // Same format as SVID; for example, 0x12 gives "0012".
            get { return pid.ToString("x4"); }
        }

        /// <summary>
        /// 驱动文件地址
        /// </summary>
        public string DriverUrl
        {
            get { return driverUrl; }
        }


        /// <summary>
        /// 驱动文件目录
        /// </summary>
        public string DriverPath
        {
            get { return driverPath; }
            set { driverPath = value; }
        }


        /// <summary>
        /// 驱动文件名
        /// </summary>
        public string DriverFileName
        {
            // Taken from DriverUrl, not DriverPath, so setting DriverPath does not change it.
            get { return System.IO.Path.GetFileName(driverUrl); }
        }

        /// <summary>
        /// 驱动所在的位置
        /// </summary>
        public DriverLocation Location
        {
            get { return location; }
        }

        /// <summary>
        /// 度的适配系统版本
        /// </summary>
        public int OSVersion
        {
            get { return osversion; }
        }

        /// <summary>
        /// 度的适配系统版位位数
        /// </summary>
        public int OSBit
        {
            get { return osbit; }
        }

        /// <summary>
        /// 驱动安装步骤
        /// </summary>
        public DriverSetupStep[] SetupSteps
        {
            // The same array passed in is returned, not a copy; the installer reads its Length to
            // decide how to find device IDs.
            get { return this.setupSteps; }
        }
    }
}
