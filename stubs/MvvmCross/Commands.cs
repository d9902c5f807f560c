// Working replacement for MvvmCross 5's commands, written from this app's callers.
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MvvmCross.Core.ViewModels
{
    public class MvxCommand : ICommand
    {
        readonly Action _execute;
        readonly Func<bool> _canExecute;

        public MvxCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Handlers are dropped in this stub, so views never learn that CanExecute changed;
        /// MvvmCross's command keeps and raises them.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter = null) => _canExecute == null || _canExecute();

        public void Execute(object parameter = null)
        {
            if (CanExecute(parameter))
                _execute();
        }
    }

    public class MvxCommand<T> : ICommand
    {
        readonly Action<T> _execute;
        readonly Func<T, bool> _canExecute;

        public MvxCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute((T)parameter);

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
                _execute((T)parameter);
        }
    }

    public interface IMvxAsyncCommand : ICommand
    {
        Task ExecuteAsync(object parameter = null);
        void Execute();
    }

    public interface IMvxAsyncCommand<T> : ICommand
    {
        Task ExecuteAsync(T parameter);
        void Execute(T parameter);
    }

    /// <summary>
    /// Execute starts the task and returns; ExecuteAsync gives the task to await.
    /// </summary>
    public class MvxAsyncCommand : IMvxAsyncCommand
    {
        readonly Func<Task> _execute;

        public MvxAsyncCommand(Func<Task> execute) => _execute = execute;

        public event EventHandler CanExecuteChanged { add { } remove { } }

        /// <summary>
        /// Always true in this stub, even mid-run; MvvmCross's async command by default answers
        /// false while a run is in progress.
        /// </summary>
        public bool CanExecute(object parameter) => true;

        public Task ExecuteAsync(object parameter = null) => _execute();

        public void Execute() => ExecuteAsync();

        public void Execute(object parameter) => ExecuteAsync(parameter);
    }

    public class MvxAsyncCommand<T> : IMvxAsyncCommand<T>
    {
        readonly Func<T, Task> _execute;

        public MvxAsyncCommand(Func<T, Task> execute) => _execute = execute;

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public Task ExecuteAsync(T parameter) => _execute(parameter);

        public void Execute(T parameter) => ExecuteAsync(parameter);

        public void Execute(object parameter) => ExecuteAsync((T)parameter);
    }
}
