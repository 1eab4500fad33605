// Test helper: the watchdog started as users start it (mono-service), in a temporary copy of the install root
// that the build lays out. Disposing it stops the watchdog and ends every program started from that root.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PipeLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

sealed class Watchdog : IDisposable
{
    /// <summary>
    /// Four directory levels above the test binaries, then "root"; this is the tree that each
    /// instance copies.
    /// </summary>
    public static readonly string InstallRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../root"));
    /// <summary>
    /// A new GUID per instance (the "N" format has no hyphens) gives every test its own copy, so
    /// leftover files from one test never reach the next.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "watchdog-" + Guid.NewGuid().ToString("N"));
    readonly int m_pid;

    public Watchdog(Action<Watchdog> prepare = null)
    {
        foreach (string file in Directory.GetFiles(InstallRoot, "*", SearchOption.AllDirectories))
        {
            // Cutting the InstallRoot prefix keeps the leading separator, so
            // InstallRoot/Bin/Service/A.exe becomes Root/Bin/Service/A.exe.
            string copy = Root + file.Substring(InstallRoot.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        // Runs after the copy and before the start, so edits made here are what the watchdog sees
        // when it first starts.
        if (prepare != null)
            prepare(this);
        // The pid file given by -l lies under Root, and Stop and Dispose later use the pid read
        // from it.
        var start = new ProcessStartInfo("mono-service", string.Format("-d:{0} -l:{0}/watchdog.pid {0}/Bin/Service/WatchDogService.exe", Root)) { UseShellExecute = false };
        // Sends the service's event log into Root/EventLog, inside the copy, where Read and Count
        // can reach it.
        start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Root + "/EventLog";
        Process.Start(start).WaitForExit();
        // The file can still be missing or empty when the launcher exits, so it is polled.
        Assert.True(Until(() => Read("watchdog.pid").Trim().Length > 0));
        m_pid = int.Parse(Read("watchdog.pid").Trim());
    }

    public static bool Until(Func<bool> condition, int seconds = 90)
    {
        // Polls every 250 ms and checks once more after the deadline, so a condition that turns
        // true during the last sleep still counts; on timeout it returns false, and callers decide
        // whether to assert.
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(250))
            if (condition())
                return true;
        return condition();
    }

    public static void Run(string program, string arguments)
    {
        Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }).WaitForExit();
    }

    public static void Send(object unit)
    {
        Assert.True(NiwPipe.Send("WatchDog", PipeUtility.ObjectManager.ObjectToBytes(unit)));
    }

    public string Read(string file)
    {
        string path = Path.Combine(Root, file);
        // A missing file reads as empty, so polling callers treat it as not ready yet.
        if (!File.Exists(path))
            return "";
        // FileShare.ReadWrite allows reading a file that a running process still holds open for
        // writing.
        using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            return reader.ReadToEnd();
    }

    public void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, file)));
        File.WriteAllText(Path.Combine(Root, file), text);
    }

    public Watchdog Edit(string file, string text, string replacement)
    {
        Write(file, Read(file).Replace(text, replacement));
        return this;
    }

    public int Count(string file, string text)
    {
        // Counts lines, not occurrences: a line holding the text twice counts once.
        return Read(file).Split('\n').Count(line => line.Contains(text));
    }

    // The processes started from this root whose command line holds the text.
    int[] ProcessesWith(string text)
    {
        return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit)).Where(pid =>
        {
            // A process can exit between listing /proc and reading its cmdline, so the IOException
            // just drops it.
            try { return File.ReadAllText("/proc/" + pid + "/cmdline").Contains(text); }
            catch (IOException) { return false; }
        }).Select(int.Parse).ToArray();
    }

    public int[] Pids(string program)
    {
        return ProcessesWith(Root + "/Bin/Service/" + program);
    }

    // The one process of the program, once it is another than the one given.
    public int WaitForPid(string program, int other = 0)
    {
        int[] pids = null;
        // Needs exactly one instance whose pid differs from the one given; with the default 0 any
        // single instance passes.
        Assert.True(Until(() => (pids = Pids(program)).Length == 1 && pids[0] != other));
        return pids[0];
    }

    public void StartProgram(string program)
    {
        // Not waited for; because the path under Root is on its command line, Pids finds it.
        Process.Start(new ProcessStartInfo("mono", Root + "/Bin/Service/" + program) { UseShellExecute = false, WorkingDirectory = Root });
    }

    public void Stop()
    {
        Run("kill", "-TERM " + m_pid);
        Assert.True(Until(() => !Directory.Exists("/proc/" + m_pid)));
    }

    public void Dispose()
    {
        // Skipped when the watchdog has already stopped, for example after a test called Stop.
        if (Directory.Exists("/proc/" + m_pid))
            Stop();
        foreach (int pid in ProcessesWith(Root))
            Run("kill", "-KILL " + pid);
        // The result is ignored so that the directory is still deleted even if some process
        // lingers.
        Until(() => ProcessesWith(Root).Length == 0);
        Directory.Delete(Root, true);
    }
}
