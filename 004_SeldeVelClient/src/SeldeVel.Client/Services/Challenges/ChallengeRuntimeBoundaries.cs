/*
 * Adapts the client's setup library, CSP detection and launch step into the shapes the challenge
 * flow uses. ChallengeSetupApplier turns setup-library outcomes into string result codes.
 * CspCapabilityDetector checks a game install folder in stages and stops at the first failed
 * check, reporting a status and a fingerprint built from the version and two file sizes.
 * CspProvisionedChallengeLauncher wraps another launcher so provisioning is awaited before the
 * inner launch starts. The remaining records and the category table are plain data handed between
 * these services and the challenge UI.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Challenges;

/// <summary>
/// The overwrite choice is fixed at construction, so every Apply call on one instance passes the
/// same confirm flag to the library.
/// </summary>
public sealed class ChallengeSetupApplier : IChallengeSetupApplier
{
    private readonly SetupLibraryService _library;
    private readonly ApiClient _api;
    private readonly bool _confirmOverwrite;

    public ChallengeSetupApplier(SetupLibraryService library, ApiClient api, bool confirmOverwrite = false)
    {
        _library = library;
        _api = api;
        _confirmOverwrite = confirmOverwrite;
    }

    /// <summary>
    /// True only when the registry entry under the key "assetto_corsa" reports Available; any other
    /// status gives false.
    /// </summary>
    public bool IsConnectorAvailable =>
        _library.Registry.Get("assetto_corsa").Status == SetupConnectorStatus.Available;

    public ChallengeReferenceResult<bool> Apply(Guid setupId, Guid versionId)
    {
        // The library does the actual apply; this method only translates its outcome, returning
        // (true, true) with no code on success.
        var result = _library.Apply(setupId, versionId, _confirmOverwrite, _api);
        if (result.Ok) return new ChallengeReferenceResult<bool>(true, true);
        // Each listed library error maps to a fixed string code, and any other error value becomes
        // APPLY_FAILED.
        var code = result.Error switch
        {
            SetupLibraryError.ConnectorUnavailable => "CONNECTOR_UNAVAILABLE",
            SetupLibraryError.NotFound => "NOT_AVAILABLE",
            SetupLibraryError.NeedsOverwriteConfirm => "NEEDS_OVERWRITE_CONFIRM",
            _ => "APPLY_FAILED"
        };
        return new ChallengeReferenceResult<bool>(false, false, code);
    }
}

public sealed record CspCapabilityResult(
    CspCapabilityStatus Status,
    string? ProductVersion,
    string Fingerprint,
    IReadOnlyList<string> MissingApis)
{
    /// <summary>
    /// Only Compatible counts, so VersionNotAccepted and RequiredApisMissing results are not
    /// compatible even though they carry a version.
    /// </summary>
    public bool IsCompatible => Status == CspCapabilityStatus.Compatible;
}

public sealed class CspCapabilityDetector
{
    public const string PlanningBaselineVersion = "0.2.11";
    public const string OfficialDownloadUrl = "https://acstuff.club/patch/";
    /// <summary>
    /// Each marker must appear as an exact, case-sensitive substring of the SDK lib.lua text, and
    /// any absent marker is returned by its text in MissingApis.
    /// </summary>
    private static readonly string[] RequiredApiMarkers =
    [
        "function web.socket(", "function ac.stringifyCurrentSetup(", "function ac.getSetupSpinners(",
        "function ac.onLapCompleted(", "function ac.onSessionStart(", "function ac.onCarJumped("
    ];
    /// <summary>
    /// Null means no profile was given, and Detect then uses the shared minimum-version check
    /// instead of this set.
    /// </summary>
    private readonly HashSet<string>? _acceptedVersions;
    private readonly Func<string, string?> _versionReader;

    public CspCapabilityDetector(IEnumerable<string>? acceptedVersions = null, Func<string, string?>? versionReader = null)
    {
        // The set compares case-insensitively, so "v1-Preview" and "v1-preview" match the same
        // entry.
        _acceptedVersions = acceptedVersions is null ? null : new HashSet<string>(acceptedVersions, StringComparer.OrdinalIgnoreCase);
        // A caller can inject the reader; the default reads version metadata from the dll file.
        _versionReader = versionReader ?? ReadProductVersion;
    }

    public CspCapabilityResult Detect(string? assettoCorsaRoot)
    {
        // The path must be non-blank, fully qualified (a relative path like "games\ac" fails),
        // exist, and contain acs.exe; otherwise the result is AssettoCorsaMissing with a fixed
        // fingerprint.
        if (string.IsNullOrWhiteSpace(assettoCorsaRoot) || !Path.IsPathFullyQualified(assettoCorsaRoot) ||
            !Directory.Exists(assettoCorsaRoot) || !File.Exists(Path.Combine(assettoCorsaRoot, "acs.exe")))
            return Unknown(CspCapabilityStatus.AssettoCorsaMissing, "ac:missing");

        var dll = Path.Combine(assettoCorsaRoot, "dwrite.dll");
        var sdk = Path.Combine(assettoCorsaRoot, "extension", "internal", "lua-sdk", "ac_apps", "lib.lua");
        // Both dwrite.dll and the lua-sdk lib.lua must exist, and either one missing gives
        // CspMissing.
        if (!File.Exists(dll) || !File.Exists(sdk)) return Unknown(CspCapabilityStatus.CspMissing, "csp:missing");

        var raw = _versionReader(dll)?.Trim();
        var version = NormalizeVersion(raw);
        // For example, an unreadable version with a 1000-byte dll and a 200-byte sdk gives
        // "csp:unknown:1000:200". It is built before the version checks, so VersionUnknown and
        // later results all carry it.
        var fingerprint = $"csp:{version ?? "unknown"}:{new FileInfo(dll).Length}:{new FileInfo(sdk).Length}";
        if (version is null) return Unknown(CspCapabilityStatus.VersionUnknown, fingerprint);
        // With no profile the shared minimum policy decides; with a profile, AcceptedByProfile
        // matches against the raw string as well as the normalized one.
        if (!(_acceptedVersions is null ? Shared.Challenges.CspVersionPolicy.MeetsMinimum(version) : AcceptedByProfile(raw, version)))
            return new CspCapabilityResult(CspCapabilityStatus.VersionNotAccepted, version, fingerprint, []);

        string source;
        // Only IOException is caught here, and that result lists the single entry "sdk_read_error"
        // instead of API markers.
        try { source = File.ReadAllText(sdk); }
        catch (IOException) { return new CspCapabilityResult(CspCapabilityStatus.RequiredApisMissing, version, fingerprint, ["sdk_read_error"]); }
        var missing = RequiredApiMarkers.Where(m => !source.Contains(m, StringComparison.Ordinal)).ToArray();
        return missing.Length == 0
            ? new CspCapabilityResult(CspCapabilityStatus.Compatible, version, fingerprint, [])
            : new CspCapabilityResult(CspCapabilityStatus.RequiredApisMissing, version, fingerprint, missing);
    }

    private bool AcceptedByProfile(string? rawVersion, string normalized)
    {
        // An exact raw match is tried first, and a null raw version is looked up as the empty
        // string.
        if (_acceptedVersions!.Contains(rawVersion ?? string.Empty)) return true;
        // The normalized form counts only when the raw string has no '-', so a hyphenated raw
        // version cannot match through its normalized form alone.
        if (rawVersion is not null && !rawVersion.Contains('-') && _acceptedVersions.Contains(normalized)) return true;
        // If neither direct match succeeds, the shared policy makes the final decision for the
        // profile.
        return Shared.Challenges.CspVersionPolicy.ProfileAcceptsVersion(_acceptedVersions, rawVersion);
    }

    private static string? ReadProductVersion(string path)
    {
        var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
        // FileVersion is used only when ProductVersion is null, empty or whitespace.
        return string.IsNullOrWhiteSpace(info.ProductVersion) ? info.FileVersion : info.ProductVersion;
    }

    internal static string? NormalizeVersion(string? value) => Shared.Challenges.CspVersionPolicy.Normalize(value);

    /// <summary>
    /// These results carry no version and an empty MissingApis list.
    /// </summary>
    private static CspCapabilityResult Unknown(CspCapabilityStatus status, string fingerprint) => new(status, null, fingerprint, []);
}

public sealed record CspIntegrationProvisionResult(
    CspIntegrationProvisionStatus Status,
    string? AppDirectory,
    string? DescriptorPath,
    string? PackageVersion);

/// <summary>
/// A Challenges CSP file set exists on disk but this version must not overwrite it.
/// </summary>
public sealed class CspIntegrationConflictException : InvalidOperationException
{
    public CspIntegrationConflictException(string message) : base(message) { }
}

/// <summary>
/// Launcher decorator: ensure the CSP integration is installed right before
/// handing off to the real launcher. Errors propagate to the caller.
/// </summary>
public sealed class CspProvisionedChallengeLauncher : IChallengeLauncher
{
    private readonly IChallengeLauncher _inner;
    private readonly CspIntegrationProvisioner _provisioner;
    private readonly string? _assettoCorsaRoot;
    private readonly string? _documentsRoot;

    public CspProvisionedChallengeLauncher(IChallengeLauncher inner, CspIntegrationProvisioner provisioner,
        string? assettoCorsaRoot, string? documentsRoot = null)
    {
        _inner = inner;
        _provisioner = provisioner;
        _assettoCorsaRoot = assettoCorsaRoot;
        _documentsRoot = documentsRoot;
    }

    public async Task<ChallengeLaunchTransaction> LaunchAsync(ChallengeLaunchRequest request, CancellationToken cancellationToken = default)
    {
        // If provisioning throws, the inner launcher is not called and the exception reaches the
        // caller unchanged.
        await _provisioner.EnsureInstalledAsync(_assettoCorsaRoot, _documentsRoot, cancellationToken).ConfigureAwait(false);
        return await _inner.LaunchAsync(request, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// The JSON names are fixed as "available" and "path", whatever the property casing.
/// </summary>
public sealed record EntryReportLinkDto(
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("path")] string Path);

/// <summary>
/// Reason categories offered for an account-level report.
/// </summary>
public static class ChallengeReportCategories
{
    /// <summary>
    /// Contract identifies the category set as a whole; it is not itself a category and does not
    /// appear in All.
    /// </summary>
    public const string Contract = "challenge-report-categories-v1";
    public const string LapOrTime = "lap_or_time";
    public const string Telemetry = "telemetry";
    public const string SetupConditionsOrAssists = "setup_conditions_or_assists";
    public const string Other = "other";

    /// <summary>
    /// Callers receive the categories in this order, with Contract left out.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        [LapOrTime, Telemetry, SetupConditionsOrAssists, Other];

    /// <summary>
    /// Any string not matched, including the Other and Contract values, gets the "other" label key.
    /// </summary>
    public static string LabelKey(string category) => category switch
    {
        LapOrTime => "challenges.report.category.lapOrTime",
        Telemetry => "challenges.report.category.telemetry",
        SetupConditionsOrAssists => "challenges.report.category.setupConditionsOrAssists",
        _ => "challenges.report.category.other",
    };
}

/// <summary>
/// Outcome of the account-level report POST.
/// </summary>
public sealed record ChallengeReportOutcome(bool Ok, string? Code = null, int? RetryAfterSeconds = null);
