/*
 * Adapts an execute delegate and an optional predicate to ICommand, and raises CanExecuteChanged
 * from inside CanExecute whenever the predicate's answer differs from the previous call.
 */
using System;
using System.Windows.Input;

namespace LLEAPSimulatorUpdateClient.Helpers
{
    public class DelegateCommand : ICommand
    {
        private Func<object, bool> canExecute;

        private Action<object> executeAction;

        private bool canExecuteCache;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<object> executeAction, Func<object, bool> canExecute)
        {
            this.executeAction = executeAction;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            if (this.canExecute == null)
            {
                return true;
            }
            bool canExecuteNow = this.canExecute(parameter);
            // The cache starts false, so the first true result raises the event. With no predicate
            // the command is always enabled and never raises it.
            if (canExecuteCache != canExecuteNow)
            {
                canExecuteCache = canExecuteNow;
                this.CanExecuteChanged?.Invoke(this, new EventArgs());
            }
            return canExecuteCache;
        }

        public void Execute(object parameter)
        {
            this.executeAction(parameter);
        }
    }
}
