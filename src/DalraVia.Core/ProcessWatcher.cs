using System.Diagnostics;

namespace DalraVia.Core;

/// <summary>
/// Finds a running sim by its process name and reports the id its adapter uses.
/// </summary>
public sealed class ProcessWatcher
{
    /// <summary>
    /// Process names (without .exe) of each sim, matched without regard to case.
    /// </summary>
    private static readonly Dictionary<string, string> SimIdsByProcessName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["eurotrucks2"] = "ets2",
        ["amtrucks"] = "ats",
        ["ForzaHorizon4"] = "forza",
        ["ForzaHorizon5"] = "forza",
        ["ForzaMotorsport7"] = "forza",
        ["ForzaMotorsport"] = "forza",
        ["F1_23"] = "f1",
        ["F1_24"] = "f1",
        ["F1_25"] = "f1",
        ["mysummercar"] = "msc",
    };

    private readonly object _sync = new();
    private long _lastScanMs;
    private bool _scanned;
    private string? _lastSimId;

    public static string? SimIdForProcessName(string processName) =>
        SimIdsByProcessName.GetValueOrDefault(processName);

    /// <summary>
    /// Returns the id of the first running sim, or null. A scan is reused for maxScanAgeMs, since
    /// the engine asks on every tick.
    /// </summary>
    public string? DetectActiveSimId(int maxScanAgeMs)
    {
        lock (_sync)
        {
            long now = Environment.TickCount64;
            if (_scanned && now - _lastScanMs < maxScanAgeMs) return _lastSimId;

            _lastSimId = ScanProcesses();
            _lastScanMs = now;
            _scanned = true;
            return _lastSimId;
        }
    }

    private static string? ScanProcesses()
    {
        string? found = null;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (found != null) continue;
                try
                {
                    found = SimIdForProcessName(process.ProcessName);
                }
                catch
                {
                    // The process may have exited during the scan.
                }
            }
        }
        return found;
    }
}
