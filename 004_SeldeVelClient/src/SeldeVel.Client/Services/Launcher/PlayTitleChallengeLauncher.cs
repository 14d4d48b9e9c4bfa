/*
 * Adapts PlayTitleOrchestrator to IChallengeLauncher so that challenges always launch with the
 * agent ensured, and builds the coordinator that wraps this launcher.
 */
using SeldeVel.Client.Services.Challenges;
using System.IO;

namespace SeldeVel.Client.Services.Launcher;

public sealed class PlayTitleChallengeLauncher(PlayTitleOrchestrator orchestrator, string playPath) : IChallengeLauncher
{
    public Task<ChallengeLaunchTransaction> LaunchAsync(ChallengeLaunchRequest request, CancellationToken cancellationToken = default) =>
        orchestrator.PlayChallengeAsync(request, playPath, ensureAgent: true, cancellationToken);

    public static ChallengeLaunchCoordinator CreateCoordinator(PlayTitleOrchestrator orchestrator, string playPath)
    {
        // Profile configuration is read from Documents\Assetto Corsa\cfg, while the preparer and
        // the CSP provisioner both work in the folder that contains playPath.
        var games = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Assetto Corsa");
        return new ChallengeLaunchCoordinator(
            new ProfileLaunchConfigurationPreparer(Path.Combine(games, "cfg"), Path.GetDirectoryName(playPath)),
            new CspProvisionedChallengeLauncher(new PlayTitleChallengeLauncher(orchestrator, playPath), new CspIntegrationProvisioner(), Path.GetDirectoryName(playPath)!));
    }
}
