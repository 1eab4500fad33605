// Part of the replacement library (not the maker's code): the one small INI reader and writer that the
// replacements share. Sections, key=value, case-insensitive keys, ';' comments, a missing value is "".
using System;
using System.Collections.Generic;
using System.IO;

namespace Replacements
{
    static class Ini
    {
        public static Dictionary<string, Dictionary<string, string>> Load(string path)
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path))
                return sections;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("["))
                    sections[line.Trim('[', ']')] = keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                else if (eq > 0 && !line.StartsWith(";"))
                    keys[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return sections;
        }

        public static Dictionary<string, string> Section(string path, string section)
        {
            Dictionary<string, string> keys;
            return Load(path).TryGetValue(section, out keys) ? keys : new Dictionary<string, string>();
        }

        public static string Read(string path, string section, string key)
        {
            string value;
            return Section(path, section).TryGetValue(key, out value) ? value : "";
        }

        // A value of '|'-separated fields, padded with two empty ones; null when the key is absent.
        public static string[] Fields(string path, string section, string key)
        {
            string value = Read(path, section, key);
            return value.Length == 0 ? null : (value + "||").Split('|');
        }

        public static void Write(string path, string section, string key, string value)
        {
            var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
            int at = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    if (at >= 0)
                        break;
                    if (string.Equals(line.Trim('[', ']'), section, StringComparison.OrdinalIgnoreCase))
                        at = i + 1;
                }
                else if (at >= 0 && string.Equals(line.Split('=')[0].Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = key + "=" + value;
                    File.WriteAllLines(path, lines);
                    return;
                }
                else if (at >= 0 && line.Length > 0)
                    at = i + 1;
            }
            if (at < 0)
            {
                lines.Add("[" + section + "]");
                at = lines.Count;
            }
            lines.Insert(at, key + "=" + value);
            File.WriteAllLines(path, lines);
        }
    }
}
