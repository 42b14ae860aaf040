/*
 * Wraps a delegate that takes a typed parameter as a WPF ICommand, casting the object parameter to
 * T. A null canExecute means the command is always enabled. Change notification goes through
 * CommandManager.RequerySuggested, so WPF re-queries CanExecute on input events, and
 * RaiseCanExecuteChanged forces a re-query of all commands.
 */
using System;
using System.Windows.Input;
using App.Resources;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Comando con parametro tipado; CanExecuteChanged se apoya en CommandManager.
    /// </summary>
    public class ParameterRelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public ParameterRelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(StringTable.GetString4951());
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// The parameter is cast directly with (T). A null parameter when T is a value type, or an
        /// object of another type, throws.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke((T)parameter) ?? true;

        public void Execute(object parameter) => _execute((T)parameter);

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
