/*
 * Saves favorites, join history, settings and a server catalog as JSON files under a per-user
 * folder, which defaults to LocalApplicationData/BLACKOUT/Launcher. Reads are capped by file size
 * and return null for a missing, oversized, unreadable or malformed file. Loaders then drop
 * invalid entries, normalize them, dedupe them by address key and cap their count. Writes go to a
 * uniquely named temp file that is then moved over the target, so a reader sees either the old
 * file or the new one.
 */
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Blackout.Launcher.Services;

internal sealed record ServerCatalog(DateTimeOffset CapturedAt, ServerInfo[] Servers);

internal sealed class LauncherStorage
{
    /// <summary>
    /// These byte limits are checked against the file length before any read, and the catalog limit
    /// is also applied to its serialized output on save.
    /// </summary>
    private const long MaxFavoritesBytes = 2 * 1024 * 1024;
    private const long MaxHistoryBytes = 1024 * 1024;
    private const long MaxSettingsBytes = 64 * 1024;
    private const long MaxCatalogBytes = 16 * 1024 * 1024;
    private const int MaxCatalogEntries = 20_000;
    internal const int MaxHistoryEntries = 20;
    private readonly string _path;

    public LauncherStorage(string? dataPath = null) => _path = dataPath ?? DefaultPath;
    internal static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BLACKOUT", "Launcher");

    public IReadOnlyList<ServerInfo> LoadFavorites()
    {
        ServerInfo[]? servers = ReadJson<ServerInfo[]>("favorites.json", MaxFavoritesBytes);
        // Drops null entries and invalid addresses, and clears `Responded` and `Ping` because live
        // state is not carried over from disk. The first entry per address key wins, up to 500.
        return servers is null ? [] : servers.Where(server => server?.Address?.IsValid == true)
            .Select(server => server.Normalized() with { Responded = false, Ping = null })
            .DistinctBy(server => server.Address.Key)
            .Take(500)
            .ToArray();
    }
    public void SaveFavorites(IEnumerable<ServerInfo> favorites) => WriteAtomicJson("favorites.json", favorites);

    public IReadOnlyList<RecentServer> LoadHistory()
    {
        RecentServer[]? history = ReadJson<RecentServer[]>("history.json", MaxHistoryBytes);
        // Sorting newest first before `DistinctBy` keeps the most recent join per server.
        return history is null ? [] : history.Where(entry => entry?.Server?.Address?.IsValid == true)
            .Select(entry => entry with { Server = entry.Server.Normalized() with { Responded = false, Ping = null } })
            .OrderByDescending(entry => entry.LastJoined)
            .DistinctBy(entry => entry.Server.Address.Key)
            .Take(MaxHistoryEntries)
            .ToArray();
    }

    public void SaveHistory(IEnumerable<RecentServer> history)
    {
        // The save path applies the same bounding, so the file never holds more than
        // `MaxHistoryEntries` entries.
        RecentServer[] bounded = history.Where(entry => entry?.Server?.Address?.IsValid == true)
            .OrderByDescending(entry => entry.LastJoined)
            .DistinctBy(entry => entry.Server.Address.Key)
            .Take(MaxHistoryEntries)
            .ToArray();
        WriteAtomicJson("history.json", bounded);
    }
    /// <summary>
    /// Falls back to `LauncherSettings.Default` whenever the file cannot be read.
    /// </summary>
    public LauncherSettings LoadSettings() => ReadJson<LauncherSettings>("settings.json", MaxSettingsBytes)?.Normalized() ?? LauncherSettings.Default;
    public void SaveSettings(LauncherSettings settings) => WriteAtomicJson("settings.json", settings.Normalized());

    public ServerCatalog? LoadCatalog()
    {
        ServerCatalog? catalog = ReadJson<ServerCatalog>("catalog.json", MaxCatalogBytes);
        // Rejects a catalog with no capture time or one stamped more than five minutes in the
        // future. One that keeps no valid entries after filtering is also treated as absent.
        if (catalog?.Servers is null || catalog.CapturedAt == default || catalog.CapturedAt > DateTimeOffset.UtcNow.AddMinutes(5))
            return null;

        ServerInfo[] servers = CatalogEntries(catalog.Servers, cached: true);
        return servers.Length == 0 ? null : catalog with { Servers = servers };
    }

    public void SaveCatalog(IEnumerable<ServerInfo> servers, DateTimeOffset capturedAt, CancellationToken cancellationToken)
    {
        // Entries already loaded from cache are excluded, so only freshly queried servers are
        // written. An empty result leaves any existing file as it is.
        ServerInfo[] bounded = CatalogEntries(servers.Where(server => !server.IsCached), cached: false);
        if (bounded.Length != 0)
            WriteAtomicJson("catalog.json", new ServerCatalog(capturedAt, bounded), CatalogOptions, MaxCatalogBytes, cancellationToken);
    }

    /// <summary>
    /// Keeps only servers that responded and have public addresses, the first per key, up to
    /// 20,000. They are then tagged with the given cached flag.
    /// </summary>
    private static ServerInfo[] CatalogEntries(IEnumerable<ServerInfo> servers, bool cached) => servers
        .Where(server => server is { Responded: true, Address.IsPublic: true })
        .DistinctBy(server => server.Address.Key)
        .Take(MaxCatalogEntries)
        .Select(server => server.Normalized() with { Ping = null, IsCached = cached })
        .ToArray();

    private T? ReadJson<T>(string fileName, long maxBytes)
    {
        try
        {
            string file = Path.Combine(_path, fileName);
            return File.Exists(file) && new FileInfo(file).Length <= maxBytes
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), JsonOptions)
                : default;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Web defaults give camelCase names with case-insensitive reading. The catalog reuses them
    /// without indentation.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly JsonSerializerOptions CatalogOptions = new(JsonOptions) { WriteIndented = false };

    private void WriteAtomicJson<T>(string fileName, T value, JsonSerializerOptions? options = null, long? maxBytes = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_path);
        string target = Path.Combine(_path, fileName);
        // A GUID keeps temp names from colliding, and `CreateNew` fails rather than overwrite an
        // existing file.
        string temp = Path.Combine(_path, $"{fileName}-{Guid.NewGuid():N}.tmp");
        try
        {
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write))
            {
                JsonSerializer.Serialize(stream, value, options ?? JsonOptions);
                // Oversized output returns before the move, so the `finally` block deletes the
                // temp file and the target is untouched.
                if (maxBytes != null && stream.Length > maxBytes.Value)
                    return;
            }
            // Checked after serializing but before the move, so a cancelled save leaves the
            // previous file in place.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            // Runs on every exit path, and a failed delete is ignored.
            if (File.Exists(temp))
                try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
