using System;
using System.Diagnostics;
using System.IO;

namespace ValneBex.Tests
{
    /// <summary>
    /// A copy of ValneBex.exe in a folder of its own, with its own stand-in state folder and Mono
    /// registry, run as its users run it.
    /// </summary>
    class Updater
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "valnebex" + Guid.NewGuid().ToString("N"));
        public readonly string ExeDir;

        public Updater(string exeFolder = "")
        {
            ExeDir = Path.Combine(Root, exeFolder);
            Directory.CreateDirectory(ExeDir);
            foreach (string name in new[] { "ValneBex.exe", "ValneBex.exe.config", "Newtonsoft.Json.dll", "WinStub.ServiceProcess.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(ExeDir, name));
        }

        public string State { get { return Path.Combine(Root, "winstub"); } }

        public string Log { get { return File.ReadAllText(Path.Combine(Root, "Updater.log")); } }

        public string[] Calls
        {
            get { string log = Path.Combine(State, "calls.log"); return File.Exists(log) ? File.ReadAllLines(log) : new string[0]; }
        }

        public string ServiceStatus(string name)
        {
            string status = Path.Combine(State, "services", name, "status");
            return File.Exists(status) ? File.ReadAllText(status).Trim() : null;
        }

        public bool CutoverFailedWritten
        {
            get
            {
                string values = Path.Combine(Root, "registry", "LocalMachine", "software", "zenrerix", "agent", "values.xml");
                return File.Exists(values) && File.ReadAllText(values).Contains("CutoverFailedAt");
            }
        }

        public void Run(string args)
        {
            Win("mono", "ValneBex.exe " + args);
        }

        /// <summary>
        /// Runs a program (a Windows program stand-in, as a setup step) on this updater's state.
        /// </summary>
        public void Win(string program, string args)
        {
            var psi = new ProcessStartInfo(program, args) { WorkingDirectory = ExeDir, UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["WINSTUB_STATE"] = State;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEndAsync();
                // A run that hangs is ended, so its test fails instead of waiting for ever.
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    throw new TimeoutException(program + " " + args + " did not end within 60 s");
                }
                output.Wait();
            }
        }
    }
}
