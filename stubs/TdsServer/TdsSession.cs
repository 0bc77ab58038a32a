// Part of the SQL Server stand-in: one client connection spoken to in TDS 7.4 (no encryption).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TdsServer {
    /// <summary>Builds a server response: the tokens of one message.</summary>
    public class TokenWriter {
        // SQL_Latin1_General_CP1_CI_AS.
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream _buffer = new MemoryStream();

        public byte[] ToArray() => _buffer.ToArray();
        public void Byte(int value) => _buffer.WriteByte((byte) value);
        public void Bytes(byte[] value) => _buffer.Write(value, 0, value.Length);
        public void UShort(int value) => Bytes(BitConverter.GetBytes((ushort) value));
        public void Int(int value) => Bytes(BitConverter.GetBytes(value));
        public void Long(long value) => Bytes(BitConverter.GetBytes(value));

        public static byte[] BVarChar(string value) {
            return new[] { (byte) value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();
        }

        public static byte[] BVarByte(byte[] value) {
            return new[] { (byte) value.Length }.Concat(value).ToArray();
        }

        public void EnvChange(int type, byte[] newValue, byte[] oldValue) {
            Byte(0xE3);
            UShort(1 + newValue.Length + oldValue.Length);
            Byte(type);
            Bytes(newValue);
            Bytes(oldValue);
        }

        public void LoginAck() {
            byte[] name = BVarChar("TdsServer stand-in");
            Byte(0xAD);
            UShort(1 + 4 + name.Length + 4);
            Byte(1);
            Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            Bytes(name);
            Bytes(new byte[] { 12, 0, 0, 1 });
        }

        public void Done(int token, int status, long count) {
            Byte(token);
            UShort(status | (count >= 0 ? 0x10 : 0));
            UShort(0);
            Long(Math.Max(count, 0));
        }

        public void Error(string message) {
            byte[] server = BVarChar("TdsServer");
            Byte(0xAA);
            UShort(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4);
            // Every error in this stub carries number 50000, state 1 and severity 16 and names no
            // procedure, whatever failed, whereas SQL Server reports the number, state and
            // severity of the actual error.
            Int(50000);
            Byte(1);
            Byte(16);
            UShort(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            Bytes(server);
            Byte(0);
            Int(1);
        }

        public void ResultSet(ResultSet set) {
            Byte(0x81);
            UShort(set.Columns.Count);
            foreach (var column in set.Columns) {
                Int(0);
                UShort(0x0005); // nullable, updatable
                switch (column.Kind) {
                    case Kind.Int: Byte(0x26); Byte(4); break;
                    case Kind.BigInt: Byte(0x26); Byte(8); break;
                    case Kind.Bit: Byte(0x68); Byte(1); break;
                    case Kind.Float: Byte(0x6D); Byte(8); break;
                    case Kind.Decimal: Byte(0x6A); Byte(17); Byte(column.Precision); Byte(column.Scale); break;
                    case Kind.DateTime: Byte(0x6F); Byte(8); break;
                    default: Byte(0xE7); UShort(column.MaxChars * 2); Bytes(Collation); break;
                }
                Bytes(BVarChar(column.Name));
            }

            foreach (var row in set.Rows) {
                Byte(0xD1);
                for (int i = 0; i < row.Length; i++) {
                    Value(set.Columns[i], row[i]);
                }
            }
        }

        private void Value(Column column, object value) {
            if (value == null || value is DBNull) {
                if (column.Kind == Kind.NVarChar) UShort(0xFFFF);
                else Byte(0);
                return;
            }

            var culture = CultureInfo.InvariantCulture;
            switch (column.Kind) {
                case Kind.Int: Byte(4); Int(Convert.ToInt32(value, culture)); break;
                case Kind.BigInt: Byte(8); Long(Convert.ToInt64(value, culture)); break;
                case Kind.Bit: Byte(1); Byte(Convert.ToBoolean(value, culture) ? 1 : 0); break;
                case Kind.Float: Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(value, culture))); break;
                case Kind.Decimal:
                    decimal number = Math.Round(Convert.ToDecimal(value, culture), column.Scale);
                    int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(number) * (decimal) Math.Pow(10, column.Scale)));
                    Byte(17);
                    Byte(number < 0 ? 0 : 1);
                    Int(bits[0]); Int(bits[1]); Int(bits[2]); Int(0);
                    break;
                case Kind.DateTime:
                    DateTime date = value is DateTime ? (DateTime) value : DateTime.Parse(value.ToString(), culture);
                    Byte(8);
                    Int((date.Date - new DateTime(1900, 1, 1)).Days);
                    Int((int) Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                default:
                    string text = value is DateTime ? ((DateTime) value).ToString("yyyy-MM-dd HH:mm:ss", culture) : Convert.ToString(value, culture);
                    UShort(text.Length * 2);
                    Bytes(Encoding.Unicode.GetBytes(text));
                    break;
            }
        }
    }

    /// <summary>Reads the data that a client sends: RPC parameters and bulk-load rows.</summary>
    public class TokenReader {
        private readonly byte[] _data;
        public int Position;

        public TokenReader(byte[] data) {
            _data = data;
        }

        public bool AtEnd => Position >= _data.Length;
        public byte Byte() => _data[Position++];
        public ushort UShort() { Position += 2; return BitConverter.ToUInt16(_data, Position - 2); }
        public int Int() { Position += 4; return BitConverter.ToInt32(_data, Position - 4); }

        public byte[] Bytes(int count) {
            var result = new byte[count];
            Array.Copy(_data, Position, result, 0, count);
            Position += count;
            return result;
        }

        public string BVarChar() => Encoding.Unicode.GetString(Bytes(Byte() * 2));

        /// <summary>Skips the ALL_HEADERS that open a batch, an RPC and a transaction request.</summary>
        public void SkipHeaders() {
            Position = Int();
        }

        public class TypeInfo {
            public byte Type;
            public int Length;
            public byte Scale;
        }

        public TypeInfo ReadTypeInfo() {
            var info = new TypeInfo { Type = Byte() };
            switch (info.Type) {
                case 0x30: case 0x32: info.Length = 1; break;
                case 0x34: info.Length = 2; break;
                case 0x38: case 0x3B: case 0x3A: info.Length = 4; break;
                case 0x7F: case 0x3E: case 0x3D: info.Length = 8; break;
                case 0x26: case 0x68: case 0x6D: case 0x6F: info.Length = Byte(); break;
                case 0x6A: case 0x6C: info.Length = Byte(); Byte(); info.Scale = Byte(); break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: info.Length = UShort(); Bytes(5); break;
                case 0xA5: case 0xAD: info.Length = UShort(); break;
                // Any other type code throws here, so parameters or bulk-load columns of types
                // such as uniqueidentifier, date, time or datetime2 fail in this stub, while SQL
                // Server accepts them.
                default: throw new NotSupportedException("TDS type 0x" + info.Type.ToString("X2") + " is not supported");
            }
            return info;
        }

        public object ReadValue(TypeInfo info) {
            int length;
            switch (info.Type) {
                case 0x30: case 0x32: case 0x34: case 0x38: case 0x3B: case 0x3A: case 0x7F: case 0x3E: case 0x3D:
                    length = info.Length;
                    break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    if (info.Length == 0xFFFF) return ReadPlp(info);
                    length = UShort();
                    if (length == 0xFFFF) return DBNull.Value;
                    break;
                default:
                    length = Byte();
                    if (length == 0) return DBNull.Value;
                    break;
            }

            byte[] bytes = Bytes(length);
            return Decode(info, bytes);
        }

        private object ReadPlp(TypeInfo info) {
            ulong total = BitConverter.ToUInt64(Bytes(8), 0);
            if (total == ulong.MaxValue) return DBNull.Value;
            var data = new List<byte>();
            for (int chunk = Int(); chunk != 0; chunk = Int()) {
                data.AddRange(Bytes(chunk));
            }
            return Decode(info, data.ToArray());
        }

        private static object Decode(TypeInfo info, byte[] bytes) {
            switch (info.Type) {
                case 0x32: case 0x68: return bytes[0] != 0;
                case 0x3B: case 0x3E: case 0x6D:
                    return bytes.Length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                case 0x3D: case 0x3A: case 0x6F:
                    if (bytes.Length == 4) {
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(bytes, 0)).AddMinutes(BitConverter.ToUInt16(bytes, 2));
                    }
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0))
                        .AddMilliseconds(Math.Round(BitConverter.ToUInt32(bytes, 4) / 0.3));
                case 0x6A: case 0x6C:
                    var integer = new byte[12];
                    Array.Copy(bytes, 1, integer, 0, Math.Min(12, bytes.Length - 1));
                    return new decimal(BitConverter.ToInt32(integer, 0), BitConverter.ToInt32(integer, 4),
                        BitConverter.ToInt32(integer, 8), bytes[0] == 0, info.Scale);
                case 0xE7: case 0xEF: return Encoding.Unicode.GetString(bytes);
                case 0xA7: case 0xAF: return Encoding.GetEncoding(1252).GetString(bytes);
                case 0xA5: case 0xAD: return bytes;
                default:
                    switch (bytes.Length) {
                        case 1: return (int) bytes[0];
                        case 2: return (int) BitConverter.ToInt16(bytes, 0);
                        case 4: return BitConverter.ToInt32(bytes, 0);
                        default: return BitConverter.ToInt64(bytes, 0);
                    }
            }
        }
    }

    public class TdsSession : IDisposable {
        private readonly Stream _stream;
        private readonly SqliteBackend _database;
        private int _packetSize = 4096;
        private int _newPacketSize;
        private byte _packetId;
        private long _transactionId;

        public TdsSession(Stream stream, SqliteBackend database) {
            _stream = stream;
            _database = database;
        }

        public void Dispose() {
            _database.Dispose();
        }

        public void Run() {
            byte type, status;
            byte[] message;
            while ((message = ReadMessage(out type, out status)) != null) {
                if ((status & 0x08) != 0) {
                    _database.Reset();
                }

                var writer = new TokenWriter();
                try {
                    switch (type) {
                        case 0x12: Send(PreloginResponse()); continue;
                        case 0x10: Login(message, writer); break;
                        case 0x01: Batch(message, writer); break;
                        case 0x03: Rpc(message, writer); break;
                        case 0x0E: TransactionRequest(message, writer); break;
                        case 0x07: BulkLoad(message, writer); break;
                        case 0x06: writer.Done(0xFD, 0x20, -1); break;
                        default: throw new NotSupportedException("TDS message type 0x" + type.ToString("X2") + " is not supported");
                    }
                }
                catch (Exception e) {
                    Console.Error.WriteLine("Error: " + e.Message);
                    writer = new TokenWriter();
                    writer.Error(e.Message);
                    writer.Done(0xFD, 0x02, -1);
                }
                Send(writer.ToArray());
                if (_newPacketSize > 0) {
                    _packetSize = _newPacketSize;
                    _newPacketSize = 0;
                }
            }
        }

        private byte[] ReadExactly(int count) {
            var buffer = new byte[count];
            for (int read = 0; read < count;) {
                int n = _stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        private byte[] ReadMessage(out byte type, out byte status) {
            var message = new MemoryStream();
            type = status = 0;
            while (true) {
                byte[] header = ReadExactly(8);
                if (header == null) return null;
                if (message.Length == 0) {
                    type = header[0];
                    status = header[1];
                }
                byte[] body = ReadExactly(((header[2] << 8) | header[3]) - 8);
                if (body == null) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private void Send(byte[] data) {
            int chunk = _packetSize - 8;
            for (int offset = 0; offset < data.Length || offset == 0; offset += chunk) {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + length >= data.Length;
                var header = new byte[] { 0x04, (byte) (last ? 1 : 0), (byte) ((length + 8) >> 8), (byte) (length + 8), 0, 0, _packetId++, 0 };
                _stream.Write(header, 0, 8);
                _stream.Write(data, offset, length);
                if (last) break;
            }
            _stream.Flush();
        }

        private static byte[] PreloginResponse() {
            // VERSION, ENCRYPTION (not supported: no TLS), INSTOPT and MARS, then their data.
            var options = new[] { new byte[] { 12, 0, 0, 1, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            var writer = new TokenWriter();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++) {
                writer.Bytes(new[] { (byte) (i == 3 ? 4 : i), (byte) (offset >> 8), (byte) offset, (byte) 0, (byte) options[i].Length });
                offset += options[i].Length;
            }
            writer.Byte(0xFF);
            foreach (var option in options) writer.Bytes(option);
            return writer.ToArray();
        }

        private void Login(byte[] message, TokenWriter writer) {
            // Only the requested packet size and the database name are read from the login record.
            // The user name and password are never checked and any database name is taken as
            // given, so every login succeeds in this stub, unlike SQL Server, which refuses
            // unknown users, wrong passwords and missing databases.
            int requested = BitConverter.ToInt32(message, 8);
            string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            writer.EnvChange(1, TokenWriter.BVarChar(database.Length > 0 ? database : "master"), TokenWriter.BVarChar("master"));
            writer.EnvChange(7, TokenWriter.BVarByte(TokenWriter.Collation), new byte[] { 0 });
            writer.LoginAck();
            string size = (requested >= 512 && requested <= 32767 ? requested : 4096).ToString();
            writer.EnvChange(4, TokenWriter.BVarChar(size), TokenWriter.BVarChar("4096"));
            writer.Done(0xFD, 0, -1);
            _newPacketSize = int.Parse(size);
        }

        private void Statements(IList<string> statements, Dictionary<string, object> parameters, TokenWriter writer, int doneToken) {
            for (int i = 0; i < statements.Count; i++) {
                Outcome outcome;
                try {
                    outcome = _database.Execute(statements[i], parameters);
                }
                catch (Exception e) {
                    Console.Error.WriteLine("Error in " + statements[i] + ": " + e.Message);
                    writer.Error(e.Message);
                    writer.Done(doneToken, 0x02, -1);
                    return;
                }
                if (outcome.Set != null) writer.ResultSet(outcome.Set);
                writer.Done(doneToken, i < statements.Count - 1 ? 0x01 : 0, outcome.Count);
            }
            if (statements.Count == 0) writer.Done(doneToken, 0, -1);
        }

        private void Batch(byte[] message, TokenWriter writer) {
            var reader = new TokenReader(message);
            reader.SkipHeaders();
            string text = Encoding.Unicode.GetString(message, reader.Position, message.Length - reader.Position);
            Statements(SqliteBackend.Split(text), null, writer, 0xFD);
        }

        /// <summary>sp_executesql: the statement, its declarations, then the named values.</summary>
        private void Rpc(byte[] message, TokenWriter writer) {
            var reader = new TokenReader(message);
            reader.SkipHeaders();
            int nameLength = reader.UShort();
            string procedure = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "?")
                : Encoding.Unicode.GetString(reader.Bytes(nameLength * 2));
            reader.UShort();
            var values = new List<KeyValuePair<string, object>>();
            while (!reader.AtEnd) {
                string name = reader.BVarChar();
                // The status byte of each parameter is skipped and no RETURNVALUE token is ever
                // written, so output parameters never come back in this stub, unlike SQL Server,
                // which returns them after the call.
                reader.Byte();
                values.Add(new KeyValuePair<string, object>(name, reader.ReadValue(reader.ReadTypeInfo())));
            }
            // Only sp_executesql runs, given by name or as procedure id 10, and any other stored
            // procedure throws here, while SQL Server runs any procedure the caller may execute.
            if (!procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0) {
                throw new NotSupportedException("Procedure " + procedure + " is not supported");
            }

            // The declaration string in the second value is never parsed, so values are bound by
            // name alone and types or undeclared names go unchecked in this stub, unlike SQL
            // Server.
            var parameters = values.Skip(2).ToDictionary(v => v.Key, v => v.Value);
            Statements(new[] { (string) values[0].Value }, parameters, writer, 0xFF);
            writer.Byte(0x79);
            writer.Int(0);
            writer.Done(0xFE, 0, -1);
        }

        private void TransactionRequest(byte[] message, TokenWriter writer) {
            var reader = new TokenReader(message);
            reader.SkipHeaders();
            int request = reader.UShort();
            byte[] descriptor = TokenWriter.BVarByte(BitConverter.GetBytes(_transactionId));
            // Only begin, commit and rollback are handled here. Savepoint requests throw, and the
            // isolation level or transaction name that may follow the request type is never read,
            // whereas SQL Server supports savepoints and applies the requested isolation level.
            switch (request) {
                case 5:
                    _database.Begin();
                    descriptor = TokenWriter.BVarByte(BitConverter.GetBytes(++_transactionId));
                    writer.EnvChange(8, descriptor, new byte[] { 0 });
                    break;
                case 7:
                    _database.Commit();
                    writer.EnvChange(9, new byte[] { 0 }, descriptor);
                    break;
                case 8:
                    _database.Rollback();
                    writer.EnvChange(10, new byte[] { 0 }, descriptor);
                    break;
                default:
                    throw new NotSupportedException("Transaction request " + request + " is not supported");
            }
            writer.Done(0xFD, 0, -1);
        }

        /// <summary>The rows of an "insert bulk": COLMETADATA, then ROW tokens, then DONE.</summary>
        private void BulkLoad(byte[] message, TokenWriter writer) {
            var reader = new TokenReader(message);
            if (reader.Byte() != 0x81) throw new InvalidDataException("A bulk load must start with COLMETADATA");
            var columns = new List<Column>();
            var types = new List<TokenReader.TypeInfo>();
            for (int count = reader.UShort(), i = 0; i < count; i++) {
                reader.Int();
                reader.UShort();
                types.Add(reader.ReadTypeInfo());
                columns.Add(new Column { Name = reader.BVarChar() });
            }

            var rows = new List<object[]>();
            for (byte token = reader.Byte(); token == 0xD1 || token == 0xD2; token = reader.Byte()) {
                byte[] nulls = token == 0xD2 ? reader.Bytes((types.Count + 7) / 8) : new byte[(types.Count + 7) / 8];
                rows.Add(types.Select((t, i) => (nulls[i / 8] & (1 << (i % 8))) != 0 ? DBNull.Value : reader.ReadValue(t)).ToArray());
            }
            writer.Done(0xFD, 0, _database.BulkInsert(columns, rows));
        }
    }
}
