/*
 * Two immutable records: one describes a detected game install and its plugin status, the other
 * the outcome of installing the plugin across detected games.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace DalraVia.Games.ScsTruckSim;

public sealed record ScsGameInstallInfo(
    string GameId,
    string GameName,
    string GameRootPath,
    string PluginsDirectory,
    ScsPluginStatus Status,
    string FoundPluginPath = ""
);

public sealed record ScsBatchInstallResult(
    int InstalledCount,
    int TotalDetected,
    bool UsedElevation,
    IReadOnlyList<string> Details,
    string SummaryMessage
);
