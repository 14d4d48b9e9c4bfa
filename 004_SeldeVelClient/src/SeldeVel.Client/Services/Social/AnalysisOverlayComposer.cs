namespace SeldeVel.Client.Services.Social;

/// <summary>
/// Composes the analysis overlay list -- the session's own two overlays first,
/// the selected saved reference appended LAST -- and resolves the primary (first)
/// overlay for header/pedal/gear readouts, so a standalone saved card shows its own
/// ghost's live inputs instead of falling back to the current session.
/// </summary>
public static class AnalysisOverlayComposer
{
    /// <param name="sessionOverlays">The session's own overlays, already ordered.</param>
    /// <param name="saved">The selected saved reference's metric, or null.</param>
    /// <param name="create">Seam hook -- how a saved value becomes an overlay.</param>
    /// <returns>The full list (session-first, reference last) and its primary overlay
    /// (first, null when nothing overlays).</returns>
    public static (List<T> Overlays, T? Primary) Compose<T>(
        IReadOnlyList<T> sessionOverlays, SavedOverlaySpec? saved,
        Func<SavedOverlaySpec, T> create) where T : class
        => Compose(sessionOverlays, saved is null ? [] : [saved], create);

    /// <summary>
    /// The multi-reference form. Same session-first / references-appended /
    /// first-primary contract as the single form, which now delegates here.
    /// </summary>
    public static (List<T> Overlays, T? Primary) Compose<T>(
        IReadOnlyList<T> sessionOverlays, IReadOnlyList<SavedOverlaySpec> references,
        Func<SavedOverlaySpec, T> create) where T : class
    {
        // ToList copies, so appending references never changes the caller's session list.
        var overlays = sessionOverlays.ToList();
        // References keep their given order after every session overlay; an empty reference list
        // leaves the session overlays as they are.
        overlays.AddRange(references.Select(create));
        // Primary is the first session overlay if any exist, otherwise the first reference; it is
        // null only when both inputs are empty.
        return (overlays, overlays.FirstOrDefault());
    }
}
