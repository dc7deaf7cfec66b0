/*
 * Tests the Steam library parser and the plugin install helpers inside a temporary folder that is
 * created for each test instance and deleted in Dispose.
 */
using System.Security.Cryptography;
using DalraVia.Games.ScsTruckSim;

namespace DalraVia.Tests;

public sealed class ScsPluginToolTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("scs-tools-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void LibraryFoldersVdfYieldsEveryLibraryPath()
    {
        // Keys match regardless of case and with tabs between tokens; an entry with an empty path
        // is dropped, and blank input yields no paths.
        const string vdf = """
            "libraryfolders"
            {
                "0" { "path"    "C:\\Program Files (x86)\\Steam"  "label" "" }
                "1" { "PATH"		"D:\\SteamLibrary" }
                "2" { "path" "" }
            }
            """;

        Assert.Equal([@"C:\Program Files (x86)\Steam", @"D:\SteamLibrary"], SteamLibraryLocator.ParseLibraryFoldersVdf(vdf));
        Assert.Empty(SteamLibraryLocator.ParseLibraryFoldersVdf("  "));
    }

    [Fact]
    public void InstallCopiesPluginIntoMissingFolderAndVerifiesIt()
    {
        var source = Path.Combine(_root, "scs-telemetry-build.dll");
        // 4 KB of random bytes let the SHA-256 comparison below show that the copy matches byte
        // for byte.
        File.WriteAllBytes(source, RandomNumberGenerator.GetBytes(4096));
        var plugins = Path.Combine(_root, "Euro Truck Simulator 2", "bin", "win_x64", "plugins");
        // The plugins folder does not exist yet, so the install must create it and write the file
        // there as scs-telemetry.dll.
        var game = new ScsGameInstallInfo("ets2", "Euro Truck Simulator 2", Path.Combine(_root, "Euro Truck Simulator 2"), plugins, ScsPluginStatus.PluginFolderMissing);

        var (success, message) = SteamLibraryLocator.InstallPluginDll(game, source);

        Assert.True(success, message);
        Assert.Equal(SHA256.HashData(File.ReadAllBytes(source)), SHA256.HashData(File.ReadAllBytes(Path.Combine(plugins, "scs-telemetry.dll"))));
        // Only the detected game counts: the copy marked GameNotFound is left out of both counts,
        // and no elevation is used.
        var batch = SteamLibraryLocator.InstallPluginDllToAllDetected([game, game with { GameId = "ats", Status = ScsPluginStatus.GameNotFound, PluginsDirectory = "" }], source);
        Assert.Equal((1, 1, false), (batch.InstalledCount, batch.TotalDetected, batch.UsedElevation));
    }

    [Fact]
    public void InstallRefusesMissingGameAndMissingOrEmptySource()
    {
        var empty = Path.Combine(_root, "empty.dll");
        File.WriteAllBytes(empty, []);
        var plugins = Path.Combine(_root, "plugins");
        var game = new ScsGameInstallInfo("ats", "American Truck Simulator", _root, plugins, ScsPluginStatus.PluginDllMissing);
        var absent = new ScsGameInstallInfo("ats", "American Truck Simulator", "", "", ScsPluginStatus.GameNotFound);

        // A game that was not found fails with its name in the message, before the source file is
        // checked.
        Assert.Equal((false, "American Truck Simulator was not found in Steam libraries."), SteamLibraryLocator.InstallPluginDll(absent, empty));
        Assert.StartsWith("Source plugin DLL not found", SteamLibraryLocator.InstallPluginDll(game, Path.Combine(_root, "nope.dll")).Message);
        Assert.StartsWith("Source plugin DLL is empty", SteamLibraryLocator.InstallPluginDll(game, empty).Message);
        Assert.Equal(0, SteamLibraryLocator.InstallPluginDllToAllDetected([absent], empty).TotalDetected);
        // None of the refused installs creates the plugins folder.
        Assert.False(Directory.Exists(plugins));
    }
}
