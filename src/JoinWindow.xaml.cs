/*
 * Runs the join flow for one DayZ server in a dialog. On load it checks Steam and the game,
 * queries the server, reads its mod and DLC requirements, and asks the Steam client which Workshop
 * items are ready. If all are ready and no password is needed it launches at once; otherwise it
 * shows the items, a download estimate and a password field, and the action button downloads,
 * re-queries the server, re-inspects and launches. _stage names the current step so ShowError can
 * put it into support details, and closing cancels _lifetime while _closed silences the resulting
 * cancellations and late progress reports.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Blackout.Launcher.Services;

namespace Blackout.Launcher;

public partial class JoinWindow : Window
{
    /// <summary>
    /// The requested address; ShowError falls back to it when no server reply has been read yet.
    /// </summary>
    readonly ServerAddress _address;
    /// <summary>
    /// When true, ReadServerAsync tries several query ports instead of only the given one.
    /// </summary>
    readonly bool _inferQuery;
    readonly SteamClient _steam;
    /// <summary>
    /// Receives the freshly queried server info, and only after its game port has been checked
    /// against the request.
    /// </summary>
    readonly Action<ServerInfo> _updateServer;
    readonly LauncherSettings? _settings;
    /// <summary>
    /// Set only by the preview constructor, so WindowLoaded skips all Steam and network work.
    /// </summary>
    readonly bool _preview;
    /// <summary>
    /// Cancelled in WindowClosed; every awaited step takes its token, so closing stops the pending
    /// work.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Null until the first query succeeds; Action_Click ignores clicks while it is null, and
    /// Launch assumes it is set.
    /// </summary>
    ServerInfo? _server;
    /// <summary>
    /// Requirements read on load; Action_Click compares a fresh query against these before
    /// launching.
    /// </summary>
    WorkshopMod[] _mods = [];
    DayzDlc[] _dlc = [];
    WorkshopItem[] _items = [];
    /// <summary>
    /// Set by ShowError; once set, download progress reports stop touching the UI and the copy
    /// button has text to copy.
    /// </summary>
    string? _supportDetails;
    bool _closed;
    string _stage = "Steam and DayZ setup";
    internal ServerInfo? JoinedServer => _server;

    internal JoinWindow(ServerAddress address, string name, bool inferQuery, SteamClient steam,
        Action<ServerInfo> updateServer, LauncherSettings? settings = null)
    {
        _address = address;
        _inferQuery = inferQuery;
        _steam = steam;
        _updateServer = updateServer;
        _settings = settings;
        InitializeComponent();
        ServerName.Text = name;
    }

    /// <summary>
    /// Builds a static preview from the given items without contacting Steam or the server.
    /// </summary>
    private JoinWindow(string serverName, string message, IReadOnlyList<WorkshopItem> items, bool passwordRequired)
    {
        _address = new("203.0.113.10", 11500, 11501);
        _steam = new();
        _updateServer = _ => { };
        _preview = true;
        InitializeComponent();
        ServerName.Text = serverName;
        Message.Text = message;
        Progress.IsIndeterminate = false;
        // Math.Max keeps the maximum at least 1, so an empty item list does not give the progress
        // bar a zero range.
        Progress.Maximum = Math.Max(1, items.Count);
        Progress.Value = items.Count(item => item.Ready);
        PasswordPanel.Visibility = passwordRequired ? Visibility.Visible : Visibility.Collapsed;
        ShowItems(items);
        Action.Content = items.All(item => item.Ready) ? "JOIN SERVER" : "DOWNLOAD AND JOIN";
        Action.Visibility = Visibility.Visible;
        SteamDownloads.Visibility = items.Any(item => !item.Ready) ? Visibility.Visible : Visibility.Collapsed;
    }

    internal static JoinWindow CreatePreview(string serverName, string message, IReadOnlyList<WorkshopItem> items,
        bool passwordRequired = false) => new(serverName, message, items, passwordRequired);

    /// <summary>
    /// Exceptions thrown in this async void handler are caught here; IsJoinError decides which ones
    /// become an on-screen error.
    /// </summary>
    private async void WindowLoaded(object sender, RoutedEventArgs args)
    {
        if (_preview) return;
        try
        {
            var token = _lifetime.Token;
            // The game must be closed, Steam located and running before any network query is made.
            SteamInstallation.RequireGameClosed();
            var installation = SteamInstallation.Find();
            if (!SteamInstallation.IsSteamRunning())
                throw new InvalidOperationException("Open Steam and sign in before joining a DayZ server.");
            _stage = "Server query";
            _server = await ReadServerAsync(token);
            // A reply from the query port must describe the same game port the user asked for, or
            // the join would target another server.
            if (_server.Address.GamePort != _address.GamePort)
                throw new InvalidDataException($"That query port reported a different game port ({_server.Address.GamePort}). Refresh or check the direct-connect address.");
            // Re-checked after each await because the window may have closed while it was pending.
            token.ThrowIfCancellationRequested();
            ServerName.Text = _server.Name;
            _updateServer(_server);
            _stage = "Server requirements";
            var requirements = await DayzQuery.ReadRequirementsAsync(_server, token);
            _mods = requirements.Mods;
            _dlc = JoinPreflight.RequiredDlc(_server, requirements.DlcMask);
            // A required mod with Id 0 cannot be fetched from the Workshop, so the join stops
            // here.
            if (_mods.FirstOrDefault(mod => mod.Id == 0) is { } missingId)
                throw new InvalidOperationException($"The server requires {missingId.Name}, which has no Steam Workshop ID. Ask the server owner how to install it.");
            _stage = "Steam DLC and Workshop checks";
            _items = await _steam.InspectAsync(_mods, _dlc, token);
            token.ThrowIfCancellationRequested();
            var missing = _items.Count(item => !item.Ready);
            // Nothing to download and no password: launch immediately with an empty password.
            if (missing == 0 && !_server.Password)
            {
                Launch("");
                return;
            }
            if (missing > 0)
            {
                _stage = "Workshop and disk space estimate";
                Message.Text = "Estimating the Workshop downloads…";
                // The estimate is fetched only when at least one item is not ready.
                ShowEstimate(await JoinPreflight.EstimateAsync(_items, installation, token));
                token.ThrowIfCancellationRequested();
            }
            Progress.Visibility = Visibility.Collapsed;
            ShowItems(_items);
            PasswordPanel.Visibility = _server.Password ? Visibility.Visible : Visibility.Collapsed;
            Action.Content = missing == 0 ? "JOIN SERVER" : "DOWNLOAD AND JOIN";
            Action.Visibility = Visibility.Visible;
            Message.Text = missing == 0
                ? "Enter the server password to join."
                : $"Steam needs to download or update {missing} of {_items.Length} required Workshop {(_items.Length == 1 ? "mod" : "mods")}. DayZ will launch when they’re ready.";
            if (_server.Password) Password.Focus();
            else Action.Focus();
        }
        catch (OperationCanceledException) when (_closed) { }
        catch (Exception error) when (IsJoinError(error))
        {
            ShowError(error);
        }
    }

    /// <summary>
    /// Without inference only the given query port is used. With it, candidates start with that
    /// port, add 27016 when the game port is 2302, then the game port itself, skipping duplicates;
    /// e.g. query 2303 and game 2302 gives 2303, 27016, 2302. The first reply reporting the
    /// requested game port wins.
    /// </summary>
    private async Task<ServerInfo> ReadServerAsync(CancellationToken token)
    {
        if (!_inferQuery) return await DayzQuery.ReadInfoAsync(_address, token);
        var candidates = new List<int> { _address.QueryPort };
        if (_address.GamePort == 2302 && !candidates.Contains(27016)) candidates.Add(27016);
        if (!candidates.Contains(_address.GamePort)) candidates.Add(_address.GamePort);
        Exception? last = null;
        foreach (var port in candidates)
        {
            try
            {
                var info = await DayzQuery.ReadInfoAsync(_address with { QueryPort = port }, token);
                if (info.Address.GamePort != _address.GamePort)
                    throw new InvalidDataException("The inferred query port belongs to another server.");
                return info;
            }
            catch (Exception error) when (error is TimeoutException or IOException or InvalidDataException)
            {
                last = error;
            }
        }
        throw last ?? new TimeoutException($"No Steam query response from {_address.Host}:{_address.QueryPort}.");
    }

    private async void Action_Click(object sender, RoutedEventArgs args)
    {
        // Copied to a local so the checks and the final comparison use one snapshot.
        var server = _server;
        if (server == null) return;
        var password = Password.Password;
        if (server.Password && string.IsNullOrWhiteSpace(password))
        {
            Message.Text = "Enter the server password to continue.";
            Password.Focus();
            return;
        }
        // Disabled to block a second click while the join runs; ShowError hides the button on
        // failure.
        Action.IsEnabled = false;
        Password.IsEnabled = false;
        try
        {
            var token = _lifetime.Token;
            _stage = "Steam and DayZ setup";
            SteamInstallation.RequireGameClosed();
            if (_items.Any(item => !item.Ready))
            {
                _stage = "Steam Workshop download";
                DownloadEstimate.Visibility = Visibility.Collapsed;
                SteamDownloads.Visibility = Visibility.Visible;
                Progress.Visibility = Visibility.Visible;
                Progress.IsIndeterminate = false;
                Progress.Maximum = _items.Length;
                // Progress<T> created here posts its callbacks to the UI thread; reports arriving
                // after close or after an error are dropped.
                var reporter = new Progress<WorkshopItem[]>(status =>
                {
                    if (_closed || _supportDetails != null) return;
                    ShowItems(status);
                    Progress.Value = status.Count(item => item.Ready);
                    Message.Text = $"{Progress.Value:0} of {status.Length} Workshop mods ready. Steam is handling the downloads.";
                });
                _items = await _steam.DownloadAsync(_mods, reporter, token);
            }
            token.ThrowIfCancellationRequested();
            _stage = "Checking current server requirements";
            Message.Text = "Verifying the server and starting DayZ…";
            // The server is queried again because its requirements may have changed during the
            // download.
            var final = await DayzQuery.ReadInfoAsync(server.Address, token);
            var requirements = await DayzQuery.ReadRequirementsAsync(final, token);
            // Mod IDs must match in the same order and the required DLC must match exactly; any
            // difference aborts the launch.
            if (final.Address.GamePort != server.Address.GamePort
                || final.Password != server.Password
                || !requirements.Mods.Select(mod => mod.Id).SequenceEqual(_mods.Select(mod => mod.Id))
                || !JoinPreflight.RequiredDlc(final, requirements.DlcMask).AsSpan().SequenceEqual(_dlc))
                throw new InvalidOperationException("The server’s connection, DLC, or mod requirements changed. Close this window and join again.");
            _stage = "Rechecking Steam DLC and Workshop";
            // Items are inspected again so a mod that Steam is still updating blocks the launch.
            _items = await _steam.InspectAsync(_mods, _dlc, token);
            token.ThrowIfCancellationRequested();
            if (_items.Any(item => !item.Ready))
                throw new InvalidOperationException("One or more Workshop mods are still updating in Steam. Close this window and try joining again.");
            Launch(password);
        }
        catch (OperationCanceledException) when (_closed) { }
        catch (Exception error) when (IsJoinError(error))
        {
            ShowError(error);
        }
    }

    /// <summary>
    /// Steam and the game are re-checked because time may have passed since loading. Disposing the
    /// Process only releases its handle; setting DialogResult closes a dialog opened with
    /// ShowDialog, and the caller can read JoinedServer.
    /// </summary>
    private void Launch(string password)
    {
        _stage = "Starting DayZ through BattlEye";
        SteamInstallation.RequireGameClosed();
        if (!SteamInstallation.IsSteamRunning())
            throw new InvalidOperationException("Steam closed while preparing the join. Open it and try joining again.");
        using var process = Process.Start(SteamInstallation.Find()
            .BuildLaunch(_server!.Address, _items, password, _settings))
            ?? throw new InvalidOperationException("Windows could not start DayZ through BattlEye.");
        DialogResult = true;
    }

    /// <summary>
    /// Row status for a pending item with a known size: Downloaded 52428800 of Total 104857600
    /// gives "50% · 50.0 MB". Clamp keeps the percentage within 0 to 100, and a Total of 0 shows
    /// WAITING FOR STEAM.
    /// </summary>
    private void ShowItems(IReadOnlyList<WorkshopItem> items)
    {
        WorkshopPanel.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var ready = items.Count(item => item.Ready);
        WorkshopSummary.Text = $"{ready} / {items.Count} READY";
        WorkshopList.ItemsSource = items.Select(item => new WorkshopRow(item.Mod.Name,
            item.Ready ? "READY" : item.Total > 0
                ? $"{Math.Clamp(item.Downloaded * 100.0 / item.Total, 0, 100):0}% · {item.Downloaded / 1_048_576.0:N1} MB"
                : "WAITING FOR STEAM", item.Ready)).ToArray();
    }

    private void ShowEstimate(WorkshopEstimate estimate)
    {
        // Three cases: no sizes known, all pending sizes known, or only some known, where the
        // total is flagged as possibly larger.
        var eta = estimate.KnownItems == 0
            ? "Steam’s download size estimate is unavailable."
            : estimate.KnownItems == estimate.PendingItems
                ? $"Estimated Workshop download {InstalledWorkshopMod.FormatBytes(estimate.Bytes)}."
                : $"Estimated {InstalledWorkshopMod.FormatBytes(estimate.Bytes)} for {estimate.KnownItems} of {estimate.PendingItems} pending mods. The total may be larger.";
        var freeSpace = estimate.FreeBytes is { } free
            ? InstalledWorkshopMod.FormatBytes(free) + " free on the Workshop drive."
            : "Free space on the Workshop drive is unavailable.";
        DownloadEstimate.Text = eta + " " + freeSpace;
        // Overflow is reported in text and by switching to the "Fair" brush.
        if (estimate.ExceedsFreeSpace)
        {
            DownloadEstimate.Text += " The estimate exceeds available space.";
            DownloadEstimate.Foreground = (Brush)FindResource("Fair");
        }
        DownloadEstimate.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Does nothing after close. Otherwise it records support details using the server's reported
    /// address when available and restyles the message area, leaving only copy and close.
    /// </summary>
    private void ShowError(Exception error)
    {
        if (_closed) return;
        _supportDetails = JoinPreflight.SupportDetails(_server?.Address ?? _address, _server, _stage,
            error, _dlc, _mods);
        Message.Text = error.Message;
        Message.Foreground = (Brush)FindResource("SignalLight");
        MessageBoxBorder.Background = (Brush)FindResource("SignalWash");
        MessageBoxBorder.BorderBrush = (Brush)FindResource("SignalBorder");
        MessageBoxBorder.BorderThickness = new(1);
        MessageBoxBorder.Padding = new(12, 9, 12, 9);
        Action.Visibility = Visibility.Collapsed;
        Progress.Visibility = Visibility.Collapsed;
        SteamDownloads.Visibility = Visibility.Collapsed;
        CopySupportButton.Visibility = Visibility.Visible;
        CancelButton.Content = "CLOSE";
        CancelButton.Focus();
    }

    private void CopySupport_Click(object sender, RoutedEventArgs args)
    {
        if (_supportDetails is not { } details) return;
        try
        {
            // Clipboard failures surface as ExternalException and are reported in the status text
            // instead.
            Clipboard.SetText(details);
            SupportStatus.Text = "Support details copied.";
        }
        catch (ExternalException)
        {
            SupportStatus.Text = "Couldn’t access the clipboard. Try again.";
        }
        SupportStatus.Visibility = Visibility.Visible;
    }

    private void Steam_Click(object sender, RoutedEventArgs args)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("steam://open/downloads") { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            Message.Text = "Open the Downloads page in Steam to check the queue.";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs args) => Close();

    private void WindowClosed(object? sender, EventArgs args)
    {
        // _closed is set before cancelling, so the catch filters in the handlers already see it
        // when the cancellation arrives.
        _closed = true;
        Password.Clear();
        _lifetime.Cancel();
    }

    /// <summary>
    /// Only these exception types are shown as join errors; others are not handled by the catch
    /// blocks above.
    /// </summary>
    internal static bool IsJoinError(Exception error) => error is TimeoutException or IOException or InvalidDataException
        or InvalidOperationException or DllNotFoundException or BadImageFormatException or UnauthorizedAccessException
        or Win32Exception;

    /// <summary>
    /// The two brushes are looked up once from application resources and frozen when possible, so
    /// every row can share them read-only.
    /// </summary>
    public sealed record WorkshopRow(string Name, string Status, bool Ready)
    {
        static readonly Brush ReadyBrush = Resource("Good");
        static readonly Brush PendingBrush = Resource("Muted");
        static Brush Resource(string key)
        {
            var brush = (Brush)Application.Current.FindResource(key);
            if (!brush.IsFrozen && brush.CanFreeze) brush.Freeze();
            return brush;
        }
        public Brush StatusColor => Ready ? ReadyBrush : PendingBrush;
    }
}
