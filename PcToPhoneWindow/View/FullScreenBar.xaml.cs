/*
 * Runs a single-instance topmost window that covers the primary screen and slides a bar in and out
 * with two storyboards built in code. Hovering the top or bottom area plays the show animation
 * when the bar is in its init or hide state. Leaving starts a 3-second timer whose tick plays the
 * hide animation if the state is still hiding. A private Status field ties these steps together;
 * the storyboards' Completed handlers and the timer helpers update it. A half-second timer
 * re-applies Topmost whenever another window is in front, and FullScreenBarSetParent reparents the
 * window under the phone window handle after a short delay.
 */
using Communication.Common;
using Communication.Model;
using NLog;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.ViewModel;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// FullScreenBar.xaml 的交互逻辑
    /// </summary>
    public partial class FullScreenBar : Window
    {
        /// <summary>
        /// Set by ShowBar so that the first completed show animation starts the auto-hide
        /// countdown, then cleared.
        /// </summary>
        private bool isFirstShow;

        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// HideBar resets this to null after closing, so the next GetInstance builds a fresh
        /// window.
        /// </summary>
        private static FullScreenBar _instance = null;

        private AToWViewModel aToWVM;
        /// <summary>
        /// Starts at init, the enum's default. AnimationStartShow sets showing, show Completed sets
        /// show, and the timer helpers set hiding. Hide Completed sets hide, and HideTimerStop
        /// picks show or hide from the bar's visibility.
        /// </summary>
        private Status status;
        private bool animation_HideRuning;
        private bool animation_ShowRuning;
        private const int value = 200;
        private Storyboard Storyboard_Show = new Storyboard();
        private Storyboard Storyboard_Hide = new Storyboard();

        private DispatcherTimer timer3S = new DispatcherTimer();
        private DispatcherTimer timer_Topmost = new DispatcherTimer(); 

        /// <summary>
        /// Private, so instances come only from GetInstance. aToWVM must be assigned before
        /// LoadStoryboard, because both storyboards read ViewSettings.BottomFrame from it.
        /// </summary>
        private FullScreenBar()
        {
            this.InitializeComponent();
            aToWVM = AppManager.Instance.MainViewModel;
            this.DataContext = aToWVM;

            LoadStoryboard();
            timer3S.Interval = TimeSpan.FromSeconds(3);
            timer3S.Tick += Timer_Tick;

            timer_Topmost.Interval = TimeSpan.FromSeconds(0.5);
            timer_Topmost.Tick += Timer_Topmost_Tick;
        }
        private void LoadStoryboard()
        {
            InitShowStoryboard();
            InitHideStoryboard();
            Storyboard_Show.Completed += Storyboard_Show_Completed;
            Storyboard_Hide.Completed += Storyboard_Hide_Completed;
        }

        /// <summary>
        /// Runs every 0.5 s while the bar is shown. If this window is already the foreground window
        /// it does nothing; otherwise it queues a Topmost off-then-on toggle to re-apply the
        /// topmost setting.
        /// </summary>
        private void Timer_Topmost_Tick(object sender, EventArgs e)
        {
            //是否在最前面
            IntPtr foregroundWindow = WindowsHelper.GetForegroundWindow();//回去顶层窗口句柄
            { //代码块
                // The HwndSource hosting this window supplies the native handle that is compared
                // with the foreground handle.
                IntPtr winInterop = ((HwndSource)HwndSource.FromVisual(this)).Handle;

                if (foregroundWindow == winInterop)
                    return;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                Topmost = false;
                Topmost = true; 
            }));
        }

        /// <summary>
        /// Fires once, 3 s after the countdown starts. It stops itself so it doesn't repeat, and
        /// the hide only plays if nothing has changed the status from hiding.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            //3秒之后自动隐藏
            AnimationStartHide();

            timer3S.Stop();
        }

        /// <summary>
        /// Uses the full primary screen bounds rather than the work area, so the window also covers
        /// the taskbar region.
        /// </summary>
        private void SetSize()
        {
            var 屏幕大小 = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            this.Width = 屏幕大小.Width;
            this.Height = 屏幕大小.Height;
        }

        private void SetPositon()
        {
            var 屏幕大小 = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            this.Top = 屏幕大小.Top;
            this.Left = 屏幕大小.Left;
        }

        ////在特定模式（某种分辨率+不显示手机桌面+电脑环境比较不稳定的情况）下显示，增加一个show
        public void _ShowBar()
        {
            // Dispatcher.Invoke runs ShowBar synchronously on the window's own thread, so callers
            // on other threads can use this wrapper.
            this.Dispatcher.Invoke(new Action(delegate
            {
                ShowBar();
            }));
        }

        /// <summary>
        /// Position and size are set before the window becomes visible. Calling Bottom_MouseEnter
        /// with nulls reuses the hover path to start the show animation. isFirstShow makes that
        /// animation's completion start the 3-second auto-hide.
        /// </summary>
        public void ShowBar()
        {
            Topmost = true;
            SetPositon();
            SetSize();
            this.Visibility = Visibility.Visible;
            timer_Topmost.Start();
            Bottom_MouseEnter(null, null);
            isFirstShow = true;
        }

        public void _HideBar()
        {
            this.Dispatcher.Invoke(new Action(delegate
            {
                HideBar();
            }));
        }

        /// <summary>
        /// Stops the topmost timer, closes the window and clears the singleton; any later
        /// GetInstance call constructs a new FullScreenBar.
        /// </summary>
        public void HideBar()
        {
            this.Visibility = Visibility.Hidden;
            Storyboard_Hide.Begin();
            timer_Topmost.Stop();
            this.Close();
            _instance = null;
        }

        private void Top_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            WhenMouseEnter();
        }

        private void Bottom_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            WhenMouseEnter();
        }

        private void AnimationStartHide()
        {
            //动画准备做隐藏的时候开始启动隐藏的动画
            if (status == Status.hiding)
            {
                Storyboard_Hide.Begin();
            }
        }

        private void AnimationStartShow()
        {
            //动画静止准备做show的时候启动显示动画
            if (status != Status.show || status == Status.init)
            {
                _logger.Info("show animation show animation ");
                Storyboard_Show.Begin();
                status = Status.showing;
            }
        }

        private void Grid_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            WhenMouseLeave();
        }

        private void HideTimerStart()
        {
            timer3S.Start();
            status = Status.hiding;
        }

        /// <summary>
        /// Same steps as HideTimerStart; used when a leave happens while the bar is already
        /// counting down.
        /// </summary>
        private void HideTimerRestart()
        {
            timer3S.Start();
            status = Status.hiding;
        }

        /// <summary>
        /// Cancels any pending auto-hide and derives status from the bar's current visibility:
        /// Visible gives show, anything else gives hide. A storyboard still running can overwrite
        /// this status when its Completed fires.
        /// </summary>
        private void HideTimerStop()
        {
            if (timer3S.IsEnabled)
                timer3S.Stop();

            if (bar.Visibility == Visibility.Visible)
            {
                status = Status.show;
            }
            else
            {
                status = Status.hide;
            }

        }

        private void Storyboard_Hide_Completed(object sender, EventArgs e)
        {
            status = Status.hide;
        }

        /// <summary>
        /// Only the first completed show after ShowBar starts the countdown; later shows wait for a
        /// mouse leave.
        /// </summary>
        private void Storyboard_Show_Completed(object sender, EventArgs e)
        {
            status = Status.show;
            if(isFirstShow)
            {
                HideTimerStart();
                isFirstShow = false;
            }
        }
        /// <summary>
        /// The bar is made BottomFrame + 50 high and pushed the same amount below the window by its
        /// margin. The show animation moves it up by that amount: for BottomFrame 30, barHeight is 80 and
        /// Y goes 0 to -80 over 0.5 s.
        /// </summary>
        private void InitShowStoryboard()
        {
            // Size and margins are computed once, when the constructor runs, so a later change to
            // BottomFrame does not resize the bar or change the animation distance.
            bar.Height = aToWVM.ViewSettings.BottomFrame + 50;
            double barHeight = aToWVM.ViewSettings.BottomFrame + 50;
            bar.Margin = new Thickness(0, -barHeight, 0, -barHeight);
            // An exception while building the animations is swallowed, which leaves the storyboard
            // with whatever children were added before it.
            try
            {
                // The bar stays Hidden for the first 300 ms of the slide and then turns Visible.
                ObjectAnimationUsingKeyFrames objectAnimationUsingKeyFrames = new ObjectAnimationUsingKeyFrames();
                //visibility的属性
                DiscreteObjectKeyFrame discreteObjectKeyFrame = new DiscreteObjectKeyFrame
                {
                    Value = Visibility.Hidden,
                    KeyTime = new TimeSpan(0, 0, 0, 0, 0)
                };
                objectAnimationUsingKeyFrames.KeyFrames.Add(discreteObjectKeyFrame);
                discreteObjectKeyFrame = new DiscreteObjectKeyFrame
                {
                    Value = Visibility.Visible,
                    KeyTime = new TimeSpan(0, 0, 0, 0, 300)
                };
                objectAnimationUsingKeyFrames.KeyFrames.Add(discreteObjectKeyFrame);
                //添加关键字
                Storyboard.SetTargetProperty(objectAnimationUsingKeyFrames, new PropertyPath("(UIElement.Visibility)"));
                Storyboard.SetTarget(objectAnimationUsingKeyFrames, bar);
                Storyboard_Show.Children.Add(objectAnimationUsingKeyFrames);

                DoubleAnimationUsingKeyFrames doubleAnimationUsingKeyFrames = new DoubleAnimationUsingKeyFrames();
                SplineDoubleKeyFrame splineDoubleKeyFrame = new SplineDoubleKeyFrame(0, TimeSpan.FromSeconds(0));
                doubleAnimationUsingKeyFrames.KeyFrames.Add(splineDoubleKeyFrame);
                // KeySpline(0,0,1,1) is a straight line, so the slide moves at a constant speed.
                splineDoubleKeyFrame = new SplineDoubleKeyFrame(-barHeight, TimeSpan.FromSeconds(0.5), new KeySpline(0, 0, 1, 1));
                doubleAnimationUsingKeyFrames.KeyFrames.Add(splineDoubleKeyFrame);
                // Index 3 of the bar's RenderTransform TransformGroup must be a TranslateTransform
                // set up in XAML, or this property path cannot resolve when the storyboard begins.
                Storyboard.SetTargetProperty(doubleAnimationUsingKeyFrames, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.Y)"));
                Storyboard.SetTarget(doubleAnimationUsingKeyFrames, bar);
                Storyboard_Show.Children.Add(doubleAnimationUsingKeyFrames);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Mirror of the show storyboard: Y goes from -barHeight back to 0 and the bar turns Hidden at
        /// 300 ms, before the 0.5 s slide finishes.
        /// </summary>
        private void InitHideStoryboard()
        {
            double barHeight = aToWVM.ViewSettings.BottomFrame + 50;
            try
            {
                ObjectAnimationUsingKeyFrames objectAnimationUsingKeyFrames = new ObjectAnimationUsingKeyFrames();
                //visibility属性
                DiscreteObjectKeyFrame discreteObjectKeyFrame = new DiscreteObjectKeyFrame
                {
                    Value = Visibility.Visible,
                    KeyTime = new TimeSpan(0, 0, 0, 0, 0)
                };
                objectAnimationUsingKeyFrames.KeyFrames.Add(discreteObjectKeyFrame);
                discreteObjectKeyFrame = new DiscreteObjectKeyFrame
                {
                    Value = Visibility.Hidden,
                    KeyTime = new TimeSpan(0, 0, 0, 0, 300)
                };
                objectAnimationUsingKeyFrames.KeyFrames.Add(discreteObjectKeyFrame);

                Storyboard.SetTargetProperty(objectAnimationUsingKeyFrames, new PropertyPath("(UIElement.Visibility)"));
                Storyboard.SetTarget(objectAnimationUsingKeyFrames, bar);
                Storyboard_Hide.Children.Add(objectAnimationUsingKeyFrames);

                DoubleAnimationUsingKeyFrames doubleAnimationUsingKeyFrames = new DoubleAnimationUsingKeyFrames();
                SplineDoubleKeyFrame splineDoubleKeyFrame = new SplineDoubleKeyFrame(-barHeight, TimeSpan.FromSeconds(0));
                doubleAnimationUsingKeyFrames.KeyFrames.Add(splineDoubleKeyFrame);
                splineDoubleKeyFrame = new SplineDoubleKeyFrame(0, TimeSpan.FromSeconds(0.5), new KeySpline(0, 0, 1, 1));
                doubleAnimationUsingKeyFrames.KeyFrames.Add(splineDoubleKeyFrame);
                Storyboard.SetTargetProperty(doubleAnimationUsingKeyFrames, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.Y)"));
                Storyboard.SetTarget(doubleAnimationUsingKeyFrames, bar);
                Storyboard_Hide.Children.Add(doubleAnimationUsingKeyFrames);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hovering the bar itself only cancels the countdown; it never starts a show animation.
        /// </summary>
        private void Bar_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            HideTimerStop();
        }

        private void Bar_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            WhenMouseLeave();
        }

        /// <summary>
        /// Leaving from show or hiding starts the 3 s countdown. From init, showing or hide nothing
        /// is scheduled, so leaving during a slide-in does not queue a hide.
        /// </summary>
        private void WhenMouseLeave()
        {
            if (status == Status.show)
            {
                HideTimerStart();
            }

            if (status == Status.hiding)
            {
                HideTimerRestart();
            }
        }

        //鼠标hover上去的时候开始出发显示逻辑
        private void WhenMouseEnter()
        {
            if (status == Status.init || status == Status.hide)
            {
                AnimationStartShow();
            }
            // Runs even right after a show starts, replacing the showing status with show or hide
            // based on the bar's visibility at this moment.
            HideTimerStop();

        }

        /// <summary>
        /// If flag is true, the work is delayed 50 ms, or 140 ms in easy layout mode. It then
        /// detaches the window from any parent, makes the phone window and then this one topmost,
        /// and parents it under PhoneHandle. If flag is false, MainView.PhoneSetParent does the
        /// work. Exceptions raised synchronously here are logged by message only.
        /// </summary>
        public void FullScreenBarSetParent(bool flag)
        {
            try
            {
                var spacingTime = 50;

                if (AppManager.Instance.LayoutMode == EmLayoutMode.EasyMode)
                {
                    spacingTime = 140;
                }

                if (flag)
                {
                    DelayWorker.DelayInvoke(spacingTime, () =>
                    {
                        _logger.Info("set fullscreen bar parent");
                        IntPtr winInterop = ((HwndSource)HwndSource.FromVisual(FullScreenBar.GetInstance())).Handle;
                        WndHelper.SetParent_GWL(winInterop, IntPtr.Zero);
                        WndHelper.SetTopMost(aToWVM.PhoneHandle);
                        WndHelper.SetTopMost(winInterop);

                        WndHelper.SetParent_GWL(winInterop, aToWVM.PhoneHandle);

                        if (AppManager.Instance.MainViewModel.ConnedLayout == EmConnedLayout.EasyMode)
                        {
                            // In the easy connected layout, the phone window is also brought to
                            // the top after reparenting.
                            WindowsHelper.BringWindowToTop(aToWVM.PhoneHandle);
                        }
                    });
                }
                else
                {
                    AppManager.Instance.MainView.PhoneSetParent();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format(" FullScreenBarSetParent {0}", ex.Message));
            }
        }

        /// <summary>
        /// Creates the window lazily on the calling thread, which must be a WPF UI thread, because
        /// constructing a Window requires one.
        /// </summary>
        public static FullScreenBar GetInstance()    // 返回对唯一实例的访问
        {
            if (_instance == null)
                _instance = new FullScreenBar();
            return _instance;
        }

        private enum Status
        {
            init,
            showing,
            show,
            hiding,
            hide
        }
    }
}
