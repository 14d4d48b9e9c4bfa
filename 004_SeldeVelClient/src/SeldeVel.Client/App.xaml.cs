using System.Windows;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Client.Views;
using Velopack;

namespace SeldeVel.Client;

public partial class App : Application
{
    /// <summary>
    /// Localization and unit display are bootstrapped before base.OnStartup, and the Agent starts
    /// only after it.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        Loc.Bootstrap();
        Localization.UnitDisplay.Bootstrap();
        SeldeVel.Client.Helpers.NestedScrollWheel.Register();
        base.OnStartup(e);
        AgentManager.StartAgent();
        // On every client launch re-detect and claim pit challenges an earlier
        // run launched but never confirmed. Off the UI startup path; best-effort.
        _ = Task.Run(async () =>
        {
            // Failures are ignored so recovery never blocks or fails startup. Recovery runs again
            // on the next launch.
            try
            {
                await new ChallengeLaunchService().RecoverAllAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Invoked on the UI thread when a secondary launch hands over its
    /// activation request. Restores the Shell without stopping the already-
    /// supervised Agent or starting a second Client/Agent authority.
    /// </summary>
    internal void OnLaunchedAgain()
    {
        (MainWindow as MainWindow)?.BringToFront();
        // Fire-and-forget. Nothing is checked when no update service has been set up.
        UpdateService.Current?.CheckOnRelaunchAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The Agent is stopped before base.OnExit. The update path stops it through Program's
        // update callback instead.
        AgentManager.StopAgent(AgentStopIntent.UserInterfaceExit);
        base.OnExit(e);
    }
}
