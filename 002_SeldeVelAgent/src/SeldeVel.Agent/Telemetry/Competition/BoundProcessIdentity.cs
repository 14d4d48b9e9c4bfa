using System.ComponentModel;
using System.Diagnostics;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>The identity of the process an attempt is bound to.</summary>
public static class BoundProcessIdentity
{
    /// <summary>The full path of the process's executable image, or null when the process is gone or unreadable.</summary>
    public static string? ImagePath(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.MainModule?.FileName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or Win32Exception or NotSupportedException)
        {
            return null;
        }
    }
}
