/*
 * Runs one export of data from an external system, chosen by the Integration/Type setting, through
 * plugins loaded from the Modules folder. Execute builds the Core from z20.ini and composes the
 * plugins. It then either runs Work once or, when DirectWriteToZabotaDatabase is set, hands Work
 * to a Looper and blocks until the looper stops. Work finds the matching plugin and lets it
 * export; for script plugins it also runs each main script, optionally through a cache table.
 * Tables passed to Core.ExportDataTable reach ExportTableListener, which runs the table plugins,
 * zips a backup, then writes the table to the database or to a CSV file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Ionic.Zip;
using RenlaZo.SDK;
using RenlaZo.ZabotaDatabase;
using ZabotaSDK;
using ZabotaSDK.Data;
using ZabotaSDK.Models;
using ZabotaSDK.Transformers;

namespace RenlaZo {
    class Program {
        /// <summary>
        /// Holds the Modules directory catalog that InitializePlugins fills and composes from.
        /// </summary>
        private AggregateCatalog _catalog = new AggregateCatalog();

        /// <summary>
        /// Set only in InitializeLooper in database mode; UpdateLooperParams and WaitWork use it,
        /// so they run only in that mode.
        /// </summary>
        private Looper _looper;
        private ZabotaDatabaseShrinker _databaseShrinker;

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetConsoleWindow();

        /// <summary>
        /// Filled by MEF in InitializePlugins with the IPlugin exports found in the Modules DLLs;
        /// GetIntegrationPlugin picks one of them by Type.
        /// </summary>
        [ImportMany]
        public List<ZabotaSDK.IPlugin> Plugins { get; set; }

        /// <summary>
        /// Each table plugin runs on every exported table in ExportTableListener, before the backup
        /// and the save.
        /// </summary>
        [ImportMany]
        public List<ZabotaSDK.IPluginTable> TablePlugins { get; set; }

        private Core Core { get; set; }

        /// <summary>
        /// Read from Integration/DirectWriteToZabotaDatabase (default false) in both
        /// InitializeLooper and Work. True sends tables to the database and enables the looper;
        /// false writes CSV files and runs once.
        /// </summary>
        private bool DirectWriteToZabotaDatabase { get; set; }

        private string IntegrationType { get; set; }

        /// <summary>
        /// Set at the start of each Work call; it names the backup zip and times the whole run.
        /// </summary>
        public DateTime StartWorkTime { get; set; }

        /// <summary>
        /// Needs Core to exist because it logs the plugin counts, so call it after
        /// InitializeApplication.
        /// </summary>
        public void InitializePlugins() {
            Plugins = new List<IPlugin>();
            TablePlugins = new List<IPluginTable>();

            // BaseDirectory ends with a separator, so GetDirectoryName yields the application
            // folder itself; every *.dll in its Modules subfolder is scanned for exports.
            _catalog.Catalogs.Add(new DirectoryCatalog(
                Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "\\Modules\\",
                "*.dll"
            ));

            var container = new CompositionContainer(_catalog);
            // Fills the [ImportMany] properties of this instance from the catalog.
            container.ComposeParts(this);

            Core.WriteLog($"Доступны расширения {Plugins.Count}");
            foreach (var plugin in Plugins) {
                Core.WriteLog(plugin.Name);
            }

            Core.WriteLog($"Доступны следующие расширения таблиц {TablePlugins.Count}");
            foreach (var plugin in TablePlugins) {
                Core.WriteLog(plugin.Name);
            }
        }

        /// <summary>
        /// Copies the column names, then every cell by position. CSVRow upper-cases its keys, so a
        /// column "Name" is stored under "NAME". An empty DataTable gives a CSV table with columns
        /// only.
        /// </summary>
        public CSVTable ConvertDataTableToCSV(DataTable table) {
            CSVTable result = new CSVTable();

            for (int i = 0; i < table.Columns.Count; i++) {
                result.AddColumn(table.Columns[i].ColumnName);
            }

            for (int i = 0; i < table.Rows.Count; i++) {
                ICSVRow row = result.AddRow();
                for (int j = 0; j < table.Columns.Count; j++) {
                    row.Add(table.Columns[j].ColumnName, table.Rows[i][j]);
                }
            }

            return result;
        }

        public void SaveTableToCSVFile(DataTable table) {
            // Relative to the current directory, not the application folder; CreateDirectory does
            // nothing if the folder already exists.
            Directory.CreateDirectory("out");

            Core.WriteLog($"Сохранение таблицы {table.TableName} в {table}.csv");

            DataTableCSVConverter converter = new DataTableCSVConverter(table);
            converter.SaveToFile("out\\" + table.TableName + ".csv");

            Core.WriteLog($"Сохранение таблицы {table.TableName} завершено успешно");

            GC.Collect();
        }

        /// <summary>
        /// Every table of one run goes into a single zip named by StartWorkTime to the minute.
        /// Later tables reopen the same archive and add to it. SaveHistory defaults to true.
        /// </summary>
        public void SaveToBackup(DataTable table) {
            if (!Core.GetSetttingsBoolValue("Integration", "SaveHistory", true)) {
                return;
            }

            string dirPath = AppDomain.CurrentDomain.BaseDirectory + "\\history";
            if (!Directory.Exists(dirPath)) {
                Directory.CreateDirectory(dirPath);
            }

            // Minute resolution: two runs started within the same minute add to one archive.
            string filePath = $"{dirPath}\\h_{StartWorkTime.ToString("yyyy_MM_dd_HH_mm")}.zip";

            // Reopening an existing archive keeps the entries written by earlier tables of the
            // run.
            using (var zip = File.Exists(filePath) ? ZipFile.Read(filePath) : new ZipFile()) {
                zip.Password = "ZIP_PASSWORD_PLACEHOLDER";

                using (MemoryStream memoryStream = new MemoryStream()) {
                    ConvertDataTableToCSV(table).SaveToStream(memoryStream, ';');
                    // Rewinds after writing so that the zip entry is read from the first byte.
                    memoryStream.Position = 0;

                    zip.AddEntry(table.TableName + ".txt", memoryStream);
                    // Saved inside the stream's using block because the entry's content is taken
                    // from the stream when the archive is written.
                    zip.Save(filePath);
                }
            }

            GC.Collect();
        }

        /// <summary>
        /// Subscribed to Core.OnExportTableListener. The order matters: table plugins run first and
        /// may change the table, then the backup copy is made, then the table goes either to the
        /// database or to a CSV file. The two flags reach only the database exporter.
        /// </summary>
        public void ExportTableListener(DataTable table, bool addTmpPostfix, bool clearExistTable) {
            foreach (var plugin in TablePlugins) {
                plugin.Execute(Core, table);
            }

            SaveToBackup(table);

            if (DirectWriteToZabotaDatabase) {
                Core.WriteLog("Сохранение в базу данных");
                ExporterTableToZabota exporter = new ExporterTableToZabota(Core);
                exporter.Export(table, addTmpPostfix, clearExistTable);
            }
            else {
                Core.WriteLog("Сохранение в CSV");
                SaveTableToCSVFile(table);
            }
        }

        /// <summary>
        /// Matches Type case-insensitively, so a setting "mis" matches a plugin of Type "MIS". Only
        /// the first match is tried: if its Initialize returns false, the loop stops and null is
        /// returned, even when a later plugin has the same Type.
        /// </summary>
        private IPlugin GetIntegrationPlugin(string integrationType) {
            for (int i = 0; i < Plugins.Count; i++) {
                if (Plugins[i].Type.ToLower().Equals(integrationType.ToLower())) {
                    Core.WriteLog($"Модуль найден {Plugins[i].Name}");
                    Core.WriteLog("Инициализация модуля");
                    if (!Plugins[i].Initialize(Core)) {
                        Core.WriteLog($"Не удалось инициализировать плагин: {Plugins[i].Name}");
                        break;
                    }

                    return Plugins[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Re-arms the loop and reloads the work window from the database config. It is called at
        /// start and after each shrink, so a changed window takes effect.
        /// </summary>
        private void UpdateLooperParams() {
            _looper.CanLoop = true;
            ZabotaDatabaseConfig.Load(Core);
            _looper.WorkTimeStart = ZabotaDatabaseConfig.GetInstance().WorkTimeStart;
            _looper.WorkTimeEnd = ZabotaDatabaseConfig.GetInstance().WorkTimeEnd;
        }

        /// <summary>
        /// Looper callback; the shrink and the reload happen only in direct database mode.
        /// </summary>
        public void OnLooperExecute(DateTime time) {
            if (DirectWriteToZabotaDatabase) {
                _databaseShrinker.Shrink(time);
                UpdateLooperParams();
            }
        }

        /// <summary>
        /// Deletes backup archives whose file creation time is more than 10 days ago; a zip created
        /// 10.5 days ago is removed, and one 9 days old stays.
        /// </summary>
        private void ClearOldBackups() {
            string historyDir = AppDomain.CurrentDomain.BaseDirectory + "\\history";
            if (!Directory.Exists(historyDir)) {
                return;
            }

            string[] files = Directory.GetFiles(historyDir, "*.zip");
            foreach(string file in files) {
                var creationDate = File.GetCreationTime(file);
                if(DateTime.Now.Subtract(creationDate).TotalDays > 10) {
                    File.Delete(file);
                }
            }
        }
        
        /// <summary>
        /// Runs the plugin's own export first; script plugins then also run each main script. An
        /// IScriptsPlugin gets the transformed text and an IScriptsPlugin2 gets the whole script
        /// object. A plugin that implements both is called twice, and the second result is kept.
        /// </summary>
        public void Export(IPlugin plugin) {
            ClearOldBackups();
            plugin.Export(Core);
            if(plugin is ZabotaSDK.IScriptsPlugin || plugin is ZabotaSDK.IScriptsPlugin2) {
                ScriptEngine engine = new ScriptEngine(Core);

                var scripts = engine.GetMainScripts();
                foreach (var script in scripts) {
                    ScriptTransformer transformer = new ScriptTransformer(script);
                    if (script.UseCache) {
                        // With UseCache, the transformer is swapped for one bound to the script's
                        // cache table; it is used for the query text and later for RunBefore.
                        var cacheTable = new ZabotaCacheTable(Core, script.Name, script.KeyFields.ToArray());
                        transformer = new ScriptCacheTransformer(script, cacheTable);
                    }
                    // Assigned back to script.Text, so an IScriptsPlugin2 that reads the script
                    // sees the transformed text.
                    var newText = transformer.Transform(script.Text);

                    script.Text = newText;
                    var beginTime = DateTime.Now;
                    Core.WriteLog("Производится запрос к МИС для выгрузки {0}", script.Name);
                    ZabotaDataTable table = null;
                    if (plugin is ZabotaSDK.IScriptsPlugin) {
                        table = ((ZabotaSDK.IScriptsPlugin) plugin).GetScriptDataResults(script.Name, newText);
                    }

                    if (plugin is ZabotaSDK.IScriptsPlugin2) {
                        table = ((ZabotaSDK.IScriptsPlugin2) plugin).GetScriptDataResults(script);
                    }

                    // A null result skips only this script; the remaining scripts still run.
                    if (table == null) {
                        Core.WriteLog("Для скрипта {0} плагин вернул пустой результат", script.Name);
                        continue;
                    }

                    Core.WriteLog("Выгрузка данных {0} завершилась за {1} секунд", script.Name,
                        (DateTime.Now - beginTime).TotalSeconds);

                    // The table name drives the database target, the backup entry name and the CSV
                    // file name.
                    table.TableName = script.Name;

                    if (script.UseCache) {
                        // A new cache table object for the same name and key fields. It is given
                        // the fetched table in InitDatabase, then the RunBefore text, then Update;
                        // the table exported afterwards is the cache table's content, not the
                        // fetched one.
                        var cacheTable = new ZabotaCacheTable(Core, script.Name, script.KeyFields.ToArray());
                        cacheTable.InitDatabase(table);

                        if (!string.IsNullOrEmpty(script.RunBefore)) {
                            var cacheDatabaseText = transformer.Transform(script.RunBefore);
                            Core.WriteLog("Выполнение инструкций для кэша: {0}", cacheDatabaseText);
                            cacheTable.Execute(cacheDatabaseText);
                        }

                        Core.WriteLog("Выполнение обновления кэша");
                        cacheTable.Update(table);

                        Core.WriteLog("Получение данных таблицы кэша");
                        table = cacheTable.GetDataTable();
                    }
                    
                    // Goes through Core with the default flags (tmp postfix on, clearing on) and
                    // ends in ExportTableListener.
                    Core.ExportDataTable(table);
                }
            }

            // Post-import tasks run once, after all tables, and only in database mode.
            if (DirectWriteToZabotaDatabase) {
                ZabotaDatabaseConnection.ExecutePostImportTasks(Core);
            }
        }

        /// <summary>
        /// Called directly once, or by the looper within work hours; each call re-reads the
        /// integration settings.
        /// </summary>
        public void Work() {
            StartWorkTime = DateTime.Now;
            Core.WriteLog("=======================================================");
            Core.WriteLog("Инициализация");
             
            DirectWriteToZabotaDatabase =
                Core.GetSetttingsBoolValue("Integration", "DirectWriteToZabotaDatabase", false);

            IntegrationType = Core.GetSettingsValue("Integration", "Type", "");

            // Refreshes the work window and tests the connection before any export.
            if (DirectWriteToZabotaDatabase) {
                UpdateLooperParams();
                ZabotaDatabaseConnection.TestConnection(Core);
            }

            // An empty Integration/Type ends the run without exporting.
            if (IntegrationType.Equals(string.Empty)) {
                Core.WriteLog("Вы не задали тип интеграции в настройках");
                return;
            }

            Core.WriteLog("Идет поиск модуля для интеграции с " + IntegrationType);
            IPlugin plugin = GetIntegrationPlugin(IntegrationType);

            if (plugin == null) {
                Core.WriteLog(
                    "Не удалось найти модуля для экспорта данных. Проверьте настройки z20 ini и наличии соответствующего модуля в директории Modules");
                return;
            }

            Core.WriteLog("Экспорт данных начинается");
            Export(plugin);

            // Finalization runs only after Export returns; an exception in Export skips it.
            if (plugin is ZabotaSDK.IPlugin2) {
                ((ZabotaSDK.IPlugin2) plugin).Finalization();
            }

            Core.WriteLog("Экспорт закончен за " + DateTime.Now.Subtract(StartWorkTime).TotalSeconds + " сек.");
        }

        /// <summary>
        /// Catches everything, so a failed run is logged and the looper keeps going; the separator
        /// line closes each run's block in the log.
        /// </summary>
        public void OnLooperExecuteInWorkTime() {
            try {
                Work();
            }
            catch (Exception e) {
                Core.WriteLog("Фатальная ошибка. Детали: " + e.Message);
                Core.WriteLog(e.StackTrace);
            }
            finally {
                GC.Collect();

                Core.WriteLog("=======================================================");
            }
        }

        /// <summary>
        /// Polls every 5 seconds and returns only once CanLoop is false, which keeps the process
        /// alive while the looper runs.
        /// </summary>
        public void WaitWork() {
            while (_looper.CanLoop) {
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Core opens the log file in its constructor, so logging works from this point on.
        /// </summary>
        private void InitializeApplication() {
            IniFile iniFile = new IniFile(
                Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "\\z20.ini"
            );

            Core = new Core(iniFile);
            // Routes every Core.ExportDataTable call to ExportTableListener.
            Core.OnExportTableListener += ExportTableListener;
        }

        /// <summary>
        /// Without database mode, the export runs once on this thread. Otherwise the looper's
        /// callbacks are wired, ExecuteNow is called, and the main thread joins a thread that waits
        /// until looping stops.
        /// </summary>
        private void InitializeLooper() {
            DirectWriteToZabotaDatabase =
                Core.GetSetttingsBoolValue("Integration", "DirectWriteToZabotaDatabase", false);

            if (!DirectWriteToZabotaDatabase) {
                Work();
                return;
            }

            _databaseShrinker = new ZabotaDatabaseShrinker(Core);
            _looper = new Looper(Core);
            _looper.OnExecute += OnLooperExecute;
            _looper.OnExecuteInWorkTime += OnLooperExecuteInWorkTime;
            _looper.ExecuteNow();

            Thread thread = new Thread(WaitWork);
            thread.Start();
            thread.Join();
        }

        /// <summary>
        /// If InitializeApplication throws before Core is set, there is no log, and the error is
        /// thrown on as it is.
        /// </summary>
        public void Execute() {
            try {
                InitializeApplication();
                InitializePlugins();

                InitializeLooper();
            }
            catch (Exception e) {
                if (Core == null) throw;
                Core.WriteLog("Фатальная ошибка. Детали: " + e.Message);
                Core.WriteLog(e.StackTrace);
            }
            finally {
                // Closes the log file whatever the outcome; Core is null if its construction
                // failed.
                Core?.Dispose();
            }
        }

        static void Main(string[] args) {
            new Program().Execute();
        }
    }
}
