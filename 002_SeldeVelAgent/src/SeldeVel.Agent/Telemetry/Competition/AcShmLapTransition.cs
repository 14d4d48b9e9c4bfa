/*
 * Immutable record with value equality, holding one lap-count change and its context.
 */
namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>
/// LastLapTimeMs is in milliseconds.
/// </summary>
public sealed record AcShmLapTransition(Guid SourceEpochId,long Sequence,long ReceivedQpc,int PreviousLapCount,int CurrentLapCount,int LastLapTimeMs,string CarId,string TrackId,string LayoutId,string ProcessIdentity);
