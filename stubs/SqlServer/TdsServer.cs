// Stand-in for SQL Server, which cannot be installed here: a small TDS server on loopback that
// answers what System.Data.SqlClient sends for stored procedures. Procedure X is the file X.sql
// of the folder it was started with, run on one in-memory SQLite database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Jaldetra.Stubs.SqlServer
{
    /// <summary>
    /// Stand-in for SQL Server: logins, stored procedure calls and their results over TDS
    /// </summary>
    public sealed class TdsServer : IDisposable
    {
        /// <summary>
        /// Collation sent at login and with each nvarchar column (Latin1_General, CI_AS)
        /// </summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>
        /// Folder of the procedures' .sql files
        /// </summary>
        private readonly string folder;
        /// <summary>
        /// Database that all connections share, one request at a time
        /// </summary>
        private readonly SqliteConnection database = new SqliteConnection("Data Source=:memory:");
        /// <summary>
        /// Listener on 127.0.0.1
        /// </summary>
        private readonly TcpListener listener;

        /// <summary>
        /// Creates the database from schema.sql of the folder, then listens on the port (0: a free one)
        /// </summary>
        public TdsServer(int port, string folder)
        {
            this.folder = folder;
            database.Open();
            using (SqliteCommand schema = database.CreateCommand())
            {
                schema.CommandText = File.ReadAllText(Path.Combine(folder, "schema.sql"));
                schema.ExecuteNonQuery();
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Port listened on
        /// </summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// Runs the server: arguments are the port and the procedures' folder
        /// </summary>
        public static void Main(string[] args)
        {
            using (TdsServer server = new TdsServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Stand-in SQL Server listening on 127.0.0.1,{0}", server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Stops listening and closes the database
        /// </summary>
        public void Dispose()
        {
            listener.Stop();
            database.Dispose();
        }

        /// <summary>
        /// Serves each connection on its own thread until the listener stops
        /// </summary>
        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // Dispose stopped the listener: Accept either was waiting (SocketException) or came
                // back to a stopped listener (InvalidOperationException).
            }
        }

        /// <summary>
        /// Answers the connection's messages: PRELOGIN, LOGIN7 and RPC
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = Receive(stream, out type);
                        Send(stream, type == 0x12 ? PreLogin() : type == 0x10 ? Login() : type == 0x03 ? Call(message)
                            : throw new NotSupportedException("TDS message type " + type));
                    }
                }
                catch (Exception)
                {
                    // The client closed the connection, or sent what this stand-in does not read:
                    // only this connection ends, the server goes on.
                }
            }
        }

        /// <summary>
        /// Reads one message, packet by packet, up to the packet that ends it
        /// </summary>
        private static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] data = new byte[(header[2] << 8 | header[3]) - header.Length];
                stream.ReadExactly(data);
                message.Write(data);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        /// <summary>
        /// Sends a reply in packets of the default size, 4096 bytes
        /// </summary>
        private static void Send(Stream stream, byte[] reply)
        {
            byte id = 1;
            for (int offset = 0; ; offset += 4088)
            {
                int length = Math.Min(4088, reply.Length - offset);
                bool last = offset + length == reply.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
                stream.Write(reply, offset, length);
                if (last)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// PRELOGIN answer: version 16, and encryption not supported, so the client does not start TLS
        /// </summary>
        private static byte[] PreLogin()
        {
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 };
        }

        /// <summary>
        /// LOGIN7 answer, whatever the login: the collation, the acknowledgement and a done token
        /// </summary>
        private static byte[] Login()
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            writer.Write(Collation);
            writer.Write((byte)0);
            const string name = "Stand-in SQL Server";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + 2 * name.Length));
            writer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            WriteName(writer, name);
            writer.Write(new byte[] { 16, 0, 0, 0 });
            WriteDone(writer, 0xFD, 0, 0, 0);
            return reply.ToArray();
        }

        /// <summary>
        /// Runs the stored procedure that an RPC request names, with its parameters
        /// </summary>
        private byte[] Call(byte[] message)
        {
            // ALL_HEADERS, then the procedure's name and two option bytes
            int position = BitConverter.ToInt32(message, 0);
            int nameLength = 2 * BitConverter.ToUInt16(message, position);
            string name = Encoding.Unicode.GetString(message, position + 2, nameLength).Replace("[", "").Replace("]", "");
            name = name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? name.Substring(4) : name;
            position += nameLength + 4;

            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            lock (database)
            {
                using (SqliteCommand command = database.CreateCommand())
                {
                    while (position < message.Length)
                    {
                        // Name, status byte, then the typed value
                        string parameter = Encoding.Unicode.GetString(message, position + 1, 2 * message[position]);
                        position += 2 + 2 * message[position];
                        command.Parameters.AddWithValue(parameter, ReadValue(message, ref position));
                    }
                    string path = Path.Combine(folder, name + ".sql");
                    if (!File.Exists(path))
                    {
                        WriteError(writer, 2812, "Could not find stored procedure '" + name + "'.");
                        return reply.ToArray();
                    }
                    command.CommandText = File.ReadAllText(path);
                    try
                    {
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0)
                                {
                                    WriteResult(writer, reader);
                                }
                            } while (reader.NextResult());
                            // Rows affected, or none (-1) when no INSERT, UPDATE or DELETE ran
                            WriteDone(writer, 0xFE, (ushort)(reader.RecordsAffected < 0 ? 0 : 0x10), 0xE0, reader.RecordsAffected);
                        }
                    }
                    catch (SqliteException exception)
                    {
                        WriteError(writer, 50000, exception.Message);
                    }
                }
            }
            return reply.ToArray();
        }

        /// <summary>
        /// Reads a parameter's value: int, bigint, bit, float or nvarchar up to 4000 characters, else the request is not read
        /// </summary>
        private static object ReadValue(byte[] message, ref int position)
        {
            byte type = message[position];
            if (type == 0xE7 && BitConverter.ToUInt16(message, position + 1) != 0xFFFF)
            {
                // Maximum length, collation, then length (FFFF: NULL) and the UTF-16 text
                int length = BitConverter.ToUInt16(message, position + 8);
                position += 10 + (length == 0xFFFF ? 0 : length);
                return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(message, position - length, length);
            }
            if (type != 0x26 && type != 0x68 && type != 0x6D)
            {
                throw new NotSupportedException("Parameter type " + type);
            }
            // Maximum length, then length (0: NULL) and the little-endian value
            int size = message[position + 2];
            position += 3 + size;
            int start = position - size;
            return size == 0 ? DBNull.Value : type == 0x68 ? message[start] != 0 : type == 0x6D ? BitConverter.ToDouble(message, start)
                : size == 8 ? BitConverter.ToInt64(message, start) : (object)BitConverter.ToInt32(message, start);
        }

        /// <summary>
        /// Writes a result set: its columns, its rows and a done token with the row count
        /// </summary>
        private static void WriteResult(BinaryWriter writer, SqliteDataReader reader)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            writer.Write((byte)0x81);
            writer.Write((ushort)reader.FieldCount);
            byte[] types = new byte[reader.FieldCount];
            for (int i = 0; i < types.Length; i++)
            {
                // SQLite types each value, not each column: integers alone make a bigint column,
                // numbers a float one, anything else nvarchar(max).
                List<object> values = rows.Select(row => row[i]).Where(value => value != DBNull.Value).ToList();
                types[i] = (byte)(values.Count > 0 && values.All(value => value is long) ? 0x26
                    : values.Count > 0 && values.All(value => value is long || value is double) ? 0x6D : 0xE7);
                // User type, nullable flag, type info and name
                writer.Write(0);
                writer.Write((ushort)1);
                writer.Write(types[i]);
                if (types[i] == 0xE7)
                {
                    writer.Write((ushort)0xFFFF);
                    writer.Write(Collation);
                }
                else
                {
                    writer.Write((byte)8);
                }
                WriteName(writer, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                writer.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i] == 0xE7 && row[i] != DBNull.Value)
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        writer.Write((ulong)text.Length);
                        if (text.Length > 0)
                        {
                            writer.Write(text.Length);
                            writer.Write(text);
                        }
                        writer.Write(0);
                    }
                    else if (types[i] == 0xE7)
                    {
                        writer.Write(ulong.MaxValue);
                    }
                    else if (row[i] == DBNull.Value)
                    {
                        writer.Write((byte)0);
                    }
                    else
                    {
                        writer.Write((byte)8);
                        writer.Write(types[i] == 0x26 ? BitConverter.GetBytes(Convert.ToInt64(row[i])) : BitConverter.GetBytes(Convert.ToDouble(row[i])));
                    }
                }
            }
            // Count of a SELECT: SqlClient leaves it out of the rows affected.
            WriteDone(writer, 0xFF, 0x11, 0xC1, rows.Count);
        }

        /// <summary>
        /// Writes an error of class 16 and the done token that ends the failed call
        /// </summary>
        private static void WriteError(BinaryWriter writer, int number, string text)
        {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(14 + 2 * text.Length));
            writer.Write(number);
            writer.Write(new byte[] { 1, 16 });
            writer.Write((ushort)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
            // No server or procedure name, line 0
            writer.Write(new byte[6]);
            WriteDone(writer, 0xFE, 0x02, 0xE0, 0);
        }

        /// <summary>
        /// Writes a name with its length in characters on one byte
        /// </summary>
        private static void WriteName(BinaryWriter writer, string name)
        {
            writer.Write((byte)name.Length);
            writer.Write(Encoding.Unicode.GetBytes(name));
        }

        /// <summary>
        /// Writes a done token: DONE, DONEPROC or DONEINPROC
        /// </summary>
        private static void WriteDone(BinaryWriter writer, byte token, ushort status, ushort command, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }
    }
}
