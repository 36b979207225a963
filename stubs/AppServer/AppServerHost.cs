// Stand-in for the WCF application service: serves net.tcp by hand (the .NET Message Framing records
// and the binary session encoder), one KGnMgMenService instance per connection.
namespace AppServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Threading;
    using System.Xml;
    using KGnMgMenBD.ServiceReference;
    using Microsoft.Data.Sqlite;

    public class AppServerHost
    {
        private const string Ns = "http://kactus";
        private static readonly BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
        private readonly SqliteConnection db;
        private readonly List<TcpClient> connections = new List<TcpClient>();
        private TcpListener listener;

        public AppServerHost()
        {
            db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            using (SqliteCommand seed = db.CreateCommand())
            {
                seed.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql"));
                seed.ExecuteNonQuery();
            }
        }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            // Listens on loopback only, whereas a WCF net.tcp endpoint by default accepts
            // connections on every address of the host.
            listener.Start();
            TcpListener current = listener;
            new Thread(() => Accept(current)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening and closes every connection, as a restart of the server does to its sessions.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            lock (connections)
            {
                foreach (TcpClient client in connections)
                {
                    client.Close();
                }
                connections.Clear();
            }
        }

        private void Accept(TcpListener current)
        {
            try
            {
                while (true)
                {
                    TcpClient client = current.AcceptTcpClient();
                    lock (connections)
                    {
                        connections.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            KGnMgMenService service = new KGnMgMenService(db);
            MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            try
            {
                Stream stream = client.GetStream();
                while (true)
                {
                    int record = stream.ReadByte();
                    switch (record)
                    {
                        // The version, mode, via and known-encoding records are read past without
                        // any check; a WCF service checks them and answers a mismatch with a fault
                        // record before it closes the connection.
                        case 0x00:
                            ReadBytes(stream, 2);
                            break;
                        case 0x01:
                        case 0x03:
                            ReadBytes(stream, 1);
                            break;
                        case 0x02:
                            ReadBytes(stream, ReadSize(stream));
                            break;
                        case 0x0C:
                            stream.WriteByte(0x0B);
                            break;
                        case 0x06:
                            int size = ReadSize(stream);
                            byte[] buffer = buffers.TakeBuffer(size);
                            stream.ReadExactly(buffer, 0, size);
                            Message reply = Dispatch(service, encoder.ReadMessage(new ArraySegment<byte>(buffer, 0, size), buffers));
                            ArraySegment<byte> bytes = encoder.WriteMessage(reply, int.MaxValue, buffers);
                            stream.WriteByte(0x06);
                            WriteSize(stream, bytes.Count);
                            stream.Write(bytes.Array, bytes.Offset, bytes.Count);
                            buffers.ReturnBuffer(bytes.Array);
                            break;
                        case 0x07:
                            stream.WriteByte(0x07);
                            return;
                        default:
                            return;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure outside an operation drops the session, as WCF aborts it.
            }
            finally
            {
                client.Close();
                lock (connections)
                {
                    connections.Remove(client);
                }
            }
        }

        private static Message Dispatch(KGnMgMenService service, Message request)
        {
            MethodInfo method = typeof(IKGnMgMenWCF).GetMethods().Single(m => m.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
            OperationContractAttribute operation = method.GetCustomAttribute<OperationContractAttribute>();
            Type[] knownTypes = method.GetCustomAttributes<ServiceKnownTypeAttribute>().Select(k => k.Type).ToArray();
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];

            XmlDictionaryReader reader = request.GetReaderAtBodyContents();
            reader.ReadStartElement(method.Name, Ns);
            for (int i = 0; i < parameters.Length; i++)
            {
                if (!parameters[i].IsOut)
                {
                    args[i] = Serializer(ValueType(parameters[i]), parameters[i].Name, knownTypes).ReadObject(reader);
                }
            }

            Message reply;
            try
            {
                object result = method.Invoke(service, args);
                reply = Message.CreateMessage(request.Version, operation.ReplyAction, new ReplyBody(writer =>
                {
                    writer.WriteStartElement(method.Name + "Response", Ns);
                    if (method.ReturnType != typeof(void))
                    {
                        Serializer(method.ReturnType, method.Name + "Result", knownTypes).WriteObject(writer, result);
                    }
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        if (parameters[i].ParameterType.IsByRef)
                        {
                            Serializer(ValueType(parameters[i]), parameters[i].Name, knownTypes).WriteObject(writer, args[i]);
                        }
                    }
                    writer.WriteEndElement();
                }));
            }
            catch (TargetInvocationException ex)
            {
                // Every exception thrown by an operation goes back with its own message as the
                // fault reason; WCF, unless IncludeExceptionDetailInFaults is set, does this only
                // for FaultException and gives other exceptions a generic internal-error reason.
                reply = Message.CreateMessage(request.Version, new FaultCode("Sender"), ex.InnerException.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private static Type ValueType(ParameterInfo parameter)
        {
            return parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType;
        }

        private static DataContractSerializer Serializer(Type type, string name, Type[] knownTypes)
        {
            return new DataContractSerializer(type, name, Ns, knownTypes);
        }

        private static void ReadBytes(Stream stream, int count)
        {
            stream.ReadExactly(new byte[count], 0, count);
        }

        /// <summary>
        /// Framing lengths are 7-bit variable-length integers, low bits first.
        /// </summary>
        private static int ReadSize(Stream stream)
        {
            int size = 0;
            int shift = 0;
            int b;
            do
            {
                b = stream.ReadByte();
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }
                size |= (b & 0x7F) << shift;
                shift += 7;
            }
            while ((b & 0x80) != 0);
            return size;
        }

        private static void WriteSize(Stream stream, int size)
        {
            while (size >= 0x80)
            {
                stream.WriteByte((byte)(size | 0x80));
                size >>= 7;
            }
            stream.WriteByte((byte)size);
        }

        private class ReplyBody : BodyWriter
        {
            private readonly Action<XmlDictionaryWriter> write;

            public ReplyBody(Action<XmlDictionaryWriter> write) : base(true)
            {
                this.write = write;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                write(writer);
            }
        }
    }
}
