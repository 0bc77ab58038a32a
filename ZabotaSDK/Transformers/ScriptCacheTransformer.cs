using System;
using System.Globalization;
using System.Text.RegularExpressions;
using ZabotaSDK.Data;
using ZabotaSDK.Models;

namespace ZabotaSDK.Transformers {
    /// <summary>
    /// Puts the cached state into a cached script's text: {MAX:column} becomes the largest value
    /// of that column in the cache as an SQL literal, or NULL when the cache is empty.
    /// </summary>
    public class ScriptCacheTransformer : ScriptTransformer {
        private readonly ZabotaCacheTable _cacheTable;

        public ScriptCacheTransformer(Script script, ZabotaCacheTable cacheTable) : base(script) {
            _cacheTable = cacheTable;
        }

        public override string Transform(string text) {
            return Regex.Replace(text, @"\{MAX:([^}]+)\}", match => ToLiteral(_cacheTable.GetMax(match.Groups[1].Value.Trim())));
        }

        private static string ToLiteral(object value) {
            if (value == null || value is DBNull) {
                return "NULL";
            }

            if (value is DateTime) {
                return "'" + ((DateTime) value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
            }

            if (value is string) {
                return "'" + ((string) value).Replace("'", "''") + "'";
            }

            if (value is bool) {
                return (bool) value ? "1" : "0";
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
