/*
 * Immutable pairing of a numeric app id with a display name.
 */
namespace Blackout.Launcher.Services;

internal sealed record DayzDlc(uint AppId, string Name);
