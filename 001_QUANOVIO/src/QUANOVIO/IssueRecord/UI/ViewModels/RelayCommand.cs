/*
 * Wraps an action and an optional predicate as a WPF ICommand; the command parameter is ignored by
 * both.
 */
using System;
using System.Windows.Input;

namespace QUANOVIO.IssueRecord.UI.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Without a predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object p) => _canExecute == null || _canExecute();
        public void Execute(object p) => _execute();

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// CanExecuteChanged fires only through this method, so callers must call it after any
        /// state the predicate reads has changed.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
