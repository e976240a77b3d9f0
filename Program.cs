/*
 * Starts the Windows Forms app: Main turns on visual styles and GDI+ text rendering, then runs
 * MainForm's message loop until that form closes.
 */
using System;
using System.Windows.Forms;

namespace CalsaNia
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
    }

    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            // This must run before any window is created, or it throws InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
