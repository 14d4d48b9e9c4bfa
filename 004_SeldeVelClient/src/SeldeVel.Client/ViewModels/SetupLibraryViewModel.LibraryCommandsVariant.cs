/*
 * Handles the commands of the setup library screen: moving between the library, detail, trash and
 * slot-version views, adding or importing setup source files, renaming and saving metadata,
 * trashing and permanently deleting. The handlers change shared observable state, such as the
 * selection, the mode flags, the versions dictionary and the message banners, and raise
 * PropertyChanged by hand for derived flags after changing their inputs. An import first gets a
 * fingerprint from SetupImportService and an assessment from TrackSelectionReviewService. If the
 * assessment asks for a track choice, a review step runs before CatalogService receives the file.
 * Trash listing and untracked deletes go to the server through TrackHttpClient, and most failures
 * are shown in ApplyActionMessage or ImportActionMessage.
 */
using System.IO;
using System.Net.Http.Json;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SeldeVel.Client.Collections;
using SeldeVel.Client.Converters;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Social;
using SeldeVel.Client.Views;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.ViewModels;

public partial class SetupLibraryViewModel : ObservableObject, IHistoryNavigable
{
    /// <summary>
    /// True only when none of the four detail sub-modes (trash, production setup, slot versions,
    /// import flow) is active. Setters of those flags must raise this name as well, as OpenView and
    /// BackToLibrary do.
    /// </summary>
    public bool IsInStableDetail => !IsTrashOpen && !IsProductionSetupDetail && !IsInSlotVersions && !IsInImportFlow;

    /// <summary>
    /// Clearing the summary closes the viewer. IsSocialViewerOpen is raised by hand after the
    /// clear, so bindings reread it.
    /// </summary>
    [RelayCommand]
    public void CloseSocialViewer()
    {
        SocialViewerSummary = null;
        OnPropertyChanged(nameof(IsSocialViewerOpen));
    }

    /// <summary>
    /// Steps back one level from whichever sub-view is open. The checks run in priority order: slot
    /// versions and trash both return to the library, then production setup detail, and otherwise
    /// the plain detail view.
    /// </summary>
    public void NavigateHistory(object parameter)
    {
        // Acts only when the parameter is a string equal, by ordinal comparison, to
        // HistoryViewKey. A non-string parameter becomes null through the "as" cast and is
        // ignored.
        if (!string.Equals(parameter as string, HistoryViewKey, StringComparison.Ordinal)) return;
        if (IsInSlotVersions) BackToLibrary();
        else if (IsTrashOpen) BackToLibrary();
        else if (IsProductionSetupDetail) { ProductionSetup = null; RefreshSetups(); }
        else { SelectedSetup = null; DetailFlyoutEntries.Clear(); DetailFileEntries.Clear(); RefreshSetups(); }
    }

    [RelayCommand]
    private void BeginAddSetup()
    {
        // Any pending edit draft is cancelled before the add form is reset, so an unfinished edit
        // cannot leak into the new setup.
        DetailComposerController.Cancel(editDraft);
        IsAddingNewSetup = true;
        InputTargetSlotId = null;
        InputTitle = string.Empty;
        InputFilePath = string.Empty;
        InputEditor = JsonDefaults.BlankEditor;
        InputDescription = string.Empty;
        InputSummary = string.Empty;
        InputCarFolderId = string.Empty;
        InputTrackConfigId = string.Empty;
        InputCarClass = string.Empty;
        InputSlotTags = string.Empty;
        InputSourcePath = string.Empty;
        ImportFileContents = null;
        IsImportingSource = false;
        ImportCanScroll = false;
        // ResetSourceImportLiveView changes the state behind ShowSourceModal, which is why that
        // name is raised right after.
        ResetSourceImportLiveView();
        OnPropertyChanged(nameof(ShowSourceModal));
        ImportActionMessage = "Select an .ld file to populate this setup.";
        ImportActionMessageIsError = false;
    }

    [RelayCommand]
    private void CancelImportSource()
    {
        IsAddingNewSetup = false;
        IsImportingSource = false;
        ImportFileContents = null;
        ResetSourceImportLiveView();
        OnPropertyChanged(nameof(ShowSourceModal));
        ImportActionMessage = string.Empty;
        ImportActionMessageIsError = false;
    }

    [RelayCommand]
    private void BrowseImportRoot()
    {
        // SelectedPath starts at the current ImportRootPath, so the dialog reopens where the user
        // last was.
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select the root folder of a Kunos / ACT-shipped setup tree (e.g. …/content/cars)",
            UseDescriptionForTitle = true,
            SelectedPath = ImportRootPath,
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // The assignment to ImportRootPath is wrapped in the IsRefreshingImportTree flag. The tree
        // is then rebuilt by the explicit RefreshImportTree call instead of by any change handling
        // on the path.
        IsRefreshingImportTree = true;
        ImportRootPath = dialog.SelectedPath;
        IsRefreshingImportTree = false;
        RefreshImportTree();
    }

    [RelayCommand]
    private void ChooseImportFile()
    {
        // A root is required first, because the chosen file is stored relative to that root.
        if (string.IsNullOrEmpty(ImportRootPath))
        {
            ImportActionMessage = "Pick a root folder above first.";
            ImportActionMessageIsError = true;
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a .ld setup file",
            Filter = "Kunos setups (*.ld)|*.ld",
            InitialDirectory = ImportRootPath,
            Multiselect = false,
        };
        if (dialog.ShowDialog() != true) return;
        var full = dialog.FileName;
        // Files outside the root are rejected through a case-insensitive prefix match on the full
        // path.
        if (!full.StartsWith(ImportRootPath, StringComparison.OrdinalIgnoreCase))
        {
            ImportActionMessage = "Pick a file inside the root folder.";
            ImportActionMessageIsError = true;
            return;
        }
        // Stores the path relative to the root. Example: root C:\cars and file C:\cars\gt3\a.ld
        // give "gt3\a.ld" after the leading separator is trimmed.
        InputFilePath = full[ImportRootPath.Length..].TrimStart('\\', '/');
    }

    /// <summary>
    /// Imports the tree selection (InputSourcePath, resolved under ImportRootPath). When a new
    /// setup is being added, the single file becomes a new setup. Otherwise the path is imported as
    /// a pinned version into SelectedSetup. Any exception becomes an error message.
    /// </summary>
    [RelayCommand]
    private void ImportSelected()
    {
        if (string.IsNullOrEmpty(InputSourcePath))
        {
            ImportActionMessage = "Select a file in the tree.";
            ImportActionMessageIsError = true;
            return;
        }
        try
        {
            var fullPath = Path.GetFullPath(Path.Combine(ImportRootPath, InputSourcePath));
            if (IsAddingNewSetup)
            {
                // The catalog level is looked up only when a CatalogService exists. An empty
                // InputTrackConfigId is passed as null, meaning no track config was chosen.
                var pistaLevel = CatalogService?.CatalogLevelFor(InputCarFolderId, InputTrackConfigId.Length > 0 ? InputTrackConfigId : null);
                var fingerprintResult = SetupImportService.ResolveImportFingerprint(fullPath, InputCarFolderId, pistaLevel);
                // Both a failed result and a successful one without a fingerprint value stop the
                // import.
                if (!fingerprintResult.Ok || fingerprintResult.Value is null)
                {
                    ImportActionMessage = $"Import failed: {fingerprintResult.Message}";
                    ImportActionMessageIsError = true;
                    return;
                }
                var assessment = TrackSelectionReviewService.AssessSource(
                    CatalogService?.Entries.Select(IndexedCatalogEntry.FromSnapshotEntry),
                    InputCarFolderId,
                    fingerprintResult.Value.MapFileNameBase,
                    InputTrackConfigId);
                // When the assessment cannot settle the track on its own, the flow switches to
                // review mode instead of importing: it opens the live view, clears the inputs and
                // records the pending selection.
                if (assessment.SelectionNeeded)
                {
                    IsImportingSource = true;
                    ImportCanScroll = false;
                    OpenSourceImportLiveView(fullPath);
                    InputFilePath = InputSourcePath = string.Empty;
                    ReviewPendingSourceSelection(fullPath, fingerprintResult.Value, assessment.ResolvedTrackConfigId, assessment.Library, assessment.AppLid, assessment.PendingId, fingerprintResult.ResolverVersion);
                    ImportActionMessage = $"Select the track for {fingerprintResult.Value.MapFileNameBase}.";
                    ImportActionMessageIsError = false;
                    // If the review is not shown inline and a pending source is selected, a prompt
                    // collects the install and layout. Its callback finishes the import with the
                    // chosen candidate and falls back to AppLidFor when the candidate has no
                    // AppLid.
                    if (!IsInlineSourceReview && SelectedPendingSource is not null)
                    {
                        var map = fingerprintResult.Value;
                        PromptForImportTrackConfig(fullPath, $"Track mapping needed for selected setup",
                            $"v1.5 files export Layouts by name. Route {map.MapFileNameBase} on {map.CarFolderId} by choosing the install and layout below.",
                            candidate => ImportNewSetupSourceResolved(fullPath, fingerprintResult.Value, candidate.LibraryTrackConfigId, candidate.LibraryLid,
                                candidate.AppLid ?? TrackSelectionReviewService.AppLidFor(candidate.LibraryTrackConfigId),
                                SelectedPendingSource.Id, fingerprintResult.ResolverVersion));
                    }
                    return;
                }
                // The assessment resolved the track, so the import goes straight ahead with its
                // values.
                ImportNewSetupSourceResolved(
                    fullPath,
                    fingerprintResult.Value,
                    assessment.ResolvedTrackConfigId,
                    assessment.Library,
                    assessment.AppLid,
                    assessment.PendingId,
                    fingerprintResult.ResolverVersion);
            }
            else
            {
                // In version mode fullPath is enumerated as a directory. Only the first file found
                // is fingerprinted and assessed, and that one result decides whether a track
                // choice is needed for the whole import.
                var firstFile = Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories).FirstOrDefault(File.Exists);
                var firstFileFingerprint = firstFile is null
                    ? null
                    : SetupImportService.ResolveImportFingerprint(firstFile, InputCarFolderId, null).Value;
                // With no file found, both the fingerprint and the assessment stay null, and the
                // import below runs with null track arguments.
                var firstAssessment = firstFileFingerprint is null
                    ? null
                    : TrackSelectionReviewService.AssessSource(
                        CatalogService?.Entries.Select(IndexedCatalogEntry.FromSnapshotEntry),
                        InputCarFolderId,
                        firstFileFingerprint.MapFileNameBase,
                        firstFileFingerprint.TrackConfigId);
                if (firstAssessment?.SelectionNeeded == true)
                {
                    IsImportingSource = true;
                    ImportCanScroll = false;
                    OpenSourceImportLiveView(fullPath);
                    InputFilePath = InputSourcePath = string.Empty;
                    ReviewPendingSourceSelection(
                        firstFile!,
                        firstFileFingerprint!,
                        firstAssessment.ResolvedTrackConfigId,
                        firstAssessment.Library,
                        firstAssessment.AppLid,
                        firstAssessment.PendingId,
                        firstFileFingerprint.EntryResolverVersion);
                    ImportActionMessage = $"Select the track for {firstFileFingerprint!.MapFileNameBase}.";
                    ImportActionMessageIsError = false;
                    if (!IsInlineSourceReview && SelectedPendingSource is not null)
                    {
                        var selectedPendingId = SelectedPendingSource.Id;
                        // The pending id is captured before the prompt opens, so the callback uses
                        // the id from when the prompt opened, even if SelectedPendingSource
                        // changes later.
                        PromptForImportTrackConfig(fullPath, "Track mapping needed",
                            "Select the install and layout for this version, then import it into this slot's version history.",
                            candidate => CatalogService!.Import(
                                SelectedSetup!.Id,
                                fullPath,
                                importKind: "pinned_version",
                                selectedTrackConfigId: candidate.LibraryTrackConfigId,
                                selectedTrackLid: candidate.LibraryLid,
                                selectedAppLid: candidate.AppLid ?? TrackSelectionReviewService.AppLidFor(candidate.LibraryTrackConfigId),
                                pendingTrackSelectionId: selectedPendingId,
                                pinnedTrackReview: selectedPendingId is not null,
                                userSelectedCandidateId: candidate.CandidateId,
                                resolverVersion: firstFileFingerprint.EntryResolverVersion,
                                async result =>
                                {
                                    // The message is shown for every result, but the catalog
                                    // reload and the state reset happen only on success.
                                    ImportActionMessage = result.Message;
                                    ImportActionMessageIsError = !result.Ok;
                                    if (!result.Ok) return;
                                    // The catalog is reloaded before the slot versions are
                                    // refreshed, so that the refresh sees the new version.
                                    await LoadCatalogAsync();
                                    IsAddingNewSetup = false;
                                    InputSourcePath = InputFilePath = string.Empty;
                                    IsImportingSource = false;
                                    ImportCanScroll = false;
                                    ResetSourceImportLiveView();
                                    OnPropertyChanged(nameof(ShowSourceModal));
                                    RefreshSlotVersions();
                                }));
                    }
                    return;
                }
                // The direct import is synchronous here, unlike the prompt path. pinnedTrackReview
                // is false because no user choice was made.
                var result = CatalogService!.Import(SelectedSetup!.Id, fullPath,
                    importKind: "pinned_version",
                    selectedTrackConfigId: firstAssessment?.ResolvedTrackConfigId,
                    selectedTrackLid: firstAssessment?.Library.Lid,
                    selectedAppLid: firstAssessment?.AppLid,
                    pendingTrackSelectionId: firstAssessment?.PendingId,
                    pinnedTrackReview: false,
                    resolverVersion: firstFileFingerprint?.EntryResolverVersion);
                ImportActionMessage = result.Message;
                ImportActionMessageIsError = !result.Ok;
                // On success the form and the live view are reset and the slot's version list is
                // refreshed. On failure the inputs stay as they are so the user can retry.
                if (result.Ok)
                {
                    IsAddingNewSetup = false;
                    InputSourcePath = InputFilePath = string.Empty;
                    IsImportingSource = false;
                    ImportCanScroll = false;
                    ResetSourceImportLiveView();
                    OnPropertyChanged(nameof(ShowSourceModal));
                    RefreshSlotVersions();
                }
            }
        }
        catch (Exception ex)
        {
            ImportActionMessage = $"Import failed: {ex.Message}";
            ImportActionMessageIsError = true;
        }
    }

    [RelayCommand]
    private void CancelImport() => CancelImportSource();

    [RelayCommand]
    private void OpenView(SetupSummaryDto? setup)
    {
        if (setup is null) return;
        // Clears any edit draft so that the detail view starts clean for the newly chosen setup.
        editDraft = null;
        SelectedSetup = setup;
        DetailTabs.SelectFirstBeginner();
        OnPropertyChanged(nameof(IsViewTabActive));
        OnPropertyChanged(nameof(IsEditTabActive));
        OnPropertyChanged(nameof(IsCompareTabActive));
        RefreshDetailContentIfTabReady();
        OnPropertyChanged(nameof(IsInStableDetail));
        // Records the detail view in the navigation history, so NavigateHistory can later step
        // back from it.
        AppendHistoryEntry(DetailNavigationKey);
    }

    /// <summary>
    /// OpenEdit can run only when CanOpenEdit allows it for the given setup.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenEdit))]
    private void OpenEdit(SetupSummaryDto? setup)
    {
        if (setup is null) return;
        EnsureEditDraft(setup);
    }

    private void EnsureEditDraft(SetupSummaryDto setup)
    {
        // The draft factory is attached with the same CanOpenEdit check as its enabled flag. The
        // Edit tab is then selected, and the command states are synced.
        DetailComposerController.Attach(editDraft, new(zipBytes => CreateEditDraft(setup, zipBytes), enabled: CanOpenEdit(setup)));
        DetailTabs.SelectFinal(DetailTabId.Edit);
        OnPropertyChanged(nameof(IsViewTabActive));
        OnPropertyChanged(nameof(IsEditTabActive));
        SyncEditTabCanExecute();
    }

    /// <summary>
    /// Editing is allowed when the slot has no active versions, or exactly one active version that
    /// matches this setup's version number. Example: active versions [3] with setup version 3 give
    /// true; [3] with setup 2, or two active versions, give false.
    /// </summary>
    private bool CanOpenEdit(SetupSummaryDto? setup)
    {
        if (setup is null || CatalogService is null) return false;
        var active = CatalogService.ActiveVersionsForSlot(setup.Id);
        return active.Count == 0 || (active.Count == 1 && active[0].VersionNumber == setup.VersionNumber);
    }

    [RelayCommand]
    private void OpenVersions()
    {
        // The current setup is remembered so the versions view can show a back button to it.
        VersionsBackSetup = SelectedSetup;
        OnPropertyChanged(nameof(ShowVersionsBackButton));
        // SelectedSetup must be non-null here because of the null-forgiving operator.
        OpenSlotVersions(SelectedSetup!);
    }

    /// <summary>
    /// Resets every detail mode, the selection, the edit state and the detail collections, then
    /// reloads the library and records the library entry in history.
    /// </summary>
    [RelayCommand]
    private void BackToLibrary()
    {
        IsTrashOpen = false;
        IsProductionSetupDetail = false;
        SelectedSetup = null;
        IsInSlotVersions = false;
        // The first beginner tab is reselected only while the Setups section is active.
        if (ActiveSection == BeginnerSections.Setups) DetailTabs.SelectFirstBeginner();
        DesignBrowserController.CompleteToLibraryRoot();
        VersionsBackSetup = null;
        OnPropertyChanged(nameof(ShowVersionsBackButton));
        OnPropertyChanged(nameof(IsViewTabActive));
        OnPropertyChanged(nameof(IsEditTabActive));
        OnPropertyChanged(nameof(IsCompareTabActive));
        DetailFlyoutEntries.Clear();
        DetailFileEntries.Clear();
        DetailContentLoaded = false;
        LoadDetailContentCommand.NotifyCanExecuteChanged();
        DetailContentLoadWarning = null;
        // Cancels any pending metadata edit so that a half-finished rename does not survive
        // leaving the detail view.
        setupMetadataEditController.CancelEdit();
        SyncSetupMetadataCommands();
        EditSetupName = EditSetupDescription = EditSetupTags = string.Empty;
        OnPropertyChanged(nameof(IsInStableDetail));
        RefreshSetups();
        AppendHistoryEntry(LibraryNavigationKey);
    }

    [RelayCommand]
    private async Task ApplySetupAsync(SetupSummaryDto? setup)
    {
        if (setup is null) return;
        ApplyActionMessage = string.Empty;
        var result = await SetupCatalogService.ApplyWithBackupAsync(setup);
        // The note that the library is unchanged is appended whether the apply succeeded or
        // failed. The Ok flag alone decides the error styling.
        ApplyActionMessage = FormattableString.Invariant($"{result.Message}\nSetup library unchanged.");
        ApplyActionMessageIsError = !result.Ok;
        RefreshSetups();
    }

    [RelayCommand]
    private async Task MoveToTrashAsync()
    {
        // Trashes the setup being edited if there is one. The detail selection is used only inside
        // the Setups section.
        var target = EditSelectedSetup;
        if (target is null && ActiveSection == BeginnerSections.Setups) target = SelectedSetup;
        if (target is null) return;

        // The confirmation is optional. If no confirm delegate is set, the move goes ahead without
        // a prompt.
        if (ConfirmDestructiveAction is not null)
        {
            var ok = ConfirmDestructiveAction(
                "Move to Trash",
                $"Move \"{target.Name}\" to the trash?",
                "You can restore it later from the trash.");
            if (!ok) return;
        }

        ApplyActionMessage = string.Empty;
        var result = await SetupCatalogService.MoveToTrashAsync(target);
        ApplyActionMessage = result.Message;
        ApplyActionMessageIsError = !result.Ok;
        if (result.Ok)
        {
            // After a successful move the view returns to the library and the trash list is
            // reloaded so that it shows the new entry.
            BackToLibrary();
            await LoadTrashAsync();
        }
    }

    [RelayCommand]
    private void RenameSetup()
    {
        if (SelectedSetup is null) return;
        // A missing prompt delegate, a cancelled prompt and a blank name all return without
        // changes.
        var name = PromptForSetupName?.Invoke(SelectedSetup.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        EditSetupName = name;
        // Description and tags are copied from the current setup, so the save changes only the
        // name. Tags are joined as "a, b".
        EditSetupDescription = SelectedSetup.Description;
        EditSetupTags = string.Join(", ", SelectedSetup.Tags);
        EditTags = EditSetupTags;
        _ = SaveDetailEditsInternalAsync();
    }

    private bool CanSaveDetailMetadata() =>
        SelectedSetup is not null &&
        !setupMetadataEditController.IsPending &&
        !string.IsNullOrWhiteSpace(EditSetupName);

    /// <summary>
    /// Builds the delegates the metadata controller uses. Mutate optimistically bumps the version
    /// counter and writes the new name, description and tags into versions and into SelectedSetup.
    /// Restore puts back the setup captured at call time. Save sends the change to
    /// SetupCatalogService. UpdateSnapshot merges the server's returned values.
    /// </summary>
    private SetupMetadataRequest CapturePendingSetupMetadataRequest()
    {
        var setup = SelectedSetup!;
        return new(
            Mutate: request =>
            {
                version++;
                IReadOnlyList<string> tags = request.Tags;
                versions[setup.Id] = setup with
                {
                    Name = request.Name,
                    Description = request.Description,
                    Tags = tags.ToList(),
                };
                // SelectedSetup is updated only if it is still the setup being edited, since the
                // selection may have changed while the save was pending.
                if (SelectedSetup?.Id == setup.Id)
                    SelectedSetup = SelectedSetup with { Name = request.Name, Description = request.Description, Tags = tags.ToList() };
            },
            Restore: () => versions[setup.Id] = setup,
            Save: request =>
            {
                var tags = request.Tags.ToList();
                return SetupCatalogService.ReplaceMetadataAsync(setup, request.Name, request.Description, tags);
            },
            UpdateSnapshot: result =>
            {
                if (result.Snapshot is null) return;
                // If the entry has left versions meanwhile, the snapshot itself becomes the base
                // record.
                var current = versions.TryGetValue(setup.Id, out var v) ? v : result.Snapshot;
                versions[setup.Id] = current with
                {
                    Name = result.Snapshot.Name,
                    Description = result.Snapshot.Description,
                    Tags = result.Snapshot.Tags.ToList(),
                };
                if (SelectedSetup?.Id == setup.Id)
                    SelectedSetup = SelectedSetup with { Name = result.Snapshot.Name, Description = result.Snapshot.Description, Tags = result.Snapshot.Tags.ToList() };
            });
    }

    [RelayCommand]
    private void SaveDetailEdits() => _ = SaveDetailEditsInternalAsync();

    private async Task SaveDetailEditsAsync()
    {
        // No save when nothing is selected, a save is already pending, or the name is blank.
        if (!CanSaveDetailMetadata()) return;
        await setupMetadataEditController.SaveAsync(CapturePendingSetupMetadataRequest());
        SyncSetupMetadataCommands();
        // When the controller has finished, the selection is reloaded from versions so that it
        // shows the merged result. This requires the entry to exist in versions.
        if (!setupMetadataEditController.IsPending)
            SelectedSetup = versions[SelectedSetup!.Id];
    }

    private async Task SaveDetailEditsInternalAsync() => await SaveDetailEditsAsync();

    // ---- Trash / Destructive actions ----

    [RelayCommand]
    private void LoadTrash() => _ = LoadTrashAsync();

    /// <summary>
    /// Loads the server's untracked setups into TrashSetups. The list is cleared on both success
    /// and failure, so a failed load leaves it empty with an error banner.
    /// </summary>
    private async Task LoadTrashAsync()
    {
        ApplyActionMessage = string.Empty;
        var http = TrackHttpClient;
        // Without an HTTP client the load stops at once with an error.
        if (http is null) { ApplyActionMessage = "Server untracked API client is not configured."; ApplyActionMessageIsError = true; return; }
        List<SetupSummaryDto>? items;
        string? failedText = null;
        try
        {
            var prepared = await http.GetFromJsonAsync<IReadOnlyList<SetupSummaryDto>>("api/setups/untracked");
            // A null response body is treated as a failure, not as an empty trash.
            items = prepared is null ? null : SetupLibraryEntryWorkflow.PrepareServerEntries(prepared, Array.Empty<SetupSummaryDto>());
            if (items is null) failedText = "Failed to load server trash";
        }
        catch (Exception ex) { items = null; failedText = ex.Message; }
        TrashSetups.Clear();
        if (failedText is not null)
        {
            ApplyActionMessage = $"Failed to load trash: {failedText}";
            ApplyActionMessageIsError = true;
        }
        else
        {
            // The server entries are merged with an empty local list to get the trash order. The
            // trash-open flags are then raised and a detail history entry is appended.
            var orderedTrash = SetupInventorySourceOwner.MergeServerUntrackedEntries(Array.Empty<SetupSummaryDto>(), items).ToList();
            foreach (var item in orderedTrash) TrashSetups.Add(item);
            OnPropertyChanged(nameof(IsTrashOpen));
            OnPropertyChanged(nameof(TrashViewTitle));
            AppendHistoryEntry(DetailNavigationKey);
        }
    }

    [RelayCommand]
    private void RestoreFromTrash(SetupSummaryDto? setup)
    {
        if (setup is null) return;
        RestoreFromTrashAsync(setup);
    }

    /// <summary>
    /// Only untracked setups need work here. Their tags are rewritten without "trashed" (any letter
    /// case) and with duplicates removed. Example: ["Trashed", "race", "race"] becomes ["race"].
    /// Other setups count as a success with nothing sent.
    /// </summary>
    private async Task RestoreFromTrashAsync(SetupSummaryDto setup)
    {
        ApplyActionMessage = string.Empty;
        Result localResult = Result.Success("No server-side restore needed.");
        if (setup.Untracked)
        {
            var tags = (setup.Tags ?? []).Where(t => !string.Equals(t, "trashed", StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
            localResult = await SetupCatalogService.ReplaceMetadataAsync(setup, setup.Name, setup.Description, tags);
        }
        if (!localResult.Ok) { ApplyActionMessage = localResult.Message; ApplyActionMessageIsError = true; return; }
        ApplyActionMessage = localResult.Message;
        ApplyActionMessageIsError = false;
        // The setup is removed locally before the trash is reloaded, so it leaves the list even if
        // the reload is slow.
        if (IsTrashOpen && TrashSetups.Contains(setup))
            TrashSetups.Remove(setup);
        await LoadTrashAsync();
        RefreshSetups();
    }

    /// <summary>
    /// The entry with lid "setup_defaults" can never be deleted. Untracked setups always can. Other
    /// setups qualify only if versions holds an entry with the same name, track config and car
    /// class (ordinal comparison).
    /// </summary>
    private bool CanDeletePermanent(SetupSummaryDto? setup)
    {
        if (setup is null) return false;
        if (string.Equals(setup.Lid, "setup_defaults", StringComparison.Ordinal)) return false;
        if (setup.Untracked) return true;
        return versions.Any(v =>
            string.Equals(v.Value.Name, setup.Name, StringComparison.Ordinal) &&
            string.Equals(v.Value.TrackConfigId, setup.TrackConfigId, StringComparison.Ordinal) &&
            string.Equals(v.Value.CarClass, setup.CarClass, StringComparison.Ordinal));
    }

    [RelayCommand]
    private async Task DeletePermanentAsync(SetupSummaryDto? setup)
    {
        // Deletes first on the server, then locally. Any server failure returns before local files
        // or the versions entries are touched.
        if (!CanDeletePermanent(setup) || setup is null) return;
        if (ConfirmDestructiveAction is not null)
        {
            var ok = ConfirmDestructiveAction(
                "Delete Permanently",
                $"Permanently delete \"{setup.Name}\"?",
                "This cannot be undone.");
            if (!ok) return;
        }

        ApplyActionMessage = string.Empty;
        // Collects a delete request for each untracked entry that shares this setup's file
        // (case-insensitive) and has a non-blank lid. If there are none, the server call is
        // skipped.
        var deleteRequest = versions.Values
            .Where(v => v.Untracked &&
                        string.Equals(v.File, setup.File, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(v.Lid))
            .Select(v => new UntrackedSetupDeleteRequest(v.Lid!))
            .ToList();

        if (deleteRequest.Count > 0)
        {
            var http = TrackHttpClient;
            if (http is null) { ApplyActionMessage = "Server untracked API client is not configured."; ApplyActionMessageIsError = true; return; }
            UntrackedSetupDeleteResultDto? deleted;
            try
            {
                var response = await http.PostAsJsonAsync("api/setups/untracked/delete", deleteRequest);
                if (!response.IsSuccessStatusCode)
                {
                    ApplyActionMessage = $"Server delete failed: HTTP {(int)response.StatusCode}";
                    ApplyActionMessageIsError = true;
                    return;
                }
                deleted = await response.Content.ReadFromJsonAsync<UntrackedSetupDeleteResultDto>();
            }
            catch (Exception ex)
            {
                ApplyActionMessage = $"Server delete failed: {ex.Message}";
                ApplyActionMessageIsError = true;
                return;
            }
            // A missing or non-Ok result body also counts as a failure, and the message defaults
            // to "Unknown server error".
            if (deleted?.Ok != true)
            {
                ApplyActionMessage = $"Server delete failed: {deleted?.Message ?? "Unknown server error"}";
                ApplyActionMessageIsError = true;
                return;
            }
        }

        // Every versions entry that points at the same file, case-insensitively, is removed
        // together with this setup.
        var removedVersions = versions.Where(kvp => kvp.Value.File is not null &&
            string.Equals(kvp.Value.File, setup.File, StringComparison.OrdinalIgnoreCase)).ToList();
        // The metadata path comes only from the entry whose key is this setup's Id and that has
        // both a file and a folder. Otherwise it is null and no extra delete is done.
        var setupMetadataPath = removedVersions.FirstOrDefault(p => p.Key == setup.Id) is { Key: not null } owned
                                && owned.Value.File is not null && owned.Value.Folder is not null
            ? Path.Combine(owned.Value.Folder, owned.Value.File.Replace('/', Path.DirectorySeparatorChar))
            : null;
        var removedInternalVersionTags = new[]
        {
            SetupLibraryEntryWorkflow.ModifiedVersionTag,
            SetupLibraryEntryWorkflow.OlderVersionTag,
            SetupLibraryEntryWorkflow.HistoricalVersionTag,
            SetupLibraryEntryWorkflow.NearestVersionTag,
            SetupLibraryEntryWorkflow.PossibleRuntimeMatchTag,
            SetupLibraryEntryWorkflow.VersionReviewTag
        };

        // Delete from file system
        string[] solidDependentSuffixes = { ".set", ".json", ".ld", ".sto", ".par", ".sdc" };
        foreach (var kvp in removedVersions)
        {
            var v = kvp.Value;
            if (v.File is null || v.Folder is null) continue;
            // Stored files use '/' separators. These are converted to the platform separator
            // before joining with the folder.
            var path = Path.Combine(v.Folder, v.File.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(path)) File.Delete(path);
            // The empty-store map is keyed by full path, so the same normalization is needed for
            // the removal to match.
            SetupSet_Sto.EmptyStorePathMap.Remove(Path.GetFullPath(path));
            // For .ld files tagged v1.5, the map entries of sibling files with the same base name
            // and each listed suffix are removed too. Example: "x/a.ld" covers "x/a.set",
            // "x/a.json" and the rest. Only map entries are removed here, not the sibling files.
            if (v.Tags?.Contains("v1.5", StringComparer.OrdinalIgnoreCase) == true &&
                v.File.EndsWith(".ld", StringComparison.OrdinalIgnoreCase))
            {
                var prefix = v.File[..^".ld".Length];
                foreach (var suffix in solidDependentSuffixes)
                {
                    var dependent = Path.Combine(v.Folder!, (prefix + suffix)
                        .Replace('/', Path.DirectorySeparatorChar));
                    SetupSet_Sto.EmptyStorePathMap.Remove(Path.GetFullPath(dependent));
                }
            }
        }

        // The dictionary is pruned after the loop, because the loop enumerates a list copied from
        // it.
        versions.RemoveAll(kvp => kvp.Value.File is not null &&
            string.Equals(kvp.Value.File, setup.File, StringComparison.OrdinalIgnoreCase));
        if (setupMetadataPath is not null)
            File.Delete(setupMetadataPath);

        // If the deleted setup was open, the view returns to the library. The trash is reloaded
        // only when it is showing.
        if (SelectedSetup?.Id == setup.Id)
            BackToLibrary();
        RefreshSetups();
        if (IsTrashOpen) await LoadTrashAsync();
    }

    /// <summary>
    /// Public entry point that reloads the setups when the library view becomes visible again.
    /// </summary>
    public void RefreshLibrary()
    {
        ApplyActionMessage = string.Empty;    // clear stale green banner when the view returns
        LoadSetups();
    }
}
