/*
 * Reads and writes single keys of one INI file through the Win32 profile-string API. The file path
 * is fixed when the object is constructed.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace RFLauncher
{
    // kernel32 INI helpers.
    public class INIFile
    {
        public string path;

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        private static extern bool WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public INIFile(string INIPath)
        {
            // Absolute path so save/restore always hits the same file (cwd shifts around).
            path = Path.IsPathRooted(INIPath) ? INIPath : Path.GetFullPath(Path.Combine(Application.StartupPath, INIPath));
        }

        public void WriteValue(string Section, string Key, string Value)
        {
            // The API result is ignored, so a failed write goes unnoticed.
            WritePrivateProfileString(Section, Key, Value, path);
        }

        public string ReadValue(string Section, string Key)
        {
            // Values longer than 254 characters come back truncated. A missing key or file yields
            // "".
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, path);
            return temp.ToString();
        }
    }
}
