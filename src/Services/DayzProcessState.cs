namespace Blackout.Launcher.Services;

/// <summary>
/// The game's processes: Launching while only BattlEye's starter runs, Running once the game
/// itself does.
/// </summary>
internal enum DayzProcessState
{
    NotRunning,
    Launching,
    Running,
}
