
/*
 * One async call files a report by path, category and explanation, with an idempotency key marking
 * retries.
 */
namespace SeldeVel.Client.Services.Challenges;

public interface IChallengeReports
{
    Task<ChallengeReportOutcome> ReportAsync(
        string reportPath,
        string category,
        string explanation,
        string idempotencyKey,
        CancellationToken cancellationToken = default);
}
