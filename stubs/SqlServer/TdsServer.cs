// A stand-in for Microsoft SQL Server, for running Evrerel.AddOnWait.Infrastructure and its tests on machines that have none.
// It speaks just enough plaintext TDS 7.4 for Microsoft.Data.SqlClient (clients connect with Encrypt=False), accepts any login,
// and runs each SQL batch and each sp_executesql call on one SQLite database, rewriting only the T-SQL that RawSql sends and SQLite lacks.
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
using Microsoft.Data.Sqlite;

namespace Stubs.SqlServer
{
    public class TdsServer
    {
        const int PacketData = 4088;
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        const string TableName = "trim(replace(replace($1,'[dbo].',''),'dbo.',''),'[]')"; // object_id's argument as a SQLite table name
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpListener listener;
        readonly SqliteConnection db;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public TdsServer(int port, string file)
        {
            db = new SqliteConnection("Data Source=" + file);
            db.Open();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Length > 1 ? args[1] : "sqlserver.db");
            Console.WriteLine($"Stand-in SQL Server listening on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        // Only PRELOGIN, LOGIN7, SQL batch and RPC packets are answered here. Any
                        // other type, such as a transaction-manager request, is read and dropped
                        // with no reply, whereas SQL Server answers it.
                        var (type, message) = Read(stream);
                        var reply = new Reply();
                        if (type == 0x12) reply.W.Write(new byte[] { 0x01, 0, 6, 0, 1, 0xFF, 0x02 }); // PRELOGIN: encryption not supported
                        else if (type == 0x10) Login(reply);
                        else if (type == 0x01 || type == 0x03) Execute(reply, message, type == 0x03);
                        else continue;
                        reply.Send(stream);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static (byte, byte[]) Read(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            } while ((header[1] & 0x01) == 0);
            return (header[0], message.ToArray());
        }

        /// <summary>
        /// Acknowledges any login without checking user, password or requested database, unlike SQL
        /// Server. Every connection then works on the one SQLite file given to the constructor.
        /// </summary>
        static void Login(Reply reply)
        {
            reply.W.Write(new byte[] { 0xE3, 8, 0, 7, 5 }); // ENVCHANGE: SQL collation
            reply.W.Write(Collation);
            reply.W.Write((byte)0);
            var name = "SQLite stand-in";
            reply.W.Write((byte)0xAD); // LOGINACK
            reply.W.Write((ushort)(10 + name.Length * 2));
            reply.W.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            reply.BVarChar(name);
            reply.W.Write(new byte[] { 16, 0, 0, 0 });
            reply.Done(0xFD, 0, 0);
        }

        void Execute(Reply reply, byte[] message, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            int status = 0;
            try
            {
                // Requests from every connection run one at a time on the single shared SQLite
                // connection, not in separate sessions as on SQL Server.
                lock (db)
                {
                    using var command = db.CreateCommand();
                    var input = new BinaryReader(new MemoryStream(message));
                    int start = input.ReadInt32(); // ALL_HEADERS
                    string sql = rpc ? null : Encoding.Unicode.GetString(message, start, message.Length - start);
                    // The procedure id is skipped without a check, so every RPC is run as
                    // sp_executesql with its first parameter as the statement text. SQL Server
                    // runs whichever procedure the request names.
                    input.BaseStream.Position = start + 6; // 0xFFFF, procedure id 10 (sp_executesql), option flags
                    while (rpc && input.BaseStream.Position < message.Length)
                    {
                        var name = Encoding.Unicode.GetString(input.ReadBytes(input.ReadByte() * 2));
                        input.ReadByte();
                        var value = Value(input);
                        if (sql == null) sql = (string)value;
                        else if (name != "") command.Parameters.AddWithValue(name, value);
                    }
                    command.CommandText = Rewrite(sql);
                    using var reader = command.ExecuteReader();
                    do
                    {
                        if (reader.FieldCount > 0) Result(reply, reader, done);
                    } while (reader.NextResult());
                    if (reader.RecordsAffected >= 0 && Regex.IsMatch(command.CommandText, @"^\s*(insert|update|delete)\b", Options)) reply.Done(done, 0x11, reader.RecordsAffected);
                }
            }
            catch (Exception e)
            {
                status = 0x02;
                var text = e.Message;
                reply.W.Write((byte)0xAA); // ERROR
                reply.W.Write((ushort)(14 + text.Length * 2));
                // The error number is SQLite's result code, or 50000 for any other exception,
                // rather than SQL Server's own numbers, and every error is sent with state 1 and
                // class 16.
                reply.W.Write((e as SqliteException)?.SqliteErrorCode ?? 50000);
                reply.W.Write(new byte[] { 1, 16 });
                reply.W.Write((ushort)text.Length);
                reply.W.Write(Encoding.Unicode.GetBytes(text));
                reply.W.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
            }
            reply.Done(rpc ? (byte)0xFE : (byte)0xFD, status, 0);
        }

        static void Result(Reply reply, SqliteDataReader reader, byte done)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var types = new byte[reader.FieldCount];
            reply.W.Write((byte)0x81); // COLMETADATA
            reply.W.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                var values = rows.Select(row => row[i]).Where(v => v is not DBNull).ToList();
                // Column types come from the returned values, not from the declared types. All
                // integers give an 8-byte bigint, integers mixed with reals give float, all blobs
                // give varbinary(max), and anything else gives nvarchar(max). A column with only
                // NULLs, or with no rows, counts as bigint. SQL Server reports declared types such
                // as int or datetime.
                types[i] = values.All(v => v is long) ? (byte)0x26 : values.All(v => v is long or double) ? (byte)0x6D : values.All(v => v is byte[]) ? (byte)0xA5 : (byte)0xE7;
                reply.W.Write(0);
                reply.W.Write((ushort)1);
                reply.W.Write(types[i]);
                if (types[i] == 0x26 || types[i] == 0x6D) reply.W.Write((byte)8);
                else reply.W.Write((ushort)0xFFFF);
                if (types[i] == 0xE7) reply.W.Write(Collation);
                reply.BVarChar(reader.GetName(i));
            }
            foreach (var row in rows)
            {
                reply.W.Write((byte)0xD1); // ROW
                for (int i = 0; i < row.Length; i++)
                {
                    if (types[i] != 0x26 && types[i] != 0x6D)
                        reply.Plp(row[i] is DBNull ? null : row[i] as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture)));
                    else if (row[i] is DBNull) reply.W.Write((byte)0);
                    else
                    {
                        reply.W.Write((byte)8);
                        if (types[i] == 0x26) reply.W.Write((long)row[i]);
                        else reply.W.Write(Convert.ToDouble(row[i]));
                    }
                }
            }
            reply.Done(done, 0x11, rows.Count);
        }

        static object Value(BinaryReader input)
        {
            byte type = input.ReadByte();
            if (type == 0xE7 || type == 0xA5)
            {
                int max = input.ReadUInt16();
                if (type == 0xE7) input.ReadBytes(5);
                byte[] data;
                if (max == 0xFFFF)
                {
                    if (input.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                    var plp = new MemoryStream();
                    for (int n; (n = input.ReadInt32()) > 0;) plp.Write(input.ReadBytes(n));
                    data = plp.ToArray();
                }
                else
                {
                    int length = input.ReadUInt16();
                    if (length == 0xFFFF) return DBNull.Value;
                    data = input.ReadBytes(length);
                }
                return type == 0xE7 ? Encoding.Unicode.GetString(data) : data;
            }
            if (type == 0x63)
            {
                input.ReadBytes(9);
                int length = input.ReadInt32();
                return length < 0 ? DBNull.Value : Encoding.Unicode.GetString(input.ReadBytes(length));
            }
            if (type == 0x6C || type == 0x6A)
            {
                input.ReadBytes(2);
                byte scale = input.ReadByte();
                int length = input.ReadByte();
                if (length == 0) return DBNull.Value;
                bool negative = input.ReadByte() == 0;
                var magnitude = new byte[16];
                input.ReadBytes(length - 1).CopyTo(magnitude, 0);
                return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), negative, scale);
            }
            input.ReadByte();
            int size = input.ReadByte();
            if (size == 0) return DBNull.Value;
            var b = input.ReadBytes(size);
            // Any type not matched here throws NotSupportedException, which Execute sends back as
            // an error token, whereas SQL Server accepts such types.
            return type switch
            {
                0x26 => size == 1 ? b[0] : size == 2 ? BitConverter.ToInt16(b) : size == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b),
                0x6D => size == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                0x68 => b[0] != 0,
                0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(BitConverter.ToUInt32(b, 4) / 0.3),
                0x24 => new Guid(b),
                _ => throw new NotSupportedException($"TDS type 0x{type:X2}"),
            };
        }

        /// <summary>
        /// Only these T-SQL forms are translated. Any other T-SQL reaches SQLite as written and
        /// either fails or behaves as SQLite does.
        /// </summary>
        static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\bN'", "'");
            sql = Regex.Replace(sql, @"\[dbo\]\.", "", Options);
            sql = Regex.Replace(sql, @"^\s*select\s+top\s+0\s+(.*)$", "select $1 limit 0", Options);
            sql = Regex.Replace(sql, @"^\s*delete\s+(?!from\b)", "delete from ", Options);
            sql = Regex.Replace(sql, @"^SELECT name FROM sys\.columns WHERE object_id=object_id\((@\w+)\) AND is_computed=0$",
                "select name from pragma_table_xinfo(" + TableName + ") where hidden<2", Options);
            return Regex.Replace(sql, @"object_id\((@\w+),'U'\)", "(select 1 from sqlite_master where type='table' and name=" + TableName + ")", Options);
        }

        class Reply
        {
            readonly MemoryStream data = new MemoryStream();
            readonly List<long> ends = new List<long>(); // where a packet ends before it is full
            public readonly BinaryWriter W;

            public Reply()
            {
                W = new BinaryWriter(data);
            }

            int Used => (int)((data.Position - (ends.Count == 0 ? 0 : ends[^1])) % PacketData);

            public void BVarChar(string text)
            {
                W.Write((byte)text.Length);
                W.Write(Encoding.Unicode.GetBytes(text));
            }

            public void Done(byte token, int status, long count)
            {
                W.Write(token);
                W.Write((ushort)status);
                W.Write((ushort)0);
                W.Write(count);
            }

            // SqlClient fails on a PLP chunk that crosses a packet end: each chunk ends where its packet ends, or before.
            public void Plp(byte[] value)
            {
                if (value == null)
                {
                    W.Write(ulong.MaxValue);
                    return;
                }
                W.Write((long)value.Length);
                for (int at = 0, n; at < value.Length; at += n)
                {
                    if (PacketData - Used < 6) ends.Add(data.Position);
                    n = Math.Min(value.Length - at, (PacketData - Used - 4) & ~1);
                    W.Write(n);
                    W.Write(value, at, n);
                    if (at + n < value.Length) ends.Add(data.Position);
                }
                W.Write(0);
            }

            public void Send(Stream stream)
            {
                var output = new MemoryStream();
                var pieces = new List<(int At, int Length)>();
                long previous = 0;
                foreach (var end in ends.Append(data.Length))
                {
                    for (long at = previous; at < end; at += PacketData) pieces.Add(((int)at, (int)Math.Min(PacketData, end - at)));
                    previous = end;
                }
                for (int i = 0; i < pieces.Count; i++)
                {
                    int length = pieces[i].Length + 8;
                    output.Write(new byte[] { 0x04, (byte)(i == pieces.Count - 1 ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, (byte)(i + 1), 0 });
                    output.Write(data.GetBuffer(), pieces[i].At, pieces[i].Length);
                }
                stream.Write(output.ToArray());
            }
        }
    }
}
