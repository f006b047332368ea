// Stand-in for SQL Server: a small TDS listener for the service's System.Data.SqlClient.
// Each stored-procedure call (an RPC message) runs on the MariaDB procedure of the same name,
// in the database that the login names, with the parameters passed by name.
// Usage: SqlServer PORT MARIADB_CONNECTION_STRING
using System.Buffers.Binary;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

// Unlike SQL Server, it listens only on loopback and offers no encryption. It accepts any login
// without checking the user or password and keeps only the database name. It answers only
// pre-login, login and RPC messages, so any other message, such as a plain SQL batch, gets no
// reply.
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Tds.Serve(client, args[1]));
}

static class Tds
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public static async Task Serve(TcpClient client, string mariadb)
    {
        using var _ = client;
        var stream = client.GetStream();
        string database = "";
        try
        {
            while (await Read(stream) is (byte type, byte[] message))
            {
                if (type == 0x12)
                    await Send(stream, PreLogin());
                else if (type == 0x10)
                {
                    int offset = BitConverter.ToUInt16(message, 68), length = BitConverter.ToUInt16(message, 70);
                    database = Encoding.Unicode.GetString(message, offset, length * 2);
                    await Send(stream, LoginAck());
                }
                else if (type == 0x03)
                    await Send(stream, await Rpc(message, mariadb + ";Database=" + database));
            }
        }
        catch (IOException) { }
    }

    static async Task<(byte, byte[])?> Read(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            try { await stream.ReadExactlyAsync(header); }
            catch (EndOfStreamException) { return null; }
            var data = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            await stream.ReadExactlyAsync(data);
            message.Write(data);
            if ((header[1] & 0x01) != 0) return (header[0], message.ToArray());
        }
    }

    static async Task Send(Stream stream, byte[] message)
    {
        const int room = 4096 - 8;
        int offset = 0;
        byte packet = 1;
        do
        {
            int size = Math.Min(room, message.Length - offset);
            var data = new byte[size + 8];
            data[0] = 0x04;
            data[1] = (byte)(offset + size == message.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), (ushort)data.Length);
            data[6] = packet++;
            Array.Copy(message, offset, data, 8, size);
            await stream.WriteAsync(data);
            offset += size;
        } while (offset < message.Length);
    }

    // VERSION (15.0) and ENCRYPTION = NOT_SUP.
    static byte[] PreLogin() => new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02 };

    static byte[] LoginAck() => Message(w =>
    {
        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
        Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "SqlServer stand-in"); t.Write(new byte[] { 15, 0, 0, 0 }); });
        Done(w, 0xFD, 0, 0);
    });

    static async Task<byte[]> Rpc(byte[] message, string connectionString)
    {
        var r = new BinaryReader(new MemoryStream(message));
        r.BaseStream.Position = r.ReadUInt32();
        string procedure = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
        r.ReadUInt16();
        var parameters = new List<MySqlParameter>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            var direction = (r.ReadByte() & 0x01) != 0 ? ParameterDirection.Output : ParameterDirection.Input;
            parameters.Add(new MySqlParameter(name, ReadValue(r)) { Direction = direction });
        }
        // A failure comes back with MariaDB's error number and message, or 50000 for other
        // exceptions, rather than SQL Server's own numbers and texts, so the client's SqlException
        // carries MariaDB wording.
        try
        {
            return await Execute(procedure, parameters, connectionString);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{procedure}: {ex.Message}");
            return Message(w =>
            {
                Token(w, 0xAA, t =>
                {
                    t.Write(ex is MySqlException my ? my.Number : 50000);
                    t.Write((byte)1);
                    t.Write((byte)16);
                    t.Write((ushort)ex.Message.Length);
                    t.Write(Encoding.Unicode.GetBytes(ex.Message));
                    BVarChar(t, "");
                    BVarChar(t, procedure);
                    t.Write(0);
                });
                Done(w, 0xFE, 0x02, 0);
            });
        }
    }

    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        if (type == 0x6F)
        {
            r.ReadByte();
            if (r.ReadByte() == 0) return DBNull.Value;
            return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * TimeSpan.TicksPerSecond / 300);
        }
        // Only these parameter types are read, whereas SQL Server accepts any. Another type throws
        // here, outside Rpc's catch, and the connection closes without a reply.
        if (type != 0xE7) throw new NotSupportedException($"TDS type 0x{type:X2}");
        bool max = r.ReadUInt16() == 0xFFFF;
        r.ReadBytes(5);
        if (!max)
        {
            int length = r.ReadUInt16();
            return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
        }
        if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
        var text = new MemoryStream();
        for (int chunk; (chunk = r.ReadInt32()) != 0;) text.Write(r.ReadBytes(chunk));
        return Encoding.Unicode.GetString(text.ToArray());
    }

    static async Task<byte[]> Execute(string procedure, List<MySqlParameter> parameters, string connectionString)
    {
        using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync();
        using var command = new MySqlCommand(procedure, connection) { CommandType = CommandType.StoredProcedure };
        command.Parameters.AddRange(parameters.ToArray());
        var w = new BinaryWriter(new MemoryStream());
        using (var reader = await command.ExecuteReaderAsync())
        {
            do
            {
                if (reader.FieldCount == 0) continue;
                var types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray();
                w.Write((byte)0x81);
                w.Write((ushort)types.Length);
                for (int i = 0; i < types.Length; i++)
                {
                    w.Write(0u);
                    w.Write((ushort)0x01);
                    TypeInfo(w, types[i]);
                    BVarChar(w, reader.GetName(i));
                }
                long rows = 0;
                for (; await reader.ReadAsync(); rows++)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < types.Length; i++) Value(w, types[i], reader.GetValue(i));
                }
                Done(w, 0xFF, 0x11, rows, 0xC1);
            } while (await reader.NextResultAsync());
            if (reader.RecordsAffected > 0) Done(w, 0xFF, 0x11, reader.RecordsAffected, 0xC3);
        }
        w.Write((byte)0x79);
        w.Write(0);
        for (int i = 0; i < parameters.Count; i++)
        {
            if (parameters[i].Direction != ParameterDirection.Output) continue;
            var value = parameters[i].Value ?? DBNull.Value;
            var type = value is DBNull ? typeof(string) : value.GetType();
            w.Write((byte)0xAC);
            w.Write((ushort)i);
            BVarChar(w, parameters[i].ParameterName);
            w.Write((byte)0x01);
            w.Write(0u);
            w.Write((ushort)0x01);
            TypeInfo(w, type);
            Value(w, type, value);
        }
        Done(w, 0xFE, 0, 0);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static void TypeInfo(BinaryWriter w, Type type)
    {
        if (type == typeof(int)) { w.Write((byte)0x26); w.Write((byte)4); }
        else if (type == typeof(long)) { w.Write((byte)0x26); w.Write((byte)8); }
        else if (type == typeof(DateTime)) { w.Write((byte)0x6F); w.Write((byte)8); }
        else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); }
    }

    static void Value(BinaryWriter w, Type type, object value)
    {
        bool isNull = value is DBNull;
        if (type == typeof(int) || type == typeof(long))
        {
            int size = type == typeof(int) ? 4 : 8;
            w.Write((byte)(isNull ? 0 : size));
            if (!isNull) w.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, size);
        }
        else if (type == typeof(DateTime))
        {
            w.Write((byte)(isNull ? 0 : 8));
            if (isNull) return;
            var time = (DateTime)value;
            w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
            w.Write((uint)(time.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
        }
        else if (isNull) w.Write((ushort)0xFFFF);
        else
        {
            var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value)!);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }
    }

    static void Done(BinaryWriter w, byte token, ushort status, long count, ushort command = 0)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        var data = Message(body);
        w.Write(token);
        w.Write((ushort)data.Length);
        w.Write(data);
    }

    static byte[] Message(Action<BinaryWriter> body)
    {
        var stream = new MemoryStream();
        body(new BinaryWriter(stream));
        return stream.ToArray();
    }
}
