/*
 * Converts the list of setups attached to a session to and from JSON. Create and WrapAuto build
 * entries, and Serialize writes them. Deserialize reads the JSON back one item at a time and
 * accepts both full entry objects and older bare snapshots, wrapping each bare snapshot as an
 * automatic entry. Malformed JSON gives a shorter or empty list rather than an exception.
 */
using System.Text.Json;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// The setups attached to a session, as JSON. Older files hold bare snapshots instead of
/// entries; those read back as the session's automatic setup.
/// </summary>
public static class SessionSetupJson
{
    /// <summary>
    /// Case-insensitive names let Deserialize match either casing of each property name.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static SessionSetupEntry Create(SetupSnapshot snapshot, string source, string label) =>
        new() { Source = source, Label = label, Snapshot = snapshot };

    /// <summary>
    /// An automatic entry takes the snapshot's own name as its label and the snapshot's recording
    /// time as its attach time, so a legacy bare snapshot reads back with the same values every
    /// time.
    /// </summary>
    public static SessionSetupEntry WrapAuto(SetupSnapshot snapshot) =>
        new() { Source = "Auto", Label = snapshot.SetupName, AttachedAt = snapshot.RecordedAt, Snapshot = snapshot };

    public static string Serialize(IEnumerable<SessionSetupEntry> entries) =>
        JsonSerializer.Serialize(entries, Options);

    /// <summary>Reads every entry it can; unreadable items are left out, unreadable text gives none.</summary>
    public static List<SessionSetupEntry> Deserialize(string? json)
    {
        var entries = new List<SessionSetupEntry>();
        if (string.IsNullOrWhiteSpace(json)) return entries;
        try
        {
            using var document = JsonDocument.Parse(json);
            // A root that is not an array, such as a single object, reads as no entries.
            if (document.RootElement.ValueKind != JsonValueKind.Array) return entries;
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // A bad item is skipped on its own; this inner catch keeps the rest of the array
                // readable.
                try
                {
                    // An item with a Snapshot property, in either of the two casings checked, is a
                    // full entry. Any other object is taken as a legacy bare snapshot.
                    if (item.TryGetProperty("Snapshot", out _) || item.TryGetProperty("snapshot", out _))
                    {
                        // Entries whose snapshot comes back null, as with "Snapshot": null, are
                        // dropped.
                        if (item.Deserialize<SessionSetupEntry>(Options) is { Snapshot: not null } entry) entries.Add(entry);
                    }
                    else if (item.Deserialize<SetupSnapshot>(Options) is { } snapshot)
                    {
                        entries.Add(WrapAuto(snapshot));
                    }
                }
                catch (JsonException)
                {
                }
            }
        }
        catch (JsonException)
        {
        }

        return entries;
    }
}
