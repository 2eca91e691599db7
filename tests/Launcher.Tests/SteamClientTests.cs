/*
 * Runs SteamClient and SteamInstallation against FakeSteam, a temporary Steam folder whose
 * steam_api64.dll reads state lines such as signedin, dlc, item and server. Several steps fail
 * unless a process named steam exists, so a renamed copy of sleep is started and killed in
 * finally. The Processes collection keeps these tests from running alongside the other class that
 * starts processes.
 */
using Blackout.Launcher.Services;

namespace Blackout.Launcher.Tests;

[Collection("Processes")]
public class SteamClientTests
{
    /// <summary>
    /// Collects reports synchronously in call order, so the list can be checked right after the
    /// await.
    /// </summary>
    private sealed class Reports<T> : IProgress<T>
    {
        public List<T> All { get; } = [];
        public void Report(T value) => All.Add(value);
    }

    [Fact]
    public async Task RunsTheJoinsSteamStepsThroughTheStandIn()
    {
        // The test creates item 111's folder, while item 222, of 10000000 bytes, has none. Owning
        // DLC 2968040 lets the sakhal server's DLC check pass.
        using var steam = new FakeSteam("signedin 1", "dlc 2968040", "item 111 4096", "item 222 10000000");
        Directory.CreateDirectory(Path.Combine(steam.Workshop, "111"));
        var running = FakeSteam.Run("steam");
        try
        {
            var installation = steam.Installation;
            var client = new SteamClient(installation);
            WorkshopMod[] mods = [new(111, "CF"), new(222, "Trader")];
            var server = new ServerInfo(new("203.0.113.10", 2302, 27016), "Frost", "sakhal", 0, 60, 30, "", "", false, true);

            // 111 is ready at its Workshop folder, and 222 is not.
            var items = await client.InspectAsync(mods, JoinPreflight.RequiredDlc(server, 0), CancellationToken.None);
            Assert.Equal([true, false], items.Select(item => item.Ready));
            Assert.Equal(Path.Combine(steam.Workshop, "111"), items[0].InstallPath);

            var reports = new Reports<WorkshopItem[]>();
            // One report shows item 222 part way, above 0 of its 10000000 bytes, and the last
            // report equals the final result.
            items = await client.DownloadAsync(mods, reports, CancellationToken.None);
            Assert.All(items, item => Assert.True(Directory.Exists(item.InstallPath)));
            Assert.Contains(reports.All, report => report[1] is { Ready: false, Total: 10000000, Downloaded: > 0 });
            Assert.Equal(items, reports.All[^1]);

            items = await client.InspectAsync(mods, [], CancellationToken.None);
            Assert.All(items, item => Assert.True(item.Ready));
            // The mod folders appear in request order, joined by ";".
            Assert.Contains($"-mod={steam.Workshop}/111;{steam.Workshop}/222",
                installation.BuildLaunch(server.Address, items, "", null).ArgumentList);
        }
        finally
        {
            FakeSteam.End(running);
        }
    }

    [Fact]
    public async Task SteamErrorPaths()
    {
        WorkshopMod[] mods = [new(111, "CF")];
        // With a zero mask, the map nasdara calls for Badlands. The signed-in fake owns only DLC
        // 2968040, yet the error below names Badlands.
        var badlands = JoinPreflight.RequiredDlc(new ServerInfo(new("203.0.113.10", 2302, 27016), "", "nasdara", 0, 0, null, "", "", false, true), 0);
        using var signedIn = new FakeSteam("signedin 1", "dlc 2968040");
        using var signedOut = new FakeSteam("signedin 0");
        // With no steam process running, the failure asks the user to open Steam rather than
        // naming the DLC.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new SteamClient(signedIn.Installation).InspectAsync(mods, badlands, CancellationToken.None));
        Assert.Contains("Open Steam", error.Message);

        var running = FakeSteam.Run("steam");
        try
        {
            error = await Assert.ThrowsAsync<InvalidOperationException>(() => new SteamClient(signedIn.Installation).InspectAsync(mods, badlands, CancellationToken.None));
            Assert.StartsWith("This server requires DayZ Badlands.", error.Message);
            // A signed-out account fails with "Sign in" even when no DLC is required.
            error = await Assert.ThrowsAsync<InvalidOperationException>(() => new SteamClient(signedOut.Installation).InspectAsync(mods, [], CancellationToken.None));
            Assert.StartsWith("Sign in to Steam", error.Message);
        }
        finally
        {
            FakeSteam.End(running);
        }
    }

    [Fact]
    public async Task ListsSteamsServersAndCachesThePublicOnes()
    {
        // Fields are host, game port, query port, players, max players, ping and password flag,
        // then name|map|tags.
        using var steam = new FakeSteam("signedin 1",
            "server 203.0.113.10 2302 27016 12 60 35 0 Public Hive|chernarusplus|battleye,no3rd",
            "server 192.168.1.5 2402 2403 3 10 5 1 Home Box|enoch|battleye");
        var running = FakeSteam.Run("steam");
        try
        {
            var batches = new Reports<ServerInfo[]>();
            var result = await new SteamClient(steam.Installation).DiscoverServersAsync(batches, CancellationToken.None);
            Assert.True(result.Completed);
            // Batches may split the list, but together they hold both servers.
            Assert.Equal(2, batches.All.Sum(batch => batch.Length));
            var servers = result.Servers.OrderBy(server => server.Name).ToArray();
            Assert.Equal([new("192.168.1.5", 2402, 2403), new("203.0.113.10", 2302, 27016)], servers.Select(server => server.Address));
            Assert.Equal([("Home Box", "Livonia", 3, 10, 5, true), ("Public Hive", "Chernarus", 12, 60, 35, false)],
                servers.Select(server => (server.Name, server.MapLabel, server.Players, server.MaxPlayers, server.Ping ?? -1, server.Password)));
            Assert.Equal(["3PP", "1PP"], servers.Select(server => server.PerspectiveLabel));

            var storage = new LauncherStorage(steam.Root);
            // Only the public server is cached, and the cached copy is marked IsCached with no
            // ping.
            storage.SaveCatalog(result.Servers, DateTimeOffset.UtcNow, CancellationToken.None);
            var cached = Assert.Single(storage.LoadCatalog()!.Servers);
            Assert.Equal(("Public Hive", true, null), (cached.Name, cached.IsCached, cached.Ping));
        }
        finally
        {
            FakeSteam.End(running);
        }
    }

    [Fact]
    public async Task ListsInstalledModsAndUnsubscribes()
    {
        using var steam = new FakeSteam("signedin 1");
        // Alpha gets a meta.cpp with a name line and a 2048-byte pbo. 333 is an empty numbered
        // folder, and notes has no numeric name.
        var alpha = Directory.CreateDirectory(Path.Combine(steam.Workshop, "111", "addons")).Parent!.FullName;
        File.WriteAllText(Path.Combine(alpha, "meta.cpp"), "protocol = 1;\nname = \"Alpha Mod\";\n");
        File.WriteAllBytes(Path.Combine(alpha, "addons", "alpha.pbo"), new byte[2048]);
        Directory.CreateDirectory(Path.Combine(steam.Workshop, "333"));
        Directory.CreateDirectory(Path.Combine(steam.Workshop, "notes"));

        var mods = steam.Installation.InstalledMods();
        // notes is skipped, and 333 lists first, named by its id with size 0. Alpha's size is the
        // pbo plus the 34 bytes of meta.cpp.
        Assert.Equal([(333UL, "333", Path.Combine(steam.Workshop, "333"), 0L), (111UL, "Alpha Mod", alpha, 2048L + 34)],
            mods.Select(mod => (mod.Id, mod.Name, mod.Path, mod.SizeBytes)));

        var running = FakeSteam.Run("steam");
        try
        {
            var client = new SteamClient(steam.Installation);
            // Unsubscribing the installed id 111 returns true, and the unknown 444 returns false.
            Assert.True(await client.UnsubscribeAsync(111, CancellationToken.None));
            Assert.False(await client.UnsubscribeAsync(444, CancellationToken.None));
        }
        finally
        {
            FakeSteam.End(running);
        }
    }
}
