/*
 * Describes a release's version and download URL, with an optional hash and notes.
 */
namespace Blackout.Launcher;

public sealed record ReleaseInfo(string Version, string DownloadUrl, string? Sha256 = null, string? ReleaseNotes = null);
