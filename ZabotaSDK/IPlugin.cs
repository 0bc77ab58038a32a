using System.Data;
using ZabotaSDK.Data;
using ZabotaSDK.Models;

namespace ZabotaSDK {
    /// <summary>
    /// An MIS integration plugin, exported through MEF from a DLL in Modules. The host picks the
    /// one whose Type matches the Integration/Type setting.
    /// </summary>
    public interface IPlugin {
        string Name { get; }

        string Type { get; }

        bool Initialize(ICore core);

        void Export(ICore core);
    }

    public interface IPlugin2 : IPlugin {
        void Finalization();
    }

    /// <summary>
    /// Changes every exported table before it is saved.
    /// </summary>
    public interface IPluginTable {
        string Name { get; }

        void Execute(ICore core, DataTable table);
    }

    public interface IScriptsPlugin {
        ZabotaDataTable GetScriptDataResults(string name, string text);
    }

    public interface IScriptsPlugin2 {
        ZabotaDataTable GetScriptDataResults(Script script);
    }
}
