/*
 * Entry point: turns on visual styles and DPI awareness, then runs MainForm on an STA thread until
 * it closes.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Dofus210Launcher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Native.SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
