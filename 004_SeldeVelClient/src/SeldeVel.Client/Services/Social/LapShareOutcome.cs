namespace SeldeVel.Client.Services.Social;

using SeldeVel.Shared.DTOs;

/// <summary>
/// What publishing produced: the publication, the export, the declared
/// what-was-shared, and the reshare flags.
/// </summary>
public sealed record LapShareOutcome(
    SocialPublicationDto Publication,
    Guid ExportId,
    string CaptureProfile,
    bool SetupIncluded,
    IReadOnlyList<string> CoverageGaps,
    bool Reshared = false,
    bool Extended = false,
    int Added = 0,
    bool AudienceWidened = false);
