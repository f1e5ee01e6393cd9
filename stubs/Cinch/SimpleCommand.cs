// Stand-in for Cinch's SimpleCommand, written from what InfusionServiceStatusWPF calls.
using System;
using System.Windows.Input;

namespace Cinch
{
    /// <summary>
    /// An ICommand over two delegates: T1 is the CanExecute parameter's type, T2 the Execute one's.
    /// WPF asks CanExecute again whenever CommandManager suggests a requery.
    /// </summary>
    public class SimpleCommand<T1, T2> : ICommand
    {
        private readonly Func<T1, bool> _canExecuteMethod;
        private readonly Action<T2> _executeMethod;

        public SimpleCommand(Func<T1, bool> canExecuteMethod, Action<T2> executeMethod)
        {
            _canExecuteMethod = canExecuteMethod;
            _executeMethod = executeMethod;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecuteMethod((T1)parameter);
        }

        public void Execute(object parameter)
        {
            _executeMethod((T2)parameter);
        }
    }
}
