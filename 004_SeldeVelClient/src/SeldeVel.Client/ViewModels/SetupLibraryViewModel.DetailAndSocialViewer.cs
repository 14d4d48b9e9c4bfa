/*
 * Drives two parts of the setup library screen: the detail view of one local setup and the browser
 * for setups received from or sent to other users. For local setups, `SelectCatalog` and
 * `OpenSetup` choose the setup, `LoadDetailFields` turns the selected version's snapshot into a
 * garage document and editable field groups, and `SaveDetailEdits` writes those fields back into
 * the same document and saves it as a new version. `_garageDocument` is the state shared between
 * loading and saving, and each load clears it first. For social setups, `SelectSetupSectionAsync`
 * switches section, `RefreshSocialSetupsAsync` fills `ReceivedSetups` or `SharedSetups` and then
 * fetches previews in the background, and `PreviewSocialSetupAsync` opens one in a viewer that
 * `CloseSocialViewer` resets. `IsSocialBusy` keeps list loads and preview opens from overlapping.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Client.Services.Social;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SeldeVel.Client.ViewModels;

public partial class SetupLibraryViewModel : ObservableObject, IHistoryNavigable
{
    public void SelectCatalog(string catalogId)
    {
        GameContextCatalogId = catalogId;
        HubSurface = "Library";
        // The catalog id is mapped with `SimulatorIdMap.ToCatalogId` and compared ignoring case;
        // if no simulator matches, the current selection is kept rather than set to null.
        SelectedSimulator = Simulators.FirstOrDefault(s => s.Id.Equals(SimulatorIdMap.ToCatalogId(catalogId), StringComparison.OrdinalIgnoreCase))
            ?? SelectedSimulator;
        RefreshRoot();
        RefreshList();
    }

    public void OpenSetup(Guid setupId)
    {
        // The list is refreshed first so the lookup below sees the current store contents.
        RefreshList();
        SelectedSetup = Setups.FirstOrDefault(s => s.Id == setupId) ?? _lib.GetSetup(setupId);
        // A setup found only through `_lib.GetSetup`, for example one hidden by the current list
        // filter, is inserted at the top so the selected item also appears in the list.
        if (SelectedSetup is not null && !Setups.Contains(SelectedSetup))
        {
            Setups.Insert(0, SelectedSetup);
        }

        // The tab resets even when the id is not found, but the surface only switches to View when
        // a setup was actually found.
        ActiveTab = "Resumen";
        if (SelectedSetup is not null)
        {
            LoadDetailFields(false);
            HubSurface = "View";
        }
    }

    public SetupLibraryResult<SetupSummaryDto> QuickImport(string simulatorId, string carId, string trackId, string nativeName, string note)
    {
        var catalog = SimulatorIdMap.ToCatalogId(simulatorId);
        SelectedSimulator = Simulators.FirstOrDefault(s => s.Id.Equals(catalog, StringComparison.OrdinalIgnoreCase)) ?? SelectedSimulator;
        CarId = carId;
        TrackId = trackId;
        // `nativeName` fills two consecutive arguments, and a null note falls back to the
        // localized diary note text.
        var result = _lib.Import(catalog, carId, trackId, nativeName, nativeName, note ?? Loc.T("diary.noteFromDiary"), _api, null);
        if (result.Ok)
        {
            RefreshList();
            SelectedSetup = Setups.FirstOrDefault(s => s.Id == result.Value.Id);
            ConfirmDialog.Success(Loc.T("setups.uploaded"));
        }
        else
        {
            ConfirmDialog.Error(result.Message);
        }

        // The result is returned on both success and failure, after the dialog, so callers can
        // react to the outcome as well.
        return result;
    }

    [RelayCommand]
    private void SaveDetailEdits()
    {
        if (SelectedSetup is null || SelectedVersion is null)
        {
            return;
        }

        // F1 titles return without any message, so the command does nothing for them.
        if (SimulatorCatalog.IsF1Title(SelectedSetup.SimulatorId))
        {
            return;
        }

        // Validation stops at the first field whose `TryValidate` fails, and the count shown is
        // the number of fields with `HasError` set; one error gives the singular text, and three
        // give the plural text with 3.
        var fields = FieldGroups.SelectMany(g => g.Cards.SelectMany(c => c.Fields)).ToList();
        if (fields.Any(f => !f.TryValidate()))
        {
            var errors = fields.Count(f => f.HasError);
            ConfirmDialog.Error(errors == 1 ? Loc.T("setups.oneOutOfRange") : Loc.T("setups.manyOutOfRange", errors));
            return;
        }

        // Saving needs both the simulator's garage adapter and the document built by
        // `LoadDetailFields`; that document is null when no adapter or snapshot was available at
        // load time.
        var adapter = _lib.Garage.Get(SelectedSetup.SimulatorId);
        if (adapter is null || _garageDocument is null)
        {
            ConfirmDialog.Error(Loc.T("setups.editUnavailable"));
            return;
        }

        // The edited values are written into `_garageDocument` in place, and `ToPayload` then
        // combines that document with the version's snapshot.
        SetupGarageUi.ApplyEdits(_garageDocument, FieldGroups);
        SetupGaragePayload payload;
        try
        {
            payload = adapter.ToPayload(_garageDocument, SelectedVersion.Snapshot);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            ConfirmDialog.Error(Loc.T("setups.pista.editFailed"), ex);
            return;
        }

        var saved = _lib.SaveVersion(SelectedSetup.Id, payload.Snapshot, payload.RawText, SelectedSetup.Name, VersionNote, _api);
        if (!saved.Ok)
        {
            // An unchanged setup is reported as information, not as a failure.
            if (saved.Error == SetupLibraryError.NoChanges)
            {
                ConfirmDialog.Info(saved.Message);
                return;
            }

            ConfirmDialog.Error(saved.Message, Loc.T("setups.saveFailed"));
            return;
        }

        // The id is captured before `RefreshList` rebuilds `Setups`, so the same setup can be
        // selected again from the new list before the fields reload.
        var id = SelectedSetup.Id;
        RefreshList();
        SelectedSetup = Setups.FirstOrDefault(s => s.Id == id);
        VersionNote = string.Empty;
        LoadDetailFields(true);
        ConfirmDialog.Success(Loc.T("setups.newVersionSaved"), Loc.T("setups.saved"));
    }

    /// <summary>
    /// True only for a non-null item whose simulator is not an F1 title, which is the same rule
    /// that `SaveDetailEdits` applies.
    /// </summary>
    private static bool AllowsFileSetupMutation(SetupSummaryDto? item)
        => item is not null && !SimulatorCatalog.IsF1Title(item.SimulatorId);

    private void ClearContextWarning()
    {
        ContextWarning = string.Empty;
    }

    private void SetContextWarning(string? message)
    {
        ContextWarning = message ?? string.Empty;
    }

    private void LoadDetailFields(bool editable)
    {
        // Every piece of detail state is reset first, so an early return below leaves no fields,
        // diff rows or document from the previously shown setup.
        FieldGroups.Clear();
        DiffRows.Clear();
        CompareHint = string.Empty;
        LimitsAvailable = false;
        OnPropertyChanged(nameof(EditHint));
        _garageDocument = null;
        ClearContextWarning();
        if (SelectedSetup is null)
        {
            return;
        }

        var snapshot = SelectedVersion?.Snapshot;
        if (snapshot is null)
        {
            return;
        }

        // A snapshot without raw text gets the version's raw text copied into it; this changes the
        // snapshot object itself before the adapter reads it.
        if (string.IsNullOrEmpty(snapshot.RawText))
        {
            snapshot.RawText = SelectedVersion?.RawText;
        }

        var adapter = _lib.Garage.Get(SelectedSetup.SimulatorId);
        // Without an adapter, `FieldGroups` stay empty and `_garageDocument` stays null, so a
        // later save reports that editing is unavailable.
        if (adapter is null)
        {
            SetContextWarning(Loc.T("setups.garageUnavailable"));
            return;
        }

        _garageDocument = adapter.ToDocument(snapshot, SelectedSetup.CarId);
        LimitsAvailable = _garageDocument.HasLimits;
        OnPropertyChanged(nameof(EditHint));
        foreach (var group in SetupGarageUi.FromDocument(_garageDocument))
        {
            FieldGroups.Add(group);
        }

        // AMS2 snapshots that hold only a blob still show their fields, but they also get a
        // warning that the native file cannot be edited.
        if (SelectedSetup.SimulatorId == "ams2" && Ams2LiveSetupCapture.IsBlobOnly(snapshot))
        {
            SetContextWarning(Loc.T("setups.nativeNotEditable"));
        }

        if (SelectedSetup.SimulatorId == "pista_motorsport")
        {
            // The warning text depends on whether the document carries limits: with limits it
            // describes file editing, and without them it says the setup is read-only.
            SetContextWarning(Loc.T(_garageDocument.HasLimits ? "setups.pista.editFile" : "setups.pista.readOnly"));
        }

        // The history picker defaults to the active version, or to the first version if the active
        // id is not in `Versions`.
        SelectedHistoryVersion = Versions.FirstOrDefault(v => v.Id == SelectedSetup.ActiveVersionId) ?? Versions.FirstOrDefault();
        OnPropertyChanged(nameof(HasVersionDiff));
    }

    /// <summary>
    /// Compares the history version chosen by the user with the setup's active version and fills
    /// `DiffRows` and `CompareHint`.
    /// </summary>
    private void RefreshVersionCompare()
    {
        DiffRows.Clear();
        CompareHint = string.Empty;
        if (SelectedSetup is null || SelectedHistoryVersion is null)
        {
            OnPropertyChanged(nameof(HasVersionDiff));
            return;
        }

        // If the active version id is not in `Versions`, the selected version is used as the
        // comparison base.
        var active = Versions.FirstOrDefault(v => v.Id == SelectedSetup.ActiveVersionId) ?? SelectedVersion;
        if (active is null || SelectedHistoryVersion.Id == active.Id)
        {
            // Picking the active version itself shows a hint instead of diff rows.
            CompareHint = Loc.T("setups.compareActive");
            OnPropertyChanged(nameof(HasVersionDiff));
            return;
        }

        CompareHint = Loc.T("setups.compareVsActive", SelectedHistoryVersion.Sequence);
        foreach (var row in _lib.Compare(SelectedHistoryVersion.Id, active.Id))
        {
            DiffRows.Add(new SetupDiffRow
            {
                Section = DiffLabel(row),
                Corner = row.Corner,
                Key = row.Key,
                LeftValue = row.LeftValue,
                RightValue = row.RightValue
            });
        }

        // An empty comparison replaces the "vs active" hint with the no-difference text.
        if (DiffRows.Count == 0)
        {
            CompareHint = Loc.T("setups.compareNoDiff");
        }

        OnPropertyChanged(nameof(HasVersionDiff));
    }

    /// <summary>
    /// Builds the section caption: the translated section name, followed by a middle dot and the
    /// corner caption only when both the corner and its caption are non-blank.
    /// </summary>
    private static string DiffLabel(SetupDiffRow row)
    {
        var section = SetupFieldGroup.Translate(row.Section);
        if (string.IsNullOrWhiteSpace(row.Corner))
        {
            return section;
        }

        var corner = SetupFieldRow.CornerCaption(row.Corner);
        return string.IsNullOrWhiteSpace(corner) ? section : section + " · " + corner;
    }

    /// <summary>
    /// Resets the native-file picker for a new import; the note goes back to `DefaultImportNote`,
    /// not to an empty string.
    /// </summary>
    private void ClearPickedNative()
    {
        SelectedNativeFile = null;
        DetectedCarDisplay = string.Empty;
        DetectedTrackDisplay = string.Empty;
        DetectedNativePath = string.Empty;
        NativeFiles.Clear();
        HasPickedNativeFile = false;
        ImportName = string.Empty;
        ImportNote = DefaultImportNote;
        ImportNameInvalid = false;
    }

    private void LoadEditFromActive()
    {
        var version = SelectedVersion;
        if (version is null)
        {
            return;
        }

        // Tags are joined with a comma and space, so `["wet", "qualy"]` becomes "wet, qualy".
        TagsText = string.Join(", ", version.Tags);
    }

    /// <summary>
    /// Restores a trashed setup, retrying once under a suggested name only when the first attempt
    /// fails with `NameConflict`; `message` is set on every path.
    /// </summary>
    internal bool TryRestoreFromTrash(SetupSummaryDto item, out string message)
    {
        var result = _lib.RestoreFromTrash(item.Id, null);
        if (result.Ok)
        {
            message = Loc.T("setups.restoredToLibrary");
            ConfirmDialog.Success(message, Loc.T("setups.restored"));
            return true;
        }

        if (result.Error != SetupLibraryError.NameConflict)
        {
            message = result.Message;
            ConfirmDialog.Error(message, Loc.T("setups.restoreFailed"));
            return false;
        }

        var suggested = _lib.SuggestRestoreName(item);
        // If the user declines the suggested name, the method returns false with a message and
        // shows no dialog.
        if (!ConfirmDialog.Confirm(Loc.T("setups.nameInUse", item.Name, suggested), Loc.T("setups.nameInUseTitle"), ConfirmDialogKind.Warning))
        {
            message = Loc.T("setups.notRestoredExists");
            return false;
        }

        result = _lib.RestoreFromTrash(item.Id, suggested);
        message = result.Ok ? Loc.T("setups.restoredAs", suggested) : result.Message;
        if (result.Ok)
        {
            ConfirmDialog.Success(message, Loc.T("setups.restored"));
        }
        else
        {
            ConfirmDialog.Error(message, Loc.T("setups.restoreFailed"));
        }

        return result.Ok;
    }

    /// <summary>
    /// Builds the file-dialog filter from the simulator's extensions, so `[".a", ".b"]` becomes the
    /// pattern "*.a;*.b"; with no extensions it falls back to the all-files text.
    /// </summary>
    private static string NativeFileFilter(SimulatorCatalogEntry simulator)
    {
        var extensions = simulator.NativeExtensions;
        if (extensions.Length == 0)
        {
            return Loc.T("setups.allFiles");
        }

        var patterns = string.Join(";", extensions.Select(e => "*" + e));
        return Loc.T("setups.nativeFilter", simulator.DisplayName, patterns);
    }

    public bool SocialFeaturesEnabled => ReleaseFeatures.SocialPlatform;
    public string CompareNoOtherText => Loc.T(SocialFeaturesEnabled ? "setups.compareNoOther" : "setups.compareNoOtherOwn");

    public bool IsLocalSetupSection => SetupSection == "local";
    public bool IsReceivedSetupSection => SetupSection == "received";
    public bool IsSharedSetupSection => SetupSection == "sent";
    /// <summary>
    /// Any section other than "local" counts as social, and both lists are hidden while the social
    /// viewer is open.
    /// </summary>
    public bool IsSocialSetupSection => !IsLocalSetupSection;
    public bool ShowSocialList => IsSocialSetupSection && !IsSocialViewerOpen;
    public bool ShowLocalList => IsLocalSetupSection && !IsSocialViewerOpen;
    public bool ShowSocialViewerFields => IsSocialViewerOpen && !IsSocialCompare && SocialViewerGroups.Count > 0;
    public bool HasSocialCompareCandidates => _socialCompareAll.Count > 0;
    public bool ShowSocialComparePicker => IsSocialViewerOpen && IsSocialCompare && (HasSocialCompareCandidates || IsSocialCompareLoading);
    public bool ShowSocialCompareNoCandidates => IsSocialViewerOpen && IsSocialCompare && !HasSocialCompareCandidates && !IsSocialCompareLoading;
    public bool ShowSocialViewerNoFields => IsSocialViewerOpen && !IsSocialCompare && SocialViewerGroups.Count == 0;
    /// <summary>
    /// During a comparison the compare source's name takes priority over the name of the item being
    /// viewed.
    /// </summary>
    public string SocialViewerTitle => SocialCompareSource?.Name ?? SocialViewerItem?.Name ?? string.Empty;
    public string SocialViewerSubtitle
    {
        get
        {
            var car = SocialCompareSource;
            // Only non-blank parts are joined, so a setup without a track shows just the car.
            if (car is not null)
                return string.Join(" · ", new[] { car.CarId, car.Track }.Where(v => !string.IsNullOrWhiteSpace(v)));
            if (SocialViewerItem is not null)
                return string.Join(" · ", new[] { SocialViewerItem.Car, SocialViewerItem.Track }.Where(v => !string.IsNullOrWhiteSpace(v)));
            return string.Empty;
        }
    }
    public string SocialViewerAuthor
    {
        get
        {
            var car = SocialCompareSource;
            // The author line is hidden only when the compare source is the user's own setup;
            // otherwise it shows the viewed item's author.
            if (car is not null && car.IsOwn)
                return string.Empty;
            if (SocialViewerItem is not null)
                return Loc.T("setups.socialBy", SocialViewerItem.Author);
            return string.Empty;
        }
    }
    public bool IsCompareFilterAll => SocialCompareFilter == "all";
    public bool IsCompareFilterOwn => SocialCompareFilter == "own";
    public bool IsCompareFilterReceived => SocialCompareFilter == "received";
    public bool CanSaveFromSocialViewer => SocialViewerItem is { CanSave: true } && !IsSocialBusy;

    public bool HasSocialSetups => CurrentSocialSetups.Count > 0;
    public bool HasSocialDiff => SocialDiffRows.Count > 0;
    public bool CanRevokeSelectedDelivery => SelectedSocialDelivery?.State == PersonalDeliveryState.Pending;
    /// <summary>
    /// Regranting needs a revoked delivery and a publication that is neither "active" nor
    /// "delivery_completed"; with no selected setup the state is null, which passes this test.
    /// </summary>
    public bool CanRegrantSelectedDelivery => SelectedSocialDelivery?.State == PersonalDeliveryState.Revoked
        && SelectedSocialSetup?.Publication.State is not "active" and not "delivery_completed";
    /// <summary>
    /// Every section except "received", including "local", maps to `SharedSetups`.
    /// </summary>
    public ObservableCollection<SocialSetupListItem> CurrentSocialSetups => IsReceivedSetupSection ? ReceivedSetups : SharedSetups;

    /// <summary>
    /// Re-renders social texts after a language change; the viewer is closed, and the selection
    /// handler runs again so texts that depend on the selection are rebuilt.
    /// </summary>
    private void RefreshSocialLanguage()
    {
        OnPropertyChanged(nameof(CompareNoOtherText));
        foreach (var item in ReceivedSetups)
        {
            item.RefreshTexts();
        }

        foreach (var item in SharedSetups)
        {
            item.RefreshTexts();
        }

        CloseSocialViewer();
        SocialStatus = string.Empty;
        SourceRemovalStatus = string.Empty;
        OnSelectedSocialSetupChanged(SelectedSocialSetup);
        if (PendingRemovals.Count > 0)
        {
            // Pending removals are reloaded without awaiting, and only when there are some.
            _ = RefreshPendingRemovalsAsync();
        }
    }

    /// <summary>
    /// These computed properties do not raise change notifications themselves, so this must be
    /// called after any change to the viewer state they read.
    /// </summary>
    private void NotifySocialViewer()
    {
        OnPropertyChanged(nameof(ShowSocialList));
        OnPropertyChanged(nameof(ShowLocalList));
        OnPropertyChanged(nameof(ShowSocialViewerFields));
        OnPropertyChanged(nameof(ShowSocialViewerNoFields));
        OnPropertyChanged(nameof(HasSocialCompareCandidates));
        OnPropertyChanged(nameof(ShowSocialComparePicker));
        OnPropertyChanged(nameof(ShowSocialCompareNoCandidates));
        OnPropertyChanged(nameof(SocialViewerTitle));
        OnPropertyChanged(nameof(SocialViewerSubtitle));
        OnPropertyChanged(nameof(SocialViewerAuthor));
        OnPropertyChanged(nameof(CanSaveFromSocialViewer));
    }

    [RelayCommand]
    private async Task SelectSetupSectionAsync(string section)
    {
        // Only the three known section names are accepted, and only "local" is accepted while
        // social features are disabled.
        if ((section != "local" && section != "received" && section != "sent")
            || (!SocialFeaturesEnabled && section != "local"))
        {
            return;
        }

        SetupSection = section;
        if (section != "local")
        {
            await RefreshSocialSetupsAsync();
        }
    }

    [RelayCommand]
    private async Task RefreshSocialSetupsAsync()
    {
        // The busy check stops a second load from starting while one is still running.
        if (!SocialFeaturesEnabled || !IsSocialSetupSection || IsSocialBusy)
        {
            return;
        }

        EnsureSocialServices();
        IsSocialBusy = true;
        SocialStatus = string.Empty;
        try
        {
            var result = await _socialReferences.ListAsync(SetupSection);
            if (!result.Success || result.Data is null)
            {
                // A `NOT_FOUND` code shows the service-unavailable text; every other failure shows
                // the generic load error.
                SocialStatus = result.Code == "NOT_FOUND"
                    ? Loc.T("setups.socialUnavailable")
                    : Loc.T("setups.socialLoadFailed");
                return;
            }

            // Friend names are loaded before the items are built, because author names are
            // resolved from them.
            await LoadSocialFriendNamesAsync();
            var target = IsReceivedSetupSection ? ReceivedSetups : SharedSetups;
            target.Clear();
            // Keys of saved setups are looked up only in the received section and for a signed-in
            // user with a non-empty id; otherwise nothing counts as saved.
            var currentUserId = IsReceivedSetupSection && _api.CurrentUser?.Id is { } userId && userId != Guid.Empty ? userId : (Guid?)null;
            var saved = currentUserId is { } id
                ? await _lib.Store.SavedReceivedSetupKeysAsync(id).ConfigureAwait(true)
                : SetupLibraryStore.SavedReceivedSetupKeys.None;
            // Publications the user has already saved locally are left out of the list.
            foreach (var publication in result.Data.Items.Where(publication => !SocialSetupReferenceService.IsSaved(publication, saved)))
            {
                target.Add(new SocialSetupListItem(
                    publication,
                    SocialAuthorName.For(publication.OwnerId, IsSharedSetupSection, _socialFriendNames),
                    SocialAuthorName.Known(publication.OwnerId, _socialFriendNames)));
            }
            OnPropertyChanged(nameof(CurrentSocialSetups));
            OnPropertyChanged(nameof(HasSocialSetups));
            // Previews are fetched without awaiting, so `IsSocialBusy` clears before they finish.
            _ = FillSocialSetupDetailsAsync(target, target.ToList());
        }
        finally
        {
            IsSocialBusy = false;
        }
    }

    /// <summary>
    /// Fetches previews for at most the first 40 items, one at a time; any exception is swallowed
    /// so that the background task never surfaces an error.
    /// </summary>
    private async Task FillSocialSetupDetailsAsync(ObservableCollection<SocialSetupListItem> target, IReadOnlyList<SocialSetupListItem> items)
    {
        try
        {
            foreach (var item in items.Take(40))
            {
                // Items that already have a preview, that are no longer in the list, or whose
                // publication is not "active" are skipped.
                if (item.Preview is not null || !target.Contains(item) || item.Publication.State != "active")
                {
                    continue;
                }
                var result = await _socialReferences.OpenAsync(item.Id);
                // Membership is checked again after the await, because the list may have been
                // cleared or reloaded in the meantime.
                if (result.Ok && result.Value is not null && target.Contains(item))
                {
                    item.SetPreview(result.Value);
                }
            }
        }
        catch
        {
        }
    }

    [RelayCommand]
    private async Task PreviewSocialSetupAsync(SocialSetupListItem? item)
    {
        if (item is null || IsSocialBusy)
        {
            return;
        }
        if (!await EnsureSocialPreviewAsync(item))
        {
            return;
        }

        SocialViewerGroups.Clear();
        // The garage adapter may be null; when no document results, the viewer opens with no
        // fields and shows the no-fields state.
        var garage = _lib.Garage.Get(item.Preview!.Artifact.Payload.SimulatorId);
        var document = SocialSetupReferenceService.ToDocument(item.Preview, garage);
        if (document is not null)
        {
            foreach (var group in SetupGarageUi.FromDocument(document))
            {
                SocialViewerGroups.Add(group);
            }
        }

        SocialDiffRows.Clear();
        OnPropertyChanged(nameof(HasSocialDiff));
        SocialCompareSource = null;
        SocialViewerItem = item;
        SocialViewerIntro = Loc.T("setups.socialViewerIntro");
        SocialCompareSummary = string.Empty;
        IsSocialCompare = false;
        // The viewer always opens in plain view mode, with any earlier comparison state cleared
        // above.
        IsSocialViewerOpen = true;
    }

    [RelayCommand]
    private void CloseSocialViewer()
    {
        IsSocialViewerOpen = false;
        IsSocialCompare = false;
        // Cancels any comparison still loading before its source and candidate lists are cleared.
        _socialCompareCts?.Cancel();
        SocialCompareSource = null;
        SocialViewerItem = null;
        SocialViewerGroups.Clear();
        SocialDiffRows.Clear();
        _socialCompareAll.Clear();
        SelectedSocialCompare = null;
        SocialCompareSearch = string.Empty;
        SocialCompareFilter = "all";
        IsSocialCompareLoading = false;
        // The filter, search text and page size go back to their starting values, so the next
        // comparison starts fresh.
        SocialCompareShown = SocialComparePageSize;
        RefreshSocialCompareCards();
        SocialViewerIntro = string.Empty;
        SocialCompareSummary = string.Empty;
        OnPropertyChanged(nameof(HasSocialDiff));
        NotifySocialViewer();
    }

    /// <summary>
    /// Returns true when the item has a preview, reusing one it already holds; otherwise it fetches
    /// one while busy and shows an error dialog if the fetch fails.
    /// </summary>
    private async Task<bool> EnsureSocialPreviewAsync(SocialSetupListItem item)
    {
        if (item.Preview is not null)
        {
            return true;
        }
        EnsureSocialServices();
        IsSocialBusy = true;
        try
        {
            var result = await _socialReferences.OpenAsync(item.Id);
            if (!result.Ok || result.Value is null)
            {
                ConfirmDialog.Error(Loc.T("setups.socialOpenFailed"));
                return false;
            }
            item.SetPreview(result.Value);
            return true;
        }
        finally
        {
            IsSocialBusy = false;
        }
    }
}
