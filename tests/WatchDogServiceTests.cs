using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MSLib.Diagnostics.NIW;
using MSLib.Win32API;
using Xunit;

public class WatchDogServiceTests
{
    const string Log = "Log/WatchDogService.log", MediaServerIni = "Config/MediaServer.ini", WindowsIni = "Config/Windows.ini";
    const string Master = "RSMasterService.exe", Storage = "RSStorageService.exe", Record = "RSRecordService.exe", LogManager = "RSLogManager.exe";

    static string AskPolicy()
    {
        using (var client = new TcpClient("127.0.0.1", 943))
        {
            byte[] request = Encoding.ASCII.GetBytes("<policy-file-request/>");
            client.GetStream().Write(request, 0, request.Length);
            return new StreamReader(client.GetStream()).ReadToEnd();
        }
    }

    [Fact]
    public void StartWritesNicInfoCopiesSetupServesPolicyAndStartsTheServices_StopEndsIt()
    {
        using (var watchdog = new Watchdog(w => w.Write("Config/Setup.ini", "[Common]\nDBVersion=RS2\n[Setup]\nLanguage=ko\n")))
        {
            Assert.True(Watchdog.Until(() => new[] { Master, Storage, Record, LogManager }.All(program => watchdog.Pids(program).Length == 1)));
            string[] nics = watchdog.Read("Config/NicInfo.ini").Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            Assert.NotEmpty(nics);
            Assert.All(nics, line => Assert.Matches(@"^0\|[0-9A-F]+\|[^|]+\|(\d+\.){3}\d+\|(\d+\.){3}\d+\|((\d+\.){3}\d+)?$", line));
            Assert.Contains("[Common]\nHeartBeatTime=180000\nPendingTime=300000\nDBVersion=RS2", watchdog.Read(MediaServerIni));
            Assert.Contains("[Setup]\nLanguage=ko", watchdog.Read(MediaServerIni));
            Assert.Contains("<allow-from><domain uri=\"*\"/></allow-from>", AskPolicy());
            watchdog.Stop();
            Assert.Throws<SocketException>(() => AskPolicy());
        }
    }

    [Fact]
    public void InstallerRunsWatchDogInstallerToCompletion()
    {
        var install = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe WatchDogService.exe")
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Watchdog.InstallRoot + "/Bin/Service" });
        string output = install.StandardOutput.ReadToEnd();
        install.WaitForExit();
        Assert.Equal(0, install.ExitCode);
        Assert.Contains("OnCommitted", output);
    }
}
