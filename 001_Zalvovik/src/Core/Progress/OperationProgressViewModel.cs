/*
 * Bindable state for a progress window: title, messages, progress value and maximum, an
 * indeterminate flag and a cancel switch. Every setter stores the value and raises
 * PropertyChanged, even when the value has not changed. The window assigns CloseWindow so the
 * running operation can close it. CancelCommand sends a cancel click through RequestCancel to the
 * CancelRequested event.
 */
using Core.Mvvm;
using System;
using System.Windows.Input;

namespace Core.Progress;

public class OperationProgressViewModel : ObservableObject
{
    private string _windowTitle = "Выполнение";

    private string _message = string.Empty;

    private string _stageText = string.Empty;

    private string _statusText = string.Empty;

    private int _progress;

    private int _progressMax = 1;

    private string _progressText = string.Empty;

    private bool _canCancel = true;

    private bool _isIndeterminate;

    /// <summary>
    /// The window's constructor sets this; it stays null until then, so callers must allow for
    /// null.
    /// </summary>
    public Action? CloseWindow { get; set; }

    public string WindowTitle
    {
        get => _windowTitle;
        set
        {
            _windowTitle = value;
            OnPropertyChanged(nameof(WindowTitle));
        }
    }

    public string Message
    {
        get => _message;
        set
        {
            _message = value;
            OnPropertyChanged(nameof(Message));
        }
    }

    public string StatusText
    {
        get => _statusText;
        set
        {
            _statusText = value;
            OnPropertyChanged(nameof(StatusText));
        }
    }

    public string StageText
    {
        get => _stageText;
        set
        {
            _stageText = value;
            OnPropertyChanged(nameof(StageText));
        }
    }

    public int Progress
    {
        get => _progress;
        set
        {
            _progress = value;
            OnPropertyChanged(nameof(Progress));
        }
    }

    public int ProgressMax
    {
        get => _progressMax;
        set
        {
            // Zero or a negative value becomes 1, so a bound progress bar always gets a positive
            // maximum.
            _progressMax = value <= 0 ? 1 : value;
            OnPropertyChanged(nameof(ProgressMax));
        }
    }

    public string ProgressText
    {
        get => _progressText;
        set
        {
            _progressText = value;
            OnPropertyChanged(nameof(ProgressText));
        }
    }

    public bool CanCancel
    {
        get => _canCancel;
        set
        {
            _canCancel = value;
            OnPropertyChanged(nameof(CanCancel));
        }
    }

    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        set
        {
            _isIndeterminate = value;
            OnPropertyChanged(nameof(IsIndeterminate));
        }
    }

    public event Action? CancelRequested;

    public ICommand CancelCommand { get; }

    public OperationProgressViewModel()
    {
        // The command's enabled state follows CanCancel and is read again whenever WPF queries its
        // commands.
        CancelCommand = new RelayCommand(RequestCancel, () => CanCancel);
    }

    /// <summary>
    /// CanCancel is turned off before the event is raised, so repeated clicks raise CancelRequested
    /// only once, until something sets CanCancel back to true.
    /// </summary>
    private void RequestCancel()
    {
        if (!CanCancel)
        {
            return;
        }

        CanCancel = false;
        CancelRequested?.Invoke();
    }
}
