/*
 * Runs the main window: it shows the VPN status, turns the VPN on or off, chooses which router
 * devices go through the VPN profile, edits and tests the router settings, and installs a pending
 * update. It works against the shared App.Vpn controller, AppSettings.Current and App.Current. It
 * subscribes to their status and update events in the constructor and unsubscribes in OnClosed.
 * Four pages share the window, and whichever navigation radio button is checked picks the visible
 * one through its Tag. The devices page fetches from the router the first time it is opened.
 * Closing the window normally only hides it; CloseForReal or an update in progress lets it really
 * close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using VpnKnapp.Infrastructure;
using VpnKnapp.Services;

namespace VpnKnapp;

public partial class MainWindow : Window
{
    /// <summary>
    /// Native call into the desktop window manager, used only by UseDarkTitleBar; a nonzero return
    /// means the attribute was not accepted.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Set only by CloseForReal, so that OnClosing lets that one close through instead of hiding
    /// the window.
    /// </summary>
    private bool _reallyClose;
    /// <summary>
    /// True from the moment the user confirms an update until the download or install throws. While
    /// it is set the window may close, and ShowPendingUpdate leaves the update bar alone so the
    /// progress shown is not overwritten.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Set after the first successful load, so reopening the Devices page does not fetch from the
    /// router again; the Load button still reloads on demand.
    /// </summary>
    private bool _devicesLoaded;
    /// <summary>
    /// Sorted device rows. ViaVpn is settable on DeviceItem, so checkbox edits land on these same
    /// objects, and DevicesSave_Click reads them back from here.
    /// </summary>
    private List<DeviceItem> _devices = new();

    public MainWindow()
    {
        InitializeComponent();
        Title = $"{AppInfo.Name} {AppInfo.DisplayVersion}";

        VersionBadge.Text = AppInfo.DisplayVersion;
        VersionText.Text = AppInfo.Version;
        BuildText.Text = $"Byggd {AppInfo.BuildDate:yyyy-MM-dd}";

        AboutVersion.Text = "Version " + AppInfo.Version;
        AboutBuild.Text = $"Byggd {AppInfo.BuildDate:yyyy-MM-dd}";
        AboutDescription.Text = AppInfo.Description;
        AboutRuntime.Text = AppInfo.Runtime;
        AboutCopyright.Text = AppInfo.Copyright;

        // The window handle exists only from SourceInitialized on, so sizing and the DWM title-bar
        // calls have to wait for this event.
        SourceInitialized += (_, _) =>
        {
            Native.FitAndCenter(this, 900, 640, 0.94);

            UseDarkTitleBar();
            TaskbarIcon.Apply(this);
        };
        Loaded += (_, _) => TaskbarIcon.Apply(this);

        LoadSettings();
        // Shows the controller's current status before subscribing, so the page is filled even if
        // no StatusChanged event arrives.
        ShowStatus(App.Vpn.Status);

        App.Vpn.StatusChanged += OnStatusChanged;
        App.Current.PendingUpdateChanged += ShowPendingUpdate;
        // Called once by hand, so that an update already pending when the window is created shows
        // at once instead of waiting for the next change event.
        ShowPendingUpdate();

        // An unconfigured app opens on the Settings page; checking the radio button runs
        // Nav_Checked, which switches the page.
        if (!AppSettings.Current.IsConfigured)
            NavSettings.IsChecked = true;
    }

    public void CloseForReal()
    {
        // The flag must be set before Close, otherwise OnClosing cancels the close and only hides
        // the window.
        _reallyClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing the window hides it in the tray; the app keeps running.
        if (!_reallyClose && !_installing)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Detaches from the long-lived App objects so they stop calling into a closed window.
        App.Vpn.StatusChanged -= OnStatusChanged;
        App.Current.PendingUpdateChanged -= ShowPendingUpdate;
        base.OnClosed(e);
    }

    public void ShowSettings() => NavSettings.IsChecked = true;

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while InitializeComponent is still running, before every page
        // field is assigned, so the handler does nothing until all four exist.
        if (StatusPage is null || SettingsPage is null || AboutPage is null || DevicesPage is null) return;
        var page = (sender as RadioButton)?.Tag as string;
        StatusPage.Visibility = page == "Status" ? Visibility.Visible : Visibility.Collapsed;
        DevicesPage.Visibility = page == "Devices" ? Visibility.Visible : Visibility.Collapsed;

        // This lazy load is skipped while unconfigured, because LoadDevicesAsync would jump
        // straight to Settings. It is fire-and-forget, which is acceptable because
        // LoadDevicesAsync catches its own exceptions.
        if (page == "Devices" && !_devicesLoaded && AppSettings.Current.IsConfigured)
            _ = LoadDevicesAsync();

        SettingsPage.Visibility = page == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        AboutPage.Visibility = page == "About" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void VersionCard_Click(object sender, MouseButtonEventArgs e) => NavAbout.IsChecked = true;

    /// <summary>
    /// Queues ShowStatus on the window's dispatcher, so controls are only touched on the UI thread
    /// whichever thread raises the event.
    /// </summary>
    private void OnStatusChanged(VpnStatus s) => Dispatcher.BeginInvoke(() => ShowStatus(s));

    private void ShowStatus(VpnStatus s)
    {
        // Busy is read from the controller, not from the status snapshot, so buttons stay disabled
        // while any operation is running.
        bool busy = App.Vpn.IsBusy;

        StateText.Text = s.Text;
        // A non-empty profile is upper-cased, e.g. "home" becomes "PROFIL: HOME"; a null or empty
        // profile falls back to the fixed label.
        ProfileText.Text = s.Profile is { Length: > 0 } p ? "PROFIL: " + p.ToUpperInvariant() : "VPN FUSION";
        // A default timestamp means the status was never checked, so the line stays blank;
        // otherwise the time is shown, followed by the raw router text when there is any.
        WhenText.Text = s.When == default
            ? ""
            : $"Kontrollerat {s.When:HH:mm:ss}" + (s.Raw.Length > 0 ? "  ·  " + s.Raw : "");

        // Any state not listed gets the neutral surface brush.
        StateCircle.Fill = s.State switch
        {
            VpnState.On => (Brush)FindResource("GoodBrush"),
            VpnState.Connecting => (Brush)FindResource("WarnBrush"),
            VpnState.NotConfigured or VpnState.Error => (Brush)FindResource("BadBrush"),
            _ => (Brush)FindResource("Surface2Brush"),
        };

        // Connecting counts as on for the label, so the button offers to turn the VPN off during a
        // connection too.
        ToggleButton.Content = s.State is VpnState.Connecting or VpnState.On ? "Slå av VPN" : "Slå på VPN";
        ToggleButton.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy;
        BusyBar.Visibility = busy || s.State == VpnState.Connecting ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------------------------------------------------------------- actions
    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        // Without settings the router is never called; the user is sent to Settings instead.
        if (!AppSettings.Current.IsConfigured) { ShowSettings(); return; }

        // Controls are disabled at once for feedback; the ShowStatus call after the await enables
        // them again according to IsBusy.
        ToggleButton.IsEnabled = false;
        RefreshButton.IsEnabled = false;
        BusyBar.Visibility = Visibility.Visible;

        var result = await App.Vpn.ToggleAsync();
        ShowStatus(result);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (!AppSettings.Current.IsConfigured) { ShowSettings(); return; }

        RefreshButton.IsEnabled = false;
        BusyBar.Visibility = Visibility.Visible;
        // The status returned by the refresh replaces the shown one directly instead of waiting
        // for an event.
        var result = await App.Vpn.RefreshAsync();
        ShowStatus(result);
    }

    private void Router_Click(object sender, RoutedEventArgs e)
        => Native.Open(App.SafeRouterUrl());

    private void ShowDevices()
    {
        // With the filter on, a device stays if it is online or already routed via VPN, so checked
        // devices never vanish just because they are offline. The filtered list holds the same
        // DeviceItem objects, so edits still reach _devices.
        DevicesList.ItemsSource = DevicesOnlineOnly.IsChecked == true
            ? _devices.Where(d => d.Online || d.ViaVpn).ToList()
            : _devices;
    }

    private void DevicesFilter_Changed(object sender, RoutedEventArgs e)
    {
        // The filter can raise Changed during InitializeComponent, before DevicesList exists.
        if (DevicesList is not null) ShowDevices();
    }

    private async void DevicesLoad_Click(object sender, RoutedEventArgs e) => await LoadDevicesAsync();

    private async Task LoadDevicesAsync()
    {
        // Save is disabled here and enabled again only after a successful load, so a failed load
        // leaves nothing to save.
        if (!AppSettings.Current.IsConfigured) { ShowSettings(); return; }

        DevicesLoadButton.IsEnabled = false;
        DevicesSaveButton.IsEnabled = false;
        DevicesBusy.Visibility = Visibility.Visible;
        DevicesText.Text = "Hämtar enheter från routern …";

        try
        {
            (IReadOnlyList<VpnController.DeviceRow> list, string profile) = await App.Vpn.LoadDevicesAsync();

            // Example: A (online, not VPN), B (offline, VPN), C (online, VPN) sort as C, B, A;
            // ties are broken by name ignoring case.
            _devices = list
                .OrderByDescending(r => r.ViaVpn)       // VPN-enheterna överst …
                .ThenByDescending(r => r.Online)        // … sedan de som är uppkopplade
                .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(r => new DeviceItem { Ip = r.Ip, Name = r.Name, Mac = r.Mac, Online = r.Online, ViaVpn = r.ViaVpn })
                .ToList();

            _devicesLoaded = true;
            ShowDevices();

            // The profile name in the intro comes from the router's answer, not from the saved
            // settings.
            DevicesIntro.Text = $"Bocka i de enheter som ska gå via VPN-profilen \"{profile}\". " +
                                "Övriga enheter går direkt ut på internet.";

            int vpn = _devices.Count(d => d.ViaVpn);
            DevicesText.Text = $"{_devices.Count} enheter, {vpn} via VPN.";
            DevicesSaveButton.IsEnabled = true;
        }
        catch (RouterException ex)
        {
            // RouterException messages are shown as they are; any other exception gets a generic
            // prefix.
            DevicesText.Text = ex.Message;
        }
        catch (System.Exception ex)
        {
            DevicesText.Text = "Kunde inte hämta enheterna: " + ex.Message;
        }
        finally
        {
            DevicesLoadButton.IsEnabled = true;
            DevicesBusy.Visibility = Visibility.Collapsed;
        }
    }

    private async void DevicesSave_Click(object sender, RoutedEventArgs e)
    {
        // IPs are taken from the full _devices list, not the filtered view, so hidden devices keep
        // their selection. The whole list is sent, and an empty list means no device goes via VPN.
        List<string> selected = _devices.Where(d => d.ViaVpn).Select(d => d.Ip).ToList();

        DevicesLoadButton.IsEnabled = false;
        DevicesSaveButton.IsEnabled = false;
        DevicesBusy.Visibility = Visibility.Visible;
        DevicesText.Text = "Sparar i routern …";

        try
        {
            await App.Vpn.SaveDevicesAsync(selected);
            // Plural example: 1 gives "enhet", 3 gives "enheter".
            DevicesText.Text = selected.Count > 0
                ? $"Sparat – {selected.Count} enhet{(selected.Count == 1 ? "" : "er")} går via VPN."
                : "Sparat – ingen enhet går via VPN nu.";
        }
        catch (RouterException ex)
        {
            DevicesText.Text = ex.Message;
        }
        catch (System.Exception ex)
        {
            DevicesText.Text = "Kunde inte spara: " + ex.Message;
        }
        finally
        {
            // Both buttons come back after success or failure alike.
            DevicesLoadButton.IsEnabled = true;
            DevicesSaveButton.IsEnabled = true;
            DevicesBusy.Visibility = Visibility.Collapsed;
        }
    }

    // ---------------------------------------------------------------- settings
    private void LoadSettings()
    {
        var s = AppSettings.Current;
        AddressBox.Text = s.RouterAddress;
        UserBox.Text = s.Username;
        // The password box is never filled from storage; CurrentPassword reads the stored one when
        // needed.
        PasswordBox.Password = "";
        ProfileBox.Text = s.ProfileName;
        AutostartBox.IsChecked = Autostart.IsEnabled;
        NotifyBox.IsChecked = s.ShowNotifications;
        UpdatesBox.IsChecked = s.CheckForUpdates;

        // Matches the saved minutes against each item's Tag text, e.g. 5 matches Tag "5". With no
        // match the second item is chosen, which assumes the box has at least two items.
        var item = IntervalBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (i.Tag as string) == s.StatusIntervalMinutes.ToString());
        IntervalBox.SelectedItem = item ?? IntervalBox.Items[1];
    }

    /// <summary>Password typed in the settings form, or the saved one (never shown).</summary>
    private string CurrentPassword()
    {
        // A typed password wins. Otherwise the stored one is used, and any failure reading it
        // yields "", which Test_Click treats as missing.
        if (PasswordBox.Password.Length > 0) return PasswordBox.Password;
        try { return AppSettings.Current.GetPassword(); }
        catch { return ""; }
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        // The test uses the values in the form, not the saved settings, so unsaved edits can be
        // tried before Save.
        string address = AddressBox.Text.Trim();
        string user = UserBox.Text.Trim();
        string password = CurrentPassword();

        if (address.Length == 0 || user.Length == 0 || password.Length == 0)
        {
            TestText.Text = "Fyll i adress, användarnamn och lösenord först.";
            return;
        }

        TestButton.IsEnabled = false;
        TestText.Text = "Loggar in på routern …";

        try
        {
            var result = await VpnController.TestAsync(address, user, password);

            // Profilraden i routern kan ha skadats av en tidigare testversion av VpnKnapp.
            // Bjud in till reparation i stället för att bara säga att det inte fungerar.
            if (result.Corrupt)
            {
                // The name shown in the dialog and passed to RepairAsync is run through SafeName
                // first.
                string name = SafeName(result.CorruptName);
                var ask = MessageBox.Show(this,
                    "Profilraden för VPN Fusion i routern är skadad. Det beror på ett fel i en " +
                    "tidigare testversion av VpnKnapp (tecknen i routerns svar lästes fel och " +
                    "skrevs tillbaka).\n\n" +
                    $"VpnKnapp kan skriva tillbaka en ren rad för WireGuard-profilen \"{name}\", " +
                    "avstängd – samma rad som routern hade innan. Själva WireGuard-inställningarna " +
                    "(nycklar och server) ligger på ett annat ställe i routern och rörs inte.\n\n" +
                    "Vill du reparera profilraden nu?",
                    AppInfo.Name, MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (ask != MessageBoxResult.Yes)
                {
                    TestText.Text = "Profilraden i routern är skadad och har inte reparerats.";
                    return;
                }

                TestText.Text = "Reparerar profilraden i routern …";
                result = await VpnController.RepairAsync(address, user, password, name);

                // A repair counts as failed if the router answer is still corrupt or has no
                // profiles; the diagnostics file is opened only if it exists.
                if (result.Corrupt || result.Profiles.Count == 0)
                {
                    TestText.Text = "Reparationen fungerade inte. Felsökningsfilen öppnas – skicka en skärmbild till Claude.";
                    if (File.Exists(RouterClient.DiagnosticsFile))
                        Native.Open(RouterClient.DiagnosticsFile);
                    return;
                }

                ShowProfiles(result.Profiles, repaired: true);
                return;
            }

            // The normal path, taken when the profile row is not corrupt.
            ShowProfiles(result.Profiles, repaired: TestText.Text.StartsWith("Reparerar"));
        }
        catch (RouterException ex)
        {
            TestText.Text = ex.Message;
        }
        catch (System.Exception ex)
        {
            TestText.Text = "Kunde inte nå routern: " + ex.Message;
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    /// <summary>Profile names are sent back to the router verbatim when we repair ourselves.</summary>
    private static string SafeName(string name)
        => name.Length > 0 && name.All(c => c is >= ' ' and <= '~' and not ('<' or '>'))
            ? name
            : "Wireguard";

    /// <summary>Fyller i profillistan och skriver ut vad som fanns i routern.</summary>
    private void ShowProfiles(IReadOnlyList<VpnProfile> profiles, bool repaired)
    {
        // Read before the items are replaced, so the choice already in the box can be kept.
        string current = ProfileBox.Text;
        ProfileBox.Items.Clear();

        foreach (var p in profiles)
            ProfileBox.Items.Add(p.Name);

        if (profiles.Count == 0)
        {
            TestText.Text = "Inloggningen fungerade, men VpnKnapp hittade ingen profil i " +
                            "routerns svar. Felsökningsfilen öppnas – skicka innehållet " +
                            "(eller en skärmbild) till Claude.";
            if (File.Exists(RouterClient.DiagnosticsFile))
                Native.Open(RouterClient.DiagnosticsFile);
            return;
        }

        // Keep the profile that's already saved if it still exists, otherwise the active one.
        ProfileBox.Text = profiles.Any(p => string.Equals(p.Name, current, System.StringComparison.OrdinalIgnoreCase))
            ? current
            : (profiles.FirstOrDefault(p => p.Active) ?? profiles[0]).Name;

        // Plural example: 1 gives "profil", 2 gives "profiler".
        string summary = $"{profiles.Count} profil{(profiles.Count == 1 ? "" : "er")}";
        TestText.Text = repaired
            ? $"Profilraden är reparerad – hittade {summary}. Tryck på Spara och prova sedan att slå på VPN."
            : $"Det fungerar! Hittade {summary}. Tryck på Spara.";
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var s = AppSettings.Current;

        string address = AddressBox.Text.Trim();
        try
        {
            // Used only as a check that throws on a bad address; the trimmed text is stored as
            // typed, not the normalized result.
            RouterClient.NormalizeAddress(address);
        }
        catch
        {
            SaveText.Text = "Adressen ser inte rätt ut, t.ex. https://192.168.50.1:8443";
            return;
        }

        s.RouterAddress = address;
        s.Username = UserBox.Text.Trim();

        // An empty box keeps the stored password. A typed one is stored and then cleared from the
        // form, and if storing fails the method returns before Save().
        if (PasswordBox.Password.Length > 0)
        {
            try { s.SetPassword(PasswordBox.Password); }
            catch (System.Exception ex)
            {
                SaveText.Text = "Lösenordet kunde inte sparas: " + ex.Message;
                return;
            }
            PasswordBox.Password = "";
        }

        s.ProfileName = ProfileBox.Text.Trim();
        s.ShowNotifications = NotifyBox.IsChecked == true;
        s.CheckForUpdates = UpdatesBox.IsChecked == true;

        // The interval changes only when the selected item's Tag parses as an integer; otherwise
        // the previous value is kept.
        if (IntervalBox.SelectedItem is ComboBoxItem it && it.Tag is string mins
            && int.TryParse(mins, out int minutes))
        {
            s.StatusIntervalMinutes = minutes;
        }

        s.Save();

        string? autostartFailed = null;
        // An autostart failure does not undo the save that has already happened; it only changes
        // the message.
        try { Autostart.Set(AutostartBox.IsChecked == true); }
        catch { autostartFailed = "Sparat, men autostart kunde inte ändras."; }

        // Runs after Save so the timer picks up the new interval.
        App.Current.ApplyStatusInterval();

        SaveText.Text = autostartFailed ?? (s.IsConfigured ? "Sparat." : "Sparat – lösenord saknas fortfarande.");

        // The status is refreshed only when settings are complete, since the controller needs a
        // password to reach the router.
        if (s.IsConfigured)
        {
            var result = await App.Vpn.RefreshAsync();
            ShowStatus(result);
        }
    }

    // ---------------------------------------------------------------- updates
    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        CheckUpdateText.Text = "Letar …";
        // The returned string is shown as the result text as it is.
        CheckUpdateText.Text = await App.Current.CheckForUpdateAsync(true);
        CheckUpdateButton.IsEnabled = true;
    }

    /// <summary>Visar raden om en ny version, eller döljer den när ingen väntar.</summary>
    private void ShowPendingUpdate()
    {
        // While installing, the progress text and bar stay as the installer set them.
        if (_installing) return;

        var info = App.Current.PendingUpdate;
        if (info is null)
        {
            UpdateBar.Visibility = Visibility.Collapsed;
            return;
        }

        UpdateHeading.Text = $"Ny version av VpnKnapp: {info.Version}  (du har {AppInfo.Version})";

        // Första riktiga raden i releasenoterna (de börjar med "# VpnKnapp …").
        string note = info.Notes.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                                .FirstOrDefault(l => !l.StartsWith('#')) ?? "";
        UpdateText.Text = note.Length > 0
            ? note.TrimStart('-', ' ').Replace("**", "")
            : "Installeras på någon minut. Inställningarna finns kvar.";

        // Resets the bar, which also restores it after a failed install.
        UpdateButtons.IsEnabled = true;
        UpdateProgress.Visibility = Visibility.Collapsed;
        UpdateBar.Visibility = Visibility.Visible;
    }

    private async void UpdateInstall_Click(object sender, RoutedEventArgs e)
    {
        var info = App.Current.PendingUpdate;
        // The guard stops a second install from starting while one is running, or after the
        // pending update is gone.
        if (info is null || _installing) return;

        var ask = MessageBox.Show(this,
            $"VpnKnapp {info.Version} laddas ner och installeras. Programmet stängs en kort stund och startar sedan igen.\n\n" +
            "Inställningarna finns kvar.\n\nVill du fortsätta?",
            AppInfo.Name, MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (ask != MessageBoxResult.Yes) return;

        _installing = true;
        UpdateButtons.IsEnabled = false;
        UpdateProgress.Value = 0;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateText.Text = "Laddar ner VpnKnapp " + info.Version + " …";

        try
        {
            string file = await Updater.DownloadAsync(info,
                new Progress<(double Fraction, string Status)>(p =>
                {
                    // The reported fraction runs from 0 to 1 and is scaled to the bar's 0–100.
                    // Progress<T> created here posts its callbacks back to the UI thread.
                    UpdateProgress.Value = p.Fraction * 100;
                    UpdateText.Text = p.Status;
                }),
                System.Threading.CancellationToken.None);

            UpdateText.Text = "Installerar … programmet startar igen om en stund.";
            // Runs before InstallAndExit, which ends this process.
            App.Current.PrepareForUpdate();

            // Tyst och överskrivande installation, följt av omstart – allt i en process
            // som överlever oss. Det är ProductCode i installeraren som gör att den ser
            // programmet som "ändrat" och inte skapar en andra installation bredvid.
            Updater.InstallAndExit(file);
        }
        catch (System.Exception ex)
        {
            // Clearing the flag makes closing hide the window again and lets ShowPendingUpdate
            // update the bar.
            _installing = false;
            UpdateButtons.IsEnabled = true;
            UpdateProgress.Visibility = Visibility.Collapsed;
            UpdateText.Text = "Uppdateringen misslyckades.";
            MessageBox.Show(this,
                "Uppdateringen kunde inte laddas ner eller installeras.\n\n" + ex.Message,
                AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpdateLater_Click(object sender, RoutedEventArgs e)
    {
        // Only hides the bar for now; ShowPendingUpdate makes it visible again whenever it runs
        // with an update pending.
        UpdateBar.Visibility = Visibility.Collapsed;
    }

    private void UpdateSkip_Click(object sender, RoutedEventArgs e)
    {
        // Unlike Later, this hands the decision to App.Current and does not touch the bar here.
        App.Current.SkipPendingUpdate();
    }

    /// <summary>Dark title bar like the rest of the Aurora UI.</summary>
    private void UseDarkTitleBar()
    {
        try
        {
            // Only valid once the window handle exists, which is why this runs from
            // SourceInitialized.
            nint h = new WindowInteropHelper(this).Handle;
            int dark = 1;

            // 20 = immersive dark mode (Windows 10 2004+), 19 = the pre-release number.
            if (DwmSetWindowAttribute(h, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(h, 19, ref dark, sizeof(int));

            // Dark caption colour (COLORREF 0x00BBGGRR).
            int caption = 0x0020100B;
            DwmSetWindowAttribute(h, 35 /* DWMWA_CAPTION_COLOR */, ref caption, sizeof(int));
        }
        catch { /* older Windows: the native title bar will be light, which is fine */ }
    }

    /// <summary>En enhet på routern, som Enheter-sidan visar och kan ge VPN ("bocka för").</summary>
    public sealed class DeviceItem
    {
        /// <summary>Routerns stödtext: ansluten just nu, eller ej aktiv.</summary>
        public string OnlineText => Online ? "Ansluten" : "Inte ansluten just nu";

        /// <summary>
        /// Required init properties, so every row is built with IP, name and MAC; LoadDevicesAsync
        /// fills them from the router rows.
        /// </summary>
        public required string Ip { get; init; }
        public required string Name { get; init; }
        public required string Mac { get; init; }
        public bool Online { get; init; }
        /// <summary>
        /// The only settable property, so the device list's checkboxes can change it in place.
        /// </summary>
        public bool ViaVpn { get; set; }
    }
}
