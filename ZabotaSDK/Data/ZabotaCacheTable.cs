using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace ZabotaSDK.Data {
    /// <summary>
    /// The local cache of one script: a table named after the script in cache.db beside the exe.
    /// Fetched rows are merged into it by the key fields, and the whole table is exported.
    /// </summary>
    public class ZabotaCacheTable {
        private readonly ICore _core;
        private readonly string _name;
        private readonly string[] _keyFields;
        private readonly string _connectionString;

        public ZabotaCacheTable(ICore core, string name, string[] keyFields) {
            _core = core;
            _name = name;
            _keyFields = keyFields;
            // The path goes to the native SQLite library, so it is built with the system's
            // separator.
            _connectionString = "Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache.db") + ";Version=3";
        }

        private static string Quote(string identifier) {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }

        private static string GetColumnType(Type type) {
            if (type == typeof(int) || type == typeof(short) || type == typeof(byte)) return "int";
            if (type == typeof(long)) return "integer";
            if (type == typeof(double)) return "double";
            if (type == typeof(float)) return "real";
            if (type == typeof(decimal)) return "decimal";
            if (type == typeof(bool)) return "boolean";
            if (type == typeof(DateTime)) return "datetime";
            return "text";
        }

        private T WithConnection<T>(Func<SqliteConnection, T> action) {
            using (var connection = new SqliteConnection(_connectionString)) {
                connection.Open();
                return action(connection);
            }
        }

        private int ExecuteNonQuery(SqliteConnection connection, string text) {
            using (var command = new SqliteCommand(text, connection)) {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates the cache table, with the columns of the fetched table and the key fields as
        /// its primary key, unless it exists already.
        /// </summary>
        public void InitDatabase(DataTable table) {
            var columns = table.Columns.Cast<DataColumn>()
                .Select(c => Quote(c.ColumnName) + " " + GetColumnType(c.DataType)).ToList();
            if (_keyFields.Length > 0) {
                columns.Add("PRIMARY KEY (" + string.Join(", ", _keyFields.Select(Quote)) + ")");
            }

            WithConnection(c => ExecuteNonQuery(c,
                "CREATE TABLE IF NOT EXISTS " + Quote(_name) + " (" + string.Join(", ", columns) + ")"));
        }

        public void Execute(string text) {
            int count = WithConnection(c => ExecuteNonQuery(c, text));
            _core.WriteLog("Кэш {0}: затронуто строк {1}", _name, count);
        }

        /// <summary>
        /// A fetched row replaces the cached row with the same key fields; other rows are added,
        /// and cached rows that were not fetched stay.
        /// </summary>
        public void Update(DataTable table) {
            var names = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            string text = "INSERT OR REPLACE INTO " + Quote(_name) + " (" + string.Join(", ", names.Select(Quote)) +
                          ") VALUES (" + string.Join(", ", names.Select((n, i) => "@p" + i)) + ")";
            WithConnection(connection => {
                using (var transaction = connection.BeginTransaction())
                using (var command = new SqliteCommand(text, connection, transaction)) {
                    foreach (DataRow row in table.Rows) {
                        command.Parameters.Clear();
                        for (int i = 0; i < names.Count; i++) {
                            command.Parameters.AddWithValue("@p" + i, row[i]);
                        }
                        command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
                return 0;
            });
        }

        public ZabotaDataTable GetDataTable() {
            var result = new ZabotaDataTable { TableName = _name };
            string order = _keyFields.Length > 0 ? " ORDER BY " + string.Join(", ", _keyFields.Select(Quote)) : "";
            WithConnection(connection => {
                using (var adapter = new SqliteDataAdapter("SELECT * FROM " + Quote(_name) + order, connection)) {
                    return adapter.Fill(result);
                }
            });
            return result;
        }

        /// <summary>
        /// The largest value of a column, typed by the column; null when the cache is empty or
        /// does not exist yet.
        /// </summary>
        internal object GetMax(string column) {
            return WithConnection(connection => {
                using (var exists = new SqliteCommand("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = @name", connection)) {
                    exists.Parameters.AddWithValue("@name", _name);
                    if (Convert.ToInt64(exists.ExecuteScalar()) == 0) {
                        return null;
                    }
                }

                string text = "SELECT " + Quote(column) + " FROM " + Quote(_name) + " WHERE " + Quote(column) +
                              " IS NOT NULL ORDER BY " + Quote(column) + " DESC LIMIT 1";
                using (var command = new SqliteCommand(text, connection))
                using (var reader = command.ExecuteReader()) {
                    return reader.Read() ? reader.GetValue(0) : null;
                }
            });
        }
    }
}
