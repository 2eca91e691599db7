/*
 * Holds two workshop records: a download in progress, which counts as ready once it has an install
 * path, and an installed mod whose size and update labels JSON serialization skips.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace Blackout.Launcher;

/// <summary>
/// An active workshop download with its progress counters.
/// </summary>
public sealed record WorkshopItem(
    WorkshopMod Mod,
    string? InstallPath,
    ulong Downloaded = 0,
    ulong Total = 0)
{
    public bool Ready => InstallPath is not null;
}

/// <summary>
/// One installed workshop mod.
/// </summary>
public sealed record InstalledWorkshopMod(
    ulong Id,
    string Name,
    string Path,
    long SizeBytes,
    DateTimeOffset LastUpdated)
{
    [JsonIgnore] public string SizeLabel => FormatBytes(SizeBytes);
    [JsonIgnore] public string UpdatedLabel => LastUpdated.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the largest unit the size reaches, with fewer decimals for smaller units: 1,572,864
    /// bytes reads 1.5 MB, and negative sizes read 0 B.
    /// </summary>
    public static string FormatBytes(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):N2} GB",
        >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):N1} MB",
        >= 1024L => $"{bytes / 1024.0:N0} KB",
        _ => $"{Math.Max(0, bytes)} B",
    };
}
