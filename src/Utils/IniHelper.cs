/*
 * Reads and writes key=value lines in ZxLauncher.ini in the application folder. Every call
 * re-reads the whole file with each line trimmed, and IndexOf finds the key inside its section.
 * Ini_Write rewrites the entire file. Locking on the path string orders calls only within this
 * process.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace KDKTCourseLiving.Utils
{
    public static class IniHelper
    {
        private static readonly string IniPath = Path.Combine(EnvironmentHelper.GetRootDir(), "ZxLauncher.ini");

        public static string Ini_Read(string section, string key)
        {
            var lines = ReadLines();
            int index = IndexOf(lines, section, key);
            // Returns everything after "key=", so "IsProduction=1" gives "1". A missing file,
            // section or key gives "".
            return index < 0 ? "" : lines[index].Substring(key.Length + 1);
        }

        public static void Ini_Write(string section, string key, string value)
        {
            lock (IniPath)
            {
                var lines = ReadLines();
                int index = IndexOf(lines, section, key);
                // When the key is absent, the section header is appended if missing. A blank line
                // is then inserted just below the header and overwritten, so the key becomes the
                // section's first entry.
                if (index < 0)
                {
                    var header = "[" + section + "]";
                    if (!lines.Contains(header))
                        lines.Add(header);
                    index = lines.IndexOf(header) + 1;
                    lines.Insert(index, "");
                }
                lines[index] = key + "=" + value;
                File.WriteAllLines(IniPath, lines);
            }
        }

        private static List<string> ReadLines()
        {
            lock (IniPath)
                return File.Exists(IniPath) ? File.ReadAllLines(IniPath).Select(l => l.Trim()).ToList() : new List<string>();
        }

        private static int IndexOf(List<string> lines, string section, string key)
        {
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                // Any "[" line ends the current section, and only an exact "[section]" line starts
                // a match. The first "key=" line found is returned, so "Key =" with a space does
                // not match.
                if (lines[i].StartsWith("["))
                    inSection = lines[i] == "[" + section + "]";
                else if (inSection && lines[i].StartsWith(key + "="))
                    return i;
            }
            return -1;
        }

        public static int ToInt32(this string value)
        {
            // TryParse leaves 0 on failure, so "", null or "abc" all give 0.
            int.TryParse(value, out int result);
            return result;
        }
    }
}
