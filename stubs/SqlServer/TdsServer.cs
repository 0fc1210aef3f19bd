// Stand-in for SQL Server, used to run SqlServerManager on these machines: the TDS 7.4 side that
// SqlClient talks to (PRELOGIN without encryption, LOGIN7, SQL batches and sp_executesql RPCs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private const byte PacketSqlBatch = 0x01;
        private const byte PacketRpc = 0x03;
        private const byte PacketReply = 0x04;
        private const byte PacketAttention = 0x06;
        private const byte PacketLogin7 = 0x10;
        private const byte PacketPrelogin = 0x12;
        private const int ReplyPacketSize = 4096;

        private readonly TcpListener _listener;
        private readonly SqlEngine _engine = new SqlEngine();

        public int Port { get; private set; }

        private TdsServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// Listens on 127.0.0.1; port 0 takes a free one, read back from Port.
        /// </summary>
        public static TdsServer Start(int port)
        {
            var server = new TdsServer(port);
            server._listener.Start();
            server.Port = ((IPEndPoint)server._listener.LocalEndpoint).Port;
            new Thread(server.AcceptLoop) { IsBackground = true }.Start();
            return server;
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        switch (type)
                        {
                            case PacketPrelogin:
                                Send(stream, PreloginReply());
                                break;
                            case PacketLogin7:
                                Send(stream, LoginReply(message));
                                break;
                            case PacketSqlBatch:
                            case PacketRpc:
                                Send(stream, Execute(message, type == PacketRpc));
                                break;
                            case PacketAttention:
                                var attention = new TdsWriter();
                                attention.Done(TdsWriter.TokenDone, 0x20, 0, -1);
                                Send(stream, attention.ToArray());
                                break;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private byte[] Execute(byte[] message, bool rpc)
        {
            var writer = new TdsWriter();
            var inProcDone = rpc ? TdsWriter.TokenDoneInProc : TdsWriter.TokenDone;
            try
            {
                var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                var sql = rpc ? Rpc(message, parameters) : Batch(message);
                foreach (var result in _engine.Run(sql, parameters))
                {
                    if (result.Names != null)
                        writer.ResultSet(result);
                    var count = result.Names != null ? result.Rows.Count : result.RecordsAffected;
                    writer.Done(inProcDone, (ushort)(count >= 0 ? 0x11 : 0x01), (ushort)(result.Names != null ? 0xC1 : 0), Math.Max(count, 0));
                }
                writer.Done(rpc ? TdsWriter.TokenDoneProc : TdsWriter.TokenDone, 0, 0, 0);
            }
            catch (Exception ex)
            {
                writer.Error(ex.Message);
                writer.Done(rpc ? TdsWriter.TokenDoneProc : TdsWriter.TokenDone, 0x02, 0, 0);
            }
            return writer.ToArray();
        }

        private static byte[] PreloginReply()
        {
            // Options VERSION, ENCRYPTION (not supported, so no TLS), INSTOPT, THREADID and MARS.
            var data = new byte[][] { new byte[] { 11, 0, 0x0B, 0xB8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            var reply = new MemoryStream();
            var offset = data.Length * 5 + 1;
            for (var i = 0; i < data.Length; i++)
            {
                reply.Write(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)data[i].Length }, 0, 5);
                offset += data[i].Length;
            }
            reply.WriteByte(0xFF);
            foreach (var option in data)
                reply.Write(option, 0, option.Length);
            return reply.ToArray();
        }

        private static byte[] LoginReply(byte[] login)
        {
            // Any login is accepted; the database asked for is echoed back.
            var packetSize = BitConverter.ToInt32(login, 8);
            var databaseOffset = BitConverter.ToUInt16(login, 68);
            var databaseLength = BitConverter.ToUInt16(login, 70);
            var database = databaseLength == 0 ? "master" : Encoding.Unicode.GetString(login, databaseOffset, databaseLength * 2);

            var writer = new TdsWriter();
            writer.EnvChange(1, database, "master");
            writer.CollationChange();
            writer.EnvChange(4, packetSize.ToString(), "4096");
            writer.LoginAck();
            writer.Done(TdsWriter.TokenDone, 0, 0, 0);
            return writer.ToArray();
        }

        private static string Batch(byte[] message)
        {
            var headersLength = BitConverter.ToInt32(message, 0);
            return Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
        }

        /// <summary>
        /// sp_executesql: the statement, the declarations, then each parameter by name.
        /// </summary>
        private static string Rpc(byte[] message, Dictionary<string, object> parameters)
        {
            var reader = new TdsReader(message, BitConverter.ToInt32(message, 0));
            var nameLength = reader.UShort();
            // Only sp_executesql is run, whether it is given by name or by procedure id. Any other
            // procedure ends in an error, while SQL Server runs whatever stored procedure is
            // called.
            if (nameLength == 0xFFFF)
            {
                var procId = reader.UShort();
                if (procId != 10)
                    throw new NotSupportedException("Jen sp_executesql je podporováno, ne procedura " + procId + ".");
            }
            else
            {
                var name = reader.Unicode(nameLength);
                if (!name.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException("Jen sp_executesql je podporováno, ne " + name + ".");
            }
            reader.UShort();

            string sql = null;
            var index = 0;
            while (!reader.AtEnd)
            {
                string name;
                var value = reader.Parameter(out name);
                if (index == 0)
                    sql = (string)value;
                else if (index > 1)
                    parameters[name] = value;
                index++;
            }
            return sql;
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(stream, header, 8))
                    return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body, body.Length))
                    return null;
                message.Write(body, 0, body.Length);
                // The status bit 0x01 ends the message; the reset flag of a pooled connection is
                // ignored.
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return false;
                read += n;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] message)
        {
            var offset = 0;
            byte packetId = 1;
            do
            {
                // Replies are cut into packets of a fixed 4096 bytes, whatever packet size the
                // login reply reported. SQL Server splits them at the size negotiated at login.
                var length = Math.Min(ReplyPacketSize - 8, message.Length - offset);
                var last = offset + length >= message.Length;
                var total = length + 8;
                var header = new byte[] { PacketReply, (byte)(last ? 1 : 0), (byte)(total >> 8), (byte)total, 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(message, offset, length);
                offset += length;
            }
            while (offset < message.Length);
            stream.Flush();
        }
    }
}
