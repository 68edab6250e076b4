/*
 * Tests ApplicationInfo in four areas: reading App.cfg beside the test binaries, machine
 * information, refusing commands while a system task works, and the cloud adapter's install check.
 * The Log service writes its lines with Console.WriteLine, so the tests read what was logged by
 * capturing Console.Out around one action.
 */
using System;
using System.IO;
using System.Net;
using Bravevia.Phoenix.Framework;
using Xunit;

namespace NcStudioSvc.Tests
{
    public class ApplicationInfoTests
    {
        private class BusyTask : ISystemTask
        {
            public string Name => @"Homing";
            public bool IsWorking => true;
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter and restores the original in finally, even if the
        /// action throws. It then returns every line written meanwhile.
        /// </summary>
        private static string Logged(Action action)
        {
            var console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return writer.ToString();
        }

        [Fact]
        public void AppCfgGivesNamesVersionAndTransformItems()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"App.cfg");
            var shipped = File.ReadAllText(path);
            // Overwrites the shipped App.cfg and restores it right after the constructor, so the
            // test expects the file to be read during construction. The empty Version element is
            // expected to give 1.0.
            File.WriteAllText(path, @"<App><Name>Svc</Name><SetupName>Setup</SetupName><VersionLevel>Beta</VersionLevel><Version/>" +
                                    @"<TransformItems><Axis Name=""X""/><Axis Type=""Linear""/></TransformItems></App>");
            ApplicationInfo info;
            try
            {
                info = new ApplicationInfo();
            }
            finally
            {
                File.WriteAllText(path, shipped);
            }

            Assert.Equal(@"Svc", info.Name);
            Assert.Equal(@"Setup", info.SetupName);
            Assert.Equal(@"Beta", info.VersionLevel);
            Assert.Equal(@"1.0", info.Version);
            // The first Axis has no Type attribute and is expected to take its element name as its
            // Type. The second one's Type attribute gives Linear.
            dynamic first = info.TransformItems[0], second = info.TransformItems[1];
            Assert.Equal(@"Axis", first.Type);
            Assert.Equal(@"X", first.Name);
            Assert.Equal(@"Linear", second.Type);
        }

        [Fact]
        public void PCInformationComesFromThisMachine()
        {
            var info = new ApplicationInfo();
            Assert.Equal(Dns.GetHostName(), info.PCName);
            // Expects the fixed workgroup name that the service reports.
            Assert.Equal(@"BRAVEVIA", info.Workgroup);
        }

        [Fact]
        public void CommandsAreRefusedWhileASystemTaskWorks()
        {
            var info = new ApplicationInfo();
            // SystemTaskManager.Instance is one list shared by the whole process, so the finally
            // block clears it to keep the busy task out of other tests.
            SystemTaskManager.Instance.Add(new BusyTask());
            try
            {
                // Expects the refusal to be logged with the working task's name in brackets.
                Assert.Contains(@"[Homing]", Logged(() => info.DirectClose = true));
            }
            finally
            {
                SystemTaskManager.Instance.Clear();
            }
        }

        [Fact]
        public void CloudAdapterWithoutItsUninstallEntryIsNotInstalled()
        {
            // Expects the not-installed message when the adapter's uninstall entry is absent.
            Assert.Contains(@"云服务未安装", Logged(() => new ApplicationInfo().RunNcCloudAdapter = true));
        }
    }
}
