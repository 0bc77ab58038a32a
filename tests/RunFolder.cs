/*
 * Builds a throwaway run folder under the temp directory from files in the test build output, then
 * drives the program and the sqlite3 tool as child processes inside it. The constructor copies the
 * executable, its libraries, the ini, the data file and the plugin into Modules, then loads
 * mis.sql into mis.db. Ini edits settings, Run executes the program and returns only the log text
 * it added, Out reads an output CSV and Dispose removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RenlaZo.Tests {
    /// <summary>
    /// A run folder laid out as the README's start lays it out: the built exe, its DLLs, z20.ini,
    /// data.zbf, the stand-in plugin in Modules/ and the MIS database made from stubs/mis.sql.
    /// </summary>
    public class RunFolder : IDisposable {
        /// <summary>
        /// Every copied file must sit next to the test assembly, since that directory is the copy
        /// source.
        /// </summary>
        public static readonly string BuildDir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);

        /// <summary>
        /// A random name per instance keeps folders from different tests apart.
        /// </summary>
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "renlazo-" + Guid.NewGuid().ToString("N"));

        public RunFolder() {
            Directory.CreateDirectory(Path.Combine(Dir, "Modules"));
            foreach (var name in new[] { "RenlaZo.exe", "ZabotaSDK.dll", "DotNetZip.dll", "z20.ini", "data.zbf" }) {
                File.Copy(Path.Combine(BuildDir, name), Path.Combine(Dir, name));
            }
            File.Copy(Path.Combine(BuildDir, "MisPlugin.dll"), Path.Combine(Dir, "Modules", "MisPlugin.dll"));
            // The database file lands in Dir because child processes run with Dir as their working
            // directory.
            Sqlite(File.ReadAllText(Path.Combine(BuildDir, "mis.sql")));
        }

        /// <summary>Runs SQL with the sqlite3 command on a database of the run folder, by default the MIS.</summary>
        public void Sqlite(string sql, string database = "mis.db") {
            // The SQL is fed through standard input rather than arguments, with a 60000 ms limit.
            Exec("sqlite3", database, sql, 60000);
        }

        /// <summary>Sets a key of one section of z20.ini.</summary>
        public void Ini(string section, string key, string value) {
            string path = Path.Combine(Dir, "z20.ini");
            string text = File.ReadAllText(path);
            // The match runs from the section header up to the next [, taken as the start of the
            // next section. If the section is missing, the match is empty at index 0 and the file
            // is rewritten unchanged.
            var match = Regex.Match(text, @"\[" + section + @"\][^\[]*");
            // With (?m), ^ and $ match at each line, so only an existing line for that key
            // changes; a missing key adds nothing.
            string body = Regex.Replace(match.Value, "(?m)^" + key + "=.*$", key + "=" + value);
            File.WriteAllText(path, text.Substring(0, match.Index) + body + text.Substring(match.Index + match.Length));
        }

        public Process Start(string file, string arguments) {
            var info = new ProcessStartInfo(file, arguments) {
                WorkingDirectory = Dir, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(info);
            // Both streams are read asynchronously and discarded, so the child never blocks on a
            // full pipe while the caller waits for it to exit.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private void Exec(string file, string arguments, string input, int timeout) {
            using (var process = Start(file, arguments)) {
                process.StandardInput.Write(input);
                // Closing stdin signals end of input; without it, sqlite3 would keep waiting for
                // more.
                process.StandardInput.Close();
                // On timeout the process is killed before throwing, so it does not outlive the
                // test.
                if (!process.WaitForExit(timeout)) {
                    process.Kill();
                    throw new TimeoutException(file + " " + arguments);
                }
                if (process.ExitCode != 0) {
                    throw new Exception(file + " " + arguments + " exited with " + process.ExitCode);
                }
            }
        }

        /// <summary>Runs the program once, as its users do, and returns the log.</summary>
        public string Run() {
            // Log concatenates all log files, so the text past the earlier length is what this run
            // added, provided earlier text stays in place.
            int before = Log().Length;
            Exec("mono", "RenlaZo.exe", "", 120000);
            return Log().Substring(before);
        }

        public string Log() {
            string logs = Path.Combine(Dir, "logs");
            var text = new StringBuilder();
            if (Directory.Exists(logs)) {
                foreach (var file in Directory.GetFiles(logs)) {
                    // ReadWrite sharing lets a log be read while another process still holds it
                    // open for writing.
                    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var reader = new StreamReader(stream)) {
                        text.Append(reader.ReadToEnd());
                    }
                }
            }
            return text.ToString();
        }

        public string Out(string table) {
            // Output CSVs are read as code page 1251, with CRLF normalised to LF for comparison.
            return File.ReadAllText(Path.Combine(Dir, "out", table + ".csv"), Cp1251).Replace("\r\n", "\n");
        }

        public void Dispose() {
            try {
                // A folder that cannot be deleted is left behind rather than failing the test.
                Directory.Delete(Dir, true);
            }
            catch (IOException) {
            }
        }
    }
}
