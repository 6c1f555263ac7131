/*
 * Shows a transfer-progress popup beside the main view, or at the bottom-right of the work area in
 * horizontal-screen mode. Once the window loads, a 1-second timer repositions it and counts
 * pending transfers in the main view model's TransferInfoList. The timer writes that count and a
 * summary text into the view model and FileNum, and closes the window after ten idle ticks in a
 * row. The window also listens to PropertyChanged on one TransferInfo given through
 * SetCurrentTransferInfo and reacts to TranState changes by reporting results and sometimes
 * closing. The close and open buttons only hide the window.
 */
using Communication;
using Communication.Model;
using Newtonsoft.Json;
using NLog;
using PcToPhoneWindow.Common;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// MessageWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MessageWindow : Window
    {
        private DispatcherTimer timer;
        private TransferInfo _CurrentTransferInfo;
        /// <summary>
        /// Counts ticks in a row with zero pending transfers and resets whenever any are pending.
        /// The window closes on the 10th such tick, about 10 s.
        /// </summary>
        int idleTicks;

        #region 进度信息
        public static readonly DependencyProperty OpenFileProperty =
            DependencyProperty.Register(
                "OpenFile",
                typeof(bool),
                typeof(MessageWindow),
                new PropertyMetadata(false)
            );

        /// <summary>
        /// The default 1 applies until the first timer tick writes the real count.
        /// </summary>
        public static readonly DependencyProperty FileNumProperty =
            DependencyProperty.Register(
                "FileNum",
                typeof(int),
                typeof(MessageWindow),
                new PropertyMetadata(1)//没有传文件数量之前给默认值为1
            );
        #endregion

        static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Localized strings are read once per window, at construction.
        /// </summary>
        private string computer = Multilanguage.GlobalClass.GetString("电脑");
        private string phone = Multilanguage.GlobalClass.GetString("手机");
        private string send = Multilanguage.GlobalClass.GetString("MessageWindow.Sending");
        private string file = Multilanguage.GlobalClass.GetString("MessageWindow.FileTo");

        /// <summary>
        /// target is a key for the localized destination name. The first text always says one file;
        /// the first timer tick replaces it.
        /// </summary>
        public MessageWindow(string target = "电脑", bool openFile = false)
        {
            InitializeComponent();
            this.Loaded -= MessageWindow_Loaded;
            this.Loaded += MessageWindow_Loaded;
            Closing += MessageWindow_Closing;
            OpenFile = openFile;//标记是否是打开文件的窗口
            FileNum = FileNum < 1 ? 1 : FileNum;

            tbx_message.Text = string.Format("{0} 1 {1}{2}...", send, file, Multilanguage.GlobalClass.GetString(target));

            SetLocation();
        }

        private void SetLocation()
        {
            System.Windows.Rect windowarea = SystemParameters.WorkArea;
            // Normal placement puts the window left of the main view and 30 above its bottom edge.
            // Example: work area width 1920, main view width 400 and this width 300 give left =
            // 1920 - 400 - 300 - 25 = 1195.
            double top = AppManager.Instance.MainView.Top + AppManager.Instance.MainView.Height - this.Height - 30;
            double left= windowarea.Width  - AppManager.Instance.MainView.Width - this.Width - 25 ; 

            if (AppManager.Instance.MainViewModel.IsHorizontalScreen)
            {
                _logger.Info("横屏的时候，位置显示在右下角！");
                top = windowarea.Height - this.Height - 30;
                left = windowarea.Width - this.Width - 25;
            }

            this.Top = top;
            this.Left = left;
        }

        /// <summary>
        /// Unhooks the previous TransferInfo so only one object drives this window. Removing before
        /// adding prevents a second subscription when the same object is passed again. transferInfo
        /// must not be null.
        /// </summary>
        public void SetCurrentTransferInfo(TransferInfo transferInfo)
        {
            if (_CurrentTransferInfo != null)
            {
                ReleaseEvent(_CurrentTransferInfo);
            }
            _CurrentTransferInfo = transferInfo;
            _CurrentTransferInfo.PropertyChanged -= _CurrentTransferInfo_PropertyChanged;
            _CurrentTransferInfo.PropertyChanged += _CurrentTransferInfo_PropertyChanged;
        }

        private void ReleaseEvent(TransferInfo currentTransferInfo)
        {
            currentTransferInfo.PropertyChanged -= _CurrentTransferInfo_PropertyChanged;
        }

        /// <summary>
        /// Stops the timer and unhooks the current TransferInfo, so later state changes no longer
        /// reach this window.
        /// </summary>
        private void MessageWindow_Closing(object sender, CancelEventArgs e)
        {
            timer?.Stop();
            if (_CurrentTransferInfo != null)
            {
                ReleaseEvent(_CurrentTransferInfo);
            }
        }

        private void _CurrentTransferInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // 由子线程检测到传输完成，回到主线程来发消息显示在主界面上
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                // BeginInvoke only queues the call, so the handler reads TranState as it is when
                // the queued call runs, not when the event was raised.
                Application.Current.Dispatcher.BeginInvoke(new Action<object, PropertyChangedEventArgs>(_CurrentTransferInfo_PropertyChanged),
                    sender,
                    e);
                return;
            }

            if (e.PropertyName == "TranState")
            {
                if (this._CurrentTransferInfo.TranState == EmTransState.Finish)
                {
                    _logger.Info("_CurrentTransferInfo_PropertyChanged -->传输完成取消显示");
                    // Only ShakeHand transfers close the window on finish; other finished
                    // transfers leave it to the timer's idle close.
                    if (_CurrentTransferInfo.TransGesture == EmGesture.ShakeHand)
                    {
                        AppManager.Instance.MainViewModel.TransFileCount =0;
                        AppManager.Instance.MainViewModel.ShowRedDot = false;
                        timer?.Stop();
                        Close();
                        _logger.Info(string.Format("拍一拍之后，直接停止timer关闭窗体 {0}", _CurrentTransferInfo.TranState));
                    }

                    BigDataMethod.reportEvent("AW3008", "result", "success");
                }
                else if (this._CurrentTransferInfo.TranState == EmTransState.Cancel)
                {
                    Dispatcher.BeginInvoke(new Action(delegate {
                        tbx_message.Text = "文件传输已取消。";
                    }));
                    timer?.Stop();
                    Close();
                    _logger.Info("_CurrentTransferInfo_PropertyChanged -->取消传输文件/取消打开文件，直接停止timer关闭窗体");
                }
                else
                {
                    // The two mapped error states get fixed reason strings; any other state is
                    // reported with its enum name.
                    if (this._CurrentTransferInfo.TranState == EmTransState.EError_NoInternet)
                    {
                        BigDataMethod.reportEvent("AW3008", "result", "fail", "fail", "no WiFi");
                    }
                    else if (this._CurrentTransferInfo.TranState == EmTransState.EError_PhoneNotEnoughSpace)
                    {
                        BigDataMethod.reportEvent("AW3008", "result", "fail", "fail", "no space");
                    }
                    else
                    {
                        BigDataMethod.reportEvent("AW3008", "result", "fail", "fail", _CurrentTransferInfo.TranState.ToString());
                    }
                }
                // Runs for every TranState change. While the window stays open, the next timer
                // tick recomputes the count and the red dot.
                Dispatcher.BeginInvoke(new Action(delegate {
                    AppManager.Instance.MainViewModel.TransFileCount = 0;
                    AppManager.Instance.MainViewModel.ShowRedDot = false;
                }));
            }
        }

        private void MessageWindow_Loaded(object sender, RoutedEventArgs e)
        {
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick -= Timer_Tick;
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        public void SendBigData(bool topc=true)
        {
            var target = topc ? "toPC" : "toPhone";
            BigDataMethod.clickEvent("AW4001", "Receiver", target);
        }

        /// <summary>
        /// Both directions nonzero gives a combined count without a destination; otherwise one
        /// direction is named. Example: 2 PcSend pending and 0 PhoneSend gives send, 2, file,
        /// phone; with both at 0 the computer wording is used with 0.
        /// </summary>
        private int GetTransCountSingleDirection()
        {
            // Direction labels are swapped on purpose: PhoneSend transfers go to the PC and PcSend
            // transfers go to the phone. Only InIt and Transmitting states count as pending.
            int countPC = AppManager.Instance.MainViewModel.TransferInfoList.Count(s =>
            s.TransDir == EmTransDir.PhoneSend && (s.TranState == EmTransState.Transmitting || s.TranState == EmTransState.InIt)
            ); 
            int countPhone = AppManager.Instance.MainViewModel.TransferInfoList.Count(s => 
            s.TransDir == EmTransDir.PcSend && (s.TranState == EmTransState.Transmitting || s.TranState == EmTransState.InIt)
            ); 

            string message;
            var allCount = countPhone + countPC;

            if (countPhone != 0 && countPC!= 0)
            {
                message = string.Format("{0} {1} {2}...", send, allCount, file);
            }
            else
            {
                message = countPhone != 0 ? string.Format("{0} {1} {2}{3}...", send, countPhone, file, phone) : string.Format("{0} {1} {2}{3}...", send, countPC, file, computer);
            }

            tbx_message.Text = message;
            return allCount;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Repositions the window every second so it follows the main view if that window
            // moves.
            SetLocation();
            int count = GetTransCountSingleDirection();

            AppManager.Instance.MainViewModel.TransFileCount = count;
            FileNum = count;//文件数量。

            if (count > 0)
            {
                AppManager.Instance.MainViewModel.ShowRedDot = true;
                idleTicks = 0;
            }
            else if(count == 0)
            {
                AppManager.Instance.MainViewModel.ShowRedDot = false;
                idleTicks++;
                if (idleTicks > 9)
                {
                    _logger.Info("弹窗搜索不到文件发送中和未发送的文件，直接关闭窗口和timer");
                    timer?.Stop();
                    Close();
                }
            }
        }

        #region  打开文件窗体
        public bool OpenFile
        {
            get { return (bool)GetValue(OpenFileProperty); }
             set { SetValue(OpenFileProperty, value); }
        }
        #endregion

        #region 传输文件的总数量
        public int FileNum
        {
            get { return (int)GetValue(FileNumProperty); }
            set { SetValue(FileNumProperty, value); }
        }

        #endregion
        /// <summary>
        /// Hide rather than Close keeps the timer and subscription alive, so the window can still
        /// close itself through the idle or transfer-state paths.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW4003");
            Hide();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW4002");
            AppManager.Instance.MainViewModel.ShowTransFileControl();
            Hide();
        }

        /// <summary>
        /// Does nothing if no TransferInfo was set. Otherwise it asks the communication layer to
        /// cancel and hides; a resulting Cancel state closes the window through the PropertyChanged
        /// handler.
        /// </summary>
        private void Btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            _logger.Info("Cancel open file");
            if (_CurrentTransferInfo != null)
            {
                _logger.Info(string.Format("Cancel open file = {0}",_CurrentTransferInfo.SaveAsFileName));
                Communication.CommunicationLayer.Instance.DoCancelTrans(_CurrentTransferInfo);
                Hide();
            }
        }
    }
}
