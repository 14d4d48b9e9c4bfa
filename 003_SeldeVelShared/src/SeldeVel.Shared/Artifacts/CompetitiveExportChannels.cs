/*
 * Immutable record holding the string descriptors of one exported competitive data channel.
 */
namespace SeldeVel.Shared.Artifacts;

public sealed record CompetitiveExportChannel(
    string ChannelId,
    string PrimitiveType,
    string Unit,
    string Source,
    string Schema,
    string Semantics,
    string AbsenceMeaning);
