/*
 * A shared UI toolkit for a WinForms exam client. It holds a color palette and DPI state: InitDpi
 * sets ScaleFactor and LargeScreen once, and ToPixels, MakeFont and every control builder read
 * them when they size things. It builds tiles, buttons, chips, a title bar and a collapsible
 * NavRail. Beside the UI it keeps a key=value preference file, a saved server address, a small
 * substring-based JSON reader, a loopback HTTP client, zip extraction and process lookups through
 * netstat and tasklist. InitDpi has to run before any builder, because sizes are fixed when each
 * control is created.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;

namespace SkillExam
{
    // 全组件共享的视觉基线（白底 + 品牌蓝青）
    public static class UiKit
    {
        /// <summary>
        /// The three text tones. Ink fills the title bar and colors the rail's brand text. Ink2
        /// draws the rail toggle icon and the icons of unselected nav rows.
        /// </summary>
        public static readonly Color Ink = Color.FromArgb(11, 21, 38);
        public static readonly Color Ink2 = Color.FromArgb(38, 51, 74);
        public static readonly Color Ink3 = Color.FromArgb(92, 107, 132);
        /// <summary>
        /// Border and separator color for default tiles and buttons, nav separators and the rail's
        /// 1px right edge.
        /// </summary>
        public static readonly Color Line = Color.FromArgb(227, 232, 241);
        /// <summary>
        /// Brand is the foreground of default tiles, buttons and non-ok chips. Brand2 fills primary
        /// tiles and buttons, the selected nav row and the fallback brand circle.
        /// </summary>
        public static readonly Color Brand = Color.FromArgb(14, 62, 130);
        public static readonly Color Brand2 = Color.FromArgb(22, 104, 227);
        /// <summary>
        /// Hover fill for non-primary tiles and default buttons, and the background of non-ok
        /// chips.
        /// </summary>
        public static readonly Color Soft = Color.FromArgb(237, 243, 254);
        /// <summary>
        /// This pair colors chips built with ok = true.
        /// </summary>
        public static readonly Color Ok = Color.FromArgb(30, 122, 87);
        public static readonly Color OkSoft = Color.FromArgb(237, 247, 242);
        /// <summary>
        /// This pair colors gold tiles and buttons. Primary takes precedence over gold wherever
        /// both flags are passed.
        /// </summary>
        public static readonly Color Gold = Color.FromArgb(156, 123, 50);
        public static readonly Color GoldSoft = Color.FromArgb(251, 246, 234);
        public static readonly Color Background = Color.FromArgb(244, 246, 250);
        /// <summary>
        /// Background of the nav rail and its column panels.
        /// </summary>
        public static readonly Color RailBg = Color.FromArgb(248, 249, 252);

        // 按屏幕 DPI 缩放（HiDPI / 4K 外屏上控件与字号同步放大）
        public static float ScaleFactor = 1f;        // 像素倍数
        // 可被程序化设置，启动期优先于探测
        public static int ForceDpi = 0;      // >0 = 跳过探测直接使用该 DPI
        /// <summary>
        /// Set by InitDpi. When true, the rail uses a larger nav font, taller rows and a larger
        /// brand title.
        /// </summary>
        public static bool LargeScreen = false;      // 大尺寸界面
        public static int ForceBig = -1;     // 0/1 强制关闭/打开大界面，-1 = 由分辨率探测

        /// <summary>
        /// Point sizes are multiplied by this only when ForceDpi is set. For example, ForceDpi 144
        /// gives 1.5. Detected DPI alone leaves it at 1, so detection changes pixel sizes through
        /// ScaleFactor but not font point sizes.
        /// </summary>
        public static float FontMil { get { return ForceDpi > 0 ? ForceDpi / 96f : 1f; } }

        // 探测 DPI：① 程序化覆盖值 → ② GDI DpiX → ③ 控件 DeviceDpi → 96。
        // 须在任何控件创建之前调用。
        public static void InitDpi(Control c)
        {
            // Any failure that escapes the inner handlers resets the state to 1x and a normal-size
            // interface.
            try
            {
                // A positive ForceDpi skips all detection. Otherwise dpi starts at 0 and each
                // source below is tried only while it is still not positive.
                int dpi = ForceDpi > 0 ? ForceDpi : 0;
                if (dpi <= 0)
                {
                    try
                    {
                        // Graphics for the zero window handle measures the desktop. DpiX is
                        // rounded, so 143.9 becomes 144.
                        using (Graphics mg = Graphics.FromHwnd(IntPtr.Zero))
                            dpi = (int)Math.Round(mg.DpiX);
                    }
                    catch { }
                }
                // The control's own DPI is consulted only when GDI failed or reported a
                // non-positive value.
                if (dpi <= 0 && c != null) try { dpi = DeviceDpi(c); } catch { }
                if (dpi <= 0) dpi = 96;
                // 144 dpi gives 1.5, 120 gives 1.25, and the 96 fallback gives exactly 1.
                ScaleFactor = dpi / 96f;

                // 大尺寸界面：主屏逻辑宽度 ≥ 1500。
                // ForceBig 值 0/1 表示强制关闭/打开，-1 为探测。
                try
                {
                    // Logical width is physical width divided by the scale. A 3840px screen at 1.5
                    // gives 2560, which is large. A 1920px screen at 1.5 gives 1280, which is not.
                    // A null primary screen counts as not large.
                    if (ForceBig >= 0) LargeScreen = (ForceBig == 1);
                    else { Screen s = Screen.PrimaryScreen; LargeScreen = (s != null && s.Bounds.Width / ScaleFactor >= 1500f); }
                }
                catch { LargeScreen = false; }
            }
            catch { ScaleFactor = 1f; LargeScreen = false; }
        }

        // Mono has no Control.DeviceDpi and rejects a whole method that reads it, so the read sits
        // in its own method: only this call fails there, inside InitDpi's try.
        static int DeviceDpi(Control c) { return c.DeviceDpi; }

        // -------- 用户偏好（ui.ini，key=value）--------
        static string PrefPath()
        {
            // Returns null when the folder cannot be created. PrefGet and PrefSet treat that as no
            // storage.
            try
            {
                // CreateDirectory does nothing when the folder already exists, so calling this on
                // every get and set is harmless.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CALTELIO-SkillExam");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "ui.ini");
            }
            catch { return null; }
        }
        /// <summary>
        /// Scans lines in order and returns the text after the first '=' of the first line whose
        /// prefix matches key exactly and case-sensitively. For example, the line a=b=c with key a
        /// yields b=c. Lines without '=' or starting with '=' are ignored. Any failure returns def.
        /// </summary>
        public static string PrefGet(string key, string def)
        {
            try
            {
                string p = PrefPath();
                if (p == null || !File.Exists(p)) return def;
                foreach (string ln in File.ReadAllLines(p))
                {
                    int i = ln.IndexOf('=');
                    if (i > 0 && ln.Substring(0, i) == key) return ln.Substring(i + 1);
                }
            }
            catch { }
            return def;
        }
        /// <summary>
        /// Rewrites the whole file. Every existing line for this key is dropped, so duplicates
        /// collapse, and one fresh key=val line is appended at the end. Lines with no '=' or a
        /// leading '=' are also dropped by the rewrite. Errors are swallowed, so the preference may
        /// silently not persist.
        /// </summary>
        public static void PrefSet(string key, string val)
        {
            try
            {
                string p = PrefPath();
                if (p == null) return;
                List<string> lines = new List<string>();
                if (File.Exists(p)) foreach (string ln in File.ReadAllLines(p))
                {
                    int i = ln.IndexOf('=');
                    if (i > 0 && ln.Substring(0, i) != key) lines.Add(ln);
                }
                lines.Add(key + "=" + val);
                File.WriteAllLines(p, lines.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// Math.Round rounds halves to even. At a scale of 1.25, 178 becomes 222.5 and rounds to
        /// 222. At 1.5, 2 becomes 3.
        /// </summary>
        public static int ToPixels(int v) { return (int)Math.Round(v * ScaleFactor); }

        public static Font MakeFont(float size, bool bold)
        {
            // The size is in points and is scaled only by FontMil. If creating the first family
            // throws, the second family is tried with the same size and style.
            float px = size * FontMil;
            try { return new Font("Microsoft YaHei UI", px, bold ? FontStyle.Bold : FontStyle.Regular); }
            catch { return new Font("Microsoft YaHei", px, bold ? FontStyle.Bold : FontStyle.Regular); }
        }

        /// <summary>
        /// Tries three sources in order: an injected BrandImage, the embedded "logobrand" resource,
        /// and then Logo(). The result is null when none of them is available.
        /// </summary>
        public static Image LogoBrand()   // logo + “考试中心”文字艺术字
        {
            if (BrandImage != null) return BrandImage;
            try
            {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logobrand");
                if (s != null) return Image.FromStream(s);
            }
            catch { }
            return Logo();
        }
        /// <summary>
        /// Null when the "logo" resource is absent or cannot be decoded.
        /// </summary>
        public static Image Logo()
        {
            try
            {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo");
                return s == null ? null : Image.FromStream(s);
            }
            catch { return null; }
        }
        /// <summary>
        /// If the symbol family cannot be created, falls back to a regular MakeFont of the same
        /// size.
        /// </summary>
        public static Font SymbolFont(float size)   // 符号字体（Segoe UI Symbol）
        {
            try { return new Font("Segoe UI Symbol", size * FontMil); }
            catch { return MakeFont(size, false); }
        }
        // 自绘矢量图标：不使用字形，一切图标用几何图形勾勒。
        public static void DrawIcon(Graphics g, string kind, Rectangle box, Color c)
        {
            // Stroke width scales with DPI but never drops below 2px. It is 2 at 1x and 3 at 1.5x.
            float s = Math.Max(2f, ToPixels(2));
            // Anti-aliasing is switched on in the caller's Graphics and left that way after
            // return.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(c, s))
            using (SolidBrush dot = new SolidBrush(c))
            {
                pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
                // Shapes are placed as integer percentages of box, and the division truncates.
                // With w = 48, the 26% offset is 48*26/100 = 12.
                int x = box.Left, y = box.Top, w = box.Width, h = box.Height;
                int cx = x + w / 2, cy = y + h / 2;
                // Each kind is traced with the shared round-capped pen or the solid brush. An
                // unrecognized kind draws nothing. restart and refresh share the same arc and
                // arrowhead. roster puts three dots at quarter heights, each with a line to
                // three-quarters width. setup draws three tracks at 30, 50 and 70 percent height,
                // with knobs at 34, 66 and 46 percent across.
                if (kind == "play") { g.FillPolygon(dot, new Point[] { new Point(x + w*26/100, y + h*16/100), new Point(x + w*26/100, y + h*84/100), new Point(x + w*82/100, cy) }); }
                else if (kind == "stop") { g.FillRectangle(dot, x + w*28/100, y + h*28/100, w*44/100, h*44/100); }
                else if (kind == "restart" || kind == "refresh") { g.DrawArc(pen, x + w*20/100, y + h*20/100, w*60/100, h*60/100, 45, 275); g.DrawLine(pen, x + w*60/100, y + h*16/100, x + w*80/100, y + h*24/100); g.DrawLine(pen, x + w*60/100, y + h*16/100, x + w*70/100, y + h*38/100); }
                else if (kind == "board") { g.DrawRectangle(pen, x + w*20/100, y + h*22/100, w*60/100, h*56/100); g.DrawLine(pen, x + w*20/100, y + h*41/100, x + w*80/100, y + h*41/100); g.DrawLine(pen, x + w*20/100, y + h*59/100, x + w*80/100, y + h*59/100); }
                else if (kind == "pen") { g.DrawLine(pen, x + w*26/100, y + h*74/100, x + w*72/100, y + h*26/100); g.FillPolygon(dot, new Point[] { new Point(x + w*20/100, y + h*84/100), new Point(x + w*40/100, y + h*78/100), new Point(x + w*28/100, y + h*62/100) }); }
                else if (kind == "page") { g.DrawRectangle(pen, x + w*24/100, y + h*18/100, w*52/100, h*64/100); g.DrawLine(pen, x + w*36/100, y + h*42/100, x + w*64/100, y + h*42/100); g.DrawLine(pen, x + w*36/100, y + h*60/100, x + w*64/100, y + h*60/100); }
                else if (kind == "port") { g.DrawLine(pen, x + w*18/100, y + h*34/100, x + w*78/100, y + h*34/100); g.DrawLine(pen, x + w*78/100, y + h*34/100, x + w*64/100, y + h*20/100); g.DrawLine(pen, x + w*78/100, y + h*34/100, x + w*64/100, y + h*48/100); g.DrawLine(pen, x + w*82/100, y + h*66/100, x + w*22/100, y + h*66/100); g.DrawLine(pen, x + w*22/100, y + h*66/100, x + w*36/100, y + h*52/100); g.DrawLine(pen, x + w*22/100, y + h*66/100, x + w*36/100, y + h*80/100); }
                else if (kind == "link") { g.DrawLine(pen, x + w*20/100, cy, x + w*78/100, cy); g.DrawLine(pen, x + w*78/100, cy, x + w*60/100, cy - h*18/100); g.DrawLine(pen, x + w*78/100, cy, x + w*60/100, cy + h*18/100); g.DrawLine(pen, x + w*20/100, y + h*30/100, x + w*20/100, y + h*70/100); }
                else if (kind == "roster") { for (int i = 0; i < 3; i++) { int yy = box.Y + box.Height / 4 + i * (box.Height / 4); int rr = (int)Math.Max(3f, ToPixels(5)); g.FillEllipse(dot, box.X + box.Width / 4 - rr / 2, yy - rr / 2, rr, rr); g.DrawLine(pen, box.X + box.Width / 4 + rr, yy, box.Right - box.Width / 4, yy); } }
                else if (kind == "setup") { for (int i = 0; i < 3; i++) { int yy = y + h * (30 + i * 20) / 100; g.DrawLine(pen, x + w * 20 / 100, yy, x + w * 80 / 100, yy); int knob = x + w * (i == 0 ? 34 : i == 1 ? 66 : 46) / 100; int rr = (int)Math.Max(2f, ToPixels(4)); g.DrawEllipse(pen, knob - rr, yy - rr, rr * 2, rr * 2); } }
                else if (kind == "sidebar") { g.DrawRectangle(pen, x + w*10/100, y + h*16/100, w*80/100, h*68/100); g.DrawLine(pen, x + w*36/100, y + h*16/100, x + w*36/100, y + h*84/100); g.DrawLine(pen, x + w*17/100, y + h*30/100, x + w*29/100, y + h*30/100); g.DrawLine(pen, x + w*17/100, y + h*50/100, x + w*29/100, y + h*50/100); g.DrawLine(pen, x + w*17/100, y + h*70/100, x + w*29/100, y + h*70/100); }
                else if (kind == "expand") { g.DrawLine(pen, x + w*24/100, y + h*36/100, x + w*24/100, y + h*24/100); g.DrawLine(pen, x + w*24/100, y + h*24/100, x + w*36/100, y + h*24/100); g.DrawLine(pen, x + w*64/100, y + h*24/100, x + w*76/100, y + h*24/100); g.DrawLine(pen, x + w*76/100, y + h*24/100, x + w*76/100, y + h*36/100); g.DrawLine(pen, x + w*24/100, y + h*64/100, x + w*24/100, y + h*76/100); g.DrawLine(pen, x + w*24/100, y + h*76/100, x + w*36/100, y + h*76/100); g.DrawLine(pen, x + w*64/100, y + h*76/100, x + w*76/100, y + h*76/100); g.DrawLine(pen, x + w*76/100, y + h*64/100, x + w*76/100, y + h*76/100); }
            }
        }
        // 统一风格的导航/功能块：顶部矢量图标 + 底部文字
        public static Panel Tile(string label, string icon, bool primary, bool gold, EventHandler on)
        {
            // The tile is a fixed 178x120 logical panel. Its top and left margins space tiles
            // apart inside a flow layout.
            Panel p = new Panel();
            p.AutoSize = false;
            p.Size = new Size(ToPixels(178), ToPixels(120));
            p.Margin = new Padding(ToPixels(8), ToPixels(8), 0, 0);
            p.Cursor = Cursors.Hand;
            // Primary is checked first, so a tile flagged both primary and gold is drawn blue.
            Color bg = primary ? Brand2 : (gold ? GoldSoft : Color.White);
            Color fg = primary ? Color.White : (gold ? Gold : Brand);
            Color bd = primary ? Brand2 : (gold ? Color.FromArgb(228, 214, 180) : Line);
            p.BackColor = bg;
            // The border and icon are repainted on every Paint. That keeps them visible after
            // hover changes BackColor and invalidates. The 48px icon is centered horizontally and
            // sits 18px from the top.
            p.Paint += delegate(object sender, PaintEventArgs e) {
                using (Pen pen = new Pen(bd, 1f)) e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);   // 描边
                int size = ToPixels(48);
                DrawIcon(e.Graphics, icon, new Rectangle((p.Width - size) / 2, ToPixels(18), size, size), fg);
            };
            Label cap = new Label();
            cap.AutoSize = false;
            cap.Text = label;
            cap.Font = UiKit.MakeFont(10f, primary);
            cap.ForeColor = fg;
            cap.BackColor = Color.Transparent;
            cap.TextAlign = ContentAlignment.MiddleCenter;
            // The caption height is measured from the real font and the box sits 22px above the
            // bottom. At 1x with a 20px text height, its top is 120-20-22 = 78 and its height is
            // 30.
            Size lsize = TextRenderer.MeasureText(label, cap.Font);
            cap.SetBounds(ToPixels(6), p.Height - lsize.Height - ToPixels(22), p.Width - ToPixels(12), lsize.Height + ToPixels(10));
            p.Controls.Add(cap);
            // One wrapper serves both the panel and the caption, so clicking the text also fires
            // on. A null on is tolerated.
            EventHandler click = delegate(object s, EventArgs e) { if (on != null) on(s, e); };
            p.Click += click; cap.Click += click;
            // Primary tiles keep their color on hover. Moving the pointer from panel to caption
            // fires the panel's leave and then the caption's enter, so the hover color comes back.
            EventHandler hov = delegate(object s, EventArgs e) { if (!primary) { p.BackColor = Soft; p.Invalidate(); } };
            EventHandler leave = delegate(object s, EventArgs e) { p.BackColor = bg; p.Invalidate(); };
            p.MouseEnter += hov; cap.MouseEnter += hov;
            p.MouseLeave += leave; cap.MouseLeave += leave;
            return p;
        }

        // 结束主模块位于指定目录下的进程
        public static void CloseRunningApps(string dir)
        {
            // Walks every running process and kills those whose executable lies under dir.
            try
            {
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        // Reading MainModule throws for processes this one cannot inspect. The
                        // per-process catch skips them and continues the scan.
                        string mod = p.MainModule.FileName;
                        if (string.IsNullOrEmpty(mod)) continue;
                        // dir is compared with one trailing separator, so a directory such as
                        // C:\App does not match C:\App2\x.exe.
                        if (mod.StartsWith(dir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            // Each match is killed and given up to 4s to exit before the scan
                            // moves on.
                            p.Kill();
                            p.WaitForExit(4000);
                        }
                    }
                    catch { /* 无权读取的系统进程跳过 */ }
                }
                // After the scan, the method waits 700ms before returning, even when nothing
                // matched.
                Thread.Sleep(700);
            }
            catch { }
        }

        // 以排他方式打开文件：存在、可写且非空才算就绪
        public static bool FileReady(string path)
        {
            // The file must exist, open for read-write with FileShare.None, and be longer than
            // zero. Any other open handle makes the open throw, which reports false. A zero-length
            // file is also not ready.
            try
            {
                if (!File.Exists(path)) return false;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return fs.Length > 0;
            }
            catch { return false; }
        }

        // 内部密钥：读取安装内容中 server/config.json 的 internal_key
        static string internalKey = null;
        /// <summary>
        /// The first result is cached for the life of the process.
        /// </summary>
        public static string InternalKey()
        {
            if (internalKey != null) return internalKey;
            // The field is assigned before the lookup. A missing payload, a missing file or a read
            // error is therefore not retried on later calls.
            internalKey = "";
            try
            {
                // The key comes from server/config.json under the directory Common.FindPayload
                // returns. JsonRaw decodes the string value and surrounding whitespace is trimmed.
                string appDir = Common.FindPayload();
                if (appDir != null)
                {
                    string cfgPath = Path.Combine(appDir, "server", "config.json");
                    if (File.Exists(cfgPath))
                    {
                        string v = JsonRaw(File.ReadAllText(cfgPath), "internal_key");
                        if (v != null) internalKey = v.Trim();
                    }
                }
            }
            catch { }
            return internalKey;
        }

        // ---------- 本地服务 API 客户端（127.0.0.1:8080）----------
        public static string Api(string url, string method, string body)
        {
            try
            {
                // Both the connect timeout and the read/write timeout are 8 seconds.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                // Every request carries the key header. Origin and Referer are fixed to the
                // loopback address on port 8080 whatever url is given.
                req.Headers.Add("X-Internal-Key", InternalKey());
                req.Headers.Add("Origin", "http://127.0.0.1:8080");
                req.Referer = "http://127.0.0.1:8080/";
                // A body is sent only when it is non-null, as UTF-8 JSON with an explicit length.
                // A null body sends no payload at all.
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    req.ContentType = "application/json";
                    req.ContentLength = data.Length;
                    using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
                }
                // The response body is read as UTF-8 text and returned.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException ex)
            {
                // An HTTP error status still carries a response, so its body is returned just like
                // a success body. Timeouts and connection failures have no response and yield
                // null.
                try
                {
                    if (ex.Response != null)
                        using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                            return sr.ReadToEnd();
                }
                catch { }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Finds the first occurrence of the quoted key anywhere in obj, including inside nested
        /// objects, then the next colon. A quoted value comes back decoded; anything else comes
        /// back as raw trimmed text. The result is null when the key, colon or value is absent.
        /// </summary>
        public static string JsonRaw(string obj, string key)   // 取 "key":VALUE → 原始文本/字符串解码
        {
            if (obj == null) return null;
            string pat = "\"" + key + "\"";
            int i = obj.IndexOf(pat, StringComparison.Ordinal);
            if (i < 0) return null;
            i = obj.IndexOf(':', i + pat.Length);
            if (i < 0) return null;
            // Only spaces are skipped after the colon. A tab or newline before the value ends up
            // in the raw text.
            i++;
            while (i < obj.Length && obj[i] == ' ') i++;
            if (i >= obj.Length) return null;
            // Characters are collected until an unescaped quote. An unterminated string returns
            // whatever was collected before the end of obj.
            if (obj[i] == '"')
            {
                StringBuilder sb = new StringBuilder();
                i++;
                while (i < obj.Length)
                {
                    char ch = obj[i];
                    if (ch == '\\' && i + 1 < obj.Length)
                    {
                        char n = obj[i + 1];
                        // n, t and r map to control characters. Any other escaped character is
                        // appended as itself, so \" gives a quote and \\ gives a backslash.
                        if (n == 'n') sb.Append('\n');
                        else if (n == 't') sb.Append('\t');
                        else if (n == 'r') sb.Append('\r');
                        else if (n == 'u' && i + 5 < obj.Length)
                        {
                            try { sb.Append((char)Convert.ToInt32(obj.Substring(i + 2, 4), 16)); }
                            catch { }
                            i += 6; continue;
                        }
                        else sb.Append(n);
                        i += 2;
                    }
                    else if (ch == '"') break;
                    else { sb.Append(ch); i++; }
                }
                return sb.ToString();
            }
            // An unquoted value runs up to the next comma, closing brace or bracket. For "n": 42 }
            // the result is "42". true, false and null come back as literal text.
            int j = i;
            while (j < obj.Length && obj[j] != ',' && obj[j] != '}' && obj[j] != ']') j++;
            return obj.Substring(i, j - i).Trim();
        }
        public static bool JsonBool(string obj, string key)
        {
            // True only when the raw or decoded value is "true", ignoring case and whitespace. A
            // quoted "true" string counts too.
            string v = JsonRaw(obj, key);
            return v != null && v.Trim().ToLower() == "true";
        }
        // 取出 "key": [ {...}, {...} ] 数组内的每个对象（按花括号配平切分）
        public static string[] JsonObjects(string json, string key)
        {
            List<string> items = new List<string>();
            // A null json, a missing key or a missing '[' each return an empty array, never null.
            if (json == null) return items.ToArray();
            int k = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return items.ToArray();
            // The scan starts at the first '[' after the key, even if another value lies between
            // them.
            k = json.IndexOf('[', k);
            if (k < 0) return items.ToArray();
            int depth = 0, start = -1;
            bool inStr = false, esc = false;
            // Inside a string, braces and brackets are ignored. The esc flag stops \" from ending
            // the string.
            for (int i = k; i < json.Length; i++)
            {
                char ch = json[i];
                if (inStr) { if (esc) esc = false; else if (ch == '\\') esc = true; else if (ch == '"') inStr = false; continue; }
                if (ch == '"') inStr = true;
                else if (ch == '{') { if (depth == 0) start = i; depth++; }
                else if (ch == '}') { depth--; if (depth == 0 && start >= 0) { items.Add(json.Substring(start, i - start + 1)); start = -1; } }
                else if (ch == ']' && depth == 0) break;
            }
            return items.ToArray();
        }
        // netstat 找监听指定端口的进程 PID
        public static int PortPid(int port)
        {
            try
            {
                // netstat -ano prints protocol, local address, foreign address, state and PID. UDP
                // lines have no state column, so the five-column check below leaves them out.
                ProcessStartInfo psi = new ProcessStartInfo("netstat", "-ano");
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true;
                using (Process p = Process.Start(psi))
                {
                    string o = p.StandardOutput.ReadToEnd();
                    // The output is read to the end before waiting, so the child cannot block on a
                    // full pipe.
                    p.WaitForExit(5000);
                    string line = null;
                    foreach (string ln0 in o.Split('\n'))
                    {
                        string ln = ln0.Trim();
                        string[] parts = ln.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 5 && parts[1].EndsWith(":" + port))
                        {
                            // A LISTEN line wins immediately. Otherwise the PID of the first
                            // matching line of any state is kept as the answer.
                            if (ln.IndexOf("LISTEN", StringComparison.OrdinalIgnoreCase) >= 0) { line = parts[4]; break; }
                            if (line == null) line = parts[4];
                        }
                    }
                    // Returns 0 when no line matched or the PID column did not parse.
                    if (line != null) { int pid; if (int.TryParse(line, out pid)) return pid; }
                }
            }
            catch { }
            return 0;
        }
        public static string ImageName(int pid)
        {
            try
            {
                // The CSV output has no header row, so the first quoted field is the image name of
                // the filtered process.
                ProcessStartInfo psi = new ProcessStartInfo("tasklist", "/FI \"PID eq " + pid + "\" /FO CSV /NH");
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true;
                using (Process p = Process.Start(psi))
                {
                    string o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    // Output with no quoted field yields an empty string, and so does any failure.
                    int q = o.IndexOf('"');
                    if (q < 0) return "";
                    int q2 = o.IndexOf('"', q + 1);
                    if (q2 < 0) return "";
                    return o.Substring(q + 1, q2 - q - 1);
                }
            }
            catch { return ""; }
        }

        // 记住的服务器地址：优先放在 %LocalAppData% 下的配置目录（不随安装目录一起被删除）；
        // 兼容旧位置：程序目录的 server.txt
        public static string ConfDir()
        {
            // The per-user folder is created on demand. If that fails, the executable's directory
            // is used instead.
            try
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALTELIO-技能竞赛考试系统");
                Directory.CreateDirectory(d);
                return d;
            }
            catch { return Common.ExeDir(); }
        }
        public static string ConfRead()
        {
            // The per-user file is checked first, then the one beside the executable. The first
            // one with non-empty trimmed content wins; otherwise the result is null.
            string[] paths = { Path.Combine(ConfDir(), "server.txt"), Path.Combine(Common.ExeDir(), "server.txt") };
            foreach (string p in paths)
            {
                try { if (File.Exists(p)) { string v = File.ReadAllText(p).Trim(); if (v.Length > 0) return v; } }
                catch { }
            }
            return null;
        }
        /// <summary>
        /// The same url is written to both locations as UTF-8 without a BOM. Each write fails on
        /// its own without affecting the other.
        /// </summary>
        public static void ConfWrite(string url)
        {
            try { File.WriteAllText(Path.Combine(ConfDir(), "server.txt"), url, new UTF8Encoding(false)); }
            catch { }
            try { File.WriteAllText(Path.Combine(Common.ExeDir(), "server.txt"), url, new UTF8Encoding(false)); }
            catch { }
        }

        // ---------- 解压内嵌压缩包 ----------
        public static void UnzipFiles(ZipArchive z, string dest) { UnzipFiles(z, dest, null); }
        /// <summary>
        /// Progress counts only files actually written, but total counts every entry. An archive of
        /// 10 entries including 2 directories therefore ends at (8, 10). Exceptions from creating
        /// folders or copying are not caught here and stop the extraction at that entry.
        /// </summary>
        public static void UnzipFiles(ZipArchive z, string dest, Action<int, int> onPct)
        {
            // Total stays 0 if the entry list cannot be read.
            int total = 0; try { total = z.Entries.Count; } catch { }   // 条目总数
            int done = 0;
            foreach (ZipArchiveEntry e in z.Entries)
            {
                // Backslashes become forward slashes and leading slashes are stripped, so each
                // entry lands under dest. An entry that ends up empty is skipped.
                string rel = e.FullName.Replace('\\', '/').TrimStart('/');
                if (rel.Length == 0) continue;
                string outPath = Path.Combine(dest, rel.Replace('/', Path.DirectorySeparatorChar));
                // An entry counts as a directory when its path ends with a slash or its file name
                // part is empty.
                bool isDir = rel.EndsWith("/") || e.Name == null || e.Name.Length == 0;
                if (isDir)
                {
                    string dp = outPath.TrimEnd(Path.DirectorySeparatorChar);
                    // A file with the directory's name would make CreateDirectory fail, so it is
                    // removed first.
                    if (File.Exists(dp))
                    {
                        // 同名文件挡住目录 → 删除后建目录
                        try { File.Delete(dp); }
                        catch { }
                    }
                    Directory.CreateDirectory(dp);
                    continue;
                }
                // 目标位置已是目录 → 跳过，不覆盖
                if (Directory.Exists(outPath) && !File.Exists(outPath))
                {
                    continue;
                }
                // 保留已有的 server/config.json（本机运行时配置）
                if (rel == "server/config.json" && File.Exists(outPath)) continue;
                // The parent folders are created, because archives need not list directory entries
                // before their files.
                string parent = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                // FileMode.Create truncates any existing file. The contents are copied in 80KB
                // chunks.
                using (Stream inp = e.Open())
                using (FileStream outp = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[81920];
                    int n;
                    while ((n = inp.Read(buf, 0, buf.Length)) > 0) outp.Write(buf, 0, n);
                }
                // The callback runs after each written file, with the running count and the entry
                // total.
                done++; if (onPct != null) onPct(done, total);
            }
        }

        // 嵌入式 Python 的 ._pth 文件中缺 ".." 时补上该路径
        public static void EnsurePythonPath(string dir)
        {
            try
            {
                // Only app/server/python under dir is examined. If that folder is absent, nothing
                // is done.
                string pyDir = Path.Combine(dir, Path.Combine("app", Path.Combine("server", "python")));
                if (!Directory.Exists(pyDir)) return;
                foreach (string pth in Directory.GetFiles(pyDir, "*._pth"))
                {
                    string txt = File.ReadAllText(pth);
                    bool has = false;
                    // Lines are trimmed before comparing, so a ".." line with CRLF endings is
                    // still recognized.
                    foreach (string ln in txt.Split('\n')) if (ln.Trim() == "..") { has = true; break; }
                    if (!has)
                    {
                        // A newline is added only when the text lacks a trailing one. "a\r\nb"
                        // becomes "a\r\nb\r\n..\r\n".
                        string sep = txt.EndsWith("\n") ? "" : "\r\n";
                        File.WriteAllText(pth, txt + sep + ".." + "\r\n", new UTF8Encoding(false));
                    }
                }
            }
            catch { }
        }

        // 顶栏：左侧品牌 Logo + 应用名 + 角色（可点切换侧边栏），右侧副标题 ---
        public static Panel TitleBar(string app, string role, string sub, out Label subLabel, EventHandler onBrand)
        {
            // A 42px dark bar docked to the top. Brand items flow from the left, and the subtitle
            // label is pinned to the right.
            Panel bar = new Panel();
            bar.Dock = DockStyle.Top;
            bar.Height = ToPixels(42);
            bar.BackColor = Ink;

            // The left group sizes itself to its children and never wraps, so long titles widen it
            // instead of adding rows.
            FlowLayoutPanel left = new FlowLayoutPanel();
            left.Dock = DockStyle.Left;
            left.AutoSize = true;
            left.WrapContents = false;
            left.FlowDirection = FlowDirection.LeftToRight;
            left.Padding = new Padding(ToPixels(12), ToPixels(7), 0, 0);
            left.BackColor = Color.Transparent;

            // The logo picture is added only when the embedded logo resource loads.
            Image logo = Logo();
            if (logo != null)
            {
                PictureBox pb = new PictureBox();
                pb.Image = logo;
                pb.SizeMode = PictureBoxSizeMode.Zoom;
                pb.Size = new Size(ToPixels(28), ToPixels(28));
                pb.Margin = new Padding(0, 0, ToPixels(12), 0);
                pb.BackColor = Color.Transparent;
                left.Controls.Add(pb);
            }
            Label app1 = new Label();
            app1.Text = app;
            app1.Font = MakeFont(10f, true);
            app1.ForeColor = Color.White;
            app1.AutoSize = true;
            app1.BackColor = Color.Transparent;
            app1.Margin = new Padding(0, ToPixels(4), 0, 0);
            left.Controls.Add(app1);
            Label domain = new Label();
            domain.Text = "exam.example";
            domain.Font = MakeFont(8.5f, true);
            domain.ForeColor = Color.White;
            domain.BackColor = Brand2;
            domain.TextAlign = ContentAlignment.MiddleCenter;
            domain.AutoSize = false;
            Size dSize = TextRenderer.MeasureText(domain.Text, domain.Font);
            // The badge has a fixed size: the measured text plus 16px horizontally and 6px
            // vertically, so its blue fill pads the text.
            domain.Size = new Size(dSize.Width + ToPixels(16), dSize.Height + ToPixels(6));
            domain.Margin = new Padding(ToPixels(10), ToPixels(4), 0, 0);
            left.Controls.Add(domain);
            Label sub1 = new Label();
            // The role is appended with a separator only when it is non-empty.
            sub1.Text = "认证考试中心" + (string.IsNullOrEmpty(role) ? "" : " · " + role);
            sub1.Font = MakeFont(9f, false);
            sub1.ForeColor = Color.FromArgb(158, 183, 214);
            sub1.AutoSize = true;
            sub1.BackColor = Color.Transparent;
            sub1.Margin = new Padding(ToPixels(12), ToPixels(5), 0, 0);
            left.Controls.Add(sub1);
            if (onBrand != null)
            {
                // The click handler goes on each child present at this point; the tooltip is set
                // on the group panel.
                foreach (Control k in left.Controls) { k.Cursor = Cursors.Hand; k.Click += onBrand; }
                ToolTip tip = new ToolTip(); tip.SetToolTip(left, "点这里展开 / 收起侧边栏");
            }

            bar.Controls.Add(left);

            subLabel = new Label();
            subLabel.Text = sub;
            subLabel.Font = MakeFont(8.5f, false);
            subLabel.ForeColor = Color.FromArgb(150, 180, 215);
            subLabel.TextAlign = ContentAlignment.MiddleRight;
            subLabel.BackColor = Color.Transparent;
            Size ssize = TextRenderer.MeasureText(sub, subLabel.Font);
            // The subtitle width is its measured text plus 18px, and its height is fixed at 22px.
            subLabel.Size = new Size(ssize.Width + ToPixels(18), ToPixels(22));
            subLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bar.Controls.Add(subLabel);
            Label sl = subLabel;   // 匿名方法不能捕获 out 参数，改用局部变量
            // Every resize re-pins the label 14px from the right edge and centers it vertically.
            bar.Resize += delegate { sl.SetBounds(bar.Width - sl.Width - ToPixels(14), (bar.Height - sl.Height) / 2, sl.Width, sl.Height); };
            // An initial placement is made using the bar's width at creation time, before any
            // resize event arrives.
            subLabel.SetBounds(bar.Width - subLabel.Width - ToPixels(14), (bar.Height - subLabel.Height) / 2, subLabel.Width, subLabel.Height);
            return bar;
        }

        /// <summary>
        /// The size fits the text with 28px and 12px of padding, but is never smaller than 64x32.
        /// At 1x, a 40px-wide text gives a width of max(64, 68) = 68.
        /// </summary>
        public static Button Btn(string text, bool primary, bool gold)
        {
            Button b = new Button();
            b.Text = text;
            b.AutoSize = false;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.Font = MakeFont(9.5f, primary);
            Size size = TextRenderer.MeasureText(text, b.Font);
            b.Size = new Size(Math.Max(ToPixels(64), size.Width + ToPixels(28)), Math.Max(ToPixels(32), size.Height + ToPixels(12)));
            b.Tag = "keep";
            if (primary)
            {
                b.BackColor = Brand2; b.ForeColor = Color.White;
                b.FlatAppearance.BorderColor = Brand2;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(14, 88, 200);
            }
            else if (gold)
            {
                b.BackColor = GoldSoft; b.ForeColor = Gold;
                b.FlatAppearance.BorderColor = Color.FromArgb(228, 214, 180);
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(245, 238, 224);
            }
            else
            {
                b.BackColor = Color.White; b.ForeColor = Brand;
                b.FlatAppearance.BorderColor = Line;
                b.FlatAppearance.MouseOverBackColor = Soft;
            }
            return b;
        }

        /// <summary>
        /// The chip pads its measured text by 22px horizontally and is never shorter than 26px. ok
        /// selects the green pair; otherwise the soft blue pair is used.
        /// </summary>
        public static Label Chip(string text, bool ok)
        {
            Label l = new Label();
            l.Text = text;
            l.AutoSize = false;
            l.TextAlign = ContentAlignment.MiddleCenter;
            l.Font = MakeFont(9f, false);
            Size size = TextRenderer.MeasureText(text, l.Font);
            l.Size = new Size(size.Width + ToPixels(22), Math.Max(ToPixels(26), size.Height + ToPixels(8)));
            l.Tag = "keep";
            if (ok) { l.BackColor = OkSoft; l.ForeColor = Ok; }
            else { l.BackColor = Soft; l.ForeColor = Brand; }
            return l;
        }

        // ---------- 导航侧边栏（图标 + 文字，收起时仅图标 + 悬浮提示） ----------
        public static Image BrandImage = null;   // 可由宿主注入的品牌艺术字 Logo

        /// <summary>
        /// Stateful rows become the selection when clicked. Divider puts a separator line above the
        /// row unless it is the first item.
        /// </summary>
        public class NavItem {
            public string Label; public string Icon; public bool Primary; public bool Stateful;
            public EventHandler OnClick; public bool Divider; // true = 在本项上方插入横向分隔线
            public NavItem(string label, string icon, bool primary, bool stateful, EventHandler on, bool divider) { Label = label; Icon = icon; Primary = primary; Stateful = stateful; OnClick = on; Divider = divider; }
            /// <summary>
            /// This overload leaves Divider false.
            /// </summary>
            public NavItem(string label, string icon, bool primary, bool stateful, EventHandler on) { Label = label; Icon = icon; Primary = primary; Stateful = stateful; OnClick = on; }
        }

        /// <summary>
        /// A left-docked rail. The top 46px strip holds the brand and the toggle button; below it,
        /// col holds one row per item, followed by the bottom items. Build recreates the rows and
        /// is run by the constructor and by Toggle. Select and Style only recolor. Row Tags carry
        /// the item index, which Style and Build depend on.
        /// </summary>
        public class NavRail : Panel
        {
            NavItem[] items;
            NavItem[] bottom;
            FlowLayoutPanel col;
            FlowLayoutPanel bot;
            Font lf;
            Panel tgl;
            ToolTip tip;
            PictureBox brandLogo;
            Label brandText;
            /// <summary>
            /// These are logical widths, scaled through ToPixels in Build.
            /// </summary>
            public int OpenWidth, MiniWidth;

            // 向功能列插入额外控件，可指定位置
            public void AddExtra(Control c, int index) {
                // The control's margin is zeroed, it is appended, and then it is moved to index.
                // An index outside the current range leaves it at the end.
                try {
                    if (col == null || c == null) return;
                    c.Margin = new Padding(0);
                    col.Controls.Add(c);
                    if (index >= 0 && index < col.Controls.Count) col.Controls.SetChildIndex(c, index);
                } catch { }
            }

            int sel = -1;   // 当前选中的功能项（由 Select() 设置，只着色、不切换页面）
            public bool Expanded = true;
            public NavRail(NavItem[] its, NavItem[] bots, int openW, int miniW)
            {
                items = its;
                bottom = bots == null ? new NavItem[0] : bots;
                OpenWidth = openW; MiniWidth = miniW;
                // The stored state defaults to expanded. Any stored value other than "1" starts
                // the rail collapsed.
                Expanded = UiKit.PrefGet("nav.expanded", "1") == "1";
                lf = MakeFont(LargeScreen ? 10.5f : 9.5f, false);
                Dock = DockStyle.Left;
                BackColor = RailBg;
                // The top padding keeps docked children below the brand and toggle strip, which is
                // positioned by hand in Arrange.
                Padding = new Padding(0, ToPixels(46), 0, ToPixels(8));

                Panel rEdge = new Panel(); rEdge.Dock = DockStyle.Right; rEdge.Width = 1; rEdge.BackColor = Line; Controls.Add(rEdge);   // 右边界 1px 线
                bot = new FlowLayoutPanel();
                bot.Dock = DockStyle.Bottom; bot.FlowDirection = FlowDirection.TopDown; bot.WrapContents = false; bot.BackColor = RailBg;
                bot.Height = ToPixels(58); Controls.Add(bot);
                col = new FlowLayoutPanel();
                col.Dock = DockStyle.Fill; col.FlowDirection = FlowDirection.TopDown; col.WrapContents = false; col.AutoScroll = true; col.BackColor = RailBg;
                Controls.Add(col);

                brandLogo = new PictureBox();
                // LogoBrand may return null, and the Paint handler below draws a substitute mark
                // in that case.
                try { brandLogo.Image = LogoBrand(); } catch { }
                brandLogo.SizeMode = PictureBoxSizeMode.Zoom;
                brandLogo.BackColor = Color.Transparent;
                brandLogo.Paint += delegate(object s2, PaintEventArgs e)
                {
                    // The substitute, a blue circle with a white arc and stroke, is drawn only
                    // while no image is set.
                    if (brandLogo.Image != null) return;
                    Rectangle r = new Rectangle(0, 0, brandLogo.Width - 1, brandLogo.Height - 1);
                    using (SolidBrush bb = new SolidBrush(Brand2)) e.Graphics.FillEllipse(bb, r);
                    using (Pen pn = new Pen(Color.White, Math.Max(2f, brandLogo.Width / 7f)))
                    {
                        e.Graphics.DrawArc(pn, r.X + 3, r.Y + 3, r.Width - 6, r.Height - 6, 40, 260);
                        e.Graphics.DrawLine(pn, r.X + r.Width / 2, r.Y + 5, r.X + r.Width / 2, r.Y + r.Height - 5);
                    }
                };
                Controls.Add(brandLogo);
                brandText = new Label();
                brandText.Text = "认证考试中心";
                brandText.Font = MakeFont(10f, true);
                brandText.ForeColor = Ink;
                brandText.AutoSize = false;
                brandText.TextAlign = ContentAlignment.MiddleLeft;
                brandText.BackColor = Color.Transparent;
                Controls.Add(brandText);

                tgl = new Panel();
                tgl.Cursor = Cursors.Hand;
                tgl.BackColor = Color.White;
                tgl.Tag = null;     // 切换钮不参与“选中”着色
                tgl.Paint += delegate(object s2, PaintEventArgs e)
                {
                    int box = UiKit.ToPixels(16);
                    UiKit.DrawIcon(e.Graphics, "sidebar", new Rectangle((tgl.Width - box) / 2, (tgl.Height - box) / 2, box, box), Ink2);
                };
                tgl.MouseEnter += (s2, e) => { tgl.BackColor = Color.FromArgb(240, 243, 248); tgl.Invalidate(); };
                tgl.MouseLeave += (s2, e) => { tgl.BackColor = Color.White; tgl.Invalidate(); };
                tgl.Click += (s2, e) => Toggle();
                tip = new ToolTip();
                Controls.Add(tgl);
                // Kept in front so the brand controls placed in the same strip never cover the
                // toggle.
                tgl.BringToFront();

                // Build runs last because it uses tip, tgl and the brand controls through Arrange
                // and Style.
                Build();
            }

            /// <summary>
            /// Every size change re-runs Arrange so the toggle and brand area follow the new width.
            /// </summary>
            protected override void OnResize(EventArgs e) { base.OnResize(e); Arrange(); }

            // 定位切换钮与品牌区；底部区高度固定为 0
            void Arrange()
            {
                // The bottom panel is always collapsed to zero height; bottom items are drawn as
                // rows in col instead.
                bot.Height = 0;

                // 切换钮置于顶部：展开时靠右，收起时居中
                int tsize = UiKit.ToPixels(30);
                tgl.Size = new Size(tsize, tsize);
                // At a width of 200 and 1x, the expanded toggle sits at 200-30-10 = 160. At a
                // collapsed width of 56, it sits at (56-30)/2 = 13.
                tgl.SetBounds(Expanded ? Math.Max(0, Width - tsize - UiKit.ToPixels(10)) : (Width - tsize) / 2, UiKit.ToPixels(8), tsize, tsize);

                int ls = UiKit.ToPixels(22);
                brandLogo.Visible = brandText.Visible = Expanded;
                if (Expanded)
                {
                    // 品牌区占顶部 46px，宽度以切换钮左沿为界；标题放不下时逐步缩小字号（不低于 8pt）。
                    int pad = UiKit.ToPixels(10), dx = UiKit.ToPixels(8), gr = UiKit.ToPixels(12);
                    // The brand width ends 12px short of the toggle's left edge. With the toggle
                    // at 160 and 1x, it is 160-10-8-12 = 130, and never below 60.
                    int bw = Math.Max(UiKit.ToPixels(60), tgl.Left - pad - dx - gr);
                    Font bfont = UiKit.MakeFont(UiKit.LargeScreen ? 11f : 10f, true); float bsz = UiKit.LargeScreen ? 11f : 10f;
                    Size bm = TextRenderer.MeasureText(brandText.Text, bfont);
                    int bworig = bm.Width;
                    // The title must fit within the brand width minus 30px. The font shrinks in
                    // 0.5pt steps until it fits or reaches 8pt. Each discarded font is disposed
                    // before the next one is created.
                    while (bworig > bw - UiKit.ToPixels(30) && bsz > 8f) { bsz -= 0.5f; bfont.Dispose(); bfont = UiKit.MakeFont(bsz, true); bworig = TextRenderer.MeasureText(brandText.Text, bfont).Width; }
                    // The font that the label does not keep (the old one, or the new one when they are
                    // equal and the label keeps the old) is disposed.
                    Font was = brandText.Font; brandText.Font = bfont;
                    (ReferenceEquals(brandText.Font, was) ? bfont : was).Dispose();
                    // The logo takes the width the text leaves over, clamped to 26–52px. With a
                    // brand width of 130 and a 96px title, 130-96-8 = 26.
                    int lw = Math.Min(UiKit.ToPixels(52), Math.Max(UiKit.ToPixels(26), bw - bworig - dx));
                    // The logo is 22px high and centered vertically in the 46px strip.
                    brandLogo.SetBounds(pad, (UiKit.ToPixels(46) - ls) / 2, lw, ls);
                    brandText.SetBounds(pad + lw + dx, 0, Math.Max(UiKit.ToPixels(40), bw - lw - dx), UiKit.ToPixels(46));
                    brandLogo.BringToFront(); brandText.BringToFront();
                }
                tgl.BringToFront();
            }

            // 宿主选中某功能项；随后用 Style() 着色。
            public void Select(int i) { sel = i; Style(); }

            /// <summary>
            /// Flips the state, saves it under nav.expanded and rebuilds every row at the new
            /// width.
            /// </summary>
            public void Toggle()
            {
                Expanded = !Expanded;
                UiKit.PrefSet("nav.expanded", Expanded ? "1" : "0");
                Build();
            }

            /// <summary>
            /// Bottom rows use index -1 and sel starts at -1, so neither ever counts as selected.
            /// </summary>
            public bool IsOn(int idx) { return idx >= 0 && idx == sel; }
            // 高亮项：按 Primary 标记识别
            public bool IsPrimary(int idx) { return idx >= 0 && idx < items.Length && items[idx].Primary; }

            // 只刷新各行底色（选中=蓝底 / 高亮项=浅蓝底 / 其他=白底）
            void Style()
            {
                // Only controls with a Tag are recolored. Separators have a null Tag and keep
                // their line color.
                foreach (Control ctrl in col.Controls)
                {
                    if (ctrl.Tag != null)
                    {
                        int idx = (int)ctrl.Tag;
                        // Selected rows get Brand2, primary items a light blue, and everything
                        // else white, including bottom rows.
                        ctrl.BackColor = IsOn(idx) ? Brand2 : (IsPrimary(idx) ? Color.FromArgb(238, 244, 254) : Color.White);
                        ctrl.Invalidate();
                    }
                }
                foreach (Control ctrl in bot.Controls)
                {
                    ctrl.BackColor = Color.White;
                    ctrl.Invalidate();
                }
            }

            // 完整重建（切换大小时）
            void Build()
            {
                // The old rows are copied out before Clear so they can still be disposed after
                // they leave the panel.
                SuspendLayout();
                Control[] gone = new Control[col.Controls.Count];
                col.Controls.CopyTo(gone, 0);
                col.Controls.Clear();
                bot.Controls.Clear();
                // The old rows are disposed; controls added through AddExtra belong to the host.
                foreach (Control c in gone) if (c.Tag is int) { tip.SetToolTip(c, null); c.Dispose(); }
                // The width switches between the scaled open and mini widths; the resulting resize
                // calls Arrange.
                Width = ToPixels(Expanded ? OpenWidth : MiniWidth);
                int one = TextRenderer.MeasureText("测", lf).Height;
                // The row height fits one line of the nav font plus 16px. At 1x, a 17px line gives
                // max(38, 33) = 38 expanded; LargeScreen adds 6, making 44.
                int rowH = Math.Max(ToPixels(Expanded ? 38 : 42), one + ToPixels(16));
                // 大界面行高再加一些
                rowH += UiKit.LargeScreen ? ToPixels(6) : 0;
                int pad = ToPixels(Expanded ? 8 : 6);
                col.Padding = new Padding(pad, 0, pad, 0);
                bot.Padding = new Padding(pad, ToPixels(6), pad, 0);
                // The width leaves room for both paddings, is never below 20px, and stays clear of
                // the 1px right edge.
                int cellW = Math.Max(ToPixels(20), Width - pad * 2 - 1);   // -1 避开右侧 1px 边线
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i].Divider && i > 0) {
                        Panel sep = new Panel();
                        sep.AutoSize = false;
                        sep.Size = new Size(cellW, 1);
                        sep.Margin = new Padding(0, ToPixels(4), 0, ToPixels(6));
                        sep.BackColor = Line;
                        col.Controls.Add(sep);
                    }
                    // Each item becomes its own row with index i, so the row indexes line up with
                    // items for Select and IsPrimary.
                    AddRow(col, new NavItem[] { items[i] }, cellW, rowH, false, i);
                }
                // Bottom items follow a separator in the same column and get index -1, which keeps
                // them out of selection and highlighting.
                if (bottom.Length > 0) {
                    Panel sep = new Panel();
                    sep.AutoSize = false;
                    sep.Size = new Size(cellW, 1);    // 分割线
                    sep.Margin = new Padding(0, ToPixels(4), 0, ToPixels(6));
                    sep.BackColor = Line;
                    sep.Tag = null;
                    col.Controls.Add(sep);
                    AddRow(col, bottom, cellW, rowH, true, 0);
                }
                tip.SetToolTip(tgl, Expanded ? "收起侧边栏" : "打开侧边栏");
                // Arrange and Style run after the rows exist, so the first layout and coloring
                // already include them.
                Arrange();
                Style();
                ResumeLayout();
            }

            void AddRow(FlowLayoutPanel host, NavItem[] arr, int cellW, int rowH, bool isBottom, int baseIdx)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    NavItem it = arr[i];
                    int idx = isBottom ? -1 : baseIdx + i;   // 底部项不进功能索引
                    Panel row = new Panel();
                    row.AutoSize = false;
                    row.Size = new Size(cellW, rowH);
                    row.Margin = new Padding(0, 0, 0, ToPixels(2));
                    row.Cursor = Cursors.Hand;
                    row.BackColor = Color.White;
                    // Style reads this integer index for coloring, and Build uses it to decide
                    // which controls to dispose.
                    row.Tag = idx;
                    // Expanded and sel are read at paint time, so a repaint reflects the current
                    // state. The 18px icon sits 10px in when expanded, with the text from 36px
                    // ending in an ellipsis. When collapsed, the icon is centered and no text is
                    // drawn.
                    row.Paint += delegate(object s2, PaintEventArgs e) {
                        bool on2 = IsOn(idx);
                        Color cIcon = on2 ? Color.White : (IsPrimary(idx) ? Brand2 : Ink2);
                        int box = ToPixels(18);
                        int bx = Expanded ? ToPixels(10) : (row.Width - box) / 2;
                        DrawIcon(e.Graphics, it.Icon, new Rectangle(bx, (row.Height - box) / 2, box, box), cIcon);
                        if (Expanded)
                        {
                            Rectangle rc = new Rectangle(ToPixels(36), 0, row.Width - ToPixels(42), row.Height);
                            TextRenderer.DrawText(e.Graphics, it.Label, lf, rc, cIcon, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        }
                    };
                    // Selection is updated before the item's handler runs, so the handler sees the
                    // new state. A stateful bottom row sets sel to -1, which clears any selection.
                    EventHandler onClick = delegate(object s2, EventArgs e) { if (it.Stateful) { sel = idx; Style(); } if (it.OnClick != null) it.OnClick(s2, e); };
                    // The hover tint applies only to rows that are not selected. Leaving calls
                    // Style, which restores every row's color.
                    EventHandler onHover = delegate(object s2, EventArgs e) { if (!IsOn(idx)) { row.BackColor = Color.FromArgb(244, 247, 252); row.Invalidate(); } };
                    EventHandler onLeave = delegate(object s2, EventArgs e) { Style(); };
                    row.Click += onClick;
                    row.MouseEnter += onHover;
                    row.MouseLeave += onLeave;
                    // Tooltips are attached only in collapsed mode, where the label text is
                    // hidden.
                    if (!Expanded) tip.SetToolTip(row, it.Label);
                    host.Controls.Add(row);
                }
            }
        }
    }
}
