namespace SeldeVel.TransferWorker;

/// <summary>
/// Reads the channel's session token (<c>session.txt</c>, the bearer JWT as plain text).
/// A missing or blank file is no session; other IO errors reach the caller.
/// </summary>
public static class SessionTokenStore
{
    public static string? TryRead(string path) =>
        File.Exists(path) ? Token(File.ReadAllText(path)) : null;

    public static async Task<string?> TryReadAsync(string path, CancellationToken cancellationToken) =>
        File.Exists(path) ? Token(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false)) : null;

    private static string? Token(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
