/*
 * Record of one validity signal: its source, whether it is required, and its valid and invalid
 * JSON values.
 */
using System.Text.Json;

namespace SeldeVel.Agent.Telemetry.Competition;

public sealed record AcValiditySignalRule(
    string SignalId,
    AcValiditySignalSource Source,
    bool Required,
    IReadOnlyList<JsonElement> ValidValues,
    IReadOnlyList<JsonElement> InvalidValues);
