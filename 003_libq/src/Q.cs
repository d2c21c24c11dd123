using System;
using System.IO;
using System.Text;

namespace lib_q
{
    /// <summary>
    /// Shared utilities: files, pictures for dates and numbers, and literals for SQL.
    /// </summary>
    public class Q
    {
        public static void appendfile(string file, string text)
        {
            File.AppendAllText(file, text);
        }

        /// <summary>
        /// One line a call.
        /// </summary>
        public static void appendfile2(string file, string text)
        {
            File.AppendAllText(file, text + "\n");
        }

        public static string editf(string picture)
        {
            return editf(DateTime.Now, picture);
        }

        /// <summary>
        /// aaaa year, mm month (minutes once an hour was written), dd day, hh hour 00-23, h hour,
        /// ss seconds; other characters are copied.
        /// </summary>
        public static string editf(DateTime dt, string picture)
        {
            StringBuilder sb = new StringBuilder();
            bool hora = false;
            for (int i = 0; i < picture.Length; i++)
            {
                string resto = picture.Substring(i);
                if (resto.StartsWith("aaaa")) { sb.Append(dt.Year.ToString("D4")); i += 3; }
                else if (resto.StartsWith("mm")) { sb.Append((hora ? dt.Minute : dt.Month).ToString("D2")); i++; }
                else if (resto.StartsWith("dd")) { sb.Append(dt.Day.ToString("D2")); i++; }
                else if (resto.StartsWith("hh")) { sb.Append(dt.Hour.ToString("D2")); i++; hora = true; }
                else if (resto.StartsWith("h")) { sb.Append(dt.Hour); hora = true; }
                else if (resto.StartsWith("ss")) { sb.Append(dt.Second.ToString("D2")); i++; }
                else sb.Append(picture[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// picture as "9(10).999999": 9(n) stands for n nines; as many integer digits, zero-padded,
        /// and decimals as nines each side of the point.
        /// </summary>
        public static string editn(string number, string picture)
        {
            string nueves = System.Text.RegularExpressions.Regex.Replace(picture, @"9\((\d+)\)", m => new string('9', int.Parse(m.Groups[1].Value)));
            int punto = nueves.IndexOf('.');
            int enteros = punto < 0 ? nueves.Length : punto;
            int decimales = punto < 0 ? 0 : nueves.Length - punto - 1;
            decimal valor = decimal.Parse(number.Trim(), System.Globalization.CultureInfo.InvariantCulture);
            string formato = new string('0', enteros) + (decimales > 0 ? "." + new string('0', decimales) : "");
            return valor.ToString(formato, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool es_num(string s)
        {
            if (s == null || s == "") return false;
            foreach (char c in s)
                if (c < '0' || c > '9') return false;
            return true;
        }

        public static int char_to_num(string s)
        {
            int n;
            if (int.TryParse(s, out n)) return n;
            return 0;
        }

        /// <summary>
        /// One character a byte.
        /// </summary>
        public static string byte_str(byte[] buf, int from, int len)
        {
            StringBuilder sb = new StringBuilder(len);
            for (int i = from; i < from + len && i < buf.Length; i++) sb.Append((char)buf[i]);
            return sb.ToString();
        }

        /// <summary>
        /// Escape sequences for backslashes and control characters; sql() then doubles the quotes.
        /// </summary>
        public static string sql_encode(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\0", "\\0");
        }

        public static string sql(string s)
        {
            return "'" + s.Replace("'", "''") + "'";
        }

        public static string sql(int n)
        {
            return n.ToString();
        }
    }
}
