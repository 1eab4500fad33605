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

    /// <summary>
    /// PolicyServer reads exactly this many bytes and closes the connection after writing the
    /// policy, which ends ReadToEnd; with nothing listening on 943 the TcpClient constructor throws
    /// SocketException.
    /// </summary>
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
        // SetInstallConfig copies each Setup.ini key with Ini.Write, which puts a new key after
        // the last non-empty line of its section and adds a missing section at the end, so
        // DBVersion=RS2 is expected straight after PendingTime.
        using (var watchdog = new Watchdog(w => w.Write("Config/Setup.ini", "[Common]\nDBVersion=RS2\n[Setup]\nLanguage=ko\n")))
        {
            // Exactly one process each, so a second start of a program that is already running
            // also fails the test.
            Assert.True(Watchdog.Until(() => new[] { Master, Storage, Record, LogManager }.All(program => watchdog.Pids(program).Length == 1)));
            string[] nics = watchdog.Read("Config/NicInfo.ini").Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            Assert.NotEmpty(nics);
            // Six fields, in the order DHCP flag, MAC in hex as PhysicalAddress prints it, name,
            // IPv4 address, mask, and the gateway, which is empty when the NIC has no IPv4
            // gateway.
            Assert.All(nics, line => Assert.Matches(@"^[01]\|[0-9A-F]+\|[^|]+\|(\d+\.){3}\d+\|(\d+\.){3}\d+\|((\d+\.){3}\d+)?$", line));
            Assert.Contains("[Common]\nHeartBeatTime=180000\nPendingTime=300000\nDBVersion=RS2", watchdog.Read(MediaServerIni));
            Assert.Contains("[Setup]\nLanguage=ko", watchdog.Read(MediaServerIni));
            Assert.Contains("<allow-from><domain uri=\"*\"/></allow-from>", AskPolicy());
            watchdog.Stop();
            // Once Stop has closed the listener, the connection is refused.
            Assert.Throws<SocketException>(() => AskPolicy());
        }
    }

    [Fact]
    public void InstallerRunsWatchDogInstallerToCompletion()
    {
        var install = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe WatchDogService.exe")
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Watchdog.InstallRoot + "/Bin/Service" });
        // Output is read to the end before WaitForExit, so a full stdout pipe cannot block
        // installutil.
        string output = install.StandardOutput.ReadToEnd();
        install.WaitForExit();
        Assert.Equal(0, install.ExitCode);
        Assert.Contains("OnCommitted", output);
    }

    [Fact]
    public void StoppedServiceIsStartedAgain()
    {
        using (var watchdog = new Watchdog())
        {
            int record = watchdog.WaitForPid(Record);
            // SIGKILL ends Record at once; the second WaitForPid, given the old pid, waits for its
            // restart.
            Watchdog.Run("kill", "-KILL " + record);
            watchdog.WaitForPid(Record, record);
        }
    }

    [Fact]
    public void StartErrorsEndTheProgramThatDoesNotComeUpAndAskForARebootWhenStorageIsNotInstalled()
    {
        // With Storage's key renamed, Win32Service.Entry finds nothing and StartWin32Service
        // returns -1 before trying anything.
        using (var watchdog = new Watchdog(w => w.Edit(WindowsIni, "RSRecordService.exe|", "Broken.exe|")
            .Edit(WindowsIni, "Recording Server Storage=", "Removed Storage=").Edit(MediaServerIni, "PendingTime=300000", "PendingTime=1000")))
        {
            // Broken.exe passes the File.Exists check but is text, so Process.Start throws the
            // caught Win32Exception and Processes is polled 20 times 250 ms apart, about 5 s,
            // before -4 is returned.
            watchdog.Write("Bin/Service/Broken.exe", "not a program");
            // Processes matches by the entry's file name, Broken.exe, so this hand-started
            // RSRecordService is not seen as the running service; Assert.Empty below expects it
            // ended.
            watchdog.StartProgram(Record);
            int record = watchdog.WaitForPid(Record);
            Assert.True(Watchdog.Until(() => watchdog.Read("Log/ServiceExecutor.log").Contains("command /Popup:Reboot")));
            Assert.Empty(watchdog.Pids(Record));
            Assert.Contains("RecordService Can't start - ErrCode.-4", watchdog.Read(Log));
            Assert.Equal(2, watchdog.Count(Log, "StorageService Can't start - ErrCode.-1"));
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StorageLogonFailureTakesTheStoredAdministratorElseLocalSystem(bool storedUser)
    {
        // Storage now runs as bob with the password old, while [Accounts] holds bob=secret with no
        // rights, so StartWin32Service returns 1069 because the passwords differ.
        using (var watchdog = new Watchdog(w => w.Edit(WindowsIni, "RSStorageService.exe|LocalSystem|", "RSStorageService.exe|bob|old")
            .Edit(WindowsIni, "[Accounts]", "[Accounts]\nbob=secret|Administrators|")))
        {
            // OLEDBAdapter reads UserName and Password from [WindowsLogonInfo] of this INI-form
            // file.
            if (storedUser)
                watchdog.Write("system/RS1.mdb", "[WindowsLogonInfo]\nUserName=bob\nPassword=secret\n");
            watchdog.WaitForPid(Storage);
            string windows = watchdog.Read(WindowsIni);
            // These match SetServiceLogonUser's program|user|password; SetSeServiceLogonRight
            // appends " SeServiceLogonRight" to the empty rights field, so "Administrators|"
            // becomes "Administrators| SeServiceLogonRight".
            Assert.Contains(storedUser ? "RSStorageService.exe|bob|secret" : "RSStorageService.exe|LocalSystem|", windows);
            Assert.Equal(storedUser, windows.Contains("bob=secret|Administrators| SeServiceLogonRight"));
        }
    }

    [Fact]
    public void StorageThatStopsAnsweringIsEndedAfterMoreThanThreeFailedChecksAndStartedAgain()
    {
        using (var watchdog = new Watchdog(w => w.Edit(MediaServerIni, "HeartBeatTime=180000", "HeartBeatTime=1000")))
        {
            int storage = watchdog.WaitForPid(Storage);
            Assert.True(Watchdog.Until(() => watchdog.Read(Log).Contains("StrgServerCheck Result : True")));
            int answered = watchdog.Read(Log).Length;
            // The frozen process keeps its listening socket, so the kernel still completes
            // connections but no "OK" arrives and each Ask fails on its receive timeout, while
            // Processes still lists the program.
            Watchdog.Run("kill", "-STOP " + storage);
            Assert.True(Watchdog.Until(() => watchdog.Pids(Storage).Any(pid => pid != storage), 300));
            // Failures count up from ErrCnt:0, and the kill is expected only on the line after
            // ErrCnt:3, the fourth failure.
            Assert.Matches("False ErrCnt:0(.|\n)*False ErrCnt:3\n.*KillWin32Process RSStorageService", watchdog.Read(Log).Substring(answered));
        }
    }

    [Fact]
    public void RestartRequestsRestartAllServicesOnceAndEndRecord()
    {
        using (var watchdog = new Watchdog())
        {
            int master = watchdog.WaitForPid(Master), storage = watchdog.WaitForPid(Storage), record = watchdog.WaitForPid(Record);
            Watchdog.Send(new MasterHeartBeatUnit { time = ExternClass.GetTickCount(), DoRestartAllService = true });
            record = watchdog.WaitForPid(Record, record);
            watchdog.WaitForPid(Master, master);
            watchdog.WaitForPid(Storage, storage);
            // One more processing tick must pass after the restarts, and the log must still hold a
            // single restart, so the flag is not acted on twice.
            int ticks = watchdog.Count(Log, "Do Processing");
            Assert.True(Watchdog.Until(() => watchdog.Count(Log, "Do Processing") > ticks));
            Assert.Equal(1, watchdog.Count(Log, "Restart All Services"));

            Watchdog.Send(new StorageHeartBeatUnit { time = ExternClass.GetTickCount(), DoRestartRecord = true });
            watchdog.WaitForPid(Record, record);
        }
    }

    [Fact]
    public void ServicesWhoseHeartbeatsStopAreRestarted()
    {
        using (var watchdog = new Watchdog())
        {
            int master = watchdog.WaitForPid(Master), record = watchdog.WaitForPid(Record);
            // SIGSTOP stops their own heartbeats while they still show as running; the units below
            // are 360000 ms, 6 min, old.
            Watchdog.Run("kill", "-STOP " + master + " " + record);
            Thread.Sleep(1000); // lets a heartbeat that was on its way arrive first
            Watchdog.Send(new MasterHeartBeatUnit { time = ExternClass.GetTickCount() - 6 * 60 * 1000 });
            Watchdog.Send(new RecordHeartBeatUnit { time = ExternClass.GetTickCount() - 6 * 60 * 1000 });
            watchdog.WaitForPid(Master, master);
            record = watchdog.WaitForPid(Record, record);

            // a heartbeat that goes stale only later, over several normal ticks, is still noticed
            Watchdog.Run("kill", "-STOP " + record);
            Thread.Sleep(1000);
            Watchdog.Send(new RecordHeartBeatUnit { time = ExternClass.GetTickCount() - 110 * 1000 });
            watchdog.WaitForPid(Record, record);
        }
    }

    [Fact]
    public void LicenceFlagStopsTheStatusChecks()
    {
        // touch, as Mono's file calls under MONO_IOMAP would make a folder "c:"; Mono parses arguments as a shell does
        using (var watchdog = new Watchdog(w => Watchdog.Run("touch", w.Root + "/c:\\\\licencing_inactivated.log")))
        {
            int record = watchdog.WaitForPid(Record);
            Watchdog.Run("kill", "-STOP " + record);
            Watchdog.Send(new RecordHeartBeatUnit { time = ExternClass.GetTickCount() - 6 * 60 * 1000 });
            Assert.True(Watchdog.Until(() => watchdog.Count(Log, "[Recording Server Service Licensing : Inactivated]") >= 3));
            // The pid is unchanged despite the stale heartbeat, so no restart happened while the
            // flag file exists.
            Assert.Equal(new[] { record }, watchdog.Pids(Record));
        }
    }

    [Theory]
    [InlineData("Y")]
    [InlineData("N")]
    public void AbnormalTicksAreReportedToTheHAManagerInHAMode(string ha)
    {
        using (var watchdog = new Watchdog(w => w.Edit(MediaServerIni, "HA=N", "HA=" + ha).Edit(WindowsIni, "Recording Server Record=", "Removed Record=")))
        {
            watchdog.StartProgram("HAManager.exe");
            // The wait also ends after more than six ticks, so with HA=N, where no message is
            // expected, it does not wait for one.
            Assert.True(Watchdog.Until(() => watchdog.Read("Log/HAManager.log").Contains("command TYPE_IS_ABNORMAL") || watchdog.Count(Log, "Do Processing") > 6));
            Assert.Equal(ha == "Y", watchdog.Read("Log/HAManager.log").Contains("command TYPE_IS_ABNORMAL"));
        }
    }

    // A veth pair with an address from a documentation range; it carries no traffic.
    static void AddVeth()
    {
        // veth7 comes up only when both ends are up; veth8 has no IPv4 address, so
        // GetNicInfoListFromOS skips it and only veth7 is new.
        foreach (string command in new[] { "link add veth7 type veth peer name veth8", "addr add 198.51.100.7/24 dev veth7", "link set veth7 up", "link set veth8 up" })
            Watchdog.Run("ip", command);
    }

    [Theory]
    [InlineData("N")]
    [InlineData("Y")]
    public void NicChangeRewritesNicInfoUnlessHAKeepsIt(string ha)
    {
        using (var watchdog = new Watchdog(w => w.Edit(MediaServerIni, "HA=N", "HA=" + ha).Edit(MediaServerIni, "IP1=0.0.0.0", "IP1=192.0.2.99")))
        {
            // Waiting for a second tick lets NicInfo.ini be written before the baseline is read.
            Assert.True(Watchdog.Until(() => watchdog.Count(Log, "Do Processing") > 1));
            string before = watchdog.Read("Config/NicInfo.ini");
            AddVeth();
            try
            {
                Assert.True(Watchdog.Until(() => watchdog.Read(Log).Contains("Changed NIC") && (ha == "Y" || watchdog.Read("Config/NicInfo.ini") != before)));
                string[] nics = watchdog.Read("Config/NicInfo.ini").Trim().Split('\n');
                if (ha == "Y")
                {
                    Assert.True(Watchdog.Until(() => watchdog.Read(Log).Contains("Skip to refresh NicInfo.ini")));
                    Assert.Equal(before, watchdog.Read("Config/NicInfo.ini"));
                }
                else
                {
                    // One line more than before, for veth7.
                    Assert.Equal(before.Trim().Split('\n').Length + 1, nics.Length);
                    Assert.Contains(nics, line => line.Contains("|veth7|"));
                    Assert.Equal("192.0.2.99", nics.Last().Split('|')[3]);
                }
            }
            finally
            {
                // Deleting one end of a veth pair removes both.
                Watchdog.Run("ip", "link del veth7");
            }
        }
    }

    [Fact]
    public void LinkAvailabilityIsWrittenToTheEventLog()
    {
        using (var watchdog = new Watchdog())
        {
            Assert.True(Watchdog.Until(() => watchdog.Count(Log, "Do Processing") > 0));
            AddVeth();
            try
            {
                // Mono reports a link change that comes in one batch with address changes as an address change only
                Assert.True(Watchdog.Until(() =>
                {
                    // Taking veth8 down removes veth7's carrier; each poll toggles it again, so a
                    // change reported only as an address change is retried.
                    Watchdog.Run("ip", "link set veth8 down");
                    Watchdog.Run("ip", "link set veth8 up");
                    // WriteWindowEventLog uses the enum name as the message and its value as the
                    // event id, giving "InstanceID: 1001"; the folder is checked first because
                    // GetFiles throws when it is missing.
                    return Directory.Exists(watchdog.Root + "/EventLog/Application") && Directory.GetFiles(watchdog.Root + "/EventLog/Application", "*.log").Select(File.ReadAllText)
                        .Any(entry => entry.Contains("InstanceID: 1001") && entry.Contains("SYSTEM_NETWORK_CONNECTED_LAN_CABLE"));
                }, 30));
            }
            finally
            {
                Watchdog.Run("ip", "link del veth7");
            }
        }
    }
}
