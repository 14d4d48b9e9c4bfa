/*
 * Lists shared lap memos keyed by Guid and records new ones, both asynchronously.
 */
using SeldeVel.Client.Services.Setups;
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Client.Services.Social;

public interface ISharedLapMemos
{
    Task<IReadOnlyDictionary<Guid, SharedLapMemo>> ListAsync(CancellationToken cancellationToken = default);

    Task NoteAsync(SharedLapMemo memo, CancellationToken cancellationToken = default);
}
