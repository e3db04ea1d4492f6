// Test helpers: one UI thread that owns every form, answers message boxes, the game folder (the
// runner's folder, which is Application.StartupPath) and the update-server stand-in on a free port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RFLauncher;
using RFLauncher.Properties;

namespace RFLauncher.Tests
{
    static class Ui
    {
        static Control _invoker;
        /// <summary>Texts of the message boxes shown so far, in order.</summary>
        public static readonly List<string> Messages = new List<string>();
        /// <summary>The button pressed on a message box that has it; otherwise OK.</summary>
        public static string Answer = "Yes";

        static bool _started;

        public static void Start()
        {
            if (_started) return;
            _started = true;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                _invoker = new Control();
                _invoker.CreateControl();
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) => AnswerMessageBoxes();
                timer.Start();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
        }

        static void AnswerMessageBoxes()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f.GetType().Name != "MessageBoxForm" || !f.Visible) continue;
                FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                lock (Messages) Messages.Add(text == null ? f.Text : (string)text.GetValue(f));
                List<Button> buttons = f.Controls.OfType<Button>().ToList();
                (buttons.FirstOrDefault(b => b.Text == Answer) ?? buttons.FirstOrDefault(b => b.Text == "OK") ?? buttons.First()).PerformClick();
            }
        }

        public static T Do<T>(Func<T> f) { return (T)_invoker.Invoke(f); }
        public static void Do(Action a) { _invoker.Invoke(a); }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 60, Func<string> detail = null)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!Do(condition))
            {
                if (sw.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("Waited for " + what + (detail == null ? "" : " " + detail()) + "; messages: " + string.Join(" | ", Messages));
                Thread.Sleep(100);
            }
        }

        public static bool SawMessage(string part)
        {
            lock (Messages) return Messages.Any(m => m.Contains(part));
        }
    }

    /// <summary>Reads and calls the launcher's private members.</summary>
    static class Priv
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Get<T>(object o, string name)
        {
            FieldInfo f = o.GetType().GetField(name, All);
            return (T)f.GetValue(o);
        }

        public static object Call(Type t, object o, string name, params object[] args)
        {
            return t.GetMethod(name, All).Invoke(o, args);
        }

        public static bool Static(string name, params object[] args)
        {
            return (bool)Call(typeof(FrmMain), null, name, args);
        }
    }

    /// <summary>The game folder and the update-server stand-in.</summary>
    static class Env
    {
        public static readonly string Game = Application.StartupPath;
        public static readonly string Repo;
        /// <summary>The folder the stand-in serves, its site root and the log of its requests.</summary>
        public static readonly string Site, Root, ServerLog;
        static Process _server;

        static Env()
        {
            Repo = Game;
            while (!File.Exists(Path.Combine(Repo, "RFLauncher.csproj"))) Repo = Path.GetDirectoryName(Repo);
            string tmp = Path.Combine(Path.GetTempPath(), "rflauncher-tests-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(tmp);
            Site = Path.Combine(tmp, "site");
            ServerLog = Path.Combine(tmp, "server.log");
            Run("python3", Q(Path.Combine(Repo, "stubs", "game", "make_bin.py")) + " " + Q(Path.Combine(tmp, "RF_Online.bin")));
            Generate(null);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = Process.Start(new ProcessStartInfo("bash", "-c " + Q("exec python3 " + Q(Path.Combine(Repo, "stubs", "server", "server.py")) +
                " --root " + Q(Site) + " --port " + port + " > " + Q(ServerLog) + " 2>&1")) { UseShellExecute = false });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { _server.Kill(); } catch { } };
            Root = "http://127.0.0.1:" + port + "/";
            while (!File.Exists(ServerLog) || !File.ReadAllText(ServerLog).Contains("serving")) Thread.Sleep(50);
        }

        /// <summary>Points every address the launcher uses at the stand-in (a reset or reload undoes it).</summary>
        static void PointSettings()
        {
            Settings.Default["GameSiteUrl"] = Root;
            Settings.Default["ComponentsBaseUrl"] = Root + "clientupdates/Update/";
            Settings.Default["AsiaRouteHost"] = "127.0.0.1";
            Settings.Default["DirectRouteHost"] = "127.0.0.1";
        }

        /// <summary>Reads the saved settings back, as the next start would.</summary>
        public static void Reload()
        {
            Settings.Default.Reload();
            PointSettings();
        }

        static string Q(string s) { return "'" + s.Replace("'", "'\\''") + "'"; }

        static void Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(file + " " + args + " failed");
            }
        }

        /// <summary>(Re)builds the served folder, serving the given launcher version.</summary>
        public static void Generate(string version)
        {
            Run("python3", Q(Path.Combine(Repo, "stubs", "server", "generate.py")) + " --out " + Q(Site) + " --launcher " + Q(Game) +
                " --bin " + Q(Path.Combine(Path.GetDirectoryName(Site), "RF_Online.bin")) + (version == null ? "" : " --version " + version));
        }

        static readonly string[] GameFiles = { "R3Engine.ini", "readme.txt", "accounts.txt", "RF_Online.bin", "Altruism.installed",
            "Altruism.installing", "started.txt", "AltruismUpdater.exe" };
        static readonly string[] GameFolders = { "DataTable", "Data", "Update", "Downloads" };

        /// <summary>An empty game folder, default settings and no messages seen.</summary>
        public static void Reset()
        {
            foreach (string f in GameFiles) File.Delete(Path.Combine(Game, f));
            foreach (string d in GameFolders) if (Directory.Exists(Path.Combine(Game, d))) Directory.Delete(Path.Combine(Game, d), true);
            Settings.Default.Reset();
            PointSettings();
            Settings.Default.FirstStart = false;
            Ui.Start();
            _mark = AllRequests().Count;
            lock (Ui.Messages) Ui.Messages.Clear();
            Ui.Answer = "Yes";
        }

        static int _mark;

        /// <summary>The request paths the stand-in has answered since the last Reset.</summary>
        public static List<string> Requests()
        {
            return AllRequests().Skip(_mark).ToList();
        }

        static List<string> AllRequests()
        {
            using (var s = new FileStream(ServerLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(s))
                return r.ReadToEnd().Split('\n').Where(l => l.Contains("\"GET ")).Select(l => l.Split('"')[1].Split(' ')[1].Replace("//", "/")).ToList();
        }

        /// <summary>Files.txt of a served list as (path, md5) pairs.</summary>
        public static Dictionary<string, string> List(string folder)
        {
            return File.ReadAllLines(Path.Combine(Site, folder, "Files.txt")).Where(l => l.Length > 0)
                .ToDictionary(l => l.Split(',')[0], l => l.Split(',')[2]);
        }

        public static string GamePath(string windowsPath)
        {
            return Path.Combine(new[] { Game }.Concat(windowsPath.Split('\\')).ToArray());
        }

        /// <summary>Makes the folder a client holding Frontier's files as served.</summary>
        public static void InstallFrontier()
        {
            foreach (var kv in List(Path.Combine("clientupdates", "fullclient")))
            {
                string[] parts = kv.Key.Split('\\');
                string zipPath = Path.Combine(new[] { Site, "clientupdates", "fullclient" }.Concat(parts.Take(parts.Length - 1)).Concat(new[] { parts.Last() + ".zip" }).ToArray());
                string target = GamePath(kv.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var zip = ZipFile.OpenRead(zipPath)) zip.Entries[0].ExtractToFile(target, true);
            }
            File.WriteAllText(Path.Combine(Game, "Altruism.installed"), "test");
        }

        public static string Md5(string path)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>A launcher window opened on the UI thread, closed again when disposed.</summary>
    sealed class Launcher : IDisposable
    {
        public readonly FrmMain Form;

        public Launcher()
        {
            Form = Ui.Do(() => { var f = new FrmMain(); f.Show(); return f; });
        }

        public T Control<T>(string name) { return Priv.Get<T>(Form, name); }
        public string Status { get { return Ui.Do(() => Control<Label>("StatusLabel2").Text); } }

        /// <summary>Waits until the startup checks have settled on the given status text.</summary>
        public void WaitStatus(string text, int seconds = 60)
        {
            Ui.WaitFor(() => Control<Label>("StatusLabel2").Text == text && Control<Button>("serverbutton1").Enabled, "status '" + text + "'", seconds);
        }

        /// <summary>Waits until no check, download or verify runs any more.</summary>
        public void WaitIdle(Func<bool> andThen, string what)
        {
            Ui.WaitFor(() => andThen() && !Priv.Get<bool>(Form, "_updateCheckBusy") && !Priv.Get<bool>(Form, "_downloading")
                && !Priv.Get<bool>(Form, "_verifying") && Control<Button>("serverbutton1").Enabled, what);
        }

        public void Dispose()
        {
            Ui.Do(() => { if (!Form.IsDisposed) Form.Close(); });
        }
    }
}
