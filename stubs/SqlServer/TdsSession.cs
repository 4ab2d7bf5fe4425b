// Stand-in for SQL Server: one client connection speaking TDS 7.4, the part that Mono's SqlClient
// uses with Encrypt=false: prelogin (no encryption), login7, SQL batches, RPC sp_executesql,
// transaction-manager requests and attention. Replies carry result sets, row counts and errors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal class TdsSession
    {
        private const int Batch = 1, Rpc = 3, Attention = 6, TransactionManager = 14, Login = 16, PreLogin = 18;
        private const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        // Latin1_General_CI_AS (LCID 0x0409, code page 1252), sent at login and with every string column.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static long lastTransaction;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly Engine engine;
        private SqliteConnection conn;
        private int packetSize = 4096;
        private long transaction;

        public TdsSession(TcpClient client, Engine engine)
        {
            this.client = client;
            this.engine = engine;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                int type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    TdsWriter w = new TdsWriter();
                    switch (type)
                    {
                        case PreLogin: WritePreLogin(w); break;
                        case Login: WriteLogin(new TdsReader(message), w); break;
                        case Batch:
                        case Rpc: Execute(new TdsReader(message), type == Rpc, w); break;
                        case TransactionManager: Transaction(new TdsReader(message), w); break;
                        // Nothing is cancelled here: requests are handled one at a time, so an
                        // attention sent during a batch is read only after that batch's whole
                        // reply has gone out. SQL Server instead stops the running request before
                        // acknowledging.
                        case Attention: w.Done(0xFD, DoneAttention, 0, 0); break;
                        default: w.Error(50000, "TDS packet type " + type + " is not supported."); w.Done(0xFD, DoneError, 0, 0); break;
                    }
                    Send(w.ToArray());
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException))
                    Console.Error.WriteLine(e);
            }
            finally
            {
                if (conn != null)
                    conn.Dispose();
                client.Close();
            }
        }

        /// <summary>Reads the packets of one message up to the one marked end-of-message; null at end of stream.</summary>
        private byte[] ReadMessage(out int type)
        {
            MemoryStream data = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFull(header, 8))
                    return null;
                type = header[0];
                int length = header[2] << 8 | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadFull(body, body.Length))
                    return null;
                data.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return data.ToArray();
            }
        }

        private bool ReadFull(byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) <= 0)
                    return false;
            return true;
        }

        /// <summary>Sends a reply as tabular-result packets no larger than the agreed packet size.</summary>
        private void Send(byte[] data)
        {
            int offset = 0;
            do
            {
                int n = Math.Min(packetSize - 8, data.Length - offset);
                byte[] packet = new byte[n + 8];
                packet[0] = 4;
                packet[1] = (byte)(offset + n == data.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                // Every packet gets packet ID 1 and SPID 0, whereas SQL Server numbers the packets
                // of a reply in turn and sends the session's SPID.
                packet[6] = 1;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
        }

        /// <summary>Prelogin answer: version 11.0, encryption not supported, instance ok, no MARS.</summary>
        private static void WritePreLogin(TdsWriter w)
        {
            byte[][] options = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Byte(i);
                w.Byte(offset >> 8);
                w.Byte(offset);
                w.Byte(options[i].Length >> 8);
                w.Byte(options[i].Length);
                offset += options[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] option in options)
                w.Bytes(option);
        }

        /// <summary>Login7: takes the packet size and database asked for; any user is let in.</summary>
        private void WriteLogin(TdsReader r, TdsWriter w)
        {
            r.Pos = 8;
            // The requested packet size is used unchecked, unlike SQL Server, which keeps it
            // within 512 to 32767 bytes.
            packetSize = r.Int();
            r.Pos = 68;
            int offset = r.UShort(), length = r.UShort();
            r.Pos = offset;
            string database = length > 0 ? r.Chars(length) : "master";
            // Every login opens the same engine connection whatever database was named, and the
            // name is reported back without checking that it exists; SQL Server refuses a login to
            // an unknown database.
            conn = engine.Open();
            w.EnvChange(1, database, "master");
            w.EnvChange(7, Collation, new byte[0]);
            w.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
            w.Token(0xAD, t =>
            {
                t.Byte(1);
                t.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                t.BVarChar("SQL Server stand-in");
                t.Bytes(new byte[] { 11, 0, 0, 0 });
            });
            w.Done(0xFD, 0, 0, 0);
        }

        /// <summary>
        /// A SQL batch, or an RPC of sp_executesql (statement, parameter declarations, then the values).
        /// A parameter sent as "default" (a null SqlParameter value) is not supplied, as on SQL Server.
        /// </summary>
        private void Execute(TdsReader r, bool rpc, TdsWriter w)
        {
            List<Result> results = new List<Result>();
            try
            {
                r.SkipAllHeaders();
                string sql;
                Dictionary<string, object> args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (!rpc)
                    sql = r.Chars((r.Length - r.Pos) / 2);
                else
                {
                    int nameLength = r.UShort();
                    // Only sp_executesql is run, whether named or given by its procedure ID 10;
                    // SQL Server runs any stored procedure.
                    string name = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "") : r.Chars(nameLength);
                    if (name != "sp_executesql")
                        throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
                    r.UShort();
                    List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
                    while (r.Pos < r.Length)
                    {
                        string param = r.Chars(r.Byte());
                        int status = r.Byte();
                        object value = r.Value();
                        if (values.Count >= 2 && (status & 0x02) != 0)
                            throw new SqlError(8178, "The parameterized query '(" + values[1].Value + ")" + values[0].Value
                                + "' expects the parameter '" + param + "', which was not supplied.");
                        values.Add(new KeyValuePair<string, object>(param.StartsWith("@") ? param : "@" + param, value));
                    }
                    sql = (string)values[0].Value;
                    for (int i = 2; i < values.Count; i++)
                        args[values[i].Key] = values[i].Value;
                }
                engine.Execute(conn, sql, args, results.Add);
            }
            catch (SqlError e)
            {
                WriteResults(results, rpc, w);
                w.Error(e.Number, e.Message);
                w.Done(rpc ? 0xFE : 0xFD, DoneError, 0, 0);
                return;
            }
            WriteResults(results, rpc, w);
            if (rpc)
            {
                // The return status is always 0 and no output parameters are sent back, unlike SQL
                // Server, which returns the procedure's actual status and output values.
                w.Byte(0x79);
                w.Int(0);
            }
            w.Done(rpc ? 0xFE : 0xFD, 0, 0, 0);
        }

        private static void WriteResults(List<Result> results, bool rpc, TdsWriter w)
        {
            foreach (Result result in results)
            {
                if (result.Names != null)
                {
                    w.Byte(0x81);
                    w.UShort(result.Names.Length);
                    for (int i = 0; i < result.Names.Length; i++)
                    {
                        // Each column gets user type 0 and only the nullable flag, text columns
                        // are always nvarchar(4000) and numbers intn or floatn. SQL Server
                        // describes each column's declared type, length and flags.
                        w.Int(0);
                        w.UShort(0x01);
                        if (result.Types[i] == ColumnType.NVarChar)
                        {
                            w.Byte(0xE7);
                            w.UShort(8000);
                            w.Bytes(Collation);
                        }
                        else
                        {
                            w.Byte(result.Types[i] == ColumnType.Float ? 0x6D : 0x26);
                            w.Byte(result.Types[i] == ColumnType.Int ? 4 : 8);
                        }
                        w.BVarChar(result.Names[i]);
                    }
                    foreach (object[] row in result.Rows)
                    {
                        w.Byte(0xD1);
                        for (int i = 0; i < row.Length; i++)
                            w.Value(result.Types[i], row[i]);
                    }
                }
                w.Done(rpc ? 0xFF : 0xFD, DoneMore | (result.Command != 0 ? DoneCount : 0), result.Command, result.Count);
            }
        }

        /// <summary>Transaction-manager request: begin, commit or roll back this session's transaction.</summary>
        private void Transaction(TdsReader r, TdsWriter w)
        {
            r.SkipAllHeaders();
            int request = r.UShort();
            string sql = request == 5 ? "begin" : request == 7 ? "commit" : request == 8 ? "rollback" : null;
            try
            {
                if (sql == null)
                    throw new SqlError(50000, "Transaction request " + request + " is not supported.");
                using (SqliteCommand cmd = new SqliteCommand(sql, conn))
                    cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                if (!(e is SqlError || e is SqliteException))
                    throw;
                w.Error(e is SqlError ? ((SqlError)e).Number : 3902, e.Message.Replace("\r", "").Replace('\n', ' '));
                w.Done(0xFD, DoneError, 0, 0);
                return;
            }
            byte[] descriptor = BitConverter.GetBytes(transaction);
            if (request == 5)
            {
                transaction = System.Threading.Interlocked.Increment(ref lastTransaction);
                w.EnvChange(8, BitConverter.GetBytes(transaction), new byte[0]);
            }
            else
            {
                w.EnvChange(request == 7 ? 9 : 10, new byte[0], descriptor);
                transaction = 0;
            }
            w.Done(0xFD, 0, 0, 0);
        }
    }

    /// <summary>Reads the little-endian fields of a client message.</summary>
    internal class TdsReader
    {
        private readonly byte[] b;
        public int Pos;

        public TdsReader(byte[] b)
        {
            this.b = b;
        }

        public int Length { get { return b.Length; } }
        public int Byte() { return b[Pos++]; }
        public int UShort() { Pos += 2; return b[Pos - 2] | b[Pos - 1] << 8; }
        public int Int() { Pos += 4; return BitConverter.ToInt32(b, Pos - 4); }
        public long Long() { Pos += 8; return BitConverter.ToInt64(b, Pos - 8); }
        public string Chars(int n) { return Encoding.Unicode.GetString(Bytes(2 * n)); }
        public void SkipAllHeaders() { Pos += BitConverter.ToInt32(b, Pos); }

        public byte[] Bytes(int n)
        {
            byte[] r = new byte[n];
            Buffer.BlockCopy(b, Pos, r, 0, n);
            Pos += n;
            return r;
        }

        /// <summary>A parameter's TYPE_INFO and value: int, float, bit, (n)(var)char, (var)binary; DBNull for NULL.</summary>
        public object Value()
        {
            int type = Byte();
            switch (type)
            {
                case 0x26:
                case 0x68:
                case 0x6D:
                    Byte();
                    switch (Byte())
                    {
                        case 0: return DBNull.Value;
                        case 1: return (long)Byte();
                        case 2: return (long)(short)UShort();
                        case 4: return type == 0x6D ? (object)(double)BitConverter.ToSingle(Bytes(4), 0) : (long)Int();
                        default: return type == 0x6D ? (object)BitConverter.ToDouble(Bytes(8), 0) : Long();
                    }
                case 0xE7:
                case 0xEF:
                case 0xA7:
                case 0xAF:
                case 0xA5:
                case 0xAD:
                    int max = UShort();
                    if (type != 0xA5 && type != 0xAD)
                        Bytes(5);
                    byte[] data;
                    if (max == 0xFFFF)
                    {
                        // PLP: total length (all ones for NULL), then chunks up to a zero length.
                        MemoryStream chunks = new MemoryStream();
                        if (Long() == -1)
                            return DBNull.Value;
                        for (int n; (n = Int()) != 0;)
                            chunks.Write(Bytes(n), 0, n);
                        data = chunks.ToArray();
                    }
                    else
                    {
                        int n = UShort();
                        if (n == 0xFFFF)
                            return DBNull.Value;
                        data = Bytes(n);
                    }
                    if (type == 0xA5 || type == 0xAD)
                        return data;
                    return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(data);
                default:
                    // Other parameter types, such as datetime, decimal or uniqueidentifier, are
                    // refused here, though SQL Server accepts them.
                    throw new SqlError(50000, "Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }
    }

    /// <summary>Writes the little-endian fields and tokens of a reply.</summary>
    internal class TdsWriter
    {
        private readonly MemoryStream ms = new MemoryStream();

        public byte[] ToArray() { return ms.ToArray(); }
        public void Byte(int v) { ms.WriteByte((byte)v); }
        public void Bytes(byte[] v) { ms.Write(v, 0, v.Length); }
        public void UShort(int v) { Byte(v); Byte(v >> 8); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void Long(long v) { Bytes(BitConverter.GetBytes(v)); }
        public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        /// <summary>A token whose body is prefixed with its length.</summary>
        public void Token(int token, Action<TdsWriter> body)
        {
            TdsWriter t = new TdsWriter();
            body(t);
            byte[] bytes = t.ToArray();
            Byte(token);
            UShort(bytes.Length);
            Bytes(bytes);
        }

        public void EnvChange(int type, string value, string old)
        {
            Token(0xE3, t => { t.Byte(type); t.BVarChar(value); t.BVarChar(old); });
        }

        public void EnvChange(int type, byte[] value, byte[] old)
        {
            Token(0xE3, t => { t.Byte(type); t.Byte(value.Length); t.Bytes(value); t.Byte(old.Length); t.Bytes(old); });
        }

        public void Error(int number, string message)
        {
            Token(0xAA, t =>
            {
                t.Int(number);
                t.Byte(1);
                t.Byte(16);
                t.UsVarChar(message);
                t.BVarChar("127.0.0.1");
                t.BVarChar("");
                t.Int(1);
            });
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF) with status, command and row count.</summary>
        public void Done(int token, int status, int command, long count)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Long(count);
        }

        public void Value(ColumnType type, object v)
        {
            if (type == ColumnType.NVarChar)
            {
                if (v == DBNull.Value)
                {
                    UShort(0xFFFF);
                    return;
                }
                byte[] bytes = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                UShort(bytes.Length);
                Bytes(bytes);
            }
            else if (v == DBNull.Value)
                Byte(0);
            else if (type == ColumnType.Float)
            {
                Byte(8);
                Bytes(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture)));
            }
            else if (type == ColumnType.Int)
            {
                Byte(4);
                Int(Convert.ToInt32(v, CultureInfo.InvariantCulture));
            }
            else
            {
                Byte(8);
                Long(Convert.ToInt64(v, CultureInfo.InvariantCulture));
            }
        }
    }
}
