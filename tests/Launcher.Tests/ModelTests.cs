/*
 * Checks the rules of ServerAddress and ServerInfo without any network: address keys and validity,
 * which IPv4 hosts count as public, and how raw server fields are cleaned and turned into display
 * labels.
 */
namespace Blackout.Launcher.Tests;

public class ModelTests
{
    [Fact]
    public void AddressRules()
    {
        var address = new ServerAddress("203.0.113.10", 2302, 27016);
        // The key holds the host and game port only, so changing the query port leaves it equal.
        Assert.Equal("203.0.113.10:2302", address.Key);
        Assert.Equal(address.Key, (address with { QueryPort = 2303 }).Key);
        Assert.True(address.IsValid);
        Assert.False((address with { Host = " " }).IsValid);
        Assert.False((address with { GamePort = 0 }).IsValid);
        // 65536 is one past the largest port, so the upper bound is checked as well as zero.
        Assert.False((address with { QueryPort = 65536 }).IsValid);

        Assert.True(ServerAddress.IsDottedQuad("0.0.0.255"));
        // Too few or too many parts, an octet over 255, an empty part, a sign, letters, a trailing
        // space and null are all rejected.
        foreach (var text in new[] { "1.2.3", "1.2.3.4.5", "1.2.3.256", "1.2..4", "1.2.3.+4", "a.b.c.d", "1.2.3.4 ", null })
            Assert.False(ServerAddress.IsDottedQuad(text));

        Assert.True(address.IsPublic);
        // These cover this-network, private, loopback, the 100.64/10 shared range, link-local and
        // multicast hosts, plus a name that is not a dotted quad. The next list sits one step
        // outside each range edge.
        foreach (var host in new[] { "0.1.2.3", "10.0.0.1", "127.0.0.1", "100.64.0.1", "100.127.255.255", "169.254.1.1",
                     "172.16.0.1", "172.31.255.255", "192.168.1.1", "224.0.0.1", "239.255.255.255", "example.com" })
            Assert.False((address with { Host = host }).IsPublic);
        foreach (var host in new[] { "100.63.255.255", "100.128.0.0", "172.15.0.1", "172.32.0.1", "192.169.0.1", "240.0.0.1" })
            Assert.True((address with { Host = host }).IsPublic);
        // A public host with an invalid port is still not public.
        Assert.False((address with { GamePort = 0 }).IsPublic);
    }

    [Fact]
    public void ServerInfoRules()
    {
        var server = new ServerInfo(new("203.0.113.10", 2302, 27016), " \tNorth\u0007 Coast ", "chernarusplus", -3, -1, 40,
            " 1.26\n", "battleye, No3rd ,privHive", false, true);
        var clean = server.Normalized();
        // The name and version are trimmed and the bell character is removed; the counts of -3 and
        // -1 become 0.
        Assert.Equal(("North Coast", "1.26", 0, 0), (clean.Name, clean.Version, clean.Players, clean.MaxPlayers));

        Assert.True(server.HasTag("no3rd"));
        Assert.True(server.HasTag("PRIVHIVE"));
        // Tags match whole comma-separated entries, trimmed and ignoring case, so the prefix priv
        // does not match privHive.
        Assert.False(server.HasTag("priv"));
        Assert.Equal("1PP", server.PerspectiveLabel);
        // no3rdx is not the no3rd tag, so the label falls back to 3PP.
        Assert.Equal("3PP", (server with { Tags = "battleye,no3rdx" }).PerspectiveLabel);

        Assert.Equal("Chernarus", server.MapLabel);
        Assert.Equal("Livonia", (server with { Map = "Enoch" }).MapLabel);
        Assert.Equal("Sakhal", (server with { Map = "sakhal" }).MapLabel);
        // A map with no known label is shown as given, and an empty one shows Unknown.
        Assert.Equal("deerisle", (server with { Map = "deerisle" }).MapLabel);
        Assert.Equal("Unknown", (server with { Map = "" }).MapLabel);
    }
}
