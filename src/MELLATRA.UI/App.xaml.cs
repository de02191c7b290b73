using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using MELLATRA.Scheduler;
using MELLATRA.Scheduler.Storage;
using MELLATRA.UI.Data;
using MELLATRA.UI.Services;
using MELLATRA.UI.ViewModels;
using MELLATRA.UI.Views;
using Application = System.Windows.Application;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using MessageBox = System.Windows.MessageBox;

namespace MELLATRA.UI;

public partial class App : Application
{
    public AppSettings Settings { get; private set; } = new();

    private NotifyIcon? _trayIcon;
    private MainWindow? _mainWindow;
    private MainViewModel? _mainVm;
    private BrowserPipeServer? _pipeServer;
    private SchedulerRepository? _schedulerRepo;
    private SchedulerService? _schedulerService;
    private MELLATRA.Licensing.LicenseChecker? _licenseChecker;

    private CancellationTokenSource _exitCts = new();
    private bool _isExiting;

    // Mutex and event settings for single-instance application
    private Mutex? _singleInstanceMutex;
    private bool _ownsMutex;
    private EventWaitHandle? _showWindowEvent;

    /// <summary>
    /// async void because it is the Startup event handler; an exception after the first await is
    /// not observed by any caller.
    /// </summary>
    private async void OnStartup(object sender, StartupEventArgs e)
    {
        // Only an explicit Shutdown ends the app, so neither the licence dialog closing nor the main
        // window hiding to the tray does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Event handling for single instance
        _showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "MELLATRA_ShowWindow");

        bool isNew;
        // initiallyOwned true with isNew tells whether this process created the named mutex and so
        // holds it.
        _singleInstanceMutex = new Mutex(true, "MELLATRA_SingleInstance", out isNew);
        _ownsMutex = isNew;

        // A second launch only signals the running instance through the named event and exits
        // before any logging, settings or licence work.
        if (!isNew)
        {
            // Notify the background instance to show the window
            _showWindowEvent.Set();
            Shutdown();
            return;
        }

        // When this is the primary instance, start a task to listen for signals
        _ = Task.Run(MonitorShowWindowAsync);

        AppLogger.Initialize();
        GlobalErrorHandler.Register(this);
        Settings = AppSettings.Load();
        Settings.ApplyRuntimeSettings();
        ThemeManager.Apply(Settings.Theme == "Light"
            ? ThemeManager.Theme.Light : ThemeManager.Theme.Dark);

        var licenseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MELLATRA");
        _licenseChecker = new MELLATRA.Licensing.LicenseChecker(
            serverUrl: Settings.LicenseServerUrl,
            cacheDirectory: licenseDir);
        _licenseChecker.LicenseChanged += OnLicenseChanged;

        // The dialog below runs before any main window exists, and ShutdownMode is explicit, so
        // closing it does not end the app by itself.
        var checkResult = await _licenseChecker.CheckOnStartupAsync();
        var needsActivation = checkResult.State is not
            (MELLATRA.Licensing.LicenseState.Active or
            MELLATRA.Licensing.LicenseState.Trial);

        if (needsActivation)
        {
            var activationVm = new LicenseActivationViewModel(_licenseChecker);
            var activationWin = new MELLATRA.UI.Views.LicenseActivationWindow(activationVm);
            // A dialog closed without a true result ends startup; nothing after this point is
            // created.
            if (!(activationWin.ShowDialog() ?? false))
            {
                Shutdown();
                return;
            }
        }

        var repo = new DownloadRepository();

        _schedulerRepo = new SchedulerRepository();
        // The callback dereferences _mainVm, which is assigned just below, so scheduled jobs must
        // not fire before StartAsync further down.
        _schedulerService = new SchedulerService(
            _schedulerRepo,
            (job, ct) => _mainVm!.StartScheduledDownloadAsync(job, ct));

        _mainVm = new MainViewModel(
            Settings, repo, _schedulerRepo, _schedulerService, _licenseChecker
            );
        _mainWindow = new MainWindow(_mainVm);
        MainWindow = _mainWindow;
        _mainWindow.Closing += OnMainWindowClosing;

        InitTrayIcon();

        _pipeServer = new BrowserPipeServer(_mainVm);
        _pipeServer.Start();

        // Not awaited; startup continues while the scheduler runs.
        _schedulerService.StartAsync();

        // Start background update check (errors are silently ignored; does not affect startup)
        _ = AutoUpdater.CheckAsync(
            silent: true,
            serverUrl: Settings.UpdateServerUrl);

        // With --minimized the window is never shown and the app lives only in the tray.
        if (e.Args.Contains("--minimized"))
            _mainWindow.Hide();
        else
        {
            _mainWindow.Show();
            _mainWindow.Activate();

            // Maximized state is not restored properly due to theme change, so force it only here
            _mainWindow.WindowState = WindowState.Normal;
        }
    }

    /// <summary>
    /// Task to check the existence of a signal when a second instance is launched
    /// </summary>
    private async Task MonitorShowWindowAsync()
    {
        try
        {
            // The 500ms timeout lets the loop notice cancellation even if no signal arrives.
            while (!_exitCts.IsCancellationRequested)
            {
                // Block on a background thread and wait a maximum of 500ms
                if (_showWindowEvent!.WaitOne(500))
                {
                    // The event is AutoReset, so each Set from a second launch shows the window
                    // once.
                    await Dispatcher.InvokeAsync(ShowMainWindow);
                }
            }
        }
        catch (ObjectDisposedException) { /* Ignore object disposal during shutdown */ }
    }

    private void OnLicenseChanged(MELLATRA.Licensing.LicenseInfo info)
    {
        // Don't show a dialog if still Active or in trial
        if (info.State is MELLATRA.Licensing.LicenseState.Active or
                          MELLATRA.Licensing.LicenseState.Trial) return;

        // Don't show a dialog repeatedly if periodic server checks fail while already deactivated
        if (_mainWindow == null) return;

        // Invoke blocks the raising thread until the modal dialog closes.
        Dispatcher.Invoke(() =>
        {
            var vm  = new MELLATRA.UI.ViewModels.LicenseActivationViewModel(_licenseChecker);
            var win = new MELLATRA.UI.Views.LicenseActivationWindow(vm);
            if (!(win.ShowDialog() ?? false))
            {
                _isExiting = true;
                if (_trayIcon != null) _trayIcon.Visible = false;
                Shutdown();
            }
        });
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        // Cancel first and then set the event so the monitor loop wakes and exits rather than
        // waiting out its timeout.
        _exitCts.Cancel();
        _showWindowEvent?.Set(); // Unblock the waiting task

        // Release Mutex
        if (_ownsMutex)
            _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        _showWindowEvent?.Dispose();

        if (_licenseChecker != null)
            _licenseChecker.LicenseChanged -= OnLicenseChanged;

        // Stopping the scheduler before disposing its repository and the view model keeps running
        // jobs from using disposed objects.
        _schedulerService?.StopAsync().GetAwaiter().GetResult();
        _schedulerRepo?.Dispose();
        _pipeServer?.Dispose();
        _trayIcon?.Dispose();
        _mainVm?.Dispose();
        _licenseChecker?.Dispose();   // Stop the periodic check timer
        AppLogger.CloseAndFlush();
    }

    #region Tray icon

    private void InitTrayIcon()
    {
        // The tray icon stays visible until exit paths hide it explicitly.
        _trayIcon = new NotifyIcon
        {
            Icon    = SystemIcons.Application,
            Text    = "MELLATRA — Internet Download Manager",
            Visible = true
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Show MELLATRA", null, (_, _) => ShowMainWindow());
        menu.Items.Add("Add Download…", null, (_, _) => ShowAddDialog());
        menu.Items.Add("-");
        menu.Items.Add("Exit", null, (_, _) => ExitApp());

        _trayIcon.ContextMenuStrip = menu;
        _trayIcon.DoubleClick += (_, _) => ShowMainWindow();
    }

    private void OnMainWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Only ExitApp and a declined licence set _isExiting; every other close just hides the
        // window.
        if (!_isExiting)
        {
            // Cancel the close → hide to tray instead
            e.Cancel = true;
            _mainWindow?.Hide();
        }
    }

    private void ShowMainWindow()
    {
        _mainWindow?.Show();
        _mainWindow?.Activate();
        if (_mainWindow?.WindowState == WindowState.Minimized)
            _mainWindow.WindowState = WindowState.Normal;
    }

    private void ShowAddDialog()
    {
        // Tray menu handlers may not be on the WPF dispatcher thread, so the command is marshalled
        // there.
        Dispatcher.Invoke(() =>
        {
            ShowMainWindow();
            _mainVm?.AddDownloadCommand.Execute(null);
        });
    }

    private void ExitApp()
    {
        _isExiting = true;
        // Hiding the icon before Shutdown keeps a stale icon from lingering in the tray.
        _trayIcon!.Visible = false;
        Shutdown();
    }

    #endregion

    internal void ShowDownloadCompleteNotification(string fileName)
    {
        if (!Settings.ShowNotifications) return;
        // Balloon timeout is 3000 ms; nothing is shown before the tray icon exists.
        _trayIcon?.ShowBalloonTip(
            3000,
            "Download Complete",
            fileName,
            System.Windows.Forms.ToolTipIcon.Info);
    }
}
