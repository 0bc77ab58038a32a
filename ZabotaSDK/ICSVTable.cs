/*
 * Declares a delimited-text table of named columns and of rows reached by index, each row holding
 * values by column name. The load methods take the separator character from the caller, while
 * neither file-saving overload takes one.
 */
using System.IO;

namespace ZabotaSDK {
    public interface ICSVRow {
        void Add(string Column, object value);

        object Get(string Column);

        object this[string column] { get; set; }
    }

    public interface ICSVTable {
        void AddColumn(string name);

        int GetColumnCount();

        string GetColumnName(int index);

        ICSVRow GetRow(int index);

        ICSVRow AddRow();

        int GetRowCount();

        bool LoadFromStream(Stream stream, char spliter);

        bool LoadFromFile(string fileName, char spliter);

        bool LoadFromString(string source, char spliter);

        bool SaveToStream(Stream stream, char spliter);

        bool SaveToFile(string fileName);

        bool SaveToFile(string fileName, bool append);

        void RemoveRow(int index);
    }
}
