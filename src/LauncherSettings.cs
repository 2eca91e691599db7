using Blackout.Launcher.Services;

namespace Blackout.Launcher;

/// <summary>
/// User-facing launch options that map onto native DayZ command-line flags.
/// </summary>
public sealed record LauncherSettings(
    string PlayerName = "",
    bool Windowed = false,
    bool NoBorder = false,
    bool NoSplash = true,
    bool SkipIntro = true,
    bool DoLogs = false,
    bool NoPause = false,
    bool DiscordRichPresence = false,
    string DiscordAppId = "",
    string ExtraArgs = "",
    double? WindowWidth = null,
    double? WindowHeight = null,
    double? WindowLeft = null,
    double? WindowTop = null,
    bool WindowMaximized = false)
{
    public static LauncherSettings Default { get; } = new();

    /// <summary>
    /// Cleaned and length-capped copy, ready for the args builder. The Discord
    /// application id keeps only ASCII digits.
    /// </summary>
    public LauncherSettings Normalized()
    {
        // Cleaning happens before the length cap, so the limits of 64 and 256 apply to the cleaned
        // text. A cut that would split a surrogate pair stops before the pair instead.
        string name = DayzQuery.Clean(PlayerName);
        string extra = DayzQuery.Clean(ExtraArgs);
        // A null DiscordAppId is treated as empty. Only the first 24 ASCII digits are kept.
        return this with
        {
            PlayerName = DayzQuery.Truncate(name, 64),
            DiscordAppId = new string((DiscordAppId ?? "").Where(char.IsAsciiDigit).Take(24).ToArray()),
            ExtraArgs = DayzQuery.Truncate(extra, 256),
        };
    }
}
