using System.Windows.Input;

namespace RalsaDex.ViewModels;

/// <summary>
/// A command that runs an asynchronous action and cannot execute again until it has finished.
/// </summary>
public sealed class AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    private bool _isRunning;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_isRunning && (canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter) => await ExecuteAsync();

    public async Task ExecuteAsync()
    {
        if (_isRunning)
        {
            return;
        }

        // The flag is set before the first await, so a second call that arrives while the action
        // is running returns at the guard above. Bound controls are also disabled through
        // CanExecute.
        _isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await execute();
        }
        finally
        {
            // This runs even when the action throws, so the command never stays disabled after a
            // failure.
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
