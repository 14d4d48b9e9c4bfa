using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Services.Social;

/// <summary>Tolerant session withdrawal. Partial failures are visible.</summary>
public sealed record SessionWithdrawalResult(int Withdrawn, int Pending)
{
    /// <summary>
    /// Complete only when nothing is pending. A zero Withdrawn count with nothing pending still
    /// counts as complete.
    /// </summary>
    public bool Complete => Pending == 0;
}
