// Replacement for the maker's ServerCheck, which can't be had here (see README.md): on a timer it asks the
// Storage server on the loopback port [Common] StoragePort of MediaServer.ini for a reply.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MSLib.MSInfo;

namespace ServerCheck
{
    public class CheckEventArgs : EventArgs
    {
        public bool ResponseCode;
    }

    public class StrgServerChecker
    {
        readonly int m_interval, m_connectTimeout, m_receiveTimeout, m_retries;
        readonly Timer m_timer;
        volatile bool m_running;

        public event Action<CheckEventArgs> Event;

        public StrgServerChecker(int interval, int connectTimeout, int receiveTimeout, int retries)
        {
            m_interval = interval;
            m_connectTimeout = connectTimeout;
            m_receiveTimeout = receiveTimeout;
            m_retries = retries;
            m_timer = new Timer(OnTimer);
        }

        public void StartTimer(int dueTime)
        {
            m_running = true;
            m_timer.Change(dueTime, Timeout.Infinite);
        }

        public void StopTimer()
        {
            m_running = false;
            m_timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        void OnTimer(object state)
        {
            bool answered = false;
            for (int i = 0; i < m_retries && !answered && m_running; i++)
                answered = Ask();
            Action<CheckEventArgs> handler = Event;
            if (handler != null && m_running)
                handler(new CheckEventArgs { ResponseCode = answered });
            if (m_running)
                m_timer.Change(m_interval, Timeout.Infinite);
        }

        bool Ask()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    if (!client.ConnectAsync(IPAddress.Loopback, PortCheck.StoragePort).Wait(m_connectTimeout))
                        return false;
                    client.ReceiveTimeout = m_receiveTimeout;
                    return client.GetStream().Read(new byte[1], 0, 1) == 1;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class PortCheck
    {
        internal static int StoragePort
        {
            get { return int.Parse(MSInfoManager.IniReadValue(MSInfoManager.CommonSession, "StoragePort")); }
        }

        // False when the Storage port is already held.
        public static bool CheckServicePort()
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, StoragePort);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
