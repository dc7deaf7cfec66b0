/*
 * States DetectScsGames assigns, from game not found to plugin DLL present.
 */
namespace DalraVia.Games.ScsTruckSim;

public enum ScsPluginStatus
{
    GameNotFound,
    PluginFolderMissing,
    PluginDllMissing,
    Installed,
}
