/*
 * Starts a tray application that hosts a WCF service and keeps it running behind a notification
 * form. Command-line arguments of the form key=value are parsed first; "-patch=true" enables a
 * step that uses netsh to check for an HTTP URL reservation on the port of the host's first base
 * address and, if none is found, asks for one for Everyone through an elevated netsh run. The host
 * is then opened, WinForms is set up and the message loop runs until the notification form closes.
 * The static fields hold the host, the UI objects and the startup folder for the whole process.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Security.Principal;
using ValneBex;

namespace TrayHost
{
    static class Program
    {
        /// <summary>
        /// Created in Main only if still null, then opened once before the message loop starts.
        /// </summary>
        public static ServiceHost host;
        public static Notification notification;
        public static Popup popup;
        public static string APPDIR;
        /// <summary>
        /// Stays false unless a "-patch=&lt;bool&gt;" argument parses successfully.
        /// </summary>
        public static bool PatchEnabled = false;

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                #region Parse Arguments
                foreach (string arg in args)
                {
                    try
                    {
                        // For "-patch=true" this gives ["-patch", "true"]; an argument with no '='
                        // or with more than one '=' does not give two parts and is skipped.
                        string[] keyvalue = arg.Split('=');
                        if (keyvalue.Length == 2)
                        {
                            // Keys are matched case-insensitively, and unknown keys are ignored.
                            switch (keyvalue[0].ToLowerInvariant())
                            {
                                case "-patch":
                                    // Convert.ToBoolean accepts "true" or "false" in any case; any
                                    // other value throws, the catch below handles it, and
                                    // PatchEnabled keeps its earlier value.
                                    PatchEnabled = Convert.ToBoolean(keyvalue[1]);
                                    break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The catch sits inside the loop so that one bad argument does not stop
                        // the remaining ones from being parsed.
                        Console.WriteLine("Error parsing argument : " + ex.Message);
                    }
                }
                #endregion
                APPDIR = Application.StartupPath;
                // The host must exist before the patch step because the port is read from its
                // BaseAddresses; if no base address is set, indexing [0] throws and the outer
                // catch ends Main.
                if (host == null)
                    host = new ServiceHost(typeof(TrayHostService));
                if (PatchEnabled)
                {
                    if (!CheckURLAccess(host.BaseAddresses[0]))
                    {
                        try
                        {
                            // A failed reservation is only logged, and startup goes on to open the
                            // host.
                            SetAccess("Everyone", host.BaseAddresses[0]);
                        }
                        catch (Exception ex)
                        {
                            Log.Write("Error occured in Main (ignored, execution continues) : " + ex.Message, "");
                        }
                    }
                }
                host.Open();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                notification = new Notification();
                Log.WriteToFile = true;
                Application.Run(notification);
            }
            catch (Exception ex)
            {
                // Any setup failure, including a failed host.Open, is logged and Main returns, so
                // the tray form is never shown.
                Log.Write("Error occured in Main (ignored, execution continues) : " + ex.Message, "");
            }
        }
        static void SetAccess(string username, Uri uri)
        {
            // A null or empty name falls back to the current user.
            if (string.IsNullOrEmpty(username))
                username = Environment.UserName;

            int port = GetPort(uri);
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;

                    // The "runas" verb requires UseShellExecute to be true and brings up an
                    // elevation prompt; declining it makes Start throw, and the error is logged
                    // below.
                    process.StartInfo.Verb = "runas";
                    process.StartInfo.FileName = "netsh.exe";
                    // "+" reserves the port for every host name; double quotes are removed so the
                    // name cannot close the quoted user argument.
                    process.StartInfo.Arguments = string.Format(" http add urlacl url=http://+:{0}/ user=\"{1}\"", port, username.Replace("\"", ""));
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.Start();
                }
            }
            catch (Exception ex)
            {
                Log.Write("Error occured in SetAccess (ignored, execution continues) : " + ex.Message, "");
            }
        }

        private static string Getusername()
        {
            return Environment.UserName;
        }

        static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Returns true only when the netsh output contains both "Listen:" and "SDDL:", which is
        /// taken to mean that a reservation for the port exists.
        /// </summary>
        static bool CheckURLAccess(Uri uri)
        {
            bool result = false;
            int port = GetPort(uri);
            using (var process = new Process())
            {
                process.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.Arguments = string.Format(" /C netsh http show urlacl url = http://+:{0}/", port);
                // Redirecting output requires UseShellExecute to be false.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();

                var returnstring = process.StandardOutput.ReadToEnd();
                if (returnstring.Contains("Listen:") && returnstring.Contains("SDDL:"))
                {
                    result = true;
                }
            }
            return result;
        }

        static int GetPort(Uri uri)
        {
            Regex r = new Regex(@"^(?<proto>\w+)://[^/]+?(?<port>:\d+)?/",
                                RegexOptions.None);
            Match m = r.Match(uri.AbsoluteUri);
            if (m.Success) Console.WriteLine(m.Result("${proto}${port}"));
            string portText = m.Groups["port"].Value.Replace(":", "");
            return portText.Length > 0 ? Convert.ToInt32(portText) : uri.Port;
        }
    }
}
