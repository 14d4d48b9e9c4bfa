/*
 * Reads a launch journal JSON file into a flat view, returning null instead of throwing when the
 * file is unreadable, malformed or lacks its three identifiers. Optional fields fall back to empty
 * strings, zero, a default timestamp or null. A returned view therefore only guarantees non-empty
 * launch, attempt and owner ids.
 */
using System.Text.Json;

namespace SeldeVel.Shared.Challenges;

public sealed record LaunchJournalView(
    Guid LaunchId,
    Guid AttemptId,
    Guid OwnerUserId,
    string Status,
    int ProcessId,
    string ExecutablePath,
    DateTimeOffset ProcessStartedAtUtc,
    string? AuthorizationDigest)
{
    public const string ProcessStartedStatus = "PROCESS_STARTED";

    public static LaunchJournalView? TryRead(string journalPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(journalPath));
            var root = document.RootElement;
            // A missing id, or a string that does not parse as a Guid, yields Guid.Empty, which
            // the final check turns into a null result.
            Guid Id(string name)
                => root.TryGetProperty(name, out var value)
                    && Guid.TryParse(value.GetString(), out var parsed)
                    ? parsed
                    : Guid.Empty;
            // The root must be confirmed as an object before any property lookup, since
            // JsonElement.TryGetProperty throws on other kinds; the Id helper is only called after
            // this check.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var status = root.TryGetProperty("status", out var statusValue)
                && statusValue.ValueKind == JsonValueKind.String
                ? statusValue.GetString()!
                : "";
            var processId = 0;
            var executablePath = "";
            var startedAt = default(DateTimeOffset);
            // Process fields come only from a nested processBinding object; without it they stay
            // 0, empty and default.
            if (root.TryGetProperty("processBinding", out var binding)
                && binding.ValueKind == JsonValueKind.Object)
            {
                processId = binding.TryGetProperty("processId", out var processValue)
                    && processValue.TryGetInt32(out var parsedProcessId)
                    ? parsedProcessId
                    : 0;
                executablePath = binding.TryGetProperty("executablePath", out var pathValue)
                    && pathValue.ValueKind == JsonValueKind.String
                    ? pathValue.GetString()!
                    : "";
                startedAt = binding.TryGetProperty("startedAtUtc", out var startedValue)
                    && startedValue.TryGetDateTimeOffset(out var parsedStartedAt)
                    ? parsedStartedAt
                    : default;
            }

            // The digest stays null when absent or not a string, unlike status and path, which
            // default to empty.
            var digest = root.TryGetProperty("authorizationDigest", out var digestValue)
                && digestValue.ValueKind == JsonValueKind.String
                ? digestValue.GetString()
                : null;
            var view = new LaunchJournalView(
                Id("launchId"),
                Id("attemptId"),
                Id("ownerUserId"),
                status,
                processId,
                executablePath,
                startedAt,
                digest);
            // Only the ids are required; status is returned as read, not checked against
            // ProcessStartedStatus.
            return view.LaunchId == Guid.Empty
                || view.AttemptId == Guid.Empty
                || view.OwnerUserId == Guid.Empty
                ? null
                : view;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
