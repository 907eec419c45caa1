/*
 * These integration tests start KioskShell.exe as a child process and judge it only from outside:
 * its log lines, its standard output, and files a target script leaves behind. Each test instance
 * saves and deletes the target file, both flag files and the log. Dispose kills the shell and
 * writes those files back byte for byte. WaitFor polls every 100 ms, because the shell runs on its
 * own clock. WriteTarget makes a script that records its working directory and exits with 3, so
 * runs can be counted and exits matched in the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// Runs the built KioskShell.exe under mono as the README starts it, with stubs/ first on PATH.
// The tests share /usr/share/MileRo and the log, so they run one after another and put those files back.
public class KioskShellTests : IDisposable
{
    static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MileRo");
    static readonly string TargetFile = Path.Combine(DataDir, "kiosk-target.txt");
    static readonly string MaintenanceFlag = Path.Combine(DataDir, "maintenance");
    static readonly string DesktopFlag = Path.Combine(DataDir, "explorer");
    static readonly string LogFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MileRo", "kiosk-shell.log");

    readonly Dictionary<string, byte[]> saved = new Dictionary<string, byte[]>();
    readonly string temp = Path.Combine(Path.GetTempPath(), "kiosk-test-" + Guid.NewGuid().ToString("N"));
    readonly StringBuilder output = new StringBuilder();
    Process shell;

    public KioskShellTests()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(temp);
        foreach (var file in new[] { TargetFile, MaintenanceFlag, DesktopFlag, LogFile })
        {
            // Null marks a file that did not exist, so Dispose deletes it rather than writing it
            // back.
            saved[file] = File.Exists(file) ? File.ReadAllBytes(file) : null;
            File.Delete(file);
        }
    }

    public void Dispose()
    {
        // The shell is killed first so it is no longer writing the log while the files are
        // restored.
        if (shell != null && !shell.HasExited) shell.Kill();
        foreach (var entry in saved)
        {
            File.Delete(entry.Key);
            if (entry.Value != null) File.WriteAllBytes(entry.Key, entry.Value);
        }
        Directory.Delete(temp, true);
    }

    void StartShell()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
        var psi = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KioskShell.exe"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        psi.EnvironmentVariables["PATH"] = Path.Combine(root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        shell = Process.Start(psi);
        // The handler is attached before BeginOutputReadLine so no early line is missed.
        shell.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
        shell.BeginOutputReadLine();
    }

    string[] LogLines()
    {
        return File.Exists(LogFile) ? File.ReadAllLines(LogFile) : new string[0];
    }

    string Output()
    {
        lock (output) return output.ToString();
    }

    static bool WaitFor(Func<bool> condition, int seconds)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
        {
            if (condition()) return true;
            Thread.Sleep(100);
        }
        // One last check after the deadline, so a condition that turns true during the final sleep
        // still counts.
        return condition();
    }

    string WriteTarget()
    {
        string target = Path.Combine(temp, "target.sh");
        // runs.txt is a relative path, so it lands in temp only if the shell starts the script
        // with temp as its working directory.
        File.WriteAllText(target, "#!/bin/sh\npwd >> runs.txt\nexit 3\n");
        Process.Start("chmod", "+x " + target).WaitForExit();
        // The comment line, the blank line and the padding around the path check that the shell
        // skips comments and blanks and trims the entry.
        File.WriteAllText(TargetFile, "# the kiosk app\n\n   " + target + "  \n");
        return target;
    }

    [Fact]
    public void TargetRunsInItsFolderIsLoggedAndRunsAgainAfterTheFirstBackoff()
    {
        WriteTarget();
        StartShell();

        // Two matching exit lines mean the target ran twice, and 15 seconds leaves room for the
        // wait between runs.
        Assert.True(WaitFor(() => LogLines().Count(l => l.EndsWith("target.sh exited 3 after 0s")) >= 2, 15),
            string.Join("\n", LogLines()));
        Assert.Equal(new[] { temp, temp }, File.ReadAllLines(Path.Combine(temp, "runs.txt")).Take(2));
        // The first 19 characters of each exit line are parsed as its timestamp.
        var exits = LogLines().Where(l => l.Contains(" exited ")).Select(l => DateTime.Parse(l.Substring(0, 19))).ToList();
        double wait = (exits[1] - exits[0]).TotalSeconds;
        // The gap between the first two exits must be 5 to 7 seconds, which is the first backoff
        // with some slack for timing.
        Assert.InRange(wait, 5, 7);
    }

    [Fact]
    public void NoTargetFileFallsBackToExplorer()
    {
        StartShell();

        Assert.True(WaitFor(() => LogLines().Any(l => l.EndsWith(
            "no runnable target (kiosk-target.txt missing); falling back to Explorer")), 10), string.Join("\n", LogLines()));
        Assert.True(WaitFor(() => Output().Contains("explorer.exe stand-in ran"), 5), Output());
    }

    [Fact]
    public void MaintenanceFlagLaunchesNothingAndKeepsTheShellUp()
    {
        WriteTarget();
        File.WriteAllText(MaintenanceFlag, "");
        StartShell();

        Assert.True(WaitFor(() => LogLines().Any(l => l.Contains("kiosk shell starting")), 10));
        // Gives a launch time to happen before checking that the shell is still running and that
        // the target never ran.
        Thread.Sleep(3000);
        Assert.False(shell.HasExited);
        Assert.False(File.Exists(Path.Combine(temp, "runs.txt")));
        Assert.DoesNotContain(LogLines(), l => l.Contains(" exited ") || l.Contains("no runnable target"));
    }

    [Fact]
    public void DesktopFlagRunsExplorerAsTheShell()
    {
        WriteTarget();
        File.WriteAllText(DesktopFlag, "");
        StartShell();

        Assert.True(WaitFor(() => LogLines().Any(l => l.EndsWith("desktop flag present; starting Explorer as the shell")), 10),
            string.Join("\n", LogLines()));
        Assert.True(WaitFor(() => Output().Contains("explorer.exe stand-in ran"), 5), Output());
        // The target file exists here, yet the desktop flag must keep it from running.
        Assert.False(File.Exists(Path.Combine(temp, "runs.txt")));
    }
}
