/*
 * Builds the desktop app's services, view model, windows and tray icon, then runs its lifecycle.
 * On startup the splash shows while the view model initialises, then the studio window or the
 * floating widget appears. Local flags shared by the closures (`isReady`, `isExiting`,
 * `showMainWhenReady`) track how far startup and shutdown have got. Minimising or closing the
 * window hides it to the widget. Quitting from the tray or through a shutdown request first asks
 * the view model to confirm note navigation, then cancels startup, shuts the view model down and
 * disposes resources on exit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Selvedor.Services;
using Selvedor.ViewModels;
using Selvedor.Views;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Selvedor;

public class App : Application
{
    /// <summary>
    /// When this is null, signals from a second launch are not listened for.
    /// </summary>
    internal static SingleInstanceGuard? InstanceGuard { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var audioCapture = new AudioCaptureService();
            var hotkeyService = new GlobalHotkeyService();
            var licenseHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // `First` throws if no metadata entry has this key, and the `??` throws if the entry's
            // value is null, so startup fails without a configured license API URL.
            var licenseBaseUrl = new Uri(typeof(App).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false).Cast<System.Reflection.AssemblyMetadataAttribute>().First(attribute => attribute.Key == "SelvedorLicenseApiUrl").Value
                ?? throw new InvalidOperationException("The license API URL is not configured."));
            var licenseService = new LicenseService(new DeviceIdentity(), LicenseVerifier.FromBuild(), new LicenseStore(), new LicenseClient(licenseHttp, licenseBaseUrl));
            // Stored license state is loaded before the service reaches the view model.
            licenseService.Load();
            // The two nulls fill positional parameters, and the later arguments are passed by
            // name.
            var viewModel = new MainWindowViewModel(
                new TranscriptRepository(),
                audioCapture,
                new WhisperTranscriptionService(),
                new HuggingFaceModelService(new HttpClient { Timeout = TimeSpan.FromMinutes(30) }),
                new AudioPlaybackService(),
                new StartupRegistrationService(),
                hotkeyService,
                new TextInjectionService(),
                new UserSettingsStore(),
                null,
                null,
                new RecordingCueService(),
                licenseService: licenseService,
                pricingUri: new Uri(licenseBaseUrl, "/#pricing"));
            var window = new MainWindow { DataContext = viewModel };
            var widget = new FloatingWidgetWindow { DataContext = viewModel, Position = new PixelPoint(48, 160) };
            // The follower exists only on Windows and is disposed on exit.
            var desktopFollower = OperatingSystem.IsWindows() ? new VirtualDesktopFollower(widget, new VirtualDesktopService()) : null;
            var isExiting = false;
            var isReady = false;
            var startupCancellation = new System.Threading.CancellationTokenSource();
            var splash = new SplashWindow { DataContext = viewModel };
            var showMainWhenReady = false;
            // Before initialisation finishes, this only brings the splash forward (if it is
            // showing), so nothing can reveal a half-initialised window. Afterwards it swaps the
            // widget for the restored window and optionally switches the section.
            void ShowStudio(string? section = null)
            {
                if (!isReady)
                {
                    if (splash.IsVisible) splash.Activate();
                    return;
                }
                widget.Hide();
                window.WindowState = WindowState.Normal;
                window.Show();
                window.Activate();
                if (section != null)
                    viewModel.ActiveSection = section;
            }
            // The callback is posted to the UI thread before it touches windows. During a
            // minimised start the splash is never shown and `isReady` is still false, so the
            // request is only recorded in `showMainWhenReady` for `InitializeAndRevealAsync` to
            // act on.
            InstanceGuard?.Listen(() => Dispatcher.UIThread.Post(() =>
            {
                if (isExiting) return;
                viewModel.ShowAlreadyRunningNotice();
                if (isReady || splash.IsVisible)
                    ShowStudio();
                else
                    showMainWhenReady = true;
            }));
            widget.OpenLibraryRequested += (_, _) => ShowStudio("Library");
            // Clicking the window's minimise control sends it to the widget rather than the taskbar.
            window.PropertyChanged += (_, eventArgs) =>
            {
                if (eventArgs.Property == Window.WindowStateProperty && window.WindowState == WindowState.Minimized)
                {
                    window.Hide();
                    widget.Show();
                }
            };
            // The window is hidden rather than closed unless the app is exiting, so it can be
            // shown again. A close that is already cancelled is left alone.
            window.Closing += (_, eventArgs) =>
            {
                if (isExiting || eventArgs.Cancel) return;
                eventArgs.Cancel = true;
                window.Hide();
                widget.Show();
            };

            var trayIcon = new TrayIcon
            {
                Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Selvedor/Assets/selvedor.ico"))),
                ToolTipText = "Selvedor — Voice Studio",
                Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => ShowStudio("Studio")),
                Menu = new NativeMenu()
            };
            var openItem = new NativeMenuItem("Open Selvedor") { Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => ShowStudio("Studio")) };
            // `isExiting` must be set before `desktop.Shutdown`, or the `Closing` handler would
            // cancel the window's close and hide it again. If the user declines note navigation,
            // nothing is torn down.
            var quitItem = new NativeMenuItem("Quit") { Command = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(async () =>
            {
                if (!await viewModel.ConfirmNoteNavigationAsync()) return;
                startupCancellation.Cancel();
                hotkeyService.Stop();
                await viewModel.ShutdownAsync();
                isExiting = true;
                desktop.Shutdown();
            }) };
            trayIcon.Menu.Items.Add(openItem);
            trayIcon.Menu.Items.Add(new NativeMenuItemSeparator());
            trayIcon.Menu.Items.Add(quitItem);
            TrayIcon.SetIcons(this, [trayIcon]);

            // Closing every window does not end the process, because only an explicit `Shutdown`
            // call does.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var startMinimized = desktop.Args?.Contains("--start-minimized", StringComparer.OrdinalIgnoreCase) == true;
            // For a minimised start the studio window becomes the main window immediately, so the
            // splash is never opened.
            desktop.MainWindow = startMinimized ? window : splash;
            var initializationStarted = false;
            async Task InitializeAndRevealAsync()
            {
                // Makes initialisation run at most once, however many times the trigger fires.
                if (initializationStarted) return;
                initializationStarted = true;
                // Give Avalonia one paint cycle to render the splash before initialisation begins.
                await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
                try { await viewModel.InitializeAsync(startupCancellation.Token); }
                catch (OperationCanceledException) when (startupCancellation.IsCancellationRequested) { return; }
                isReady = true;
                desktop.MainWindow = window;
                // The license refresh is posted rather than awaited, so the reveal below does not
                // wait on the network.
                Dispatcher.UIThread.Post(async () =>
                {
                    try { await licenseService.RefreshIfDueAsync(startupCancellation.Token); }
                    catch (OperationCanceledException) when (startupCancellation.IsCancellationRequested) { }
                });
                // A minimised start stays in the widget unless a second launch asked for the
                // studio meanwhile. A normal start replaces the splash with the window.
                if (startMinimized && !showMainWhenReady)
                {
                    window.Hide();
                    widget.Show();
                }
                else if (startMinimized)
                {
                    ShowStudio();
                }
                else
                {
                    window.Show();
                    window.Activate();
                    splash.Close();
                }
            }
            if (startMinimized)
            {
                // Start with no visible window — the minimise handler gives the window its
                // widget placement — then initialise without blocking construction.
                window.WindowState = WindowState.Minimized;
                Dispatcher.UIThread.Post(async () => await InitializeAndRevealAsync());
            }
            else
            {
                splash.Opened += async (_, _) => await InitializeAndRevealAsync();
            }

            var shutdownComplete = false;
            var shutdownStarted = false;
            // Cancelling first holds off the shutdown while the async confirmation runs.
            // `shutdownStarted` drops overlapping requests and is reset if the user declines. Once
            // `shutdownComplete` is set, a later request passes through without being cancelled.
            desktop.ShutdownRequested += async (_, args) =>
            {
                if (shutdownComplete) return;
                args.Cancel = true;
                if (shutdownStarted) return;
                shutdownStarted = true;
                if (!await viewModel.ConfirmNoteNavigationAsync())
                {
                    shutdownStarted = false;
                    return;
                }
                startupCancellation.Cancel();
                await viewModel.ShutdownAsync();
                shutdownComplete = true;
                isExiting = true;
                desktop.Shutdown();
            };
            // Disposal happens here, after the view model has already been shut down on every quit
            // path above.
            desktop.Exit += (_, _) =>
            {
                desktopFollower?.Dispose();
                hotkeyService.Dispose();
                licenseHttp.Dispose();
                audioCapture.Dispose();
                startupCancellation.Dispose();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
