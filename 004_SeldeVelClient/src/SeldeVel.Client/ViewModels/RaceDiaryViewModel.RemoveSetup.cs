using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Components;
using SeldeVel.Client.Dialogs;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.ViewModels;

/// <summary>
/// ViewModel for reviewing completed and in-progress sessions, including detailed pit stop and setup change information.
/// </summary>
/// <remarks>
/// Use this view model to browse session summaries, inspect detailed session data such as stints during pit stops and applied setups,
/// and perform historical navigation. This class encapsulates all logic for querying session information from the backend API and exposes observable properties for UI binding. 
/// It also manages error state and raises events for UI updates when data changes or errors occur. Typical use cases include building a session diary, analyzing race history, 
/// and supporting comprehensive session review workflows in the client application.
/// </remarks>
public partial class RaceDiaryViewModel : ObservableObject, IHistoryNavigable, ILapCursorHost
{
    /// <summary>
    /// Removes the selected setup from the diary and persists that edit.
    /// </summary>
    [RelayCommand]
    private async Task RemoveSetupAsync(SessionAttachedSetup? item)
    {
        // Items that cannot be removed are ignored before the confirmation dialog appears.
        if (item is null || SelectedSession is null || !item.CanRemove)
            return;

        var ok = ConfirmDialog.Confirm(
            Loc.T("diary.confirmRemoveSetup", item.Title),
            Loc.T("diary.confirmRemoveSetupTitle"),
            ConfirmDialogKind.Warning,
            Loc.T("diary.removeFromStint"),
            Loc.T("common.cancel"));
        if (!ok)
            return;

        // PISTA detail lives in the client-only PistaAttachmentStore against the
        // session's representative attachment id.
        if (IsPistaSession && item.IsLocalOnly)
        {
            try
            {
                // Hold the session-lifecycle read lock so a concurrent end +
                // upload cannot move the .pista.json / .pista mid-mutation.
                var pistaSessionId = SelectedSession.Id;
                using (var readLock = await new SessionLifecycleStore().TryAcquireReadAsync(
                           pistaSessionId))
                {
                // Re-validate ownership after the (possibly delayed) lock
                // resolved -- the user could have selected another session.
                if (readLock is null
                    || SelectedSession is null
                    || SelectedSession.Id != pistaSessionId)
                    return;

                // The removal and the rebuild both happen while the read lock is held. The rebuild
                // passes no id, so the first remaining setup is selected.
                PistaAttachments().Remove(pistaSessionId, item.Id);
                RebuildSessionSetup();
                }
            }
            catch (InvalidDataException)
            {
                ConfirmDialog.Error(Loc.T("diary.pista.attachmentsInvalid"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ConfirmDialog.Error(Loc.T("diary.removeFailed"), ex);
            }
            // Local-only PISTA removals never reach the API, including when they fail.
            return;
        }

        // The id is captured before the await because the selection can change while the request
        // is in flight.
        var sessionId = SelectedSession.Id;
        var updated = await _apiClient.RemoveSessionSetupAsync(sessionId, item.Id);
        // A response counts as success only when it is for the same session. The view refreshes
        // only if that session is still selected, but the success message shows either way.
        if (updated is not null && updated.Id == sessionId)
        {
            if (SelectedSession?.Id == sessionId)
                ApplySetupsFromDetail(updated, item.Id);
            ConfirmDialog.Success(Loc.T("diary.removedFromStint", item.Title));
            return;
        }
        // A null response or one for a different session is reported as a failure.
        ConfirmDialog.Error(Loc.T("diary.removeFailed"));
    }
}
