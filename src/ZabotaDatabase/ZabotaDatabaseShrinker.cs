using System;
using System.Data.SqlClient;
using ZabotaSDK;

namespace RenlaZo.ZabotaDatabase
{
    //класс, отвечающий за сжатие базы данных online
    public class ZabotaDatabaseShrinker
    {
        private ICore _Core;

        //была ли уже база сжата сегодня
        private bool _AlreadyShrinked;
        //дата, когда в последний раз База Данных была сжата
        private DateTime _OldShrinkDateTime = new DateTime(2020, 1, 1, 0, 0, 0);

        //создает объект класса ZabotaDatabaseShrinker
        public ZabotaDatabaseShrinker(ICore core)
        {
            _Core = core;
            _AlreadyShrinked = false;
        }

        //сжимает (сокращает размер) базу данных zabota
        public void Shrink(DateTime currentTime)
        {
            _Core.WriteLog("Начинается процесс сжатия базы данных");
            try
            {
                using (SqlConnection conn = new SqlConnection(ZabotaDatabaseConnection.GetConnectionString(_Core)))
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        conn.Open();

                        //получаем имя базы данных zabota
                        string ZabotaDatabaseName = _Core.GetSettingsValue("ZabotaDatabase", "Database", "");

                        cmd.Connection = conn;
                        // Value is in seconds, so the shrink may run for up to about 83 minutes
                        // before the command times out.
                        cmd.CommandTimeout = 5000; //сделали очень большое ожидание, так как не знаем, сколько потребуется операций

                        // Closing brackets are doubled so the name stays a single bracketed
                        // identifier.
                        cmd.CommandText = string.Format("DBCC SHRINKDATABASE ([{0}])", ZabotaDatabaseName.Replace("]", "]]"));
                        cmd.ExecuteNonQuery();
                        //состояние базы данных успешно сжато
                        _OldShrinkDateTime = currentTime; //фиксируем время, когда это случилось
                        _Core.WriteLog("Процесс завершен успешно");
                        _AlreadyShrinked = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _Core.WriteLog("Невозможно сжать базу данных {0}", ex.Message);
            }
        }

    }
}
