/*
 * Models the scripts bank as nested lists: a Bank holds Entities, each Entity holds ScriptTypes,
 * and each ScriptType groups Scripts under one enum value. BankReader fills these through
 * XmlSerializer, which needs the public parameterless constructors and settable properties kept
 * here.
 */
using System.Collections.Generic;

namespace ZabotaSDK.Models {
    public class Script {
        public string Name { get; set; }

        public string Text { get; set; }

        public bool Enabled { get; set; }

        public bool UseCache { get; set; }

        /// <summary>
        /// Starts empty rather than null, so a script whose entry lists no key fields still reads
        /// as an empty list.
        /// </summary>
        public List<string> KeyFields { get; set; } = new List<string>();

        public string RunBefore { get; set; }
    }

    public class ScriptType {
        public enum ScriptTypeEnum {
            MainScript
        }

        public ScriptTypeEnum Type { get; set; }

        public List<Script> Scripts { get; set; } = new List<Script>();
    }

    /// <summary>
    /// The scripts of one MIS, found by the Integration/ScriptsBankName setting.
    /// </summary>
    public class Entity {
        public string Name { get; set; }

        public List<ScriptType> ScriptTypes { get; set; } = new List<ScriptType>();
    }

    /// <summary>
    /// The scripts bank, data.zbf.
    /// </summary>
    public class Bank {
        public List<Entity> Entities { get; set; } = new List<Entity>();
    }
}
