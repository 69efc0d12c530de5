/*
 * Tests UiKit, UiHelp and Shot directly: DPI scaling, the navigation rail and title bar, ui.ini
 * preferences and the server address file, the HTTP Api call, the JSON helpers, port owner lookup,
 * unpacking the server zip, and screenshots. Tests that build controls run on the shared UI thread
 * through H.OnUi and reset UiKit's static DPI state in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SkillExam.Tests
{
    public class UiKitTests
    {
        [Fact]
        public void ForcedDpiScalesPixelsFontsAndLayouts()
        {
            H.OnUi(() =>
            {
                try
                {
                    // 144 dpi against a 96 base gives 1.5, so 42 px becomes 63 and a 10 pt font
                    // becomes 15.
                    UiKit.ForceDpi = 144;
                    UiKit.InitDpi(new Form());
                    Assert.Equal(1.5f, UiKit.ScaleFactor);
                    Assert.Equal(63, UiKit.ToPixels(42));
                    Assert.Equal(15f, UiKit.MakeFont(10f, false).Size);

                    Panel root = new Panel();
                    Label plain = new Label(), kept = new Label { Tag = "keep" };
                    plain.SetBounds(10, 20, 100, 30); kept.SetBounds(10, 20, 100, 30);
                    root.Controls.Add(plain); root.Controls.Add(kept);
                    // Adapt multiplies each child's bounds by the factor, so (10, 20, 100, 30)
                    // becomes (15, 30, 150, 45). A control tagged keep is left as it is.
                    UiHelp.Adapt(root, UiKit.ScaleFactor);
                    Assert.Equal(new Rectangle(15, 30, 150, 45), plain.Bounds);
                    Assert.Equal(new Rectangle(10, 20, 100, 30), kept.Bounds);
                }
                finally { UiKit.ForceDpi = 0; UiKit.ScaleFactor = 1f; }
            });
        }

        [Fact]
        public void NavRailSelectsTogglesAndRemembersItsState()
        {
            H.OnUi(() =>
            {
                // The rail reads nav.expanded from ui.ini, so the stored state is set first to
                // make it start expanded at 200 scaled.
                UiKit.PrefSet("nav.expanded", "1");
                UiKit.NavItem[] items = { new UiKit.NavItem("监考", "board", false, true, null), new UiKit.NavItem("刷新", "refresh", false, false, null) };
                UiKit.NavItem[] bottom = { new UiKit.NavItem("设置", "setup", false, false, null) };
                UiKit.NavRail rail = new UiKit.NavRail(items, bottom, 200, 56);
                Assert.Equal(UiKit.ToPixels(200), rail.Width);
                // Rows are the controls tagged with an int: two items and one bottom item.
                Control[] rows = H.All(rail).Where(c => c.Tag is int).ToArray();
                Assert.Equal(3, rows.Length);
                // Clicking the second item leaves it off; clicking the first turns it on.
                H.Click(rows[1]);
                Assert.False(rail.IsOn(1));
                H.Click(rows[0]);
                Assert.True(rail.IsOn(0));

                // Toggle collapses the rail to 56 scaled and stores 0, so a new rail then starts
                // collapsed.
                rail.Toggle();
                Assert.Equal(UiKit.ToPixels(56), rail.Width);
                Assert.Equal("0", UiKit.PrefGet("nav.expanded", "1"));
                Assert.False(new UiKit.NavRail(items, bottom, 200, 56).Expanded);

                int brand = 0;
                Label sub;
                // Clicking the brand label runs the callback exactly once.
                Panel bar = UiKit.TitleBar("考试中心", "讲师", "v1", out sub, delegate { brand++; });
                H.Click(H.Find<Label>(bar, "考试中心"));
                Assert.Equal(1, brand);
            });
        }

        [Fact]
        public void PreferencesKeepOneLinePerKey()
        {
            // A value containing = reads back whole. Setting the key again replaces its line
            // rather than adding one, and a missing key gives the default.
            UiKit.PrefSet("test.url", "a=b");
            Assert.Equal("a=b", UiKit.PrefGet("test.url", null));
            UiKit.PrefSet("test.url", "c");
            string ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CALTELIO-SkillExam", "ui.ini");
            Assert.Single(File.ReadAllLines(ini), l => l.StartsWith("test.url="));
            Assert.Equal("c", UiKit.PrefGet("test.url", null));
            Assert.Equal("def", UiKit.PrefGet("test.none", "def"));
        }

        [Fact]
        public void ServerAddressIsRememberedAndAnEmptyFileIsAbsent()
        {
            UiKit.ConfWrite("http://127.0.0.1:8080");
            Assert.Equal("http://127.0.0.1:8080", UiKit.ConfRead());
            // A whitespace-only server.txt in ConfDir counts as absent, so ConfRead falls back to
            // the server.txt beside the program.
            File.WriteAllText(Path.Combine(UiKit.ConfDir(), "server.txt"), "  ");
            File.WriteAllText(Path.Combine(Common.ExeDir(), "server.txt"), "http://127.0.0.1:9090");
            Assert.Equal("http://127.0.0.1:9090", UiKit.ConfRead());
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released again before returning.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void ApiSendsTheInternalKeyAndReturnsBodies()
        {
            string server = Path.Combine(Common.ExeDir(), "app", "server");
            Directory.CreateDirectory(server);
            // Api reads internal_key from app/server/config.json under the program folder.
            File.WriteAllText(Path.Combine(server, "config.json"), "{\"internal_key\": \"k-42\"}");
            int port = FreePort();
            HttpListener l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            List<string> got = new List<string>();
            Thread t = new Thread(() =>
            {
                // Answers two requests: first a 200 with one body, then a 500 with an error body.
                for (int i = 0; i < 2; i++)
                {
                    HttpListenerContext c = l.GetContext();
                    got.Add(c.Request.Headers["X-Internal-Key"] + " " + new StreamReader(c.Request.InputStream).ReadToEnd());
                    c.Response.StatusCode = i == 0 ? 200 : 500;
                    byte[] b = Encoding.UTF8.GetBytes(i == 0 ? "{\"ok\":true}" : "{\"error\":\"busy\"}");
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            });
            t.Start();
            string url = "http://127.0.0.1:" + port + "/api/x";
            Assert.Equal("{\"ok\":true}", UiKit.Api(url, "POST", "{\"n\":1}"));
            // Api returns the body for a 500 as well.
            Assert.Equal("{\"error\":\"busy\"}", UiKit.Api(url, "GET", null));
            t.Join();
            l.Stop();
            // Both requests carried the key header, and the GET had an empty body.
            Assert.Equal(new[] { "k-42 {\"n\":1}", "k-42 " }, got);
            // With the listener stopped, the failed request yields null.
            Assert.Null(UiKit.Api(url, "GET", null));
        }

        [Fact]
        public void JsonHelpersReadValuesAndObjects()
        {
            Assert.Equal("a\"b\n中", UiKit.JsonRaw("{\"s\": \"a\\\"b\\n\\u4e2d\", \"x\": 1}", "s"));
            Assert.Equal("8080", UiKit.JsonRaw("{\"port\": 8080}", "port"));
            Assert.Equal("5", UiKit.JsonRaw("{\"n\":5 ,\"m\":6}", "n"));
            // JsonBool accepts True but not 1.
            Assert.True(UiKit.JsonBool("{\"ok\": True}", "ok"));
            Assert.False(UiKit.JsonBool("{\"ok\": 1}", "ok"));
            // JsonObjects returns only the objects of the named array. It skips braces inside
            // strings and keeps nested objects whole.
            string[] objs = UiKit.JsonObjects("{\"list\": [{\"a\": \"}\"}, {\"b\": {\"c\": 1}}], \"z\": [{}]}", "list");
            Assert.Equal(new[] { "{\"a\": \"}\"}", "{\"b\": {\"c\": 1}}" }, objs);
        }

        [Fact]
        public void PortOwnerIsFoundByPort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // While the listener holds the port, its owner is this process. ImageName gives that
            // process's file name, and an unused port gives 0.
            int pid = UiKit.PortPid(port);
            l.Stop();
            Assert.Equal(Process.GetCurrentProcess().Id, pid);
            Assert.Equal(Path.GetFileName(Application.ExecutablePath), UiKit.ImageName(pid));
            Assert.Equal(0, UiKit.PortPid(FreePort()));
        }

        [Fact]
        public void FilesUnpackKeepConfigAndGetPythonPath()
        {
            string d = H.TempDir(), server = Path.Combine(d, "app", "server");
            Directory.CreateDirectory(Path.Combine(server, "python"));
            File.WriteAllText(Path.Combine(server, "config.json"), "old");
            MemoryStream ms = new MemoryStream();
            using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (string n in new[] { "server/config.json", "server/main.py" })
                    using (StreamWriter w = new StreamWriter(z.CreateEntry(n).Open())) w.Write("new");
                z.CreateEntry("server/data/");
            }
            List<string> steps = new List<string>();
            using (ZipArchive z = new ZipArchive(new MemoryStream(ms.ToArray())))
                UiKit.UnzipFiles(z, Path.Combine(d, "app"), (done, total) => steps.Add(done + "/" + total));
            // The existing config.json is kept, the other files are written, and the folder entry
            // is created. Progress is reported once, as 1/3.
            Assert.Equal("old", File.ReadAllText(Path.Combine(server, "config.json")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(server, "main.py")));
            Assert.True(Directory.Exists(Path.Combine(server, "data")));
            Assert.Equal(new[] { "1/3" }, steps);

            string pth = Path.Combine(server, "python", "python311._pth");
            File.WriteAllText(pth, "python311.zip\r\n.");
            // Called twice, EnsurePythonPath adds the .. line only once and leaves the file ending
            // with a line break.
            UiKit.EnsurePythonPath(d);
            UiKit.EnsurePythonPath(d);
            Assert.Equal("python311.zip\r\n.\r\n..\r\n", File.ReadAllText(pth));

            // FileReady is false both for a missing file and for an empty one.
            Assert.True(UiKit.FileReady(pth));
            Assert.False(UiKit.FileReady(Path.Combine(d, "missing")));
            File.WriteAllText(Path.Combine(d, "empty"), "");
            Assert.False(UiKit.FileReady(Path.Combine(d, "empty")));
        }

        [Fact]
        public void CaptureWritesPngOrError()
        {
            string d = H.TempDir();
            Directory.CreateDirectory(d);
            H.OnUi(() =>
            {
                Form f = new Form { FormBorderStyle = FormBorderStyle.None, ClientSize = new Size(200, 100) };
                f.Show();
                // CaptureTo writes the image plus a size file holding the client size.
                Shot.CaptureTo(f, Path.Combine(d, "ok.png"));
                f.ClientSize = new Size(30, 30);
                // At 30 x 30, Capture writes only an error file.
                Shot.Capture(f, Path.Combine(d, "small.png"));
            });
            Assert.True(File.Exists(Path.Combine(d, "ok.png")));
            Assert.Equal("200x100", File.ReadAllText(Path.Combine(d, "ok.png.size.txt")));
            Assert.StartsWith("client too small", File.ReadAllText(Path.Combine(d, "small.png.err.txt")));
            Assert.False(File.Exists(Path.Combine(d, "small.png")));
        }
    }
}
