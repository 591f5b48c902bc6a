// Stand-in for SQL Server, for ProductWeb's SQLHelper: listens on 127.0.0.1:1433, speaks the part of
// TDS 7.4 that Mono's SqlClient sends (PRELOGIN, LOGIN7, SQL batch, RPC sp_executesql) and runs the SQL
// on one in-memory SQLite database, made at start from the schema file named as its argument.
// Any login is accepted. Not SQL Server: only what SQLite does not take is translated.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

byte[] collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
var db = new SqliteConnection("Data Source=:memory:");
db.Open();
Execute(File.ReadAllText(args[0]), []);
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in on 127.0.0.1:1433");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

void Serve(TcpClient client)
{
    using var stream = client.GetStream();
    try
    {
        while (true)
        {
            var (type, message) = Receive(stream);
            byte[] reply;
            try
            {
                // Any other message type, attention included, gets a bare DONE with status 0. SQL
                // Server acknowledges an attention with the attention bit set in its DONE.
                reply = type switch
                {
                    0x12 => [0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2],
                    0x10 => Login(),
                    0x01 => Execute(Encoding.Unicode.GetString(message.AsSpan(BitConverter.ToInt32(message))), []),
                    0x03 => Rpc(message),
                    _ => Tokens(w => Done(w, 0, 0, 0)),
                };
            }
            catch (Exception e)
            {
                // Every failure, whether from SQLite or from reading the request, comes back as
                // error 50000 with state 1 and severity 16. SQL Server sends the number and
                // severity of the actual error.
                reply = Error(e.Message);
            }
            Send(stream, reply);
        }
    }
    catch (EndOfStreamException) { }
    catch (IOException) { }
}

// A message may span packets: an 8-byte header each, the last with status bit 0x01.
static (int, byte[]) Receive(Stream stream)
{
    var message = new MemoryStream();
    var header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        var body = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(body);
        message.Write(body);
    } while ((header[1] & 1) == 0);
    return (header[0], message.ToArray());
}

static void Send(Stream stream, byte[] reply)
{
    for (int at = 0, id = 1; ; at += 4088, id++)
    {
        int size = Math.Min(4088, reply.Length - at);
        bool last = at + size == reply.Length;
        stream.Write([4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)id, 0]);
        stream.Write(reply, at, size);
        if (last) return;
    }
}

static byte[] Tokens(Action<BinaryWriter> write)
{
    var buffer = new MemoryStream();
    write(new BinaryWriter(buffer, Encoding.Unicode));
    return buffer.ToArray();
}

static void Text(BinaryWriter w, string text, bool wide = false)
{
    if (wide) w.Write((ushort)text.Length); else w.Write((byte)text.Length);
    w.Write(Encoding.Unicode.GetBytes(text));
}

static void Done(BinaryWriter w, ushort status, ushort command, long count)
{
    w.Write((byte)0xFD); w.Write(status); w.Write(command); w.Write(count);
}

byte[] Login() => Tokens(w =>
{
    w.Write((byte)0xE3); w.Write((ushort)19); w.Write((byte)4); Text(w, "4096"); Text(w, "4096");
    w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(collation); w.Write((byte)0);
    w.Write((byte)0xAD); w.Write((ushort)28); w.Write((byte)1); w.Write([0x74, 0, 0, 4]); Text(w, "SqlServer"); w.Write([15, 0, 0, 0]);
    Done(w, 0, 0, 0);
});

static byte[] Error(string message) => Tokens(w =>
{
    w.Write((byte)0xAA); w.Write((ushort)(14 + 2 * message.Length));
    w.Write(50000); w.Write((byte)1); w.Write((byte)16); Text(w, message, true); w.Write((byte)0); w.Write((byte)0); w.Write(1);
    Done(w, 2, 0, 0);
});

// sp_executesql: the statement, the declarations, then each named parameter (NVARCHAR or INTN).
byte[] Rpc(byte[] m)
{
    // Any RPC is read as sp_executesql, without checking the procedure it names. SQL Server runs
    // whatever procedure is named.
    int i = BitConverter.ToInt32(m) + 6;
    var parameters = new List<(string, object)>();
    while (i < m.Length)
    {
        string name = Encoding.Unicode.GetString(m, i + 1, m[i] * 2);
        i += 1 + m[i] * 2 + 1;
        object value;
        if (m[i] == 0xE7)
        {
            int length = BitConverter.ToUInt16(m, i + 8);
            i += 10;
            if (length == 0xFFFF) value = DBNull.Value;
            else { value = Encoding.Unicode.GetString(m, i, length); i += length; }
        }
        else if (m[i] == 0x26)
        {
            int length = m[i + 2];
            i += 3;
            value = length switch { 0 => DBNull.Value, 1 => m[i], 2 => BitConverter.ToInt16(m, i), 4 => BitConverter.ToInt32(m, i), _ => BitConverter.ToInt64(m, i) };
            i += length;
        }
        else throw new NotSupportedException("TDS type 0x" + m[i].ToString("X2"));
        parameters.Add((name, value));
    }
    return Execute((string)parameters[0].Item2, parameters.Skip(2));
}

// Rows go back with integer columns as INTN and the others as NVARCHAR; otherwise the rows affected.
byte[] Execute(string sql, IEnumerable<(string, object)> parameters)
{
    lock (db)
    {
        using var command = db.CreateCommand();
        command.CommandText = Regex.Replace(sql, @"\[dbo\]\.|IDENTITY\s*\(\s*1\s*,\s*1\s*\)|\bN(?=')", "", RegexOptions.IgnoreCase);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        if (reader.FieldCount == 0) return Tokens(w => Done(w, 0x10, 0xC5, reader.RecordsAffected));
        var integer = Enumerable.Range(0, reader.FieldCount).Select(c => rows.All(r => r[c] is long || r[c] is DBNull)).ToArray();
        return Tokens(w =>
        {
            w.Write((byte)0x81); w.Write((ushort)integer.Length);
            for (int c = 0; c < integer.Length; c++)
            {
                w.Write(0); w.Write((ushort)1);
                if (integer[c]) { w.Write((byte)0x26); w.Write((byte)8); }
                else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(collation); }
                Text(w, reader.GetName(c));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < row.Length; c++)
                {
                    if (row[c] is DBNull) { if (integer[c]) w.Write((byte)0); else w.Write((ushort)0xFFFF); }
                    else if (integer[c]) { w.Write((byte)8); w.Write((long)row[c]); }
                    else
                    {
                        var bytes = Encoding.Unicode.GetBytes(Convert.ToString(row[c], CultureInfo.InvariantCulture)!);
                        w.Write((ushort)bytes.Length); w.Write(bytes);
                    }
                }
            }
            Done(w, 0x10, 0xC1, rows.Count);
        });
    }
}
