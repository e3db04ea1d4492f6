// One test a job, each through FrmMain as the program joins it, with the stand-in server.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RFLauncher;
using RFLauncher.Properties;
using Xunit;

namespace RFLauncher.Tests
{
    public class LauncherTests
    {
        public LauncherTests() { Env.Reset(); }

        [Fact]
        public void StartFillsMissingIniKeysAndKeepsExistingOnes()
        {
            File.WriteAllText(Path.Combine(Env.Game, "R3Engine.ini"), "[RenderState]\r\nScreenXSize=1280\r\n");
            Ui.Answer = "No";
            using (var l = new Launcher())
            {
                l.WaitStatus("RF Altruism is not installed in this folder - press PLAY or Verify Files to install it");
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
    }
}
