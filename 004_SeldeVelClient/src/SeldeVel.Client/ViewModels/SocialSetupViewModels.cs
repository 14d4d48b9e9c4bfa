/*
 * View-model types for the social setup screens. `SocialSetupListItem` wraps a publication DTO and
 * turns it into localized display text, with the author and the setup preview filled in later
 * through setters that raise change notifications. `CompareCandidate` holds one comparable setup
 * with a lazily built snapshot, and `SocialCompareCard` wraps it with a selection flag for the UI.
 * `PendingSourceRemovalItem` maps removal action and state to text. `LibrarySourceRemovalLocal`
 * adapts `SetupLibraryService` so that removal requests can be carried out on the local library.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Client.Services.Social;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.ViewModels;

public sealed class SocialSetupListItem : ObservableObject
{
    /// <summary>
    /// An empty string means unknown; `Author` then shows a localized placeholder.
    /// </summary>
    private string _author;

    public SocialSetupListItem(SocialPublicationDto publication, string author = "", string? knownAuthor = null)
    {
        Publication = publication;
        _author = author;
        KnownAuthor = knownAuthor;
    }

    public string? KnownAuthor { get; }
    public SocialPublicationDto Publication { get; private set; }
    /// <summary>
    /// Read on every access, so after a language change `RefreshTexts` is enough to update it.
    /// </summary>
    public string Author => _author.Length > 0 ? _author : Loc.T("diary.social.unknownAuthor");
    public void SetAuthor(string author)
    {
        _author = author;
        OnPropertyChanged(nameof(Author));
    }
    public Guid Id => Publication.Id;
    /// <summary>
    /// Until `SetPreview` is called, name, car and track show placeholders.
    /// </summary>
    public string Name => Preview?.Artifact.Payload.Name ?? Loc.T("setups.socialSetup");
    public string Car => Preview?.Artifact.Payload.CarId ?? "—";
    public string Track => Preview?.Artifact.Payload.TrackId ?? "—";
    public string Published => Publication.PublishedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    public string State => Publication.State switch
    {
        "active" => Loc.T("setups.socialActive"),
        "withdrawn" => Loc.T("setups.socialWithdrawn"),
        "delivery_completed" => Loc.T("setups.socialCompleted"),
        _ => Publication.State,
    };
    /// <summary>
    /// Groups deliveries by state in order of first appearance, e.g. Pending, Pending, Saved gives
    /// "Pending: 2 · Saved: 1" in localized words. With no deliveries it shows the friends label if
    /// that audience is enabled, otherwise "—".
    /// </summary>
    public string Deliveries =>
        Publication.Deliveries is { Count: > 0 } deliveries
            ? string.Join(" · ", deliveries.GroupBy(d => d.State).Select(g => $"{DeliveryState(g.Key)}: {g.Count()}"))
            : Publication.FriendsAudienceEnabled ? Loc.T("setups.socialFriends") : "—";
    /// <summary>
    /// Saving is offered only for publications reached through a delivery or the friends audience.
    /// </summary>
    public bool CanSave => Publication.AccessVia is "delivery" or "friends";
    /// <summary>
    /// Withdrawal and audience changes are offered only for active publications with no
    /// `AccessVia`.
    /// </summary>
    public bool CanWithdraw => Publication.State == "active" && Publication.AccessVia is null;
    public bool CanChangeAudience => CanWithdraw;
    public bool FriendsAudienceEnabled => Publication.FriendsAudienceEnabled;
    public SocialSetupPreview? Preview { get; private set; }
    /// <summary>
    /// Raises notifications only for the three properties derived from the preview.
    /// </summary>
    public void SetPreview(SocialSetupPreview preview)
    {
        Preview = preview;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Car));
        OnPropertyChanged(nameof(Track));
    }
    public void Replace(SocialPublicationDto publication)
    {
        Publication = publication;
        // An empty property name tells bindings that every property may have changed, since almost
        // all of them derive from `Publication`.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Unknown enum values fall back to their enum name.
    /// </summary>
    internal static string DeliveryState(PersonalDeliveryState state) => state switch
    {
        PersonalDeliveryState.Pending => Loc.T("setups.deliveryPending"),
        PersonalDeliveryState.Saved => Loc.T("setups.deliverySaved"),
        PersonalDeliveryState.Expired => Loc.T("setups.deliveryExpired"),
        PersonalDeliveryState.Revoked => Loc.T("setups.deliveryRevoked"),
        _ => state.ToString(),
    };

    public void RefreshTexts() => OnPropertyChanged(string.Empty);
}

public sealed record SocialDeliveryChoice(PersonalDeliveryDto Delivery, string Label);

public sealed class CompareCandidate
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Track { get; init; }
    public required string DateText { get; init; }
    public required string Origin { get; init; }
    public required bool IsOwn { get; init; }
    public required string SimulatorId { get; init; }
    public required string CarId { get; init; }
    /// <summary>
    /// Invoked on demand, so building the snapshot costs nothing until a comparison needs it.
    /// </summary>
    public required Func<SetupSnapshot> Snapshot { get; init; }
    public string Detail => $"{Track} · {DateText}";
}
public sealed partial class SocialCompareCard : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;
    public SocialCompareCard(CompareCandidate candidate) => Candidate = candidate;
    public CompareCandidate Candidate { get; }
    public string Name => Candidate.Name;
    public string Detail => Candidate.Detail;
    public string Origin => Candidate.Origin;
}

public sealed partial class SocialShareFriend : ObservableObject
{
    [ObservableProperty]
    private bool _selected;

    public required Guid PilotId { get; init; }
    public required string Nickname { get; init; }
}

public sealed class PendingSourceRemovalItem
{
    public PendingSourceRemovalItem(SourceRemoval removal, string setupName)
    {
        Removal = removal;
        SetupName = setupName;
    }

    public SourceRemoval Removal { get; }
    public string SetupName { get; }
    /// <summary>
    /// Any action other than `MoveToTrash` is shown as a delete.
    /// </summary>
    public string ActionText => Removal.Action != SourceRemovalAction.MoveToTrash
        ? Loc.T("setups.removal.actionDelete")
        : Loc.T("setups.removal.actionTrash");
    /// <summary>
    /// Any state not listed here, not only an explicit rejection, is shown as rejected.
    /// </summary>
    public string StateText => Removal.State switch
    {
        SourceRemovalState.Requested => Loc.T("setups.removal.stateRequested"),
        SourceRemovalState.WaitingForRemoteWithdrawal => Loc.T("setups.removal.stateWaiting"),
        SourceRemovalState.RemoteWithdrawn => Loc.T("setups.removal.stateLocal"),
        _ => Loc.T("setups.removal.stateRejected"),
    };
}

public sealed class LibrarySourceRemovalLocal : ISourceRemovalLocal
{
    private readonly SetupLibraryService _library;

    public LibrarySourceRemovalLocal(SetupLibraryService library) => _library = library;

    public Task ApplyAsync(
        Guid sourceLocalId,
        SourceRemovalAction action,
        CancellationToken cancellationToken = default)
    {
        // Any action other than `MoveToTrash` deletes the setup permanently.
        if (action == SourceRemovalAction.MoveToTrash)
            _library.MoveToTrash(sourceLocalId);
        else
            _library.DeletePermanently(sourceLocalId);
        // Both library calls complete synchronously, so an already finished task is returned.
        return Task.CompletedTask;
    }
}
