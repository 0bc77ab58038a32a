/*
 * Serves as the host object passed to plugins. It writes a daily log file and the console, reads
 * settings from the ini file, normalizes phone numbers, and turns lists of objects into DataTables
 * or CSV tables by reflection. The constructor opens the log before reading settings, and WriteLog
 * switches to a new file when the day changes. ExportDataTable only forwards to
 * OnExportTableListener, which the program sets. Objects passed to CreateDataTable or to
 * CreateCSVTable with data are changed in place by their Zabota attributes before they are read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZabotaSDK;
using ZabotaSDK.Attributes;
using ZabotaSDK.Data;

namespace RenlaZo.SDK {
    public class Core : ZabotaSDK.ICore, IDisposable {
        //Объект для работы с настроками
        private IniFile _iniFile;

        //Файл журнала
        private StreamWriter _logFile;
        /// <summary>
        /// Date on which the open log file was created; WriteLog compares its day with the current
        /// one.
        /// </summary>
        private DateTime _logFileDate;

        /// <summary>
        /// addTmpPostfix loads the table into its "_tmp" namesake.
        /// </summary>
        public delegate void ExportTableListener(DataTable table, bool addTmpPostfix, bool clearExistTable);
        /// <summary>
        /// With no subscriber, ExportDataTable does nothing with the table.
        /// </summary>
        public ExportTableListener OnExportTableListener;

        /// <summary>
        /// Read once from General/PostponeExport during construction; default false.
        /// </summary>
        public bool PostponeExport { get; private set; }
        
        public bool ForceUseCache { get; private set; }

        /// <summary>
        /// The log file is created first so that any later WriteLog call has a writer.
        /// </summary>
        public Core(IniFile iniFile) {
            _iniFile = iniFile;
            //Создаем файл журнала
            CreateNewLogFile();

            PostponeExport = GetSetttingsBoolValue("General", "PostponeExport", false);
            ForceUseCache = GetSetttingsBoolValue("General", "ForceUseCache", false);
        }

        /// <summary>
        /// Flushes before closing and nulls the field, so a second call does nothing.
        /// </summary>
        private void ReleaseLogFile() {
            if (_logFile != null) {
                _logFile.Flush();
                _logFile.Close();
                _logFile = null;
            }
        }

        /// <summary>
        /// Deletes logs whose date in the file name is more than 30 days old: a log dated 31 days
        /// back is removed, and one dated 29 days back is kept. Files whose names don't match the
        /// pattern are kept.
        /// </summary>
        private void ClearOldLogs() {
            string logsDir = AppDomain.CurrentDomain.BaseDirectory + "\\logs";
            if (!Directory.Exists(logsDir)) {
                return;
            }

            string[] files =
                Directory.GetFiles(logsDir, "RenlaZo_*.log");
            foreach (string file in files) {
                if (Regex.IsMatch(file, "RenlaZo_([\\d]{4})-([\\d]{2})-([\\d]{2}).log")) {
                    Match match = Regex.Match(file, "RenlaZo_([\\d]{4})-([\\d]{2})-([\\d]{2}).log");
                    int year = int.Parse(match.Groups[1].Value);
                    int month = int.Parse(match.Groups[2].Value);
                    int day = int.Parse(match.Groups[3].Value);

                    DateTime fileDateTime = new DateTime(year, month, day);
                    if (DateTime.Now.Subtract(fileDateTime).TotalDays > 30) {
                        File.Delete(file);
                    }
                }
            }
        }

        /// <summary>
        /// Cleans up old logs on every rotation, then opens the day's file in append mode, so
        /// restarts on the same day add to one file.
        /// </summary>
        private void CreateNewLogFile() {
            ClearOldLogs();

            //На всякий случай закрываем если вдруг он открыт
            ReleaseLogFile();

            DateTime date = DateTime.Now;
            //Получаем директорию exe файла
            string dir = $"{Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory)}\\logs";
            // One file per calendar day, named RenlaZo_yyyy-MM-dd.log in the logs folder beside
            // the exe; the cleanup pattern relies on this name.
            string path = $"{dir}\\RenlaZo_{date.ToString("yyyy-MM-dd")}.log";

            //Проверяем сущесвтует ли папка в которой должен лежать файл
            //если нет то создаем
            if (!Directory.Exists(dir)) {
                Directory.CreateDirectory(dir);
            }

            //Наконец то создаем файл журнала
            _logFile = new StreamWriter(path, true);
            _logFileDate = date;
        }

        public void Dispose() {
            ReleaseLogFile();
        }

        /**
         * Метод записи в журнал
         */
        public void WriteLog(string message, params object[] parameters) {
            // Rotation is checked before each write by comparing the day of the month only.
            DateTime date = DateTime.Now;
            if (date.Day != _logFileDate.Day) {
                CreateNewLogFile();
            }

            // With parameters, the message is a composite format string, so ("took {0}", 5) gives
            // "took 5"; without them, braces are written literally.
            if (parameters.Length > 0) {
                _logFile.WriteLine("[ " + date.ToString() + " ]: " + String.Format(message, parameters));
                Console.WriteLine("[ " + date.ToString() + " ]: " + String.Format(message, parameters));
            }
            else {
                _logFile.WriteLine("[ " + date.ToString() + " ]: " + message);
                Console.WriteLine("[ " + date.ToString() + " ]: " + message);
            }

            // Flushed on each call so the file stays current even if the process stops.
            _logFile.Flush();
        }

        /// <summary>
        /// An empty string from the ini reader yields defaultValue.
        /// </summary>
        public string GetSettingsValue(string section, string parameter, string defaultValue = "") {
            string result = _iniFile.Read(parameter, section);
            if (result.Equals(string.Empty)) {
                result = defaultValue;
            }

            return result;
        }

        /// <summary>
        /// Any value that int.TryParse rejects, including an empty one, yields defaultValue: "15"
        /// gives 15, and "abc" gives the default.
        /// </summary>
        public int GetSetttingsIntValue(string section, string parameter, int defaultValue) {
            int result = 0;
            if (int.TryParse(_iniFile.Read(parameter, section), out result)) {
                return result;
            }

            return defaultValue;
        }

        /// <summary>
        /// An empty or missing value falls back to defaultValue.
        /// </summary>
        public bool GetSetttingsBoolValue(string section, string parameter, bool defaultValue) {
            if (_iniFile.Read(parameter, section).Equals(string.Empty)) {
                return defaultValue;
            }

            return _iniFile.ReadBoolean(parameter, section);
        }

        /// <summary>
        /// Strips -, spaces, parentheses and *, then normalizes by Integration/CountyPhoneCode
        /// (default "7"). For "7", "8 (912) 345-67-89" becomes "89123456789", which matches 7 or 8
        /// plus ten digits, and its leading 8 becomes 7, giving "79123456789". "912 345 67 89" has
        /// no such eleven digits, so its ten digits get a 7 prefix.
        /// </summary>
        public string BeautifyPhoneNumber(string rawPhone) {
            string countryCode = GetSettingsValue("Integration", "CountyPhoneCode", "7");

            var resultPhone = rawPhone;
            resultPhone = resultPhone.Replace("-", "");
            resultPhone = resultPhone.Replace(" ", "");
            resultPhone = resultPhone.Replace("(", "");
            resultPhone = resultPhone.Replace(")", "");
            resultPhone = resultPhone.Replace("*", "");

            if (countryCode == "7") {
                Regex regex = new Regex("[7-8]{1}[0-9]{10}");
                if (regex.IsMatch(resultPhone)) {
                    resultPhone = regex.Match(resultPhone).Groups[0].Value;
                    if (resultPhone[0] == '8') {
                        resultPhone = resultPhone.Remove(0, 1);
                        resultPhone = "7" + resultPhone;
                    }
                }
                else {
                    regex = new Regex("[0-9]{10}");
                    if (regex.IsMatch(resultPhone)) {
                        Match match = regex.Match(resultPhone);
                        resultPhone = "7" + match.Groups[0].Value;
                    }
                    else {
                        // Without ten digits, the raw input, not the stripped one, is returned cut
                        // to at most 14 characters.
                        resultPhone = rawPhone.Substring(0, Math.Min(14, rawPhone.Length));
                    }
                }
            }
            else if (countryCode == "1") {
                Regex regex = new Regex("[0-9]{10}");
                if (regex.IsMatch(resultPhone)) {
                    Match match = regex.Match(resultPhone);
                    resultPhone = "1" + match.Groups[0].Value;
                }
                else {
                    resultPhone = rawPhone.Substring(0, Math.Min(14, rawPhone.Length));
                }
            }
            else {
                // Any other country code returns the raw input cut to 14 characters.
                resultPhone = rawPhone.Substring(0, Math.Min(14, rawPhone.Length));
            }
            
            return resultPhone;
        }

        /// <summary>
        /// Each value is wrapped in single quotes and the values are joined with semicolons, so [a,
        /// b] writes 'a';'b'. The file goes to Out under the current directory, overwritten, as
        /// UTF-8.
        /// </summary>
        public void WriteCSV(string name, List<List<string>> values) {
            using (var sw = new StreamWriter(Directory.GetCurrentDirectory() + "\\Out\\" + name + ".csv",
                false, System.Text.Encoding.UTF8)) {
                foreach (List<string> l in values) {
                    string line = "";
                    for (int i = 0; i < l.Count; i++) {
                        if (i > 0) {
                            line += ";";
                        }

                        line += "'" + l[i] + "'";
                    }

                    sw.WriteLine(line);
                }
            }
        }

        public ICSVTable CreateCSVTable() {
            return new CSVTable();
        }

        /// <summary>
        /// Rewrites string properties in place. For ZabotaProperty with CorrectCaseName, the
        /// trimmed text is lower-cased and gets a capital first letter, so " iVANOV " becomes
        /// "Ivanov"; for ZabotaPhone, it is passed through BeautifyPhoneNumber. The trimmed value
        /// is stored only when one of these attributes applies, and null or blank strings are left
        /// alone.
        /// </summary>
        private void ApplyZabotaAttributes(Object obj) {
            PropertyInfo[] properties = obj.GetType().GetProperties();
            foreach (var property in properties) {
                object[] attrs = property.GetCustomAttributes(false);
                for (int i = 0; i < attrs.Length; i++) {
                    // Re-read for each attribute, so a later attribute sees the value set by an
                    // earlier one.
                    object value = property.GetValue(obj, null);
                    if (value != null && value is string) {
                        string stringValue = value.ToString().Trim();
                        if (stringValue.Length > 0) {
                            if (attrs[i] is ZabotaProperty && ((ZabotaProperty) attrs[i]).CorrectCaseName) {
                                stringValue = stringValue.ToLower();
                                stringValue = stringValue.First().ToString().ToUpper() + stringValue.Substring(1);
                                property.SetValue(obj, stringValue, null);
                            }

                            if (attrs[i] is ZabotaPhone) {
                                stringValue = BeautifyPhoneNumber(stringValue);
                                property.SetValue(obj, stringValue, null);
                            }
                        }
                        
                    }
                }
                
            }
        }
        
        /// <summary>
        /// Columns come from T's public properties: ZabotaProperty.Name renames a column and
        /// ZabotaNoSerialize drops it. Rows are read from each item's runtime type, but only the
        /// property names mapped here are copied.
        /// </summary>
        public DataTable CreateDataTable<T>(string tableName, List<T> data) {
            DataTable result = new DataTable();
            result.TableName = tableName;

            // Описание как ключи будут транслированы в колонки таблицы
            Dictionary<string, string> keyMapping = new Dictionary<string, string>();
            
            PropertyInfo[] properties = typeof(T).GetProperties();
            foreach (var property in properties) {
                string key = property.Name;
                object[] attrs = property.GetCustomAttributes(false);
                string columnName = key;
                bool noSerialize = false;
                for (int i = 0; i < attrs.Length; i++) {
                    if (attrs[i] is ZabotaSDK.Attributes.ZabotaProperty) {
                        columnName = ((ZabotaProperty) attrs[i]).Name;
                    }

                    if (attrs[i] is ZabotaSDK.Attributes.ZabotaNoSerialize) {
                        noSerialize = true;
                    }
                }

                if (noSerialize) {
                   continue; 
                }
                
                var propertyType = property.PropertyType;
                // DataColumn cannot take Nullable<T>, so an int? property becomes an int column
                // that allows DBNull.
                if (propertyType.IsGenericType && (propertyType.GetGenericTypeDefinition() == typeof(Nullable<>))) {
                    propertyType = Nullable.GetUnderlyingType(propertyType);
                }
                
                keyMapping[key] = columnName;
                result.Columns.Add(new DataColumn {
                    ColumnName = columnName,
                    DataType = propertyType,
                    AllowDBNull = true
                });
            }

            for (int rowId = 0; rowId < data.Count; rowId++) {
                var row = result.NewRow();
                // Changes the caller's object before its values are read.
                ApplyZabotaAttributes(data[rowId]);
                properties = data[rowId].GetType().GetProperties();
                for (int columnId = 0; columnId < properties.Length; columnId++) {
                    var property = properties[columnId];
                    string key = property.Name;

                    if (!keyMapping.Keys.Contains(key)) {
                        continue;
                    }
                    
                    object value = property.GetValue(data[rowId], null);
                    if (value == null) {
                        // Null becomes DBNull.Value, which a DataRow needs for a missing value.
                        value = DBNull.Value;
                    }

                    row[keyMapping[key]] = value;
                }

                result.Rows.Add(row);
            }

            return result;
        }

        /// <summary>
        /// Builds only the header from T, using the same rename and skip rules as CreateDataTable.
        /// </summary>
        public ICSVTable CreateCSVTable<T>() {
            ICSVTable result = CreateCSVTable();

            // Описание как ключи будут транслированы в колонки таблицы
            Dictionary<string, string> keyMapping = new Dictionary<string, string>();

            PropertyInfo[] properties = typeof(T).GetProperties();
            foreach (var property in properties) {
                string key = property.Name;
                object[] attrs = property.GetCustomAttributes(false);
                string columnName = key;
                bool noSerialize = false;
                for (int i = 0; i < attrs.Length; i++) {
                    if (attrs[i] is ZabotaSDK.Attributes.ZabotaProperty) {
                        columnName = ((ZabotaProperty) attrs[i]).Name;
                    }

                    if (attrs[i] is ZabotaSDK.Attributes.ZabotaNoSerialize) {
                        noSerialize = true;
                    }
                }

                if (noSerialize) {
                    continue;
                }

                keyMapping[key] = columnName;
                result.AddColumn(columnName);
            }

            return result;
        }

        /// <summary>
        /// Same columns as the header-only overload, then one row per item. Unlike CreateDataTable,
        /// null values stay null and no Nullable unwrapping is needed, since CSV cells hold plain
        /// objects.
        /// </summary>
        public ICSVTable CreateCSVTable<T>(List<T> data) {
            ICSVTable result = CreateCSVTable();

            // Описание как ключи будут транслированы в колонки таблицы
            Dictionary<string, string> keyMapping = new Dictionary<string, string>();

            PropertyInfo[] properties = typeof(T).GetProperties();
            for (int columnId = 0; columnId < properties.Length; columnId++) {
                var property = properties[columnId];
                string key = property.Name;
                object[] attrs = property.GetCustomAttributes(false);
                string columnName = key;
                bool noSerialize = false;
                for (int i = 0; i < attrs.Length; i++) {
                    if (attrs[i] is ZabotaSDK.Attributes.ZabotaProperty) {
                        columnName = ((ZabotaProperty) attrs[i]).Name;
                    }

                    if (attrs[i] is ZabotaSDK.Attributes.ZabotaNoSerialize) {
                        noSerialize = true;
                    }
                }

                if (noSerialize) {
                    continue;
                }

                keyMapping[key] = columnName;
                result.AddColumn(columnName);
            }
            
            for (int rowId = 0; rowId < data.Count; rowId++) {
                var row = result.AddRow();
                ApplyZabotaAttributes(data[rowId]);
                properties = data[rowId].GetType().GetProperties();
                for (int columnId = 0; columnId < properties.Length; columnId++) {
                    var property = properties[columnId];
                    string key = property.Name;

                    if (!keyMapping.Keys.Contains(key)) {
                        continue;
                    }

                    object value = property.GetValue(data[rowId], null);

                    row.Add(keyMapping[key], value);
                }

            }

            return result;
        }
        
        /// <summary>
        /// Defaults: addTmpPostfix is true and clearExistTable is true.
        /// </summary>
        public void ExportDataTable(DataTable table) {
            ExportDataTable(table, true);
        }

        public void ExportDataTable(DataTable table, bool addTmpPostfix) {
            ExportDataTable(table, addTmpPostfix, true); 
        }

        /// <summary>
        /// Only forwards; the program's listener decides where the table goes.
        /// </summary>
        public void ExportDataTable(DataTable table, bool addTmpPostfix, bool clearExistTable) {
            if (OnExportTableListener != null) {
                OnExportTableListener(table, addTmpPostfix, clearExistTable);
            }
        }

    }
}
