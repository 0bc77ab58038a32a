// Stand-in for an MIS integration plugin (the real ones are other vendors' code): it exports the
// doctors of a small SQLite "MIS" database and runs the bank's scripts on it.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;
using ZabotaSDK;
using ZabotaSDK.Attributes;
using ZabotaSDK.Data;
using ZabotaSDK.Models;

namespace MisPlugin {
    public class Doctor {
        [ZabotaProperty("doctor_id")]
        public long Id { get; set; }

        [ZabotaProperty("last_name", CorrectCaseName = true)]
        public string LastName { get; set; }

        [ZabotaProperty("first_name")]
        public string FirstName { get; set; }

        [ZabotaProperty("mobile")]
        [ZabotaPhone]
        public string Phone { get; set; }

        public string Specialty { get; set; }

        public long? Room { get; set; }

        [ZabotaNoSerialize]
        public string InternalNote { get; set; }
    }

    [Export(typeof(IPlugin))]
    public class MisPlugin : IPlugin2, IScriptsPlugin2 {
        private ICore _core;
        private SqliteConnection _connection;

        public string Name => "Стенд МИС (SQLite)";

        public string Type => "Mis";

        public bool Initialize(ICore core) {
            _core = core;
            string database = core.GetSettingsValue("Mis", "Database", "");
            if (database.Equals(string.Empty)) {
                core.WriteLog("Не задана база МИС: [Mis] Database");
                return false;
            }

            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, database);
            if (!File.Exists(path)) {
                core.WriteLog("Не найдена база МИС: " + path);
                return false;
            }

            _connection = new SqliteConnection("Data Source=" + path + ";Version=3");
            _connection.Open();
            return true;
        }

        public void Export(ICore core) {
            var doctors = new List<Doctor>();
            using (var command = new SqliteCommand("SELECT id, last_name, first_name, phone, specialty, room, internal_note FROM doctors ORDER BY id", _connection))
            using (var reader = command.ExecuteReader()) {
                while (reader.Read()) {
                    doctors.Add(new Doctor {
                        Id = reader.GetInt64(0),
                        LastName = reader.GetString(1),
                        FirstName = reader.GetString(2),
                        Phone = reader.GetString(3),
                        Specialty = reader.GetString(4),
                        Room = reader.IsDBNull(5) ? (long?) null : reader.GetInt64(5),
                        InternalNote = reader.IsDBNull(6) ? null : reader.GetString(6)
                    });
                }
            }

            core.ExportDataTable(core.CreateDataTable("doctors", doctors));
        }

        public ZabotaDataTable GetScriptDataResults(Script script) {
            var table = new ZabotaDataTable();
            try {
                using (var adapter = new SqliteDataAdapter(script.Text, _connection)) {
                    adapter.Fill(table);
                }
                return table;
            }
            catch (Exception e) {
                _core.WriteLog("Ошибка запроса {0}: {1}", script.Name, e.Message);
                return null;
            }
        }

        public void Finalization() {
            _connection?.Close();
            _connection = null;
        }
    }

    /// <summary>
    /// Formats every string column named phone in every exported table.
    /// </summary>
    [Export(typeof(IPluginTable))]
    public class PhoneTablePlugin : IPluginTable {
        public string Name => "Форматирование телефонов";

        public void Execute(ICore core, DataTable table) {
            DataColumn column = table.Columns["phone"];
            if (column == null || column.DataType != typeof(string)) {
                return;
            }

            foreach (DataRow row in table.Rows) {
                if (row[column] is string) {
                    row[column] = core.BeautifyPhoneNumber((string) row[column]);
                }
            }
        }
    }
}
