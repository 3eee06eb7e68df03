// Stand-in for SQL Server: a TDS 7.4 server on localhost:1433, written from the MS-TDS protocol description for
// the calls the pages make. It logs in to PostgreSQL with the client's user and password and hands each SQL batch
// and sp_executesql RPC on to it through Npgsql, taking out the square brackets; values go back as NVARCHAR text.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

/// <summary>
/// Unlike SQL Server, which negotiates encryption, answers typed columns and knows T-SQL, this
/// server refuses encryption, sends every value as text and passes the SQL on to PostgreSQL after
/// removing brackets.
/// </summary>
static class SqlServerStandIn
{
    public static async Task Run()
    {
        var listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    static async Task Serve(TcpClient client)
    {
        NpgsqlConnection pg = null;
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                while (true) // until the client closes the connection, which ends the read with an IOException
                {
                    var (type, message) = await Receive(stream);
                    var output = new MemoryStream();
                    var w = new BinaryWriter(output, Encoding.Unicode);
                    if (type == 0x12) // PRELOGIN: VERSION and ENCRYPTION (not supported), then the terminator
                    {
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                    }
                    else if (type == 0x10)
                    {
                        pg = await Login(message, w);
                    }
                    else
                    {
                        Execute(pg, type, message, output, w);
                    }
                    await Send(stream, output.ToArray());
                    if (type == 0x10 && pg == null)
                    {
                        break;
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                pg?.Dispose();
            }
        }
    }

    static async Task<(byte, byte[])> Receive(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            await stream.ReadExactlyAsync(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            await stream.ReadExactlyAsync(body);
            message.Write(body);
        }
        while ((header[1] & 1) == 0);
        return (header[0], message.ToArray());
    }

    static async Task Send(Stream stream, byte[] data)
    {
        for (int at = 0, id = 1; ; at += 4088, id++)
        {
            int n = Math.Min(4088, data.Length - at);
            bool last = at + n >= data.Length;
            await stream.WriteAsync(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
            await stream.WriteAsync(data.AsMemory(at, n));
            if (last)
            {
                break;
            }
        }
    }

    static async Task<NpgsqlConnection> Login(byte[] m, BinaryWriter w)
    {
        // LOGIN7 keeps (offset, length) pairs: user at 40, password (nibbles swapped, XOR 0xA5) at 44, database at 68
        string Text(int at, Func<byte, byte> decode) => Encoding.Unicode.GetString(m.Skip(BitConverter.ToUInt16(m, at)).Take(BitConverter.ToUInt16(m, at + 2) * 2).Select(decode).ToArray());
        var builder = new NpgsqlConnectionStringBuilder { Host = "localhost", Username = Text(40, b => b), Password = Text(44, b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4)), Database = Text(68, b => b).ToLowerInvariant() };
        var pg = new NpgsqlConnection(builder.ConnectionString);
        try
        {
            await pg.OpenAsync();
        }
        catch (NpgsqlException e)
        {
            pg.Dispose();
            Error(w, 18456, 14, $"Login failed for user '{builder.Username}'. {e.Message}");
            Done(w, 0xFD, 2, 0);
            return null;
        }
        var name = Encoding.Unicode.GetBytes("SQL Server stand-in");
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + name.Length));
        w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
        w.Write(name);
        w.Write(new byte[] { 16, 0, 0, 0 });
        var database = Encoding.Unicode.GetBytes(builder.Database);
        w.Write(new byte[] { 0xE3, (byte)(3 + database.Length), 0, 1, (byte)(database.Length / 2) });
        w.Write(database);
        w.Write((byte)0);
        w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); // collation: Latin1_General, code page 1252
        Done(w, 0xFD, 0, 0);
        return pg;
    }

    static void Execute(NpgsqlConnection pg, byte type, byte[] m, MemoryStream output, BinaryWriter w)
    {
        var r = new BinaryReader(new MemoryStream(m), Encoding.Unicode);
        r.BaseStream.Position = r.ReadInt32(); // ALL_HEADERS
        var values = new List<(string Name, object Value)>();
        if (type == 0x03) // RPC of sp_executesql (ProcID 10): per parameter name, status, NVARCHAR type info, value
        {
            r.ReadBytes(6);
            while (r.BaseStream.Position < m.Length)
            {
                var name = new string(r.ReadChars(r.ReadByte()));
                // The nine bytes skipped are NVARCHAR type info, so a parameter of any other type
                // is misread here, while SQL Server accepts any type for sp_executesql.
                r.ReadBytes(9);
                int n = r.ReadUInt16();
                values.Add((name, n == 0xFFFF ? DBNull.Value : new string(r.ReadChars(n / 2))));
            }
        }
        var sql = type == 0x03 ? (string)values[0].Value : new string(r.ReadChars((m.Length - (int)r.BaseStream.Position) / 2));
        try
        {
            // Every square bracket is removed, including those inside string literals, whereas SQL
            // Server treats them only as identifier delimiters.
            using (var command = new NpgsqlCommand(sql.Replace("[", "").Replace("]", ""), pg))
            {
                foreach (var (name, value) in values.Skip(2))
                {
                    command.Parameters.AddWithValue(name, value);
                }
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            Rows(reader, w);
                        }
                    }
                    while (reader.NextResult());
                    Done(w, type == 0x03 ? 0xFE : 0xFD, reader.RecordsAffected < 0 ? 0 : 0x10, Math.Max(0, reader.RecordsAffected));
                }
            }
        }
        catch (PostgresException e)
        {
            // Every PostgreSQL error becomes message 50000 at severity 16 and drops any rows
            // already written, unlike SQL Server's own error numbers.
            output.SetLength(0);
            Error(w, 50000, 16, e.MessageText);
            Done(w, 0xFD, 2, 0);
        }
    }

    static void Rows(NpgsqlDataReader reader, BinaryWriter w)
    {
        w.Write((byte)0x81);
        w.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            // Each column is described this way whatever its PostgreSQL type, unlike SQL Server,
            // which sends the column's real type.
            w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }); // nullable NVARCHAR(4000)
            BVarChar(w, reader.GetName(i));
        }
        long count = 0;
        for (; reader.Read(); count++)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var text = reader.GetValue(i) switch
                {
                    DBNull => null,
                    DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss"),
                    DateOnly d => d.ToString("yyyy-MM-dd"),
                    TimeOnly t => t.ToTimeSpan().ToString(),
                    var value => Convert.ToString(value, CultureInfo.InvariantCulture)
                };
                w.Write(text == null ? (ushort)0xFFFF : (ushort)(text.Length * 2));
                w.Write(text?.ToCharArray() ?? []);
            }
        }
        Done(w, 0xFD, 0x11, count);
    }

    static void Done(BinaryWriter w, int token, int status, long count)
    {
        w.Write((byte)token);
        w.Write((ushort)status);
        w.Write((ushort)0);
        w.Write(count);
    }

    static void Error(BinaryWriter w, int number, byte severity, string message)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(14 + message.Length * 2));
        w.Write(number);
        w.Write(new byte[] { 1, severity });
        w.Write((ushort)message.Length);
        w.Write(message.ToCharArray());
        w.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(text.ToCharArray());
    }
}
