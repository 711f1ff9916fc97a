/*
 * Central static logger: each Write formats the message, raises Event for subscribers, and then
 * optionally echoes the message to the console, the debug output and an appended log file. Each
 * output has its own static switch. The bool switches all start false, so only the event fires
 * until a caller turns one on. Program turns on WriteToFile before its first Write. File errors
 * are swallowed, so logging never interrupts the caller.
 */
using System;

namespace ValneBex
{
    public static class Log
    {
        static Log()
        {
            // Prefix is the only setting given a non-default value; the bool switches start false.
            Prefix = "[Update] ";
        }

        public static bool Console
        {
            get;
            set;
        }

        public static bool Debug
        {
            get;
            set;
        }

        public static string Prefix
        {
            get;
            set;
        }

        public static bool WriteToFile
        {
            get;
            set;
        }

        public static event EventHandler<LogEventArgs> Event;

        private static void OnEvent(string message)
        {
            // Sender is always null because the logger has no instance.
            if (Event != null)
                Event(null, new LogEventArgs(message));
        }

        // Resolve relative log paths against the updater's app dir, never CWD.
        private static string ResolvePath(string logfile)
        {
            if (System.IO.Path.IsPathRooted(logfile)) return logfile;
            string dir = System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            // When the updater runs from a folder named backup (any case), the log goes to its
            // parent. For example, BaseDirectory C:\App\backup\ is trimmed to C:\App\backup,
            // GetFileName gives backup, and the log goes to C:\App\Updater.log.
            if (string.Equals(System.IO.Path.GetFileName(dir), "backup", StringComparison.OrdinalIgnoreCase))
                dir = System.IO.Path.GetDirectoryName(dir); // <root>\backup -> <root>
            return System.IO.Path.Combine(dir, logfile);
        }

        public static void Write(string format, string logfile = "", params object[] args)
        {
            // The second parameter is the log file name, so values to insert must come after it,
            // as in Write("{0}", "Updater.log", x).
            string message = string.Format(format, args);

            OnEvent(message);

            if (Console)
                System.Console.WriteLine(message);

            if (Debug)
                System.Diagnostics.Debug.WriteLine(message);

            if (WriteToFile)
            {
                // Any failure to open or write the file is discarded silently, so a locked or
                // unwritable log never reaches the caller.
                try
                {
                    // A null or empty logfile falls back to Event.log. The file is reopened in
                    // append mode on every call, so no handle is held between writes.
                    using (System.IO.StreamWriter stream = new System.IO.StreamWriter(ResolvePath(string.IsNullOrEmpty(logfile) ? "Event.log" : logfile), true))
                    {
                        // Local time is used, and a dot separates minutes from seconds instead of
                        // a colon.
                        stream.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm.ss.fff") + " " + message);

                        stream.Flush();
                        stream.Close();
                    }
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Carries one message to Event subscribers; TimeStamp is local time taken when the args are
    /// built, just after formatting.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(string message)
        {
            Message = message;
            TimeStamp = DateTime.Now;
        }

        public DateTime TimeStamp
        {
            get;
            private set;
        }

        public string Message
        {
            get;
            private set;
        }
    }
}
