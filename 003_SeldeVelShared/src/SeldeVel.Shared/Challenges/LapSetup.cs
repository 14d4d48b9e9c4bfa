/*
 * Immutable records for presenting lap setups: the input carries coverage, history, connector
 * status and moments, and each option view pairs a moment with save and apply permissions and
 * their LapSetupBlock values.
 */
using System.Text.Json;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Shared.Challenges;

public sealed record LapSetupPresentationInput(
    LapSetupCoverage Coverage,
    bool HistoryExhaustive,
    SetupConnectorStatus ConnectorStatus,
    bool InitialReproductionValid,
    IReadOnlyList<LapSetupMoment> Moments);

public sealed record LapSetupMoment(
    LapSetupStage Stage,
    int Ordinal,
    bool HasPayload,
    string DigestSha256,
    DateTimeOffset? ObservedAtUtc = null);

public sealed record LapSetupOptionView(
    LapSetupMoment Moment,
    bool CanSaveToLibrary,
    LapSetupBlock SaveBlock,
    bool CanApply,
    LapSetupBlock ApplyBlock);
