/*
 * Returns null instead of throwing when the process is missing, has exited, or its main module
 * cannot be read, so callers only ever see a path or null.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>Reads the executable image that a running process was started from.</summary>
public static class BoundProcessIdentity
{
    public static string? ImagePath(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.HasExited ? null : process.MainModule?.FileName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or Win32Exception or NotSupportedException)
        {
            return null;
        }
    }
}
