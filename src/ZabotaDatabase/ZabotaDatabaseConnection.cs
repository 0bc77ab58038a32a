/*
 * Connects the import to the Zabota SQL Server database. It builds the connection string from core
 * settings, bulk-loads DataTables into tables of the same name, and runs the post-import
 * replacement step. Export reads the destination schema and maps source columns to destination
 * columns by name. It then converts values to the destination types, optionally clears the table,
 * bulk copies, and records the import in the imports table. ExecutePostImportTasks reads its extra
 * SQL from ZabotaDatabaseConfig, so that config must be loaded first for the extra step to run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data.SqlClient;
using ZabotaSDK;
using System.Data;
using System.Data.Common;

namespace RenlaZo.ZabotaDatabase
{
    /// <summary>
    /// Describes one destination column: its name, its .NET type and the MaxLength reported by the
    /// schema, which is -1 where the column has no length.
    /// </summary>
    public class ColumnInfo
    {
        public string Name { get; set; }
        public Type DataType { get; set; }
        public int Length { get; set; }
    }

    public class ZabotaDatabaseConnection
    {
        /// <summary>
        /// Получить строку соединения с базой данных
        /// </summary>
        public static string GetConnectionString(ICore core)
        {
            string srv = core.GetSettingsValue("ZabotaDatabase", "Hostname", "");
            string dbn = core.GetSettingsValue("ZabotaDatabase", "Database", "");
            string user = core.GetSettingsValue("ZabotaDatabase", "Username", "");
            string pass = core.GetSettingsValue("ZabotaDatabase", "Password", "");
            // The setting accessors are spelled GetSetttings, with three t's, on ICore and are used
            // as such.
            bool useWinAuth = core.GetSetttingsBoolValue("ZabotaDatabase", "UseWinAuth", false);
            SqlConnectionStringBuilder constr = new SqlConnectionStringBuilder();
            constr.DataSource = srv;
            constr.InitialCatalog = dbn;
            // With Windows authentication the password setting is left out of the connection
            // string; the user name is set in both cases.
            if (useWinAuth)
            {
                constr.IntegratedSecurity = true;
                constr.UserID = user;
            }
            else
            {
                constr.IntegratedSecurity = false;
                constr.UserID = user;
                constr.Password = pass;
            }
            // ConnectTimeout is in seconds.
            constr.ConnectTimeout = 100;

            return constr.ConnectionString;
        }

        /// <summary>
        /// Проверить соединение с базой данных
        /// </summary>
        public static void TestConnection(ICore core)
        {
            // Open throws if the server cannot be reached or the login fails, and that is how a
            // failed check reaches the caller.
            using (SqlConnection conn = new SqlConnection(GetConnectionString(core)))
            {
                conn.Open();
                conn.Close();
            }
        }

        /// <summary>
        /// Действия после импорта
        /// </summary>
        public static void ExecutePostImportTasks(ICore core)
        {
            core.WriteLog("Выполнение послеимпортных задач");
            //этот блок операций выполняется сразу после завершения успешного импорта
            using (SqlConnection conn = new SqlConnection(GetConnectionString(core)))
            {
                using (SqlCommand cmd = new SqlCommand())
                {                    
                    //получаем конфигурацию engine
                    ZabotaDatabaseConfig ZDBConfig = ZabotaDatabaseConfig.GetInstance();
                    
                    //запрос, который требуется выполнить после успешной выгрузки в ZABOTA (execafter)
                    string ExecAfterText = ZDBConfig.ContainsKey("execaftertext") ? ZDBConfig["execaftertext"].Trim() : "";

                    // ExecAfterText comes from the config instance, which is empty unless
                    // ZabotaDatabaseConfig.Load ran earlier. An empty or whitespace-only value
                    // skips the extra step below.
                    conn.Open();

                    //initiate transaction
                    SqlTransaction transaction = conn.BeginTransaction(IsolationLevel.ReadCommitted);

                    try
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = transaction;
                        cmd.CommandTimeout = 1000;

                        //выполнить замену таблиц
                        cmd.CommandText = "EXEC dbo.spReplaceAll 0";
                        cmd.ExecuteNonQuery();
                        
                        //all commands are successfully executes. We need to commit changes
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Any failure of the replacement is logged, rolled back and rethrown, so
                        // the extra query does not run.
                        core.WriteLog("Не удалось выполнить замену таблиц. Причина: {0}", ex.Message);
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (SqlException sqlEx)
                        {
                            // A rollback failure is only logged, so the caller still receives the
                            // original exception.
                            core.WriteLog("Не удалось выполнить откат. Причина: {0}", sqlEx.Message);
                        }
                        throw;
                    }

                    //проверить, есть ли запрос для выполнения
                    if (ExecAfterText.Length > 0)
                    {
                        // Runs after the commit, so a failure here does not undo the table
                        // replacement. It reuses the same command with its 1000-second timeout.
                        core.WriteLog("Выполнение дополнительных задач: " + ExecAfterText);
                        cmd.CommandText = ExecAfterText;
                        // As with the replace step, an exception here propagates to the caller.
                        cmd.ExecuteNonQuery();

                        core.WriteLog("Выполнение дополнительных задач завершено успешно");
                    }
                    conn.Close();
                }
            }
            core.WriteLog("Выполнение послеимпортных задач окончено");
        }
    }

    public class ExporterTableToZabota
    {
        private int _BatchSize;
        private ICore _Core;

        public ExporterTableToZabota(ICore core)
        {
            _Core = core;
            // Rows per bulk-copy batch, read from the Integration section; 5000 when unset.
            _BatchSize = core.GetSetttingsIntValue("Integration", "BatchSize", 5000);
        }

        private List<ColumnInfo> GetColumnsInfo(SqlConnection connection, string tableName)
        {
            List<ColumnInfo> columns = new List<ColumnInfo>();
            // TOP 0 returns no rows, only the column layout. The table name is put into the SQL as
            // given.
            using (SqlDataAdapter adapter = new SqlDataAdapter(string.Format("select top 0 * from {0}", tableName), connection))
            {
                DataTable schemaTable = new DataTable();
                adapter.FillSchema(schemaTable, SchemaType.Mapped);
                for (int i = 0; i < schemaTable.Columns.Count; i++)
                {
                    ColumnInfo info = new ColumnInfo()
                    {
                        Name = schemaTable.Columns[i].ColumnName,
                        DataType = schemaTable.Columns[i].DataType,
                        Length = schemaTable.Columns[i].MaxLength
                    };
                    columns.Add(info);
                }
            }

            return columns;
        }

        //функция, которая сопоставляет столбцы БД ZABOTA со столбцами из CS5
        //возвращает мапинг столбцов
        private Dictionary<string, ColumnInfo> AutoMapColumns(SqlBulkCopy sbc, DataTable dt, List<ColumnInfo> destinationColumnsInfo)
        {
            Dictionary<string, ColumnInfo> columnMap = new Dictionary<string, ColumnInfo>();

            //мапинг по именам
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                DataColumn col = dt.Columns[i];
                bool colFinded = false;
                for (int j = 0; j < destinationColumnsInfo.Count; j++)
                {
                    // Names are matched ignoring case, and the first matching destination column
                    // wins.
                    if (destinationColumnsInfo[j].Name.ToLower() == col.ColumnName.ToLower())
                    {
                        sbc.ColumnMappings.Add(col.ColumnName, destinationColumnsInfo[j].Name);
                        colFinded = true;
                        // The map is keyed by the lowercased source name, which is the key
                        // CastTableDataToDatabaseTableType looks up. Two source columns that
                        // differ only by case make Add throw.
                        columnMap.Add(col.ColumnName.ToLower(), destinationColumnsInfo[j]);
                        break;
                    }
                }

                if (!colFinded)
                {
                    _Core.WriteLog("Колонка " + col.ColumnName + " не найдена");
                    // An unmatched column is removed from the caller's table, and the index steps
                    // back because the next column shifts into this slot. With columns a, x, b and
                    // x unknown, b moves to index 1 and is checked next.
                    dt.Columns.Remove(col);
                    i--;
                }
            }

            return columnMap;
        }

        private void CastTableDataToDatabaseTableType(SqlConnection connection, Dictionary<string, ColumnInfo> columnMap, DataTable table)
        {
            // Runs only after AutoMapColumns, which leaves in the table just the columns that have
            // an entry in columnMap, so the lookup by lowercased name finds each one.
            for (int r = 0; r < table.Rows.Count; r++)
            {
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    string columnName = table.Columns[c].ColumnName.ToLower();
                    object val = table.Rows[r][c];

                    // Null and DBNull cells are left as they are.
                    if (val != null && val != DBNull.Value)
                    {
                        string columnTypeName = columnMap[columnName].DataType.Name;
                        string valueTypeName = val.GetType().Name;

                        // Types are compared by short name, e.g. Int64 against Int32. A value of a
                        // different type is converted with Convert.ChangeType, which throws if it
                        // cannot convert, for example the text abc into Int32.
                        if (!columnTypeName.Equals(valueTypeName))
                        {
                            val = Convert.ChangeType(val, columnMap[columnName].DataType);
                            // The conversion is logged only when it happens in the first row, so
                            // each column is reported at most once.
                            if (r == 0) _Core.WriteLog(string.Format("Преобразование типов {0} в {1} столбца {2}", valueTypeName, columnTypeName, columnName));
                        }

                        // With a destination length of 10, abcdefghijkl is cut to abcdefghij.
                        if (val is string && columnMap[columnName].Length >= 0)
                        {
                            string s = (string)val;
                            // Strings are cut to the destination length. MaxLength is -1 for
                            // columns without a length, and those are not cut.
                            val = s.Substring(0, Math.Min(s.Length, columnMap[columnName].Length));
                        }

                        if (val is DateTime)
                        {
                            DateTime dt = (DateTime)val; //проходим по дате
                            // Dates before 1753-01-01 are sent as NULL. Because the second test
                            // uses >=, 9999-12-31 itself also becomes NULL.
                            if (dt < new DateTime(1753, 1, 1))
                            {
                                val = DBNull.Value;
                            }

                            if (dt >= new DateTime(9999, 12, 31))
                            {
                                val = DBNull.Value;
                            }
                        }

                        // The converted value is written back into the caller's table.
                        table.Rows[r][c] = val;
                    }
                }
            }
        }

        //сохранение в ZABOTA результатов импорта
        private void ExportImportResults(SqlConnection connection, string originalTableName, DataTable table, int exportTime)
        {
            using (SqlCommand cmdExportInformation = new SqlCommand())
            {
                cmdExportInformation.Connection = connection;
                // Records one import: the original table name without any _tmp suffix, the row
                // count at the time of the call, the copy time in whole seconds, and zero for
                // order and status.
                cmdExportInformation.CommandText = "INSERT INTO imports (ImportType,FileName,ImportedRecs,Order_Id,ImportTime,nstatus) VALUES (@ImportType, @FileName, @ImportedRecs, @Order_Id, @ImportTime, @nstatus)";
                cmdExportInformation.Parameters.AddWithValue("@ImportType", "CS5");
                cmdExportInformation.Parameters.AddWithValue("@FileName", originalTableName);
                cmdExportInformation.Parameters.AddWithValue("@ImportedRecs", table.Rows.Count);
                cmdExportInformation.Parameters.AddWithValue("@Order_Id", 0);
                cmdExportInformation.Parameters.AddWithValue("@ImportTime", exportTime);
                cmdExportInformation.Parameters.AddWithValue("@nstatus", 0);
                cmdExportInformation.ExecuteNonQuery();
            }
        }

        public void Export(DataTable table, bool addTmpPostfix, bool clearExistTable)
        {
            string originalTableName = table.TableName;

            // The suffix stays on the caller's DataTable after Export returns. The destination
            // table, the schema read and the DELETE all use the suffixed name.
            if (addTmpPostfix)
            {
                table.TableName = table.TableName + "_tmp";
            }

            using (SqlConnection destinationConnection = new SqlConnection(ZabotaDatabaseConnection.GetConnectionString(_Core)))
            {
                // With UseInternalTransaction each batch runs in its own transaction, so a failure
                // rolls back only the current batch and earlier batches stay in the table.
                // KeepNulls keeps null values instead of column defaults, and FireTriggers and
                // CheckConstraints make the server run triggers and constraint checks.
                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(destinationConnection, SqlBulkCopyOptions.Default |
                                                                    SqlBulkCopyOptions.CheckConstraints |
                                                                    SqlBulkCopyOptions.KeepNulls |
                                                                    SqlBulkCopyOptions.FireTriggers |
                                                                    SqlBulkCopyOptions.UseInternalTransaction, null))
                {
                    bulkCopy.BulkCopyTimeout = 1000;
                    bulkCopy.BatchSize = _BatchSize;
                    bulkCopy.DestinationTableName = table.TableName;

                    _Core.WriteLog("Подключение к базе данных Zabota");

                    //соединяемся с БД Zabota
                    destinationConnection.Open();

                    // These three steps must run in this order: the map needs the schema, and the
                    // map both drops unmatched columns and supplies the types for the conversion.
                    List<ColumnInfo> destinationTableStructure = this.GetColumnsInfo(destinationConnection, table.TableName);
                    Dictionary<string, ColumnInfo> columnMap = AutoMapColumns(bulkCopy, table, destinationTableStructure);
                    CastTableDataToDatabaseTableType(destinationConnection, columnMap, table);

                    if (clearExistTable)
                    {
                        _Core.WriteLog(string.Format("Начата очистка данных таблицы {0}", table.TableName));

                        // The table is cleared in its own statement, with a 300-second timeout,
                        // before the bulk copy starts, so if the copy then fails the table stays
                        // empty.
                        using (SqlCommand clearDestination = new SqlCommand() { CommandTimeout = 300, Connection = destinationConnection, CommandText = string.Format("DELETE FROM {0}", table.TableName) })
                        {
                            clearDestination.ExecuteNonQuery();
                            _Core.WriteLog(string.Format("Очистка данных таблицы {0} прошла успешно", table.TableName));
                        }
                    }

                    DateTime exportStart = DateTime.Now;

                    _Core.WriteLog(string.Format("Начата отправка данных {0}", table.TableName));
                    bulkCopy.WriteToServer(table);
                    _Core.WriteLog(string.Format("Отправка данных {0} завершена успешно", table.TableName));

                    DateTime exportEnd = DateTime.Now;
                    // Only the WriteToServer call is timed, and the seconds are truncated: 2.9
                    // seconds is stored as 2.
                    int totalSeconds = (int)(exportEnd - exportStart).TotalSeconds;
                    ExportImportResults(destinationConnection, originalTableName, table, totalSeconds);

                    destinationConnection.Close();
                }
            }
            // Runs only when the export succeeds. It removes the rows but keeps the columns, so
            // unmatched columns stay removed.
            table.Clear();
        }
    }
}
