using SeldeVel.Agent.Telemetry.Providers.Ac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>Registers the competitive-attempt supervisor and the AC capture/outcome seams it reads.</summary>
public static class CompetitiveAttemptSupervision
{
    /// <summary>
    /// TryAdd lets earlier registrations of the seams, options and dependencies take precedence.
    /// </summary>
    public static IServiceCollection AddCompetitiveAttemptSupervision(this IServiceCollection services)
    {
        // The AC capture adapter supplies the capture seam; SessionRecorder supplies the closed-lap outcome seam.
        // Both are resolved from DI — only the interface seams are bound here.
        services.TryAddSingleton<ICompetitionCaptureSource>(sp => sp.GetRequiredService<AcExtendedCaptureAdapter>());
        services.TryAddSingleton<IClosedLapSource>(sp => sp.GetRequiredService<SessionRecorder>());
        services.TryAddSingleton(_ => CompetitiveAttemptSupervisor.DefaultOptions());
        services.TryAddSingleton(_ => CompetitiveAttemptSupervisor.DefaultDependencies());
        services.AddSingleton<CompetitiveAttemptSupervisor>();
        // The hosted service is resolved from the singleton, so the host and any OnFrame caller
        // share one instance.
        services.AddHostedService(sp => sp.GetRequiredService<CompetitiveAttemptSupervisor>());
        return services;
    }
}
