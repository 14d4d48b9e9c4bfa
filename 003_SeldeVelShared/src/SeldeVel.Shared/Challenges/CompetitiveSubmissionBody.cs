using System.Text.Json.Nodes;

namespace SeldeVel.Shared.Challenges;

/// <summary>
/// Fuses the only credential the server will judge with the artifact bytes
/// committed BEFORE it. Set-once fields keep a retry of the runtime command
/// from squatting a different artifact onto an unjudged row, which the
/// promotable artifact then would never match.
/// </summary>
public static class CompetitiveSubmissionBody
{
    public static JsonObject Complete(
        JsonObject draft, Guid artifactId, string artifactDigestSha256,
        Guid? setupArtifactId = null)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The digest must be exactly 64 lowercase hex characters; uppercase is rejected.
        if (artifactId == Guid.Empty || artifactDigestSha256 is null
            || artifactDigestSha256.Length != 64
            || !artifactDigestSha256.All(static c =>
                c is >= '0' and <= '9' or >= 'a' and <= 'f'))
        {
            throw new ArgumentException(
                "A real artifact id and SHA-256 are required.");
        }
        if (draft.ContainsKey("artifactId") || draft.ContainsKey("artifactDigestSha256"))
            throw new InvalidOperationException("The draft already carries an artifact.");
        // A setup id is required exactly when the draft declares a setup digest, must not be
        // empty, and must not already be set.
        if (draft.ContainsKey("setupArtifactDigestSha256") != setupArtifactId.HasValue
            || setupArtifactId == Guid.Empty
            || draft.ContainsKey("setupArtifactId"))
        {
            throw new InvalidOperationException(
                "The setup artifact does not match what the draft declares.");
        }

        // The caller's draft is left untouched, so a failed or repeated completion can start again
        // from it.
        var completed = (JsonObject)draft.DeepClone();
        if (setupArtifactId is { } setup)
            completed["setupArtifactId"] = setup.ToString("D");
        completed["artifactId"] = artifactId.ToString("D");
        completed["artifactDigestSha256"] = artifactDigestSha256;
        return completed;
    }
}
