/*
 * Wraps a parameterless delegate as a WPF ICommand; a null canExecute means the command is always
 * enabled. CanExecuteChanged subscriptions go to CommandManager.RequerySuggested, so WPF
 * re-queries CanExecute on its own input events. RaiseCanExecuteChanged asks WPF to re-query every
 * command.
 */
using System;
using System.Windows.Input;
using App.Resources;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Comando sin parametro; CanExecuteChanged se apoya en CommandManager.
    /// </summary>
    public class RelayCommand2 : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand2(Action execute, Func<bool> canExecute = null)
        {
            // A null execute delegate is rejected at construction, so Execute never needs a null
            // check.
            _execute = execute ?? throw new ArgumentNullException(StringTable.GetString4951());
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        /// <summary>
        /// The command parameter is ignored.
        /// </summary>
        public void Execute(object parameter) => _execute();

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
