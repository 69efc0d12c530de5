/*
 * Installs the teacher side, the student side or both without showing any window, and logs each
 * step to a file. Run creates the folders and closes programs running from the install folder. It
 * then unpacks an optional embedded zip payload under the teacher folder and copies embedded
 * resources into each chosen folder. Every written file is checked before shortcuts and uninstall
 * registry entries are made. A missing or locked file returns 2, any other exception returns 1,
 * and shortcut or registry failures are only logged.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace SkillExam
{
    // 静默安装：不弹任何窗口，按参数装讲师端/学员端。
    public static class SilentInstaller
    {
        /// <summary>
        /// Each side appends its own suffix to this key, so teacher and student get separate
        /// uninstall entries that can be removed on their own.
        /// </summary>
        const string UninstKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\LLBC技能竞赛考试系统";

        /// <summary>
        /// Returns null instead of throwing when the lookup fails, so a null check can test whether
        /// a resource exists.
        /// </summary>
        static Stream Res(string name)
        {
            try { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }
            catch { return null; }
        }
        /// <summary>
        /// A missing resource is an error here, unlike in Res, and it aborts the whole install
        /// through Run's outer catch.
        /// </summary>
        static void WriteRes(string name, string path)
        {
            using (Stream s = Res(name))
            {
                if (s == null) throw new Exception("安装包内缺少资源：" + name);
                using (FileStream o = File.Create(path)) { byte[] b = new byte[81920]; int n; while ((n = s.Read(b, 0, b.Length)) > 0) o.Write(b, 0, n); }
            }
        }
        /// <summary>
        /// Points both the icon and the uninstall command at 卸载.exe in the given folder. The
        /// command is quoted so that paths with spaces still work. Writing to HKLM can fail without
        /// administrator rights, so Run treats a failure here as non-fatal.
        /// </summary>
        static void RegOne(string key, string cdir, string suffix, Action<string> log)
        {
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(key))
            {
                rk.SetValue("DisplayName", "蓝领百川技能竞赛考试系统" + suffix + "（离线局域网版）");
                rk.SetValue("DisplayVersion", AppVer.Version);
                rk.SetValue("Publisher", "佛山市南海区蓝领百川职业技能培训学校");
                rk.SetValue("InstallLocation", cdir);
                rk.SetValue("DisplayIcon", Path.Combine(cdir, "卸载.exe") + ",0");
                rk.SetValue("UninstallString", "\"" + Path.Combine(cdir, "卸载.exe") + "\"");
                // With NoModify and NoRepair set to 1, the entry offers only uninstall.
                rk.SetValue("NoModify", 1, RegistryValueKind.DWord);
                rk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            log("卸载登记：" + suffix + " ✓");
        }

        // teacher/student：本次是否装讲师端/学员端
        public static int Run(string dir, bool teacher, bool student, string logPath)
        {
            StringBuilder sb = new StringBuilder();
            // Each call rewrites the whole log file with everything logged so far, so the file
            // stays complete up to the last step even if the process ends abruptly. Write failures
            // are ignored so logging never stops the install.
            Action<string> log = delegate (string s) { sb.Append(DateTime.Now.ToString("HH:mm:ss") + " " + s + "\r\n"); try { File.WriteAllText(logPath, sb.ToString(), Encoding.UTF8); } catch { } };

            try
            {
                Directory.CreateDirectory(dir);
                string tdir = Path.Combine(dir, "讲师端"), cdir = Path.Combine(dir, "学员端");
                if (teacher) Directory.CreateDirectory(tdir);
                if (student) Directory.CreateDirectory(cdir);
                log("蓝领百川技能竞赛考试系统 版本 " + AppVer.Version);
                log("安装位置：" + dir);

                // 写入前先关掉安装目录里正在运行的程序，避免文件被占用导致静默安装失败
                UiKit.CloseRunningApps(dir);
                log("已关闭安装目录内正在运行的程序（避免文件被占用导致静默失败）");

                // The offline payload is placed only under the teacher folder's app directory.
                string appDir = Path.Combine(tdir, "app");
                if (Res("payload") != null)
                {
                    Directory.CreateDirectory(appDir);
                    log("解出离线包…");
                    using (Stream s = Res("payload"))
                    using (ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read)) UiKit.UnzipFiles(z, appDir);
                    string[] sub = Directory.GetDirectories(appDir);
                    // Flattens a zip whose content sits inside one wrapper folder. If app holds
                    // exactly one subfolder and no files, and that subfolder is not server, its
                    // entries move up one level. For example, app\pkg\server becomes app\server,
                    // while a lone app\server is left as it is.
                    if (sub.Length == 1 && Directory.GetFiles(appDir).Length == 0
                        && !string.Equals(Path.GetFileName(sub[0]), "server", StringComparison.OrdinalIgnoreCase))
                    {
                        string flat = sub[0];
                        foreach (string p in Directory.GetFileSystemEntries(flat))
                        {
                            string tgt = Path.Combine(appDir, Path.GetFileName(p));
                            if (Directory.Exists(p)) Directory.Move(p, tgt); else File.Move(p, tgt);
                        }
                        try { Directory.Delete(flat, true); } catch { }
                    }
                    try { UiKit.EnsurePythonPath(tdir); } catch { }
                }

                log("装运行库与程序本体…");
                // Both flags give both folders, teacher alone gives the teacher folder, and the
                // remaining case gives the student folder. Each chosen folder receives the same
                // WebView2 runtime files and its own uninstaller.
                string[] targets = teacher && student ? new string[] { tdir, cdir }
                                 : (teacher ? new string[] { tdir } : new string[] { cdir });
                foreach (string td in targets)
                {
                    Directory.CreateDirectory(td);
                    WriteRes("core", Path.Combine(td, "Microsoft.Web.WebView2.Core.dll"));
                    WriteRes("winforms", Path.Combine(td, "Microsoft.Web.WebView2.WinForms.dll"));
                    WriteRes("loader", Path.Combine(td, "WebView2Loader.dll"));
                    WriteRes("uninstall", Path.Combine(td, "卸载.exe"));
                }
                // A side's executable is written only if its resource exists. A missing one is not
                // reported here; the check below catches it.
                if (teacher && Res("teacher") != null) { WriteRes("teacher", Path.Combine(tdir, "讲师服务端.exe")); log("讲师端\\讲师服务端.exe ✓"); }
                if (student && Res("student") != null) { WriteRes("student", Path.Combine(cdir, "学员端.exe")); log("学员端\\学员端.exe ✓"); }

                // 写入校验：逐文件确认已落盘且大小正常（防止写到一半被占用/杀软隔离却仍报「安装完成」）
                int verified = 0;
                foreach (string td in targets)
                {
                    // Four shared files plus one side-specific executable, with null for the side
                    // that does not belong to this folder. Installing both sides therefore checks
                    // ten files, and one side checks five.
                    string[] need = new string[] {
                        "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "卸载.exe",
                        td == tdir ? "讲师服务端.exe" : null,
                        td == cdir ? "学员端.exe" : null };
                    foreach (string cn in need)
                    {
                        if (cn == null) continue;
                        // Stops at the first bad file and returns 2, which is distinct from the 1
                        // returned for exceptions. Shortcuts and registry entries are then never
                        // created.
                        if (!UiKit.FileReady(Path.Combine(td, cn))) { log("✗ 写入校验失败（缺失或被占用）：" + td + "\\" + cn); return 2; }
                        verified++;
                    }
                }
                log("程序文件校验 ✓（" + verified + " 项均未被占用、大小正常）");

                try
                {
                    // Shortcut errors are caught together and only logged, so they cannot fail an
                    // install whose files are already verified.
                    string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    string menuRoot = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                    if (teacher)
                    {
                        string sm = Path.Combine(menuRoot, "蓝领百川技能竞赛考试系统 - 讲师端");
                        Directory.CreateDirectory(sm);
                        Common.Shortcut(Path.Combine(desk, "讲师服务端.lnk"), Path.Combine(tdir, "讲师服务端.exe"), null, tdir, "蓝领百川技能竞赛考试系统 · 讲师服务端", Path.Combine(tdir, "讲师服务端.exe"));
                        Common.Shortcut(Path.Combine(sm, "讲师服务端.lnk"), Path.Combine(tdir, "讲师服务端.exe"), null, tdir, "蓝领百川技能竞赛考试系统 · 讲师服务端", Path.Combine(tdir, "讲师服务端.exe"));
                        // 各自目录内也留一个「卸载.lnk」：用户在装目录里就能直接卸载
                        Common.Shortcut(Path.Combine(tdir, "卸载.lnk"), Path.Combine(tdir, "卸载.exe"), null, tdir, "卸载 蓝领百川技能竞赛考试系统 - 讲师端", Path.Combine(tdir, "卸载.exe"));
                        Common.Shortcut(Path.Combine(sm, "卸载.lnk"), Path.Combine(tdir, "卸载.exe"), null, tdir, "卸载 蓝领百川技能竞赛考试系统 - 讲师端", Path.Combine(tdir, "卸载.exe"));
                    }
                    if (student)
                    {
                        string sm = Path.Combine(menuRoot, "蓝领百川技能竞赛考试系统 - 学员端");
                        Directory.CreateDirectory(sm);
                        Common.Shortcut(Path.Combine(desk, "学员端.lnk"), Path.Combine(cdir, "学员端.exe"), null, cdir, "蓝领百川技能竞赛考试系统 · 学员端（考生答题）", Path.Combine(cdir, "学员端.exe"));
                        Common.Shortcut(Path.Combine(sm, "学员端.lnk"), Path.Combine(cdir, "学员端.exe"), null, cdir, "蓝领百川技能竞赛考试系统 · 学员端（考生答题）", Path.Combine(cdir, "学员端.exe"));
                        Common.Shortcut(Path.Combine(cdir, "卸载.lnk"), Path.Combine(cdir, "卸载.exe"), null, cdir, "卸载 蓝领百川技能竞赛考试系统 - 学员端", Path.Combine(cdir, "卸载.exe"));
                        Common.Shortcut(Path.Combine(sm, "卸载.lnk"), Path.Combine(cdir, "卸载.exe"), null, cdir, "卸载 蓝领百川技能竞赛考试系统 - 学员端", Path.Combine(cdir, "卸载.exe"));
                    }
                    log("快捷方式 ✓（桌面 + 开始菜单 + 各自目录内卸载）");
                }
                catch (Exception ex) { log("快捷方式跳过：" + ex.Message); }
                try
                {
                    // A throw here, for example from missing administrator rights, only logs a
                    // line; the install still returns 0.
                    if (teacher) RegOne(UninstKey + " - 讲师端", tdir, " - 讲师端", log);
                    if (student) RegOne(UninstKey + " - 学员端", cdir, " - 学员端", log);
                    log("卸载登记 ✓（控制面板/设置里可见，版本 " + AppVer.Version + "）");
                }
                catch (Exception ex) { log("卸载登记跳过（需要管理员）：" + ex.Message); }

                log("安装完成");
                return 0;
            }
            catch (Exception e) { log("安装失败：" + e.Message); return 1; }
        }
    }
}
