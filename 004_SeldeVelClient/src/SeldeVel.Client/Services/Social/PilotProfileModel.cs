/*
 * Record mapping a pilot profile JSON payload: the public profile, an isSelf flag, result entries
 * and an optional relationship object.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace SeldeVel.Client.Services.Social;public sealed record PilotProfileModel{[JsonPropertyName("profile")]public required PilotProfilePublic Profile{get;init;}
[JsonPropertyName("isSelf")]public bool IsSelf{get;init;}
/// <summary>
/// An omitted "results" key leaves an empty array here, not null.
/// </summary>
[JsonPropertyName("results")]public IReadOnlyList<PilotResultModel>Results{get;init;}=Array.Empty<PilotResultModel>();
[JsonPropertyName("relationship")]public SocialRelationshipModel?Relationship{get;init;}}
