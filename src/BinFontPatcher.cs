/*
 * Reads, rewrites and fingerprints a fixed-size font-name field at a hard-coded offset in a binary
 * file. ReadCurrentFont maps the NUL-terminated ASCII name stored there to one of three keys, and
 * PatchFont accepts those same keys, writes the padded name and also sets one byte at a second
 * fixed offset. ComputeNormalizedHash zeroes both regions in memory before taking an MD5, so files
 * differing only there hash alike.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
namespace RFLauncher
{
    public static class BinFontPatcher
    {
        /// <summary>
        /// Both offsets are absolute file positions; the field spans 24 bytes.
        /// </summary>
        private const long FontStringOffset = 0x667AAC;
        private const int FontStringSize = 0x18;
        private const long RusPushLowByte = 0x2FE699;

        public static string ReadCurrentFont(string binPath)
        {
            using (FileStream fs = new FileStream(binPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] buf = new byte[FontStringSize];
                fs.Seek(FontStringOffset, SeekOrigin.Begin);
                // If the file is too short, the buffer stays all zeros, so nul is 0 and the result
                // falls back to Arial.
                fs.Read(buf, 0, FontStringSize);
                int nul = Array.IndexOf(buf, (byte)0);
                if (nul < 0) nul = FontStringSize; // no NUL terminator found → take full buffer
                string s = Encoding.ASCII.GetString(buf, 0, nul);
                if (s.Equals("Lucida Console", StringComparison.OrdinalIgnoreCase)) return "LucidaConsole";
                if (s.Equals("Verdana", StringComparison.OrdinalIgnoreCase)) return "Verdana";
                // Any other name, including an empty field, reports as Arial.
                return "Arial";
            }
        }

        public static bool PatchFont(string binPath, string fontName)
        {
            string f;
            switch (fontName)
            {
                case "Arial":          f = "Arial"; break;
                case "Verdana":        f = "Verdana"; break;
                case "LucidaConsole":  f = "Lucida Console"; break;
                default:               return false;
            }
            byte[] strBytes = Encoding.ASCII.GetBytes(f);
            // At least one zero byte must remain: "Lucida Console" is 14 bytes, under 24, so the
            // padding NULs end the name for ReadCurrentFont.
            if (strBytes.Length >= FontStringSize) return false;
            byte[] buffer = new byte[FontStringSize];
            Array.Copy(strBytes, buffer, strBytes.Length);

            // FileShare.None fails with an exception, rather than returning false, if another
            // handle has the file open.
            using (FileStream fs = new FileStream(binPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                fs.Seek(FontStringOffset, SeekOrigin.Begin);
                fs.Write(buffer, 0, FontStringSize);
                fs.Seek(RusPushLowByte, SeekOrigin.Begin);
                // The same byte value is written whichever font is chosen.
                fs.WriteByte(0xAC);
            }
            return true;
        }

        // Hash of bin normalized for font state so the result is identical
        // whether or not the cache currently holds a Lucida/Verdana/Arial patch.
        public static string ComputeNormalizedHash(string binPath)
        {
            byte[] content = File.ReadAllBytes(binPath);
            // Only the in-memory copy is zeroed, never the file on disk.
            for (int i = 0; i < FontStringSize; i++) content[FontStringOffset + i] = 0;
            content[RusPushLowByte] = 0;
            using (MD5 md5 = MD5.Create())
            {
                byte[] h = md5.ComputeHash(content);
                StringBuilder sb = new StringBuilder(32);
                // The 16-byte digest becomes 32 lowercase hex characters.
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
