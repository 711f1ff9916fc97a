using System.Diagnostics;
using System.IO;
using Xunit;

namespace PS4Net.Tests
{
    public class ProgramTests
    {
        // Runs the built program the way its users do: words on the command line, output read back.
        private static string Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "PS4Net.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        [Fact]
        public void ScriptResultIsPrinted()
        {
            Assert.Equal("42", Run("$a = 2; $a * 21").Trim());
        }

        [Fact]
        public void EveryOutputLineIsPrinted()
        {
            var lines = Run("'x'; 'y'").Trim().Split('\n');
            Assert.Equal(new[] { "x", "y" }, System.Array.ConvertAll(lines, l => l.Trim()));
        }

        [Fact]
        public void TimedRunIsNotCutShortByAnEarlierRunsTimer()
        {
            Assert.Equal("a", PS.RunScript("'a'", 2).Trim());
            // The first run's two seconds pass while this one sleeps.
            Assert.Equal("b", PS.RunScript("Start-Sleep -Seconds 4; 'b'", 0).Trim());
        }
    }
}
