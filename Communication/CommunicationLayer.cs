using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Communication.BlueTooth;
using Communication.Common;
using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json.Linq;
using NLog;
using wclWiFiFramework;

namespace Communication
{
    /// <summary>What the program uses of the library: the phones, the connection to one, its messages and the transfers.</summary>
    public class CommunicationLayer
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private const int HelloTimeoutMilliseconds = 30000;
        private Timer radioTimer;
        private SynchronizationContext uiContext;
        private string adbSerial;

        public static CommunicationLayer Instance { get; } = new CommunicationLayer();
        /// <summary>Whether the connected phone streams video at a variable bit rate.</summary>
        public static bool VBR { get; set; }

        public EmDeviceState DeviceState { get; private set; }
        /// <summary>Id of the latest connect, handed on with its status changes.</summary>
        public string SessionId { get; private set; } = string.Empty;

        public event Action<string, ShareEndUser, EmUserUIState> OnDeviceConnectStatusChanged;
        public event Action<ShareEndUser, bool> OnDeviceListChanged;
        public event Action<TransferInfo> OnFileTransferStatusChanged;
        public event Action<TransferInfo> OnReceiveTransInfo;
        public event Action<Dictionary<string, string>> OnSettingConfigChanged;
        public event Action<ShareEndUser> OnLongDistanced;
        public event Action<EmDeviceState> OnDeviceStateChanged;
        public event Action<EmDeviceState> OnWifiDeviceOpend;
        public event Action<bool> OnGameModeChanged;
        public event Action OnUsbConnected;

        /// <summary>
        /// Runs the action on the thread that called Initilize (the UI thread, whose handlers touch
        /// the window), waiting for it or not; before Initilize, at once.
        /// </summary>
        internal void OnUiThread(Action action, bool wait = false)
        {
            if (uiContext == null)
            {
                action();
            }
            else if (wait)
            {
                uiContext.Send(s => action(), null);
            }
            else
            {
                uiContext.Post(s => action(), null);
            }
        }

        /// <summary>
        /// Opens both radios and the file server; the radios are then watched every 5 s, from 1 s on,
        /// so the program subscribes to the events before the first report.
        /// </summary>
        public void Initilize(int mode)
        {
            _logger.Info($"Initilize mode {mode}");
            uiContext = SynchronizationContext.Current;
            WifiWraper.GetInstance().StartWifiServer();
            WifiWraper.GetInstance().StartFileServer();
            OpenBlueTooth(true);
            radioTimer = new Timer(_ => WatchRadios(), null, 1000, 5000);
        }

        private void WatchRadios()
        {
            try
            {
                if (WifiWraper.GetInstance().IsWifiServerActive && (DeviceState & EmDeviceState.Wifi) == 0)
                {
                    DeviceState |= EmDeviceState.Wifi;
                    var state = DeviceState;
                    OnUiThread(() => OnWifiDeviceOpend?.Invoke(state));
                }
                if (BlueToothDevice.GetInstance().IsOpen)
                {
                    BlueToothDevice.GetInstance().Discover();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public void FireConnectStatusChanged(ShareEndUser user, EmUserUIState state)
        {
            _logger.Info($"({SessionId}) {user} {state}");
            string session = SessionId;
            OnUiThread(() => OnDeviceConnectStatusChanged?.Invoke(session, user, state));
        }

        internal void FireDeviceListChanged(ShareEndUser user, bool add)
        {
            OnDeviceListChanged?.Invoke(user, add);
        }

        internal void FireTransferStatusChanged(TransferInfo trans)
        {
            OnUiThread(() => OnFileTransferStatusChanged?.Invoke(trans));
        }

        internal void FireLongDistanced(ShareEndUser user)
        {
            OnUiThread(() => OnLongDistanced?.Invoke(user));
        }

        /// <summary>A message from the phone, on the command channel or the Bluetooth link.</summary>
        internal void OnCommandMessage(ShareEndUser user, string json)
        {
            var job = JObject.Parse(json);
            var type = (EmPackageType)job["type"].Value<int>();
            if (type == EmPackageType.Setting_Config)
            {
                var settings = job.Properties().Where(p => p.Name != "type").ToDictionary(p => p.Name, p => p.Value.ToString());
                OnUiThread(() => OnSettingConfigChanged?.Invoke(settings));
            }
            else if (type == EmPackageType.Game_Mode)
            {
                bool mode = job["mode"].Value<bool>();
                OnUiThread(() => OnGameModeChanged?.Invoke(mode));
            }
            else
            {
                var offer = TransManager.Instance.OnTransMessage(user, type, job);
                if (offer != null)
                {
                    OnUiThread(() => OnReceiveTransInfo?.Invoke(offer));
                }
            }
        }

        public List<string> GetSupportPhoneList()
        {
            return (ConfigurationManager.AppSettings["SupportPhoneList"] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public bool IsSupport5G()
        {
            return WiFiAdapter.Supports5GHz;
        }

        public void OpenBlueTooth(bool open)
        {
            BlueToothDevice.GetInstance().Open(open);
            DeviceState = open ? DeviceState | EmDeviceState.BlueTooth : DeviceState & ~EmDeviceState.BlueTooth;
            OnDeviceStateChanged?.Invoke(DeviceState);
        }

        public ObservableCollection<ShareEndUser> GetDeviceList()
        {
            return BlueToothDevice.GetInstance().DeviceList;
        }

        public void ClearBlueList()
        {
            BlueToothDevice.GetInstance().ClearList();
        }

        /// <summary>
        /// Over USB the program takes the connection on (OnUsbConnected). Otherwise the Bluetooth
        /// link is made and the hello sent; a phone that gives no answer is reported as NoTerminalResponed.
        /// </summary>
        public void Connect(ShareEndUser user, bool isRetry)
        {
            SessionId = Guid.NewGuid().ToString("N");
            if (WifiWraper.GetInstance().IsConnectByUsb())
            {
                OnUsbConnected?.Invoke();
                return;
            }
            Task.Run(() =>
            {
                try
                {
                    BlueToothDevice.GetInstance().Connect(user);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"bluetooth connect {user}");
                    FireConnectStatusChanged(user, EmUserUIState.LinkFailed);
                    return;
                }
                var client = user.BlueClient;
                TransManager.Instance.Context.SendHelloWhenConntected(user, isRetry);
                Thread.Sleep(HelloTimeoutMilliseconds);
                if (!client.Answered && user.BlueClient == client)
                {
                    FireConnectStatusChanged(user, EmUserUIState.NoTerminalResponed);
                }
            });
        }

        public void DisConnect(ShareEndUser user)
        {
            user.BlueClient?.DisConnect();
            WifiWraper.GetInstance().DisConnect(user);
        }

        /// <summary>Breaks the command channel as if it were lost, to try the program's answer to it.</summary>
        public void _TestCmdBreak(ShareEndUser user)
        {
            WifiWraper.GetInstance().BreakCommandChannel(user);
        }

        public void Close()
        {
            radioTimer?.Dispose();
            foreach (var user in GetDeviceList().ToList())
            {
                DisConnect(user);
            }
            WifiWraper.GetInstance().Close();
            BlueToothDevice.GetInstance().Open(false);
        }

        public void SendSettings(ShareEndUser user, Dictionary<string, string> settings)
        {
            var job = new JObject { ["type"] = (int)EmPackageType.Setting_Config };
            foreach (var pair in settings)
            {
                job[pair.Key] = pair.Value;
            }
            Send(user, job);
        }

        public void SetVideoStreamMode(ShareEndUser user, bool locked, bool hidden)
        {
            Send(user, new JObject { ["type"] = (int)EmPackageType.Video_Stream, ["locked"] = locked, ["hidden"] = hidden });
        }

        public void PhoneOpenAsyncScreen(ShareEndUser user, bool open)
        {
            Send(user, new JObject { ["type"] = (int)EmPackageType.Open_Screen, ["open"] = open });
        }

        /// <summary>Asks the phone to show where a transfer's file is.</summary>
        public void NavPhoneFile(TransferInfo trans)
        {
            Send(trans.EndUser, new JObject { ["type"] = (int)EmPackageType.Nav_File, ["uuid"] = trans.TransId, ["filename"] = trans.Package.Name });
        }

        private void Send(ShareEndUser user, JObject job)
        {
            WifiWraper.GetInstance().CommandChnlSendMsg(user, job.ToString(Newtonsoft.Json.Formatting.None));
        }

        public void SendFile(ShareEndUser user, PackageBase package)
        {
            TransManager.Instance.SendFile(user, package);
        }

        public ObservableCollection<TransferInfo> GetTransferList()
        {
            return TransManager.Queue.GetAllTrans();
        }

        public void DoAcceptTrans(TransferInfo trans)
        {
            TransManager.Instance.DoAcceptTrans(trans);
        }

        public void DoRejectTrans(TransferInfo trans)
        {
            TransManager.Instance.DoRejectTrans(trans);
        }

        public void DoCancelTrans(TransferInfo trans)
        {
            TransManager.Instance.DoCancelTrans(trans);
        }

        public PackageBase CreatePackageFrom(string file)
        {
            long size = new FileInfo(file).Length;
            return new PacketFile { Name = Path.GetFileName(file), FileFullPath = file, FileSize = size, Size = size };
        }

        /// <summary>One file makes a PacketFile; more make one package named after the first.</summary>
        public PackageBase CreatePackageFrom(string[] files)
        {
            if (files.Length == 1)
            {
                return CreatePackageFrom(files[0]);
            }
            return new PacketMultiFile { Name = Path.GetFileName(files[0]), InnerFiles = files.ToList(), Size = files.Sum(f => new FileInfo(f).Length) };
        }

        /// <summary>
        /// Makes the USB tunnel to the attached phone that the argument names: the one with that adb
        /// serial, or else the one whose Bluetooth address is that hex number (as ReadIPAddr gives it).
        /// The video, command and file ports are forwarded, and the phone's file port 8991 led back to
        /// this PC's file server. False when no attached phone fits.
        /// </summary>
        public bool InitAdbConnection(string phone)
        {
            var serials = GetAdbDevices();
            adbSerial = serials.Contains(phone) ? phone : serials.FirstOrDefault(s => IsBluetoothAddress(Adb(s, "shell settings get secure bluetooth_address"), phone));
            if (adbSerial == null)
            {
                _logger.Warn($"no attached phone {phone}");
                return false;
            }
            var ports = new ShareEndUser().Equipment;
            return RunAdb("forward tcp:5556 tcp:5556")
                && RunAdb($"forward tcp:{ports.CommandPort} tcp:{ports.CommandPort}")
                && RunAdb($"forward tcp:{ports.TransFilePort} tcp:{ports.TransFilePort}")
                && RunAdb($"reverse tcp:8991 tcp:{WifiWraper.GetInstance().FileServerPort}");
        }

        /// <summary>The serials of the phones that adb lists as attached.</summary>
        public List<string> GetAdbDevices()
        {
            return (Adb(null, "devices") ?? string.Empty).Split('\n').Select(l => l.Trim().Split('\t')).Where(f => f.Length == 2 && f[1] == "device").Select(f => f[0]).ToList();
        }

        public void RunShellCommand(string cmd)
        {
            RunAdb(cmd);
        }

        /// <summary>Drops the video tunnel once the phone's video has started.</summary>
        public void DisableTunnel()
        {
            RunAdb("forward --remove tcp:5556");
        }

        /// <summary>"aa:bb:cc:dd:ee:ff" as adb prints it and the hex number name the same address.</summary>
        private static bool IsBluetoothAddress(string printed, string hex)
        {
            ulong address, named;
            return printed != null && ulong.TryParse(printed.Trim().Replace(":", ""), NumberStyles.HexNumber, null, out address)
                && ulong.TryParse(hex, NumberStyles.HexNumber, null, out named) && address == named;
        }

        private bool RunAdb(string args)
        {
            return Adb(adbSerial, args) != null;
        }

        /// <summary>Runs adb, on the phone with this serial when one is given; its output, or null when it fails.</summary>
        private string Adb(string serial, string args)
        {
            var info = new ProcessStartInfo(ConfigurationManager.AppSettings["AdbPath"] ?? "adb", serial == null ? args : $"-s {serial} {args}")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            using (var adb = Process.Start(info))
            {
                string output = adb.StandardOutput.ReadToEnd();
                adb.WaitForExit();
                _logger.Info($"adb {info.Arguments}: {adb.ExitCode} {output}");
                return adb.ExitCode == 0 ? output : null;
            }
        }
    }
}
