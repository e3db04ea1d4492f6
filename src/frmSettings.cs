/*
 * The SETTINGS window: one labelled field per game setting that FrmMain_Load fills in R3Engine.ini
 * and DataTable\GameSetting.ini, read from those files when the window opens. Save writes every
 * non-empty field back and closes; Cancel closes without writing.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RFLauncher
{
    public class frmSettings : Form
    {
        // file, section, key: the keys FrmMain_Load writes defaults for.
        static readonly string[][] Keys = {
            new[]{@".\R3Engine.ini","Setup","Language"},
            new[]{@".\R3Engine.ini","RenderState","ScreenXSize"},
            new[]{@".\R3Engine.ini","RenderState","ScreenYSize"},
            new[]{@".\R3Engine.ini","RenderState","RenderBits"},
            new[]{@".\R3Engine.ini","RenderState","BboShasi"},
            new[]{@".\R3Engine.ini","RenderState","Gamma"},
            new[]{@".\R3Engine.ini","RenderState","bFullScreen"},
            new[]{@".\R3Engine.ini","RenderState","SeeDistance"},
            new[]{@".\R3Engine.ini","RenderState","TextureDetail"},
            new[]{@".\R3Engine.ini","RenderState","ShadowDetail"},
            new[]{@".\R3Engine.ini","RenderState","DynamicLight"},
            new[]{@".\R3Engine.ini","RenderState","bMouseAccelation"},
            new[]{@".\R3Engine.ini","RenderState","bDetailTexture"},
            new[]{@".\R3Engine.ini","RenderState","MultiSample"},
            new[]{@".\R3Engine.ini","RenderState","MaxAnisotropy"},
            new[]{@".\R3Engine.ini","RenderState","MaxFPS"},
            new[]{@".\R3Engine.ini","RenderState","ShowFPS"},
            new[]{@".\R3Engine.ini","RenderState","TexSharpen"},
            new[]{@".\R3Engine.ini","RenderState","CharLightTilt"},
            new[]{@".\R3Engine.ini","RenderState","CharLightFill"},
            new[]{@".\R3Engine.ini","RenderState","PostSharpen"},
            new[]{@".\R3Engine.ini","RenderState","PostSaturation"},
            new[]{@".\R3Engine.ini","RenderState","PostContrast"},
            new[]{@".\R3Engine.ini","RenderState","PostWarmth"},
            new[]{@".\R3Engine.ini","RenderState","PostAO"},
            new[]{@".\R3Engine.ini","RenderState","PostAORadius"},
            new[]{@".\R3Engine.ini","Sound","Sound"},
            new[]{@".\R3Engine.ini","Sound","Music"},
            new[]{@".\R3Engine.ini","Sound","MusicVol"},
            new[]{@".\R3Engine.ini","Sound","SoundVol"},
            new[]{@".\R3Engine.ini","Sound","AmbVol"},
            new[]{@".\DataTable\GameSetting.ini","Performance","AutoVisualFieldAdjustment"},
            new[]{@".\DataTable\GameSetting.ini","Performance","VisualFieldAdjustmentLevel"},
            new[]{@".\DataTable\GameSetting.ini","Camera","Mode"},
            new[]{@".\DataTable\GameSetting.ini","Play","AutoRebirth"},
            new[]{@".\DataTable\GameSetting.ini","Play","AutoRebirthTime"},
            new[]{@".\DataTable\GameSetting.ini","UI","ShowHint"} };

        readonly List<TextBox> _fields = new List<TextBox>();
        readonly Dictionary<string, INIFile> _files = new Dictionary<string, INIFile>();

        public frmSettings()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.Ui;
            Text = "Settings";
            ClientSize = new Size(840, 40 + 13 * 28 + 50);
            Controls.Add(new Label { Text = "SETTINGS", Font = Theme.Title, ForeColor = Theme.AccentLight, Location = new Point(12, 8), AutoSize = true });

            for (int i = 0; i < Keys.Length; i++)
            {
                string[] k = Keys[i];
                INIFile file;
                if (!_files.TryGetValue(k[0], out file)) _files[k[0]] = file = new INIFile(k[0]);
                int x = 12 + (i / 13) * 276, y = 44 + (i % 13) * 28;
                Controls.Add(new Label { Text = k[2], ForeColor = Theme.TextDim, Location = new Point(x, y + 3), Size = new Size(172, 20) });
                TextBox box = new TextBox
                {
                    Name = k[1] + "." + k[2],
                    Text = file.ReadValue(k[1], k[2]),
                    Location = new Point(x + 174, y),
                    Size = new Size(90, 22),
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Theme.Field,
                    ForeColor = Theme.Text
                };
                _fields.Add(box);
                Controls.Add(box);
            }

            Button save = MakeButton("Save", ClientSize.Width - 184);
            save.Click += (s, e) => { SaveFields(); Close(); };
            Button cancel = MakeButton("Cancel", ClientSize.Width - 96);
            cancel.Click += (s, e) => Close();
            CancelButton = cancel;
            Paint += (s, e) => { using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1); };
        }

        Button MakeButton(string text, int x)
        {
            Button b = new Button { Text = text, Name = "btn" + text, Location = new Point(x, ClientSize.Height - 40), Size = new Size(84, 28), FlatStyle = FlatStyle.Flat, BackColor = Theme.Panel, ForeColor = Theme.Text, UseVisualStyleBackColor = false };
            b.FlatAppearance.BorderColor = Theme.Border;
            Controls.Add(b);
            return b;
        }

        // An empty field is left out; FrmMain_Load puts its default back on the next start.
        void SaveFields()
        {
            for (int i = 0; i < Keys.Length; i++)
                if (_fields[i].Text.Length > 0) _files[Keys[i][0]].WriteValue(Keys[i][1], Keys[i][2], _fields[i].Text);
        }
    }
}
