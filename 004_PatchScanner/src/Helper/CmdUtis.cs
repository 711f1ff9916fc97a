/*
 * Runs commands through the system directory's CMD.exe with /C in a hidden window and captures
 * standard output. RefreshSystemInfo runs systeminfo and parses its "name: value" lines into the
 * shared static systemInfo dictionary, either every line or only lines matching a comma-separated
 * list. Errors are logged to Patchscan.log and swallowed, so callers get an empty string or a
 * dictionary left partly or wholly as it was.
 */
using System.Collections.Generic;
using System.Linq;

namespace PatchScanner.Helper
{
    /// <summary>
    /// CMDUtis : Common Utilities
    /// </summary>
    public class CMDUtis
    {
        /// <summary>
        /// Shared by all callers and filled only by RefreshSystemInfo. Entries are overwritten by
        /// key and never removed, so values from an earlier refresh remain until the same key is
        /// parsed again.
        /// </summary>
        public static Dictionary<string, object> systemInfo = new Dictionary<string, object>();

        /// <summary>
        /// ExecuteCMD : To execute command in CMD.
        /// </summary>
        /// <param name="cmdexec">cmdexec</param>
        public static object JsonExecuteCMD(string cmdexec)
        {
            // Stays empty when starting the process or reading its output fails.
            string sOutPut = string.Empty;
            try
            {
                //Set the Arguments needed to execute the command in CMD
                string sCmdPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), "CMD.exe");
                // Construct a new process object.
                var process = new System.Diagnostics.Process();
                // Set the start arguments
                process.StartInfo.Verb = "runas";
                process.StartInfo.CreateNoWindow = true;
                // Must be false for RedirectStandardOutput to work.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                // Pass the filename of the command line 
                process.StartInfo.FileName = sCmdPath;
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                // cmdexec is passed verbatim after /C, so CMD treats it as a full command line and
                // exits when the command completes.
                process.StartInfo.Arguments = " /C " + cmdexec;
                // Execute the process
                process.Start();
                // Get the output.
                sOutPut = process.StandardOutput.ReadToEnd();
                // Free resources associated with this Process object.
                if (process != null)
                {
                    // Reached only after ReadToEnd returns, which is once the command has closed
                    // its output.
                    process.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                Logger.WritePatchLog("Patchscan.log", 1, "Error occured in JsonExecuteCMD (ignored, execution continues) : " + ex.Message);
            }
            // Returns the whole captured output as a single string.
            return sOutPut;
        }

        /// <summary>
        /// RefreshSystemInfo : To execute the systeminfo in command line and get the output.
        /// </summary>
        public static void RefreshSystemInfo(string props = null)
        {
            string cmdexec = "systeminfo";
            string cmdOutput = string.Empty;
            try
            {
                string sCmdPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), "CMD.exe");
                // Construct a new process object.
                var process = new System.Diagnostics.Process();
                // Set the start arguments
                process.StartInfo.Verb = "runas";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                // Pass the filename of the command line 
                process.StartInfo.FileName = sCmdPath;
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process.StartInfo.Arguments = " /C " + cmdexec;
                // Execute the process
                process.Start();
                // Get the output.
                cmdOutput = process.StandardOutput.ReadToEnd();
                if (process != null)
                {
                    process.Dispose();
                }
                // Splits on '\n' only, so each line keeps a trailing '\r'. Trimming the value side
                // removes it.
                List<string> systemInfoVal = cmdOutput.Split('\n').ToList<string>();
                if (props != null)
                {
                    // A props value that is empty or only whitespace parses nothing, while a null
                    // props value parses every line.
                    if (props.Trim() != "")
                    {
                        // Entries are not trimmed, so "A, B" searches for " B" with its leading
                        // space.
                        List<string> systemInfoColumns = props.Split(',').ToList<string>();
                        foreach (string prop in systemInfoColumns)
                        {
                            try
                            {
                                // Takes the first line containing prop anywhere, case-sensitive.
                                // The stored key is the text before that line's first colon, not
                                // prop itself. With no matching line, item is null and the
                                // exception is logged before moving to the next prop.
                                string item = systemInfoVal.Find(os => os.Contains(prop));
                                systemInfo[item.Substring(0, item.IndexOf(':'))] = item.Substring(item.IndexOf(':') + 1).Trim();
                            }
                            catch (System.Exception ex)
                            {
                                Logger.WritePatchLog("Patchscan.log", 1, "Error occured in RefreshSystemInfo (ignored, execution continues) : " + ex.Message);
                            }
                        }
                    }
                }
                else
                {
                    foreach (string item in systemInfoVal)
                    {
                        try
                        {
                            // Splits at the first colon, so "Boot Time: 10:30" becomes key "Boot
                            // Time" and value "10:30". The key is not trimmed. A line without a
                            // colon makes Substring throw, and that line is logged and skipped.
                            systemInfo[item.Substring(0, item.IndexOf(':'))] = item.Substring(item.IndexOf(':') + 1).Trim();
                        }
                        catch (System.Exception ex)
                        {
                            Logger.WritePatchLog("Patchscan.log", 1, "Error occured in RefreshSystemInfo (ignored, execution continues) : " + ex.Message);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.WritePatchLog("Patchscan.log", 1, "Error occured in RefreshSystemInfo (ignored, execution continues) : " + ex.Message);
            }
        }
    }
}
