using System.Text.Json.Serialization;

namespace SeldeVel.Shared.DTOs;

/// <summary>
/// Shared high-read envelope for crash-event diagnostic pages. It keeps page and
/// permission metadata outside the large entry collection so structured release
/// zips can stream the repeated session context once while JSON consumers still
/// retain the existing paged response. Operational comments/status are included
/// only when the caller explicitly requests them because AC2 already owns that
/// restart-local state.
/// </summary>
public sealed record SessionCrashEventExportPageDto(
    IReadOnlyList<CrashEventExportEntryDto> Items,
    string? NextCursor,
    int PageSize,
    int ScannedPages,
    bool CacheReused,
    int MaximumGlobalLapGaps,
    bool IncludeOperationalContext,
    SessionCrashEventMetadataPermissionDto Permissions);

/// <summary>
/// Current host-local operational isolation imported separately from the shared
/// event row. Comments use the caller's authenticated-user policy; status remains
/// otherwise visible under the existing bundle READ contract. Permissions are
/// included even for missing sidecars because administrators can create state
/// without inventing a second metadata endpoint or granting member edits.
/// </summary>
public sealed record CrashEventSidecarMetadataDto(
    SessionCrashEventMetadataStatusDto? Status,
    IReadOnlyList<SessionCrashEventCommentDto> Comments,
    SessionCrashEventMetadataPermissionDto Permissions,
    bool CommentsRedacted,
    DateTime? ReadAtUtc,
    bool ReadAtUtcExact,
    bool LastWriteObserved);

/// <summary>
/// Per-item metadata envelope for dense-page callers that select it through
/// the `?include=` projection. Items missing from that map either have no
/// current-host sidecar or could not be safely expanded under the top-10 byte
/// budget; callers should follow `NextCursor` instead of relying on positional
/// correspondence with the lightweight rows above.
/// </summary>
public sealed record SessionCrashEventExportPageWithMetadataDto(
    IReadOnlyList<CrashEventExportEntryDto> Items,
    IReadOnlyDictionary<long, CrashEventSidecarMetadataDto> Metadata,
    string? NextCursor,
    int PageSize,
    int ScannedPages,
    bool CacheReused,
    int MaximumGlobalLapGaps,
    bool IncludeOperationalContext,
    SessionCrashEventMetadataPermissionDto Permissions);
