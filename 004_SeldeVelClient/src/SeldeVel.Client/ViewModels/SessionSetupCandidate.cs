/*
 * Describes one setup offered for attaching to a session, with most fields set once through init.
 * Only IsSelected and AlreadyOnStint change afterwards and raise notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.ViewModels;

public partial class SessionSetupCandidate : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _alreadyOnStint;

    /// <summary>
    /// Init-only strings default to empty, so an unset value shows blank rather than null.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public string WhenLabel { get; init; } = string.Empty;
    public string SourceLabel { get; init; } = string.Empty;
    public bool IsSuggested { get; init; }
    public bool IsExactMatch { get; init; }
    public string Badge { get; init; } = string.Empty;
    public string ToolTip { get; init; } = string.Empty;

    /// <summary>
    /// Texto del motivo que se muestra. Si la fila ya está
    /// en el stint, sustituye el Reason original por la nota de "ya adjunto".
    /// </summary>
    public string DisplayReason => AlreadyOnStint
        ? Loc.T("diary.alreadyOnStint")
        : Reason;

    /// <summary>
    /// DisplayReason is a computed property that the generator does not track, so it must be
    /// announced here or bound views keep showing the old reason.
    /// </summary>
    partial void OnAlreadyOnStintChanged(bool value)
    {
        OnPropertyChanged(nameof(DisplayReason));
    }

    public bool TouchedDuringSession { get; init; }

    public int Rank { get; init; }

    public NativeSetupFileInfo? File { get; init; }
    public Guid? LibraryId { get; init; }
    public Guid? LibraryVersionId { get; init; }

    public string? ContentHash { get; init; }

    public SetupSnapshot? Snapshot { get; init; }
}
