/*
 * Runs the checks made before joining a server and builds the text used when a join fails. It
 * works out which DLC a server needs from a bitmask, its tags or its map name, and throws with the
 * names of any that are not installed. It also estimates how many bytes of Workshop content are
 * still to download. Items of unknown size are looked up in one form POST to the Steam Web API,
 * `ReadWorkshopSizes` filters the reply, and `Estimate` sums the result against free space on the
 * drive. Network or parse failures yield an empty size map, so those items count as pending but
 * not reported.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Blackout.Launcher.Services;

internal static class JoinPreflight
{
    /// <summary>
    /// `AppId` is what `RequireInstalledDlc` hands to the caller's `isInstalled` check, and `Name`
    /// is what appears in its error and in the support details.
    /// </summary>
    private static readonly DayzDlc Frostline = new(2968040, "DayZ Frostline");
    private static readonly DayzDlc Badlands = new(3816030, "DayZ Badlands");
    /// <summary>
    /// Shared by every size lookup. Redirects are not followed, a request gives up after 5 seconds,
    /// and a response body over 2 MiB is not buffered.
    /// </summary>
    private static readonly HttpClient WorkshopHttp = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(5),
        MaxResponseContentBufferSize = 2 * 1024 * 1024
    };

    /// <summary>
    /// Any one of three signals adds a DLC: a mask bit, a server tag, or the map name compared
    /// case-insensitively. Each DLC is added at most once, Frostline first. For example, mask 6
    /// yields both, and mask 0 with map "Sakhal" yields only Frostline.
    /// </summary>
    public static DayzDlc[] RequiredDlc(ServerInfo server, ushort dlcMask)
    {
        List<DayzDlc> dlc = new(2);
        if ((dlcMask & 2) != 0 || server.HasTag("isDLC2") || string.Equals(server.Map, "sakhal", StringComparison.OrdinalIgnoreCase))
            dlc.Add(Frostline);
        if ((dlcMask & 4) != 0 || server.HasTag("isDLC4") || string.Equals(server.Map, "nasdara", StringComparison.OrdinalIgnoreCase))
            dlc.Add(Badlands);
        return dlc.ToArray();
    }

    /// <summary>
    /// Calls `isInstalled` once per required entry. An empty list never throws, and the names of
    /// missing DLC are joined with " and " in the message.
    /// </summary>
    public static void RequireInstalledDlc(IEnumerable<DayzDlc> required, Func<uint, bool> isInstalled)
    {
        string[] missing = required.Where(dlc => !isInstalled(dlc.AppId)).Select(dlc => dlc.Name).ToArray();
        if (missing.Length != 0)
            throw new InvalidOperationException($"This server requires {string.Join(" and ", missing)}. Make sure you own the required DLC and that it’s enabled and installed in Steam, then try again.");
    }

    public static async Task<WorkshopEstimate> EstimateAsync(WorkshopItem[] items, SteamInstallation installation, CancellationToken cancellationToken)
    {
        // Only unready items with no known total need a network lookup. The set also collapses
        // duplicate mod ids into one request entry.
        HashSet<ulong> unknown = items
            .Where(item => !item.Ready && item.Total == 0)
            .Select(item => item.Mod.Id)
            .ToHashSet();
        Dictionary<ulong, ulong> sizes = unknown.Count == 0
            ? new Dictionary<ulong, ulong>()
            : await FetchWorkshopSizesAsync(unknown, cancellationToken).ConfigureAwait(false);

        return Estimate(items, sizes, GetFreeSpace(installation));
    }

    /// <summary>
    /// Takes the sizes and free space as arguments, so the sum can be computed without network or
    /// disk access.
    /// </summary>
    internal static WorkshopEstimate Estimate(
        IEnumerable<WorkshopItem> items,
        IReadOnlyDictionary<ulong, ulong> sizes,
        long? freeBytes)
    {
        // `pending` counts every unready item, and `reported` counts those whose size is known.
        // Total 100 with Downloaded 30 adds 70. Downloaded 150 adds 0 through `Math.Min` but is
        // still reported. An item with no total and no looked-up size skips `reported++` through
        // `continue`.
        int pending = 0, reported = 0;
        // Summed as decimal so many large ulong sizes cannot overflow, then clamped to
        // `long.MaxValue` when the result is built.
        decimal bytes = 0;
        foreach (WorkshopItem item in items.Where(item => !item.Ready))
        {
            pending++;
            if (item.Total > 0)
                bytes += item.Total - Math.Min(item.Total, item.Downloaded);
            else if (sizes.TryGetValue(item.Mod.Id, out ulong size) && size > 0)
                bytes += size;
            else
                continue;
            reported++;
        }
        return new WorkshopEstimate((long)Math.Min(bytes, long.MaxValue), reported, pending, freeBytes);
    }

    private static long? GetFreeSpace(SteamInstallation installation)
    {
        try
        {
            // Prefers the Workshop directory's drive and falls back to the game directory's drive.
            // An empty root or an unreadable drive gives null instead of an exception.
            string? root = Path.GetPathRoot(installation.FindWorkshopDirectory() ?? installation.GameDirectory);
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private static async Task<Dictionary<ulong, ulong>> FetchWorkshopSizesAsync(HashSet<ulong> ids, CancellationToken cancellationToken)
    {
        List<KeyValuePair<string, string>> form = new(ids.Count + 1)
        {
            new("itemcount", ids.Count.ToString(CultureInfo.InvariantCulture))
        };
        // Slot 0 of the form holds `itemcount`, so `form.Count - 1` gives zero-based indices. For
        // ids {7, 9} the form is itemcount=2, publishedfileids[0]=7 and publishedfileids[1]=9.
        foreach (ulong id in ids)
            form.Add(new($"publishedfileids[{form.Count - 1}]", id.ToString(CultureInfo.InvariantCulture)));

        try
        {
            using FormUrlEncodedContent request = new(form);
            using HttpResponseMessage response = await WorkshopHttp.PostAsync("https://api.steampowered.com/ISteamRemoteStorage/GetPublishedFileDetails/v1/", request, cancellationToken).ConfigureAwait(false);
            // A non-success status gives an empty map, the same as a network failure.
            if (!response.IsSuccessStatusCode)
                return [];

            using Stream body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using JsonDocument document = await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken).ConfigureAwait(false);
            return ReadWorkshopSizes(document.RootElement, ids);
        }
        catch (Exception error) when (error is HttpRequestException or IOException or System.Text.Json.JsonException || error is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return [];
        }
    }

    /// <summary>
    /// Expects an object `response.publishedfiledetails` array, and any other shape gives an empty
    /// map. An entry is kept only if its id was requested, its size is positive, its result is 1
    /// and its consumer app matches `SteamInstallation.AppId`. A repeated id keeps the last
    /// matching entry.
    /// </summary>
    internal static Dictionary<ulong, ulong> ReadWorkshopSizes(JsonElement root, IReadOnlySet<ulong> ids)
    {
        Dictionary<ulong, ulong> sizes = new();
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("response", out JsonElement response) ||
            response.ValueKind != JsonValueKind.Object ||
            !response.TryGetProperty("publishedfiledetails", out JsonElement details) ||
            details.ValueKind != JsonValueKind.Array)
            return sizes;

        foreach (JsonElement item in details.EnumerateArray())
        {
            ulong id = ReadUInt(item, "publishedfileid");
            ulong size = ReadUInt(item, "file_size");
            if (ids.Contains(id) && size > 0 &&
                ReadUInt(item, "result") == 1 &&
                ReadUInt(item, "consumer_app_id") == SteamInstallation.AppId)
                sizes[id] = size;
        }
        return sizes;
    }

    /// <summary>
    /// Accepts a JSON number or a string of digits. A missing property, another kind, a sign,
    /// whitespace or an unparsable value all give 0, which callers treat as absent.
    /// </summary>
    private static ulong ReadUInt(JsonElement item, string name)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out JsonElement value))
            return 0;
        if (value.ValueKind == JsonValueKind.String)
            return ulong.TryParse(value.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out ulong parsed) ? parsed : 0;
        return value.ValueKind == JsonValueKind.Number && value.TryGetUInt64(out ulong number) ? number : 0;
    }
    public static string SupportDetails(ServerAddress address, ServerInfo? server, string stage, Exception error, IReadOnlyList<DayzDlc> dlc, IReadOnlyList<WorkshopMod> mods)
    {
        // `ToString(3)` keeps only major, minor and build.
        string version = typeof(JoinPreflight).Assembly.GetName().Version!.ToString(3);
        // Only public addresses are shown with their key and query port.
        string endpoint = address.IsPublic ? $"{address.Key} (query {address.QueryPort})" : "Private or invalid endpoint";
        string[] lines =
        [
            $"DayZ BLACKOUT Launcher {version}",
            $"Server   {endpoint}",
            $"Map   {server?.MapLabel ?? "Unknown"}",
            $"Server build   {DayzQuery.Clean(server?.Version)}",
            $"Stage   {stage}",
            $"Error   {error.GetType().Name} (0x{error.HResult:X8})",
            $"Required DLC   {(dlc.Count == 0 ? "None known" : string.Join(", ", dlc.Select(item => item.Name)))}",
            $"Workshop IDs   {string.Join(", ", mods.Where(mod => mod.Id != 0).Select(mod => mod.Id))}"
        ];
        return string.Join(Environment.NewLine, lines);
    }
}
