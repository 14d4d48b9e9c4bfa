
/*
 * Lists session summaries by page number and size, and fetches full detail for one session id.
 */
namespace SeldeVel.Client.Services.Social;

public interface ISessionCatalog
{
    /// <summary>
    /// Paging uses a page number and page size, not a cursor.
    /// </summary>
    Task<IReadOnlyList<SeldeVel.Shared.DTOs.SessionSummaryDto>> ListAsync(
        int page,
        int pageSize,
        CancellationToken cancellationToken = default);

    Task<SeldeVel.Shared.DTOs.SessionDetailDto> DetailAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);
}
