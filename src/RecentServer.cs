/*
 * Pairs a joined server with its join time and derives display strings that JSON serialization
 * skips, so only the server and timestamp are stored.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace Blackout.Launcher;

/// <summary>
/// A server the player has joined before, tracked for the recent
/// quick-connect dropdown.
/// </summary>
public sealed record RecentServer(ServerInfo Server, DateTimeOffset LastJoined)
{
    [JsonIgnore] public string DisplayOption => $"{Server.Name} ({Server.Address.Key})";

    [JsonIgnore]
    public string LastJoinedLabel
    {
        get
        {
            TimeSpan age = DateTimeOffset.UtcNow - LastJoined;
            // Counts are truncated, so 90 minutes reads 1h ago; a future join time reads Just now,
            // and a week or older shows the local month and day.
            return age.TotalMinutes switch
            {
                < 1 => "Just now",
                < 60 => $"{(int)age.TotalMinutes}m ago",
                < 60 * 24 => $"{(int)age.TotalHours}h ago",
                < 60 * 24 * 7 => $"{(int)age.TotalDays}d ago",
                _ => LastJoined.ToLocalTime().ToString("MMM d", CultureInfo.InvariantCulture),
            };
        }
    }
}
