/*
 * Loads the main scripts to run, preferring .ns files in a scripts folder beside the application
 * and otherwise falling back to a data.zbf script bank. The bank entity to use is named by the
 * Integration/ScriptsBankName setting, which is read once at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenlaZo.SDK;
using ZabotaSDK.IO;
using ZabotaSDK.Models;

namespace RenlaZo
{
    public class ScriptEngine
    {
        private string _ScriptsBankName;

        public ScriptEngine(Core core)
        {
            // Falls back to "Not set", which makes GetMainScripts throw unless a bank entity
            // carries that exact name.
            _ScriptsBankName = core.GetSettingsValue("Integration", "ScriptsBankName", "Not set");
        }

        private List<Script> GetMainScriptsFromDirectory()
        {
            // GetDirectoryName of a base directory like C:\app\ returns C:\app, so this yields
            // C:\app\scripts\.
            string directory = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "\\scripts\\";
            if (!Directory.Exists(directory))
            {
                // Returning null, rather than an empty list, tells GetMainScripts to use the bank.
                // A folder that exists but holds no .ns files yields an empty list, and the bank
                // is never read.
                return null;
            }
            var result = new List<Script>();
            string[] scriptFiles = Directory.GetFiles(directory, "*.ns");
            foreach(var scriptPath in scriptFiles)
            {
                var script = new Script();
                // Folder scripts are always enabled and uncached, and each is named after its file
                // without the .ns extension.
                script.UseCache = false;
                script.Name = Path.GetFileNameWithoutExtension(scriptPath);
                script.Text = File.ReadAllText(scriptPath);
                script.Enabled = true;
                result.Add(script);
            }
            return result;
        }

        public List<Script> GetMainScripts()
        {
            // сначала попробуем директории
            var dirScripts = GetMainScriptsFromDirectory();
            if (dirScripts != null)
            {
                return dirScripts;
            }

            var bank = BankReader.Read(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "\\data.zbf");
            // A missing entity is an error, whereas an entity with no MainScript type simply
            // yields no scripts.
            if (bank.Entities.Where(x => x.Name.Equals(_ScriptsBankName)).Count() == 0)
            {
                throw new Exception("Bank with name " + _ScriptsBankName + " not found");
            }

            var scriptTypes = bank.Entities.Where(x => x.Name.Equals(_ScriptsBankName)).First().ScriptTypes;
            if (scriptTypes.Where(x => x.Type == ZabotaSDK.Models.ScriptType.ScriptTypeEnum.MainScript).Count() == 0)
            {
                return new List<Script>();
            }

            // Only the first matching entity and its first MainScript type are used, and disabled
            // scripts are filtered out.
            return scriptTypes.Where(x => x.Type == ZabotaSDK.Models.ScriptType.ScriptTypeEnum.MainScript).First().Scripts.Where(x => x.Enabled).ToList();
        }
    }
}
