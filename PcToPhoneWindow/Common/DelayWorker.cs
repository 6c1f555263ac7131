using System;
using System.Threading.Tasks;
using System.Windows;

namespace PcToPhoneWindow.Common
{
    public static class DelayWorker
    {
        /// <summary>Runs the action on the UI thread once the delay has passed.</summary>
        public static void DelayInvoke(int milliseconds, Action action)
        {
            Task.Delay(milliseconds).ContinueWith(t => Application.Current.Dispatcher.BeginInvoke(action));
        }
    }
}
