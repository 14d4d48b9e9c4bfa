/*
 * Responds to changes in the view model's observable properties through the toolkit's partial
 * change hooks. It re-raises notifications for dependent computed properties and rebuilds derived
 * collections and state. Choosing a simulator recomputes connector availability and refreshes the
 * root and list. Choosing a setup reloads its version history and seeds the edit and compare
 * state. The social hooks build delivery choices and field-by-field diff rows. Some hooks assign
 * other observable properties, so one change can cascade: setting SelectedSetup sets
 * SelectedVersion, which runs its own hook.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.ViewModels;

public partial class SetupLibraryViewModel : ObservableObject, IHistoryNavigable
{
    partial void OnSelectedSimulatorChanged(SimulatorCatalogEntry? value)
    {
        // False when no simulator is selected; otherwise true only if the registry reports the
        // connector for that simulator id as Available.
        ConnectorAvailable = value is not null
            && _lib.Registry.Get(value.Id).Status == SetupConnectorStatus.Available;
        OnPropertyChanged(nameof(CanBrowseRoot));
        OnPropertyChanged(nameof(AllowsFileSetupActions));
        OnPropertyChanged(nameof(LibraryEmptyHint));
        OnPropertyChanged(nameof(HasLibraryEmptyHint));
        RefreshRoot();
        RefreshList();
        OnPropertyChanged(nameof(NeedsImportCarTrack));
        OnPropertyChanged(nameof(AllowsParameterEditing));
        OnPropertyChanged(nameof(ApplyActionLabel));
        // Any simulator switch drops the current context warning.
        ClearContextWarning();
    }

    partial void OnSelectedSetupChanged(SetupSummaryDto? value)
    {
        OnPropertyChanged(nameof(CanImportPistaVersion));
        // History and rename draft are reset before the null check, so deselecting leaves an empty
        // version list and an empty draft.
        Versions.Clear();
        RenameDraft = value?.Name ?? string.Empty;
        OnPropertyChanged(nameof(HasSelectedSetup));
        if (value is null) return;
        foreach (var v in _lib.GetHistory(value.Id)) Versions.Add(v);
        // Prefers the version matching ActiveVersionId and falls back to the newest listed entry;
        // with no history it stays null. Assigning it also fires OnSelectedVersionChanged.
        SelectedVersion = Versions.FirstOrDefault(v => v.Id == value.ActiveVersionId)
            ?? Versions.FirstOrDefault();
        OnPropertyChanged(nameof(CanRestoreHistoryVersion));
        CompareLeft = SelectedVersion;
        // The right side is the second history entry, or the selected version when only one
        // exists. For history [v3, v2, v1] with v2 active, both sides become v2.
        CompareRight = Versions.Skip(1).FirstOrDefault() ?? SelectedVersion;
        LoadEditFromActive();
    }

    partial void OnSelectedVersionChanged(SetupVersionDto? value)
    {
        // A cleared selection keeps the previous edit state instead of reloading it.
        if (value is null) return;
        LoadEditFromActive();
        OnPropertyChanged(nameof(AllowsParameterEditing));
    }

    /// <summary>La lista se refresca con cada cambio del texto de búsqueda.</summary>
    partial void OnSearchTextChanged(string? value) => RefreshList();

    /// <summary>Borrar el aviso de nombre ocupado en cuanto reescribes.</summary>
    partial void OnImportNameChanged(string? value) => ImportNameInvalid = false;

    partial void OnContextWarningChanged(string? value) => OnPropertyChanged(nameof(HasContextWarning));

    /// <summary>
    /// Every surface flag derives from HubSurface, so each is re-announced for bound views to
    /// toggle visibility.
    /// </summary>
    partial void OnHubSurfaceChanged(string? value)
    {
        OnPropertyChanged(nameof(IsLibrarySurface));
        OnPropertyChanged(nameof(IsViewSurface));
        OnPropertyChanged(nameof(IsEditSurface));
        OnPropertyChanged(nameof(IsVersionsSurface));
        OnPropertyChanged(nameof(IsSetupFieldsSurface));
        OnPropertyChanged(nameof(IsDetailSurface));
        OnPropertyChanged(nameof(BackButtonLabel));
        OnPropertyChanged(nameof(CanNavigateBack));
    }

    partial void OnSelectedHistoryVersionChanged(SetupVersionDto? value)
    {
        OnPropertyChanged(nameof(CanRestoreHistoryVersion));
        RefreshVersionCompare();
    }

    partial void OnImportSimulatorChanged(SimulatorCatalogEntry? value)
    {
        OnPropertyChanged(nameof(HasImportRoot));
        OnPropertyChanged(nameof(ImportRootDisplay));
    }

    partial void OnGameContextCatalogIdChanged(string? value) => OnPropertyChanged(nameof(HasGameContext));

    partial void OnSetupSectionChanged(string? value)
    {
        OnPropertyChanged(nameof(IsLocalSetupSection));
        OnPropertyChanged(nameof(IsReceivedSetupSection));
        OnPropertyChanged(nameof(IsSharedSetupSection));
        OnPropertyChanged(nameof(IsSocialSetupSection));
        OnPropertyChanged(nameof(CurrentSocialSetups));
        OnPropertyChanged(nameof(HasSocialSetups));
        // Switching section closes any open social viewer before ShowSocialList is re-announced.
        CloseSocialViewer();
        OnPropertyChanged(nameof(ShowSocialList));
    }

    partial void OnIsSocialBusyChanged(bool value) => OnPropertyChanged(nameof(CanSaveFromSocialViewer));

    /// <summary>Rellena las entregas del setup social elegido (amigo · estado) y
    /// preselecciona la primera en estado inicial.</summary>
    partial void OnSelectedSocialSetupChanged(SocialSetupListItem? value)
    {
        SelectedSocialDeliveries.Clear();
        foreach (var delivery in value?.Publication.Deliveries ?? Array.Empty<PersonalDeliveryDto>())
        {
            // Recipients without a known friend name get the localized fallback caption.
            var friend = _socialFriendNames.TryGetValue(delivery.RecipientId, out var name)
                ? name
                : Loc.T("setups.compareFriendFallback");
            SelectedSocialDeliveries.Add(new SocialDeliveryChoice(delivery,
                friend + " · " + SocialSetupListItem.DeliveryState(delivery.State)));
        }
        // Preselects the first Pending delivery, or null when none is pending, which also clears
        // SelectedSocialDelivery.
        SelectedSocialDeliveryChoice = SelectedSocialDeliveries
            .FirstOrDefault(choice => choice.Delivery.State == PersonalDeliveryState.Pending);
        SelectedSocialDelivery = SelectedSocialDeliveryChoice?.Delivery;
    }

    partial void OnSelectedSocialDeliveryChanged(PersonalDeliveryDto? value)
    {
        OnPropertyChanged(nameof(CanRevokeSelectedDelivery));
        OnPropertyChanged(nameof(CanRegrantSelectedDelivery));
    }

    partial void OnSelectedSocialDeliveryChoiceChanged(SocialDeliveryChoice? value)
        => SelectedSocialDelivery = value?.Delivery;

    partial void OnIsSocialViewerOpenChanged(bool value) => NotifySocialViewer();

    partial void OnIsSocialCompareChanged(bool value) => NotifySocialViewer();

    partial void OnSocialViewerItemChanged(SocialSetupListItem? value) => NotifySocialViewer();

    partial void OnSocialCompareSourceChanged(CompareCandidate? value) => NotifySocialViewer();

    /// <summary>Compara el setup social de origen con el candidato elegido, campo a
    /// campo, con sección y esquina traducidas.</summary>
    partial void OnSelectedSocialCompareChanged(CompareCandidate? value)
    {
        // Highlights only the card whose candidate Id matches the new selection; a null selection
        // unhighlights all cards.
        foreach (var card in SocialCompareCards)
            card.IsSelected = value is not null && card.Candidate.Id == value.Id;
        // Old rows and summary are cleared first, so missing inputs leave no stale diff on screen.
        SocialDiffRows.Clear();
        SocialCompareSummary = string.Empty;

        // The comparison needs a source plus snapshots from both sides; otherwise only
        // HasSocialDiff is refreshed.
        if (value is null || SocialCompareSource is not { } source
            || source.Snapshot() is not { } leftSnap
            || value.Snapshot() is not { } rightSnap)
        {
            OnPropertyChanged(nameof(HasSocialDiff));
            return;
        }

        // Uses the source's car and the garage entry for the source's simulator.
        var rows = SocialSetupReferenceService.CompareSnapshots(leftSnap, rightSnap,
            source.CarId, _lib.Garage.Get(source.SimulatorId));
        foreach (var row in rows)
        {
            var section = SetupFieldGroup.Translate(row.Section);
            // A corner caption is added only when the row has a corner, giving a "section ·
            // corner" label; otherwise the label is the section alone.
            var corner = string.IsNullOrWhiteSpace(row.Corner)
                ? string.Empty
                : SetupFieldRow.CornerCaption(row.Corner);
            SocialDiffRows.Add(new SetupDiffRow
            {
                Section = string.IsNullOrWhiteSpace(corner) ? section : section + " · " + corner,
                Corner = row.Corner,
                Key = row.Key,
                LeftValue = row.LeftValue,
                RightValue = row.RightValue,
            });
        }

        // Zero differing rows yield the "same" message; otherwise the message includes the row
        // count.
        SocialCompareSummary = rows.Count == 0
            ? Loc.T("setups.compareSame", source.Name, value.Name)
            : Loc.T("setups.compareCount", source.Name, value.Name, rows.Count);
        OnPropertyChanged(nameof(HasSocialDiff));
    }

    partial void OnSocialCompareFilterChanged(string value)
    {
        OnPropertyChanged(nameof(IsCompareFilterAll));
        OnPropertyChanged(nameof(IsCompareFilterOwn));
        OnPropertyChanged(nameof(IsCompareFilterReceived));
        // A filter change restarts paging at one page size before the cards are rebuilt.
        SocialCompareShown = SocialComparePageSize;
        RefreshSocialCompareCards();
    }

    partial void OnIsSocialCompareLoadingChanged(bool value) => NotifySocialViewer();

    partial void OnSocialCompareSearchChanged(string value)
    {
        // A new search likewise resets paging so results start from the first page.
        SocialCompareShown = SocialComparePageSize;
        RefreshSocialCompareCards();
    }

    partial void OnSourceRemovalStatusChanged(string value) => OnPropertyChanged(nameof(HasSourceRemovalStatus));
}
