/*
 * Starts racing titles and other executables, and tells whether a title is running by looking for
 * processes by name. The names come from a fixed list per catalogue id plus the file name of the
 * chosen executable. Each title launch first returns early when the title is already running, then
 * optionally starts the agent, then resolves the executable and starts it through the shell. The
 * challenge launch also reports the started process's id, full path and start time.
 * WaitUntilRunningAsync repeats the same process check, then waits for a main window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Challenges;

namespace SeldeVel.Client.Services.Launcher;

public static class GameLaunchService
{
    // The processes that carry a catalogue title's own window. The executable
    // chosen to launch the title is checked on top of these.
    private static readonly Dictionary<string, string[]> ProcessNamesByCatalog = new(StringComparer.OrdinalIgnoreCase)
    {
        ["assetto_corsa"] = new[] { "acs", "AssettoCorsa" },
        ["acc"] = new[] { "AC2", "AssettoCorsaCompetizione" },
        ["iracing"] = new[] { "iRacingSim64DX11", "iRacingSim64" },
        ["lmu"] = new[] { "Le Mans Ultimate" },
        ["ams2"] = new[] { "AMS2AVX", "AMS2" },
        ["f1_23"] = new[] { "F1_23" },
        ["f1_24"] = new[] { "F1_24" },
        ["f1_25"] = new[] { "F1_25" },
        ["pista_motorsport"] = new[] { "PISTAMotorsport" },
    };

    /// <summary>
    /// True as soon as any listed process for the catalogue id exists; otherwise the executable's
    /// own name decides, e.g. "D:\Games\Foo\Foo.exe" is looked up as "Foo". An unknown catalogue id
    /// skips the list, and with an empty path as well the answer is false.
    /// </summary>
    public static bool IsTitleRunning(string catalogId, string playExePath)
    {
        if (ProcessNamesByCatalog.TryGetValue(catalogId, out var known))
        {
            foreach (var name in known)
                if (HasProcess(name)) return true;
        }

        var launcherName = string.IsNullOrWhiteSpace(playExePath) ? null : Path.GetFileNameWithoutExtension(playExePath);
        return !string.IsNullOrWhiteSpace(launcherName) && HasProcess(launcherName);
    }

    public static LaunchOutcome LaunchPlay(string catalogId, string exePath, bool ensureAgent)
    {
        // A second click on Play must never start the same title twice.
        if (IsTitleRunning(catalogId, exePath)) return LaunchOutcome.AlreadyRunning;
        // A failed agent start only shows an error dialog; the title is still launched.
        if (ensureAgent) EnsureAgentStarted();
        // The running check uses the path as given, while the start uses the resolved path, which
        // for LMU may be a different file.
        return StartProcess(ResolvePlayExecutable(catalogId, exePath));
    }

    public static OwnedLaunchResult LaunchChallengeProcess(string catalogId, string exePath, bool ensureAgent)
    {
        // Only Assetto Corsa can be launched this way; any other id gets Failed with no binding.
        if (!string.Equals(catalogId, "assetto_corsa", StringComparison.OrdinalIgnoreCase))
            return new OwnedLaunchResult(LaunchOutcome.Failed, null);
        if (IsTitleRunning(catalogId, exePath)) return new OwnedLaunchResult(LaunchOutcome.AlreadyRunning, null);
        if (ensureAgent) EnsureAgentStarted();

        var executable = ResolvePlayExecutable(catalogId, exePath);
        // Every result other than Started carries a null binding.
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
            return new OwnedLaunchResult(LaunchOutcome.PathMissing, null);
        try
        {
            var info = new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = Path.GetDirectoryName(executable) ?? string.Empty,
                UseShellExecute = true,
            };
            // The using disposes only this Process object once the binding values are read; the
            // game itself keeps running.
            using var process = Process.Start(info);
            // With UseShellExecute, Start can return null when no new process was created, and
            // that counts as a failure.
            if (process == null) return new OwnedLaunchResult(LaunchOutcome.Failed, null);
            DateTimeOffset startTime;
            // StartTime can throw, for example when the process has already exited or cannot be
            // read, so the current UTC time is used instead.
            try { startTime = new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero); }
            catch { startTime = DateTimeOffset.UtcNow; }
            // The id, the absolute path and the start time together identify the started process.
            return new OwnedLaunchResult(LaunchOutcome.Started, new ChallengeProcessBinding(process.Id, Path.GetFullPath(executable), startTime));
        }
        catch
        {
            return new OwnedLaunchResult(LaunchOutcome.Failed, null);
        }
    }

    /// <summary>
    /// Unlike LaunchPlay, this does no running check and never starts the agent.
    /// </summary>
    public static LaunchOutcome LaunchSecondary(string exePath) => StartProcess(exePath);

    public static LaunchOutcome LaunchGlobalTool(string exePath) => StartProcess(exePath);

    /// <summary>
    /// Waits until the title is running and then until it shows a window of
    /// its own. When no window appears in time, the answer is whether the
    /// title is still running.
    /// </summary>
    public static async Task<bool> WaitUntilRunningAsync(string catalogId, string playExePath, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // The first phase polls every 350 ms until the title is seen or the timeout passes;
        // cancellation throws rather than returning false.
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsTitleRunning(catalogId, playExePath)) break;
            await Task.Delay(350, cancellationToken);
        }
        // This checks again because the loop above can also end on timeout.
        if (!IsTitleRunning(catalogId, playExePath)) return false;

        // Up to 60s for the first visible window: loading screens / splashes, but never forever.
        var windowTimeout = TimeSpan.FromSeconds(60);
        var windowClock = Stopwatch.StartNew();
        while (windowClock.Elapsed < windowTimeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (HasVisibleWindow(catalogId, playExePath)) return true;
            await Task.Delay(500, cancellationToken);
        }
        // A true result here means the title is running but showed no window within 60 s.
        return IsTitleRunning(catalogId, playExePath);
    }

    /// <summary>
    /// This uses the same names as IsTitleRunning; a non-zero MainWindowHandle counts as a visible
    /// window.
    /// </summary>
    private static bool HasVisibleWindow(string catalogId, string playExePath)
    {
        var names = new List<string>();
        if (ProcessNamesByCatalog.TryGetValue(catalogId, out var known)) names.AddRange(known);
        var launcher = string.IsNullOrWhiteSpace(playExePath) ? null : Path.GetFileNameWithoutExtension(playExePath);
        if (!string.IsNullOrWhiteSpace(launcher)) names.Add(launcher!);

        foreach (var name in names)
        {
            // It starts empty so that the finally block has something to dispose when
            // GetProcessesByName throws.
            var processes = Array.Empty<Process>();
            try
            {
                processes = Process.GetProcessesByName(name);
                foreach (var process in processes)
                {
                    try
                    {
                        if (process.MainWindowHandle != IntPtr.Zero) return true;
                    }
                    catch { /* exited between enumeration and the read */ }
                }
            }
            catch { /* process enumeration can fail under restricted rights */ }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        return false;
    }

    private static void EnsureAgentStarted()
    {
        if (AgentManager.IsRunning) return;

        AgentManager.StartAgent();
        // This is checked again right after StartAgent, because starting it can fail without an
        // exception.
        if (!AgentManager.IsRunning)
        {
            ConfirmDialog.Error(
                Loc.T("hub.listenerNotReady"),
                Loc.T("settings.listener"));
        }
    }

    /// <summary>
    /// For LMU, the native entry process start_protected_game.exe next to
    /// "Le Mans Ultimate.exe" is started instead when it exists.
    /// </summary>
    private static string ResolvePlayExecutable(string catalogId, string exePath)
    {
        // Only LMU with a file named exactly "Le Mans Ultimate.exe" is redirected, e.g. "X\Le Mans
        // Ultimate.exe" becomes "X\start_protected_game.exe" if that file exists; otherwise the
        // input is returned unchanged.
        if (!string.Equals(catalogId, "lmu", StringComparison.OrdinalIgnoreCase))
            return exePath;
        if (!string.Equals(Path.GetFileName(exePath), "Le Mans Ultimate.exe", StringComparison.OrdinalIgnoreCase))
            return exePath;
        var directory = Path.GetDirectoryName(exePath);
        // GetDirectoryName gives null or empty for a root or a bare file name, and then no sibling
        // can be built.
        if (string.IsNullOrEmpty(directory)) return exePath;
        var nativeEntry = Path.Combine(directory, "start_protected_game.exe");
        return File.Exists(nativeEntry) ? nativeEntry : exePath;
    }

    private static LaunchOutcome StartProcess(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            return LaunchOutcome.PathMissing;

        try
        {
            var info = new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty,
                UseShellExecute = true
            };
            Process.Start(info);
            // Started only means Start did not throw; it says nothing about the title reaching its
            // menu.
            return LaunchOutcome.Started;
        }
        catch
        {
            return LaunchOutcome.Failed;
        }
    }

    /// <summary>
    /// True when at least one process has this name; a failed enumeration counts as not running,
    /// and every returned Process is disposed.
    /// </summary>
    private static bool HasProcess(string processName)
    {
        try
        {
            var processes = Process.GetProcessesByName(processName);
            try { return processes.Length > 0; }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        catch { return false; }
    }
}
