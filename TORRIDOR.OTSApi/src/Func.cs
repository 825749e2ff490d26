/*
 * Static helpers with no shared state. They include lenient number and string conversions that
 * return 0 or "" instead of throwing on null or bad text, hex formatting, a Cyrillic-to-Latin
 * letter map, and file writers that swallow every I/O error.
 */
using System;
using System.IO;
using System.Text;

namespace TORRIDOR.OTSApi
{
    /// <summary>Conversions and log helpers shared by the OTS clients and EVTEVEX.</summary>
    public static class Func
    {
        public static int ToInt(object value)
        {
            int result;
            // The value is turned to text and trimmed first, so " 42 " gives 42, while null,
            // DBNull or "4.2" give 0.
            return value != null && int.TryParse(Convert.ToString(value).Trim(), out result) ? result : 0;
        }

        public static short ToShort(object value)
        {
            short result;
            return value != null && short.TryParse(Convert.ToString(value).Trim(), out result) ? result : (short)0;
        }

        public static string ToStr(object value)
        {
            return value == null || value == DBNull.Value ? "" : Convert.ToString(value);
        }

        public static string SubStr(string value, int start, int length)
        {
            // A start past the end gives "", and the length is cut to what remains:
            // SubStr("ABCDE", 3, 10) is "DE".
            if (string.IsNullOrEmpty(value) || start >= value.Length) return "";
            return value.Substring(start, Math.Min(length, value.Length - start));
        }

        public static string DecToHex(int value)
        {
            string hex = value.ToString("X");
            // Pads to whole bytes: 255 gives "FF" and 256 gives "0100".
            return hex.Length % 2 == 1 ? "0" + hex : hex;
        }

        public static string ByteToString(byte[] data, int offset, int count)
        {
            // {0x0A, 0xFF} becomes "0A-FF" and then "0AFF".
            return BitConverter.ToString(data, offset, count).Replace("-", "");
        }

        /// <summary>
        /// The two tables are parallel: latin[i] is the spelling for cyrillic[i], and several
        /// letters share one spelling.
        /// </summary>
        private static readonly string[] cyrillic = { "а", "б", "в", "г", "д", "е", "ё", "ж", "з", "и", "й", "к", "л", "м", "н", "о", "ө", "п", "р", "с", "т", "у", "ү", "ф", "х", "ц", "ч", "ш", "щ", "ъ", "ы", "ь", "э", "ю", "я" };
        private static readonly string[] latin = { "a", "b", "v", "g", "d", "ye", "yo", "j", "z", "i", "i", "k", "l", "m", "n", "o", "u", "p", "r", "s", "t", "u", "u", "f", "kh", "ts", "ch", "sh", "sh", "i", "y", "i", "e", "yu", "ya" };

        /// <summary>Mongolian Cyrillic to Latin letters, for the terminal's display.</summary>
        public static string Cyr2Lat(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                // Lookup uses the lower-case letter. Characters not in the table, including Latin
                // letters and digits, pass through unchanged.
                string lower = char.ToLowerInvariant(c).ToString();
                int i = Array.IndexOf(cyrillic, lower);
                if (i < 0) { sb.Append(c); continue; }
                string l = latin[i];
                // An upper-case letter capitalises only the first Latin letter, so "Шар" gives
                // "Shar" and "Ц" gives "Ts".
                sb.Append(char.IsUpper(c) && l.Length > 0 ? char.ToUpperInvariant(l[0]) + l.Substring(1) : l);
            }
            return sb.ToString();
        }

        public static void WriteLog(string path, string text)
        {
            try
            {
                // Each call appends one line stamped with the local time. A failure to write is
                // dropped silently.
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
            }
            catch { }
        }

        public static void WriteBytesToFile(string path, byte[] data)
        {
            try
            {
                File.WriteAllBytes(path, data ?? new byte[0]);
            }
            catch { }
        }

        public static void WriteBytesToHex(string path, byte[] data)
        {
            WriteLog(path, data == null ? "" : ByteToString(data, 0, data.Length));
        }
    }
}
