/*
 * Tests the launcher's saved files, the join preflight checks, Discord presence over a named pipe,
 * the error log and several record helpers. Storage runs in a temporary folder and the error log
 * under a temporary XDG_DATA_HOME, and both are deleted afterwards. The Discord test plays
 * Discord's side itself: it serves the discord-ipc-0 pipe, reads length-prefixed JSON frames with
 * ReadFrame, and answers the handshake with READY before expecting activity frames. The Processes
 * collection makes xUnit run this class one test at a time with the other classes in that
 * collection.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Blackout.Launcher.Services;

namespace Blackout.Launcher.Tests;

[Collection("Processes")]
public class RulesTests
{
    /// <summary>
    /// Builds a responding server with no password, 5 of 60 players and ping 40, whose query port
    /// is one above the game port.
    /// </summary>
    private static ServerInfo Server(string host, int port = 2302, string name = "Hive", string map = "chernarusplus", string tags = "") =>
        new(new(host, port, port + 1), name, map, 5, 60, 40, "1.26", tags, false, true);

    [Fact]
    public void StorageRules()
    {
        var folder = Directory.CreateTempSubdirectory("storage").FullName;
        var storage = new LauncherStorage(folder);

        storage.SaveFavorites([Server("203.0.113.10"), Server("203.0.113.10", name: "Again"), Server("203.0.113.11", 0), Server("", 2302), Server("10.0.0.2")]);
        var favorites = storage.LoadFavorites();
        Assert.Equal([("203.0.113.10:2302", "Hive"), ("10.0.0.2:2302", "Hive")], favorites.Select(server => (server.Address.Key, server.Name)));
        // Loaded favorites carry no ping and are marked as not responded.
        Assert.All(favorites, server => Assert.True(server is { Ping: null, Responded: false }));

        var now = DateTimeOffset.UtcNow;
        // 25 joins one minute apart, newest first, plus a day-old duplicate of 203.0.113.3.
        var joins = Enumerable.Range(0, 25).Select(i => new RecentServer(Server($"203.0.113.{i}"), now.AddMinutes(-i))).ToList();
        joins.Add(new RecentServer(Server("203.0.113.3", name: "Older"), now.AddDays(-1)));
        storage.SaveHistory(joins);
        var history = storage.LoadHistory();
        // History is cut to MaxHistoryEntries, newest first.
        Assert.Equal(Enumerable.Range(0, LauncherStorage.MaxHistoryEntries).Select(i => $"203.0.113.{i}:2302"), history.Select(entry => entry.Server.Address.Key));
        // The day-old entry named Older does not replace the newer join at the same address.
        Assert.Equal("Hive", history[3].Server.Name);

        // Saving with a time ten minutes in the future leaves nothing loadable.
        storage.SaveCatalog([Server("203.0.113.10")], now.AddMinutes(10), CancellationToken.None);
        Assert.Null(storage.LoadCatalog());
        var catalog = Path.Combine(folder, "catalog.json");
        // A catalog file written directly, holding only a private host and a non-responding
        // server, also loads as null.
        File.WriteAllText(catalog, JsonSerializer.Serialize(new ServerCatalog(now, [Server("192.168.1.5"), Server("203.0.113.10") with { Responded = false }]), LauncherStorage.JsonOptions));
        Assert.Null(storage.LoadCatalog());

        storage.SaveCatalog([Server("203.0.113.10")], now, CancellationToken.None);
        var saved = File.ReadAllText(catalog);
        var huge = new string('x', 1024 * 1024);
        // 17 servers with a 1 MiB name each give a far larger catalog. The file staying byte for
        // byte equal shows that save left the earlier catalog in place.
        storage.SaveCatalog(Enumerable.Range(0, 17).Select(i => Server($"203.0.113.{i}", name: huge)), now, CancellationToken.None);
        Assert.Equal(saved, File.ReadAllText(catalog));
        // No settings file exists yet, and loading returns the defaults.
        Assert.Equal(LauncherSettings.Default, storage.LoadSettings());
        storage.SaveSettings(new LauncherSettings(" Survivor\t", Windowed: true, WindowWidth: 1200, WindowLeft: -8, WindowMaximized: true));
        // The player name is trimmed on the way through, and the window fields come back as saved.
        Assert.Equal(new LauncherSettings("Survivor", Windowed: true, WindowWidth: 1200, WindowLeft: -8, WindowMaximized: true), storage.LoadSettings());
        // Exactly these four files exist; the rejected catalog saves left nothing else behind.
        Assert.Equal(["catalog.json", "favorites.json", "history.json", "settings.json"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void PreflightRules()
    {
        var server = Server("203.0.113.10");
        string[] Required(ServerInfo info, ushort mask) => JoinPreflight.RequiredDlc(info, mask).Select(dlc => dlc.Name).ToArray();
        // Mask value 1 asks for no DLC, 2 for Frostline and 4 for Badlands. With a zero mask, the
        // tag isDLC2 (in any case) or the map Nasdara can still require one.
        Assert.Empty(Required(server, 1));
        Assert.Equal(["DayZ Frostline"], Required(server, 2));
        Assert.Equal(["DayZ Badlands"], Required(server, 4));
        Assert.Equal(["DayZ Frostline"], Required(server with { Tags = "battleye,ISDLC2" }, 0));
        Assert.Equal(["DayZ Badlands"], Required(server with { Map = "Nasdara" }, 0));
        // sakhal together with the isDLC4 tag yields two DLC.
        var both = JoinPreflight.RequiredDlc(server with { Map = "sakhal", Tags = "isDLC4" }, 0);
        Assert.Equal(2, both.Length);

        // A check that reports every DLC installed passes silently. A failing one throws with the
        // names joined by "and".
        JoinPreflight.RequireInstalledDlc(both, _ => true);
        var error = Assert.Throws<InvalidOperationException>(() => JoinPreflight.RequireInstalledDlc(both, _ => false));
        Assert.StartsWith("This server requires DayZ Frostline and DayZ Badlands.", error.Message);

        // Pending items have no install path; the ready one has a path.
        WorkshopItem Pending(ulong id, ulong downloaded = 0, ulong total = 0) => new(new(id, $"Mod {id}"), null, downloaded, total);
        WorkshopItem ready = new(new(9, "Ready"), "/workshop/9", 0, 0);
        // The ready item is left out. The one pending item has no size from any source, giving 0
        // bytes, 0 sized of 1, and no free-space figure.
        Assert.Equal(new WorkshopEstimate(0, 0, 1, null), JoinPreflight.Estimate([ready, Pending(1)], new Dictionary<ulong, ulong>(), null));
        // Remaining bytes are total minus downloaded: item 1 needs 600 of 1000, and item 2 takes
        // 5000 from the size map, 5600 in all with 2 of 2 sized. Free space equal to the need does
        // not exceed it.
        var all = JoinPreflight.Estimate([Pending(1, 400, 1000), Pending(2)], new Dictionary<ulong, ulong> { [2] = 5000 }, 5600);
        Assert.Equal(new WorkshopEstimate(5600, 2, 2, 5600), all);
        Assert.False(all.ExceedsFreeSpace);
        // Downloaded past total leaves 0 for item 1, item 2 adds 300, and a map size of 0 leaves
        // item 3 unsized. That gives 2 of 3 sized, and 300 needed exceeds 299 free.
        var some = JoinPreflight.Estimate([Pending(1, 500, 100), Pending(2, 0, 300), Pending(3)], new Dictionary<ulong, ulong> { [3] = 0 }, 299);
        Assert.Equal(new WorkshopEstimate(300, 2, 3, 299), some);
        Assert.True(some.ExceedsFreeSpace);

        using var document = JsonDocument.Parse("""
            { "response": { "publishedfiledetails": [
                { "publishedfileid": "1", "result": 1, "consumer_app_id": 221100, "file_size": "1234" },
                { "publishedfileid": 2, "result": "1", "consumer_app_id": "221100", "file_size": 99 },
                { "publishedfileid": "3", "result": 9, "consumer_app_id": 221100, "file_size": "5" },
                { "publishedfileid": "4", "result": 1, "consumer_app_id": 440, "file_size": "5" },
                { "publishedfileid": "5", "result": 1, "consumer_app_id": 221100, "file_size": "5" },
                { "publishedfileid": "6", "result": 1, "consumer_app_id": 221100, "file_size": "-5" } ] } }
            """);
        // Ids and fields may be strings or numbers. 3 fails on result 9, 4 on app id 440, 5 was
        // not requested and 6 has a negative size.
        Assert.Equal(new Dictionary<ulong, ulong> { [1] = 1234, [2] = 99 },
            JoinPreflight.ReadWorkshopSizes(document.RootElement, new HashSet<ulong> { 1, 2, 3, 4, 6 }));

        WorkshopMod[] mods = [new(1559212036, "CF"), new(0, "Local")];
        // A private address is hidden from the support text, and the id 0 mod is left out of the
        // Workshop list.
        var details = JoinPreflight.SupportDetails(new("192.168.1.5", 2302, 2303), null, "Server query", new TimeoutException(), [], mods);
        Assert.Contains("Server   Private or invalid endpoint", details);
        Assert.DoesNotContain("192.168", details);
        // Appending a newline makes the match require 1559212036 to be the last id on its line.
        Assert.Contains("Workshop IDs   1559212036" + Environment.NewLine, details + Environment.NewLine);
        details = JoinPreflight.SupportDetails(server.Address, server, "Stage", new IOException(), both, mods);
        // A public address is shown with its query port in brackets.
        Assert.Contains("Server   203.0.113.10:2302 (query 2303)", details);
        Assert.Contains("Required DLC   DayZ Frostline, DayZ Badlands", details);
    }

    private static async Task<(uint Opcode, JsonElement Body)> ReadFrame(Stream pipe)
    {
        // A frame is a little-endian opcode, a little-endian body length, then that many bytes of
        // JSON.
        var header = new byte[8];
        await pipe.ReadExactlyAsync(header);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await pipe.ReadExactlyAsync(body);
        return (BinaryPrimitives.ReadUInt32LittleEndian(header), JsonDocument.Parse(body).RootElement);
    }

    private static async Task<string> ReadActivity(Stream pipe)
    {
        var (_, frame) = await ReadFrame(pipe);
        Assert.Equal("SET_ACTIVITY", frame.GetProperty("cmd").GetString());
        var activity = frame.GetProperty("args").GetProperty("activity");
        // Joins details and state with " | " so one string compares both.
        return activity.GetProperty("details").GetString() + " | " + activity.GetProperty("state").GetString();
    }

    [Fact]
    public async Task DiscordShowsBrowsingPlayingAndBrowsingAgain()
    {
        // A single-instance server on Discord's first IPC pipe name, which a configured client
        // connects to.
        using var discord = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var connected = discord.WaitForConnectionAsync();

        // A 16-digit app id does not lead to a connection within 700 ms, while the next client's
        // 17 digits, taken from "id 12345678901234567", do.
        using (var shortId = new DiscordPresence())
        {
            shortId.UpdateBrowsing(3);
            shortId.Configure(true, "1234567890123456");
            await Task.Delay(700);
            Assert.False(connected.IsCompleted);
        }

        using var presence = new DiscordPresence();
        presence.UpdateBrowsing(1234);
        presence.Configure(true, "id 12345678901234567");
        await connected.WaitAsync(TimeSpan.FromSeconds(10));
        var (opcode, handshake) = await ReadFrame(discord);
        // Opcode 0 is the handshake, and its client_id holds only the digits of the configured id.
        Assert.Equal((0u, "12345678901234567"), (opcode, handshake.GetProperty("client_id").GetString()));
        // The first activity follows this READY reply and shows the browsing count set before
        // Configure, with a thousands separator.
        await discord.WriteAsync(DiscordPresence.EncodeFrame(1, """{"evt":"READY"}"""));
        Assert.Equal("In Server Browser | 1,234 servers online", await ReadActivity(discord));

        // The name is 108 n's plus an emoji; the details keep the n's and drop the emoji. The map
        // enoch shows as Livonia, and the no3rd tag shows 1PP.
        presence.TrackGameLaunch(Server("203.0.113.10", name: new string('n', 108) + "😀", map: "enoch", tags: "no3rd"));
        var playing = "Playing on " + new string('n', 108);
        Assert.Equal(playing + " | Livonia · 1PP", await ReadActivity(discord));
        // Launching and Running return true and keep the playing activity. NotRunning returns
        // false and sends browsing again. A later Running with no new launch returns false.
        Assert.True(presence.ObserveGame(DayzProcessState.Launching));
        Assert.True(presence.ObserveGame(DayzProcessState.Running));
        Assert.Equal(playing, presence.CurrentActivity!.Details);
        Assert.False(presence.ObserveGame(DayzProcessState.NotRunning));
        Assert.Equal("In Server Browser | 1,234 servers online", await ReadActivity(discord));
        Assert.False(presence.ObserveGame(DayzProcessState.Running));

        // Shutting down while a send waits on Discord closes the pipe once that send is done.
        discord.Dispose();
        // A fresh pipe under the same name, after the first was closed, for the shutdown case.
        using var slow = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        presence.Configure(true, "76543210987654321");
        await slow.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var closing = new Thread(presence.Dispose);
        closing.Start();
        // Waits until the Dispose thread is blocked or finished before acting as Discord, so the
        // handshake and activity below are served while Dispose is waiting.
        SpinWait.SpinUntil(() => (closing.ThreadState & (ThreadState.WaitSleepJoin | ThreadState.Stopped)) != 0);
        await ReadFrame(slow);
        await slow.WriteAsync(DiscordPresence.EncodeFrame(1, """{"evt":"READY"}"""));
        Assert.Equal("In Server Browser | 1,234 servers online", await ReadActivity(slow));
        // The last frame is opcode 2, the close frame; the 5-second limit stops a missing frame
        // from hanging the test.
        Assert.Equal(2u, (await ReadFrame(slow).WaitAsync(TimeSpan.FromSeconds(5))).Opcode);
        closing.Join();
    }

    [Fact]
    public void ErrorLogRestartsOverItsLimit()
    {
        var home = Directory.CreateTempSubdirectory("data").FullName;
        // The log's folder follows XDG_DATA_HOME, so it is pointed at a temporary folder and
        // restored in finally.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            var path = ErrorLog.Write(new InvalidOperationException("first"));
            Assert.Equal(Path.Combine(LauncherStorage.DefaultPath, "launcher-errors.log"), path);
            Assert.StartsWith(home + Path.DirectorySeparatorChar, path);
            ErrorLog.Write(new TimeoutException("second"));
            var log = File.ReadAllText(path!);
            Assert.True(log.IndexOf("first", StringComparison.Ordinal) < log.IndexOf("second", StringComparison.Ordinal));

            // Padding with 262144 bytes (256 KiB) puts the log over its limit, so the next write
            // starts the file afresh and the first entry is gone.
            File.AppendAllText(path!, new string('x', 262144));
            ErrorLog.Write(new IOException("third"));
            log = File.ReadAllText(path!);
            Assert.Contains("third", log);
            Assert.DoesNotContain("first", log);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public void RecordRules()
    {
        // The second case shows a 64-character name limit. Here the emoji's two UTF-16 units would
        // end at 65, so it is dropped whole along with the b after it. The app id keeps only
        // digits, cut to 24: the 28 digits of "1234 5678-9012..." become their first 24.
        var settings = new LauncherSettings(PlayerName: " \u0001" + new string('a', 63) + "😀b", ExtraArgs: new string('x', 255) + "😀",
            DiscordAppId: "id: 1234 5678-90123456789012345678").Normalized();
        Assert.Equal((new string('a', 63), new string('x', 255), "123456789012345678901234"), (settings.PlayerName, settings.ExtraArgs, settings.DiscordAppId));
        settings = new LauncherSettings(PlayerName: new string('a', 70), ExtraArgs: "-doLogs\n", DiscordAppId: null!).Normalized();
        // Seventy a's are cut to 64, the trailing newline is trimmed, and a null app id becomes
        // empty.
        Assert.Equal((new string('a', 64), "-doLogs", ""), (settings.PlayerName, settings.ExtraArgs, settings.DiscordAppId));

        var now = DateTimeOffset.UtcNow;
        string Label(TimeSpan age) => new RecentServer(Server("203.0.113.10"), now - age).LastJoinedLabel;
        Assert.Equal("Just now", Label(TimeSpan.FromSeconds(50)));
        // A join time in the future still reads Just now.
        Assert.Equal("Just now", Label(TimeSpan.FromMinutes(-5)));
        // Minutes and hours round down, so 59.5 minutes is 59m and 90 minutes is 1h. By 8 days the
        // label is a month and day in local time.
        Assert.Equal("59m ago", Label(TimeSpan.FromMinutes(59.5)));
        Assert.Equal("1h ago", Label(TimeSpan.FromMinutes(90)));
        Assert.Equal("23h ago", Label(TimeSpan.FromMinutes(24 * 60 - 1)));
        Assert.Equal("6d ago", Label(TimeSpan.FromDays(6.9)));
        Assert.Equal((now - TimeSpan.FromDays(8)).ToLocalTime().ToString("MMM d", System.Globalization.CultureInfo.InvariantCulture), Label(TimeSpan.FromDays(8)));

        var sponsor = new Sponsor("s", "T", "D", "203.0.113.10", 2302, 2303, StartsAt: now, EndsAt: now.AddDays(1));
        // StartsAt is inclusive and EndsAt exclusive; a disabled sponsor is never active. With
        // neither bound set, even DateTimeOffset.MaxValue counts as active.
        Assert.True(sponsor.IsActive(now));
        Assert.False(sponsor.IsActive(now.AddTicks(-1)));
        Assert.False(sponsor.IsActive(now.AddDays(1)));
        Assert.False((sponsor with { Enabled = false }).IsActive(now));
        Assert.True((sponsor with { StartsAt = null, EndsAt = null }).IsActive(DateTimeOffset.MaxValue));

        // Negative sizes show 0 B, and 1023 stays in bytes. 1536 is 1.5 KB, shown whole as 2 KB;
        // 1572864 is 1.5 MB with one decimal; 1610612736 is 1.5 GB with two.
        Assert.Equal(["0 B", "1023 B", "2 KB", "1.5 MB", "1.50 GB"],
            new long[] { -5, 1023, 1536, 1572864, 1610612736 }.Select(InstalledWorkshopMod.FormatBytes));
    }
}
