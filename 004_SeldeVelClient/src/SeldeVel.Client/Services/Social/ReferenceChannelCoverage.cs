/*
 * Sorts telemetry channels into comparable, partial, absent and incompatible lists so a reference
 * lap is compared only on channels both laps carry. SupportedChannelIds is the export catalog
 * without the lap time, and every evaluation path walks it. The first Evaluate checks declared
 * channels against the catalog's type, unit, schema and semantics. The header overload routes
 * Pista laps through the Pista contract instead. EvaluateNativeFrames reads per-frame channel
 * masks rather than a header. "lapTimeMs" never lands in any list.
 */
namespace SeldeVel.Client.Services.Social;

using System;
using System.Collections.Generic;
using System.Linq;
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;

/// <summary>Per-channel verdict from comparing a reference lap with the live lap.</summary>
/// <param name="Comparable">Public channel id -> both laps carry it end to end.</param>
/// <param name="Partial">Public channel id -> declared, but the samples run out before the lap ends.</param>
/// <param name="Absent">Public channel id -> not declared, or never observed.</param>
/// <param name="Incompatible">Channels that differ in type, unit, or meaning, or are unknown.</param>
public sealed record ReferenceChannelCoverage(
    IReadOnlyList<string> Comparable,
    IReadOnlyList<string> Partial,
    IReadOnlyList<string> Absent,
    IReadOnlyList<string> Incompatible)
{
    /// <summary>Every catalog channel except the lap time.</summary>
    public static IReadOnlyList<string> SupportedChannelIds { get; } =
        LapExportChannelCatalog.Ids.Where(id => id != "lapTimeMs").ToArray();

    /// <summary>A reference that names only what it lacks: every other supported channel counts as comparable.</summary>
    public static ReferenceChannelCoverage FromAbsentAndPartial(
        IReadOnlyList<string> absent, IReadOnlyList<string>? partial)
    {
        // A null partial list is treated as empty, so the comparable set then becomes every
        // supported channel not named absent.
        var partialIds = partial ?? Array.Empty<string>();
        // Except also removes duplicates, so each comparable id appears once even if the catalog
        // repeats one; incompatible stays empty here.
        return new(SupportedChannelIds.Except(absent).Except(partialIds).ToArray(),
            partialIds.ToArray(), absent.ToArray(), Array.Empty<string>());
    }

    public bool IsComparable(string channelId) =>
        Comparable.Contains(channelId, StringComparer.Ordinal);

    /// <summary>Evaluates declared channels and confirmed live samples.</summary>
    public static ReferenceChannelCoverage Evaluate(
        IReadOnlyList<LapArtifactChannelDto> declared,
        IReadOnlyDictionary<string, int> observedSamples,
        int sampleCount)
    {
        // ToDictionary throws if two declared channels share an id.
        var declaredById = declared.ToDictionary(channel => channel.Id, StringComparer.Ordinal);
        var comparable = new List<string>();
        var partial = new List<string>();
        var absent = new List<string>();
        var incompatible = new List<string>();

        foreach (var channelId in SupportedChannelIds)
        {
            // GetValueOrDefault yields 0 for a channel with no sample count, so a declared but
            // never observed channel counts as absent, the same as an undeclared one.
            if (!declaredById.TryGetValue(channelId, out var channel) ||
                observedSamples.GetValueOrDefault(channelId) == 0)
            {
                absent.Add(channelId);
                continue;
            }

            LapExportChannelCatalog.TryGet(channelId, out var expected, out _);
            // A mismatch on any of the four descriptors makes the channel incompatible, whatever
            // its sample count.
            if (channel.PrimitiveType != expected.PrimitiveType ||
                channel.Unit != expected.Unit ||
                channel.Schema != expected.Schema ||
                channel.Semantics != expected.Semantics)
            {
                incompatible.Add(channelId);
            }
            else if (observedSamples[channelId] < sampleCount)
            {
                partial.Add(channelId);
            }
            else
            {
                comparable.Add(channelId);
            }
        }

        // Declared ids outside the supported set are appended as incompatible, after the catalog
        // channels, so unknown channels are still reported.
        incompatible.AddRange(declared
            .Select(channel => channel.Id)
            .Where(id => id != "lapTimeMs" && !SupportedChannelIds.Contains(id, StringComparer.Ordinal)));

        return new ReferenceChannelCoverage(comparable, partial, absent, incompatible);
    }

    /// <summary>Capability-aware wrapper for the bounded Pista reference contract.</summary>
    public static ReferenceChannelCoverage Evaluate(
        LapArtifactHeaderDto header,
        IReadOnlyDictionary<string, int> observedSamples,
        int sampleCount)
    {
        // Only laps from this source take the contract path; all others get the catalog check
        // above.
        if (header.SourceSimulator != "pista_motorsport")
            return Evaluate(header.Channels, observedSamples, sampleCount);

        // Known ids are the catalog ids plus the Pista contract ids, with duplicates removed by
        // ordinal comparison.
        var known = SupportedChannelIds.Concat(PistaSocialLapContract.ChannelIds)
            .Where(id => id != "lapTimeMs")
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var declared = header.Channels.ToDictionary(channel => channel.Id, StringComparer.Ordinal);
        var comparable = new List<string>();
        var partial = new List<string>();
        var absent = new List<string>();
        var incompatible = new List<string>();

        foreach (var id in known)
        {
            if (!declared.TryGetValue(id, out var channel) ||
                observedSamples.GetValueOrDefault(id) == 0)
            {
                absent.Add(id);
                continue;
            }

            // If the header fails the contract, every declared and observed channel is
            // incompatible; the absent check runs first, so missing channels are still reported as
            // absent.
            if (!PistaSocialLapContract.IsSupportedHeader(header) ||
                !PistaSocialLapContract.MatchesChannel(channel))
            {
                incompatible.Add(id);
                continue;
            }
            if (observedSamples[id] < sampleCount) partial.Add(id); else comparable.Add(id);
        }

        // Declared ids outside both id sets are reported as incompatible, as in the catalog path.
        incompatible.AddRange(header.Channels
            .Select(channel => channel.Id)
            .Where(id => id != "lapTimeMs" && !known.Contains(id, StringComparer.Ordinal)));
        return new(comparable, partial, absent, incompatible);
    }

    /// <summary>Capability-aware native verdict from the per-frame channel masks.</summary>
    public static ReferenceChannelCoverage EvaluateNativeFrames(
        IReadOnlyList<TelemetryFrameSlim> frames)
    {
        var requested = SupportedChannelIds.Concat(PistaSocialLapContract.ChannelIds)
            .Where(id => id != "lapTimeMs").Distinct(StringComparer.Ordinal);
        var comparable = new List<string>(); var partial = new List<string>();
        var absent = new List<string>();
        foreach (var id in requested)
        {
            // A frame with no mask never counts as observing a channel, so an empty frame list or
            // all-null masks make every channel absent.
            int observed = frames.Count(frame =>
                frame.PublishedChannels is { } mask &&
                PistaSocialLapContract.HasObservation(id, (LapChannelMask)mask));
            if (observed == 0) absent.Add(id);
            else if (observed < frames.Count) partial.Add(id);
            else comparable.Add(id);
        }
        // Masks carry no type or unit information, so this path never reports incompatible
        // channels.
        return new(comparable, partial, absent, Array.Empty<string>());
    }
}
