/*
 * Copies the command-line switches into KitProgram and the window's demo flag. It then sets a
 * handler that logs and shows any UI-thread exception, and runs the main window until it closes.
 */
using System;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Fleet
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            int capture = Array.IndexOf(args, "--capture");
            // The capture folder is taken only when a value follows --capture. A --capture at the
            // end of the list is ignored.
            if (capture >= 0 && capture + 1 < args.Length) KitProgram.CaptureDir = args[capture + 1];
            KitProgram.Background = Array.IndexOf(args, "--background") >= 0;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) =>
            {
                KitProgram.LogError(e.Exception);
                MessageBox.Show(e.Exception.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            Application.Run(new MainWindow(Array.IndexOf(args, "--demo") >= 0));
        }
    }
}
