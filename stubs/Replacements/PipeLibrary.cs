// Replacement for the maker's PipeLibrary, which can't be had here (see README.md): messages over named pipes
// and the serializer of the units they carry.
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace PipeLibrary
{
    public class NiwPipe
    {
        readonly string m_name;
        readonly int m_instances;

        public event Action<byte[]> OnReceive;

        // Listens on the pipe with the given number of server instances; each client's message raises OnReceive.
        public NiwPipe(string name, bool unused, int instances)
        {
            m_name = name;
            m_instances = instances;
            for (int i = 0; i < instances; i++)
                new Thread(Listen) { IsBackground = true }.Start();
        }

        void Listen()
        {
            while (true)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(m_name, PipeDirection.In, m_instances))
                    {
                        server.WaitForConnection();
                        var message = new MemoryStream();
                        server.CopyTo(message);
                        Action<byte[]> handler = OnReceive;
                        if (handler != null)
                            handler(message.ToArray());
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static bool Send(string name, byte[] data)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", name, PipeDirection.Out))
                {
                    client.Connect(1000);
                    client.Write(data, 0, data.Length);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class PipeUtility
    {
        public static class ObjectManager
        {
            public static byte[] ObjectToBytes(object obj)
            {
                var stream = new MemoryStream();
                new BinaryFormatter().Serialize(stream, obj);
                return stream.ToArray();
            }

            public static object BytesToObject(byte[] bytes)
            {
                return new BinaryFormatter().Deserialize(new MemoryStream(bytes));
            }
        }
    }
}
