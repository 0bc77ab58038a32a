/*
 * Runs the program as a separate mono process in database mode against TdsServer.exe, which serves
 * an SQLite file seeded from zabota.sql. Each test then checks the program's log and reads that
 * SQLite file directly. WithServer seeds the file, picks a free port, starts the server, waits
 * until the port accepts connections and kills the server afterwards. RunUntil writes the database
 * settings to the ini file, starts the program, waits for a log line and then kills the program.
 * Three passes are covered: a full import, a pass outside the configured work window, and a server
 * that drops every connection.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mono.Data.Sqlite;
using Xunit;

namespace RenlaZo.Tests {
    /// <summary>Database mode, run as a process against the SQL Server stand-in on a free port.</summary>
    public class DatabaseRunTests {
        /// <summary>
        /// Port 0 lets the operating system pick an unused port; the listener is stopped at once so
        /// that the server can bind that port next.
        /// </summary>
        private static int FreePort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Query(string database, string sql) {
            // Rows are joined with newlines and columns with '|', and a null prints as nothing, so
            // "3|Lee; Ann||" has an empty phone and a null last column.
            using (var connection = new SqliteConnection("Data Source=" + database + ";Version=3")) {
                connection.Open();
                var table = new DataTable();
                using (var adapter = new SqliteDataAdapter(sql, connection)) adapter.Fill(table);
                return string.Join("\n", table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
            }
        }

        /// <summary>
        /// Returns when the condition holds or the time is up, without saying which; RunUntil
        /// asserts its line afterwards.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds) {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(seconds)) {
                Thread.Sleep(200);
            }
        }

        /// <summary>Starts the program in database mode and waits for a line in its log.</summary>
        private static string RunUntil(RunFolder run, int port, string line) {
            run.Ini("Integration", "DirectWriteToZabotaDatabase", "true");
            // The host and port are given as "host,port", the form SQL Server clients use for a
            // port other than the default.
            run.Ini("ZabotaDatabase", "Hostname", "127.0.0.1," + port);
            using (var program = run.Start("mono", "RenlaZo.exe")) {
                try {
                    WaitFor(() => run.Log().Contains(line), 90);
                    // Waits half a second more, so that lines written just after the awaited one
                    // are in the returned log.
                    Thread.Sleep(500);
                    Assert.Contains(line, run.Log());
                    return run.Log();
                }
                finally {
                    // The program is killed whether or not the line came, so no process outlives
                    // the test.
                    program.Kill();
                }
            }
        }

        private static bool Accepts(int port) {
            try {
                // A connection that opens means the server is listening; a refused one throws
                // SocketException, which gives false.
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException) {
                return false;
            }
        }

        private static void WithServer(RunFolder run, Action<int, string> action) {
            string database = Path.Combine(run.Dir, "zabota.db");
            run.Sqlite(File.ReadAllText(Path.Combine(RunFolder.BuildDir, "zabota.sql")), database);
            int port = FreePort();
            // Paths are quoted because they may hold spaces; the server takes the port and the
            // database file as its two arguments.
            using (var server = run.Start("mono", "\"" + Path.Combine(RunFolder.BuildDir, "TdsServer.exe") + "\" " + port + " \"" + database + "\"")) {
                try {
                    WaitFor(() => Accepts(port), 30);
                    action(port, database);
                }
                finally {
                    server.Kill();
                }
            }
        }

        [Fact]
        public void PassWritesEveryTableIntoTheDatabase() {
            using (var run = new RunFolder()) {
                WithServer(run, (port, database) => {
                    string log = RunUntil(run, port, "Выполнение послеимпортных задач окончено");

                    Assert.Contains("Колонка Room не найдена", log);
                    Assert.Equal("1|Иванов|Пётр|79123456789|терапевт|\n2|Smith|John|79123456780|хирург|\n3|Сидорова|Анна||педиатр|",
                        Query(database, "SELECT * FROM doctors ORDER BY doctor_id"));
                    Assert.Equal("1|Кузнецов Олег|79031112233|\n2|Попова Мария|79031112234|\n3|Lee; Ann||",
                        Query(database, "SELECT * FROM patients ORDER BY id"));
                    // visit_date is passed through strftime, so the compared text has one fixed
                    // form however the value was stored; the trailing '|' is the empty comment
                    // column.
                    Assert.Equal("1|1|2026-12-01 09:30:00|done|1500.5|\n2|2|2026-12-02 10:00:00|cancelled|0|\n3|3|2026-12-03 11:15:00|planned|900|",
                        Query(database, "SELECT id, patient_id, strftime('%Y-%m-%d %H:%M:%S', visit_date), status, price, comment FROM visits ORDER BY id"));
                    // The imports table must gain one row per table, each with its three imported
                    // records.
                    Assert.Equal("CS5|doctors|3\nCS5|patients|3\nCS5|visits|3",
                        Query(database, "SELECT ImportType, FileName, ImportedRecs FROM imports ORDER BY FileName"));
                    // The other test expects never here after a pass that exports nothing, so done
                    // shows that this pass reached its end.
                    Assert.Equal("done", Query(database, "SELECT value FROM config WHERE section = 'Marker'"));
                });
            }
        }

        [Fact]
        public void PassOutsideTheWorkWindowOnlyReloadsTheConfig() {
            using (var run = new RunFolder()) {
                WithServer(run, (port, database) => {
                    // Both ends of the window lie two and three hours ahead, so the current time
                    // falls outside it; at 22:30, for example, the window is 00:30 to 01:30.
                    DateTime start = DateTime.Now.AddHours(2), end = DateTime.Now.AddHours(3);
                    run.Sqlite("UPDATE config SET value = '" + start.ToString("HH:mm") + "' WHERE name = 'WorkTimeStart';" +
                               "UPDATE config SET value = '" + end.ToString("HH:mm") + "' WHERE name = 'WorkTimeEnd';", database);
                    // The awaited line holds the window end as a DateTime on 2020-01-01 with the
                    // end's hour and minute, formatted in the current culture.
                    string log = RunUntil(run, port, new DateTime(2020, 1, 1, end.Hour, end.Minute, 0).ToString());

                    Assert.Contains("Процесс завершен успешно", log);
                    Assert.DoesNotContain("Экспорт данных начинается", log);
                    // doctors_tmp stays empty and the marker keeps never, so no data was exported.
                    Assert.Equal("0", Query(database, "SELECT count(*) FROM doctors_tmp"));
                    Assert.Equal("never", Query(database, "SELECT value FROM config WHERE section = 'Marker'"));
                });
            }
        }

        [Fact]
        public void ServerThatDropsTheConnectionStopsThePass() {
            // Accepts and closes every connection at once: no TDS server answers on the port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var dropper = new Thread(() => {
                try {
                    while (true) listener.AcceptTcpClient().Close();
                }
                catch (SocketException) {
                }
            }) { IsBackground = true };
            dropper.Start();
            try {
                using (var run = new RunFolder()) {
                    string log = RunUntil(run, ((IPEndPoint) listener.LocalEndpoint).Port, "Cant execute looper function");

                    Assert.Contains("Невозможно сжать базу данных", log);
                    // The looper's default window, 08:00 to 23:00, holds before any config is read.
                    if (WorkTimeChecker.IsMatch(DateTime.Now, new DateTime(2020, 1, 1, 8, 0, 0), new DateTime(2020, 1, 1, 23, 0, 0))) {
                        Thread.Sleep(2000);
                        Assert.Contains("Фатальная ошибка", run.Log());
                    }
                    // Neither out nor history exists, so nothing was exported.
                    Assert.False(Directory.Exists(Path.Combine(run.Dir, "out")));
                    Assert.False(Directory.Exists(Path.Combine(run.Dir, "history")));
                }
            }
            finally {
                listener.Stop();
            }
        }
    }
}
