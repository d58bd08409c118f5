// Stand-in for Microsoft SQL Server, for this project's tests and examples: it speaks only the TDS that
// System.Data.SqlClient 4.9.1 sends for MilaTor, and runs each statement on SQLite, one file a database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    public static class TdsServer
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>
        /// dotnet run -- &lt;port&gt; &lt;data folder&gt; [script.sql]
        /// </summary>
        public static void Main(string[] args)
        {
            int port = Start(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null);
            Console.WriteLine("Listening on 127.0.0.1," + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Runs the script, if any, then listens on 127.0.0.1:port (0 = any free port) and returns the bound port.
        /// </summary>
        public static int Start(int port, string folder, string script)
        {
            Directory.CreateDirectory(folder);
            if (script != null)
                using (SqliteConnection db = Open())
                    Prepare(db, folder, File.ReadAllText(script), new HashSet<string>()).ExecuteNonQuery();
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, folder)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static SqliteConnection Open()
        {
            SqliteConnection db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            return db;
        }

        /// <summary>
        /// Each client connection has its own SQLite connection, so a transaction stays on its connection.
        /// </summary>
        private static void Serve(TcpClient client, string folder)
        {
            using (client)
            using (SqliteConnection db = Open())
            {
                NetworkStream stream = client.GetStream();
                HashSet<string> attached = new HashSet<string>();
                try
                {
                    while (true)
                    {
                        int type;
                        byte[] message = Read(stream, out type);
                        MemoryStream answer = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(answer, Encoding.Unicode);
                        if (type == 0x12)
                            // PRELOGIN: VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS, then their data.
                            w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2, 0, 0 });
                        else if (type == 0x10)
                        {
                            // LOGIN7: ENVCHANGE with the SQL collation, LOGINACK for TDS 7.4, DONE.
                            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
                            w.Write(Collation);
                            w.Write((byte)0);
                            w.Write((byte)0xAD);
                            w.Write((short)(10 + 2 * "SqlServerStub".Length));
                            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                            BVarChar(w, "SqlServerStub");
                            w.Write(new byte[] { 15, 0, 0, 0 });
                            Done(w, 0, 0, 0);
                        }
                        else
                            Run(w, db, folder, attached, message, type);
                        Send(stream, answer.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client has closed the connection.
                }
            }
        }

        /// <summary>
        /// Reads one message, which may span several packets.
        /// </summary>
        private static byte[] Read(Stream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static void Send(Stream stream, byte[] data)
        {
            byte id = 1;
            for (int offset = 0; offset < data.Length; offset += 4088)
            {
                int size = Math.Min(4088, data.Length - offset);
                stream.Write(new byte[] { 4, (byte)(offset + size == data.Length ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id++, 0 });
                stream.Write(data, offset, size);
            }
        }

        /// <summary>
        /// A SQL batch (0x01) or an sp_executesql RPC (0x03): runs it and writes its rows, or the error, and DONE.
        /// </summary>
        private static void Run(BinaryWriter w, SqliteConnection db, string folder, HashSet<string> attached, byte[] message, int type)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(message));
            r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
            List<string[]> parameters = new List<string[]>();
            if (type == 0x01)
                parameters.Add(new[] { "", Encoding.Unicode.GetString(r.ReadBytes(message.Length - (int)r.BaseStream.Position)) });
            else
            {
                r.ReadBytes(6); // 0xFFFF, proc id 10 (sp_executesql), option flags
                while (r.BaseStream.Position < message.Length)
                {
                    string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                    r.ReadBytes(9); // status, NVARCHAR (0xE7), max length, collation
                    ushort length = r.ReadUInt16();
                    parameters.Add(new[] { name, length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length)) });
                }
            }
            try
            {
                SqliteCommand command = Prepare(db, folder, parameters[0][1], attached);
                // The statement and its declarations come first, then the values.
                for (int i = 2; i < parameters.Count; i++)
                    command.Parameters.AddWithValue(parameters[i][0], (object)parameters[i][1] ?? DBNull.Value);
                if (command.CommandText.Trim().Length == 0)
                {
                    Done(w, 0, 0, 0);
                    return;
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    long rows = 0;
                    if (reader.FieldCount > 0)
                    {
                        w.Write((byte)0x81);
                        w.Write((short)reader.FieldCount);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // user type, flags (nullable), NVARCHAR(4000), name
                            w.Write(0);
                            w.Write((short)1);
                            w.Write((byte)0xE7);
                            w.Write((short)8000);
                            w.Write(Collation);
                            BVarChar(w, reader.GetName(i));
                        }
                        for (; reader.Read(); rows++)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                byte[] value = reader.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                                w.Write((ushort)(value == null ? 0xFFFF : value.Length));
                                w.Write(value ?? new byte[0]);
                            }
                        }
                    }
                    Done(w, 0x10, reader.FieldCount > 0 ? 0xC1 : 0, reader.FieldCount > 0 ? rows : reader.RecordsAffected);
                }
            }
            catch (Exception e)
            {
                // ERROR (number 50000, state 1, class 16) and DONE with the error bit: SqlClient throws SqlException.
                w.Flush();
                ((MemoryStream)w.BaseStream).SetLength(0);
                w.Write((byte)0xAA);
                w.Write((short)(14 + 2 * e.Message.Length));
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                w.Write((short)e.Message.Length);
                w.Write(e.Message.ToCharArray());
                w.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
                Done(w, 2, 0, 0);
            }
        }

        /// <summary>
        /// Attaches each [db] named as [db]..table, from db.db in the folder, and turns the statement into SQLite's form.
        /// </summary>
        private static SqliteCommand Prepare(SqliteConnection db, string folder, string sql, HashSet<string> attached)
        {
            foreach (Match database in Regex.Matches(sql, @"\[([^\]]+)\]\.\."))
                if (attached.Add(database.Groups[1].Value))
                {
                    SqliteCommand attach = db.CreateCommand();
                    attach.CommandText = "ATTACH DATABASE @file AS [" + database.Groups[1].Value + "]";
                    attach.Parameters.AddWithValue("@file", Path.Combine(folder, database.Groups[1].Value + ".db"));
                    attach.ExecuteNonQuery();
                }
            SqliteCommand command = db.CreateCommand();
            // SQLite has no session date format, and its transactions are serializable already.
            command.CommandText = Regex.Replace(sql.Replace("]..", "]."), @"(?i)SET\s+(DATEFORMAT\s+\w+|TRANSACTION\s+ISOLATION\s+LEVEL\s+(READ\s+)?\w+)", "");
            return command;
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(text.ToCharArray());
        }

        private static void Done(BinaryWriter w, short status, int command, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((short)command);
            w.Write(count);
        }
    }
}
