/*
 * Record mapping one challenge result from JSON, with its ids, placing, lap time and entry count.
 */
using System;
using System.Text.Json.Serialization;
namespace SeldeVel.Client.Services.Social;public sealed record PilotResultModel{[JsonPropertyName("challengeId")]public required Guid ChallengeId{get;init;}
[JsonPropertyName("title")]public required string Title{get;init;}
/// <summary>
/// State and RankingStatus default to empty strings when their keys are omitted.
/// </summary>
[JsonPropertyName("state")]public string State{get;init;}=string.Empty;
[JsonPropertyName("rankingStatus")]public string RankingStatus{get;init;}=string.Empty;
[JsonPropertyName("position")]public int Position{get;init;}
[JsonPropertyName("lapTimeMs")]public long LapTimeMs{get;init;}
[JsonPropertyName("totalEntries")]public int TotalEntries{get;init;}
/// <summary>
/// Null when the payload carries no entry version.
/// </summary>
[JsonPropertyName("entryVersionId")]public Guid?EntryVersionId{get;init;}}
