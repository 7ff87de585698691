/*
 * Wraps an async delegate as a WPF command that refuses a new run while the previous one is
 * pending. It asks WPF to requery button states when a run starts and again when it ends.
 */
using System.Windows.Input;

namespace TalneRo.App.Mvvm
{
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool>? _canExecute;
        /// <summary>
        /// Set only while a run is pending and folded into CanExecute, so repeated clicks are
        /// ignored.
        /// </summary>
        private bool _isExecuting;

        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke() ?? true);

        /// <summary>
        /// Uses async void because ICommand.Execute returns void. The flag is reset before any
        /// exception from the delegate leaves this method.
        /// </summary>
        public async void Execute(object? parameter)
        {
            if (!CanExecute(parameter))
                return;

            _isExecuting = true;
            CommandManager.InvalidateRequerySuggested();
            try
            {
                await _execute();
            }
            finally
            {
                _isExecuting = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
