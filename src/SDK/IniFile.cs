using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RenlaZo.SDK {
    /// <summary>
    /// Reads an ini file of [sections] and key=value lines. Sections and keys ignore case, and
    /// lines starting with ';' or '#' are comments.
    /// </summary>
    public class IniFile {
        private readonly Dictionary<string, string> _values =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public IniFile(string path) {
            if (!File.Exists(path)) {
                return;
            }

            string section = "";
            foreach (var rawLine in File.ReadAllLines(path, Encoding.GetEncoding(1251))) {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int separator = line.IndexOf('=');
                if (line.StartsWith(";") || line.StartsWith("#") || separator <= 0) {
                    continue;
                }

                _values[section + "\n" + line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
        }

        /// <summary>
        /// The value, or "" when the key, the section or the file is missing.
        /// </summary>
        public string Read(string key, string section) {
            string value;
            return _values.TryGetValue(section + "\n" + key, out value) ? value : "";
        }

        public bool ReadBoolean(string key, string section) {
            string value = Read(key, section);
            return value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1";
        }
    }
}
