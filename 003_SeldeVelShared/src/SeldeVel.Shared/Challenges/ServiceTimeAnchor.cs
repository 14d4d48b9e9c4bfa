namespace SeldeVel.Shared.Challenges;

/// <summary>
/// Browser-submitted clock evidence tied to the value-bearing attempt.
/// </summary>
public sealed record ServiceTimeAnchor(
    Guid AnchorId,
    Guid AttemptId,
    string EpochId,
    string ReceivedUtcTicks,
    string SentUtcTicks,
    long RequestQpc,
    long ResponseQpc,
    long QpcFrequency,
    bool Qualified);
