namespace SeldeVel.Shared.Challenges;

/// <summary>Stable compatibility state before a manual Challenge enters.</summary>
public enum ContentIntegrityState
{
    /// <summary>
    /// Pass is value 0, so a defaulted field already reports Pass.
    /// </summary>
    Pass,
    Missing,
    Mismatch,
    Ambiguous,
    Unsupported,
    ReadError
}
