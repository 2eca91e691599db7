/*
 * Dialog that collects a server address as a host, a game port and an optional Steam query port,
 * with an optional list of recent servers that fills the fields when one is picked. Connect
 * validates the input, sets Address and InferredQueryPort, and closes with DialogResult true;
 * Close sets it to false. A caller should read Address only after the dialog reports true.
 */
using System.Collections.Generic;
using System.Globalization;
using Blackout.Launcher.Services;
using Blackout.Launcher.Theme;
using System.Windows;
using System.Windows.Controls;

namespace Blackout.Launcher;

/// <summary>Type a server address directly (play a friend's server before it is listed publicly).</summary>
public partial class DirectConnectWindow : Window
{
    /// <summary>The address the player entered.</summary>
    public ServerAddress Address { get; private set; }

    /// <summary>True when the Steam query port was left empty and derived from the game port as +1.</summary>
    public bool InferredQueryPort { get; private set; }

    public DirectConnectWindow(IReadOnlyList<RecentServer> recent = null)
    {
        InitializeComponent();
        // A null or empty list leaves the recent picker untouched, so it appears only when there
        // is something to pick.
        if (recent is { Count: > 0 })
        {
            RecentPanel.Visibility = Visibility.Visible;
            RecentCombo.ItemsSource = recent;
        }
    }

    private void Recent_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        if (RecentCombo.SelectedItem is not RecentServer recent) return;
        Host.Text = recent.Server.Address.Host;
        GamePort.Text = recent.Server.Address.GamePort.ToString(CultureInfo.InvariantCulture);
        QueryPort.Text = recent.Server.Address.QueryPort.ToString(CultureInfo.InvariantCulture);
        // Clears any earlier validation error, since the fields now hold a stored address.
        ErrorBanner.Visibility = Visibility.Collapsed;
    }

    private void Connect_Click(object sender, RoutedEventArgs args)
    {
        // A pasted host:port is accepted; its port replaces the game port field.
        var host = Host.Text.Trim();
        var gamePort = GamePort.Text.Trim();
        var colon = host.IndexOf(':');
        if (colon >= 0)
        {
            gamePort = host[(colon + 1)..].Trim();
            host = host[..colon].Trim();
        }
        if (!ServerAddress.IsDottedQuad(host) || !TryPort(gamePort, out var parsedGame))
        {
            ShowError("Enter a full IPv4 address, such as 203.0.113.10, and a game port.");
            return;
        }
        var queryText = QueryPort.Text.Trim();
        InferredQueryPort = queryText.Length == 0;
        // Default query port is game port + 1, for example 2302 gives 2303, and 65535 stays 65535;
        // a typed query port overwrites this value.
        var derived = System.Math.Min(parsedGame + 1, 65535);
        if (!InferredQueryPort && !TryPort(queryText, out derived))
        {
            ShowError("Enter a valid Steam query port or leave it empty.");
            return;
        }
        Address = new ServerAddress(host, parsedGame, derived);
        DialogResult = true;
    }

    private void ShowError(string problem)
    {
        Error.Text = problem;
        ErrorBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so " 2302" or "+2302" fail, and the
    /// range check rejects "0" and "70000".
    /// </summary>
    private static bool TryPort(string value, out int number)
        => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number is > 0 and <= 65535;

    private void Close_Click(object sender, RoutedEventArgs args) => DialogResult = false;
}
