using System.IO;
using System.Text.Json;

namespace SeldeVel.Shared.LocalApp;

/// <summary>
/// Canonical persistent preference that lets the coach pick the agent's HTTP port.
/// <see cref="Mode"/> tells the agent how to bind, while <see cref="CustomPort"/> is the port to use
/// if Mode is <c>custom</c>. <see cref="Revision"/> identifies the version of the setting, and
/// <see cref="InvalidReason"/> explains why a custom value could not be used.
/// </summary>
/// <remarks>
/// This lives in Shared so every process reads the exact same shape from the local application settings file.
/// </remarks>
public sealed record AgentPortPreference(
    AgentPortMode Mode,
    int? CustomPort,
    long Revision,
    string? InvalidReason)
{
    /// <summary>Default agent port.</summary>
    public const int DefaultPort = 8080;

    /// <summary>Reason emitted when the coach typed nothing.</summary>
    public const string ReasonEmpty = "empty";
    /// <summary>Reason emitted when the coach typed something that is not a number.</summary>
    public const string ReasonNotNumber = "not-number";
    /// <summary>Reason emitted when the parsed value is not a legal port.</summary>
    public const string ReasonOutOfRange = "out-of-range";

    /// <summary>Automatic preference (no port — the agent host binds automatically).</summary>
    public static AgentPortPreference Automatic { get; } = new(AgentPortMode.Auto, null, 0, null);

    /// <summary>True when the preference carries no invalid reason.</summary>
    public bool IsValid => InvalidReason == null;

    /// <summary>Strictly validates a raw port string, never accepting hex, scientific notation or separators.</summary>
    public static bool TryParsePort(string? raw, out int port, out string reason)
    {
        port = default;
        // Surrounding whitespace is trimmed, so " 8080 " is accepted.
        var text = raw?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            reason = ReasonEmpty;
            return false;
        }

        // The digit-only scan runs before int.TryParse, whose defaults would otherwise accept a
        // sign, as in "+80" or "-1".
        foreach (var c in text)
        {
            if (c is < '0' or > '9')
            {
                reason = ReasonNotNumber;
                return false;
            }
        }

        // 5 digits covers any legal port (1-65535); rejects overflow without exception.
        if (text.Length <= 5 && int.TryParse(text, out port) && port is >= 1 and <= 65535)
        {
            reason = string.Empty;
            return true;
        }

        // int.TryParse may already have stored a value such as 70000, so port is reset on failure.
        port = default;
        reason = ReasonOutOfRange;
        return false;
    }

    /// <summary>Returns the shipped textual form for a mode value (never "null" or arbitrary strings).</summary>
    public static string ModeToText(AgentPortMode mode) => mode switch
    {
        AgentPortMode.Custom => "custom",
        _ => "auto",
    };

    /// <summary>Builds a strict preference from raw LocalApp JSON values; invalid custom values are
    /// represented explicitly and never silently fall back to automatic binding.</summary>
    public static AgentPortPreference FromRaw(string? mode, string? customPortRaw, long revision)
    {
        // Null, blank or any mode other than "custom" (case-insensitive, trimmed) falls back to
        // Auto with no reason, and the revision is kept.
        if (!string.Equals((mode ?? string.Empty).Trim(), "custom", StringComparison.OrdinalIgnoreCase))
        {
            return new AgentPortPreference(AgentPortMode.Auto, null, revision, null);
        }
        // An invalid custom port keeps Custom mode with a null port and the reason. It is not
        // turned into Auto.
        return TryParsePort(customPortRaw, out var port, out var reason)
            ? new AgentPortPreference(AgentPortMode.Custom, port, revision, null)
            : new AgentPortPreference(AgentPortMode.Custom, null, revision, reason);
    }

    /// <summary>
    /// Reads agentPortMode/agentCustomPort/agentPortRevision from the local settings file with a retried
    /// read; falls back to <see cref="Automatic"/> when the file cannot be read.
    /// </summary>
    public static AgentPortPreference Read(string? path = null, int attempts = 4, int delayMs = 40)
        => TryRead(path, out var preference, attempts, delayMs) ? preference : Automatic;

    /// <summary>Reads the port fields from the settings file without taking a settings lock.</summary>
    public static bool TryRead(string? path, out AgentPortPreference preference, int attempts = 4, int delayMs = 40)
    {
        path ??= LocalAppSettings.AppSettingsFilePath;
        preference = Automatic;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                // A missing file counts as a successful read of the Automatic preference. So does
                // a non-object root.
                if (!File.Exists(path)) return true;
                using var stream = new FileStream(path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                using var document = JsonDocument.Parse(stream);
                if (document.RootElement.ValueKind != JsonValueKind.Object) return true;
                var mode = ReadText(document.RootElement, "agentPortMode", "AgentPortMode");
                var port = ReadText(document.RootElement, "agentCustomPort", "AgentCustomPort");
                // A revision that is absent or non-integral, such as "7.5", leaves revision at 0.
                long.TryParse(ReadText(document.RootElement, "agentPortRevision", "AgentPortRevision"), out var revision);
                preference = FromRaw(mode, port, revision);
                return true;
            }
            catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
            {
                // There is no sleep after the last attempt. The defaults give 4 tries and 3 waits
                // of 40 ms.
                if (attempt + 1 < attempts) Thread.Sleep(delayMs);
            }
        }
        // False only when every attempt failed with JSON, IO or access errors. Read then returns
        // Automatic.
        return false;
    }

    /// <summary>
    /// Names are tried in order and the first one present wins, even when its kind is unusable.
    /// </summary>
    private static string? ReadText(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var value)) continue;
            // Numbers and booleans come back as raw text, e.g. 8080 becomes "8080". Null, object
            // and array values become "", which FromRaw reports as ReasonEmpty.
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
                _ => string.Empty,
            };
        }
        // Null means none of the names is present, as distinct from the "" for a present but
        // unusable value.
        return null;
    }
}
