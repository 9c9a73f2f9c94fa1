/*
 * Adapts an execute delegate and an optional predicate to ICommand: CanExecute asks the predicate,
 * or answers true when none was given, and Execute passes the command parameter straight to the
 * action.
 */
using System;
using System.Windows.Input;

namespace EvviVio.MVVM
{
    public class CommandBase : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public CommandBase(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        // WPF asks CanExecute again whenever the CommandManager suggests a requery.
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // A null predicate means the command is always enabled.
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
