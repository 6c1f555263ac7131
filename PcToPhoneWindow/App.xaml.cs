using System.Drawing;
using System.Windows;
using NLog;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.View;
using Forms = System.Windows.Forms;

namespace PcToPhoneWindow
{
    /// <summary>Starts the program in the tray; the main window is made when first asked for.</summary>
    public partial class App : Application
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private Forms.NotifyIcon tray;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppManager.Instance.Initialize();
            AppManager.Instance.displaylistener = new DisplayListener();
            AppManager.Instance.MainViewModel.InitCodec();
            tray = new Forms.NotifyIcon { Icon = SystemIcons.Application, Text = "PcToPhoneWindow", Visible = true };
            tray.MouseClick += Tray_MouseClick;
            Exit += (s, args) => tray.Dispose();
        }

        /// <summary>Left click opens the main window; right click shows its menu (disconnect, exit).</summary>
        private void Tray_MouseClick(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button == Forms.MouseButtons.Right)
            {
                if (AppManager.Instance.MainView == null)
                {
                    AppManager.Instance.MainView = new AToWView();
                }
                AppManager.Instance.MainViewModel.ToShowTrayMenu(Forms.Control.MousePosition);
            }
            else
            {
                ShowMainView();
            }
        }

        /// <summary>Makes and shows the main window as ShowSettingControl does, expands it when collapsed, or brings it forward.</summary>
        private static void ShowMainView()
        {
            var manager = AppManager.Instance;
            if (manager.MainView == null)
            {
                manager.MainView = new AToWView();
            }
            if (manager.MainViewModel.HideWindow)
            {
                manager.MainViewModel.ExpandAnimation();
                return;
            }
            manager.MainView.Show();
            manager.MainView.WindowState = WindowState.Normal;
            manager.MainView.Activate();
        }

        /// <summary>Message 1257 asks for the phone's projection: the main window opens.</summary>
        public static void SendMsgToMainForm(int msg, string param)
        {
            _logger.Info($"SendMsgToMainForm {msg} {param}");
            if (msg == 1257)
            {
                ShowMainView();
            }
        }
    }
}
