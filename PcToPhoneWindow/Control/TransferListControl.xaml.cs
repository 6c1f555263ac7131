using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Communication.Model;
using PcToPhoneWindow.Common;

namespace PcToPhoneWindow.Control
{
    /// <summary>The transfer panel: every transfer with its state.</summary>
    public partial class TransferListControl : UserControl
    {
        public TransferListControl()
        {
            InitializeComponent();
        }

        /// <summary>Selects the transfer under way (else the latest) and brings it into view.</summary>
        public void SetCurrentSelect()
        {
            var items = list.Items.Cast<TransferInfo>();
            list.SelectedItem = items.FirstOrDefault(t => t.TranState <= EmTransState.Transmitting) ?? items.LastOrDefault();
            if (list.SelectedItem != null)
            {
                list.ScrollIntoView(list.SelectedItem);
            }
            list.Focus();
        }

        private void NavPhoneFile_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.NavPhoneFile((TransferInfo)((FrameworkElement)sender).DataContext);
        }
    }
}
