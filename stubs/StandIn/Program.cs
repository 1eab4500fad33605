// Stand-in programs for the Recording Server's own services and helpers, which are not part of this project
// (see README.md). The build copies this one exe as RSMasterService.exe, RSStorageService.exe,
// RSRecordService.exe, RSLogManager.exe, ServiceExecutor.exe and HAManager.exe; each acts by its own file name.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using CommonLib.Control;
using MSLib.Diagnostics.NIW;
using MSLib.MSInfo;
using MSLib.Win32API;
using PipeLibrary;

static class Program
{
    static void Main()
    {
        MSInfoManager.Initialize();
        string role = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        NVRUtil.OutputDebugString("[" + role + "] started");
        switch (role)
        {
            case "RSMasterService":
                SendHeartBeats(() => new MasterHeartBeatUnit { time = ExternClass.GetTickCount() });
                break;
            case "RSStorageService":
                Serve(new TcpListener(IPAddress.Loopback, int.Parse(MSInfoManager.IniReadValue(MSInfoManager.CommonSession, "StoragePort"))),
                    client => client.GetStream().Write(Encoding.ASCII.GetBytes("OK"), 0, 2));
                SendHeartBeats(() => new StorageHeartBeatUnit { time = ExternClass.GetTickCount() });
                break;
            case "RSRecordService":
                SendHeartBeats(() => new RecordHeartBeatUnit { time = ExternClass.GetTickCount() });
                break;
            case "ServiceExecutor":
                Serve(new TcpListener(IPAddress.Loopback, 7998),
                    client => NVRUtil.OutputDebugString("[ServiceExecutor] command " + new StreamReader(client.GetStream()).ReadToEnd()));
                break;
            case "HAManager":
                new NiwPipe("HAManager", false, 1).OnReceive += bytes =>
                    NVRUtil.OutputDebugString("[HAManager] command " + ((MSEventUnit)PipeUtility.ObjectManager.BytesToObject(bytes)).m_nCommand);
                break;
        }
        Thread.Sleep(Timeout.Infinite);
    }

    static void SendHeartBeats(Func<object> unit)
    {
        new Thread(() =>
        {
            while (true)
            {
                NiwPipe.Send("WatchDog", PipeUtility.ObjectManager.ObjectToBytes(unit()));
                Thread.Sleep(5000);
            }
        }) { IsBackground = true }.Start();
    }

    static void Serve(TcpListener listener, Action<TcpClient> answer)
    {
        listener.Start();
        new Thread(() =>
        {
            while (true)
                using (TcpClient client = listener.AcceptTcpClient())
                    answer(client);
        }) { IsBackground = true }.Start();
    }
}
