using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace SeldeVel.Shared.LocalApp;

/// <summary>
/// Starts the TransferWorker for one competition channel root, pinned to this process's data directory.
/// </summary>
public static class TransferWorkerLauncher
{
    /// <summary>A stable per-root identifier (hash of the full root path) that names the worker's shutdown signal.</summary>
    public static string StableScope(string root)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (OperatingSystem.IsWindows()) full = full.ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..24];
    }

    /// <summary>Starts <c>exePath --root root</c>; null if the process cannot be started.</summary>
    public static Process? TryLaunch(string exePath, string root)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("--root");
        startInfo.ArgumentList.Add(root);
        LocalAppSettings.ApplyDataDirectoryTo(startInfo);
        try
        {
            return Process.Start(startInfo);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }
}
