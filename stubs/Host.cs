// Stand-ins for two Windows kernel services that Mono does not give across processes: a named
// mutex that other processes see, and a wait on a process that is not this one's child (Mono's
// WaitForExit returns at once for those). Both take the place of the System types in NcStudioSvc.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NcStudioSvc
{
    /// <summary>Holds a lock on a file named after the mutex; the lock ends with the process.</summary>
    public sealed class Mutex : IDisposable
    {
        private readonly FileStream lockFile;

        public Mutex(bool initiallyOwned, string name, out bool createdNew)
        {
            lockFile = new FileStream(Path.Combine(Path.GetTempPath(), name + @".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                lockFile.Lock(0, 1);
                createdNew = true;
            }
            catch (IOException)
            {
                createdNew = false;
            }
        }

        public void Dispose() => lockFile.Dispose();
    }

    /// <summary>Hands on to System.Diagnostics.Process; waits for another process by polling.</summary>
    public sealed class Process
    {
        private readonly System.Diagnostics.Process process;

        private Process(System.Diagnostics.Process process) => this.process = process;

        public static System.Diagnostics.Process GetCurrentProcess() => System.Diagnostics.Process.GetCurrentProcess();
        public static System.Diagnostics.Process[] GetProcessesByName(string name) => System.Diagnostics.Process.GetProcessesByName(name);
        public static Process GetProcessById(int id) => new Process(System.Diagnostics.Process.GetProcessById(id));
        public static System.Diagnostics.Process Start(string fileName) => System.Diagnostics.Process.Start(fileName);
        public static System.Diagnostics.Process Start(string fileName, string arguments) => System.Diagnostics.Process.Start(fileName, arguments);
        public static System.Diagnostics.Process Start(ProcessStartInfo startInfo) => System.Diagnostics.Process.Start(startInfo);

        public bool HasExited => process.HasExited;

        public bool WaitForExit(int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!HasExited && watch.ElapsedMilliseconds < milliseconds)
            {
                Thread.Sleep(20);
            }
            return HasExited;
        }
    }
}
