/*
 * Record mapping a pilot's public profile from JSON; the id and nickname are required members, and
 * every other field stays null when its key is absent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace SeldeVel.Client.Services.Social;public sealed record PilotProfilePublic{[JsonPropertyName("pilotId")]public required Guid PilotId{get;init;}
[JsonPropertyName("nickname")]public required string Nickname{get;init;}
[JsonPropertyName("avatarUrl")]public string?AvatarUrl{get;init;}
[JsonPropertyName("country")]public string?Country{get;init;}
[JsonPropertyName("bio")]public string?Bio{get;init;}
[JsonPropertyName("joinedAt")]public DateTimeOffset?JoinedAt{get;init;}
[JsonPropertyName("firstName")]public string?FirstName{get;init;}
[JsonPropertyName("lastName")]public string?LastName{get;init;}
/// <summary>
/// Hardware maps keep each value as a raw JsonElement, so any nested JSON shape is kept without a
/// fixed schema.
/// </summary>
[JsonPropertyName("pcHardware")]public Dictionary<string,JsonElement>?PcHardware{get;init;}
[JsonPropertyName("simRigHardware")]public Dictionary<string,JsonElement>?SimRigHardware{get;init;}}
