/*
 * Runs an automated Lua test script on a background worker and turns its result into the process
 * exit code. Run resolves paths against the base directory and can load a second script into a
 * separate Lua state, calling its OnTimer function every 100 ms; then it starts the worker. The
 * worker records 0 only when the script's first return value parses as true. On completion
 * Shutdown stops the timer and exits the process from the major thread through SendMajor.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using LuaNet;
using Bravevia.Phoenix.Framework;

namespace NcStudioSvc
{
    public static class TestManager
    {
        static TestManager()
        {
            work = new BackgroundWorker {WorkerSupportsCancellation = true};
            work.DoWork += work_DoWork;
            work.RunWorkerCompleted += work_RunWorkerCompleted;

            // Two Lua states keep the timer script's globals apart from the test script's, since
            // the two run on different threads.
            TimerLua = new NLua();
            Lua = new NLua();
            LuaRuntime.SetLuaLibrary(Lua);
            LuaRuntime.SetLuaLibrary(TimerLua);
        }

        private static void work_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Shutdown();
        }

        private static void work_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                var result = Lua.DoFile(LuaPath);
                // Returning nothing, nil, or a value whose text is not "True" or "False" in any
                // letter case counts as failure: return true passes, return 1 fails.
                if (result == null || result[0] == null)
                {
                    ApplicationResult = 1;
                    return;
                }

                bool boolResult;
                if (!bool.TryParse(result[0].ToString(), out boolResult))
                {
                    ApplicationResult = 1;
                    return;
                }

                if (!boolResult)
                {
                    ApplicationResult = 1;
                    return;
                }

                ApplicationResult = 0;
            }
            catch (Exception ex)
            {
                ApplicationResult = 1;
                Console.WriteLine(@"Test Work Exception :{0}", ex.GetTraceMessage());
                Shutdown();
            }
        }

        private static object TickFunction { get; set; }

        public static void Run(string luaPath,string circlePath)
        {
            if (string.IsNullOrEmpty(luaPath))
            {
                throw new Exception(@"unfind luaPath : null");
            }

            LuaPath = Path.IsPathRooted(luaPath) ? luaPath : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, luaPath);

            if (!string.IsNullOrEmpty(circlePath))
            {
                CirclePath = Path.IsPathRooted(circlePath) ? circlePath : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, circlePath);
            }

            // CirclePath is static and never cleared, so a later Run without a circle path reuses
            // the earlier timer script.
            if (CirclePath != null)
            {
                if (!File.Exists(CirclePath))
                {
                    throw new Exception(@"unfind circlePath:" + CirclePath);
                }

                Console.WriteLine(@"开始启动定时器。。。");
                TimerLua.DoFile(CirclePath);
                TickFunction = TimerLua[@"OnTimer"];

                if (TickFunction != null && NLua.IsLuaFunction(TickFunction))
                {
                    Thread.Sleep(100);
                    // Ticks start 10 ms after creation and repeat every 100 ms, each passing 100
                    // to OnTimer; the lock stops overlapping callbacks from entering the Lua state
                    // together.
                    Timer = new Timer(o =>
                    {
                        try
                        {
                            lock (lockObject)
                            {
                                if (TickFunction != null)
                                {
                                    TimerLua.CallFunction(TickFunction, 100);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ApplicationResult = 1;
                            Console.WriteLine("Test Timer Exception :{0}  \r\n {1}", ex.Message, ex.StackTrace);
                            Shutdown();
                        }
                    }, null, 10, 100);
                }
            }

            Console.WriteLine(@"开始启动后台执行。。。");
            work.RunWorkerAsync();
        }

        public static void Shutdown()
        {
            if (ApplicationResult == 0)
            {
                Console.WriteLine(@"程序退出，退出码0：。。。。。。");
            }
            else
            {
                Console.WriteLine(@"程序退出，退出码x：。。。。。。");
            }

            // Interlocked.Exchange hands the timer to only one caller, so concurrent Shutdown
            // calls dispose it at most once.
            Interlocked.Exchange(ref Timer, null)?.Dispose();
            // SendMajor blocks until Environment.Exit runs on the major thread with the boxed exit
            // code.
            Runtime.Instance.Application.SendMajor(Shutdown, ApplicationResult);
        }

        private static void Shutdown(object ret)
        {
            try
            {
                Environment.Exit((int)ret);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        static NLua Lua = null;
        static NLua TimerLua = null;
        static BackgroundWorker work = null;
        static string LuaPath = null;
        static string CirclePath = null;
        static int ApplicationResult = 0;
        static Timer Timer = null;
        static object lockObject = new object();
    }
}
