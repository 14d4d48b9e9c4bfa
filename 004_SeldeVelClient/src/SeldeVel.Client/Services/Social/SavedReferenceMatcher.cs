using SeldeVel.Shared.Telemetry.Storage;
namespace SeldeVel.Client.Services.Social;

/// <summary>
/// Narrows the saved library to the current session's overlay candidates --
/// same simulator, and, when the identity is complete and the caller wants it, same
/// layout and (by default) same car. Null identity or null supported simulator === no
/// candidates, never "everything". The "also show slower laps" flag lives on
/// <see cref="SavedLapFilter"/>, consulted by the picker; it never widens candidates.
/// </summary>
public static class SavedReferenceMatcher
{
    public enum Reason { Matched, NoIdentity, UnsupportedSimulator, NoSavedLaps, NoMatch }

    public static (IReadOnlyList<SavedLapEntry> Compatible, Reason Reason) Match(
        string? catalogSimulatorId,
        SessionIdentity? identity,
        IReadOnlyList<SavedLapEntry> saved,
        bool sameCarOnly = true)
    {
        // Checked in this order, so an unsupported simulator is reported before a missing
        // identity, and a missing identity before an empty library.
        if (catalogSimulatorId is null)
            return ([], Reason.UnsupportedSimulator);
        if (!SessionIdentity.IsPresentAndComplete(identity))
            return ([], Reason.NoIdentity);
        if (saved.Count == 0)
            return ([], Reason.NoSavedLaps);

        // Named layouts key as "track|layout". Any other kind keeps the trailing bar with an empty
        // layout part, e.g. "t1|gp" versus "t1|".
        var layoutKey = identity!.LayoutKind == "named"
            ? $"{identity.TrackId}|{identity.LayoutId}"
            : $"{identity.TrackId}|";
        var filter = new SavedLapFilter(
            catalogSimulatorId, sameCarOnly ? identity.CarId : null, layoutKey, null);
        var compatible = filter.Apply(saved, SavedLapSort.FastestFirst);
        // NoMatch means laps exist but none passed the filter. NoSavedLaps means the library was
        // empty.
        return (compatible, compatible.Count > 0 ? Reason.Matched : Reason.NoMatch);
    }
}
