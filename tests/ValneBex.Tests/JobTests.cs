using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

namespace ValneBex.Tests
{
    public class JobTests
    {
        // The payload the update zip carries: it leaves a file named after its argument and says hello.
        private static void WritePayloadZip(Updater u)
        {
            string pkg = Path.Combine(u.Root, "pkg");
            Directory.CreateDirectory(pkg);
            File.WriteAllText(Path.Combine(pkg, "payload.sh"), "echo ran > ran_$1.txt\necho hello $1\n");
            ZipFile.CreateFromDirectory(pkg, Path.Combine(u.Root, "update.zip"));
        }

        [Fact]
        public void UpdateExtractsTheZipAndRunsEachExecutable()
        {
            var u = new Updater();
            WritePayloadZip(u);
            // A path with a '-' in it is taken whole.
            File.WriteAllText(Path.Combine(u.Root, "update-info.xml"),
                "<UpdateInfo><Updates><version>2</version>"
                + "<Executables><appName>bash</appName><arguments>payload.sh first</arguments></Executables>"
                + "<Executables><appName>bash</appName><arguments>payload.sh second</arguments></Executables>"
                + "</Updates></UpdateInfo>");

            u.Run("-x " + Path.Combine(u.Root, "update-info.xml") + " -u " + Path.Combine(u.Root, "update.zip"));

            Assert.True(File.Exists(Path.Combine(u.Root, "payload.sh")));
            Assert.True(File.Exists(Path.Combine(u.Root, "ran_first.txt")));
            Assert.True(File.Exists(Path.Combine(u.Root, "ran_second.txt")));
            Assert.Contains("Exitcode : 0 Output : hello first", u.Log);
            Assert.Contains("Exitcode : 0 Output : hello second", u.Log);
        }

        [Fact]
        public void UpgradeRunsEachListedApp()
        {
            var u = new Updater();
            WritePayloadZip(u);
            ZipFile.ExtractToDirectory(Path.Combine(u.Root, "update.zip"), u.Root);
            File.WriteAllText(Path.Combine(u.Root, "upgrade.json"), "[{\"app\":\"bash\",\"args\":\"payload.sh third\"},{\"app\":\"bash\",\"args\":\"payload.sh fourth\"}]");

            u.Run("-j " + Path.Combine(u.Root, "upgrade.json"));

            Assert.True(File.Exists(Path.Combine(u.Root, "ran_third.txt")));
            Assert.Contains("Exitcode : 0 Output : hello fourth", u.Log);
        }

        [Fact]
        public void RestartStopsAndStartsARunningServiceOnly()
        {
            var known = new Updater();
            known.Win("sc.exe", "create Agent binPath= /opt/agent start= auto");
            known.Win("sc.exe", "start Agent");
            var unknown = new Updater();
            unknown.Win("sc.exe", "create Agent binPath= /opt/agent start= auto");

            Task.WaitAll(Task.Run(() => known.Run("-restart Agent")), Task.Run(() => unknown.Run("-restart Other")));

            string events = File.ReadAllText(Path.Combine(known.Root, "Event.log"));
            Assert.Contains("Service status after stop : Stopped.", events);
            Assert.Contains("Service status after start : Running.", events);
            Assert.Equal("RUNNING", known.ServiceStatus("Agent"));
            Assert.DoesNotContain("Service status", File.ReadAllText(Path.Combine(unknown.Root, "Event.log")));
            Assert.Equal("STOPPED", unknown.ServiceStatus("Agent"));
        }
    }
}
