using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Blackout.Launcher.Services;

/// <summary>
/// Where Steam keeps DayZ and its Workshop items, whether Steam and the game run, and how the
/// game is started through BattlEye.
/// </summary>
internal sealed partial class SteamInstallation
{
    /// <summary>
    /// This Steam app id is matched against library app keys and also names the Workshop content
    /// folder.
    /// </summary>
    public const uint AppId = 221100;

    private SteamInstallation(string library, string gameDirectory)
    {
        Library = library;
        GameDirectory = gameDirectory;
    }

    /// <summary>The Steam library folder that holds DayZ.</summary>
    public string Library { get; }
    public string GameDirectory { get; }
    public string SteamLibrary => Path.Combine(GameDirectory, "steam_api64.dll");

    /// <summary>
    /// A missing SteamPath value throws with a message the user can act on.
    /// </summary>
    public static SteamInstallation Find() =>
        Find(Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string
             ?? throw new InvalidOperationException("Steam is not installed. Install Steam and DayZ, then try again."));

    /// <summary>
    /// Reads libraryfolders.vdf for the library whose apps hold DayZ; the Steam folder itself
    /// when the file names none.
    /// </summary>
    public static SteamInstallation Find(string steamDirectory)
    {
        if (!Directory.Exists(steamDirectory))
            throw new InvalidOperationException("Steam's folder was not found. Reinstall Steam, then try again.");
        // The Steam folder is the fallback library when the file names no library holding the app.
        var library = steamDirectory;
        var folders = Path.Combine(steamDirectory, "steamapps", "libraryfolders.vdf");
        if (File.Exists(folders))
        {
            string? path = null;
            var depth = 0;
            // Group 1 holds a quoted string's contents; for a brace it does not match.
            var tokens = VdfToken().Matches(File.ReadAllText(folders)).Select(match => match.Groups).ToArray();
            // Libraries sit at depth 2 with their "path"; their app ids are keys at depth 3.
            for (var i = 0; i < tokens.Length; i++)
            {
                if (tokens[i][0].Value == "{") depth++;
                else if (tokens[i][0].Value == "}") depth--;
                else if (i + 1 < tokens.Length && tokens[i + 1][1].Success)
                {
                    // The pre-increment consumes the value, so the loop resumes after the pair.
                    var (key, value) = (tokens[i][1].Value, tokens[++i][1].Value);
                    // VDF doubles its backslashes, so a stored "D:\\Games" becomes D:\Games.
                    if (depth == 2 && key == "path") path = value.Replace(@"\\", @"\");
                    else if (depth == 3 && key == AppId.ToString(CultureInfo.InvariantCulture) && path != null) library = path;
                }
            }
        }
        var game = Path.Combine(library, "steamapps", "common", "DayZ");
        if (!Directory.Exists(game))
            throw new InvalidOperationException("DayZ was not found in your Steam libraries. Install DayZ in Steam, then try again.");
        return new SteamInstallation(library, game);
    }

    public string? FindWorkshopDirectory()
    {
        var workshop = Path.Combine(Library, "steamapps", "workshop", "content", AppId.ToString(CultureInfo.InvariantCulture));
        return Directory.Exists(workshop) ? workshop : null;
    }

    /// <summary>
    /// Each numeric folder of the Workshop folder, named from its meta.cpp, else by its id.
    /// </summary>
    public InstalledWorkshopMod[] InstalledMods()
    {
        if (FindWorkshopDirectory() is not { } workshop) return [];
        return new DirectoryInfo(workshop).GetDirectories()
            .Where(folder => ulong.TryParse(folder.Name, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            .Select(folder =>
            {
                // Every file is counted for the size; an empty folder takes the folder's own write
                // time.
                var files = folder.GetFiles("*", SearchOption.AllDirectories);
                var meta = Path.Combine(folder.FullName, "meta.cpp");
                var name = File.Exists(meta) && MetaName().Match(File.ReadAllText(meta)) is { Success: true } match
                    ? DayzQuery.Clean(match.Groups[1].Value) : folder.Name;
                return new InstalledWorkshopMod(ulong.Parse(folder.Name, CultureInfo.InvariantCulture), name, folder.FullName,
                    files.Sum(file => file.Length), files.Length == 0 ? folder.LastWriteTimeUtc : files.Max(file => file.LastWriteTimeUtc));
            })
            .OrderBy(mod => mod.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A folder for -mod must be fully qualified and hold no ';' (the separator), quote or
    /// control character.
    /// </summary>
    public static bool IsSafeModPath(string path) =>
        Path.IsPathFullyQualified(path) && !path.Any(c => c is ';' or '"' || char.IsControl(c));

    public static bool IsSteamRunning() => IsRunning("steam");

    public static DayzProcessState GameState() =>
        IsRunning("DayZ_x64") ? DayzProcessState.Running
        : IsRunning("DayZ_BE") ? DayzProcessState.Launching
        : DayzProcessState.NotRunning;

    public static void RequireGameClosed()
    {
        if (GameState() != DayzProcessState.NotRunning)
            throw new InvalidOperationException("DayZ is already running. Close DayZ, then try joining again.");
    }

    private static bool IsRunning(string name)
    {
        var processes = Process.GetProcessesByName(name);
        // Only the count is needed, so each process handle is released at once.
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }

    /// <summary>
    /// DayZ_BE.exe starts the game with the server, password, mod folders, player name, the
    /// flags the settings turn on, then the extra arguments split at white space.
    /// </summary>
    public ProcessStartInfo BuildLaunch(ServerAddress address, IReadOnlyList<WorkshopItem> items, string password, LauncherSettings? settings)
    {
        // Null settings fall back to the defaults, and normalizing here covers callers that pass
        // raw values.
        settings = (settings ?? LauncherSettings.Default).Normalized();
        var start = new ProcessStartInfo(Path.Combine(GameDirectory, "DayZ_BE.exe"))
        {
            WorkingDirectory = GameDirectory,
            UseShellExecute = false,
        };
        // ArgumentList quotes each entry, so a value with spaces stays a single argument.
        var args = start.ArgumentList;
        args.Add("-exe");
        args.Add("DayZ_x64.exe");
        args.Add($"-connect={address.Host}");
        args.Add($"-port={address.GamePort}");
        if (!string.IsNullOrEmpty(password)) args.Add($"-password={password}");
        if (items.Count > 0)
            args.Add("-mod=" + string.Join(';', items.Select(item => item.InstallPath is { } folder && IsSafeModPath(folder)
                ? folder : throw new InvalidOperationException($"The Workshop folder of {item.Mod.Name} can't be passed to DayZ. Move your Steam library to a folder without ';' or quotes."))));
        if (settings.PlayerName.Length > 0) args.Add($"-name={settings.PlayerName}");
        (bool On, string Flag)[] flags =
        [
            (settings.Windowed, "-window"), (settings.NoBorder, "-noBorder"), (settings.NoSplash, "-nosplash"),
            (settings.SkipIntro, "-skipIntro"), (settings.DoLogs, "-doLogs"), (settings.NoPause, "-noPause"),
        ];
        foreach (var (on, flag) in flags)
            if (on) args.Add(flag);
        // A null separator splits at any white space, so an extra argument can never contain
        // spaces.
        foreach (var extra in settings.ExtraArgs.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            args.Add(extra);
        return start;
    }

    /// <summary>
    /// This matches a quoted string that may contain backslash escapes, or a single brace.
    /// </summary>
    [GeneratedRegex("\"((?:[^\"\\\\]|\\\\.)*)\"|[{}]")]
    private static partial Regex VdfToken();

    /// <summary>
    /// Multiline lets ^ match at every line, and the first name assignment found is used.
    /// </summary>
    [GeneratedRegex("^\\s*name\\s*=\\s*\"([^\"]*)\"", RegexOptions.Multiline)]
    private static partial Regex MetaName();
}
