/*
 * Stand-in for the game client (RF_Online.bin), which cannot run here. It says which username it
 * was started for and whether a password was given (never the password), records that in
 * started.txt next to itself, and exits when its window is closed, or after three seconds when
 * there is no display. make_bin.py turns it into RF_Online.bin.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

static class GameStandIn
{
    [STAThread]
    static void Main(string[] args)
    {
        string user = args.Length > 0 ? args[0] : "";
        bool password = args.Length > 1 && args[1].Length > 0;
        string text = "Game stand-in started for user '" + user + "', password given: " + (password ? "yes" : "no");
        string dir = Path.GetDirectoryName(typeof(GameStandIn).Assembly.Location);
        File.AppendAllText(Path.Combine(dir, "started.txt"), text + Environment.NewLine);
        Console.WriteLine(text);
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            System.Threading.Thread.Sleep(3000);
            return;
        }
        Form window = new Form { Text = "RF Online (stand-in)", ClientSize = new Size(420, 80) };
        window.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        Application.Run(window);
    }
}
