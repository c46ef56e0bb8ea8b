/*
 * Generic ICommand that converts the binding's CommandParameter to T and hands it to both the
 * predicate and the action; with no predicate it can always run. CanExecuteChanged is tied to
 * CommandManager.RequerySuggested, so WPF decides when to query it again.
 */
using System;
using System.Windows.Input;

namespace Core.Mvvm;

public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;

    private readonly Func<T, bool>? _canExecute;

    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        if (_canExecute == null)
        {
            return true;
        }

        return _canExecute(ConvertParameter(parameter));
    }

    public void Execute(object? parameter)
    {
        _execute(ConvertParameter(parameter));
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Null becomes default(T), for example 0 for int; any other value is cast directly, so passing
    /// a string to a RelayCommand&lt;int&gt; throws InvalidCastException.
    /// </summary>
    private static T ConvertParameter(object? parameter)
    {
        if (parameter == null)
        {
            return default!;
        }

        return (T)parameter;
    }
}
