using System.Collections.ObjectModel;
using System.Windows.Data;
using Communication.Model;

namespace PcToPhoneWindow.ViewModel
{
    /// <summary>The device list side of the main window: the phones found, the radios and the connect tips.</summary>
    public class LoginViewModel : ViewModelBase
    {
        private ObservableCollection<ShareEndUser> _ShareEndUsers;
        private bool _BlueToothStart;
        private bool _IsWiFiStart;
        private bool _ShowSearchControl;
        private bool _Reconnection;
        private bool _EnableRefresh = true;
        private bool _NetErrorTips;
        private bool _DiffNetTips;
        private bool _IsSupport5G;
        private bool _Connecting;

        public ObservableCollection<ShareEndUser> ShareEndUsers
        {
            get { return _ShareEndUsers; }
            set { _ShareEndUsers = value; this.RaisePropertyChanged(() => ShareEndUsers); }
        }

        public bool BlueToothStart
        {
            get { return _BlueToothStart; }
            set { _BlueToothStart = value; this.RaisePropertyChanged(() => BlueToothStart); }
        }

        public bool IsWiFiStart
        {
            get { return _IsWiFiStart; }
            set { _IsWiFiStart = value; this.RaisePropertyChanged(() => IsWiFiStart); }
        }

        public bool ShowSearchControl
        {
            get { return _ShowSearchControl; }
            set { _ShowSearchControl = value; this.RaisePropertyChanged(() => ShowSearchControl); }
        }

        /// <summary>Shows the reconnect control.</summary>
        public bool Reconnection
        {
            get { return _Reconnection; }
            set { _Reconnection = value; this.RaisePropertyChanged(() => Reconnection); }
        }

        public bool EnableRefresh
        {
            get { return _EnableRefresh; }
            set { _EnableRefresh = value; this.RaisePropertyChanged(() => EnableRefresh); }
        }

        /// <summary>The codec could not be downloaded.</summary>
        public bool NetErrorTips
        {
            get { return _NetErrorTips; }
            set { _NetErrorTips = value; this.RaisePropertyChanged(() => NetErrorTips); }
        }

        /// <summary>The phone is on another network.</summary>
        public bool DiffNetTips
        {
            get { return _DiffNetTips; }
            set { _DiffNetTips = value; this.RaisePropertyChanged(() => DiffNetTips); }
        }

        public bool IsSupport5G
        {
            get { return _IsSupport5G; }
        }

        /// <summary>Drives the connecting animation.</summary>
        public bool Connecting
        {
            get { return _Connecting; }
        }

        public void SetIsSupport5G(bool support)
        {
            _IsSupport5G = support;
            this.RaisePropertyChanged(() => IsSupport5G);
        }

        /// <summary>Stops the connecting animation, and starts it from the beginning again when asked.</summary>
        public void DoAnimationAgain(bool again)
        {
            _Connecting = false;
            this.RaisePropertyChanged(() => Connecting);
            _Connecting = again;
            this.RaisePropertyChanged(() => Connecting);
        }

        /// <summary>The phones' states and visibility are plain fields, so the list is drawn again.</summary>
        public void UpdateWindow()
        {
            CollectionViewSource.GetDefaultView(ShareEndUsers)?.Refresh();
        }
    }
}
