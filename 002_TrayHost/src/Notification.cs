using System.Drawing;
using System.Windows.Forms;

namespace TrayHost
{
    /// <summary>
    /// The tray program's main window: never shown, out of the taskbar, with a tray icon whose Exit
    /// closes it. Its handle is the UI thread the service hands its work to.
    /// </summary>
    public class Notification : Form
    {
        internal readonly NotifyIcon trayIcon;

        public Notification()
        {
            ShowInTaskbar = false;
            var menu = new ContextMenuStrip();
            menu.Items.Add("Exit", null, (s, e) => Close());
            trayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "TrayHost", ContextMenuStrip = menu, Visible = true };
            FormClosed += (s, e) => trayIcon.Dispose();
        }

        // Application.Run asks for the window to be shown; it gets its handle and stays hidden.
        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
                CreateHandle();
            base.SetVisibleCore(false);
        }
    }
}
