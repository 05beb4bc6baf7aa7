/*
 * Runs the self-updater as a background hosted service, configured with the manifest address and
 * current version from configuration and the folder two levels above the app. StartAsync launches
 * ExecuteAsync without awaiting it, and StopAsync cancels it and waits for it.
 */
using System.Globalization;
using Cloud.Dralenex.Shared.Web.Services;

namespace WorldTreasureHunt.Server.Services;

class UpdaterService : SelfHostedUpdaterServiceBase, IHostedService
{
    /// <summary>
    /// Invariant culture makes a version such as "1.5" parse the same on any server locale.
    /// </summary>
    public UpdaterService(IConfiguration configuration) 
        : base(configuration["UpdaterManifestUri"],
            decimal.Parse(configuration["Version"], CultureInfo.InvariantCulture),
            "./Updates",
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..")),
            "WorldTreasureHunt.Server")
    { }

    private CancellationTokenSource? _stoppingCts;
    private Task? _executingTask;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Linked so that either the host's token or StopAsync can cancel the job.
        _stoppingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _executingTask = ExecuteAsync(_stoppingCts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_executingTask == null)
            return;

        try
        {
            _stoppingCts!.Cancel();
        }
        finally
        {
            // The infinite delay ends only when the host's stop token is cancelled, so this waits
            // for the job until the host stops waiting.
            await Task.WhenAny(_executingTask, Task.Delay(Timeout.Infinite, cancellationToken));
        }
    }

    protected override Task ReconfigureAndRestartAsync(string unzipPath, string version, CancellationToken cancellationToken)
    {
        // Hands the base the "server" subfolder of the unzipped package.
        return base.ReconfigureAndRestartAsync(Path.Combine(unzipPath, "server"), version, cancellationToken);
    }
}
