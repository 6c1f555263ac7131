using System;
using System.Linq;
using Communication;
using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json.Linq;
using NLog;

namespace PcToPhoneWindow.Common
{
    /// <summary>Opens the phone's video, over the network or over USB (adb).</summary>
    public static class PhoneHelper
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>Has the mirroring library open the phone's video at ip:port with the codec.</summary>
        public static void CreatePhoneConectDirect(string ip, string port, int codec)
        {
            string content = new JObject { ["ip"] = ip, ["port"] = port, ["codec"] = codec, ["vbr"] = CommunicationLayer.VBR }.ToString(Newtonsoft.Json.Formatting.None);
            string response = string.Empty;
            _logger.Info($"connect video {content}");
            if (WraperAPI.scr_do_action(IntPtr.Zero, (int)CmdType.CMD_STR_CONNECT, content, ref response) == 0)
            {
                AppManager.Instance.SDLConnState = EmSDLConnState.ConnectedFailed;
            }
        }

        /// <summary>Connects the phone attached by USB: the adb tunnel, then the USB connection of the library.</summary>
        public static void CreatePhoneConectByADB(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName) || !CommunicationLayer.Instance.InitAdbConnection(deviceName))
            {
                _logger.Warn($"no adb device {deviceName}");
                return;
            }
            WifiWraper.GetInstance().SetConnectByUsb(usb: true);
            AppManager.Instance.Connect(new ShareEndUser { UserName = deviceName }, false);
        }

        /// <summary>The serial of the first phone that adb lists as attached, or empty (also when adb can't be started).</summary>
        public static string GetDeviceName()
        {
            try
            {
                return CommunicationLayer.Instance.GetAdbDevices().FirstOrDefault() ?? string.Empty;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                _logger.Warn(ex, "adb can't be started");
                return string.Empty;
            }
        }
    }
}
