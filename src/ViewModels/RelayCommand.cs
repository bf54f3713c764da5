using System.Windows.Input;

namespace RalsaDex.ViewModels;

/// <summary>A command that runs a synchronous action and can always execute.</summary>
public sealed class RelayCommand(Action execute) : ICommand
{
    /// <summary>
    /// CanExecute never changes, so the event is never raised and subscriptions are simply dropped.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute();
}
