using System.Windows.Input;

namespace LanvoLix.ViewModels;

// A button's action, with an optional "can it run now"; WPF re-asks it on RequerySuggested.
public sealed class Command : ICommand
{
    private readonly Action<object?> _run;
    private readonly Func<bool>? _canRun;

    public Command(Action<object?> run, Func<bool>? canRun = null)
    {
        _run = run;
        _canRun = canRun;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canRun?.Invoke() ?? true;

    public void Execute(object? parameter) => _run(parameter);
}
