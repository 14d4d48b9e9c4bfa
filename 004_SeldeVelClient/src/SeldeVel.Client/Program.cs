/*
 * Main keeps one primary client per user session, and any later launch only hands activation to
 * it. The primary probes for prior data, prepares the Agent and lets Velopack apply pending
 * updates. It then records the install cohort decision and runs the WPF App until exit. A
 * secondary launch skips all of that apart from Velopack's startup handling.
 */
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Cleanup;
using SeldeVel.Shared.LocalApp;
using Velopack;

namespace SeldeVel.Client;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The using keeps single-instance ownership until Main returns, which for the primary is
        // after app.Run ends.
        using var instance = SingleInstance.Acquire();
        var dataDirectory = LocalAppSettings.DirectoryPath;
        var priorData = instance.IsPrimary
            ? InstallCohortProbe.HasPriorData(
                dataDirectory,
                LocalAppSettings.IsDataDirectoryOverridden
                    ? null
                    : LocalAppSettings.LegacyLocalAppDataDirectoryPath)
            : false;
        // Only the OnFirstRun callback sets this, inside Run(). For example, 0.9.0 and 1.2.0 give
        // true, while 0.8.3 gives false.
        var firstInstall = false;
        if (instance.IsPrimary)
        {
            AgentManager.PrepareForClientStartup();
        }

        // Only the primary auto-applies updates, so a secondary launch cannot restart the app
        // underneath a running primary.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(instance.IsPrimary)
            .OnFirstRun(version =>
                firstInstall = version.Major > 0 || version.Minor >= 9)
            .OnBeforeUpdateFastCallback(version =>
            {
                // Velopack's update-applying run exits before App.OnExit and can
                // ignore a nonzero callback exit code, so this callback is the
                // required retirement gate.
                if (!AgentManager.TryStopForUpdate())
                    throw new InvalidOperationException(
                        "The Agent could not complete its competitive shutdown before update.");
            })
            .Run();

        // This check sits after Velopack's Run so that install and update hooks are still
        // processed for a secondary process before it exits.
        if (!instance.IsPrimary)
        {
            instance.ActivatePrimary();
            return;
        }

        var cleanupStore = new InstallCohortStore(Path.Combine(dataDirectory, "cleanup"));
        var cleanupDecision = cleanupStore.ResolveAndRecord(
            new InstallEvidence(firstInstall, priorData));
        InstallCohortState.Publish(cleanupDecision);

        var app = new App();
        app.InitializeComponent();
        // The callback runs on the listener's worker, so it only queues OnLaunchedAgain onto the
        // App dispatcher.
        instance.ListenForActivation(() =>
        {
            // The listener owns no WPF object. Its worker communicates only
            // with the established UI dispatcher.
            _ = app.Dispatcher.InvokeAsync(app.OnLaunchedAgain);
        });
        app.Run();
    }
}
