/*
 * Installs one step of a USB driver package for a device and picks the method from the step file's
 * extension. INF files go through Windows driver-setup calls, DeviceHelper or the configured
 * helper tool. MSI packages run with silent switches, and any other file is started as a program.
 * Install is the only public entry, and each path returns true on success and may set NeedReboot,
 * which callers read after Install returns. The driver directory comes from the USBDriverInfo and
 * the file name, arguments and flags from the DriverSetupStep given to the constructor.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;

using ZALRELIN.Common;
using ZALRELIN.Device;
using ZALRELIN.Configuration;
using System.Security.Principal;

namespace ZALRELIN.DeviceManagement
{
    /// <summary>
    /// 驱动安装程序
    /// </summary> 
    public class DriverInstaller
    {
        private const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;   // msiexec: installed, reboot needed
        private USBDriverInfo driverInfo;     //驱动信息
        private DriverSetupStep step;         //驱动安装步骤信息
        /// <summary>
        /// Raised by the INF update loop and the MSI path. InstallInfDriverAuto and
        /// InstallInfDriverUAC also write it through out parameters, so those paths can reset it to
        /// false.
        /// </summary>
        private bool needReboot;              //是否需要重启
        /// <summary>
        /// Passed as the parent window to the driver-setup calls and the started processes, and
        /// given to the helper tool as a decimal string from IntPtr.ToString.
        /// </summary>
        private IntPtr wndOwner;              //操作驱动的窗口
        /// <summary>
        /// Only Android changes behaviour here: the exe path then hides the window and treats
        /// DriverArgs as a format template.
        /// </summary>
        private MobilePlatformID devicePlatform;   //设备平台 

        /// <summary>
        /// Stores the arguments without checks; Install reads the step first, so it must be
        /// non-null before Install is called.
        /// </summary>
        public DriverInstaller(USBDriverInfo info, DriverSetupStep step, IntPtr wndOwner, MobilePlatformID devicePlatform)
        {
            this.step = step;
            this.driverInfo = info;   
            this.wndOwner = wndOwner;
            this.devicePlatform = devicePlatform;
        }

        /// <summary>
        /// 安装驱动程序
        /// </summary>
        public bool Install(string deviceid)
        {
            bool result = false;
            // Only the extension is used, compared in lower case. For example, "Setup.MSI" gives
            // ".msi" and takes the MSI path. FileInfo throws for a null or empty name.
            FileInfo fi = new FileInfo(step.DriverFileName);
            switch (fi.Extension.ToLower())
            {
                //执行Inf文件安装
                case ".inf":
                    result = InstallInfDriver(deviceid);
                    break;

                //执行Msi包进行安装
                case ".msi":
                    result = InstallMsiDriver(deviceid);
                    break;

                //作为程序直接执行
                case ".exe":
                // A file with no extension or an unknown one is also started as a program.
                default:
                    result = InstallExeDriver(deviceid);
                    break;
            }
            return result;
        }

        /// <summary>
        /// 安装驱动（Exe格式安装包）
        /// </summary>
        private bool InstallExeDriver(string deviceid)
        {
            ProcessStartInfo psi = new ProcessStartInfo()
            {
                UseShellExecute = false,
                ErrorDialogParentHandle = wndOwner,
                FileName = Path.Combine(driverInfo.DriverPath, this.StepInfo.DriverFileName),
                Arguments = StepInfo.DriverArgs,
            };

            // Elevation is requested only for a limited account on Vista or later; an empty verb
            // starts the file normally. A verb takes effect only through the shell.
            String verb = (OSUtils.IsVistaOrUp && !OSUtils.IsAdminUser) ? "RunAs" : String.Empty;
            psi.Verb = verb;
            psi.UseShellExecute = verb.Length > 0;
            if (devicePlatform == MobilePlatformID.ID_PLATFORM_ANDROID)
            {
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // DriverArgs works as a format string here: {0} receives the device ID, {1} the
                // driver directory and {2} the owner handle as a decimal number. A literal brace
                // in DriverArgs would have to be doubled, or String.Format throws FormatException.
                psi.Arguments = String.Format(StepInfo.DriverArgs, deviceid, driverInfo.DriverPath, wndOwner.ToString());
            }
            int exitCode;
            // Blocks the calling thread until the installer exits, with no timeout.
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                exitCode = p.ExitCode;
            }

            // Exit code mapping: 0 succeeds, and 1 succeeds unless the driver's VID is 8888. Any
            // other positive or negative code fails, so VID 8888 with exit code 1 returns false.
            if (exitCode > 0)
            {
                if (exitCode == 1)
                {
                    if (DriverInfo.VID == 8888)
                        return false;
                    return true;
                }
                return false;
            }
            else if (exitCode == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// On Vista or later, installs the INF through DiInstallDriver with flags 0 and reports its
        /// reboot flag. On earlier systems it does nothing and returns false with needReboot
        /// cleared.
        /// </summary>
        private bool ForceInstallDriver(IntPtr hwnd, string infPath, out bool needReboot)
        {
            if (OSUtils.IsVistaOrUp)
            {
                return NativeMethods.DiInstallDriver(hwnd, infPath, 0, out needReboot);
            }
            else
            {
                needReboot = false;
                return false;
            }
        }   

        /// <summary>
        /// Stages the INF silently with SetupCopyOEMInf without binding it to a device. The
        /// 1024-character destination name buffer is filled but never read, and the method returns
        /// false before XP.
        /// </summary>
        private bool PreInstallOemInf(string infpath)
        {
            Int32 requiredBufferSize;
            bool ret = false;
            if (OSUtils.IsWindowsXPOrUp)
            {
                StringBuilder destinationInfName = new StringBuilder(1024);
                ret = NativeMethods.SetupCopyOEMInf(infpath, null,
                                               NativeMethods.OEMSourceMediaType.Manual,
                                               NativeMethods.OemCopyStyle.Silent,
                                               destinationInfName, destinationInfName.Capacity,
                                               out requiredBufferSize, null);
            }
            return ret;
        }

        /// <summary>
        /// 安装驱动（INF格式）
        /// </summary>
        private bool InstallInfDriver(string deviceid)
        {
            // Stays empty unless one of the lookups below finds IDs. An empty list leaves ret
            // false, and the method returns false without touching the INF.
            string[] CorrespondingPnPDeviceIDs = new string[0];
            bool ret = false;

            //安装驱动步骤数为1或是usb bus设备需要取组合设备。
            if (step.IsBusDriver || (driverInfo.SetupSteps.Length == 1))
            {
                // With NotNeed set, a device node that is already installed ends this step early
                // as a success, before any ID lookup.
                if (this.StepInfo.NotNeed)
                {
                    DeviceNodeStatus deviceInstallStatus = DeviceHelper.GetDeviceNodeStatus(deviceid);
                    if (deviceInstallStatus == DeviceNodeStatus.DN_INSTALL)
                    {
                        return true;
                    }
                }
                // Bus drivers and single-step packages target the composite device's IDs, and
                // other steps use the corresponding IDs. NotNeed is passed to either lookup.
                CorrespondingPnPDeviceIDs = DeviceHelper.GetCompositePnPDeviceIDs(deviceid, step.NotNeed);
            }
            else
            {
                CorrespondingPnPDeviceIDs = DeviceHelper.GetCorrespondingPnPDeviceIDs(deviceid, false, step.NotNeed);
            }

            //安装Inf文件中描述的驱动
            if (CorrespondingPnPDeviceIDs.Length > 0)
            {
                string szINFName = Path.Combine(driverInfo.DriverPath, StepInfo.DriverFileName);
                bool reboot = false;

                //Os is Vista or high and not admin user or os is x64 darling on x86 
                if ((OSUtils.IsVistaOrUp && !OSUtils.IsAdminUser) || OSUtils.OSBits == OSBits.Unknown)
                {
                   // Limited Vista accounts and an unknown OSBits value go through DeviceHelper,
                   // which falls back to the helper tool on an exception.
                   ret = InstallInfDriverAuto(szINFName, CorrespondingPnPDeviceIDs);
                }
                else
                {
                    if (step.Preinstall)
                    {
                        // Preinstall only stages the INF and updates no device, so the ID list
                        // matters only in being non-empty.
                        ret = PreInstallOemInf(szINFName);
                    }
                    else
                    {
                        DeviceHelper.SkipWUDriverUpdate();
                        int cnt = 0;
                        // Each ID is updated on its own, failures are skipped, and one success is
                        // enough. For example, with three IDs of which one updates, cnt is 1 and
                        // ret is true.
                        foreach (string id in CorrespondingPnPDeviceIDs)
                        {
                            if (NativeMethods.UpdateDriverForPlugAndPlayDevices(wndOwner, id,
                                szINFName, NativeMethods.InstallFlags.Default, out reboot))
                            {
                                cnt++;
                                if (reboot)
                                {
                                    // Only ever raises NeedReboot; a later device that needs no
                                    // reboot does not clear it.
                                    NeedReboot = true;
                                }
                            }
                        }
                        ret = (cnt > 0);
                    }
                }

                if (ret)
                {
                    if (step.IsBusDriver)
                    {
                        // After a successful bus driver install, polls every 500 ms for up to 10
                        // seconds (about 20 checks) until the lookup returns an ID. A timeout does
                        // not change ret. The TickCount difference stays correct across the
                        // counter's wraparound because int subtraction wraps.
                        int tick = Environment.TickCount;
                        while (Environment.TickCount - tick < 10 * 1000
                            && DeviceHelper.GetCorrespondingPnPDeviceIDs(deviceid, false, true).Length == 0)
                        {
                            Thread.Sleep(500);
                        }
                    }
                }
            }
            // False when no device was found or no driver update took.
            return ret;
        }
    
        /// <summary>
        /// Tries the in-process DeviceHelper routines first. An exception of any type from them
        /// reruns the same request through the external helper tool. Both routes write the
        /// needReboot field directly.
        /// </summary>
        private bool InstallInfDriverAuto(String szINFName, string[] correspondingPnPDeviceIDs)
        {
            try
            {    
                if (step.Preinstall)
                {
                   return DeviceHelper.PreInstallInfDriver(wndOwner, szINFName);
                }                    
                else
                {
                    return DeviceHelper.InstallInfDriver(wndOwner, szINFName, correspondingPnPDeviceIDs, out needReboot);
                }
                   
            }
            catch
            {
                return InstallInfDriverUAC(szINFName, correspondingPnPDeviceIDs, out needReboot);
            }
        }


        /// <summary>
        /// 安装INF驱动（调用外部工具）
        /// </summary>
        private bool InstallInfDriverUAC(String szINFName, string[] correspondingPnPDeviceIDs, out bool needReboot)
        {
            // When called from InstallInfDriverAuto the out parameter is the field, so this clears
            // any earlier reboot request before the tool runs.
            needReboot = false;
            ProcessStartInfo pStart = new ProcessStartInfo();
            pStart.ErrorDialogParentHandle = wndOwner;
            pStart.UseShellExecute = true;
            pStart.FileName = ZalrelinConfig.AppConfig.Drivers.DriverInstallerPath;
            string strPnpDeviceIDs = string.Join(" ", correspondingPnPDeviceIDs);
            string arg = "inf ";
            if (step.Preinstall)
            {
                arg += " /preinstall ";
            }
            // Command line layout: "inf", an optional /preinstall, the owner handle, the quoted
            // INF path, then the device IDs separated by spaces. For example: inf  /preinstall
            // 1234 "C:\drv\a.inf" ID1 ID2, where the two strings together produce the doubled
            // space.
            pStart.Arguments = arg + wndOwner.ToString() + " \"" + szINFName + "\" " + strPnpDeviceIDs;
            int iRet;
            using (Process p = Process.Start(pStart))
            {
                p.WaitForExit();
                iRet = p.ExitCode;
            }
            //0 installed
            //1 need reboot
            //-1 cancelled
            //-2 wrong parameter
            //-3 failed to get device
            //-4 failed to install driver
            if (iRet == 1)
            {
                needReboot = true;
            }
            // Both 0 and 1 count as success, and every negative code fails.
            return iRet >= 0;
        }


        /// <summary>
        /// 安装MSI格式驱动
        /// </summary>
        private bool InstallMsiDriver(String deviceid)
        {
            // Appends each silent-install switch only when it is missing, compared
            // case-insensitively. Empty DriverArgs becomes " /passive /qn /norestart", while args
            // already holding "/QN" gain only /passive and /norestart.
            string args = StepInfo.DriverArgs;
            if ((args.IndexOf("/passive", StringComparison.InvariantCultureIgnoreCase) < 0))
            {
                args += " /passive";
            }
            //如果参数中没有/quiet或/qn或/passive字样，则会弹出界面让用户操作。
            if ((args.IndexOf("/qn", StringComparison.InvariantCultureIgnoreCase) < 0))
            {
                args += " /qn";
            }

            //安装/升级/卸载后都不进行重启
            if ((args.IndexOf("/norestart", StringComparison.InvariantCultureIgnoreCase) < 0))
            {
                args += " /norestart";
            }

            //获取驱动路径
            string sourcePath = Path.Combine(DriverPath, StepInfo.DriverFileName);

            //是否是Vista系统，并且是用户权限
            bool isUACOs = OSUtils.IsVistaOrUp && !OSUtils.IsAdminUser;

            ProcessStartInfo pStart;
            //如果不是管理员权限，则通过权限工具执行驱动安装
            if (isUACOs)
            {
                // Limited accounts run the helper tool with the verb msi. The package path, the
                // whole switch string and the owner handle are each quoted as separate arguments.
                pStart = new ProcessStartInfo()
                {
                    ErrorDialogParentHandle = wndOwner,
                    FileName = ZalrelinConfig.AppConfig.Drivers.DriverInstallerPath,
                    Arguments = string.Format("msi \"{0}\" \"{1}\" \"{2}\"", sourcePath, args, wndOwner.ToString()),
                    UseShellExecute = true
                };
            }
            //直接执行驱动安装
            else
            {
                // Shell execution lets the .msi file open through its registered handler instead
                // of being run as an executable.
                pStart = new ProcessStartInfo()
                {
                    ErrorDialogParentHandle = wndOwner,
                    FileName = sourcePath,
                    Arguments = args,
                    UseShellExecute = true
                };
            }

            int exitCode;
            using (Process pro = Process.Start(pStart))
            {
                pro.WaitForExit();
                exitCode = pro.ExitCode;
            }

            // Exit code 0 succeeds, and so does the package's reboot-required code, which also
            // sets NeedReboot.
            bool ret = (exitCode == 0 || exitCode == ERROR_SUCCESS_REBOOT_REQUIRED);
            if (exitCode == ERROR_SUCCESS_REBOOT_REQUIRED)
                NeedReboot = true;
            // Only the last step rescans the device, and it rescans whether or not the package
            // succeeded.
            if (step.IsLastStep)
            {
                DeviceHelper.RescanDrivers(deviceid);
                // Before Vista, each child device gets its driver installed explicitly after a
                // successful MSI. A reboot that any child asks for sets NeedReboot.
                if (ret && !OSUtils.IsVistaOrUp)
                {
                   // Each child's install result is ignored and only its reboot flag is kept.
                   foreach (string id in  DeviceHelper.GetChildrenIds(deviceid, true, false))
                    {
                        bool reboot;
                        DeviceHelper.InstallDeviceNodeDriver(wndOwner, id, out reboot);
                        NeedReboot |= reboot;
                    }
                }
            }
            return ret;
        }



        /// <summary>
        /// 获取USB驱动信息.
        /// </summary>
        public USBDriverInfo DriverInfo
        {
            get { return this.driverInfo; }
        }

        /// <summary>
        /// 获取USB驱动当前安装的步骤信息.
        /// </summary>
        public DriverSetupStep StepInfo
        {
            get { return this.step; }
        }

        /// <summary>
        /// 手机驱动路径
        /// </summary>
        public string DriverPath
        {
            // Reads through to the USBDriverInfo, so a DriverPath set there after construction is
            // seen here.
            get { return driverInfo.DriverPath; }
        }

        /// <summary>
        /// 是否需要重启
        /// </summary>
        public bool NeedReboot
        {
            get { return needReboot; }
            // The INF and MSI paths set this; the out-parameter paths write the field directly.
            protected set { needReboot = value; }
        }
    }
}
