/*
 * Checks how the installation locator and launch builder behave against a fake client tree from
 * FakeSteam. The first test writes a library folders file listing two libraries and expects Find
 * to resolve the game and workshop directories in the second one. It then compares the exact
 * arguments BuildLaunch produces, with settings and without. The second test covers failures:
 * missing game or root directories, unsafe mod paths and a running game process.
 */
using Blackout.Launcher.Services;

namespace Blackout.Launcher.Tests;

/// <summary>
/// Tests in one xunit collection never run in parallel, so the fake game process started below is
/// not seen by other process tests.
/// </summary>
[Collection("Processes")]
public class SteamInstallationTests
{
    [Fact]
    public void FindsDayzInTheSecondLibraryAndBuildsItsStart()
    {
        using var steam = new FakeSteam();
        // This library sits outside the fake root, so the finally block deletes it separately.
        var second = Directory.CreateTempSubdirectory("library").FullName;
        try
        {
            var game = Directory.CreateDirectory(Path.Combine(second, "steamapps", "common", "DayZ")).FullName;
            var workshop = Directory.CreateDirectory(Path.Combine(second, "steamapps", "workshop", "content", "221100")).FullName;
            // With $$, single braces stay literal for the file format and only double-braced
            // values are interpolated; backslashes are doubled because the format reads them as
            // escapes.
            File.WriteAllText(Path.Combine(steam.Root, "steamapps", "libraryfolders.vdf"), $$"""
                "libraryfolders"
                {
                    "0" { "path" "{{steam.Root}}" "apps" { "228980" "221100" } }
                    "1"
                    {
                        "path"		"{{second.Replace(@"\", @"\\")}}"
                        "apps" { "221100" "15000000000" }
                    }
                }
                """);
            var installation = SteamInstallation.Find(steam.Root);
            Assert.Equal(game, installation.GameDirectory);
            Assert.Equal(Path.Combine(game, "steam_api64.dll"), installation.SteamLibrary);
            Assert.Equal(workshop, installation.FindWorkshopDirectory());

            WorkshopItem[] items = [new(new(1, "CF"), Path.Combine(workshop, "1")), new(new(2, "Trader"), Path.Combine(workshop, "2"))];
            var settings = new LauncherSettings("Survivor", Windowed: true, NoSplash: false, SkipIntro: true, DoLogs: true, ExtraArgs: " -cpuCount=4  -world=empty ");
            var start = installation.BuildLaunch(new("203.0.113.10", 2402, 27016), items, "s3cret", settings);
            Assert.Equal(Path.Combine(game, "DayZ_BE.exe"), start.FileName);
            Assert.Equal(game, start.WorkingDirectory);
            Assert.False(start.UseShellExecute);
            // NoSplash false drops -nosplash. Mods are joined with semicolons using forward
            // slashes. ExtraArgs is split on whitespace, so its stray spaces vanish.
            Assert.Equal(["-exe", "DayZ_x64.exe", "-connect=203.0.113.10", "-port=2402", "-password=s3cret",
                $"-mod={workshop}/1;{workshop}/2", "-name=Survivor", "-window", "-skipIntro", "-doLogs", "-cpuCount=4", "-world=empty"],
                start.ArgumentList);
            // No password, mods or settings: the defaults' flags only.
            Assert.Equal(["-exe", "DayZ_x64.exe", "-connect=203.0.113.10", "-port=2402", "-nosplash", "-skipIntro"],
                installation.BuildLaunch(new("203.0.113.10", 2402, 27016), [], "", null).ArgumentList);
        }
        finally
        {
            Directory.Delete(second, recursive: true);
        }
    }

    [Fact]
    public void InstallationErrorPaths()
    {
        using var steam = new FakeSteam();
        Directory.Delete(steam.Game, recursive: true);
        Assert.Contains("DayZ was not found", Assert.Throws<InvalidOperationException>(() => SteamInstallation.Find(steam.Root)).Message);
        Assert.Throws<InvalidOperationException>(() => SteamInstallation.Find(Path.Combine(steam.Root, "missing")));

        Directory.CreateDirectory(steam.Game);
        var installation = steam.Installation;
        // A semicolon would end the mod entry early and add "-exe=other" as another entry, so the
        // path is refused.
        Assert.Throws<InvalidOperationException>(() => installation.BuildLaunch(new("203.0.113.10", 2302, 27016),
            [new(new(1, "CF"), Path.Combine(steam.Workshop, "1;-exe=other"))], "", null));
        Assert.Throws<InvalidOperationException>(() => installation.BuildLaunch(new("203.0.113.10", 2302, 27016),
            [new(new(1, "CF"), "relative/1")], "", null));

        // This passes only while no game process is running yet.
        SteamInstallation.RequireGameClosed();
        var game = FakeSteam.Run("DayZ_x64");
        try
        {
            Assert.Equal(DayzProcessState.Running, SteamInstallation.GameState());
            Assert.Contains("Close DayZ", Assert.Throws<InvalidOperationException>(SteamInstallation.RequireGameClosed).Message);
        }
        finally
        {
            // Ending the process keeps later tests from seeing the game as running.
            FakeSteam.End(game);
        }
    }
}
