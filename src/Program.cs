/*
 * Entry point: sets up WinForms rendering, raises the HTTP connection limit, prepares the WebView2
 * files and runs FrmMain.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace RFLauncher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // lift the 2-conn cap so concurrent downloads aren't serialized
            ServicePointManager.DefaultConnectionLimit = 32;
            // Make sure WebView2's loader files are present before the main form starts.
            try { WebView2Bootstrap.EnsureFiles(); } catch { }
            try
            {
                Application.Run(new FrmMain());
            }
            catch (Exception ex)
            {
                // Reports the innermost exception that escaped the form, with its stack trace.
                Exception root = ex;
                while (root.InnerException != null) root = root.InnerException;
                MessageBox.Show(root.GetType().Name + ": " + root.Message + "\r\n\r\n" + root.StackTrace,
                    "Launcher startup error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
