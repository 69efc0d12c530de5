/*
 * Runs Setup.exe silently with different switches, drives the SetupForm wizard and UninstForm on
 * the shared UI thread, and then checks files, desktop shortcuts and the per-component uninstall
 * keys under HKLM. Each test uses a fresh temp folder. Most first delete both uninstall keys, so
 * that Entry reflects only their own run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SkillExam.Tests
{
    public class InstallTests
    {
        static void ClearEntries()
        {
            // Passing false means a missing key is not an error. Each component has its own key:
            // the base name plus a suffix.
            Registry.LocalMachine.DeleteSubKeyTree(H.Key + " - 讲师端", false);
            Registry.LocalMachine.DeleteSubKeyTree(H.Key + " - 学员端", false);
        }

        static string Entry(string suffix)
        {
            // Null when the component's key is absent; otherwise the folder it was installed to.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(H.Key + suffix))
                return k == null ? null : (string)k.GetValue("InstallLocation");
        }

        [Fact]
        public void SilentInstallLaysOutBothComponents()
        {
            ClearEntries();
            // With no component switch both components are installed, each in its own subfolder of
            // the /d= folder.
            string d = H.TempDir(), t = Path.Combine(d, "讲师端"), s = Path.Combine(d, "学员端");
            Assert.Equal(0, H.Setup("/silent /d=" + d));

            foreach (string f in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "卸载.exe", "卸载.lnk" })
            {
                Assert.True(File.Exists(Path.Combine(t, f)), f);
                Assert.True(File.Exists(Path.Combine(s, f)), f);
            }
            Assert.True(File.Exists(Path.Combine(t, "讲师服务端.exe")));
            Assert.True(File.Exists(Path.Combine(s, "学员端.exe")));
            Assert.Contains("\"internal_key\"", File.ReadAllText(Path.Combine(t, "app", "server", "config.json")));
            Assert.Contains("..", File.ReadAllLines(Path.Combine(t, "app", "server", "python", "python311._pth")));
            // lnkinfo, found on PATH, reads back the local path stored in the desktop shortcut.
            Assert.Contains("Local path\t\t\t: " + Path.Combine(t, "讲师服务端.exe"), H.Run("lnkinfo", "\"" + Path.Combine(H.Desk, "讲师服务端.lnk") + "\""));
            Assert.Equal(t, Entry(" - 讲师端"));
            Assert.Equal(s, Entry(" - 学员端"));
            // The silent run leaves a log in the temp folder whose last line reports that the
            // install completed.
            Assert.EndsWith("安装完成", File.ReadAllText(Path.Combine(Path.GetTempPath(), "caltelio-setup-silent.log")).Trim());
        }

        [Fact]
        public void SilentInstallTakesOneComponentAndFailsOnAFile()
        {
            ClearEntries();
            string d = H.TempDir();
            // Uses the short switch /s, one component, and /d with the folder given as the next
            // argument.
            Assert.Equal(0, H.Setup("/s /student /d " + d));
            Assert.True(File.Exists(Path.Combine(d, "学员端", "学员端.exe")));
            Assert.False(File.Exists(Path.Combine(d, "讲师端", "讲师服务端.exe")));
            Assert.Null(Entry(" - 讲师端"));

            string file = Path.Combine(d, "a-file");
            File.WriteAllText(file, "x");
            // A destination below a plain file cannot be created, so Setup exits with 1.
            Assert.Equal(1, H.Setup("/silent /d=" + Path.Combine(file, "sub")));
        }

        [Fact]
        public void SilentInstallAgainKeepsTheServerConfig()
        {
            string d = H.TempDir(), app = Path.Combine(d, "讲师端", "app");
            Assert.Equal(0, H.Setup("/silent /teacher /d=" + d));
            string cfg = Path.Combine(app, "server", "config.json");
            File.WriteAllText(cfg, "{\"internal_key\": \"changed\"}");
            Assert.Equal(0, H.Setup("/silent /teacher /d=" + d));

            // The edited config.json survives the reinstall, app holds nothing but server, and the
            // .. line is not appended a second time.
            Assert.Equal("{\"internal_key\": \"changed\"}", File.ReadAllText(cfg));
            Assert.Equal(new[] { "server" }, Directory.GetFileSystemEntries(app).Select(Path.GetFileName));
            Assert.Single(File.ReadAllLines(Path.Combine(app, "server", "python", "python311._pth")), l => l.Trim() == "..");
        }

        [Fact]
        public void WizardInstallsTheTickedComponentAndLaunchesIt()
        {
            ClearEntries();
            // file is only a unique path; it is written as a plain file next, to give a
            // destination that cannot be created.
            string d = H.TempDir(), file = H.TempDir();
            File.WriteAllText(file, "x");
            H.OnUi(() =>
            {
                SetupForm f = new SetupForm();
                f.Show();
                // Pumps for 300 ms so the form lays out before its controls are looked up.
                H.Pump(() => false, 300);
                Button next = H.Find<Button>(f, "下一步");
                // Moves past the first page. On the license page the next button stays disabled
                // until the checkbox is ticked.
                next.PerformClick();
                Assert.False(next.Enabled);
                H.Find<CheckBox>(f, "我接受上述许可协议").Checked = true;
                Assert.True(next.Enabled);
                next.PerformClick();
                // The path box is found by its default text and set to the test folder.
                H.Find<TextBox>(f, @"C:\CALTELIO-SkillExam").Text = d;
                next.PerformClick();

                CheckBox teacher = H.Find<CheckBox>(f, "讲师服务端（装在服务器机上）");
                teacher.Checked = false;
                H.Find<CheckBox>(f, "学员端（装在考生机上）").Checked = false;
                // "请至少选择一个组件。" is answered as a user would close it.
                System.Windows.Forms.Timer box = new System.Windows.Forms.Timer { Interval = 300 };
                // The list is copied first because closing forms changes Application.OpenForms.
                // Every 300 ms, any window other than the wizard is closed.
                box.Tick += delegate { foreach (Form o in Application.OpenForms.Cast<Form>().ToArray()) if (o != f) o.Close(); };
                box.Start(); next.PerformClick();
                // With nothing ticked, the wizard stays on the component page, whose button reads
                // 安装, and creates nothing.
                Assert.Equal("安装", next.Text);
                Assert.False(Directory.Exists(d));

                // A folder under a file: the failed install ("安装失败" is closed by the timer)
                // goes back to this page.
                H.Find<Button>(f, "上一步").PerformClick();
                // Find matches the current Text, so the path box is now found by the folder it
                // holds.
                H.Find<TextBox>(f, d).Text = Path.Combine(file, "sub");
                next.PerformClick();
                H.Find<CheckBox>(f, "学员端（装在考生机上）").Checked = true;
                next.PerformClick();
                // After the failed install the wizard returns to the component page, and its
                // button reads 安装 again.
                Assert.True(H.Pump(() => next.Text == "安装", 60000));
                box.Stop();
                H.Find<Button>(f, "上一步").PerformClick();
                H.Find<TextBox>(f, Path.Combine(file, "sub")).Text = d;
                // The first click leaves the path page; the second starts the install with only
                // 学员端 ticked.
                next.PerformClick();
                next.PerformClick();
                // Cancel does not close the window while the install runs.
                H.Find<Button>(f, "取消").PerformClick();
                Assert.False(f.IsDisposed);
                Assert.True(H.Pump(() => next.Text == "完成", 60000));
                next.PerformClick();
            });
            Assert.True(File.Exists(Path.Combine(d, "学员端", "学员端.exe")));
            Assert.True(File.Exists(Path.Combine(d, "学员端", "卸载.exe")));
            Assert.False(File.Exists(Path.Combine(d, "讲师端", "讲师服务端.exe")));
            Assert.Equal(Path.Combine(d, "学员端"), Entry(" - 学员端"));
            Assert.Null(Entry(" - 讲师端"));
            // 立即启动 is ticked by default: the installed 学员端.exe is running.
            Assert.True(H.Pump(() => H.Run("taskkill", "/IM \"学员端.exe\" /F").StartsWith("SUCCESS"), 20000));
        }

        [Fact]
        public void WizardSidebarTextFitsAtScaledDpi()
        {
            H.OnUi(() =>
            {
                try
                {
                    // The forced DPI is set before the form is built so its layout uses that
                    // scale. The finally block resets it so later tests run at scale 1.
                    UiKit.ForceDpi = 120;
                    SetupForm f = new SetupForm();
                    f.Show();
                    H.Pump(() => false, 300);
                    Panel side = f.Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Left);
                    // A meta text long enough to wrap in any font, laid out again by a resize.
                    side.Controls.OfType<Label>().Single(l => l.Text.StartsWith("竞赛时间")).Text = string.Concat(Enumerable.Repeat("竞赛地点 青禾区蓝领百川职业技能培训学校 ", 6));
                    f.Height += 20;
                    H.Pump(() => false, 100);
                    // Each label's wrapped text, with \n measured as \r\n, must be no taller than
                    // the label.
                    foreach (Label l in side.Controls.OfType<Label>())
                        Assert.True(TextRenderer.MeasureText(l.Text.Replace("\n", "\r\n"), l.Font, new System.Drawing.Size(l.Width, 0),
                            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height <= l.Height, l.Text);
                    f.Close();
                }
                finally { UiKit.ForceDpi = 0; UiKit.ScaleFactor = 1f; }
            });
        }

        [Fact]
        public void ScreenshotModesWriteTheirFiles()
        {
            string d = H.TempDir();
            // /shotall= writes six wizard pages, each with a size file holding width x height.
            Assert.Equal(0, H.Setup("/shotall=" + d));
            for (int i = 1; i <= 6; i++)
            {
                Assert.True(File.Exists(Path.Combine(d, "wiz-" + i + ".png")), "wiz-" + i);
                Assert.Matches("^[0-9]+x[0-9]+$", File.ReadAllText(Path.Combine(d, "wiz-" + i + ".png.size.txt")));
            }

            string shot = Path.Combine(d, "un.png");
            // /uninstall with /shot and /pct writes one image and a bounds file with a close=
            // entry. Setup.exe must still be in place afterwards.
            Assert.Equal(0, H.Setup("/uninstall /shot=" + shot + " /pct=80"));
            Assert.True(File.Exists(shot));
            Assert.Contains("close=", File.ReadAllText(shot + ".bounds.txt"));
            Assert.True(File.Exists(Path.Combine(H.Bin, "Setup.exe")));
        }

        [Fact]
        public void UninstallerRemovesOneComponent()
        {
            ClearEntries();
            string d = H.TempDir(), t = Path.Combine(d, "讲师端"), s = Path.Combine(d, "学员端");
            // Installs both components. The 学员端 copy is then started under mono and given 1.5 s to
            // run.
            Assert.Equal(0, H.Setup("/silent /d=" + d));
            using (Process student = H.Start(Path.Combine(s, "学员端.exe"), ""))
            {
                Thread.Sleep(1500);
                // UninstForm takes the teacher copy when its own folder is not 学员端, as here.
                H.OnUi(() =>
                {
                    UninstForm u = new UninstForm(t);
                    u.Show();
                    H.Pump(() => false, 300);
                    // Closing the form during the uninstall does not dispose it. The test then
                    // waits up to 60 s for CloseBtn to become enabled.
                    u.Close();
                    Assert.False(u.IsDisposed);
                    Assert.True(H.Pump(() => u.CloseBtn.Enabled, 60000));
                    u.CloseBtn.PerformClick();
                });
                // The started 学员端.exe must have exited within 5 s of the uninstall ending.
                Assert.True(student.WaitForExit(5000));
            }
            // No files may remain under 讲师端, though the folder itself may still linger here.
            Assert.Empty(Directory.Exists(t) ? Directory.GetFiles(t, "*", SearchOption.AllDirectories) : new string[0]);
            Assert.False(File.Exists(Path.Combine(H.Desk, "讲师服务端.lnk")));
            Assert.Null(Entry(" - 讲师端"));
            Assert.True(File.Exists(Path.Combine(s, "学员端.exe")));
            Assert.True(File.Exists(Path.Combine(H.Desk, "学员端.lnk")));
            Assert.Equal(s, Entry(" - 学员端"));
            // The 讲师端 folder must be gone within 10 s after the form closes.
            Assert.True(H.Pump(() => !Directory.Exists(t), 10000));
        }
    }
}
