/*
 * Writes plain-text log lines under Logs\Patchfiles in the application base directory. When
 * PSMain.loggingRequired is true, each line is appended at once under one static lock. Otherwise
 * lines wait in per-file in-memory queues until FlushPatchLog appends them. WriteBARLog, JSONLog
 * and DeletePatchLogFile share the same lock, and all failures go to the console instead of being
 * thrown.
 */
using PatchScanner;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PatchScanner.Helper
{
    public class Logger
    {
        /// <summary>
        /// Keyed by full file path; each queue keeps its lines in the order they were written.
        /// </summary>
        private static ConcurrentDictionary<string, ConcurrentQueue<string>> logQueue = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
        /// <summary>
        /// One lock for every file, so direct writes, deletes and JSON overwrites in this process
        /// never overlap.
        /// </summary>
        private static readonly object writerLock = new object();
        public static void WritePatchLog(string filename, int level, string message)
        {
            string sPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Logs", "Patchfiles", filename);
            string sLevel = GetLevelString(level);
            // The line is local time to the millisecond, then " : ", then the level tags, then the
            // message. For example, level 2 puts "L1 L2 " before the text.
            string sNewLogMessage = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " : " + sLevel + message;

            // The flag is read on every call, so changing it redirects later lines only. Lines
            // already queued stay queued until a flush.
            if (PSMain.loggingRequired)
            {
                lock (writerLock)
                {
                    try
                    {
                        // Called before each write, so the folder is recreated if it was removed.
                        CreatePatchLogDir();
                        using (StreamWriter sw = new StreamWriter(sPath, true))
                        {
                            sw.WriteLine(sNewLogMessage);
                            sw.Flush();
                            sw.Close();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        System.Console.WriteLine("WritePatchLog Error -> " + ex.Message);
                    }
                }
            }
            else
            {
                // The first line for a path creates that path's queue.
                ConcurrentQueue<string> result = logQueue.GetOrAdd(sPath, (s) => new ConcurrentQueue<string>());
                result.Enqueue(sNewLogMessage);
            }
        }

        private static string GetLevelString(int level)
        {
            string sLevelString = "";
            // Level 3 gives "L1 L2 L3 ", and zero or a negative level gives an empty string.
            for (int levelCount = 0; levelCount < level; levelCount++)
            {
                sLevelString += string.Format("L{0} ", (levelCount + 1));
            }
            return sLevelString;
        }

        /// <summary>
        /// WriteBARLog : To Create the BAR Log File
        /// </summary>
        /// <param name="message"></param>
        public static void WriteBARLog(string message)
        {
            // Written only when the flag is true; otherwise the message is dropped, not queued.
            // The file sits in Logs, which exists because creating Patchfiles also creates its
            // parent.
            if (PSMain.loggingRequired)
            {
                lock (writerLock)
                {
                    try
                    {
                        CreatePatchLogDir();
                        using (StreamWriter sw = new StreamWriter(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Logs", "BAR_Notfound.log"), true))
                        {
                            sw.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " : " + message);
                            sw.Flush();
                            sw.Close();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        System.Console.WriteLine("Error -> " + ex.Message + " at " + ex.StackTrace);
                    }
                }
            }
        }

        public static void DeletePatchLogFile(string filename)
        {
            lock (writerLock)
            {
                try
                {
                    CreatePatchLogDir();
                    string sPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Logs", "Patchfiles", filename);

                    try
                    {
                        // Errors from the delete are swallowed. Lines still queued for this path
                        // are untouched, so a later flush writes them into a new file.
                        System.IO.File.Delete(sPath);
                    }
                    catch
                    {
                    }
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine("Error -> " + ex.Message + " at " + ex.StackTrace);
                }
            }
        }
        /// <summary>
        /// Ignores the logging flag and opens the file with append false, so each call replaces the
        /// whole file with the message.
        /// </summary>
        public static void JSONLog(string filename, string message)
        {
            lock (writerLock)
            {
                try
                {
                    CreatePatchLogDir();
                    string sPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Logs", "Patchfiles", filename);
                    using (StreamWriter sw = new StreamWriter(sPath, false))
                    {
                        sw.WriteLine(message);
                        sw.Flush();
                        sw.Close();
                    }
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine("Error -> " + ex.Message + " at " + ex.StackTrace);
                }
            }
        }

        private static void CreatePatchLogDir()
        {
            try
            {
                // Creates Logs and Logs\Patchfiles in one call when missing.
                if (!System.IO.Directory.Exists(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Logs", "Patchfiles")))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Logs", "Patchfiles"));
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Error -> " + ex.Message + " at " + ex.StackTrace);
            }
        }

        /// <summary>
        /// This takes no writer lock. Each path's queue is removed before it is written, so lines
        /// queued after the removal go to a fresh queue for a later flush.
        /// </summary>
        public static void FlushPatchLog()
        {
            List<string> keys = logQueue.Keys.ToList();
            foreach (string key in keys)
            {
                try
                {
                    ConcurrentQueue<string> result;
                    if (!logQueue.TryRemove(key, out result))
                    {
                        continue;
                    }
                    CreatePatchLogDir();
                    // The key is already the full path. Lines are appended after anything written
                    // directly earlier, and a failure is reported to the console before moving to
                    // the next path.
                    using (StreamWriter sw = new StreamWriter(key, true))
                    {
                        // The queue keeps the order in which the lines were written.
                        foreach (string message in result)
                        {
                            sw.WriteLine(message);
                        }
                        sw.Flush();
                        sw.Close();
                    }
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine("FlushPatchLog Error -> " + ex.Message);
                }
            }
        }
    }
}
