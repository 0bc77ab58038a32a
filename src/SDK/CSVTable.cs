using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZabotaSDK;
using System;
using System.Globalization;

using System.Text;
namespace RenlaZo.SDK
{
    /// <summary>
    /// In-memory CSV table: an ordered list of column names plus rows that reference this table.
    /// Column order is the order of AddColumn calls and fixes the output order on save.
    /// </summary>
    public class CSVTable : ICSVTable
    {
        
        private List<string> _Columns;
        private List<CSVRow> _Rows;

        public static string DefaultSaveDirectory = "out";

        public CSVTable()
        {
            _Columns = new List<string>();
            _Rows = new List<CSVRow>();
        }

        /// <summary>
        /// Добавляет в список на следующую позицию столбец с именем name
        /// </summary>
        /// <param name="name">Имя столбца</param>
        public void AddColumn(string name)
        {
            _Columns.Add(name);
        }

        /// <summary>
        /// Возвращает количество столбцов в таблице
        /// </summary>
        /// <returns>Количество столбцов в таблице</returns>
        public int GetColumnCount()
        {
            return _Columns.Count;
        }

        /// <summary>
        /// Возвращает имя столбца по индексу
        /// </summary>
        /// <param name="index">Индекс, по которому необходимо определить имя столбца</param>
        /// <returns>Имя столбца</returns>
        public string GetColumnName(int index)
        {
            return _Columns[index];
        }

        /// <summary>
        /// Возвращает строку по индексу
        /// </summary>
        /// <param name="index">Индекс, по которому необходимо определить строку</param>
        /// <returns>Объект строки таблицы</returns>
        public ICSVRow GetRow(int index)
        {
            return _Rows[index];
        }

        /// <summary>
        /// Добавляет в таблицу новую строку на последнюю позицию
        /// </summary>
        /// <returns>Объект строки таблицы</returns>
        public ICSVRow AddRow()
        {
            CSVRow row= new CSVRow(this);
            _Rows.Add(row);
            return row;
        }

        /// <summary>
        /// Возвращает количество строк в таблице
        /// </summary>
        /// <returns>Количество строк в таблице</returns>
        public int GetRowCount()
        {
            return _Rows.Count;
        }

        /// <summary>
        /// Splits one line on spliter, treating double quotes as toggles: a spliter inside quotes
        /// is kept, and the quote characters themselves are dropped. A trailing empty field is
        /// kept, so "a;b;" yields three fields; an empty line yields none.
        /// </summary>
        private string[] GetInQuotesData(string data, char spliter)
        {
            List<string> fields = new List<string>();
            bool inQuotes = false;
            string field = "";
            for(int i=0; i<data.Length; i++)
            {
                if (data[i] == '\"')
                {
                    inQuotes = !inQuotes;
                }else
                if ((data[i] == spliter) && (!inQuotes))
                {
                    fields.Add(field);
                    field = "";
                }else{
                    field += data[i];
                }
            }
            if (field != "" || fields.Count > 0)
            {
                fields.Add(field);
            }
            return fields.ToArray();
        }

        /// <summary>
        /// Загружает данные СSV-файла из потока stream, используя разделитель spliter 
        /// </summary>
        /// <param name="stream">Поток для загрузки</param>
        /// <param name="spliter">Разделитель</param>
        /// <returns>true - если операция прошла успешно, иначе - false</returns>
        public bool LoadFromStream(Stream stream, char spliter)
        {
            // Input is always read as code page 1251, regardless of any byte order mark or the
            // encoding the file was written with.
            using (TextReader sr = new StreamReader(stream, Encoding.GetEncoding(1251)))
            {
                string line = sr.ReadLine();
                // An empty stream has no header line, so loading fails without adding columns.
                if (line == null)
                {
                    return false;
                }
                string[] col = GetInQuotesData(line, spliter);
                if (col == null)
                {
                    return false;
                }
                for (int i = 0; i < col.Length; i++)
                {
                    this.AddColumn(col[i]);
                }
                while ((line = sr.ReadLine()) != null)
                {
                    string[] data = GetInQuotesData(line, spliter);
                    if (data == null)
                    {
                        return false;
                    }
                    // Any row whose field count differs from the header stops loading with false;
                    // rows read before it stay in the table.
                    if (data.Length != col.Length)
                    {
                        return false;
                    }
                    ICSVRow row = this.AddRow();
                    for (int i = 0; i < data.Length; i++)
                    {
                        // Values are stored under the header name as read; SaveToStream looks them
                        // up by the upper-cased name, so the row is expected to match names
                        // without regard to case.
                        row.Add(col[i], data[i]);
                    }
                }
            }               
            return true;
        }

        /// <summary>
        /// Загружает данные СSV-файла из файла fileName, используя разделитель spliter 
        /// </summary>
        /// <param name="fileName">Имя файла для загрузки</param>
        /// <param name="spliter">Разделитель</param>
        /// <returns>true - если операция прошла успешно, иначе - false</returns>
        public bool LoadFromFile(string fileName, char spliter)
        {
            using (FileStream instream = File.OpenRead(fileName))
            {
                return this.LoadFromStream(instream, spliter);
            }
        }

        /// <summary>
        /// Writes code page 1251, the encoding LoadFromStream decodes.
        /// </summary>
        private Stream GenerateStreamFromString(string s)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream, Encoding.GetEncoding(1251));
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Загружает данные из строки, используя разделитель spliter
        /// </summary>
        /// <param name="source">Строка источник</param>
        /// <param name="spliter">Разитель</param>
        /// <returns>true - если операция прошла успешно, иначе - false</returns>
        public bool LoadFromString(string source, char spliter)
        {
            using (Stream stream = GenerateStreamFromString(source))
            {
                return this.LoadFromStream(stream, spliter);
            }
        }

        /// <summary>
        /// Сохраняет данные в поток stream с разделителем spliter
        /// </summary>
        /// <param name="stream">Поток для сохранения</param>
        /// <param name="spliter">Разделитель</param>
        /// <returns>true - если операция прошла успешно, иначе - false</returns>
        public bool SaveToStream(Stream stream, char spliter)
        {
            StreamWriter sw = new StreamWriter(stream, Encoding.GetEncoding(1251));
            string line = "";
            for (int i = 0; i < _Columns.Count; i++)
            {
                if(i>0) line += spliter.ToString();
                line+="'"+_Columns[i]+"'";
            }
            sw.WriteLine(line);
            for (int i = 0; i < _Rows.Count; i++)
            {
                line = "";
                for (int k = 0; k < _Columns.Count; k++)
                {
                    if (k > 0) line += spliter.ToString();
                    var el = _Rows[i][_Columns[k].ToUpper()];
                    string val = "NULL";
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
                                // Swaps a comma decimal separator for a dot so the output does not
                                // depend on the current culture, for example 12,50 becomes 12.50.
                                val = val.Replace(',', '.');
                            }
                            else
                                if (el is DateTime)
                                {
                                    var d = (DateTime)el;
                                    // Produces yyyy-MM-dd HH:mm:ss with zero padding, for example
                                    // 2021-03-05 07:04:09.
                                    val = String.Format("{0}-{1}-{2} {3}:{4}:{5}", d.Year, d.Month.ToString("D2"), d.Day.ToString("D2"), d.Hour.ToString("D2"), d.Minute.ToString("D2"), d.Second.ToString("D2"));
                                }
                                else
                                    if (el is string)
                                    {
                                        val = el.ToString();
                                        // Carriage returns and line feeds become spaces so a value
                                        // can never split a record across lines.
                                        val = val.Replace('\r', ' ');
                                        val = val.Replace('\n', ' ');
                                    }
                                    else
                                    {
                                        val = el.ToString();
                                    }
                        val = val.Trim();
                        val = val.Replace("'", ""); //заменяем кавычки
                    }
                    line += "'" + val + "'";
                }

                sw.WriteLine(line);
            }
            sw.Flush();
            return true;
        }

        /// <summary>
        /// Проверяет csv-чейку на предмет даты
        /// </summary>
        /// <param name="source">Проверяемое значение</param>
        /// <returns>Дата</returns>
        private DateTime? ParseStringDateTime(string source)
        {
            // The hh pattern is the 12-hour clock, so hours above 12 do not parse with this
            // format.
            string[] formats = {
                "dd.MM.yyyy hh:mm:ss"
            };
            for (int i = 0; i < formats.Length; i++)
            { 
                DateTime resultDate;
                if(DateTime.TryParseExact(source, formats[i], new CultureInfo("ru-RU"), DateTimeStyles.None, out resultDate))
                {
                    return resultDate;                    
                }
            }

            return null;
        }

        public bool SaveToFile(string fileName)
        {
            return SaveToFile(fileName, false);
        }

        /// <summary>
        /// The file always goes into DefaultSaveDirectory, which is relative to the current working
        /// directory and created if absent. The file is overwritten, or added to when append is
        /// set. The separator is always ';'.
        /// </summary>
        public bool SaveToFile(string fileName, bool append)
        {
            Directory.CreateDirectory(DefaultSaveDirectory);
            fileName = DefaultSaveDirectory+"\\"+fileName;

            using (FileStream fileStream = new FileStream(fileName, append ? FileMode.Append : FileMode.Create))
            {
                return SaveToStream(fileStream, ';');
            }
        }

        public void RemoveRow(int index)
        {
            _Rows.RemoveAt(index);
        }
    }
}
