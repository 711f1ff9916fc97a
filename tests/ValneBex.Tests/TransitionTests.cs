using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ValneBex.Tests
{
    /// <summary>
    /// The updater runs from the backup folder beside its plan, as a cutover does; the app folder
    /// is the one above it. LegacyAgent runs from the legacy package; NewAgent is the new one.
    /// </summary>
    public class TransitionTests
    {
        private static Updater Cutover(bool legacyInstalled = true, bool newPackage = true, string service = "NewAgent")
        {
            var u = new Updater("backup");
            File.WriteAllText(Path.Combine(u.ExeDir, "ZenrerixServiceOps.exe"), "legacy agent");
            Directory.CreateDirectory(Path.Combine(u.ExeDir, "legacy_logs"));
            if (newPackage)
                File.WriteAllText(Path.Combine(u.Root, "agent.msi"), "msi");
            File.WriteAllText(Plan(u), "{\"service\":\"" + service + "\",\"legacyService\":\"LegacyAgent\",\"appDir\":\"" + u.Root
                + "\",\"backupDir\":\"" + u.ExeDir + "\",\"goMsi\":\"" + Path.Combine(u.Root, "agent.msi")
                + "\",\"goMsiArgs\":\"\",\"legacyProductCode\":\"{LEGACY}\",\"legacyDb\":\"agent.db\",\"probationMinutes\":1}");
            u.Win("sc.exe", "create LegacyAgent binPath= " + Path.Combine(u.Root, "ZenrerixServiceOps.exe") + " start= auto");
            u.Win("sc.exe", "start LegacyAgent");
            u.Win("sc.exe", "create NewAgent binPath= " + Path.Combine(u.Root, "agent") + " start= demand");
            Directory.CreateDirectory(u.State);
            if (legacyInstalled)
                File.WriteAllText(Path.Combine(u.State, "products"), "{LEGACY} LegacyAgent\n");
            return u;
        }

        private static string Plan(Updater u) { return Path.Combine(u.ExeDir, "transition.json"); }
        private static string StateFile(Updater u) { return Path.Combine(u.ExeDir, "transition.state"); }
        private static string[] Programs(Updater u) { return u.Calls.Select(c => c.Split(' ')[0] + " " + c.Split(' ')[1]).ToArray(); }

        [Fact]
        public void CutoverPassesProbationWithCutoverOk()
        {
            var u = Cutover();
            File.WriteAllText(Path.Combine(u.ExeDir, "cutover.ok"), "");

            u.Run("-t " + Plan(u));

            Assert.Equal(new[] { "net.exe stop", "net.exe stop", "msiexec.exe /x", "msiexec.exe /i", "sc.exe config", "net.exe start", "schtasks.exe /Create", "schtasks.exe /Delete", "cmd.exe /c" },
                         Programs(u).Skip(3));
            Assert.Contains("Cutover PASSED probation", u.Log);
            Assert.Equal("RUNNING", u.ServiceStatus("NewAgent"));
            Assert.Null(u.ServiceStatus("LegacyAgent"));
            Assert.Empty(Directory.GetFiles(Path.Combine(u.State, "tasks")));
            Assert.False(File.Exists(StateFile(u)));
            // The backup folder goes some seconds later, through cmd.exe.
            for (int i = 0; i < 60 && Directory.Exists(u.ExeDir); i++)
                Thread.Sleep(250);
            Assert.False(Directory.Exists(u.ExeDir));
        }

        [Fact]
        public void LegacyUninstallFailureRestartsLegacy()
        {
            var u = Cutover(legacyInstalled: false);

            u.Run("-t " + Plan(u));

            Assert.Contains("Legacy uninstall failed rc=", u.Log);
            Assert.DoesNotContain(u.Calls, c => c.StartsWith("msiexec.exe /i"));
            Assert.Equal("RUNNING", u.ServiceStatus("LegacyAgent"));
            Assert.True(u.CutoverFailedWritten);
            Assert.False(File.Exists(StateFile(u)));
        }

        [Fact]
        public void NewPackageFailureRollsBack()
        {
            var u = Cutover(newPackage: false);
            File.WriteAllText(Path.Combine(u.ExeDir, "cutover.ok"), "");

            u.Run("-t " + Plan(u));

            Assert.Contains("Go install failed rc=", u.Log);
            Assert.Contains("Rollback complete", u.Log);
            // The app folder is restored from the backup, without the transition files.
            Assert.Equal("legacy agent", File.ReadAllText(Path.Combine(u.Root, "ZenrerixServiceOps.exe")));
            Assert.False(File.Exists(Path.Combine(u.Root, "transition.json")));
            Assert.False(File.Exists(Path.Combine(u.Root, "cutover.ok")));
            Assert.False(Directory.Exists(Path.Combine(u.Root, "legacy_logs")));
            // The legacy package took its service away; rollback registers it again and starts it.
            Assert.Equal("RUNNING", u.ServiceStatus("LegacyAgent"));
            Assert.Equal(Path.Combine(u.Root, "ZenrerixServiceOps.exe"), File.ReadAllText(Path.Combine(u.State, "services", "LegacyAgent", "binpath")).Trim());
            Assert.True(u.CutoverFailedWritten);
            Assert.False(File.Exists(StateFile(u)));
        }

        [Fact]
        public void ProbationEndingWithoutCutoverOkRollsBack()
        {
            var u = Cutover();
            // Steps 0 to 5 were done by an earlier run, which left probation with a deadline that has passed.
            u.Win("net.exe", "stop LegacyAgent");
            u.Win("msiexec.exe", "/x {LEGACY} /qn /norestart");
            u.Win("msiexec.exe", "/i " + Path.Combine(u.Root, "agent.msi") + " /qn");
            u.Win("net.exe", "start NewAgent");
            File.WriteAllText(StateFile(u), "PROBATION:" + DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds());

            u.Run("-t " + Plan(u));

            Assert.Contains("Probation expired with no cutover.ok", u.Log);
            Assert.Contains("Rollback complete", u.Log);
            Assert.Equal("STOPPED", u.ServiceStatus("NewAgent"));
            Assert.Equal("RUNNING", u.ServiceStatus("LegacyAgent"));
            Assert.DoesNotContain("agent.msi", File.ReadAllText(Path.Combine(u.State, "products")));
            Assert.True(u.CutoverFailedWritten);
            Assert.False(File.Exists(StateFile(u)));

            // A later cutover from the same backup whose probation also fails rolls back again.
            File.WriteAllText(StateFile(u), "PROBATION:" + DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds());
            u.Run("-t " + Plan(u));
            Assert.DoesNotContain("standing down", u.Log);
            Assert.False(File.Exists(StateFile(u)));
        }

        [Fact]
        public void ChildWritingMuchToStderrDoesNotHangTheCutover()
        {
            var u = Cutover();
            File.WriteAllText(Path.Combine(u.ExeDir, "cutover.ok"), "");
            // Found in the working folder before PATH: a net.exe that writes 200 KB to stderr first.
            string net = Path.Combine(u.ExeDir, "net.exe");
            File.WriteAllText(net, "#!/usr/bin/env bash\nyes | head -c 200000 >&2\nexec net.exe \"$@\"\n");
            u.Win("chmod", "+x " + net);

            u.Run("-t " + Plan(u));

            Assert.Contains("Cutover PASSED probation", u.Log);
        }

        [Fact]
        public void RunResumesFromTheCheckpointedStep()
        {
            var u = Cutover();
            File.WriteAllText(StateFile(u), "3");
            File.WriteAllText(Path.Combine(u.ExeDir, "cutover.ok"), "");

            u.Run("-t " + Plan(u));

            Assert.Equal(new[] { "sc.exe config", "net.exe start", "schtasks.exe /Create", "schtasks.exe /Delete", "cmd.exe /c" }, Programs(u).Skip(3));
            Assert.Contains("Cutover PASSED probation", u.Log);
        }

        [Fact]
        public void UnsafeServiceNameIsRejected()
        {
            var u = Cutover(service: "a b;c");

            u.Run("-t " + Plan(u));

            Assert.Contains("plan rejected", u.Log);
            Assert.Equal(3, u.Calls.Length);
        }

        [Fact]
        public void VerifyCutoverPassesOnlyInProbation()
        {
            var u = Cutover();
            u.Run("--verify-cutover " + Plan(u));
            Assert.Contains("no probation state — nothing to do", u.Log);

            File.WriteAllText(StateFile(u), "PROBATION:" + DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds());
            File.WriteAllText(Path.Combine(u.ExeDir, "cutover.ok"), "");
            u.Run("--verify-cutover " + Plan(u));
            Assert.Contains("Cutover PASSED probation", u.Log);
            Assert.False(File.Exists(StateFile(u)));
        }
    }
}
