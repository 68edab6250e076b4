// Stand-ins for the framework's localization (no language pack here: the given text is returned)
// and log service (a timestamped, levelled line on the console).
using System;

namespace Bravevia.Phoenix.Localization
{
    public static class Localizer
    {
        public static string LS(string key, string text) => text;
    }
}

namespace Bravevia.Phoenix.LogService
{
    public static class Log
    {
        public static void Information(string message) => Write(@"INFO", message);
        public static void Warning(string message) => Write(@"WARN", message);
        public static void Error(string message) => Write(@"ERROR", message);
        public static void Close() => Console.Out.Flush();

        private static void Write(string level, string message)
        {
            Console.WriteLine(@"{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message);
        }
    }
}
