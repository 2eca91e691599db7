namespace Blackout.Launcher.Services;

/// <summary>
/// Runs the launcher's Steam work on a worker thread, one call at a time: each call opens its
/// own Steam session and closes it when done.
/// </summary>
internal sealed class SteamClient
{
    /// <summary>
    /// Shared by every client, because opening a session changes the process's working folder.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly SteamInstallation? _installation;

    /// <summary>Without an installation, Steam and DayZ are found again at each call.</summary>
    public SteamClient(SteamInstallation? installation = null) => _installation = installation;

    /// <summary>Checks the required DLC, then gives each mod's Workshop state in order.</summary>
    public Task<WorkshopItem[]> InspectAsync(WorkshopMod[] mods, DayzDlc[] dlc, CancellationToken cancellationToken) =>
        RunAsync(native =>
        {
            JoinPreflight.RequireInstalledDlc(dlc, native.IsDlcInstalled);
            return mods.Select(native.OpenWorkshop().Status).ToArray();
        }, cancellationToken);

    public Task<WorkshopItem[]> DownloadAsync(WorkshopMod[] mods, IProgress<WorkshopItem[]> progress, CancellationToken cancellationToken) =>
        RunAsync(native => native.OpenWorkshop().Install(mods, progress, cancellationToken), cancellationToken);

    public Task<bool> UnsubscribeAsync(ulong id, CancellationToken cancellationToken) =>
        RunAsync(native => native.OpenWorkshop().Unsubscribe(id, cancellationToken), cancellationToken);

    public Task<SteamNative.DiscoveryResult> DiscoverServersAsync(IProgress<ServerInfo[]> progress, CancellationToken cancellationToken) =>
        RunAsync(native => native.DiscoverServers(progress, cancellationToken), cancellationToken);

    private async Task<T> RunAsync<T>(Func<SteamNative, T> work, CancellationToken cancellationToken)
    {
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                using var native = new SteamNative(_installation ?? SteamInstallation.Find());
                return work(native);
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }
}
