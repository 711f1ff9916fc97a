using System.Drawing;
using System.Windows.Forms;

namespace TrayHost
{
    /// <summary>
    /// The look that popups share: brand colours, fonts, rules and placement.
    /// </summary>
    public class Popup
    {
        public static readonly Color BrandBlue = Color.FromArgb(0x1F, 0x5F, 0xBF);
        public static readonly Color BrandGreen = Color.FromArgb(0x2E, 0x9E, 0x5B);
        public static readonly Color TextColor = Color.FromArgb(0x1E, 0x1E, 0x1E);
        public static readonly Color MutedColor = Color.FromArgb(0x8A, 0x8F, 0x98);
        public static readonly Color BodyColor = Color.FromArgb(0x3C, 0x40, 0x48);
        public static readonly Color LineColor = Color.FromArgb(0xE3, 0xE6, 0xEA);
        public static readonly Color SoftColor = Color.FromArgb(0xEE, 0xF3, 0xFB);

        // Five stops, blended at 0, .25, .5, .75 and 1 across the accent bar.
        public static readonly Color[] AccentStops =
        {
            BrandBlue, Color.FromArgb(0x27, 0x73, 0xA8), Color.FromArgb(0x2A, 0x84, 0x8E), Color.FromArgb(0x2C, 0x91, 0x75), BrandGreen
        };

        /// <summary>
        /// The UI font sized in pixels; semibold takes the semibold face.
        /// </summary>
        public static Font Ui(float size, bool bold = false, bool semibold = false)
        {
            return new Font(semibold ? "Segoe UI Semibold" : "Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// A one-pixel horizontal rule in LineColor.
        /// </summary>
        public static void DrawLine(Graphics g, int x, int y, int width)
        {
            using (var pen = new Pen(LineColor))
                g.DrawLine(pen, x, y, x + width - 1, y);
        }

        /// <summary>
        /// The hover and press shade of a button fill.
        /// </summary>
        public static Color Darker(Color color)
        {
            return Color.FromArgb(color.A, color.R * 85 / 100, color.G * 85 / 100, color.B * 85 / 100);
        }

        /// <summary>
        /// Places the form at the bottom-right corner of the primary screen's working area.
        /// </summary>
        public static void PlaceInCorner(Form form)
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(area.Right - form.Width, area.Bottom - form.Height);
        }
    }
}
