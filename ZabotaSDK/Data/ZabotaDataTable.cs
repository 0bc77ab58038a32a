using System.Data;

namespace ZabotaSDK.Data {
    /// <summary>
    /// The result of one script, exported under the script's name.
    /// </summary>
    public class ZabotaDataTable : DataTable {
    }
}
