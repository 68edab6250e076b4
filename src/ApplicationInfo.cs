/*
 * Gathers process, configuration and machine details once at construction, and exposes write-only
 * boolean properties that trigger application actions when set to true. The constructor reads
 * App.cfg from the base directory into Name, SetupName, VersionLevel, Version and TransformItems,
 * then fills in the host name, the workgroup and the address of the first suitable Ethernet
 * adapter. Restart, Close, Reboot, Shutdown and their Direct variants all pass through
 * CheckIsBusy, which refuses the action while SystemTaskManager reports work in progress. Of the
 * non-direct forms, Restart and Close ask for confirmation, while Reboot and Shutdown forward
 * straight to their direct form. RunNcCloudAdapter and ShowDeskTop start external programs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Bravevia.Phoenix.Framework;
using Bravevia.Phoenix.Localization;
using Bravevia.Phoenix.LogService;

namespace NcStudioSvc
{
    /// <summary> 应用程序信息类 <see cref="IApplicationInfo" /></summary>
    public class ApplicationInfo : IApplicationInfo
    {
        /// <summary>
        /// Cached on first read, so the process lookup runs only once per instance.
        /// </summary>
        private string processName;
        public string ProcessName
        {
            get
            {
                if (processName == null)
                {
                    processName = Process.GetCurrentProcess().ProcessName;
                }
                return processName;
            }
        }

        private string exeFilePath;
        public string ExeFilePath
        {
            get
            {
                if (exeFilePath == null)
                {
                    // MainModule gives the full path of the running executable; it is cached the
                    // same way as ProcessName.
                    exeFilePath = Process.GetCurrentProcess().MainModule.FileName;
                }
                return exeFilePath;
            }
        }

        /// <summary>
        /// Stays empty until DoRunNcCloudAdapter resolves the executable through the registry; once
        /// it is set, later calls skip the lookup.
        /// </summary>
        private string ncCloudAdapterPath = string.Empty;

        /// <summary>
        /// A missing App.cfg or a missing element in it makes this constructor throw, while
        /// LoadPCInformation catches its own errors.
        /// </summary>
        public ApplicationInfo()
        {
            LoadAppConfig();
            LoadPCInformation();
        }

        private string name;

        /// <summary>
        /// Falls back to the process name whenever the stored value is null or empty, for example
        /// when App.cfg has an empty Name element.
        /// </summary>
        public string Name
        {
            get
            {
                if (string.IsNullOrEmpty(name))
                {
                    name = ProcessName;
                }
                return name;
            }
            private set { name = value; }
        }

        private string version;
        public string Version
        {
            get
            {
                // An empty Version element yields the default "1.0".
                if (string.IsNullOrEmpty(version))
                {
                    version = @"1.0";
                }
                return version;
            }
            private set { version = value; }
        }

        public string VersionLevel { get; private set; }

        public string SetupName { get; private set; }
        public List<ExpandoObject> TransformItems { get; private set; }

        private void LoadAppConfig()
        {
            // All five elements are required: XElement.Element returns null for a missing one, and
            // the following .Value or .Elements() call then throws.
            var xml = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"App.cfg"));
            Name = xml.Element(@"Name").Value;
            SetupName = xml.Element(@"SetupName").Value;
            VersionLevel = xml.Element(@"VersionLevel").Value;
            Version = xml.Element(@"Version").Value;

            var transform = xml.Element(@"TransformItems").Elements();
            TransformItems = new List<ExpandoObject>();

            // Each child of TransformItems becomes a dynamic object whose Type member is the
            // element's local name and whose other members are its attributes as strings. For
            // example, <Copy From="a" To="b"/> gives Type="Copy", From="a", To="b". An attribute
            // named Type overwrites the element name because attributes are copied afterwards.
            foreach (var t in transform)
            {
                var obj = new ExpandoObject();
                var attrs = (IDictionary<String, Object>) obj;
                attrs["Type"] = t.Name.LocalName;
                foreach (var attr in t.Attributes())
                {
                    if(attr == null) continue;
                    attrs[attr.Name.LocalName] = attr.Value;
                }

                TransformItems.Add(obj);
            }
        }

        /// <summary>
        /// Write-only trigger, and the other boolean action properties below work the same way:
        /// assigning false does nothing, and true starts the action.
        /// </summary>
        public bool Restart
        {
            set
            {
                if(!value) return;
                DoRestart();
            }
        }

        public bool RunNcCloudAdapter
        {
            set
            {
                if (!value) return;
                DoRunNcCloudAdapter();
            }
        }

        private void DoRunNcCloudAdapter()
        {
            try
            {
                // The registry lookup runs only until a valid path is found. A missing key, a
                // missing InstallLocation value or an absent executable each logs the same warning
                // and leaves the path empty, so the next call tries again.
                if (string.IsNullOrWhiteSpace(ncCloudAdapterPath))
                {
                    // 读取注册表获取安装目录
                    string valueName = "InstallLocation";
                    string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A12F97E0-5776-45D8-86BC-182B73B5DC37}_is1\";
                    var registryKey = Registry.LocalMachine.OpenSubKey(uninstallKey);
                    if (registryKey == null)
                    {
                        Log.Warning(Localizer.LS("Startup.ncCloudAdapterNotInstall", @"云服务未安装！"));
                        return;
                    }
                    var location = registryKey.GetValue(valueName);
                    registryKey.Dispose();
                    if (location == null)
                    {
                        Log.Warning(Localizer.LS("Startup.ncCloudAdapterNotInstall", @"云服务未安装！"));
                        return;
                    }
                    var path = Path.Combine(location.ToString(), "NcCloudAdapterUI.exe");
                    if (!File.Exists(path))
                    {
                        Log.Warning(Localizer.LS("Startup.ncCloudAdapterNotInstall", @"云服务未安装！"));
                        return;
                    }
                    ncCloudAdapterPath = path;
                }
                // Any exception, whether from registry access or from starting the process, is
                // logged as a warning and not passed to the setter's caller.
                Process.Start(ncCloudAdapterPath);
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }
        }

        public bool DirectRestart
        {
            set
            {
                if (!value) return;
                DoDirectRestart();
            }
        }

        public bool Close
        {
            set
            {
                if (!value) return;
                DoClose();
            }
        }

        public bool DirectClose
        {
            set
            {
                if (!value) return;
                DoDirectClose();
            }
        }

        public bool Reboot
        {
            set
            {
                if (!value) return;
                DoReboot();
            }
        }

        public bool DirectReboot
        {
            set
            {
                if (!value) return;
                DoDirectReboot();
            }
        }

        public bool Shutdown
        {
            set
            {
                if (!value) return;
                DoShutdown();
            }
        }

        public bool DirectShutdown
        {
            set
            {
                if (!value) return;
                if(CheckIsBusy()) return;

                DoDirectShutdown();
            }
        }

        private void DoRestart()
        {
            if(CheckIsBusy()) return;

            // The OK/Cancel dialog blocks the calling thread, and DoDirectRestart checks the busy
            // state again, so a task that started while the dialog was open still prevents the
            // restart.
            if (DialogResult.OK == MessageBox.Show(Localizer.LS(@"Startup.SureToRestart", @"确定要重启软件？"), ProcessName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question))
            {
                DoDirectRestart();
            }
        }

        private void DoDirectRestart()
        {
            if (CheckIsBusy()) return;
            // Application.Restart is the WinForms call that exits the application and starts a new
            // instance with the same command line.
            Application.Restart();
        }

        private void DoClose()
        {
            if (CheckIsBusy()) return;

            if (DialogResult.OK == MessageBox.Show(Localizer.LS(@"Startup.SureToClose", @"确定要关闭软件？"), ProcessName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question))
            {
                Application.Exit();
            }
        }

        private void DoDirectClose()
        {
            if (CheckIsBusy()) return;

            // Only this direct path closes the log before exiting; the confirmed Close exits
            // without doing so.
            Log.Close();
            Application.Exit();
        }

        private void DoReboot()
        {
            if (CheckIsBusy()) return;

            DoDirectReboot();
        }

        private void DoDirectReboot()
        {
            if (CheckIsBusy()) return;

            MessageBox.Show(@"暂未实现关机");
        }

        private void DoShutdown()
        {
            if (CheckIsBusy()) return;
            
            DoDirectShutdown();
        }

        private void DoDirectShutdown()
        {
            if (CheckIsBusy()) return;

            MessageBox.Show(@"暂未实现关机");
        }

        /// <summary>
        /// Returns true whenever the manager as a whole reports work, even if no individual task
        /// does, and in that case nothing is logged. When tasks are working, only the first one is
        /// named in the warning.
        /// </summary>
        private bool CheckIsBusy()
        {
            var manager = SystemTaskManager.Instance;
            if (manager.IsWorking)
            {
                foreach (var singleTask in manager)
                {
                    if (singleTask.IsWorking)
                    {
                        Log.Warning(string.Format(Localizer.LS(@"Startup.IsBusy", @"[{0}]非空闲状态，不能执行此操作。"), singleTask.Name));
                        break;
                    }
                }
                return true;
            }
            return false;
        }

        public bool ShowDeskTop
        {
            set
            {
                if (!value) return;
                DoShowDeskTop();
            }
        }

        /// <summary>
        /// Always false: this class reports no modal dialog.
        /// </summary>
        public bool HasModal { get { return false; } }

        private void DoShowDeskTop()
        {
            //启动资源管理器 
            if (Process.GetProcessesByName("explorer").Length == 0)
            {
                // Starts explorer from the windir directory, or from c:\windows\ when that
                // variable is unset, and pauses 100 ms before the desktop is toggled.
                ProcessStartInfo info = new ProcessStartInfo();//知道的资源管理器在c:\windows\explorer.exe，所以这样启动explorer
                string windir = Environment.GetEnvironmentVariable("windir");
                if (String.IsNullOrEmpty(windir))
                    windir = @"c:\windows\";
                info.WorkingDirectory = windir;
                info.FileName = "explorer.exe";
                Process.Start(info);
                Thread.Sleep(100);
            }
            //显示桌面 

            Type tyShell = Type.GetTypeFromProgID("Shell.Application");
            // Shell.Application is created through its COM ProgID. ToggleDesktop minimises or
            // restores all windows, so calling this twice undoes the first call.
            dynamic shell = Activator.CreateInstance(tyShell);
            tyShell.InvokeMember("ToggleDesktop", BindingFlags.InvokeMethod, null, shell, null);
        }

        /// <summary>
        /// Set to true by Bootstrapper.PreArgs when the -n argument is present; nothing in this
        /// class reads it.
        /// </summary>
        public bool IsSystemShell { get; set; }

        public string PCName { get; private set; }

        public string Workgroup { get; private set; }

        public string IPAddress { get; private set; }

        public string IPv4Mask { get; private set; }

        public string DefaultGateWay { get; private set; }

        private void LoadPCInformation()
        {
            try
            {
                // PCName is set first, so it keeps its value if a later step throws; errors go to
                // the console and leave the remaining fields null.
                PCName = System.Net.Dns.GetHostName();

                // A return value of 0 means success. The returned name is used only when the
                // machine is joined to a workgroup; a domain join, no join or a failed call all
                // give the fixed fallback name instead.
                if (NativeMethods.NetGetJoinInformation(null, out var domainNamePtr, out var status) == 0 && status == NetJoinStatus.NetSetupWorkgroupName)
                {
                    Workgroup = System.Runtime.InteropServices.Marshal.PtrToStringAuto(domainNamePtr);
                }
                else
                {
                    Workgroup = "BRAVEVIA";
                }

                // Takes the first Ethernet adapter with both an IPv4 unicast address and an IPv4
                // gateway; with none, the three network properties stay null.
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only the interface type is tested, not its operational status, and both the
                    // unicast and the gateway entries are filtered to IPv4.
                    if (ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Ethernet) continue;
                    var ipProperties = ni.GetIPProperties();
                    var unicast = ipProperties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    var gateway = ipProperties.GatewayAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (unicast == null || gateway == null) continue;
                    IPAddress = unicast.Address.ToString();
                    IPv4Mask = unicast.IPv4Mask.ToString();
                    DefaultGateWay = gateway.Address.ToString();
                    break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
