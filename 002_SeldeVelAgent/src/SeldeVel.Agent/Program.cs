/*
 * Builds and runs the Agent's generic host. CreateHost registers a file logger, the frame store,
 * the summary queue and upload services, the recorder, a simulator detector and the simulator
 * providers, then makes the telemetry orchestrator a hosted service. After Build it hooks the file
 * logger's failure reporting to the container's logging. RunAsync starts the host, runs one pass
 * of startup maintenance while capture is already running, and then waits until shutdown. On
 * Windows a background listener polls the Client's shutdown signal and stops the host.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SeldeVel.Agent.Simulators;
using SeldeVel.Agent.Telemetry;
using SeldeVel.Agent.Telemetry.Competition;
using SeldeVel.Agent.Telemetry.Providers;
using SeldeVel.Agent.Telemetry.Providers.Ac;
using SeldeVel.Agent.Telemetry.Providers.Acc;
using SeldeVel.Agent.Telemetry.Providers.Ams2;
using SeldeVel.Agent.Telemetry.Providers.F1;
using SeldeVel.Agent.Telemetry.Providers.IRacing;
using SeldeVel.Agent.Telemetry.Providers.Lmu;
using SeldeVel.Agent.Telemetry.Providers.Pista;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Simulators;

namespace SeldeVel.Agent;

/// <summary>
/// The Agent's start: a host that detects the running simulator, captures and records its telemetry,
/// serves it on the local WebSocket and uploads the session summaries. It runs until Ctrl+C/SIGTERM, or
/// on Windows until the Client sets the shutdown signal.
/// </summary>
public static class Program
{
    /// <summary>
    /// With CancellationToken.None, the process ends only through the host's own shutdown: Ctrl+C,
    /// SIGTERM or StopApplication.
    /// </summary>
    public static Task Main(string[] args) => RunAsync(args, CancellationToken.None);

    public static async Task RunAsync(string[] args, CancellationToken cancellationToken)
    {
        // Disposing the host after WaitForShutdownAsync returns disposes the singletons the
        // container created, such as the providers and the frame store.
        using var host = CreateHost(args);
        await host.StartAsync(cancellationToken);
        // This runs after StartAsync, so the orchestrator is already capturing while leftover work
        // is processed. RunStartupWorkAsync catches and logs its own exceptions, so a maintenance
        // failure never stops the host.
        await RunStartupWorkAsync(host.Services);
        await host.WaitForShutdownAsync(cancellationToken);
    }

    public static IHost CreateHost(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddSingleton<ILoggerProvider>(_ =>
            new FileLoggerProvider(new FileLoggerOptions { FilePath = LocalAppSettings.AgentLogFilePath }));

        var services = builder.Services;
        services.AddSingleton(sp => new LocalFrameStore(sp.GetRequiredService<ILogger<LocalFrameStore>>()));
        services.AddSingleton<SessionSummaryQueue>();
        services.AddSingleton<AgentApiClient>();
        services.AddSingleton<SessionSummaryDrainService>();
        services.AddSingleton<SessionRecorder>();
        services.AddSingleton<AcExtendedCaptureAdapter>();
        services.AddCompetitiveAttemptSupervision();
        // The same flag also selects the PISTA provider below, so the detector and provider
        // registrations follow one reading of it.
        if (PistaCaptureTrial.IsEnabled)
            services.AddSingleton<ISimulatorDetector, PistaControlledCaptureDetector>();
        else
            services.AddSingleton<ISimulatorDetector, SimulatorDetector>();

        // One UDP listener instance is shared by all three F1 providers.
        services.AddSingleton<F1UdpListener>(_ => new F1UdpListener());
        // Each loop iteration has its own copy of f1, so each factory lambda creates a provider
        // for its own F1 edition and not for the last one.
        foreach (var f1 in new[] { SimulatorId.F123, SimulatorId.F124, SimulatorId.F125 })
            services.AddSingleton<ISimulatorProvider>(sp => new F1Provider(
                f1, sp.GetRequiredService<F1UdpListener>(), sp.GetRequiredService<ILogger<F1Provider>>()));
        services.AddSingleton<ISimulatorProvider>(sp => new AcProvider(sp.GetRequiredService<ILogger<AcProvider>>()));
        services.AddSingleton<ISimulatorProvider>(sp => new AccProvider(sp.GetRequiredService<ILogger<AcProvider>>()));
        services.AddSingleton<ISimulatorProvider>(sp => new Ams2Provider(sp.GetRequiredService<ILogger<Ams2Provider>>()));
        services.AddSingleton<ISimulatorProvider>(sp => new LmuProvider(sp.GetRequiredService<ILogger<LmuProvider>>()));
        services.AddSingleton<ISimulatorProvider>(sp => new IRacingProvider(sp.GetRequiredService<ILogger<IRacingProvider>>()));
        // PISTA: the controlled-capture trial, else the desktop capture that requires the game's native mode.
        services.AddSingleton<ISimulatorProvider>(sp => PistaCaptureTrial.IsEnabled
            ? new PistaControlledCaptureProvider()
            : PistaControlledCaptureProvider.CreateDesktop(sp.GetRequiredService<ILogger<PistaControlledCaptureProvider>>()));

        services.AddSingleton<TelemetryOrchestrator>();
        // The hosted service resolves the registered singleton, so any service that injects
        // TelemetryOrchestrator gets the same running instance.
        services.AddHostedService(sp => sp.GetRequiredService<TelemetryOrchestrator>());
        if (OperatingSystem.IsWindows())
            services.AddHostedService<AgentShutdownListener>();

        var host = builder.Build();
        // Single throws unless exactly one FileLoggerProvider is among the registered providers.
        var fileLogger = host.Services.GetServices<ILoggerProvider>().OfType<FileLoggerProvider>().Single();
        // This needs a built container to create the logger, which is why it happens after Build
        // and not inside the provider factory.
        fileLogger.Writer.SetFailureReporter(host.Services.GetRequiredService<ILogger<FileLoggerProvider>>());
        return host;
    }

    /// <summary>Work left from earlier runs: captures a crash left open, legacy lap storage, abandoned PISTA
    /// tandas, the service's deletions and the summaries still queued for upload.</summary>
    private static async Task RunStartupWorkAsync(IServiceProvider services)
    {
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(Program));
        // The steps run in sequence, so an exception in one skips all the steps after it until the
        // next start.
        try
        {
            var store = services.GetRequiredService<LocalFrameStore>();
            await store.Lifecycle.InterruptOpenCapturesAsync();
            await store.MigrateLegacyAsync();
            await services.GetRequiredService<SessionRecorder>().RecoverPistaCheckpointsAsync();
            var drain = services.GetRequiredService<SessionSummaryDrainService>();
            await drain.SyncDeletionsAsync();
            await drain.DrainOnceAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Startup maintenance failed; capture continues.");
        }
    }
}

/// <summary>Stops the host when the Client requests it through the named shutdown event (Windows only).</summary>
internal sealed class AgentShutdownListener : BackgroundService
{
    private readonly IHostApplicationLifetime _lifetime;

    public AgentShutdownListener(IHostApplicationLifetime lifetime) => _lifetime = lifetime;

    /// <summary>
    /// Task.Delay throws OperationCanceledException when the host stops first, which ends the
    /// method without calling StopApplication.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var signal = new AgentShutdownSignal();
        signal.Reset();
        // Polls every 250 ms, so a request takes up to about a quarter second to be noticed.
        while (!signal.IsRequested)
            await Task.Delay(250, stoppingToken);
        // Stopping the application ends the host and makes WaitForShutdownAsync in RunAsync
        // return.
        _lifetime.StopApplication();
    }
}
