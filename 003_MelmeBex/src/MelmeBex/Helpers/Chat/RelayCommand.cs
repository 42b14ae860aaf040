/*
 * Wraps an action and an optional predicate as a WPF ICommand so view models can bind methods to
 * controls; the enabled state is read again whenever the CommandManager suggests a requery.
 */
using System;
using System.Windows.Input;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Implementación del patrón ICommand para MVVM
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            // A null action fails at construction, so Execute needs no null check.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate the command is always enabled.
            return _canExecute?.Invoke(parameter) ?? true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
