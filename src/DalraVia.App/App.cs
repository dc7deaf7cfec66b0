/*
 * Runs the WPF desktop side of the bridge: at startup it builds the runtime for the chosen mode,
 * wires a tray icon and the main window to it, and then starts the engine. The tray tooltip
 * follows engine status events. The tray menu can reopen the window, switch the engine mode or
 * quit. Quitting from the tray menu, through the window's callback or by a remote request from the
 * engine all lead to RequestShutdown. It tears down the tray, gives the runtime a bounded time to
 * dispose and then ends the process.
 */
using System.Windows;
using System.Windows.Media;
using System.IO;
using System.Drawing;
using DalraVia.Core;

namespace DalraVia.App;

public partial class App : Application
{
    /// <summary>
    /// Mode the runtime is created with; the parameterless constructor passes auto-detection.
    /// </summary>
    private readonly BridgeMode _initialMode;
    private BridgeRuntime? _runtime;
    private MainWindow? _mainWindow;
    private System.Windows.Forms.NotifyIcon? _notifyIcon;
    private Icon? _activeTrayIcon;
    /// <summary>
    /// Set once by RequestShutdown and checked by the status handler and its queued UI update, so
    /// no tray text is written after teardown begins.
    /// </summary>
    private bool _isShuttingDown;
    private readonly LocalizationStore _loc = new();

    public App() : this(BridgeMode.AutoDetect) { }

    public App(BridgeMode initialMode)
    {
        _initialMode = initialMode;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The runtime and the remote-shutdown subscription come before the tray and the window,
        // because both read _runtime.
        _runtime = Program.CreateRuntime(_initialMode);
        _runtime.Engine.BridgeShutdownRequested += OnRemoteShutdownRequested;
        InitializeTrayIcon();

        _mainWindow = new MainWindow(_runtime, _loc, RequestShutdown);
        // The window is shown before the engine starts, so the UI is up even when StartAsync
        // fails; a failure only produces a warning box and the app keeps running.
        _mainWindow.Show();

        try
        {
            await _runtime.Engine.StartAsync();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Transport startup warning: {ex.Message}", "DalraVia PC Bridge", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void InitializeTrayIcon()
    {
        _activeTrayIcon = LoadBrandTrayIcon();

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.BackColor = System.Drawing.Color.FromArgb(19, 24, 32);
        menu.ForeColor = System.Drawing.Color.FromArgb(244, 247, 250);
        menu.ShowImageMargin = false;

        var openItem = new System.Windows.Forms.ToolStripMenuItem("Open DalraVia Bridge");
        openItem.Click += (_, _) => ShowMainWindow();

        var autoModeItem = new System.Windows.Forms.ToolStripMenuItem("Mode: Auto-Detect Sim");
        // Each mode item sets the mode directly on the running engine and does nothing if the
        // runtime is already gone.
        autoModeItem.Click += (_, _) => { if (_runtime != null) _runtime.Engine.Mode = BridgeMode.AutoDetect; };

        var truckModeItem = new System.Windows.Forms.ToolStripMenuItem("Mode: Mock Euro Truck Simulator 2");
        truckModeItem.Click += (_, _) => { if (_runtime != null) _runtime.Engine.Mode = BridgeMode.MockHighwayTruck; };

        var raceModeItem = new System.Windows.Forms.ToolStripMenuItem("Mode: Mock Assetto Corsa");
        raceModeItem.Click += (_, _) => { if (_runtime != null) _runtime.Engine.Mode = BridgeMode.MockGt3Race; };

        var exitItem = new System.Windows.Forms.ToolStripMenuItem("Quit DalraVia");
        exitItem.Click += (_, _) => RequestShutdown();

        menu.Items.Add(openItem);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(autoModeItem);
        menu.Items.Add(truckModeItem);
        menu.Items.Add(raceModeItem);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(exitItem);

        _notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = _activeTrayIcon,
            Text = "DalraVia PC Bridge · Waiting for Sim",
            Visible = true,
            ContextMenuStrip = menu
        };

        _notifyIcon.DoubleClick += (_, _) => ShowMainWindow();

        if (_runtime != null) _runtime.Engine.StatusUpdated += OnEngineStatusUpdated;
    }

    private void OnEngineStatusUpdated(BridgeStatusSnapshot status)
    {
        if (_notifyIcon == null || _isShuttingDown) return;
        var tip = status.SessionActive
            ? $"DalraVia · {status.ActiveSimName} · {status.EngineHz:F0} Hz"
            : "DalraVia PC Bridge · Waiting for Sim";
        // Tooltip text is cut to its first 63 characters; a long sim name can push the active text
        // past that.
        if (tip.Length > 63)
        {
            tip = tip[..63];
        }

        // Queued on the UI dispatcher so the tray is touched on the UI thread, whatever thread
        // raised the event; the guard is repeated because shutdown may begin before the queued
        // work runs.
        Dispatcher.BeginInvoke(() =>
        {
            if (_notifyIcon == null || _isShuttingDown) return;
            _notifyIcon.Text = tip;
        });
    }

    private void ShowMainWindow()
    {
        if (_mainWindow == null) return;
        _mainWindow.Show();
        // Show alone does not change the window state, so a minimized window is restored
        // explicitly before activation.
        if (_mainWindow.WindowState == WindowState.Minimized)
        {
            _mainWindow.WindowState = WindowState.Normal;
        }
        _mainWindow.Activate();
    }

    private void OnRemoteShutdownRequested()
    {
        // Moves the engine's shutdown request onto the UI thread before running the normal
        // shutdown path.
        Dispatcher.BeginInvoke(RequestShutdown);
    }

    private async void RequestShutdown()
    {
        // Makes repeated calls from the menu, the window or a remote request a no-op after the
        // first.
        if (_isShuttingDown) return;
        _isShuttingDown = true;

        // Prevent tray text updates while runtime is stopping.
        if (_notifyIcon != null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }
        _activeTrayIcon?.Dispose();

        if (_runtime != null)
        {
            // Handlers are removed before disposal so the engine cannot call back into an app that
            // is being torn down.
            _runtime.Engine.StatusUpdated -= OnEngineStatusUpdated;
            _runtime.Engine.BridgeShutdownRequested -= OnRemoteShutdownRequested;

            try
            {
                // Waits for disposal or 1200 ms, whichever finishes first; a hung or faulted
                // dispose does not block exit, because WhenAny does not rethrow a faulted task.
                await Task.WhenAny(_runtime.DisposeAsync().AsTask(), Task.Delay(1200));
            }
            catch
            {
                // Best effort cleanup; process termination below is the final guarantee.
            }

            _runtime = null;
        }

        Shutdown();
        // Ends the process with code 0 even if runtime disposal is still running in the
        // background.
        Environment.Exit(0); // Hard ensure process death
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Covers exits that bypass RequestShutdown; after RequestShutdown has run, the tray icon
        // field is already null.
        _notifyIcon?.Dispose();
        _activeTrayIcon?.Dispose();
        base.OnExit(e);
    }

    private static System.Drawing.Icon LoadBrandTrayIcon()
    {
        try
        {
            // Loads the icon from the application's embedded resources through a pack URI; a
            // missing resource or a load error falls back to the stock application icon.
            var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/dalravia.ico"));
            if (resource != null)
            {
                using var stream = resource.Stream;
                return new System.Drawing.Icon(stream);
            }
        }
        catch
        {
            // fallback to generic icon below
        }

        return System.Drawing.SystemIcons.Application;
    }
}
