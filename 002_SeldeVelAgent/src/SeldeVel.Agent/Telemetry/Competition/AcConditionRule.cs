/*
 * Immutable description of one condition check: source, unit, value type, JSON target, optional
 * tolerance and required phases.
 */
using System.Text.Json;
using SeldeVel.Shared.Challenges;
namespace SeldeVel.Agent.Telemetry.Competition;
public sealed record AcConditionRule(
    string ConditionId, string Source, string Unit, AcConditionValueType ValueType, JsonElement Target,
    FixedDecimal? Tolerance, IReadOnlyList<AcConditionPhase> RequiredPhases, bool RequiresExhaustiveHistory);
