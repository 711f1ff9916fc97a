/*
 * Command-line updater for a Windows service agent. Main either hands off to the transition engine
 * (-t/--transition, --verify-cutover/-verify) or parses -x/-u/-j/-restart switches to run a list
 * of programs from an XML or JSON manifest, optionally unpacking an archive with 7z first. The
 * transition engine reads a JSON plan and runs each step through RunGuarded: stopping services,
 * msiexec uninstall and install, and sc config and start. It records the last finished step in
 * transition.state, so a rerun resumes where the last one stopped. It then holds a probation
 * window that ends in PassProbation when cutover.ok appears, or in RollbackToLegacy. The probation
 * check can run in-process and from a scheduled task, and a lock file lets only one of them roll
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Data;
using System.Diagnostics;
using System.Threading;

using Newtonsoft.Json;

namespace ValneBex
{
    class Program
    {
        /// <summary>
        /// Set at the top of Main to BaseDirectory, trailing separator included; RunLongProcess
        /// resolves relative program names and places its temp output files against it.
        /// </summary>
        private static string APPDIR = string.Empty;
        /// <summary>
        /// Unix epoch in UTC; probation deadlines are stored as whole seconds since this point and
        /// converted back for scheduling.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Spare service name used when the legacy service cannot be restarted during rollback.
        private const string RollbackSpareService = "ZenrerixServiceOps";

        /// <summary>
        /// Transition flags are checked first and return at once, so they win over every other
        /// switch. Otherwise switches are parsed, an XML-plus-archive pair takes priority over a
        /// JSON manifest, and the process always pauses 10 seconds before it exits.
        /// </summary>
        static void Main(string[] args)
        {
            string xmlfile = string.Empty;
            string updatefile = string.Empty;
            APPDIR = AppDomain.CurrentDomain.BaseDirectory;
            string jsonfile = string.Empty;

            Log.WriteToFile = true;
            // File logging is switched on first, so even the start message reaches Updater.log.
            Log.Write("Start.", "Updater.log");


            // Transition mode flags.
            for (int t = 0; t < args.Length; t++)
            {
                if (args[t] == "-t" || args[t] == "--transition")
                {
                    // The plan path is the next argument if there is one, otherwise
                    // transition.json in the updater folder. The next argument is taken as given,
                    // even if it looks like another switch.
                    string plan = (t + 1 < args.Length) ? args[t + 1] : Path.Combine(APPDIR, "transition.json");
                    ProcessTransition(plan);
                    return;
                }
                if (args[t] == "--verify-cutover" || args[t] == "-verify")
                {
                    string plan = (t + 1 < args.Length) ? args[t + 1] : Path.Combine(APPDIR, "transition.json");
                    VerifyCutoverEntry(plan);
                    return;
                }
            }


            // A switch is an argument that begins with '-', so a '-' inside a path stays in it.
            string argumentLine = ";" + string.Join(";", args);
            // Example: args {-x, C:\a-b.xml, -u, up.zip} are joined into ;-x;C:\a-b.xml;-u;up.zip
            // and split into "", x;C:\a-b.xml and u;up.zip. The leading empty piece is skipped
            // below.
            string[] collectionOfArgument = argumentLine.Split(new[] { ";-" }, StringSplitOptions.None);

            foreach (string val in collectionOfArgument)
            {
                if (val != "")
                {
                    // subValue[0] is the switch without its dash and subValue[1] its value. A
                    // switch with no value makes subValue[1] throw, which the x, u and j cases
                    // catch and log.
                    string[] subValue = val.Split(';');

                    // Switch names match case-insensitively; unknown switches are ignored.
                    switch (subValue[0].ToLowerInvariant())
                    {
                        case "x":
                            try
                            {
                                xmlfile = subValue[1];
                                Console.WriteLine("Set xmlpath : " + xmlfile);
                            }
                            catch (Exception ex)
                            {
                                Log.Write("Error : {0}", "Updater.log", ex.Message);
                            }
                            break;

                        case "u":
                            try
                            {
                                updatefile = subValue[1];
                                Console.WriteLine("Set updatepath : " + updatefile);
                            }
                            catch (Exception ex)
                            {
                                Log.Write("Error : {0}", "Updater.log", ex.Message);
                            }
                            break;

                        case "j":
                            try
                            {
                                jsonfile = subValue[1];
                                Console.WriteLine("Set json file path : " + jsonfile);
                            }
                            catch (Exception ex)
                            {
                                Log.Write("Error : {0}", "Updater.log", ex.Message);
                            }
                            break;

                        case "restart":
                            // The restart runs during parsing, so it happens before any update or
                            // upgrade below, at the point where the switch appears.
                            Restart(subValue[1]);
                            break;
                    }
                }
            }

            // The XML path needs both -x and -u. -j alone runs the JSON path, where -u is only
            // logged.
            if (!string.IsNullOrEmpty(xmlfile) && !string.IsNullOrEmpty(updatefile))
                ProcessUpdate(xmlfile, updatefile);
            else if (!string.IsNullOrEmpty(jsonfile))
                ProcessUpgrade(jsonfile, updatefile);

            try
            {
                Log.Write("Exiting process in 10 seconds.", "Updater.log");
                // Fixed 10-second pause before exit, whichever path ran.
                Thread.Sleep(10000);
            }
            catch (Exception e)
            {
                Log.Write("Error occured in Main (ignored, execution continues) : {0}", "Updater.log", e.Message);
            }

        }


        #region Update

        /// <summary>
        /// Unpacks the archive into its own folder, then runs each row of the Executables table in
        /// turn, waiting for each one to finish. Rows run only when the DataSet holds both an
        /// Updates and an Executables table. A failing row is logged and the next row still runs.
        /// </summary>
        private static void ProcessUpdate(string xmlfile, string updatefile)
        {
            Log.Write("Update start {0}\r\n\t\t{1}.", "Updater.log", xmlfile, updatefile);
            DataSet dsUpdate = new DataSet();
            // Extract zip file


            if (!string.IsNullOrEmpty(updatefile))
                ExtractZip(updatefile);


            //Read Xml

            if (!string.IsNullOrEmpty(xmlfile))
            {
                // ReadXml is outside any try, so an unreadable or malformed XML file throws to the
                // caller.
                dsUpdate.ReadXml(xmlfile);
                if (dsUpdate.Tables.Contains("Updates"))
                {
                    if (dsUpdate.Tables.Contains("Executables"))
                    {
                        foreach (DataRow dr in dsUpdate.Tables["Executables"].Rows)
                        {
                            try
                            {

                                // Convert.ToString turns DBNull into an empty string, so a row
                                // with no appName is skipped. A missing column throws and is
                                // logged for that row only.
                                string strfilename = Convert.ToString(dr["appName"]);
                                string argument = Convert.ToString(dr["arguments"]);
                                string output = string.Empty;
                                if (!string.IsNullOrEmpty(strfilename))
                                    RunLongProcess(strfilename, argument, ref output);
                            }
                            catch (Exception e)
                            {
                                Log.Write("Error occured in ProcessUpdate (ignored, execution continues) : {0}", "Updater.log", e.Message);
                            }
                        }
                    }
                }
            }

            Log.Write("Update over.", "Updater.log");

        }



        /// <summary>
        /// Runs one program to completion with no timeout, returns its stdout through output, and
        /// logs the exit code, stdout and stderr. It returns -1 when the program cannot be started
        /// or fails before exiting.
        /// </summary>
        private static int RunLongProcess(string exename, string argument, ref string output)
        {
            Log.Write("{0} {1}", "Updater.log", exename, argument);
            int exitcode = -1;
            Process proc = new Process();

            proc.StartInfo.Verb = "runas";
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;

            // For example, setup.exe present in APPDIR runs APPDIR\setup.exe, while msiexec.exe,
            // not found there, is left to the system search path. The working directory is APPDIR
            // either way.
            if (File.Exists(Path.Combine(APPDIR, exename)))
            {
                proc.StartInfo.FileName = Path.Combine(APPDIR, exename);
                proc.StartInfo.WorkingDirectory = APPDIR;
            }
            else
            {
                proc.StartInfo.FileName = exename;
                proc.StartInfo.WorkingDirectory = APPDIR;
            }

            proc.StartInfo.Arguments = argument;

            // Stream stdout/stderr to temp files, read back after the process exits.
            string tempOut = Path.Combine(APPDIR, "proc_" + Guid.NewGuid().ToString("N") + "_out.txt");
            // A separate GUID for each file keeps the two files distinct and avoids clashes
            // between overlapping runs.
            string tempErr = Path.Combine(APPDIR, "proc_" + Guid.NewGuid().ToString("N") + "_err.txt");
            StreamWriter outw = null, errw = null;

            try
            {
                // ReadWrite sharing lets the files be read while a writer is still open; AutoFlush
                // writes each line as soon as it arrives.
                outw = new StreamWriter(new FileStream(tempOut, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                errw = new StreamWriter(new FileStream(tempErr, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                // The handlers run on thread-pool threads; a null Data marks the end of a stream
                // and is skipped.
                proc.OutputDataReceived += (s, e) => { try { if (e.Data != null) outw.WriteLine(e.Data); } catch (Exception ex) { Log.Write("Error occured in RunLongProcess (ignored, execution continues) : {0}", "Updater.log", ex.Message); } };
                proc.ErrorDataReceived += (s, e) => { try { if (e.Data != null) errw.WriteLine(e.Data); } catch (Exception ex) { Log.Write("Error occured in RunLongProcess (ignored, execution continues) : {0}", "Updater.log", ex.Message); } };
                proc.EnableRaisingEvents = true;

                proc.Start();
                // Async reads must begin after Start and before the wait, so that neither pipe can
                // fill and stall the child.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                // The parameterless WaitForExit also waits for the redirected streams to reach end
                // of file, so every line is written before the writers close below.
                proc.WaitForExit();
                exitcode = proc.ExitCode;

                // flush+close our writers, then read the final content.
                outw.Flush(); outw.Dispose(); outw = null;
                errw.Flush(); errw.Dispose(); errw = null;
                // Only stdout goes back to the caller; stderr is only logged.
                output = File.ReadAllText(tempOut);

                Log.Write("Exitcode : {0} Output : {1} Error : {2}", "Updater.log", exitcode, output, File.ReadAllText(tempErr));
            }
            catch (Exception e)
            {
                // Any failure here, including a program that cannot be found, leaves exitcode at
                // -1.
                Log.Write("Error {0} while executing {1}{2}", "Updater.log", e.Message, exename, argument);
            }
            finally
            {
                // The writers are null here if the try already closed them; otherwise they are
                // closed now so the temp files can be deleted.
                try { if (outw != null) outw.Dispose(); } catch (Exception ex) { Log.Write("Error occured in RunLongProcess (ignored, execution continues) : {0}", "Updater.log", ex.Message); }
                try { if (errw != null) errw.Dispose(); } catch (Exception ex) { Log.Write("Error occured in RunLongProcess (ignored, execution continues) : {0}", "Updater.log", ex.Message); }
                try { if (File.Exists(tempOut)) File.Delete(tempOut); } catch (Exception ex) { Log.Write("Error occured in RunLongProcess (ignored, execution continues) : {0}", "Updater.log", ex.Message); }
                try { if (File.Exists(tempErr)) File.Delete(tempErr); } catch (Exception ex) { Log.Write("Error occured in RunLongProcess (ignored, execution continues) : {0}", "Updater.log", ex.Message); }
                proc.Dispose();
            }
            return exitcode;
        }





        /// <summary>
        /// Extracts recursively (-r) and overwrites existing files without asking (-aoa), into the
        /// folder that holds the archive; for example, C:\Upd\pkg.zip extracts into C:\Upd. 7z.exe
        /// is looked up by name, and the wait has no timeout. A failure to start is only logged.
        /// </summary>
        private static void ExtractZip(string zipfilepath)
        {
            try
            {
                Process pr7zip = new Process();
                ProcessStartInfo pinfo = new ProcessStartInfo() { CreateNoWindow = true, UseShellExecute = false, Arguments = "x \"" + zipfilepath + "\" -r -aoa -o\"" + Path.GetDirectoryName(zipfilepath) + "\"", FileName = "7z.exe" };
                pr7zip.StartInfo = pinfo;
                pr7zip.Start();
                pr7zip.WaitForExit();
                pr7zip.Dispose();
            }
            catch (Exception e)
            {
                Log.Write("Error occured in ExtractZip (ignored, execution continues) : {0}", "Updater.log", e.Message);
            }

        }


        #endregion

        #region Upgrade

        /// <summary>
        /// JSON counterpart of ProcessUpdate: the manifest is an array of objects with app and
        /// args, run in order through RunLongProcess. No archive is extracted on this path.
        /// </summary>
        private static void ProcessUpgrade(string jsonfile, string updatefile)
        {
            Log.Write("Update start {0}\r\n\t\t{1}.", "Updater.log", jsonfile, updatefile);

            //Read Json

            if (!string.IsNullOrEmpty(jsonfile))
            {
                string jsonData = "";

                // Reading and deserialising are outside any try, so a missing file or malformed
                // JSON throws to Main.
                using (StreamReader rd = new StreamReader(jsonfile))
                {
                    jsonData = rd.ReadToEnd();
                    rd.Close();
                }

                if (!string.IsNullOrEmpty(jsonData))
                {
                    // For example, [{"app":"a.exe","args":"/q"}] gives one Executable. Json.NET
                    // matches the app and args property names without regard to case.
                    List<Executable> updateData = JsonConvert.DeserializeObject<List<Executable>>(jsonData);

                    foreach (Executable executable in updateData)
                    {
                        try
                        {
                            string strfilename = executable.app;
                            string argument = executable.args;
                            string output = string.Empty;
                            if (!string.IsNullOrEmpty(strfilename))
                                RunLongProcess(strfilename, argument, ref output);
                        }
                        catch (Exception e)
                        {
                            Log.Write("Error occured in ProcessUpgrade (ignored, execution continues) : {0}", "Updater.log", e.Message);
                        }
                    }
                }
            }

            Log.Write("Update over.", "Updater.log");

        }

        /// <summary>
        /// To restart a service
        /// </summary>
        /// <param name="servicename"></param>
        private static void Restart(string servicename)
        {
            try
            {
                // These writes pass an empty log file name, so they go to Event.log rather than
                // Updater.log.
                Log.Write(" Self Restart.", "");

                // The lookup compares ServiceName exactly and case-sensitively; an unknown name
                // does nothing after the first log line.
                ServiceController service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == servicename);

                if (service != null)
                {
                    // Each wait throws after 30 seconds without reaching the status, and the outer
                    // catch logs the exception.
                    TimeSpan timeout = TimeSpan.FromMilliseconds(30000);
                    Log.Write(string.Format(" Service status : {0}.", service.Status), "");

                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                        Log.Write(string.Format(" Service status after stop : {0}.", service.Status), "");
                    }

                    // Start is reached whether or not the service was running, so a stopped
                    // service is simply started.
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    Log.Write(string.Format(" Service status after start : {0}.", service.Status), "");
                    Log.Write(" *** Restarted Service " + servicename + " ***");

                }
            }
            catch (Exception e) { Log.Write("RDP Agent check Error " + e.Message); }
        }

        #endregion

        // ============================================================
        // LIVE TRANSITION ENGINE
        // Drives uninstall-then-install of the agent. Each completed
        // step is checkpointed; ProcessTransition is resumable via the
        // state file; a failed install rolls back to the legacy service.
        // ============================================================

        private static long ToEpoch(DateTime t) { return (long)(t.ToUniversalTime() - Epoch).TotalSeconds; }

        /// <summary>Guarded exec: timeout + redirect; returns exit code (-1 timeout/err).</summary>
        private static int RunGuarded(string exe, string args, int timeoutMs)
        {
            // Returns the child's exit code, or -1 on timeout or launch failure, so a timeout
            // looks the same as a child that itself exits with -1.
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo
                    {
                        FileName = exe, Arguments = args, UseShellExecute = false,
                        CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
                    };
                    p.Start();
                    // Both streams are read while the process runs, so a full pipe can't block it
                    // and the timed wait applies.
                    var stdout = p.StandardOutput.ReadToEndAsync();
                    var stderr = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs))
                    {
                        // After a timeout the collected output is not logged.
                        try { p.Kill(); } catch (Exception ex) { Log.Write("Error occured in RunGuarded (ignored, execution continues) : {0}", "Updater.log", ex.Message); }
                        Log.Write("TIMEOUT {0}ms: {1} {2}", "Updater.log", timeoutMs, exe, args);
                        return -1;
                    }
                    // stdout and stderr are joined with no separator. Result completes once the
                    // exited child's streams close.
                    Log.Write("rc={0}: {1} {2} | {3}{4}", "Updater.log", p.ExitCode, exe, args, stdout.Result, stderr.Result);
                    return p.ExitCode;
                }
            }
            catch (Exception e)
            {
                Log.Write("RunGuarded error '{0}': {1} {2}", "Updater.log", e.Message, exe, args);
                return -1;
            }
        }

        private static TransitionPlan ReadPlan(string planPath)
        {
            // Returns null, after logging, when the plan is missing, unreadable or not JSON, or
            // names an invalid service or legacy service. Every entry point stops on null. Only
            // the two service names are validated; paths, arguments and the product code are used
            // as read.
            try
            {
                if (!File.Exists(planPath)) { Log.Write("plan missing: {0}", "Updater.log", planPath); return null; }
                TransitionPlan p = JsonConvert.DeserializeObject<TransitionPlan>(File.ReadAllText(planPath));
                // LegacyService falls back to service, so a plan that sets only service checks the
                // same name twice.
                if (p == null || !IsServiceName(p.service) || !IsServiceName(LegacyService(p)))
                {
                    Log.Write("plan rejected: missing or unsafe service name in {0}", "Updater.log", planPath);
                    return null;
                }
                return p;
            }
            catch (Exception e) { Log.Write("plan read failed: {0}", "Updater.log", e.Message); return null; }
        }

        /// <summary>SC service names are letters/digits/dot/dash/underscore, ≤256.</summary>
        private static bool IsServiceName(string s)
        {
            // For example, Agent_Svc-2.0 passes, while a name containing a space or a quote fails.
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits.
            return !string.IsNullOrEmpty(s) && s.Length <= 256 && s.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-');
        }

        private static string SafeRead(string path)
        {
            // A missing or unreadable file yields an empty string, which callers read as no saved
            // state.
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; }
            catch (Exception e) { Log.Write("read {0} failed: {1}", "Updater.log", path, e.Message); return ""; }
        }

        private static void Checkpoint(string stateFile, int step)
        {
            // Stores only the number of the last finished step, such as 3. A failed write is
            // logged and the run goes on, so a later rerun may repeat that step.
            try { File.WriteAllText(stateFile, step.ToString()); }
            catch (Exception e) { Log.Write("checkpoint error: {0}", "Updater.log", e.Message); }
        }

        private static void CleanupState(string stateFile)
        {
            // Used for both transition.state and rollback.lock.
            try { if (File.Exists(stateFile)) File.Delete(stateFile); }
            catch (Exception e) { Log.Write("cleanup state error: {0}", "Updater.log", e.Message); }
        }

        // -------------------- resumable transition driver --------------------
        private static void ProcessTransition(string planPath)
        {
            TransitionPlan p = ReadPlan(planPath);
            if (p == null) return;
            // State is kept next to the plan, not in APPDIR, so the scheduled verify must be given
            // the same plan folder.
            string appDir = Path.GetDirectoryName(planPath);
            string stateFile = Path.Combine(appDir, "transition.state");

            // State is empty, a step number, or PROBATION: followed by the deadline in Unix
            // seconds. A probation state skips the install entirely and goes back to waiting.
            string state = SafeRead(stateFile);
            if (state.StartsWith("PROBATION:"))
            {
                long deadline;
                // If the PROBATION number does not parse, int.TryParse below fails too, and the
                // whole sequence restarts from step 0.
                if (long.TryParse(state.Substring("PROBATION:".Length), out deadline)) { VerifyCutover(p, appDir, deadline); return; }
            }
            int step;
            // Each block runs when step is below its number, so a saved 2 skips quiesce, uninstall
            // and install and resumes at step 3, while no state (-1) runs everything.
            if (!int.TryParse(state, out step)) step = -1;

            // 0 — quiesce both
            if (step < 0)
            {
                // Stop results are ignored, since a service that is already stopped or absent is
                // acceptable here; each stop may take up to two minutes.
                RunGuarded("net.exe", "stop " + Quote(LegacyService(p)), 120000);
                RunGuarded("net.exe", "stop " + Quote(p.service), 120000);
                Checkpoint(stateFile, 0);
            }
            // 1 — uninstall legacy (rc checked before anything else);
            //     wait for service-gone only when the names collide.
            if (step < 1)
            {
                // Silent uninstall with no reboot, allowed up to five minutes. Any non-zero code,
                // including the -1 from a timeout, aborts the cutover.
                int rc = RunGuarded("msiexec.exe", "/x " + p.legacyProductCode + " /qn /norestart", 300000);
                if (rc != 0)
                {
                    Log.Write("Legacy uninstall failed rc={0} — restart legacy, abort cutover.", "Updater.log", rc);
                    // Nothing new is installed yet, so recovery only restarts the legacy service,
                    // flags the failure in the registry and drops the state so the next run starts
                    // over.
                    RunGuarded("net.exe", "start " + Quote(LegacyService(p)), 120000);
                    SetCutoverFailed(p);
                    CleanupState(stateFile);
                    return;
                }
                if (string.Equals(LegacyService(p), p.service, StringComparison.OrdinalIgnoreCase)) WaitServiceGone(p.service, 60);
                Checkpoint(stateFile, 1);
            }
            // 2 — install Go (rc checked; rollback on failure)
            if (step < 2)
            {
                // goMsi is quoted but goMsiArgs is appended as given, so it can carry several MSI
                // options at once.
                int rc = RunGuarded("msiexec.exe", "/i \"" + p.goMsi + "\" /qn " + p.goMsiArgs, 300000);
                if (rc != 0)
                {
                    Log.Write("Go install failed rc={0} — rolling back to legacy.", "Updater.log", rc);
                    // The rollback also removes whatever the new MSI installed and restores the
                    // files from the backup.
                    RollbackToLegacy(p);
                    SetCutoverFailed(p);
                    CleanupState(stateFile);
                    return;
                }
                Checkpoint(stateFile, 2);
            }
            // 3 — no data carry-over: the unified agent shares the legacy database.
            if (step < 3)
            {
                // Step 3 does nothing except log legacyDb and record the checkpoint.
                Log.Write("migrate step: not required — unified agent shares the legacy database at {0}", "Updater.log", p.legacyDb);
                Checkpoint(stateFile, 3);
            }
            // 4 — Go service delayed-auto
            if (step < 4)
            {
                // The result is not checked; the step is checkpointed regardless.
                RunGuarded("sc.exe", "config " + p.service + " start= delayed-auto", 60000);
                Checkpoint(stateFile, 4);
            }
            // 5 — start Go now
            if (step < 5)
            {
                int rc = RunGuarded("net.exe", "start " + p.service, 120000);
                // A failed start does not roll back here; the probation result decides the
                // outcome.
                if (rc != 0) Log.Write("Go service start rc={0} (SCM recovery / watchdog will retry).", "Updater.log", rc);
                Checkpoint(stateFile, 5);
            }

            // Reached on a fresh run and on any resume from steps 0 to 5. Probation always begins
            // anew here with a fresh deadline.
            BeginProbation(p, appDir, stateFile);
        }

        private static void BeginProbation(TransitionPlan p, string dir, string stateFile)
        {
            // Zero or negative probationMinutes falls back to 10; for example, 0 gives a deadline
            // 600 seconds from now.
            int mins = p.probationMinutes <= 0 ? 10 : p.probationMinutes;
            long deadline = ToEpoch(DateTime.UtcNow.AddMinutes(mins));
            // The deadline is saved first, so a rerun of either entry point resumes waiting
            // instead of repeating the install.
            try { File.WriteAllText(stateFile, "PROBATION:" + deadline); } catch (Exception e) { Log.Write("probation state write failed: {0}", "Updater.log", e.Message); }

            // Detached SYSTEM scheduled task fires verify after the deadline.
            try
            {
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                // schtasks /ST takes local HH:mm, so the deadline is converted to local time and
                // its seconds are dropped. For example, a deadline at 10:07:40 fires the task at
                // 10:07, and the verify it launches still waits until the real deadline.
                string hhmm = Epoch.AddSeconds(deadline).ToLocalTime().ToString("HH:mm");
                // The quotes are escaped as backslash-quote, so schtasks stores a /TR command that
                // keeps the exe and plan paths quoted even when they contain spaces.
                string taskCommand = "\\\"" + exe + "\\\" --verify-cutover \\\"" + Path.Combine(dir, "transition.json") + "\\\"";
                // /F replaces an existing task of the same name, and /SC ONCE with /RU SYSTEM runs
                // it once as LocalSystem.
                RunGuarded("schtasks.exe", "/Create /F /SC ONCE /TN ZenrerixCutoverVerify /RU SYSTEM /ST " + hhmm + " /TR \"" + taskCommand + "\"", 60000);
            }
            catch (Exception e) { Log.Write("schedule verify task failed: {0}", "Updater.log", e.Message); }

            // Also wait in-process (works if the driver survives the observation window).
            VerifyCutover(p, dir, deadline);
        }

        private static void VerifyCutover(TransitionPlan p, string dir, long deadline)
        {
            // Only the existence of cutover.ok is checked, every 15 seconds; a 10-minute window
            // gives about 40 checks.
            string ok = Path.Combine(dir, "cutover.ok");
            while (ToEpoch(DateTime.UtcNow) < deadline)
            {
                if (File.Exists(ok)) { PassProbation(p, dir); return; }
                try { Thread.Sleep(15000); } catch (Exception e) { Log.Write("Error occured in VerifyCutover (ignored, execution continues) : {0}", "Updater.log", e.Message); }
            }
            // A final check after the deadline, so a marker written during the last sleep still
            // counts.
            if (File.Exists(ok)) { PassProbation(p, dir); return; }

            // Unique rollback lock — the scheduled task and the in-process driver
            // cannot both roll back. Whoever loses the race exits; the winner
            // releases it once the rollback is done.
            if (!ClaimRollback(dir))
            {
                Log.Write("Rollback already claimed by another updater — standing down.", "Updater.log");
                return;
            }
            Log.Write("Probation expired with no cutover.ok — rolling back to legacy .NET agent.", "Updater.log");
            RollbackToLegacy(p);
            SetCutoverFailed(p);
            CleanupState(Path.Combine(dir, "transition.state"));
            // The lock is released last, after the state and scheduled task are gone, so the other
            // checker cannot begin a second rollback in the meantime.
            DeleteSchedTask();
            CleanupState(Path.Combine(dir, "rollback.lock"));
        }

        /// <summary>Atomic claim (CreateNew). True = we own the rollback.</summary>
        private static bool ClaimRollback(string dir)
        {
            try
            {
                // CreateNew throws IOException when the lock file already exists, so only the
                // first caller wins. Other errors, such as access denied, count as a win so that a
                // rollback still happens.
                using (new FileStream(Path.Combine(dir, "rollback.lock"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                return true;
            }
            catch (IOException) { return false; }
            catch (Exception e) { Log.Write("rollback lock unavailable ({0}) — proceeding.", "Updater.log", e.Message); return true; }
        }

        private static void VerifyCutoverEntry(string planPath)
        {
            // Entry point for the scheduled task: it waits only when the state holds a probation
            // deadline, and a deadline already past goes straight to the final check. Empty,
            // numeric or malformed state does nothing.
            TransitionPlan p = ReadPlan(planPath);
            if (p == null) return;
            string dir = Path.GetDirectoryName(planPath);
            string state = SafeRead(Path.Combine(dir, "transition.state"));
            long deadline;
            if (state.StartsWith("PROBATION:") && long.TryParse(state.Substring("PROBATION:".Length), out deadline)) VerifyCutover(p, dir, deadline);
            else Log.Write("verify-cutover: no probation state — nothing to do.", "Updater.log");
        }

        private static void PassProbation(TransitionPlan p, string dir)
        {
            Log.Write("Cutover PASSED probation — Go agent reached the server.", "Updater.log");
            // The scheduled check is removed first, since the cutover has already passed.
            DeleteSchedTask();
            try { File.Delete(Path.Combine(dir, "transition.state")); } catch (Exception e) { Log.Write("Error occured in PassProbation (ignored, execution continues) : {0}", "Updater.log", e.Message); }
            try { File.Delete(Path.Combine(dir, "cutover.ok")); } catch (Exception e) { Log.Write("Error occured in PassProbation (ignored, execution continues) : {0}", "Updater.log", e.Message); }
            // Remove the backup directory after a short delay.
            try
            {
                // ping -n 6 gives roughly five seconds, so this process can exit before cmd
                // removes dir, which is the plan's folder together with its state files.
                var psi = new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c ping 127.0.0.1 -n 6 >nul & rmdir /s /q \"" + dir + "\"", UseShellExecute = false, CreateNoWindow = true };
                Process.Start(psi);
            }
            catch (Exception e) { Log.Write("backup cleanup spawn failed: {0}", "Updater.log", e.Message); }
        }

        private static void RollbackToLegacy(TransitionPlan p)
        {
            // Stops the new service, uninstalls its MSI if the file is still present, then copies
            // the backup over appDir before registering the legacy service again.
            RunGuarded("net.exe", "stop " + p.service, 120000);
            if (!string.IsNullOrEmpty(p.goMsi) && File.Exists(p.goMsi)) RunGuarded("msiexec.exe", "/x \"" + p.goMsi + "\" /qn /norestart", 300000);
            RestoreDir(p.backupDir, p.appDir);
            string legacyName = LegacyService(p);
            // The legacy executable name is fixed; only its folder comes from the plan.
            string legacyExe = Path.Combine(p.appDir, "ZenrerixServiceOps.exe");
            // Wait for a colliding service to be gone first, and only create a new service
            // if it is really gone.
            bool legacyIsSquatter = string.Equals(legacyName, p.service, StringComparison.OrdinalIgnoreCase);
            if (legacyIsSquatter) WaitServiceGone(legacyName, 30);
            // A non-zero sc query is taken to mean the service is not registered, so it is
            // created; otherwise its binary path is pointed at the restored exe.
            if (RunGuarded("sc.exe", "query " + Quote(legacyName), 60000) != 0) CreateLegacyService(legacyName, legacyExe);
            else RunGuarded("sc.exe", "config " + Quote(legacyName) + " binPath= \"" + legacyExe + "\"", 60000);
            if (!StartService(legacyName))
            {
                // If the legacy name equals the new service's name, the fixed spare name is used;
                // otherwise the new service's name is reused. For example, with legacy A and new
                // B, if A fails to start, the legacy exe is registered as B.
                string spare = legacyIsSquatter ? RollbackSpareService : p.service;
                Log.Write("Legacy service {0} did not start — registering it as {1}.", "Updater.log", legacyName, spare);
                CreateLegacyService(spare, legacyExe);
                StartService(spare);
            }
            Log.Write("Rollback complete — legacy .NET agent restored from backup.", "Updater.log");
        }

        private static void WaitServiceGone(string name, int seconds)
        {
            // Polls every 2 seconds, about seconds/2 times: 60 gives 30 queries and 30 gives 15.
            // Each query may itself take up to 60 seconds.
            for (int i = 0; i < seconds; i += 2)
            {
                if (RunGuarded("sc.exe", "query " + Quote(name), 60000) == 1060) return; // gone
                Thread.Sleep(2000);
            }
            Log.Write("Service {0} still registered after {1}s.", "Updater.log", name, seconds);
        }

        private static void CreateLegacyService(string name, string legacyExe)
        {
            // Creates an auto-start LocalSystem service; sc needs the space after each '='. The
            // result is not checked here, and StartService shows whether it worked.
            RunGuarded("sc.exe", "create " + Quote(name) + " binPath= \"" + legacyExe + "\" start= auto obj= LocalSystem", 60000);
        }

        /// <summary>Start a service robustly — set auto first (a disabled
        /// service would refuse start 1058), then accept 0 (started) or 1056 ("already
        /// running").</summary>
        private static bool StartService(string name)
        {
            RunGuarded("sc.exe", "config " + Quote(name) + " start= auto", 60000);
            int rc = RunGuarded("sc.exe", "start " + Quote(name), 120000);
            return rc == 0 || rc == 1056;
        }

        private static string LegacyService(TransitionPlan p)
        {
            // An empty legacyService means the legacy and new agents share one service name, which
            // is the collision the other steps test for.
            return string.IsNullOrEmpty(p.legacyService) ? p.service : p.legacyService;
        }

        /// <summary>
        /// Wraps a name for net and sc; the names passed here contain no quotes, since they passed
        /// IsServiceName or are fixed.
        /// </summary>
        private static string Quote(string s) { return "\"" + s + "\""; }

        /// <summary>Copy backup→app, skipping transition artifacts.</summary>
        private static void RestoreDir(string source, string dest)
        {
            try
            {
                // A missing backup stops only the copy; the rollback still registers and starts
                // the service.
                if (!Directory.Exists(source)) { Log.Write("restore: backup missing {0}", "Updater.log", source); return; }
                Directory.CreateDirectory(dest);
                foreach (string d in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                {
                    // Relative path: for example, source C:\bk and directory C:\bk\legacy\old give
                    // legacy\old. Any relative path that begins with legacy, including a folder
                    // such as legacyData, is skipped.
                    string rel = d.Substring(source.Length).TrimStart('\\', '/');
                    if (rel.StartsWith("legacy", StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.Combine(dest, rel));
                }
                foreach (string f in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileName(f);
                    // Transition files are skipped by name at any depth, so copies in the backup
                    // cannot overwrite the live plan, state, marker or lock.
                    if (name.Equals("transition.json", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("transition.state", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("cutover.ok", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("rollback.lock", StringComparison.OrdinalIgnoreCase)) continue;
                    string rel = f.Substring(source.Length).TrimStart('\\', '/');
                    // Top-level files have an empty directory part and are always copied.
                    if (Path.GetDirectoryName(rel).StartsWith("legacy", StringComparison.OrdinalIgnoreCase)) continue;
                    string dst = Path.Combine(dest, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    // Existing files in dest are overwritten.
                    File.Copy(f, dst, true);
                }
            }
            catch (Exception e) { Log.Write("restore error: {0}", "Updater.log", e.Message); }
        }

        private static void SetCutoverFailed(TransitionPlan p)
        {
            try
            {
                // A fixed HKLM path is used when the plan leaves cutoverFailedKey empty. The
                // 64-bit registry view is forced, so a 32-bit process writes the same key that
                // 64-bit readers see.
                string sub = string.IsNullOrEmpty(p.cutoverFailedKey) ? @"SOFTWARE\Zenrerix\Agent" : p.cutoverFailedKey;
                // CreateSubKey opens or creates the key. CutoverFailedAt holds the failure time as
                // Unix seconds in a string and is overwritten on each failure.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (Microsoft.Win32.RegistryKey cur = k.CreateSubKey(sub))
                    if (cur != null) cur.SetValue("CutoverFailedAt", ToEpoch(DateTime.UtcNow).ToString(), Microsoft.Win32.RegistryValueKind.String);
            }
            catch (Exception e) { Log.Write("set CutoverFailedAt error: {0}", "Updater.log", e.Message); }
        }

        /// <summary>
        /// Deletes the one-shot verify task by its fixed name; if the task is absent, the non-zero
        /// code is only logged.
        /// </summary>
        private static void DeleteSchedTask() { RunGuarded("schtasks.exe", "/Delete /F /TN ZenrerixCutoverVerify", 30000); }
    }


    #region Updater class


    /// <summary>
    /// Plan fields filled from the JSON by name: service is required and legacyService defaults to
    /// it. appDir and backupDir drive the restore, goMsi and goMsiArgs the install,
    /// legacyProductCode the uninstall, probationMinutes the window and cutoverFailedKey the
    /// registry flag.
    /// </summary>
    class TransitionPlan
    {
        public string service;
        public string legacyService;
        public string appDir;
        public string backupDir;
        public string goMsi;
        public string goMsiArgs;
        public string legacyProductCode;
        public string goInstaller;
        public string legacyDb;
        public int probationMinutes;
        public string cutoverFailedKey;
    }

    /// <summary>
    /// One entry of the JSON manifest: app is the program, looked up in APPDIR first, and args is
    /// its command line.
    /// </summary>
    class Executable
    {
        public string app { get; set; }

        public string args { get; set; }
    }
    #endregion
}
