/*
 * Checks a preflight acknowledgement's authorization bundle against the attempt, rule, manifest
 * and capability inputs, and only then prepares launch files and hands them to a launcher.
 * LaunchAsync runs its checks in a fixed order: the acknowledgement must say LAUNCH_ALLOWED, the
 * bundle must parse, the service origin must match, the attempt identity must match, and then the
 * references must match. The preparer works from the parsed bundle, while a new launch id wraps
 * the raw bundle string in a pending authorization document that travels with the request. Each
 * rejection in the method body returns Launched false with a short code.
 */
using System.Text.Json;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Client.Services.Challenges;

/// <summary>
/// Input for one launch; the bundle string inside Acknowledgement is checked against the other
/// members.
/// </summary>
public sealed record ChallengeLaunchInputs(
    Guid OwnerUserId,
    string AssettoCorsaRoot,
    string ServiceBaseUrl,
    ChallengeRuleVersionDto Rule,
    ContentManifestDto Manifest,
    CompetitionCapabilityProfileDto CapabilityProfile,
    AttemptAuthorizationDto Authorization,
    ChallengePreflightAcknowledgementDto Acknowledgement);

/// <summary>
/// Code names the first failed check, the launcher's abort reason, or "launched" on success.
/// </summary>
public sealed record ChallengeLaunchCoordinatorResult(
    bool Launched,
    string Code,
    ChallengeLaunchTransaction? Transaction = null,
    string? Detail = null);

public sealed class ChallengeLaunchCoordinator
{
    private IChallengeLaunchPreparer preparer;
    private IChallengeLauncher launcher;
    public ChallengeLaunchCoordinator(IChallengeLaunchPreparer preparer, IChallengeLauncher launcher) { this.preparer = preparer; this.launcher = launcher; }

    public async Task<ChallengeLaunchCoordinatorResult> LaunchAsync(ChallengeLaunchInputs inputs, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // The comparison is ordinal, so a case variant such as "launch_allowed" is refused.
        if (!string.Equals(inputs.Acknowledgement.Acknowledgement, "LAUNCH_ALLOWED", StringComparison.Ordinal))
        {
            return new(false, "not_allowed");
        }

        // Validate the bundle that the preflight acknowledgement claims to grant — never the one the launcher hands back.
        var claimed = AgentAuthorizationBundle.TryParse(inputs.Acknowledgement.AgentAuthorization);
        if (claimed is null)
        {
            return new(false, "bundle_invalid");
        }
        // Both origins are compared after normalization; a URL that fails to normalize reports the
        // same mismatch code.
        if (!ApiServiceOrigin.TryNormalize(inputs.ServiceBaseUrl, out var serviceOrigin) || !string.Equals(serviceOrigin, claimed.ServiceOrigin, StringComparison.Ordinal))
        {
            return new(false, "bundle_origin_mismatch");
        }
        // The attempt id must agree with both the authorization and the acknowledgement, so a
        // bundle from another attempt is rejected.
        if (claimed.AttemptId != inputs.Authorization.AttemptId
            || claimed.AttemptId != inputs.Acknowledgement.AttemptId
            || !string.Equals(claimed.Nonce, inputs.Authorization.Nonce, StringComparison.Ordinal)
            || claimed.ParticipantGeneration != inputs.Authorization.ParticipantGeneration
            || claimed.ChallengeId != inputs.Authorization.ChallengeId
            || !string.Equals(claimed.RulesDigest, inputs.Authorization.RulesDigest, StringComparison.Ordinal))
        {
            return new(false, "bundle_attempt_mismatch");
        }
        // The bundle, rule, manifest and capability profile are carried independently, so the bundle must be tied to each of them.
        if (claimed.ChallengeRuleVersionId != inputs.Rule.Id
            || !string.Equals(claimed.RulesDigest, inputs.Rule.RuleDigest, StringComparison.Ordinal)
            || claimed.CapabilityProfileId != inputs.CapabilityProfile.ProfileId
            || claimed.CapabilityProfileRevision != inputs.CapabilityProfile.Revision
            || !string.Equals(claimed.CapabilityProfileDigest, inputs.CapabilityProfile.ProfileDigest, StringComparison.Ordinal)
            || claimed.ManifestId != inputs.Manifest.ManifestId
            || !string.Equals(claimed.ManifestDigest, inputs.Manifest.ManifestDigest, StringComparison.Ordinal)
            || !string.Equals(claimed.CapabilityProfileStatus, "QUALIFIED", StringComparison.Ordinal))
        {
            return new(false, "bundle_reference_mismatch");
        }

        var preparation = preparer.Prepare(claimed);
        // This requires a non-null Launch with at least one file; the preparer's own code is
        // passed back as Detail.
        if (preparation.Launch is not { Files.Count: > 0 })
        {
            return new(false, "launch_configuration_unavailable", null, preparation.Code);
        }
        var launchId = Guid.NewGuid();
        // The document stores the raw bundle string as received, not the parsed object.
        var pending = CompetitiveAuthorizationDocument.Create(launchId, inputs.OwnerUserId, inputs.Acknowledgement.AgentAuthorization);
        var request = new ChallengeLaunchRequest(
            pending.LaunchId,
            claimed.AttemptId,
            inputs.OwnerUserId,
            preparation.Launch.RootDirectory,
            preparation.Launch.Files,
            pending);

        try
        {
            var result = await launcher.LaunchAsync(request, cancellationToken).ConfigureAwait(false);
            // With no abort reason, the code falls back to the lowercased name of the status enum
            // member.
            return result.Status == ChallengeLaunchStatus.ProcessStarted
                ? new(true, "launched", result)
                : new(false, result.AbortReason ?? result.Status.ToString().ToLowerInvariant(), result);
        }
        catch (ChallengeLaunchConflictException)
        {
            return new(false, "previous_launch_conflict");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            return new(false, "authorization_not_persisted");
        }
    }
}
