using SeldeVel.Shared.DTOs;

namespace SeldeVel.Agent.Telemetry;

/// <summary>One page of the service's deletion feed: the page when it was valid, or whether the service
/// does not offer the feed at all.</summary>
internal sealed record DeletionFeedRead(SessionDeletionFeedDto? Feed, bool Unsupported);
