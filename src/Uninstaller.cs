/*
 * Removes one installed side, teacher or student, from the folder that holds the running
 * executable, and shows a log, a percent label and a progress bar. Run reads the switches and asks
 * for confirmation, then runs the form normally. With /shot= it instead lays out a demo state,
 * writes control bounds and captures an image without deleting anything. Once shown, the form
 * starts a BackgroundWorker whose Work method kills the programs and removes that side's shortcut,
 * Start menu folder and registry entry. Work then deletes every file except its own executable,
 * prunes empty folders and leaves the final folder removal to a delayed cmd process. The worker's
 * updates are posted back to the UI thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SkillExam
{
    // 卸载程序
    //   · 安装好独立的「卸载程序（卸载.exe）」——控制面板/原生卸载以它为证据会 kill 程序+清理条目+删目录
    //   · 直接双击「卸载.exe」会先确认（防止误双击卸载）
    //   · 自动判断本副本装的是「讲师端」还是「学员端」，卸载对应那份（各自独立目录、各自快捷方式/登记）
    //   · 真正执行卸载，有进度条/进度说明/日志窗口；卸载的是安装目录里的文件
    public static class Uninstaller
    {
        const string UninstKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\LLBC技能竞赛考试系统";

        // 入口（必须在 UI 线程）。/shot=路径 只铺界面并截图，不卸载
        public static void Run()
        {
            // pct is the demo progress used only in screenshot mode. An unparsable /pct= value
            // sets it to 0, because TryParse writes 0 when it fails.
            string shot = null; int pct = 62;
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (arg.StartsWith("/shot=")) shot = arg.Substring(6);
                if (arg.StartsWith("/pct=")) int.TryParse(arg.Substring(5), out pct);
                // A /dpi= value is applied only when it parses and lies between 96 and 288.
                if (arg.StartsWith("/dpi=")) { int d = 0; if (int.TryParse(arg.Substring(5), out d) && d >= 96 && d <= 288) UiKit.ForceDpi = d; }
            }

            string dir = Common.ExeDir();
            // Screenshot mode skips the confirmation, so a /shot= run never blocks on a dialog.
            if (shot == null)
            {
                DialogResult want = MessageBox.Show(
                    "确定要卸载「技能竞赛在线考试系统」吗？\n\n目录：" + dir
                    + "\n\n注意：考试数据（名单/试卷/答卷）在该目录的 app\\server\\data 下，卸载会一起删除。",
                    "卸载确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (want != DialogResult.Yes) return;
            }

            UninstForm f = new UninstForm(dir, shot != null);
            // In screenshot mode the form is shown without Application.Run. DoEvents pumps pending
            // messages so the controls paint before Demo fills them and the capture is taken.
            if (shot != null)
            {
                f.AutoScaleMode = AutoScaleMode.None;
                f.Show(); Application.DoEvents();
                if (UiKit.ForceDpi > 0) // /dpi= 时按缩放后的像素重设窗口大小
                {
                    try
                    {
                        f.ClientSize = new Size(UiKit.ToPixels(760), UiKit.ToPixels(420));
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(300);
                        Application.DoEvents();
                    }
                    catch { }
                }
                f.Demo(pct, "正在删除程序文件（128/206）");
                // Writes the client size and the bounds of the close button, log box and progress
                // bar to the shot path plus ".bounds.txt".
                try { File.WriteAllText(shot + ".bounds.txt", "client=" + f.ClientSize.Width + "x" + f.ClientSize.Height + "\nclose=" + f.CloseBtn.Bounds + "\nlog=" + f.LogBounds + "\npg=" + f.PgBounds); } catch { }
                Shot.Capture(f, shot);
                return;
            }

            Application.Run(f);
        }
    }

    // 卸载窗：运行中原地刷新；完成后「关闭」按钮才可用
    public class UninstForm : Form
    {
        /// <summary>
        /// Same base key as the installer; Work appends the side suffix before deleting.
        /// </summary>
        const string UninstallerKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\LLBC技能竞赛考试系统";
        readonly string dir;
        readonly ProgressBar pg;
        readonly Label pgPct, head;
        readonly TextBox logBox;
        readonly Button close;
        /// <summary>
        /// True from Start until the worker completes; while true, the form refuses to close.
        /// </summary>
        bool running;
        /// <summary>
        /// When set, the Shown handler that starts deletion is never attached, so a screenshot form
        /// deletes nothing.
        /// </summary>
        readonly bool shotOnly;

        public UninstForm(string d) : this(d, false) { }
        public UninstForm(string d, bool shotMode)
        {
            dir = d;
            shotOnly = shotMode;
            UiKit.InitDpi(this);
            AutoScaleMode = AutoScaleMode.None;
            Text = "卸载 · 蓝领百川技能竞赛考试系统";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(UiKit.ToPixels(760), UiKit.ToPixels(420));
            MinimumSize = new Size(UiKit.ToPixels(620), UiKit.ToPixels(360));
            BackColor = Color.White;
            Font = UiKit.MakeFont(9.5f, false);

            PictureBox logo = new PictureBox();
            logo.Image = UiKit.Logo();
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.SetBounds(UiKit.ToPixels(28), UiKit.ToPixels(22), UiKit.ToPixels(30), UiKit.ToPixels(30));
            Controls.Add(logo);

            Label brand = new Label(); brand.Text = "蓝领百川技能竞赛考试系统 · 卸载程序";
            brand.Font = UiKit.MakeFont(11, true); brand.ForeColor = UiKit.Ink; brand.AutoSize = false;
            brand.TextAlign = ContentAlignment.MiddleLeft;
            brand.SetBounds(UiKit.ToPixels(66), UiKit.ToPixels(24), UiKit.ToPixels(440), UiKit.ToPixels(26));
            Controls.Add(brand);
            Label ver = new Label(); ver.Text = "v" + Application.ProductVersion;
            ver.Font = UiKit.MakeFont(9.5f, false); ver.ForeColor = UiKit.Ink3; ver.AutoSize = false;
            ver.TextAlign = ContentAlignment.MiddleRight;
            ver.SetBounds(UiKit.ToPixels(520), UiKit.ToPixels(24), UiKit.ToPixels(212), UiKit.ToPixels(26));
            Controls.Add(ver);
            Panel rule = new Panel(); rule.BackColor = UiKit.Line;
            rule.SetBounds(UiKit.ToPixels(28), UiKit.ToPixels(64), UiKit.ToPixels(704), 1);
            Controls.Add(rule);

            head = new Label(); head.Text = "正在卸载，请稍候…";
            head.Font = UiKit.MakeFont(15, true); head.ForeColor = UiKit.Ink; head.AutoSize = false;
            head.TextAlign = ContentAlignment.MiddleLeft;
            head.SetBounds(UiKit.ToPixels(28), UiKit.ToPixels(82), UiKit.ToPixels(704), UiKit.ToPixels(34));
            Controls.Add(head);

            Label wh = new Label(); wh.Text = "卸载位置：" + dir;
            wh.Font = UiKit.MakeFont(9.5f, false); wh.ForeColor = UiKit.Ink3; wh.AutoSize = false;
            wh.TextAlign = ContentAlignment.MiddleLeft;
            wh.SetBounds(UiKit.ToPixels(28), UiKit.ToPixels(116), UiKit.ToPixels(704), UiKit.ToPixels(22));
            Controls.Add(wh);

            logBox = new TextBox(); logBox.Multiline = true; logBox.ReadOnly = true;
            logBox.ScrollBars = ScrollBars.Vertical; logBox.BackColor = UiKit.RailBg;
            logBox.BorderStyle = BorderStyle.FixedSingle; logBox.Font = UiKit.MakeFont(9.5f, false);
            logBox.SetBounds(UiKit.ToPixels(28), UiKit.ToPixels(148), UiKit.ToPixels(704), UiKit.ToPixels(168));
            Controls.Add(logBox);

            pgPct = new Label(); pgPct.AutoSize = false; pgPct.Font = UiKit.MakeFont(10, false);
            pgPct.ForeColor = Color.FromArgb(88, 96, 110); pgPct.TextAlign = ContentAlignment.MiddleLeft;
            pgPct.Text = "准备中…";
            pgPct.SetBounds(UiKit.ToPixels(28), UiKit.ToPixels(328), UiKit.ToPixels(704), UiKit.ToPixels(24));
            Controls.Add(pgPct);
            pg = new ProgressBar();
            pg.SetBounds(UiKit.ToPixels(28), UiKit.ToPixels(356), UiKit.ToPixels(704), UiKit.ToPixels(14));
            Controls.Add(pg);

            close = new Button();
            Style(close, true); close.Text = "关闭";
            close.Enabled = false;
            close.SetBounds(UiKit.ToPixels(636), UiKit.ToPixels(378), UiKit.ToPixels(96), UiKit.ToPixels(32));
            // Close stays disabled until the worker's completion handler enables it.
            close.Click += delegate { Close(); };
            // The title bar's close does nothing while the uninstall worker runs.
            FormClosing += delegate (object s, FormClosingEventArgs e) { if (running) e.Cancel = true; };
            Controls.Add(close);

            Append("卸载位置：" + dir);
            LayoutAll();

            // Deletion begins only after the window first appears, so the user sees the form
            // before any file is removed.
            if (!shotOnly) Shown += delegate { Start(); };
        }

        /// <summary>
        /// Primary buttons are borderless, with the brand colour and white bold text; other buttons
        /// are white with a thin line border.
        /// </summary>
        static void Style(Button b, bool primary)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = primary ? 0 : 1;
            if (!primary) b.FlatAppearance.BorderColor = UiKit.Line;
            b.BackColor = primary ? UiKit.Brand2 : Color.White;
            b.ForeColor = primary ? Color.White : UiKit.Ink;
            b.Font = UiKit.MakeFont(10, primary);
            b.UseVisualStyleBackColor = false;
        }

        void LayoutAll()
        {
            int cw = ClientSize.Width, ch = ClientSize.Height;
            // Below a minimum client size the layout is skipped, so a tiny resize cannot give
            // controls negative widths; so is a resize from the constructor before close exists.
            if (close == null || cw < UiKit.ToPixels(240) || ch < UiKit.ToPixels(280)) return;
            // Stacks controls from the bottom: close sits near the bottom-right corner, then the
            // bar, then the percent label. The log box fills the space down from its fixed top of
            // 148, but never drops below 80. With ToPixels returning its input and a 760x420
            // client, close lands at 636,358, the bar at y 330, the label at 304, and the log box
            // is 144 tall.
            int m = UiKit.ToPixels(28), w = cw - UiKit.ToPixels(56);
            close.SetBounds(cw - UiKit.ToPixels(28) - UiKit.ToPixels(96), ch - UiKit.ToPixels(30) - UiKit.ToPixels(32), UiKit.ToPixels(96), UiKit.ToPixels(32));
            pg.SetBounds(m, close.Top - UiKit.ToPixels(14) - UiKit.ToPixels(14), w, UiKit.ToPixels(14));
            pgPct.SetBounds(m, pg.Top - UiKit.ToPixels(26), w, UiKit.ToPixels(24));
            logBox.SetBounds(m, UiKit.ToPixels(148), w, Math.Max(UiKit.ToPixels(80), pgPct.Top - UiKit.ToPixels(12) - UiKit.ToPixels(148)));
            // The one-pixel rule under the header has no field, so it is found by type and height
            // and stretched to the new width.
            foreach (Control c in Controls) if (c is Panel && c.Height <= 2) c.SetBounds(m, UiKit.ToPixels(64), w, 1);
        }
        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutAll(); }
        public Button CloseBtn { get { return close; } }
        public Rectangle LogBounds { get { return logBox.Bounds; } }
        public Rectangle PgBounds { get { return pg.Bounds; } }

        // ---------------------------------------------------------------
        void Append(string s)
        {
            try
            {
                // Calls from the worker thread are re-posted with BeginInvoke, so the worker never
                // waits on the UI. Errors, for example from a disposed form, are swallowed.
                if (logBox.InvokeRequired) { logBox.BeginInvoke((MethodInvoker)delegate { Append(s); }); return; }
                logBox.AppendText(s + "\r\n");
            }
            catch { }
        }
        public void Prog(int pct, string note)
        {
            try
            {
                if (InvokeRequired) { BeginInvoke((MethodInvoker)delegate { Prog(pct, note); }); return; }
                // pct is clamped to 0–100 before it reaches the bar, which keeps the value inside
                // the bar's default range.
                if (pct < 0) pct = 0;
                if (pct > 100) pct = 100;
                pg.Value = pct;
                pgPct.Text = (note ?? "正在卸载…") + "  " + pct + "%";
                pgPct.Refresh();
            }
            catch { }
        }

        // 界面冒烟用：把卸载中（pct 到 100 时为「卸载完成」）的样子铺出来（不真删任何文件）
        public void Demo(int pct, string note)
        {
            head.Text = "正在卸载，请稍候…";
            Append("正在关闭运行中的程序 ✓");
            Append("正在删除桌面快捷方式 ✓");
            Append("正在清理开始菜单 ✓");
            Append("正在移除卸载登记 ✓");
            Append("正在删除程序文件…");
            Prog(pct, note);
            close.Enabled = false;
            // At 100 or more, Demo shows the same finished state that the worker's completion
            // handler sets.
            if (pct >= 100)
            {
                head.Text = "卸载完成";
                pgPct.Text = "已卸载，桌面与开始菜单项、卸载登记已清理  100%";
                Append("卸载完成。");
                close.Enabled = true;
            }
        }

        // ---------------------------------------------------------------
        static void Del(string p)
        {
            // Missing files and delete errors are ignored, so one locked shortcut cannot stop the
            // rest.
            try { if (File.Exists(p)) File.Delete(p); }
            catch { }
        }

        void Start()
        {
            running = true;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate { Work(); };
            // RunWorkerCompleted is raised on the UI thread that started the worker, so it can
            // touch controls directly. It also fires if Work throws, so the form always reaches
            // the finished state.
            bw.RunWorkerCompleted += delegate
            {
                running = false;
                head.Text = "卸载完成";
                pg.Value = 100;
                pgPct.Text = "已卸载，桌面与开始菜单项、卸载登记已清理  100%";
                Append("卸载完成。");
                close.Text = "关闭"; close.Enabled = true; close.Focus();
            };
            bw.RunWorkerAsync();
        }

        void Work()
        {
            // Fixed milestones: 3, 12, 22 and 32, then 40 to 94 while deleting files, then 96, 99
            // and 100.
            Prog(3, "正在关闭正在运行的程序");
            // 学员端/讲师服务端可能正开着 —— 先 kill 再删文件
            Kill("讲师服务端.exe"); Kill("学员端.exe");
            Append("正在关闭运行中的程序 ✓");
            // taskkill is started without waiting for it to finish, so this pause is the only gap
            // before deletion begins.
            System.Threading.Thread.Sleep(900); // 让进程释放文件句柄
            Prog(12, "正在删除桌面快捷方式");
            try
            {
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The side is inferred from the folder name. A folder ending in 学员端 is the student
                // side; any other folder, or a null ExeDir, is treated as the teacher side. The
                // same test picks the Start menu folder and registry key below.
                if (Common.ExeDir() == null || !Common.ExeDir().EndsWith("学员端")) Del(Path.Combine(desk, "讲师服务端.lnk"));
                else Del(Path.Combine(desk, "学员端.lnk"));
            }
            catch { }
            Append("正在删除桌面快捷方式 ✓");
            Prog(22, "正在清理开始菜单");
            try
            {
                string suffix = Common.ExeDir() == null || !Common.ExeDir().EndsWith("学员端") ? " - 讲师端" : " - 学员端";
                string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "蓝领百川技能竞赛考试系统" + suffix);
                if (Directory.Exists(menu)) Directory.Delete(menu, true);
            }
            catch { }
            Append("正在清理开始菜单 ✓");
            Prog(32, "正在移除卸载登记");
            try
            {
                // With false, a missing key is not an error; any other failure, such as missing
                // rights, is swallowed.
                Registry.LocalMachine.DeleteSubKeyTree(
                    Common.ExeDir() == null || !Common.ExeDir().EndsWith("学员端") ? UninstallerKey + " - 讲师端" : UninstallerKey + " - 学员端", false);
            }
            catch { }
            Append("正在移除卸载登记 ✓");

            Prog(40, "正在删除程序文件");
            // The running executable is skipped because Windows will not delete a running
            // program's file; the delayed cmd removal deals with it later.
            string self = Application.ExecutablePath;
            string[] all = new string[0];
            try { all = Directory.GetFiles(dir, "*", SearchOption.AllDirectories); }
            catch { }
            int n = all.Length, done = 0, lastStep = -1;
            foreach (string f in all)
            {
                try { if (!string.Equals(f, self, StringComparison.OrdinalIgnoreCase)) File.Delete(f); }
                catch { }
                done++;
                // Maps deletion onto 40–94 percent. With 206 files, after 128 the bar shows 40 +
                // (int)(54*128/206) = 40 + 33 = 73. lastStep makes Prog run only when the whole
                // percent rises, not once per file.
                int s = 40 + (int)(54.0 * done / (n <= 0 ? 1 : n));
                if (s > lastStep) { lastStep = s; Prog(s, "正在删除程序文件（" + done + "/" + n + "）"); }
            }
            Append("正在删除程序文件（" + done + " 个）✓");
            Prog(96, "正在清理空目录");
            try { PruneDirs(dir); }
            catch { }
            Prog(99, "正在完成卸载");
            Append("正在清理目录 ✓");
            try
            {
                // ping with three echoes serves as a short delay, letting this process exit and
                // free its executable before rmdir removes the folder. The cmd window is hidden
                // and is not waited for.
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + dir + "\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true; Process.Start(psi);
            }
            catch { }
            Prog(100, "卸载完成");
        }

        static void Kill(string name)
        {
            // Forced kill by image name, so every process with that name ends, not only those
            // started from this folder.
            try { ProcessStartInfo psi = new ProcessStartInfo("taskkill", "/IM \"" + name + "\" /F"); psi.UseShellExecute = false; psi.CreateNoWindow = true; Process.Start(psi); }
            catch { }
        }
        static void PruneDirs(string root)
        {
            string[] ds = Directory.GetDirectories(root, "*", SearchOption.AllDirectories);
            // A parent path is a prefix of its children and sorts before them, so the reversed
            // order handles children first. Deleting only empty folders, non-recursively, then
            // lets newly emptied parents go in the same pass.
            Array.Sort(ds); Array.Reverse(ds);
            foreach (string d in ds) { try { if (Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d, false); } catch { } }
        }
    }
}
