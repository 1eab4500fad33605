// Replacement for the maker's MSLib, which can't be had here (see README.md): install paths and settings, the
// NIC list, a stand-in service control manager over Config/Windows.ini, process start, a stand-in for the
// Access database, the pipe message units and the debug log.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Replacements;

namespace MSLib.MSInfo
{
    public class NicInfo
    {
        public string m_strNIC, m_strMACAddress, m_strIPAddress, m_strSubnetMask, m_strGateway;
        public int m_nUseDHCP;
    }

    public static class _SystemInfo
    {
        public static void GetNicInfoListFromOS(ref List<NicInfo> lstNicInfo)
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                IPInterfaceProperties properties = nic.GetIPProperties();
                UnicastIPAddressInformation address = properties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (address == null)
                    continue;
                GatewayIPAddressInformation gateway = properties.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                lstNicInfo.Add(new NicInfo
                {
                    m_strNIC = nic.Name,
                    m_strMACAddress = nic.GetPhysicalAddress().ToString(),
                    m_strIPAddress = address.Address.ToString(),
                    m_strSubnetMask = address.IPv4Mask.ToString(),
                    m_strGateway = gateway == null ? "" : gateway.Address.ToString(),
                    m_nUseDHCP = properties.GetIPv4Properties().IsDhcpEnabled ? 1 : 0,
                });
            }
        }
    }

    public static class MSInfoManager
    {
        public const string CommonSession = "Common";
        public const string WatchDogSession = "WatchDog";
        public static string Path, ConfigPath, NICInfoPath;

        public static void Initialize()
        {
            string root = Environment.GetEnvironmentVariable("RS_PATH");
            Path = (string.IsNullOrEmpty(root) ? Environment.CurrentDirectory : root).TrimEnd('/', '\\') + System.IO.Path.DirectorySeparatorChar;
            ConfigPath = Path + "Config\\";
            NICInfoPath = ConfigPath + "NicInfo.ini";
        }

        static string MediaServerIni { get { return ConfigPath + "MediaServer.ini"; } }

        public static string IniReadValue(string section, string key)
        {
            return Ini.Read(MediaServerIni, section, key);
        }

        public static void SetInstallConfig()
        {
            foreach (var section in Ini.Load(ConfigPath + "Setup.ini"))
                foreach (var key in section.Value)
                    Ini.Write(MediaServerIni, section.Key, key.Key, key.Value);
        }

        // Registers the Recording Server services that the service manager lacks, as CreateService would.
        public static void InstallService()
        {
            string[,] services = { { "Master", "RSMasterService" }, { "Storage", "RSStorageService" }, { "Record", "RSRecordService" }, { "LogManager", "RSLogManager" } };
            for (int i = 0; i < services.GetLength(0); i++)
                if (MSLib.Control.Service.Win32Service.Entry("Recording Server " + services[i, 0]) == null)
                    Ini.Write(MSLib.Control.Service.Win32Service.WindowsIni, "Services", "Recording Server " + services[i, 0], "Bin\\Service\\" + services[i, 1] + ".exe|LocalSystem|");
        }
    }
}

namespace MSLib.Win32API
{
    public static class ExternClass
    {
        public static uint GetTickCount()
        {
            return (uint)Environment.TickCount;
        }

        // Stand-in for the window list: the handle of a running process of the program lpWindowName.
        public static IntPtr FindWindow(string lpClassName, string lpWindowName)
        {
            // lpClassName is ignored and the value is a process id, whereas Win32 FindWindow also
            // matches the window class and returns a window handle.
            Process process = MSLib.Control.Service.Win32Service.Processes(lpWindowName).FirstOrDefault();
            return process == null ? IntPtr.Zero : new IntPtr(process.Id);
        }
    }
}

namespace MSLib.Control.Service
{
    // Stand-in for the service control manager. Its database is [Services] of Config/Windows.ini:
    // <service name>=<program>|<account>|<password>, the program relative to MSInfoManager.Path.
    public static class Win32Service
    {
        internal static string WindowsIni { get { return MSLib.MSInfo.MSInfoManager.ConfigPath + "Windows.ini"; } }

        internal static string[] Entry(string serviceName)
        {
            return Ini.Fields(WindowsIni, "Services", serviceName);
        }

        static string ProgramPath(string program)
        {
            return System.IO.Path.Combine(MSLib.MSInfo.MSInfoManager.Path, program.Replace('\\', '/'));
        }

        // The processes of a program: Mono names every managed process after its runtime, so the program is
        // the first argument that the runtime was started with.
        internal static Process[] Processes(string program)
        {
            string exe = System.IO.Path.GetFileNameWithoutExtension(program.Replace('\\', '/')) + ".exe";
            var found = new List<Process>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                try
                {
                    string[] args = File.ReadAllText(folder + "/cmdline").Split('\0');
                    string first = args.Skip(1).FirstOrDefault(a => !a.StartsWith("-"));
                    if (System.IO.Path.GetFileName(args[0]).StartsWith("mono") && first != null
                        && string.Equals(System.IO.Path.GetFileName(first), exe, StringComparison.OrdinalIgnoreCase))
                        found.Add(Process.GetProcessById(int.Parse(System.IO.Path.GetFileName(folder))));
                }
                catch (Exception)
                {
                    // not a process, or it has ended
                }
            }
            return found.ToArray();
        }

        public static bool IsRunningWin32Service(string serviceName)
        {
            string[] entry = Entry(serviceName);
            return entry != null && Processes(entry[0]).Length > 0;
        }

        public static int StartWin32Service(string serviceName)
        {
            string[] entry = Entry(serviceName);
            if (entry == null || !File.Exists(ProgramPath(entry[0])))
                return -1;
            if (Processes(entry[0]).Length > 0)
                return 0;
            if (!string.Equals(entry[1], "LocalSystem", StringComparison.OrdinalIgnoreCase))
            {
                string[] account = CommonUtil.LogonService.Account(entry[1]);
                if (account == null || account[0] != entry[2] || !account[2].Contains("SeServiceLogonRight"))
                    return 1069;
            }
            try
            {
                Process.Start(ProgramPath(entry[0]));
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // a program that can't run does not come up
            }
            for (int i = 0; i < 20; i++)
            {
                if (Processes(entry[0]).Length > 0)
                    return 0;
                Thread.Sleep(250);
            }
            return -4;
        }

        public static void StopWin32Service(string serviceName)
        {
            string[] entry = Entry(serviceName);
            // Stopping kills the program's processes, whereas the service control manager asks the
            // service to stop and lets it end itself.
            if (entry != null)
                KillWin32Process(entry[0]);
        }

        public static void KillWin32Process(string processName)
        {
            foreach (Process process in Processes(processName))
            {
                process.Kill();
                process.WaitForExit(10000);
            }
        }
    }
}

namespace MSLib.Control.Application
{
    public static class ApplicationLoader
    {
        public struct PROCESS_INFORMATION
        {
            public int dwProcessId;
        }

        // Starts the program and gives it up to 3 s to come up, standing in for the wait until it is idle.
        public static bool StartProcessAndBypassUAC(string applicationName, out PROCESS_INFORMATION procInfo)
        {
            procInfo = new PROCESS_INFORMATION();
            try
            {
                Process process = Process.Start(applicationName.Replace('\\', '/'));
                procInfo.dwProcessId = process.Id;
                process.WaitForExit(3000);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace MSLib.Control.DB
{
    // Stand-in for the Access database: a text file in INI form in place of the .mdb.
    public class OLEDBAdapter
    {
        string m_path;

        public bool CreateDBWithFullPath(string path)
        {
            m_path = path.Replace('\\', '/');
            return File.Exists(m_path);
        }

        public void SelectWindowsLogonInfo(ref string strUserName, ref string strPassword)
        {
            strUserName = Ini.Read(m_path, "WindowsLogonInfo", "UserName");
            strPassword = Ini.Read(m_path, "WindowsLogonInfo", "Password");
        }
    }
}

namespace MSLib.Diagnostics.NIW
{
    public enum MS_EVENT_TYPE { TYPE_IS_ABNORMAL }

    [Serializable] public class MasterHeartBeatUnit { public uint time; public bool DoRestartAllService; }
    [Serializable] public class StorageHeartBeatUnit { public uint time; public bool DoRestartRecord; }
    [Serializable] public class RecordHeartBeatUnit { public uint time; }
    [Serializable] public class NicInfoUnit { public uint time; }
    [Serializable] public class MSEventUnit { public MS_EVENT_TYPE m_nCommand; }

    public class NiwStatus
    {
        public MasterHeartBeatUnit MasterHeartBeatUnit = new MasterHeartBeatUnit();
        public StorageHeartBeatUnit StorageHeartBeatUnit = new StorageHeartBeatUnit();
        public RecordHeartBeatUnit RecordHeartBeatUnit = new RecordHeartBeatUnit();
        public NicInfoUnit NicInfoUnit = new NicInfoUnit();
    }
}

namespace MSLib.Diagnostics
{
    // The debug log: lines appended to Log/<program>.log under MSInfoManager.Path through a writer kept open.
    public static class NIWDebug
    {
        static readonly object s_lock = new object();
        static StreamWriter s_writer;

        internal static void WriteLine(string line)
        {
            lock (s_lock)
            {
                if (s_writer == null)
                {
                    string folder = MSLib.MSInfo.MSInfoManager.Path + "Log";
                    Directory.CreateDirectory(folder);
                    string program = System.IO.Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
                    var stream = new FileStream(System.IO.Path.Combine(folder, program + ".log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    s_writer = new StreamWriter(stream) { AutoFlush = true };
                }
                s_writer.WriteLine(line);
            }
        }

        public static void EndLogFunc()
        {
            lock (s_lock)
            {
                if (s_writer != null)
                    s_writer.Close();
                s_writer = null;
            }
        }
    }
}
