/*
 * Holds optional ecosystem link URLs, each null when omitted.
 */
namespace Blackout.Launcher;

public sealed record EcosystemLinks(
    string? WebsiteUrl = null,
    string? TraderUrl = null,
    string? StoreUrl = null,
    string? DiscordUrl = null)
{
}
