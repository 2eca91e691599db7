/*
 * Drives DayzQuery against a StandInServer on a loopback UDP port, reading the server details
 * first and passing that result to the requirements read, as the join window does. The failure
 * cases use bare UdpClient sockets that either never answer or send one truncated info reply.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Blackout.Launcher.Services;
using DayzServer;

namespace Blackout.Launcher.Tests;

public class DayzQueryTests
{
    [Fact]
    public async Task ReadsServerDetailsAndRequirementsAsTheJoinWindowDoes()
    {
        // Enough mods with long names that the block spans several rules and the reply several packets.
        Mod[] mods =
        [
            new(1559212036, "CF"),
            new(0x0123456789ABCDEF, "Eight byte id"),
            .. Enumerable.Range(1, 30).Select(i => new Mod(2_000_000_000UL + (ulong)i, $"Mod {i} with a long name to fill the rules")),
        ];
        using var server = new StandInServer(new ServerConfig("Night Ops", "sakhal", 7, 60, true, "1.26.159040", 2402,
            "battleye,no3rd", 2, mods));

        var info = await DayzQuery.ReadInfoAsync(new ServerAddress("127.0.0.1", 2402, server.Port), CancellationToken.None);
        Assert.Equal(new ServerAddress("127.0.0.1", 2402, server.Port), info.Address);
        Assert.Equal(("Night Ops", "sakhal", 7, 60, "1.26.159040", "battleye,no3rd"),
            (info.Name, info.Map, info.Players, info.MaxPlayers, info.Version, info.Tags));
        // Ping is nullable, and the pattern is false for null, so this also checks that a ping was
        // measured.
        Assert.True(info.Password && info.Responded && info.Ping is >= 0);

        var requirements = await DayzQuery.ReadRequirementsAsync(info, CancellationToken.None);
        Assert.Equal(mods.Select(mod => new WorkshopMod(mod.Id, mod.Name)), requirements.Mods);
        Assert.Equal(2, requirements.DlcMask);
        // Single demands exactly one DLC from mask 2 together with this sakhal server's map and
        // tags.
        Assert.Equal("DayZ Frostline", Assert.Single(JoinPreflight.RequiredDlc(info, requirements.DlcMask)).Name);
    }

    [Fact]
    public async Task QueryErrorPaths()
    {
        // A bound socket that never reads or replies gives a port where nothing ever answers.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)silent.Client.LocalEndPoint!).Port;
        // No token is passed, so the TimeoutException has to come from ReadInfoAsync's own time
        // limit.
        await Assert.ThrowsAsync<TimeoutException>(() => DayzQuery.ReadInfoAsync(new("127.0.0.1", 2302, port), CancellationToken.None));

        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException. The 200 ms token must end the wait before the timeout does.
        using var cancel = new CancellationTokenSource(200);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DayzQuery.ReadInfoAsync(new("127.0.0.1", 2302, port), cancel.Token));

        // A reply cut short after the protocol byte and part of the name.
        using var cut = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Answers one request with the four 0xFF bytes, info type 0x49, protocol 0x11 (17) and
        // then just 'N' with no terminator, so the name runs off the end of the packet.
        var answer = Task.Run(async () =>
        {
            var request = await cut.ReceiveAsync();
            await cut.SendAsync(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 0x11, (byte)'N' }, request.RemoteEndPoint);
        });
        var cutPort = ((IPEndPoint)cut.Client.LocalEndPoint!).Port;
        // Truncated data must surface as InvalidDataException, distinct from the timeout above.
        await Assert.ThrowsAsync<InvalidDataException>(() => DayzQuery.ReadInfoAsync(new("127.0.0.1", 2302, cutPort), CancellationToken.None));
        // Awaiting the responder surfaces any exception it threw and confirms a request reached
        // it.
        await answer;
    }
}
