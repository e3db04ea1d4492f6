// The rules the jobs rest on, related cases grouped.
using System;
using System.IO;
using System.Linq;
using System.Text;
using RFLauncher;
using Xunit;

namespace RFLauncher.Tests
{
    /// <summary>
    /// Each test starts from the state that Env.Reset sets up, because xUnit builds a new instance
    /// of this class for every test and so runs this constructor before each one.
    /// </summary>
    public class RulesTests
    {
        public RulesTests() { Env.Reset(); }

        [Fact]
        public void PatchListLinesWithoutTwoCommasOrANameAreDropped()
        {
            Env.InstallFrontier();
            File.Delete(Env.GamePath(@"Data\b.dat"));
            File.Delete(Env.GamePath("readme.txt"));
            string list = Path.Combine(Env.Site, "clientupdates", "Update", "Files.txt");
            string b = File.ReadAllLines(list).First(x => x.StartsWith(@"Data\b.dat"));
            // The first line has no comma, the second has one comma and the third has an empty
            // name, so only b.dat's original line is left as a usable entry.
            File.WriteAllLines(list, new[] { "readme.txt", "readme.txt,readme.txt.zip", ",readme.txt.zip,00", b });
            try
            {
                using (var l = new Launcher())
                {
                    // The test waits for two things: the status label must show it is up to date,
                    // and the list must have been requested, so the check has finished before the
                    // assertions run.
                    Ui.WaitFor(() => l.Control<System.Windows.Forms.Label>("StatusLabel2").Text == "Client is up to date"
                        && Env.Requests().Contains("/clientupdates/Update/Files.txt"), "the patch check");
                    // Only b.dat is downloaded, which shows that the three malformed lines asked
                    // for nothing.
                    Assert.Equal(new[] { "/clientupdates/Update/Data/b.dat.zip" }, Env.Requests().Where(r => r.EndsWith(".zip")).ToArray());
                    // readme.txt, which was deleted above, stays missing.
                    Assert.False(File.Exists(Env.GamePath("readme.txt")));
                }
            }
            finally { Env.Generate(null); }
        }

        [Fact]
        public void InstallMarkersAndTheServersBinaryAreRecognised()
        {
            // A marker counts in any letter case and with a leading backslash, but not inside a
            // subfolder.
            Assert.True(Priv.Static("IsInstallMarker", "Altruism.installed"));
            Assert.True(Priv.Static("IsInstallMarker", @"\ALTRUISM.INSTALLING"));
            Assert.False(Priv.Static("IsInstallMarker", @"Data\Altruism.installed"));

            // The reference binary is copied in first, so each case below changes only one thing.
            string bin = Path.Combine(Env.Game, "RF_Online.bin");
            byte[] game = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Env.Site), "RF_Online.bin"));
            File.WriteAllBytes(bin, game);
            Assert.True(Priv.Static("BinIsAltruism"));

            File.WriteAllBytes(bin, game.Take(0x30).ToArray());  // short file
            Assert.False(Priv.Static("BinIsAltruism"));
            byte[] noMz = (byte[])game.Clone();
            // Changing the first byte breaks the leading MZ signature.
            noMz[0] = (byte)'X';
            File.WriteAllBytes(bin, noMz);
            Assert.False(Priv.Static("BinIsAltruism"));
            // In the PE format, the 32-bit value at offset 0x3C gives where the PE signature
            // starts.
            int pe = BitConverter.ToInt32(game, 0x3C);
            byte[] noPe = (byte[])game.Clone();
            noPe[pe] = 0;
            File.WriteAllBytes(bin, noPe);
            Assert.False(Priv.Static("BinIsAltruism"));
            byte[] noChat = (byte[])game.Clone();
            // The test finds the ".chat" section name, null included, in the first 0x1000 bytes
            // and then alters one letter of it.
            int at = Enumerable.Range(0, 0x1000).First(i => Encoding.ASCII.GetString(noChat, i, 6) == ".chat\0");
            noChat[at + 1] = (byte)'x';
            File.WriteAllBytes(bin, noChat);
            Assert.False(Priv.Static("BinIsAltruism"));
        }

        [Fact]
        public void VerifySkipsLauncherFilesAndKeepsThePlayersSettings()
        {
            // Launcher files are skipped in any letter case and with either slash.
            foreach (string skipped in new[] { "/CEF/x.pak", @"update\Files.txt", @"Downloads\a.zip", "RF_Online.bin", "PelbeTor.exe", "CefSharp.Core.dll", "Altruism.installed" })
                Assert.True(Priv.Static("VerifySkips", skipped), skipped);
            // Files with the same names under Data, or under a different folder, are still
            // verified.
            foreach (string verified in new[] { @"Data\rf_online.bin", @"Data\cefsharp.x", "readme.txt", @"Data\update\x.dat" })
                Assert.False(Priv.Static("VerifySkips", verified), verified);

            // The player's settings files are kept whichever path separator is used.
            foreach (string kept in new[] { "R3Engine.ini", "DataTable/GameSetting.ini", @"System\Default.cfg" })
                Assert.True(Priv.Static("VerifyKeepsExisting", kept), kept);
            foreach (string replaced in new[] { @"Data\x.ini", "readme.txt", @"DataTable\other.ini" })
                Assert.False(Priv.Static("VerifyKeepsExisting", replaced), replaced);
        }

        [Fact]
        public void FontPatcherRefusesUnknownFontsAndReadsShortFilesAsArial()
        {
            string bin = Path.Combine(Env.Game, "RF_Online.bin");
            // A 100-byte file of zeros holds no readable font, so it reads as Arial.
            File.WriteAllBytes(bin, new byte[100]);
            Assert.Equal("Arial", BinFontPatcher.ReadCurrentFont(bin));
            Assert.False(BinFontPatcher.PatchFont(bin, "Comic Sans"));
            // A refused patch leaves the file at its original length.
            Assert.Equal(100, new FileInfo(bin).Length);

            File.Copy(Path.Combine(Path.GetDirectoryName(Env.Site), "RF_Online.bin"), bin, true);
            string hash = BinFontPatcher.ComputeNormalizedHash(bin);
            Assert.True(BinFontPatcher.PatchFont(bin, "LucidaConsole"));
            Assert.Equal("LucidaConsole", BinFontPatcher.ReadCurrentFont(bin));
            // Patching the font does not change the normalized hash.
            Assert.Equal(hash, BinFontPatcher.ComputeNormalizedHash(bin));
        }

        [Fact]
        public void AccountsRoundTripEscapedCharactersAndMatchNamesInAnyCase()
        {
            // The value holds the characters |, ;, = and \ so the test checks that the stored text
            // escapes them.
            const string value = @"a|b;c=d\e\p";
            new INIFile(@".\R3Engine.ini").WriteValue("Setup", "Language", value);
            var store = new AccountStore();
            store.AddOrUpdate(" Bob ", @"p|w;=\x", "Crimson");
            // The name differs only in case and surrounding spaces, so this updates the same
            // account and the list shows a single trimmed "Bob".
            store.AddOrUpdate("BOB", @"p|w;=\x", "Crimson");
            string file = Path.Combine(Env.Game, "accounts.txt");
            // The password is not stored as plain text.
            Assert.DoesNotContain("p|w", File.ReadAllText(file));
            File.AppendAllText(file, "old|plain|Frontier|\n");  // as an older launcher wrote it

            var read = new AccountStore();
            // Accounts come back in file order, and the plain line is still read.
            Assert.Equal(new[] { "Bob", "old" }, read.UsernameList());
            AccountStore.Account bob = read.Find("bob");
            Assert.Equal(@"p|w;=\x", bob.Password);
            Assert.Equal("plain", read.Find("old").Password);
            Assert.Equal("Crimson", bob.Server);
            // When the account was added, the Setup/Language value was stored under this key.
            Assert.Equal(value, bob.Settings["R3|setup.language"]);

            new INIFile(@".\R3Engine.ini").WriteValue("Setup", "Language", "USA");
            // ApplyIni writes the stored value back over "USA".
            read.ApplyIni(bob);
            Assert.Equal(value, new INIFile(@".\R3Engine.ini").ReadValue("Setup", "Language"));
        }

        [Fact]
        public void IniFilesAreReadAndWrittenInPlace()
        {
            var ini = new INIFile(@".\R3Engine.ini");
            // A missing file reads as an empty string.
            Assert.Equal("", ini.ReadValue("Setup", "Language"));
            string path = Path.Combine(Env.Game, "R3Engine.ini");
            File.WriteAllText(path, "; keep me\r\n[A]\r\nx = 1\r\nother=2\r\n\r\n[B]\r\ny=2\r\n");
            // Sections and keys match in any case. The matched key is rewritten as X=3 with no
            // spaces, while the comment and blank line stay where they are. New keys go at the end
            // of their section, and a new section goes at the end of the file.
            ini.WriteValue("a", "X", "3");
            ini.WriteValue("B", "z", "4");
            ini.WriteValue("C", "k", "v");
            Assert.Equal(new[] { "; keep me", "[A]", "X=3", "other=2", "", "[B]", "y=2", "z=4", "[C]", "k=v" }, File.ReadAllLines(path));
            Assert.Equal("2", ini.ReadValue("b", "Y"));
            Assert.Equal("", ini.ReadValue("A", "y"));
            ini.WriteValue("C", "k", new string('v', 300));
            // A 300-character value reads back as only 254 characters.
            Assert.Equal(254, ini.ReadValue("C", "k").Length);
        }
    }
}
