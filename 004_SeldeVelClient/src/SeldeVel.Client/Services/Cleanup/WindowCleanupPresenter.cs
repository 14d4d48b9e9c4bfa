/*
 * Asks the user whether to enable cleanup, but only when the main window is visible, loaded,
 * active and not minimized in an interactive session. Otherwise, or when cancellation is already
 * requested, it answers Undecided without showing anything. The dialog is shown synchronously and
 * its result is returned as an already completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Dialogs;

namespace SeldeVel.Client.Services.Cleanup;

/// <summary>Prompts with the existing localized Yes/No/Escape contract on the UI thread.</summary>
internal sealed class WindowCleanupPresenter : ICleanupPresenter
{
    /// <summary>True when a visible, loaded, non-minimized main window is active in an interactive session.</summary>
    public bool IsInteractive
    {
        get
        {
            var w = Application.Current?.MainWindow;
            // A missing application or main window makes the pattern fail, so this is false.
            return w is { IsVisible: true, IsLoaded: true, WindowState: not WindowState.Minimized, IsActive: true }
                && Environment.UserInteractive;
        }
    }

    public Task<CleanupChoice> ShowChoiceAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here; it cannot close a dialog that is already open.
        if (!IsInteractive || cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult(CleanupChoice.Undecided);
        }

        var single = ConfirmDialog.Show(
            Loc.T("cleanup.choice"),
            Loc.T("cleanup.title"),
            ConfirmDialogButtons.YesNo,
            ConfirmDialogKind.Question,
            Loc.T("cleanup.enable"),
            Loc.T("cleanup.keepDisabled"));

        // Yes enables, No keeps cleanup disabled, and any other result, such as dismissing with
        // Escape, stays Undecided.
        var choice = single switch
        {
            ConfirmDialogResult.Yes => CleanupChoice.Enable,
            ConfirmDialogResult.No => CleanupChoice.KeepDisabled,
            _ => CleanupChoice.Undecided,
        };
        return Task.FromResult(choice);
    }
}
