/*
 * Runs a Windows Forms install wizard with six pages: welcome, licence, location, components,
 * install and done. Main can instead start the uninstaller, a silent install or a page-screenshot
 * mode. Render rebuilds the body panel from fields (page, agree, dir, compTeacher, compStudent,
 * launch) whenever the page changes or the window resizes. LayoutMain and Chrome place the fixed
 * chrome in logical units converted by UiKit.ToPixels. Next on the components page switches to
 * page 4 and calls DoInstall, whose BackgroundWorker unpacks the embedded payload zip, writes
 * embedded resources into per-component folders, creates shortcuts and registers uninstall
 * entries, reporting through Prog and Append, which marshal to the UI thread. The running flag
 * blocks closing during the worker, and RunWorkerCompleted moves to the done page or back to
 * components.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SkillExam
{
    /// <summary>图形化安装向导：蓝白主题 + 侧栏品牌 + 顶部步骤条 + 组件选择。</summary>
    public class SetupForm : Form
    {
        /// <summary>
        /// Version and Build come from AppVer and appear in the window title, page headings,
        /// licence text and the registry DisplayVersion value.
        /// </summary>
        public const string Version = AppVer.Version;
        public const string Build = AppVer.Build;
        public const string ProductName = "蓝领百川技能竞赛考试系统";
        /// <summary>
        /// RegComp writes one separate uninstall entry per component, under this name with a
        /// " - 讲师端" or " - 学员端" suffix.
        /// </summary>
        const string UninstKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\LLBC技能竞赛考试系统";

        /// <summary>
        /// Local aliases for UiKit theme colours, used by Style and by the step boxes in Render.
        /// </summary>
        static readonly Color Ink = UiKit.Ink;
        static readonly Color Brand = UiKit.Brand;
        static readonly Color Brand2 = UiKit.Brand2;
        static readonly Color Line = UiKit.Line;
        static readonly Color Ink2 = UiKit.Ink2;
        static readonly Color Ink3 = UiKit.Ink3;

        Panel sidebar, main, stepsBar, hair;
        /// <summary>
        /// One panel and one label per wizard page; the index equals the page number that Render
        /// compares against.
        /// </summary>
        Panel[] stepBox = new Panel[6];
        Label[] stepTxt = new Label[6];
        Label sidebarTitle, headStep;
        Panel body;
        Button back, next, cancel;
        ProgressBar pg;
        Label pgPct;
        /// <summary>
        /// Last percentage applied by Prog; -1 means nothing shown yet, and it is reset only when
        /// page 4 renders while no install is running.
        /// </summary>
        int progLast = -1;
        /// <summary>
        /// Created once and kept across renders (Render skips it when disposing), so log lines
        /// written by the worker survive a resize during the install.
        /// </summary>
        TextBox logBox = new TextBox();
        /// <summary>
        /// Current page, 0 to 5; Render treats any value above 4 as the done page.
        /// </summary>
        int page;
        /// <summary>
        /// Install root; it is copied from dirBox whenever page 2 is left by Next, by Back or by a
        /// resize, because Render disposes the box.
        /// </summary>
        string dir = @"C:\CALTELIO-SkillExam";
        bool agree = false;
        /// <summary>
        /// Each component starts selected only when its executable is embedded as a resource.
        /// </summary>
        bool compTeacher = Res("teacher") != null;
        bool compStudent = Res("student") != null;
        /// <summary>
        /// Done-page choice read by Finish to decide whether to start the installed program.
        /// </summary>
        bool launch = true;
        /// <summary>
        /// True from just before RunWorkerAsync until the worker body ends; FormClosing and the
        /// page 4 branch of Render read it.
        /// </summary>
        bool running;
        /// <summary>
        /// Holds the page 2 text box; the reference outlives Render's disposal, so it is read only
        /// while page is still 2.
        /// </summary>
        TextBox dirBox;

        Panel titleBar;
        PictureBox logoTop, logoBrand;
        Label topTitle, topVer;
        /// <summary>
        /// Lays out the sidebar labels; stays null until the constructor assigns it, and Chrome and
        /// LayoutMain call it after DPI is known.
        /// </summary>
        Action sidebarResize;

        /// <summary>
        /// Builds the title bar, sidebar and main area with initial bounds in logical units; Load
        /// and Shown later replace them with DPI-scaled pixel bounds.
        /// </summary>
        public SetupForm()
        {
            Text = "蓝领百川技能竞赛考试系统 安装程序 " + Version;
            Width = 1240; Height = 726;
            MinimumSize = new Size(1100, 700);
            FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = Fnt(9.5f, false);
            // A failure to read the executable's icon is ignored and the default form icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            titleBar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Ink };
            try
            {
                // Each picture box opens its own stream from the "logo" resource; a missing
                // resource or an unreadable image just leaves that logo out.
                Stream lg = Res("logo");
                if (lg != null)
                {
                    logoTop = new PictureBox { Image = Image.FromStream(lg), SizeMode = PictureBoxSizeMode.Zoom };
                    logoTop.SetBounds(14, 10, 28, 28); logoTop.BackColor = Color.Transparent;
                    titleBar.Controls.Add(logoTop);
                }
            }
            catch { }
            topTitle = new Label { Text = "蓝领百川技能竞赛考试系统 安装程序", Font = Fnt(11f, true), ForeColor = Color.White };
            topTitle.SetBounds(52, 14, 560, 22); topTitle.BackColor = Color.Transparent;
            titleBar.Controls.Add(topTitle);
            topVer = new Label { Text = "v" + Version + " · 构建 " + Build, Font = Fnt(9f, false), ForeColor = Color.FromArgb(158, 186, 218), TextAlign = ContentAlignment.MiddleRight };
            topVer.BackColor = Color.Transparent;
            titleBar.Controls.Add(topVer);
            // Re-running PlaceTop on each resize keeps the version label pinned to the title bar's
            // right edge.
            titleBar.Resize += delegate { PlaceTop(); };
            Controls.Add(titleBar);

            // 左侧品牌栏
            sidebar = new Panel { Dock = DockStyle.Left, Width = 300, BackColor = Ink };
            try
            {
                Stream lg = Res("logo");
                if (lg != null)
                {
                    logoBrand = new PictureBox { Image = Image.FromStream(lg), SizeMode = PictureBoxSizeMode.Zoom };
                    logoBrand.SetBounds(36, 42, 116, 116); logoBrand.BackColor = Color.Transparent;
                    sidebar.Controls.Add(logoBrand);
                }
            }
            catch { }
            Label kicker = new Label { Text = "SKILL COMPETITION · 2026", Font = Fnt(8f, false), ForeColor = Color.FromArgb(143, 169, 204) };
            kicker.SetBounds(36, 188, 240, 20); kicker.BackColor = Color.Transparent;
            sidebar.Controls.Add(kicker);
            sidebarTitle = new Label { Text = "2026 年示例市青禾区\n制图员职业技能竞赛", Font = Fnt(15f, true), ForeColor = Color.White };
            sidebarTitle.SetBounds(36, 214, 244, 84); sidebarTitle.BackColor = Color.Transparent;
            sidebar.Controls.Add(sidebarTitle);
            Label subtitle = new Label { Text = "在 线 答 卷", Font = Fnt(12f, false), ForeColor = Color.FromArgb(201, 220, 251) };
            subtitle.SetBounds(36, 306, 240, 28); subtitle.BackColor = Color.Transparent;
            sidebar.Controls.Add(subtitle);
            Label meta = new Label { Text = "竞赛时间\n2026 年 10 月 11 日\n\n竞赛地点\n青禾区蓝领百川职业技能培训学校\n\n安装内容\n讲师服务端 + 学员端", Font = Fnt(9f, false), ForeColor = Color.FromArgb(152, 178, 210) };
            meta.SetBounds(36, 356, 248, 230); meta.BackColor = Color.Transparent;
            sidebar.Controls.Add(meta);
            Label foot = new Label { Text = "主办单位  示例市青禾区人力资源和社会保障局\n承办单位  青禾区人社局北林分局\n                青禾区蓝领百川职业技能培训学校", Font = Fnt(8f, false), ForeColor = Color.FromArgb(122, 152, 188) };
            foot.BackColor = Color.Transparent;
            sidebar.Controls.Add(foot);
            sidebarResize = delegate
            {
                // All sidebar measurements are in logical units and are converted with ToPixels
                // each time. That is why this delegate is re-run from Chrome and LayoutMain after the
                // DPI is known, and not only on Resize.
                int hp = UiKit.ToPixels(36), hw = UiKit.ToPixels(244);
                int hy = UiKit.ToPixels(188);
                // Place returns the y just below the label plus the gap, so the labels stack
                // downward: at scale 1 the kicker starts at 188 and, if it measures 20 high, the
                // title starts at 212.
                hy = Place(kicker, hp, hy, hw, UiKit.ToPixels(4));
                hy = Place(sidebarTitle, hp, hy, hw, UiKit.ToPixels(10));
                hy = Place(subtitle, hp, hy, hw, UiKit.ToPixels(18));
                hy = Place(meta, hp, hy, hw, UiKit.ToPixels(12));
                int fw = UiKit.ToPixels(250); int fh = MeasPx(foot.Text, foot.Font, fw) + UiKit.ToPixels(10);
                // The footer hugs the sidebar bottom with a 26-unit margin but is never placed
                // above y = 300 (scaled), so on a short window it may overlap nothing above that
                // point.
                foot.SetBounds(hp, Math.Max(UiKit.ToPixels(300), sidebar.Height - fh - UiKit.ToPixels(26)), fw, fh);
            };
            // sidebarResize is null while the constructor is still adding controls, and Resize can
            // fire before the assignment has happened.
            sidebar.Resize += delegate { if (sidebarResize != null) sidebarResize(); };

            // Main takes the space left by the docked title bar and sidebar and hosts the step
            // bar, body, progress widgets and buttons.
            main = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };

            // 顶部步骤条
            stepsBar = new Panel();
            // Initial logical bounds only; LayoutMain recomputes the bar and its six boxes from
            // the real width.
            stepsBar.SetBounds(40, 16, 756, 38);
            stepsBar.BackColor = Color.Transparent;
            // Creates the six step boxes 127 units apart and 118 wide; Render fills their text and
            // colours.
            for (int i = 0; i < 6; i++)
            {
                Panel pn = new Panel();
                pn.SetBounds(i * 127, 0, 118, 38);
                pn.BackColor = Line;
                Label lb = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = Fnt(9.5f, false), ForeColor = Ink3 };
                lb.BackColor = Color.Transparent;
                pn.Controls.Add(lb);
                stepsBar.Controls.Add(pn);
                stepBox[i] = pn; stepTxt[i] = lb;
            }
            main.Controls.Add(stepsBar);

            hair = new Panel(); hair.SetBounds(40, 70, 756, 1); hair.BackColor = Line;
            main.Controls.Add(hair);

            body = new Panel { BackColor = Color.White };
            // The body's bounds are set by LayoutMain; Render clears and refills its controls for
            // each page.
            body.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            // 底部按钮
            pg = new ProgressBar { Visible = false };
            cancel = new Button { Text = "取消" }; Style(cancel, false, false);
            cancel.Click += delegate { Close(); };
            // Cancel, Esc and the title bar's close all end here; while the install worker runs,
            // the window stays open.
            FormClosing += delegate (object s, FormClosingEventArgs e) { if (running) e.Cancel = true; };
            back = new Button { Text = "上一步", Visible = false }; Style(back, false, false);
            // Saves the typed directory before Render disposes dirBox, then steps back one page.
            back.Click += delegate { if (page == 2 && dirBox != null) dir = dirBox.Text.Trim(); page--; Render(); };
            next = new Button { Text = "下一步" }; Style(next, true, true);
            next.Click += delegate { Next(); };
            // Enter triggers next and Esc triggers cancel, so pressing Enter on page 3 starts the
            // install.
            AcceptButton = next; CancelButton = cancel;

            main.Controls.Add(body);
            main.Controls.Add(pg);
            // 安装中・百分比（和文字并排，一眼能看出进度）
            pgPct = new Label { Font = Fnt(10f, false), ForeColor = Color.FromArgb(88, 96, 110), Text = "准备中…" };
            pgPct.AutoSize = false; pgPct.BackColor = Color.Transparent;
            pgPct.TextAlign = ContentAlignment.MiddleLeft;
            pgPct.Visible = false;
            main.Controls.Add(pgPct);
            main.Controls.Add(back); main.Controls.Add(next); main.Controls.Add(cancel);
            Controls.Add(main);
            Controls.Add(sidebar);
            Controls.Add(titleBar);
            // After InitDpi, the window is sized to 1240 by 726 logical units, clamped to the
            // working area less a margin unless a DPI is forced. At a scale of 1.5 on a 1920 by
            // 1040 working area: width min(1860, 1920 - 60) = 1860 and height min(1089, 1040 - 60)
            // = 980.
            Load += delegate {
                UiKit.InitDpi(this);
                try
                {
                    Size = UiKit.ForceDpi > 0 ? new Size(UiKit.ToPixels(1240), UiKit.ToPixels(726))
                        : new Size(Math.Min(UiKit.ToPixels(1240), Screen.PrimaryScreen.WorkingArea.Width - UiKit.ToPixels(40)),
                                   Math.Min(UiKit.ToPixels(726), Screen.PrimaryScreen.WorkingArea.Height - UiKit.ToPixels(40)));
                    // This replaces the constructor's unscaled minimum size with one scaled for
                    // the detected DPI.
                    this.MinimumSize = new Size(UiKit.ToPixels(980), UiKit.ToPixels(620));
                    StartPosition = FormStartPosition.CenterScreen;
                }
                catch { }
                Chrome(); LayoutMain(); Render();
            };
            // Repeats DPI detection and the full layout once the window is on screen, after the
            // first layout from Load.
            Shown += delegate { UiKit.InitDpi(this); Chrome(); LayoutMain(); Render(); };
            // Captures dirBox before the re-render disposes it, then re-lays out and rebuilds the
            // current page for the new size.
            Resize += delegate { if (page == 2 && dirBox != null && dirBox.Text != null) dir = dirBox.Text.Trim(); LayoutMain(); Render(); };
            // Builds the step bar texts and page 0 immediately so the form has content before Load
            // runs.
            Render();
        }

        /// <summary>
        /// Fnt delegates to UiKit.MakeFont; Mono creates Consolas scaled by UiKit.FontMil for the
        /// install log.
        /// </summary>
        static Font Fnt(float size, bool bold) { return UiKit.MakeFont(size, bold); }
        static Font Mono(float size) { return new Font("Consolas", size * UiKit.FontMil); }

        /// <summary>
        /// Sizes the title bar to 48 logical units and centres the title and version labels
        /// vertically in it. The version box sits 386 units from the right edge but no further left
        /// than 60 units.
        /// </summary>
        void PlaceTop()
        {
            if (topTitle == null || topVer == null) return;
            titleBar.Height = UiKit.ToPixels(48);
            if (logoTop != null) logoTop.SetBounds(UiKit.ToPixels(14), UiKit.ToPixels(10), UiKit.ToPixels(28), UiKit.ToPixels(28));
            int th = Meas(topTitle.Text, topTitle.Font, 680);
            // Vertical centring is (bar height - text height) / 2, floored at 4 units so tall text
            // still starts inside the bar.
            topTitle.SetBounds(UiKit.ToPixels(52), Math.Max(UiKit.ToPixels(4), (titleBar.Height - th) / 2), UiKit.ToPixels(680), th);
            int tv = Meas(topVer.Text, topVer.Font, 374);
            topVer.SetBounds(Math.Max(UiKit.ToPixels(60), titleBar.Width - UiKit.ToPixels(386)), Math.Max(UiKit.ToPixels(4), (titleBar.Height - tv) / 2), UiKit.ToPixels(374), tv);
        }

        /// <summary>
        /// Rescales the title bar, sidebar width, large logo and sidebar labels; Load and Shown
        /// call it after UiKit.InitDpi.
        /// </summary>
        void Chrome()
        {
            PlaceTop();
            sidebar.Width = UiKit.ToPixels(300);
            if (logoBrand != null) logoBrand.SetBounds(UiKit.ToPixels(36), UiKit.ToPixels(42), UiKit.ToPixels(116), UiKit.ToPixels(116));
            if (sidebarResize != null) sidebarResize();
        }

        /// <summary>
        /// Primary buttons get a filled brand background with white bold text, and secondary ones a
        /// white background with brand-coloured text and a line-coloured border.
        /// </summary>
        static void Style(Button b, bool primary, bool enabled)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.Font = new Font("Microsoft YaHei UI", 10.5f, primary ? FontStyle.Bold : FontStyle.Regular);
            if (primary)
            {
                b.BackColor = Brand2; b.ForeColor = Color.White;
                b.FlatAppearance.BorderColor = Brand2;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(14, 88, 200);
            }
            else
            {
                b.BackColor = Color.White; b.ForeColor = Brand;
                b.FlatAppearance.BorderColor = Line;
                b.FlatAppearance.MouseOverBackColor = UiKit.Soft;
            }
        }

        /// <summary>测量文本高度。保留原有换行，单次测量；给一点余量避免字变大后被截掉。</summary>
        static int Meas(string text, Font f, int w)
        {
            if (text == null) text = "";
            // Folding "\r\n" to "\n" first and then expanding every "\n" gives uniform CRLF
            // breaks, without turning an existing "\r\n" into "\r\r\n".
            text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            int inner = Math.Max(UiKit.ToPixels(w) - UiKit.ToPixels(14), UiKit.ToPixels(60));
            Size s = TextRenderer.MeasureText(text, f, new Size(inner, 0),
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            return s.Height + UiKit.ToPixels(5);
        }

        /// <summary>
        /// Converts a pixel width back to logical units for Meas, with a floor of 40 pixels; at
        /// scale 1.5 a width of 366 pixels becomes 244 units, which Meas scales back up.
        /// </summary>
        int MeasPx(string text, Font f, int pw) { return Meas(text, f, (int)Math.Round(Math.Max(pw, 40) / UiKit.ScaleFactor)); }

        /// <summary>按文字高度排版单行/多行文本，返回下一个子控件应放的 y（含 gap）。</summary>
        int Place(Label l, int x, int y, int w, int gap)
        {
            // The height comes from the label's own text and font, so multi-line labels such as
            // the sidebar meta block get their full height.
            int h = MeasPx(l.Text, l.Font, w);
            l.SetBounds(x, y, w, h);
            return y + h + gap;
        }

        /// <summary>往容器里加一个自动换行的文本块，返回下一个控件应放的 y（应使用「加完」后的真实高度）。</summary>
        int Add(Control host, Label l, int gap)
        {
            host.Controls.Add(l);
            // When l.Bottom divided by the scale (floored at 0.01) is zero, negative or NaN, the
            // pixel bottom plus gap is returned; otherwise the bottom is converted back to logical
            // units.
            if (!(l.Bottom / Math.Max(UiKit.ScaleFactor, 0.01f) > 0f)) return l.Bottom + gap;
            return (int)Math.Round(l.Bottom / UiKit.ScaleFactor) + gap;
        }

        /// <summary>
        /// Builds a page label from logical coordinates. Its height is the larger of the requested
        /// h and the measured text, so long text grows downward instead of being clipped.
        /// UseMnemonic is off so "&amp;" shows literally.
        /// </summary>
        Label L(string text, int x, int y, int w, int h, float size, bool bold)
        {
            Label l = new Label { AutoSize = false, UseMnemonic = false };
            l.Text = text;
            l.Font = Fnt(size, bold);
            int meas = Meas(text, l.Font, w);
            l.SetBounds(UiKit.ToPixels(x), UiKit.ToPixels(y), UiKit.ToPixels(w), Math.Max(UiKit.ToPixels(h), meas));
            l.ForeColor = bold ? Ink : Ink2;
            return l;
        }

        /// <summary>随窗口宽度更新步骤条、正文区与底部按钮位置。</summary>
        void LayoutMain()
        {
            int fw = main.Width, fh = main.Height;
            if (fw < UiKit.ToPixels(200) || fh < UiKit.ToPixels(200)) return;
            sidebar.Width = UiKit.ToPixels(300);
            if (sidebarResize != null) sidebarResize();
            stepsBar.SetBounds(UiKit.ToPixels(40), UiKit.ToPixels(18), fw - UiKit.ToPixels(80), UiKit.ToPixels(40));
            int gap = UiKit.ToPixels(10), colw = (fw - UiKit.ToPixels(80) - gap * 5) / 6;
            for (int i = 0; i < 6; i++) if (stepBox[i] != null) stepBox[i].SetBounds(i * (colw + gap), 0, colw, UiKit.ToPixels(40));
            hair.SetBounds(UiKit.ToPixels(40), UiKit.ToPixels(74), fw - UiKit.ToPixels(80), 1);
            // The body runs from y = 88 down to 132 units above the bottom, leaving room for the
            // progress label, bar and button row.
            body.SetBounds(0, UiKit.ToPixels(88), fw, fh - UiKit.ToPixels(88) - UiKit.ToPixels(132));
            int by = fh - UiKit.ToPixels(86);
            int cw = UiKit.ToPixels(96), bw = UiKit.ToPixels(100), nw = UiKit.ToPixels(116);
            // Buttons are placed right to left from a 40-unit margin: cancel, then back 16 units
            // to its left, then next, so next is leftmost even when back is hidden.
            cancel.SetBounds(fw - UiKit.ToPixels(40) - cw, by, cw, UiKit.ToPixels(40));
            back.SetBounds(cancel.Left - UiKit.ToPixels(16) - bw, by, bw, UiKit.ToPixels(40));
            next.SetBounds(back.Left - UiKit.ToPixels(16) - nw, by, nw, UiKit.ToPixels(40));
            // The bar sits 22 units above the buttons and the percentage label 50 units above
            // them; both span the content width.
            pg.SetBounds(UiKit.ToPixels(40), by - UiKit.ToPixels(22), fw - UiKit.ToPixels(80), UiKit.ToPixels(14));
            pgPct.SetBounds(UiKit.ToPixels(40), by - UiKit.ToPixels(50), fw - UiKit.ToPixels(80), UiKit.ToPixels(24));
        }

        /// <summary>
        /// Callable from any thread: off the UI thread it re-posts itself with BeginInvoke and
        /// returns without waiting. Values are clamped to 0 to 100, so Prog(130, null) shows the
        /// default note with 100%. Any exception, for example after the form is gone, is swallowed.
        /// </summary>
        public void Prog(int pct, string note)
        {
            try
            {
                if (this.InvokeRequired) { this.BeginInvoke((MethodInvoker)delegate { Prog(pct, note); }); return; }
                if (pct < 0) pct = 0; if (pct > 100) pct = 100;
                progLast = pct;
                // The bar value is written only while the bar is visible; the text label is
                // updated either way.
                try { if (pg.Visible) pg.Value = pct; } catch { }
                if (pgPct != null)
                {
                    pgPct.Text = (note ?? "正在安装…") + "  " + pct + "%";
                    pgPct.Refresh();
                }
            }
            catch { }
        }

        /// <summary>
        /// Jumps straight to a page and renders it without running that page's steps; screenshot
        /// mode uses it.
        /// </summary>
        public void GotoPage(int n) { page = n; Render(); }

        void Render()
        {
            // Every page is rebuilt from the fields, so page state must live in fields such as
            // agree, dir and the comp flags, not in the controls.
            // The old page's controls are disposed, except logBox, which lives for the whole run.
            Control[] old = new Control[body.Controls.Count];
            body.Controls.CopyTo(old, 0);
            body.Controls.Clear();
            foreach (Control c in old) if (c != logBox) c.Dispose();
            // The progress label appears only on the install page, whatever its text from an
            // earlier install.
            if (pgPct != null) pgPct.Visible = (page == 4);
            string[] names = new string[] { "欢迎", "许可协议", "安装位置", "选择组件", "安装", "完成" };
            // Step styling: the current step is filled with Brand2 and white bold text, earlier
            // steps use the OK tint, and later steps use the line colour with grey text.
            for (int i = 0; i < 6; i++)
            {
                bool on = (i == page), done = (i < page);
                stepTxt[i].Text = (i + 1) + "  " + names[i];
                stepBox[i].BackColor = on ? Brand2 : (done ? UiKit.OkSoft : Line);
                stepTxt[i].ForeColor = on ? Color.White : (done ? UiKit.Ok : Ink3);
                stepTxt[i].Font = new Font("Microsoft YaHei UI", 9.5f, on ? FontStyle.Bold : FontStyle.Regular);
            }
            // Back shows only on pages 1 to 3; pages 4 and 5 also hide it explicitly in their
            // branches.
            back.Visible = (page > 0 && page < 4);
            next.Enabled = true;
            pg.Visible = false;
            logBox.Visible = false;
            /* 正文区 */
            int contentW = body.Width - UiKit.ToPixels(64);
            int cw = (int)Math.Round(contentW / UiKit.ScaleFactor);
            int fh = body.Height;

            if (page == 0)
            {
                next.Text = "下一步";
                body.Controls.Add(L("欢迎使用 " + ProductName, 32, 6, cw, 38, 15f, true));
                body.Controls.Add(L("版本 " + Version + "（构建 " + Build + "）· 离线局域网版", 32, 58, cw, 26, 10.5f, false));
                body.Controls.Add(L("按这台机器的角色勾选组件：", 32, 100, cw, 26, 10.5f, false));
                body.Controls.Add(L("　·  讲师服务端 → 装在「服务器机」，窗口里就是监考控制台", 32, 132, cw, 26, 10.5f, false));
                body.Controls.Add(L("　·  学员端 → 装在「考生机」，窗口里就是考生答题界面", 32, 162, cw, 26, 10.5f, false));
                body.Controls.Add(L("考试当天不需要互联网，同一局域网即可。", 32, 202, cw, 26, 10.5f, false));
                Panel tip = new Panel();
                // The hint panel is anchored to the body's bottom rather than to the text above,
                // 84 units up and 58 tall.
                tip.SetBounds(UiKit.ToPixels(32), fh - UiKit.ToPixels(84), contentW, UiKit.ToPixels(58));
                tip.BackColor = UiKit.Soft;
                Label tp = L("装完后桌面会出现图标；卸载在程序目录或「设置 → 应用」。", 18, 15, cw - 36, 26, 10.0f, false);
                // The label's width is reset to the panel's inner width (36 units of padding)
                // while its measured height is kept.
                tp.SetBounds(UiKit.ToPixels(18), UiKit.ToPixels(15), tip.Width - UiKit.ToPixels(36), tp.Height);
                tip.Controls.Add(tp);
                body.Controls.Add(tip);
            }
            else if (page == 1)
            {
                next.Text = "下一步";
                body.Controls.Add(L("许可协议", 32, 6, cw, 38, 15f, true));
                TextBox tb = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(250, 251, 253), BorderStyle = BorderStyle.FixedSingle, Font = Fnt(9.5f, false) };
                tb.SetBounds(UiKit.ToPixels(32), UiKit.ToPixels(56), contentW, Math.Max(UiKit.ToPixels(160), fh - UiKit.ToPixels(140)));
                string lic = "蓝领百川技能竞赛考试系统 使用许可（版本 " + Version + "）\r\n\r\n"
                    + "1. 本软件供本考场内部使用。\r\n"
                    + "2. 名单、试卷、答卷全部保存在服务器机本地，不上传外部服务器。\r\n"
                    + "3. 请勿在考试进行中手工删除或移动程序目录内的数据。\r\n"
                    + "4. 阅卷台地址含口令，请勿发给考生。\r\n"
                    + "5. 本软件按「现状」提供，考场前请先完整演练一次。\r\n";
                tb.Text = lic;
                body.Controls.Add(tb);
                CheckBox ck = new CheckBox { Text = "我接受上述许可协议" };
                ck.SetBounds(UiKit.ToPixels(32), fh - UiKit.ToPixels(56), UiKit.ToPixels(600), UiKit.ToPixels(30));
                ck.Font = Fnt(10.5f, false); ck.Checked = agree;
                // The choice lives in agree so that returning to this page re-checks the box; next
                // is enabled only while it is checked.
                ck.CheckedChanged += delegate { agree = ck.Checked; next.Enabled = agree; };
                body.Controls.Add(ck);
                next.Enabled = agree;
            }
            else if (page == 2)
            {
                next.Text = "下一步";
                body.Controls.Add(L("选择安装位置", 32, 6, cw, 38, 15f, true));
                body.Controls.Add(L("程序会装到这个目录（建议保持默认）：", 32, 62, cw, 26, 10.5f, false));
                // A new text box is made on every render and filled from dir, so typed text that
                // has not been copied back into dir is lost on re-render.
                dirBox = new TextBox();
                dirBox.SetBounds(UiKit.ToPixels(32), UiKit.ToPixels(96), UiKit.ToPixels(620), UiKit.ToPixels(34));
                dirBox.Text = dir; dirBox.Font = Fnt(10.5f, false);
                dirBox.BorderStyle = BorderStyle.FixedSingle;
                body.Controls.Add(dirBox);
                Button browse = new Button { Text = "浏览…" };
                browse.SetBounds(UiKit.ToPixels(672), UiKit.ToPixels(96), UiKit.ToPixels(132), UiKit.ToPixels(34));
                Style(browse, false, true);
                browse.Click += delegate
                {
                    FolderBrowserDialog d = new FolderBrowserDialog();
                    d.Description = "选择安装位置";
                    // Browse only changes the text box; dir picks the folder up when the page is
                    // left.
                    if (d.ShowDialog() == DialogResult.OK) dirBox.Text = d.SelectedPath;
                };
                body.Controls.Add(browse);
                body.Controls.Add(L("约占用 130 MB（已内嵌 Python，考生机无需另装 Python）。", 32, 154, cw, 26, 10f, false));
                body.Controls.Add(L("目录内包含程序本体、运行库与「卸载」。", 32, 184, cw, 26, 10f, false));
            }
            else if (page == 3)
            {
                next.Text = "安装";
                body.Controls.Add(L("选择要安装的组件", 32, 6, cw, 38, 15f, true));
                Panel card = new Panel { BackColor = Color.FromArgb(247, 250, 255) };
                CheckBox ct = new CheckBox { Text = "讲师服务端（装在服务器机上）" };
                // A component whose executable is not embedded cannot be ticked, and its label
                // says so.
                ct.Enabled = (Res("teacher") != null);
                ct.Text = ct.Enabled ? ct.Text : ct.Text + "（此安装包不含讲师服务端）";
                ct.Checked = compTeacher; ct.Font = Fnt(11f, true);
                // Height is at least 30 units and grows if the label wraps at the card's inner
                // width.
                ct.SetBounds(UiKit.ToPixels(20), UiKit.ToPixels(14), contentW - UiKit.ToPixels(40), Math.Max(UiKit.ToPixels(30), MeasPx(ct.Text, ct.Font, contentW - UiKit.ToPixels(60))));
                ct.CheckedChanged += delegate { compTeacher = ct.Checked; };
                card.Controls.Add(ct);
                Label ct2 = L("考试服务 + 监考看板 + 阅卷台；双击图标即可监考。", 20, 52, cw - 40, 26, 10f, false);
                ct2.SetBounds(UiKit.ToPixels(20), ct.Bottom + UiKit.ToPixels(8), contentW - UiKit.ToPixels(40), ct2.Height);
                card.Controls.Add(ct2);
                // Card height is the checkbox bottom plus 8 units, the description height and 16
                // units of bottom padding.
                card.SetBounds(UiKit.ToPixels(32), UiKit.ToPixels(62), contentW, ct.Bottom + UiKit.ToPixels(8) + ct2.Height + UiKit.ToPixels(16));
                body.Controls.Add(card);
                Panel card2 = new Panel { BackColor = Color.FromArgb(247, 250, 255) };
                CheckBox cs = new CheckBox { Text = "学员端（装在考生机上）" };
                cs.Enabled = (Res("student") != null);
                cs.Text = cs.Enabled ? cs.Text : cs.Text + "（此安装包不含学员端）";
                cs.Checked = compStudent; cs.Font = Fnt(11f, true);
                cs.SetBounds(UiKit.ToPixels(20), UiKit.ToPixels(14), contentW - UiKit.ToPixels(40), Math.Max(UiKit.ToPixels(30), MeasPx(cs.Text, cs.Font, contentW - UiKit.ToPixels(60))));
                cs.CheckedChanged += delegate { compStudent = cs.Checked; };
                card2.Controls.Add(cs);
                Label cs2 = L("考生答题界面；自动发现考场，不用浏览器、不用输网址。", 20, 52, cw - 40, 26, 10f, false);
                cs2.SetBounds(UiKit.ToPixels(20), cs.Bottom + UiKit.ToPixels(8), contentW - UiKit.ToPixels(40), cs2.Height);
                card2.Controls.Add(cs2);
                // The second card is placed 14 units below the first and reuses its height rather
                // than measuring its own.
                card2.SetBounds(UiKit.ToPixels(32), card.Bottom + UiKit.ToPixels(14), contentW, card.Height);
                body.Controls.Add(card2);
                Label tip = L("装完后桌面与开始菜单会出现快捷方式。", 32, 86, cw, 26, 10f, false);
                tip.SetBounds(UiKit.ToPixels(32), card2.Bottom + UiKit.ToPixels(20), contentW, tip.Height);
                body.Controls.Add(tip);
            }
            else if (page == 4)
            {
                // During the install only cancel stays usable, and FormClosing cancels its close
                // while running is true.
                next.Text = "安装中…";
                next.Enabled = false;
                back.Visible = false;
                body.Controls.Add(L("正在安装，请稍候…", 32, 6, cw, 36, 14f, true));
                logBox.Multiline = true; logBox.ReadOnly = true; logBox.ScrollBars = ScrollBars.Vertical;
                logBox.SetBounds(UiKit.ToPixels(32), UiKit.ToPixels(52), contentW, Math.Max(UiKit.ToPixels(140), fh - UiKit.ToPixels(76)));
                logBox.BackColor = Color.FromArgb(250, 251, 253); logBox.BorderStyle = BorderStyle.FixedSingle;
                logBox.Font = Mono(9.5f);
                body.Controls.Add(logBox);
                // The bar starts at zero and only moves through Prog, unlike a marquee-style bar; a
                // re-render while the install runs (a resize) keeps the progress already shown.
                logBox.Visible = true; pg.Visible = true; if (!running) { pg.Value = 0; progLast = -1; } // 真实进度，不做 marquee
                pgPct.AutoSize = false; pgPct.Font = Fnt(10f, false);
                pgPct.ForeColor = Color.FromArgb(88, 96, 110);
                pgPct.BackColor = Color.Transparent;
                pgPct.TextAlign = ContentAlignment.MiddleLeft;
                if (!running) pgPct.Text = "准备中…";
            }
            else
            {
                // Page 5 and any higher value reach this branch.
                next.Text = "完成";
                back.Visible = false;
                next.Enabled = true;
                body.Controls.Add(L("安装完成", 32, 6, cw, 38, 15f, true));
                Panel ok = new Panel();
                ok.SetBounds(UiKit.ToPixels(32), UiKit.ToPixels(64), contentW, UiKit.ToPixels(58));
                ok.BackColor = UiKit.OkSoft;
                Label ol = L("✓  程序已装好，桌面图标可直接双击使用", 20, 16, cw - 40, 26, 11f, true);
                ol.ForeColor = UiKit.Ok;
                ol.SetBounds(UiKit.ToPixels(18), UiKit.ToPixels(15), ok.Width - UiKit.ToPixels(36), ol.Height);
                ok.Controls.Add(ol);
                body.Controls.Add(ok);
                body.Controls.Add(L("已安装到：" + dir, 32, 146, cw, 26, 10.5f, false));
                // With both components this lists the two names joined by "、", and with one only
                // that name.
                string what = ((compTeacher ? "讲师服务端" : "") + (compStudent ? ((compTeacher ? "、" : "") + "学员端") : ""));
                body.Controls.Add(L("桌面新增图标：" + what, 32, 178, cw, 26, 10.5f, false));
                body.Controls.Add(L("版本 " + Version + " · 卸载：程序目录里的「卸载」，或「设置 → 应用」。", 32, 208, cw, 26, 10f, false));
                // The launch checkbox names the teacher program whenever it was installed,
                // otherwise the student one, matching Finish.
                CheckBox cl = new CheckBox { Text = (compTeacher ? "立即启动 讲师服务端" : "立即启动 学员端") };
                cl.SetBounds(UiKit.ToPixels(32), fh - UiKit.ToPixels(66), UiKit.ToPixels(600), UiKit.ToPixels(30));
                cl.Font = Fnt(11f, false); cl.Checked = launch;
                cl.CheckedChanged += delegate { launch = cl.Checked; };
                body.Controls.Add(cl);
            }
        }

        /// <summary>
        /// Page 2 saves dir first. Page 3 refuses an empty selection, then renders page 4 before
        /// DoInstall so the log box is in place for the worker. Page 5 calls Finish, and every
        /// other page just advances.
        /// </summary>
        void Next()
        {
            if (page == 2 && dirBox != null) dir = dirBox.Text.Trim();
            if (page == 3)
            {
                if (!compTeacher && !compStudent) { MessageBox.Show("请至少选择一个组件。", "安装向导"); return; }
                page = 4; Render();
                DoInstall();
                return;
            }
            if (page == 5) { Finish(); return; }
            page++; Render();
        }

        void Append(string s)
        {
            // The worker calls this from a background thread; BeginInvoke posts the line to the UI
            // thread without blocking the install.
            if (logBox.InvokeRequired)
            {
                logBox.BeginInvoke((MethodInvoker)delegate { Append(s); });
                return;
            }
            logBox.AppendText(s + "\r\n");
        }

        /// <summary>
        /// Returns null when the assembly has no resource of that name or the lookup throws; the
        /// caller owns and must dispose the returned stream.
        /// </summary>
        static Stream Res(string name)
        {
            try { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }
            catch { return null; }
        }

        /// <summary>
        /// Copies an embedded resource to disk in 80 KB chunks; File.Create overwrites an existing
        /// file. A missing resource throws, which the worker's catch reports as a failed install.
        /// </summary>
        void WriteRes(string name, string path)
        {
            using (Stream s = Res(name))
            {
                if (s == null) throw new Exception("安装包内缺少资源：" + name);
                using (FileStream f = File.Create(path))
                {
                    byte[] b = new byte[81920];
                    int n;
                    while ((n = s.Read(b, 0, b.Length)) > 0) f.Write(b, 0, n);
                }
            }
        }

        /// <summary>
        /// UiKit.CloseRunningApps is called on the UI thread for dir before the worker starts.
        /// Progress milestones: 2 to 70 while unzipping, 72 when unzipped, 74 for libraries, 86, 92
        /// and 95 for executables, 98 for shortcuts, 99 for registry entries and 100 at the end.
        /// </summary>
        void DoInstall()
        {
            UiKit.CloseRunningApps(dir);
            BackgroundWorker w = new BackgroundWorker();
            bool ok = false;
            w.DoWork += delegate
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    // 讲师端/学员端装进安装目录下两个子目录
                    string tdir = Path.Combine(dir, "讲师端");
                    string sdir = Path.Combine(dir, "学员端");
                    // Component subfolders are created only for the selected components; the
                    // component loop below creates them again, which is harmless.
                    if (compTeacher) Directory.CreateDirectory(tdir);
                    if (compStudent) Directory.CreateDirectory(sdir);
                    Append("蓝领百川技能竞赛考试系统 版本 " + Version);
                    Append("安装位置：" + dir);

                    /* 讲师端下的考试程序目录 */
                    string target = Path.Combine(tdir, "app");
                    // When a "payload" resource exists it is unpacked into an "app" folder under
                    // the teacher folder; without it this step is skipped entirely.
                    if (Res("payload") != null)
                    {
                        Directory.CreateDirectory(target);
                        Append("正在解出考试程序（离线包）…");
                        Prog(2, "正在解出考试程序");
                        int zipMark = -1;
                        using (Stream ps = Res("payload"))
                        using (ZipArchive zf = new ZipArchive(ps, ZipArchiveMode.Read))
                            UiKit.UnzipFiles(zf, target, (done, tot) =>
                            {
                                // Maps files done to 2 to 70 percent; with tot = 206 and done =
                                // 103: 2 + (int)(68 × 0.5) = 36. A total of zero or less is
                                // treated as 1 to avoid dividing by zero.
                                int pct = 2 + (int)(68.0 * done / (tot <= 0 ? 1 : tot));
                                // Only rising percentages are posted, so at most about 69 updates
                                // reach the UI however many files the zip holds.
                                if (pct <= zipMark) return;
                                zipMark = pct;
                                Prog(pct, "正在解出考试程序（" + done + "/" + tot + "）");
                            });
                        Prog(72, "考试程序已解出");
                        // 若 zip 外层还套了一层目录
                        string[] inner = Directory.GetDirectories(target);
                        // Flattens a single wrapper folder: if target holds exactly one subfolder,
                        // no files, and that subfolder is not named "server" (any case), its
                        // contents move up one level. A zip holding only "pkg/..." is lifted into
                        // app, while one holding only "server/..." is left as is.
                        if (inner.Length == 1 && Directory.GetFiles(target).Length == 0
                            && !string.Equals(Path.GetFileName(inner[0]), "server", StringComparison.OrdinalIgnoreCase))
                        {
                            string nested = inner[0];
                            foreach (string f in Directory.GetFileSystemEntries(nested))
                            {
                                string dst = Path.Combine(target, Path.GetFileName(f));
                                if (Directory.Exists(f)) Directory.Move(f, dst); else File.Move(f, dst);
                            }
                            // A failure to delete the emptied wrapper folder is ignored and does
                            // not fail the install.
                            try { Directory.Delete(nested, true); } catch { }
                        }
                    }

                    Append("正在安装程序本体与运行库…");
                    Prog(74, "正在安装程序本体与运行库");
                    // Next guarantees at least one component flag is set, so this list is never
                    // empty.
                    string[] compDirs = (compTeacher && compStudent) ? new string[] { tdir, sdir }
                        : (compTeacher ? new string[] { tdir } : new string[] { sdir });
                    foreach (string cdir in compDirs)
                    {
                        Directory.CreateDirectory(cdir);
                        // Each selected component folder gets its own copy of the WebView2
                        // libraries and of the uninstaller.
                        WriteRes("core", Path.Combine(cdir, "Microsoft.Web.WebView2.Core.dll"));
                        WriteRes("winforms", Path.Combine(cdir, "Microsoft.Web.WebView2.WinForms.dll"));
                        WriteRes("loader", Path.Combine(cdir, "WebView2Loader.dll"));
                        WriteRes("uninstall", Path.Combine(cdir, "卸载.exe"));
                    }
                    Prog(86, "正在安装卸载程序");
                    // Each executable is written only when its component is selected and its
                    // resource is embedded.
                    if (compTeacher && Res("teacher") != null)
                    {
                        WriteRes("teacher", Path.Combine(tdir, "讲师服务端.exe"));
                        Append("  · 讲师端\\讲师服务端.exe ✓");
                        Prog(92, "正在安装 讲师服务端");
                    }
                    if (compStudent && Res("student") != null)
                    {
                        WriteRes("student", Path.Combine(sdir, "学员端.exe"));
                        Append("  · 学员端\\学员端.exe ✓");
                        Prog(95, "正在安装 学员端");
                    }

                    Append("正在创建快捷方式…");
                    Prog(98, "正在创建快捷方式");
                    // Each component gets a desktop shortcut, a Start-menu group with a program
                    // and an uninstall shortcut, and an uninstall shortcut inside its own folder.
                    string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    if (compTeacher)
                    {
                        string grp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "蓝领百川技能竞赛考试系统 - 讲师端");
                        Directory.CreateDirectory(grp);
                        Common.Shortcut(Path.Combine(desk, "讲师服务端.lnk"), Path.Combine(tdir, "讲师服务端.exe"), null, tdir, "蓝领百川技能竞赛考试系统 · 讲师服务端", Path.Combine(tdir, "讲师服务端.exe"));
                        Common.Shortcut(Path.Combine(grp, "讲师服务端.lnk"), Path.Combine(tdir, "讲师服务端.exe"), null, tdir, "蓝领百川技能竞赛考试系统 · 讲师服务端", Path.Combine(tdir, "讲师服务端.exe"));
                        Common.Shortcut(Path.Combine(tdir, "卸载.lnk"), Path.Combine(tdir, "卸载.exe"), null, tdir, "卸载 蓝领百川技能竞赛考试系统 - 讲师端", Path.Combine(tdir, "卸载.exe"));
                        Common.Shortcut(Path.Combine(grp, "卸载.lnk"), Path.Combine(tdir, "卸载.exe"), null, tdir, "卸载 蓝领百川技能竞赛考试系统 - 讲师端", Path.Combine(tdir, "卸载.exe"));
                        Append("  · 桌面：讲师服务端 ✓");
                        // UiKit.EnsurePythonPath runs only for the teacher folder, and any
                        // exception from it is ignored.
                        try { UiKit.EnsurePythonPath(tdir); } catch { }
                    }
                    if (compStudent)
                    {
                        string sgrp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "蓝领百川技能竞赛考试系统 - 学员端");
                        Directory.CreateDirectory(sgrp);
                        Common.Shortcut(Path.Combine(desk, "学员端.lnk"), Path.Combine(sdir, "学员端.exe"), null, sdir, "蓝领百川技能竞赛考试系统 · 学员端（考生答题）", Path.Combine(sdir, "学员端.exe"));
                        Common.Shortcut(Path.Combine(sgrp, "学员端.lnk"), Path.Combine(sdir, "学员端.exe"), null, sdir, "蓝领百川技能竞赛考试系统 · 学员端（考生答题）", Path.Combine(sdir, "学员端.exe"));
                        Common.Shortcut(Path.Combine(sdir, "卸载.lnk"), Path.Combine(sdir, "卸载.exe"), null, sdir, "卸载 蓝领百川技能竞赛考试系统 - 学员端", Path.Combine(sdir, "卸载.exe"));
                        Common.Shortcut(Path.Combine(sgrp, "卸载.lnk"), Path.Combine(sdir, "卸载.exe"), null, sdir, "卸载 蓝领百川技能竞赛考试系统 - 学员端", Path.Combine(sdir, "卸载.exe"));
                        Append("  · 桌面：学员端 ✓");
                    }
                    Append("  · 程序目录内：卸载.lnk ✓");
                    Append("正在登记卸载项…");
                    Prog(99, "正在登记卸载项");
                    // Each component gets its own uninstall entry, keyed by the shared base name
                    // plus the component suffix.
                    if (compTeacher) RegComp(UninstKey + " - 讲师端", tdir, " - 讲师端");
                    if (compStudent) RegComp(UninstKey + " - 学员端", sdir, " - 学员端");
                    Append("安装完成。");
                    Prog(100, "安装完成");
                    // ok becomes true only after every step has finished without an exception.
                    ok = true;
                    running = false;
                }
                catch (Exception e)
                {
                    running = false;
                    Append("安装失败：" + e.Message);
                    MessageBox.Show("安装失败：\n" + e.Message, "安装向导");
                }
            };
            // The wizard moves to the Done page only after a finished install; after a failure it
            // goes back to the components page, and the error is in the log and the message box.
            w.RunWorkerCompleted += delegate { page = ok ? 5 : 3; Render(); pg.Value = 100; };
            // Set before the worker starts so closing is blocked from the very start of the work.
            running = true;
            w.RunWorkerAsync();
        }

        /// <summary>
        /// Writes the uninstall entry under HKEY_LOCAL_MACHINE, which needs write access there; an
        /// access error propagates to the worker's catch as a failed install.
        /// </summary>
        void RegComp(string key, string cdir, string suffix)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                k.SetValue("DisplayName", ProductName + suffix + "（离线局域网版）");
                k.SetValue("DisplayVersion", Version);
                k.SetValue("Publisher", "示例市青禾区蓝领百川职业技能培训学校");
                // 写 uninst 前确认文件真的落盘了
                if (!UiKit.FileReady(Path.Combine(cdir, "卸载.exe")))
                    MessageBox.Show("有程序文件正在被占用，可能没写完整。\n请关闭正在运行的讲师端/学员端窗口后重新安装一次。", "安装未完成", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                k.SetValue("InstallLocation", cdir);
                k.SetValue("DisplayIcon", Path.Combine(cdir, "卸载.exe") + ",0");
                // The path is quoted because the install folder may contain spaces.
                k.SetValue("UninstallString", "\"" + Path.Combine(cdir, "卸载.exe") + "\"");
                // Setting NoModify and NoRepair to 1 leaves only the uninstall action in the
                // Windows apps list for this entry.
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Starts the teacher program when it was installed, otherwise the student program, and
        /// ignores any start failure; the form closes either way.
        /// </summary>
        void Finish()
        {
            if (launch)
            {
                try
                {
                    string cdir = compTeacher ? Path.Combine(dir, "讲师端") : Path.Combine(dir, "学员端");
                    string fname = compTeacher ? "讲师服务端.exe" : "学员端.exe";
                    Process.Start(Path.Combine(cdir, fname));
                }
                catch { }
            }
            Close();
        }

        /// <summary>
        /// Chooses one mode in this order: uninstall (by /uninstall, /u or by running as 卸载.exe),
        /// silent install, screenshot mode, and finally the interactive wizard.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool uninst = false;
            // Switches are compared in lower case, so /U and /Uninstall also match.
            foreach (string a in args) if (a.ToLower() == "/uninstall" || a.ToLower() == "/u") uninst = true;
            if (Path.GetFileName(Application.ExecutablePath) == "卸载.exe") uninst = true;
            if (uninst) { Uninstaller.Run(); return; }

            // Silent mode defaults to every embedded component; /teacher or /student narrows it to
            // one, and the last of the two given wins.
            bool doTeacher = Res("teacher") != null, doStudent = Res("student") != null;
            bool silent = false;
            string silDir = null;

            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i].ToLower();
                if (a == "/silent" || a == "/s") silent = true;
                if (a == "/teacher") { doTeacher = true; doStudent = false; }
                if (a == "/student") { doTeacher = false; doStudent = true; }
                // The directory can be given as "/d path" or "/d=path"; a blank value falls back
                // to the default root below.
                if (a == "/d" && i + 1 < args.Length) silDir = args[i + 1];
                if (a.StartsWith("/d=")) silDir = args[i].Substring(3);
            }

            if (silent)
            {
                string dir = (silDir == null || silDir.Trim().Length == 0) ? @"C:\CALTELIO-SkillExam" : silDir.Trim();
                // The silent installer logs to a file in the temp folder, and its return value
                // becomes the process exit code.
                string logf = Path.Combine(Path.GetTempPath(), "caltelio-setup-silent.log");
                Environment.ExitCode = SilentInstaller.Run(dir, doTeacher, doStudent, logf);
                return;
            }

            string shotPath = null, shotAll = null;
            int page = 0;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i].ToLower();
                // /shotall= names a folder for every page, /shot= names a single image file, and
                // /page= selects its page (a bad number leaves 0). /dpi= is honoured only from 96
                // to 288.
                if (a.StartsWith("/shotall=")) shotAll = args[i].Substring(9);
                if (a.StartsWith("/shot=")) shotPath = args[i].Substring(6);
                if (a.StartsWith("/page=")) int.TryParse(args[i].Substring(6), out page);
                if (a.StartsWith("/dpi=")) { int dp = 0; if (int.TryParse(args[i].Substring(5), out dp) && dp >= 96 && dp <= 288) UiKit.ForceDpi = dp; }
            }

            // 调试：截图各页
            if (shotPath != null || shotAll != null)
            {
                SetupForm f = new SetupForm();
                f.AutoScaleMode = AutoScaleMode.None;
                f.Show();
                // The pauses and message pumping let Load and Shown finish their DPI detection and
                // layout before anything is captured.
                Application.DoEvents(); Thread.Sleep(600); Application.DoEvents();
                // With a forced DPI, the window is resized to exactly 1240 by 726 scaled units so
                // the images have a fixed size.
                if (UiKit.ForceDpi > 0)
                {
                    try
                    {
                        f.AutoScaleMode = AutoScaleMode.None;
                        f.Size = new Size(UiKit.ToPixels(1240), UiKit.ToPixels(726));
                        Application.DoEvents(); Thread.Sleep(300); Application.DoEvents();
                    }
                    catch { }
                }
                if (shotPath != null)
                {
                    try
                    {
                        f.GotoPage(page);
                        // The install page gets a sample progress value so its bar and label are
                        // not empty in the image.
                        if (page == 4) f.Prog(62, "正在解出考试程序（128/206）");
                        Shot.Capture(f, shotPath);
                    }
                    catch (Exception e)
                    {
                        // Capture errors are written to shot-err.txt beside the requested image,
                        // and the process then exits.
                        try { File.WriteAllText(Path.Combine(Path.GetDirectoryName(shotPath), "shot-err.txt"), e.ToString()); } catch { }
                    }
                }
                else
                {
                    Directory.CreateDirectory(shotAll);
                    // Pages 0 to 5 are saved as wiz-1.png to wiz-6.png in the given folder.
                    for (int p = 0; p < 6; p++)
                    {
                        f.GotoPage(p);
                        Shot.CaptureTo(f, Path.Combine(shotAll, "wiz-" + (p + 1) + ".png"));
                    }
                    f.Close();
                }
                return;
            }
            // Normal run: shows the interactive wizard until the form closes.
            Application.Run(new SetupForm());
        }
    }
}
