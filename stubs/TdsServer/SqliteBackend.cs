// Part of the SQL Server stand-in: runs what SqlClient sends on the SQLite file, with the few
// SQL Server statements that the Zabota exporter uses done by hand.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace TdsServer {
    public enum Kind { Int, BigInt, Bit, Float, Decimal, DateTime, NVarChar }

    public class Column {
        public string Name;
        public Kind Kind;
        public byte Precision = 18, Scale;
        public int MaxChars = 4000;

        /// <summary>The column of a SQLite declared type; an undeclared one takes its .NET type.</summary>
        public static Column Of(string name, string declared, Type type) {
            var column = new Column { Name = name, Kind = Kind.NVarChar };
            var match = Regex.Match(declared ?? "", @"^\s*(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?", RegexOptions.IgnoreCase);
            string baseType = match.Groups[1].Value.ToLowerInvariant();
            switch (baseType) {
                case "int": case "smallint": case "tinyint": column.Kind = Kind.Int; break;
                case "bigint": case "integer": column.Kind = Kind.BigInt; break;
                case "bit": case "boolean": column.Kind = Kind.Bit; break;
                case "float": case "real": case "double": column.Kind = Kind.Float; break;
                case "decimal": case "numeric": column.Kind = Kind.Decimal; break;
                case "datetime": case "date": column.Kind = Kind.DateTime; break;
                case "":
                    if (type == typeof(long)) column.Kind = Kind.BigInt;
                    else if (type == typeof(int)) column.Kind = Kind.Int;
                    else if (type == typeof(double)) column.Kind = Kind.Float;
                    else if (type == typeof(decimal)) column.Kind = Kind.Decimal;
                    else if (type == typeof(DateTime)) column.Kind = Kind.DateTime;
                    else if (type == typeof(bool)) column.Kind = Kind.Bit;
                    break;
            }

            int size;
            if (column.Kind == Kind.NVarChar && int.TryParse(match.Groups[2].Value, out size)) {
                column.MaxChars = Math.Min(size, 4000);
            }
            if (column.Kind == Kind.Decimal && int.TryParse(match.Groups[2].Value, out size)) {
                column.Precision = (byte) size;
                column.Scale = byte.Parse(match.Groups[3].Success ? match.Groups[3].Value : "0");
            }
            return column;
        }
    }

    public class ResultSet {
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>What one statement gives: a result set, or only a count of rows.</summary>
    public class Outcome {
        public ResultSet Set;
        public long Count = -1;
    }

    public class SqliteBackend : IDisposable {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly SqliteConnection _connection;
        private SqliteTransaction _transaction;
        private bool _formatOnly;

        /// <summary>The table named by the last "insert bulk", which the next bulk load fills.</summary>
        public string BulkTable { get; private set; }

        public bool InTransaction => _transaction != null;

        public SqliteBackend(string path) {
            _connection = new SqliteConnection("Data Source=" + path + ";Version=3");
            _connection.Open();
            NonQuery("PRAGMA busy_timeout = 10000", null);
        }

        public void Dispose() {
            Rollback();
            _connection.Dispose();
        }

        /// <summary>A connection taken again from SqlClient's pool starts afresh.</summary>
        public void Reset() {
            _formatOnly = false;
            Rollback();
        }

        public void Begin() {
            // A second Begin keeps the open transaction, so one Commit ends all of it; SQL Server
            // nests instead, counting each BEGIN in @@TRANCOUNT and committing only at the
            // outermost COMMIT.
            if (_transaction == null) _transaction = _connection.BeginTransaction();
        }

        public void Commit() {
            _transaction?.Commit();
            _transaction = null;
        }

        public void Rollback() {
            _transaction?.Rollback();
            _transaction = null;
        }

        /// <summary>Splits a batch on semicolons outside quotes, and around SET FMTONLY and the like.</summary>
        public static List<string> Split(string batch) {
            var pieces = new List<string>();
            bool quoted = false;
            int start = 0;
            for (int i = 0; i <= batch.Length; i++) {
                if (i < batch.Length && batch[i] == '\'') quoted = !quoted;
                if (i == batch.Length || (batch[i] == ';' && !quoted)) {
                    pieces.AddRange(Regex.Split(batch.Substring(start, i - start), @"(\bSET\s+(?:FMTONLY|NO_BROWSETABLE)\s+(?:ON|OFF)\b)", RegexOptions.IgnoreCase));
                    start = i + 1;
                }
            }
            return pieces.Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        }

        private static string TableName(string name) {
            // Only the last dotted part counts, so dbo.T and any other schema's T name the same
            // SQLite table, where SQL Server keeps schemas apart.
            return name.Split('.').Last().Trim('[', ']', '"');
        }

        public Outcome Execute(string statement, Dictionary<string, object> parameters = null) {
            Match match;
            if ((match = Regex.Match(statement, @"^SET\s+FMTONLY\s+(ON|OFF)$", Options)).Success) {
                _formatOnly = match.Groups[1].Value.ToUpperInvariant() == "ON";
                return new Outcome();
            }
            // Any other SET option is accepted and ignored, while SQL Server applies it.
            if (Regex.IsMatch(statement, @"^SET\s", Options)) {
                return new Outcome();
            }
            // Answers 1 or 0, not the nesting depth that SQL Server reports.
            if (Regex.IsMatch(statement, @"^select\s+@@trancount$", Options)) {
                var set = new ResultSet();
                set.Columns.Add(new Column { Name = "", Kind = Kind.Int });
                set.Rows.Add(new object[] { InTransaction ? 1 : 0 });
                return new Outcome { Set = set, Count = 1 };
            }
            if (Regex.IsMatch(statement, @"^IF\s+@@TRANCOUNT\s*>\s*0\s+ROLLBACK", Options)) {
                Rollback();
                return new Outcome();
            }
            if ((match = Regex.Match(statement, @"^exec(?:ute)?\s+\S*sp_tablecollations\w*\s+N?'(.*)'$", Options)).Success) {
                return Collations(TableName(match.Groups[1].Value));
            }
            // SQLite refuses VACUUM inside a transaction, so there it is skipped; no result set
            // comes back, unlike SQL Server, which reports file sizes.
            if (Regex.IsMatch(statement, @"^DBCC\s+SHRINKDATABASE\b", Options)) {
                if (!InTransaction) NonQuery("VACUUM", null);
                return new Outcome();
            }
            if (Regex.IsMatch(statement, @"^exec(?:ute)?\s+(?:dbo\.)?spReplaceAll\b", Options)) {
                return new Outcome { Count = ReplaceAll() };
            }
            if ((match = Regex.Match(statement, @"^insert\s+bulk\s+(\S+)", Options)).Success) {
                BulkTable = TableName(match.Groups[1].Value);
                return new Outcome();
            }

            // Only a leading select top with a literal number becomes LIMIT; TOP (@n), TOP PERCENT
            // or a TOP inside a subquery is left as written by this step.
            string sql = Regex.Replace(statement, @"^\s*select\s+top\s+(\d+)\s+(.*)$", "select $2 limit $1", Options);
            sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
            if (Regex.IsMatch(sql, @"^(select|with|pragma)\b", Options)) {
                var set = Query(sql, parameters);
                return new Outcome { Set = set, Count = set.Rows.Count };
            }
            return new Outcome { Count = _formatOnly ? 0 : NonQuery(sql, parameters) };
        }

        private SqliteCommand Command(string sql, Dictionary<string, object> parameters) {
            var command = new SqliteCommand(sql, _connection, _transaction);
            if (parameters != null) {
                foreach (var parameter in parameters) {
                    command.Parameters.AddWithValue(parameter.Key, ToSqlite(parameter.Value));
                }
            }
            return command;
        }

        private static object ToSqlite(object value) {
            if (value is DateTime) return ((DateTime) value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // Decimals travel as doubles, so digits past a double's precision are lost, where SQL
            // Server keeps exact decimals.
            if (value is decimal) return (double) (decimal) value;
            if (value is bool) return (bool) value ? 1 : 0;
            return value ?? DBNull.Value;
        }

        private int NonQuery(string sql, Dictionary<string, object> parameters) {
            using (var command = Command(sql, parameters)) {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>Under SET FMTONLY ON a query gives its columns and no rows.</summary>
        public ResultSet Query(string sql, Dictionary<string, object> parameters) {
            var set = new ResultSet();
            using (var command = Command(sql, parameters))
            using (var reader = command.ExecuteReader()) {
                for (int i = 0; i < reader.FieldCount; i++) {
                    set.Columns.Add(Column.Of(reader.GetName(i), reader.GetDataTypeName(i), reader.GetFieldType(i)));
                }
                // The statement still runs in SQLite and only its rows are skipped, whereas SQL
                // Server under FMTONLY does not run it at all.
                while (!_formatOnly && reader.Read()) {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    set.Rows.Add(row);
                }
            }
            return set;
        }

        private List<string> ColumnNames(string table) {
            return Query("PRAGMA table_info(\"" + table + "\")", null).Rows.Select(r => (string) r[1]).ToList();
        }

        /// <summary>sp_tablecollations: a row a column, with no collation of its own.</summary>
        private Outcome Collations(string table) {
            // Every collation comes back null, while SQL Server gives each character column its
            // own.
            var set = new ResultSet();
            set.Columns.Add(new Column { Name = "colid", Kind = Kind.Int });
            set.Columns.Add(new Column { Name = "name", Kind = Kind.NVarChar, MaxChars = 128 });
            set.Columns.Add(new Column { Name = "tds_collation", Kind = Kind.NVarChar, MaxChars = 128 });
            set.Columns.Add(new Column { Name = "collation_name", Kind = Kind.NVarChar, MaxChars = 128 });
            var names = ColumnNames(table);
            for (int i = 0; i < names.Count; i++) {
                set.Rows.Add(new object[] { i + 1, names[i], DBNull.Value, DBNull.Value });
            }
            return new Outcome { Set = set, Count = set.Rows.Count };
        }

        /// <summary>
        /// The Zabota database's spReplaceAll: every table T that has a twin T_tmp gets the twin's
        /// rows in place of its own, in the columns both have.
        /// </summary>
        private long ReplaceAll() {
            long count = 0;
            var tables = Query("SELECT name FROM sqlite_master WHERE type = 'table'", null).Rows.Select(r => (string) r[0]).ToList();
            foreach (var table in tables.Where(t => tables.Contains(t + "_tmp", StringComparer.OrdinalIgnoreCase))) {
                var twin = ColumnNames(table + "_tmp");
                string columns = string.Join(", ", ColumnNames(table).Where(c => twin.Contains(c, StringComparer.OrdinalIgnoreCase)).Select(c => "\"" + c + "\""));
                NonQuery("DELETE FROM \"" + table + "\"", null);
                count += NonQuery("INSERT INTO \"" + table + "\" (" + columns + ") SELECT " + columns + " FROM \"" + table + "_tmp\"", null);
            }
            return count;
        }

        /// <summary>Inserts the rows of a bulk load into the table of the last "insert bulk".</summary>
        public long BulkInsert(List<Column> columns, List<object[]> rows) {
            string sql = "INSERT INTO \"" + BulkTable + "\" (" + string.Join(", ", columns.Select(c => "\"" + c.Name + "\"")) +
                         ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
            foreach (var row in rows) {
                NonQuery(sql, row.Select((v, i) => new { v, i }).ToDictionary(x => "@p" + x.i, x => x.v));
            }
            return rows.Count;
        }
    }
}
