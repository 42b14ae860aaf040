/*
 * Adapts delegates to ICommand for the view models' buttons. Execute calls the required action,
 * and CanExecute calls the optional predicate, treating a missing one as always enabled.
 */
using System;
using System.Windows.Input;

namespace RalnoVan.VelteTec.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;
        
        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }
        
        /// <summary>
        /// Handlers are attached to CommandManager.RequerySuggested, so WPF re-asks CanExecute on
        /// its own input and focus events rather than on a call from the view model.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
        
        public bool CanExecute(object parameter)
        {
            return _canExecute?.Invoke(parameter) ?? true;
        }
        
        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
