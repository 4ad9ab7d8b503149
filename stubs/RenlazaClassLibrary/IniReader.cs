// Stand-in for RenlazaClassLibrary.Utils.IniReader (the maker's utility library): reads and writes INI files.
namespace RenlazaClassLibrary.Utils
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class IniReader
    {
        private readonly string path;

        public IniReader(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The value of key in section (both ignore case); the default when the file, section or key is missing.
        /// </summary>
        public string ReadValue(string section, string key, string defaultValue)
        {
            if (!File.Exists(path))
                return defaultValue;
            string current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2).Trim();
                else if (current != null && current.Equals(section, StringComparison.OrdinalIgnoreCase) && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    if (line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(eq + 1).Trim();
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Sets key in section, creating the file, section or key when missing and keeping the other lines.
        /// </summary>
        public void WriteValue(string section, string key, string value)
        {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            int sectionLine = -1;
            int insertAt = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    if (sectionLine != -1)
                        break;
                    if (line.Substring(1, line.Length - 2).Trim().Equals(section, StringComparison.OrdinalIgnoreCase))
                    {
                        sectionLine = i;
                        insertAt = i + 1;
                    }
                }
                else if (sectionLine != -1)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = key + "=" + value;
                        File.WriteAllLines(path, lines);
                        return;
                    }
                    if (line.Length > 0)
                        insertAt = i + 1;
                }
            }
            if (sectionLine == -1)
            {
                lines.Add("[" + section + "]");
                insertAt = lines.Count;
            }
            lines.Insert(insertAt, key + "=" + value);
            File.WriteAllLines(path, lines);
        }
    }
}
