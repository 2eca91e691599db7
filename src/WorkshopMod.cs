namespace Blackout.Launcher;

/// <summary>
/// A Steam Workshop mod a server requires. An Id of 0 means the server gave no Workshop id.
/// </summary>
public sealed record WorkshopMod(ulong Id, string Name);
