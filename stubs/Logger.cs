// Stand-in for the host's shared logger (Lanralin.Logger): one line a call, level first, to standard error.
using System;

namespace Lanralin
{
    public static class Logger
    {
        public static void WriteInfo(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void WriteWarning(string format, params object[] args)
        {
            Write("WARNING", format, args);
        }

        public static void WriteError(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        private static void Write(string level, string format, object[] args)
        {
            Console.Error.WriteLine("{0} {1}", level, string.Format(format, args));
        }
    }
}
