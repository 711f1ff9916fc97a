using System.Drawing;

namespace TrayHost.Properties
{
    /// <summary>
    /// The program's embedded images. The logo art is missing: ZenrerixLogo.png is a blank placeholder.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap ZenrerixLogo
        {
            get { return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("TrayHost.Properties.ZenrerixLogo.png")); }
        }
    }
}
