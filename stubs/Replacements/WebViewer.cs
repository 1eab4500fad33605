// Replacement for the maker's WebViewer, which can't be had here (see README.md): the socket policy server
// that answers the web viewer's <policy-file-request/> on TCP 943.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WebViewer
{
    public enum PolicyStatus { Stoped, Started }

    public class PolicyServer
    {
        const string Request = "<policy-file-request/>";
        static readonly byte[] Policy = Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><access-policy><cross-domain-access><policy>" +
            "<allow-from><domain uri=\"*\"/></allow-from><grant-to><socket-resource port=\"4502-4534\" protocol=\"tcp\"/></grant-to>" +
            "</policy></cross-domain-access></access-policy>");
        TcpListener m_listener;

        public PolicyStatus Status { get; private set; }

        public bool Start()
        {
            try
            {
                m_listener = new TcpListener(IPAddress.Any, 943);
                m_listener.Start();
            }
            catch (SocketException)
            {
                return false;
            }
            Status = PolicyStatus.Started;
            new Thread(Serve) { IsBackground = true }.Start(m_listener);
            return true;
        }

        public bool Stop()
        {
            if (Status != PolicyStatus.Started)
                return false;
            m_listener.Stop();
            Status = PolicyStatus.Stoped;
            return true;
        }

        static void Serve(object listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = ((TcpListener)listener).AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return; // stopped
                }
                try
                {
                    using (client)
                    {
                        client.ReceiveTimeout = 5000;
                        NetworkStream stream = client.GetStream();
                        var request = new byte[Request.Length];
                        int read = 0, n = 1;
                        while (read < request.Length && (n = stream.Read(request, read, request.Length - read)) > 0)
                            read += n;
                        if (Encoding.ASCII.GetString(request, 0, read) == Request)
                            stream.Write(Policy, 0, Policy.Length);
                    }
                }
                catch (Exception)
                {
                    // the client broke off
                }
            }
        }
    }
}
