/*
 * Drives the setup library's commands, reading and writing setups only through _lib and the user
 * only through file dialogs and ConfirmDialog. HubSurface holds the current screen as one of
 * "Library", "View", "Edit" or "Versions". Commands that change a setup rebuild Setups from _lib
 * and then find SelectedSetup again by its Id. Importing takes two steps: BeginAddSetup and
 * ChooseImportFile fill ImportSimulator and SelectedNativeFile, and ImportSelected does nothing
 * until both are set. ApplyAsync calls _lib.Apply again each time the user confirms a warning, and
 * keeps each confirmation already given.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Setups;
using Microsoft.Win32;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.ViewModels;

public partial class SetupLibraryViewModel
{
    /// <summary>
    /// Only the pista_motorsport id gets its own label. A null SelectedSimulator falls into the
    /// default arm, like any other id.
    /// </summary>
    public string ApplyActionLabel => SelectedSimulator?.Id switch
    {
        "pista_motorsport" => Loc.T("setups.pista.copy"),
        _ => Loc.T("setups.loadInSim")
    };

    /// <summary>
    /// Goes false whenever LibraryEmptyHint gives an empty string, which for a chosen simulator
    /// only an IsF1Title id does, so the hint is hidden for those titles.
    /// </summary>
    public bool HasLibraryEmptyHint => !string.IsNullOrWhiteSpace(LibraryEmptyHint);

    // ── Contexto de simulador ────────────────────────────────────────
    public void ClearGameContext()
    {
        GameContextCatalogId = null;
    }

    /// <summary>La biblioteca no expone Escape: el historial global gobierna el regreso.</summary>
    public bool TryNavigateBack()
    {
        // On the library surface this gives false so the caller can handle the back step. On a
        // detail surface BackToLibrary runs, and from Versions that returns to the remembered View
        // or Edit surface rather than to the library.
        if (!IsDetailSurface)
            return false;
        BackToLibrary();
        return true;
    }

    public string ImportNameTip => Loc.T("setups.nameTip", Loc.T("brand.name"));

    /// <summary>
    /// Only checks that a non-blank root is stored for the import simulator. It does not check that
    /// the folder still exists on disk.
    /// </summary>
    public bool HasImportRoot => ImportSimulator is not null
        && !string.IsNullOrWhiteSpace(_lib.Paths.GetRoot(ImportSimulator.Id));

    public string ImportRootDisplay
    {
        get
        {
            if (ImportSimulator is null)
                return Loc.T("hub.noSetupFolder");
            var root = _lib.Paths.GetRoot(ImportSimulator.Id);
            return string.IsNullOrWhiteSpace(root) ? Loc.T("hub.noSetupFolder") : root;
        }
    }

    public string EditHint
    {
        get
        {
            // When limits are missing, setups whose SimulatorId is "lmu" get their own message and
            // every other simulator gets the generic one.
            if (LimitsAvailable)
                return Loc.T("setups.editHint");
            return SelectedSetup?.SimulatorId == "lmu"
                ? Loc.T("setups.lmuNoLimits")
                : Loc.T("setups.noLimitsHint");
        }
    }

    public string LibraryEmptyHint
    {
        get
        {
            // The order of checks decides which hint wins. A missing connector returns the
            // unsupported message before the per-simulator hints, so "assetto_corsa" without a
            // connector shows that message instead of its own hint.
            if (SelectedSimulator is null)
                return Loc.T("setups.pickSim");
            if (SimulatorCatalog.IsF1Title(SelectedSimulator.Id))
                return string.Empty;
            if (!ConnectorAvailable)
                return SetupSupportMessage.Unsupported(SelectedSimulator.DefaultStatus, SelectedSimulator.DisplayName);
            if (SelectedSimulator.Id == "assetto_corsa")
                return Loc.T("setups.acHint");
            if (SelectedSimulator.Id == "ams2")
                return Loc.T("setups.ams2Hint");
            if (SelectedSimulator.Id == "lmu")
                return Loc.T("setups.lmuHint");
            return Loc.T("setups.addOf", SelectedSimulator.DisplayName);
        }
    }

    /// <summary>
    /// False while the version picked in the history is already the active one.
    /// RestoreSelectedVersion checks the same condition again and shows an info message.
    /// </summary>
    public bool CanRestoreHistoryVersion =>
        SelectedSetup != null && SelectedHistoryVersion != null
        && SelectedHistoryVersion.Id != SelectedSetup.ActiveVersionId;

    /// <summary>
    /// Keeps RootPathDisplay in step with the stored root of the selected simulator, or empty when
    /// none is selected. Callers run it after every SetRoot that touches that simulator.
    /// </summary>
    private void RefreshRoot()
    {
        if (SelectedSimulator == null)
        {
            RootPathDisplay = string.Empty;
            return;
        }

        RootPathDisplay = _lib.Paths.GetRoot(SelectedSimulator.Id);
    }

    [RelayCommand]
    private void RefreshList()
    {
        // Rebuilds the list from ListActive, filtered by the selected simulator id (null when none
        // is selected) and SearchText. HasSetups is raised by hand because refilling the
        // collection does not notify it.
        Setups.Clear();
        var simId = SelectedSimulator?.Id;
        foreach (var item in _lib.ListActive(simId, SearchText))
            Setups.Add(item);
        OnPropertyChanged(nameof(HasSetups));
    }

    [RelayCommand]
    private void BrowseRoot()
    {
        if (SelectedSimulator == null || !CanBrowseRoot)
            return;
        var dialog = new OpenFolderDialog
        {
            Title = Loc.T("hub.setupFolderTitle", SelectedSimulator.DisplayName),
            Multiselect = false
        };
        // The dialog opens at the current root only if that folder exists. Otherwise it keeps its
        // default start folder.
        if (!string.IsNullOrWhiteSpace(RootPathDisplay) && Directory.Exists(RootPathDisplay))
            dialog.InitialDirectory = RootPathDisplay;
        // Cancelling, or getting a blank folder name, leaves the stored root as it was.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FolderName))
            return;
        _lib.Paths.SetRoot(SelectedSimulator.Id, dialog.FolderName);
        RefreshRoot();
        ConfirmDialog.Success(Loc.T("setups.pathSaved", SelectedSimulator.DisplayName));
    }

    [RelayCommand]
    private void BeginAddSetup()
    {
        if (ImportableSimulators.Count == 0)
            return;
        // Prefers the simulator already shown in the library. For example, if that one is not
        // importable, the first importable simulator is used.
        ImportSimulator = ImportableSimulators.FirstOrDefault(s => s.Id == SelectedSimulator?.Id)
            ?? ImportableSimulators[0];
        IsChoosingImportSource = true;
    }

    [RelayCommand]
    private void CancelImportSource() => IsChoosingImportSource = false;

    [RelayCommand]
    private void BrowseImportRoot()
    {
        if (ImportSimulator is null)
            return;
        var current = _lib.Paths.GetRoot(ImportSimulator.Id);
        var dialog = new OpenFolderDialog
        {
            Title = Loc.T("hub.setupFolderTitle", ImportSimulator.DisplayName),
            Multiselect = false
        };
        if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
            dialog.InitialDirectory = current;
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FolderName))
            return;
        // The root is stored for the import simulator, which may differ from the library's
        // SelectedSimulator.
        _lib.Paths.SetRoot(ImportSimulator.Id, dialog.FolderName);

        // Si coincide con el simulador visible, sincroniza la ruta de biblioteca.
        if (SelectedSimulator?.Id == ImportSimulator.Id)
            RefreshRoot();

        // Both properties are computed from the stored root, so they need explicit notifications
        // after SetRoot.
        OnPropertyChanged(nameof(HasImportRoot));
        OnPropertyChanged(nameof(ImportRootDisplay));
    }

    [RelayCommand]
    private void ChooseImportFile()
    {
        // Kept in a local so every later step uses the same simulator, even though
        // SelectedSimulator is reassigned further down.
        var sim = ImportSimulator;
        if (sim is null)
            return;

        var initial = _lib.Paths.GetRoot(sim.Id);
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("diary.chooseSetupTitle", sim.DisplayName),
            Filter = NativeFileFilter(sim),
            CheckFileExists = true,
            Multiselect = false
        };
        if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
            dialog.InitialDirectory = initial;
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FileName))
            return;

        var identified = _lib.IdentifyNativeFile(sim.Id, dialog.FileName);
        // A file that cannot be identified also drops any earlier pick, so ImportSelected cannot
        // run on stale data.
        if (!identified.Ok || identified.Value is null)
        {
            ClearPickedNative();
            ConfirmDialog.Error(identified.Message, Loc.T("setups.unrecognizedFile"));
            return;
        }

        var file = identified.Value;
        // From here the library switches to the import simulator and takes the car, track and name
        // detected in the file. The note goes back to DefaultImportNote and NativeFiles holds only
        // this one file.
        SelectedSimulator = sim;
        CarId = file.CarId;
        TrackId = file.TrackId;
        DetectedCarDisplay = file.CarDisplayName;
        DetectedTrackDisplay = file.TrackDisplayName;
        DetectedNativePath = file.FullPath;
        ImportName = file.NativeName;
        ImportNote = DefaultImportNote;
        ImportNameInvalid = false;
        SelectedNativeFile = file;
        NativeFiles.Clear();
        NativeFiles.Add(SelectedNativeFile);
        ClearContextWarning();
        // Closing the source picker and setting HasPickedNativeFile moves the view to the second
        // step, where the user names the setup.
        IsChoosingImportSource = false;
        HasPickedNativeFile = true;
    }

    [RelayCommand]
    private void ImportSelected()
    {
        // SelectedNativeFile is set only by ChooseImportFile, so this is a no-op until a file has
        // been picked.
        if (SelectedSimulator == null || SelectedNativeFile == null)
            return;
        if (string.IsNullOrWhiteSpace(ImportName))
        {
            ImportNameInvalid = true;
            ConfirmDialog.Info(Loc.T("setups.needName"));
            return;
        }

        // Car and track are required only when NeedsImportCarTrack is true.
        if (NeedsImportCarTrack && (string.IsNullOrWhiteSpace(CarId) || string.IsNullOrWhiteSpace(TrackId)))
        {
            ConfirmDialog.Info(Loc.T("setups.needCarTrackVts"));
            return;
        }

        var name = ImportName.Trim();
        // A blank note is replaced by DefaultImportNote; the name and note are trimmed.
        var note = string.IsNullOrWhiteSpace(ImportNote) ? DefaultImportNote : ImportNote.Trim();
        // A native file without a FullPath is imported by its NativeName through Import. A file
        // with a path goes through ImportFromFile, which reads that file.
        var result = string.IsNullOrWhiteSpace(SelectedNativeFile.FullPath)
            ? _lib.Import(SelectedSimulator.Id, CarId.Trim(), TrackId.Trim(), SelectedNativeFile.NativeName, name, note, _api)
            : _lib.ImportFromFile(SelectedSimulator.Id, SelectedNativeFile.FullPath, name, note, _api, CarId.Trim(), TrackId.Trim());
        // A name clash marks the name field and keeps the picked file, so the user can retry with
        // another name. Other failures also keep the pick.
        if (!result.Ok && result.Error == SetupLibraryError.NameConflict)
        {
            ImportNameInvalid = true;
            ConfirmDialog.Info(Loc.T("setups.retryName", result.Message));
            return;
        }

        if (!result.Ok)
        {
            ConfirmDialog.Error(result.Message, Loc.T("setups.importFailed"));
            return;
        }

        ConfirmDialog.Success(
            Loc.T("setups.addedToLibrary", result.Value!.Name),
            Loc.T("setups.imported"));
        // The pick is cleared before the list is rebuilt. If SearchText or the selected simulator
        // filters out the new setup, the lookup below gives null and nothing is selected.
        ClearPickedNative();
        RefreshList();
        SelectedSetup = Setups.FirstOrDefault(s => s.Id == result.Value.Id);
        ActiveTab = "Resumen";
    }

    [RelayCommand]
    private void CancelImport()
    {
        ClearPickedNative();
    }

    // La Biblioteca es la raíz; Ver es vista y Editar una variante autorizada con Escape.
    [RelayCommand]
    private void OpenView(SetupSummaryDto? item)
    {
        if (item is null)
            return;
        // Detail fields load with false here, while OpenEdit passes true.
        SelectedSetup = item;
        LoadDetailFields(false);
        HubSurface = "View";
    }

    /// <summary>
    /// Serves as the CanExecute of OpenEdit. For pista_motorsport it also needs the active
    /// version's snapshot and a garage document with HasLimits; a missing version or garage entry
    /// gives false.
    /// </summary>
    private bool CanOpenEdit(SetupSummaryDto? item)
    {
        if (!AllowsFileSetupMutation(item))
            return false;
        if (item!.SimulatorId == "pista_motorsport")
        {
            var versionSnapshot = _lib.GetVersion(item.ActiveVersionId)?.Snapshot;
            return versionSnapshot != null
                && (_lib.Garage.Get(item.SimulatorId)?.ToDocument(versionSnapshot, item.CarId).HasLimits ?? false);
        }
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanOpenEdit))]
    private void OpenEdit(SetupSummaryDto? item)
    {
        // Executing the command does not re-check CanExecute, so the body repeats the guard.
        if (!CanOpenEdit(item)) return;
        SelectedSetup = item;
        // Clears the version note and context warning so each edit starts without leftovers from
        // an earlier one.
        VersionNote = string.Empty;
        ClearContextWarning();
        LoadDetailFields(true);
        HubSurface = "Edit";
    }

    [RelayCommand]
    private void OpenVersions()
    {
        if (!IsSetupFieldsSurface) return;
        // Remembers the surface it was opened from, so BackToLibrary can return to it.
        _versionsReturnSurface = HubSurface;
        HubSurface = "Versions";
        // Keeps an earlier history selection. Otherwise it picks the active version, or failing
        // that the first version.
        SelectedHistoryVersion ??= Versions.FirstOrDefault(v => v.Id == SelectedSetup?.ActiveVersionId)
            ?? Versions.FirstOrDefault();
        OnPropertyChanged(nameof(CanRestoreHistoryVersion));
        RefreshVersionCompare();
    }

    [RelayCommand]
    private void BackToLibrary()
    {
        // Going back has two levels. For example, Edit then Versions then back gives Edit, and
        // back again gives Library, which also clears the diff rows and compare hint.
        if (IsVersionsSurface)
        {
            HubSurface = string.IsNullOrWhiteSpace(_versionsReturnSurface)
                ? "View"
                : _versionsReturnSurface;
            return;
        }
        HubSurface = "Library";
        DiffRows.Clear();
        CompareHint = string.Empty;
        OnPropertyChanged(nameof(HasVersionDiff));
    }

    [RelayCommand]
    private async Task ApplySetupAsync(SetupSummaryDto? item)
    {
        if (!AllowsFileSetupMutation(item))
            return;
        // Selecting the row first makes ApplyAsync work on that setup; DeleteSetupAsync does the
        // same for MoveToTrashAsync.
        SelectedSetup = item;
        await ApplyAsync();
    }

    [RelayCommand]
    private async Task DeleteSetupAsync(SetupSummaryDto? item)
    {
        if (!AllowsFileSetupMutation(item))
            return;
        SelectedSetup = item;
        await MoveToTrashAsync();
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // Apply is first called with no confirmations. NeedsCarConfirm leads to a retry with
        // confirmCarMismatch true, and NeedsOverwriteConfirm, from either call, leads to a retry
        // that also sets confirmOverwrite. For example, a car mismatch plus an existing file makes
        // three calls. Declining at any point ends the command without a message.
        if (SelectedSetup == null || SimulatorCatalog.IsF1Title(SelectedSetup.SimulatorId))
            return;

        // Null when no CurrentSessionCar delegate is set.
        var carIdInSession = CurrentSessionCar?.Invoke();
        var confirmMismatch = false;
        var result = _lib.Apply(SelectedSetup.Id, SelectedVersion?.Id, confirmOverwrite: false, api: _api, confirmCarMismatch: confirmMismatch, sessionCar: carIdInSession);
        if (result.Error == SetupLibraryError.NeedsCarConfirm)
        {
            if (!ConfirmDialog.Confirm(result.Message, Loc.T("setups.applyToSim"), ConfirmDialogKind.Warning))
                return;
            confirmMismatch = true;
            result = _lib.Apply(SelectedSetup.Id, SelectedVersion?.Id, confirmOverwrite: false, api: _api, confirmCarMismatch: confirmMismatch, sessionCar: carIdInSession);
        }

        if (result.Error == SetupLibraryError.NeedsOverwriteConfirm)
        {
            if (!ConfirmDialog.Confirm(Loc.T("setups.overwriteQ", result.Message), Loc.T("setups.applyToSim"), ConfirmDialogKind.Warning))
                return;
            result = _lib.Apply(SelectedSetup.Id, SelectedVersion?.Id, confirmOverwrite: true, api: _api, confirmCarMismatch: confirmMismatch, sessionCar: carIdInSession);
        }

        // pista_motorsport shows the message returned by Apply under its copy title.
        // LiveCaptureNotWritable is shown as information, not as an error.
        if (result.Ok)
        {
            ConfirmDialog.Success(SelectedSetup.SimulatorId == "pista_motorsport"
                ? result.Message
                : Loc.T("setups.applied"),
                SelectedSetup.SimulatorId == "pista_motorsport" ? Loc.T("setups.pista.copy") : Loc.T("setups.appliedTitle"));
        }
        else if (result.Error == SetupLibraryError.LiveCaptureNotWritable)
            ConfirmDialog.Alert(result.Message, Loc.T("setups.liveCapture"), ConfirmDialogKind.Information);
        else
            ConfirmDialog.Error(result.Message, Loc.T("setups.applyFailed"));

        await Task.CompletedTask;
    }

    [RelayCommand]
    private void ImportPistaVersion()
    {
        if (!CanImportPistaVersion || SelectedSetup is null)
            return;
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("setups.pista.importVersion"),
            Filter = "PISTA (*.json)|*.json",
            InitialDirectory = _lib.Paths.GetRoot("pista_motorsport"),
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true) return;
        var setupId = SelectedSetup.Id;
        // Imports the chosen JSON as a new version of the selected setup. A NoChanges result is
        // only reported as info.
        var imported = _lib.ImportPistaVersion(setupId, dialog.FileName, Loc.T("setups.importedFromSim"), api: _api);
        if (!imported.Ok)
        {
            if (imported.Error == SetupLibraryError.NoChanges) ConfirmDialog.Info(imported.Message);
            else ConfirmDialog.Error(imported.Message);
            return;
        }
        RefreshList();
        SelectedSetup = Setups.FirstOrDefault(s => s.Id == setupId);
        // _versionsReturnSurface is not updated here, so leaving Versions goes to the surface
        // OpenVersions stored last, or to View when none was stored.
        HubSurface = "Versions";
        // Selects the second entry of Versions, or the first when there is only one.
        SelectedHistoryVersion = Versions.Skip(1).FirstOrDefault() ?? Versions.FirstOrDefault();
        RefreshVersionCompare();
    }

    [RelayCommand]
    private void RestoreSelectedVersion()
    {
        if (SelectedSetup == null || SelectedHistoryVersion == null)
            return;

        if (SelectedHistoryVersion.Id == SelectedSetup.ActiveVersionId)
        {
            ConfirmDialog.Info(Loc.T("setups.alreadyActive"));
            return;
        }

        // On success the list is rebuilt, the setup is found again and its fields reload with
        // false. The view stays on Versions with the version from result.Value selected.
        var result = _lib.RestoreVersion(SelectedSetup.Id, SelectedHistoryVersion.Id, _api);
        if (!result.Ok)
        {
            ConfirmDialog.Error(result.Message, Loc.T("setups.restoreFailed"));
            return;
        }

        var setupId = SelectedSetup.Id;
        RefreshList();
        SelectedSetup = Setups.FirstOrDefault(s => s.Id == setupId);
        LoadDetailFields(false);
        HubSurface = "Versions";
        SelectedHistoryVersion = Versions.FirstOrDefault(v => v.Id == result.Value!.Id);
        ConfirmDialog.Success(Loc.T("setups.versionRestored"), Loc.T("setups.restoredTitle"));
    }

    [RelayCommand]
    private void ApplyTags()
    {
        if (SelectedVersion == null)
            return;
        // Splits on commas and semicolons, trims and drops empty entries. For example, "fast,
        // wet;; qualy " gives fast, wet and qualy; a blank TagsText gives an empty list.
        var list = TagsText.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _lib.SetTags(SelectedVersion.Id, list);
        // SelectedSetup is not reassigned, so its change handler is called directly to reload its
        // details after the tags change.
        if (SelectedSetup != null)
            OnSelectedSetupChanged(SelectedSetup);
        RefreshList();
        ConfirmDialog.Success(Loc.T("setups.tagsUpdated"));
    }

    [RelayCommand]
    private async Task MoveToTrashAsync()
    {
        if (SelectedSetup == null || SimulatorCatalog.IsF1Title(SelectedSetup.SimulatorId))
            return;
        if (!ConfirmDialog.Confirm(
                Loc.T("setups.trashConfirm", SelectedSetup.Name, Loc.T("brand.name")),
                Loc.T("setups.sendToTrash"), ConfirmDialogKind.Warning))
            return;
        var removed = SelectedSetup;
        var outcome = await RemoveSourceAsync(removed.Id, SeldeVel.Client.Services.Social.SourceRemovalAction.MoveToTrash);
        // Completed and NoSession count as success: the selection is cleared and the view returns
        // to the library. Any other outcome goes to ReportRemovalOutcome and the selection is
        // kept.
        switch (outcome.Kind)
        {
            case SeldeVel.Client.Services.Social.RemovalOutcomeKind.Completed:
            case SeldeVel.Client.Services.Social.RemovalOutcomeKind.NoSession:
                SelectedSetup = null;
                HubSurface = "Library";
                RefreshList();
                ConfirmDialog.Success(Loc.T("setups.trashedOk"), Loc.T("setups.trashedTitle"));
                break;
            default:
                ReportRemovalOutcome(outcome);
                break;
        }
    }

    [RelayCommand]
    private void RenameSetup()
    {
        if (SelectedSetup is null || string.IsNullOrWhiteSpace(RenameDraft))
            return;
        var newName = RenameDraft.Trim();
        // The comparison is ordinal, so a change in case only, such as "Wet" to "wet", still
        // counts as a rename.
        if (string.Equals(newName, SelectedSetup.Name, StringComparison.Ordinal))
        {
            ConfirmDialog.Info(Loc.T("setups.nameUnchanged"));
            return;
        }

        // The confirmation text depends on the simulator: "ams2", pista_motorsport and "lmu" have
        // their own texts, and every other id gets the ini text. The "lmu" and ini texts include
        // the new name.
        var scope = SelectedSetup.SimulatorId == "ams2"
            ? Loc.T("setups.renameHintAms2")
            : SelectedSetup.SimulatorId == "pista_motorsport"
                ? Loc.T("setups.pista.rename")
                : SelectedSetup.SimulatorId == "lmu"
                    ? Loc.T("setups.renameHintSvm", newName)
                    : Loc.T("setups.renameHintIni", newName);
        if (!ConfirmDialog.Confirm(
                Loc.T("setups.renameConfirm", SelectedSetup.Name, newName, scope),
                Loc.T("setups.renameTitle"), ConfirmDialogKind.Question))
        {
            return;
        }

        var result = _lib.Rename(SelectedSetup.Id, newName);
        if (result.Ok)
        {
            var setupId = SelectedSetup.Id;
            RefreshList();
            SelectedSetup = Setups.FirstOrDefault(s => s.Id == setupId);
            ConfirmDialog.Success(Loc.T("setups.nameUpdated"), Loc.T("setups.nameChanged"));
            return;
        }
        ConfirmDialog.Error(result.Message, Loc.T("setups.renameFailed"));
    }

    [RelayCommand]
    private void LoadTrash()
    {
        TrashItems.Clear();
        foreach (var item in _lib.ListTrash())
            TrashItems.Add(item);
    }

    [RelayCommand]
    private void RestoreFromTrash(SetupSummaryDto? item)
    {
        if (item is null)
            return;
        // The result of TryRestoreFromTrash is discarded, and both lists reload whether or not the
        // restore worked.
        _ = TryRestoreFromTrash(item, out _);
        LoadTrash();
        RefreshList();
    }

    [RelayCommand]
    private async Task DeletePermanentAsync(SetupSummaryDto? item)
    {
        if (item is null)
            return;
        if (!ConfirmDialog.Confirm(
                Loc.T("setups.permanentDelete", item.Name, Loc.T("brand.name")),
                Loc.T("setups.permanentTitle"), ConfirmDialogKind.Warning))
            return;
        var outcome = await RemoveSourceAsync(item.Id, SeldeVel.Client.Services.Social.SourceRemovalAction.Delete);
        // On success only the trash list reloads; other outcomes go to ReportRemovalOutcome.
        switch (outcome.Kind)
        {
            case SeldeVel.Client.Services.Social.RemovalOutcomeKind.Completed:
            case SeldeVel.Client.Services.Social.RemovalOutcomeKind.NoSession:
                LoadTrash();
                ConfirmDialog.Success(Loc.T("setups.deletedDetail", Loc.T("brand.name")), Loc.T("setups.deletedTitle"));
                break;
            default:
                ReportRemovalOutcome(outcome);
                break;
        }
    }
}
