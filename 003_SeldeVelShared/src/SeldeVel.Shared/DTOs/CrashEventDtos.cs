namespace SeldeVel.Shared.DTOs;

// Crash-event diagnostic page parts referenced by CrashEventExportPageDtos.cs. No caller reads their contents, so they carry
// no members of their own.

/// <summary>One lightweight crash-event row of a diagnostic export page.</summary>
public sealed record CrashEventExportEntryDto;

/// <summary>What the caller may do with the host-local operational metadata of crash events.</summary>
public sealed record SessionCrashEventMetadataPermissionDto;

/// <summary>Host-local operational status of one crash event.</summary>
public sealed record SessionCrashEventMetadataStatusDto;

/// <summary>One operational comment on a crash event.</summary>
public sealed record SessionCrashEventCommentDto;
