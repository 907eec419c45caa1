/*
 * A supervisor loop runs one configured program at a time and waits for it to exit before deciding
 * what to start next. On each pass it re-checks two flag files and re-reads the target file, so
 * changes take effect without restarting the shell. Explorer is run in place of the target when
 * the desktop flag exists or no target is usable. The program's run time feeds a consecutive
 * fast-exit counter that sets the pause before the next launch. Every step is logged, and any
 * exception in a pass is logged and followed by a 5 second pause.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

// Kiosk shell, run in the session in place of Explorer.
//   * launch the path on the first non-empty line of
//     %ProgramData%\MileRo\kiosk-target.txt ('#' = comment, whitespace trimmed)
//   * no runnable target -> fall back to explorer.exe so the machine stays usable
//   * maintenance flag file -> stop launching, keep the session alive
//   * the target exiting is normal; fast repeated exits are backed off
static class KioskShell {
    static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MileRo");
    static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MileRo");
    static readonly string TargetFile = Path.Combine(DataDir, "kiosk-target.txt");
    static readonly string MaintenanceFlag = Path.Combine(DataDir, "maintenance");
    static readonly string DesktopFlag = Path.Combine(DataDir, "explorer"); // touch to get a real desktop
    static readonly string LogFile = Path.Combine(LogDir, "kiosk-shell.log");

    const int FastExitSeconds = 15;     // exits sooner than this are a crash loop
    const int MaxBackoffSeconds = 60;

    static int Main(string[] args) {
        Log("kiosk shell starting (session " + Process.GetCurrentProcess().SessionId + ")");
        // This is started once and not waited on; a failure to start is only logged.
        StartQuietly("ctfmon.exe");
        int fastExits = 0;
        while (true) {
            try {
                // The desktop flag is tested before the maintenance flag, so it wins when both
                // exist.
                if (File.Exists(DesktopFlag)) {
                    Log("desktop flag present; starting Explorer as the shell");
                    RunAndWait("explorer.exe", null);
                    Thread.Sleep(3000);
                    continue;
                }
                if (File.Exists(MaintenanceFlag)) {
                    Thread.Sleep(1000);
                    continue; // session stays up
                }
                string target = ReadTarget();
                if (target == null || !File.Exists(target)) {
                    Log("no runnable target (" + (target ?? "kiosk-target.txt missing") +
                        "); falling back to Explorer");
                    RunAndWait("explorer.exe", null);
                    Thread.Sleep(5000);
                    continue;
                }
                var sw = Stopwatch.StartNew();
                int code = RunAndWait(target, Path.GetDirectoryName(target));
                double lived = sw.Elapsed.TotalSeconds;
                Log(Path.GetFileName(target) + " exited " + code + " after " + lived.ToString("0") + "s");

                // If maintenance was switched on while the target ran, the counter resets and the
                // backoff pause is skipped.
                if (File.Exists(MaintenanceFlag)) { fastExits = 0; continue; }

                if (lived < FastExitSeconds) {
                    fastExits++;
                } else {
                    fastExits = 0;
                }
                // Backoff doubles from 5 seconds for each consecutive fast exit and is capped at
                // 60: 1 exit gives 5s, 2 gives 10s, 3 gives 20s, 4 gives 40s, and 5 or more would
                // give 80s but are capped at 60s. Any run of 15 seconds or more resets the
                // counter, giving a 1 second pause.
                int backoff = fastExits == 0 ? 1
                    : Math.Min(MaxBackoffSeconds, 5 * (1 << Math.Min(fastExits - 1, 4)));
                Thread.Sleep(backoff * 1000);
            } catch (Exception e) {
                Log("loop error: " + e.Message);
                Thread.Sleep(5000);
            }
        }
    }

    /// <summary>
    /// A missing or unreadable file gives null, the same result as a file with only blank or
    /// comment lines.
    /// </summary>
    static string ReadTarget() {
        try {
            foreach (string raw in File.ReadAllLines(TargetFile)) {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                return line;
            }
        } catch { }
        return null;
    }

    static int RunAndWait(string exe, string workingDir) {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
        if (workingDir != null) psi.WorkingDirectory = workingDir;
        // A null process yields -1, while a start exception propagates to the loop's catch in
        // Main.
        using (Process p = Process.Start(psi)) {
            if (p == null) return -1;
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    static void StartQuietly(string exe) {
        try {
            var psi = new ProcessStartInfo(exe) {
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(psi);
        } catch (Exception e) {
            Log("could not start " + exe + ": " + e.Message);
        }
    }

    static void Log(string msg) {
        try {
            Directory.CreateDirectory(LogDir);
            var fi = new FileInfo(LogFile);
            // Once the log exceeds 1 MiB it becomes the single ".1" backup; the old backup is
            // deleted first so the move has a free destination.
            if (fi.Exists && fi.Length > 1048576) {
                File.Delete(LogFile + ".1");
                fi.MoveTo(LogFile + ".1");
            }
            File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
        } catch { }
    }
}
