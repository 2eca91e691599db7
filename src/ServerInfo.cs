using System.Text.Json.Serialization;
using Blackout.Launcher.Services;

namespace Blackout.Launcher;

/// <summary>
/// What a server reported about itself, from Steam's list or a direct query. Tags are the
/// server's comma-separated keywords.
/// </summary>
public sealed record ServerInfo(
    ServerAddress Address,
    string Name,
    string Map,
    int Players,
    int MaxPlayers,
    int? Ping,
    string Version,
    string Tags,
    bool Password,
    bool Responded)
{
    /// <summary>True for an entry read back from the saved catalog rather than from Steam.</summary>
    public bool IsCached { get; init; }

    /// <summary>Text cleaned of control characters and trimmed; counts never negative.</summary>
    public ServerInfo Normalized() => this with
    {
        Name = DayzQuery.Clean(Name),
        Map = DayzQuery.Clean(Map),
        Version = DayzQuery.Clean(Version),
        Tags = DayzQuery.Clean(Tags),
        Players = Math.Max(0, Players),
        MaxPlayers = Math.Max(0, MaxPlayers),
    };

    /// <summary>Matches one whole comma-separated tag, ignoring case.</summary>
    public bool HasTag(string tag) => Tags.Split(',', StringSplitOptions.TrimEntries)
        .Contains(tag, StringComparer.OrdinalIgnoreCase);

    [JsonIgnore]
    public string MapLabel => Map.ToLowerInvariant() switch
    {
        "chernarusplus" => "Chernarus",
        "enoch" => "Livonia",
        "sakhal" => "Sakhal",
        "" => "Unknown",
        _ => Map,
    };

    /// <summary>Servers tagged no3rd are first-person only.</summary>
    [JsonIgnore] public string PerspectiveLabel => HasTag("no3rd") ? "1PP" : "3PP";
}
