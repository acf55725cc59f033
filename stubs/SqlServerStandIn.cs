// Stand-in for SQL Server: answers the TDS that System.Data.SqlClient uses (pre-login, login, SQL
// batches) on 127.0.0.1:1433, accepts any login without checking it, and runs each batch on one
// in-memory SQLite database, loaded at start from the file named by the first argument.
namespace SqlServerStandIn
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Microsoft.Data.Sqlite;

    internal class SqlServerStandIn
    {
        // Option table (VERSION, ENCRYPTION, INSTOPT, THREADID, MARS), then their data; encryption
        // 2 means not supported, so the client sends everything in the clear.
        static readonly byte[] PreLoginReply =
        {
            0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
            15, 0, 7, 208, 0, 0, 2, 0, 0
        };

        static SqliteConnection db = new SqliteConnection("Data Source=:memory:");

        private static void Main(string[] args)
        {
            db.Open();
            SqliteCommand load = db.CreateCommand();
            load.CommandText = File.ReadAllText(args[0]);
            load.ExecuteNonQuery();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                Stream stream = client.GetStream();
                while (true)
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

                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply);
                    // Only pre-login and login packets are recognised here; any other packet type,
                    // including RPC requests and attention signals, is read as a SQL batch,
                    // whereas SQL Server handles those differently.
                    if (header[0] == 0x12)
                    {
                        w.Write(PreLoginReply);
                    }
                    else if (header[0] == 0x10)
                    {
                        w.Write((byte)0xAD);
                        w.Write((short)(10 + 2 * "SqlServerStandIn".Length));
                        w.Write((byte)1);
                        w.Write(new byte[] { 0x74, 0, 0, 4 });
                        WriteBVarChar(w, "SqlServerStandIn");
                        w.Write(new byte[] { 15, 0, 7, 208 });
                        WriteDone(w, 0, 0);
                    }
                    else
                    {
                        byte[] batch = message.ToArray();
                        int skip = BitConverter.ToInt32(batch, 0);
                        // The batch text is run by SQLite, so it must be SQL that SQLite accepts,
                        // not T-SQL that only SQL Server understands.
                        Run(Encoding.Unicode.GetString(batch, skip, batch.Length - skip), w);
                    }
                    Send(stream, reply.ToArray());
                }
            }
            catch (EndOfStreamException)
            {
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
            }
            finally
            {
                client.Close();
            }
        }

        static void Run(string sql, BinaryWriter w)
        {
            Console.WriteLine(sql);
            lock (db)
            {
                try
                {
                    SqliteCommand cmd = db.CreateCommand();
                    cmd.CommandText = sql;
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        long count = r.RecordsAffected;
                        if (r.FieldCount > 0)
                        {
                            // Every column goes out as a nullable NVARCHAR(4000).
                            w.Write((byte)0x81);
                            w.Write((short)r.FieldCount);
                            for (int i = 0; i < r.FieldCount; i++)
                            {
                                w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                                WriteBVarChar(w, r.GetName(i));
                            }
                            for (count = 0; r.Read(); count++)
                            {
                                w.Write((byte)0xD1);
                                for (int i = 0; i < r.FieldCount; i++)
                                {
                                    byte[] text = r.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(r.GetString(i));
                                    w.Write((short)(text == null ? -1 : text.Length));
                                    w.Write(text ?? new byte[0]);
                                }
                            }
                        }
                        WriteDone(w, 0x10, count);
                    }
                }
                catch (SqliteException exc)
                {
                    w.Write((byte)0xAA);
                    // Every SQLite failure is reported with error number 50000 and severity 16,
                    // whatever went wrong, unlike SQL Server, which sends the number and severity
                    // of the actual error.
                    w.Write((short)(14 + 2 * exc.Message.Length));
                    w.Write(50000);
                    w.Write((byte)1);
                    w.Write((byte)16);
                    w.Write((short)exc.Message.Length);
                    w.Write(Encoding.Unicode.GetBytes(exc.Message));
                    w.Write((short)0);
                    w.Write(1);
                    WriteDone(w, 2, 0);
                }
            }
        }

        static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        static void WriteDone(BinaryWriter w, short status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((short)0);
            w.Write(count);
        }

        // Replies go out as packets of type 4 of at most 4096 bytes, the last one flagged.
        static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(4088, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
                stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
        }
    }
}
