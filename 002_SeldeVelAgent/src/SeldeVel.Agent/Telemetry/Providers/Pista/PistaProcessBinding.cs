/*
 * Identifies the single running PISTAMotorsport process by its id, start time and install
 * directory, and later checks whether that same process is still running. Errors while looking up
 * or accessing a process give null or false instead of exceptions.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace SeldeVel.Agent.Telemetry.Providers.Pista;

internal sealed record PistaProcessBinding(int Id, DateTime StartedUtc, string GameRoot)
{
    internal static PistaProcessBinding? FindSingle()
    {
        var processes = Process.GetProcessesByName("PISTAMotorsport");
        // Every returned Process is disposed in the finally block, including the one that was
        // read; the binding keeps only plain values.
        try
        {
            // Zero or several matching processes give null, so the binding never refers to an
            // ambiguous process.
            if (processes.Length != 1) return null;
            var process = processes[0];
            var path = process.MainModule?.FileName;
            // The module path must end in the expected executable name, and its directory becomes
            // GameRoot.
            return path is null || !Path.GetFileName(path).Equals("PISTAMotorsport.exe", StringComparison.OrdinalIgnoreCase)
                ? null
                : new PistaProcessBinding(process.Id, process.StartTime.ToUniversalTime(),
                    Path.GetDirectoryName(path)!);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException) { return null; }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    internal bool IsCurrent()
    {
        try
        {
            using var process = Process.GetProcessById(Id);
            // Comparing the start time as well as the id rejects a different process that has
            // reused the same id.
            return !process.HasExited && process.StartTime.ToUniversalTime() == StartedUtc;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or Win32Exception or NotSupportedException) { return false; }
    }
}
