// Stand-in for SQL Server: a TCP server on 127.0.0.1 that speaks enough TDS 7.4 for System.Data.SqlClient
// (PRELOGIN without encryption, LOGIN7, SQL batches, sp_executesql RPCs, attention) and runs each statement
// through TSqlSession on SQLite. It knows only the subset of T-SQL that this project uses.
// Usage: mono SqlServerStandIn.exe PORT SCHEMA.sql DATABASE-FILE
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

/// <summary>
/// The TDS server
/// </summary>
public static class TdsServer
{
    private static readonly object Gate = new object();
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private static readonly DateTime Epoch = new DateTime(1900, 1, 1);

    public static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        string file = args[2];
        // Each start deletes the database file and rebuilds it from the schema script, so no data
        // outlives a restart, unlike SQL Server, which keeps its databases.
        File.Delete(file);
        SqliteFunction.RegisterFunction(typeof(TSqlAdd));
        using (TSqlSession session = new TSqlSession(file))
        {
            foreach (string batch in Regex.Split(File.ReadAllText(args[1]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                session.Run(batch, new Dictionary<string, object>());
            }
        }
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client, file)) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// Answers one client's requests until it goes
    /// </summary>
    private static void Serve(TcpClient client, string file)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        using (TSqlSession session = new TSqlSession(file))
        {
            byte type;
            byte[] message;
            while ((message = Receive(stream, out type)) != null)
            {
                BinaryWriter w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                switch (type)
                {
                    case 0x12:
                        w.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 });
                        break;
                    // Any login gets a success reply without the message being read, so no user
                    // name or password is checked, unlike SQL Server.
                    case 0x10:
                        w.Write((byte)0xE3);
                        w.Write((ushort)(3 + Collation.Length));
                        w.Write((byte)7);
                        w.Write((byte)Collation.Length);
                        w.Write(Collation);
                        w.Write((byte)0);
                        string name = "Back end SQL Server stand-in";
                        w.Write((byte)0xAD);
                        w.Write((ushort)(10 + name.Length * 2));
                        w.Write((byte)1);
                        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                        BVarChar(w, name);
                        w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
                        Done(w, 0xFD, 0, 0, 0);
                        break;
                    case 0x01:
                        Execute(w, session, Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)), new Dictionary<string, object>(), false);
                        break;
                    case 0x03:
                        Rpc(w, session, message);
                        break;
                    // An attention only gets a DONE with the attention bit set. Requests run to
                    // their end before the next is read, so nothing is cancelled, whereas SQL
                    // Server stops the batch that is running.
                    case 0x06:
                        Done(w, 0xFD, 0x20, 0, 0);
                        break;
                    default:
                        return;
                }
                Send(stream, ((MemoryStream)w.BaseStream).ToArray());
            }
        }
    }

    /// <summary>
    /// Reads one request, packet by packet, until the packet whose status has bit 0x01; null when the client is gone
    /// </summary>
    private static byte[] Receive(Stream stream, out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
            if (!ReadExact(stream, header, 8))
            {
                return null;
            }
            type = header[0];
            byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExact(stream, body, body.Length))
            {
                return null;
            }
            message.Write(body, 0, body.Length);
        }
        while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    private static bool ReadExact(Stream stream, byte[] buffer, int count)
    {
        int read = 0;
        while (read < count)
        {
            int n;
            try
            {
                n = stream.Read(buffer, read, count - read);
            }
            catch (IOException)
            {
                return false;
            }
            if (n <= 0)
            {
                return false;
            }
            read += n;
        }
        return true;
    }

    /// <summary>
    /// Sends a reply in packets of type 0x04, status 0x01 on the last
    /// </summary>
    private static void Send(Stream stream, byte[] reply)
    {
        const int size = 4088;
        int packet = 1;
        for (int offset = 0; offset == 0 || offset < reply.Length; offset += size, packet++)
        {
            int length = Math.Min(size, reply.Length - offset);
            bool last = offset + length >= reply.Length;
            byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)((length + 8) & 0xFF), 0, 0, (byte)packet, 0 };
            stream.Write(header, 0, 8);
            stream.Write(reply, offset, length);
        }
        stream.Flush();
    }

    /// <summary>
    /// An RPC: sp_executesql with @stmt, @params and the named values
    /// </summary>
    private static void Rpc(BinaryWriter w, TSqlSession session, byte[] message)
    {
        BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
        r.BaseStream.Position = r.ReadInt32();
        ushort nameLength = r.ReadUInt16();
        ushort procedure = nameLength == 0xFFFF ? r.ReadUInt16() : (ushort)0;
        r.ReadBytes(nameLength == 0xFFFF ? 0 : nameLength * 2);
        r.ReadUInt16();
        List<object> values = new List<object>();
        Dictionary<string, object> vars = new Dictionary<string, object>();
        while (r.BaseStream.Position < message.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)).ToLowerInvariant();
            r.ReadByte();
            object value = ReadValue(r);
            values.Add(value);
            if (name != "")
            {
                vars[name] = value;
            }
        }
        Execute(w, session, procedure == 10 ? Convert.ToString(values[0]) : null, vars, true);
    }

    /// <summary>
    /// One value with its TYPE_INFO, as an RPC carries it
    /// </summary>
    private static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        int length;
        switch (type)
        {
            case 0xE7:
            case 0xEF:
                ushort max = r.ReadUInt16();
                r.ReadBytes(5);
                if (max == 0xFFFF)
                {
                    if (r.ReadUInt64() == ulong.MaxValue)
                    {
                        return null;
                    }
                    MemoryStream text = new MemoryStream();
                    for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                    {
                        text.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                    }
                    return Encoding.Unicode.GetString(text.ToArray());
                }
                length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            case 0x26:
                r.ReadByte();
                length = r.ReadByte();
                return length == 0 ? null : length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? (object)r.ReadInt32() : r.ReadInt64();
            case 0x68:
                r.ReadByte();
                return r.ReadByte() == 0 ? null : (object)(r.ReadByte() != 0);
            case 0x6D:
                r.ReadByte();
                length = r.ReadByte();
                return length == 0 ? null : length == 4 ? r.ReadSingle() : (object)r.ReadDouble();
            case 0x6F:
                r.ReadByte();
                if (r.ReadByte() == 0)
                {
                    return null;
                }
                int days = r.ReadInt32();
                return Epoch.AddDays(days).AddMilliseconds(Math.Round(r.ReadUInt32() * 10 / 3.0));
            default:
                // Parameters of any other type, such as decimal or varbinary, throw here, while
                // SQL Server accepts them.
                throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
        }
    }

    /// <summary>
    /// Runs a batch (null: a procedure other than sp_executesql, which this stand-in lacks) and writes what each statement gave, then an error if one came, then the last DONE
    /// </summary>
    private static void Execute(BinaryWriter w, TSqlSession session, string sql, Dictionary<string, object> vars, bool rpc)
    {
        string error = null;
        // One lock shared by every connection runs statements one batch at a time across all
        // clients, where SQL Server runs sessions side by side.
        lock (Gate)
        {
            session.Results.Clear();
            try
            {
                if (sql == null)
                {
                    // Only sp_executesql can be called as a procedure; SQL Server runs any stored
                    // procedure called by RPC.
                    throw new TSqlException("Only sp_executesql can be called as a procedure here.");
                }
                session.Run(sql, vars);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
        }
        foreach (SqlResult result in session.Results)
        {
            if (result.Names != null)
            {
                Rows(w, result);
            }
            Done(w, rpc ? 0xFF : 0xFD, 0x01 | (result.HasCount ? 0x10 : 0), result.Command, result.Count);
        }
        if (error != null)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter e = new BinaryWriter(body, Encoding.Unicode);
            // Every failure goes out as error number 50000 at severity 16, carrying the
            // exception's message. SQL Server gives each kind of error its own number and text.
            e.Write(50000);
            e.Write((byte)1);
            e.Write((byte)16);
            e.Write((ushort)error.Length);
            e.Write(Encoding.Unicode.GetBytes(error));
            BVarChar(e, "backend");
            BVarChar(e, "");
            e.Write(1);
            w.Write((byte)0xAA);
            w.Write((ushort)body.Length);
            w.Write(body.ToArray());
        }
        if (rpc)
        {
            w.Write((byte)0x79);
            w.Write(0);
        }
        Done(w, rpc ? 0xFE : 0xFD, error != null ? 0x02 : 0, 0, 0);
    }

    private static void Done(BinaryWriter w, int token, int status, int command, long count)
    {
        w.Write((byte)token);
        w.Write((ushort)status);
        w.Write((ushort)command);
        w.Write(count);
    }

    private static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    /// <summary>
    /// The TDS type of a column: i int, l bigint, b bit, f float, d datetime, s nvarchar; from its values, else its declared type
    /// </summary>
    private static char ColumnType(SqlResult result, int column)
    {
        // Column types are taken from the values in this result, and the declared type is used
        // only when every value is null. The same column can therefore come back as int in one
        // result and bigint in another, while SQL Server always reports the declared type.
        List<object> values = result.Rows.Select(row => row[column]).Where(v => v != null && !(v is DBNull)).ToList();
        if (values.Count == 0)
        {
            string declared = result.DeclaredTypes[column].ToLowerInvariant();
            return declared.Contains("int") ? 'i' : declared.Contains("date") ? 'd' : declared == "bit" ? 'b' : declared == "real" || declared == "float" ? 'f' : 's';
        }
        if (values.Any(v => v is string || v is byte[]))
        {
            return 's';
        }
        if (values.All(v => v is DateTime))
        {
            return 'd';
        }
        if (values.All(v => v is bool))
        {
            return 'b';
        }
        if (values.Any(v => v is double || v is float || v is decimal))
        {
            return 'f';
        }
        return values.All(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? 'i' : 'l';
    }

    /// <summary>
    /// COLMETADATA, then a ROW for each row
    /// </summary>
    private static void Rows(BinaryWriter w, SqlResult result)
    {
        char[] types = Enumerable.Range(0, result.Names.Length).Select(c => ColumnType(result, c)).ToArray();
        w.Write((byte)0x81);
        w.Write((ushort)types.Length);
        for (int c = 0; c < types.Length; c++)
        {
            w.Write(0);
            w.Write((ushort)0x0001);
            switch (types[c])
            {
                case 'i':
                    w.Write(new byte[] { 0x26, 4 });
                    break;
                case 'l':
                    w.Write(new byte[] { 0x26, 8 });
                    break;
                case 'b':
                    w.Write(new byte[] { 0x68, 1 });
                    break;
                case 'f':
                    w.Write(new byte[] { 0x6D, 8 });
                    break;
                case 'd':
                    w.Write(new byte[] { 0x6F, 8 });
                    break;
                default:
                    w.Write(new byte[] { 0xE7, 0x40, 0x1F });
                    w.Write(Collation);
                    break;
            }
            BVarChar(w, result.Names[c]);
        }
        foreach (object[] row in result.Rows)
        {
            w.Write((byte)0xD1);
            for (int c = 0; c < types.Length; c++)
            {
                object value = row[c] is DBNull ? null : row[c];
                if (value == null)
                {
                    w.Write(types[c] == 's' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                    continue;
                }
                switch (types[c])
                {
                    case 'i':
                        w.Write((byte)4);
                        w.Write(Convert.ToInt32(value));
                        break;
                    case 'l':
                        w.Write((byte)8);
                        w.Write(Convert.ToInt64(value));
                        break;
                    case 'b':
                        w.Write((byte)1);
                        w.Write((byte)(Convert.ToBoolean(value) ? 1 : 0));
                        break;
                    case 'f':
                        w.Write((byte)8);
                        w.Write(Convert.ToDouble(value));
                        break;
                    case 'd':
                        DateTime date = (DateTime)value;
                        w.Write((byte)8);
                        w.Write((date.Date - Epoch).Days);
                        w.Write((uint)Math.Min(Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3), 25919999));
                        break;
                    default:
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                        break;
                }
            }
        }
    }
}
