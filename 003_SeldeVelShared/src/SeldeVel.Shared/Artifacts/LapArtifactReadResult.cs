/*
 * Reports what reading a lap artifact found: its digest, byte sizes, schema version, parsed header
 * and footer, and the record counts and channel ids it observed.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Artifacts;

public sealed record LapArtifactReadResult(string DigestSha256, long CompressedBytes, long DecodedBytes,
    int SchemaVersion, LapArtifactHeaderDto? Header, LapArtifactFooterDto? Footer,
    IReadOnlyDictionary<string, long> ObservedRecordCounts, IReadOnlySet<string> ObservedChannelIds)
{
    /// <summary>
    /// True only if both header and footer parsed and the schema version is current.
    /// </summary>
    public bool CanInterpret => Header is not null && Footer is not null && SchemaVersion == LapArtifactCodec.SchemaVersion;
}
