/*
 * Describes a sponsor entry that points at a server and is active within an optional time window.
 */
namespace Blackout.Launcher;

public sealed record Sponsor(
    string Id,
    string Title,
    string Description,
    string Host,
    int GamePort,
    int QueryPort,
    bool Enabled = true,
    DateTimeOffset? StartsAt = null,
    DateTimeOffset? EndsAt = null,
    string? ImageUrl = null,
    string? Badge = null,
    string? WipeDate = null,
    string? DiscordUrl = null,
    string? TraderUrl = null,
    string? StoreUrl = null)
{
    public ServerAddress ToAddress() => new(Host, GamePort, QueryPort);

    /// <summary>
    /// True only when enabled, StartsAt is at or before now and EndsAt is strictly after now; a
    /// null bound leaves that side open.
    /// </summary>
    public bool IsActive(DateTimeOffset now) => Enabled
        && (StartsAt is null || StartsAt <= now)
        && (EndsAt is null || EndsAt > now);
}
