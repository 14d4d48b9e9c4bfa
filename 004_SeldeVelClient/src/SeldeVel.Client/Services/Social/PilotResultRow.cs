using System;

namespace SeldeVel.Client.Services.Social;

/// <param name="ChallengeId">The challenge identifier.</param>
/// <param name="Title">Challenge title.</param>
public sealed record PilotResultRow(
    Guid ChallengeId,
    string Title,
    string PositionText,
    string TimeText,
    string StatusText,
    string RankingText);
