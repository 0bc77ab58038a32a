/*
 * Holds one CSV row as a map from column name to value, tied to the table that created it. Add and
 * Get upper-case the column, so "name" and "NAME" reach the same cell, and Get throws
 * KeyNotFoundException for an absent column.
 */
using System.Collections.Generic;
using ZabotaSDK;

namespace RenlaZo.SDK {
    class CSVRow : ICSVRow {
        private Dictionary<string, object> _keyValuesMap;
        public CSVTable Owner { get; }

        public CSVRow(CSVTable owner) {
            Owner = owner;

            _keyValuesMap = new Dictionary<string, object>();
        }

        public void Add(string Column, object value) {
            _keyValuesMap[Column.ToUpper()] = value;
        }

        public object Get(string Column) {
            return _keyValuesMap[Column.ToUpper()];
        }

        /// <summary>
        /// Uses the key exactly as given and returns null when it is absent.
        /// </summary>
        public object this[string column] {
            get => _keyValuesMap.TryGetValue(column, out var value) ? value : null;
            set => _keyValuesMap[column] = value;
        }
    }
}
