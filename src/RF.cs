/*
 * Starts the game client, RF_Online.bin in the launcher's folder, with the account's username and
 * password as its arguments, and waits until it exits.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace RFLauncher
{
    public class RF
    {
        public string Username;
        public string Password;

        /// <summary>Blocks until the game has exited; errors go to the caller.</summary>
        public void Run()
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Application.StartupPath, "RF_Online.bin"),
                "\"" + Username + "\" \"" + Password + "\"")
            {
                WorkingDirectory = Application.StartupPath,
                UseShellExecute = false
            };
            using (Process game = Process.Start(info))
                game.WaitForExit();
        }
    }
}
