using SeldeVel.Shared.DTOs;
using System.Net.Http;
using System.Net.Http.Json;

namespace SeldeVel.Client.Services.Social;

/// <summary>Result returned by social setup operations.</summary>
public sealed record SocialSetupResult<T>(bool Ok, T? Value = default, string? Code = null);

/// <summary>Parsed and digest-verified setup bundle ready for real-identity save.</summary>
public sealed record SocialSetupPreview(SocialPublicationDto Publication,
    SetupArtifactDto Artifact,
    ReadOnlyMemory<byte> OriginalBytes,
    string DigestSha256);

/// <summary>Save result after mandatory parameter acknowledgement.</summary>
public sealed record SavedSocialSetup(Guid LocalSavedCopyId,
    Guid VersionId,
    bool RequiresAcknowledgement);
