/*
 * Finds Steam library folders through the registry, libraryfolders.vdf and the default Program
 * Files path, then checks each library for ETS2 and ATS, their 64-bit plugins folder and a known
 * telemetry DLL. DetectScsGames returns one ScsGameInstallInfo per game, and the install and open
 * methods take those records. Installs copy the source DLL as scs-telemetry.dll and confirm each
 * copy with a SHA-256 comparison. When a direct copy is denied, they fall back to a temporary cmd
 * script run through a UAC prompt. The class is static and keeps no mutable state between calls.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DalraVia.Games.ScsTruckSim;

public static partial class SteamLibraryLocator
{
    /// <summary>
    /// Checked in this order, and the first one that exists is reported as the installed DLL.
    /// Installs always write scs-telemetry.dll, whichever name was found.
    /// </summary>
    private static readonly string[] KnownScsDllNames =
    {
        "scs-telemetry.dll",
        "dalravia-scs-telemetry.dll",
    };

    /// <summary>
    /// Gathers roots into a set, so a library listed twice is returned once. HashSet enumeration
    /// order is not defined, and DetectScsGames takes the first root that holds a game, so when a
    /// game sits in two libraries this order decides which one is reported.
    /// </summary>
    public static IReadOnlyList<string> GetSteamLibraryRoots()
    {
        // Case-insensitive, so "C:\Steam" and "c:\steam" count as one root.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var steamPath = ReadSteamInstallPath();
        if (!string.IsNullOrWhiteSpace(steamPath) && Directory.Exists(steamPath))
        {
            // Full-path normalisation lets entries that differ only in form collapse in the set.
            roots.Add(Path.GetFullPath(steamPath));
            var vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                var text = File.ReadAllText(vdf);
                foreach (var lib in ParseLibraryFoldersVdf(text))
                {
                    // Libraries that the vdf lists but that no longer exist on disk are dropped.
                    if (Directory.Exists(lib))
                    {
                        roots.Add(Path.GetFullPath(lib));
                    }
                }
            }
        }

        // Added even when the registry has no Steam entry, so a default install is still found.
        var defaultSteam = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Steam");
        if (Directory.Exists(defaultSteam))
        {
            roots.Add(Path.GetFullPath(defaultSteam));
        }

        return roots.ToList();
    }

    /// <summary>Extracts library root paths from libraryfolders.vdf content.</summary>
    public static IReadOnlyList<string> ParseLibraryFoldersVdf(string vdfContent)
    {
        // Empty or whitespace content returns an empty list rather than null.
        var results = new List<string>();
        if (string.IsNullOrWhiteSpace(vdfContent))
        {
            return results;
        }

        // Every "path" key anywhere in the text matches, whatever its nesting in the vdf
        // structure.
        foreach (Match match in PathKeyRegex().Matches(vdfContent))
        {
            // The vdf escapes backslashes by doubling them, so the captured text D:\\SteamLibrary
            // becomes D:\SteamLibrary.
            var path = match.Groups["path"].Value.Replace("\\\\", "\\");
            // The regex already forbids an empty value, but a value made only of spaces would
            // still match, so it is skipped here.
            if (!string.IsNullOrWhiteSpace(path))
            {
                results.Add(path);
            }
        }

        return results;
    }

    /// <summary>
    /// Always returns exactly two entries, ETS2 then ATS. For each game, the scan stops at the
    /// first root that contains the game folder, even if a later root has a better install.
    /// </summary>
    public static IReadOnlyList<ScsGameInstallInfo> DetectScsGames()
    {
        var results = new List<ScsGameInstallInfo>();
        var roots = GetSteamLibraryRoots();
        (string GameId, string DisplayName, string FolderName)[] games =
        {
            ("ets2", "Euro Truck Simulator 2", "Euro Truck Simulator 2"),
            ("ats", "American Truck Simulator", "American Truck Simulator"),
        };

        foreach (var (gameId, displayName, folderName) in games)
        {
            ScsGameInstallInfo? found = null;
            foreach (var root in roots)
            {
                var gameRoot = Path.Combine(root, "steamapps", "common", folderName);
                if (!Directory.Exists(gameRoot))
                {
                    continue;
                }

                // Only the 64-bit plugins folder is examined.
                var pluginsDir = Path.Combine(gameRoot, "bin", "win_x64", "plugins");
                if (!Directory.Exists(pluginsDir))
                {
                    // PluginsDirectory is still filled in, so the install methods can create the
                    // folder later.
                    found = new ScsGameInstallInfo(
                        gameId,
                        displayName,
                        gameRoot,
                        pluginsDir,
                        ScsPluginStatus.PluginFolderMissing);
                    break;
                }

                // Yields the full path of the first existing name from KnownScsDllNames, or null
                // when none exists.
                var knownDll = KnownScsDllNames
                    .Select(name => Path.Combine(pluginsDir, name))
                    .FirstOrDefault(File.Exists);
                if (knownDll is null)
                {
                    found = new ScsGameInstallInfo(
                        gameId,
                        displayName,
                        gameRoot,
                        pluginsDir,
                        ScsPluginStatus.PluginDllMissing);
                    break;
                }

                found = new ScsGameInstallInfo(
                    gameId,
                    displayName,
                    gameRoot,
                    pluginsDir,
                    ScsPluginStatus.Installed,
                    knownDll);
                break;
            }

            // A game seen in no root gets empty paths; the install and open methods reject these
            // records by status and by the empty PluginsDirectory.
            results.Add(found ?? new ScsGameInstallInfo(gameId, displayName, string.Empty, string.Empty, ScsPluginStatus.GameNotFound));
        }

        return results;
    }

    /// <summary>
    /// Validates the game record and the source file, copies the DLL over any existing
    /// scs-telemetry.dll and hash-checks the copy. An access-denied error retries through
    /// TryInstallElevated with just this game.
    /// </summary>
    public static (bool Success, string Message) InstallPluginDll(ScsGameInstallInfo game, string sourceDllPath)
    {
        if (game.Status == ScsPluginStatus.GameNotFound || string.IsNullOrWhiteSpace(game.PluginsDirectory))
        {
            return (false, $"{game.GameName} was not found in Steam libraries.");
        }

        if (!File.Exists(sourceDllPath))
        {
            return (false, $"Source plugin DLL not found: {sourceDllPath}");
        }

        var sourceInfo = new FileInfo(sourceDllPath);
        // A zero-length source is rejected here; VerifyFileMatches would also fail it after the
        // copy.
        if (sourceInfo.Length == 0)
        {
            return (false, $"Source plugin DLL is empty: {sourceDllPath}");
        }

        // The destination name is fixed, so a DLL found under the other known name is left beside
        // the new file.
        var destPath = Path.Combine(game.PluginsDirectory, "scs-telemetry.dll");
        try
        {
            Directory.CreateDirectory(game.PluginsDirectory);
            File.Copy(sourceDllPath, destPath, overwrite: true);

            if (!VerifyFileMatches(sourceDllPath, destPath))
            {
                return (false, $"Verification failed after copying scs-telemetry.dll to {game.PluginsDirectory}.");
            }

            return (true, $"Installed & verified scs-telemetry.dll in {game.GameName}.");
        }
        catch (UnauthorizedAccessException)
        {
            // TryInstallElevated verifies its own copies, so no further hash check is made here.
            var elevated = TryInstallElevated(sourceDllPath, new[] { game });
            if (elevated.Success)
            {
                return (true, $"Installed & verified scs-telemetry.dll in {game.GameName} (elevated).");
            }

            return (false, elevated.Message);
        }
        catch (Exception ex)
        {
            return (false, $"Failed to install plugin DLL for {game.GameName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Tries a direct copy into every detected game first and collects the access-denied ones, then
    /// handles them in a single elevated run, so the user sees at most one UAC prompt.
    /// </summary>
    public static ScsBatchInstallResult InstallPluginDllToAllDetected(IReadOnlyList<ScsGameInstallInfo> games, string sourceDllPath)
    {
        var targets = games.Where(g => g.Status != ScsPluginStatus.GameNotFound && !string.IsNullOrWhiteSpace(g.PluginsDirectory)).ToList();
        if (targets.Count == 0)
        {
            return new ScsBatchInstallResult(0, 0, false, new[] { "No ETS2 or ATS installations detected in Steam libraries." }, "No ETS2 or ATS installations detected in Steam libraries.");
        }

        if (!File.Exists(sourceDllPath))
        {
            var missing = $"Source plugin DLL not found: {sourceDllPath}";
            // The target count is reported even though nothing was attempted, so callers see 0 of
            // N.
            return new ScsBatchInstallResult(0, targets.Count, false, new[] { missing }, missing);
        }

        var sourceInfo = new FileInfo(sourceDllPath);
        if (sourceInfo.Length == 0)
        {
            var empty = $"Source plugin DLL is empty: {sourceDllPath}";
            return new ScsBatchInstallResult(0, targets.Count, false, new[] { empty }, empty);
        }

        var successCount = 0;
        var details = new List<string>();
        var needsElevation = new List<ScsGameInstallInfo>();

        foreach (var game in targets)
        {
            var destPath = Path.Combine(game.PluginsDirectory, "scs-telemetry.dll");
            try
            {
                Directory.CreateDirectory(game.PluginsDirectory);
                File.Copy(sourceDllPath, destPath, overwrite: true);
                if (VerifyFileMatches(sourceDllPath, destPath))
                {
                    successCount++;
                    details.Add($"{game.GameName}: Installed & verified.");
                }
                else
                {
                    details.Add($"{game.GameName}: SHA-256 verification failed after copy.");
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Deferred instead of reported here; the elevated batch below adds its own detail
                // lines.
                needsElevation.Add(game);
            }
            catch (Exception ex)
            {
                details.Add($"{game.GameName}: {ex.Message}");
            }
        }

        // Set whenever elevation was needed, even if the prompt was cancelled or the elevated copy
        // failed.
        var needsUac = false;
        if (needsElevation.Count > 0)
        {
            needsUac = true;
            var elevated = TryInstallElevated(sourceDllPath, needsElevation);
            if (elevated.Success)
            {
                foreach (var game in needsElevation)
                {
                    var destPath = Path.Combine(game.PluginsDirectory, "scs-telemetry.dll");
                    // Each game is rechecked so that only matching copies are counted.
                    if (VerifyFileMatches(sourceDllPath, destPath))
                    {
                        successCount++;
                        details.Add($"{game.GameName}: Installed & verified (elevated).");
                    }
                    else
                    {
                        details.Add($"{game.GameName}: Verification failed after elevated copy.");
                    }
                }
            }
            else
            {
                // One failure message covers all the deferred games, and none of them is counted.
                details.Add(elevated.Message);
            }
        }

        // For example, one direct and one elevated success out of 2 gives "Installed & verified
        // scs-telemetry.dll in 2/2 SCS game(s) (UAC).". A result of 1/2 instead joins every detail
        // line, successes included, into the message.
        var message = successCount == targets.Count
            ? $"Installed & verified scs-telemetry.dll in {successCount}/{targets.Count} SCS game(s){(needsUac ? " (UAC)" : string.Empty)}."
            : $"Installed in {successCount}/{targets.Count} SCS game(s). {string.Join(" ", details)}";

        return new ScsBatchInstallResult(successCount, targets.Count, needsUac, details, message);
    }

    /// <summary>
    /// Opens the plugins folder in Explorer, creating it first when missing. If creation fails, it
    /// opens the parent folder (bin\win_x64) or, failing that, the game root.
    /// </summary>
    public static (bool Success, string Message) OpenPluginsFolder(ScsGameInstallInfo game)
    {
        if (game.Status == ScsPluginStatus.GameNotFound || string.IsNullOrWhiteSpace(game.PluginsDirectory))
        {
            return (false, $"{game.GameName} was not found in Steam libraries.");
        }

        var folder = game.PluginsDirectory;
        if (!Directory.Exists(folder))
        {
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch
            {
                var parent = Path.GetDirectoryName(folder);
                // GetDirectoryName returns null for a drive root, and Directory.Exists(null) is
                // false, so that case falls through to the game root.
                folder = Directory.Exists(parent) ? parent! : game.GameRootPath;
            }
        }

        // Catches a fallback folder that also does not exist.
        if (!Directory.Exists(folder))
        {
            return (false, $"Folder does not exist: {folder}");
        }

        try
        {
            // The folder is quoted so paths with spaces reach Explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
            return (true, $"Opened {folder}");
        }
        catch (Exception ex)
        {
            return (false, $"Failed to open Explorer: {ex.Message}");
        }
    }

    /// <summary>
    /// True only when both files exist, have the same non-zero length and the same SHA-256 digest.
    /// The length check returns early, so files of different sizes are never hashed.
    /// </summary>
    internal static bool VerifyFileMatches(string sourcePath, string destPath)
    {
        if (!File.Exists(sourcePath) || !File.Exists(destPath))
        {
            return false;
        }

        var sourceInfo = new FileInfo(sourcePath);
        var destInfo = new FileInfo(destPath);
        if (sourceInfo.Length != destInfo.Length || sourceInfo.Length == 0)
        {
            return false;
        }

        using var sourceStream = File.OpenRead(sourcePath);
        using var destStream = File.OpenRead(destPath);
        var sourceHash = SHA256.HashData(sourceStream);
        var destHash = SHA256.HashData(destStream);
        // Returns true only when both digests have equal length and identical bytes.
        return CryptographicOperations.FixedTimeEquals(sourceHash, destHash);
    }

    /// <summary>
    /// Writes a temporary cmd script with one mkdir and copy step per target and runs it through
    /// cmd with the runas verb. It waits up to 30000 ms (30 seconds), requires exit code 0, and
    /// then hash-checks every destination. The script is deleted on every path through finally.
    /// </summary>
    private static (bool Success, string Message) TryInstallElevated(
        string sourceDllPath,
        IReadOnlyList<ScsGameInstallInfo> targets)
    {
        // The N format gives 32 hex digits without dashes, so each call gets its own script name.
        var tempCmd = Path.Combine(Path.GetTempPath(), $"dalravia-scs-install-{Guid.NewGuid():N}.cmd");
        try
        {
            // File.WriteAllLines writes UTF-8 without a BOM, so cmd is switched to code page 65001
            // before it reads a line that holds a path.
            var lines = new List<string> { "@echo off", "chcp 65001 >nul", "setlocal" };
            foreach (var game in targets)
            {
                // Quotes are removed so they cannot end the quoted argument early, and % is
                // doubled so cmd does not expand variables; C:\100%\x becomes C:\100%%\x, which
                // the script reads back as C:\100%\x.
                var dir = game.PluginsDirectory.Replace("\"", string.Empty).Replace("%", "%%");
                var dest = Path.Combine(dir, "scs-telemetry.dll");
                var source = sourceDllPath.Replace("\"", string.Empty).Replace("%", "%%");
                lines.Add($"if not exist \"{dir}\" mkdir \"{dir}\"");
                lines.Add($"copy /Y \"{source}\" \"{dest}\" >nul");
                // Stops at the first failed copy with exit code 1, so later targets are not
                // attempted.
                lines.Add("if errorlevel 1 exit /b 1");
            }

            lines.Add("exit /b 0");
            File.WriteAllLines(tempCmd, lines);

            // UseShellExecute must be true for the runas verb to raise the UAC prompt.
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{tempCmd}\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });

            // Process.Start can return null instead of a process, so that case gets its own
            // message.
            if (proc is null)
            {
                return (false, "Could not start elevated installer process.");
            }

            if (!proc.WaitForExit(30000))
            {
                return (false, "Elevated plugin installation timed out.");
            }

            if (proc.ExitCode != 0)
            {
                return (false, $"Elevated plugin copy failed with exit code {proc.ExitCode}.");
            }

            // A single mismatch fails the whole elevated run, even if other targets matched.
            foreach (var game in targets)
            {
                var dest = Path.Combine(game.PluginsDirectory, "scs-telemetry.dll");
                if (!VerifyFileMatches(sourceDllPath, dest))
                {
                    return (false, $"Verification failed after elevated copy to {game.PluginsDirectory}.");
                }
            }

            return (true, "Elevated plugin installation succeeded.");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 is the case this code reports as the user cancelling the prompt.
            return (false, "Administrator permission was cancelled by user.");
        }
        catch (Exception ex)
        {
            return (false, $"Elevated plugin installation failed: {ex.Message}");
        }
        finally
        {
            // Errors while deleting the script are ignored, so they cannot replace the result
            // already being returned.
            try
            {
                if (File.Exists(tempCmd))
                {
                    File.Delete(tempCmd);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Tries the current user's SteamPath first, then InstallPath under the 32-bit-view HKLM key,
    /// then the native HKLM key. Any registry exception gives null.
    /// </summary>
    private static string? ReadSteamInstallPath()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            var path = key?.GetValue("SteamPath") as string;
            if (!string.IsNullOrWhiteSpace(path))
            {
                // SteamPath is stored with forward slashes, so c:/program files (x86)/steam
                // becomes c:\program files (x86)\steam.
                return path.Replace('/', '\\');
            }

            using var hklm32 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
            path = hklm32?.GetValue("InstallPath") as string;
            if (!string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            using var hklm = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam");
            // May return null or blank text; GetSteamLibraryRoots checks for both before using it.
            return hklm?.GetValue("InstallPath") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matches "path", one or more whitespace characters, then a non-empty quoted value with no
    /// inner quote, captured as the group named path. IgnoreCase also accepts "Path".
    /// </summary>
    [GeneratedRegex("\"path\"\\s+\"(?<path>[^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex PathKeyRegex();
}
