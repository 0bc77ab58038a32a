using System.IO;
using System.Xml.Serialization;
using ZabotaSDK.Models;

namespace ZabotaSDK.IO {
    /// <summary>
    /// Reads the scripts bank: the Bank classes as XmlSerializer writes them.
    /// </summary>
    public static class BankReader {
        public static Bank Read(string path) {
            using (var stream = File.OpenRead(path)) {
                return (Bank) new XmlSerializer(typeof(Bank)).Deserialize(stream);
            }
        }
    }
}
