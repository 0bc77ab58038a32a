/*
 * Runs the program in file mode in a prepared folder and checks its log and output. The default
 * run must write one semicolon-separated CSV per enabled main script, with every value in single
 * quotes. It must also pack the same tables into one password-protected history zip as cp1251
 * text. A scripts folder must take the place of the bank, and each of four bad settings must stop
 * the run with its own log message and no CSV.
 */
using System.IO;
using System.Linq;
using Ionic.Zip;
using Xunit;

namespace RenlaZo.Tests {
    public class CsvRunTests {
        [Fact]
        public void BankRunWritesEveryTableToCsvAndHistory() {
            using (var run = new RunFolder()) {
                string log = run.Run();

                Assert.Contains("Экспорт закончен", log);
                // 'Lee; Ann' keeps its semicolon inside the quotes, and an empty phone is written
                // as ''.
                Assert.Equal(
                    "'id';'name';'phone';'birth_date'\n" +
                    "'1';'Кузнецов Олег';'79031112233';'1980-04-12'\n" +
                    "'2';'Попова Мария';'79031112234';'1992-11-03'\n" +
                    "'3';'Lee; Ann';'';'2001-01-30'\n",
                    run.Out("patients"));
                Assert.Equal(
                    "'doctor_id';'last_name';'first_name';'mobile';'specialty';'room'\n" +
                    "'1';'Иванов';'Пётр';'79123456789';'терапевт';'101'\n" +
                    "'2';'Smith';'John';'79123456780';'хирург';''\n" +
                    "'3';'Сидорова';'Анна';'';'педиатр';'203'\n",
                    run.Out("doctors"));
                // Only the enabled main scripts of the named entity run.
                Assert.Equal(new[] { "doctors.csv", "patients.csv", "visits.csv" },
                    Directory.GetFiles(Path.Combine(run.Dir, "out")).Select(Path.GetFileName).OrderBy(n => n));

                // Single fails unless the run wrote exactly one zip to history, holding every
                // table.
                string zipPath = Directory.GetFiles(Path.Combine(run.Dir, "history"), "*.zip").Single();
                using (var zip = ZipFile.Read(zipPath)) {
                    Assert.Equal(new[] { "doctors.txt", "patients.txt", "visits.txt" },
                        zip.Entries.Select(e => e.FileName).OrderBy(n => n));
                    var stream = new MemoryStream();
                    // The entry is opened with the password the program uses. Its bytes are
                    // decoded as cp1251 before the Cyrillic name is searched for.
                    zip["patients.txt"].ExtractWithPassword(stream, "ZIP_PASSWORD_PLACEHOLDER");
                    Assert.Contains("'Кузнецов Олег'", RunFolder.Cp1251.GetString(stream.ToArray()));
                }
            }
        }

        [Fact]
        public void ScriptsFolderWinsOverTheBank() {
            using (var run = new RunFolder()) {
                Directory.CreateDirectory(Path.Combine(run.Dir, "scripts"));
                File.WriteAllText(Path.Combine(run.Dir, "scripts", "phones.ns"), "SELECT id, phone FROM patients ORDER BY id");
                // A bank name that the bank lacks would fail the run if the bank were read.
                run.Ini("Integration", "ScriptsBankName", "Missing");

                Assert.Contains("Экспорт закончен", run.Run());
                // The output file takes its name from the script file, so phones.ns gives
                // phones.csv, and the header lists the query's columns in order.
                Assert.StartsWith("'id';'phone'\n'1';'79031112233'", run.Out("phones"));
                // patients.csv comes only from the bank's scripts, so its absence shows that the
                // bank was not used.
                Assert.False(File.Exists(Path.Combine(run.Dir, "out", "patients.csv")));
            }
        }

        [Theory]
        [InlineData("Integration", "Type", "", "Вы не задали тип интеграции в настройках")]
        [InlineData("Integration", "Type", "Nope", "Не удалось найти модуля для экспорта данных")]
        [InlineData("Mis", "Database", "", "Не удалось инициализировать плагин")]
        [InlineData("Integration", "ScriptsBankName", "Nope", "Bank with name Nope not found")]
        public void SettingsThatStopTheRunAreLogged(string section, string key, string value, string message) {
            using (var run = new RunFolder()) {
                run.Ini(section, key, value);

                // The rows set, in turn, an empty integration type, an unknown type, an empty Mis
                // database and a bank name that does not exist; each one must log its message and
                // write no patients.csv.
                Assert.Contains(message, run.Run());
                Assert.False(File.Exists(Path.Combine(run.Dir, "out", "patients.csv")));
            }
        }
    }
}
