using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Social;

namespace SeldeVel.Client.ViewModels;

public sealed record ViewerFact(string Label, string Value);
public sealed record FilterOption(string Value, string Label);
public sealed record SortChoice(SavedLapSort Value, string Label);

/// <summary>
/// A friend shown in the share dialog. The standing flags a friend who already
/// holds the lap or whose copy was revoked: a revoked friend can be chosen again,
/// and the state text explains the situation up front.
/// </summary>
public sealed partial class DiaryShareFriend : ObservableObject
{
    public required Guid PilotId { get; init; }
    public required string Nickname { get; init; }

    /// <summary>
    /// Not required, so a friend built without it gets the enum's default value.
    /// </summary>
    public LapRecipientStanding Standing { get; init; }

    /// <summary>
    /// Only HasIt blocks choosing the friend; every other standing stays available, even one with
    /// no state text.
    /// </summary>
    public bool IsAvailable => Standing != LapRecipientStanding.HasIt;
    public bool IsRevoked => Standing == LapRecipientStanding.Revoked;

    public string StateText => Standing switch
    {
        LapRecipientStanding.HasIt => Loc.T("diary.social.friendHasIt"),
        LapRecipientStanding.Revoked => Loc.T("diary.social.friendRevoked"),
        _ => string.Empty,
    };

    [ObservableProperty]
    private bool _selected;
}

/// <summary>
/// One row of the sharing dialog's preset step — a saved entry to preselect
/// the selection with, or null entry id for the manual-selection option.
/// </summary>
public sealed class SocialLapSetupChoice
{
    public Guid? EntryId { get; init; }
    public required string Label { get; init; }

    /// <summary>
    /// A null EntryId alone marks the skip row, so saved-entry rows need an id.
    /// </summary>
    public bool IsSkip => EntryId is null;
}
