/*
 * The parameterless RelayCommand the view models bind their buttons to: it runs an Action and
 * asks an optional Func<bool> whether it can run; requery is left to WPF's CommandManager, as in
 * RelayCommand<T>.
 */
using System;
using System.Windows.Input;

namespace RalnoVan.UI.ViewModels
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>Asks WPF to query CanExecute again at once.</summary>
        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();

        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
        public void Execute(object? parameter) => _execute();
    }
}
