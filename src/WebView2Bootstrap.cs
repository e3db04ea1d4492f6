/*
 * Checks that the WebView2 managed assemblies and the native loader matching the process bitness
 * sit under the startup folder, and fetches only those that are absent. While downloading it shows
 * a small borderless status window, pumping messages between files so it keeps painting. Each
 * missing file is downloaded as a zip from the configured base URL, unpacked beside its final path
 * and then moved into place. A file that fails is skipped and stays missing, while the remaining
 * files are still tried.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows.Forms;

namespace RFLauncher {
    /// <summary>
    /// Pulls the missing WebView2 pieces itself. Each file is downloaded
    /// separately so one bad file can't break another: the managed DLLs and the
    /// architecture-matching native WebView2Loader.dll -- the webview only ever
    /// needs the 64-bit loader when the launcher is running as 64-bit.
    /// </summary>
    internal static class WebView2Bootstrap {
        /// <summary>
        /// Fetch appends relative paths directly to this value, so any trailing separator must
        /// already be part of it.
        /// </summary>
        private static readonly string BaseUrl = Properties.Settings.Default.ComponentsBaseUrl;

        private static string[] Required() {
            // Paths are relative to the startup folder; only the loader for the current process
            // bitness is requested.
            string nativeDll = Environment.Is64BitProcess
                ? @"runtimes\win-x64\native\WebView2Loader.dll"
                : @"runtimes\win-x86\native\WebView2Loader.dll";
            return new string[] {
                "Microsoft.Web.WebView2.Core.dll",
                "Microsoft.Web.WebView2.WinForms.dll",
                nativeDll,
            };
        }

        public static void EnsureFiles() {
            string root = Application.StartupPath;
            string[] missing = Array.FindAll(Required(), rel => !File.Exists(Path.Combine(root, rel)));
            if (missing.Length == 0) return;

            // Building the status window is best effort: any failure leaves it null and the
            // downloads run without it.
            Form splash = null;
            try {
                splash = new Form();
                splash.FormBorderStyle = FormBorderStyle.None;
                splash.StartPosition = FormStartPosition.CenterScreen;
                splash.Size = new Size(360, 70);
                splash.BackColor = Theme.Header;
                splash.ShowInTaskbar = true;
                splash.Text = "Skyhold Online";
                Label label = new Label();
                label.Dock = DockStyle.Fill;
                label.TextAlign = ContentAlignment.MiddleCenter;
                label.ForeColor = Theme.Text;
                label.Font = new Font("Segoe UI", 10f);
                label.Text = "Updating launcher components...";
                splash.Controls.Add(label);
                splash.Show();
                // Lets the window paint before the blocking downloads start.
                Application.DoEvents();
            } catch { splash = null; }

            try {
                // The OR adds TLS 1.2 while keeping any protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient()) {
                    foreach (string rel in missing) {
                        // A failed fetch is ignored, so this file stays missing and the loop moves
                        // to the next one.
                        try { Fetch(wc, root, rel); } catch { }
                        Application.DoEvents();
                    }
                }
            } finally {
                if (splash != null) { splash.Close(); splash.Dispose(); }
            }
        }

        private static void Fetch(WebClient wc, string root, string rel) {
            string fileName = Path.GetFileName(rel);
            string dir = Path.GetDirectoryName(rel);
            // For example, the 64-bit loader maps to BaseUrl +
            // "runtimes/win-x64/native/WebView2Loader.dll.zip", and a top-level DLL maps to
            // BaseUrl + "Microsoft.Web.WebView2.Core.dll.zip".
            string url = BaseUrl +
                         (dir.Length > 0 ? dir.Replace('\\', '/') + "/" : "") +
                         Uri.EscapeDataString(fileName + ".zip");
            string target = Path.Combine(root, rel);
            string tmp = target + ".zip.tmp";
            // Creates the nested runtimes folders the loader path needs.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            try {
                wc.DownloadFile(url, tmp);
                using (ZipArchive zip = ZipFile.OpenRead(tmp)) {
                    // A single-entry archive is used whatever its entry is named; otherwise an
                    // entry named exactly like the file is required.
                    ZipArchiveEntry entry = zip.Entries.Count == 1 ? zip.Entries[0] : zip.GetEntry(fileName);
                    if (entry == null) throw new InvalidDataException(fileName + " is not in " + url);
                    // Extracting to a side file means the target is only replaced once extraction
                    // has completed.
                    string extract = target + ".tmp";
                    entry.ExtractToFile(extract, true);
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(extract, target);
                }
            } finally {
                // Removes the downloaded zip on both success and failure, ignoring any error
                // during cleanup.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }
}
