using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrayHost.Tests
{
    public class TrayHostTests
    {
        private const string Unknown = "http://localhost:8731/nothing";

        // Starts TrayHost.exe as its users do, under the test run's display, waits for its service to
        // answer an unknown path, then ends it; returns that answer's status.
        private static int Start(string state, string args, out string output)
        {
            var psi = new ProcessStartInfo("mono", "TrayHost.exe " + args)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            psi.EnvironmentVariables["WINSTUB_STATE"] = state;
            var process = Process.Start(psi);
            int status = 0;
            for (int i = 0; i < 100 && (status = Status(Unknown)) == 0; i++)
                Thread.Sleep(300);
            process.Kill();
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return status;
        }

        private static int Status(string url)
        {
            try
            {
                using (var response = (HttpWebResponse)WebRequest.Create(url).GetResponse())
                    return (int)response.StatusCode;
            }
            catch (WebException ex)
            {
                return ex.Response == null ? 0 : (int)((HttpWebResponse)ex.Response).StatusCode;
            }
        }

        private static string NewState()
        {
            return Path.Combine(Path.GetTempPath(), "trayhost-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void ServiceAnswersWhileTheTrayWindowRuns()
        {
            string output;
            Assert.Equal(404, Start(NewState(), "", out output));
        }

        [Fact]
        public void PatchReservesTheUrlOnceAndBadValueIsReported()
        {
            string state = NewState(), output;
            Start(state, "-patch=true", out output);
            Assert.Equal("http://+:8731/ Everyone", File.ReadAllText(Path.Combine(state, "urlacl")).Trim());

            Start(state, "-patch=true", out output);
            var calls = File.ReadAllLines(Path.Combine(state, "calls.log"));
            Assert.Equal(2, calls.Count(c => c.StartsWith("netsh.exe http show urlacl")));
            Assert.Equal(1, calls.Count(c => c.StartsWith("netsh.exe http add urlacl url=http://+:8731/ user=Everyone")));

            Assert.Equal(404, Start(state, "-patch=maybe", out output));
            Assert.Contains("Error parsing argument", output);
        }

        [Fact]
        public void AnnouncementIsShownAndAnswered()
        {
            var ui = new Thread(() =>
            {
                Program.notification = new Notification();
                Application.Run(Program.notification);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            while (Program.notification == null || !Program.notification.IsHandleCreated)
                Thread.Sleep(50);
            try
            {
                // OK answers false; no "Don't show again" unless asked for.
                var answer = Show("Title one", "Short message", false);
                var popup = Popup();
                Assert.Equal(new[] { "ZENRERIX SERVICEOPS", "Title one" }, OnUi(() => popup.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>()).Select(l => l.Text).Where(t => t != "×").ToArray()));
                Assert.Equal("Short message", OnUi(() => popup.Controls.OfType<TextBox>().Single().Text));
                Assert.Equal(new[] { "OK" }, Buttons(popup));
                Click(popup, "OK");
                Assert.False(answer.Result);

                answer = Show("Title two", "Short message", true);
                popup = Popup();
                Assert.Equal(new[] { "OK", "Don't show again" }, Buttons(popup));
                Assert.Equal(ScrollBars.None, OnUi(() => popup.Controls.OfType<TextBox>().Single().ScrollBars));
                Click(popup, "Don't show again");
                Assert.True(answer.Result);

                // Over four lines the message scrolls.
                answer = Show("Title three", "1\n2\n3\n4\n5\n6", false);
                popup = Popup();
                Assert.Equal(ScrollBars.Vertical, OnUi(() => popup.Controls.OfType<TextBox>().Single().ScrollBars));
                Click(popup, "OK");
                Assert.False(answer.Result);
            }
            finally
            {
                // The tray menu's Exit ends the program.
                Program.notification.Invoke((MethodInvoker)(() => Program.notification.trayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Exit").PerformClick()));
                Assert.True(ui.Join(10000));
            }
        }

        private static Task<bool> Show(string title, string message, bool allowDontShowAgain)
        {
            return Task.Run(() => new TrayHostService().ShowAnnouncement(new Announcement { title = title, message = message, allowDontShowAgain = allowDontShowAgain }));
        }

        private static T OnUi<T>(Func<T> func)
        {
            return (T)Program.notification.Invoke(func);
        }

        private static AnnouncementForm Popup()
        {
            for (int i = 0; i < 200; i++)
            {
                var form = OnUi(() => Application.OpenForms.OfType<AnnouncementForm>().FirstOrDefault(f => f.Visible));
                if (form != null)
                    return form;
                Thread.Sleep(50);
            }
            throw new TimeoutException("no popup");
        }

        private static string[] Buttons(AnnouncementForm popup)
        {
            return OnUi(() => popup.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).Select(b => b.Text).ToArray());
        }

        private static void Click(AnnouncementForm popup, string text)
        {
            OnUi(() =>
            {
                popup.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).Single(b => b.Text == text).PerformClick();
                return 0;
            });
        }
    }
}
