// SQL Server stand-in: replaces SQL Server for this project's statements only. It speaks the part
// of TDS 7.4 that Microsoft.Data.SqlClient uses with Encrypt=False (PRELOGIN without TLS, LOGIN7,
// SQLBatch and RPC sp_executesql) and hands each statement to SQLite. Each database is one file
// <data folder>/<name>.db. T-SQL is translated only as far as the project's statements need.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private readonly string dataFolder;
        private readonly string user;
        private readonly string password;
        private TcpListener listener;

        public TdsServer(string dataFolder, string user, string password)
        {
            this.dataFolder = dataFolder;
            this.user = user;
            this.password = password;
        }

        /// <summary>Opens the port (0 takes a free one) and returns it.</summary>
        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = AcceptLoop();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            listener.Stop();
        }

        /// <summary>Runs a T-SQL script whose batches are split by GO lines; an error throws.</summary>
        public void RunScript(string script)
        {
            Session session = new Session(this, null);
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length > 0)
                {
                    session.Execute(batch, new Dictionary<string, object>(), new TokenWriter());
                }
            }
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => new Session(this, client).Run());
            }
        }

        private string DatabasePath(string name)
        {
            if (!Regex.IsMatch(name ?? "", @"^\w+$"))
            {
                // Names are limited to letters, digits and underscores. SQL Server also accepts
                // bracketed names with spaces or dashes, which this stub rejects with error 4060.
                throw new SqlError(4060, "Invalid database name '" + name + "'.");
            }
            return Path.Combine(dataFolder, name + ".db");
        }

        private class SqlError : Exception
        {
            public readonly int Number;

            public SqlError(int number, string message) : base(message)
            {
                Number = number;
            }
        }

        private enum Kind { Int4, Int8, Bit, DateTime, Float, NVarChar }

        /// <summary>Token stream of one reply, in TDS's little-endian forms.</summary>
        private class TokenWriter
        {
            public readonly MemoryStream Stream = new MemoryStream();
            private readonly BinaryWriter w;

            public TokenWriter()
            {
                w = new BinaryWriter(Stream, Encoding.Unicode);
            }

            public void Byte(int b) => w.Write((byte)b);
            public void UShort(int v) => w.Write((ushort)v);
            public void Int(int v) => w.Write(v);
            public void Long(long v) => w.Write(v);
            public void Bytes(byte[] b) => w.Write(b);

            public void BVarChar(string s)
            {
                Byte(s.Length);
                Bytes(Encoding.Unicode.GetBytes(s));
            }

            public void UsVarChar(string s)
            {
                UShort(s.Length);
                Bytes(Encoding.Unicode.GetBytes(s));
            }

            public void Done(int token, int status, int curCmd, long count)
            {
                Byte(token);
                UShort(status);
                UShort(curCmd);
                Long(count);
            }

            public void Error(int number, string message)
            {
                Byte(0xAA);
                UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4);
                Int(number);
                Byte(1);
                Byte(number == 18456 ? 14 : 16);
                UsVarChar(message);
                BVarChar("");
                BVarChar("");
                Int(1);
            }

            public void EnvChange(int type, string newValue, string oldValue)
            {
                Byte(0xE3);
                UShort(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2);
                Byte(type);
                BVarChar(newValue);
                BVarChar(oldValue);
            }
        }

        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

        private class Session
        {
            private readonly TdsServer server;
            private readonly TcpClient client;
            private NetworkStream stream;
            private int packetSize = 4096;
            private string database;
            private SqliteConnection connection;

            public Session(TdsServer server, TcpClient client)
            {
                this.server = server;
                this.client = client;
            }

            public void Run()
            {
                using (client)
                {
                    try
                    {
                        stream = client.GetStream();
                        while (true)
                        {
                            (byte type, byte[] payload) = ReadMessage();
                            if (payload == null)
                            {
                                break;
                            }
                            TokenWriter reply = new TokenWriter();
                            switch (type)
                            {
                                case 0x12:
                                    PreLogin(reply);
                                    break;
                                case 0x10:
                                    if (!Login(payload, reply))
                                    {
                                        Send(reply);
                                        return;
                                    }
                                    break;
                                case 0x01:
                                    int start = BitConverter.ToInt32(payload, 0);
                                    Batch(Encoding.Unicode.GetString(payload, start, payload.Length - start), reply);
                                    break;
                                case 0x03:
                                    Rpc(payload, reply);
                                    break;
                                case 0x06:
                                    // The attention is answered at once with nothing to cancel,
                                    // because each request runs to the end before the next message
                                    // is read. SQL Server instead cancels the request that is
                                    // running.
                                    reply.Done(0xFD, DoneAttention, 0, 0);
                                    break;
                                default:
                                    reply.Error(50000, "Request type " + type + " is not supported by the stand-in.");
                                    reply.Done(0xFD, DoneError, 0, 0);
                                    break;
                            }
                            Send(reply);
                        }
                    }
                    catch (IOException)
                    {
                    }
                    finally
                    {
                        connection?.Dispose();
                    }
                }
            }

            private (byte, byte[]) ReadMessage()
            {
                MemoryStream message = new MemoryStream();
                byte[] header = new byte[8];
                while (true)
                {
                    if (!ReadExactly(header))
                    {
                        return (0, null);
                    }
                    int length = (header[2] << 8) | header[3];
                    byte[] body = new byte[length - 8];
                    if (!ReadExactly(body))
                    {
                        return (0, null);
                    }
                    message.Write(body);
                    if ((header[1] & 0x01) != 0)
                    {
                        return (header[0], message.ToArray());
                    }
                }
            }

            private bool ReadExactly(byte[] buffer)
            {
                int read = 0;
                while (read < buffer.Length)
                {
                    int n = stream.Read(buffer, read, buffer.Length - read);
                    if (n == 0)
                    {
                        return false;
                    }
                    read += n;
                }
                return true;
            }

            private void Send(TokenWriter reply)
            {
                byte[] data = reply.Stream.ToArray();
                int offset = 0;
                byte packetId = 1;
                do
                {
                    int size = Math.Min(packetSize - 8, data.Length - offset);
                    bool last = offset + size >= data.Length;
                    byte[] packet = new byte[size + 8];
                    packet[0] = 0x04;
                    packet[1] = (byte)(last ? 0x01 : 0x00);
                    packet[2] = (byte)((size + 8) >> 8);
                    packet[3] = (byte)(size + 8);
                    packet[6] = packetId++;
                    Array.Copy(data, offset, packet, 8, size);
                    stream.Write(packet);
                    offset += size;
                }
                while (offset < data.Length);
            }

            private static void PreLogin(TokenWriter reply)
            {
                // VERSION, ENCRYPTION = NOT_SUP (the session stays plain), INSTOPT, THREADID, MARS.
                int[][] options = { new[] { 0, 6 }, new[] { 1, 1 }, new[] { 2, 1 }, new[] { 3, 0 }, new[] { 4, 1 } };
                int offset = options.Length * 5 + 1;
                foreach (int[] option in options)
                {
                    reply.Byte(option[0]);
                    reply.Byte(offset >> 8);
                    reply.Byte(offset);
                    reply.Byte(0);
                    reply.Byte(option[1]);
                    offset += option[1];
                }
                reply.Byte(0xFF);
                reply.Bytes(new byte[] { 16, 0, 0x03, 0xE8, 0, 0 });
                reply.Byte(0x02);
                reply.Byte(0);
                reply.Byte(0);
            }

            private bool Login(byte[] p, TokenWriter reply)
            {
                string Field(int at) => Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, at), BitConverter.ToUInt16(p, at + 2) * 2);
                string loginUser = Field(40);
                byte[] wirePassword = new byte[BitConverter.ToUInt16(p, 46) * 2];
                Array.Copy(p, BitConverter.ToUInt16(p, 44), wirePassword, 0, wirePassword.Length);
                byte[] expected = Encoding.Unicode.GetBytes(server.password);
                for (int i = 0; i < expected.Length; i++)
                {
                    expected[i] = (byte)(((expected[i] << 4) & 0xF0 | (expected[i] >> 4)) ^ 0xA5);
                }
                if (loginUser != server.user || !wirePassword.AsSpan().SequenceEqual(expected))
                {
                    reply.Error(18456, "Login failed for user '" + loginUser + "'.");
                    reply.Done(0xFD, DoneError, 0, 0);
                    return false;
                }
                try
                {
                    // An empty database name fails here, so a connection without an initial
                    // catalog is refused with 4060. SQL Server instead opens the login's default
                    // database.
                    Use(Field(68), reply);
                }
                catch (SqlError e)
                {
                    reply.Error(4060, "Cannot open database \"" + Field(68) + "\" requested by the login. The login failed. " + e.Message);
                    reply.Done(0xFD, DoneError, 0, 0);
                    return false;
                }
                reply.Byte(0xE3);
                reply.UShort(1 + 1 + Collation.Length + 1);
                reply.Byte(7);
                reply.Byte(Collation.Length);
                reply.Bytes(Collation);
                reply.Byte(0);
                // The requested packet size is taken as it is, while SQL Server limits it to 32767
                // bytes.
                int requested = BitConverter.ToInt32(p, 8);
                reply.EnvChange(4, requested.ToString(), packetSize.ToString());
                packetSize = requested;
                string program = "SQL Server stand-in";
                reply.Byte(0xAD);
                reply.UShort(1 + 4 + 1 + program.Length * 2 + 4);
                reply.Byte(1);
                reply.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                reply.BVarChar(program);
                reply.Bytes(new byte[] { 16, 0, 0x03, 0xE8 });
                reply.Done(0xFD, 0, 0, 0);
                return true;
            }

            private void Batch(string sql, TokenWriter reply)
            {
                try
                {
                    long count = Execute(sql, new Dictionary<string, object>(), reply);
                    reply.Done(0xFD, count >= 0 ? DoneCount : 0, 0, Math.Max(count, 0));
                }
                catch (Exception e)
                {
                    reply.Error(e is SqlError s ? s.Number : 50000, e.Message);
                    reply.Done(0xFD, DoneError, 0, 0);
                }
            }

            private void Rpc(byte[] p, TokenWriter reply)
            {
                int pos = BitConverter.ToInt32(p, 0);
                int nameLength = BitConverter.ToUInt16(p, pos);
                pos += 2;
                string procedure;
                if (nameLength == 0xFFFF)
                {
                    procedure = BitConverter.ToUInt16(p, pos) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(p, pos);
                    pos += 2;
                }
                else
                {
                    procedure = Encoding.Unicode.GetString(p, pos, nameLength * 2);
                    pos += nameLength * 2;
                }
                pos += 2;
                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                int status = 0;
                long count = -1;
                try
                {
                    while (pos < p.Length && p[pos] != 0xFF && p[pos] != 0x80)
                    {
                        string name = Encoding.Unicode.GetString(p, pos + 1, p[pos] * 2);
                        pos += 1 + p[pos] * 2 + 1;
                        parameters.Add(new KeyValuePair<string, object>(name, ReadValue(p, ref pos)));
                    }
                    // Any stored procedure other than sp_executesql, which SQL Server would run,
                    // ends here with error 2812.
                    if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.Count == 0)
                    {
                        throw new SqlError(2812, "Could not find stored procedure '" + procedure + "'.");
                    }
                    // The second parameter, the declaration list, is skipped, so the declared
                    // types are never checked or applied as they are in SQL Server. Each value
                    // keeps the type it was sent with.
                    Dictionary<string, object> args = parameters.Skip(2).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
                    count = Execute((string)parameters[0].Value, args, reply);
                }
                catch (Exception e)
                {
                    reply.Error(e is SqlError s ? s.Number : 50000, e.Message);
                    status = DoneError;
                }
                reply.Done(0xFF, DoneMore | status | (count >= 0 ? DoneCount : 0), 0, Math.Max(count, 0));
                reply.Byte(0x79);
                reply.Int(status == 0 ? 0 : 1);
                reply.Done(0xFE, status, 0, 0);
            }

            private static object ReadValue(byte[] p, ref int pos)
            {
                byte type = p[pos++];
                switch (type)
                {
                    case 0x26: // INTN
                    case 0x68: // BITN
                    case 0x6D: // FLTN
                    case 0x6F: // DATETIMN
                        {
                            pos++;
                            int length = p[pos++];
                            int at = pos;
                            pos += length;
                            if (length == 0) return null;
                            if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(p, at) : BitConverter.ToDouble(p, at);
                            if (type == 0x6F)
                            {
                                return length == 4
                                    ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(p, at)).AddMinutes(BitConverter.ToUInt16(p, at + 2))
                                    : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(p, at)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(p, at + 4) / 0.3));
                            }
                            return length switch { 1 => (long)p[at], 2 => BitConverter.ToInt16(p, at), 4 => BitConverter.ToInt32(p, at), _ => BitConverter.ToInt64(p, at) };
                        }
                    case 0xE7: // NVARCHAR
                    case 0xEF: // NCHAR
                        {
                            int maxLength = BitConverter.ToUInt16(p, pos);
                            pos += 2 + 5;
                            if (maxLength != 0xFFFF)
                            {
                                int length = BitConverter.ToUInt16(p, pos);
                                pos += 2;
                                if (length == 0xFFFF) return null;
                                pos += length;
                                return Encoding.Unicode.GetString(p, pos - length, length);
                            }
                            ulong total = BitConverter.ToUInt64(p, pos);
                            pos += 8;
                            if (total == ulong.MaxValue) return null;
                            MemoryStream chunks = new MemoryStream();
                            for (int chunk = BitConverter.ToInt32(p, pos); chunk != 0; chunk = BitConverter.ToInt32(p, pos))
                            {
                                chunks.Write(p, pos + 4, chunk);
                                pos += 4 + chunk;
                            }
                            pos += 4;
                            return Encoding.Unicode.GetString(chunks.ToArray());
                        }
                    case 0x63: // NTEXT
                        {
                            pos += 4 + 5;
                            int length = BitConverter.ToInt32(p, pos);
                            pos += 4;
                            if (length < 0) return null;
                            pos += length;
                            return Encoding.Unicode.GetString(p, pos - length, length);
                        }
                    default:
                        throw new SqlError(50000, "Parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in.");
                }
            }

            private void Use(string name, TokenWriter reply)
            {
                string path = server.DatabasePath(name);
                if (!File.Exists(path))
                {
                    throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
                }
                connection?.Dispose();
                connection = new SqliteConnection("Data Source=" + path + ";Pooling=False");
                connection.Open();
                reply.EnvChange(1, name, database ?? "master");
                database = name;
            }

            /// <summary>
            /// Runs one batch and writes its result sets; returns the rows changed, or -1 when the
            /// batch changed none.
            /// </summary>
            public long Execute(string sql, Dictionary<string, object> args, TokenWriter reply)
            {
                string text = Translate(sql);
                Match match = Regex.Match(text, @"^\s*CREATE\s+DATABASE\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    string path = server.DatabasePath(match.Groups[1].Value);
                    if (File.Exists(path))
                    {
                        throw new SqlError(1801, "Database '" + match.Groups[1].Value + "' already exists. Choose a different database name.");
                    }
                    // Only an empty file is created. Options after the name make the pattern above
                    // fail to match, while SQL Server accepts them.
                    File.WriteAllBytes(path, Array.Empty<byte>());
                    return -1;
                }
                match = Regex.Match(text, @"^\s*USE\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    Use(match.Groups[1].Value, reply);
                    return -1;
                }
                match = Regex.Match(text, @"^\s*BACKUP\s+DATABASE\s+(\S+)\s+TO\s+DISK\s*=\s*(.+?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (match.Success)
                {
                    string name = Operand(match.Groups[1].Value, args);
                    string path = server.DatabasePath(name);
                    if (!File.Exists(path))
                    {
                        throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
                    }
                    using (SqliteConnection source = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
                    {
                        source.Open();
                        SqliteCommand backup = source.CreateCommand();
                        // The copy is a SQLite database file, not a SQL Server backup set. VACUUM
                        // INTO fails when the target file exists and is not empty, whereas SQL
                        // Server by default appends to an existing backup file.
                        backup.CommandText = "VACUUM INTO @path";
                        backup.Parameters.AddWithValue("@path", Operand(match.Groups[2].Value, args));
                        backup.ExecuteNonQuery();
                    }
                    return -1;
                }
                if (connection == null)
                {
                    throw new SqlError(50000, "No database is in use.");
                }

                SqliteCommand command = connection.CreateCommand();
                command.CommandText = text;
                foreach (KeyValuePair<string, object> arg in args)
                {
                    object value = arg.Value switch
                    {
                        null => DBNull.Value,
                        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                        bool b => b ? 1 : 0,
                        _ => arg.Value
                    };
                    command.Parameters.AddWithValue(arg.Key, value);
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            WriteResult(reader, reply);
                        }
                    }
                    while (reader.NextResult());
                    return reader.RecordsAffected;
                }
            }

            private static string Operand(string operand, Dictionary<string, object> args)
            {
                if (operand.StartsWith("@"))
                {
                    return args.TryGetValue(operand, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture)
                        : throw new SqlError(137, "Must declare the scalar variable \"" + operand + "\".");
                }
                return operand.Trim('\'', '[', ']');
            }

            private static string Translate(string sql)
            {
                string text = Regex.Replace(sql, @"^\s*--.*$", "", RegexOptions.Multiline);
                // SET DATEFORMAT is dropped, so unlike in SQL Server it has no effect on how date
                // strings are read.
                text = Regex.Replace(text, @"^\s*SET\s+DATEFORMAT\s+\w+\s*;?", "", RegexOptions.IgnoreCase);
                // datetime('now','localtime') gives whole seconds, while GETDATE in SQL Server
                // carries fractions of a second.
                text = Regex.Replace(text, @"GETDATE\(\)", "datetime('now','localtime')", RegexOptions.IgnoreCase);
                // Every 'true' or 'false' literal becomes 1 or 0, even where it is meant as text,
                // such as a value inserted into a character column. SQL Server keeps it as a
                // string and converts it only against a bit.
                text = Regex.Replace(text, @"'(true|false)'", m => m.Groups[1].Value.ToLowerInvariant() == "true" ? "1" : "0", RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
                // Only the first TOP is rewritten, and its LIMIT is appended to the end of the
                // whole batch. A TOP inside a subquery, or one followed by another statement,
                // therefore does not limit the same rows as in SQL Server.
                Match top = Regex.Match(text, @"\bSELECT\s+(DISTINCT\s+)?TOP\s*(?:\(\s*(?<n>@?\w+)\s*\)|(?<n>\d+))\s*", RegexOptions.IgnoreCase);
                if (top.Success)
                {
                    text = text.Remove(top.Index, top.Length).Insert(top.Index, "SELECT " + top.Groups[1].Value);
                    text = text.TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups["n"].Value;
                }
                return text;
            }

            private static void WriteResult(SqliteDataReader reader, TokenWriter reply)
            {
                string[] declared = new string[reader.FieldCount];
                for (int i = 0; i < declared.Length; i++)
                {
                    declared[i] = reader.GetDataTypeName(i);
                }
                List<object[]> rows = new List<object[]>();
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }

                Kind[] kinds = new Kind[declared.Length];
                reply.Byte(0x81);
                reply.UShort(kinds.Length);
                for (int i = 0; i < kinds.Length; i++)
                {
                    object sample = rows.Select(r => r[i]).FirstOrDefault(v => v != DBNull.Value);
                    kinds[i] = KindOf(declared[i], sample);
                    reply.Int(0);
                    reply.UShort(0x0001);
                    switch (kinds[i])
                    {
                        case Kind.Int4: reply.Byte(0x26); reply.Byte(4); break;
                        case Kind.Int8: reply.Byte(0x26); reply.Byte(8); break;
                        case Kind.Bit: reply.Byte(0x68); reply.Byte(1); break;
                        case Kind.DateTime: reply.Byte(0x6F); reply.Byte(8); break;
                        case Kind.Float: reply.Byte(0x6D); reply.Byte(8); break;
                        // Every string column is described as nvarchar(4000) with this collation,
                        // whatever length the table declares.
                        default: reply.Byte(0xE7); reply.UShort(8000); reply.Bytes(Collation); break;
                    }
                    reply.BVarChar(reader.GetName(i));
                }
                foreach (object[] row in rows)
                {
                    reply.Byte(0xD1);
                    for (int i = 0; i < kinds.Length; i++)
                    {
                        WriteValue(reply, kinds[i], row[i]);
                    }
                }
                reply.Done(0xFD, DoneMore | DoneCount, 0xC1, rows.Count);
            }

            private static Kind KindOf(string declared, object sample)
            {
                string type = (declared ?? "").ToUpperInvariant();
                if (type.Contains("BIGINT")) return Kind.Int8;
                if (type.Contains("INT")) return sample is long l && (l > int.MaxValue || l < int.MinValue) ? Kind.Int8 : Kind.Int4;
                if (type.Contains("BIT")) return Kind.Bit;
                if (type.Contains("DATE") || type.Contains("TIME")) return Kind.DateTime;
                if (type.Contains("CHAR") || type.Contains("TEXT")) return Kind.NVarChar;
                if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB")) return Kind.Float;
                // Declared types that match none of the names above, such as DECIMAL or MONEY, are
                // reported as bigint, float or nvarchar by the first non-null value. SQL Server
                // reports the column's own type instead.
                return sample is long ? Kind.Int8 : sample is double ? Kind.Float : Kind.NVarChar;
            }

            private static void WriteValue(TokenWriter reply, Kind kind, object value)
            {
                if (value == DBNull.Value)
                {
                    if (kind == Kind.NVarChar) reply.UShort(0xFFFF); else reply.Byte(0);
                    return;
                }
                switch (kind)
                {
                    case Kind.Int4: reply.Byte(4); reply.Int(Convert.ToInt32(value)); break;
                    case Kind.Int8: reply.Byte(8); reply.Long(Convert.ToInt64(value)); break;
                    case Kind.Bit: reply.Byte(1); reply.Byte(Convert.ToInt64(value) != 0 ? 1 : 0); break;
                    case Kind.Float: reply.Byte(8); reply.Bytes(BitConverter.GetBytes(Convert.ToDouble(value))); break;
                    case Kind.DateTime:
                        DateTime date = value is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDateTime(value);
                        reply.Byte(8);
                        reply.Int((date.Date - new DateTime(1900, 1, 1)).Days);
                        reply.Int((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                        break;
                    default:
                        string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                        reply.UShort(text.Length * 2);
                        reply.Bytes(Encoding.Unicode.GetBytes(text));
                        break;
                }
            }
        }
    }
}
