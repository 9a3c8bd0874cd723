/*
 * Allows only one running copy. The first process owns a named mutex and runs the main window. A
 * later launch instead looks for the main window of the running copy (its title follows the page),
 * shows it, brings it to the front and exits.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorlaNia
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            bool createdNew;
            // The using block holds the mutex for the whole message loop, so later launches get
            // createdNew false until this process ends.
            using (Mutex mutex = new Mutex(true, "TorlaNiaDesktopApp", out createdNew))
            {
                if (!createdNew)
                {
                    IntPtr h = IntPtr.Zero;
                    Process self = Process.GetCurrentProcess();
                    foreach (Process p in Process.GetProcessesByName(self.ProcessName))
                        if (p.Id != self.Id && p.MainWindowHandle != IntPtr.Zero) h = p.MainWindowHandle;
                    if (h != IntPtr.Zero)
                    {
                        NativeMethods.ShowWindow(h, 9);
                        NativeMethods.SetForegroundWindow(h);
                    }
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }

    static class NativeMethods
    {
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr h);
    }
}
