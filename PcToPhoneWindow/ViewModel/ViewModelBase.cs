/*
 * Base pieces for the view models: change notification named by an expression, a command that
 * always runs its delegate, delegates for view events, and structs for the desired window and
 * phone positions.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace PcToPhoneWindow.ViewModel
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raises the change of the member that the expression names, as in RaisePropertyChanged(() => X).</summary>
        public void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            // The lambda's body must access a member; any other expression makes the cast throw
            // InvalidCastException.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(((MemberExpression)propertyExpression.Body).Member.Name));
        }
    }

    public class CommandBase : ICommand
    {
        private readonly Action<object> execute;

        public CommandBase(Action execute)
        {
            // Wraps a parameterless action and drops the command parameter.
            this.execute = obj => execute();
        }

        public CommandBase(Action<object> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Tying the event to RequerySuggested lets WPF ask CanExecute again whenever it
            // re-evaluates its commands.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }

    public delegate void SizeChangeWindow();
    public delegate void ConnectWindow(bool connected);
    public delegate void ShowTrayMenu(System.Drawing.Point point);
    public delegate void HotKeyClick();

    /// <summary>Where the phone window should stand, in pixels.</summary>
    public struct RectN
    {
        public int Left;
    }

    /// <summary>Where and how large the main window should be.</summary>
    public struct RectD
    {
        public double Left;
        public double Width;
        public double Height;
    }
}
