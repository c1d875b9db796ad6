/*
 * Generic WPF ICommand that casts the binding parameter to T and passes it to the execute and
 * can-execute delegates.
 */
using System;
using System.Windows.Input;

namespace LiraResultsViewer
{
    /// <summary>
    /// Команда WPF, передающая параметр привязки в делегат.
    /// </summary>
    public sealed class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T> _canExecute;

        public RelayCommand(Action<T> execute, Predicate<T> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Handlers are attached to CommandManager.RequerySuggested, so WPF re-evaluates CanExecute
        /// whenever it raises its own requery events.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter)
        {
            // A parameter that is not a T, including null, is passed as default(T). A missing
            // predicate means the command can always execute.
            return _canExecute == null || _canExecute(parameter is T value ? value : default);
        }

        public void Execute(object parameter)
        {
            _execute(parameter is T value ? value : default);
        }
    }
}
