using System.Security.Cryptography;
using System.Text;
using SeldeVel.Shared.LocalApp;
using SeldeVel.TransferWorker;

namespace SeldeVel.Agent.Telemetry;

/// <summary>The signed-in account: its id and bearer token.</summary>
public sealed record LocalSession(Guid AccountId, string BearerToken);

/// <summary>The owner scope a token was read for, and the token's fingerprint.</summary>
public sealed record VerifiedLocalSession(SessionOwnerScope Scope, string TokenFingerprint);

public sealed record LocalSessionSnapshot(string BearerToken, VerifiedLocalSession Verified);

/// <summary>
/// Reads the account the Client signed in with: the JWT it leaves in the data directory's session.txt,
/// whose <c>sub</c> is the account id, bound to the configured backend origin.
/// </summary>
public static class LocalSessionIdentity
{
    public static bool TryReadCurrent(out LocalSessionSnapshot? snapshot)
    {
        snapshot = null;
        string token;
        try
        {
            var path = LocalAppSettings.SessionTokenFilePath;
            if (!File.Exists(path)) return false;
            token = File.ReadAllText(path).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        if (!ArtifactTransferService.TryReadJwtSubject(token, out var accountId)
            || !LocalAppSettings.TryNormalizeBackendUrl(LocalAppSettings.ReadBackendUrl(), out var origin))
            return false;

        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
        snapshot = new LocalSessionSnapshot(token,
            new VerifiedLocalSession(SessionOwnerScope.Create(accountId, origin), fingerprint));
        return true;
    }
}
