/*
 * Drives CoreServerDiagnostics by publishing through CoreServer, which calls the handlers on the
 * test thread, so each assertion sees the published message. The tests check summed counters,
 * throughput, per-address groups and their extremes, and change notifications. They also check the
 * filter time that takes effect only when the groups are next rebuilt, the pause, stop and restart
 * states, and which replies add a time cost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bravevia.Phoenix.Messaging;
using NcStudioSvc.Diagnostics;
using Xunit;

namespace NcStudioSvc.Tests
{
    public class CoreServerDiagnosticsTests
    {
        /// <summary>
        /// A fixed base time, so that each cost depends only on the offset given to Timing.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 1, 1);

        private static TimeInfo Timing(long microseconds)
        {
            // End minus Start is exactly the given microseconds: for example, 40 µs becomes 400
            // ticks. The other stages stay at their defaults.
            return new TimeInfo { Start = Start, End = Start.AddTicks(microseconds * 10) };
        }

        private static RepMessage Reply(string key, long microseconds)
        {
            return new ValueRepMessage { Items = new List<ValueItem> { new ValueItem { Key = key } }, TimeInfo = Timing(microseconds) };
        }

        private static void Publish(int request, int publish, params RepMessage[] replies)
        {
            // Response equals Request, and each message adds 1 queued, 1 client error and 2 server
            // errors, so two publishes give 2, 2 and 4.
            CoreServer.Publish(new DiagnosticsPubMessage
            {
                Counter = new Counter { Request = request, Response = request, Publish = publish, Queue = 1, ClientError = 1, ServerError = 2 },
                Messages = replies.ToList()
            });
        }

        [Fact]
        public void PublishedMessagesGiveCountersThroughputAndGroups()
        {
            using (var diagnostics = new CoreServerDiagnostics())
            {
                var changed = new List<string>();
                diagnostics.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
                // One call reply with two methods. The test expects it to form a single group,
                // under the method names joined as MoveStop.
                var call = new CallRepMessage { Items = new List<CallItem> { new CallItem { MethodName = @"Move" }, new CallItem { MethodName = @"Stop" } }, TimeInfo = Timing(40) };

                Publish(12, 8, Reply(@"A", 100), Reply(@"A", 300));
                Publish(3, 1, Reply(@"B", 20), call);

                // The totals are sums over both messages: 12 + 3 requests and responses, 8 + 1
                // publishes, then 1 + 1, 1 + 1 and 2 + 2.
                Assert.Equal(new[] { 15, 15, 9, 2, 2, 4 }, new[] { diagnostics.RequestCount, diagnostics.ResponseCount, diagnostics.PublishCount, diagnostics.TaskQueueCount, diagnostics.ClientError, diagnostics.ServerError });
                // The four replies across both messages give a throughput of 4.
                Assert.Equal(4, diagnostics.Thoughput);
                var a = diagnostics.CostInfoAggregate.Single(g => g.Address == @"A");
                Assert.Equal(new long[] { 2, 300, 200, 100 }, new[] { a.Called, a.Max, a.Avg, a.Min });
                Assert.Equal(1, diagnostics.CostInfoAggregate.Single(g => g.Address == @"MoveStop").Called);
                // 87 matches the three group averages 200, 20 and 40 averaged and rounded (86.67).
                // The four replies' own mean would be 115.
                Assert.Equal(87, diagnostics.RequestAverage);
                Assert.Equal(300, diagnostics.RequestMax);
                Assert.Equal(20, diagnostics.RequestMin);
                // Expects 20 change notifications across the two publishes, with RequestMin among
                // them.
                Assert.Equal(20, changed.Count);
                Assert.Contains(@"RequestMin", changed);
            }
        }

        [Fact]
        public void ExceedCountsCostsAtOrAboveTheFilterFromTheNextRebuild()
        {
            using (var diagnostics = new CoreServerDiagnostics())
            {
                // Only the 50000 µs cost is counted as exceeding before any filter is set; 49999
                // is not.
                Publish(1, 0, Reply(@"A", 50000), Reply(@"A", 49999));
                Assert.Equal(1, diagnostics.CostInfoAggregate.Single().Exceed);
                // The new filter does not change the existing group. Only the next publish
                // rebuilds it, and then both costs count because each is at or above 40000.
                diagnostics.UpdateFilterTime(40000);
                Assert.Equal(1, diagnostics.CostInfoAggregate.Single().Exceed);
                Publish(1, 0);
                Assert.Equal(2, diagnostics.CostInfoAggregate.Single().Exceed);
            }
        }

        [Fact]
        public void PauseAndStopDropMessagesAndStopAndRestartClear()
        {
            using (var diagnostics = new CoreServerDiagnostics())
            {
                Publish(5, 0, Reply(@"A", 10));
                diagnostics.Pause();
                // A message published while paused is dropped, so the count stays at 5. After
                // Continue, the next one adds 7.
                Publish(7, 0);
                Assert.Equal(5, diagnostics.RequestCount);
                diagnostics.Continue();
                Publish(7, 0);
                Assert.Equal(12, diagnostics.RequestCount);

                diagnostics.Stop();
                // After Stop the message is dropped, the state reads the stopped-state text, and
                // the groups are cleared.
                Publish(7, 0);
                Assert.Equal(@"统计-当前状态：已停止", diagnostics.State);
                Assert.Empty(diagnostics.CostInfoAggregate);
                diagnostics.Start();
                Publish(2, 0);
                // Start begins again from zero, so the count is 2, not 14.
                Assert.Equal(2, diagnostics.RequestCount);

                diagnostics.Restart();
                Publish(3, 0);
                // Restart also clears the counts, so the count is 3, not 5.
                Assert.Equal(3, diagnostics.RequestCount);
            }
        }

        [Fact]
        public void OnlyRepliesWithTimeInfoAndItemsAddTimeCosts()
        {
            using (var diagnostics = new CoreServerDiagnostics())
            {
                // Three replies: one with items but no TimeInfo, one with TimeInfo but no items,
                // and a plain RepMessage with TimeInfo.
                Publish(1, 0,
                    new ValueRepMessage { Items = new List<ValueItem>() },
                    new ValueRepMessage { TimeInfo = Timing(10) },
                    new RepMessage { TimeInfo = Timing(10) });
                // From these three replies the test expects exactly one group, with an empty
                // address and one call.
                var group = diagnostics.CostInfoAggregate.Single();
                Assert.Equal(@"", group.Address);
                Assert.Equal(1, group.Called);
            }
        }
    }
}
