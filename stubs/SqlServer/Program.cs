// SQL Server stand-in. SQL Server can't be had on these machines and no served package speaks it, so this plain
// replacement takes its place for the application: a console program on a loopback port that speaks the part of
// TDS 7.4 (MS-TDS) that System.Data.SqlClient and EF6 use - PRELOGIN, LOGIN7, SQLBatch, RPC (sp_executesql and
// procedures by name, with table-valued parameters), TransMgrReq and errors - and hands the SQL on to SQLite through
// Microsoft.Data.Sqlite. At each start it loads the project's T-SQL script into a fresh in-memory database.
// Usage: SqlServer <port> <path of database.sql>
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var database = new Database(File.ReadAllText(args[1]));
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client, database).Run()) { IsBackground = true }.Start();
}

enum Kind { Int4, Int8, Bit, DateTime, NVarChar }

class ResultSet
{
    public List<string> Names = new();
    public List<Kind> Kinds = new();
    public List<object[]> Rows = new();
    public int Affected;
    public bool IsRows => Names.Count > 0;
}

class Procedure
{
    public string Body;
    public List<(string Name, string Type, object Default, bool Table)> Parameters = new();
}

// The database: T-SQL is rewritten into SQLite's dialect where the two differ, then run statement by statement.
class Database
{
    readonly SqliteConnection connection = new("Data Source=:memory:");
    readonly Dictionary<string, Procedure> procedures = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<(string Name, string Type)>> tableTypes = new(StringComparer.OrdinalIgnoreCase);

    public Database(string script)
    {
        connection.Open();
        foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            var text = batch.Trim();
            var type = Regex.Match(text, @"^create\s+type\s+([\w\.\[\]]+)\s+as\s+table\s*\((.*)\)\s*;?$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var proc = Regex.Match(text, @"^create\s+proc(?:edure)?\s+([\w\.\[\]]+)(.*?)\bas\s+begin\b(.*)\bend\s*;?$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (type.Success)
                tableTypes[Name(type.Groups[1].Value)] = SplitTopLevel(type.Groups[2].Value, ',')
                    .Select(c => c.Trim().Split(' ', 2)).Select(c => (c[0], c[1])).ToList();
            else if (proc.Success)
                procedures[Name(proc.Groups[1].Value)] = ParseProcedure(proc.Groups[2].Value, proc.Groups[3].Value);
            else if (text.Length > 0)
                Run(text, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }
    }

    public static string Name(string name) => Regex.Replace(name.Replace("[", "").Replace("]", "").Trim(), @"^dbo\.", "", RegexOptions.IgnoreCase);

    Procedure ParseProcedure(string parameters, string body)
    {
        var procedure = new Procedure { Body = body };
        foreach (Match m in Regex.Matches(parameters, @"@(\w+)\s+([\w\.\[\]]+(?:\s*\([^)]*\))?)(?:\s*=\s*('(?:[^']|'')*'|[-\w\.]+))?(\s+readonly)?", RegexOptions.IgnoreCase))
        {
            var literal = m.Groups[3].Success ? m.Groups[3].Value : "null";
            object value = literal.StartsWith("'") ? literal[1..^1].Replace("''", "'")
                : literal.Equals("null", StringComparison.OrdinalIgnoreCase) ? null
                : long.TryParse(literal, out var n) ? n : double.Parse(literal, CultureInfo.InvariantCulture);
            procedure.Parameters.Add((m.Groups[1].Value, Name(m.Groups[2].Value), value, tableTypes.ContainsKey(Name(m.Groups[2].Value))));
        }
        return procedure;
    }

    public List<ResultSet> Call(string name, Dictionary<string, object> given, Dictionary<string, List<object[]>> tables)
    {
        // One lock over a single SQLite connection serialises all sessions, so unlike SQL Server,
        // queries from different connections never run at the same time.
        lock (this)
        {
            if (!procedures.TryGetValue(Name(name), out var procedure))
                throw new Exception($"Could not find stored procedure '{name}'.");
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var body = procedure.Body;
            var created = new List<string>();
            try
            {
                foreach (var p in procedure.Parameters)
                {
                    if (!p.Table)
                    {
                        values[p.Name] = given.TryGetValue(p.Name, out var v) ? v : p.Default;
                        continue;
                    }
                    var columns = tableTypes[p.Type];
                    var table = "tvp_" + p.Name;
                    Run($"create temp table {table} ({string.Join(",", columns.Select(c => c.Name + " " + c.Type))})", values);
                    created.Add(table);
                    foreach (var row in tables.TryGetValue(p.Name, out var rows) ? rows : new List<object[]>())
                    {
                        var cells = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < columns.Count; i++)
                            cells["c" + i] = i < row.Length ? row[i] : null;
                        Run($"insert into {table} values ({string.Join(",", columns.Select((c, i) => "@c" + i))})", cells);
                    }
                    body = Regex.Replace(body, "@" + p.Name + @"\b", table, RegexOptions.IgnoreCase);
                }
                return Run(body, values);
            }
            finally
            {
                foreach (var table in created)
                    Run("drop table " + table, values);
            }
        }
    }

    public List<ResultSet> Execute(string sql, Dictionary<string, object> values)
    {
        lock (this)
            return Run(sql, values);
    }

    List<ResultSet> Run(string sql, Dictionary<string, object> values)
    {
        var results = new List<ResultSet>();
        foreach (var statement in SplitStatements(Rewrite(sql)))
        {
            var text = statement.Trim();
            // set, begin tran, commit and rollback statements are skipped, so each change is kept
            // at once and a rollback undoes nothing, unlike SQL Server.
            if (text.Length == 0 || Regex.IsMatch(text, @"^(set\s|begin\s+tran|commit|rollback)", RegexOptions.IgnoreCase))
                continue;
            using var command = connection.CreateCommand();
            command.CommandText = text;
            foreach (Match m in Regex.Matches(Regex.Replace(text, "'(?:[^']|'')*'", "''"), @"@\w+"))
                if (!command.Parameters.Contains(m.Value))
                    command.Parameters.AddWithValue(m.Value, values.TryGetValue(m.Value[1..], out var v) && v != null ? v : DBNull.Value);
            using var reader = command.ExecuteReader();
            var result = new ResultSet();
            if (reader.FieldCount > 0)
            {
                var declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToList();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                        row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    result.Rows.Add(row);
                }
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    result.Names.Add(reader.GetName(i));
                    result.Kinds.Add(KindOf(declared[i], result.Rows.Select(r => r[i]).Where(v => v != null).ToList()));
                }
            }
            else
                result.Affected = Math.Max(reader.RecordsAffected, 0);
            results.Add(result);
        }
        return results;
    }

    // A column's type comes from its declared type, or for an expression from its values.
    static Kind KindOf(string declared, List<object> values)
    {
        var d = declared.ToLowerInvariant();
        if (declared is "INTEGER" or "REAL" or "TEXT" or "BLOB")
        {
            if (values.Count == 0 || values.Any(v => v is not long)) return Kind.NVarChar;
            return values.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? Kind.Int4 : Kind.Int8;
        }
        if (d.Contains("bit")) return Kind.Bit;
        if (d.Contains("bigint")) return Kind.Int8;
        if (d.Contains("int")) return Kind.Int4;
        if (d.Contains("date")) return Kind.DateTime;
        // Everything else, such as decimal, float or varchar columns, goes out as NVarChar text,
        // unlike SQL Server, which sends each column's own type.
        return Kind.NVarChar;
    }

    // Rewrites the T-SQL spellings that the project's SQL uses into SQLite's.
    public static string Rewrite(string sql)
    {
        sql = Regex.Replace(sql, @"\[?dbo\]?\.", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bint\s+identity(\s*\(\s*\d+\s*,\s*\d+\s*\))?\s+primary\s+key", "integer primary key autoincrement", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bdefault\s+getdate\(\)", "default (datetime('now','localtime'))", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bgetdate\(\)", "datetime('now','localtime')", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bscope_identity\(\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
        // EngineEdition becomes a fixed number, unlike SQL Server, which reports the edition it
        // runs.
        sql = Regex.Replace(sql, @"\bserverproperty\s*\(\s*'EngineEdition'\s*\)", "3", RegexOptions.IgnoreCase);
        // A third argument, charindex's start position, is dropped and the search always begins at
        // the first character, unlike SQL Server.
        sql = RewriteCall(sql, "charindex", a => $"instr({a[1]}, {a[0]})");
        // The datepart argument is ignored and the result is always whole days between the two
        // dates, unlike SQL Server's datediff, which counts the unit named; datediff(hour, ...)
        // within one day gives 0 here.
        sql = RewriteCall(sql, "datediff", a => $"cast(julianday(date({a[2]})) - julianday(date({a[1]})) as int)");
        // Style 106 is imitated; any other style takes the first ten characters of the value,
        // unlike SQL Server, which formats by the style given.
        return RewriteCall(sql, "convert", a =>
            a.Length < 3 ? $"cast({a[1]} as {a[0]})"
            : a[2].Trim() == "106" ? $"(strftime('%d',{a[1]})||' '||substr('JanFebMarAprMayJunJulAugSepOctNovDec',strftime('%m',{a[1]})*3-2,3)||' '||strftime('%Y',{a[1]}))"
            : $"substr({a[1]},1,10)");
    }

    static string RewriteCall(string sql, string function, Func<string[], string> replace)
    {
        var pattern = new Regex(@"\b" + function + @"\s*\(", RegexOptions.IgnoreCase);
        for (var m = pattern.Match(sql); m.Success; m = pattern.Match(sql))
        {
            int depth = 1, i = m.Index + m.Length;
            for (; depth > 0; i++)
                depth += sql[i] == '(' ? 1 : sql[i] == ')' ? -1 : 0;
            var inner = RewriteCall(sql[(m.Index + m.Length)..(i - 1)], function, replace);
            sql = sql[..m.Index] + replace(SplitTopLevel(inner, ',').ToArray()) + sql[i..];
        }
        return sql;
    }

    // Splits on a separator outside quotes and parentheses.
    static List<string> SplitTopLevel(string text, char separator)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\'') quoted = !quoted;
            else if (!quoted && c == '(') depth++;
            else if (!quoted && c == ')') depth--;
            else if (!quoted && depth == 0 && c == separator)
            {
                parts.Add(text[start..i]);
                start = i + 1;
            }
        }
        parts.Add(text[start..]);
        return parts;
    }

    // The text with quoted and parenthesised parts blanked out.
    static string Mask(string text)
    {
        var masked = text.ToCharArray();
        int depth = 0;
        bool quoted = false;
        for (int i = 0; i < masked.Length; i++)
        {
            if (masked[i] == '\'') quoted = !quoted;
            else if (!quoted && masked[i] == '(') depth++;
            else if (!quoted && masked[i] == ')') depth--;
            if (quoted || depth > 0) masked[i] = 'x';
        }
        return new string(masked);
    }

    // Statements end at ';', or where an update, insert or delete starts a new one (T-SQL needs no ';').
    static List<string> SplitStatements(string sql)
    {
        var statements = new List<string>();
        foreach (var part in SplitTopLevel(sql, ';'))
        {
            var masked = Mask(part);
            int start = 0;
            foreach (Match m in Regex.Matches(masked, @"(?<=\s)(update|insert|delete)\b", RegexOptions.IgnoreCase))
            {
                if (part[start..m.Index].Trim().Length == 0) continue;
                statements.Add(part[start..m.Index]);
                start = m.Index;
            }
            statements.Add(part[start..]);
        }
        return statements;
    }
}

// One client connection: reads TDS messages and answers them.
class Session
{
    const int PacketSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly Database database;

    public Session(TcpClient client, Database database)
    {
        this.client = client;
        stream = client.GetStream();
        this.database = database;
    }

    public void Run()
    {
        try
        {
            while (Read(out var type, out var payload))
            {
                var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                switch (type)
                {
                    case 0x12: PreLogin(w); break;
                    case 0x10: Login(w); break;
                    case 0x01: Answer(w, true, () => database.Execute(Encoding.Unicode.GetString(payload, SkipHeaders(payload), payload.Length - SkipHeaders(payload)), new(StringComparer.OrdinalIgnoreCase))); break;
                    case 0x03: Rpc(w, payload); break;
                    case 0x0E: Transaction(w, payload); break;
                    case 0x06: Done(w, 0xFD, 0x20, 0, 0); break;
                    default: continue;
                }
                Send(((MemoryStream)w.BaseStream).ToArray());
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally { client.Close(); }
    }

    bool Read(out byte type, out byte[] payload)
    {
        var message = new MemoryStream();
        type = 0;
        var header = new byte[8];
        while (true)
        {
            if (!ReadExactly(header)) { payload = null; return false; }
            type = header[0];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(body)) { payload = null; return false; }
            message.Write(body);
            if ((header[1] & 0x01) != 0) break;
        }
        payload = message.ToArray();
        return true;
    }

    bool ReadExactly(byte[] buffer)
    {
        for (int n = 0, read; n < buffer.Length; n += read)
            if ((read = stream.Read(buffer, n, buffer.Length - n)) == 0) return false;
        return true;
    }

    void Send(byte[] message)
    {
        byte id = 1;
        for (int offset = 0; offset < message.Length || offset == 0; id++)
        {
            var length = Math.Min(PacketSize - 8, message.Length - offset);
            var last = offset + length >= message.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0 });
            stream.Write(message, offset, length);
            offset += length;
            if (last) break;
        }
    }

    static int SkipHeaders(byte[] p) => p.Length >= 4 ? BitConverter.ToInt32(p, 0) : 0;

    void PreLogin(BinaryWriter w)
    {
        // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then their data.
        byte[][] data = { new byte[] { 14, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int offset = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++)
        {
            w.Write((byte)i);
            w.Write(new[] { (byte)(offset >> 8), (byte)offset, (byte)0, (byte)data[i].Length });
            offset += data[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var d in data) w.Write(d);
    }

    /// <summary>
    /// The LOGIN7 payload is never read: any login and password is accepted and the database is
    /// always reported as bralenia, unlike SQL Server, which checks the login and opens the
    /// requested database.
    /// </summary>
    void Login(BinaryWriter w)
    {
        EnvChange(w, 1, BVarChar("bralenia"), BVarChar("master"));
        EnvChange(w, 7, BVarByte(Collation), BVarByte(Array.Empty<byte>()));
        var ack = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        ack.Write((byte)1);
        ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        ack.Write(BVarChar("Microsoft SQL Server"));
        ack.Write(new byte[] { 14, 0, 0x03, 0xE8 });
        Token(w, 0xAD, ((MemoryStream)ack.BaseStream).ToArray());
        EnvChange(w, 4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
        Done(w, 0xFD, 0, 0, 0);
    }

    /// <summary>
    /// No transaction is opened: begin, commit and rollback requests only get a fixed descriptor in
    /// reply, and changes made in between stay, unlike SQL Server.
    /// </summary>
    void Transaction(BinaryWriter w, byte[] p)
    {
        var request = BitConverter.ToUInt16(p, SkipHeaders(p));
        var descriptor = BVarByte(BitConverter.GetBytes(1L));
        if (request == 5) EnvChange(w, 8, descriptor, BVarByte(Array.Empty<byte>()));
        else if (request == 7 || request == 8) EnvChange(w, (byte)(request == 7 ? 9 : 10), BVarByte(Array.Empty<byte>()), descriptor);
        Done(w, 0xFD, 0, 0, 0);
    }

    void Rpc(BinaryWriter w, byte[] p)
    {
        int pos = SkipHeaders(p);
        var nameLength = BitConverter.ToUInt16(p, pos);
        pos += 2;
        string name;
        if (nameLength == 0xFFFF)
        {
            // Only procedure id 10, sp_executesql, is known; any other id becomes a name like #11
            // that Call rejects as not found, unlike SQL Server.
            name = BitConverter.ToUInt16(p, pos) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(p, pos);
            pos += 2;
        }
        else
        {
            name = Encoding.Unicode.GetString(p, pos, nameLength * 2);
            pos += nameLength * 2;
        }
        pos += 2;
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var tables = new Dictionary<string, List<object[]>>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<object>();
        while (pos < p.Length && p[pos] != 0x80 && p[pos] != 0xFF && p[pos] != 0xFE)
        {
            var parameter = Encoding.Unicode.GetString(p, pos + 1, p[pos] * 2).TrimStart('@');
            pos += 1 + p[pos] * 2 + 1;
            if (p[pos] == 0xF3)
            {
                tables[parameter] = ReadTable(p, ref pos);
                ordered.Add(null);
                continue;
            }
            var value = ReadValue(p, ref pos, ReadType(p, ref pos));
            values[parameter] = value;
            ordered.Add(value);
        }
        if (name == "sp_executesql")
            Answer(w, false, () => database.Execute((string)ordered[0], values));
        else
            Answer(w, false, () => database.Call(name, values, tables));
    }

    void Answer(BinaryWriter w, bool batch, Func<List<ResultSet>> run)
    {
        List<ResultSet> results;
        try
        {
            results = run();
        }
        catch (Exception e)
        {
            var error = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            // Every failure is sent as error 50000 with state 1 and severity 16 and carries
            // SQLite's message, unlike SQL Server, which reports each error's own number and
            // severity.
            error.Write(50000);
            error.Write((byte)1);
            error.Write((byte)16);
            error.Write((ushort)e.Message.Length);
            error.Write(Encoding.Unicode.GetBytes(e.Message));
            error.Write(BVarChar("standin"));
            error.Write(BVarChar(""));
            error.Write(1);
            Token(w, 0xAA, ((MemoryStream)error.BaseStream).ToArray());
            Done(w, (byte)(batch ? 0xFD : 0xFE), 0x02, 0, 0);
            return;
        }
        for (int i = 0; i < results.Count; i++)
        {
            var r = results[i];
            if (r.IsRows) WriteRows(w, r);
            var more = !batch || i < results.Count - 1;
            Done(w, (byte)(batch ? 0xFD : 0xFF), (ushort)((more ? 0x01 : 0) | 0x10), (ushort)(r.IsRows ? 0xC1 : 0xC5), r.IsRows ? r.Rows.Count : r.Affected);
        }
        if (batch && results.Count == 0) Done(w, 0xFD, 0, 0, 0);
        if (!batch)
        {
            w.Write((byte)0x79);
            w.Write(0);
            Done(w, 0xFE, 0, 0, 0);
        }
    }

    static void WriteRows(BinaryWriter w, ResultSet r)
    {
        w.Write((byte)0x81);
        w.Write((ushort)r.Names.Count);
        for (int i = 0; i < r.Names.Count; i++)
        {
            w.Write(0);
            w.Write((ushort)0x0009);
            switch (r.Kinds[i])
            {
                case Kind.Int4: w.Write(new byte[] { 0x26, 4 }); break;
                case Kind.Int8: w.Write(new byte[] { 0x26, 8 }); break;
                case Kind.Bit: w.Write(new byte[] { 0x68, 1 }); break;
                case Kind.DateTime: w.Write(new byte[] { 0x6F, 8 }); break;
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
            }
            w.Write(BVarChar(r.Names[i]));
        }
        foreach (var row in r.Rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
                WriteValue(w, r.Kinds[i], row[i]);
        }
    }

    static void WriteValue(BinaryWriter w, Kind kind, object v)
    {
        if (v == null)
        {
            if (kind == Kind.NVarChar) w.Write(ulong.MaxValue);
            else w.Write((byte)0);
            return;
        }
        switch (kind)
        {
            case Kind.Int4: w.Write((byte)4); w.Write(Convert.ToInt32(v, CultureInfo.InvariantCulture)); break;
            case Kind.Int8: w.Write((byte)8); w.Write(Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
            case Kind.Bit: w.Write((byte)1); w.Write((byte)(v is string s ? (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) : Convert.ToInt64(v) != 0 ? 1 : 0)); break;
            case Kind.DateTime:
                var date = DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                w.Write((byte)8);
                w.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            default:
                var bytes = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                w.Write(0);
                break;
        }
    }

    // TYPE_INFO of a parameter: (type, length, plp).
    static (byte Type, int Length, bool Plp) ReadType(byte[] p, ref int pos)
    {
        var type = p[pos++];
        switch (type)
        {
            case 0x30: case 0x32: return (type, 1, false);
            case 0x34: return (type, 2, false);
            case 0x38: case 0x3A: return (type, 4, false);
            case 0x3D: case 0x7F: return (type, 8, false);
            case 0x24: case 0x26: case 0x68: case 0x6F: pos++; return (type, -1, false);
            case 0xE7: case 0xEF:
                var length = BitConverter.ToUInt16(p, pos);
                pos += 2 + 5;
                return (type, -2, length == 0xFFFF);
            default: throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
        }
    }

    static object ReadValue(byte[] p, ref int pos, (byte Type, int Length, bool Plp) t)
    {
        byte[] data;
        if (t.Plp)
        {
            var total = BitConverter.ToUInt64(p, pos);
            pos += 8;
            if (total == ulong.MaxValue) return null;
            var chunks = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(p, pos)) != 0; pos += chunk)
            {
                pos += 4;
                chunks.Write(p, pos, chunk);
            }
            pos += 4;
            data = chunks.ToArray();
        }
        else
        {
            int length = t.Length >= 0 ? t.Length : t.Length == -1 ? p[pos++] : BitConverter.ToUInt16(p, pos);
            if (t.Length == -2) { pos += 2; if (length == 0xFFFF) return null; }
            if (t.Length == -1 && length == 0) return null;
            data = p[pos..(pos + length)];
            pos += length;
        }
        switch (t.Type)
        {
            case 0xE7: case 0xEF: return Encoding.Unicode.GetString(data);
            case 0x24: return new Guid(data).ToString();
            case 0x32: case 0x68: return (long)data[0];
            case 0x3A: case 0x3D: case 0x6F:
                var date = data.Length == 4
                    ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(data)).AddMinutes(BitConverter.ToUInt16(data, 2))
                    : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data)).AddMilliseconds(BitConverter.ToUInt32(data, 4) / 0.3);
                return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            default:
                long n = 0;
                for (int i = data.Length - 1; i >= 0; i--) n = n << 8 | data[i];
                return data.Length == 1 ? n : data.Length == 2 ? (short)n : data.Length == 4 ? (int)n : n;
        }
    }

    // A table-valued parameter: type name, column metadata, optional order tokens, rows.
    static List<object[]> ReadTable(byte[] p, ref int pos)
    {
        pos++;
        for (int i = 0; i < 3; i++) pos += 1 + p[pos] * 2;
        var columns = new List<((byte, int, bool) Type, bool Default)>();
        var count = BitConverter.ToUInt16(p, pos);
        pos += 2;
        for (int i = 0; count != 0xFFFF && i < count; i++)
        {
            pos += 4;
            var flags = BitConverter.ToUInt16(p, pos);
            pos += 2;
            columns.Add((ReadType(p, ref pos), (flags & 0x200) != 0));
            pos += 1 + p[pos] * 2;
        }
        while (p[pos] != 0)
        {
            var token = p[pos++];
            var n = BitConverter.ToUInt16(p, pos);
            pos += 2 + n * (token == 0x10 ? 3 : 2);
        }
        pos++;
        var rows = new List<object[]>();
        while (p[pos++] == 0x01)
        {
            var row = new object[columns.Count];
            for (int i = 0; i < columns.Count; i++)
                if (!columns[i].Default) row[i] = ReadValue(p, ref pos, columns[i].Type);
            rows.Add(row);
        }
        return rows;
    }

    static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    static void Token(BinaryWriter w, byte token, byte[] data)
    {
        w.Write(token);
        w.Write((ushort)data.Length);
        w.Write(data);
    }

    static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue) =>
        Token(w, 0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());

    static byte[] BVarChar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

    static byte[] BVarByte(byte[] b) => new[] { (byte)b.Length }.Concat(b).ToArray();
}
