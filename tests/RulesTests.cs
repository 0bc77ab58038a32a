/*
 * Unit tests for the SDK's rules: phone formatting by country code, mapping model attributes into
 * DataTable and CSVTable, loading and saving CSV, work-time windows and settings with defaults.
 * Each Core-based test passes ini text to CoreWith and disposes the Core when done. Tests that
 * change shared state restore it in finally blocks so later tests see defaults: one changes the
 * static CSV save directory, the other the process-wide config table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenlaZo.SDK;
using ZabotaSDK.Attributes;
using Xunit;

namespace RenlaZo.Tests {
    // Cores in one process share the day's log file, so these tests do not run side by side.
    [Collection("Core log")]
    public class RulesTests {
        /// <summary>
        /// Builds a Core over ini text written to a fresh temp file; the caller owns the returned
        /// Core and must dispose it.
        /// </summary>
        public static Core CoreWith(string ini) {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, ini);
            return new Core(new IniFile(path));
        }

        /// <summary>
        /// With codes 7 and 1, a ten-digit number gets the code prefixed, as 912-345-6789 becomes
        /// 79123456789. A leading 8 is replaced by 7, and separators and words drop out. The other
        /// rows fix the exact outputs for text with too few digits and for code 44.
        /// </summary>
        [Theory]
        [InlineData("7", "8 (912) 345-67-89", "79123456789")]
        [InlineData("7", "тел. 912-345-6789", "79123456789")]
        [InlineData("7", "звонить после 18", "звонить после ")]
        [InlineData("1", "(555) 123-4567", "15551234567")]
        [InlineData("1", "n/a", "n/a")]
        [InlineData("44", "+44 20 7946 0958", "+44 20 7946 09")]
        public void BeautifyPhoneNumberFollowsTheCountryCode(string code, string raw, string expected) {
            using (var core = CoreWith("[Integration]\nCountyPhoneCode=" + code)) {
                Assert.Equal(expected, core.BeautifyPhoneNumber(raw));
            }
        }

        /// <summary>
        /// Covers each attribute kind: a renamed column with case correction, a renamed phone
        /// column run through phone formatting, an excluded property and a plain nullable property
        /// that keeps its own name.
        /// </summary>
        public class Person {
            [ZabotaProperty("last_name", CorrectCaseName = true)]
            public string LastName { get; set; }

            [ZabotaProperty("phone")]
            [ZabotaPhone]
            public string Phone { get; set; }

            [ZabotaNoSerialize]
            public string Secret { get; set; }

            public int? Age { get; set; }
        }

        [Fact]
        public void ModelAttributesMapColumnsAndValuesOnce() {
            // Code 1 turns the phone into 15551234567. Both outputs must hold exactly that, not a
            // doubly prefixed 115551234567, so formatting happens once per value.
            using (var core = CoreWith("[Integration]\nCountyPhoneCode=1")) {
                var table = core.CreateDataTable("people", new List<Person> {
                    new Person { LastName = "iVANOV", Phone = "(555) 123-4567", Secret = "x", Age = null }
                });
                // Column order follows property order, and Secret is absent because of
                // ZabotaNoSerialize.
                Assert.Equal(new[] { "last_name", "phone", "Age" }, ColumnNames(table));
                // A nullable int column is typed as its underlying int, and its null value is
                // stored as DBNull.
                Assert.Equal(typeof(int), table.Columns["Age"].DataType);
                Assert.Equal("Ivanov", table.Rows[0]["last_name"]);
                Assert.Equal("15551234567", table.Rows[0]["phone"]);
                Assert.Equal(DBNull.Value, table.Rows[0]["Age"]);

                var csv = core.CreateCSVTable(new List<Person> { new Person { LastName = "a", Phone = "(555) 123-4567" } });
                // Three columns, because Secret is left out of the CSV table too.
                Assert.Equal(3, csv.GetColumnCount());
                Assert.Equal("15551234567", csv.GetRow(0).Get("phone"));
            }
        }

        /// <summary>
        /// Collects column names in table order so the whole ordered list can be compared in one
        /// assertion.
        /// </summary>
        private static string[] ColumnNames(System.Data.DataTable table) {
            var names = new string[table.Columns.Count];
            for (int i = 0; i < names.Length; i++) names[i] = table.Columns[i].ColumnName;
            return names;
        }

        [Fact]
        public void CsvTableLoadsQuotedCyrillicAndStopsAtABadRow() {
            var table = new CSVTable();
            // The quoted first cell keeps its semicolon. Header lookup ignores case, so ЗАМЕТКА
            // finds заметка, and a trailing separator yields an empty string for the last cell.
            Assert.True(table.LoadFromString("имя;заметка\n\"Ли; Энн\";Пётр\nАнна;\n", ';'));
            Assert.Equal("Ли; Энн", table.GetRow(0).Get("имя"));
            Assert.Equal("Пётр", table.GetRow(0).Get("ЗАМЕТКА"));
            Assert.Equal("", table.GetRow(1).Get("заметка"));

            var bad = new CSVTable();
            Assert.False(bad.LoadFromString("a;b\n1;2\n3\n4;5", ';'));
            Assert.Equal(1, bad.GetRowCount());
        }

        [Fact]
        public void CsvTableSavesValuesInItsOwnFormat() {
            var table = new CSVTable();
            foreach (var name in new[] { "Text", "Empty", "Flag", "Sum", "Date" }) table.AddColumn(name);
            var row = table.AddRow();
            // The text loses its apostrophe, CR and LF each become a space and the outer spaces
            // are trimmed, which gives the two inner spaces in the expected line.
            row.Add("Text", " It's\r\nПётр ");
            row.Add("Empty", null);
            row.Add("Flag", true);
            row.Add("Sum", 12.50m);
            row.Add("Date", new DateTime(2021, 3, 5, 7, 4, 9));
            // The second row sets only Text, so its other cells save as NULL, the same as an
            // explicit null.
            table.AddRow().Add("Text", "only");

            var stream = new MemoryStream();
            table.SaveToStream(stream, ';');
            // Every header and value is wrapped in single quotes. True saves as 1, the decimal
            // keeps two places with a dot, and the date is written as year-month-day
            // hours:minutes:seconds.
            string saved = "'Text';'Empty';'Flag';'Sum';'Date'\n'Its  Пётр';'NULL';'1';'12.50';'2021-03-05 07:04:09'\n" +
                "'only';'NULL';'NULL';'NULL';'NULL'\n";
            // The bytes are decoded as code page 1251 and CRLF is normalised, so the check does
            // not depend on the writer's line ending.
            Assert.Equal(saved, RunFolder.Cp1251.GetString(stream.ToArray()).Replace("\r\n", "\n"));

            string directory = CSVTable.DefaultSaveDirectory;
            // A fresh directory under temp keeps the file apart; the save directory is static and
            // shared by all tables, hence the restore in finally.
            CSVTable.DefaultSaveDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try {
                table.SaveToFile("t.csv");
                // The second save passes true and appends, so the file holds the header and both
                // rows twice.
                table.SaveToFile("t.csv", true);
                Assert.Equal(saved + saved, File.ReadAllText(Path.Combine(CSVTable.DefaultSaveDirectory, "t.csv"), RunFolder.Cp1251).Replace("\r\n", "\n"));
            }
            finally {
                Directory.Delete(CSVTable.DefaultSaveDirectory, true);
                CSVTable.DefaultSaveDirectory = directory;
            }
        }

        /// <summary>
        /// A window whose end is before its start wraps midnight: from 22:00 to 6:00, 23:30 and
        /// 5:59 match but noon does not. The end is inclusive to the minute, so 21:00 matches and
        /// 21:01 does not. The instant and the bounds carry different dates, so the cases pass only
        /// if time of day alone is compared.
        /// </summary>
        [Theory]
        [InlineData(8, 0, 21, 0, 12, 0, true)]
        [InlineData(8, 0, 21, 0, 21, 0, true)]
        [InlineData(8, 0, 21, 0, 21, 1, false)]
        [InlineData(22, 0, 6, 0, 23, 30, true)]
        [InlineData(22, 0, 6, 0, 5, 59, true)]
        [InlineData(22, 0, 6, 0, 12, 0, false)]
        public void WorkTimeCheckerMatchesTheWindow(int sh, int sm, int eh, int em, int h, int m, bool expected) {
            Assert.Equal(expected, WorkTimeChecker.IsMatch(new DateTime(2026, 1, 1, h, m, 0),
                new DateTime(2020, 1, 1, sh, sm, 0), new DateTime(2020, 1, 1, eh, em, 0)));
        }

        [Fact]
        public void WorkTimeFromTheConfigTableFallsBackToItsDefault() {
            // The config is a single process-wide instance, so the values set here are cleared
            // afterwards.
            var config = ZabotaDatabase.ZabotaDatabaseConfig.GetInstance();
            config["worktimestart"] = "7:30";
            // An unparseable end falls back to 21:00, while a parseable start is taken as written.
            config["worktimeend"] = "late";
            try {
                Assert.Equal(new TimeSpan(7, 30, 0), config.WorkTimeStart.TimeOfDay);
                Assert.Equal(new TimeSpan(21, 0, 0), config.WorkTimeEnd.TimeOfDay);
            }
            finally {
                config.Clear();
            }
        }

        [Fact]
        public void SettingsFallBackToTheirDefaults() {
            // A missing ini file reads as an empty string rather than throwing.
            Assert.Equal("", new IniFile("/nonexistent/z20.ini").Read("Type", "Integration"));
            // The ini exercises a comment line, a lowercase section name and spaces around the
            // equals sign.
            using (var core = CoreWith("; comment\n[integration]\ntype = Mis\nSaveHistory=\nBatchSize=many\n[General]\nPostponeExport=TRUE\nForceUseCache=1\n[Other]\nFlag=yes")) {
                Assert.Equal("Mis", core.GetSettingsValue("Integration", "Type"));
                Assert.Equal("x", core.GetSettingsValue("Integration", "ScriptsBankName", "x"));
                // An empty value falls back to the default true. Below, yes is not read as true,
                // while TRUE and 1 are.
                Assert.True(core.GetSetttingsBoolValue("Integration", "SaveHistory", true));
                Assert.False(core.GetSetttingsBoolValue("Other", "Flag", true));
                Assert.True(core.PostponeExport);
                Assert.True(core.ForceUseCache);
                // A non-numeric value falls back to the given default.
                Assert.Equal(5000, core.GetSetttingsIntValue("Integration", "BatchSize", 5000));
            }
        }
    }
}
