/*
 * Two immutable records: a received message with its sequence and raw bytes, and a gap with
 * optional sequence numbers.
 */
namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>
/// Record equality compares Utf8Envelope by array reference, not by byte content.
/// </summary>
public sealed record CspCompetitionObservation(
    string MessageType,
    string AppEpochId,
    long Sequence,
    long ReceivedQpc,
    byte[] Utf8Envelope);

public sealed record CspCompetitionGap(
    string Code,
    long? PreviousSequence,
    long? ReceivedSequence);
