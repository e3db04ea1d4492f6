/*
 * Runs the launcher window from start to game launch. Startup restores INI defaults, the saved
 * account, server and font. It then runs a launcher version check, an install check and a
 * per-server patch check. Those two checks, and a full-client verify, queue zip downloads in the
 * paired _downloadUrls/_unzips queues, which StartParallelDownloads drains and extracts over the
 * game files. PLAY separately syncs the game binary against a server hash, patches the chosen font
 * into it and starts the game on its own thread. The busy flags _updateCheckBusy, _downloading,
 * _verifying and _playBusy decide which flow may start and which buttons are enabled. Ping probes,
 * a WebView2 news page and hand-drawn chrome run alongside.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.ComponentModel;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace RFLauncher
{

    /// <summary>
    /// Borderless main form. Pinging, hashing, zip extraction, downloads and the game run off the
    /// UI thread and come back through BeginInvoke, Progress&lt;T&gt; or await continuations before
    /// they touch controls.
    /// </summary>
    public class FrmMain : Form
    {


        AccountStore _accounts;          // saved logins (accounts.txt beside the launcher)
        bool _accountLoadSuppress;       // true while we fill the dropdown programmatically
        volatile bool ready;
        /// <summary>
        /// True once the server dropdown row is expanded; ServersTimer_Tick flips it only when an open
        /// or close animation ends.
        /// </summary>
        bool IsServersOpen;
        /// <summary>
        /// Same as IsServersOpen, for the two hidden font rows animated by FontsTimer_Tick.
        /// </summary>
        bool IsFontsOpen;
        const int DropRowHeight = 26;
        /// <summary>
        /// One settings window is cached here and reused until the user closes (disposes) it.
        /// </summary>
        frmSettings _settings;
        CheckBox chkAsiaRoute;
        Label lblAsiaRoute;
        /// <summary>
        /// Raised while FrmMain_Load restores the Asia checkbox, so its CheckedChanged handler
        /// neither saves the setting back nor starts a second ping.
        /// </summary>
        bool _routeLoadSuppress;
        /// <summary>
        /// Bumped by each StartPing; a probe thread only writes PingLabel if its captured number is
        /// still current, so a slow earlier probe cannot overwrite a newer route's result.
        /// </summary>
        int _pingSeq;
        /// <summary>
        /// Filled in lockstep with _unzips: item N of each queue describes the same file, and
        /// StartParallelDownloads dequeues them in pairs.
        /// </summary>
        Queue<string> _downloadUrls = new Queue<string>();
        /// <summary>
        /// Each item is "zipPath,targetPath"; StartParallelDownloads splits it on the last comma
        /// that the game folder follows.
        /// </summary>
        Queue<string> _unzips = new Queue<string>();
        /// <summary>
        /// Shared WebClient for the Files.txt patch list; its progress and completion handlers are
        /// attached once in the constructor.
        /// </summary>
        WebClient patch = new WebClient();
        /// <summary>
        /// Timer shared by RequestPatchList and DownloadBinAsync; Bin_DownloadProgressChanged
        /// divides received bytes by its elapsed time for MB/s.
        /// </summary>
        Stopwatch sw = new Stopwatch();
        /// <summary>
        /// Written by download workers on pool threads and read by the 250 ms UI timer, so the
        /// label shows whichever job started most recently.
        /// </summary>
        string _currentFile = "";
        /// <summary>
        /// Measures the whole parallel batch; ShowDownloadProgress derives its MB/s from it.
        /// </summary>
        Stopwatch _dlClock = new Stopwatch();

        /// <summary>
        /// The order matters: controls must exist before handlers and the theme touch them, and the
        /// ping checkbox must exist before FrmMain_Load reads it.
        /// </summary>
        public FrmMain()
        {
            // Install the VC++ 2015 x86 redist if it is missing
            if (!IsVC2015x86Installed())
            {
                // The runtime installer is started and not waited for, so the form opens while it
                // runs; a missing installer file is ignored.
                try
                {
                    Process vcredist = new Process();
                    vcredist.StartInfo = new ProcessStartInfo(Application.StartupPath + "//Redist//vc_redist.x86_2015.exe");
                    vcredist.EnableRaisingEvents = true;
                    vcredist.Start();
                }
                catch (Exception)
                {
                }
            }
            // Builds the designer controls; everything below touches them, so it must come first.
            InitializeComponent();
            patch.DownloadProgressChanged += new DownloadProgressChangedEventHandler(Patch_DownloadProgressChanged);
            patch.DownloadFileCompleted += new AsyncCompletedEventHandler(Patch_DownloadFileCompleted);
            CreateAccountBox();   // flat account picker next to the Account label
            CreateRouteToggle();  // Asia relay checkbox, sits up by the server buttons
            // ApplyTheme styles txtboxUsername, which only exists after CreateAccountBox, so these
            // two calls cannot swap.
            ApplyTheme();
            // Reads the saved server to choose the first news page, so it needs the settings but
            // none of the Load steps.
            StartNewsPage();
        }

        // True when the VC++ 2015 x86 runtime is present, either as system DLLs or registered in the registry.
        public static bool IsVC2015x86Installed()
        {
            try
            {
                // SystemX86 is the 32-bit system folder (SysWOW64 on 64-bit Windows), where the
                // x86 runtime DLLs live; both DLLs must be present.
                string sys = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                if (!string.IsNullOrEmpty(sys) && File.Exists(Path.Combine(sys, "vcruntime140.dll")) && File.Exists(Path.Combine(sys, "msvcp140.dll")))
                {
                    return true;
                }
            }
            catch { }
            // Separate try so a failure in the file probe still lets the registry probe run.
            try
            {
                // The 32-bit registry view finds the x86 runtime's key under the WOW64 branch on
                // 64-bit Windows; the value must convert to exactly 1.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86"))
                {
                    if (k != null)
                    {
                        object v = k.GetValue("Installed");
                        if (v != null && Convert.ToInt32(v) == 1) return true;
                    }
                }
            }
            catch { }
            return false;
        }


        /// <summary>
        /// Hooked up in ApplyTheme rather than in InitializeComponent; the whole header, footer and
        /// frame are painted by DrawChrome.
        /// </summary>
        private void FrmMain_Paint(object sender, PaintEventArgs e)
        {
            DrawChrome(e.Graphics);
        }

        public void BtnStartGame_Click(object sender, EventArgs e)
        {
            // PLAY is also the form's AcceptButton, so Enter can fire this; the flag keeps a
            // second StartPlay from starting while one is still awaiting.
            if (!_playBusy) StartPlay();
        }

        private void BtnSettings_Click(object sender, EventArgs e)
        {
            // Reopens the cached window if it is still alive, otherwise builds a new one.
            if (_settings == null || _settings.IsDisposed)
                _settings = new frmSettings();
            _settings.Show();
            _settings.Activate();
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Lets the borderless window be dragged: releasing mouse capture, then sending
        /// WM_NCLBUTTONDOWN with HTCAPTION, makes Windows treat the press as a title-bar drag.
        /// Several labels and the progress bar route their MouseDown here too.
        /// </summary>
        private void FrmMain_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ReleaseCapture();
                SendMessage(this.Handle, 0xA1, 0x2, 0);
            }
        }

        [DllImport("user32.DLL", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool ReleaseCapture();


        private void FrmMain_Load(object sender, EventArgs e)
        {

            // Set before any request so every later WebClient and HttpClient call negotiates TLS
            // 1.1 or 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // drop .old binaries left behind by an earlier update
            CleanupOldFiles();

            // Client configuration defaults
            INIFile clientSettings = new INIFile(@".\R3Engine.ini");

            // Each triple is section, key, default. Only a missing or empty key is written, so the
            // player's own values survive: a saved ScreenXSize of 1280 stays, and an absent one
            // becomes 1600.
            foreach (string[] kv in new string[][]{
                new string[]{"Setup","Language","USA"},
                new string[]{"RenderState","ScreenXSize","1600"},
                new string[]{"RenderState","ScreenYSize","900"},
                new string[]{"RenderState","RenderBits","32"},
                new string[]{"RenderState","BboShasi","1"},
                new string[]{"RenderState","Gamma","1.0"},
                new string[]{"RenderState","bFullScreen","FALSE"},
                new string[]{"RenderState","SeeDistance","2"},
                new string[]{"RenderState","TextureDetail","2"},
                new string[]{"RenderState","ShadowDetail","3"},
                new string[]{"RenderState","DynamicLight","3"},
                new string[]{"RenderState","bMouseAccelation","FALSE"},
                new string[]{"RenderState","bDetailTexture","FALSE"},
                new string[]{"RenderState","MultiSample","0"},
                new string[]{"RenderState","MaxAnisotropy","2"},
                new string[]{"RenderState","MaxFPS","60"},
                new string[]{"RenderState","ShowFPS","0"},
                new string[]{"RenderState","TexSharpen","3"},
                new string[]{"RenderState","CharLightTilt","50"},
                new string[]{"RenderState","CharLightFill","50"},
                new string[]{"RenderState","PostSharpen","50"},
                new string[]{"RenderState","PostSaturation","115"},
                new string[]{"RenderState","PostContrast","108"},
                new string[]{"RenderState","PostWarmth","10"},
                new string[]{"RenderState","PostAO","60"},
                new string[]{"RenderState","PostAORadius","6"},
                new string[]{"Sound","Sound","TRUE"},
                new string[]{"Sound","Music","TRUE"},
                new string[]{"Sound","MusicVol","1.0"},
                new string[]{"Sound","SoundVol","1.0"},
                new string[]{"Sound","AmbVol","1.0"}})
            {
                // The read and the write both go through INIFile, so the file is touched once per
                // missing key.
                if (string.IsNullOrEmpty(clientSettings.ReadValue(kv[0],kv[1]))) clientSettings.WriteValue(kv[0],kv[1],kv[2]);
            }

            // Write the launcher's defaults into GameSetting.ini where they are missing.
            try
            {
                // The folder must exist before INIFile can create GameSetting.ini inside it.
                string dtDir = Path.Combine(Application.StartupPath, "DataTable");
                if (!Directory.Exists(dtDir)) Directory.CreateDirectory(dtDir);
                INIFile gs = new INIFile(@".\DataTable\GameSetting.ini");
                // Same fill-only-missing rule as R3Engine.ini; any error here is swallowed so
                // startup carries on.
                foreach (string[] kv in new[]{
                    new[]{"Performance","AutoVisualFieldAdjustment","0"},
                    new[]{"Performance","VisualFieldAdjustmentLevel","6"},
                    new[]{"Camera","Mode","1"},
                    new[]{"Play","AutoRebirth","1"},
                    new[]{"Play","AutoRebirthTime","5"},
                    new[]{"UI","ShowHint","1"} })
                {
                    string current = gs.ReadValue(kv[0], kv[1]);
                    if (string.IsNullOrEmpty(current)) gs.WriteValue(kv[0], kv[1], kv[2]);
                }
            }
            catch { }

            // d3d9.dll is the AA / AF proxy DLL. Some AVs quarantine it as a DLL-injection or proxy attack, in which case the game runs without those features. Tell the player so they can add an exclusion.
            try
            {
                string d3dPath = Path.Combine(Application.StartupPath, "d3d9.dll");
                // The warning is only shown once the folder already holds the client, so a fresh,
                // uninstalled folder is not nagged about the DLL.
                if (IsAltruismClient() && !File.Exists(d3dPath))
                    MessageBox.Show("d3d9.dll is missing from the install directory:\n" + Application.StartupPath +
                        "\n\nThis file provides anti-aliasing and texture-filtering features for the game. Antivirus software sometimes quarantines it because proxy DLLs look like injection malware." +
                        "\n\nFix: add the game folder to your antivirus exclusions, then reinstall the launcher or redownload d3d9.dll. The game may still run without it but the AA/AF features will be off.",
                        "Missing d3d9.dll", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }

            // Exits silently when more than nine processes with this name are found.
            if (Process.GetProcessesByName("RF_Online.bin").Length > 9)
            {
                Environment.Exit(0);
            }

            // Looks for an uninstall entry with exactly the named chat app's display name; the
            // hint is shown only on the first start, because FrmMain_FormClosed clears FirstStart.
            bool appcheck = IsApplicationInstalled("Discord");
            bool First = RFLauncher.Properties.Settings.Default.FirstStart;
            if (!appcheck)
            {
                if (First)
                {
                   MessageBox.Show("our server is integrated with discord. even if you don't like to use voice chat, you really need to download discord for text-chat to fully enjoy our server");
                }
            }
            Get45PlusFromRegistry();

            // The store must be loaded before the saved user name is restored so that name's
            // password can be looked up.
            _accounts = new AccountStore();
            RefreshAccountList();
            if (RFLauncher.Properties.Settings.Default.userName != string.Empty)
            {
                // Setting the text can select a matching list item and fire SelectedIndexChanged,
                // which would rewrite game INI files; the flag keeps that from happening during
                // the restore.
                _accountLoadSuppress = true;
                txtboxUsername.Text = RFLauncher.Properties.Settings.Default.userName;
                _accountLoadSuppress = false;
                // prefer the saved per-account password; fall back to the legacy single one
                AccountStore.Account acct = _accounts.Find(RFLauncher.Properties.Settings.Default.userName);
                if (acct != null) txtboxPassword.Text = acct.Password;
                else txtboxPassword.Text = AccountStore.Unprotect(RFLauncher.Properties.Settings.Default.passUser);
            }

            RememberCheckBox.Checked = RFLauncher.Properties.Settings.Default.CheckBox;
            // If the saved name differs from the button's current text, Serverbutton1_TextChanged
            // fires here and already reloads the news page and starts a patch check;
            // FrontierSelected is then overwritten from settings two lines down.
            serverbutton1.Text = RFLauncher.Properties.Settings.Default.serverbutton1;
            serverbutton2.Text = RFLauncher.Properties.Settings.Default.serverbutton2;

            // FrontierSelected picks the update root, the ping port and the patch list, so it has to
            // be restored before StartPing and the update checks.
            FrontierSelected = RFLauncher.Properties.Settings.Default.CheckState;
            _routeLoadSuppress = true;
            chkAsiaRoute.Checked = Properties.Settings.Default.AsiaGate;
            _routeLoadSuppress = false;
            // Runs after both the server and the route are restored, because the host comes from
            // the checkbox and the port from FrontierSelected.
            StartPing();

            // Show the font that is actually in the game's .bin, so the launcher and the game always agree.
            try
            {
                // Reading the font from the binary keeps the button in line with what the game
                // will use. Setting Font1Button.Text fires Font1Button_TextChanged, which reorders
                // the two hidden font rows.
                string binPath = Path.Combine(Application.StartupPath, "RF_Online.bin");
                if (File.Exists(binPath))
                    Font1Button.Text = BinFontPatcher.ReadCurrentFont(binPath);
                else
                    Font1Button.Text = RFLauncher.Properties.Settings.Default.FontButton1;
            }
            catch
            {
                Font1Button.Text = RFLauncher.Properties.Settings.Default.FontButton1;
            }

            // Last step: this chains into StartupInstallCheck and then the patch check, so every
            // startup setting above is already in place.
            CheckForLauncherUpdate();

        }




        /// <summary>
        /// Fire-and-forget on the UI thread. Every path except a successful updater launch ends in
        /// StartupInstallCheck, including network errors and unparsable version text, which land in
        /// the catch.
        /// </summary>
        async void CheckForLauncherUpdate()
        {
            try
            {
                Version localVersion = Assembly.GetEntryAssembly().GetName().Version;
                // Shows the entry assembly's four-part version, for example 2.1.0.3.
                VersionLabel.Text = localVersion.ToString();
                string remote;
                using (WebClient webClient = new WebClient())
                {
                    // Download version.txt asynchronously
                    remote = (await webClient.DownloadStringTaskAsync(remoteVersionURL)).Trim();
                }
                // If version.txt has multiple lines just take the first. Otherwise Version's parser will get it wrong and tell us an update is needed every launch.
                Version remoteVersion = new Version(Regex.Split(remote, @"\s+")[0]);
                
                if (remoteVersion > localVersion)
                {
                    // An update for the launcher is available, so find AltruismUpdater.exe in the launcher's directory
                    string updaterFile = Path.Combine(Application.StartupPath, "AltruismUpdater.exe");
                    // If we found the file, run it
                    if (File.Exists(updaterFile))
                    {
                        // The launcher quits straight after starting the updater, so the updater
                        // can replace the running executable; the install and patch checks are
                        // skipped on this path.
                        Process.Start(updaterFile);
                        Application.Exit();
                        return;
                    }
                    // Otherwise inform user we were unable to find it
                    MessageBox.Show("Unable to locate launcher updater");
                }
            }
            catch (Exception)
            {
                // The version check failed; carry on with the client check.
            }
            // Carry on with the game-client (Files.txt) check
            StartupInstallCheck();
        }

        // true while the Play button is doing its own file check, so it is not started twice.
        bool _playBusy = false;

        /// <summary>
        /// Matches processes by name anywhere on the machine, unlike GameRunningHere, which also
        /// checks the folder; an enumeration error reads as not running.
        /// </summary>
        static bool GameRunning()
        {
            try { return Process.GetProcessesByName("RF_Online.bin").Length > 0; }
            catch { return false; }
        }

        // Single click does everything:
        //   1. read BinHash.txt from the right server
        //   2. look at RF_Online.bin only
        //   3. if its hash is missing or different from the server, download RF_Online.bin and apply the selected font to that fresh copy.
        //   4. if it already matches, patch only the font in place (no download).
        //   5. launch the game
        async void StartPlay()
        {
            // PLAY stays disabled and _playBusy set until PlayFinished runs, either from the
            // finally below or from the game thread.
            _playBusy = true;
            btnStartGame.Enabled = false;
            // Once the game thread owns the reset, this is set true so the finally no longer calls
            // PlayFinished and the thread calls PlayFinishedFromThread when the game exits.
            bool handedOff = false;
            try
            {
                // A folder without the client turns PLAY into an install offer; the return still
                // goes through the finally, which re-enables PLAY.
                if (!IsAltruismClient())
                {
                    OfferInstall();
                    return;
                }

                string startupPath = Application.StartupPath;
                string binPath = Path.Combine(startupPath, "RF_Online.bin"); // the launcher always talks to RF_Online.bin, never RF_Online.exe
                string selectedFont = Font1Button.Text;
                // The Frontier or Crimson update root, chosen by FrontierSelected.
                string baseUrl = UpdateBaseUrl(FrontierSelected);

                // 1. What does the server say RF_Online.bin should be? One cheap text file.
                string hashPath = Path.Combine(startupPath, "Update", "BinHash.txt");
                // The Update folder is deleted on close, so it is recreated on every PLAY before
                // BinHash.txt is saved into it.
                Directory.CreateDirectory(Path.Combine(startupPath, "Update"));
                using (WebClient wc = new WebClient())
                    await wc.DownloadFileTaskAsync(new Uri(baseUrl + "BinHash.txt"), hashPath);

                string serverName = null, serverHash = null;
                // Each line is name,zip,hash; the first line whose first field contains the
                // binary's name wins. Example: "RF_Online.bin,Bin.zip,ABC1" gives zip "Bin.zip"
                // and hash "abc1".
                foreach (string line in File.ReadAllLines(hashPath))
                {
                    string[] parts = line.Split(',');
                    if (parts.Length >= 3 && parts[0].Contains("RF_Online.bin"))
                    {
                        serverName = parts[1].Trim();
                        serverHash = parts[2].Trim().ToLowerInvariant();
                        break;
                    }
                }

                // 2. Does our copy match that hash?
                bool stale = false;
                // With no matching line, stale stays false: nothing is downloaded and only the
                // font check below runs.
                if (serverName != null)
                    stale = !File.Exists(binPath) || (await Task.Run(() => BinFontPatcher.ComputeNormalizedHash(binPath)) != serverHash);

                if (stale)
                {
                    // Overwriting the binary of a running game would fail or break it, so the
                    // update stops here.
                    if (GameRunning())
                    {
                        MessageBox.Show("RF Online is running. Please close it to update.");
                        return;
                    }
                    // DownloadBinAsync shows its own error message and returns false, so PLAY just
                    // stops.
                    if (!await DownloadBinAsync(baseUrl + serverName, serverName, binPath))
                        return;
                    // Prove the copy we just got is really the server's, then put the selected font into it. A failure aborts: launching an unpatched or mismatched client is worse than not launching.
                    if (await Task.Run(() => BinFontPatcher.ComputeNormalizedHash(binPath)) != serverHash)
                    {
                        MessageBox.Show("RF_Online.bin was downloaded but could not be replaced.\nClose every RF Online window and press PLAY again.");
                        return;
                    }
                    // The fresh download carries the server's font, so the player's choice is
                    // written into it after the hash check has passed.
                    BinFontPatcher.PatchFont(binPath, selectedFont);
                }
                else if (BinFontPatcher.ReadCurrentFont(binPath) != selectedFont)
                {
                    if (GameRunning())
                    {
                        MessageBox.Show("RF Online is running. Please close it to change fonts.");
                        return;
                    }
                    BinFontPatcher.PatchFont(binPath, selectedFont);
                }
                // else: already correct, launch as is.

                // 3. Launch.
                RF rf = new RF { Username = txtboxUsername.Text, Password = txtboxPassword.Text };
                Thread startGameThread = new Thread(new ThreadStart(delegate
                    {
                        // An exception from the game thread is shown from that thread, and the
                        // finally always hands the PLAY reset back to the UI thread.
                        try { rf.Run(); }
                        catch (Exception ex) { MessageBox.Show("Error: " + ex.Message); }
                        finally { PlayFinishedFromThread(); }
                    }));
                handedOff = true;
                startGameThread.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
            finally
            {
                // Reached on every early return, error or install offer; it is skipped only when
                // the game thread has taken over.
                if (!handedOff) PlayFinished();
            }
        }

        /// <summary>
        /// PLAY is re-enabled only when no update check, download batch or verify is running;
        /// otherwise that flow enables it when it ends.
        /// </summary>
        void PlayFinished()
        {
            _playBusy = false;
            btnStartGame.Enabled = !_updateCheckBusy && !_downloading && !_verifying;
        }

        /// <summary>
        /// Called from the game thread, so the reset is marshalled with BeginInvoke; if the window
        /// has closed, or its handle goes away between the check and the call, nothing happens.
        /// </summary>
        void PlayFinishedFromThread()
        {
            try
            {
                if (!IsDisposed && IsHandleCreated) BeginInvoke((MethodInvoker)PlayFinished);
            }
            catch (InvalidOperationException)
            {
            }
        }

        // Download the RF_Online.bin zip on its own and extract it over the current copy, which may be locked by a running game.
        async Task<bool> DownloadBinAsync(string url, string zipName, string binPath)
        {
            // The zip is named after the server's zip name under Downloads and deleted in the
            // finally whether or not it worked.
            string zipPath = Path.Combine(Application.StartupPath, "Downloads", zipName);
            StatusLabel1.Visible = StatusLabel2.Visible = StatusLabel3.Visible = true;
            progressBarEx1.Visible = true;
            progressBarEx1.ShowText = true;
            progressBarEx1.Value = 0;
            progressBarEx1.Text = "Updating RF_Online.bin";
            StatusLabel1.Text = zipName;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
                // Restarted so the MB/s shown counts only this download.
                sw.Restart();
                using (WebClient wc = new WebClient())
                {
                    // WebClient raises progress events on the UI thread that started it, so the
                    // handler can update labels directly.
                    wc.DownloadProgressChanged += Bin_DownloadProgressChanged;
                    await wc.DownloadFileTaskAsync(new Uri(url), zipPath);
                }

                // Extraction runs on the thread pool. Every entry is written to binPath, so a
                // one-entry zip yields the new binary.
                await Task.Run(() =>
                {
                    using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                            ReplacePossiblyLockedFile(binPath, entry);
                    }
                });

                StatusLabel2.Text = "Client is up to date";
                return true;
            }
            catch (Exception ex)
            {
                StatusLabel2.Text = "RF_Online.bin update failed";
                MessageBox.Show("RF_Online.bin could not be updated (" + ex.Message + ").\nTry again, or press Verify Files.");
                return false;
            }
            finally
            {
                // The cleanup runs on success and failure alike, so the status area is always
                // cleared afterwards.
                sw.Stop();
                try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
                progressBarEx1.Value = 0;
                progressBarEx1.Text = "";
                StatusLabel1.Text = "";
                StatusLabel3.Text = "";
            }
        }

        // Replace a file that may be locked by a running game: overwrite it in place if we can, otherwise move the locked copy aside (Windows lets a running process's file be renamed) and drop the new one in, and as a last resort stage it and replace it at the next reboot.
        void ReplacePossiblyLockedFile(string filepath, ZipArchiveEntry entry)
        {
            try
            {
                // ExtractToFile without the overwrite flag throws if the target exists, so the old
                // file is deleted first; on a locked file the delete throws and the next step
                // takes over.
                if (File.Exists(filepath)) File.Delete(filepath);
                entry.ExtractToFile(filepath);
                return;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                // same treatment as a lock
            }
            // Second step: a running process's image can be renamed but not deleted, so the
            // original is moved to .old and the new file takes its name; CleanupOldFiles removes
            // the .old copy at a later start.
            try
            {
                string aside = filepath + ".old";
                try { if (File.Exists(aside)) File.Delete(aside); } catch { }
                File.Move(filepath, aside);          // rename the locked original out of the way
                entry.ExtractToFile(filepath);        // the name is free again, write the new file
            }
            catch (Exception)
            {
                // Last step: the new file is staged as .new and Windows is asked to move it over
                // the original at the next reboot. An error here is thrown, so callers count the
                // file as failed.
                string staged = filepath + ".new";
                if (File.Exists(staged)) File.Delete(staged);
                entry.ExtractToFile(staged);
                if (!MoveFileEx(staged, filepath, MOVEFILE_REPLACE_EXISTING | MOVEFILE_DELAY_UNTIL_REBOOT))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Combined with DELAY_UNTIL_REBOOT below, the flags sum to 0x5 in
        /// ReplacePossiblyLockedFile.
        /// </summary>
        const uint MOVEFILE_REPLACE_EXISTING = 0x1;
        const uint MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, uint dwFlags);

        // Files moved aside as *.old by ReplacePossiblyLockedFile are never used again, so clear them out at startup.
        void CleanupOldFiles()
        {
            try
            {
                foreach (string f in Directory.GetFiles(Application.StartupPath, "*.old", SearchOption.TopDirectoryOnly))
                {
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Runs on the UI thread. The 0.001 s floor stops a divide-by-zero on the first event.
        /// Example: 52,428,800 bytes after 10 s shows "50.00 MB" and "5.00 MB/s".
        /// </summary>
        void Bin_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            double elapsedSeconds = Math.Max(0.001, sw.Elapsed.TotalSeconds);
            // Clamped to 0–100 because the progress bar rejects values outside its range.
            progressBarEx1.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            StatusLabel2.Text = $"{e.BytesReceived / 1024d / 1024d:0.00} MB / {e.TotalBytesToReceive / 1024d / 1024d:0.00} MB";
            StatusLabel3.Text = $"{(e.BytesReceived / 1024d / 1024d) / elapsedSeconds:0.00} MB/s";
        }
        /// <summary>
        /// Each server has its own update root; both end in a slash because file names are appended
        /// straight onto them.
        /// </summary>
        private static readonly string UpdateRootFrontier = Properties.Settings.Default.GameSiteUrl + "clientupdates/Update/";
        private static readonly string UpdateRootCrimson = Properties.Settings.Default.GameSiteUrl + "clientupdates2/Update/";

        /// <summary>
        /// FrontierSelected true (Frontier) maps to the first root, false (Crimson) to the second.
        /// </summary>
        private static string UpdateBaseUrl(bool frontier)
        {
            return frontier ? UpdateRootFrontier : UpdateRootCrimson;
        }
        /// <summary>
        /// True from RequestPatchList until the download queue is built or the check ends in
        /// UpdateCheckFinished.
        /// </summary>
        bool _updateCheckBusy = false;

        /// <summary>
        /// Starts a patch check for the selected server. It is a no-op while any check, download
        /// batch or verify runs. The result arrives in Patch_DownloadFileCompleted, which continues
        /// in CheckForClientUpdatesAsync.
        /// </summary>
        void RequestPatchList()
        {
            if (_updateCheckBusy || _downloading || _verifying) return;

            _updateCheckBusy = true;
            // PLAY and the server buttons stay off until UpdateCheckFinished or DownloadsFinished
            // turns them back on.
            SetServerControlsEnabled(false);
            try
            {
                Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Update"));
                sw.Restart();
                // Asynchronous download on the shared WebClient; a synchronous failure, such as a
                // bad URI, is caught below.
                patch.DownloadFileAsync(new Uri(UpdateBaseUrl(FrontierSelected) + "Files.txt"), Path.Combine(Application.StartupPath, "Update", "Files.txt"));
            }
            catch (Exception)
            {
                UpdateCheckFinished("Could not check for updates");
            }
        }

        void SetServerControlsEnabled(bool enabled)
        {
            btnStartGame.Enabled = enabled;
            serverbutton1.Enabled = enabled;
            serverbutton2.Enabled = enabled;
        }

        /// <summary>
        /// The one exit for a patch check that ends without downloads: it clears the busy flag,
        /// re-enables controls and leaves the message in the middle status label.
        /// </summary>
        void UpdateCheckFinished(string message)
        {
            _updateCheckBusy = false;
            ready = true;
            SetServerControlsEnabled(true);
            progressBarEx1.Value = 0;
            progressBarEx1.Text = "";
            StatusLabel1.Text = "";
            StatusLabel2.Text = message;
            StatusLabel3.Text = "";
        }

        /// <summary>
        /// Runs on pool threads inside HashInParallelAsync. Marker files are never updated. A
        /// missing file, a hash mismatch or an unreadable file all count as needing an update.
        /// </summary>
        static bool PatchNeedsUpdate(string startupPath, FileCheckEntry en)
        {
                // launcher-written markers are never on the server
                if (IsInstallMarker(en.LocalFile)) return false;
                string localFilePath = Path.Combine(startupPath, en.LocalFile);
                if (!File.Exists(localFilePath)) return true;
                try { return Md5Hex(localFilePath) != en.Hash; }
                catch { return true; }
        }

        /// <summary>
        /// Reads the saved Files.txt, hashes the listed files in parallel and queues every
        /// mismatch; any exception ends the check with the failure message.
        /// </summary>
        async void CheckForClientUpdatesAsync()
        {
            try
            {
                string startupPath = Application.StartupPath;
                string baseUrl = UpdateBaseUrl(FrontierSelected);

                var entries = new List<FileCheckEntry>();
                string[] lines = File.ReadAllLines(Path.Combine(startupPath, "Update", "Files.txt"));
                foreach (string line in lines)
                {
                    // Line format is path,zip,md5. The first comma ends the file and the last
                    // starts the hash, so the zip is everything between them. Example:
                    // "Data\Map\a.dat,a.zip,0A1B" gives file "Data\Map\a.dat", folder "Data\Map",
                    // zip "a.zip", hash "0a1b". A line with one comma has c1 == c2 and is skipped.
                    int c1 = line.IndexOf(',');
                    int c2 = line.LastIndexOf(',');
                    if (c1 <= 0 || c2 <= c1) continue; // bad line
                    string localFile = line.Substring(0, c1);
                    string path = localFile.Contains("\\") ? localFile.Substring(0, localFile.LastIndexOf('\\')) : "";
                    string zip = line.Substring(c1 + 1, c2 - c1 - 1);
                    // Entries whose target or zip path resolve outside the game or Downloads
                    // folder are dropped, for example a file "..\x.dll".
                    if (!ListEntryInsideFolder(startupPath, localFile, path, zip)) continue; // bad line
                    entries.Add(new FileCheckEntry { LocalFile = localFile, LocalPath = path, LocalZip = zip, Hash = line.Substring(c2 + 1).Trim().ToLowerInvariant() });
                }

                // A null progress means nothing is reported; each worker writes only its own
                // entry's NeedsUpdate, so the list needs no locking.
                await HashInParallelAsync(entries, delegate(FileCheckEntry en) { en.NeedsUpdate = PatchNeedsUpdate(startupPath, en); }, null);

                foreach (FileCheckEntry en in entries)
                {
                    if (en.NeedsUpdate)
                    {
                        // Both queues get an item for the same entry in the same order, which
                        // StartParallelDownloads depends on when it pairs them.
                        _downloadUrls.Enqueue(baseUrl + en.LocalPath + "\\" + en.LocalZip);
                        // Stored as "zipPath,targetPath" in one string; the target comes after the
                        // last comma that the game folder follows.
                        _unzips.Enqueue(startupPath + "\\Downloads\\" + en.LocalPath + "\\" + en.LocalZip + "," + startupPath + "\\" + en.LocalFile);
                    }
                }

                // Nothing to fetch: the check ends here with controls re-enabled.
                if (_downloadUrls.Count == 0)
                {
                    UpdateCheckFinished("Client is up to date");
                    return;
                }

                // The queue check is complete, but downloads are still starting/running.
                _updateCheckBusy = false;
                ready = true;
                StartParallelDownloads();
            }
            catch (Exception)
            {
                UpdateCheckFinished("Could not check for updates");
            }
        }

        /// <summary>
        /// Raised on the UI thread when Files.txt has finished. A download error or cancel ends the
        /// check; otherwise the list is processed.
        /// </summary>
        private void Patch_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            StatusLabel1.Visible = true;
            StatusLabel2.Visible = true;
            StatusLabel3.Visible = true;
            progressBarEx1.Visible = true;
            if (e.Error != null || e.Cancelled)
            {
                UpdateCheckFinished("Could not check for updates");
                return;
            }
            else CheckForClientUpdatesAsync();
        }

        /// <summary>
        /// Shows the share of Files.txt received so far as a percentage.
        /// </summary>
        private void Patch_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
                double bytesIn = e.BytesReceived;
                double totalBytes = e.TotalBytesToReceive;
                double percentage = bytesIn / totalBytes * 100;
                // Without a length the total is -1, so the share is clamped like the binary's.
                progressBarEx1.Value = Math.Max(0, Math.Min(100, (int)percentage));
        }

        // Fill the dropdown from accounts.txt without firing SelectedIndexChanged
        // while we're doing it (SelectedIndexChanged loads the picked account).
        void RefreshAccountList()
        {
            if (_accounts == null) return;
            string current = txtboxUsername.Text;
            _accountLoadSuppress = true;
            txtboxUsername.Items.Clear();
            txtboxUsername.Items.AddRange(_accounts.UsernameList());
            // The text typed before the rebuild is put back, so refreshing the list does not lose
            // the name being edited.
            txtboxUsername.Text = current;
            _accountLoadSuppress = false;
        }

        // Picking an account from the dropdown: restore this account's stored
        // password and server, and write its settings into the game files so
        // it logs in with the graphics/audio/camera settings it was saved with.
        void txtboxUsername_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_accountLoadSuppress || _accounts == null) return;
            string user = txtboxUsername.SelectedItem as string;
            // Falls back to the typed text when no list item is selected.
            if (string.IsNullOrEmpty(user)) user = txtboxUsername.Text;
            AccountStore.Account acct = _accounts.Find(user);
            if (acct == null) return;
            txtboxPassword.Text = acct.Password;
            if (!string.IsNullOrEmpty(acct.Server))
            {
                serverbutton1.Text = acct.Server;
                // The lower button gets the other server: "Frontier" gives "Crimson", anything
                // else gives "Frontier". A changed serverbutton1 text fires
                // Serverbutton1_TextChanged, which reloads the page and starts a patch check.
                serverbutton2.Text = (acct.Server == "Frontier" ? "Crimson" : "Frontier");
                Properties.Settings.Default.serverbutton1 = serverbutton1.Text;
                Properties.Settings.Default.serverbutton2 = serverbutton2.Text;
                Properties.Settings.Default.Save();
            }
            _accounts.ApplyIni(acct);
        }

        // "+" button: store the current username + password + server for that
        // account, so switching accounts later restores both.
        void btnSaveAccount_Click(object sender, EventArgs e)
        {
            string user = txtboxUsername.Text.Trim();
            if (user.Length == 0)
            {
                MessageBox.Show("Enter a username first, then click + to save the account.");
                return;
            }
            // The account is saved under the selected server, which is always the text of
            // serverbutton1.
            _accounts.AddOrUpdate(user, txtboxPassword.Text, serverbutton1.Text);
            // Rebuilding the list would otherwise leave the combo without the new name, so the
            // trimmed name is set again afterwards.
            RefreshAccountList();
            txtboxUsername.Text = user;
            // The saved account also becomes the last-used one, whether or not the remember box is
            // ticked; FrmMain_FormClosed clears it on exit if the box is off.
            Properties.Settings.Default.userName = user;
            Properties.Settings.Default.passUser = AccountStore.Protect(txtboxPassword.Text);
            Properties.Settings.Default.Save();
            MessageBox.Show("Account \"" + user + "\" saved (password, server, and current graphics settings).");
        }

        /// <summary>
        /// Unticking clears the saved name and password at once; ticking stores the current values
        /// straight away.
        /// </summary>
        private void RememberCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (RememberCheckBox.Checked)
            {
                RFLauncher.Properties.Settings.Default.userName = txtboxUsername.Text;
                RFLauncher.Properties.Settings.Default.passUser = AccountStore.Protect(txtboxPassword.Text);
                RFLauncher.Properties.Settings.Default.CheckBox = true;
                RFLauncher.Properties.Settings.Default.Save();
            }
            else
            {
                RFLauncher.Properties.Settings.Default.userName = "";
                RFLauncher.Properties.Settings.Default.passUser = "";
                RFLauncher.Properties.Settings.Default.CheckBox = false;
                RFLauncher.Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Clearing FirstStart here makes the chat-app hint appear only on the first run. The
        /// server pair is saved only for the two known names. The Update folder, holding Files.txt,
        /// BinHash.txt and FullFiles.txt, is removed.
        /// </summary>
        private void FrmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            RFLauncher.Properties.Settings.Default.FirstStart = false;
            if (RememberCheckBox.Checked)
            {
                RFLauncher.Properties.Settings.Default.userName = txtboxUsername.Text;
                RFLauncher.Properties.Settings.Default.passUser = AccountStore.Protect(txtboxPassword.Text);
                RFLauncher.Properties.Settings.Default.CheckBox = true;
            }
            if (!RememberCheckBox.Checked)
            {
                RFLauncher.Properties.Settings.Default.userName = "";
                RFLauncher.Properties.Settings.Default.passUser = "";
                RFLauncher.Properties.Settings.Default.CheckBox = false;
            }
            if (serverbutton1.Text == "Frontier")
            {
                RFLauncher.Properties.Settings.Default.serverbutton1 = "Frontier";
                RFLauncher.Properties.Settings.Default.serverbutton2 = "Crimson";
            }
            if (serverbutton1.Text == "Crimson")
            {
                RFLauncher.Properties.Settings.Default.serverbutton1 = "Crimson";
                RFLauncher.Properties.Settings.Default.serverbutton2 = "Frontier";
            }
            RFLauncher.Properties.Settings.Default.FontButton1 = Font1Button.Text;
            RFLauncher.Properties.Settings.Default.FontButton2 = Font2Button.Text;
            RFLauncher.Properties.Settings.Default.FontButton3 = Font3Button.Text;
            RFLauncher.Properties.Settings.Default.CheckState = FrontierSelected;
            Properties.Settings.Default.Save();
            try
            {
                Directory.Delete(Application.StartupPath + "//Update", true);
            }
            catch (Exception) {
            }
        }

        // little checkbox up by the server buttons, with its label on the right of the box
        void CreateRouteToggle()
        {
            chkAsiaRoute = new CheckBox
            {
                Name = "chkAsiaRoute",
                AutoSize = true,
                CheckAlign = ContentAlignment.MiddleCenter,
                FlatStyle = FlatStyle.Flat,
                Text = "",
                Location = new Point(705, 13),
                Size = new Size(12, 11),
                TabStop = false,
                UseVisualStyleBackColor = false,
                BackColor = Color.Transparent,
                ForeColor = Theme.Accent,
                Cursor = Cursors.Hand
            };
            chkAsiaRoute.FlatAppearance.BorderColor = Theme.TextDim;
            chkAsiaRoute.FlatAppearance.CheckedBackColor = Theme.Field;
            lblAsiaRoute = new Label
            {
                Name = "lblAsiaRoute",
                AutoSize = true,
                Text = "Asia route",
                Location = new Point(721, 11),
                BackColor = Color.Transparent,
                ForeColor = Theme.TextDim,
                Font = Theme.UiSmall,
                Cursor = Cursors.Hand
            };
            // The label toggles the box, so it works as its caption; that toggle fires
            // CheckedChanged like a direct click.
            lblAsiaRoute.Click += (s, e) => chkAsiaRoute.Checked = !chkAsiaRoute.Checked;
            chkAsiaRoute.CheckedChanged += (s, e) =>
            {
                // Skipped during the restore in FrmMain_Load; a real change is saved and the ping
                // re-measured for the new route.
                if (_routeLoadSuppress) return;
                Properties.Settings.Default.AsiaGate = chkAsiaRoute.Checked;
                Properties.Settings.Default.Save();
                StartPing();
            };
            toolTip2.SetToolTip(chkAsiaRoute, "Connect through our relay server in Singapore instead of straight to the server in the UK.\r\nThis can lower lag for players in South-East Asia (Indonesia, the Philippines, Malaysia...).\r\nLeave it off anywhere else. The ping next to it shows the route that is ticked.");
            toolTip2.SetToolTip(lblAsiaRoute, "Connect through our relay server in Singapore instead of straight to the server in the UK.\r\nThis can lower lag for players in South-East Asia (Indonesia, the Philippines, Malaysia...).\r\nLeave it off anywhere else. The ping next to it shows the route that is ticked.");
            Controls.Add(chkAsiaRoute);
            Controls.Add(lblAsiaRoute);
        }

        // Ping the gateway of the route that is ticked, in the background.
        void StartPing()
        {
            // This call's sequence number; a later StartPing makes this probe's result stale.
            int seq = ++_pingSeq;
            // The checkbox picks the direct or relay host and FrontierSelected picks the port of
            // the selected server; both are read on the UI thread before the probe thread starts.
            string host = chkAsiaRoute.Checked ? Properties.Settings.Default.AsiaRouteHost : Properties.Settings.Default.DirectRouteHost;
            int port = FrontierSelected ? 10001 : 10002;
            PingLabel.Text = "Ping ...";
            new Thread(delegate()
            {
                long result = -1;
                // Best of three TCP connects, 200 ms apart, each with a 3 s timeout. Example: 48,
                // failed, 45 gives "Ping 45 ms"; three failures give "Ping -". The worst case is
                // about 9.4 s.
                for (int i = 0; i < 3; i++)
                {
                    long ms = TcpConnectMs(host, port, 3000);
                    if (ms >= 0 && (result < 0 || ms < result)) result = ms;
                    if (i < 2) Thread.Sleep(200);
                }
                string text = result >= 0 ? ("Ping " + result + " ms") : "Ping -";
                try
                {
                    // Back on the UI thread; the catch covers a form that has already closed.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (seq == _pingSeq) PingLabel.Text = text;
                    });
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        // TCP connect time in ms, -1 if it fails.
        static long TcpConnectMs(string host, int port, int timeoutMs)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    IAsyncResult ar = c.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return -1;
                    c.EndConnect(ar);
                    sw.Stop();
                    return sw.ElapsedMilliseconds;
                }
            }
            catch { return -1; }
        }

        public bool IsApplicationInstalled(string p_name)
        {
            // The three uninstall roots cover per-user installs, machine-wide installs, and 32-bit
            // apps on 64-bit Windows.
            string[] locations = { @"HKCU|SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"HKLM|SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"HKLM|SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall" }; 
            foreach (string p_location in locations)
            {
                try
                {
                    RegistryKey baseKey = p_location.StartsWith("HKCU") ? Registry.CurrentUser : Registry.LocalMachine;
                    // Substring(5) strips the five-character "HKCU|" or "HKLM|" prefix.
                    using (RegistryKey key = baseKey.OpenSubKey(p_location.Substring(5)))
                    {
                        if (key == null) continue;
                        foreach (string skName in key.GetSubKeyNames())
                        {
                            using (RegistryKey sk = key.OpenSubKey(skName))
                            {
                                object nameVal = sk == null ? null : sk.GetValue("DisplayName");
                                // DisplayName must equal the given name apart from case; a name
                                // with a suffix, such as a version number, does not match.
                                if (nameVal != null && p_name.Equals(nameVal as string, StringComparison.OrdinalIgnoreCase))
                                    return true;
                            }
                        }
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Shows a message when the .NET 4.x Full key has no Release value; any Release value at
        /// all counts as installed.
        /// </summary>
        public void Get45PlusFromRegistry()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    if (key == null || key.GetValue("Release") == null)
                    {
                        MessageBox.Show("You need .NET Framework 4.5.2 or later installed.");
                    }
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Opens the invite link in the default browser through the shell.
        /// </summary>
        private void DiscordlinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            
            Process.Start("https://discord.gg/INVITE_CODE");
        }





        private void CheckFilesButton_Click(object sender, EventArgs e)
        {
            // The same verify flow that OfferInstall uses for installs.
            StartVerify();
        }

        private void Serverbutton1_MouseClick(object sender, MouseEventArgs e)
        {
            // Starts the one-step expand or collapse animation of the second server row.
            serversTimer.Start();
        }

        private void Serverbutton2_MouseClick(object sender, MouseEventArgs e)
        {
            // Besides collapsing the row, swapping the names changes serverbutton1's text, and
            // Serverbutton1_TextChanged switches the server.
            serversTimer.Start();

            if (serverbutton1.Text == "Frontier")
            {
                serverbutton1.Text = "Crimson";
                serverbutton2.Text = "Frontier";
            }
            else if (serverbutton1.Text == "Crimson")
            {
                serverbutton1.Text = "Frontier";
                serverbutton2.Text = "Crimson";
            }
        }

        /// <summary>
        /// The interval is 1 ms, but each tick moves a whole 26 px row, so one tick finishes the
        /// animation. Closed: 0 + 26 = 26 ≥ 26, so the row is open and the arrow flips. Open: 26 −
        /// 26 = 0, so it closes.
        /// </summary>
        private void ServersTimer_Tick(object sender, EventArgs e)
        {
            if (IsServersOpen == true)
            {
                serverbutton2.Height -= DropRowHeight;
                if (serverbutton2.Height <= 0)
                {
                    serverbutton1.Image = Properties.Resources.Expand_Arrow_20px;
                    serversTimer.Stop();
                    IsServersOpen = false;
                }
            }

            else if (IsServersOpen == false)
            {
                serverbutton2.Height += DropRowHeight;
                if (serverbutton2.Height >= DropRowHeight)
                {
                    serverbutton1.Image = Properties.Resources.Collapse_Arrow_20px;
                    serversTimer.Stop();
                    IsServersOpen = true;
                }
            }
        }

        /// <summary>
        /// Only the two known names switch the server. FrontierSelected becomes true for Frontier.
        /// RequestPatchList does nothing while a download batch or verify runs, so a switch then
        /// reloads only the page.
        /// </summary>
        private void Serverbutton1_TextChanged(object sender, EventArgs e)
        {
            if (serverbutton1.Text == "Crimson" || serverbutton1.Text == "Frontier")
            {
                FrontierSelected = (serverbutton1.Text == "Frontier");
                // The news panel follows the server, so changing server here is what reloads it.
                LoadPage(LauncherPageUrl(serverbutton1.Text));
                RequestPatchList();
            }
        }

        private void Font1Button_MouseClick(object sender, MouseEventArgs e)
        {
            // Opens or closes the two hidden font rows.
            fontsTimer.Start();
        }
        /// <summary>
        /// Same one-tick animation as ServersTimer_Tick, applied to both font rows; Font2Button's
        /// height decides when it ends.
        /// </summary>
        private void FontsTimer_Tick(object sender, EventArgs e)
        {
            if (IsFontsOpen == true)
            {
                Font2Button.Height -= DropRowHeight;
                Font3Button.Height -= DropRowHeight;
                if (Font2Button.Height <= 0)
                {
                    Font1Button.Image = Properties.Resources.Expand_Arrow_20px;
                    fontsTimer.Stop();
                    IsFontsOpen = false;
                }
            }

            else if (IsFontsOpen == false)
            {
                Font2Button.Height += DropRowHeight;
                Font3Button.Height += DropRowHeight;
                if (Font2Button.Height >= DropRowHeight)
                {
                    Font1Button.Image = Properties.Resources.Collapse_Arrow_20px;
                    fontsTimer.Stop();
                    IsFontsOpen = true;
                }
            }
        }
        private void Font2Button_MouseClick(object sender, MouseEventArgs e)
        {
            fontsTimer.Start();
            // Copying the row's text into Font1Button fires Font1Button_TextChanged, which refills
            // the rows. The font reaches the game only on the next PLAY.
            Font1Button.Text = Font2Button.Text;
        }

        private void Font3Button_MouseClick(object sender, MouseEventArgs e)
        {
            fontsTimer.Start();
            Font1Button.Text = Font3Button.Text;
        }

        /// <summary>
        /// Whichever font is shown, the other two fill the rows in a fixed order. Example: choosing
        /// Verdana while Arial is shown leaves rows Arial and LucidaConsole. An unknown name leaves
        /// the rows as they were.
        /// </summary>
        private void Font1Button_TextChanged(object sender, EventArgs e)
        {
            if (Font1Button.Text == "Arial")
            {
                Font2Button.Text = "LucidaConsole";
                Font3Button.Text = "Verdana";
            }

            if (Font1Button.Text == "LucidaConsole")
            {
                Font2Button.Text = "Arial";
                Font3Button.Text = "Verdana";
            }

            if (Font1Button.Text == "Verdana")
            {
                Font2Button.Text = "Arial";
                Font3Button.Text = "LucidaConsole";
            }



        }
        /// <summary>
        /// Both tooltips are owner-drawn, so both Draw handlers hand off to DrawThemedTip.
        /// </summary>
        private void FonttoolTip_Draw(object sender, DrawToolTipEventArgs e)
        {
            DrawThemedTip(e);
        }

        private void FonttoolTip2_Draw(object sender, DrawToolTipEventArgs e)
        {
            DrawThemedTip(e);
        }
        /// <summary>
        /// Same WM_NCLBUTTONDOWN drag trick as FrmMain_MouseDown, so the ping label can drag the
        /// window.
        /// </summary>
        private void PingLabel_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ReleaseCapture();
                SendMessage(this.Handle, 0xA1, 0x2, 0);
            }
        }


        /// <summary>
        /// The button text names the page the next click will show. Returning to the launcher page
        /// also re-requests the patch list, which does nothing while another flow is busy.
        /// </summary>
        private void WebSiteButton_Click(object sender, EventArgs e)
        {
            if (WebSiteButton.Text == "WebSite")
            {
                WebSiteButton.Text = "Launcher";
                LoadPage(Properties.Settings.Default.GameSiteUrl + "dashboard");
            }
            else
            {
                WebSiteButton.Text = "WebSite";
                LoadPage(LauncherPageUrl(serverbutton1.Text));
                RequestPatchList();
            }
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;
        private RFLauncher.ProgressBarEx progressBarEx1;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Button btnMinimise;
        private System.Windows.Forms.Label lblUsername;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.Button btnSaveAccount;
        private System.Windows.Forms.TextBox txtboxPassword;
        private System.Windows.Forms.Button btnSettings;
        private System.Windows.Forms.Button btnClose;
        public System.Windows.Forms.Button btnStartGame;
        private System.Windows.Forms.Label lblAutoSelect;
        private System.Windows.Forms.CheckBox RememberCheckBox;
        private System.Windows.Forms.Label VersionLabel;
        private System.Windows.Forms.Label StatusLabel1;
        private System.Windows.Forms.Label StatusLabel2;
        private System.Windows.Forms.Label StatusLabel3;
        public System.Windows.Forms.Label PingLabel;
        public System.Windows.Forms.Button CheckFilesButton;
        private System.Windows.Forms.Timer serversTimer;
        public System.Windows.Forms.Button serverbutton1;
        public System.Windows.Forms.Button serverbutton2;
        public System.Windows.Forms.Button Font1Button;
        public System.Windows.Forms.Button Font2Button;
        public System.Windows.Forms.Button Font3Button;
        private System.Windows.Forms.Timer fontsTimer;
        private System.Windows.Forms.ToolTip toolTip1;
        public System.Windows.Forms.Button WebSiteButton;
        private System.Windows.Forms.ToolTip toolTip2;
        /// <summary>
        /// Created in CreateAccountBox, not in InitializeComponent, so it is null until the
        /// constructor reaches that call.
        /// </summary>
        private FlatAccountBox txtboxUsername;

        /// <summary>
        /// Lays out the controls with their starting colours, most of which ApplyTheme later
        /// replaces. The second server row and both hidden font rows start at height 0, collapsed.
        /// PLAY starts disabled until a check enables it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmMain));
            this.lblUsername = new System.Windows.Forms.Label();
            this.lblPassword = new System.Windows.Forms.Label();
            this.btnSaveAccount = new System.Windows.Forms.Button();
            this.txtboxPassword = new System.Windows.Forms.TextBox();
            this.btnStartGame = new System.Windows.Forms.Button();
            this.btnSettings = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.lblAutoSelect = new System.Windows.Forms.Label();
            this.RememberCheckBox = new System.Windows.Forms.CheckBox();
            this.VersionLabel = new System.Windows.Forms.Label();
            this.StatusLabel1 = new System.Windows.Forms.Label();
            this.StatusLabel2 = new System.Windows.Forms.Label();
            this.StatusLabel3 = new System.Windows.Forms.Label();
            this.PingLabel = new System.Windows.Forms.Label();
            this.CheckFilesButton = new System.Windows.Forms.Button();
            this.serversTimer = new System.Windows.Forms.Timer(this.components);
            this.serverbutton2 = new System.Windows.Forms.Button();
            this.Font2Button = new System.Windows.Forms.Button();
            this.Font3Button = new System.Windows.Forms.Button();
            this.fontsTimer = new System.Windows.Forms.Timer(this.components);
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);

            this.Font1Button = new System.Windows.Forms.Button();
            this.serverbutton1 = new System.Windows.Forms.Button();
            this.WebSiteButton = new System.Windows.Forms.Button();
            this.toolTip2 = new System.Windows.Forms.ToolTip(this.components);
            this.progressBarEx1 = new RFLauncher.ProgressBarEx();
            this.lblTitle = new System.Windows.Forms.Label();
            this.btnMinimise = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblUsername
            // 
            this.lblUsername.AutoSize = true;
            this.lblUsername.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.lblUsername.Location = new System.Drawing.Point(10, 46);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new System.Drawing.Size(58, 13);
            this.lblUsername.TabIndex = 0;
            this.lblUsername.Text = "Account";
            this.lblUsername.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FrmMain_MouseDown);
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.lblPassword.Location = new System.Drawing.Point(202, 46);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(56, 13);
            this.lblPassword.TabIndex = 1;
            this.lblPassword.Text = "Password";
            this.lblPassword.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FrmMain_MouseDown);
            // 
            // btnSaveAccount  (the "+" button)
            // 
            this.btnSaveAccount.BackColor = System.Drawing.Color.Black;
            this.btnSaveAccount.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnSaveAccount.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.btnSaveAccount.Location = new System.Drawing.Point(380, 40);
            this.btnSaveAccount.Name = "btnSaveAccount";
            this.btnSaveAccount.Size = new System.Drawing.Size(26, 26);
            this.btnSaveAccount.TabIndex = 6;
            this.btnSaveAccount.Text = "+";
            this.btnSaveAccount.UseVisualStyleBackColor = false;
            this.toolTip2.SetToolTip(this.btnSaveAccount, "Save/Update this account (username + password + server + current graphics settings)");
            this.btnSaveAccount.Click += new System.EventHandler(this.btnSaveAccount_Click);
            // 
            // txtboxPassword
            // 
            this.txtboxPassword.BackColor = System.Drawing.Color.Black;
            this.txtboxPassword.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtboxPassword.ForeColor = System.Drawing.Color.White;
            this.txtboxPassword.Location = new System.Drawing.Point(266, 45);
            this.txtboxPassword.MaxLength = 13;
            this.txtboxPassword.Name = "txtboxPassword";
            this.txtboxPassword.PasswordChar = '*';
            this.txtboxPassword.Size = new System.Drawing.Size(104, 16);
            this.txtboxPassword.TabIndex = 3;
            // 
            // btnStartGame
            // 
            this.btnStartGame.BackColor = System.Drawing.Color.Black;
            this.btnStartGame.Enabled = false;
            this.btnStartGame.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnStartGame.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.btnStartGame.Location = new System.Drawing.Point(832, 37);
            this.btnStartGame.Name = "btnStartGame";
            this.btnStartGame.Size = new System.Drawing.Size(133, 32);
            this.btnStartGame.TabIndex = 4;
            this.btnStartGame.Text = "PLAY";
            this.btnStartGame.UseVisualStyleBackColor = false;
            this.btnStartGame.Click += new System.EventHandler(this.BtnStartGame_Click);
            // 
            // btnSettings
            // 
            this.btnSettings.BackColor = System.Drawing.Color.Black;
            this.btnSettings.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnSettings.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.btnSettings.Location = new System.Drawing.Point(748, 40);
            this.btnSettings.Name = "btnSettings";
            this.btnSettings.Size = new System.Drawing.Size(76, 26);
            this.btnSettings.TabIndex = 5;
            this.btnSettings.Text = "Settings";
            this.btnSettings.UseVisualStyleBackColor = false;
            this.btnSettings.Click += new System.EventHandler(this.BtnSettings_Click);
            // 
            // btnClose
            // 
            this.btnClose.BackColor = System.Drawing.Color.Red;
            this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnClose.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.btnClose.Location = new System.Drawing.Point(939, 4);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(32, 26);
            this.btnClose.TabIndex = 6;
            this.btnClose.Text = "";
            this.btnClose.UseVisualStyleBackColor = false;
            this.btnClose.Click += new System.EventHandler(this.BtnClose_Click);
            // 
            // lblAutoSelect
            // 
            this.lblAutoSelect.AutoSize = true;
            this.lblAutoSelect.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.lblAutoSelect.Location = new System.Drawing.Point(432, 46);
            this.lblAutoSelect.Name = "lblAutoSelect";
            this.lblAutoSelect.Size = new System.Drawing.Size(60, 13);
            this.lblAutoSelect.TabIndex = 7;
            this.lblAutoSelect.Text = "Auto-select";
            this.lblAutoSelect.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FrmMain_MouseDown);
            // 
            // RememberCheckBox
            // 
            this.RememberCheckBox.AutoSize = true;
            this.RememberCheckBox.CheckAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.RememberCheckBox.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.RememberCheckBox.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.RememberCheckBox.Location = new System.Drawing.Point(416, 47);
            this.RememberCheckBox.Name = "RememberCheckBox";
            this.RememberCheckBox.Size = new System.Drawing.Size(12, 11);
            this.RememberCheckBox.TabIndex = 8;
            this.toolTip2.SetToolTip(this.RememberCheckBox, "Auto-select your last-used account (and fill its password) when the launcher starts.");
            this.RememberCheckBox.UseVisualStyleBackColor = true;
            this.RememberCheckBox.CheckedChanged += new System.EventHandler(this.RememberCheckBox_CheckedChanged);
            // 
            // VersionLabel
            // 
            this.VersionLabel.AutoSize = true;
            this.VersionLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 5.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.VersionLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.VersionLabel.Location = new System.Drawing.Point(130, 14);
            this.VersionLabel.Name = "VersionLabel";
            this.VersionLabel.Size = new System.Drawing.Size(26, 7);
            this.VersionLabel.TabIndex = 10;
            this.VersionLabel.Text = "0.0.0.0";
            this.VersionLabel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FrmMain_MouseDown);
            // 
            // StatusLabel1
            // 
            this.StatusLabel1.BackColor = System.Drawing.Color.Black;
            this.StatusLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.StatusLabel1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.StatusLabel1.Location = new System.Drawing.Point(94, 419);
            this.StatusLabel1.Name = "StatusLabel1";
            this.StatusLabel1.Size = new System.Drawing.Size(290, 18);
            this.StatusLabel1.TabIndex = 11;
            this.StatusLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.StatusLabel1.Visible = false;
            this.StatusLabel1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FrmMain_MouseDown);
            // 
            // StatusLabel2
            // 
            this.StatusLabel2.BackColor = System.Drawing.Color.Black;
            this.StatusLabel2.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.StatusLabel2.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.StatusLabel2.Location = new System.Drawing.Point(386, 419);
            this.StatusLabel2.Name = "StatusLabel2";
            this.StatusLabel2.Size = new System.Drawing.Size(200, 18);
            this.StatusLabel2.TabIndex = 16;
            this.StatusLabel2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.StatusLabel2.Visible = false;
            this.StatusLabel2.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FrmMain_MouseDown);
            // 
            // StatusLabel3
            // 
            this.StatusLabel3.BackColor = System.Drawing.Color.Black;
            this.StatusLabel3.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.StatusLabel3.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.StatusLabel3.Location = new System.Drawing.Point(588, 419);
            this.StatusLabel3.Name = "StatusLabel3";
            this.StatusLabel3.Size = new System.Drawing.Size(290, 18);
            this.StatusLabel3.TabIndex = 17;
            this.StatusLabel3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.StatusLabel3.Visible = false;
            this.StatusLabel3.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FrmMain_MouseDown);
            // 
            // PingLabel
            // 
            this.PingLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.PingLabel.Location = new System.Drawing.Point(790, 8);
            this.PingLabel.Name = "PingLabel";
            this.PingLabel.Size = new System.Drawing.Size(110, 20);
            this.PingLabel.TabIndex = 31;
            this.PingLabel.Text = "Ping ";
            this.PingLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.PingLabel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.PingLabel_MouseDown);
            // 
            // CheckFilesButton
            // 
            this.CheckFilesButton.BackColor = System.Drawing.Color.Black;
            this.CheckFilesButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.CheckFilesButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F);
            this.CheckFilesButton.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.CheckFilesButton.Location = new System.Drawing.Point(8, 440);
            this.CheckFilesButton.Name = "CheckFilesButton";
            this.CheckFilesButton.Size = new System.Drawing.Size(80, 24);
            this.CheckFilesButton.TabIndex = 44;
            this.CheckFilesButton.Text = "Verify Files";
            this.CheckFilesButton.UseVisualStyleBackColor = false;
            this.CheckFilesButton.Click += new System.EventHandler(this.CheckFilesButton_Click);
            // 
            // serversTimer
            // 
            this.serversTimer.Interval = 1;
            this.serversTimer.Tick += new System.EventHandler(this.ServersTimer_Tick);
            // 
            // serverbutton2
            // 
            this.serverbutton2.BackColor = System.Drawing.Color.Black;
            this.serverbutton2.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.serverbutton2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.serverbutton2.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.serverbutton2.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.serverbutton2.Location = new System.Drawing.Point(638, 66);
            this.serverbutton2.Name = "serverbutton2";
            this.serverbutton2.Size = new System.Drawing.Size(104, 0);
            this.serverbutton2.TabIndex = 54;
            this.serverbutton2.Text = "Frontier";
            this.serverbutton2.UseVisualStyleBackColor = false;
            this.serverbutton2.MouseClick += new System.Windows.Forms.MouseEventHandler(this.Serverbutton2_MouseClick);
            // 
            // Font2Button (dropdown row, hidden Lucida)
            // 
            this.Font2Button.BackColor = System.Drawing.Color.Black;
            this.Font2Button.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.Font2Button.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.Font2Button.Font = new System.Drawing.Font("Lucida Console", 8.25F);
            this.Font2Button.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.Font2Button.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.Font2Button.Location = new System.Drawing.Point(508, 66);
            this.Font2Button.Name = "Font2Button";
            this.Font2Button.Size = new System.Drawing.Size(124, 0);
            this.Font2Button.TabIndex = 57;
            this.Font2Button.Text = "LucidaConsole";
            this.Font2Button.UseVisualStyleBackColor = false;
            this.Font2Button.MouseClick += new System.Windows.Forms.MouseEventHandler(this.Font2Button_MouseClick);
            // 
            // Font3Button (dropdown row, hidden Verdana)
            // 
            this.Font3Button.BackColor = System.Drawing.Color.Black;
            this.Font3Button.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.Font3Button.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.Font3Button.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Font3Button.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.Font3Button.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.Font3Button.Location = new System.Drawing.Point(508, 92);
            this.Font3Button.Name = "Font3Button";
            this.Font3Button.Size = new System.Drawing.Size(124, 0);
            this.Font3Button.TabIndex = 58;
            this.Font3Button.Text = "Verdana";
            this.Font3Button.UseVisualStyleBackColor = false;
            this.Font3Button.MouseClick += new System.Windows.Forms.MouseEventHandler(this.Font3Button_MouseClick);
            // 
            // fontsTimer
            // 
            this.fontsTimer.Interval = 1;
            this.fontsTimer.Tick += new System.EventHandler(this.FontsTimer_Tick);
            // 
            // toolTip1
            // 
            this.toolTip1.AutoPopDelay = 10000;
            this.toolTip1.BackColor = System.Drawing.Color.Black;
            this.toolTip1.ForeColor = System.Drawing.Color.Black;
            this.toolTip1.InitialDelay = 100;
            this.toolTip1.OwnerDraw = true;
            this.toolTip1.ReshowDelay = 1000;
            this.toolTip1.Draw += new System.Windows.Forms.DrawToolTipEventHandler(this.FonttoolTip_Draw);
            // 
            // Font1Button (collapsed/selected font dropdown opener)
            // 
            this.Font1Button.BackColor = System.Drawing.Color.Black;
            this.Font1Button.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.Font1Button.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.Font1Button.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Font1Button.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.Font1Button.Image = Properties.Resources.Expand_Arrow_20px;
            this.Font1Button.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.Font1Button.Location = new System.Drawing.Point(508, 40);
            this.Font1Button.Name = "Font1Button";
            this.Font1Button.Size = new System.Drawing.Size(124, 26);
            this.Font1Button.TabIndex = 56;
            this.Font1Button.Text = "Arial";
            this.toolTip1.SetToolTip(this.Font1Button, "Select Your Game Font");
            this.Font1Button.UseVisualStyleBackColor = false;
            this.Font1Button.TextChanged += new System.EventHandler(this.Font1Button_TextChanged);
            this.Font1Button.MouseClick += new System.Windows.Forms.MouseEventHandler(this.Font1Button_MouseClick);
            // 
            // serverbutton1 (collapsed/selected server button)
            // 
            this.serverbutton1.BackColor = System.Drawing.Color.Black;
            this.serverbutton1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.serverbutton1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.serverbutton1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.serverbutton1.Image = Properties.Resources.Expand_Arrow_20px;
            this.serverbutton1.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.serverbutton1.Location = new System.Drawing.Point(638, 40);
            this.serverbutton1.Name = "serverbutton1";
            this.serverbutton1.Size = new System.Drawing.Size(104, 26);
            this.serverbutton1.TabIndex = 52;
            this.serverbutton1.Text = "Frontier";
            this.toolTip1.SetToolTip(this.serverbutton1, "Select a Server");
            this.serverbutton1.UseVisualStyleBackColor = false;
            this.serverbutton1.TextChanged += new System.EventHandler(this.Serverbutton1_TextChanged);
            this.serverbutton1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.Serverbutton1_MouseClick);
            // 
            // WebSiteButton (main web view / launcher toggle, = website swap)
            // 
            this.WebSiteButton.BackColor = System.Drawing.Color.Black;
            this.WebSiteButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.WebSiteButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F);
            this.WebSiteButton.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.WebSiteButton.Location = new System.Drawing.Point(886, 440);
            this.WebSiteButton.Name = "WebSiteButton";
            this.WebSiteButton.Size = new System.Drawing.Size(80, 24);
            this.WebSiteButton.TabIndex = 60;
            this.WebSiteButton.Text = "WebSite";
            this.WebSiteButton.UseVisualStyleBackColor = false;
            this.WebSiteButton.Click += new System.EventHandler(this.WebSiteButton_Click);
            // 
            // toolTip2
            // 
            this.toolTip2.AutomaticDelay = 100;
            this.toolTip2.AutoPopDelay = 10000;
            this.toolTip2.BackColor = System.Drawing.Color.Black;
            this.toolTip2.ForeColor = System.Drawing.Color.Black;
            this.toolTip2.InitialDelay = 100;
            this.toolTip2.OwnerDraw = true;
            this.toolTip2.ReshowDelay = 20;
            this.toolTip2.Draw += new System.Windows.Forms.DrawToolTipEventHandler(this.FonttoolTip2_Draw);
            // 
            // progressBarEx1
            // 
            this.progressBarEx1.BackColor = System.Drawing.Color.Transparent;
            this.progressBarEx1.BackgroundColor = System.Drawing.Color.Black;
            this.progressBarEx1.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.progressBarEx1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.progressBarEx1.ForeColor = System.Drawing.Color.White;
            this.progressBarEx1.GradiantColor = System.Drawing.Color.Black;
            this.progressBarEx1.GradiantPosition = RFLauncher.ProgressBarEx.GradiantArea.None;
            this.progressBarEx1.Image = null;
            this.progressBarEx1.Location = new System.Drawing.Point(94, 442);
            this.progressBarEx1.Name = "progressBarEx1";
            this.progressBarEx1.ProgressColor = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(165)))), ((int)(((byte)(68)))));
            this.progressBarEx1.RoundedCorners = false;
            this.progressBarEx1.Size = new System.Drawing.Size(784, 20);
            this.progressBarEx1.Visible = false;
            this.progressBarEx1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FrmMain_MouseDown);
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(10, 7);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(110, 21);
            this.lblTitle.TabIndex = 63;
            this.lblTitle.Text = "RF ALTRUISM";
            // 
            // btnMinimise
            // 
            this.btnMinimise.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnMinimise.Location = new System.Drawing.Point(905, 4);
            this.btnMinimise.Name = "btnMinimise";
            this.btnMinimise.Size = new System.Drawing.Size(32, 26);
            this.btnMinimise.TabIndex = 64;
            this.btnMinimise.Text = "";
            this.btnMinimise.UseVisualStyleBackColor = false;
            this.btnMinimise.Click += new System.EventHandler(this.BtnMinimise_Click);
            // 
            // FrmMain
            //
            // Dark theme is applied at runtime, see ApplyTheme below
            this.AcceptButton = this.btnStartGame;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(975, 470);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.btnMinimise);
            this.Controls.Add(this.WebSiteButton);
            this.Controls.Add(this.Font3Button);
            this.Controls.Add(this.Font2Button);
            this.Controls.Add(this.Font1Button);
            this.Controls.Add(this.serverbutton2);
            this.Controls.Add(this.serverbutton1);
            this.Controls.Add(this.CheckFilesButton);
            this.Controls.Add(this.PingLabel);
            this.Controls.Add(this.StatusLabel3);
            this.Controls.Add(this.StatusLabel2);
            this.Controls.Add(this.StatusLabel1);
            this.Controls.Add(this.progressBarEx1);
            this.Controls.Add(this.VersionLabel);
            this.Controls.Add(this.RememberCheckBox);
            this.Controls.Add(this.lblAutoSelect);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnStartGame);
            this.Controls.Add(this.btnSettings);
            this.Controls.Add(this.txtboxPassword);
            this.Controls.Add(this.btnSaveAccount);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.lblUsername);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "FrmMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PelbeTor";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FrmMain_FormClosed);
            this.Load += new System.EventHandler(this.FrmMain_Load);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FrmMain_MouseDown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        // Download everything in the queue in parallel, up to ParallelDownloads at a time, with a few retries per file.
        const int ParallelDownloads = 10;
        /// <summary>
        /// Each file gets up to three tries, with a 1 s wait after the first failure and 2 s after
        /// the second.
        /// </summary>
        const int MaxAttempts = 3;

        /// <summary>
        /// True while a batch runs; StartParallelDownloads returns at once if it is already set.
        /// </summary>
        bool _downloading = false;
        /// <summary>
        /// Updated from pool threads with Interlocked. _jobsDone counts every finished job, failed
        /// ones too, so the bar can reach 100%.
        /// </summary>
        int _jobsTotal = 0, _jobsDone = 0, _jobsFailed = 0;
        /// <summary>
        /// Live byte count for the status line; a failed attempt takes its bytes back off.
        /// </summary>
        long _bytesDone = 0;
        /// <summary>
        /// Created on first use and reused for every later batch.
        /// </summary>
        System.Windows.Forms.Timer _dlUiTimer;

        /// <summary>
        /// Async void on the UI thread. It drains the queues into jobs, refuses when the game
        /// binary is queued and the game is running from this folder, downloads up to ten at a
        /// time, then cleans up and reports through DownloadsFinished.
        /// </summary>
        async void StartParallelDownloads()
        {
            if (_downloading) return;

            // Drain the whole queue into a job list up front - everything is already queued by the time this is called.
            var jobs = new List<DownloadJob>();
            // Items are taken in pairs; if one queue were longer, its extra items would stay
            // queued.
            while (_downloadUrls.Count > 0 && _unzips.Count > 0)
            {
                string url = _downloadUrls.Dequeue();
                string unzip = _unzips.Dequeue();
                // Example item "C:\Game\Downloads\Data\a.zip,C:\Game\Data\a.dat" splits into zip
                // path "C:\Game\Downloads\Data\a.zip" and target "C:\Game\Data\a.dat".
                int c = unzip.LastIndexOf("," + Application.StartupPath + "\\", StringComparison.Ordinal);
                jobs.Add(new DownloadJob { Url = url, ZipPath = unzip.Substring(0, c), Target = unzip.Substring(c + 1) });
            }

            // An empty batch still goes through DownloadsFinished, so controls come back and a
            // running verify can end.
            if (jobs.Count == 0) { DownloadsFinished(); return; }

            // Windows locks RF_Online.bin while the game is running, so refuse before downloading anything that cannot be installed.
            if (jobs.Any(j => j.Target.EndsWith("RF_Online.bin", StringComparison.OrdinalIgnoreCase)))
            {
                // The launcher exits entirely instead of leaving a partly updated client.
                if (GameRunningHere())
                {
                    MessageBox.Show("A file that needs updating is in use please close RF Online (the copy started from this folder) and run the launcher again");
                    Application.Exit();
                    return;
                }
            }

            _downloading = true;
            // Counters are reset per batch because ShowDownloadProgress and DownloadsFinished read
            // them.
            _jobsTotal = jobs.Count; _jobsDone = 0; _jobsFailed = 0; _bytesDone = 0;
            _currentFile = "";

            // Disable controls while downloading.
            btnStartGame.Enabled = false; serverbutton1.Enabled = false; serverbutton2.Enabled = false;
            CheckFilesButton.Enabled = false;
            StatusLabel1.Visible = StatusLabel2.Visible = StatusLabel3.Visible = true;
            progressBarEx1.Visible = true;
            progressBarEx1.ShowText = true;

            // The .NET default of 2 connections per host would leave most queued downloads stalled waiting on a free socket. Raise both the process-wide default and the per-endpoint limit.
            if (ServicePointManager.DefaultConnectionLimit < 20) ServicePointManager.DefaultConnectionLimit = 20;
            try
            {
                // Raises the per-endpoint limit for the first job's host, as existing service
                // points keep their own limit.
                var sp = ServicePointManager.FindServicePoint(new Uri(jobs[0].Url));
                if (sp.ConnectionLimit < 20) sp.ConnectionLimit = 20;
            }
            catch (Exception) { }

            if (_dlUiTimer == null)
            {
                _dlUiTimer = new System.Windows.Forms.Timer { Interval = 250 };
                _dlUiTimer.Tick += (s, e) => ShowDownloadProgress();
            }
            _dlClock.Restart();
            // Progress is polled every 250 ms instead of on every buffer, which keeps pool threads
            // from flooding the UI thread.
            _dlUiTimer.Start();

            try
            {
                // One HttpClient serves every job and the semaphore admits ten at a time; the
                // ten-minute timeout applies to each request.
                using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                using (SemaphoreSlim gate = new SemaphoreSlim(ParallelDownloads))
                {
                    await Task.WhenAll(jobs.Select(async job =>
                    {
                        // ConfigureAwait(false) keeps each job on the pool; that is why the shared
                        // counters use Interlocked.
                        await gate.WaitAsync().ConfigureAwait(false);
                        try { await RunJobAsync(http, job).ConfigureAwait(false); }
                        finally { gate.Release(); }
                    }));
                }
            }
            catch (Exception)
            {
                // RunJobAsync catches per-file errors itself; anything reaching here counts against the rest of the batch.
                _jobsFailed += (_jobsTotal - _jobsDone);
            }

            // The outer await does not use ConfigureAwait(false), so this code is back on the UI
            // thread and may touch the timer and controls.
            _dlUiTimer.Stop();
            _dlClock.Stop();
            _downloading = false;

            // Removes the Downloads folder and any zips left by failed jobs.
            try { Directory.Delete(Path.Combine(Application.StartupPath, "Downloads"), true); } catch { }

            DownloadsFinished();
        }

        async Task RunJobAsync(HttpClient http, DownloadJob job)
        {
            // A label hint only: several jobs write it, and the last writer wins.
            _currentFile = Path.GetFileName(job.Target);
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                // Bytes written in this attempt, so a failure can take exactly those back off the
                // total.
                long counted = 0;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(job.ZipPath));
                    Directory.CreateDirectory(Path.GetDirectoryName(job.Target));
                    // ResponseHeadersRead streams the body to disk instead of buffering the whole
                    // zip in memory; a non-success status throws and leads to a retry.
                    using (HttpResponseMessage resp = await http.GetAsync(job.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        resp.EnsureSuccessStatusCode();
                        using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream dst = new FileStream(job.ZipPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                        {
                            byte[] buf = new byte[81920];
                            int n;
                            while ((n = await src.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                            {
                                await dst.WriteAsync(buf, 0, n).ConfigureAwait(false);
                                counted += n;
                                Interlocked.Add(ref _bytesDone, n);
                            }
                        }
                    }
                    // Extraction runs off the pool thread's I/O loop. Failures here come from opening
                    // the zip, replacing the file or deleting the zip.
                    await Task.Run(() =>
                    {
                        using (ZipArchive archive = ZipFile.OpenRead(job.ZipPath))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries) ReplacePossiblyLockedFile(job.Target, entry);
                        }
                        File.Delete(job.ZipPath);
                    }).ConfigureAwait(false);
                    Interlocked.Increment(ref _jobsDone);
                    return;
                }
                catch (Exception)
                {
                    // The failed attempt's bytes and partial zip are removed before the next try.
                    Interlocked.Add(ref _bytesDone, -counted);
                    try { if (File.Exists(job.ZipPath)) File.Delete(job.ZipPath); } catch { }
                    // Linear backoff: 1000 ms after attempt 1, 2000 ms after attempt 2, no wait
                    // after the last.
                    if (attempt < MaxAttempts) await Task.Delay(1000 * attempt).ConfigureAwait(false);
                }
            }
            // After three failed tries the job counts as both done and failed, so the file count
            // still completes.
            Interlocked.Increment(ref _jobsDone);
            Interlocked.Increment(ref _jobsFailed);
        }

        /// <summary>
        /// Example: 37 of 120 files done gives 37 × 100 / 120 = 30% and "Files remaining 83".
        /// Max(1, …) guards an empty batch.
        /// </summary>
        void ShowDownloadProgress()
        {
            int done = _jobsDone, total = Math.Max(1, _jobsTotal);
            long bytes = Interlocked.Read(ref _bytesDone);
            double sec = Math.Max(0.001, _dlClock.Elapsed.TotalSeconds);
            progressBarEx1.Value = (int)((long)done * 100 / total);
            progressBarEx1.Text = "Files remaining " + (_jobsTotal - done);
            StatusLabel1.Text = _currentFile;
            StatusLabel2.Text = string.Format("{0} / {1} files  ({2:0.0} MB)", done, _jobsTotal, bytes / 1024d / 1024d);
            StatusLabel3.Text = string.Format("{0:0.00} MB/s", (bytes / 1024d / 1024d) / sec);
        }

        /// <summary>
        /// Runs on the UI thread for every batch, empty or not. It re-enables controls and reports
        /// failures. A clean batch may complete a verify; a batch with failures during a verify
        /// ends the verify with the failure text.
        /// </summary>
        void DownloadsFinished()
        {
            ready = true;
            progressBarEx1.Value = 0;
            progressBarEx1.ShowPercentage = false;
            progressBarEx1.Text = "";
            StatusLabel1.Text = "";
            StatusLabel3.Text = "";
            // Example: 2 failed jobs show "2 files failed to download - press Verify Files".
            StatusLabel2.Text = _jobsFailed > 0
                ? _jobsFailed + (_jobsFailed == 1 ? " file failed to download - press Verify Files" : " files failed to download - press Verify Files")
                : "Client is up to date";
            btnStartGame.Enabled = true; serverbutton1.Enabled = true; serverbutton2.Enabled = true;
            CheckFilesButton.Enabled = true;
            if (_jobsFailed == 0) OnUpdateQueueDrained();
            else if (_verifying) VerifyFinished(StatusLabel2.Text);
        }

        // Files a verify never replaces even if the server's version differs: the launcher itself, RF_Online.bin (updated by PLAY), CEF runtime files, and the folders the launcher writes locally.
        static readonly string[] VerifySkipFolders = { @"cef\", @"locales\", @"update\", @"downloads\", @"webview2\" };
        // Top-level-only filenames (no backslash => only skipped when the local entry has no folder part, i.e. sits directly in the game root).
        static readonly string[] VerifySkipFiles = {
            "pelbetor.exe", "rf_online.bin",
            "libcef.dll", "chrome_elf.dll", "libegl.dll", "libglesv2.dll", "d3dcompiler_47.dll",
            "icudtl.dat", "snapshot_blob.bin", "v8_context_snapshot.bin", "natives_blob.bin", "debug.log", "cef.pak", "cef_100_percent.pak", "cef_200_percent.pak", "cef_extensions.pak", "devtools_resources.pak"
        };

        /// <summary>
        /// The key is normalised: forward slashes become backslashes, leading backslashes go and
        /// the case is lowered. Example: "/CEF/x.pak" becomes "cef\x.pak", skipped by folder;
        /// "RF_Online.bin" is skipped by name; "Data\rf_online.bin" is not, since it has a folder
        /// part.
        /// </summary>
        static bool VerifySkips(string localFile)
        {
            if (IsInstallMarker(localFile)) return true;
            string key = localFile.Replace('/', '\\').TrimStart('\\').ToLowerInvariant();
            foreach (string folder in VerifySkipFolders) if (key.StartsWith(folder)) return true;
            if (!key.Contains("\\"))
            {
                foreach (string name in VerifySkipFiles) if (key == name) return true;
                // Root-level files whose names start with "cefsharp." are skipped as well.
                if (key.StartsWith("cefsharp.")) return true;
            }
            return false;
        }

        /// <summary>
        /// Fills the tip with the header colour and draws a one-pixel border inset by one, so its
        /// right and bottom edges stay inside Bounds. The text gets a few pixels of padding and
        /// word-wraps.
        /// </summary>
        static void DrawThemedTip(DrawToolTipEventArgs e)
        {
            using (SolidBrush b = new SolidBrush(Theme.Header)) e.Graphics.FillRectangle(b, e.Bounds);
            using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
            TextRenderer.DrawText(e.Graphics, e.ToolTipText, Theme.UiSmall, new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 2, e.Bounds.Width - 6, e.Bounds.Height - 4), Theme.Text, TextFormatFlags.WordBreak);
        }

        /// <summary>
        /// Upper limit on files hashed at once by HashInParallelAsync.
        /// </summary>
        const int HashParallel = 32;

        /// <summary>Run <paramref name="work"/> over the items with at most 32 at a time.</summary>
        static async Task HashInParallelAsync<T>(IList<T> items, Action<T> work, IProgress<int> progress)
        {
            int done = 0;
            using (SemaphoreSlim gate = new SemaphoreSlim(HashParallel))
            {
                var tasks = new List<Task>(items.Count);
                foreach (T item in items)
                {
                    // The slot is awaited before Task.Run, so at most 32 tasks exist at a time
                    // instead of one per file.
                    await gate.WaitAsync();
                    tasks.Add(Task.Run(() =>
                    {
                        try { work(item); }
                        finally
                        {
                            // The release happens in finally, so an exception in work still frees
                            // its slot; the exception then surfaces from WhenAll.
                            gate.Release();
                            int d = Interlocked.Increment(ref done);
                            // Reported every 16 completions and on the last one; 40 items report
                            // 16, 32 and 40. The count follows completion order, not list order.
                            if (progress != null && (d % 16 == 0 || d == items.Count)) progress.Report(d);
                        }
                    }));
                }
                await Task.WhenAll(tasks);
            }
        }

        // A file-list line must name a target inside the game folder and a zip inside its Downloads folder.
        private static bool ListEntryInsideFolder(string startupPath, string localFile, string localPath, string localZip)
        {
            // Both the target and the zip must resolve inside their folders after "..\" segments
            // are applied; "..\..\x.dll" fails the first test.
            string downloads = startupPath + "\\Downloads";
            return PathWithin(startupPath, startupPath + "\\" + localFile)
                && PathWithin(downloads, downloads + "\\" + localPath + "\\" + localZip);
        }

        private static bool PathWithin(string baseDir, string path)
        {
            try
            {
                // The trailing backslash keeps a sibling such as "C:\Game2" from passing as inside
                // "C:\Game". Illegal path characters make GetFullPath throw, which returns false.
                string root = Path.GetFullPath(baseDir).TrimEnd('\\') + "\\";
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// FileShare.ReadWrite lets a file another process holds open still be hashed. The output
        /// is lower-case hex without dashes, matching the lower-cased list hashes; bytes 0A-1B give
        /// "0a1b".
        /// </summary>
        static string Md5Hex(string file)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Order matters: a missing file is always repaired, even a keep-if-present one; a present
        /// keep file never is; anything else is compared by hash, and a read error counts as
        /// needing repair.
        /// </summary>
        static bool VerifyNeedsRepair(string startupPath, VerifyEntry en)
        {
            string localFile = Path.Combine(startupPath, en.LocalFile);
            if (!File.Exists(localFile)) return true;
            if (VerifyKeepsExisting(en.LocalFile)) return false; // the player's own file
            try { return Md5Hex(localFile) != en.Hash; } catch { return true; }
        }

        // Key binds and graphics settings — if it's there we never want to overwrite it, even if the server's template differs.
        static readonly string[] VerifyKeepIfPresent = { @"system\default.cfg", @"datatable\gamesetting.ini" };

        /// <summary>
        /// Any .ini in the game root is kept, plus the two listed paths; "R3Engine.ini" and
        /// "DataTable/GameSetting.ini" both match after normalising.
        /// </summary>
        static bool VerifyKeepsExisting(string localFile)
        {
            string key = localFile.Replace('/', '\\').TrimStart('\\').ToLowerInvariant();
            // user ini files sitting in the root (R3Engine.ini, GameSetting.ini, ...)
            if (!key.Contains("\\") && key.EndsWith(".ini")) return true;
            foreach (string p in VerifyKeepIfPresent) if (key == p) return true;
            return false;
        }

        // Verify downloads the full client's file list, repairs whatever differs, then marks the folder as a known-good install.
        static readonly string FullClientUrl = Properties.Settings.Default.GameSiteUrl + "clientupdates/fullclient/";
        /// <summary>
        /// True from StartVerify until VerifyFinished; DownloadsFinished and OnUpdateQueueDrained
        /// use it to tell a verify batch from a patch batch.
        /// </summary>
        bool _verifying = false;

        /// <summary>
        /// Verify shares the download queues with the patch check, so it refuses while that check
        /// or a batch runs or the queues are not empty. It also refuses while the game runs from
        /// this folder.
        /// </summary>
        void StartVerify()
        {
            if (_verifying) return;
            if (_updateCheckBusy || _downloading || _downloadUrls.Count > 0 || _unzips.Count > 0)
            {
                MessageBox.Show("The launcher is still checking or downloading updates. Try again when it has finished.",
                    "Verify Files", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (GameRunningHere())
            {
                // The running game holds its files open; close the game first.
                MessageBox.Show("Close RF Online (the copy started from this folder) before verifying the game files.",
                    "Verify Files", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _verifying = true;
            SetVerifyBusy(true);
            StatusLabel1.Text = "";
            StatusLabel2.Text = "Downloading the file list...";
            StatusLabel3.Text = "";
            progressBarEx1.Value = 0;

            string listPath = Path.Combine(Application.StartupPath, "Update", "FullFiles.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(listPath));
            // A fresh WebClient per verify, disposed in its own completion handler, which runs on
            // the UI thread.
            WebClient wc = new WebClient();
            wc.DownloadFileCompleted += (s, e) =>
            {
                wc.Dispose();
                if (e.Error != null || e.Cancelled) { VerifyFinished("Could not download the file list"); return; }
                // Reached only after FullFiles.txt has been saved in full.
                VerifyCheckAsync(listPath);
            };
            wc.DownloadFileAsync(new Uri(FullClientUrl + "Files.txt"), listPath);
        }

        /// <summary>
        /// One switch for the controls a verify locks and unlocks. It also shows the status labels
        /// and the progress bar.
        /// </summary>
        void SetVerifyBusy(bool busy)
        {
            CheckFilesButton.Enabled = !busy;
            btnStartGame.Enabled = !busy;
            serverbutton1.Enabled = !busy;
            serverbutton2.Enabled = !busy;
            StatusLabel1.Visible = StatusLabel2.Visible = StatusLabel3.Visible = true;
            progressBarEx1.Visible = true;
            progressBarEx1.ShowText = true;
        }

        /// <summary>
        /// Parses FullFiles.txt in the same path,zip,md5 format as the patch list, hashes the local
        /// copies in parallel and queues each file that needs repair from the full-client root.
        /// </summary>
        async void VerifyCheckAsync(string listPath)
        {
            try
            {
                string startupPath = Application.StartupPath;
                string[] lines = File.ReadAllLines(listPath);
                var entries = new List<VerifyEntry>();
                foreach (string line in lines)
                {
                    int c1 = line.IndexOf(',');
                    int c2 = line.LastIndexOf(',');
                    if (c1 <= 0 || c2 <= c1) continue; // bad line
                    string localFile = line.Substring(0, c1);
                    // Skip rules run before the path check, so skipped entries are never hashed or
                    // downloaded.
                    if (VerifySkips(localFile)) continue;
                    string zip = line.Substring(c1 + 1, c2 - c1 - 1);
                    string path = localFile.Contains("\\") ? localFile.Substring(0, localFile.LastIndexOf('\\')) : "";
                    if (!ListEntryInsideFolder(startupPath, localFile, path, zip)) continue; // bad line
                    entries.Add(new VerifyEntry { LocalFile = localFile, LocalZip = zip, Hash = line.Substring(c2 + 1).Trim().ToLowerInvariant(), LocalPath = path });
                }
                int total = entries.Count;
                // Created on the UI thread, so each report lands there. Example: 16 of 250 gives
                // 16 × 100 / 250 = 6% and "Checking files 16 / 250".
                var progress = new Progress<int>(d =>
                {
                    progressBarEx1.Value = (int)((long)d * 100 / Math.Max(1, total));
                    progressBarEx1.Text = "Checking files " + d + " / " + total;
                });

                await HashInParallelAsync(entries, en => en.Needs = VerifyNeedsRepair(startupPath, en), progress);

                int repairs = 0;
                foreach (VerifyEntry en in entries)
                {
                    if (!en.Needs) continue;
                    _downloadUrls.Enqueue(FullClientUrl + en.LocalPath + "\\" + en.LocalZip);
                    _unzips.Enqueue(startupPath + "\\Downloads\\" + en.LocalPath + "\\" + en.LocalZip + "," + startupPath + "\\" + en.LocalFile);
                    repairs++;
                }

                // The list is only needed for this pass.
                try { File.Delete(listPath); } catch { }

                // Nothing to repair: the folder is marked installed and the verify ends without a
                // download batch.
                if (repairs == 0)
                {
                    WriteInstallMarker();
                    VerifyFinished("All files are OK");
                    return;
                }

                // Repairs go through the shared batch; DownloadsFinished then ends the verify
                // through OnUpdateQueueDrained or VerifyFinished.
                StartParallelDownloads();
            }
            catch (Exception)
            {
                VerifyFinished("Verify failed");
            }
        }

        // Called from DownloadsFinished when every download succeeded.
        void OnUpdateQueueDrained()
        {
            // Only a verify needs follow-up. A clean repair batch writes the install marker, which
            // also deletes the installing flag.
            if (_verifying) { WriteInstallMarker(); VerifyFinished("Files repaired"); }
        }

        void VerifyFinished(string message)
        {
            // _verifying must be cleared before RequestPatchList below, which returns at once
            // while a verify is flagged.
            _verifying = false;
            SetVerifyBusy(false);
            progressBarEx1.Value = 0;
            progressBarEx1.Text = "";
            StatusLabel1.Text = "";
            StatusLabel2.Text = message;
            StatusLabel3.Text = "";
            // Either way the queue is now clean (repairs done, or nothing changed), so refresh the server's own status text too.
            RequestPatchList();
        }

        // =============================================================
        // Launcher-only installs: a folder without the client is offered a full download of it.

        const string InstallMarkerName = "Altruism.installed";
        /// <summary>
        /// Exists while an install verify runs; IsAltruismClient treats the folder as not installed
        /// until WriteInstallMarker deletes it.
        /// </summary>
        const string InstallingName = "Altruism.installing";

        /// <summary>
        /// Only root-level names match, after slash normalising and ignoring case, so the markers
        /// never show up as files to patch or verify.
        /// </summary>
        static bool IsInstallMarker(string localFile)
        {
            string n = localFile.Replace('/', '\\').TrimStart('\\');
            return string.Equals(n, InstallMarkerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, InstallingName, StringComparison.OrdinalIgnoreCase);
        }

        // The folder holds the client when the install marker exists or RF_Online.bin looks like the server's build; an unfinished install never counts.
        static bool IsAltruismClient()
        {
            // An unfinished install outranks both the marker and the binary check.
            if (File.Exists(InstallingPath)) return false;
            return File.Exists(InstallMarkerPath) || BinIsAltruism();
        }

        static string InstallMarkerPath { get { return Path.Combine(Application.StartupPath, InstallMarkerName); } }
        static string InstallingPath { get { return Path.Combine(Application.StartupPath, InstallingName); } }

        /// <summary>
        /// Stores a timestamp in the marker and removes the installing flag; errors are swallowed,
        /// leaving the previous state in place.
        /// </summary>
        static void WriteInstallMarker()
        {
            try
            {
                File.WriteAllText(InstallMarkerPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n");
                if (File.Exists(InstallingPath)) File.Delete(InstallingPath);
            }
            catch { }
        }

        // Read the first 4 KB of RF_Online.bin, check the PE headers and look for a section named ".chat", which marks the server's build.
        static bool BinIsAltruism()
        {
            try
            {
                string path = Path.Combine(Application.StartupPath, "RF_Online.bin");
                if (!File.Exists(path)) return false;
                // The PE headers and section table normally sit within the first 4 KB, so one read
                // covers them.
                byte[] head = new byte[0x1000];
                int read;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    read = fs.Read(head, 0, head.Length);
                // At least 64 bytes must be read and the file must start with the DOS "MZ"
                // signature.
                if (read < 0x40 || head[0] != 0x4D || head[1] != 0x5A) return false;
                // Offset 0x3C holds the file offset of the PE header.
                int pe = BitConverter.ToInt32(head, 0x3C);
                // The 24 bytes are the 4-byte "PE" signature plus the 20-byte file header, and
                // they must lie within the bytes read.
                if (pe <= 0 || pe + 24 > read || head[pe] != (byte)'P' || head[pe + 1] != (byte)'E') return false;
                // File-header field at +6: number of sections.
                int sections = BitConverter.ToUInt16(head, pe + 6);
                // File-header field at +20: size of the optional header, which the section table
                // follows.
                int optSize = BitConverter.ToUInt16(head, pe + 20);
                // Example: PE header at 0x100 with a 0xE0-byte optional header puts the first
                // section header at 0x100 + 24 + 0xE0 = 0x1F8.
                int firstSection = pe + 24 + optSize;
                for (int i = 0; i < sections; i++)
                {
                    // Each section header is 40 bytes: the third one in the example above starts
                    // at 0x1F8 + 80 = 0x248.
                    int sh = firstSection + i * 40;
                    // The scan stops at the first header whose name falls beyond the bytes read.
                    if (sh + 8 > read) break;
                    // section name ".chat"
                    if (head[sh] == 0x2E && head[sh + 1] == 0x63 && head[sh + 2] == 0x68 && head[sh + 3] == 0x61 && head[sh + 4] == 0x74 && head[sh+5] == 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Writes and deletes an empty probe file; any exception means the folder is not writable.
        /// </summary>
        static bool FolderWritable()
        {
            try // Program Files, Windows and the protected root drives are read-only to normal programs and can never be updated clean. Say so before the user downloads anything.
            {
                string test = Path.Combine(Application.StartupPath, "Altruism.writetest");
                File.WriteAllText(test, "");
                File.Delete(test);
                return true;
            }
            catch { return false; }
        }

        // ---------------------------------------------------------------
        // "Is the game still running from this folder?" via each game process's image path.

        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        /// <summary>
        /// Limited-information access, used in ProcessPath, is enough to read an image path and can
        /// open more processes than full query access.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

        /// <summary>
        /// Returns the full image path of a process, or null when it cannot be opened or queried.
        /// The buffer holds 1024 characters, and size comes back as the real length. The handle is
        /// closed in every case.
        /// </summary>
        static string ProcessPath(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
            }
            finally { CloseHandle(h); }
        }

        // True when a game process is running FROM THIS FOLDER - i.e. this install is still in use. A process we cannot identify at all is treated as a match (safe: the game refusing to update is a sane answer).
        static bool GameRunningHere()
        {
            // Normalised once so each process's folder is compared without a trailing backslash.
            string dir = Path.GetFullPath(Application.StartupPath).TrimEnd('\\');
            Process[] procs;
            // If enumeration itself fails, the game counts as not running.
            try { procs = Process.GetProcessesByName("RF_Online.bin"); }
            catch { return false; }
            bool found = false;
            foreach (Process p in procs)
            {
                try
                {
                    // After a match the loop continues only so each Process object is disposed.
                    if (found) continue;
                    string path = ProcessPath(p.Id);
                    if (path == null) { found = true; continue; } // can't tell -> assume it's ours, refuse the update
                    // Matches when the image's folder equals the launcher folder, ignoring case.
                    if (string.Equals(Path.GetDirectoryName(path).TrimEnd('\\'), dir, StringComparison.OrdinalIgnoreCase)) found = true;
                }
                catch { found = true; }         // defensive: any unexpected error -> assume running
                finally { p.Dispose(); }
            }
            return found;
        }

        // Runs once at startup after the launcher's own update check: a good install goes on to the patch check, otherwise the player is offered a full download.
        void StartupInstallCheck()
        {
            bool client;
            try
            {
                client = IsAltruismClient();
                // Normal startup with a good install: quietly make sure the marker exists.
                if (client && !File.Exists(InstallMarkerPath)) WriteInstallMarker();
            }
            catch { client = true; } // if the check itself blows up, do NOT start an install flow
            if (client) { RequestPatchList(); return; }

            // A declined or failed install offer leaves the window idle with PLAY and Verify Files
            // enabled.
            if (!OfferInstall()) NotInstalledIdle();
        }

        // Returns true when an install verify was actually started.
        bool OfferInstall()
        {
            try
            {
                // In an unwritable folder every download would fail, so the player is told to move
                // the launcher before anything is fetched.
                if (!FolderWritable()) { MessageBox.Show("The launcher cannot write to this folder:\n" + Application.StartupPath + "\n\nFolders such as Program Files are protected. Move PelbeTor.exe to a folder of its own, for example C:\\LorveVo2232, and start it from there.", "RF Altruism", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }

                // An existing installing flag means an earlier install stopped partway; it only
                // changes the wording of the prompt.
                bool interrupted = File.Exists(InstallingPath);
                if (MessageBox.Show((interrupted
                        ? "The RF Altruism client was not finished downloading in this folder:\n"
                        : "This folder does not contain the RF Altruism client:\n") + Application.StartupPath +
                        "\n\n" + (interrupted
                        ? "Continue downloading it now? Files that are already correct are kept."
                        : "Download it now? Files that are already correct are kept, everything else is downloaded (the full client is about 10 GB)."),
                        "Install RF Altruism", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    != DialogResult.Yes) return false;

                // Loops until the game running from this folder is closed or the player cancels.
                while (GameRunningHere()) // File.Delete on anything it still has open will fail
                {
                    if (MessageBox.Show("RF Online is running from this folder and its files are in use.\n\nClose every RF Online window started from here, then press Retry.",
                        "Install RF Altruism", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry) return false;
                }

                // Written before the verify starts, so a crash or close mid-download leaves the
                // folder marked unfinished for the next start.
                try { File.WriteAllText(InstallingPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n"); } catch { }
                StartVerify();
                // StartVerify can refuse, for example while a patch check runs, so the flag tells
                // the caller whether an install really began.
                return _verifying;
            }
            catch { return false; }
        }

        // Leaves the window usable so PLAY or Verify Files can start the install.
        void NotInstalledIdle()
        {
            // UpdateCheckFinished also re-enables PLAY, whose click then leads back into
            // OfferInstall through StartPlay.
            UpdateCheckFinished("RF Altruism is not installed in this folder - press PLAY or Verify Files to install it");
        }

        // =============================================================
        // News page, shown in a WebView2 control.

        // version.txt holds the launcher's current version
        private static string remoteVersionURL = Properties.Settings.Default.GameSiteUrl + "clientupdates/version.txt";

        // The download link is Microsoft's permanent WebView2 Evergreen-link.
        const string RuntimeDownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        /// <summary>
        /// Null until InitializeWebView succeeds; it stays null when the WebView2 assembly cannot
        /// be loaded.
        /// </summary>
        public WebView2 webView;
        /// <summary>
        /// The page last asked for. LoadPage may run before the browser core is ready; StartWebView
        /// then navigates here, so an early request is not lost.
        /// </summary>
        string _pageUrl;
        /// <summary>
        /// Fallback label in the news area, created at most once.
        /// </summary>
        LinkLabel _webMissing;
        bool _webViewOk;   // true once InitializeWebView actually created the control

        /// <summary>
        /// The first page follows the saved server. An exception before the control exists, such as
        /// a missing WebView2 assembly, shows a plain message with no link.
        /// </summary>
        void StartNewsPage()
        {
            _pageUrl = LauncherPageUrl(Properties.Settings.Default.serverbutton1);
            try
            {
                InitializeWebView();
            }
            catch (Exception)
            {
                if (!_webViewOk) ShowWebViewMissing("The news page files are missing.\nRestart the launcher to download them.", false);
            }
        }

        // News page for the selected server; ?s= chooses which server's panel it shows.
        private static string LauncherPageUrl(string server)
        {
            // Any name other than "Crimson", an empty one included, maps to the Frontier page.
            string serverKey = (server == "Crimson") ? "crimson" : "frontier";
            return Properties.Settings.Default.GameSiteUrl + "launcher.php?timevalue=30&timeunit=days&s=" + serverKey;
        }

        // Builds the WebView2 control in its own JIT frame, so a missing WebView2 assembly surfaces as an exception StartNewsPage can catch.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void InitializeWebView()
        {
            webView = new WebView2
            {
                Location = new Point(3, Theme.BrowserTop),
                Size = new Size(969, 342),
                DefaultBackgroundColor = Theme.Bg
            };
            Controls.Add(webView);
            // Set only after the control is on the form, so other code touches webView only when
            // it exists.
            _webViewOk = true;
            StartWebView();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        async void StartWebView()
        {
            try
            {
                // Throws WebView2RuntimeNotFoundException when the runtime is not installed.
                CoreWebView2Environment.GetAvailableBrowserVersionString(null);
                // Keep the WebView2 user-data (browser cache) under a per-user data folder the launcher can always write to. A relative path here lands in the game folder, which is often not writable when the launcher is under Program Files.
                string udf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorveVo", "WebView2");
                // A null browser folder uses the installed runtime; the data folder sits under the
                // user's local app data.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, udf);
                await webView.EnsureCoreWebView2Async(env);
                // Dev tools, status bar and zoom controls are switched off on the embedded page.
                CoreWebView2Settings s = webView.CoreWebView2.Settings;
                s.AreDevToolsEnabled = false;
                s.IsStatusBarEnabled = false;
                s.IsZoomControlEnabled = false;
                webView.CoreWebView2.NewWindowRequested += WebView_NewWindowRequested;
                // Navigates to _pageUrl, not the startup page, so a server switch made during the
                // async start is honoured.
                webView.CoreWebView2.Navigate(_pageUrl);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                ShowWebViewMissing("The news page needs the Microsoft Edge WebView2 Runtime.\nClick here to install it, then restart the launcher.");
            }
            catch (Exception ex)
            {
                ShowWebViewMissing("The news page could not be shown (" + ex.GetType().Name + ").\nClick here to install or repair the Microsoft Edge WebView2 Runtime.");
            }
        }

        /// <summary>
        /// Always records the URL; it navigates only when the control exists.
        /// </summary>
        public void LoadPage(string url)
        {
            _pageUrl = url;
            if (_webViewOk) NavigateWebView(url);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void NavigateWebView(string url)
        {
            if (webView != null && webView.CoreWebView2 != null) webView.CoreWebView2.Navigate(url);
        }

        // Same reason as InitializeWebView: touches the WebView2 control directly, so needs its own JIT
        // frame, and only ever runs when that same control exists.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void HideWebView()
        {
            if (webView != null) webView.Visible = false;
        }

        // target=_blank links open in the default browser instead of a WebView2 popup window
        static void WebView_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marked handled in every case, so WebView2 never opens its own popup; only http and
            // https links reach the default browser, and other schemes are dropped.
            e.Handled = true;
            string uri = e.Uri;
            if (!string.IsNullOrEmpty(uri) && (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch { }
            }
        }

        void ShowWebViewMissing(string text, bool runtimeLink = true)
        {
            // Shown at most once; later failures keep the first message.
            if (_webMissing != null) return;
            if (_webViewOk) HideWebView();

            _webMissing = new LinkLabel
            {
                Text = text,
                Location = new Point(3, Theme.BrowserTop),
                Size = new Size(969, 342),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Theme.Bg,
                ForeColor = Theme.Text,
                LinkColor = Theme.Accent,
                ActiveLinkColor = Theme.AccentLight,
                VisitedLinkColor = Theme.Accent,
                Font = Theme.Ui
            };
            // LinkArea(0, 0) leaves no clickable span, and the handler below also returns early,
            // so this message opens nothing.
            if (!runtimeLink) _webMissing.LinkArea = new LinkArea(0, 0); // plain text, not clickable
            _webMissing.LinkClicked += (o, e) =>
            {
                if (!runtimeLink) return;
                try { Process.Start(new ProcessStartInfo(RuntimeDownloadUrl) { UseShellExecute = true }); }
                catch { }
            };
            Controls.Add(_webMissing);
        }

        // --- window chrome ---------------------------------------------------------------

        // True when Frontier is the selected server, false for Crimson.
        public static bool FrontierSelected = false;

        static readonly Color _borderColor = ColorTranslator.FromHtml("#E9A544");

        /// <summary>
        /// Runtime styling over the starting layout values. It also hooks the form's Paint so
        /// DrawChrome draws the header and footer bands.
        /// </summary>
        void ApplyTheme()
        {
            DoubleBuffered = true;
            BackColor = Theme.Bg;
            Paint += FrmMain_Paint;

            foreach (Button b in new[] { btnSaveAccount, btnSettings, CheckFilesButton,
                                         WebSiteButton, serverbutton1, serverbutton2,
                                         Font1Button, Font2Button, Font3Button })
            {
                b.FlatStyle = FlatStyle.Flat;
                b.BackColor = Theme.Panel;
                b.ForeColor = Theme.Text;
                b.UseVisualStyleBackColor = false;
                b.FlatAppearance.BorderSize = 1;
                b.FlatAppearance.BorderColor = Theme.Border;
                b.FlatAppearance.MouseOverBackColor = Theme.Hover;
                b.FlatAppearance.MouseDownBackColor = Theme.Pressed;
            }
            // The main buttons use the normal UI font and the footer buttons the small one.
            foreach (Button b in new[] { btnSaveAccount, btnSettings, serverbutton1, serverbutton2 }) b.Font = Theme.Ui;
            foreach (Button b in new[] { CheckFilesButton, WebSiteButton }) b.Font = Theme.UiSmall;
            btnSaveAccount.ForeColor = Theme.Accent;

            // title-bar close/minimise: borderless buttons with hand-drawn glyphs
            foreach (Button b in new[] { btnMinimise, btnClose })
            {
                b.FlatStyle = FlatStyle.Flat;
                b.UseVisualStyleBackColor = false;
                b.BackColor = Theme.Header;
                b.ForeColor = Theme.TextDim;
                b.Text = "";
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Theme.Hover;
                b.FlatAppearance.MouseDownBackColor = Theme.Pressed;
                b.TabStop = false;
                b.Paint += TitleButton_Paint;
                // On hover the close glyph turns white and the minimise glyph takes the normal
                // text colour; leaving dims both again.
                b.MouseEnter += (s, e) => b.ForeColor = (b == btnClose ? Color.White : Theme.Text);
                b.MouseLeave += (s, e) => b.ForeColor = Theme.TextDim;
            }
            toolTip2.SetToolTip(btnMinimise, "Minimise");
            toolTip2.SetToolTip(btnClose, "Close");
            btnClose.FlatAppearance.MouseOverBackColor = Theme.Danger;
            // Close gets its own danger colours for hover and press.
            btnClose.FlatAppearance.MouseDownBackColor = Color.FromArgb(150, 32, 20);

            btnStartGame.FlatStyle = FlatStyle.Flat;
            btnStartGame.UseVisualStyleBackColor = false; // required or BackColor doesn't apply
            btnStartGame.Font = Theme.Play;
            btnStartGame.FlatAppearance.BorderSize = 0;
            btnStartGame.FlatAppearance.MouseOverBackColor = Theme.AccentLight;
            btnStartGame.FlatAppearance.MouseDownBackColor = Theme.AccentDark;
            // Every enable or disable of PLAY, from any flow, recolours it through StylePlay.
            btnStartGame.EnabledChanged += (s, e) => StylePlay();
            StylePlay();

            foreach (Label l in new[] { lblUsername, lblPassword, lblAutoSelect })
            {
                l.BackColor = Color.Transparent;
                l.ForeColor = Theme.TextDim;
                l.Font = Theme.Ui;
            }
            lblTitle.BackColor = Color.Transparent;
            lblTitle.ForeColor = Theme.AccentLight;
            lblTitle.Font = Theme.Title;
            VersionLabel.BackColor = Color.Transparent;
            VersionLabel.ForeColor = Theme.TextDim;
            VersionLabel.Font = Theme.Tiny;
            PingLabel.BackColor = Color.Transparent;
            PingLabel.ForeColor = Theme.TextDim;
            PingLabel.Font = Theme.UiSmall;

            foreach (Label l in new[] { StatusLabel1, StatusLabel2, StatusLabel3 })
            {
                l.BackColor = Color.Transparent;
                l.ForeColor = Theme.TextDim;
                l.Font = Theme.UiSmall;
            }

            RememberCheckBox.BackColor = Color.Transparent;
            RememberCheckBox.FlatAppearance.BorderColor = Theme.TextDim;
            RememberCheckBox.FlatAppearance.CheckedBackColor = Theme.Field;
            RememberCheckBox.ForeColor = Theme.Accent;

            txtboxUsername.Font = Theme.Ui;
            txtboxUsername.ForeColor = Theme.Text;
            txtboxPassword.Font = Theme.Ui;
            txtboxPassword.BorderStyle = BorderStyle.None; // border drawn in chrome
            txtboxPassword.BackColor = Theme.Field;
            txtboxPassword.ForeColor = Theme.Text;
            // Focus changes repaint only the password frame, so its border switches between the
            // accent and border colours.
            txtboxPassword.GotFocus += (s, e) => Invalidate(PasswordBox);
            txtboxPassword.LostFocus += (s, e) => Invalidate(PasswordBox);

            progressBarEx1.BackgroundColor = Theme.Field;
            progressBarEx1.BorderColor = Theme.Border;
            progressBarEx1.ProgressColor = Theme.Accent;
            progressBarEx1.ForeColor = Theme.Text;
            progressBarEx1.Font = Theme.UiSmall;

            // Let the header bar drag the title-less window, not just classic drag events
            lblTitle.MouseDown += FrmMain_MouseDown;
        }

        // Flat account picker next to the Account label: saved accounts in its list, or a new name typed in.
        void CreateAccountBox()
        {
            txtboxUsername = new FlatAccountBox
            {
                Name = "txtboxUsername",
                Location = new Point(64, 40),
                Size = new Size(128, 26),
                MaxLength = 13,
                TabIndex = 2,
                BackColor = Theme.Field,
                ForeColor = Theme.Text
            };
            toolTip2.SetToolTip(txtboxUsername, "Pick a saved account (autofills password + settings) or type a new one.\r\nThis is NOT your website account\r\nCreate a game account from your website account\r\nthen use that game account to login here");
            // Attached after construction. RefreshAccountList and FrmMain_Load raise
            // _accountLoadSuppress so their own list changes skip this handler.
            txtboxUsername.SelectedIndexChanged += txtboxUsername_SelectedIndexChanged;
            Controls.Add(txtboxUsername);
        }

        /// <summary>
        /// An enabled PLAY is filled with the accent colour and white text; a disabled one is dim.
        /// </summary>
        void StylePlay()
        {
            btnStartGame.BackColor = btnStartGame.Enabled ? Theme.Accent : Theme.Panel;
            btnStartGame.ForeColor = btnStartGame.Enabled ? Color.White : Theme.TextDim;
        }

        // X (close) and − (minimise) glyphs drawn on top of the flat-colour title buttons.
        void TitleButton_Paint(object sender, PaintEventArgs e)
        {
            // Draws centred glyphs with r = 5. On a 32×26 button the centre is (16, 13), so the X
            // runs from (11, 8) to (21, 18); the minus sits half a pixel below centre.
            Button b = (Button)sender;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float cx = b.Width / 2f, cy = b.Height / 2f, r = 5f;
            using (Pen p = new Pen(b.ForeColor, 1.4f))
            {
                p.StartCap = p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                if (b == btnClose)
                {
                    g.DrawLine(p, cx - r, cy - r, cx + r, cy + r);
                    g.DrawLine(p, cx - r, cy + r, cx + r, cy - r);
                }
                else
                {
                    g.DrawLine(p, cx - r, cy + 0.5f, cx + r, cy + 0.5f);
                }
            }
        }

        /// <summary>
        /// Example: password box at x 266 and width 104 gives a frame at x 262, width 112; y 40 and
        /// height 26 line up with the other header controls.
        /// </summary>
        Rectangle PasswordBox
        {
            // borderless TextBox's own rect is smaller than the control it sits in, so
            // give it a little padding around the 1px border drawn here in the chrome
            get { return new Rectangle(txtboxPassword.Left - 4, 40, txtboxPassword.Width + 8, 26); }
        }

        /// <summary>
        /// With the 470 px client height, the header band covers y 0–72 and the footer y 416–470.
        /// Divider lines sit at y 34, 72 and 416, a short accent line runs under the title, and the
        /// password frame turns to the accent colour while it has focus.
        /// </summary>
        void DrawChrome(Graphics g)
        {
            int w = ClientSize.Width, h = ClientSize.Height;

            // header and footer bands
            using (SolidBrush bg = new SolidBrush(Theme.Header))
            {
                g.FillRectangle(bg, 0, 0, w, Theme.HeaderHeight); // header
                g.FillRectangle(bg, 0, Theme.FooterTop, w, h - Theme.FooterTop); // footer
            }

            using (Pen border = new Pen(Theme.Divider)) g.DrawLine(border, 10, Theme.TitleRow, w - 11, Theme.TitleRow);
            using (Pen border = new Pen(Theme.Border)) { g.DrawLine(border, 0, Theme.HeaderHeight, w, Theme.HeaderHeight); g.DrawLine(border, 0, Theme.FooterTop, w, Theme.FooterTop); }
            using (Pen accent = new Pen(Theme.Accent, 2f)) g.DrawLine(accent, lblTitle.Left + 2, 32, lblTitle.Left + 34, 32);

            Rectangle t = PasswordBox;
            using (SolidBrush f = new SolidBrush(Theme.Field)) g.FillRectangle(f, t);
            using (Pen p = new Pen(txtboxPassword.Focused ? Theme.Accent : Theme.Border)) g.DrawRectangle(p, t.X, t.Y, t.Width - 1, t.Height - 1);

            using (Pen p = new Pen(Theme.Border)) g.DrawRectangle(p, 0, 0, w - 1, h - 1); // thin outer frame
        }

        void BtnMinimise_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// One parsed patch-list line. A hashing worker sets NeedsUpdate, and each worker writes
        /// only its own entry.
        /// </summary>
        private sealed class FileCheckEntry
        {
            public string LocalFile;
            public string LocalPath;
            public string LocalZip;
            public string Hash;
            public bool NeedsUpdate;
        }

        /// <summary>
        /// One file in a download batch: source URL, temporary zip path and the game file it
        /// replaces.
        /// </summary>
        private sealed class DownloadJob
        {
            public string Url;
            public string ZipPath;
            public string Target;
        }

        /// <summary>
        /// One parsed full-client line. Needs is set by a hashing worker through VerifyNeedsRepair.
        /// </summary>
        private sealed class VerifyEntry
        {
            public string LocalFile;
            public string LocalZip;
            public string LocalPath;
            public string Hash;
            public bool Needs;
        }

    }
}
