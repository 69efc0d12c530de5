/*
 * Writes a Windows shortcut (.lnk) directly: a fixed header, then a LinkInfo block naming the
 * target as a local path in ANSI and UTF-16, then the optional strings. ExeDir and FindPayload
 * locate the program folder and its app subfolder.
 */
using System;
using System.IO;
using System.Text;

namespace SkillExam
{
    // 公共：程序目录、离线包目录、快捷方式（.lnk，按 MS-SHLLINK 直接写出，不依赖 COM）
    public static class Common
    {
        // 程序所在目录（应用程序基目录，不带末尾分隔符）
        public static string ExeDir() { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'); }

        // 安装布局：讲师端\app（内含 server\）；没有则 null
        public static string FindPayload()
        {
            string app = Path.Combine(ExeDir(), "app");
            return Directory.Exists(app) ? app : null;
        }

        public static void Shortcut(string lnk, string target, string args, string workDir, string desc, string icon)
        {
            // Both copies include their terminator, so their lengths feed the offsets below
            // directly.
            byte[] ansi = Encoding.Default.GetBytes(target + "\0"), wide = Encoding.Unicode.GetBytes(target + "\0");
            using (BinaryWriter w = new BinaryWriter(File.Create(lnk)))
            {
                // ShellLinkHeader：HasLinkInfo | IsUnicode，另按非 null 的字符串置 HasName/HasWorkingDir/HasArguments/HasIconLocation
                w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                string[] str = { desc, workDir, args, icon };
                int[] bit = { 0x04, 0x10, 0x20, 0x40 };
                int flags = 0x02 | 0x80;
                for (int i = 0; i < 4; i++) if (str[i] != null) flags |= bit[i];
                w.Write(flags); w.Write(0x20); w.Write(new byte[24]); w.Write(0); w.Write(0); w.Write(1); w.Write(new byte[12]);
                // LinkInfo（头 0x24 含 Unicode 偏移）→ VolumeID（本地固定盘、空卷标）→ 本地路径 ANSI/Unicode
                int vol = 0x24, basePath = vol + 17, suffix = basePath + ansi.Length, wBase = suffix + 1, wSuffix = wBase + wide.Length;
                w.Write(wSuffix + 2); w.Write(0x24); w.Write(1); w.Write(vol); w.Write(basePath); w.Write(0);
                w.Write(suffix); w.Write(wBase); w.Write(wSuffix);
                // The VolumeID is 17 bytes: drive type 3, a zero serial, and label offset 16,
                // which points at its single empty byte.
                w.Write(17); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
                w.Write(ansi); w.Write((byte)0); w.Write(wide); w.Write((short)0);
                // StringData：说明、工作目录、参数、图标（UTF-16，前置字符数）
                foreach (string s in str)
                {
                    if (s == null) continue;
                    w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s));
                }
                // Four zero bytes end the file with no extra blocks.
                w.Write(0);
            }
        }
    }
}
