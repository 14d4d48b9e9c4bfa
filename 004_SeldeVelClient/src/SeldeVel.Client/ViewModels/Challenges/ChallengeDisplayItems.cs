/*
 * Wraps challenge card and leaderboard row data in properties ready for display binding. Times are
 * shown in local time using the current culture, and image URLs are built from the backend URL.
 * Lap and delta formatting is handed to ChallengesViewModel. The records at the end carry lap
 * comparison series, preview traces, stat rows and sector items. Every wrapper property is
 * recomputed from the wrapped data on each read, so nothing is cached.
 */
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Shared.LocalApp;
namespace SeldeVel.Client.ViewModels.Challenges;
public sealed class ChallengeCardItem
{
    public ChallengeCardItem(ChallengeCardDto card) => Card = card;
    public ChallengeCardDto Card { get; }
    public Guid Id => Card.Id;
    public string Title => Card.Title;
    public string CarText => Card.Car ?? string.Empty;
    public string CarPackageText => ChallengeContentPresentation.Package(Card.CarPackage);
    public string TrackPackageText => ChallengeContentPresentation.Package(Card.TrackPackage);
    /// <summary>
    /// Blank or null parts are dropped before joining, so a layout-less track shows "Monza" alone
    /// and two blank parts give an empty string.
    /// </summary>
    public string TrackText => string.Join(" · ", new[] { Card.Track, Card.Layout }.Where(value => !string.IsNullOrWhiteSpace(value)));
    public string FallbackImagePath => "Assets/Images/ac-1.jpg";
    /// <summary>
    /// Null when there is no image reference. Otherwise the backend URL is read on each access,
    /// trailing slashes are trimmed to avoid "//", and the reference is escaped, so "a b" becomes
    /// "a%20b".
    /// </summary>
    public string? ImagePath => string.IsNullOrWhiteSpace(Card.ImageRef) ? null : $"{LocalAppSettings.ReadBackendUrl().TrimEnd('/')}/api/challenge-images/{Uri.EscapeDataString(Card.ImageRef)}/content";
    public int ParticipantCount => Card.ParticipantCount;
    public string StartsText => Card.StartsAtUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
    public string ClosesText => Card.ClosesAtUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Ordinal comparison, so only the exact lowercase "cancelled" counts.
    /// </summary>
    public bool IsCancelled => string.Equals(Card.State, "cancelled", StringComparison.Ordinal);
    public string CancelledText => string.IsNullOrWhiteSpace(Card.CancelReason) ? Loc.T("challenges.cancelled") : Loc.T("challenges.cancelledWithReason", Card.CancelReason);
}
public sealed class LeaderboardRowItem
{
    public LeaderboardRowItem(LeaderboardRowDto row, bool canOpenProfile) => (Row, CanOpenProfile) = (row, canOpenProfile);
    public LeaderboardRowDto Row { get; }
    public int Position => Row.Position;
    public string Nickname => Row.Nickname;
    public Guid? PilotId => Row.PilotId;
    public bool CanOpenProfile { get; }
    public string LapTimeText => ChallengesViewModel.FormatLap(Row.LapTimeMs);
    public string DeltaText => ChallengesViewModel.FormatDelta(Row.DeltaToLeaderMs);
    /// <summary>
    /// Each sector is formatted like a lap time and joined with two spaces; no sectors gives an
    /// empty string.
    /// </summary>
    public string SectorsText => string.Join("  ", Row.SectorsMs.Select(ChallengesViewModel.FormatLap));
    public string DateText => Row.AchievedAtUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
}
public sealed record LapComparison(double[] OtherSpeed, double[] MineSpeed, double[] DeltaSeconds, double LimitSeconds, double FinalDeltaSeconds);
public sealed record PreviewTrace(string Kind, string Title, double[] Values, double[] SecondValues, double? Minimum, double? Maximum, double? Baseline, string RangeText, string Legend);
public sealed record LapStatRow(string Label, string Value);
public sealed record DetailSectorItem(string Label, string TimeText, string DeltaText, SectorTrend Trend, string MineDeltaText = "", SectorTrend MineTrend = SectorTrend.None);
