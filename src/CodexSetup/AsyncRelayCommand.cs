/*
 * Wraps an asynchronous delegate as a WPF command that ignores new runs while one is still
 * pending, raising CanExecuteChanged when a run starts and when it ends so that bound controls
 * disable and then re-enable.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZenbeTra.Setup;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _action;
    private bool _running;

    public AsyncRelayCommand(Func<Task> action)
    {
        _action = action;
    }

    public bool CanExecute(object? parameter) => !_running;

    public async void Execute(object? parameter)
    {
        if (_running)
        {
            return;
        }

        _running = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            await _action();
        }
        finally
        {
            _running = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? CanExecuteChanged;
}
