/*
 * Tests the service's main loop: how often the major timer's three events fire against its base
 * ticks, and that a zero interval is refused. They also check that SendMajor and PostMajor run
 * their callbacks on the poller thread, and that the local client library is one monitored local
 * client.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Bravevia.Phoenix.Framework;
using Bravevia.Phoenix.Messaging;
using NetMQ;
using Xunit;

namespace NcStudioSvc.Tests
{
    public class MajorLoopTests
    {
        [Fact]
        public void TicksFireAtOneAThirdAndAQuarterOfTheBaseTicks()
        {
            using (var application = new SvcApplication())
            {
                int inner = 0, tick = 0, idle = 0;
                var done = new ManualResetEventSlim();
                var timer = application.MajorTimer;
                timer.InnerTick += (s, e) => inner++;
                timer.Tick += (s, e) => tick++;
                // The third IdleTick stops the runtime. With InnerTick on every base tick, Tick on
                // every third and IdleTick on every fourth, that happens at base tick 12, which
                // gives 12 inner ticks and 4 ticks.
                timer.IdleTick += (s, e) =>
                {
                    if (++idle < 3) return;
                    Runtime.Instance.Terminate();
                    done.Set();
                };
                Runtime.Instance.Application = application;
                Runtime.Instance.Launch();
                Assert.True(done.Wait(10000));
                Assert.Equal(12, inner);
                Assert.Equal(4, tick);
            }
        }

        [Fact]
        public void ZeroIntervalIsRefused()
        {
            // The third interval argument is zero here, and the constructor must throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new MajorTimer(new NetMQTimer(50), 50, 0, 150, 200));
        }

        [Fact]
        public void MajorCallsRunOnThePollerThread()
        {
            using (var application = new SvcApplication())
            {
                string thread = null;
                var nested = false;
                application.SendMajor(s =>
                {
                    thread = Thread.CurrentThread.Name;
                    // A SendMajor made from the major thread must run without waiting on itself.
                    // Otherwise nested would still be false when the outer call returns.
                    application.SendMajor(t => nested = true, null);
                }, null);
                Assert.Equal(@"NcCoreThread", thread);
                Assert.True(nested);

                // An exception thrown in the callback must reach the thread that called SendMajor.
                // Task.Run wraps it in an AggregateException.
                var failing = Task.Run(() => application.SendMajor(s => throw new InvalidOperationException(), null));
                Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => failing.Wait(5000)).InnerException);

                var gate = new ManualResetEventSlim();
                var ran = new ManualResetEventSlim();
                // PostMajor returns before its callback runs. The callback blocks the poller
                // thread on the gate for at most 5 seconds, so ran stays unset until the gate
                // opens.
                application.PostMajor(s =>
                {
                    gate.Wait(5000);
                    ran.Set();
                }, null);
                Assert.False(ran.IsSet);
                gate.Set();
                Assert.True(ran.Wait(5000));
            }
        }

        [Fact]
        public void LocalClientLibIsOneMonitoredLocalClient()
        {
            var client = Assert.IsAssignableFrom<IMonitoredMQClient>(LocalClientLib.Instance.Client);
            // Both reads give the same instance.
            Assert.Same(LocalClientLib.Instance, LocalClientLib.Instance);
            Assert.Equal(ConnectionType.Local, client.EndPoint.Type);
            Assert.Equal(@"NCSTUDIOSVC", client.EndPoint.Identity);
        }
    }
}
