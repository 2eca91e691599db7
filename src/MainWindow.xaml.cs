using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Blackout.Launcher.Services;

namespace Blackout.Launcher;

/// <summary>
/// The launcher's start: the server browser with favourites and recent servers, the installed
/// Workshop mods and the launch settings.
/// </summary>
public partial class MainWindow : Window
{
    readonly LauncherStorage _storage = new();
    readonly SteamClient _steam = new();
    readonly DiscordPresence _discord = new();
    readonly CancellationTokenSource _lifetime = new();
    readonly DispatcherTimer _gameWatch = new() { Interval = TimeSpan.FromSeconds(5) };
    LauncherSettings _settings;
    Dictionary<string, ServerInfo> _servers;
    List<ServerInfo> _favorites;
    List<RecentServer> _history;

    public MainWindow()
    {
        InitializeComponent();
        _settings = _storage.LoadSettings();
        _favorites = _storage.LoadFavorites().ToList();
        _history = _storage.LoadHistory().ToList();
        // A missing catalog starts an empty browser; servers are keyed by host and game port only.
        _servers = (_storage.LoadCatalog()?.Servers ?? []).ToDictionary(server => server.Address.Key);
        // The saved size is applied only when both width and height were stored.
        if (_settings.WindowWidth is { } width && _settings.WindowHeight is { } height) (Width, Height) = (width, height);
        if (_settings.WindowLeft is { } left && _settings.WindowTop is { } top)
        {
            // The placement is set to Manual so the saved Left and Top are used instead of a
            // startup position.
            WindowStartupLocation = WindowStartupLocation.Manual;
            (Left, Top) = (left, top);
        }
        // Maximizing comes after the size is applied, so restoring the window returns to the saved
        // normal bounds.
        if (_settings.WindowMaximized) WindowState = WindowState.Maximized;
        // The game is watched until presence says it has gone.
        _gameWatch.Tick += (_, _) =>
        {
            // Watching stops as soon as ObserveGame reports that there is nothing left to follow.
            if (!_discord.ObserveGame(SteamInstallation.GameState())) _gameWatch.Stop();
        };
        ShowSettings();
        _discord.Configure(_settings.DiscordRichPresence, _settings.DiscordAppId);
        _discord.UpdateBrowsing(_servers.Count);
        // Choosing the first list shows it.
        ListChoice.SelectedIndex = 0;
        Status.Text = _servers.Count > 0 ? $"{_servers.Count:N0} servers from the last visit. Refreshing…" : "Loading servers from Steam…";
    }

    private async void WindowLoaded(object sender, RoutedEventArgs args)
    {
        // Mods load first, then servers; each refresh reports its own errors in its own status
        // line.
        await RefreshModsAsync();
        await RefreshServersAsync();
    }

    /// <summary>
    /// Steam's list fills the browser as it reports; the finished list replaces the cached one
    /// and is saved as the new catalog.
    /// </summary>
    private async Task RefreshServersAsync()
    {
        // The token is taken once, so closing the window stops both the progress callbacks and the
        // catalog save.
        var token = _lifetime.Token;
        try
        {
            Status.Text = "Loading servers from Steam…";
            var progress = new Progress<ServerInfo[]>(batch =>
            {
                // Progress callbacks are posted to the UI thread and can arrive after closing;
                // those are dropped.
                if (token.IsCancellationRequested) return;
                // Batches merge into the cached list by key, and a later report for the same
                // address replaces the earlier one.
                foreach (var server in batch) _servers[server.Address.Key] = server;
                ShowServers();
                Status.Text = $"{_servers.Count:N0} servers…";
            });
            var result = await _steam.DiscoverServersAsync(progress, token);
            // An empty result keeps the merged and cached servers rather than clearing the
            // browser.
            if (result.Servers.Length > 0) _servers = result.Servers.ToDictionary(server => server.Address.Key);
            ShowServers();
            Status.Text = $"{_servers.Count:N0} servers" + (result.Completed ? "." : ". Steam did not finish the list; refresh to try again.");
            _discord.UpdateBrowsing(_servers.Count);
            // The list is copied on the UI thread because _servers is only changed there, and the
            // save runs on another thread.
            var servers = _servers.Values.ToArray();
            await Task.Run(() => _storage.SaveCatalog(servers, DateTimeOffset.UtcNow, token), token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) when (JoinWindow.IsJoinError(error))
        {
            // Only errors accepted by IsJoinError are shown here; any other exception is not
            // caught.
            Status.Text = error.Message;
        }
    }

    private void ShowServers()
    {
        // Index 0 lists every server by player count, 1 lists favourites and 2 lists recent joins.
        var rows = ListChoice.SelectedIndex switch
        {
            1 => _favorites.Select(server => new ServerRow(server, "")),
            2 => _history.Select(entry => new ServerRow(entry.Server, entry.LastJoinedLabel)),
            _ => _servers.Values.OrderByDescending(server => server.Players).Select(server => new ServerRow(server, "")),
        };
        // Materialized so the grid keeps a snapshot instead of a query over lists that get
        // replaced.
        Servers.ItemsSource = rows.ToArray();
    }

    /// <summary>A join's fresh details take the old ones' place in every list.</summary>
    private void UpdateServer(ServerInfo server)
    {
        var key = server.Address.Key;
        // Only servers already in the catalog are refreshed; a join never adds a new one.
        if (_servers.ContainsKey(key)) _servers[key] = server;
        _favorites = _favorites.Select(favorite => favorite.Address.Key == key ? server : favorite).ToList();
        _history = _history.Select(entry => entry.Server.Address.Key == key ? entry with { Server = server } : entry).ToList();
        ShowServers();
    }

    private void Join(ServerAddress address, string name, bool inferQuery)
    {
        var join = new JoinWindow(address, name, inferQuery, _steam, UpdateServer, _settings) { Owner = this };
        if (join.ShowDialog() != true || join.JoinedServer is not { } joined) return;
        // The new join is prepended, so DistinctBy keeps the newest entry per address before the
        // list is capped.
        _history = _history.Prepend(new RecentServer(joined, DateTimeOffset.UtcNow))
            .DistinctBy(entry => entry.Server.Address.Key)
            .Take(LauncherStorage.MaxHistoryEntries)
            .ToList();
        _storage.SaveHistory(_history);
        ShowServers();
        _discord.TrackGameLaunch(joined);
        // Started after presence tracks the launch, so the first tick already sees the tracked
        // game.
        _gameWatch.Start();
    }

    private void Join_Click(object sender, RoutedEventArgs args)
    {
        if (Servers.SelectedItem is ServerRow row) Join(row.Server.Address, row.Server.Name, inferQuery: false);
    }

    private void DirectConnect_Click(object sender, RoutedEventArgs args)
    {
        var dialog = new DirectConnectWindow(_history) { Owner = this };
        // A direct connection has no server name yet, so the address key stands in as the name.
        if (dialog.ShowDialog() == true) Join(dialog.Address, dialog.Address.Key, dialog.InferredQueryPort);
    }

    private void Favorite_Click(object sender, RoutedEventArgs args)
    {
        if (Servers.SelectedItem is not ServerRow row) return;
        var key = row.Server.Address.Key;
        // This toggles the favourite: if nothing was removed, the server was not a favourite and
        // is added.
        if (_favorites.RemoveAll(favorite => favorite.Address.Key == key) == 0) _favorites.Add(row.Server);
        _storage.SaveFavorites(_favorites);
        ShowServers();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs args) => await RefreshServersAsync();

    private void ListChoice_SelectionChanged(object sender, RoutedEventArgs args) => ShowServers();

    private async Task RefreshModsAsync()
    {
        try
        {
            // Finding Steam and walking every Workshop folder runs off the UI thread.
            var mods = await Task.Run(() => SteamInstallation.Find().InstalledMods());
            Mods.ItemsSource = mods;
            ModStatus.Text = $"{mods.Length} installed Workshop {(mods.Length == 1 ? "mod" : "mods")}.";
        }
        catch (Exception error) when (JoinWindow.IsJoinError(error))
        {
            ModStatus.Text = error.Message;
        }
    }

    private async void RefreshMods_Click(object sender, RoutedEventArgs args) => await RefreshModsAsync();

    private async void Unsubscribe_Click(object sender, RoutedEventArgs args)
    {
        if (Mods.SelectedItem is not InstalledWorkshopMod mod) return;
        var token = _lifetime.Token;
        try
        {
            var unsubscribed = await _steam.UnsubscribeAsync(mod.Id, token);
            await RefreshModsAsync();
            // This message is set after the refresh, because RefreshModsAsync overwrites
            // ModStatus.
            ModStatus.Text = unsubscribed
                ? $"Unsubscribed from {mod.Name}. Steam removes it when it next cleans up."
                : $"{mod.Name} is not subscribed in Steam.";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) when (JoinWindow.IsJoinError(error))
        {
            ModStatus.Text = error.Message;
        }
    }

    private void ShowSettings()
    {
        PlayerName.Text = _settings.PlayerName;
        Windowed.IsChecked = _settings.Windowed;
        NoBorder.IsChecked = _settings.NoBorder;
        NoSplash.IsChecked = _settings.NoSplash;
        SkipIntro.IsChecked = _settings.SkipIntro;
        DoLogs.IsChecked = _settings.DoLogs;
        NoPause.IsChecked = _settings.NoPause;
        ExtraArgs.Text = _settings.ExtraArgs;
        DiscordRichPresence.IsChecked = _settings.DiscordRichPresence;
        DiscordAppId.Text = _settings.DiscordAppId;
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs args)
    {
        // Normalized trims and caps the values before they are saved.
        _settings = (_settings with
        {
            PlayerName = PlayerName.Text,
            Windowed = Windowed.IsChecked == true,
            NoBorder = NoBorder.IsChecked == true,
            NoSplash = NoSplash.IsChecked == true,
            SkipIntro = SkipIntro.IsChecked == true,
            DoLogs = DoLogs.IsChecked == true,
            NoPause = NoPause.IsChecked == true,
            ExtraArgs = ExtraArgs.Text,
            DiscordRichPresence = DiscordRichPresence.IsChecked == true,
            DiscordAppId = DiscordAppId.Text,
        }).Normalized();
        _storage.SaveSettings(_settings);
        _discord.Configure(_settings.DiscordRichPresence, _settings.DiscordAppId);
        // The normalized values are shown again, so the fields match what was stored.
        ShowSettings();
        SettingsStatus.Text = "Settings saved. They apply to your next join.";
    }

    /// <summary>
    /// The normal size and place are kept even while maximized, so the window comes back there.
    /// </summary>
    private void WindowClosing(object? sender, CancelEventArgs args)
    {
        // Cancelling first stops any pending progress callback and catalog save before the window
        // state is written.
        _lifetime.Cancel();
        _gameWatch.Stop();
        // RestoreBounds holds the normal bounds even while maximized; it is empty if the window
        // never showed.
        var bounds = RestoreBounds;
        if (!bounds.IsEmpty)
        {
            _settings = _settings with
            {
                WindowWidth = bounds.Width,
                WindowHeight = bounds.Height,
                WindowLeft = bounds.Left,
                WindowTop = bounds.Top,
                WindowMaximized = WindowState == WindowState.Maximized,
            };
            _storage.SaveSettings(_settings);
        }
        // Disposed last, after the settings save.
        _discord.Dispose();
    }

    public sealed record ServerRow(ServerInfo Server, string LastJoined)
    {
        public string Players => $"{Server.Players} / {Server.MaxPlayers}";
    }
}
