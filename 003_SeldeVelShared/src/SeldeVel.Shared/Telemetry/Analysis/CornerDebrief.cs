/*
 * Holds one corner's debrief entry: index, label, time cost in milliseconds, message and a
 * category that defaults to "general".
 */
using System.Text.Json.Serialization;

namespace SeldeVel.Shared.Telemetry.Analysis;

public sealed class CornerDebriefItem
{
    public int CornerIndex { get; init; }
    public string CornerLabel { get; init; } = string.Empty;
    public int TimeCostMs { get; init; }
    public string Message { get; init; } = string.Empty;
    public string Category { get; init; } = "general";
}
