/*
 * Keeps one updater running through a named mutex, then builds the view model, window and tray
 * icon, and starts a background loop that checks ten seconds after start and then hourly. A tray
 * balloon appears only when the offered version or the running-process state differs from the last
 * one shown. OnExit cancels the loop, removes the tray icon and releases the mutex only if this
 * process created it.
 */
using System.Threading;
using System.Windows;

namespace Zalvovik.Updater.App;

public partial class App : Application
{
    private const string SingleInstanceMutexName = "Global\\FensaTorUpdater.SingleInstance";
    private static readonly TimeSpan InitialAutomaticCheckDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromHours(1);

    private Mutex? _singleInstanceMutex;
    private TrayIconService? _trayIcon;
    private MainWindow? _mainWindow;
    private CancellationTokenSource? _automaticCheckCancellation;
    private bool _ownsSingleInstanceMutex;
    private string? _lastNotificationKey;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // If another instance already holds the mutex, createdNew is false and this process exits
        // without ever owning it, so it must not release it later.
        _singleInstanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out var createdNew);
        _ownsSingleInstanceMutex = createdNew;

        if (!createdNew)
        {
            Shutdown();

            return;
        }

        var viewModel = new UpdaterViewModel(new UpdaterService());
        _mainWindow = new MainWindow(viewModel);
        _trayIcon = new TrayIconService(_mainWindow, viewModel);
        _automaticCheckCancellation = new CancellationTokenSource();
        // Not awaited; started on the UI thread, so the loop's awaits resume on the dispatcher and
        // view-model updates stay there.
        _ = RunAutomaticCheckLoopAsync(viewModel, _automaticCheckCancellation.Token);

        var startMinimized = e.Args.Any(arg => arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase));

        if (startMinimized)
        {
            _mainWindow.Hide();
        }
        else
        {
            _mainWindow.Show();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _automaticCheckCancellation?.Cancel();
        _automaticCheckCancellation?.Dispose();
        _trayIcon?.Dispose();

        if (_ownsSingleInstanceMutex)
        {
            _singleInstanceMutex?.ReleaseMutex();
        }

        _singleInstanceMutex?.Dispose();

        base.OnExit(e);
    }

    private async Task RunAutomaticCheckLoopAsync(UpdaterViewModel viewModel, CancellationToken cancellationToken)
    {
        // Cancellation from OnExit can end either delay; only that cancellation is swallowed.
        try
        {
            await Task.Delay(InitialAutomaticCheckDelay, cancellationToken);

            while (!cancellationToken.IsCancellationRequested)
            {
                // Null when a manual operation holds the gate or the check failed; that round
                // notifies nothing.
                var status = await viewModel.TryCheckAutomaticallyAsync();

                if (status?.IsUpdateAvailable == true)
                {
                    var notificationKey = $"{status.AvailableVersion}|{status.IsRevitRunning}";

                    if (!string.Equals(_lastNotificationKey, notificationKey, StringComparison.Ordinal))
                    {
                        _lastNotificationKey = notificationKey;
                        _trayIcon?.ShowUpdateAvailable(status.AvailableVersion!, status.IsRevitRunning);
                    }
                }

                await Task.Delay(AutomaticCheckInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
}
