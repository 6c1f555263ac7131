using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Communication;
using Communication.Model;
using NLog;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.ViewModel;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// The main window: the phones found and, once one is connected, the phone's picture. The phone's
    /// video is a window of the mirroring library, owned by this one and kept over phoneArea.
    /// </summary>
    public partial class AToWView : Window
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly AToWViewModel vm = AppManager.Instance.MainViewModel;
        /// <summary>The phone picture's "width,height", as the mirroring library last told it.</summary>
        private string phoneSize = "536,1168";

        public AToWView()
        {
            InitializeComponent();
            DataContext = vm;
            supportText.Text = string.Join(" ", AppManager.Instance.GetPhoneList());
            CalculationHeightAndWidth(1168, 536);
            vm.VMConnectWindow += Vm_VMConnectWindow;
            vm.VMShowTrayMenu += Vm_VMShowTrayMenu;
            vm.VMHotKeyClick += () => Activate();
            CommunicationLayer.Instance.OnDeviceConnectStatusChanged += Comlayer_OnDeviceConnectStatusChanged;
            SourceInitialized += (s, e) => AppManager.Instance.MainViewHandle = new WindowInteropHelper(this).Handle;
            LocationChanged += (s, e) => PlacePhone();
            phoneArea.SizeChanged += (s, e) =>
            {
                if (AppManager.Instance.LayoutMode != EmLayoutMode.FullScreen)
                {
                    PlacePhone();
                }
            };
            // Closing only hides the window; the program goes on in the tray.
            Closing += (s, e) => { e.Cancel = true; Hide(); };
        }

        private void Vm_VMConnectWindow(bool connected)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                loginPanel.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
                phoneArea.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
            }));
        }

        private void Vm_VMShowTrayMenu(System.Drawing.Point point)
        {
            var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint, HorizontalOffset = point.X, VerticalOffset = point.Y };
            var disconnect = new MenuItem { Header = "断开连接", IsEnabled = vm.SelectEndUser != null };
            disconnect.Click += (s, e) => vm.BreakLink();
            var exit = new MenuItem { Header = "退出" };
            exit.Click += (s, e) =>
            {
                AppManager.Instance.AppExit();
                vm.unRegistCallback();
                Application.Current.Shutdown();
            };
            menu.Items.Add(disconnect);
            menu.Items.Add(exit);
            menu.IsOpen = true;
        }

        /// <summary>A phone that refuses, cancels or is busy ends the wait; one that leaves a running session ends it.</summary>
        private void Comlayer_OnDeviceConnectStatusChanged(string sessionid, ShareEndUser user, EmUserUIState state)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (state == EmUserUIState.ConnectRefuse || state == EmUserUIState.ConnectCancel || state == EmUserUIState.ConnectInUsed)
                {
                    vm.StopTimeout();
                    vm.LoginVM.UpdateWindow();
                }
                else if (state == EmUserUIState.DisConnectRemote && user == vm.SelectEndUser)
                {
                    vm.BreakLink();
                }
            }));
        }

        public void SetCursor()
        {
            Mouse.OverrideCursor = Cursors.Hand;
        }

        public void ReleaseCursor()
        {
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Makes the phone window owned by this one, top-most or not, and (but in full screen) puts it
        /// over the phone area. While this window is top-most the phone window stays top-most too, as
        /// Windows would otherwise take top-most from its owner with it.
        /// </summary>
        public void PhoneSetParent(bool topmost = false)
        {
            if (vm.PhoneHandle == IntPtr.Zero)
            {
                return;
            }
            WndHelper.SetParent_GWL(vm.PhoneHandle, AppManager.Instance.MainViewHandle);
            if (topmost)
            {
                WndHelper.SetTopMost(vm.PhoneHandle);
            }
            else if (!Topmost)
            {
                WindowsHelper.NoTopmostWindow(vm.PhoneHandle);
            }
            if (AppManager.Instance.LayoutMode != EmLayoutMode.FullScreen)
            {
                PlacePhone();
            }
        }

        private void PlacePhone()
        {
            if (vm.PhoneHandle == IntPtr.Zero || !phoneArea.IsVisible)
            {
                return;
            }
            var topLeft = phoneArea.PointToScreen(new Point(0, 0));
            var bottomRight = phoneArea.PointToScreen(new Point(phoneArea.ActualWidth, phoneArea.ActualHeight));
            vm.PhoneLeft = (int)Math.Round(topLeft.X);
            vm.PhoneTop = (int)Math.Round(topLeft.Y);
            vm.PhoneWidth = (int)Math.Round(bottomRight.X - topLeft.X);
            vm.PhoneHeight = (int)Math.Round(bottomRight.Y - topLeft.Y);
            // SWP_NOZORDER | SWP_NOACTIVATE
            NativeMethods.SetWindowPos(vm.PhoneHandle, IntPtr.Zero, vm.PhoneLeft, vm.PhoneTop, vm.PhoneWidth, vm.PhoneHeight, 0x0014);
        }

        /// <summary>
        /// Works out where the window and the phone should stand for a picture of this size: a
        /// portrait phone as high as the work area, a landscape one 0.6 of its width, at its right edge.
        /// An empty size keeps the last one.
        /// </summary>
        public void RelayoutCaleDesizeSize(string size)
        {
            if (!string.IsNullOrEmpty(size))
            {
                phoneSize = size;
            }
            var wh = phoneSize.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            var area = SystemParameters.WorkArea;
            double frames = vm.ViewSettings.TopFrame + (vm.ShowTouchButton ? vm.ViewSettings.BottomFrame : 0);
            double phoneWidth = wh[0] > wh[1] ? area.Width * 0.6 : (area.Height - frames) * wh[0] / wh[1];
            vm.WndDesireRect.Width = phoneWidth;
            vm.WndDesireRect.Height = phoneWidth * wh[1] / wh[0] + frames;
            vm.WndDesireRect.Left = area.Right - phoneWidth;
            double dpi = PresentationSource.FromVisual(this)?.CompositionTarget.TransformToDevice.M11 ?? 1;
            vm.PhoneDesireRect.Left = (int)Math.Round(vm.WndDesireRect.Left * dpi);
        }

        /// <summary>Lays the window out at its new size and puts the phone window over the phone area again.</summary>
        public void RebuildSDL()
        {
            UpdateLayout();
            PlacePhone();
        }

        /// <summary>Fades the window out (collapse) or in (expand); the view model finishes the change when it ends.</summary>
        public void StartAnimation(bool hide)
        {
            var animation = new DoubleAnimation(hide ? 0 : 1, TimeSpan.FromMilliseconds(250));
            animation.Completed += (s, e) => vm.EndAnimationSetWinState();
            BeginAnimation(OpacityProperty, animation);
        }

        /// <summary>The window's size before a phone is shown, made smaller to fit a lower work area, at its top right.</summary>
        public void CalculationHeightAndWidth(double height, double width)
        {
            var area = SystemParameters.WorkArea;
            double scale = Math.Min(1, area.Height / height);
            Height = height * scale;
            Width = width * scale;
            Left = area.Right - Width;
            Top = area.Top;
        }

        public void Do_Drag_Enter(string[] files)
        {
            dropHint.Visibility = Visibility.Visible;
        }

        public void Do_Drop_Data(string[] files)
        {
            dropHint.Visibility = Visibility.Collapsed;
            SendFiles(files);
        }

        public void Do_Drag_Leave()
        {
            dropHint.Visibility = Visibility.Collapsed;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && !vm.HasDirectory(files))
            {
                SendFiles(files);
            }
        }

        /// <summary>Sends the files to the connected phone as one package and shows the transfer pop-up, tied to that transfer.</summary>
        private void SendFiles(string[] files)
        {
            var manager = AppManager.Instance;
            if (!vm.IsConnect || vm.SelectEndUser == null || files.Length == 0)
            {
                return;
            }
            manager.SendFile(vm.SelectEndUser, manager.CreatePackageFrom(files));
            vm.ToPC = false;
            if (manager.messageWindow == null)
            {
                manager.messageWindow = new MessageWindow("手机", false);
                manager.messageWindow.Closed += (s, e) => manager.messageWindow = null;
            }
            manager.messageWindow.SetCurrentTransferInfo(vm.TransferInfoList.Last());
            manager.messageWindow.Show();
            manager.messageWindow.SendBigData(false);
        }

        private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Device_Click(object sender, RoutedEventArgs e)
        {
            vm.ConnectingClick((ShareEndUser)((FrameworkElement)sender).DataContext, false);
        }

        private void OpenBlueTooth_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.OpenBlueTooth(true);
        }

        private void OpenWifi_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.OpenWifiPannel();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.ClearBlueList();
        }
    }

    public class TransFileIcon
    {
    }
}
