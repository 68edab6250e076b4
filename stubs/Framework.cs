// Stand-in for the Bravevia.Phoenix framework (runtime, global object registry, exception handler,
// system tasks, Lua library): only the members the service calls. No registry serves the real one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Bravevia.Phoenix.LogService;

namespace Bravevia.Phoenix.Framework
{
    public interface IApplicationInfo
    {
        string ProcessName { get; }
        bool IsSystemShell { get; set; }
    }

    public interface IApplication
    {
        AbstractMajorTimer MajorTimer { get; }
        void SendMajor(SendOrPostCallback d, object state);
    }

    public abstract class AbstractMajorTimer
    {
        public uint InnerInterval { get; protected set; }
        public uint Interval { get; protected set; }
        public uint IdleInterval { get; protected set; }

        public event EventHandler InnerTick;
        public event EventHandler Tick;
        public event EventHandler IdleTick;

        protected void RaiseInnerTick() => InnerTick?.Invoke(this, EventArgs.Empty);
        protected void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
        protected void RaiseIdleTick() => IdleTick?.Invoke(this, EventArgs.Empty);

        public abstract void Start();
        public abstract void Stop();
    }

    public sealed class Runtime : IDisposable
    {
        public static Runtime Instance { get; } = new Runtime();

        public IApplication Application { get; set; }

        public void Create() => Log.Information(@"Runtime created");

        public void Initialize() => Log.Information(@"Runtime initialized");

        /// <summary>
        /// Starts the major timer on the major thread: a timer enabled from another thread is not
        /// seen by a poller that already waits with no timer due.
        /// </summary>
        public void Launch()
        {
            Application.SendMajor(state => Application.MajorTimer.Start(), null);
            Log.Information(@"Runtime launched");
        }

        public void Terminate() => Application?.MajorTimer.Stop();

        public void Dispose() => Application = null;
    }

    /// <summary>The global object registry; a later add under a name replaces the earlier one.</summary>
    public static class G
    {
        private static readonly Dictionary<string, object> Objects = new Dictionary<string, object>();

        public static void AddObject(string name, object obj)
        {
            lock (Objects) Objects[name] = obj;
        }

        internal static KeyValuePair<string, object>[] All()
        {
            lock (Objects) return Objects.ToArray();
        }
    }

    /// <summary>Data collection: prints every readable public property of each G object.</summary>
    public static class GCollection
    {
        public static void Collect()
        {
            foreach (var pair in G.All())
            {
                foreach (var property in pair.Value.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
                {
                    Console.WriteLine(@"{0}.{1}={2}", pair.Key, property.Name, property.GetValue(pair.Value));
                }
            }
        }
    }

    public class ExceptionInfo
    {
        public ExceptionInfo(Exception exception, string context)
        {
            Exception = exception;
            Context = context;
        }

        public Exception Exception { get; }
        public string Context { get; }
    }

    public static class GlobalExceptionHandler
    {
        public static void Initialize()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) => HandleException(new ExceptionInfo(e.ExceptionObject as Exception, @"Unhandled Exception"));
            System.Windows.Forms.Application.ThreadException += (s, e) => HandleException(new ExceptionInfo(e.Exception, @"Thread Exception"));
        }

        public static void HandleException(ExceptionInfo info)
        {
            Log.Error(info.Context + @": " + info.Exception?.Message);
        }
    }

    public interface ISystemTask
    {
        string Name { get; }
        bool IsWorking { get; }
    }

    public class SystemTaskManager : List<ISystemTask>
    {
        public static SystemTaskManager Instance { get; } = new SystemTaskManager();

        public bool IsWorking => this.Any(task => task.IsWorking);
    }

    public static class LuaRuntime
    {
        /// <summary>
        /// Makes every G object a Lua global under its G name; in Lua debug mode (-z) the state
        /// also runs the debug start string with the debug server's address.
        /// </summary>
        public static void SetLuaLibrary(LuaNet.NLua lua)
        {
            foreach (var pair in G.All())
            {
                lua[pair.Key] = pair.Value;
            }

            if (AppDomain.CurrentDomain.GetData(@"ZuaDebugMode") is bool debug && debug)
            {
                var debugString = (string)AppDomain.CurrentDomain.GetData(@"ZuaDebugString");
                lua.State.DoString(string.Format(debugString, Environment.GetEnvironmentVariable(@"_AS_DEBUG_SERVER_IP_")));
            }
        }
    }

    public static class ObjectExtension
    {
        public static void ThrowRequires(this object obj, bool condition, string message)
        {
            if (!condition) throw new ArgumentException(message);
        }

        public static string GetTraceMessage(this Exception ex) => ex.Message + Environment.NewLine + ex.StackTrace;
    }
}
