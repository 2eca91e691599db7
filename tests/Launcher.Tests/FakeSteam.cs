using System.Diagnostics;
using Blackout.Launcher.Services;

namespace Blackout.Launcher.Tests;

/// <summary>
/// A made-up Steam folder holding DayZ with the Steam stand-in as its steam_api64.dll, and the
/// stand-in's state file written from the lines a test gives.
/// </summary>
internal sealed class FakeSteam : IDisposable
{
    public FakeSteam(params string[] state)
    {
        Root = Directory.CreateTempSubdirectory("steam").FullName;
        Game = Directory.CreateDirectory(Path.Combine(Root, "steamapps", "common", "DayZ")).FullName;
        Workshop = Directory.CreateDirectory(Path.Combine(Root, "steamapps", "workshop", "content", "221100")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "steam_api64.dll"), Path.Combine(Game, "steam_api64.dll"));
        File.WriteAllText(Path.Combine(Game, "steam_appid.txt"), "221100");
        File.WriteAllLines(Path.Combine(Game, "steam_stub.txt"), [$"workshop {Workshop}", .. state]);
    }

    public string Root { get; }
    public string Game { get; }
    public string Workshop { get; }
    public SteamInstallation Installation => SteamInstallation.Find(Root);

    /// <summary>A copy of sleep under the given name, so that a process of that name runs.</summary>
    public static Process Run(string name)
    {
        var copy = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.Copy("/bin/sleep", copy);
        return Process.Start(copy, "120");
    }

    public static void End(Process process)
    {
        process.Kill();
        process.WaitForExit();
        process.Dispose();
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
