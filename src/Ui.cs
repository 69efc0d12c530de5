/*
 * Helpers for a WinForms UI. Shot renders a form's client area to a PNG and records the size or
 * any error in text files next to it; Capture does the same and then closes the form. UiHelp
 * builds small styled labels and buttons from UiKit colors and sizes. It also scales layouts
 * anchored Top|Left by a factor, and shows a borderless tip window below an anchor control that
 * closes when deactivated or after nine seconds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Imaging;

namespace SkillExam
{
    public static class Shot
    {
        public static void CaptureTo(Form f, string path)
        {
            try
            {
                // Pumps messages, waits, then pumps again so pending layout and paint run before
                // the form is drawn.
                Application.DoEvents();
                System.Threading.Thread.Sleep(400);
                Application.DoEvents();
                Size cs = f.ClientSize;
                // If either side is under 40 pixels, no image is made and the reason is written to
                // path plus ".err.txt".
                if (cs.Width < 40 || cs.Height < 40)
                {
                    File.WriteAllText(path + ".err.txt", "client too small " + cs.Width + "x" + cs.Height);
                    return;
                }
                using (Bitmap bmp = new Bitmap(cs.Width, cs.Height))
                {
                    f.DrawToBitmap(bmp, new Rectangle(0, 0, cs.Width, cs.Height));
                    bmp.Save(path, ImageFormat.Png);
                }
                // Records the captured size, such as "800x600"; a failure to write it is ignored,
                // so the saved PNG stands.
                try { File.WriteAllText(path + ".size.txt", cs.Width + "x" + cs.Height); } catch { }
            }
            catch (Exception ex)
            {
                // Any capture failure is written to the error file and never thrown to the caller.
                try { File.WriteAllText(path + ".err.txt", ex.ToString()); } catch { }
            }
        }

        public static void Capture(Form f, string path)
        {
            CaptureTo(f, path);
            // Closing comes after the capture, so the image shows the form while it is still open.
            try { f.Close(); } catch { }
        }

    }

    public static class UiHelp
    {
        public static Label Dot(bool ok)
        {
            return new Label { Text = "●", Font = UiKit.MakeFont(10f, false), ForeColor = ok ? UiKit.Ok : Color.FromArgb(178, 188, 203), AutoSize = true };
        }

        public static Button TinyBtn(string text)
        {
            return new Button
            {
                Text = text, FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.FromArgb(206, 216, 229), MouseOverBackColor = UiKit.Soft },
                BackColor = Color.White, ForeColor = UiKit.Ink3, Font = UiKit.MakeFont(9f, true),
                Size = new Size(UiKit.ToPixels(28), UiKit.ToPixels(28)), Cursor = Cursors.Hand, TabStop = false,
                TextAlign = ContentAlignment.MiddleCenter
            };
        }
        public static Button HelpBtn() { return TinyBtn("?"); }

        /// <summary>
        /// Recursively scales controls by mil; a factor at or below 1.001 or at or above 4 changes
        /// nothing. Controls tagged "keep", or anchored other than Top|Left, are not resized, but
        /// their children are still visited. Controls docked Top or Bottom scale only their height,
        /// Left or Right only their width, and undocked ones their position, size and margin; Fill
        /// is left alone. For example, mil 1.25 turns a 100x20 box at (8,8) into 125x25 at (10,10).
        /// </summary>
        public static void Adapt(Control root, float mil)
        {
            if (root == null || mil <= 1.001f || mil >= 4f) return;
            foreach (Control c in root.Controls)
            {
                if (object.Equals(c.Tag, "keep")) { Adapt(c, mil); continue; }
                if (c.Anchor != (AnchorStyles.Top | AnchorStyles.Left)) { Adapt(c, mil); continue; }
                if (c.Dock == DockStyle.Top || c.Dock == DockStyle.Bottom) c.Height = (int)Math.Round(c.Height * mil);
                else if (c.Dock == DockStyle.Left || c.Dock == DockStyle.Right) c.Width = (int)Math.Round(c.Width * mil);
                else if (c.Dock == DockStyle.None)
                {
                    c.SetBounds((int)Math.Round(c.Left * mil), (int)Math.Round(c.Top * mil), (int)Math.Round(c.Width * mil), (int)Math.Round(c.Height * mil));
                    c.Margin = new Padding((int)Math.Round(c.Margin.Left * mil), (int)Math.Round(c.Margin.Top * mil), (int)Math.Round(c.Margin.Right * mil), (int)Math.Round(c.Margin.Bottom * mil));
                }
                Adapt(c, mil);
            }
        }

        public static void Popup(Control anchor, string title, string text)
        {
            try
            {
                Form p = new Form();
                p.FormBorderStyle = FormBorderStyle.None; p.ShowInTaskbar = false;
                p.StartPosition = FormStartPosition.Manual;
                p.BackColor = UiKit.Line;
                int w = UiKit.ToPixels(392), pad = UiKit.ToPixels(18), tw = w - pad * 2;
                var t = new Label { Text = title, Font = UiKit.MakeFont(10.5f, true), ForeColor = UiKit.Ink };
                t.SetBounds(pad, pad - UiKit.ToPixels(6), tw, UiKit.ToPixels(24));
                var b = new Label { Text = text, Font = UiKit.MakeFont(9f, false), ForeColor = UiKit.Ink2 };
                // Measures the body wrapped to the text width, so the window height fits the text.
                int bh = TextRenderer.MeasureText(text, b.Font, new Size(tw, 0), TextFormatFlags.WordBreak).Height;
                b.SetBounds(pad, pad + UiKit.ToPixels(20), tw, bh + UiKit.ToPixels(8));
                p.ClientSize = new Size(w, pad + UiKit.ToPixels(24) + bh + pad);
                p.Controls.Add(t); p.Controls.Add(b);
                var pt = anchor.PointToScreen(new Point(0, anchor.Height + UiKit.ToPixels(8)));
                var wa = Screen.PrimaryScreen.WorkingArea;
                // Keeps the popup inside the primary screen's working area with an 8-pixel margin;
                // pt.X 1900 with right edge 1920 and w 392 gives x = min(1900, 1520) = 1520.
                int x = Math.Max(8, Math.Min(pt.X, wa.Right - w - 8));
                int y = Math.Max(8, Math.Min(pt.Y, wa.Bottom - p.Height - 8));
                p.Location = new Point(x, y);
                // The timer stops itself before closing the popup, so it fires only once.
                var tm = new Timer(); tm.Interval = 9000; tm.Tick += (a, e) => { tm.Stop(); p.Close(); };
                p.Deactivate += (a, e) => p.Close();
                tm.Start(); p.Show(); p.BringToFront();
            }
            catch { }
        }
    }
}
