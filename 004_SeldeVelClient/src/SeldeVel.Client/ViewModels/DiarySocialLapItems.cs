/*
 * Wraps social lap publications and locally saved lap entries as observable rows for a diary view.
 * DiarySocialLapItem covers both laps the user sent and laps received from others, and its sent
 * flag decides which texts and actions apply. The Can* flags gate save, view, withdraw and bulk
 * selection on the publication's state, access route and content path. Recipient text comes from
 * the deliveries plus an optional id-to-name map, and is cut to a preview unless expanded. On
 * either item type, RefreshTexts raises a change for every property so bindings re-read all Loc.T
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Client.Services.Social;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.ViewModels;

public interface ISocialLapEpochs
{
    Task<long> EpochAsync(Guid lapSourceId, CancellationToken cancellationToken = default);
    Task NoteSharedAsync(Guid lapSourceId, long epoch, CancellationToken cancellationToken = default);

    /// <summary>
    /// Implementers that do not override this refuse withdrawal with a Rejected outcome and the
    /// "UNSUPPORTED" code.
    /// </summary>
    Task<RemovalOutcome> WithdrawAsync(Guid lapSourceId, CancellationToken cancellationToken = default) =>
        Task.FromResult(new RemovalOutcome(RemovalOutcomeKind.Rejected, null, "UNSUPPORTED"));
}

public sealed partial class DiarySocialLapItem : ObservableObject
{
    private readonly string authorName;
    private readonly bool sent;

    public DiarySocialLapItem(
        SocialPublicationDto publication,
        string authorName,
        bool sent,
        string? knownAuthorName = null,
        IReadOnlyDictionary<Guid, string>? recipientNames = null)
    {
        this.authorName = authorName;
        this.sent = sent;
        recipientNames_ = recipientNames;
        Publication = publication;
        KnownAuthorName = knownAuthorName;
    }

    public string SavedText => IsAlreadySaved ? Loc.T("diary.social.alreadySaved") : string.Empty;

    public SocialPublicationDto Publication { get; }

    /// <summary>
    /// An empty property name signals that all properties changed, so every computed, localized
    /// text is re-read at once.
    /// </summary>
    public void RefreshTexts() => OnPropertyChanged(string.Empty);

    public string? KnownAuthorName { get; }

    /// <summary>
    /// Only received, active items reached through delivery or friends, with a content path and not
    /// yet saved, qualify. The `is "delivery" or "friends"` pattern applies to AccessVia alone.
    /// </summary>
    public bool CanSave => !IsAlreadySaved && !sent && Publication.State == "active" &&
        Publication.AccessVia is "delivery" or "friends" &&
        !string.IsNullOrEmpty(Publication.ContentPath);

    /// <summary>
    /// Same conditions as CanSave except IsAlreadySaved, so a lap stays viewable after it is saved.
    /// </summary>
    public bool CanView => !sent && Publication.State == "active" &&
        Publication.AccessVia is "delivery" or "friends" &&
        !string.IsNullOrEmpty(Publication.ContentPath);

    /// <summary>
    /// A plain setter raises no change, so HasMemo, LapSummary, LapSession and CanOpenSession reach
    /// bindings only after RefreshTexts or another notification.
    /// </summary>
    public SharedLapMemo? Memo { get; set; }

    public bool HasMemo => Memo is not null;

    public bool CanOpenSession => sent && Memo is not null && Memo.SessionId != Guid.Empty;

    /// <summary>
    /// For example, LapTimeMs 83456 formats as "1:23.456". The m specifier shows only the minutes
    /// component, so any whole hours are not shown.
    /// </summary>
    public string LapSummary => Memo is null
        ? Loc.T("diary.social.lapUnknown")
        : $"{TimeSpan.FromMilliseconds(Memo.LapTimeMs):m\\:ss\\.fff} · {Memo.Car} · {Memo.Track}";

    public string LapSession => Memo?.SessionLabel ?? string.Empty;

    /// <summary>
    /// Received items get no rows, and null Deliveries counts as none. An unknown recipient id
    /// falls back to a generic friend label. Only pending deliveries carry a local expiry time. The
    /// array is rebuilt on every read.
    /// </summary>
    public IReadOnlyList<SentRecipient> RecipientRows => !sent
        ? Array.Empty<SentRecipient>()
        : (Publication.Deliveries ?? Array.Empty<PersonalDeliveryDto>())
            .Select(delivery => new SentRecipient(
                recipientNames_?.GetValueOrDefault(delivery.RecipientId) ?? Loc.T("diary.social.friendFallback"),
                DeliveryState(delivery.State),
                delivery.State == PersonalDeliveryState.Pending
                    ? delivery.ExpiresAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                    : null))
            .ToArray();

    public string Recipients => RecipientText(int.MaxValue);

    public string VisibleRecipients => RecipientText(ShowAllRecipients ? int.MaxValue : RecipientPreview);

    /// <summary>
    /// With 5 recipients the toggle appears, and its "more" label receives 5 − 3 = 2.
    /// </summary>
    public bool CanToggleRecipients => sent && RecipientRows.Count > RecipientPreview;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VisibleRecipients))]
    [NotifyPropertyChangedFor(nameof(ToggleRecipientsLabel))]
    private bool _showAllRecipients;

    public string ToggleRecipientsLabel => ShowAllRecipients
        ? Loc.T("diary.social.recipientsLess")
        : Loc.T("diary.social.recipientsMore", RecipientRows.Count - RecipientPreview);

    public const int RecipientPreview = 3;

    [RelayCommand]
    private void ToggleRecipients() => ShowAllRecipients = !ShowAllRecipients;

    /// <summary>
    /// The "via friends" line comes first and is not counted against maxRecipients. With friends
    /// enabled, 5 rows and a limit of 3, the result has 4 lines.
    /// </summary>
    private string RecipientText(int maxRecipients)
    {
        if (!sent) return string.Empty;
        var lines = new List<string>();
        if (Publication.FriendsAudienceEnabled) lines.Add(Loc.T("diary.social.viaFriends"));
        lines.AddRange(RecipientRows.Take(maxRecipients)
            .Select(row => row.ExpiresText is null
                ? Loc.T("diary.social.recipientLine", row.Name, row.StateText)
                : Loc.T("diary.social.recipientLinePending", row.Name, row.StateText, row.ExpiresText)));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Withdrawal needs a sent, active publication with no AccessVia and a non-empty SourceLocalId.
    /// </summary>
    public bool CanWithdraw => sent && Publication.State == "active" &&
        Publication.AccessVia is null && Publication.SourceLocalId != Guid.Empty;

    /// <summary>
    /// Bulk selection means withdraw for sent items and save for received ones. Because of this,
    /// IsAlreadySaved also notifies this property.
    /// </summary>
    public bool CanBulkSelect => sent ? CanWithdraw : CanSave;

    public Guid Id => Publication.Id;

    public bool IsForeignReference => !sent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyPropertyChangedFor(nameof(CanBulkSelect))]
    [NotifyPropertyChangedFor(nameof(SavedText))]
    private bool _isAlreadySaved;

    [ObservableProperty] private bool _isSelected;

    public string Author => sent ? Loc.T("diary.social.you") : authorName;

    public string Date => Publication.PublishedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// For sent items, deliveries are counted per state in order of first appearance. For example,
    /// two pending and one saved give "Pending: 2 · Saved: 1" in localized form.
    /// </summary>
    public string Access => sent
        ? Publication.Deliveries is { Count: > 0 }
            ? string.Join(" · ", Publication.Deliveries.GroupBy(d => d.State).Select(group => $"{DeliveryState(group.Key)}: {group.Count()}"))
            : Publication.FriendsAudienceEnabled ? Loc.T("diary.social.viaFriends") : "—"
        : Publication.AccessVia switch
        {
            "delivery" => Loc.T("diary.social.viaDelivery"),
            "friends" => Loc.T("diary.social.viaFriends"),
            _ => "—"
        };

    /// <summary>
    /// Any unrecognised state string is shown as it stands.
    /// </summary>
    public string State => Publication.State switch
    {
        "active" => Loc.T("setups.socialActive"),
        "withdrawn" => Loc.T("setups.socialWithdrawn"),
        "delivery_completed" => Loc.T("setups.socialCompleted"),
        "source_deleted" => Loc.T("diary.social.stateSourceDeleted"),
        _ => Publication.State
    };

    private readonly IReadOnlyDictionary<Guid, string>? recipientNames_;

    /// <summary>
    /// Enum values outside the four handled cases fall back to their enum name.
    /// </summary>
    private static string DeliveryState(PersonalDeliveryState state) => state switch
    {
        PersonalDeliveryState.Pending => Loc.T("setups.deliveryPending"),
        PersonalDeliveryState.Saved => Loc.T("setups.deliverySaved"),
        PersonalDeliveryState.Expired => Loc.T("setups.deliveryExpired"),
        PersonalDeliveryState.Revoked => Loc.T("setups.deliveryRevoked"),
        _ => state.ToString()
    };
}

/// <summary>
/// ExpiresText is non-null only for pending deliveries.
/// </summary>
public sealed record SentRecipient(string Name, string StateText, string? ExpiresText);

public sealed partial class DiarySavedLapItem : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public DiarySavedLapItem(SavedLapEntry entry) => Entry = entry;

    public SavedLapEntry Entry { get; }

    public void RefreshTexts() => OnPropertyChanged(string.Empty);

    public string Time => TimeSpan.FromMilliseconds(Entry.LapTimeMs).ToString("m\\:ss\\.fff");

    /// <summary>
    /// Looks up the display name in SimulatorCatalog by id and falls back to the raw SimulatorId
    /// when there is no match.
    /// </summary>
    public string Simulator => SimulatorCatalog.All.FirstOrDefault(simulator => simulator.Id == Entry.SimulatorId)?.DisplayName ?? Entry.SimulatorId;

    public string Car => Entry.CarId;

    /// <summary>
    /// "named" shows the layout id, "default" a localized default label, and any other kind a
    /// localized unknown label.
    /// </summary>
    public string TrackLayout => Entry.LayoutKind switch
    {
        "named" => $"{Entry.TrackId} · {Entry.LayoutId}",
        "default" => $"{Entry.TrackId} · {Loc.T("diary.social.layoutDefault")}",
        _ => $"{Entry.TrackId} · {Loc.T("diary.social.layoutUnknown")}"
    };

    public string Author => string.IsNullOrWhiteSpace(Entry.AuthorName)
        ? Loc.T("diary.social.unknownAuthor")
        : Entry.AuthorName!;

    /// <summary>
    /// Any origin other than "delivery" is shown as reached through friends.
    /// </summary>
    public string Origin => Entry.Origin == "delivery" ? Loc.T("diary.social.viaDelivery") : Loc.T("diary.social.viaFriends");

    public string Profile => SocialLapPresentation.ProfileLabel(Entry.CaptureProfile);

    public string Setup => Entry.HasSetup ? Loc.T("diary.social.setupIncluded") : Loc.T("diary.social.setupMissing");

    public string Saved => Entry.SavedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// Empty while the lap's file is available, otherwise a localized missing-file note.
    /// </summary>
    public string FileNote => Entry.FileAvailable ? string.Empty : Loc.T("diary.social.fileMissing");
}
