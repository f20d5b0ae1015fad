/*
 * Runs a single-instance tray application that drives a VPN through one shared static controller.
 * Startup claims a named mutex. A second launch signals a named event instead and quits. A
 * background thread in the first instance turns each signal into a ShowWindow call on the
 * dispatcher. Tray toggle and set requests go through RunAsync, and two dispatcher timers poll
 * status and check for updates. The _exiting flag, set by ExitApp and PrepareForUpdate, keeps the
 * window from reopening and lets the listener thread end.
 */
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using VpnKnapp.Infrastructure;
using VpnKnapp.Services;

namespace VpnKnapp;

public partial class App : Application
{
    private const string MutexName = "RalroDex.VpnKnapp.Instans";
    private const string ShowEventName = "RalroDex.VpnKnapp.Visa";

    private Mutex? _mutex;
    private EventWaitHandle? _showEvent;
    private readonly DispatcherTimer _statusTimer = new();
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(12) };
    private TrayIcon? _tray;
    private MainWindow? _window;
    private bool _exiting;

    public static new App Current => (App)Application.Current;
    public static VpnController Vpn { get; } = new();
    public UpdateInfo? PendingUpdate { get; private set; }
    public event Action? PendingUpdateChanged;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandled;

        // The out value is true only when this call created the mutex, so false means another
        // process already owns it.
        _mutex = new Mutex(true, MutexName, out var instanceRunning);
        if (!instanceRunning)
        {
            // Redan igång: be den att visa sig och avsluta denna.
            try { EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { }
            // This process shuts down whether or not the signal arrived, because any failure from
            // OpenExisting is swallowed.
            Shutdown();
            return;
        }

        // With AutoReset, each Set releases a single WaitOne, so one signal leads to one
        // ShowWindow call.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        new Thread(() =>
        {
            while (_showEvent.WaitOne())
            {
                // ExitApp sets the event once more, so the thread wakes here, sees _exiting and
                // ends.
                if (_exiting) return;
                // ShowWindow touches WPF objects, so it is queued to the UI thread rather than run
                // on this one.
                Dispatcher.BeginInvoke(new Action(ShowWindow));
            }
        }) { IsBackground = true, Name = "VpnKnapp-visa" }.Start();

        _tray = new TrayIcon();
        _tray.ToggleRequested += async () => await RunAsync(() => Vpn.ToggleAsync());
        _tray.SetRequested += async on => await RunAsync(() => Vpn.SetAsync(on));
        _tray.RefreshRequested += async () => { if (!Vpn.IsBusy) await Vpn.RefreshAsync(); };
        _tray.OpenRequested += () => ShowWindow();
        _tray.RouterRequested += () => Native.Open(SafeRouterUrl());
        _tray.ExitRequested += ExitApp;

        // Every status update, including timer refreshes, repaints the tray with the controller's
        // current busy flag.
        Vpn.StatusChanged += s => _tray?.SetStatus(s, Vpn.IsBusy);
        _tray.SetStatus(Vpn.Status, false);

        // A tick is skipped while a toggle or set is running, so polling does not overlap a user
        // action.
        _statusTimer.Tick += async (_, _) => { if (!Vpn.IsBusy) await Vpn.RefreshAsync(); };
        ApplyStatusInterval();

        var startedFromAutostart = e.Args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));
        // The window stays hidden only when the app is configured and was launched with --tray in
        // any letter case, so a first run shows it.
        if (!AppSettings.Current.IsConfigured || !startedFromAutostart)
            ShowWindow();

        // Fire-and-forget: the result reaches the tray through StatusChanged, not through this
        // task.
        _ = Vpn.RefreshAsync();
        StartUpdateChecks();
    }

    private async Task RunAsync(Func<Task<VpnStatus>> action)
    {
        // Before configuration, tray actions open the settings view instead of running. While the
        // controller is busy, requests are dropped. Otherwise the tray shows busy during the
        // action and can notify the result, flagged when the state is Error.
        if (!AppSettings.Current.IsConfigured)
        {
            ShowWindow();
            _window?.ShowSettings();
            return;
        }
        if (Vpn.IsBusy) return;
        _tray?.SetStatus(Vpn.Status, busy: true);
        var status = await action();
        _tray?.SetStatus(status, busy: false);
        if (AppSettings.Current.ShowNotifications)
            _tray?.Notify(status.State == VpnState.Error ? "VpnKnapp – fel" : "VpnKnapp",
                status.Text,
                status.State == VpnState.Error);
    }

    public void ApplyStatusInterval()
    {
        _statusTimer.Stop();
        var minutes = AppSettings.Current.StatusIntervalMinutes;
        // Zero or negative minutes leaves polling stopped. For example, 5 gives a tick every five
        // minutes.
        if (minutes <= 0) return;
        _statusTimer.Interval = TimeSpan.FromMinutes(minutes);
        _statusTimer.Start();
    }

    public static string SafeRouterUrl()
    {
        // If NormalizeAddress throws, a fixed fallback address is returned, so the router menu
        // item still has something to open.
        try { return RouterClient.NormalizeAddress(AppSettings.Current.RouterAddress).ToString(); }
        catch { return "https://192.168.50.1:8443/"; }
    }

    /// <summary>Visa (eller skapa) huvudfönstret.</summary>
    public void ShowWindow()
    {
        if (_exiting) return;
        if (_window is null)
        {
            _window = new MainWindow();
            // Closing drops the reference, so the next call builds a fresh MainWindow.
            _window.Closed += (_, _) => _window = null;
        }
        _window.Show();
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// <summary>Avsluta helt. Kopplar inte från VPN:en.</summary>
    public void ExitApp()
    {
        // Set first so that a ShowWindow already queued by the listener thread returns without
        // effect.
        _exiting = true;
        _statusTimer.Stop();
        _updateTimer.Stop();
        _window?.CloseForReal();
        _tray?.Dispose();
        _tray = null;
        // Wakes the listener thread so it can observe _exiting and leave its loop.
        try { _showEvent?.Set(); } catch { }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        // ReleaseMutex throws when this thread does not own the mutex, for example in a second
        // instance or after PrepareForUpdate has released it, and the catch absorbs that.
        try { _mutex?.ReleaseMutex(); } catch { }
        _mutex?.Dispose();
        base.OnExit(e);
    }

    private void StartUpdateChecks()
    {
        // After clearing old downloads, checks run every 12 hours, plus once 20 seconds after
        // start via a one-shot timer that stops itself first.
        Updater.RemoveDownloads();
        _updateTimer.Tick += async (_, _) => await CheckForUpdateAsync(manual: false);
        _updateTimer.Start();
        var first = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        first.Tick += async (_, _) => { first.Stop(); await CheckForUpdateAsync(manual: false); };
        first.Start();
    }

    /// <summary>Returnerar ett statusmeddelande, eller tom sträng när inget ska visas.</summary>
    public async Task<string> CheckForUpdateAsync(bool manual)
    {
        var settings = AppSettings.Current;
        // Automatic checks obey the CheckForUpdates setting and the skipped version, while manual
        // checks ignore both.
        if (!manual && !settings.CheckForUpdates) return "";
        try
        {
            var info = await Updater.CheckAsync();
            if (info is null) return $"Du har den senaste versionen ({AppInfo.Version}).";
            if (!manual && info.Version == settings.SkippedVersion) return "";

            // fresh is false when this version is already pending, so repeated automatic checks
            // notify once per version while PendingUpdateChanged still fires each time.
            var fresh = PendingUpdate?.Version != info.Version;
            PendingUpdate = info;
            PendingUpdateChanged?.Invoke();

            if (fresh && !manual)
                _tray?.Notify("Ny version av VpnKnapp",
                    $"Version {info.Version} finns. Klicka här för att installera.", false);
            return $"Version {info.Version} finns. Klicka på Installera nu överst i fönstret.";
        }
        catch (Exception ex)
        {
            // Failures become a message rather than an exception. The automatic callers discard
            // the returned text.
            return "Det gick inte att leta efter uppdateringar just nu.\n" + ex.Message;
        }
    }

    /// <summary>Dra tillbaka allt så att uppdateraren kan ersätta filerna.</summary>
    public void PrepareForUpdate()
    {
        // Unlike ExitApp, this leaves the window open and does not call Shutdown. Releasing the
        // mutex lets a newly started process claim it.
        _exiting = true;
        _statusTimer.Stop();
        _updateTimer.Stop();
        _tray?.Dispose();
        _tray = null;
        try { _mutex?.ReleaseMutex(); } catch { }
    }

    public void SkipPendingUpdate()
    {
        if (PendingUpdate is null) return;
        // The version is saved so later automatic checks stay silent for it.
        AppSettings.Current.SkippedVersion = PendingUpdate.Version;
        AppSettings.Current.Save();
        PendingUpdate = null;
        PendingUpdateChanged?.Invoke();
    }

    private static void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show("Ett oväntat fel inträffade:\n\n" + e.Exception.Message,
            $"{AppInfo.Name} {AppInfo.DisplayVersion}", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled keeps the application running after the message box.
        e.Handled = true;
    }
}
