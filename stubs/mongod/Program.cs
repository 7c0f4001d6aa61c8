// Stand-in for the MongoDB server (none is served for this machine): a small wire-protocol server
// on 127.0.0.1 and ::1 that keeps databases, collections and documents in memory, in insertion
// order, and answers the commands that MongoDB.Driver and libmongoc send for the connector.
// Usage: mongod [port] (27017 by default).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongodStandIn
{
    public static class Program
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;

        private static readonly Store store = new Store();
        private static int connectionIds;

        public static void Main(string[] args)
        {
            // The port is the bare first argument here, whereas the real server takes it through
            // its --port option.
            var port = args.Length > 0 ? int.Parse(args[0]) : 27017;
            var listeners = new[] { IPAddress.Loopback, IPAddress.IPv6Loopback }.Select(address => new TcpListener(address, port)).ToList();
            foreach (var listener in listeners)
            {
                listener.Start();
                _ = AcceptAsync(listener);
            }

            Console.Error.WriteLine($"mongod stand-in listening on 127.0.0.1:{port} and [::1]:{port}");
            Thread.Sleep(Timeout.Infinite);
        }

        private static async Task AcceptAsync(TcpListener listener)
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            var connectionId = Interlocked.Increment(ref connectionIds);
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new BinaryReader(stream);
                var writer = new BinaryWriter(stream);
                try
                {
                    while (true)
                    {
                        var length = reader.ReadInt32();
                        var requestId = reader.ReadInt32();
                        reader.ReadInt32();
                        var opCode = reader.ReadInt32();
                        var body = reader.ReadBytes(length - 16);
                        var reply = Handle(opCode, body, connectionId, out var replyOpCode);
                        if (reply != null)
                        {
                            writer.Write(16 + reply.Length);
                            writer.Write(0);
                            writer.Write(requestId);
                            writer.Write(replyOpCode);
                            writer.Write(reply);
                            writer.Flush();
                        }
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] Handle(int opCode, byte[] body, int connectionId, out int replyOpCode)
        {
            using (var input = new BinaryReader(new MemoryStream(body)))
            using (var output = new MemoryStream())
            using (var writer = new BinaryWriter(output))
            {
                if (opCode == OpQuery)
                {
                    // The legacy handshake: a command sent to <db>.$cmd, answered with OP_REPLY.
                    input.ReadInt32();
                    var collection = ReadCString(input);
                    input.ReadInt32();
                    input.ReadInt32();
                    var query = ReadDocument(input);
                    if (query.Contains("$query"))
                    {
                        query = query["$query"].AsBsonDocument;
                    }

                    query["$db"] = collection.Split('.')[0];
                    // Any command is run from OP_QUERY here, whereas recent real servers answer
                    // only hello and isMaster this way.
                    var answer = Execute(query, connectionId);
                    writer.Write(0);
                    writer.Write(0L);
                    writer.Write(0);
                    writer.Write(1);
                    writer.Write(answer.ToBson());
                    replyOpCode = OpReply;
                    return output.ToArray();
                }

                if (opCode != OpMsg)
                {
                    // Any other opcode ends the connection, because Serve catches the IOException,
                    // and this includes the compressed messages that the real server accepts.
                    throw new IOException($"unsupported opcode {opCode}");
                }

                var flags = input.ReadUInt32();
                var end = body.Length - ((flags & 1) != 0 ? 4 : 0);
                BsonDocument command = null;
                var sequences = new List<(string Name, BsonArray Documents)>();
                while (input.BaseStream.Position < end)
                {
                    var kind = input.ReadByte();
                    if (kind == 0)
                    {
                        command = ReadDocument(input);
                        continue;
                    }

                    var sectionEnd = input.BaseStream.Position + input.ReadInt32();
                    var name = ReadCString(input);
                    var documents = new BsonArray();
                    while (input.BaseStream.Position < sectionEnd)
                    {
                        documents.Add(ReadDocument(input));
                    }

                    sequences.Add((name, documents));
                }

                foreach (var (name, documents) in sequences)
                {
                    command[name] = documents;
                }

                var result = Execute(command, connectionId);
                replyOpCode = OpMsg;
                // moreToCome: the client expects no answer.
                if ((flags & 2) != 0)
                {
                    return null;
                }

                writer.Write(0u);
                writer.Write((byte)0);
                writer.Write(result.ToBson());
                return output.ToArray();
            }
        }

        private static string ReadCString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            byte b;
            while ((b = reader.ReadByte()) != 0)
            {
                bytes.Add(b);
            }

            return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static BsonDocument ReadDocument(BinaryReader reader)
        {
            var length = reader.ReadInt32();
            var bytes = new byte[length];
            BitConverter.GetBytes(length).CopyTo(bytes, 0);
            reader.Read(bytes, 4, length - 4);
            return BsonSerializer.Deserialize<BsonDocument>(bytes);
        }

        private static BsonDocument Execute(BsonDocument command, int connectionId)
        {
            var name = command.GetElement(0).Name;
            var db = command.GetValue("$db", "admin").AsString;
            try
            {
                var result = store.Execute(name, db, command, connectionId);
                result["ok"] = 1.0;
                return result;
            }
            catch (Exception ex)
            {
                // Every failure gets this same code and code name whatever its cause, whereas the
                // real server reports a code for each kind of error.
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", ex.Message }, { "code", 59 }, { "codeName", "CommandFailed" } };
            }
        }
    }
}
