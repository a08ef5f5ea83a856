/*
 * Adapts delegates to ICommand, so that Execute runs the supplied action and CanExecute calls the
 * optional predicate, returning true when none was given. CanExecuteChanged forwards its
 * subscriptions to CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own
 * triggers, and the command itself never raises the event.
 */
using System;
using System.Windows.Input;

namespace CalreZo.ViewModels
{
    /// <summary>
    /// Une implémentation de ICommand pour les méthodes sans paramètre
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            // A missing action is rejected here, so Execute never has to check for null.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter)
        {
            return _canExecute?.Invoke() ?? true;
        }

        public void Execute(object? parameter)
        {
            _execute();
        }
    }

    /// <summary>
    /// Une implémentation générique de ICommand
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T>? _canExecute;

        public RelayCommand(Action<T> execute, Predicate<T>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter)
        {
            // A parameter that is not a T, including null, makes the command unavailable without
            // calling the predicate.
            if (parameter is T typedParameter)
                return _canExecute?.Invoke(typedParameter) ?? true;

            return false;
        }

        public void Execute(object? parameter)
        {
            // A parameter of the wrong type is ignored silently, matching CanExecute's false for
            // the same input.
            if (parameter is T typedParameter)
                _execute(typedParameter);
        }
    }
}
