/*
 * Builds a borderless, topmost popup with no taskbar entry, laid out top-down in fixed pixels: a
 * gradient strip, then a header with logo, brand line, title and close glyph, then a read-only
 * message box, then a footer with OK and an optional second button. Each section is placed at the
 * previous one's bottom, and the form's client height is taken from the footer's bottom. Any close
 * path ends the form; the caller can read StopRequested afterwards to learn whether the second
 * button was used.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ValneBex;

namespace TrayHost
{
    // Announcement popup: brand heading, a gradient accent bar above it and an "OK" action in the footer.
    public class AnnouncementForm : Form
    {
        private const int FORM_WIDTH = 428;
        private const int PAD = 16;
        /// <summary>
        /// Message lines shown before the box switches to a scroll bar with arrow labels.
        /// </summary>
        private const int MESSAGE_ROWS = 4;
        /// <summary>
        /// Also reused as the header's top inset and as the buttons' top offset in the footer.
        /// </summary>
        private const int ARROW_HEIGHT = 14;
        /// <summary>
        /// Win32 edit-control scroll message: wParam is characters to scroll sideways, lParam is
        /// lines to scroll vertically.
        /// </summary>
        private const int EM_LINESCROLL = 0xB6;

        /// <summary>
        /// Kept as a field so it can serve as AcceptButton and receive focus once the form is
        /// shown.
        /// </summary>
        private readonly Button btnOk;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Becomes true only through the optional second button; OK, the close glyph or any other
        /// close leaves it false.
        /// </summary>
        public bool StopRequested { get; private set; }

        public AnnouncementForm(string title, string message, bool allowDontShowAgain)
        {
            Text = "Zenrerix ServiceOps";
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
            BackColor = Color.White;
            // Turns off scaling so the pixel constants below are used exactly as written.
            AutoScaleMode = AutoScaleMode.None;
            // Without a border style the form has no edge, so a one-pixel frame is drawn; width-1
            // and height-1 keep the rectangle inside the client area.
            Paint += (s, e) => { using (var bd = new Pen(Popup.LineColor)) e.Graphics.DrawRectangle(bd, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1); };

            var pnlAccent = new Panel();
            pnlAccent.SetBounds(0, 0, FORM_WIDTH, 4);
            pnlAccent.Paint += (s, e) =>
            {
                var r = pnlAccent.ClientRectangle;
                // Skips painting while the strip has no size, since a gradient brush cannot be
                // built on an empty rectangle.
                if (r.Width <= 0 || r.Height <= 0) return;
                using (var gb = new System.Drawing.Drawing2D.LinearGradientBrush(r, Popup.AccentStops[0], Popup.AccentStops[4],
                    System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                {
                    var cb = new System.Drawing.Drawing2D.ColorBlend();
                    cb.Colors = Popup.AccentStops;
                    // Five evenly spaced stops; Colors and Positions must match in length, so
                    // AccentStops needs exactly five entries, as the [4] index above also assumes.
                    cb.Positions = new float[] { 0f, 0.25f, 0.5f, 0.75f, 1f };
                    gb.InterpolationColors = cb;
                    e.Graphics.FillRectangle(gb, r);
                }
            };

            var pnlHeader = new Panel { BackColor = Color.White };
            pnlHeader.Paint += (s, e) => Popup.DrawLine(e.Graphics, 0, pnlHeader.Height - 1, pnlHeader.Width);

            var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
            logo.SetBounds(PAD, ARROW_HEIGHT, 34, 34);
            // A missing logo is only logged; the popup still opens with an empty picture box.
            try { logo.Image = Properties.Resources.ZenrerixLogo; }
            catch (Exception ex) { Log.Write("AnnouncementForm: logo not loaded (ignored) : " + ex.Message); }

            // Brand line above the title; the header grows to fit a wrapped title.
            var lblBrand = new Label { AutoSize = true, Font = Popup.Ui(11.5f, false, true), ForeColor = Popup.BrandBlue,
                Text = "ZENRERIX SERVICEOPS", Location = new Point(PAD + 46, 13) };
            // Width cap leaves room for the logo column and the close glyph: 428 - 32 - 46 - 28 =
            // 322 px, height capped at 48.
            var lblTitle = new Label { AutoSize = true, UseMnemonic = false, Font = Popup.Ui(17f, true), ForeColor = Popup.TextColor,
                Location = new Point(PAD + 46, 29), MaximumSize = new Size(FORM_WIDTH - PAD * 2 - 46 - 28, 48),
                Text = title ?? string.Empty };

            var lblClose = new Label
            {
                AutoSize = true, Text = "×", Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 15f, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Popup.MutedColor
            };
            var closeSize = lblClose.PreferredSize;
            // Centres the glyph in a 28x28 box at the right: x = 384 + (28 - width) / 2.
            lblClose.Location = new Point(FORM_WIDTH - PAD - 28 + (28 - closeSize.Width) / 2, ARROW_HEIGHT + (28 - closeSize.Height) / 2);
            lblClose.MouseEnter += (s, e) => lblClose.ForeColor = Popup.TextColor;
            lblClose.MouseLeave += (s, e) => lblClose.ForeColor = Popup.MutedColor;
            lblClose.Click += (s, e) => Close();

            pnlHeader.Controls.Add(logo); pnlHeader.Controls.Add(lblBrand); pnlHeader.Controls.Add(lblTitle); pnlHeader.Controls.Add(lblClose);
            // At least 62 px; a title 30 px tall gives 29 + 30 + 14 = 73, so the header grows to
            // 73.
            int headerH = Math.Max(62, lblTitle.Top + lblTitle.PreferredSize.Height + ARROW_HEIGHT);
            pnlHeader.SetBounds(0, pnlAccent.Bottom, FORM_WIDTH, headerH);

            // Up to 4 lines of message show in full; anything longer is reached with two small scroll arrows
            // tucked up in the right edge.
            var txtMessage = new TextBox
            {
                Multiline = true, ReadOnly = true, WordWrap = true, TabStop = false,
                BorderStyle = BorderStyle.None, BackColor = Color.White,
                Font = Popup.Ui(14f), ForeColor = Popup.BodyColor,
                Text = (message ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n")
            };
            // Text was normalized to CRLF first (CRLF to LF, then back) so the multiline box
            // breaks every line without doubling existing CRLFs; the box starts at four font rows
            // tall.
            txtMessage.SetBounds(PAD, pnlHeader.Bottom + PAD, FORM_WIDTH - PAD * 2, MESSAGE_ROWS * txtMessage.Font.Height);
            IntPtr hMessage = txtMessage.Handle; // force the native handle into existence before messaging it
            // The zero-based line holding the last character, plus one, is the wrapped line count;
            // this depends on the width set above and on the handle existing.
            int lineCount = txtMessage.GetLineFromCharIndex(txtMessage.TextLength) + 1;
            if (lineCount > MESSAGE_ROWS)
            {
                txtMessage.ScrollBars = ScrollBars.Vertical;
                // Right edge 412 minus the scroll bar width puts the arrows directly over the
                // scroll bar column.
                int arrowLeft = txtMessage.Right - SystemInformation.VerticalScrollBarWidth;
                // Up arrow sits in the 16 px gap above the box and down arrow in the gap below, so
                // neither covers the header or footer.
                Controls.Add(NewScrollArrow("▲", -1, arrowLeft, txtMessage.Top - ARROW_HEIGHT, txtMessage));
                Controls.Add(NewScrollArrow("▼", 1, arrowLeft, txtMessage.Bottom, txtMessage));
            }
            else txtMessage.Height = lineCount * txtMessage.Font.Height;

            var pnlFooter = new Panel { BackColor = Color.White };
            pnlFooter.Paint += (s, e) => Popup.DrawLine(e.Graphics, 0, 0, pnlFooter.Width);
            const int FOOTER_H = 66;
            // Short messages shrink the box to lineCount rows, which moves the footer and the form
            // height up with it.
            int contentBottom = txtMessage.Bottom + PAD;
            pnlFooter.SetBounds(0, contentBottom, FORM_WIDTH, FOOTER_H);

            // "OK" is the call to action: a brand-green fill sitting on the right.
            btnOk = NewButton("OK", Popup.BrandGreen, Color.White);
            // Needs the footer's width from SetBounds above; OK ends up PAD pixels from the right
            // edge.
            btnOk.Left = pnlFooter.Width - PAD - btnOk.Width;
            btnOk.Click += (s, e) => Close();
            pnlFooter.Controls.Add(btnOk);

            if (allowDontShowAgain)
            {
                var btnStop = NewButton("Don't show again", Color.White, Popup.BrandBlue);
                btnStop.FlatAppearance.BorderSize = 1;
                btnStop.FlatAppearance.BorderColor = Popup.BrandBlue;
                btnStop.FlatAppearance.MouseOverBackColor = Popup.SoftColor;
                // Placed after OK is positioned, 10 px to its left.
                btnStop.Left = btnOk.Left - 10 - btnStop.Width;
                btnStop.Click += (s, e) => { StopRequested = true; Close(); };
                pnlFooter.Controls.Add(btnStop);
            }

            Controls.Add(pnlAccent);
            Controls.Add(pnlHeader);
            Controls.Add(txtMessage);
            Controls.Add(pnlFooter);
            // Height totals accent 4, header, PAD, message, PAD and the 66 px footer.
            ClientSize = new Size(FORM_WIDTH, pnlFooter.Bottom);

            // Enter clicks OK; the message box has TabStop off, so focus starts on OK.
            AcceptButton = btnOk;
            ActiveControl = btnOk;
            Popup.PlaceInCorner(this);
            // Focus is set again once visible so OK holds it after the form appears.
            Shown += (s, e) => btnOk.Focus();
        }

        // A small flat arrow that nudges the message without taking focus.
        private static Label NewScrollArrow(string glyph, int lines, int left, int top, TextBox target)
        {
            var arrow = new Label
            {
                Text = glyph, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 7f, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Popup.MutedColor, Cursor = Cursors.Hand
            };
            // Same width as the scroll bar, ARROW_HEIGHT tall.
            arrow.SetBounds(left, top, SystemInformation.VerticalScrollBarWidth, ARROW_HEIGHT);
            arrow.MouseEnter += (s, e) => arrow.ForeColor = Popup.TextColor;
            arrow.MouseLeave += (s, e) => arrow.ForeColor = Popup.MutedColor;
            // Scrolls by one line per click: -1 up, 1 down, with no horizontal movement.
            arrow.Click += (s, e) => SendMessage(target.Handle, EM_LINESCROLL, IntPtr.Zero, new IntPtr(lines));
            return arrow;
        }

        private static Button NewButton(string text, Color back, Color fore)
        {
            var b = new Button { Text = text, UseMnemonic = false, Font = Popup.Ui(14f, true), BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat };
            b.FlatAppearance.BorderSize = 0;
            // Only non-white fills get darker hover and pressed colours; the white button has its
            // hover colour set by the caller.
            if (back != Color.White) { b.FlatAppearance.MouseOverBackColor = Popup.Darker(back); b.FlatAppearance.MouseDownBackColor = Popup.Darker(back); }
            // Width is the measured text plus 36 px of padding; the top of 14 and height of 38
            // leave 14 px below inside the 66 px footer.
            b.Height = 38; b.Top = ARROW_HEIGHT; b.Width = TextRenderer.MeasureText(text, b.Font).Width + 36;
            return b;
        }
    }
}
