using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DalraVia.Core;
using DalraVia.Games.ScsTruckSim;
using DalraVia.Transports;
using QRCoder;

namespace DalraVia.App;

/// <summary>
/// The main window: live status, mode, pairing, network tools, devices and the SCS plugin. Its
/// data context is the localization store, so every label follows the language.
/// </summary>
public partial class MainWindow : Window
{
    private readonly BridgeRuntime _runtime;
    private readonly LocalizationStore _loc;
    private readonly Action _quit;
    private readonly NetworkDiagnosticsSummary _network;
    private readonly string? _pairingUrl;
    private IReadOnlyList<ScsGameInstallInfo> _scsGames = [];

    public MainWindow(BridgeRuntime runtime, LocalizationStore loc, Action quit)
    {
        _runtime = runtime;
        _loc = loc;
        _quit = quit;
        InitializeComponent();
        DataContext = loc;

        var engine = runtime.Engine;
        (engine.Mode switch
        {
            BridgeMode.MockHighwayTruck => ModeMockTruckRadio,
            BridgeMode.MockGt3Race => ModeMockRaceRadio,
            _ => ModeAutoRadio
        }).IsChecked = true;
        ForegroundGuardCheck.IsChecked = engine.InputInjector.ForegroundGuardEnabled;
        UdpListenersCheck.IsChecked = runtime.Forza.IsListening;

        _network = NetworkInterfaceHelper.InspectActiveEndpoints();
        var endpoint = _network.PreferredEndpoint;
        EndpointText.Text = endpoint is null ? "—" : $"{endpoint.InterfaceName} · {endpoint.IpAddress}";
        MetricWarningText.Text = _network.MetricWarningMessage ?? string.Empty;
        if (endpoint is not null && runtime.Lan.PairingToken is { } token)
        {
            _pairingUrl = QrPairingUriBuilder.BuildPairingUrl(endpoint.IpAddress, token, runtime.Lan.TcpPort, runtime.Lan.UdpPort);
            QrImage.Source = LoadPng(PngByteQRCodeHelper.GetQRCode(_pairingUrl, QRCodeGenerator.ECCLevel.M, 8));
        }
        CopyLinkButton.IsEnabled = _pairingUrl is not null;

        RescanScsGames();
        engine.StatusUpdated += OnStatusUpdated;
        Closed += (_, _) => engine.StatusUpdated -= OnStatusUpdated;
    }

    private static BitmapImage LoadPng(byte[] png)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        return image;
    }

    private void OnStatusUpdated(BridgeStatusSnapshot status) => Dispatcher.BeginInvoke(() => ShowStatus(status));

    private void ShowStatus(BridgeStatusSnapshot status)
    {
        StatusText.Text = !_runtime.Lan.IsRunning ? _loc.StatusError
            : status.SessionActive ? _loc.StatusActive
            : _loc.StatusWaiting;
        SimText.Text = $"{status.ActiveSimName} · {status.EngineHz:F0} Hz";
        var core = status.Telemetry.Core;
        SpeedText.Text = $"{core.SpeedKmh:F0}";
        GearText.Text = core.Gear switch { < 0 => "R", 0 => "N", _ => core.Gear.ToString() };
        RpmText.Text = $"{core.Rpm:F0}";
        BluetoothStatusText.Text = _runtime.Bluetooth.StatusText;
        DevicesList.ItemsSource = status.Clients
            .Select(c => $"{c.ClientName} · {c.ActiveTransport} · {c.RemoteEndpoint} · {c.CurrentHz:F0} Hz")
            .ToList();
        NoDevicesText.Visibility = status.Clients.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnLanguageClick(object sender, RoutedEventArgs e) => _loc.CurrentLanguage = (string)((Button)sender).Tag;

    private void OnModeChecked(object sender, RoutedEventArgs e)
    {
        _runtime.Engine.Mode = sender == ModeMockTruckRadio ? BridgeMode.MockHighwayTruck
            : sender == ModeMockRaceRadio ? BridgeMode.MockGt3Race
            : BridgeMode.AutoDetect;
    }

    private void OnForegroundGuardClick(object sender, RoutedEventArgs e) =>
        _runtime.Engine.InputInjector.ForegroundGuardEnabled = ForegroundGuardCheck.IsChecked == true;

    private void OnUdpListenersClick(object sender, RoutedEventArgs e)
    {
        bool enabled = UdpListenersCheck.IsChecked == true;
        _runtime.Forza.SetListeningEnabled(enabled);
        _runtime.F1.SetListeningEnabled(enabled);
        _runtime.MySummerCar.SetListeningEnabled(enabled);
    }

    private void OnCopyLinkClick(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_pairingUrl!);
        CopiedText.Visibility = Visibility.Visible;
    }

    private void OnAdvancedNetworkClick(object sender, RoutedEventArgs e) =>
        AdvancedNetworkPanel.Visibility = AdvancedNetworkPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    private async void OnAdbReverseClick(object sender, RoutedEventArgs e) =>
        NetworkResultText.Text = (await NetworkInterfaceHelper.TryRunAdbReverseAsync(_runtime.Lan.TcpPort)).Message;

    private async void OnFirewallClick(object sender, RoutedEventArgs e) =>
        NetworkResultText.Text = (await NetworkInterfaceHelper.TryConfigureWindowsFirewallAsync(_runtime.Lan.TcpPort, _runtime.Lan.UdpPort, _runtime.Lan.DiscoveryPort)).Message;

    private async void OnFixMetricClick(object sender, RoutedEventArgs e)
    {
        var usb = _network.Endpoints.FirstOrDefault(ep => ep.Category == NicCategory.UsbTethering);
        NetworkResultText.Text = (await NetworkInterfaceHelper.TrySetInterfaceMetricAsync(usb?.InterfaceIndex ?? 0)).Message;
    }

    private void RescanScsGames()
    {
        _scsGames = SteamLibraryLocator.DetectScsGames();
        ScsGamesList.ItemsSource = _scsGames;
    }

    private void OnInstallDllClick(object sender, RoutedEventArgs e)
    {
        var game = (ScsGameInstallInfo)((FrameworkElement)sender).DataContext;
        PluginResultText.Text = SteamLibraryLocator.InstallPluginDll(game, Path.Combine(AppContext.BaseDirectory, "scs-telemetry.dll")).Message;
        RescanScsGames();
    }

    private void OnOpenPluginsFolderClick(object sender, RoutedEventArgs e) =>
        PluginResultText.Text = SteamLibraryLocator.OpenPluginsFolder((ScsGameInstallInfo)((FrameworkElement)sender).DataContext).Message;

    private void OnInstallLocalDllClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Plugin DLL (*.dll)|*.dll" };
        if (dialog.ShowDialog(this) != true) return;
        PluginResultText.Text = SteamLibraryLocator.InstallPluginDllToAllDetected(_scsGames, dialog.FileName).SummaryMessage;
        RescanScsGames();
    }

    private void OnRescanClick(object sender, RoutedEventArgs e) => RescanScsGames();

    private void OnMinimizeTrayClick(object sender, RoutedEventArgs e) => Hide();

    private void OnQuitClick(object sender, RoutedEventArgs e) => _quit();
}
