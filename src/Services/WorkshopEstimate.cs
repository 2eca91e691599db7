namespace Blackout.Launcher.Services;

/// <summary>Observed Steam Workshop footprint for one exact server mod set.</summary>
internal sealed record WorkshopEstimate(
    long Bytes,
    int KnownItems,
    int PendingItems,
    long? FreeBytes)
{
    /// <summary>
    /// False when free space is unknown; equal size and free space still counts as fitting.
    /// </summary>
    public bool ExceedsFreeSpace => FreeBytes is { } free && Bytes > free;
}
