// Stand-in for the common library's log: each entry is written to the console with its level.
using System;

namespace allalor.common.log
{
    public static class Log
    {
        public static void Info(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public static void Debug(string format, params object[] args)
        {
            Write("DEBUG", format, args);
        }

        // A lone message is written as it is, since it may hold braces of its own.
        private static void Write(string level, string format, object[] args)
        {
            Console.WriteLine("[{0}] {1}", level, args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
