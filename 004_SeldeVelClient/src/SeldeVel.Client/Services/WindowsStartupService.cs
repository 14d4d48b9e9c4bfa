/*
 * Turns launching at sign-in on or off by writing a quoted path to the running executable under
 * the current user's Run key, or by removing that value.
 */
using Microsoft.Win32;

namespace SeldeVel.Client.Services;

/// <summary>Starts the Client with Windows through the current user's Run key.</summary>
public static class WindowsStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SeldeVel";

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        // When enabling but the process path is unknown, nothing is written and any existing value
        // stays.
        if (enabled && Environment.ProcessPath is { } exe)
            key.SetValue(ValueName, $"\"{exe}\"", RegistryValueKind.String);
        else if (!enabled && key.GetValue(ValueName) is not null)
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
