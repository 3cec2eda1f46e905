/*
 * Wraps an action as an ICommand, enabled unless the optional check returns false; the command
 * parameter is always ignored.
 */
using System;
using System.Windows.Input;


namespace Garvora.Pos.App.Ui;

public sealed class RelayCommand(System.Action run, System.Func<bool>? canRun = null) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => canRun?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        run();
    }
}
