// Example: feeds CoreServerDiagnostics through the stand-in core server, prints its monitor
// values and exports the time costs. Each argument is one message, "requests:publishes:microseconds",
// with one reply at the address "Example" that took that long.
using System;
using System.Collections.Generic;
using System.Linq;
using Bravevia.Phoenix.Messaging;
using NcStudioSvc.Diagnostics;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        using (var diagnostics = new CoreServerDiagnostics())
        {
            // Each argument is split on ':' and each part parsed as a long. A non-numeric part
            // makes long.Parse throw, and fewer than three parts fail at values[2] below.
            foreach (var values in args.Select(arg => Array.ConvertAll(arg.Split(':'), long.Parse)))
            {
                var now = DateTime.Now;
                // Builds nine stamps spread evenly from now to now plus values[2] microseconds, at
                // ten ticks per microsecond. Integer division places them, so an argument of 100
                // µs gives offsets of 1000 * i / 8 ticks: 125, 250, and so on up to 1000.
                var t = Enumerable.Range(0, 9).Select(i => now.AddTicks(values[2] * 10 * i / 8)).ToArray();
                // Publish calls each connected client's handler on this thread, so the totals
                // printed after the loop already include every argument.
                CoreServer.Publish(new DiagnosticsPubMessage
                {
                    Counter = new Counter { Request = (int)values[0], Response = (int)values[0], Publish = (int)values[1], CreateTime = now },
                    Messages = new List<RepMessage>
                    {
                        new ValueRepMessage
                        {
                            CreateTime = now,
                            Items = new List<ValueItem> { new ValueItem { Key = "Example" } },
                            TimeInfo = new TimeInfo
                            {
                                Start = t[0], RequestSerialize = t[1], Request = t[2], RequestDeserialize = t[3], Queue = t[4],
                                Execute = t[5], ResponseSerialize = t[6], Response = t[7], End = t[8]
                            }
                        }
                    }
                });
            }

            // Response is set equal to Request in each message, so the requests and responses
            // printed here match.
            Console.WriteLine($"requests {diagnostics.RequestCount}, responses {diagnostics.ResponseCount}, publishes {diagnostics.PublishCount}, throughput {diagnostics.Thoughput}");
            Console.WriteLine($"time cost (µs): average {diagnostics.RequestAverage}, max {diagnostics.RequestMax}, min {diagnostics.RequestMin}");
            // Export runs inside the using block, before diagnostics is disposed.
            diagnostics.Export();
        }
    }
}
