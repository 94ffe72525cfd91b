// Stand-in for SQL Server: listens on 127.0.0.1:PORT, speaks the part of TDS 7.4 that the shop
// client's System.Data.SqlClient uses (PRELOGIN without TLS, LOGIN7, SQL batches, RPC to
// sp_executesql and stored procedures) and runs each statement on PostgreSQL through Npgsql,
// one PostgreSQL session per client connection, rewriting the little T-SQL that needs it.
// Usage: SqlServer PORT "Host=127.0.0.1;Username=postgres;Password=..." (the database comes from the login).
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("SQL Server stand-in on 127.0.0.1," + args[0]);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client, args[1]).Run()) { IsBackground = true }.Start();
}

class Session
{
    // Chinese_PRC_CI_AS: LCID 0x0804 with IgnoreCase, IgnoreWidth and IgnoreKana; VARCHAR is code page 936.
    static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
    static readonly Encoding Gbk = Encoding.GetEncoding(936);

    readonly TcpClient client;
    readonly NetworkStream net;
    readonly string pgConnString;
    NpgsqlConnection pg;
    object lastIdentity;

    public Session(TcpClient client, string pgConnString)
    {
        this.client = client;
        net = client.GetStream();
        this.pgConnString = pgConnString;
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, data) = ReadMessage();
                if (type < 0) break;
                if ((status & 0x08) != 0) lastIdentity = null;
                switch (type)
                {
                    case 0x12: Send(PreLogin()); break;
                    case 0x10: if (!Login(data)) return; break;
                    case 0x01: Batch(Encoding.Unicode.GetString(data[AllHeadersLength(data)..])); break;
                    case 0x03: Rpc(data); break;
                    case 0x06: var w = new Tds(); w.Done(0xFD, 0x20, 0); Send(w); break;
                    default: throw new NotSupportedException("TDS packet type " + type);
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("session ended: " + e.Message);
        }
        finally
        {
            pg?.Dispose();
            client.Close();
        }
    }

    #region TDS framing
    (int type, int status, byte[] data) ReadMessage()
    {
        var body = new MemoryStream();
        int type = -1, status = 0;
        while (true)
        {
            var header = new byte[8];
            if (!ReadFull(header)) return (-1, 0, null);
            if (type < 0) { type = header[0]; status = header[1]; }
            var part = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadFull(part)) return (-1, 0, null);
            body.Write(part);
            if ((header[1] & 0x01) != 0) return (type, status, body.ToArray());
        }
    }

    bool ReadFull(byte[] buffer)
    {
        for (int n = 0, r; n < buffer.Length; n += r)
            if ((r = net.Read(buffer, n, buffer.Length - n)) == 0) return false;
        return true;
    }

    void Send(Tds w)
    {
        var data = w.ToArray();
        int offset = 0;
        byte packetId = 1;
        do
        {
            int len = Math.Min(4096 - 8, data.Length - offset);
            bool last = offset + len == data.Length;
            net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, packetId++, 0 });
            net.Write(data, offset, len);
            offset += len;
        } while (offset < data.Length);
    }

    static int AllHeadersLength(byte[] data) => BitConverter.ToInt32(data, 0);
    #endregion

    #region Login
    static Tds PreLogin()
    {
        var w = new Tds();
        byte[] options = { 0, 1, 2, 3, 4 };
        byte[] lengths = { 6, 1, 1, 0, 1 };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Byte(options[i]);
            w.Byte((byte)(offset >> 8)); w.Byte((byte)offset);
            w.Byte(0); w.Byte(lengths[i]);
            offset += lengths[i];
        }
        w.Byte(0xFF);
        w.Bytes(new byte[] { 11, 0, 0x0C, 0x38, 0, 0 });
        w.Byte(0x02); // ENCRYPTION: not supported
        w.Byte(0);    // INSTOPT
        w.Byte(0);    // MARS off
        return w;
    }

    bool Login(byte[] data)
    {
        // Only the database name is read from the login; the client's user name and password are
        // ignored. Any login succeeds as long as the PostgreSQL database opens, whereas SQL Server
        // checks the credentials.
        string database = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
        var w = new Tds();
        try
        {
            pg = new NpgsqlConnection(pgConnString + ";Database=" + database);
            pg.Open();
        }
        catch (Exception e)
        {
            w.Error(4060, "Cannot open database \"" + database + "\" requested by the login. " + e.Message);
            w.Done(0xFD, 0x02, 0);
            Send(w);
            return false;
        }
        w.EnvChange(1, database, "master");
        w.Byte(0xE3); w.UShort(8); w.Byte(7); w.Byte(5); w.Bytes(Collation); w.Byte(0);
        w.EnvChange(4, "4096", "4096");
        var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        w.Byte(0xAD); w.UShort((ushort)(1 + 4 + 1 + name.Length + 4));
        w.Byte(1); w.Bytes(new byte[] { 0x74, 0, 0, 0x04 });
        w.Byte((byte)(name.Length / 2)); w.Bytes(name);
        w.Bytes(new byte[] { 11, 0, 0, 0 });
        w.Done(0xFD, 0, 0);
        Send(w);
        return true;
    }
    #endregion

    #region Requests
    void Batch(string sql)
    {
        var w = new Tds();
        Execute(w, sql, new List<(string, object)>(), 0xFD);
        Send(w);
    }

    void Rpc(byte[] data)
    {
        var r = new Reader(data, AllHeadersLength(data));
        int nameLength = r.UShort();
        string proc = nameLength == 0xFFFF ? "#" + r.UShort() : r.Text(nameLength);
        r.UShort(); // option flags
        var parameters = new List<(string name, object value)>();
        while (!r.End) parameters.Add((r.Text(r.Byte()), ReadValue(r)));

        var w = new Tds();
        // The second sp_executesql argument, the parameter declaration list, is dropped. Declared
        // types are therefore never checked or applied as SQL Server would do.
        if (proc == "#10" || proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            Execute(w, (string)parameters[0].value, parameters.Skip(2).ToList(), 0xFF);
        else
            Execute(w, "CALL " + proc + "(" + string.Join(", ", parameters.Select(p => p.name)) + ")", parameters, 0xFF);
        w.Byte(0x79); w.Int(0);
        w.Done(0xFE, 0, 0);
        Send(w);
    }

    object ReadValue(Reader r)
    {
        r.Byte(); // status
        byte type = r.Byte();
        switch (type)
        {
            case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                {
                    int max = r.UShort();
                    r.Skip(5);
                    byte[] bytes = max == 0xFFFF ? r.Plp() : r.UShortBytes();
                    if (bytes == null) return null;
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Gbk.GetString(bytes);
                }
            case 0x26:
                {
                    r.Byte();
                    int len = r.Byte();
                    return len switch { 0 => null, 1 => r.Byte(), 2 => (long)r.Short(), 4 => (long)r.Int(), _ => r.Long() };
                }
            case 0x6C: case 0x6A:
                {
                    r.Byte(); r.Byte();
                    int scale = r.Byte();
                    int len = r.Byte();
                    if (len == 0) return null;
                    bool positive = r.Byte() == 1;
                    var magnitude = new BigInteger(r.Take(len - 1), isUnsigned: true);
                    decimal value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                    return positive ? value : -value;
                }
            case 0x6F:
                {
                    r.Byte();
                    int len = r.Byte();
                    if (len == 0) return null;
                    if (len == 4) return new DateTime(1900, 1, 1).AddDays(r.UShort()).AddMinutes(r.UShort());
                    int days = r.Int();
                    return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round((uint)r.Int() / 0.3));
                }
            case 0x68:
                {
                    r.Byte();
                    return r.Byte() == 0 ? null : r.Byte() != 0;
                }
            case 0x6D:
                {
                    r.Byte();
                    int len = r.Byte();
                    return len == 0 ? null : len == 4 ? BitConverter.ToSingle(r.Take(4)) : BitConverter.ToDouble(r.Take(8));
                }
            default:
                // Any other parameter type, such as varbinary or uniqueidentifier, ends the whole
                // connection, because this exception is caught only in Run. SQL Server accepts
                // these types.
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }
    }
    #endregion

    #region Execution
    void Execute(Tds w, string sql, List<(string name, object value)> parameters, byte doneToken)
    {
        var statements = TSql.Split(sql);
        for (int i = 0; i < statements.Count; i++)
        {
            ushort more = (ushort)(i < statements.Count - 1 ? 0x01 : 0);
            try
            {
                string text = TSql.Rewrite(statements[i]).Replace("@@IDENTITY", lastIdentity == null ? "NULL::numeric" : Convert.ToString(lastIdentity, CultureInfo.InvariantCulture) + "::numeric", StringComparison.OrdinalIgnoreCase);
                string table = TSql.InsertTable(text);
                string identity = table == null ? null : IdentityColumn(table);
                if (identity != null) text += " RETURNING " + identity;

                using var cmd = new NpgsqlCommand(text, pg);
                // A parameter is bound only when its name appears in the statement text. All
                // values are sent as untyped text for PostgreSQL to infer, rather than the typed
                // values SQL Server would use.
                foreach (var (name, value) in parameters)
                    if (System.Text.RegularExpressions.Regex.IsMatch(text, name + @"\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        cmd.Parameters.Add(new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = AsText(value) });
                using var reader = cmd.ExecuteReader();
                if (table != null)
                {
                    // Only the first RETURNING row is kept, so after a multi-row insert this holds
                    // the first new identity. SQL Server's @@IDENTITY gives the last one
                    // generated.
                    lastIdentity = identity != null && reader.Read() ? reader.GetValue(0) : null;
                    reader.Close();
                    w.Done(doneToken, (ushort)(0x10 | more), reader.RecordsAffected);
                }
                else if (reader.FieldCount > 0)
                {
                    long count = WriteResult(w, reader);
                    w.Done(doneToken, (ushort)(0x10 | more), count);
                }
                else
                {
                    reader.Close();
                    w.Done(doneToken, (ushort)((reader.RecordsAffected >= 0 ? 0x10 : 0) | more), Math.Max(reader.RecordsAffected, 0));
                }
            }
            catch (Exception e) when (e is NpgsqlException || e is InvalidOperationException || e is NotSupportedException)
            {
                // Every PostgreSQL failure is sent as error 50000 with PostgreSQL's own message,
                // whereas SQL Server sends its specific error numbers.
                w.Error(50000, e.Message);
                w.Done(doneToken, 0x02, 0);
                return;
            }
        }
        if (statements.Count == 0) w.Done(doneToken, 0, 0);
    }

    string IdentityColumn(string table)
    {
        using var cmd = new NpgsqlCommand("SELECT attname FROM pg_attribute WHERE attrelid = to_regclass(@t) AND attidentity <> '' AND NOT attisdropped", pg);
        cmd.Parameters.AddWithValue("t", table);
        return cmd.ExecuteScalar() as string;
    }

    static object AsText(object value) => value switch
    {
        null => DBNull.Value,
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    static long WriteResult(Tds w, NpgsqlDataReader reader)
    {
        int n = reader.FieldCount;
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[n];
            for (int i = 0; i < n; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        var kinds = new Type[n];
        var scales = new int[n];
        w.Byte(0x81); w.UShort((ushort)n);
        for (int i = 0; i < n; i++)
        {
            Type t = reader.GetFieldType(i);
            // Column types other than short, int, long, decimal, DateTime, bool, double and float,
            // such as bytea or uuid, are sent as Unicode text of their ToString. Float values are
            // widened to 8-byte floats. SQL Server sends each column in its native type, with real
            // as 4 bytes.
            kinds[i] = t == typeof(short) || t == typeof(int) ? typeof(int) : t == typeof(long) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(bool) || t == typeof(double) || t == typeof(float) ? t : typeof(string);
            w.Int(0); w.UShort(0x0001);
            if (kinds[i] == typeof(int) || kinds[i] == typeof(long)) { w.Byte(0x26); w.Byte((byte)(kinds[i] == typeof(int) ? 4 : 8)); }
            else if (kinds[i] == typeof(decimal))
            {
                // Decimal columns report a fixed precision and take as scale the largest scale
                // found in the returned rows, or 0 when there are no rows. SQL Server reports the
                // column's declared precision and scale instead.
                scales[i] = rows.Select(r => r[i] == null ? 0 : (decimal.GetBits((decimal)r[i])[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max();
                w.Byte(0x6A); w.Byte(17); w.Byte(38); w.Byte((byte)scales[i]);
            }
            else if (kinds[i] == typeof(DateTime)) { w.Byte(0x6F); w.Byte(8); }
            else if (kinds[i] == typeof(bool)) { w.Byte(0x68); w.Byte(1); }
            else if (kinds[i] == typeof(double) || kinds[i] == typeof(float)) { w.Byte(0x6D); w.Byte(8); }
            else { w.Byte(0xE7); w.UShort(0xFFFF); w.Bytes(Collation); }
            w.BVarChar(reader.GetName(i));
        }
        foreach (var row in rows)
        {
            w.Byte(0xD1);
            for (int i = 0; i < n; i++) WriteValue(w, kinds[i], scales[i], row[i]);
        }
        return rows.Count;
    }

    static void WriteValue(Tds w, Type kind, int scale, object value)
    {
        if (kind == typeof(string))
        {
            if (value == null) { w.Long(-1); return; }
            var bytes = Encoding.Unicode.GetBytes(value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString());
            w.Long(bytes.Length);
            if (bytes.Length > 0) { w.Int(bytes.Length); w.Bytes(bytes); }
            w.Int(0);
            return;
        }
        if (value == null) { w.Byte(0); return; }
        if (kind == typeof(int)) { w.Byte(4); w.Int(Convert.ToInt32(value)); }
        else if (kind == typeof(long)) { w.Byte(8); w.Long((long)value); }
        else if (kind == typeof(bool)) { w.Byte(1); w.Byte((byte)((bool)value ? 1 : 0)); }
        else if (kind == typeof(double) || kind == typeof(float)) { w.Byte(8); w.Bytes(BitConverter.GetBytes(Convert.ToDouble(value))); }
        else if (kind == typeof(DateTime))
        {
            var d = (DateTime)value;
            w.Byte(8);
            w.Int((d.Date - new DateTime(1900, 1, 1)).Days);
            w.Int((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
        }
        else
        {
            int[] bits = decimal.GetBits((decimal)value);
            var magnitude = ((new BigInteger((uint)bits[2]) << 64) | (new BigInteger((uint)bits[1]) << 32) | (uint)bits[0])
                * BigInteger.Pow(10, scale - ((bits[3] >> 16) & 0xFF));
            var bytes = new byte[16];
            magnitude.TryWriteBytes(bytes, out _, isUnsigned: true);
            w.Byte(17); w.Byte((byte)(bits[3] < 0 ? 0 : 1)); w.Bytes(bytes);
        }
    }
    #endregion
}

// Writes TDS tokens, little-endian.
class Tds
{
    readonly MemoryStream s = new();
    public void Byte(byte b) => s.WriteByte(b);
    public void Bytes(byte[] b) => s.Write(b);
    public void UShort(ushort v) => Bytes(BitConverter.GetBytes(v));
    public void Int(int v) => Bytes(BitConverter.GetBytes(v));
    public void Long(long v) => Bytes(BitConverter.GetBytes(v));
    public void BVarChar(string v) { Byte((byte)v.Length); Bytes(Encoding.Unicode.GetBytes(v)); }
    public byte[] ToArray() => s.ToArray();

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        Byte(0xE3); UShort((ushort)(1 + 2 + 2 * (newValue.Length + oldValue.Length)));
        Byte(type); BVarChar(newValue); BVarChar(oldValue);
    }

    public void Done(byte token, ushort status, long count)
    {
        Byte(token); UShort(status); UShort(0xC1); Long(count);
    }

    public void Error(int number, string message)
    {
        if (message.Length > 2000) message = message.Substring(0, 2000);
        Byte(0xAA); UShort((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
        Int(number); Byte(1); Byte(16);
        UShort((ushort)message.Length); Bytes(Encoding.Unicode.GetBytes(message));
        Byte(0); Byte(0); Int(1);
    }
}

// Reads the values of a TDS request, little-endian.
class Reader(byte[] data, int position)
{
    public bool End => position >= data.Length;
    public byte Byte() => data[position++];
    public byte[] Take(int n) { var b = data[position..(position + n)]; position += n; return b; }
    public void Skip(int n) => position += n;
    public ushort UShort() => BitConverter.ToUInt16(Take(2));
    public short Short() => BitConverter.ToInt16(Take(2));
    public int Int() => BitConverter.ToInt32(Take(4));
    public long Long() => BitConverter.ToInt64(Take(8));
    public string Text(int chars) => Encoding.Unicode.GetString(Take(chars * 2));
    public byte[] UShortBytes() { int n = UShort(); return n == 0xFFFF ? null : Take(n); }

    public byte[] Plp()
    {
        if ((ulong)Long() == ulong.MaxValue) return null;
        var b = new MemoryStream();
        for (int n; (n = Int()) > 0;) b.Write(Take(n));
        return b.ToArray();
    }
}
