using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PcToPhoneWindow.Common;

namespace PcToPhoneWindow.ViewModel
{
    /// <summary>The settings panel; its settings are kept in the registry under the main view model's KeyPath.</summary>
    public class SettingViewModel : ViewModelBase
    {
        private BitmapSource _PhoneBackground;

        private static string KeyPath { get { return AppManager.Instance.MainViewModel.KeyPath; } }

        /// <summary>Whether the once-a-day "phone nearby" tip shows.</summary>
        public bool AToWIsShowTips
        {
            get { return RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "AToWIsShowTips", "True") + "" == "True"; }
            set
            {
                RegeditReadHelper.SetOrCreateCurrentUser(KeyPath, "AToWIsShowTips", value.ToString(), RegistryValueKind.String);
                this.RaisePropertyChanged(() => AToWIsShowTips);
            }
        }

        /// <summary>Folder where files from the phone are saved; the desktop unless set.</summary>
        public string AToWSaveWindowPath
        {
            get { return RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "AToWSaveWindowPath", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)) + ""; }
            set
            {
                RegeditReadHelper.SetOrCreateCurrentUser(KeyPath, "AToWSaveWindowPath", value, RegistryValueKind.String);
                this.RaisePropertyChanged(() => AToWSaveWindowPath);
            }
        }

        public BitmapSource PhoneBackground
        {
            get { return _PhoneBackground; }
            set { _PhoneBackground = value; this.RaisePropertyChanged(() => PhoneBackground); }
        }

        /// <summary>Tells the phone the PC's state (an AirPlayStateFlag).</summary>
        public void SendSettings(int flag)
        {
            AppManager.Instance.SendSettings(new Dictionary<string, string> { ["flag"] = flag.ToString() });
        }
    }
}
