// Stand-in for the exam system's other programs, 讲师服务端.exe and 学员端.exe, which are not in this
// repository: the installer embeds this one program under both names. It only opens a small window
// that shows its own file name, so that a launch (立即启动, a shortcut) can be seen.
using System;
using System.IO;
using System.Windows.Forms;

static class StandIn
{
    [STAThread]
    static void Main()
    {
        Form f = new Form { Text = Path.GetFileName(Application.ExecutablePath), Width = 480, Height = 160 };
        f.Controls.Add(new Label { Text = Application.ExecutablePath, Dock = DockStyle.Fill });
        Application.Run(f);
    }
}
