/*
 * Describes a configured server and turns it into an address or a placeholder server info.
 */
namespace Blackout.Launcher;

public sealed record ManagedServer(string Host, int GamePort, int QueryPort, string Name, string Map, string? WipeDate = null, string? DiscordUrl = null, string? TraderUrl = null, string? StoreUrl = null)
{
    public ServerAddress ToAddress() => new(Host, GamePort, QueryPort);

    /// <summary>
    /// Fills the remaining ServerInfo arguments with zeros, null, empty strings and false.
    /// </summary>
    public ServerInfo Placeholder() => new(ToAddress(), Name, Map, 0, 0, null, "", "", false, false);
}
