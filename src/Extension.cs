/*
 * Converts a TimeSpan to whole microseconds; ten 100 ns ticks make one.
 */
using System;

namespace NcStudioSvc.Extension
{
    public static class TimeSpanExtension
    {
        public static long GetMicroSeconds(this TimeSpan span)
        {
            return span.Ticks / 10;
        }
    }
}
