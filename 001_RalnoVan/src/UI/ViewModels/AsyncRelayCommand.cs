/*
 * Adapts an async delegate to the WPF ICommand interface, as an untyped variant and a
 * typed-parameter variant that follow the same pattern. Execute sets a busy flag, asks the command
 * manager to re-query, awaits the delegate and clears the flag in finally. CanExecute therefore
 * returns false for the whole run and becomes available again even if the task faults.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace RalnoVan.UI.ViewModels
{
    /// <summary>
    /// <see cref="ICommand"/> para operaciones asíncronas.
    ///
    /// Evita lanzar varias veces la misma operación cuando el usuario hace doble clic
    /// antes de que la anterior termine, y deja al botón deshabilitado mientras tanto.
    /// </summary>
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _executeAsync;
        private readonly Func<bool> _canExecute;
        private bool _isExecuting;

        public AsyncRelayCommand(Func<Task> executeAsync, Func<bool> canExecute = null)
        {
            _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
            _canExecute = canExecute;
        }

        public bool IsExecuting => _isExecuting;

        public event EventHandler CanExecuteChanged
        {
            // Enablement refreshes only when WPF re-queries RequerySuggested, which Execute forces
            // both before and after the run.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) =>
            !_isExecuting && (_canExecute?.Invoke() ?? true);

        /// <summary>
        /// async void: if the delegate throws, finally still clears the flag, then the exception
        /// leaves Execute where no caller can await it. The busy flag acts only through CanExecute,
        /// so a direct second call to Execute starts a second run.
        /// </summary>
        public async void Execute(object parameter)
        {
            _isExecuting = true;
            CommandManager.InvalidateRequerySuggested();
            try
            {
                await _executeAsync();
            }
            finally
            {
                _isExecuting = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>Variante con parámetro tipado.</summary>
    public sealed class AsyncRelayCommand<T> : ICommand
    {
        private readonly Func<T, Task> _executeAsync;
        private readonly Func<T, bool> _canExecute;
        private bool _isExecuting;

        public AsyncRelayCommand(Func<T, Task> executeAsync, Func<T, bool> canExecute = null)
        {
            _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
            _canExecute = canExecute;
        }

        public bool IsExecuting => _isExecuting;

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// The parameter is cast straight to T, so a parameter of another type throws
        /// InvalidCastException, and null throws when T is a value type.
        /// </summary>
        public bool CanExecute(object parameter) =>
            !_isExecuting && (_canExecute?.Invoke((T)parameter) ?? true);

        public async void Execute(object parameter)
        {
            _isExecuting = true;
            CommandManager.InvalidateRequerySuggested();
            try
            {
                await _executeAsync((T)parameter);
            }
            finally
            {
                _isExecuting = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
