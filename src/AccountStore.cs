/*
 * Keeps saved logins in a pipe-delimited accounts.txt beside the executable and moves each
 * account's game settings between that list and two INI files. The constructor resolves the paths
 * and calls Load. AddOrUpdate copies the current INI values into the account through SnapshotIni
 * and then rewrites the whole file with Save. ApplyIni writes an account's stored values back
 * through INIFile. The settings field is encoded by FormatSettings and Esc and decoded by
 * ParseSettings, SplitUnescaped, IndexOfUnescaped and Unesc. Usernames are matched
 * case-insensitively everywhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace RFLauncher
{
    // Saved logins for the launcher: username, password, server and per-account
    // settings persist to accounts.txt so the login combo remembers previous
    // accounts. Plain text, except the password, which Protect encrypts for the Windows user.
    public class AccountStore
    {
        /// <summary>
        /// One saved login. Its Settings dictionary compares keys case-insensitively, so
        /// "R3|Setup.Language" and "r3|Setup.Language" are the same entry.
        /// </summary>
        public class Account
        {
            public string Username = "";
            public string Password = "";
            public string Server = "";
            // Per-account preferences read from R3Engine.ini / GameSetting.ini.
            // Keys are "tag|Section.Key" form like "r3|RenderState.ScreenXSize" or
            // "gs|Performance.AutoVisualFieldAdjustment".
            public Dictionary<string, string> Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // Snapshot of (file, section, key) tuples we know how to save/restore for an
        // account. file = "r3" -> R3Engine.ini, "gs" -> GameSetting.ini.
        private static readonly Tuple<string, string, string>[] IniKeys = new Tuple<string, string, string>[] {
            // R3Engine.ini [Setup]
            Tuple.Create("r3", "Setup", "Language"),
            // R3Engine.ini [RenderState]
            Tuple.Create("r3", "RenderState", "ScreenXSize"),
            Tuple.Create("r3", "RenderState", "ScreenYSize"),
            Tuple.Create("r3", "RenderState", "RenderBits"),
            Tuple.Create("r3", "RenderState", "ZbufferBits"),
            Tuple.Create("r3", "RenderState", "bFullScreen"),
            Tuple.Create("r3", "RenderState", "bStartCamera"),
            Tuple.Create("r3", "RenderState", "Gamma"),
            Tuple.Create("r3", "RenderState", "TextureDetail"),
            Tuple.Create("r3", "RenderState", "DynamicLight"),
            Tuple.Create("r3", "RenderState", "ShadowDetail"),
            Tuple.Create("r3", "RenderState", "SeeDistance"),
            Tuple.Create("r3", "RenderState", "bMouseAccelation"),
            Tuple.Create("r3", "RenderState", "bDetailTexture"),
            Tuple.Create("r3", "RenderState", "BboShasi"),
            Tuple.Create("r3", "RenderState", "Adapter"),
            Tuple.Create("r3", "RenderState", "MultiSample"),
            Tuple.Create("r3", "RenderState", "MaxAnisotropy"),
            Tuple.Create("r3", "RenderState", "MaxFPS"),
            Tuple.Create("r3", "RenderState", "ShowFPS"),
            Tuple.Create("r3", "RenderState", "TexSharpen"),
            Tuple.Create("r3", "RenderState", "CharLightTilt"),
            Tuple.Create("r3", "RenderState", "CharLightFill"),
            Tuple.Create("r3", "RenderState", "PostSharpen"),
            Tuple.Create("r3", "RenderState", "PostSaturation"),
            Tuple.Create("r3", "RenderState", "PostContrast"),
            Tuple.Create("r3", "RenderState", "PostWarmth"),
            Tuple.Create("r3", "RenderState", "PostAO"),
            Tuple.Create("r3", "RenderState", "PostAORadius"),
            Tuple.Create("r3", "RenderState", "PostFXAA"),
            Tuple.Create("r3", "RenderState", "VSync"),
            Tuple.Create("r3", "RenderState", "Borderless"),
            // R3Engine.ini [Sound]
            Tuple.Create("r3", "Sound", "Sound"),
            Tuple.Create("r3", "Sound", "Music"),
            Tuple.Create("r3", "Sound", "SoundVol"),
            Tuple.Create("r3", "Sound", "MusicVol"),
            Tuple.Create("r3", "Sound", "AmbVol"),
            // GameSetting.ini [Performance]
            Tuple.Create("gs", "Performance", "AutoVisualFieldAdjustment"),
            Tuple.Create("gs", "Performance", "VisualFieldAdjustmentLevel"),
            // GameSetting.ini [Camera]
            Tuple.Create("gs", "Camera", "Mode"),
            // GameSetting.ini [Play]
            Tuple.Create("gs", "Play", "AutoRebirth"),
            Tuple.Create("gs", "Play", "AutoRebirthTime"),
            // GameSetting.ini [UI]
            Tuple.Create("gs", "UI", "ShowHint")
        };

        /// <summary>
        /// Tags used as key prefixes and in IniKeys. PathForTag maps "gs" to GameSetting.ini and
        /// anything else to R3Engine.ini.
        /// </summary>
        private const string FILE_R3 = "r3";
        private const string FILE_GS = "gs";

        /// <summary>
        /// Kept in file order. Load and AddOrUpdate keep usernames unique without regard to case.
        /// </summary>
        public List<Account> Accounts = new List<Account>();
        private readonly string _path;
        private readonly string _r3Path;
        private readonly string _gsPath;

        public AccountStore()
        {
            // All three paths are built from the executable's folder, so they do not depend on the
            // working directory.
            _path = Path.Combine(Application.StartupPath, "accounts.txt");
            _r3Path = Path.Combine(Application.StartupPath, "R3Engine.ini");
            // GameSetting.ini lives in a DataTable subfolder, which ApplyIni creates if it is
            // missing.
            _gsPath = Path.Combine(Application.StartupPath, "DataTable", "GameSetting.ini");
            Load();
        }

        /// <summary>
        /// Any tag other than "gs", in any case, falls back to R3Engine.ini, including an unknown
        /// tag such as "xx".
        /// </summary>
        private string PathForTag(string tag)
        {
            return string.Equals(tag, FILE_GS, StringComparison.OrdinalIgnoreCase) ? _gsPath : _r3Path;
        }

        public void Load()
        {
            // The list is cleared first, so a missing file gives an empty list. An exception
            // part-way through leaves the accounts read so far, and the catch below swallows it.
            Accounts.Clear();
            try
            {
                if (!File.Exists(_path)) return;
                foreach (string raw in File.ReadAllLines(_path))
                {
                    string line = (raw ?? "").Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // A limit of 4 keeps any further '|' inside the settings field. For example,
                    // "bob|pw|EU|r3\pSetup.Language=en" gives "bob", "pw", "EU" and
                    // "r3\pSetup.Language=en".
                    string[] parts = line.Split(new char[] { '|' }, 4);
                    // Rows with a blank username are skipped.
                    if (parts.Length < 1 || parts[0].Trim().Length == 0) continue;
                    var a = new Account();
                    a.Username = parts[0].Trim();
                    // The password is not trimmed, unlike username and server, so inner spaces are
                    // kept.
                    a.Password = parts.Length > 1 ? Unprotect(parts[1]) : "";
                    a.Server = parts.Length > 2 ? parts[2].Trim() : "";
                    if (parts.Length > 3) ParseSettings(parts[3], a.Settings);
                    // A later row with the same username replaces the earlier one. The last row
                    // wins and that account moves to the end of the list.
                    Accounts.RemoveAll(delegate(Account x) { return string.Equals(x.Username, a.Username, StringComparison.OrdinalIgnoreCase); });
                    Accounts.Add(a);
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole file from Accounts. Username and server are written as-is, the
        /// password is encrypted by Protect, and the settings field is escaped.
        /// </summary>
        public void Save()
        {
            try
            {
                var sb = new StringBuilder();
                // The header starts with '#', so Load skips it when reading back.
                sb.AppendLine("# PelbeTor accounts -- username|password|server|settings");
                // settings serialized as "key=value;key=value" with backslash escaping for '|', ';', '='
                foreach (Account a in Accounts)
                {
                    // Rows end with '\n' alone, which File.ReadAllLines still splits on. An empty
                    // settings field leaves a trailing '|', which Load parses as an empty fourth
                    // part.
                    sb.Append(a.Username).Append('|')
                      .Append(Protect(a.Password)).Append('|')
                      .Append(a.Server).Append('|')
                      .Append(FormatSettings(a.Settings)).Append('\n');
                }
                // Overwrites the existing file. A failure is shown in a message box and is not
                // rethrown.
                File.WriteAllText(_path, sb.ToString());
            }
            catch (Exception ex) { MessageBox.Show("Could not save accounts.txt: " + ex.Message); }
        }

        public Account Find(string username)
        {
            // Null or empty names return null. Otherwise the first case-insensitive match is
            // returned, or null if there is none.
            if (string.IsNullOrEmpty(username)) return null;
            return Accounts.Find(delegate(Account a) { return string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase); });
        }

        public string[] UsernameList()
        {
            var names = new List<string>();
            foreach (Account a in Accounts) names.Add(a.Username);
            // Names come back in list order, with the stored casing.
            return names.ToArray();
        }

        public void AddOrUpdate(string username, string password, string server)
        {
            // Blank or whitespace-only names are ignored. A new account stores the trimmed name.
            if (string.IsNullOrWhiteSpace(username)) return;
            Account a = Find(username);
            if (a == null) { a = new Account { Username = username.Trim() }; Accounts.Add(a); }
            // A null password or server is stored as empty.
            a.Password = password ?? "";
            a.Server = server ?? "";
            // Capture the current INI state so the account remembers its own
            // graphics + gameplay preferences.
            a.Settings = SnapshotIni();
            // The snapshot above replaces Settings completely, so keys that are now empty or
            // absent in the INI files drop out of the account. The file is then rewritten at once.
            Save();
        }

        public void Remove(string username)
        {
            // If no account matches, the file is still rewritten unchanged.
            Accounts.RemoveAll(delegate(Account a) { return string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase); });
            Save();
        }

        /// <summary>Read the current values of every key we curate from R3Engine.ini
        /// and GameSetting.ini. Tag-prefixed keys ("r3|" / "gs|") so the right
        /// filename is used when ApplyIni restores them. Empty values are skipped.</summary>
        public Dictionary<string, string> SnapshotIni()
        {
            // The result uses the same case-insensitive comparer as Account.Settings.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            INIFile r3 = null; INIFile gs = null;
            // If a constructor throws, that file stays null and all of its keys are skipped below.
            try { r3 = new INIFile(_r3Path); } catch { }
            try { gs = new INIFile(_gsPath); } catch { }
            foreach (Tuple<string, string, string> k in IniKeys)
            {
                try
                {
                    // The tuple's tag picks the file, and the stored key becomes, for example,
                    // "gs|Camera.Mode".
                    INIFile f = string.Equals(k.Item1, FILE_GS, StringComparison.OrdinalIgnoreCase) ? gs : r3;
                    if (f == null) continue;
                    // ReadValue returns "" for a missing key or file, so those keys are left out
                    // rather than saved empty.
                    string v = f.ReadValue(k.Item2, k.Item3);
                    if (!string.IsNullOrEmpty(v))
                        d[k.Item1 + "|" + k.Item2 + "." + k.Item3] = v;
                }
                catch { }
            }
            return d;
        }

        /// <summary>Write every saved key for the account back to R3Engine.ini /
        /// GameSetting.ini. Each touched file is constructed once and the
        /// values the file already had for unsaved keys are kept.</summary>
        public void ApplyIni(Account a)
        {
            // With nothing saved, neither INI file is touched.
            if (a == null || a.Settings == null || a.Settings.Count == 0) return;
            var byFile = new Dictionary<string, INIFile>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> kv in a.Settings)
            {
                try
                {
                    // Parse "tag|Section.Key" (tag = r3/gs) or plain "Section.Key" (R3).
                    string tag = FILE_R3;
                    string rest = kv.Key;
                    // Requiring bar > 0 means a leading '|' counts as no tag. An untagged
                    // "RenderState.Gamma" goes to R3Engine.ini.
                    int bar = kv.Key.IndexOf('|');
                    if (bar > 0) { tag = kv.Key.Substring(0, bar); rest = kv.Key.Substring(bar + 1); }
                    // Splits at the first dot, so the key part may contain dots. Entries with no
                    // section before a dot are skipped. For example,
                    // "gs|Performance.AutoVisualFieldAdjustment" gives section Performance and key
                    // AutoVisualFieldAdjustment.
                    int dot = rest.IndexOf('.');
                    if (dot <= 0) continue;
                    string section = rest.Substring(0, dot);
                    string key = rest.Substring(dot + 1);
                    string path = PathForTag(tag);
                    INIFile f;
                    // One INIFile is created for each target path and reused for every key aimed
                    // at that file.
                    if (!byFile.TryGetValue(path, out f))
                    {
                        string dir = Path.GetDirectoryName(path);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        f = new INIFile(path);
                        byFile[path] = f;
                    }
                    // Errors are caught for each entry, so one failing key does not stop the rest
                    // from being written.
                    f.WriteValue(section, key, kv.Value);
                }
                catch { }
            }
        }

        /// <summary>
        /// Encrypts a password for the current Windows user (DPAPI) as base64, which holds no '|'.
        /// Unprotect reverses it and returns text that is not such a value, as a password saved
        /// in plain text by an older launcher, as it is.
        /// </summary>
        internal static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
        }

        internal static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser)); }
            catch { return stored; }
        }

        // Flat-format helpers (tiny hand-rolled codec to avoid pulling in
        // a JSON dependency). Format: "key=val;key=val".
        // Backslash-escaped: '\' -> '\\', ';' -> '\;', '=' -> '\=', and '|' -> '\p'
        // (because the field separator is '|' for the account row).
        private static string FormatSettings(Dictionary<string, string> s)
        {
            // Null or empty gives "", which ParseSettings reads back as no settings. Pairs follow
            // the dictionary's enumeration order. For example, {"r3|Setup.Language": "en"} becomes
            // "r3\pSetup.Language=en".
            if (s == null || s.Count == 0) return "";
            var sb = new StringBuilder();
            bool first = true;
            foreach (KeyValuePair<string, string> kv in s)
            {
                if (!first) sb.Append(';');
                first = false;
                sb.Append(Esc(kv.Key)).Append('=').Append(Esc(kv.Value));
            }
            return sb.ToString();
        }

        private static void ParseSettings(string field, Dictionary<string, string> into)
        {
            // Splits at unescaped ';', then splits each pair at its first unescaped '='. Pieces
            // stay escaped until Unesc, so "\;" and "\=" inside keys or values survive.
            if (string.IsNullOrEmpty(field)) return;
            foreach (string pair in SplitUnescaped(field, ';'))
            {
                if (pair.Length == 0) continue;
                int eq = IndexOfUnescaped(pair, '=');
                if (eq < 0) continue;
                string k = Unesc(pair.Substring(0, eq));
                string v = Unesc(pair.Substring(eq + 1));
                // Pairs with an empty key are dropped. A repeated key keeps its last value.
                if (k.Length > 0) into[k] = v;
            }
        }

        private static string Esc(string v)
        {
            if (v == null) return "";
            // Backslashes are doubled first, so the backslashes added by the later replacements
            // are not doubled again. CR and LF are dropped because a newline would end the account
            // row. For example, "a|b=c" becomes "a\pb\=c".
            return v.Replace("\\", "\\\\").Replace(";", "\\;").Replace("=", "\\=").Replace("|", "\\p").Replace("\r", "").Replace("\n", "");
        }

        private static string Unesc(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            var sb = new StringBuilder(v.Length);
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                // An unknown escape yields the following character itself. A lone backslash at the
                // very end is kept literally. For example, "a\pb\=c" decodes to "a|b=c".
                if (c == '\\' && i + 1 < v.Length)
                {
                    char nx = v[++i];
                    if (nx == '\\') sb.Append('\\');
                    else if (nx == ';') sb.Append(';');
                    else if (nx == '=') sb.Append('=');
                    else if (nx == 'p') sb.Append('|');
                    else sb.Append(nx);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static List<string> SplitUnescaped(string s, char sep)
        {
            var output = new List<string>();
            var acc = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Escape pairs are copied whole, backslash included, so a separator after a
                // backslash does not split and Unesc can decode later.
                if (c == '\\' && i + 1 < s.Length) { acc.Append(c).Append(s[i + 1]); i++; continue; }
                if (c == sep) { output.Add(acc.ToString()); acc.Clear(); continue; }
                acc.Append(c);
            }
            // The last piece is always added, so "" gives one empty item and a trailing separator
            // gives an empty last item. ParseSettings skips both.
            output.Add(acc.ToString());
            return output;
        }

        private static int IndexOfUnescaped(string s, char c)
        {
            for (int i = 0; i < s.Length; i++)
            {
                // Skips the character after each backslash. In "r3\pSetup\=x=1", the escaped '='
                // is passed over and the index of the final '=' is returned. Returns -1 when no
                // unescaped match exists.
                if (s[i] == '\\') { i++; continue; }
                if (s[i] == c) return i;
            }
            return -1;
        }
    }
}
