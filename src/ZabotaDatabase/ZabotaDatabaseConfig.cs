/*
 * Holds the ImportMode settings from the database config table in one shared name-to-value
 * dictionary, and reads the working-day start and end times from it. Load must run before other
 * code reads the instance; until then it is empty and the time properties return their defaults.
 * Names are lowercased on load, so lookups use lowercase keys.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Text;
using ZabotaSDK;

namespace RenlaZo.ZabotaDatabase
{
    public class ZabotaDatabaseConfig : Dictionary<string, string>
    {
        //возможные форматы времени
        private static readonly string[] TimeFormats = { "HH:mm", "H:mm" };

        private static ZabotaDatabaseConfig _instance;

        /// <summary>
        /// Время начала рабочего дня
        /// </summary>
        public DateTime WorkTimeStart
        {
            get
            {
                // The default date is 2000-01-01, while a parsed time carries the current date, so
                // only the time of day can be compared between the two.
                DateTime d = new DateTime(2000, 1, 1, 8, 0, 0);
                if (ContainsKey("worktimestart"))
                {
                    // Formats are tried in order: "HH:mm" needs a two-digit hour, as in 08:30, and
                    // "H:mm" also accepts 8:30.
                    foreach (var fmt in TimeFormats)
                    {
                        // An unparsable value keeps the 08:00 default.
                        if (DateTime.TryParseExact(this["worktimestart"], fmt, null, System.Globalization.DateTimeStyles.None, out DateTime parsed))
                        {                            
                            d = parsed;
                            break;
                        }
                    }
                }
                return d;
            }
        }

        /// <summary>
        /// Время конца рабочего дня
        /// </summary>
        public DateTime WorkTimeEnd
        {
            get
            {
                DateTime d = new DateTime(2000, 1, 1, 21, 0, 0);
                if (ContainsKey("worktimeend"))
                {
                    foreach (var fmt in TimeFormats)
                    {
                        // As with the start time, an unparsable value keeps the 21:00 default.
                        if (DateTime.TryParseExact(this["worktimeend"], fmt, null, System.Globalization.DateTimeStyles.None, out DateTime parsed))
                        {
                            d = parsed;
                            break;
                        }
                    }            
                }
                return d;
            }
        }

        /// <summary>
        /// Creates the shared instance on the first call; later calls return the same object, which
        /// Load refills.
        /// </summary>
        public static ZabotaDatabaseConfig GetInstance()
        {
            if (_instance == null)
            {
                _instance = new ZabotaDatabaseConfig();
            }
            return _instance;
        }

        public static void Load(ICore core)
        {
            using (SqlConnection conn = new SqlConnection(ZabotaDatabaseConnection.GetConnectionString(core)))        
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    conn.Open();

                    cmd.Connection = conn;
                    cmd.CommandText = "SELECT name, value FROM config WHERE section='ImportMode'";

                    // The instance is emptied before reading, so if the query fails partway it
                    // holds only the rows read so far.
                    GetInstance().Clear();
                    using (SqlDataReader dataReader = cmd.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            // A NULL name or value becomes an empty string. Two names that are
                            // equal after lowercasing make Add throw.
                            string name = dataReader.IsDBNull(0) ? "" : dataReader.GetString(0).ToLower();
                            string value = dataReader.IsDBNull(1) ? "" : dataReader.GetString(1);
                            GetInstance().Add(name, value);
                        }
                    }
                    conn.Close();                
                }
            }
        }
    }
}
