// Stand-in for SQL Server: not a database server of its own, but a small TDS listener that speaks
// enough of the protocol for System.Data.SqlClient (prelogin without encryption, login, SQL
// batches, sp_executesql with parameters, transactions, errors) and runs every statement on one
// SQLite database file, turning the T-SQL that DataService sends into SQLite's dialect.
// Usage: dotnet run --project stubs/SqlServer -- PORT DBFILE [FILE.sql ...]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace StandIn.SqlServer
{
    public class TdsServer
    {
        static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly SqliteConnection db;
        readonly object dbLock = new object();
        SqliteTransaction tx;
        object txOwner;
        long txId;
        TcpListener listener;

        public int Port { get; private set; }

        public TdsServer(string dbFile)
        {
            db = new SqliteConnection("Data Source=" + dbFile);
            db.Open();
        }

        static void Main(string[] args)
        {
            TdsServer server = new TdsServer(args[1]);
            foreach (string file in args.Skip(2)) server.RunFile(file);
            server.Start(int.Parse(args[0]));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, database {1}", server.Port, args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Runs a .sql file (the schema, sample rows) on the database.</summary>
        public void RunFile(string path)
        {
            lock (dbLock) Run(File.ReadAllText(path), new Dictionary<string, object>(), null, 0xFD);
        }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        void Serve(TcpClient client)
        {
            object session = new object();
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(stream, out type);
                        if (message == null) break;
                        byte[] reply = Handle(type, message, session);
                        if (reply != null) WriteMessage(stream, reply);
                    }
                }
            }
            catch (Exception) { } // a broken or unreadable request ends the connection
            finally
            {
                lock (dbLock)
                {
                    // Unlike SQL Server, where each connection has its own transaction, tx and
                    // txOwner are single fields shared by every connection. While one connection
                    // has a transaction open, statements from all connections run inside it,
                    // because Command always attaches tx.
                    if (tx != null && txOwner == session) { tx.Rollback(); tx = null; }
                }
            }
        }

        static byte[] ReadMessage(Stream s, out byte type)
        {
            MemoryStream ms = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFull(s, header, 8)) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadFull(s, body, body.Length)) return null;
                ms.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return ms.ToArray();
            }
        }

        static bool ReadFull(Stream s, byte[] buf, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = s.Read(buf, read, count - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        static void WriteMessage(Stream s, byte[] data)
        {
            int offset = 0;
            byte packetID = 1;
            do
            {
                int size = Math.Min(4096 - 8, data.Length - offset);
                bool last = offset + size == data.Length;
                byte[] packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)((size + 8) & 0xFF);
                packet[6] = packetID++;
                Buffer.BlockCopy(data, offset, packet, 8, size);
                s.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < data.Length);
        }

        byte[] Handle(byte type, byte[] msg, object session)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms, Encoding.Unicode);
            switch (type)
            {
                case 0x12: // PRELOGIN
                    w.Write(new byte[] {
                        0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
                        11, 0, 0x0C, 0x38, 0, 0, 0x02, 0x00, 0x00 });
                    break;
                case 0x10: // LOGIN7
                    // Unlike SQL Server, the login is accepted without checking the user or
                    // password. The database is always reported as shfw_data, whatever database
                    // the client asked for.
                    EnvChange(w, 1, VarChar("shfw_data"), VarChar("master"));
                    EnvChange(w, 7, new byte[] { 5 }.Concat(collation).ToArray(), new byte[] { 0 });
                    EnvChange(w, 4, VarChar("4096"), VarChar("4096"));
                    byte[] prog = VarChar("SqlServer stand-in");
                    w.Write((byte)0xAD);
                    w.Write((ushort)(1 + 4 + prog.Length + 4));
                    w.Write((byte)1);
                    w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                    w.Write(prog);
                    w.Write(new byte[] { 11, 0, 0, 0 });
                    Done(w, 0xFD, 0, 0, 0);
                    break;
                case 0x01: // SQL batch
                    {
                        int skip = BitConverter.ToInt32(msg, 0);
                        string sql = Encoding.Unicode.GetString(msg, skip, msg.Length - skip);
                        lock (dbLock) Run(sql, new Dictionary<string, object>(), w, 0xFD);
                        Done(w, 0xFD, 0, 0, 0);
                    }
                    break;
                case 0x03: // RPC: sp_executesql
                    {
                        BinaryReader r = new BinaryReader(new MemoryStream(msg), Encoding.Unicode);
                        r.ReadBytes(BitConverter.ToInt32(msg, 0));
                        ushort nameLength = r.ReadUInt16();
                        if (nameLength == 0xFFFF) r.ReadUInt16(); else r.ReadBytes(nameLength * 2);
                        r.ReadUInt16();
                        List<KeyValuePair<string, object>> parms = new List<KeyValuePair<string, object>>();
                        while (r.BaseStream.Position < r.BaseStream.Length)
                        {
                            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                            r.ReadByte();
                            parms.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
                        }
                        Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        foreach (var p in parms.Skip(2)) values[p.Key] = p.Value;
                        bool ok;
                        // Unlike SQL Server, which runs the named procedure, this ignores the
                        // procedure name. It always treats the first parameter as statement text,
                        // skips the second (the declarations) and binds the rest by name. The
                        // return status written after the call is always 0.
                        lock (dbLock) ok = Run((string)parms[0].Value, values, w, 0xFF);
                        w.Write((byte)0x79);
                        w.Write(0);
                        Done(w, 0xFE, (ushort)(ok ? 0 : 0x02), 0, 0);
                    }
                    break;
                case 0x0E: // transaction manager
                    {
                        int skip = BitConverter.ToInt32(msg, 0);
                        ushort request = BitConverter.ToUInt16(msg, skip);
                        lock (dbLock)
                        {
                            try
                            {
                                byte[] id = BitConverter.GetBytes(txId);
                                if (request == 5)
                                {
                                    tx = db.BeginTransaction();
                                    txOwner = session;
                                    id = BitConverter.GetBytes(++txId);
                                    EnvChange(w, 8, new byte[] { 8 }.Concat(id).ToArray(), new byte[] { 0 });
                                }
                                else
                                {
                                    if (request == 7) tx.Commit(); else tx.Rollback();
                                    tx = null;
                                    EnvChange(w, (byte)(request == 7 ? 9 : 10), new byte[] { 0 }, new byte[] { 8 }.Concat(id).ToArray());
                                }
                                Done(w, 0xFD, 0, 0, 0);
                            }
                            catch (Exception ex)
                            {
                                Error(w, ex.Message);
                                Done(w, 0xFD, 0x02, 0, 0);
                            }
                        }
                    }
                    break;
                case 0x06: // attention
                    // SQL Server cancels the running batch on attention. Here statements have
                    // already finished when attention is read, so it only sends the acknowledging
                    // DONE.
                    Done(w, 0xFD, 0x20, 0, 0);
                    break;
                default:
                    return null;
            }
            w.Flush();
            return ms.ToArray();
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                    {
                        r.ReadByte();
                        byte len = r.ReadByte();
                        if (len == 0) return null;
                        byte[] b = r.ReadBytes(len);
                        return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b, 0) : len == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                    }
                case 0x6F: // DATETIMN
                    {
                        r.ReadByte();
                        if (r.ReadByte() == 0) return null;
                        DateTime day = new DateTime(1900, 1, 1).AddDays(r.ReadInt32());
                        // Unlike SQL Server, which keeps the datetime value, this passes it on as
                        // text in whole seconds, so the fractional part is dropped.
                        return day.AddMilliseconds(r.ReadUInt32() * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss");
                    }
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                    {
                        ushort max = r.ReadUInt16();
                        r.ReadBytes(5);
                        if (max != 0xFFFF)
                        {
                            ushort len = r.ReadUInt16();
                            return len == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(len));
                        }
                        ulong total = r.ReadUInt64();
                        if (total == ulong.MaxValue) return null;
                        MemoryStream text = new MemoryStream();
                        for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32()) text.Write(r.ReadBytes((int)chunk));
                        return Encoding.Unicode.GetString(text.ToArray());
                    }
                default:
                    // Only int, datetime and nvarchar or nchar parameters are read here, unlike
                    // SQL Server, which takes every type. Any other type throws, and Serve then
                    // closes the connection.
                    throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
            }
        }

        /// <summary>Runs the statements of a batch, writing their results; false after a failed one.</summary>
        bool Run(string sql, Dictionary<string, object> parms, BinaryWriter w, byte doneToken)
        {
            foreach (string statement in Split(Translate(sql)))
            {
                try
                {
                    RunStatement(statement, parms, w, doneToken);
                }
                catch (Exception ex) when (w != null)
                {
                    Error(w, ex.Message);
                    Done(w, doneToken, 0x03, 0, 0);
                    return false;
                }
            }
            return true;
        }

        void RunStatement(string statement, Dictionary<string, object> parms, BinaryWriter w, byte doneToken)
        {
            Match m = Regex.Match(statement, @"^\s*IF\s+(NOT\s+)?EXISTS\s*\(", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                int open = m.Index + m.Length;
                int close = FindTopLevel(statement, open, (s, i) => s[i] == ')');
                string rest = statement.Substring(close + 1);
                int at = FindTopLevel(rest, 0, (s, i) => (i == 0 || !char.IsLetterOrDigit(s[i - 1])) && string.Compare(s, i, "ELSE", 0, 4, true) == 0 && (i + 4 == s.Length || !char.IsLetterOrDigit(s[i + 4])));
                bool exists;
                using (SqliteCommand test = Command(statement.Substring(open, close - open), parms))
                using (SqliteDataReader reader = test.ExecuteReader()) exists = reader.Read();
                if (m.Groups[1].Success) exists = !exists;
                string chosen = exists ? (at < 0 ? rest : rest.Substring(0, at)) : (at < 0 ? "" : rest.Substring(at + 4));
                if (chosen.Trim().Length > 0) RunStatement(chosen, parms, w, doneToken);
                return;
            }

            using (SqliteCommand cmd = Command(statement, parms))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                if (reader.FieldCount == 0)
                {
                    string verb = statement.TrimStart().Split(' ', '\r', '\n', '\t')[0].ToUpperInvariant();
                    ushort command = (ushort)(verb == "INSERT" ? 0xC3 : verb == "UPDATE" ? 0xC5 : verb == "DELETE" ? 0xC4 : 0);
                    if (w != null) Done(w, doneToken, (ushort)(command == 0 ? 0x01 : 0x11), command, command == 0 ? 0 : reader.RecordsAffected);
                    return;
                }
                List<object[]> rows = new List<object[]>();
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                if (w != null) Result(w, Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(), rows, doneToken);
            }
        }

        SqliteCommand Command(string sql, Dictionary<string, object> parms)
        {
            SqliteCommand cmd = db.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = tx;
            foreach (var p in parms)
            {
                if (Regex.IsMatch(sql, Regex.Escape(p.Key) + @"(?![\w])")) cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            }
            return cmd;
        }

        static void Result(BinaryWriter w, string[] names, List<object[]> rows, byte doneToken)
        {
            // 0: bigint, 1: float, 2: nvarchar, chosen from the column's values
            int[] kinds = new int[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                var values = rows.Select(row => row[i]).Where(v => v != DBNull.Value).ToList();
                // Unlike SQL Server, which reports each column's declared type, the type is
                // inferred from the returned values. Whole numbers come back as bigint, numbers
                // with a fraction as float, and anything else, including an all-NULL column, as
                // nvarchar.
                kinds[i] = values.Count == 0 ? 2 : values.All(v => v is long) ? 0 : values.All(v => v is long || v is double) ? 1 : 2;
            }
            w.Write((byte)0x81);
            w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                if (kinds[i] == 0) w.Write(new byte[] { 0x26, 8 });
                else if (kinds[i] == 1) w.Write(new byte[] { 0x6D, 8 });
                else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(collation); }
                w.Write(VarChar(names[i]));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < names.Length; i++)
                {
                    object v = row[i];
                    if (kinds[i] < 2)
                    {
                        if (v == DBNull.Value) { w.Write((byte)0); continue; }
                        w.Write((byte)8);
                        if (kinds[i] == 0) w.Write((long)v); else w.Write(Convert.ToDouble(v));
                    }
                    else if (v == DBNull.Value) w.Write((ushort)0xFFFF);
                    else
                    {
                        string s = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                        // Unlike SQL Server, which returns the full value, text longer than 4000
                        // characters is cut off.
                        if (s.Length > 4000) s = s.Substring(0, 4000);
                        w.Write((ushort)(s.Length * 2));
                        w.Write(Encoding.Unicode.GetBytes(s));
                    }
                }
            }
            Done(w, doneToken, 0x11, 0xC1, rows.Count);
        }

        /// <summary>T-SQL that SQLite does not take, turned into what it takes; quoted text is left alone.</summary>
        public static string Translate(string sql)
        {
            string[] parts = sql.Split('\'');
            for (int i = 0; i < parts.Length; i += 2)
            {
                string s = parts[i];
                s = Regex.Replace(s, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"\bGETDATE\s*\(\s*\)", "(datetime('now','localtime'))", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"\bDATEADD\s*\(\s*HOUR\s*,\s*(-?\d+)\s*,\s*([^(),]+?)\s*\)", "datetime($2,'$1 hours')", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"@@IDENTITY", "last_insert_rowid()", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"\bDELETE\s+(?!FROM\b)", "DELETE FROM ", RegexOptions.IgnoreCase);
                parts[i] = s;
            }
            return string.Join("'", parts);
        }

        /// <summary>Statements joined by ';', split outside quoted text.</summary>
        static List<string> Split(string sql)
        {
            List<string> list = new List<string>();
            int start = 0;
            while (start < sql.Length)
            {
                int end = FindTopLevel(sql, start, (s, i) => s[i] == ';', false);
                if (end < 0) end = sql.Length;
                string statement = sql.Substring(start, end - start);
                if (Regex.Replace(statement, @"--[^\n]*", "").Trim().Length > 0) list.Add(statement);
                start = end + 1;
            }
            return list;
        }

        /// <summary>The first place from start, outside quotes (and parentheses), that is accepted.</summary>
        static int FindTopLevel(string s, int start, Func<string, int, bool> accept, bool parens = true)
        {
            int depth = 0;
            bool quoted = false;
            for (int i = start; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\'') { quoted = !quoted; continue; }
                if (quoted) continue;
                if (depth == 0 && accept(s, i)) return i;
                if (!parens) continue;
                if (c == '(') depth++;
                else if (c == ')') depth--;
            }
            return -1;
        }

        static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        static void Error(BinaryWriter w, string message)
        {
            byte[] server = VarChar("standin");
            byte[] text = Encoding.Unicode.GetBytes(message);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(text);
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
        }

        static byte[] VarChar(string s)
        {
            return new byte[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
        }
    }
}
