using System.Windows.Input;
using Avalonia.Controls.Primitives;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// Minimal ICommand: the constructor takes any delegate, including a null canRun.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _run;
    private readonly Func<bool>? _canRun;

    public RelayCommand(Action run, Func<bool>? canRun = null)
    {
        _run = run;
        _canRun = canRun;
    }

    /// <summary>
    /// Handlers are never stored, so this event never fires. canRun is re-read only when a caller
    /// asks CanExecute.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add
        {
        }
        remove
        {
        }
    }

    public bool CanExecute(object? parameter) => _canRun?.Invoke() ?? true;

    public void Execute(object? parameter) => _run();
}

// A pill toggle. Every chip answers to the one action it was given instead of
// to a group of its own, and it is styled as a plain ToggleButton.
public sealed class ChipButton(Action onToggle) : ToggleButton
{
    /// <summary>
    /// Makes the ToggleButton theme apply. Without it the chip would look up a style keyed to
    /// ChipButton.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ToggleButton);

    // Toggle() is where the platform button decides it was clicked. The
    // platform write to IsChecked is pinned back to what it was, and the
    // selection lives outside the button.
    protected override void Toggle()
    {
        var reported = IsChecked;
        // The base Toggle is not called, so the click itself never flips IsChecked.
        onToggle();
        IsChecked = reported;
    }
}
