/*
 * Tests startup in three ways. An in-process Bootstrapper starts the runtime and holds the single
 * instance. A subclass exposes the protected AppInfo and PreArgs to check option parsing and the
 * wait for a previous process. The built program is run under mono with the -t, -c and -d options,
 * checking its exit code and its standard output.
 */
using System;
using System.IO;
using System.Threading;
using Bravevia.Phoenix.Framework;
using Xunit;

namespace NcStudioSvc.Tests
{
    using Process = System.Diagnostics.Process;
    using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;

    public class StartTests
    {
        /// <summary>
        /// Exposes the protected AppInfo and PreArgs so the tests can check option parsing without
        /// running the whole startup.
        /// </summary>
        private class TestBootstrapper : Bootstrapper
        {
            public IApplicationInfo Info => AppInfo;
            public bool Pre(params string[] args) => PreArgs(args);
        }

        /// <summary>Starts the built program beside the tests, as its users start it.</summary>
        private static Process StartProgram(params string[] args)
        {
            // Runs the program under mono from the test binaries' folder, with standard output
            // redirected so the tests can read it.
            return Process.Start(new ProcessStartInfo(@"mono", @"NcStudioSvc.exe " + string.Join(@" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
        }

        private static (int Code, string Output) Run(params string[] args)
        {
            using (var program = StartProgram(args))
            {
                // Starts reading standard output before waiting. Otherwise a child that fills the
                // pipe would block on its writes, and the 30-second wait would fail.
                var output = program.StandardOutput.ReadToEndAsync();
                Assert.True(program.WaitForExit(30000));
                return (program.ExitCode, output.Result);
            }
        }

        [Fact]
        public void StartupLaunchesTheRuntimeAndHoldsTheOneInstance()
        {
            var bootstrapper = new Bootstrapper();
            bootstrapper.Startup(new string[0]);
            try
            {
                var ticked = new ManualResetEventSlim();
                // A Tick from the major timer shows that the runtime was launched and its timer is
                // running.
                Runtime.Instance.Application.MajorTimer.Tick += (s, e) => ticked.Set();
                Assert.True(ticked.Wait(5000));

                using (var second = StartProgram())
                {
                    var output = second.StandardOutput.ReadToEndAsync();
                    // The second instance waits at its message and launches nothing.
                    Assert.False(second.WaitForExit(3000));
                    // Killing the second instance closes its output, which lets output.Result
                    // complete.
                    second.Kill();
                    Assert.DoesNotContain(@"Runtime launched", output.Result);
                }
            }
            finally
            {
                // Exit runs in finally so the instance hold is released for the tests that start
                // the program.
                bootstrapper.Exit();
            }
        }

        [Fact]
        public void OptionsSetShellPmtLuaDebugAndEnvironment()
        {
            var bootstrapper = new TestBootstrapper();
            // Options: -n sets the system shell, -p the Pmt template and -z Lua debug mode, and
            // each -e:NAME=VALUE sets an environment variable. A value holding a second '=' is
            // expected to leave its variable unset.
            Assert.True(bootstrapper.Pre(@"-n", @"-p", @"-z", @"-e:NC_TEST_A=B", @"-e:NC_TEST_C=D=E"));
            Assert.True(bootstrapper.Info.IsSystemShell);
            Assert.Equal(true, AppDomain.CurrentDomain.GetData(@"PmtTemplate"));
            Assert.Equal(true, AppDomain.CurrentDomain.GetData(@"ZuaDebugMode"));
            Assert.Equal(@"B", Environment.GetEnvironmentVariable(@"NC_TEST_A"));
            Assert.Null(Environment.GetEnvironmentVariable(@"NC_TEST_C"));
            // The AppDomain data is process-wide, and LuaRuntime.SetLuaLibrary reads this flag, so
            // it is cleared to keep later Lua states out of debug mode.
            AppDomain.CurrentDomain.SetData(@"ZuaDebugMode", null);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(10, false)]
        public void IdWaitsThreeSecondsForTheLastProcess(int lifetime, bool goesOn)
        {
            using (var last = Process.Start(@"sleep", lifetime.ToString()))
            {
                // A process that sleeps 1 second ends within the 3-second wait, so Pre returns
                // true. One that sleeps 10 seconds is still running, so Pre returns false.
                Assert.Equal(goesOn, new TestBootstrapper().Pre(@"id:" + last.Id));
                // Kills the sleeper if it is still alive, so it does not outlive the test.
                if (!last.HasExited) last.Kill();
            }
        }

        [Theory]
        [InlineData(@"pass.lua", 0)]
        [InlineData(@"fail.lua", 1)]
        public void LuaTestExitsWithItsResult(string script, int code)
        {
            // The exit code follows the script's result: pass.lua gives 0 and fail.lua gives 1.
            Assert.Equal(code, Run(@"-t:Scripts/" + script).Code);
        }

        [Fact]
        public void LuaTestErrorExitsWithOne()
        {
            var result = Run(@"-t:Scripts/error.lua");
            Assert.Equal(1, result.Code);
            // An error in the script exits with 1, and the output names it as a test work
            // exception.
            Assert.Contains(@"Test Work Exception", result.Output);
        }

        [Fact]
        public void TimerScriptTicksWhileTheTestRuns()
        {
            // Removes any ticks file left from an earlier run before the timer script starts.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"ticks.txt"));
            Assert.Equal(0, Run(@"-t:Scripts/ticked.lua", @"-c:Scripts/timer.lua").Code);
        }

        [Fact]
        public void MissingTimerScriptExitsWithOne()
        {
            var result = Run(@"-t:Scripts/pass.lua", @"-c:Scripts/missing.lua");
            Assert.Equal(1, result.Code);
            // A timer script that cannot be found makes the test run exit with 1 and log an
            // AutoTest exception.
            Assert.Contains(@"AutoTest Exception", result.Output);
        }

        [Fact]
        public void CollectPrintsTheGlobalObjectsAndExits()
        {
            var result = Run(@"-d");
            Assert.Equal(0, result.Code);
            // -d prints each global object's properties as Name.Property=value and then exits with
            // 0. This line shows the application info is registered under AppInfo.
            Assert.Contains(@"AppInfo.Name=NcStudioSvc", result.Output);
        }
    }
}
