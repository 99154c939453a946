using System;
using System.Windows.Input;

namespace IPDU_Config_Tool
{
    #region RelayCommand
    /// <summary>
    /// A command made from an execute and a can-execute method of a view model. WPF asks
    /// CanExecute again whenever the CommandManager suggests a requery, or the view model calls
    /// RaiseCanExecuteChanged.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;
        private EventHandler _canExecuteChanged;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; _canExecuteChanged += value; }
            remove { CommandManager.RequerySuggested -= value; _canExecuteChanged -= value; }
        }

        /// <summary>
        /// Tells the bound controls at once that CanExecute may give another answer.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            _canExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
    #endregion
}
