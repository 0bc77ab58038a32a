/*
 * Writes a DataTable as code page 1251 text: a header of lowercased column names, then one line
 * per row. Every field is wrapped in single quotes and joined by the separator. Each value is
 * turned into text by its type, trimmed and stripped of single quotes; nothing else is escaped, so
 * a separator inside a value stays as it is. SaveToFile uses ';' and replaces any existing file.
 */
using System;
using System.Data;
using System.Text;
using System.IO;

namespace RenlaZo.ZabotaDatabase
{
    public class DataTableCSVConverter
    {
        DataTable _dataTable;
        
        public DataTableCSVConverter(DataTable dataTable)
        {
            _dataTable = dataTable;
        }

        public bool SaveToStream(Stream stream, char spliter)
        {
            // Disposing the StreamWriter also closes the stream passed in, so the caller cannot
            // write to it afterwards.
            using (StreamWriter sw = new StreamWriter(stream, Encoding.GetEncoding(1251)))      
            {
                string line = "";
                for (int i = 0; i < _dataTable.Columns.Count; i++)
                {
                    if (i > 0) line += spliter.ToString();
                    line += "'" + _dataTable.Columns[i].ColumnName.ToLower() + "'";
                }
                sw.WriteLine(line);
                for (int i = 0; i < _dataTable.Rows.Count; i++)
                {
                    line = "";
                    for (int k = 0; k < _dataTable.Columns.Count; k++)
                    {
                        if (k > 0) line += spliter.ToString();
                         object el = _dataTable.Rows[i][k];
                        string val = "NULL";
                        // Empty cells in a DataRow hold DBNull.Value rather than null. DBNull
                        // becomes an empty string in the last branch, so such a cell is written as
                        // '' and not as NULL.
                        if (el != null)
                        {
                            if (el is bool)
                            {
                                val = ((bool)el) ? "1" : "0";
                            }
                            else
                                if (el is decimal)
                                {
                                    val = el.ToString();
                                    // The decimal is printed in the current culture, and a comma
                                    // separator is turned into a dot: 12,50 becomes 12.50.
                                    val = val.Replace(',', '.');
                                }
                                else
                                    if (el is DateTime)
                                    {
                                        var d = (DateTime)el;
                                        // Gives year-month-day hour:minute:second in 24-hour time,
                                        // e.g. 2021-03-05 14:07:09; the year is not padded.
                                        val = String.Format("{0}-{1}-{2} {3}:{4}:{5}", d.Year, d.Month.ToString("D2"), d.Day.ToString("D2"), d.Hour.ToString("D2"), d.Minute.ToString("D2"), d.Second.ToString("D2"));
                                    }
                                    else
                                        if (el is string)
                                        {
                                            val = el.ToString();
                                            //очищаем данные от двоичных символов, не читаемых форматом csv 
                                            val = val.Replace('\r', ' ');
                                            val = val.Replace('\n', ' ');
                                            val = val.Replace('\0', ' ');
                                        }
                                        else
                                        {
                                            val = el.ToString();
                                        }
                            val = val.Trim();
                            // Removing the quotes rather than escaping them keeps the field
                            // quoting intact: O'Neil is written as 'ONeil'.
                            val = val.Replace("'", ""); //заменяем кавычки
                        }
                        line += "'" + val + "'";
                    }

                    sw.WriteLine(line);
                }
                sw.Flush();
                return true;
            }
        }

        public bool SaveToFile(string fileName)
        {
            // The new file stream is closed when SaveToStream disposes its writer.
            return SaveToStream(new FileStream(fileName, FileMode.Create), ';');
        }
    }
}
