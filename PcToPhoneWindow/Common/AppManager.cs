/*
 * Central singleton that connects the communication layer (`CommunicationLayer.Instance`) to the
 * WPF main view, its view model and several helper windows. `Initialize` must run first: it
 * creates the view model, subscribes to the communication-layer and session events, and registers
 * the calling thread under the "Pro Audio" multimedia scheduling task. Communication-layer events
 * arrive in the private handlers. Those handlers update view-model state, show or close windows,
 * start screen-mirroring connections through `PhoneHelper`, and accept or reject incoming file
 * transfers. Connection, lock, hide and full-screen state is kept in fields and properties here,
 * and other handlers read it later, for example `IsReconn` and `SDLConnState`.
 * `OnApplicationClose` ends the lifecycle by closing the communication layer and undoing the
 * thread registration.
 */
using Communication;
using Communication.Common;
using Communication.Log;
using Communication.Model;
using Communication.Wifi;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using NLog;
using PcToPhoneWindow.Control;
using PcToPhoneWindow.View;
using PcToPhoneWindow.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace PcToPhoneWindow.Common
{
    public class AppManager
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        #region MultOperation for Thunder
        #region WinAPi
        // 2. extern "C" DWORD AvSetMmThreadCharacteristicsA(LPCSTR TaskName, LPDWORD TaskIndex);--create thread characteristic
        // 3. extern "C" BOOL AvRevertMmThreadCharacteristics( HANDLE Task);--cancel
        [DllImport("Avrt.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr AvSetMmThreadCharacteristicsA([MarshalAs(UnmanagedType.LPStr)]string TaskName,
     out uint TaskIndex);

        /// <summary>
        /// Undoes the registration made by `AvSetMmThreadCharacteristicsA` and takes the handle
        /// that call returned. `OnApplicationClose` calls it only when `AvHandler` is non-zero.
        /// </summary>
        [DllImport("Avrt.dll", SetLastError = true)]
        public static extern bool AvRevertMmThreadCharacteristics(IntPtr Task);
        public EmRunTimeArch RunTimeArch { get; set; } = EmRunTimeArch.PInvokeDll;
        #region for Sleep state
        /// <summary>
        /// Win32 call that returns the previous execution-state flags, or zero on failure.
        /// `KeepScreen` logs that value in hex.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint SetThreadExecutionState(uint esFlags);


        public bool NeedRebuildSDL { get; set; } = true;

        #endregion
        #endregion
        #endregion

        /// <summary>
        /// Backing field for `SDLConnState`. It starts at the enum's default value until something
        /// outside this class sets the property.
        /// </summary>
        private EmSDLConnState _sdlConnState;
        /// <summary>
        /// Time of the last accepted `TopMostRefresh`. Starting at `MinValue` means the first call
        /// is never throttled.
        /// </summary>
        DateTime lastRefreshdt = DateTime.MinValue;
        /// <summary>
        /// Minimum gap between accepted `TopMostRefresh` calls. A call that arrives sooner is
        /// dropped, not deferred.
        /// </summary>
        private const int topMostRefreshMilliseconds = 150;
        /// <summary>
        /// Private so that only `Instance` creates the object.
        /// </summary>
        private AppManager() { }

        private static AppManager _instance;
        private EmLayoutMode layoutMode;
        public DisplayListener displaylistener;
        /// <summary>
        /// Handle returned by the "Pro Audio" registration in `Initialize`. It stays zero when
        /// registration fails, and `OnApplicationClose` checks for that.
        /// </summary>
        IntPtr AvHandler = IntPtr.Zero;
        /// <summary>
        /// Assigned only in `Initialize`, so every member that calls through `comlayer` requires
        /// `Initialize` to have run.
        /// </summary>
        private CommunicationLayer comlayer;
        public bool RunAsUWP { get; set; }
        /// <summary>
        /// Set by session lock and unlock. It is passed together with `IsVideoInHidden` in every
        /// `SetVideoStreamMode` call, so the stream mode always reflects both flags.
        /// </summary>
        public bool IsStateInLocked { get; set; }

        /// <summary>
        /// Changed only by `ChangeVideoState`, which sends the new mode only when this value
        /// actually flips.
        /// </summary>
        public bool IsVideoInHidden { get; private set; }
        /// <summary>
        /// Records whether `SwitchHideFromFullScreen` hid the main view. `GoToSleep` reads it to
        /// skip hiding the full-screen bar when the view is already hidden.
        /// </summary>
        public bool IsFullScreenHidden { get; private set; }
        /// <summary>
        /// if view switch, set it TRUE
        /// </summary>
        public bool IsLayoutChanging { get; set; }
        /// <summary>
        /// A copy of `comlayer.DeviceState` taken once in `Initialize`. The handlers here do not
        /// refresh it, unlike `BluetoothIsActive`, which rereads the layer each time.
        /// </summary>
        public EmDeviceState DeviceState { get; private set; }

        private AToWView _MainView;
        private IntPtr _MainViewHandle;
        private AToWViewModel _MainViewModel;

        public EmLayoutMode LayoutMode
        {
            get { return layoutMode; }
            private set
            {
                layoutMode = value;
            }
        }

        public static AppManager Instance
        {
            get
            {
                // Created on first access and reused afterwards. The constructor does no work;
                // `Initialize` performs the setup.
                if (_instance == null)
                {
                    _instance = new AppManager();
                }

                return _instance;
            }
        }

        public void Initialize()
        {
            _logger.Info("***********************************************");
            _logger.Info($"*  ZalreFen Version:{EvritraBusiness.GetAppVersion()}");
            _logger.Info("***********************************************");
            // Business initialization runs before the communication layer is set up, and
            // `comlayer.Initilize` is called with 1 before any handler is attached.
            EvritraBusiness.Initialize();
            this.NeedRebuildSDL = true;
            comlayer = CommunicationLayer.Instance;
            comlayer.Initilize(1);
            // The view model is created before any handler is subscribed, because every handler
            // dereferences `MainViewModel`.
            MainViewModel = new AToWViewModel();

            comlayer.OnDeviceConnectStatusChanged += Comlayer_OnDeviceConnectStatusChanged;
            // The device-list handler is chosen once here. Changing `ShowTestBlueList` later does
            // not switch between the normal and demo handlers.
            if (MainViewModel.TestStatus.ShowTestBlueList)
            {
                comlayer.OnDeviceListChanged += Comlayer_OnDeviceListChangedDemo;
            }
            else
            {
                comlayer.OnDeviceListChanged += Comlayer_OnDeviceListChanged;
            }
            comlayer.OnFileTransferStatusChanged += Comlayer_OnFileTransferStatusChanged;
            comlayer.OnReceiveTransInfo += Comlayer_OnReceiveTransInfo;
            comlayer.OnSettingConfigChanged += Comlayer_OnSettingConfigChanged;
            comlayer.OnLongDistanced += Comlayer_OnLongDistanced;
            comlayer.OnDeviceStateChanged += Comlayer_OnDeviceStateChanged;
            comlayer.OnWifiDeviceOpend += Comlayer_OnWifiDeviceOpend;
            comlayer.OnGameModeChanged += Comlayer_OnGameModeEnter;
            comlayer.OnUsbConnected += Comlayer_OnUsbConnected;
            // Only a snapshot; see `BluetoothIsActive` for the live value.
            DeviceState = comlayer.DeviceState;
            // Routes Windows lock and unlock notifications to `SystemEvents_SessionSwitch`.
            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            uint tidx = 0;

            // Registers the calling thread with the multimedia class scheduler under the "Pro
            // Audio" task. The returned handle is kept for the revert on close, and the task index
            // output is not used.
            AvHandler = AvSetMmThreadCharacteristicsA("Pro Audio", out tidx);
        }
        /// <summary>
        /// Sets up a mirroring session over USB: checks the codec, starts the file server, tells
        /// the phone the connection details through a temporary shell setting, connects to the
        /// loopback address, then removes the setting.
        /// </summary>
        void Comlayer_OnUsbConnected()
        {
            // All the work is handed to `DelayWorker.DelayInvoke` with a value of 300, so none of
            // it runs inside the event callback itself.
            DelayWorker.DelayInvoke(300, () => {
                CodecHelper.Instance.CheckIsReady();
                if (!CodecHelper.Instance.IsReady)
                {
                    // Downloading and registering the codec runs on the thread pool without being
                    // awaited, so the USB setup below continues whether or not the codec is ready
                    // yet.
                    Task.Run(() => { CodecHelper.Instance.SynDownloadAndRegistDll(); });
                }
                Instance.MainViewModel.RegistCallback();
                //usb connect
                WifiWraper.GetInstance().SetConnectByUsb(usb: true);
                WifiWraper.GetInstance().StartFileServer();
                // The hello message has its double quotes turned into single quotes and its braces
                // removed, so it can sit inside the double-quoted shell argument. For example,
                // `{"a":"b"}` would become `'a':'b'`.
                string msg = TransMngScreenCopy.Build_Hello_MSG(false);
                msg = msg.Replace("\"", "'");
                msg = msg.Replace("{", "");
                msg = msg.Replace("}", "");

                CommunicationLayer.Instance.RunShellCommand("shell settings put system lo_connect_device_by_adb \"" + msg + "\"");
                ShareEndUser userToConnect = new ShareEndUser();
                Thread.Sleep(1000);
                string ip = "127.0.0.1";
                WifiWraper.GetInstance().ConnectAdapter(ip, userToConnect);
                // The setting is deleted only after `ConnectAdapter` returns, so it stays on the
                // device during the connection attempt.
                CommunicationLayer.Instance.RunShellCommand("shell settings delete system lo_connect_device_by_adb");
            });

        }
        /// <summary>
        /// Sends the game-mode flag to the native screen layer as compact JSON. For `enter` = true
        /// the payload is `{"mode":true}`.
        /// </summary>
        void Comlayer_OnGameModeEnter(bool enter)
        {
            JObject obj = new JObject();
            obj["mode"] = enter;
            string mirrJson = obj.ToString(Newtonsoft.Json.Formatting.None);
            // `BeginInvoke` only queues the logging on the view's dispatcher. The native call
            // below may therefore run before that logging does, and `MainView` must not be null
            // here.
            Instance.MainView.Dispatcher.BeginInvoke(
               new Action(() =>
               {
                   Console.WriteLine(string.Format("===>Enter game mode Mouse.Capture {0} {1} MainView {2} Mouse.Capture {3}", enter, mirrJson, MainView.Visibility, System.Windows.Input.Mouse.Captured));
                   if (enter)
                   {
                       Console.WriteLine(string.Format("==Begin=>Enter game mode Mouse.Capture {0} {1} MainView {2} Mouse.Capture {3}", enter, mirrJson, MainView.Visibility, System.Windows.Input.Mouse.Captured));
                   }
               }));
            string result = string.Empty;
            // Action code 1000 carries the mode JSON. The `result` string filled by the call is
            // not read afterwards.
            WraperAPI.scr_do_action(IntPtr.Zero, 1000, mirrJson, ref result);
            Console.WriteLine(string.Format("==END=>Enter game mode Mouse.Capture {0} {1} MainView {2}", enter, mirrJson, MainView.Visibility));
        }
        void Comlayer_OnWifiDeviceOpend(EmDeviceState wifistate)
        {
            // A flags test, so any state that includes the Wifi bit counts. This handler only ever
            // sets `IsWiFiStart` to true.
            if ((wifistate & EmDeviceState.Wifi) != 0)
            {
                MainViewModel.LoginVM.IsWiFiStart = true;
            }
        }
        public List<String> GetPhoneList()
        {
            // Falls back to a fixed list of four model names when the layer is missing or returns
            // no entries.
            List<String> list = comlayer?.GetSupportPhoneList();
            if (list == null || list.Count == 0)
            {
                return new List<string>() { "Z6 Pro", "Z6 Pro 5G", "Z6 青春版", "Z5 Pro GT" };
            }
            return list;
        }

        void Comlayer_OnDeviceStateChanged(EmDeviceState devicestate)
        {
            // When the Bluetooth bit is present the search control is shown; when it is absent the
            // Bluetooth device list is cleared.
            if ((devicestate & EmDeviceState.BlueTooth) == EmDeviceState.BlueTooth)
            {
                if (!MainViewModel.LoginVM.ShowSearchControl)
                {
                    MainViewModel.LoginVM.ShowSearchControl = true;
                }
            }
            else
            {
                ClearBlueList();
            }
            // Read from the live `comlayer.DeviceState` through `BluetoothIsActive`, not from the
            // `devicestate` argument.
            MainViewModel.LoginVM.BlueToothStart = Instance.BluetoothIsActive;
        }
        internal void ViewSwitch(EmLayoutMode windowstate)
        {
            // A request for the mode already in effect is logged and ignored, so
            // `DebugSDLViewState` runs only on a real change.
            if (layoutMode == windowstate)
            {
                _logger.Info($"view switch failed to {layoutMode}- ---->{windowstate}");
                return;
            }

            _logger.Info($"view switch to {layoutMode}- ---->{windowstate}");
            // Writes the field directly rather than through the private `LayoutMode` setter. None
            // of the switch cases below performs any action.
            layoutMode = windowstate;
            switch (layoutMode) { 
                case EmLayoutMode.Normal:
                    break;
                case EmLayoutMode.EdgeHide:
                    break;
                case EmLayoutMode.Horizontal:
                    break;
                case EmLayoutMode.FullScreen:
                    break;
            }
           
            DebugSDLViewState();
        }
        internal void SwitchHideFromFullScreen(bool ishide)
        {
            // Makes repeated calls with the same value no-ops, so the SDL window is not hidden or
            // shown twice.
            if (IsFullScreenHidden == ishide)
            {
                return;
            }

            if (ishide)
            {
                MainView.Visibility = Visibility.Hidden;
                MainViewModel.HideOrShowSDLWin(isHide: true);
                IsFullScreenHidden = true;
            }
            else
            {
                MainView.Visibility = Visibility.Visible;
                // On restore, the main view becomes visible but the SDL window stays hidden while
                // the layout is `EdgeHide`.
                if (layoutMode != EmLayoutMode.EdgeHide)
                {
                    MainViewModel.HideOrShowSDLWin(isHide: false);
                }
                IsFullScreenHidden = false;
            }
        }

        internal bool IsSupport5G()
        {
            return comlayer.IsSupport5G();
        }

        public void ChangeVideoState(bool hidewindow)
        {
            // Only a real change is forwarded to the layer, together with the current lock state
            // and the selected device.
            if (IsVideoInHidden != hidewindow)
            {
                IsVideoInHidden = hidewindow;
                comlayer.SetVideoStreamMode(MainViewModel.SelectEndUser, IsStateInLocked, IsVideoInHidden);
            }
        }
        void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            _logger.Debug($"=========>Session state :{e.Reason} isLock={e.Reason == SessionSwitchReason.SessionLock}");

            // With no selected device, locking switches Bluetooth off and unlocking switches it on
            // again. With a device connected, only the video stream mode is updated. Any other
            // session-switch reason is ignored.
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                IsStateInLocked = true;
                if (MainViewModel.SelectEndUser == null)
                {
                    comlayer.OpenBlueTooth(false);
                }
                else
                {
                    comlayer.SetVideoStreamMode(MainViewModel.SelectEndUser, IsStateInLocked, IsVideoInHidden);
                }
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                IsStateInLocked = false;
                if (MainViewModel.SelectEndUser == null)
                {
                    comlayer.OpenBlueTooth(true);
                }
                else
                {
                    comlayer.SetVideoStreamMode(MainViewModel.SelectEndUser, IsStateInLocked, IsVideoInHidden);
                }
            }
        }
        internal void OpenBlueTooth(bool b)
        {
            comlayer.OpenBlueTooth(b);
        }
        internal void GoToSleep(bool lighton)
        {
            // Does nothing until `Initialize` has set `comlayer`.
            if (comlayer != null)
            {
                _logger.Info($"GoToSleep light ={lighton}");
                // `lighton` true only re-enables Bluetooth. False tears down any active link and
                // then switches Bluetooth off.
                if (lighton)
                {
                    comlayer.OpenBlueTooth(true);
                }
                else
                {
                    if (MainViewModel.SelectEndUser != null)
                    {
                        // The full-screen bar is hidden only when the main view is not already
                        // hidden by full-screen mode and the bar is currently visible.
                        if (!IsFullScreenHidden)
                        {
                            if (FullScreenBar.GetInstance().Visibility == Visibility.Visible)
                            {
                                FullScreenBar.GetInstance()._HideBar();
                                _logger.Info("GoToSleep FullScreenBar.GetInstance()._HideBar");
                            }
                        }
                        _logger.Info($"GoToSleep DisConnect ={MainViewModel.SelectEndUser}");
                        MainViewModel.BreakLink(false);
                    }

                    _logger.Debug($"GoToSleep close bluetooth");
                    comlayer.OpenBlueTooth(false);
                }
            }
        }
        #region appmanager monitor
        /// <summary>
        /// Kernel only monitor SDLConnState
        /// </summary>
        public EmSDLConnState SDLConnState { get { return _sdlConnState; }
            set
            {
                // Only genuine transitions are logged and stored. The connection thread in
                // `Comlayer_OnDeviceConnectStatusChanged` allows a new connection only in the
                // `CleanUp`, `ConnectedFailed` or `Disconnected` states.
                if (_sdlConnState != value)
                {
                    _logger.Info($"{_sdlConnState} <_SDL_> {value}");
                    _sdlConnState = value;
                }
            }
        }
        #endregion

        void Comlayer_OnLongDistanced(ShareEndUser usr)
        {
            _logger.Info($"距离太远了，断开连接");
            WifiWraper.GetInstance().IsConnectByUsb();
        }

        void Comlayer_OnSettingConfigChanged(Dictionary<string, string> settings)
        {
            _logger.Info("三大金刚等消息");
            // Only the `navbar` key is used. The value "1" shows the touch buttons and any other
            // value hides them. When the key is missing, the current setting is left unchanged.
            if (settings.ContainsKey("navbar"))
            {
                _logger.Info($"key = navbar; value = {settings["navbar"]})");
                MainViewModel.ShowTouchButton = settings["navbar"] == "1";
            }
        }



        #region InvokeMethod
        /// <summary>
        /// Never assigned in this class. Handlers such as the game-mode and connect-status ones
        /// dereference it, so it must be set before those events arrive.
        /// </summary>
        public AToWView MainView
        {
            get { return _MainView; }
            set { _MainView = value; }
        }
        public IntPtr MainViewHandle
        {
            get { return _MainViewHandle; }
            set { _MainViewHandle = value; }
        }
        public AToWViewModel MainViewModel
        {
            get { return _MainViewModel; }
            set { _MainViewModel = value; }
        }
        #endregion

        #region share packet
        public event Action OnSharePacketChanged;
        public WorkModel WorkModel { get; set; }
        public bool IsApServer { get; set; }

        public PackageBase CurrentSharePacket
        {
            get { return currentSharePacket; }
            set
            {
                currentSharePacket = value;
                // Raised on every assignment, including when the same packet is assigned again.
                if (OnSharePacketChanged != null)
                {
                    OnSharePacketChanged();
                }
            }
        }
        public void OnApplicationClose()
        {
            _logger.Info($"窗口关闭");
            comlayer.Close();
            // Zero means the registration in `Initialize` failed, so there is nothing to revert.
            // Any exception from the revert is swallowed so that closing continues.
            if (AvHandler != IntPtr.Zero)
            {
                try
                {
                    AvRevertMmThreadCharacteristics(AvHandler);
                }
                catch (Exception) { 
                }
            }
        }

        public void SendFile(ShareEndUser enduser, PackageBase package)
        {
            comlayer.SendFile(enduser, package);
        }
        private void TransManager_OnReviceTransRequest(TransferInfo transInfo)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    _logger.Info("[接收端]收到数据传输请求.");
                }));
        }
        #endregion

        #region current select end user
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the `AppManager`'s own `PropertyChanged` event. `CurrentTerminalUser` uses it on
        /// every set, even when the value is unchanged.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        private PackageBase currentSharePacket;
        public ShareEndUser currentTerminalUser;
        public ShareEndUser CurrentTerminalUser
        {
            get { return currentTerminalUser; }
            set
            {
                currentTerminalUser = value;
                OnPropertyChanged("CurrentTerminalUser");
            }
        }
        internal ObservableCollection<ShareEndUser> GetDeviceList()
        {
            return comlayer.GetDeviceList();
        }
        public bool IsReconn = false;
        public void Connect(ShareEndUser device, bool isRetry)
        {
            // Stored before connecting so that the later connect-status callback can report the
            // result under the retry code AW1010 instead of AW1007.
            this.IsReconn = isRetry;
            comlayer.Connect(device, isRetry);
        }
        public void SendSettings(Dictionary<string,string> dic)
        {
            comlayer.SendSettings(MainViewModel.SelectEndUser,dic);
        }
        //菜单断开用
        public void DisConnect(ShareEndUser device)
        {
            comlayer.DisConnect(device);
        }
        public void ClearBlueList()
        {
            comlayer.ClearBlueList();
        }
        internal void AppExit()
        {
            if (aToWTips != null)
            {
                aToWTips.Close();
            }
            OnApplicationClose();
        }

        internal Communication.Model.PackageBase CreatePackageFrom(string file)
        {
            return comlayer.CreatePackageFrom(file);
        }
        internal Communication.Model.PackageBase CreatePackageFrom(string[] files)
        {
            return comlayer.CreatePackageFrom(files);
        }

        bool bluetoothIsActive = false;
        public bool BluetoothIsActive
        {
            get
            {
                // Recomputed from the layer's flags on every read, so it needs `comlayer` to be
                // set and it reflects the current state rather than `DeviceState`.
                bluetoothIsActive = (comlayer.DeviceState & EmDeviceState.BlueTooth) != 0;
                return bluetoothIsActive;
            }
        }
        public string SessionId
        {
            get
            {
                return comlayer.SessionId;
            }
        }
        #endregion

        #region
        public void AppSwitchOpen()
        {
        }
        public void AppSwitchClose()
        {
        }
        #endregion
        #region  undefined function
        public void OnViewChange(int vi)
        {
        }
        #endregion

        #region main switch
        public void NavPhoneFile(TransferInfo transferInfo)
        {
            comlayer.NavPhoneFile(transferInfo);
        }
        private TransFileIcon tfi;
        public EmDropMode DropMode = EmDropMode.None;
        public MessageWindow messageWindow;
        /// <summary>
        /// Decides what happens to an incoming transfer: reject it during a drag, accept it into
        /// the configured folder, or accept it into the folder where the user drops it.
        /// </summary>
        void Comlayer_OnReceiveTransInfo(TransferInfo trInfo)
        {
            // Called off the UI thread, the method queues itself on the application dispatcher
            // with the same argument and returns, so the rest always runs on the UI thread.
            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<TransferInfo>(Comlayer_OnReceiveTransInfo), trInfo);
                return;
            }
            // `DropToPc` means a drop is still being resolved. A transfer that arrives during that
            // time is rejected and removed from the transfer list.
            if (DropMode == EmDropMode.DropToPc)
            {
                _logger.Info($"current operator is draging {trInfo}");
                comlayer.DoRejectTrans(trInfo);
                CommunicationLayer.Instance.GetTransferList().Remove(trInfo);
                return;
            }
            bool bAcceptFile = true;
            // The window is created lazily. Detaching the handler before attaching it keeps
            // exactly one `Closed` subscription, and that handler clears this field so the next
            // transfer creates a fresh window.
            if (messageWindow == null)
            {
                messageWindow = new MessageWindow("电脑", false);
                messageWindow.Closed -= MessageWindow_Closed;
                messageWindow.Closed += MessageWindow_Closed;
            }

            // An explicit save-and-open action, or a right-click or single-click gesture, is
            // accepted straight into the save folder from the settings, with `OpenFile` set so the
            // file can be opened afterwards.
            if (trInfo.TransAction == EmTransAction.SaveAndOpen || trInfo.TransGesture == EmGesture.BoardCaseRClick || trInfo.TransGesture == EmGesture.SingleClick) //传回来区分文件交互行为的
            {
                messageWindow.OpenFile = true;
                messageWindow.SetCurrentTransferInfo(trInfo);
                //设置接收文件保存位置
                trInfo.SavePath = MainViewModel.SettingVM.AToWSaveWindowPath;
                _logger.Info($"SaveAndOpen path = {trInfo.SavePath} ");
                comlayer.DoAcceptTrans(trInfo);
            }
            else if (trInfo.TransAction == EmTransAction.SaveToDesk)//桌面文件图标显示.桌面文件校验
            {
                MainView.SetCursor();//设置拖拽动态光标
                // `DropMode` is set only while `GetFileDrop` runs and is reset right after, so a
                // transfer that arrives during that call hits the rejection branch above.
                DropMode = EmDropMode.DropToPc;
                string filepath = FileDDWatcher.Instance.GetFileDrop(trInfo.Package.Name);//判断并存储拖拽对象以及拖拽路径
                DropMode = EmDropMode.None;
                if (!string.IsNullOrEmpty(filepath))
                {
                    //存储拖拽路径
                    messageWindow.OpenFile = false;
                    messageWindow.SetCurrentTransferInfo(trInfo);
                    trInfo.SavePath = Path.GetDirectoryName(filepath);

                    _logger.Info($"drag file to {trInfo.SavePath} ");

                    // The transfer is accepted only if that folder passes the access check.
                    // Otherwise it is rejected and marked `NoRight`, but it stays in the transfer
                    // list.
                    if (EvritraBusiness.IsDirectoryAccessed(trInfo.SavePath))
                    {
                        comlayer.DoAcceptTrans(trInfo);
                    }
                    else
                    {
                        bAcceptFile = false;
                        _logger.Info($"no access right");
                        comlayer.DoRejectTrans(trInfo);
                        trInfo.TranState = EmTransState.NoRight;
                    }
                }
                else
                {
                    _logger.Info($"Drag into unknown place..");

                    // An empty path means the drop target could not be resolved. The transfer is
                    // marked failed, rejected, and removed from the list.
                    trInfo.TranState = EmTransState.Failed;
                    comlayer.DoRejectTrans(trInfo);
                    CommunicationLayer.Instance.GetTransferList().Remove(trInfo);

                    bAcceptFile = false;
                }
                MainView.ReleaseCursor();
            }

            // Any action other than the two handled above leaves `bAcceptFile` true, so the window
            // is still shown even though no accept call was made here.
            if (bAcceptFile)
            {
                MainViewModel.ToPC = true;
                MainViewModel.RefreshTransFileCount();
                if (messageWindow != null)
                {
                    // Setting `Topmost` to true, showing the window, then setting it back to false
                    // brings the window to the front without leaving it always on top.
                    messageWindow.Topmost = true;
                    messageWindow.Show();

                    messageWindow.SendBigData(true);
                    messageWindow.Topmost = false;
                }
            }
            else //接收了，以拖拽或者Ctrl c v 结束的，就是视图已经存在时，如为收到其他文件，需要取消拥挤标志
            {
                //使用linq语句筛选传输列表中是否有传输中和等待传输中的列表，如果没有展示第一行视图移除
                IEnumerable<TransferInfo> itemList = MainViewModel.TransferInfoList.Where(s => s.TranState == EmTransState.InIt || s.TranState == EmTransState.Transmitting);
                // After a rejection, the window is closed only when no transfer is still `InIt` or
                // `Transmitting`. Closing it triggers `MessageWindow_Closed`, which clears the
                // field.
                if (itemList == null || itemList.Count() <= 0)
                {
                    messageWindow.Close();
                }
            }

        }//end receive file event

        public void PhoneOpenAsyncScreen(bool ret)
        {
            // With no selected device the request is only logged and dropped.
            if (MainViewModel.SelectEndUser == null)
            {
                _logger.Info("未连接状态，没有用户");
                return;
            }
            comlayer.PhoneOpenAsyncScreen(MainViewModel.SelectEndUser,ret);
        }

        /// <summary>
        /// Clears the field so that `Comlayer_OnReceiveTransInfo` builds a new window on the next
        /// transfer.
        /// </summary>
        void MessageWindow_Closed(object sender, EventArgs e)
        {
            messageWindow = null;
        }

        void Comlayer_OnFileTransferStatusChanged(TransferInfo trInfo)
        {
        }


        void Comlayer_OnDeviceListChanged(ShareEndUser user, bool isadd)
        {
            // A device whose name matches the last Bluetooth device connected is marked
            // `LastBlueConnect` before it reaches the view model.
            if (user.UserName.Equals(MainViewModel.AToWLastBlue))
            {
                user.UserState = EmUserUIState.LastBlueConnect;
                _logger.Info($"—————————LastBlueConnect—————————");
            }
            user.IsVisibaly = MainViewModel.BlueListVisibaly;
            MainViewModel.OnDeviceListChanged(user, isadd);
            // The tips window is considered only while no main view exists and no tips window has
            // been created. Because `aToWTips` is not cleared in this class, later events skip
            // this block.
            if (MainView == null && aToWTips == null)
            {
                if (MainViewModel.SettingVM.AToWIsShowTips)
                {
                    // `ShowAToWTips` holds a year-month-day string. The tips window appears only
                    // when that string differs from today's date in the same format.
                    if (MainViewModel.ShowAToWTips != DateTime.Now.ToString("yyyy-MM-dd"))
                    {
                        _logger.Info($"—————————show AToWTips———————————");
                        aToWTips = new AToWTips();
                        aToWTips.Topmost = true;
                        aToWTips.Show();
                        aToWTips.Topmost = false;
                    }
                    else _logger.Info($"上次弹窗时间={MainViewModel.ShowAToWTips}，不进行弹框");
                }
            }
        }
        AToWTips aToWTips;
        /// <summary>
        /// Same as `Comlayer_OnDeviceListChanged`, except that names in the test list are first
        /// marked `TestBlue`. A name that is also the last connected device ends up as
        /// `LastBlueConnect`, because that check runs second.
        /// </summary>
        void Comlayer_OnDeviceListChangedDemo(ShareEndUser user, bool isadd)
        {
            if (MainViewModel.TestStatus.ShowTestBlueList && Instance.MainViewModel.TestStatus.TestBlue.Contains(user.UserName))
            {
                user.UserState = EmUserUIState.TestBlue;
                _logger.Info($"—————————测试状态蓝牙—————————");
            }
            if (user.UserName.Equals(MainViewModel.AToWLastBlue))
            {
                user.UserState = EmUserUIState.LastBlueConnect;
                _logger.Info($"—————————LastBlueConnect—————————");
            }
            user.IsVisibaly = MainViewModel.BlueListVisibaly;
            MainViewModel.OnDeviceListChanged(user, isadd);
            if (MainView == null && aToWTips == null)
            {
                if (MainViewModel.SettingVM.AToWIsShowTips)
                {
                    if (MainViewModel.ShowAToWTips != DateTime.Now.ToString("yyyy-MM-dd"))
                    {
                        _logger.Info($"—————————show AToWTips———————————");
                        aToWTips = new AToWTips();
                        aToWTips.Topmost = true;
                        aToWTips.Show();
                        aToWTips.Topmost = false;
                    }
                    else _logger.Info($"上次弹窗时间={MainViewModel.ShowAToWTips}，不进行弹框");
                }
            }
        }

        #endregion

        /// <summary>
        /// Reacts to a device's connection status: starts the mirroring connection when asked to
        /// connect, and tears the link down on no response, rejection or failure.
        /// </summary>
        void Comlayer_OnDeviceConnectStatusChanged(string sessionid, ShareEndUser user, EmUserUIState state)
        {
            if (state == EmUserUIState.ShouldConnect)
            {
                MainViewModel.LoginVM.Reconnection = false;
                string ip = user.Equipment.SDLHostIP;
                string port = user.Equipment.SDLVideoPort;
                // Over USB, the device's own host and port are replaced by the loopback address
                // and port 5556, the user becomes the selected device, and the codec value is
                // forced to 27.
                if (WifiWraper.GetInstance().IsConnectByUsb())
                {
                    ip = "127.0.0.1";
                    port = "5556";
                    MainViewModel.SelectEndUser = user;
                    user.Equipment.VideoCodec = 27;
                }
                user.UserState = EmUserUIState.ShouldConnect;
                _logger.Info($"({Instance.SessionId}) 响应连接事件connected");
                // The connection runs on a new STA thread so the event's caller is not blocked.
                // The thread reads `SelectEndUser` when it runs, not at the moment the event
                // arrives.
                Thread thread = new Thread(() =>
                {
                    if (MainViewModel.SelectEndUser != null)
                    {
                        _logger.Info($"({Instance.SessionId})SDL_连接 try to conn state {MainViewModel.SelectEndUser} " +
                      $" connstate:{MainViewModel.SelectEndUser.ConntionState} userstate:{MainViewModel.SelectEndUser.UserState}" +
                      $" sdlstate:{Instance.SDLConnState} ");
                        // A new connection starts only when SDL is idle or has failed. Any other
                        // state is logged and skipped, which stops a second connection over an
                        // active one.
                        if (Instance.SDLConnState == EmSDLConnState.CleanUp || Instance.SDLConnState == EmSDLConnState.ConnectedFailed ||
                                   Instance.SDLConnState == EmSDLConnState.Disconnected)
                        {
                            PhoneHelper.CreatePhoneConectDirect(ip, port, user.Equipment.VideoCodec);
                        }
                        else _logger.Info($"error state can not conn");
                    }
                    else
                    {
                        _logger.Error($"connected {ip} SelectEndUser == null WifiWraper.GetInstance().IsConnectByUsb() = {WifiWraper.GetInstance().IsConnectByUsb()}");
                        // Even without a selected device, a USB link still connects using codec
                        // value 27.
                        if (WifiWraper.GetInstance().IsConnectByUsb())
                        {
                            PhoneHelper.CreatePhoneConectDirect(ip, port, 27);
                        }
                    }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                
            }
            else if (state == EmUserUIState.NoTerminalResponed)
            {
                if (state == EmUserUIState.NoTerminalResponed)
                {
                    // The event code depends on `IsReconn` as set by `Connect`: AW1010 for a retry
                    // and AW1007 for a first attempt. The same split applies in the reject branch
                    // below.
                    if (Instance.IsReconn)
                    {
                        BigDataMethod.reportEvent("AW1010", "fail", "cancel");
                    }
                    else
                    {
                        BigDataMethod.reportEvent("AW1007", "fail", "cancel");
                    }
                }
                // `BreakLink` is marshalled to the view's dispatcher, so `MainView` must be set.
                // Here it is called with `false`, whereas the reject branch passes
                // `BlueToothBreak: true`.
                MainView.Dispatcher.BeginInvoke(
                 new Action(() =>
                {
                    //不允许等我响应时，自动断开
                    MainViewModel.BreakLink(false);
                }));
                _logger.Info($"receive blue state {state}, scr_do_action = 100, breaklink");

            }
            else
            if (state == EmUserUIState.NotAllowConnect ||
                state == EmUserUIState.BlueTimeoutReject ||
                state == EmUserUIState.EntTerminalRejected ||
                state == EmUserUIState.LinkFailed)
            {
                // Only timeout and terminal rejection are reported. `NotAllowConnect` and
                // `LinkFailed` break the link without reporting an event.
                if (state == EmUserUIState.BlueTimeoutReject)
                {
                    if (Instance.IsReconn)
                    {
                        BigDataMethod.reportEvent("AW1010", "fail", "reject");
                    }
                    else
                    {
                        BigDataMethod.reportEvent("AW1007", "fail", "reject");
                    }
                }
                else if (state == EmUserUIState.EntTerminalRejected)
                {
                    if (Instance.IsReconn)
                    {
                        BigDataMethod.reportEvent("AW1010", "fail", "miss");
                    }
                    else
                    {
                        BigDataMethod.reportEvent("AW1007", "fail", "miss");
                    }
                }
                // While the reconnection control is visible, a failure whose session id differs
                // from the retry in progress is treated as stale and ignored, so it cannot break
                // the new attempt.
                if (ReconnectionControl.Instance.Visibility == Visibility.Visible)
                {
                    if (ReconnectionControl.Instance.NewTryConnId != sessionid)
                    {
                        _logger.Info($"Current retry conn ignore error {state} {ReconnectionControl.Instance.NewTryConnId}<>{sessionid}");
                        return;
                    }
                }
                 MainView.Dispatcher.BeginInvoke(
                 new Action(() =>
                {
                    //不允许等我响应时，自动断开
                    MainViewModel.BreakLink(BlueToothBreak: true);
                }));
                _logger.Info($"receive  blue  state {state}, scr_do_action = 100, breaklink");
            }
        }

        /// <summary>
        /// 设置工作线程的属性
        /// </summary>
        /// <param name="on">是否要常亮</param>
        public void KeepScreen(bool on)
        {
            uint result = 0;
            // With `ES_CONTINUOUS` the requested state persists until the next call. Passing
            // `ES_CONTINUOUS` alone clears the display and system requirements set earlier.
            if (on)
            {
                // ES_CONTINUOUS | ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED
                result = SetThreadExecutionState(0x80000003);
            }
            else
            {
                // ES_CONTINUOUS
                result = SetThreadExecutionState(0x80000000);
            }
            // Logs the previous execution state returned by the call, in hex. Zero would indicate
            // the call failed.
            _logger.Info($"keep screen {on} {result.ToString("X")}");
        }

        public void _testcmdBreak()
        {
            // Sends the test break command only when a device is selected.
            if (MainViewModel.SelectEndUser != null)
            {
                comlayer._TestCmdBreak(MainViewModel.SelectEndUser);
            }
        }
        #region TopMostRefresh
        [Obsolete]
        internal void TopMostRefresh()
        {
            // Uses the view model's current `ViewTopMost` value as the target state.
            TopMostRefresh(_MainViewModel.ViewTopMost);
        }
        /// if has SDL window create , set it IsLayoutChanging to true before restore its state 
        internal void TopMostRefresh(bool topmost)
        {
            //when connection tring to recover SDL window, if detec inst frequeny, it can not be recovered, depend on kernel notification to handle
            if (AppManager.Instance._MainViewModel == null || AppManager.Instance.MainView == null)
            {
                return;
            }
            // Throttles calls. For example, with calls at 0 ms, 100 ms and 160 ms, the first and
            // third are applied and the second is discarded.
            if ((DateTime.Now - lastRefreshdt).TotalMilliseconds < topMostRefreshMilliseconds)
            {
                Console.WriteLine($"refresh failed TopMostRefresh too frequence {topmost}");
                return;
            }
            lastRefreshdt = DateTime.Now;
            _logger.Info($"TopMostRefresh {topmost}");
            if (topmost)
            {
                _logger.Info($"desktop leave {topmost}");
                //先去掉桌面绑定状态，然后再设置topmost
                WndHelper.UnInsertToDesktop(AppManager.Instance.MainView);
                // The view is first detached from the desktop. Setting `Topmost` to false before
                // true makes the new true value a real change, so it is applied again even if the
                // flag was already true.
                AppManager.Instance.MainView.Topmost = false;
                AppManager.Instance.MainView.Topmost = topmost;
            }
            else
            {
                _logger.Info($"desktop enter {topmost}");
                // The reverse order: `Topmost` is cleared before the view is inserted into the
                // desktop.
                AppManager.Instance.MainView.Topmost = topmost;
                WndHelper.InsertToDesktop(AppManager.Instance.MainView);

            }
        }

        #region Wifi

        /// <summary>
        /// 在系统设置中打开wifi网络设置
        /// </summary>
        internal void OpenWifiPannel()
        {
            try
            {
                _logger.Info("OpenWifiPannel");
                // The `ms-availablenetworks:` URI, launched through Explorer, opens the Windows
                // list of available networks. A launch failure is logged rather than thrown.
                Process.Start("explorer.exe", "ms-availablenetworks:");
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
        #endregion
        /// <summary>
        /// when sc delete its delegate and release } delegates list , can not call the delete again
        /// </summary>
        private void SCDelaylistener_Changed()
        {
            _logger.Info($" SCDelaylistener_Changed ");
            // Disconnects the selected device, if there is one, when this change notification
            // fires.
            if (MainViewModel.SelectEndUser != null)
            {
                comlayer.DisConnect(MainViewModel.SelectEndUser);
            }
        }

        #endregion



        internal void DebugSDLViewState()
        {
            // Index -20 is the Win32 extended-style index. The values for the main view handle and
            // the phone window handle are logged in hex, so they can be compared after a layout
            // switch.
            int style = (int)WindowsStyleAPI.GetWindowLong(MainViewHandle, -20);
            _logger.Debug($"view_hand [{MainViewHandle.ToString("X")}] ex stype  {style.ToString("X")}");
            style = (int)WindowsStyleAPI.GetWindowLong(MainViewModel.PhoneHandle, -20);
            _logger.Debug($"sdl [{MainViewModel.PhoneHandle.ToString("X")}] ex stype  {style.ToString("X")}");
        }
    }
}
