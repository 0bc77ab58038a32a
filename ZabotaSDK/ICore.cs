/*
 * Declares the services the host gives a plugin: two read-only run flags, logging, settings read
 * by section and parameter with a fallback default, phone formatting, CSV tables and DataTables
 * built from lists of model objects, and export of a DataTable through three overloads.
 */
using System.Collections.Generic;
using System.Data;

namespace ZabotaSDK {
    /// <summary>
    /// Host services handed to every plugin: log, settings, phone formatting and table export.
    /// </summary>
    public interface ICore {
        bool PostponeExport { get; }

        bool ForceUseCache { get; }

        /// <summary>
        /// Callers pass composite-format strings such as "Кэш {0}: затронуто строк {1}" with
        /// matching parameters, and also plain messages with none.
        /// </summary>
        void WriteLog(string message, params object[] parameters);

        string GetSettingsValue(string section, string parameter, string defaultValue = "");

        int GetSetttingsIntValue(string section, string parameter, int defaultValue);

        bool GetSetttingsBoolValue(string section, string parameter, bool defaultValue);

        string BeautifyPhoneNumber(string rawPhone);

        void WriteCSV(string name, List<List<string>> values);

        ICSVTable CreateCSVTable();

        ICSVTable CreateCSVTable<T>();

        ICSVTable CreateCSVTable<T>(List<T> data);

        DataTable CreateDataTable<T>(string tableName, List<T> data);

        void ExportDataTable(DataTable table);

        void ExportDataTable(DataTable table, bool addTmpPostfix);

        void ExportDataTable(DataTable table, bool addTmpPostfix, bool clearExistTable);
    }
}
