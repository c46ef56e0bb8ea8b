/*
 * Drives the updater window and tray. It holds the installed and offered versions, the status text
 * and a timestamped log, and exposes check, install and hide commands. Every check or install goes
 * through RunBusyAsync, which admits one operation at a time through a semaphore, sets IsBusy so
 * both commands disable, and turns exceptions into log lines and, optionally, an error dialog.
 * Manual actions wait their turn, while the automatic check gives up if the gate is taken.
 * Installing needs a fetched manifest newer than the installed version and no running instance
 * reported by the process check.
 */
using System.Text;
using System.Windows;
using Zalvovik.Release.Core.Models;
using Zalvovik.Release.Core.Updater;

namespace Zalvovik.Updater.App;

public sealed class UpdaterViewModel : ObservableObject
{
    private readonly UpdaterService _service;
    private readonly StringBuilder _log = new();
    /// <summary>
    /// Single permit, held for the whole of each check or install and released in RunBusyAsync's
    /// finally.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Last manifest fetched; it stays null until a check succeeds, and both CanInstall and
    /// InstallAsync depend on it.
    /// </summary>
    private ReleaseManifest? _availableManifest;
    private string _installedVersion = "0.0.0.0";
    private string _availableVersion = "не проверялась";
    private string _channel = "stable";
    private string _statusText = "Апдейтер запущен.";
    private string _logText = string.Empty;
    private bool _isBusy;

    public UpdaterViewModel(UpdaterService service)
    {
        _service = service;
        CheckCommand = new RelayCommand(CheckAsync, () => !IsBusy);
        InstallCommand = new RelayCommand(InstallAsync, CanInstall);
        HideCommand = new RelayCommand(() =>
        {
            HideWindow?.Invoke();
            return Task.CompletedTask;
        });

        // Reads the installed version up front, so the window opens with it already filled in.
        RefreshInstalledState();
    }

    public Action? HideWindow { get; set; }
    public Action? ShowWindow { get; set; }

    public RelayCommand CheckCommand { get; }
    public RelayCommand InstallCommand { get; }
    public RelayCommand HideCommand { get; }

    public string InstalledVersion
    {
        get => _installedVersion;
        private set => SetProperty(ref _installedVersion, value);
    }

    public string AvailableVersion
    {
        get => _availableVersion;
        private set => SetProperty(ref _availableVersion, value);
    }

    public string Channel
    {
        get => _channel;
        private set => SetProperty(ref _channel, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string LogText
    {
        get => _logText;
        private set => SetProperty(ref _logText, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Only on an actual change are the visibility and both commands' enabled states
            // refreshed.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(BusyVisibility));
                CheckCommand.RaiseCanExecuteChanged();
                InstallCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public Visibility BusyVisibility => IsBusy ? Visibility.Visible : Visibility.Hidden;

    private async Task CheckAsync()
    {
        await RunBusyAsync(async () =>
        {
            await CheckCoreAsync();
        });
    }

    public async Task<AutomaticUpdateCheckResult?> TryCheckAutomaticallyAsync()
    {
        // Captured by the lambda; it stays null if CheckCoreAsync throws, so a failed check
        // returns null just like a skipped one.
        AutomaticUpdateCheckResult? result = null;

        // With no waiting and no error dialog, a busy gate makes RunBusyAsync return false, and
        // failures are only logged, without a status change.
        return await RunBusyAsync(async () =>
        {
            await CheckCoreAsync();

            // True only when a manifest was fetched and its version is newer than the installed
            // one.
            var available = _availableManifest is not null
                            && UpdaterService.IsNewerVersion(InstalledVersion, _availableManifest.Version);
            result = new AutomaticUpdateCheckResult(
                available,
                _availableManifest?.Version ?? AvailableVersion,
                RevitProcessGuard.IsRevitRunning());
        }, showErrorDialog: false, waitForTurn: false)
            ? result
            : null;
    }

    private async Task CheckCoreAsync()
    {
        AppendLog("Проверяю обновления...");
        _availableManifest = await _service.CheckAsync();
        AvailableVersion = _availableManifest.Version;
        Channel = _availableManifest.Channel;
        StatusText = UpdaterService.IsNewerVersion(InstalledVersion, AvailableVersion)
            ? $"Доступно обновление {AvailableVersion}."
            : "Установлена актуальная версия.";
        AppendLog(StatusText);
        // The manifest just changed, so the install command must re-evaluate CanInstall.
        InstallCommand.RaiseCanExecuteChanged();
    }

    private async Task InstallAsync()
    {
        // Without a prior check, one runs first as its own gated operation and releases the gate
        // before the install starts.
        if (_availableManifest is null)
        {
            await CheckAsync();
        }

        // Stops silently if that check failed, the app is busy or nothing newer is offered.
        if (_availableManifest is null || !CanInstall())
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            AppendLog($"Начинаю установку версии {_availableManifest.Version}...");

            // Checked inside the gate right before installing, because the process may have
            // started after the check.
            if (RevitProcessGuard.IsRevitRunning())
            {
                StatusText = "Закройте Revit перед установкой обновления.";
                AppendLog(StatusText);
                MessageBox.Show(
                    StatusText,
                    "Обновление Техник-Архитектор",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            await _service.DownloadAndInstallAsync(_availableManifest);
            // Re-reads the installed state, so InstalledVersion shows the new install and
            // CanInstall turns false.
            RefreshInstalledState();
            StatusText = $"Установлена версия {InstalledVersion}.";
            AppendLog(StatusText);
            MessageBox.Show(
                "Обновление установлено.",
                "Обновление Техник-Архитектор",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            if (_service.SelfUpdateStarted)
            {
                // The runner replaces the updater files only after this process has exited.
                Application.Current.Shutdown();
            }
        });
    }

    private bool CanInstall()
    {
        return !IsBusy &&
               _availableManifest is not null &&
               UpdaterService.IsNewerVersion(InstalledVersion, _availableManifest.Version);
    }

    private void RefreshInstalledState()
    {
        var state = _service.GetInstalledState();
        InstalledVersion = state.InstalledVersion;
        Channel = state.Channel;
        AppendLog($"Текущая установленная версия: {InstalledVersion}.");
    }

    private async Task<bool> RunBusyAsync(
        Func<Task> action,
        bool showErrorDialog = true,
        bool waitForTurn = true)
    {
        if (waitForTurn)
        {
            await WaitForOperationAsync();
        }
        else if (!await _operationGate.WaitAsync(0))
        {
            // WaitAsync(0) tries once without waiting; when the gate is held, the action is
            // skipped and false is returned.
            return false;
        }

        try
        {
            // Set inside try, so finally always clears it and releases the gate, even if the
            // action throws.
            IsBusy = true;
            await action();

            return true;
        }
        catch (Exception ex)
        {
            if (showErrorDialog)
            {
                StatusText = "Не удалось выполнить операцию обновления.";
            }

            AppendLog(ex.Message);

            if (showErrorDialog)
            {
                MessageBox.Show(
                    ex.Message,
                    "Ошибка обновления",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            // Failures still return true; false means only that the operation was skipped.
            return true;
        }
        finally
        {
            IsBusy = false;
            _operationGate.Release();
        }
    }

    private async Task<bool> WaitForOperationAsync()
    {
        await _operationGate.WaitAsync();

        return true;
    }

    private void AppendLog(string message)
    {
        // Each entry is prefixed with local time, such as "14:05:09 ...", and LogText receives the
        // whole accumulated log.
        _log.AppendLine($"{DateTime.Now:HH:mm:ss} {message}");
        LogText = _log.ToString();
    }
}

/// <summary>
/// Outcome of an automatic check; App builds its notification key from AvailableVersion and
/// IsRevitRunning.
/// </summary>
public sealed record AutomaticUpdateCheckResult(
    bool IsUpdateAvailable,
    string? AvailableVersion,
    bool IsRevitRunning);
