/*
 * Wraps delegates as a WPF ICommand so a view can bind to them. Execute runs the required action,
 * and CanExecute asks the optional predicate, treating a missing one as always enabled.
 * CanExecuteChanged forwards to CommandManager.RequerySuggested, so WPF re-queries the command on
 * its own input events.
 */
using System;
using System.Windows.Input;

namespace Podium_AutoCAD.Utils
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
