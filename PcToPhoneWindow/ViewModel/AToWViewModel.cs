/*
 * Drives the main phone-mirroring window. It picks and connects a device, reacts to events from a
 * native screen library, and keeps the WPF window's size, layout and visibility in step with the
 * native phone window. A connection runs through ConnectingClick, which checks the codec and
 * registers the native callback, then ConnectingClick_old, which starts the timeout and
 * diff-network timers and asks AppManager to connect. The native first-frame callback then stores
 * the phone window handle, sets IsConnect and re-lays out the window. BreakLink and the SDL-quit
 * callback undo that state. The Setting and file-transfer panels hide the phone window and show a
 * captured bitmap of it instead. SelectEndUser, _PhoneHandle, IsConnect, ShowSetting,
 * ShowTransFile, _HideWindow and ConnedLayout are shared by most methods.
 */
using Communication;
using Communication.Common;
using Communication.Log;
using Communication.Model;
using Communication.Wifi;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using NLog;
using PcToPhoneWindow.Common;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using PcToPhoneWindow.View;

namespace PcToPhoneWindow.ViewModel
{
    /// <summary>
    /// Bindable state and commands for the mirroring window, plus the native callback target. Most
    /// UI work it triggers goes through AppManager.Instance.MainView, and code that can run from
    /// the native callback is marshalled onto the WPF dispatcher.
    /// </summary>
    public class AToWViewModel : ViewModelBase
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// change size
        /// </summary>
        public event SizeChangeWindow VMSizeChangeWindow;

        /// <summary>
        /// connect or disconnect
        /// </summary>
        public event ConnectWindow VMConnectWindow;

        public event ShowTrayMenu VMShowTrayMenu;
        public event HotKeyClick VMHotKeyClick;
        /// <summary>
        /// Shared output buffer passed by ref to scr_do_action by the button handlers. Its contents
        /// are never read here.
        /// </summary>
        string ret = "";
        /// <summary>
        /// Backing field for the device currently being connected or shown. It is set in
        /// ConnectingClick and ConnectingClick_old, and cleared to null at the end of BreakLink.
        /// </summary>
        private ShareEndUser _SelectEndUser;
        private ViewSetting _ViewSettings = new ViewSetting();
        private bool _AToWModeScreenExpand;
        private ObservableCollection<TransferInfo> _TransferInfoList;
        private string _SizeChangeContent = "";
        private bool _IsConnect;
        private bool _ShowSetting;
        private bool _ShowTransFile;
        private bool _IsHorizontalScreen;
        private bool _ShowTouchButton;
        private LoginViewModel _LoginVM;
        private SettingViewModel _SettingVM;
        /// <summary>
        /// Device id that ReconnectionClick looks up by DeviceId. The constructor seeds it from the
        /// same registry value as _AToWLastBlue, and the first-frame callback overwrites it with
        /// SelectEndUser.DeviceId.
        /// </summary>
        private string _ReconnectionBlueID = "";
        /// <summary>
        /// UserName of the last device that reached the first frame, persisted by SaveLastBlueID.
        /// Timer_resetState_Tick and OnSDLConnectOk compare devices against it to decide which one
        /// goes to the top of the list.
        /// </summary>
        private string _AToWLastBlue;
        /// <summary>
        /// Created anew for each non-USB-LAN connection attempt by CreateDiffNetTimer, and set back
        /// to null by StopDiffNetTimer.
        /// </summary>
        private DispatcherTimer diffNetTimer;
        #region 信息属性
        /// <summary>
        /// Backing field for the TransFileCount binding. Nothing in this class updates it except
        /// the property setter.
        /// </summary>
        private int _TransFileCount;
        private bool _BlueListVisibaly = true;
        private bool _ShowRedDot;
        /// <summary>
        /// One-second connection timeout ticker. Its ticks are counted in connectSeconds, and it is
        /// stopped on first frame, in BreakLink and in StopTimeout.
        /// </summary>
        private DispatcherTimer timer_out;
        /// <summary>
        /// One-shot timer, restarted by state_startcheck, that resets device-list states TIME_RESET
        /// seconds after a disconnect or error.
        /// </summary>
        private DispatcherTimer timer_resetState;

        /// <summary>
        /// Date text in yyyy-MM-dd form, read from the registry in the constructor and refreshed by
        /// SetRegeditValue.
        /// </summary>
        private string _ShowAToWTips = "";
        /// <summary>
        /// Collapsed state of the window. HideWindow has no setter, so only PackupAnimation,
        /// ExpandAnimation and PutAwayClick change it.
        /// </summary>
        private bool _HideWindow;
        /// <summary>
        /// Tracks whether the phone's notification view was last shown, so MessageClick alternates
        /// between the show and hide commands.
        /// </summary>
        private bool _ShowMessage;
        /// <summary>
        /// Filled with the content text of the SCR_CATEGORY_SERVER_INFO callback.
        /// </summary>
        public string SDL_window_name = "";
        [Obsolete]
        private bool IsCreate;
        /// <summary>
        /// Read by EndAnimationSetWinState and PutAwayClick to choose the hot-key path instead of
        /// the normal re-layout path.
        /// </summary>
        public bool ClickHotKey
        {
            get
            {
                return _ClickHotKey;
            }
            set
            {
                _ClickHotKey = value;
                this.RaisePropertyChanged(() => ClickHotKey);
            }
        }

        /// <summary>
        /// Setter raises no change notification. ReconnectionClick reads the backing field
        /// directly.
        /// </summary>
        public string ReconnectionBlueID
        {
            get
            {
                return _ReconnectionBlueID;
            }
            set
            {
                _ReconnectionBlueID = value;
            }
        }

        /// <summary>
        /// 是否收起
        /// </summary>
        public bool HideWindow
        {
            get
            {
                return _HideWindow;
            }
        }

        /// <summary>
        /// Interval in seconds for timer_resetState, so the device list is reset 10 seconds after
        /// the last state_startcheck call.
        /// </summary>
        private const int TIME_RESET = 10;  // reset state, after TIME_RESET seconds

        /// <summary>
        /// Subkey under the current user's registry hive that holds the AToWLastBlue and
        /// AToWShowTips values.
        /// </summary>
        public string KeyPath = @"Software\Evritra\PCManager\AToW";
        private bool _ViewTopMost;
        private bool _AToWModeSwitch;
        private bool _ClickHotKey;
        /// <summary>
        /// AToW模式开关
        /// </summary>
        public bool AToWModeScreenExpand
        {
            get
            {
                return _AToWModeScreenExpand;
            }
            set
            {
                _AToWModeScreenExpand = value;
                this.RaisePropertyChanged(() => AToWModeScreenExpand);
            }
        }
        /// <summary>
        /// Tophone模式开关
        /// </summary>
        public bool AToWModeSwitch
        {
            get
            {
                return _AToWModeSwitch;
            }
            set
            {
                _AToWModeSwitch = value;
                this.RaisePropertyChanged(() => AToWModeSwitch);
            }
        }
        TestStatus _TestStatus = new TestStatus();
        public TestStatus TestStatus
        {
            get
            {
                return _TestStatus;
            }
            set
            {
                _TestStatus = value;
            }
        }

        /// <summary>
        /// Captured image of the phone window, shown while the native window is hidden.
        /// GetPhoneBackground sets it, and BreakLink clears only the backing field, without a
        /// change notification.
        /// </summary>
        public BitmapSource PhoneBackground
        {
            get
            {
                return _PhoneBackground;
            }
            set
            {
                _PhoneBackground = value;
                this.RaisePropertyChanged(() => PhoneBackground);
            }
        }
        /// <summary>
        /// 是否显示红点信息
        /// </summary>
        public bool ShowRedDot
        {
            get
            {
                return _ShowRedDot;
            }
            set
            {
                _ShowRedDot = value;
                this.RaisePropertyChanged(() => ShowRedDot);
            }
        }
        /// <summary>
        /// 传文件数量
        /// </summary>
        public int TransFileCount
        {
            get
            {
                return _TransFileCount;
            }
            set
            {
                _TransFileCount = value;
                this.RaisePropertyChanged(() => TransFileCount);
            }
        }
        BitmapSource _PhoneBackground;
        public BitmapSource BorderSource
        {
            get
            {
                return _BorderSource;
            }
            set
            {
                _BorderSource = value;
                this.RaisePropertyChanged(() => BorderSource);
            }
        }
        /// <summary>
        /// Read-only flag with no change notification. SetUserState copies it onto the IsVisibaly
        /// of every device except the selected one, so it is false while connecting and true after
        /// a break.
        /// </summary>
        public bool BlueListVisibaly
        {
            get
            {
                return _BlueListVisibaly;
            }
        }
        /// <summary>
        /// 文件传输集合
        /// </summary>
        public ObservableCollection<TransferInfo> TransferInfoList
        {
            get
            {
                return _TransferInfoList;
            }
        }
        BitmapSource _BorderSource;
        /// <summary>
        /// 当前在使用的手机
        /// </summary>
        public ShareEndUser SelectEndUser
        {
            get
            {
                return _SelectEndUser;
            }
            set
            {
                _SelectEndUser = value;
                this.RaisePropertyChanged(() => SelectEndUser);
            }
        }
        /// <summary>
        /// 是否连接 wifi
        /// </summary>
        public bool IsConnect
        {
            get
            {
                return _IsConnect;
            }
            set
            {
                _IsConnect = value;
                this.VMConnectWindow?.Invoke(value);
                this.RaisePropertyChanged(() => IsConnect);
            }
        }
        private bool _ToPC = true;
        public bool ToPC
        {
            get
            {
                return _ToPC;
            }
            set
            {
                _ToPC = value;
            }
        }
        public string AToWLastBlue
        {
            get
            {
                return _AToWLastBlue;
            }
        }

        /// <summary>
        /// PhoneHeight, PhoneWidth, PhoneLeft and PhoneTop have no change notification. Of these,
        /// only PhoneLeft is read here, in ReLayoutCheck, where it is compared with
        /// PhoneDesireRect.Left.
        /// </summary>
        private int _PhoneHeight;
        public int PhoneHeight
        {
            get
            {
                return _PhoneHeight;
            }
            set
            {
                _PhoneHeight = value;
            }
        }

        private int _PhoneWidth;
        public int PhoneWidth
        {
            get
            {
                return _PhoneWidth;
            }
            set
            {
                _PhoneWidth = value;
            }
        }

        private int _PhoneLeft;
        public int PhoneLeft
        {
            get
            {
                return _PhoneLeft;
            }
            set
            {
                _PhoneLeft = value;
            }
        }

        private int _PhoneTop;
        public int PhoneTop
        {
            get
            {
                return _PhoneTop;
            }
            set
            {
                _PhoneTop = value;
            }
        }

        /// <summary>
        /// Desired phone rectangle. ReLayoutCheck compares its Left with PhoneLeft, and
        /// OnUIDisConnect_Layout zeroes that Left so the next connection always differs and re-lays
        /// out.
        /// </summary>
        public RectN PhoneDesireRect;
        /// <summary>
        /// Desired main-window rectangle that ReLayoutCheck applies. Width greater than Height
        /// selects the horizontal layout.
        /// </summary>
        public RectD WndDesireRect;

        /// <summary>
        /// Native phone window handle. It stays IntPtr.Zero until the first-frame callback stores
        /// it. The hide and show helpers return early while it is zero.
        /// </summary>
        public IntPtr _PhoneHandle = IntPtr.Zero;
        public IntPtr PhoneHandle
        {
            get
            {
                return _PhoneHandle;
            }
        }
        #region 控制属性
        public bool ShowSetting
        {
            get
            {
                return _ShowSetting;
            }
            set
            {
                _ShowSetting = value;
                this.RaisePropertyChanged(() => ShowSetting);
            }
        }

        public bool ShowTransFile
        {
            get
            {
                return _ShowTransFile;
            }
            set
            {
                _ShowTransFile = value;
                this.RaisePropertyChanged(() => ShowTransFile);
            }
        }

        public ViewSetting ViewSettings
        {
            get
            {
                return _ViewSettings;
            }
        }

        /// <summary>
        /// Each assignment asks the view to recompute its desired size with an empty size string
        /// and then runs ReLayoutCheck. That check returns early unless connected with no panel
        /// open and the window not collapsed.
        /// </summary>
        public bool ShowTouchButton
        {
            get
            {
                return _ShowTouchButton;
            }
            set
            {
                _ShowTouchButton = value;
                _logger.Debug("VMSizeChangeWindow invoken showtouchbutton");
                ReLayoutDisire(string.Empty);
                ReLayoutCheck();
                this.RaisePropertyChanged(() => ShowTouchButton);
            }
        }
        public bool IsHorizontalScreen
        {
            get
            {
                return _IsHorizontalScreen;
            }
            set
            {
                _IsHorizontalScreen = value;
                this.RaisePropertyChanged(() => IsHorizontalScreen);
            }
        }
        public LoginViewModel LoginVM
        {
            get
            {
                return _LoginVM;
            }
            set
            {
                _LoginVM = value;
                this.RaisePropertyChanged(() => LoginVM);
            }
        }
        public SettingViewModel SettingVM
        {
            get
            {
                return _SettingVM;
            }
            set
            {
                _SettingVM = value;
                this.RaisePropertyChanged(() => SettingVM);
            }
        }

        public string ShowAToWTips
        {
            get
            {
                return _ShowAToWTips;
            }
        }
        /// <summary>
        /// 置顶
        /// </summary>
        public bool ViewTopMost
        {
            get
            {
                return _ViewTopMost;
            }
            set
            {
                _ViewTopMost = value;
                this.RaisePropertyChanged(() => ViewTopMost);
            }
        }
        #endregion
        /// <summary>
        /// Which panel fills the connected window: Setting, FileTrans or Normal. The setter raises
        /// no notification. Normal is what lets GetPhoneBackground run from ViewTopmostClick and
        /// OnSDLConnectOk.
        /// </summary>
        public EmConnedLayout _ConnedLayout;
        public EmConnedLayout ConnedLayout
        {
            get
            {
                return _ConnedLayout;
            }
            set
            {
                _ConnedLayout = value;
            }
        }

        #endregion

        /// <summary>
        /// Fills the login view model from AppManager's device list and adapter state, prepares
        /// both timers, and reads the last device and the tips date from the registry. Nothing
        /// connects here; RegistCallback is called later from ConnectingClick.
        /// </summary>
        public AToWViewModel()
        {
            LoginVM = new LoginViewModel();
            LoginVM.ShareEndUsers = AppManager.Instance.GetDeviceList(); 
            LoginVM.BlueToothStart = AppManager.Instance.BluetoothIsActive;
            LoginVM.SetIsSupport5G(AppManager.Instance.IsSupport5G());
            SettingVM = new SettingViewModel();
            this.timer_out = new DispatcherTimer();
            timer_out.Interval = TimeSpan.FromSeconds(1);
            // Removing the handler before adding it leaves exactly one subscription. On a freshly
            // created timer the removal has no effect.
            timer_out.Tick -= new EventHandler(Timer_out_Tick);
            timer_out.Tick += new EventHandler(Timer_out_Tick);
            // Appending an empty string turns the returned object into a string, and a null result
            // becomes an empty string, which ReconnectionClick treats as no stored device.
            _ReconnectionBlueID = RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "AToWLastBlue", "") + "";
            this.timer_resetState = new DispatcherTimer();
            timer_resetState.Interval = TimeSpan.FromSeconds(TIME_RESET);
            timer_resetState.Tick += Timer_resetState_Tick;
            _ShowAToWTips = RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "AToWShowTips", "2019-08-19") + "";
            _AToWLastBlue = RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "AToWLastBlue", "") + "";

            _TransferInfoList = CommunicationLayer.Instance.GetTransferList();
        }

        /// <summary>
        /// Dropping the delegate reference lets the next RegistCallback create a new one and repeat
        /// native initialisation.
        /// </summary>
        public void unRegistCallback()
        {
            fp_callback = null;
        }

        /// <summary>
        /// Keeping the delegate in a field keeps it reachable for as long as native code may call
        /// through the pointer it was given.
        /// </summary>
        WraperAPI.fp_scr_callback fp_callback = null;
        /// <summary>
        /// Runs only while fp_callback is null. It initialises the native library with
        /// fpscr_Callback, then sends DROP_TARGET_INIT with init_input_wnd against the main
        /// window's HWND. HwndSource.FromVisual needs MainView to have a window handle at this
        /// point. Any exception is only logged.
        /// </summary>
        public void RegistCallback()
        {
            try
            {
                if (fp_callback == null)
                {
                    fp_callback = new WraperAPI.fp_scr_callback(fpscr_Callback);
                    WraperAPI.scr_initalize(fp_callback);
                    _logger.Info("register call back..");
                    var handle = ((HwndSource)HwndSource.FromVisual(AppManager.Instance.MainView)).Handle;
                    string response = "";
                    _logger.Info($"register call back..{handle}");
                    WraperAPI.scr_do_action(handle, (int)CmdType.DROP_TARGET_INIT, "init_input_wnd", ref response);
                    _logger.Info("register input wnd");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }


        /// <summary>
        /// One-shot: it stops itself first. It changes states only while no device is selected. The
        /// last-used device becomes HaveConn unless it is awaiting confirm, devices still
        /// connecting, failed or confirming are left alone, and every other device becomes NoFind.
        /// For example, with list [A, B, C] and last device C, lastBlueIndex is 2 and Move(2, 0)
        /// gives [C, A, B].
        /// </summary>
        private void Timer_resetState_Tick(object sender, EventArgs e)
        {
            timer_resetState.Stop();
            if (SelectEndUser == null)
            {
                _logger.Info("重置状态");
                int lastBlueIndex = 0;
                foreach (var item in LoginVM.ShareEndUsers)
                {
                    if (item.UserName == _AToWLastBlue)
                    {
                        if (item.UserState != EmUserUIState.confirm)
                        {
                            item.UserState = EmUserUIState.HaveConn;
                        }
                        // If several entries share the stored UserName, the last one in the list
                        // wins.
                        lastBlueIndex = LoginVM.ShareEndUsers.IndexOf(item);
                    }
                    else if (item.UserState == EmUserUIState.connection
                        || item.UserState == EmUserUIState.HaveFail
                        || item.UserState == EmUserUIState.confirm)
                    {
                        //正在连接 或者 连接失败
                    }
                    else
                    {
                        item.UserState = EmUserUIState.NoFind;
                    }
                }
                // Index 0 is already first, so only a larger index needs moving. If the last
                // device is absent, lastBlueIndex stays 0 and nothing moves.
                if (lastBlueIndex > 0)
                {
                    LoginVM.ShareEndUsers.Move(lastBlueIndex, 0);
                }
            }
        }
        /// <summary>
        /// Stopping before starting restarts the countdown, so repeated calls push the reset to
        /// TIME_RESET seconds after the most recent call.
        /// </summary>
        private void state_startcheck()
        {
            _logger.Info("状态检查");
            timer_resetState.Stop();
            timer_resetState.Start();
        }
        /// <summary>
        /// Seconds elapsed in the current attempt. ConnectingClick_old and ResetTimeout set it back
        /// to zero.
        /// </summary>
        int connectSeconds = 0;
        /// <summary>
        /// Counts whole seconds. At 15, 30 and 45 it replays the waiting animation. From 60 on it
        /// queues a timeout that stops the animation and calls BreakLink, and BreakLink stops this
        /// timer.
        /// </summary>
        private void Timer_out_Tick(object sender, EventArgs e)
        {
            connectSeconds++;
            if (connectSeconds >= 60)
            {
                AppManager.Instance.MainView.Dispatcher.BeginInvoke((Action)(() =>
                {
                    _logger.Info("连接超过60s，超时");
                    this.LoginVM.DoAnimationAgain(false);
                    this.BreakLink(false);
                }));
            }
            else if (connectSeconds % 15 == 0)
            {
                _logger.Info($"connect {connectSeconds} s , do animation again");
                this.LoginVM.DoAnimationAgain(true);
            }
        }

        /// <summary>
        /// Every read of a command property builds a new CommandBase that calls the matching
        /// private handler.
        /// </summary>
        public ICommand ReturnBtnCommand
        {
            get
            {
                return new CommandBase(() =>
              {
                  ReturnClick();
              });
            }
        }
        public ICommand HomeBtnCommand
        {
            get
            {
                return new CommandBase(() =>
              {
                  HomeClick();
              });
            }
        }
        public ICommand MenuBtnCommand
        {
            get
            {
                return new CommandBase(() =>
              {
                  MenuClick();
              });
            }
        }
        public ICommand TransFileCommand
        {
            get
            {
                return new CommandBase((obj) =>
              {
                  TransFileClick(obj);
              });
            }
        }

        public ICommand MessageBtnCommand
        {
            get
            {
                return new CommandBase(() =>
              {
                  MessageClick();
              });
            }
        }

        public ICommand SettingBtnCommand
        {
            get
            {
                return new CommandBase(() =>
              {
                  SettingClick();
              });
            }
        }
        public ICommand PutAwayBtnCommand
        {
            get
            {
                return new CommandBase((obj) =>
              {
                  PackupAnimation(obj);
              });
            }
        }
        public ICommand FullScreenBtnCommand
        {
            get
            {
                return new CommandBase(() =>
              {
                  FullScreenClick();
              });
            }
        }
        public ICommand QuitFullScreenBtnCommand
        {
            get
            {
                return new CommandBase(() =>
              {
                  QuitFullScreenClick();
              });
            }
        }
        public ICommand AToWModeSwitchCommand
        {
            get
            {
                return new CommandBase(() =>
              {
                  AToWModeSwitchClick();
              });
            }
        }
        public ICommand ViewTopmostCommand
        {
            get
            {
                return new CommandBase(() =>
              {
                  ViewTopmostClick();
              });
            }
        }
        public ICommand MinWinCommand
        {
            get
            {
                return new CommandBase(() =>
              {
                  MinWinClick();
              });
            }
        }
        public ICommand AToWModeScreenExpandCommand
        {
            get
            {
                return new CommandBase(() =>
              {
                  AToWModeScreenExpandClick();
              });
            }
        }
        public ICommand ConnectBtnCommand
        {
            get
            {
                return new CommandBase(() =>
              {
                  ConnectClick();
              });
            }
        }
        private void MinWinClick()
        {
            AppManager.Instance.MainView.WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// Forwards the current switch value without changing it.
        /// </summary>
        private void AToWModeSwitchClick()
        {
            AppManager.Instance.PhoneOpenAsyncScreen(AToWModeSwitch);
        }

        /// <summary>
        /// Closes whichever panel is open by clearing its flag and re-running its click handler.
        /// With the flag false, the handler shows the phone window again and sets ConnedLayout to
        /// Normal.
        /// </summary>
        void ResetControl()
        {
            if (ShowSetting)
            {
                ShowSetting = false;
                SettingClick();
            }
            if (ShowTransFile)
            {
                ShowTransFile = false;
                TransFileClick();
            }
        }
        /// <summary>
        /// Panels are closed before the key is sent. The key goes to _PhoneHandle, which is
        /// whatever the last first frame stored.
        /// </summary>
        private void ReturnClick()
        {
            ResetControl();
            BigDataMethod.clickEvent("AW1011",
            EmReportType.KEY.ToLowerString(),
            "back");
            WraperAPI.scr_do_action(_PhoneHandle, (int)CmdType.CMD_STR_SDL_BACK, null, ref ret);
        }

        private void HomeClick()
        {
            ResetControl();

            BigDataMethod.clickEvent("AW1011",
            EmReportType.KEY.ToLowerString(),
            EmReportKey.HOME.ToLowerString());
            WraperAPI.scr_do_action(_PhoneHandle, (int)CmdType.CMD_STR_SDL_HOME, null, ref ret);
        }

        /// <summary>
        /// Counts entries still in progress, Transmitting or InIt, from the main view model's
        /// shared list rather than this instance's field.
        /// </summary>
        internal int RefreshTransFileCount()
        {
            return AppManager.Instance.MainViewModel.TransferInfoList
                 .Count(s => s.TranState == EmTransState.Transmitting || s.TranState == EmTransState.InIt);
        }
        private void MenuClick()
        {
            ResetControl();

            BigDataMethod.clickEvent("AW1011",
            EmReportType.KEY.ToLowerString(),
            EmReportKey.MENU.ToLowerString());
            WraperAPI.scr_do_action(_PhoneHandle, (int)CmdType.CMD_STR_SDL_MENU, null, ref ret);
        }
        /// <summary>
        /// 传文件
        /// </summary>
        /// <param name="obj"></param>
        public void TransFileClick(object obj = null)
        {
            if (ShowSetting && ShowTransFile)
            {
                ShowSetting = false;
            }
            else
            {
                HideOrShowSDLWin(ShowTransFile);
            }
            ConnedLayout = ShowTransFile ? EmConnedLayout.FileTrans : EmConnedLayout.Normal;
            ReLayoutCheck();

            BigDataMethod.clickEvent("AW3001");
        }

        /// <summary>
        /// Only the removal of the currently selected device matters. The device list becomes
        /// visible again and the reconnect button is turned off.
        /// </summary>
        internal void OnDeviceListChanged(ShareEndUser user, bool isadd)
        {
            if (!isadd && user == SelectEndUser)
            {
                _BlueListVisibaly = true;
                LoginVM.Reconnection = false;
                SetUserState();
            }
        }

        /// <summary>
        /// 通知信息
        /// </summary>
        private void MessageClick()
        {
            ResetControl();            
            BigDataMethod.clickEvent("AW5001");
            if (!_ShowMessage)
            {
                WraperAPI.scr_do_action(_PhoneHandle, (int)CmdType.CMD_STR_SHOW_SDL_NOTIFICATION, null, ref ret);
                _ShowMessage = true;
            }
            else
            {
                WraperAPI.scr_do_action(_PhoneHandle, (int)CmdType.CMD_STR_HIDE_SDL_NOTIFICATION, null, ref ret);
                _ShowMessage = false;
            }
            BigDataMethod.clickEvent("AW5002");
            ReLayoutCheck();
        }

        /// <summary>
        /// The mode goes to the main window's handle, not the phone handle. 1 sends init_input_wnd,
        /// 2 sends phone_setfocus_input_wnd, and any other value, including 3, sends
        /// phone_lostfocus_input_wnd.
        /// </summary>
        public void SetInputWinFocus(int setFocus)
        {
            string code = "phone_lostfocus_input_wnd";
            switch (setFocus)
            {
                case 1://全屏
                    code = "init_input_wnd";
                    break;
                case 2://连接
                    code = "phone_setfocus_input_wnd";
                    break;
                case 3://其他界面
                default:
                    code = "phone_lostfocus_input_wnd";
                    break;
            }
            string ret1 = "";
            WraperAPI.scr_do_action(AppManager.Instance.MainViewHandle, (int)CmdType.DROP_TARGET_INIT, code, ref ret1);
        }

        /// <summary>
        /// 整体隐藏窗口，置灰窗口隐藏窗口，隐藏手机view
        /// </summary>
        /// <param name="inpt"></param>
        /// <param name="isHide"></param>
        [Obsolete]
        void HideOrShowWindow(IntPtr inpt, bool isHide)
        {
            // Hides or shows the given window and, when a phone handle exists, the phone window
            // with the same command.
            int cmdShow = isHide ? WinConstant.SW_HIDE : WinConstant.SW_SHOW;
            WraperAPI.ShowWindow(inpt, cmdShow);
            if (PhoneHandle == IntPtr.Zero)
                return;
            WraperAPI.ShowWindow(PhoneHandle, cmdShow);
        }


        /// <summary>
        /// The HWND is looked up from MainView on every call, so MainView must already have a
        /// window handle.
        /// </summary>
        public void ShowOrHideMainWin(bool isHide)
        {
            int cmdShow = isHide ? WinConstant.SW_HIDE : WinConstant.SW_SHOW;
            IntPtr inpt = ((HwndSource)HwndSource.FromVisual(AppManager.Instance.MainView)).Handle;
            WraperAPI.ShowWindow(inpt, cmdShow);
        }

        /// <summary>
        /// Hiding always captures a background first, so the panel that replaces the phone has an
        /// image to show.
        /// </summary>
        public void HideOrShowSDLWin(bool isHide)
        {
            if (isHide)
                HideSDLWin(true);
            else
                ShowSDLWin();
        }

        /// <summary>
        /// 隐藏sdl窗口
        /// 
        /// isHide false 时，不能放在getback中，否则会反复拿背景，之间手机显示的还没有ok，导致背景图片空白
        /// </summary>
        /// <param name="getBackground"></param>
        private void HideSDLWin(bool getBackground = false)
        {
            // Order matters: the image is captured while the phone window is still visible, then
            // input focus is dropped, then the window is hidden.
            if (PhoneHandle == IntPtr.Zero)
                return;
            if (getBackground)
                GetPhoneBackground();
            SetInputWinFocus(3);
            WraperAPI.ShowWindow(PhoneHandle, WinConstant.SW_HIDE);
        }

        /// <summary>
        /// Focus is given back to the phone input before the window is shown.
        /// </summary>
        private void ShowSDLWin()
        {
            if (PhoneHandle == IntPtr.Zero)
                return;
            SetInputWinFocus(2);
            WraperAPI.ShowWindow(PhoneHandle, WinConstant.SW_SHOW);
        }

        /// <summary>
        /// 重新定义大小
        /// </summary>
        /// <param name="size"></param>
        public void ReLayoutDisire(string size)
        {
            AppManager.Instance.MainView.RelayoutCaleDesizeSize(size);
        }

        /// <summary>
        /// Re-layout is allowed only while connected, with neither panel open and the window not
        /// collapsed.
        /// </summary>
        bool ReLayoutUIIsOk()
        {
            return IsConnect && !ShowSetting && !ShowTransFile && !_HideWindow;
        }
        /// <summary>
        /// 重新布局呢检查
        /// </summary>
        public void ReLayoutCheck()
        {
            //一个不满足， 则不需要重新调整窗口, HideWindow用于点击全屏的时候渲染
            if (!ReLayoutUIIsOk())
            {
                _logger.Debug("ReLayoutCheck Cancel");
                return;
            }

            // For example, PhoneLeft 0 and desired 20 forces a re-layout. A window Left of 100.3
            // against a desired 100 differs by 0.3, which is within the 0.5 tolerance, so that
            // difference alone does not.
            if (PhoneLeft != PhoneDesireRect.Left ||
                Math.Abs(AppManager.Instance.MainView.Left - WndDesireRect.Left) > 0.5)
            {
                _logger.Info($"重新调整布局 ");
                // 先调整自身大小
                if (WndDesireRect.Width > WndDesireRect.Height)
                {
                    IsHorizontalScreen = true;
                    AppManager.Instance.MainView.Height = WndDesireRect.Height;
                    AppManager.Instance.MainView.Width = WndDesireRect.Width;
                    AppManager.Instance.MainView.Left = WndDesireRect.Left;
                    AppManager.Instance.ViewSwitch(EmLayoutMode.Horizontal);
                    AppManager.Instance.MainView.RebuildSDL();
                }
                else
                {
                    IsHorizontalScreen = false;
                    AppManager.Instance.MainView.Left = WndDesireRect.Left;
                    WindowsHelper.HideWindow(PhoneHandle);
                    
                    AppManager.Instance.MainView.RebuildSDL();
                    WindowsHelper.ForceForegroundWindow(PhoneHandle);
                    AppManager.Instance.MainView.Width = WndDesireRect.Width;
                    AppManager.Instance.MainView.Height = WndDesireRect.Height;
                    AppManager.Instance.ViewSwitch(EmLayoutMode.Normal);
                }
                // On the first show after a connect, a non-topmost window becomes topmost for 300
                // ms around re-parenting. Later calls only re-parent.
                if (IsSDLFirstShow)
                {
                    IsSDLFirstShow = false;

                    if (!(AppManager.Instance.MainViewModel.ViewTopMost))
                    {
                        // setFocus 的时候，窗口会提前, 手机先设置了 parent 窗口再 顶掉
                        AppManager.Instance.TopMostRefresh(true);
                        AppManager.Instance.MainView.PhoneSetParent(true);
                        DelayWorker.DelayInvoke(300, () =>
                        {
                            AppManager.Instance.TopMostRefresh(false);
                            AppManager.Instance.MainView.PhoneSetParent(false);
                        });
                    }
                    else
                    {
                        AppManager.Instance.MainView.PhoneSetParent();
                    }
                }
                else
                {
                    AppManager.Instance.MainView.PhoneSetParent();
                }
            }
            else
            {
                _logger.Info($"ReLayoutCheck is same {PhoneLeft} {PhoneDesireRect.Left}");
            }
        }
        /// <summary>
        /// Cleared after the first successful re-layout, and set back to true by
        /// OnUIDisConnect_Layout so the next connection repeats the first-show sequence.
        /// </summary>
        bool IsSDLFirstShow = true;
        public void HideOrShowSDL(bool isHide)
        {
            if (PhoneHandle == IntPtr.Zero)
                return;
            // isHide hides the window after the focus is dropped and the background captured.
            int cmdShow = WinConstant.SW_HIDE;
            if (isHide)
            {
                SetInputWinFocus(3);
                GetPhoneBackground();
            }
            else
            {
                cmdShow = WinConstant.SW_SHOW;
                SetInputWinFocus(2);
            }
            // A single ShowWindow call serves both directions, so focus and background handling
            // must be complete before it.
            WraperAPI.ShowWindow(PhoneHandle, cmdShow);
        }

        /// <summary>
        /// If the capture returns null, the previous PhoneBackground is kept, which may be null
        /// after BreakLink.
        /// </summary>
        private void GetPhoneBackground()
        {
            //使用Printwindow 获取窗口内容
            System.Console.WriteLine("GetPhoneBackground, to set SetBackground");
            var bmap = WndHelper.GetWindowCapture(PhoneHandle);
            if (bmap == null) return;
            PhoneBackground = WndHelper.GetMapSource(bmap);
        }
        /// <summary>
        /// Mirrors TransFileClick for the Setting panel, and callers set ShowSetting first. When
        /// both panels are flagged, the file panel is closed and the phone stays hidden. Otherwise
        /// the phone is hidden or shown to match ShowSetting. The setting view receives the
        /// background captured during this call.
        /// </summary>
        public void SettingClick()
        {
            if (ShowSetting && ShowTransFile)
            {
                ShowTransFile = false;
            }
            else
            {
                HideOrShowSDLWin(ShowSetting);
            }
            ConnedLayout = ShowSetting ? EmConnedLayout.Setting : EmConnedLayout.Normal;
            BigDataMethod.clickEvent("AW2001");

            // The second click event is recorded only when the panel opens.
            if (ShowSetting)
            {
                BigDataMethod.clickEvent("AW2002");
            }
            SettingVM.PhoneBackground = this._PhoneBackground;// 如果在初始化的时候就设置, 会导致图片无法更新
            ReLayoutCheck();
        }

        /// <summary>
        /// cause the painto undo
        /// </summary>
        /// <param name="obj"></param>
        [Obsolete]
        public void PutAwayClick(object obj = null)
        {
            if (obj == null)
            {
                if (ClickHotKey || _HideWindow)  // ||存在窗口遮挡问题
                {
                    //cause the main window hied ,sdl window can  to show, they painto undo
                    IntPtr hWnd = ((HwndSource)HwndSource.FromVisual(AppManager.Instance.MainView)).Handle;
                    HideOrShowWindow(hWnd, false);
                    //必须要在hidewindow(false)之后再show sdl
                    if (IsCreate)
                    {
                        HideOrShowSDL(false);
                        IsCreate = false;
                    }
                }
                else if (!ShowSetting && !ShowTransFile)
                {
                    IntPtr hWnd = ((HwndSource)HwndSource.FromVisual(AppManager.Instance.MainView)).Handle;
                    HideOrShowWindow(hWnd, false);
                    //必须要在hidewindow(false)之后再show sdl
                    if (IsCreate)
                    {
                        HideOrShowSDL(false);
                        IsCreate = false;
                    }
                }
                _HideWindow = false;
                //当在全屏，设置界面 点击托盘的时候不能显示手机界面
                if (ClickHotKey || ShowSetting || ShowTransFile)
                {
                    HideOrShowSDL(true);
                }
            }
            else
            {
                // 切换收缩状态
                _HideWindow = !_HideWindow;
                ConnectTimeHelper.Instance.SaveTime(ConnectType.HideTime);
                // 埋点
                BigDataMethod.clickEvent("AW8001");
            }
            AppManager.Instance.MainView.StartAnimation(_HideWindow);
        }
        /// <summary>
        /// draw sdl and others
        /// </summary>
        public void ExpandAnimation()
        {
            if (AppManager.Instance.MainView.WindowState == WindowState.Minimized)
            {
                AppManager.Instance.MainView.WindowState = System.Windows.WindowState.Normal;
            }
            if (!HideWindow)
            {
                _logger.Info("current state is ExpandAnimation, can't to ExpandAnimation");
                AppManager.Instance.MainView.StartAnimation(_HideWindow);
                return;
            }
            // 埋点
            BigDataMethod.clickEvent("AW8002");
            _HideWindow = false;
            ShowOrHideMainWin(HideWindow);
            AppManager.Instance.MainView.StartAnimation(_HideWindow);
        }

        /// <summary>
        /// draw sdl and others
        /// </summary>
        public void PackupAnimation(object obj)
        {
            _HideWindow = true;

            // 埋点
            BigDataMethod.clickEvent("AW8001");

            AppManager.Instance.MainView.Dispatcher.Invoke(() =>
            {
                HideOrShowSDLWin(HideWindow);
            });
            if(HideWindow)
                GetPhoneBackground();
            AppManager.Instance.MainView.StartAnimation(HideWindow);
        }
        /// <summary>
        /// When the window is topmost, the phone window is detached from its parent before going
        /// full screen and the view un-parents it again. needToRestoreTopmost is then set so the
        /// quit path can re-parent it.
        /// </summary>
        private void FullScreenClick()
        {
            _logger.Info("点击全屏");
            AppManager.Instance.DebugSDLViewState();
            AppManager.Instance.ViewSwitch(EmLayoutMode.FullScreen);
            if (AppManager.Instance.MainViewModel.ViewTopMost)
            {
                _logger.Debug("点击全屏解耦");
                WndHelper.SetParent_GWL(AppManager.Instance.MainViewModel.PhoneHandle, IntPtr.Zero);
            }
            WraperAPI.scr_do_action(_PhoneHandle, (int)CmdType.CMD_STR_WINDOW_FULLSCREEN, null, ref ret);
            if (AppManager.Instance.MainViewModel.ViewTopMost)
            {
                AppManager.Instance.MainView.PhoneSetParent(false);
                needToRestoreTopmost = true;                
            }
        }

        /// <summary>
        /// Runs at most once per full-screen entry: the flag is cleared before the phone is
        /// re-parented.
        /// </summary>
        private void RestoreTopmost()
        {
            if (needToRestoreTopmost)
            {
                needToRestoreTopmost = false;
                AppManager.Instance.MainView.PhoneSetParent(true);
            }
        }
        /// <summary>
        /// The bar is hidden, and topmost parenting restored, only when the full-screen bar is
        /// visible. The quit command is sent in every case.
        /// </summary>
        private void QuitFullScreenClick()
        {
            _logger.Info("点击退出全屏");
            if (FullScreenBar.GetInstance().Visibility == Visibility.Visible)
            {
                RestoreTopmost();
                FullScreenBar.GetInstance().HideBar();
            }
            WraperAPI.scr_do_action(_PhoneHandle, (int)CmdType.CMD_STR_WINDOW_QUIT_FULLSCREEN, null, ref ret);
        }
        private bool needToRestoreTopmost = false;
        /// <summary>
        /// the disconnect adb connect
        /// </summary>
        public void BreakLink(bool BlueToothBreak = false)
        {
            this.timer_out.Stop();
            _PhoneBackground = null;

            // 界面主动断开的时候，关闭当前设置界面。确保切换部分时是主界面
            if (ShowSetting)
            {
                ShowSetting = false;
                SettingClick();
            }
            if (ShowTransFile)
            {
                ShowTransFile = false;
                TransFileClick();
            }

            _BlueListVisibaly = true;
            LoginVM.Reconnection = false;//关闭重连按钮
            state_startcheck();
            SetUserState();

            StopDiffNetTimer(false);

            // 在界面没有最终确定连接成功或连接失败之前，不可以刷新列表
            AppManager.Instance.MainView.Dispatcher.BeginInvoke((Action)(() =>
            {
                AppManager.Instance.messageWindow?.Close();
                LoginVM.EnableRefresh = true;
            }));


            // The non-short-circuit | evaluates both flags. BlueToothBreak forces the teardown
            // even if IsConnect is already false.
            if (IsConnect | BlueToothBreak)
            {
                // IsConnect is cleared before the quit command is sent, so ReLayoutCheck,
                // including the one triggered by ShowTouchButton, returns early during teardown.
                IsConnect = false;
                ShowTouchButton = false;
                if (!AppManager.Instance.IsFullScreenHidden && FullScreenBar.GetInstance().Visibility == Visibility.Visible)
                {
                    RestoreTopmost();
                    FullScreenBar.GetInstance().HideBar();
                    _logger.Info("BreakLink FullScreenBar.GetInstance()._HideBar");
                    AppManager.Instance.ViewSwitch(EmLayoutMode.Horizontal);
                    AppManager.Instance.KeepScreen(false);
                }
                _logger.Info("主断SDL BreakLink to scr_do_action=100");
                if (AppManager.Instance.SDLConnState != EmSDLConnState.Connected)
                {
                    _logger.Error($"SDL 可能在错误的状态断开 {AppManager.Instance.SDLConnState}");
                }
                else
                {
                    // The state becomes Disconnecting here, and the SCR_CATEGORY_START_SDL_QUIT
                    // callback later sets it to Disconnected.
                    WraperAPI.scr_do_action(_PhoneHandle, (int)CmdType.SCR_CATEGORY_START_SDL_QUIT, null, ref ret);
                    AppManager.Instance.SDLConnState = EmSDLConnState.Disconnecting;
                }
                
                if (IsHorizontalScreen)
                {
                   
                    IsHorizontalScreen = false;
                    _logger.Info("重置状态");
                }
                OnUIDisConnect_Layout();
            }

            if (SelectEndUser != null && !BlueToothBreak)// 如果有可能会清空查找设备数据，要先断开
            {
                AppManager.Instance.DisConnect(SelectEndUser);
            }
            SelectEndUser = null;
            LoginVM.UpdateWindow();
        }

        // ui断开连接，修改界面为初始状态
        public void OnUIDisConnect_Layout()
        {
            // 默认设置为 手机的初始大小
            AppManager.Instance.MainView.CalculationHeightAndWidth(1168, 536);
            // Both callers clear IsConnect first, so the re-layout in this setter returns early.
            ShowTouchButton = false;
            IsHorizontalScreen = false;
            ShowSetting = false;
            ShowTransFile = false;
            ConnedLayout = EmConnedLayout.Normal; // 如果不重置，连接的时候会立即弹出设置界面
            PhoneLeft = 0;
            PhoneDesireRect.Left = 0;
            IsSDLFirstShow = true;
        }
        /// <summary>
        /// 置顶
        /// </summary>
        private void ViewTopmostClick()
        {
            _logger.Info("点击置顶");

            
            _logger.Debug("TopMostRefresh when click topmost");
            var state = ViewTopMost;
            AppManager.Instance.TopMostRefresh(state);

            // 如果是正常状态下的时候，则增加遮挡框，从setting 返回不需要增加遮挡框
            //ConnedLayout 不在 要获取背景, 不给setting的背景设置图片, 避免界面置顶以后背景图片不同
            if (ConnedLayout == EmConnedLayout.Normal)
            {
                GetPhoneBackground();
            }
           
            AppManager.Instance.MainView.PhoneSetParent(state);
        }

        /// <summary>
        /// 扩展投屏
        /// </summary>
        private void AToWModeScreenExpandClick()
        {
            _logger.Info("点击扩展投屏");
            var expand = AToWModeScreenExpand;
            _logger.Debug($"AToWModeScreenExpandClick when click expand {expand}");
            var extra = new JObject()
            {
                ["expand"] = expand
            }.ToString(Formatting.None);

            WraperAPI.scr_do_action(_PhoneHandle, (int)CmdType.CMD_STR_SEND_EXPAND_SDL, extra, ref ret);
        }


        /// <summary>
        /// Runs the ADB connection attempt on a new thread, so it does not block the UI thread. The
        /// result is not observed here.
        /// </summary>
        private void ConnectClick()
        {
            Thread thread = new Thread(() =>
            {
                PcToPhoneWindow.Common.PhoneHelper.CreatePhoneConectByADB(PcToPhoneWindow.Common.PhoneHelper.GetDeviceName());
            });
            thread.Start();
        }
        public void ToShowTrayMenu(System.Drawing.Point p)
        {
            this.VMShowTrayMenu?.Invoke(p);
        }

        /// <summary>
        /// 调用动画之后界面会重新调整,在这里修改全局窗口的状态
        /// </summary>
        public void EndAnimationSetWinState()
        {
            AppManager.Instance.ChangeVideoState(HideWindow);
            if (HideWindow)
            {
                _logger.Debug("EndAnimationSetWinState invoken HideWindow");
                ShowOrHideMainWin(HideWindow);
            }
            else
            {
                if (ClickHotKey)
                {
                    this.VMHotKeyClick?.Invoke();
                }
                else
                {
                    _logger.Debug("VMSizeChangeWindow invoken EndAnimationSetWinState");
                    ReLayoutCheck();
                    if (!ShowSetting && !ShowTransFile)
                        HideOrShowSDLWin(false);
                }
            }
        }

        // 使用传文件
        public void ShowTransFileControl()
        {
            if (IsHorizontalScreen)
            {
                //横屏连续点击的时候可能会出问题
                HAndVConvert();
            }
            // 如果已经打开，则光标位置设置为设置
            if (ShowTransFile)
            {
                AppManager.Instance.MainView.transControl.SetCurrentSelect();
                _logger.Info("transfile control is visibaly, set select");
            }
            else
            {
                ShowTransFile = true;
                TransFileClick();
            }
        }

        // 使用设置
        public void ShowSettingControl()
        {
            if (AppManager.Instance.MainView == null)
            {
                AppManager.Instance.MainView = new AToWView();
                AppManager.Instance.MainView.Show();
            }
            ShowSetting = true;
        }

        /// <summary>
        /// Swaps width and height and pins the window to the top-right of the work area. For
        /// example, with an 800x400 window and a work area 1920 wide, it becomes 400 wide and 800
        /// tall with Left 1920 - 400 = 1520, so its right edge meets the work area's.
        /// </summary>
        public void HAndVConvert()
        {
            IsHorizontalScreen = !IsHorizontalScreen;
            var tempHeight = AppManager.Instance.MainView.Height;
            AppManager.Instance.MainView.Height = AppManager.Instance.MainView.Width;
            AppManager.Instance.MainView.Width = tempHeight;
            // 顶栏上的按钮设置，需要保证top永远为0
            AppManager.Instance.MainView.Top = 0;
            // 竖屏往左下角弹出．
            AppManager.Instance.MainView.Left = System.Windows.SystemParameters.WorkArea.Width - tempHeight;
            // 宽和高是相反的
        }

        /// <summary>
        /// 保存最后一次蓝牙ID
        /// </summary>
        private void SaveLastBlueID()
        {
            if (SelectEndUser != null)
            {
                _AToWLastBlue = SelectEndUser.UserName;
                RegeditReadHelper.SetOrCreateCurrentUser(KeyPath, "AToWLastBlue", AToWLastBlue, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// 调用用户的codec 错误
        /// </summary>
        public void InitCodec()
        {
            CodecHelper.Instance.CheckIsReady();
            if (!CodecHelper.Instance.IsReady)
            {
                Task.Run(() =>
                {
                    bool downloaded = CodecHelper.Instance.SynDownloadAndRegistDll();
                    _logger.Info($"InitCodec download {downloaded}");
                });
            }
        }

        /// <summary>
        /// Tries an ADB connection to the device's address as upper-case hex. Any exception counts
        /// as failure, and the result tells WifiWraper whether the link is USB. If the codec is
        /// missing, a background task marks the device confirm and downloads it, then on the UI
        /// thread either registers the callback and continues, or marks the device connectFail and
        /// shows the network error. Otherwise registration and connection continue directly.
        /// </summary>
        public void ConnectingClick(ShareEndUser shareEndUser, bool isRetry)
        {
            _logger.Info($"ConnectingClick {shareEndUser}  try:{isRetry}");
            Console.WriteLine($"init adb connection {shareEndUser}, {shareEndUser.ReadIPAddr.ToString("X")}");
            bool succ = false; 
            try
            {
                succ = CommunicationLayer.Instance.InitAdbConnection(shareEndUser.ReadIPAddr.ToString("X"));
            }
            catch (Exception)
            {
            }
            WifiWraper.GetInstance().SetConnectByUsb(succ);

            CodecHelper.Instance.CheckIsReady();
            //初始化选中的用户为当前用户
            SelectEndUser = shareEndUser;

            if (!CodecHelper.Instance.IsReady)
            {
                Task.Run(() =>
               {
                   shareEndUser.UserState = EmUserUIState.confirm;

                   if (CodecHelper.Instance.SynDownloadAndRegistDll())
                   {
                       //注册回调
                       Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                       {
                           AppManager.Instance.MainViewModel.RegistCallback();
                           ConnectingClick_old(shareEndUser, isRetry);
                       }));
                   }
                   else
                   {
                       Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                       {
                           shareEndUser.UserState = EmUserUIState.connectFail;
                           AppManager.Instance.MainViewModel.LoginVM.NetErrorTips = true;
                       }));
                   }
               });
            }
            else
            {
                AppManager.Instance.MainViewModel.RegistCallback();
                ConnectingClick_old(shareEndUser, isRetry);
            }
        }

        /// <summary>
        /// Resets and starts the 60-second timeout, selects the device and moves it to the top,
        /// hides the other devices, blocks list refresh, starts the diff-network check and hands
        /// the connection to AppManager. The device shows as connecting until the first frame or a
        /// failure.
        /// </summary>
        private void ConnectingClick_old(ShareEndUser shareEndUser, bool isRetry)
        {
            if (shareEndUser == null)
                return;

            this.connectSeconds = 0;
            this.timer_out.Start();
            SelectEndUser = shareEndUser;
            MoveFirstOrder(SelectEndUser);
            _BlueListVisibaly = false;
            SetUserState();
            AppManager.Instance.MainView.Dispatcher.BeginInvoke((Action)(() =>
            {
                LoginVM.EnableRefresh = false;
            }));
            CreateDiffNetTimer();
            shareEndUser.UserState = EmUserUIState.connection;
            AppManager.Instance.Connect(shareEndUser, isRetry);
        }

        // 创建一个检查跨网段的定时器
        private void CreateDiffNetTimer()
        {
            // 非USB连接时检查网段
            if (SelectEndUser.WifiWay != EmWifiWay.ByUsbLan)
            {
                diffNetTimer?.Stop();
                this.diffNetTimer = new DispatcherTimer();
                diffNetTimer.Interval = TimeSpan.FromSeconds(15);
                diffNetTimer.Tick -= new EventHandler(DiffNetTimer_Tick);
                diffNetTimer.Tick += new EventHandler(DiffNetTimer_Tick);
                diffNetTimer.Start();
            }
        }

        // 定时器检查是否跨网段，一旦跨网段则作出相应操作
        private void DiffNetTimer_Tick(object sender, EventArgs e)
        {
            bool diffNetState = SelectEndUser.WifiWay == EmWifiWay.ByUsbLan;
            StopDiffNetTimer(diffNetState);
        }

        /// <summary>
        /// Always writes the tips flag, even when no timer exists. Unsubscribing before stopping
        /// keeps a discarded timer from ticking into this handler.
        /// </summary>
        private void StopDiffNetTimer(bool difftips = false)
        {
            LoginVM.DiffNetTips = difftips;
            if (diffNetTimer != null)
            {
                diffNetTimer.Tick -= new EventHandler(DiffNetTimer_Tick);
                diffNetTimer.Stop();
                diffNetTimer = null;
            }
        }

        /// <summary>
        /// The index is looked up for SelectEndUser. Index 0 is already first and -1 means the
        /// device is absent, so neither moves.
        /// </summary>
        private void MoveFirstOrder(ShareEndUser selectEndUser)
        {
            if (selectEndUser == null)
                return;

            var index = LoginVM.ShareEndUsers.IndexOf(SelectEndUser);
            if (index > 0)
            {
                LoginVM.ShareEndUsers.Move(index, 0);
            }
        }

        /// <summary>
        /// 连接或者重连接
        /// </summary>
        /// <param name="isConnect"></param>
        /// <returns></returns>
        public bool ReconnectionClick(bool isConnect = true)
        {
            System.Console.WriteLine($"ReconnectionClick {isConnect} {_ReconnectionBlueID}");
            if (isConnect)
            {
                // 连接已经connect过的设备
                if (string.IsNullOrWhiteSpace(_ReconnectionBlueID))
                    return false; 
                var shareEndUser = LoginVM.ShareEndUsers.FirstOrDefault(s => s.DeviceId.Equals(_ReconnectionBlueID));
                if (shareEndUser == null)
                {
                    _logger.Debug($"Have no found  user:{_ReconnectionBlueID}");
                    return false;
                }
                ConnectingClick(shareEndUser, true);
            }
            else
            {
                if (SelectEndUser != null)
                    SelectEndUser.UserState = EmUserUIState.HaveDis;
                // 取消连接
                BreakLink();
            }
            LoginVM.UpdateWindow();
            return true;
        }
        /// <summary>
        /// 设置设备可见性(不可见)
        /// </summary>
        private void SetUserState()
        {
            foreach (ShareEndUser endUser in LoginVM.ShareEndUsers)
            {
                if (endUser != SelectEndUser)
                    endUser.IsVisibaly = BlueListVisibaly;
            }
        }

        /// <summary>
        /// 包含目录
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        public bool HasDirectory(string[] files)
        {
            if (files == null)
                return false;
            for (int i = 0; i < files.Length; i++)
            {
                if (Directory.Exists(files[i]))
                {
                    _logger.Info($"{files[i]}");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stores today's date in yyyy-MM-dd form both in memory and under AToWShowTips.
        /// </summary>
        public void SetRegeditValue()
        {
            _ShowAToWTips = DateTime.Now.ToString("yyyy-MM-dd");
            RegeditReadHelper.SetOrCreateCurrentUser(KeyPath, "AToWShowTips", DateTime.Now.ToString("yyyy-MM-dd"), RegistryValueKind.String);
        }

        /// <summary>
        /// 因为authorize导致了异常
        /// </summary>
        public void StopTimeout()
        {
            _logger.Info("异常状态，停止正在计时的超时time");
            timer_out.Stop();
            _logger.Info("异常状态，重置蓝牙显示列表");
            _BlueListVisibaly = true;
            state_startcheck();        
            SetUserState();
        }

        /// <summary>
        /// Restarts the one-second ticker and zeroes the count, so the device gets a full 60
        /// seconds from this call.
        /// </summary>
        public void ResetTimeout()
        {
            _logger.Info("RESET正在计时的超时time");
            timer_out.Stop();
            timer_out.Start();
            connectSeconds = 0;
        }

        /// <summary>
        /// sdl已连接，监控显示切换
        /// </summary>
        private void OnSDLConnectOk()
        {
            System.Console.WriteLine("phone sdl conntect ok");
            int index = -1, j = 0;
            foreach (ShareEndUser st in LoginVM.ShareEndUsers)
            {
                if (st.ToString() == _AToWLastBlue)
                {
                    st.UserState = EmUserUIState.HaveConn;
                    index = j;
                }
                else
                {
                    st.UserState = EmUserUIState.NoFind;
                }
                j++;
            }
            if (index != -1)
            {
                _logger.Info($"调整顺序 {index}->{0}");
                LoginVM.ShareEndUsers.Move(index, 0);
            }
            if (ConnedLayout == EmConnedLayout.Normal)
                GetPhoneBackground();
            LoginVM.UpdateWindow();
        }

        /// <summary>
        /// call back
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="category"></param>
        /// <param name="content"></param>
        /// <param name="response"></param>
        private int fpscr_Callback(IntPtr handle, int category, [MarshalAs(UnmanagedType.LPTStr)] string content, [MarshalAs(UnmanagedType.BStr)] string response)
        {
            try
            {
                switch ((CategoryType)category)
                {
                    case CategoryType.SCR_CATEGORY_FILE_DRAG_BEGIN:
                        return CB_Drag_Enter(content);
                    case CategoryType.SCR_CATEGORY_FILE_DRAG_DROP:
                        return CB_Drag_Drop(content);
                    case CategoryType.SCR_CATEGORY_FILE_DRAG_LEAVE:
                        return CB_Drag_Leave(content);
                    case CategoryType.SCR_CATEGORY_FILE_DRAG_OVER:
                        return CB_Drag_Over(content);
                    // The nested BeginInvoke queues the topmost refresh behind anything else
                    // queued on the dispatcher meanwhile. It acts only while ViewTopMost is on,
                    // and re-assigning true raises the change notification again.
                    case CategoryType.SCR_CATEGORY_WIN_CHG_OVER:
                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (AppManager.Instance.MainViewModel.ViewTopMost)
                                {
                                    _logger.Debug("TopMostRefresh after SCR_CATEGORY_WIN_CHG_OVER ");
                                    AppManager.Instance.MainViewModel.ViewTopMost = true;
                                    AppManager.Instance.TopMostRefresh();

                                }
                            }));
                        }));
                        break;
                    // The first video frame marks the connection established: the SDL state
                    // becomes Connected and both the diff-network and timeout timers stop. Without
                    // a selected device it logs and returns 1, leaving IsConnect false.
                    case CategoryType.SCR_CATEGORY_FIRST_FRAME:
                        System.Console.WriteLine($"SCR_CATEGORY_FIRST_FRAME change ${ SelectEndUser} handle {handle} : {AppManager.Instance.MainViewHandle }");
                        AppManager.Instance.SDLConnState = EmSDLConnState.Connected;
                        StopDiffNetTimer(false);
                        if (SelectEndUser != null)
                        {
                            _logger.Debug($"user :{ SelectEndUser.ConntionState}+ { SelectEndUser.UserState} ");
                        }
                        this.timer_out.Stop();
                        if (SelectEndUser == null)
                        {
                            _logger.Error($"没有发现选择用户");
                            return 1;
                        }
                        SetInputWinFocus(2);
                        SettingVM.SendSettings((int)AirPlayStateFlag.INIT);

                        if (AppManager.Instance.IsReconn)
                        {
                            BigDataMethod.reportEvent("AW1010",
                            EmReportResult.result.ToLowerString(),
                            EmReportResult.success.ToLowerString());
                        }
                        else
                        {
                            BigDataMethod.reportEvent("AW1007",
                            EmReportResult.result.ToLowerString(),
                            EmReportResult.success.ToLowerString());
                        }

                        _logger.Info("界面连接成功后 设置状态");
                        SelectEndUser.UserState = EmUserUIState.HaveConn;
                        SaveLastBlueID();
                        _ReconnectionBlueID = SelectEndUser.DeviceId;// 记录最近一次的ID
                        // The handle is stored before IsConnect is set, so VMConnectWindow
                        // listeners and the following ReLayoutCheck see the new phone window.
                        _PhoneHandle = handle;
                         IsConnect = true;
                        // 反初始化拖拽动作
                        WraperAPI.DragAcceptFiles(handle, false);
                        ConnectTimeHelper.Instance.SaveTime(ConnectType.CreateTime);

                        // A synchronous Invoke, so panels are closed and the window is sized from
                        // the content size string before the flags below are cleared.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            _logger.Debug("VMSizeChangeWindow invoken SCR_CATEGORY_FIRST_FRAME");
                            ResetControl();
                            ReLayoutDisire(content);
                            ReLayoutCheck();
                        });
                        LoginVM.Reconnection = false;//连接显示后无需重连，就不需要监听了
                        if (ShowSetting)
                            ShowSetting = false;
                        if (ShowTransFile)
                            ShowTransFile = false;
                        ConnedLayout = EmConnedLayout.Normal;

                        Application.Current.Dispatcher.BeginInvoke(
                                new Action(OnSDLConnectOk),
                                System.Windows.Threading.DispatcherPriority.ApplicationIdle, null);
                        break;
                    // Every size change marks the window connected and re-lays it out
                    // asynchronously, using the content text as the new size.
                    case CategoryType.SCR_CATEGORY_WINDOW_SIZECHANGED:
                        _logger.Info($"size change IsConnect:{IsConnect} ShowTransFile:{ShowTransFile} ShowSetting:{ShowSetting} _HideWindow:{_HideWindow}");
                        IsConnect = true;
                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            _logger.Debug("VMSizeChangeWindow invoken SCR_CATEGORY_WINDOW_SIZECHANGED");
                            ReLayoutDisire(content);
                            ReLayoutCheck();
                        }));
                        break;
                    case CategoryType.SCR_CATEGORY_START_SDL_QUIT://sdl点击断开连接,断开连接后会有两个回调过来
                        if (SelectEndUser != null)
                        {
                            _logger.Info($"收到SDL断开消息 {SelectEndUser.UserState}+ {SelectEndUser.ConntionState}");
                        }
                        else
                        {
                            _logger.Info("收到SDL断开消息 ");
                        }
                        AppManager.Instance.SDLConnState = EmSDLConnState.Disconnected ;
                        // BreakLink clears IsConnect before sending its quit, so the teardown here
                        // normally runs only when the phone side ended the session, and the second
                        // of the two callbacks finds IsConnect already false.
                        if (IsConnect)
                        {
                            IsConnect = false;
                            if (IsHorizontalScreen)
                            {
                                AppManager.Instance.MainView.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    ShowTouchButton = false;
                                    IsHorizontalScreen = false;
                                    ShowSetting = false;
                                    ShowTransFile = false;
                                    ConnedLayout = EmConnedLayout.Normal;
                                }));
                            }
                            AppManager.Instance.MainView.Dispatcher.Invoke(OnUIDisConnect_Layout);
                            _logger.Debug("延迟重试连接sdl");
                            // Queued through DelayWorker with no delay. The reconnect button
                            // appears only if a device is still selected when it runs.
                            DelayWorker.DelayInvoke(0, () => {
                                _logger.Debug("延迟重试连接sdl2 " + SelectEndUser);
                                if (SelectEndUser != null)
                                {
                                    LoginVM.Reconnection = true;
                                }
                            });
                        }
                        // Input focus is dropped on every quit callback, including the repeated
                        // one.
                        SetInputWinFocus(3);
                        break;
                    // When the link is over USB, the tunnel is disabled once the server reports
                    // its info.
                    case CategoryType.SCR_CATEGORY_SERVER_INFO:

                        SDL_window_name = content;
                        if (WifiWraper.GetInstance().IsConnectByUsb())
                        {
                            CommunicationLayer.Instance.DisableTunnel();
                        }

                        break;
                    // After a one-second delay the full-screen bar is shown, the screen is kept
                    // awake, and the phone window is made topmost when the main window is topmost.
                    case CategoryType.SCR_CATEGORY_FULLSCREEN:
                        Console.WriteLine("====>SCR_CATEGORY_FULLSCREEN<====");
                        DelayWorker.DelayInvoke(1000, () =>
                        {
                            FullScreenBar.GetInstance()._ShowBar();
                            AppManager.Instance.KeepScreen(true);
                            if (AppManager.Instance.MainViewModel.ViewTopMost)
                            {
                                WndHelper.SetTopMost(AppManager.Instance.MainViewModel.PhoneHandle);
                            }
                        });

                        break;

                    // Restores the non-full-screen state: hides the bar (re-parenting when topmost
                    // was saved), switches to the horizontal layout, releases keep-screen, removes
                    // topmost from the phone, and re-parents it.
                    case CategoryType.SCR_CATEGORY_QUIT_FULLSCREEN:
                        _logger.Info("SCR_CATEGORY_QUIT_FULLSCREEN"); 

                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (FullScreenBar.GetInstance().Visibility == Visibility.Visible)
                            {
                                RestoreTopmost();
                                FullScreenBar.GetInstance().HideBar();
                            }
                            AppManager.Instance.ViewSwitch(EmLayoutMode.Horizontal);
                            AppManager.Instance.KeepScreen(false);
                            _logger.Info("SCR_CATEGORY_QUIT_FULLSCREEN - rebuild sdl");
                            if (AppManager.Instance.MainViewModel.ViewTopMost)
                            {
                                _logger.Debug("解除置顶状态");
                                WindowsHelper.NoTopmostWindow(AppManager.Instance.MainViewModel.PhoneHandle);
                            }
                            AppManager.Instance.MainView.PhoneSetParent();
                        }));
                        break;
                    // These categories are accepted and return 1 with no action.
                    case CategoryType.SCR_CATEGORY_LOG:
                        break;
                    case CategoryType.SCR_CATEGORY_START_CONNECT_SERVER:
                        break;
                    case CategoryType.SCR_CATEGORY_CONNECT_OK:
                        break;
                    case CategoryType.SCR_CATEGORY_START_SERVER_INFO:
                        break;
                    case CategoryType.SCR_CATEGORY_START_SDL_QUIT_FINISH:
                        break;
                    default:
                        break;
                }
                return 1;
            }
            catch (Exception ex)
            {
                _logger.Error($"Bootstrap excpetion {ex.ToString()}");
            }
            return 1;
        }

        /// <summary>
        /// Repeats the layout restore of the SCR_CATEGORY_QUIT_FULLSCREEN handler, without the bar
        /// handling, queued on the dispatcher.
        /// </summary>
        void AfterQuitFullScreen()
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                AppManager.Instance.ViewSwitch(EmLayoutMode.Horizontal);
                AppManager.Instance.KeepScreen(false);
                _logger.Info("SCR_CATEGORY_QUIT_FULLSCREEN - rebuild sdl");
                if (AppManager.Instance.MainViewModel.ViewTopMost)
                {
                    _logger.Debug("解除置顶状态");
                    WindowsHelper.NoTopmostWindow(AppManager.Instance.MainViewModel.PhoneHandle);
                }
                AppManager.Instance.MainView.PhoneSetParent();
            }));
        }

        /// <summary>
        /// 网传拖拽文件进去
        /// </summary>
        /// <param name="content"></param>
        int CB_Drag_Enter(string content)
        {
            String[] files = null;
            if (content.EndsWith("_TrFile_.dat"))
            {
                string cnt = System.IO.File.ReadAllText(content);
                files = cnt.Split(@"|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                files = content.Split(@"|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }
            if (HasDirectory(files))
            {
                Console.WriteLine("is directory");
                return 0;//返回0会导致桌面不响应拖拽文件
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    AppManager.Instance.MainView.Do_Drag_Enter(files);
                });
                return 1;
            }
        }

        /// <summary>
        /// 拖拽文件进来
        /// </summary>
        /// <param name="content"></param>
        int CB_Drag_Drop(string content)
        {
            //拖拽进来时的回调处理:拖拽的文件路径名，通过'|'连接
            String[] files = null;
            if (content.EndsWith("_TrFile_.dat"))
            {
                string cnt = System.IO.File.ReadAllText(content);
                files = cnt.Split(@"|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                files = content.Split(@"|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                AppManager.Instance.MainView.Do_Drop_Data(files);
            });
            return 1;
        }

        /// <summary>
        /// Accepts every drag-over with no other action.
        /// </summary>
        int CB_Drag_Over(string content)
        {            
            return 1;
        }
        /// <summary>
        /// Tells the view synchronously that the drag left, and always returns 1.
        /// </summary>
        int CB_Drag_Leave(string content)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                AppManager.Instance.MainView.Do_Drag_Leave();
            });
            return 1;
        }
    }
}
