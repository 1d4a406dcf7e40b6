using System;
using System.IO;

namespace MessageArchiverCli.Lib
{
    public static class Logging
    {
        private static readonly string _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MessageManager.log");
        private static readonly object _logLock = new object();

        public static void Info(string pText)
        {
            WriteLine("INFO", pText);
        }

        public static void Warn(string pText)
        {
            WriteLine("WARN", pText);
        }

        public static void Error(string pText)
        {
            WriteLine("ERROR", pText);
        }

        public static void Debug(string pText)
        {
            WriteLine("DEBUG", pText);
        }

        private static void WriteLine(string pLevel, string pText)
        {
            lock (_logLock)
            {
                File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{pLevel}] {pText}{Environment.NewLine}");
            }
        }
    }

    public static class StringExtensions
    {
        //0 where the text is not a whole number
        public static int ToInt(this string pText)
        {
            int value;
            return int.TryParse(pText, out value) ? value : 0;
        }
    }
}
