/*
 * Joins a challenge card with the current user's standing for a time-attack tile. Card fields pass
 * straight through. Me sets one of three states: no Me, where all flags are false; Me without an
 * entry, where HasNoTime is set; or Me with an entry, which shows position, lap and delta. The lap
 * and delta text reuse the ChallengesViewModel formatters.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Client.ViewModels.Challenges;

namespace SeldeVel.Client.ViewModels;

public sealed class TimeAttackCardViewModel : ObservableObject
{
    private readonly ChallengeCardItem _card;

    public TimeAttackCardViewModel(ChallengeCardItem card, ChallengeMeDto? me)
    {
        _card = card;
        Me = me;
    }

    public ChallengeMeDto? Me { get; }

    public Guid Id => _card.Id;
    public string Title => _card.Title;
    public string TrackText => _card.TrackText;
    public string CarText => _card.CarText;
    public string ImagePath => _card.ImagePath;
    public string FallbackImagePath => _card.FallbackImagePath;
    /// <summary>
    /// The closing text and participant count are put into localized templates, so both change with
    /// the language.
    /// </summary>
    public string ClosesText => Loc.T("hub.timeAttackCloses", _card.ClosesText);
    public string ParticipantsText => Loc.T("hub.timeAttackParticipants", _card.ParticipantCount);

    public bool HasMe => Me is not null;
    public bool HasEntry => Me?.Entry is not null;
    public bool HasNoTime => Me is not null && Me.Entry is null;

    public string PositionText =>
        Me?.Entry is { } e ? $"#{e.Position}" : string.Empty;

    public string LapTimeText =>
        Me?.Entry is { } e ? ChallengesViewModel.FormatLap(e.LapTimeMs) : string.Empty;

    public string DeltaText =>
        Me?.Entry is { } e ? ChallengesViewModel.FormatDelta(e.DeltaToLeaderMs) : string.Empty;

    /// <summary>
    /// HasDelta is true only when FormatDelta returns non-empty text for the entry's delta.
    /// </summary>
    public bool HasDelta => !string.IsNullOrEmpty(DeltaText);
    /// <summary>
    /// This is false when Me or its Entry is null, as well as for any position other than 1.
    /// </summary>
    public bool IsLeader => Me?.Entry is { Position: 1 };

    /// <summary>
    /// An empty property name tells bindings that every property changed, so all text is re-read.
    /// </summary>
    public void NotifyLanguageChanged() => OnPropertyChanged(string.Empty);
}
