namespace SeldeVel.Shared.Identity;

/// <summary>
/// The name a pilot is shown under: the chosen nickname, else the name a linked sign-in provider gives
/// (Steam persona, Google name), else the real name, else the e-mail's local part.
/// </summary>
public static class NicknameResolver
{
    /// <summary>Addresses of accounts created by an external sign-in that gave no e-mail.</summary>
    public const string PlaceholderEmailDomain = "@seldevel.local";

    public static string Resolve(
        string? nickname,
        string? firstName,
        string? lastName,
        IEnumerable<(string Provider, string? ExternalUsername)> linkedAccounts,
        string? email,
        string? fallback = null)
    {
        if (!string.IsNullOrWhiteSpace(nickname)) return nickname.Trim();

        var provider = ProviderName(linkedAccounts);
        if (provider.Length > 0) return provider;

        var fullName = string.Join(" ", new[] { firstName, lastName }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part!.Trim()));
        if (fullName.Length > 0) return fullName;

        if (!string.IsNullOrWhiteSpace(email)
            && !email.EndsWith(PlaceholderEmailDomain, StringComparison.OrdinalIgnoreCase)
            && email.IndexOf('@') is > 0 and var at)
            return email[..at].Trim();

        return fallback ?? string.Empty;
    }

    /// <summary>The first name a linked provider gives, or empty.</summary>
    public static string ProviderName(IEnumerable<(string Provider, string? ExternalUsername)> linkedAccounts) =>
        linkedAccounts
            .Select(account => account.ExternalUsername?.Trim())
            .FirstOrDefault(name => !string.IsNullOrEmpty(name)) ?? string.Empty;
}
