// One test a job, each through FrmMain as the program joins it, with the stand-in server.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using RFLauncher;
using RFLauncher.Properties;
using Xunit;

namespace RFLauncher.Tests
{
    public class LauncherTests
    {
        const string NotInstalled = "RF Altruism is not installed in this folder - press PLAY or Verify Files to install it";
        const string UpToDate = "Client is up to date";

        public LauncherTests() { Env.Reset(); }

        static void Click(Launcher l, string handler, string button)
        {
            Ui.Do(() => Priv.Call(typeof(FrmMain), l.Form, handler, l.Control<Button>(button), new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)));
        }

        static string[] ZipsSince(int mark)
        {
            return Env.Requests().Skip(mark).Where(r => r.EndsWith(".zip")).OrderBy(r => r).ToArray();
        }

        /// <summary>Waits until a patch check of the given root that starts after mark has ended up to date.</summary>
        static void WaitPatchCheck(Launcher l, string root, int mark)
        {
            Ui.WaitFor(() => Env.Requests().Skip(mark).Contains("/" + root + "/Update/Files.txt")
                && l.Control<Label>("StatusLabel2").Text == UpToDate && l.Control<Button>("serverbutton1").Enabled,
                "patch check of " + root, 60, () => "(status '" + l.Status + "', requests " + string.Join(" ", Env.Requests().Skip(mark)) + ")");
        }

        [Fact]
        public void StartFillsMissingIniKeysAndKeepsExistingOnes()
        {
            File.WriteAllText(Path.Combine(Env.Game, "R3Engine.ini"), "[RenderState]\r\nScreenXSize=1280\r\n");
            Ui.Answer = "No";
            using (var l = new Launcher())
            {
                l.WaitStatus(NotInstalled);
                Assert.True(Ui.Do(() => l.Form.Controls.OfType<FlatAccountBox>().Any() && l.Form.Controls.OfType<ProgressBarEx>().Any()
                    && l.Form.Controls["chkAsiaRoute"] != null && l.Control<Button>("serverbutton1").Text == "Frontier"));
                var r3 = new INIFile(@".\R3Engine.ini");
                Assert.Equal("1280", r3.ReadValue("RenderState", "ScreenXSize"));
                Assert.Equal("900", r3.ReadValue("RenderState", "ScreenYSize"));
                Assert.Equal("USA", r3.ReadValue("Setup", "Language"));
                Assert.Equal("1", new INIFile(@".\DataTable\GameSetting.ini").ReadValue("Camera", "Mode"));
                Assert.True(File.Exists(Path.Combine(Env.Game, "DataTable", "GameSetting.ini")));
            }
        }

        [Fact]
        public void InstallOfferFetchesTheFullClientAndVerifyFetchesOnlyAChangedFile()
        {
            using (var l = new Launcher())
            {
                WaitPatchCheck(l, "clientupdates", 0);
                Assert.True(Ui.SawMessage("This folder does not contain the RF Altruism client"));
                Assert.True(File.Exists(Path.Combine(Env.Game, "Altruism.installed")));
                foreach (var kv in Env.List(@"clientupdates\fullclient"))
                    if (kv.Key != "RF_Online.bin" && kv.Key != @"DataTable\GameSetting.ini")
                        Assert.Equal(kv.Value, Env.Md5(Env.GamePath(kv.Key)));

                File.WriteAllText(Env.GamePath(@"Data\Map\a.dat"), "changed by hand");
                int mark = Env.Requests().Count;
                Ui.Do(() => l.Control<Button>("CheckFilesButton").PerformClick());
                WaitPatchCheck(l, "clientupdates", mark);
                Assert.Equal(new[] { "/clientupdates/fullclient/Data/Map/a.dat.zip" }, ZipsSince(mark));
                Assert.Equal(Env.List(@"clientupdates\fullclient")[@"Data\Map\a.dat"], Env.Md5(Env.GamePath(@"Data\Map\a.dat")));
            }
        }

        [Fact]
        public void PatchCheckFetchesTheStaleFilesOfTheSelectedServer()
        {
            Env.InstallFrontier();
            File.WriteAllText(Env.GamePath(@"Data\b.dat"), "stale");
            using (var l = new Launcher())
            {
                WaitPatchCheck(l, "clientupdates", 0);
                Assert.Equal(new[] { "/clientupdates/Update/Data/b.dat.zip" }, ZipsSince(0));
                // A list served without a length: WebClient reports the total as -1.
                var noLength = (DownloadProgressChangedEventArgs)Activator.CreateInstance(typeof(DownloadProgressChangedEventArgs),
                    BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { 0, null, 4004L, -1L }, null);
                Assert.InRange(Ui.Do(() => { Priv.Call(typeof(FrmMain), l.Form, "Patch_DownloadProgressChanged", null, noLength); return l.Control<ProgressBarEx>("progressBarEx1").Value; }), 0, 100);
                Assert.Equal(Env.List(@"clientupdates\Update")[@"Data\b.dat"], Env.Md5(Env.GamePath(@"Data\b.dat")));

                int mark = Env.Requests().Count;
                Click(l, "Serverbutton2_MouseClick", "serverbutton2");
                WaitPatchCheck(l, "clientupdates2", mark);
                Assert.Equal(new[] { "/clientupdates2/Update/Data/Map/a.dat.zip", "/clientupdates2/Update/readme.txt.zip" }, ZipsSince(mark));
                Assert.Equal(Env.List(@"clientupdates2\Update")[@"Data\Map\a.dat"], Env.Md5(Env.GamePath(@"Data\Map\a.dat")));
                Assert.False(FrmMain.FrontierSelected);
            }
        }

        [Fact]
        public void PlayReplacesAStaleBinaryPatchesTheFontAndStartsTheGame()
        {
            Env.InstallFrontier();
            string bin = Path.Combine(Env.Game, "RF_Online.bin");
            File.AppendAllText(bin, "stale");
            using (var l = new Launcher())
            {
                WaitPatchCheck(l, "clientupdates", 0);
                Ui.Do(() =>
                {
                    l.Control<Button>("Font1Button").Text = "Verdana";
                    l.Control<FlatAccountBox>("txtboxUsername").Text = "alice";
                    l.Control<TextBox>("txtboxPassword").Text = "secret";
                });
                string display = Environment.GetEnvironmentVariable("DISPLAY");
                Environment.SetEnvironmentVariable("DISPLAY", null);  // the game stand-in runs windowless
                try
                {
                    Ui.Do(() => l.Control<Button>("btnStartGame").PerformClick());
                    string started = Path.Combine(Env.Game, "started.txt");
                    Ui.WaitFor(() => File.Exists(started), "the game to start");
                    Assert.False(Ui.Do(() => l.Control<Button>("btnStartGame").Enabled));
                    string report = File.ReadAllText(started);
                    Assert.Contains("'alice'", report);
                    Assert.Contains("password given: yes", report);
                    Assert.DoesNotContain("secret", report);
                    Ui.WaitFor(() => l.Control<Button>("btnStartGame").Enabled, "PLAY after the game exits", 30);
                }
                finally { Environment.SetEnvironmentVariable("DISPLAY", display); }
                Assert.Contains("/clientupdates/Update/Bin.zip", Env.Requests());
                string hash = File.ReadAllText(Path.Combine(Env.Site, "clientupdates", "Update", "BinHash.txt")).Trim().Split(',')[2];
                Assert.Equal(hash, BinFontPatcher.ComputeNormalizedHash(bin));
                Assert.Equal("Verdana", BinFontPatcher.ReadCurrentFont(bin));
            }
        }

        [Fact]
        public void FontRowsSwapWithTheChosenFont()
        {
            Ui.Answer = "No";
            using (var l = new Launcher())
            {
                l.WaitStatus(NotInstalled);
                Click(l, "Font3Button_MouseClick", "Font3Button");
                Assert.Equal(new[] { "Verdana", "Arial", "LucidaConsole" },
                    Ui.Do(() => new[] { "Font1Button", "Font2Button", "Font3Button" }.Select(b => l.Control<Button>(b).Text).ToArray()));
            }
        }

        [Fact]
        public void SavedAccountsKeepTheirPasswordAndGameSettings()
        {
            Ui.Answer = "No";
            using (var l = new Launcher())
            {
                l.WaitStatus(NotInstalled);
                var r3 = new INIFile(@".\R3Engine.ini");
                r3.WriteValue("RenderState", "ScreenXSize", "1280");
                Ui.Do(() =>
                {
                    l.Control<FlatAccountBox>("txtboxUsername").Text = "Bob";
                    l.Control<TextBox>("txtboxPassword").Text = "pw1";
                    l.Control<Button>("btnSaveAccount").PerformClick();
                });
                Assert.True(Ui.SawMessage("Account \"Bob\" saved"));
                Assert.Equal("1280", new AccountStore().Find("bob").Settings["r3|RenderState.ScreenXSize"]);

                r3.WriteValue("RenderState", "ScreenXSize", "800");
                Ui.Do(() =>
                {
                    var box = l.Control<FlatAccountBox>("txtboxUsername");
                    l.Control<TextBox>("txtboxPassword").Text = "";
                    box.Text = "Bob";
                    Priv.Get<EventHandler>(box, "SelectedIndexChanged")(box, EventArgs.Empty);  // as a picked row raises it
                });
                Assert.Equal("pw1", Ui.Do(() => l.Control<TextBox>("txtboxPassword").Text));
                Assert.Equal("1280", r3.ReadValue("RenderState", "ScreenXSize"));

                // A click on the arrow of the open list: Windows deactivates the list first, then the box gets the click.
                Assert.Null(Ui.Do(() =>
                {
                    var box = l.Control<FlatAccountBox>("txtboxUsername");
                    var arrow = new MouseEventArgs(MouseButtons.Left, 1, box.Width - 5, 5, 0);
                    Priv.Call(typeof(FlatAccountBox), box, "OnMouseDown", arrow);
                    Cursor.Position = box.PointToScreen(arrow.Location);
                    Priv.Call(typeof(Form), Priv.Get<Form>(box, "_drop"), "OnDeactivate", EventArgs.Empty);
                    Priv.Call(typeof(FlatAccountBox), box, "OnMouseDown", arrow);
                    return Priv.Get<Form>(box, "_drop");
                }));
            }
            var store = new AccountStore();
            store.Remove("BOB");
            Assert.Empty(new AccountStore().Accounts);
        }

        [Fact]
        public void RememberedUserIsFilledInAtTheNextStart()
        {
            Ui.Answer = "No";
            using (var l = new Launcher())
            {
                l.WaitStatus(NotInstalled);
                Ui.Do(() =>
                {
                    l.Control<FlatAccountBox>("txtboxUsername").Text = "carol";
                    l.Control<TextBox>("txtboxPassword").Text = "pw2";
                    l.Control<CheckBox>("RememberCheckBox").Checked = true;
                });
            }
            Env.Reload();
            Assert.NotEqual("pw2", Settings.Default.passUser);
            using (var l = new Launcher())
            {
                l.WaitStatus(NotInstalled);
                Assert.Equal(new[] { "carol", "pw2" }, Ui.Do(() => new[] { l.Control<FlatAccountBox>("txtboxUsername").Text, l.Control<TextBox>("txtboxPassword").Text }));
            }
        }

        [Fact]
        public void ServerChoiceAndAsiaRouteSurviveARestartAndThePingShowsATime()
        {
            Ui.Answer = "No";
            using (var l = new Launcher())
            {
                l.WaitStatus(NotInstalled);
                Ui.Do(() => { Priv.Get<CheckBox>(l.Form, "chkAsiaRoute").Checked = true; });
                Ui.WaitFor(() => System.Text.RegularExpressions.Regex.IsMatch(l.Form.PingLabel.Text, @"^Ping \d+ ms$"), "a ping time", 20);
                Click(l, "Serverbutton2_MouseClick", "serverbutton2");
            }
            Env.Reload();
            Assert.False(Settings.Default.CheckState);
            Assert.True(Settings.Default.AsiaGate);
            using (var l = new Launcher())
            {
                Assert.Equal("Crimson", Ui.Do(() => l.Control<Button>("serverbutton1").Text));
                Assert.True(Ui.Do(() => Priv.Get<CheckBox>(l.Form, "chkAsiaRoute").Checked));
                // Restoring Crimson starts its patch check beside the install offer; let both end.
                l.WaitIdle(() => Ui.Messages.Count(m => m.Contains("does not contain")) == 2, "the startup checks");
            }
        }

        [Fact]
        public void SettingsWindowSavesOnSaveAndNothingOnCancel()
        {
            Ui.Answer = "No";
            using (var l = new Launcher())
            {
                l.WaitStatus(NotInstalled);
                string ini = Path.Combine(Env.Game, "R3Engine.ini");
                string[] before = File.ReadAllLines(ini);
                Ui.Do(() => l.Control<Button>("btnSettings").PerformClick());
                frmSettings first = Ui.Do(() => l.Control<frmSettings>("_settings"));
                Ui.Do(() => l.Control<Button>("btnSettings").PerformClick());
                Assert.Same(first, Ui.Do(() => l.Control<frmSettings>("_settings")));
                Assert.Equal("1600", Ui.Do(() => first.Controls["RenderState.ScreenXSize"].Text));
                Ui.Do(() =>
                {
                    first.Controls["RenderState.ScreenXSize"].Text = "1280";
                    first.Controls["Sound.Music"].Text = "FALSE";
                    ((Button)first.Controls["btnSave"]).PerformClick();
                });
                string[] after = File.ReadAllLines(ini);
                Assert.Equal(before.Select(x => x == "ScreenXSize=1600" ? "ScreenXSize=1280" : x == "Music=TRUE" ? "Music=FALSE" : x), after);

                Ui.Do(() => l.Control<Button>("btnSettings").PerformClick());
                frmSettings second = Ui.Do(() => l.Control<frmSettings>("_settings"));
                Assert.NotSame(first, second);
                Ui.Do(() =>
                {
                    second.Controls["RenderState.ScreenXSize"].Text = "640";
                    ((Button)second.Controls["btnCancel"]).PerformClick();
                });
                Assert.Equal(after, File.ReadAllLines(ini));
            }
        }

        [Fact]
        public void ClosingSavesTheSettingsAndRemovesTheUpdateFolder()
        {
            Settings.Default.FirstStart = true;
            Ui.Answer = "No";
            using (var l = new Launcher())
            {
                l.WaitStatus(NotInstalled);
                Assert.True(Ui.SawMessage("integrated with discord"));
                Directory.CreateDirectory(Path.Combine(Env.Game, "Update"));
                Click(l, "Font2Button_MouseClick", "Font2Button");
            }
            Env.Reload();
            Assert.False(Settings.Default.FirstStart);
            Assert.Equal("LucidaConsole", Settings.Default.FontButton1);
            Assert.False(Directory.Exists(Path.Combine(Env.Game, "Update")));
        }

        [Fact]
        public void HigherLauncherVersionWithoutUpdaterIsReported()
        {
            Env.Generate("99.0.0.0");
            try
            {
                Ui.Answer = "No";
                using (var l = new Launcher())
                {
                    l.WaitStatus(NotInstalled);
                    Assert.True(Ui.SawMessage("Unable to locate launcher updater"));
                }
            }
            finally { Env.Generate(null); }
        }

        [Fact]
        public void MissingWebView2ComponentsAreFetched()
        {
            string loader = Path.Combine(Env.Game, "runtimes", "win-x64", "native", "WebView2Loader.dll");
            byte[] original = File.ReadAllBytes(loader);
            File.Delete(loader);
            Ui.Do(() => WebView2Bootstrap.EnsureFiles());
            Assert.Equal(original, File.ReadAllBytes(loader));
        }
    }
}
