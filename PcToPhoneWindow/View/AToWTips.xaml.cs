/*
 * Shows a small tip window near the bottom-right of the work area and checks shared app state
 * every 2 seconds to decide whether it should stay. A tick stops checking once the hotkey flag is
 * set. Otherwise a tick closes the window when there are no shared end users or a main view
 * exists. Each click reports an event, saves a registry value through the main view model and
 * closes the window.
 */
using PcToPhoneWindow.Common;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// AToWTips.xaml 的交互逻辑
    /// </summary>
    public partial class AToWTips : Window
    {
        DispatcherTimer timer;

        public AToWTips()
        {
            InitializeComponent();
            this.Loaded += AToWTips_Loaded;
            System.Windows.Rect windowarea = SystemParameters.WorkArea;
            // Offsets are 30 from the right edge and 60 from the bottom of the work area, using
            // the Width and Height set by InitializeComponent.
            Left = windowarea.Width - this.Width - 30;
            Top = windowarea.Height - this.Height - 60;

            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(2);
            // Removing before adding keeps exactly one handler attached.
            timer.Tick -= Timer_Tick;
            timer.Tick += Timer_Tick;
            timer.Start();
            // Stopping on Closed keeps later ticks from acting on a closed window.
            Closed += (s, e) => timer.Stop();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if(AppManager.Instance.MainViewModel.TestStatus.ShowHotKey)
            {
                timer.Stop();
                return;
            }

            if (AppManager.Instance.MainViewModel.LoginVM.ShareEndUsers.Count <= 0 || AppManager.Instance.MainView != null)
            {
                Close();
                timer.Stop();
            }
        }

        private void AToWTips_Loaded(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW1012");
        }

        void SetRegeditData()
        {
            AppManager.Instance.MainViewModel.SetRegeditValue();
        }

        void Setting_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW1014");
            AppManager.Instance.MainViewModel.ShowSettingControl();
            SetRegeditData();
            Close();
        }

        void Close_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW1013");
            SetRegeditData();
            Close();
        }

        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BigDataMethod.clickEvent("AW1015");
            //用户点击箭头按钮和它下面的区域，正在进入手机投屏流程
            App.SendMsgToMainForm(1257, "AToWWindow47");  //连接手机的投屏通道
            SetRegeditData();
            Close();
        }
    }
}
