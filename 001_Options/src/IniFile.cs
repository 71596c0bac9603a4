using System;
using System.Collections.Generic;
using System.IO;

namespace Options
{
    /// <summary>
    /// A plain INI file ("[section]" headers, "key=value" lines), read and written in managed code.
    /// Sections and keys compare without case; other sections and keys are kept when writing.
    /// </summary>
    public class IniFile
    {
        private readonly string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The value of key in section, or an empty string when either is missing.
        /// </summary>
        public string Read(string key, string section)
        {
            List<string> lines = Lines();
            int at = Find(lines, key, section);
            return at < 0 ? "" : lines[at].Substring(lines[at].IndexOf('=') + 1).Trim();
        }

        public void Write(string key, string value, string section)
        {
            List<string> lines = Lines();
            string line = key + "=" + value;
            int at = Find(lines, key, section);
            if (at >= 0)
            {
                lines[at] = line;
            }
            else
            {
                int header = lines.FindIndex(l => IsSection(l, section));
                if (header < 0)
                {
                    lines.Add("[" + section + "]");
                    lines.Add(line);
                }
                else
                {
                    // After the section's last entry, before any blank lines that end it.
                    int end = header + 1;
                    for (int i = header + 1; i < lines.Count && !IsHeader(lines[i]); i++)
                    {
                        if (lines[i].Trim().Length > 0)
                            end = i + 1;
                    }
                    lines.Insert(end, line);
                }
            }
            File.WriteAllLines(path, lines);
        }

        private List<string> Lines()
        {
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        private static bool IsHeader(string line)
        {
            line = line.Trim();
            return line.StartsWith("[") && line.EndsWith("]");
        }

        private static bool IsSection(string line, string section)
        {
            return IsHeader(line) && string.Equals(line.Trim().Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase);
        }

        // The index of the key's line inside the section, or -1.
        private static int Find(List<string> lines, string key, string section)
        {
            bool inside = false;
            for (int i = 0; i < lines.Count; i++)
            {
                if (IsHeader(lines[i]))
                {
                    inside = IsSection(lines[i], section);
                    continue;
                }
                int equals = lines[i].IndexOf('=');
                if (inside && equals > 0 && string.Equals(lines[i].Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
