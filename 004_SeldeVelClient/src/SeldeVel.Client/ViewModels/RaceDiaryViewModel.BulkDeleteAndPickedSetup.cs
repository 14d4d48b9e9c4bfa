/*
 * Bulk-deletes the diary sessions checked for bulk and attaches a quick-picked setup file to the
 * selected session. Deletion confirms once, then deletes sessions one by one through
 * DeleteWithCoordinator, and only while the cleanup page owner captured at the start is still
 * current. It tallies completed, pending and failed outcomes, reloads the list, and reports one
 * aggregate message. Attaching imports the picked file into the setup library, selects it, and
 * clears the pick state. It then attaches a snapshot taken from the imported version or, failing
 * that, read from disk in the simulator's format.
 */
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Components;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Social;
using SeldeVel.Client.Services.Setups;
using SeldeVel.Client.Services.Cleanup;
using System.Windows;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Setups;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Analysis;

namespace SeldeVel.Client.ViewModels;

public partial class RaceDiaryViewModel : ObservableObject, IHistoryNavigable, SeldeVel.Client.Components.ILapCursorHost
{

    [RelayCommand]
    private async Task DeleteSelectedSessionsAsync()
    {
        // Copied into a list so that reloading Sessions later cannot change what the loop walks.
        var checkedSessions = Sessions.Where(s => s.IsCheckedForBulk).ToList();
        if (checkedSessions.Count == 0) return;
        // Captured before the dialog and the awaits so each deletion can check that the cleanup
        // page owner has not changed since the command started.
        var pageOwner = Cleanup?.Current;
        // When BulkDeleteConfirmation is set, its answer replaces the dialog; a false or cancelled
        // answer deletes nothing.
        if (!(BulkDeleteConfirmation?.Invoke(checkedSessions.Count)
              ?? ConfirmDialog.Confirm(Loc.T("diary.confirmDeleteBulk", checkedSessions.Count), Loc.T("diary.confirmDeleteTitle"),
                  ConfirmDialogKind.Warning, Loc.T("diary.deleteSelected"), Loc.T("common.cancel"))))
            return;

        // A counter, not a flag, so overlapping mutations keep the loading state until the last
        // one decrements it in the finally block.
        _sessionMutationsActive++;
        RefreshIsLoading();
        try
        {
            var deleted = new HashSet<Guid>();
            int failed = 0, pending = 0;
            bool sourcePending = false;
            foreach (var session in checkedSessions)
            {
                try
                {
                    // Checked for every session: if the owner changed mid-loop, the session
                    // belongs to another scope, or no delegate exists, the session counts as
                    // Failed without being deleted.
                    var outcome = Cleanup?.Current == pageOwner
                        && session.OwnerScope == pageOwner && DeleteWithCoordinator is not null
                        ? await DeleteWithCoordinator(session.Id)
                        : new SessionDeletionOutcome(SessionDeletionOutcomeKind.Failed, null);
                    switch (outcome.Kind)
                    {
                        case SessionDeletionOutcomeKind.Completed:
                            deleted.Add(session.Id);
                            break;
                        case SessionDeletionOutcomeKind.Pending:
                            pending++;
                            // Becomes true if any pending outcome carried this code; it only adds
                            // an extra line to the message.
                            sourcePending |= outcome.Code == "SOURCE_IDENTITY_UNKNOWN";
                            // Marks the row pending only while the page owner is unchanged.
                            if (Cleanup?.Current == pageOwner) Cleanup?.MarkDeletionPending(session.Id);
                            break;
                        default:
                            failed++;
                            break;
                    }
                }
                catch { failed++; }
            }

            var total = deleted.Count;
            var listOutcome = await LoadSessionsCoreAsync(true, true, deleted, false);
            bool listFailed = listOutcome == SessionsLoadOutcome.Failed;

            // Honest aggregate feedback (never claims full success if rows stayed pending or the
            // removed page could not be re-read).
            if (pending > 0)
            {
                // Example: three checked, one Completed, one Pending, one Failed gives bulkResult
                // with 1, 1, 1 and a warning flag.
                var msg = Loc.T("cleanup.bulkResult", total, pending, failed);
                if (sourcePending) msg += " " + Loc.T("cleanup.sourcePending");
                if (listFailed) msg += " " + Loc.T("diary.loadFailed");
                ReportBulkDelete(new BulkDeleteFeedback(true, msg, Loc.T("cleanup.title")));
            }
            else if (failed == 0 && !listFailed)
                ReportBulkDelete(new BulkDeleteFeedback(false, Loc.T("diary.deletedBulkOk", total), Loc.T("diary.deletedTitle")));
            else
            {
                // Partial failure, list reload failure, or both, each pick their own text; the
                // total counts only Completed deletions.
                var msg = !listFailed ? Loc.T("diary.deletedBulkPartial", total, failed)
                    : failed == 0 ? Loc.T("diary.deletedBulkListFailed", total)
                    : Loc.T("diary.deletedBulkPartialListFailed", total, failed);
                ReportBulkDelete(new BulkDeleteFeedback(true, msg, Loc.T("diary.deleteError")));
            }
        }
        finally
        {
            _sessionMutationsActive--;
            RefreshIsLoading();
        }
    }

    [RelayCommand]
    private async Task AttachPickedSetupToSessionAsync()
    {
        // Both the library view model and a picked file are required before anything is imported.
        if (_setupLibrary is null || _quickPicked is null)
        {
            ConfirmDialog.Error(Loc.T("diary.pickSetupFirst"));
            return;
        }
        // Identidad canónica del catálogo del cliente, resuelta a partir del simulador de la sesión.
        var catalogId = SimulatorIdMap.ToCatalogId(SelectedSession?.SimulatorId);
        // Blank fields fall back to the file's native name and a default diary note.
        var name = string.IsNullOrWhiteSpace(QuickSetupName) ? _quickPicked.NativeName : QuickSetupName.Trim();
        var note = string.IsNullOrWhiteSpace(QuickSetupNote) ? Loc.T("diary.noteFromDiary") : QuickSetupNote.Trim();
        // Asociar la biblioteca de la plataforma a lo que se ha corrido: coche y pista de la sesión.
        var carLink = SelectedSession?.CarModel ?? _quickPicked.CarId;
        var trackLink = SelectedSession?.TrackName ?? _quickPicked.TrackId;
        var path = _quickPicked.FullPath;
        var result = _setupLibrary.Library.ImportFromFile(catalogId, path, name, note, _apiClient, carLink, trackLink);
        if (!result.Ok) { ConfirmDialog.Error(result.Message); return; }
        _setupLibrary.RefreshListCommand.Execute(null);
        // The list is refreshed first so the new setup can be found by id; if it is absent, the
        // selection becomes null.
        _setupLibrary.SelectedSetup = _setupLibrary.Setups.FirstOrDefault(s => s.Id == result.Value.Id);

        // Cleared only after a successful import, so a failed import keeps the pick for another
        // try.
        _quickPicked = null; HasPickedQuickSetup = false; QuickSetupStatus = string.Empty;

        // Snapshot de la versión importada; si no lo hay, se lee el fichero en disco según el simulador
        // y se acopla también a la sesión seleccionada.
        var importedVersion = _setupLibrary.Library.GetSetup(result.Value.Id) is { } sd ? _setupLibrary.Library.GetVersion(sd.ActiveVersionId) : null;
        SeldeVel.Shared.DTOs.SetupSnapshot? snap = importedVersion?.Snapshot;
        StampSetupText(snap, importedVersion?.RawText);
        // Any catalog id other than the three named ones goes to the Assetto Corsa reader.
        if (snap == null)
            snap = catalogId == "ams2" ? Ams2SetupIO.ReadSetupFile(path)
                : catalogId == "lmu" ? ReadLmuFile(path)
                : catalogId == "pista_motorsport" ? null   // catálogo propio de plataforma, no un formato del sim
                : AssettoCorsaSetupIO.ReadSetupFile(path, out _);
        // Pista sessions prefix the label with the snapshot's native car id.
        string label = IsPistaSession && snap is not null
            ? $"{snap.NativeCarId} / {result.Value.Name}"
            : result.Value.Name;
        // Without any snapshot the setup stays in the library only, and the user is told so.
        if (snap is not null) await AttachSnapshotToSessionAsync(snap, "File", label);
        else ConfirmDialog.Success(Loc.T("diary.setupInLibrary", result.Value.Name));
    }
}
