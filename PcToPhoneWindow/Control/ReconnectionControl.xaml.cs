using System.Windows;
using System.Windows.Controls;
using PcToPhoneWindow.Common;

namespace PcToPhoneWindow.Control
{
    /// <summary>Offers to connect the last phone again after its picture was lost.</summary>
    public partial class ReconnectionControl : UserControl
    {
        public ReconnectionControl()
        {
            InitializeComponent();
            Instance = this;
        }

        public static ReconnectionControl Instance { get; private set; }

        /// <summary>Session of the latest retry; AppManager ignores the failures of older ones while this shows.</summary>
        public string NewTryConnId { get; private set; }

        private void Reconnect_Click(object sender, RoutedEventArgs e)
        {
            if (AppManager.Instance.MainViewModel.ReconnectionClick(true))
            {
                NewTryConnId = AppManager.Instance.SessionId;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.MainViewModel.ReconnectionClick(false);
        }
    }
}
