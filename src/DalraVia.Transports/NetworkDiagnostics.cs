/*
 * Finds the IPv4 endpoints this PC can offer a phone and reads each adapter's IPv4 route metric
 * through the Windows IP Helper API. It ranks USB tethering adapters ahead of LAN or Wi‑Fi and
 * warns when the tethering metric could pull the PC's own internet traffic onto the phone. Other
 * helpers compute subnet broadcast addresses, run elevated netsh commands to change a metric or
 * open firewall ports, start adb reverse forwarding and build the pairing URL. Every member is
 * static and shares no state, and adapters are classified only by case-insensitive substring
 * matches on their name and description.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using DalraVia.Protocol;

namespace DalraVia.Transports;

/// <summary>
/// The category comes only from IsUsbTetheringAdapter; any adapter that passes the filters without
/// matching it counts as LanOrWifi.
/// </summary>
public enum NicCategory
{
    LanOrWifi,
    UsbTethering
}

/// <summary>
/// One record per IPv4 address, so an adapter with two addresses yields two records with the same
/// name, index and metric. InterfaceIndex is 0 and Ipv4Metric is null when the adapter's IPv4
/// properties could not be read.
/// </summary>
public sealed record NetworkEndpointInfo(
    string InterfaceName,
    string Description,
    string IpAddress,
    int InterfaceIndex,
    uint? Ipv4Metric,
    NicCategory Category);

/// <summary>
/// Endpoints is already sorted. PreferredEndpoint is the first USB entry, else the first LAN entry,
/// else null. MetricWarningMessage is non-null only when HasUsbMetricRisk is true.
/// </summary>
public sealed record NetworkDiagnosticsSummary(
    IReadOnlyList<NetworkEndpointInfo> Endpoints,
    NetworkEndpointInfo? PreferredEndpoint,
    bool HasUsbMetricRisk,
    string? MetricWarningMessage);

public static class NetworkInterfaceHelper
{
    /// <summary>
    /// Managed copy of the native row that GetIpInterfaceEntry fills by reference, so field order,
    /// types and sequential layout must match the native struct. Reordering, removing or resizing a
    /// field, including the 16-entry ZoneIndices array, would shift every later field and Metric
    /// would read the wrong bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_IPINTERFACE_ROW
    {
        public ushort Family;
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public uint MaxReassemblySize;
        public ulong InterfaceIdentifier;
        public uint MinRouterAdvertisementInterval;
        public uint MaxRouterAdvertisementInterval;
        public byte AdvertisingEnabled;
        public byte ForwardingEnabled;
        public byte WeakHostSend;
        public byte WeakHostReceive;
        public byte UseAutomaticMetric;
        public byte UseNeighborUnreachabilityDetection;
        public byte ManagedAddressConfigurationSupported;
        public byte OtherStatefulConfigurationSupported;
        public byte AdvertiseDefaultRoute;
        public uint RouterDiscoveryBehavior;
        public uint DadTransmits;
        public uint BaseReachableTime;
        public uint RetransmitTime;
        public uint PathMtuDiscoveryTimeout;
        public uint LinkLocalAddressBehavior;
        public uint LinkLocalAddressTimeout;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public uint[] ZoneIndices;
        public uint SitePrefixLength;
        public uint Metric;
        public uint NlMtu;
        public byte Connected;
        public byte SupportsWakeUpPatterns;
        public byte SupportsNeighborDiscovery;
        public byte SupportsRouterDiscovery;
        public uint ReachableTime;
        public byte TransmitOffload;
        public byte ReceiveOffload;
        public byte DisableDefaultRoutes;
    }

    /// <summary>
    /// Returns 0 on success and a Win32 error code otherwise; Family and InterfaceIndex must be set
    /// in the row before the call.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    private static extern int GetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row);

    /// <summary>
    /// Called only with an index greater than zero; InspectActiveEndpoints passes 0 straight
    /// through as an unknown metric.
    /// </summary>
    private static uint? TryGetIpv4InterfaceMetric(uint interfaceIndex)
    {
        // InterNetwork is AF_INET, so this asks for the IPv4 settings of the interface. A non-zero
        // result means no row was found or the call failed, and the metric is reported as unknown.
        var row = new MIB_IPINTERFACE_ROW { Family = (ushort)AddressFamily.InterNetwork, InterfaceIndex = interfaceIndex };
        int result = GetIpInterfaceEntry(ref row);
        return result == 0 ? row.Metric : null;
    }

    /// <summary>
    /// Collects one endpoint per usable IPv4 address on each up adapter, sorts them, picks the
    /// preferred endpoint and compares the best USB and LAN metrics. Returns an empty list and a
    /// null preferred endpoint when nothing qualifies.
    /// </summary>
    public static NetworkDiagnosticsSummary InspectActiveEndpoints()
    {
        var endpoints = new List<NetworkEndpointInfo>();

        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;

            var description = ni.Description ?? string.Empty;
            var name = ni.Name ?? string.Empty;
            // Tethering is checked before the virtual-adapter filter, so an adapter that matches
            // both keyword lists is kept as UsbTethering.
            bool isUsbTethering = IsUsbTetheringAdapter(name, description);

            if (!isUsbTethering && IsVirtualBridgeNoise(name, description))
                continue;

            var ipProps = ni.GetIPProperties();
            IPv4InterfaceProperties? ipv4Props = null;

            // Reading IPv4 properties can throw for some adapters; the exception is swallowed so
            // the adapter is still listed, with index 0 and no metric.
            try
            {
                if (ni.Supports(NetworkInterfaceComponent.IPv4))
                    ipv4Props = ipProps.GetIPv4Properties();
            }
            catch { }

            int interfaceIndex = ipv4Props?.Index ?? 0;
            uint? metric = interfaceIndex > 0 ? TryGetIpv4InterfaceMetric((uint)interfaceIndex) : null;

            foreach (var ipInfo in ipProps.UnicastAddresses)
            {
                if (ipInfo.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(ipInfo.Address)) continue;

                string ipText = ipInfo.Address.ToString();
                // Skips the 169.254.x.x link-local range, so self-assigned addresses never become
                // endpoints.
                if (ipText.StartsWith("169.254.", StringComparison.Ordinal))
                    continue;

                endpoints.Add(new NetworkEndpointInfo(
                    name,
                    description,
                    ipText,
                    interfaceIndex,
                    metric,
                    isUsbTethering ? NicCategory.UsbTethering : NicCategory.LanOrWifi));
            }
        }

        // USB entries sort first, then by ascending metric, with an unknown metric sorted as
        // uint.MaxValue, which puts it last. Example: USB 25, LAN 35 and LAN unknown sort as USB
        // 25, LAN 35, LAN unknown. OrderBy is stable, so ties keep enumeration order.
        var ordered = endpoints
            .OrderBy(e => e.Category == NicCategory.UsbTethering ? 0 : 1)
            .ThenBy(e => e.Ipv4Metric ?? uint.MaxValue)
            .ToList();

        var usb = ordered.FirstOrDefault(e => e.Category == NicCategory.UsbTethering);
        var lan = ordered.FirstOrDefault(e => e.Category == NicCategory.LanOrWifi);

        bool hasMetricRisk = false;
        string? warning = null;
        // Windows prefers the lower metric, so the risk is raised on equality too. Example: USB 25
        // and LAN 35 give 25 <= 35, so the warning is set. If either metric is unknown, no warning
        // is produced.
        if (usb is { Ipv4Metric: not null } && lan is { Ipv4Metric: not null } &&
            usb.Ipv4Metric.Value <= lan.Ipv4Metric.Value)
        {
            hasMetricRisk = true;
            warning = $"USB Tethering ({usb.IpAddress}, metric {usb.Ipv4Metric}) <= LAN ({lan.IpAddress}, metric {lan.Ipv4Metric}). PC internet may route through phone.";
        }

        return new NetworkDiagnosticsSummary(ordered, usb ?? lan, hasMetricRisk, warning);
    }

    /// <summary>
    /// All active IPv4 subnet broadcast addresses (e.g. 192.168.1.255, 192.168.43.255).
    /// </summary>
    public static IReadOnlyList<IPAddress> GetSubnetBroadcastAddresses()
    {
        // Unlike InspectActiveEndpoints, this has no tethering exemption, so an adapter matching a
        // virtual-adapter keyword is dropped even if it is a tethering adapter. Two addresses on
        // the same subnet each add the same broadcast address.
        var broadcasts = new List<IPAddress>();

        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            if (IsVirtualBridgeNoise(ni.Name, ni.Description))
                continue;

            foreach (var ipInfo in ni.GetIPProperties().UnicastAddresses)
            {
                if (ipInfo.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                var addrBytes = ipInfo.Address.GetAddressBytes();
                // Skips 169.254.x.x link-local addresses, like InspectActiveEndpoints does.
                if (addrBytes[0] == 169 && addrBytes[1] == 254) continue;

                var maskBytes = ipInfo.IPv4Mask?.GetAddressBytes() ?? Array.Empty<byte>();
                // A null mask becomes an empty array, so any address without a 4-byte mask is
                // skipped.
                if (maskBytes.Length != 4) continue;

                var broadcast = new byte[4];
                for (int i = 0; i < 4; i++)
                    broadcast[i] = (byte)(addrBytes[i] | ~maskBytes[i]);

                broadcasts.Add(new IPAddress(broadcast));
            }
        }

        return broadcasts;
    }

    /// <summary>
    /// Public so that callers classify adapters the same way. Name and description are joined with
    /// a space, so a keyword can match in either one. The short "NCM" keyword matches any name or
    /// description containing those three letters.
    /// </summary>
    public static bool IsUsbTetheringAdapter(string name, string description)
    {
        var combined = name + " " + description;
        return combined.Contains("RNDIS", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("NCM", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("Android", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("Tethering", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("USB Ethernet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any keyword match marks the adapter as a virtual, bridge or VPN adapter, and both
    /// enumeration methods skip it.
    /// </summary>
    private static bool IsVirtualBridgeNoise(string name, string description)
    {
        var combined = name + " " + description;
        return combined.Contains("vEthernet", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("WSL", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("VMware", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("WireGuard", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("Tailscale", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("ZeroTier", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("Wintun", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("TAP-Windows", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("OpenVPN", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("NordLynx", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("Mullvad", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("Radmin", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("Hamachi", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Windows prefers the route with the lower metric, so raising an interface's metric to the
    /// default 500 makes other adapters win route selection. Runs netsh through the elevation
    /// prompt, and success reflects only netsh's exit code.
    /// </summary>
    public static async Task<(bool Success, string Message)> TrySetInterfaceMetricAsync(int interfaceIndex, int metric = 500)
    {
        if (interfaceIndex <= 0) return (false, "Invalid interface index.");
        return await RunElevatedCommandAsync("netsh", $"interface ipv4 set interface {interfaceIndex} metric={metric}").ConfigureAwait(false);
    }

    public static async Task<(bool Success, string Message)> TryConfigureWindowsFirewallAsync(int tcpPort, int udpPort, int discoveryPort)
    {
        // The commands are joined with &, so each one runs whatever the previous one returned.
        // Deleting each rule before adding it keeps reruns from creating duplicate rules, and the
        // delete output is discarded because the rule may not exist yet. cmd's exit code is that
        // of the last command, the UDP rule add.
        string script = $"netsh advfirewall firewall delete rule name=\"DalraVia Bridge TCP\" >nul 2>&1 & " +
                        $"netsh advfirewall firewall add rule name=\"DalraVia Bridge TCP\" dir=in action=allow protocol=TCP localport={tcpPort} profile=private,public & " +
                        $"netsh advfirewall firewall delete rule name=\"DalraVia Bridge UDP\" >nul 2>&1 & " +
                        $"netsh advfirewall firewall add rule name=\"DalraVia Bridge UDP\" dir=in action=allow protocol=UDP localport={udpPort},{discoveryPort} profile=private,public";
        return await RunElevatedCommandAsync("cmd.exe", "/c " + script).ConfigureAwait(false);
    }

    /// <summary>
    /// adb reverse makes connections to tcpPort on the device reach the same port on this PC.
    /// Output is redirected so the message can carry adb's own text.
    /// </summary>
    public static async Task<(bool Success, string Message)> TryRunAdbReverseAsync(int tcpPort)
    {
        string? adbPath = FindAdbExecutable();
        if (adbPath is null) return (false, "adb.exe not found in PATH or %LOCALAPPDATA%\\Android\\Sdk\\platform-tools.");

        try
        {
            using var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = adbPath,
                    Arguments = $"reverse tcp:{tcpPort} tcp:{tcpPort}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            proc.Start();
            string stdout = await proc.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            string stderr = await proc.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await proc.WaitForExitAsync().ConfigureAwait(false);
            // On failure stderr is preferred, and stdout is used only when stderr is blank.
            return proc.ExitCode == 0
                ? (true, $"adb reverse tcp:{tcpPort} active. {stdout}".Trim())
                : (false, string.IsNullOrWhiteSpace(stderr) ? stdout : stderr.Trim());
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// The default SDK folder under local application data is checked first, then each PATH entry
    /// in order. The first adb.exe that exists wins, and null is returned when none is found.
    /// </summary>
    private static string? FindAdbExecutable()
    {
        string platformToolsAdb = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Android", "Sdk", "platform-tools", "adb.exe");
        if (File.Exists(platformToolsAdb)) return platformToolsAdb;

        string? pathVar = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrEmpty(pathVar))
        {
            foreach (var dir in pathVar.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = Path.Combine(dir.Trim(), "adb.exe");
                if (File.Exists(candidate)) return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Verb "runas" needs UseShellExecute set to true, and output cannot then be redirected, so
    /// only the exit code reports the outcome. Every failure, including a thrown exception, is
    /// returned as a false result instead of being rethrown.
    /// </summary>
    private static async Task<(bool Success, string Message)> RunElevatedCommandAsync(string fileName, string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var proc = Process.Start(psi);
            // Process.Start can return null when no new process is started.
            if (proc is null) return (false, "Process failed to launch.");
            await proc.WaitForExitAsync().ConfigureAwait(false);
            return proc.ExitCode == 0
                ? (true, "Configuration applied successfully.")
                : (false, $"Command exited with code {proc.ExitCode}.");
        }
        catch (System.ComponentModel.Win32Exception w32) when (w32.NativeErrorCode == 1223)
        {
            // Native error 1223 is the code Windows raises when the elevation prompt is declined.
            return (false, "Elevation cancelled by user.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}

public static class QrPairingUriBuilder
{
    /// <summary>
    /// Host name, IP and token are each escaped with Uri.EscapeDataString so reserved characters
    /// cannot break the query string; the ports are integers and need no escaping. A null or
    /// whitespace hostName falls back to the machine name.
    /// </summary>
    public static string BuildPairingUrl(string ipAddress, string pairingToken, int tcpPort = ProtocolConstants.DefaultTcpPort, int udpPort = ProtocolConstants.DefaultUdpPort, string? hostName = null)
    {
        string safeName = Uri.EscapeDataString(string.IsNullOrWhiteSpace(hostName) ? Environment.MachineName : hostName);
        string safeIp = Uri.EscapeDataString(ipAddress);
        string safeToken = Uri.EscapeDataString(pairingToken);
        return $"https://pairing.example/dalravia/pair?ip={safeIp}&ws={tcpPort}&udp={udpPort}&tok={safeToken}&name={safeName}";
    }
}
