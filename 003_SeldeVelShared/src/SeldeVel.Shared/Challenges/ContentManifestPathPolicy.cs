namespace SeldeVel.Shared.Challenges;

/// <summary>
/// Relative paths as content manifests name them: forward-slash separated, bounded, never rooted, with no empty,
/// <c>.</c> or <c>..</c> segment and no character a Windows file name cannot hold.
/// </summary>
public static class ContentManifestPathPolicy
{
    public const int MaxLength = 260;

    public static bool IsValid(string? path)
        => !string.IsNullOrEmpty(path)
           && path.Length <= MaxLength
           && !path.Any(c => char.IsControl(c) || c is '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|')
           && path.Split('/').All(segment => segment is not ("" or "." or ".."));
}
