using System;
using System.Windows.Input;

namespace QUANOVIO.FilterPlus.ViewModels
{
    /// <summary>
    /// Local RelayCommand for the filter window. Implements
    /// <see cref="ICommand"/> so XAML <c>Command="{Binding Foo}"</c>
    /// works unchanged.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action executeAction;
        private readonly Func<bool>? canExecuteFunc;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            executeAction = execute;
            canExecuteFunc = canExecute;
        }

        /// <summary>
        /// Forwards to <see cref="CommandManager.RequerySuggested"/> so the
        /// WPF binding re-evaluates CanExecute on focus changes / data edits.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add    => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no predicate the command is always executable; only an explicit false disables it.
        /// </summary>
        public bool CanExecute(object? p) => canExecuteFunc?.Invoke() != false;
        public void Execute(object? p)    => executeAction();
    }

    /// <summary>
    /// Typed flavour of <see cref="RelayCommand"/>.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> executeAction;
        private readonly Func<T, bool>? canExecuteFunc2;

        public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        {
            executeAction = execute;
            canExecuteFunc2 = canExecute;
        }

        /// <summary>
        /// Forwards to <see cref="CommandManager.RequerySuggested"/> so the
        /// WPF binding re-evaluates CanExecute on focus changes / data edits.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add    => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// A parameter that is not a T, including null, counts as executable only when there is no
        /// predicate.
        /// </summary>
        public bool CanExecute(object? p) =>
            p is T t ? canExecuteFunc2?.Invoke(t) != false
                     : canExecuteFunc2 == null;

        public void Execute(object? p)
        {
            // A null parameter matches neither branch and does nothing.
            if (p is T t) { executeAction(t); return; }

            // Stringified value at the XAML binding boundary — coerce.
            if (p != null)
            {
                // A boundary string such as "3" becomes 3 for RelayCommand<int>. When conversion
                // fails, nothing runs and no error surfaces.
                T converted;
                try { converted = (T)Convert.ChangeType(p, typeof(T)); }
                catch { return; /* swallow conversion errors from the boundary */ }
                executeAction(converted);
            }
        }
    }
}
