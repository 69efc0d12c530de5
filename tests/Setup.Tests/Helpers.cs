/*
 * Runs Setup.exe and other tools as child processes, finds and clicks controls by their text, and
 * runs all Windows Forms work on one long-lived STA thread fed by a queue. OnUi blocks its caller
 * until the action has run and rethrows any exception from it. Pump keeps that thread's messages
 * flowing while a test waits for a condition.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkillExam.Tests
{
    // Runs the built Setup.exe and drives its windows the way a user does, with stubs/ first on PATH.
    static class H
    {
        public const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\LLBC技能竞赛考试系统";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        static H()
        {
            // This is five levels up from the test output folder. Because it comes first on PATH,
            // tools placed there take the place of real ones for every child process.
            string stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "..", "stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // The desktop may not exist on a test machine, and shortcuts are written and checked
            // there.
            Directory.CreateDirectory(Desk);
        }

        public static string TempDir()
        {
            // Only builds a unique path; the folder is not created here.
            return Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        }

        public static Process Start(string exe, string args)
        {
            // Runs the assembly under mono. Only the exe path is quoted; args go through as given.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            psi.UseShellExecute = false;
            return Process.Start(psi);
        }

        public static int Setup(string args)
        {
            using (Process p = Start(Path.Combine(Bin, "Setup.exe"), args))
            {
                Assert.True(p.WaitForExit(120000), "Setup.exe " + args + " did not end");
                return p.ExitCode;
            }
        }

        public static string Run(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
            // Output is read to the end before waiting, so a child that fills the pipe cannot
            // block both sides.
            using (Process p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }
        }

        // Windows Forms work runs on one thread of its own for the whole run, as in a program's
        // Main: Mono's Windows Forms posts BackgroundWorker completions to the first UI thread.
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static Thread ui;

        public static void OnUi(Action a)
        {
            // The lock keeps two first callers from each starting a UI thread.
            lock (work)
                if (ui == null)
                {
                    ui = new Thread(() => { foreach (Action w in work.GetConsumingEnumerable()) w(); }) { IsBackground = true };
                    ui.SetApartmentState(ApartmentState.STA);
                    ui.Start();
                }
            Exception err = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() => { try { a(); } catch (Exception e) { err = e; } done.Set(); });
                // Blocks until the UI thread has run the action, so an OnUi call made from inside
                // another OnUi action would wait forever.
                done.Wait();
            }
            // Rethrows on the calling thread with the original stack trace, so a failed assertion
            // inside the action fails the test.
            if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
        }

        public static bool Pump(Func<bool> until, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Pump(() => false, ms) just keeps messages flowing for ms and then returns false.
            while (!until())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                Application.DoEvents(); Thread.Sleep(20);
            }
            return true;
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                // Depth-first, with each parent before its children.
                foreach (Control k in All(c)) yield return k;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control c in All(root)) if (c is T && c.Text == text) return (T)c;
            return null;
        }

        public static void Click(Control c)
        {
            // Calls the protected OnClick, which raises Click on labels and panels that have no
            // PerformClick.
            typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(c, new object[] { EventArgs.Empty });
        }
    }
}
