/*
 * Holds the settings for one step of a driver package: the file to run or install, its arguments,
 * and flags that steer DriverInstaller (NotNeed, Preinstall, IsBusDriver). The constructor fixes
 * every value except three: IsLastStep and DriverArgs, which only code in the same assembly can
 * set, and NotNeed, which has a public setter.
 */
using System;

namespace ZALRELIN.DeviceManagement
{
    /// <summary>
    /// 驱动安装的步骤
    /// </summary>
    public class DriverSetupStep
    {
        private int driverId;
        private int step;
        private string driverFileName;
        private string driverArgs;
        private bool needReboot;
        private bool notneed;
        private bool preinstall;
        private bool isbusdriver;
        /// <summary>
        /// Neither constructor sets it, so it stays false until IsLastStep is assigned.
        /// DriverInstaller runs the MSI rescan and child installs only when it is true.
        /// </summary>
        private bool isLastStep;


        /// <summary>
        /// 初始化一个新的 <see cref="DriverSetupStep"/> 实例
        /// </summary>
        /// <param name="driverId">驱动ID.</param>
        /// <param name="step">驱动安装步骤.</param>
        /// <param name="driverFileName">驱动文件名.</param>
        /// <param name="driverArgs">安装驱动使用到的参数.</param>
        /// <param name="needReboot">Indicating whether need to reboot after install driver.</param>
        public DriverSetupStep(int driverId, int step, String driverFileName, string driverArgs, bool needReboot)
            :this(driverId, step, driverFileName, driverArgs, needReboot, false, false, false)
        {
        }

        /// <summary>
        /// The short constructor forwards here with notneed, preinstall and isbusdriver all false.
        /// </summary>
        public DriverSetupStep(int driverId, int step, String driverFileName, string driverArgs, bool needReboot, bool notneed, bool preinstall, bool isbusdriver)
        {
            this.driverId = driverId;
            this.step = step;
            this.driverFileName = driverFileName;
            this.driverArgs = driverArgs;
            this.needReboot = needReboot;
            this.notneed = notneed;
            this.preinstall = preinstall;
            this.isbusdriver = isbusdriver;
        }

        /// <summary>
        /// 驱动ID.
        /// </summary>
        public int DriverId
        {
            get { return this.driverId; }
        }

        /// <summary>
        /// 驱动安装步骤.
        /// </summary>
        public int Step
        {
            get { return this.step; }
        }


        /// <summary>
        /// 是不是安装的最后一个步骤.
        /// </summary>
        public bool IsLastStep
        {
            get { return isLastStep; }
            internal set { isLastStep = value; }
        }



        /// <summary>
        /// 驱动文件名.
        /// </summary>
        public string DriverFileName
        {
            get { return driverFileName; }
        }


        /// <summary>
        /// 安装驱动使用到的参数.
        /// </summary>
        public string DriverArgs
        {
            get { return driverArgs; }
            // Writable only within the assembly. DriverInstaller reads it each time it builds a
            // command line, so a change made before Install takes effect.
            internal set { driverArgs = value;}
        }


        /// <summary>
        /// 是否需要重启
        /// </summary>
        public bool NeedReboot
        {
            // Fixed at construction. DriverInstaller decides reboots from installer results and
            // does not read this flag.
            get { return needReboot; }
        }

        public bool NotNeed
        {
            get { return this.notneed; }
            // DriverInstaller reads it to allow the early exit for an installed device node and
            // passes it to the device ID lookups.
            set { this.notneed = value; }
        }

        public bool Preinstall
        {
            get { return this.preinstall; }
        }
        public bool IsBusDriver
        {
            get { return this.isbusdriver; }
        }
    }
}
