/*
 * NotifyBase stores view-model property values and raises PropertyChanged with the caller's
 * property name. RelayCommand wraps an action and an optional predicate as an ICommand.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// Base of the view models: Set stores a value and raises PropertyChanged only when it changed.
/// </summary>
internal abstract class NotifyBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The name defaults to the calling property; a value equal to the old one by the type's
    /// default comparer leaves the field alone and returns false.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        Changed(propertyName);
        return true;
    }

    protected void Changed(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

internal sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    /// <summary>
    /// Callers raise this themselves when the predicate's answer may have changed.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
