/*
 * Drives process startup and teardown around the framework Runtime. The constructor sets the
 * working directory and the DLL search paths, keeps the system and the display awake, builds
 * ApplicationInfo and registers it globally under "AppInfo". Startup then handles arguments and
 * enforces a single instance with a named mutex. It next installs an SvcApplication as the
 * runtime's application, runs Create, Initialize and Launch, and finally handles the
 * data-collection and test arguments. Exit terminates and disposes the runtime and the
 * application, then releases the mutex. Failures in the constructor and in Startup go to
 * GlobalExceptionHandler instead of propagating.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Bravevia.Phoenix.Framework;
using Bravevia.Phoenix.Localization;
using Bravevia.Phoenix.LogService;

namespace NcStudioSvc
{
    public class Bootstrapper
    {
        protected IApplicationInfo AppInfo;
        protected Runtime runtime;
        /// <summary>
        /// Guards InitRuntime against a second call, and lets HaltRuntime skip teardown when
        /// nothing was started.
        /// </summary>
        protected bool isRuntimeInited;
        /// <summary>
        /// Held as IDisposable so HaltRuntime can dispose the SvcApplication; the runtime receives
        /// the same object cast to IApplication.
        /// </summary>
        private IDisposable application;
        /// <summary>
        /// Kept open for the process lifetime, so any later instance sees createNew as false.
        /// </summary>
        private Mutex mutex;

        public Bootstrapper()
        {
            try
            {
                // Initialized before everything else, so the catch below can report failures from
                // the remaining setup through it.
                GlobalExceptionHandler.Initialize();

                SetProcessEnvironment();
                // Passing true adds the display flag, so the screen stays on as well as the
                // system.
                PreventSleep(true);
                AppInfo = new ApplicationInfo();
                G.AddObject(@"AppInfo",AppInfo);
                runtime = Runtime.Instance;
            }
            catch (Exception ex)
            {
                GlobalExceptionHandler.HandleException(new ExceptionInfo(ex, @"Bootstrapper Exception"));
            }
        }

        /// <summary>
        /// 此方法用于初始化UI线程，针对WPF应用，需要新开启一个STA的线程
        /// 针对winForm应用，只需直接调用此方法
        /// </summary>
        public virtual void Startup(string[] args)
        {
            try
            {
                // Shutdown calls Environment.Exit, so execution never continues past a failed
                // argument check or a second-instance detection.
                if (!PreArgs(args))
                {
                    Shutdown(-1);
                }

                bool createNew;
                // createNew is false when another process in the same session already created a
                // mutex with this name.
                mutex = new Mutex(false, @"SingletonPhoenixAppMutex", out createNew);
                if (!createNew)
                {
                    MessageBox.Show(Localizer.LS(@"Startup.AnotherSameAppIsRunning", @"另一个应用程序实例正在运行！"), AppInfo.ProcessName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    Shutdown(-1);
                }

                Log.Information(string.Format(Localizer.LS(@"Startup.StartNcStudio", @"{0}启动"), AppInfo.ProcessName));

                // The runtime must be launched before PostArgs, because TestManager exits through
                // Runtime.Instance.Application.
                InitRuntime();
                PostArgs(args);
            }
            catch (Exception ex)
            {
                GlobalExceptionHandler.HandleException(new ExceptionInfo(ex, @"Start Exception"));
            }
        }

        public void Exit()
        {
            HaltRuntime();
            mutex?.Dispose();
        }

        protected virtual void InitRuntime()
        {
            if (isRuntimeInited) return;
            // SvcApplication starts its poller thread when it is constructed, so the major thread
            // exists before Create runs.
            application = new SvcApplication();
            runtime.Application = application as IApplication;

            runtime.Create();
            runtime.Initialize();
            runtime.Launch();

            isRuntimeInited = true;
        }

        protected virtual void HaltRuntime()
        {
            try
            {
                // Runs even when the runtime never started. Without the Continuous flag, it only
                // resets the idle timer once.
                ResetSleepTimer();
                if (!isRuntimeInited) return;
                Runtime.Instance.Terminate();
                Runtime.Instance.Dispose();
                application?.Dispose();                
            }
            catch (Exception ex)
            {
                GlobalExceptionHandler.HandleException(new ExceptionInfo(ex, @"Exit Exception"));
            }
        }

        private void ShutDownComputer()
        {
            try
            {
                // Launches an immediate power-off; if shutdown.exe cannot be started, the process
                // itself exits with -1 instead.
                Process.Start(@"shutdown.exe", @"-s -t 0");
            }
            catch
            {
                Environment.Exit(-1);
            }
        }

        private void RestartComputer()
        {
            try
            {
                // Same as ShutDownComputer, except that -r requests a restart.
                Process.Start(@"shutdown.exe", @"-r -t 0");
            }
            catch
            {
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// 设置环境变量不要这么写「C:\Program Files (x86)\Weihong\Phoenix\;C:\Program Files (x86)\Weihong\Phoenix\bin\」
        /// </summary>
        protected static void SetProcessEnvironment()
        {
            try
            {
                var path = AppDomain.CurrentDomain.BaseDirectory;
                // Relative paths then resolve against the executable's directory, whatever
                // directory the process was started from.
                Directory.SetCurrentDirectory(path);

                // pathCache keeps the PATH seen on the first call in this process environment, so
                // repeated calls rebuild from that value instead of appending the subdirectories
                // again.
                var oldPath = Environment.GetEnvironmentVariable(@"pathCache");
                if (oldPath == null)
                {
                    oldPath = Environment.GetEnvironmentVariable(@"path");
                    Environment.SetEnvironmentVariable(@"pathCache", oldPath);
                }

                oldPath = string.IsNullOrEmpty(oldPath) ? "" : oldPath + ";";

                var privatePath = string.Empty;
                // Each directory returned is appended to PATH with a trailing backslash, and its
                // path relative to the base directory goes into the private probing list. For
                // example, base C:\App\ with C:\App\bin gives PATH "...;C:\App\bin\;" and the
                // private path "bin;".
                var dirs = Directory.GetDirectories(path, @".", SearchOption.AllDirectories);
                if (dirs != null)
                {
                    dirs.ToList().ForEach(item =>
                    {
                        oldPath += item + @"\;";
                        privatePath += item.Substring(path.Length) + @";";
                    });
                }

                Environment.SetEnvironmentVariable(@"path", oldPath);
                AppDomain.CurrentDomain.SetData(@"PRIVATE_BINPATH",privatePath);

                // Private reflection into the .NET Framework loader's fusion context pushes the
                // new PRIVATE_BINPATH into the live assembly probing. If either non-public method
                // is not found, the Invoke on null throws into the catch below.
                var updateContextProperty = typeof(AppDomainSetup).GetMethod(@"UpdateContextProperty", BindingFlags.Static | BindingFlags.NonPublic);
                var getFusionContext = typeof(AppDomain).GetMethod(@"GetFusionContext", BindingFlags.NonPublic | BindingFlags.Instance);
                updateContextProperty.Invoke(null, new Object[] { getFusionContext.Invoke(AppDomain.CurrentDomain, null), "PRIVATE_BINPATH", privatePath });
            }
            catch (Exception ex)
            {
                GlobalExceptionHandler.HandleException(new ExceptionInfo(ex, @"SetProcessEnvironment Exception"));
            }
        }

        private void Shutdown(int exitCode)
        {
            Environment.Exit(exitCode);
        }

        protected bool PreArgs(String[] args)
        {
            if (args.Contains(@"-n"))
            {
                //NcStudio启动phoenix时使用，被启动软件显示系统设置界面，退出此局部NcStudio软件
                AppInfo.IsSystemShell = true;
            }

            if (args.Contains(@"-p"))
            {
                AppDomain.CurrentDomain.SetData(@"PmtTemplate", true);
            }

            if (args.Contains(@"-z"))
            {
                AppDomain.CurrentDomain.SetData(@"ZuaDebugMode", true);
                AppDomain.CurrentDomain.SetData(@"ZuaDebugString", @"require(""LuaDebug"") Debugger.Start(""{0}"")");
            }

            //环境变量设置,例如 环境变量+=使用IP设置 -e:_AS_DEBUG_SERVER_IP_=10.0.3.139,
            foreach (var arg in args)
            {
                // An argument of the form -e:NAME=VALUE sets a process environment variable. A
                // value containing another '=' splits into more than two parts and is ignored, as
                // is an argument with no '='. For example, "-e:A=b=c" sets nothing.
                var prefix = @"-e:";
                if (arg.Length < prefix.Length)
                {
                    continue;
                }

                if (!arg.Substring(0, prefix.Length).Equals(prefix))
                {
                    continue;
                }

                var nameValue = arg.Substring(prefix.Length).Split('=');
                if (nameValue.Length == 2)
                {
                    Environment.SetEnvironmentVariable(nameValue[0], nameValue[1]);
                }
            }

            if (!DealLastProcess(args))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Waits for the process named by an id:N argument; when several appear, the last one wins.
        /// With no arguments, no id argument, or no such process, startup continues.
        /// </summary>
        protected bool DealLastProcess(string[] args)
        {
            if (args.Length == 0)
            {
                return true;
            }

            int processid = -1;
            for (var i = 0; i < args.Length; i++)
            {
                var par = args[i];
                if (par.StartsWith(@"id:"))
                {
                    int.TryParse(par.Substring(3), out processid);
                }
            }

            if (processid == -1)
            {
                return true;
            }

            Process lastProcess = null;
            try
            {
                lastProcess = Process.GetProcessById(processid);
            }
            catch { }

            if (lastProcess == null)
            {
                return true;
            }

            // Waits at most 3000 ms; a process still running after that makes PreArgs fail, and
            // Startup exits with -1.
            lastProcess.WaitForExit(3000);

            if (!lastProcess.HasExited)
            {
                return false;
            }

            return true;
        }

        protected void PostArgs(String[] args)
        {
            if (args == null || args.Length == 0)
            {
                return;
            }

            CollectData(args);
            RunTest(args);
        }

        protected void CollectData(string[] args)
        {
            try
            {
                // Only the first argument is checked for -d. When it is present,
                // GCollection.Collect is looked up by name in the runtime's assembly and invoked,
                // and the process then exits with code 0, so no test runs.
                if (args[0].Equals(@"-d", StringComparison.CurrentCultureIgnoreCase))
                {
                    var collectionType = Runtime.Instance.GetType().Assembly.GetType("Bravevia.Phoenix.Framework.GCollection");
                    if (collectionType != null)
                    {
                        collectionType.GetMethod(@"Collect").Invoke(null, null);
                    }
                    Shutdown(0);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"CollectData Exception:" + ex.Message);
            }
        }

        protected void RunTest(String[] args)
        {
            string luaPath = null;
            string circlePath = null;
            // An argument needs more than three characters after trimming. The first two
            // characters select the kind, and the value starts at the fourth, skipping one
            // separator: "-t:test.lua" gives "test.lua". The last -t or -c wins.
            for (var i = 0; i < args.Length; i++)
            {
                var trimArg = args[i].Trim();
                if (trimArg.Length <= 3)
                {
                    continue;
                }

                var key = trimArg.Substring(0, 2);

                if (key.Equals(@"-t", StringComparison.OrdinalIgnoreCase))
                {
                    luaPath = trimArg.Substring(3);
                }
                else if (key.Equals(@"-c", StringComparison.OrdinalIgnoreCase))
                {
                    circlePath = trimArg.Substring(3);
                }
            }

            // Without a -t argument no test runs, even when -c is given.
            if (luaPath == null)
            {
                return;
            }

            try
            {
                TestManager.Run(luaPath, circlePath);
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"AutoTest Exception:" + ex.Message);
                // A test that fails to start exits the process with code 1.
                Shutdown(1);
            }
        }

        /// <summary>
        /// 开启系统保持屏幕不显示标志
        /// </summary>
        /// <param name="includeDisplay">是否屏幕不显示</param>
        protected static void PreventSleep(bool includeDisplay = false)
        {
            if (includeDisplay)
            {
                // With Continuous set, the request stays in effect until a later Continuous call
                // replaces it. System keeps the machine awake, and Display also keeps the screen
                // on.
                NativeMethods.SetThreadExecutionState(NativeMethods.ExecutionFlag.System | NativeMethods.ExecutionFlag.Display | NativeMethods.ExecutionFlag.Continuous);
                return;
            }
            NativeMethods.SetThreadExecutionState(NativeMethods.ExecutionFlag.System | NativeMethods.ExecutionFlag.Continuous);
        }

        /// <summary>
        /// 恢复系统自动睡眠
        /// </summary>
        protected static void RestoreSleep()
        {
            // Continuous alone clears the earlier System and Display requirements, so the machine
            // can sleep normally again.
            NativeMethods.SetThreadExecutionState(NativeMethods.ExecutionFlag.Continuous);
        }

        /// <summary>
        /// 重置系统自动睡眠等待时间
        /// </summary>
        /// <param name="includeDisplay"></param>
        protected static void ResetSleepTimer(bool includeDisplay = false)
        {
            // Without Continuous, these flags only reset the idle timers once and leave any
            // standing request unchanged.
            if (includeDisplay)
            {
                NativeMethods.SetThreadExecutionState(NativeMethods.ExecutionFlag.System | NativeMethods.ExecutionFlag.Display);
                return;
            }
            NativeMethods.SetThreadExecutionState(NativeMethods.ExecutionFlag.System);
        }
    }
}
