/*
 * Wraps a typed action and an optional predicate as a WPF command, casting the parameter to T. A
 * wrong type, or null when T is a value type, throws.
 */
using System;
using System.Windows.Input;

namespace RalnoVan.UI.ViewModels
{
    public sealed class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool>? _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            // Forwards to CommandManager.RequerySuggested, so WPF decides when CanExecute is
            // queried again.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no predicate, the command is always executable.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke((T)parameter!) ?? true;
        public void Execute(object? parameter) => _execute((T)parameter!);
    }
}
