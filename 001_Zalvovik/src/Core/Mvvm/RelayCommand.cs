/*
 * ICommand around a parameterless action that ignores the command parameter. CanExecute is true
 * when no predicate is given, and change notices come from CommandManager.RequerySuggested rather
 * than from this class.
 */
using System;
using System.Windows.Input;

namespace Core.Mvvm;

public class RelayCommand : ICommand
{
    private readonly Action _execute;

    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        return _canExecute == null || _canExecute();
    }

    public void Execute(object? parameter)
    {
        _execute();
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
